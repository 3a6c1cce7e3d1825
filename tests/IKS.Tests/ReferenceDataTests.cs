/*
 * Integration tests drive the service's reference-data operations against a shared database: login
 * through the page and the JSON API, connection checks, entry points, access levels, dictionary
 * values, card events, attendance, the device tree, QR passes, organisations and departments. Each
 * test seeds rows with the static Sql helper, usually under names from Unique so repeated runs do
 * not collide. It then calls the API built by Api for one or more servers and checks the returned
 * objects or the per-server status strings such as "SRV:OK;". Being in the "database" collection
 * keeps these tests from running in parallel with others in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using TelnoLio.IKS.Models;
using TelnoLio.IKS.Utils;
using Xunit;
using static TelnoLio.IKS.Tests.Database;

namespace TelnoLio.IKS.Tests
{
    [Collection("database")]
    public class ReferenceDataTests
    {
        [Fact]
        public async Task OperatorLogsInThroughPageAndApi()
        {
            using (var host = new ServiceHost())
            {
                // The server is added to this host's own servers file before any request, so both
                // the page and the API later list SRV.
                host.Config.AddServer(Server());
                // follow is false so the redirect itself is returned and its Location can be
                // checked, not the page it leads to.
                var page = await host.Send(HttpMethod.Post, "/Login", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["Opername"] = "admin", ["Password"] = "admin", ["returnUrl"] = "/BastionServers"
                }), follow: false);
                Assert.Equal("/BastionServers", page.Headers.Location.OriginalString);
                // This GET is allowed only because the cookie handler stored the login cookie from
                // the previous response.
                Assert.Contains("<td>SRV</td>", await host.Text("/BastionServers"));

                var json = new StringContent("{\"Opername\":\"admin\",\"Password\":\"admin\"}", System.Text.Encoding.UTF8, "application/json");
                // The JSON login answers with the quoted string "success", and the server list
                // comes back as a JSON array of names.
                Assert.Equal("\"success\"", await (await host.Send(HttpMethod.Post, "/api/Login", json)).Content.ReadAsStringAsync());
                Assert.Equal("[\"SRV\"]", await (await host.Send(HttpMethod.Get, "/api/GetServers")).Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task LoginRefusesInactiveUnprivilegedAndWrongPassword()
        {
            var name = Unique("oper");
            // The operator starts active, with role 1 and a known password. Each later update
            // changes one condition, so each false result comes from that change alone: a wrong
            // password, then role 2, then role 1 but inactive.
            Sql("insert into operator.operators (name, password, is_active, operator_role_id) values (@p0, 'pw', true, 1)", name);
            Assert.True(await Service.Authenticate(Server(), name, "pw"));
            Assert.False(await Service.Authenticate(Server(), name, "wrong"));
            Sql("update operator.operators set operator_role_id = 2 where name = @p0", name);
            Assert.False(await Service.Authenticate(Server(), name, "pw"));
            Sql("update operator.operators set operator_role_id = 1, is_active = false where name = @p0", name);
            Assert.False(await Service.Authenticate(Server(), name, "pw"));
        }

        [Fact]
        public async Task CheckConnectionReportsEachServer()
        {
            // A null filter checks every configured server, and each report is "name:status;"
            // followed by a newline.
            Assert.Equal($"SRV:OK;{Environment.NewLine}", await Api().CheckConnection(null));
            // The filter "bad" picks the server named BAD despite the different case, so only its
            // failure line appears and SRV's OK line is absent.
            Assert.Equal($"BAD:Пользователь iks не прошел проверку подлинности;{Environment.NewLine}",
                await Api(Server(), Server("BAD", "wrong")).CheckConnection("bad"));
        }

        [Fact]
        public async Task EntryPointsAccessLevelsAndDictionaries()
        {
            // The lower-case server id "srv" still returns entry points tagged SRV.
            var entryPoints = await Api().GetEntryPoints("srv");
            Assert.Contains(entryPoints, e => e.SubDeviceNo == "3" && e.SubDeviceName == "Считыватель входа 101" && e.ServID == "SRV");
            // Every returned entry point is a reader, so the controller, doors and turnstile are
            // not listed.
            Assert.All(entryPoints, e => Assert.Contains("Считыватель", e.SubDeviceName));

            Assert.Contains(await Api().GetAccessLevels(null), a => a.Name == "Полный доступ" && a.ServID == "SRV");

            var post = Unique("Должность");
            // The same value is stored under categories 1 and 14, so the queries below can show
            // that categories stay separate.
            Sql("select iks.check_dictval(1, @p0)", post);
            Sql("select iks.check_dictval(14, @p0)", post);
            // Both servers are queried with no filters, yet each value/category pair must appear
            // exactly once.
            var both = await Api(Server("A"), Server("B")).GetDictVals(null, null);
            Assert.Single(both, d => d.Value == post && d.Category == 1);
            Assert.Single(both, d => d.Value == post && d.Category == 14);
            var posts = await Api().GetDictVals("SRV", 1);
            Assert.All(posts, d => Assert.Equal(1, d.Category));
            Assert.Contains(posts, d => d.Value == post);
        }

        /// <summary>
        /// Inserts a card with the given full code and returns the new cardid, which Sql yields
        /// from the returning clause.
        /// </summary>
        private static int NewCard(string code) => (int)Sql("insert into staff.card (fullcardcode) values (@p0) returning cardid", code);

        [Fact]
        public async Task CardEventsAndAttendance()
        {
            // The code begins with four zeros, so the later search by the rest of the code with
            // its leading zeros stripped must still find the card.
            var code = "0000" + UniqueCard().Substring(4);
            var cardId = NewCard(code);
            var at = new DateTime(2026, 3, 1, 9, 30, 0, DateTimeKind.Utc);
            // Device 3 and device type 19 tie the event to the reader whose SubDeviceNo is "3";
            // text, code and time are read back below.
            var messageId = (int)Sql(@"insert into protocol.messages (date_time, message_text, message_code_id, message_type_id, comments,
source_device_id, card_id, device_type_id) values (@p0, 'Проход', 77, 2, 'вход', 3, @p1, 19) returning id", at, cardId);
            // The attached bytes 1, 2, 3 are expected back as the Base64 "AQID", but only when
            // photos are requested.
            Sql("insert into protocol.attached_images (message_id, image) values (@p0, @p1)", messageId, new byte[] { 1, 2, 3 });

            // The search uses the shortened code with photos on and no date bounds, and it must
            // find the single event stored under the full code.
            var events = (await Api().GetCardEvents("SRV", code.Substring(4).TrimStart('0'), null, null, true)).ToList();
            var e = Assert.Single(events);
            Assert.Equal(code, e.CardCode);
            Assert.Equal("Проход", e.MsgText);
            Assert.Equal(77, e.MsgCode);
            Assert.Equal("3", e.EntryPoint.SubDeviceNo);
            Assert.Equal("SRV", e.EntryPoint.ServID);
            Assert.Equal("AQID", e.Photo);
            // Both times are compared in UTC, so the kind of the returned DateTime does not
            // matter.
            Assert.Equal(at, e.DateTime.Value.ToUniversalTime());
            // With the photo flag false, the same event comes back without a photo.
            Assert.Null(Assert.Single(await Api().GetCardEvents("SRV", code, null, null, false)).Photo);
            // A start bound one minute after the event excludes it, while a window of one day on
            // each side includes it.
            Assert.Empty(await Api().GetCardEvents("SRV", code, at.AddMinutes(1), null, true));
            Assert.Single(await Api().GetCardEvents("SRV", code, at.AddDays(-1), at.AddDays(1), false));
            // A null server id returns nothing, even for a known card.
            Assert.Empty(await Api().GetCardEvents(null, code, null, null, false));

            // Attendance needs a person and a pass for the card. The attendance row stores passId
            // in cardid and control area 1, which the visit reports as "Главный корпус".
            var personId = (int)Sql("insert into staff.person (name, firstname, tableno, birthdate) values ('Учётов', 'Пётр', 'T-1', '1990-05-01') returning personid");
            var passId = (int)Sql("insert into staff.pass (personid, cardid, passtype, cardstatus) values (@p0, @p1, 1, 1) returning passid", personId, cardId);
            Sql("insert into atd.attendance (adatetime, is_entrance, comments, ctrlareid, cardid, personid) values (@p0, 1, 'утро', 1, @p1, @p2)", at, passId, personId);
            var visit = Assert.Single(await Api().GetAttendance("SRV", code, null, null));
            Assert.True(visit.IsEntrance);
            Assert.Equal("Главный корпус", visit.CtrlArea);
            Assert.Equal("Учётов", visit.PersonData.Name);
            Assert.Equal("T-1", visit.Tableno);
            Assert.Equal("SRV", visit.ControlArea.ServId);
            // An end bound one minute before the visit leaves no rows.
            Assert.Empty(await Api().GetAttendance("SRV", code, null, at.AddMinutes(-1)));
        }

        [Fact]
        public async Task DevicesControlAreasAndAccessPoints()
        {
            // With no filters the top level of the tree is returned, and each node carries its
            // children in Childs.
            var tree = (await Api().GetDevices("SRV", null, null)).ToList();
            var controller = Assert.Single(tree, d => d.Name == "Контроллер 1");
            Assert.Equal("Контроллер", controller.DeviceTypeName);
            var door = Assert.Single(controller.Childs, d => d.Name == "Дверь 101");
            // Names are sorted before comparing because the order of the children is not asserted.
            Assert.Equal(new[] { "Считыватель входа 101", "Считыватель выхода 101" }, door.Childs.Select(d => d.Name).OrderBy(n => n));
            Assert.Single(controller.Childs.Single(d => d.Name == "Турникет проходной").Childs);
            // A second argument of 2 gives the same top-level names in the same order as no
            // filter, while 3 gives none.
            Assert.Equal(tree.Select(d => d.Name), (await Api().GetDevices("SRV", 2, null)).Select(d => d.Name));
            Assert.Empty(await Api().GetDevices("SRV", 3, null));

            // A third argument of 19, the reader device type used for the event above, returns the
            // three readers as a flat list.
            var readers = (await Api().GetDevices("SRV", null, 19)).ToList();
            Assert.Equal(3, readers.Count);
            Assert.All(readers, d => Assert.Equal("Считыватель", d.DeviceTypeName));

            Assert.Contains(await Api().GetControlAreas(null), a => a.Name == "Главный корпус" && a.ServId == "SRV");
            var accessPoints = await Api().GetAccessPoints("SRV");
            // Only the door and the turnstile are access points; the controller and the readers
            // are not.
            Assert.Equal(new[] { "Дверь 101", "Турникет проходной" }, accessPoints.Select(a => a.SubDeviceName).OrderBy(n => n));
        }

        [Fact]
        public async Task QrPassInBothFormats()
        {
            // In the default format the result is Base64 of Tools.GenerateQr for a fixed number. A
            // non-hex code or an unknown server returns an "Ошибка: " message instead of throwing.
            Assert.Equal(Convert.ToBase64String(Tools.GenerateQr("12834021")), await Api().GetQrPass("SRV", "00A1B2C3D4E5"));
            Assert.StartsWith("Ошибка: ", await Api().GetQrPass("SRV", "XYZ"));
            Assert.Equal("Ошибка: Неверные входные данные: не найден сервер с таким кодом", await Api().GetQrPass("OTHER", "1"));

            // Format 1 needs a key held by a driver device. The finally block restores the
            // constant and removes those rows, because the shared database outlives this test.
            Sql("update common.bconsts set value = '1' where name = 'QR_PASS_FORMAT_TYPE'");
            try
            {
                Assert.StartsWith("Ошибка: не найден ключ шифрования QR-пропусков", await Api().GetQrPass("SRV", "00A1B2C3D4E5"));
                Sql("insert into driver.instances (driver_instance_id, driver_type_id) values (90, 987112)");
                // The specific params are stored as entity-escaped XML that holds a CipherKey
                // element.
                Sql("insert into driver.devices (device_id, driver_instance_id, name, device_type_id, specific_params) values (900, 90, 'Мобильный доступ', 0, @p0)",
                    "&lt;specificParams&gt;&lt;CipherKey&gt;0123456789abcdef&lt;/CipherKey&gt;&lt;/specificParams&gt;");
                var png = Convert.FromBase64String(await Api().GetQrPass("SRV", "00A1B2C3D4E5"));
                // Only the first four bytes, the PNG signature, are checked.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            }
            finally
            {
                Sql("update common.bconsts set value = '0' where name = 'QR_PASS_FORMAT_TYPE'");
                Sql("delete from driver.devices where device_id = 900; delete from driver.instances where driver_instance_id = 90");
            }
        }

        [Fact]
        public async Task OrganisationsAreAddedRenamedAndDeleted()
        {
            var org = Unique("Орг");
            // Putting the path "org \ Филиал" creates the parent and the child, so filtering by
            // the unique name returns both.
            Assert.Equal("SRV:OK;", await Api().PutOrg(null, new Org { OrgName = org + " \\ Филиал" }));
            Assert.Equal(new[] { org, org + " \\ Филиал" }, (await Api().GetOrgs("SRV", org)).Select(o => o.OrgName).OrderBy(n => n));
            // The filter "\ ф" matches part of the name regardless of case and picks only the
            // child; two servers still give one result.
            Assert.Single(await Api(Server("A"), Server("B")).GetOrgs(null, org + " \\ ф"));

            // The second argument is the new last segment and the Org names the existing one.
            // Renaming to an existing name is refused, and so is renaming a missing path.
            Assert.Equal("SRV:Такая организация уже существует;", await Api().UpdateOrg("SRV", org, new Org { OrgName = org }));
            Assert.Equal("SRV:Организация не найдена;", await Api().UpdateOrg("SRV", "Новое", new Org { OrgName = org + " \\ Нет" }));
            // "Филиал" becomes "Отделение" while its parent stays, as the listing below confirms.
            Assert.Equal("SRV:OK;", await Api().UpdateOrg("SRV", "Отделение", new Org { OrgName = org + " \\ Филиал" }));
            // A null server id addresses no server, so the report is empty.
            Assert.Equal("", await Api().UpdateOrg(null, "Отделение", new Org { OrgName = org + " \\ Филиал" }));
            Assert.Equal(new[] { org, org + " \\ Отделение" }, (await Api().GetOrgs("SRV", org)).Select(o => o.OrgName).OrderBy(n => n));

            // The old name no longer exists after the rename. Deleting the parent then also
            // removes "Отделение", which leaves the listing empty.
            Assert.Equal("SRV:Организация не найдена;", await Api().DeleteOrg("SRV", new Org { OrgName = org + " \\ Филиал" }));
            Assert.Equal("SRV:OK;", await Api().DeleteOrg("SRV", new Org { OrgName = org }));
            Assert.Empty(await Api().GetOrgs("SRV", org));
        }

        [Fact]
        public async Task DepartmentsAreAddedRenamedAndDeleted()
        {
            var org = Unique("Орг");
            // The path "Цех \ Участок" also creates the parent department "Цех" under the new
            // organisation.
            Assert.Equal("SRV:OK;", await Api().PutDepart(null, new Depart { OrgName = org, DepName = "Цех \\ Участок" }));
            // The organisation is matched in upper case, yet each department reports the name as
            // it was stored.
            var deps = (await Api().GetDeparts("SRV", org.ToUpper())).ToList();
            Assert.Equal(new[] { "Цех", "Цех \\ Участок" }, deps.Select(d => d.DepName).OrderBy(n => n));
            Assert.All(deps, d => Assert.Equal(org, d.OrgName));

            Assert.Equal("SRV:OK;", await Api().PutDepart("SRV", new Depart { OrgName = org, DepName = "Склад" }));
            // The Depart names the existing department and the second argument is its new name, so
            // renaming "Цех" to "Склад" collides with the existing "Склад".
            Assert.Equal("SRV:Такое подразделение уже существует;", await Api().UpdateDepart("SRV", "Склад", new Depart { OrgName = org, DepName = "Цех" }));
            // A missing department returns the same "Организация не найдена" text as a missing
            // organisation.
            Assert.Equal("SRV:Организация не найдена;", await Api().UpdateDepart("SRV", "Новое", new Depart { OrgName = org, DepName = "Нет" }));
            // Only the last segment changes: "Цех \ Участок" becomes "Цех \ Бригада".
            Assert.Equal("SRV:OK;", await Api().UpdateDepart("SRV", "Бригада", new Depart { OrgName = org, DepName = "Цех \\ Участок" }));
            Assert.Contains(await Api().GetDeparts("SRV", org), d => d.DepName == "Цех \\ Бригада");

            Assert.Equal("SRV:Организация не найдена;", await Api().DeleteDepart("SRV", new Depart { OrgName = org, DepName = "Цех \\ Участок" }));
            // Deleting "Цех" also removes its child, leaving only "Склад".
            Assert.Equal("SRV:OK;", await Api().DeleteDepart("SRV", new Depart { OrgName = org, DepName = "Цех" }));
            Assert.Equal(new[] { "Склад" }, (await Api().GetDeparts("SRV", org)).Select(d => d.DepName));
        }
    }
}
