/*
 * Covers the personal pass API against the shared database. It puts, reads back and updates
 * passes, applies access levels, moves a card to another person, filters, pages and counts passes,
 * blocks, returns and reissues cards, and updates person data. NewPass builds a fully populated
 * pass around a given card. Tests compare read-back values, often as arrays so that one failure
 * shows every field, and use Sql for state the API does not return. Names and cards are unique per
 * run, and the listing test filters on a random far-future day so rows from other runs do not
 * match.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TelnoLio.IKS.Models;
using Xunit;
using static TelnoLio.IKS.Tests.Database;

namespace TelnoLio.IKS.Tests
{
    [Collection("database")]
    public class PassTests
    {
        /// <summary>
        /// The entry points name servers SRV, srv and OTHER. A plain put through SRV reads back
        /// only the first two, while a put with an access level and true reads back all three.
        /// </summary>
        internal static Pass NewPass(string card, int passType = PassType.Permanent) => new Pass
        {
            PassType = passType,
            CardCode = card,
            DateFrom = DateTime.Today,
            PassCat = "Сотрудник",
            Pincode = "1234",
            PersonData = new Person
            {
                Name = Unique("Петров"), FirstName = "Пётр", SecondName = "Петрович", TableNo = "T-77", BirthDate = new DateTime(1985, 4, 12),
                Org = Unique("Орг") + " \\ Филиал", Dep = "Цех", Post = "Инженер", PersonCat = "Штат", Comments = "комментарий",
                DocIssueOrgan = "ОВД", DocSer = "4500", DocNo = "123456", DocIssueDate = new DateTime(2005, 1, 2),
                BirthPlace = "Москва", Address = "ул. Ленина, 1", Phone = "+7 900 000-00-00", AddField1 = "доп1", AddField20 = "доп20"
            },
            EntryPoints = new[] { new EntryPoint { SubDeviceNo = "3", ServID = "SRV" }, new EntryPoint { SubDeviceNo = "4", ServID = "srv" }, new EntryPoint { SubDeviceNo = "6", ServID = "OTHER" } },
            TimeInterval = new TimeInterval { TimeStart = "08:00", TimeEnd = "18:30:00", InSaturday = 1 }
        };

        [Fact]
        public async Task PutPassWithEntryPointsIsReadBackAndUpdated()
        {
            // Eight hex characters; the API zero-pads card codes to twelve on storage.
            var card = UniqueCard().Substring(4);
            var pass = NewPass(card);
            pass.PersonData.Foto = ValidationTests.Png();
            // A null server code sends the pass to every configured server, which here is only
            // SRV.
            Assert.Equal("SRV:OK;", await Api().PutPass(null, pass));

            var read = Assert.Single(await Api().GetPassesByCardCode("SRV", card));
            Assert.Equal(card.PadLeft(12, '0'), read.CardCode);
            Assert.Equal(1, read.CardStatus);
            // No DateTo was given for this permanent pass, so it reads back as 31 December of the
            // current year.
            Assert.Equal(new DateTime(DateTime.Now.Year, 12, 31), read.DateTo);
            Assert.Equal("Сотрудник", read.PassCat);
            Assert.Equal("1234", read.Pincode);
            var person = read.PersonData;
            Assert.Equal(pass.PersonData.Org, person.Org);
            Assert.Equal("Цех", person.Dep);
            Assert.Equal(new[] { "Инженер", "Штат", "ОВД", "4500", "123456", "Москва", "доп1", "доп20", "T-77" },
                new[] { person.Post, person.PersonCat, person.DocIssueOrgan, person.DocSer, person.DocNo, person.BirthPlace, person.AddField1, person.AddField20, person.TableNo });
            Assert.Equal(new DateTime(2005, 1, 2), person.DocIssueDate);
            using (var photo = Image.FromStream(new MemoryStream(Convert.FromBase64String(person.Foto))))
                Assert.Equal(new[] { 200, 100 }, new[] { photo.Width, photo.Height });
            Assert.Equal(new[] { "3", "4" }, read.EntryPoints.Select(e => e.SubDeviceNo).OrderBy(n => n));
            // Without explicit access levels, the put creates exactly one level whose name starts
            // with the prefix checked here.
            Assert.StartsWith("ИКС: ", Assert.Single(read.AccessLevels).Name);
            // Times come back as hh:mm:ss, so "08:00" becomes "08:00:00", and weekend flags that
            // were not set read as 0.
            Assert.Equal(new[] { "08:00:00", "18:30:00" }, new[] { read.TimeInterval.TimeStart, read.TimeInterval.TimeEnd });
            Assert.Equal(new[] { 1, 0, 0 }, new[] { read.TimeInterval.InSaturday, read.TimeInterval.InSunday, read.TimeInterval.InHolidays });

            pass.PersonData.Post = "Мастер";
            pass.EntryPoints = new[] { new EntryPoint { SubDeviceNo = "6", ServID = "SRV" } };
            // Putting again through "srv" updates the same person instead of adding a pass, so
            // server codes match without regard to case. The new entry-point list replaces the old
            // one.
            Assert.Equal("SRV:OK;", await Api().PutPass("srv", pass));
            // Name parts and table number match without regard to case. The final true leaves
            // photos out, which is why Foto is null even though the pass still carries one.
            read = Assert.Single(await Api().GetPassesByPerson("SRV", pass.PersonData.Name, "пётр", "Петрович", pass.PersonData.BirthDate, "t-77", true));
            Assert.Equal("Мастер", read.PersonData.Post);
            Assert.Null(read.PersonData.Foto);
            Assert.Equal("6", Assert.Single(read.EntryPoints).SubDeviceNo);
            // A different table number matches nothing, so the table number is part of the person
            // match.
            Assert.Empty(await Api().GetPassesByPerson("SRV", pass.PersonData.Name, "Пётр", "Петрович", pass.PersonData.BirthDate, "T-78"));
        }

        [Fact]
        public async Task PutPassWithAccessLevelAndCardTakenFromAnotherPerson()
        {
            var card = UniqueCard();
            var first = NewPass(card);
            // An explicit access level on SRV reads back under its own name instead of a generated
            // one.
            first.AccessLevels = new[] { new AccessLevel { Id = 1, ServID = "SRV" } };
            Assert.Equal("SRV:OK;", await Api().PutPass("SRV", first, true));
            var read = Assert.Single(await Api().GetPassesByCardCode("SRV", card));
            Assert.Equal("Полный доступ", Assert.Single(read.AccessLevels).Name);
            Assert.Equal(new[] { "3", "4", "6" }, read.EntryPoints.Select(e => e.SubDeviceNo).OrderBy(n => n));

            // A one-time pass for a different person on the same card takes the card over. The
            // card now reads back with the new person, and the first person's pass stays with
            // status 0 and an empty card code.
            var second = NewPass(card, PassType.OneTime);
            second.DateTo = DateTime.Today.AddDays(30);
            Assert.Equal("SRV:OK;", await Api().PutPass("SRV", second));
            read = Assert.Single(await Api().GetPassesByCardCode("SRV", card));
            Assert.Equal(second.PersonData.Name, read.PersonData.Name);
            // For a one-time pass DateTo is cut to the end of today, 23:59:59, even though thirty
            // days were requested.
            Assert.Equal(DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59), read.DateTo);
            var old = Assert.Single(await Api().GetPassesByPerson("SRV", first.PersonData.Name, "Пётр", "Петрович", first.PersonData.BirthDate, null));
            Assert.Equal(0, old.CardStatus);
            Assert.Equal("", old.CardCode);

            // An unknown access level id gives a per-server error message instead of OK.
            first.AccessLevels = new[] { new AccessLevel { Id = 99999, ServID = "SRV" } };
            Assert.Equal("SRV:Уровень доступа 99999 не найден;", await Api().PutPass("SRV", first, true));
        }

        [Fact]
        public async Task GetPassesFiltersPagesAndCounts()
        {
            // A random day in a far-future range keeps this run's passes apart from earlier runs
            // when filtering by date.
            var day = new DateTime(2090, 1, 1).AddDays(new Random().Next(3000));
            var cards = Enumerable.Range(0, 3).Select(i => UniqueCard()).ToArray();
            for (var i = 0; i < 3; i++)
            {
                var pass = NewPass(cards[i], PassType.Temporary);
                pass.DateFrom = day.AddHours(i);
                pass.DateTo = new DateTime(2099, 12, 31);
                pass.PersonData.Foto = ValidationTests.Png();
                Assert.Equal("SRV:OK;", await Api().PutPass("SRV", pass));
            }
            var all = (await Api().GetPasses("SRV", 1, 2, null, null, false, day, day.AddDays(1))).ToList();
            Assert.Equal(cards.OrderBy(c => c), all.Select(p => p.CardCode).OrderBy(c => c));
            // A date-only DateTo is stored with the end-of-day time 23:59:59.
            Assert.All(all, p => Assert.Equal(new DateTime(2099, 12, 31, 23, 59, 59), p.DateTo));
            Assert.All(all, p => Assert.NotNull(p.PersonData.Foto));
            Assert.All(await Api().GetPasses("SRV", null, null, null, null, true, day, day.AddDays(1)), p => Assert.Null(p.PersonData.Foto));

            // Start 2 with count 1 returns only the second pass, and start 2 with no count returns
            // everything from the second pass on, so the start is one-based.
            var page = await Api().GetPasses("SRV", 1, 2, 2, 1, true, day, day.AddDays(1));
            Assert.Equal(all[1].CardCode, Assert.Single(page).CardCode);
            Assert.Equal(all.Skip(1).Select(p => p.CardCode), (await Api().GetPasses("SRV", 1, 2, 2, null, true, day, day.AddDays(1))).Select(p => p.CardCode));
            // Card status 0 matches none of these issued passes.
            Assert.Empty(await Api().GetPasses("SRV", 0, null, null, null, true, day, day.AddDays(1)));
            Assert.Empty(await Api().GetPasses(null, null, null, null, null, true, null, null));

            // Counts are compared with direct SQL counts over whole tables, so they hold alongside
            // rows from other tests as long as nothing writes in between.
            Assert.Equal(Convert.ToInt64(Sql("select count(*) from staff.pass where cardstatus = 1 and passtype = 2")), await Api().GetPassCount("SRV", 1, 2));
            Assert.Equal(Convert.ToInt64(Sql("select count(*) from staff.pass")), await Api().GetPassCount("srv", null, null));
            // A missing server code makes the count -1 instead of an error string.
            Assert.Equal(-1, await Api().GetPassCount(null, null, null));
        }

        [Fact]
        public async Task BlockUnblockReturnAndIssue()
        {
            var card = UniqueCard();
            var pass = NewPass(card);
            await Api().PutPass("SRV", pass);
            // Reads the blocked flag and reason straight from the tables as "flag:reason", with an
            // empty reason when none is set.
            string Blocked() => Sql("select blocked || ':' || coalesce(blockreason, '') from staff.pass p join staff.card c on c.cardid = p.cardid where c.fullcardcode = @p0", card).ToString();

            // A blank reason is replaced by a default text. A null server code blocks on every
            // server given to Api, giving one OK per server in order, and both servers point at
            // the same database.
            Assert.Equal("A:OK;B:OK;", await Api(Server("A"), Server("B")).BlockPass(null, card, " "));
            Assert.Equal("1:Заблокирован web-интеграцией", Blocked());
            Assert.Equal("SRV:OK;", await Api().BlockPass("SRV", card, "утерян"));
            Assert.Equal("1:утерян", Blocked());
            Assert.Equal("SRV:OK;", await Api().UnblockPass("SRV", card));
            Assert.Equal("0:", Blocked());
            // Short card codes are zero-padded to twelve digits, so "FF" becomes "0000000000FF";
            // the ReturnPass call shows that lower case is upper-cased as well.
            Assert.Equal("SRV:Пропуск с картой 0000000000FF не найден;", await Api().UnblockPass("SRV", "FF"));

            Assert.Equal("SRV:OK;", await Api().ReturnPass("SRV", card));
            // After a return, the card no longer finds any pass.
            Assert.Empty(await Api().GetPassesByCardCode("SRV", card));
            Assert.Equal("SRV:Карта 0000000000FF не найдена;", await Api().ReturnPass("SRV", "ff"));

            var p = pass.PersonData;
            var newCard = UniqueCard().Substring(2);
            // IssuePass finds the person's pass of the given type by name parts and birth date and
            // attaches the new ten-character card.
            Assert.Equal("SRV:OK;", await Api().IssuePass("SRV", p.Name, p.FirstName, p.SecondName, p.BirthDate, PassType.Permanent, newCard));
            Assert.Equal(1, Assert.Single(await Api().GetPassesByCardCode("SRV", newCard)).CardStatus);
            // The person has no temporary pass, so issuing for that type fails.
            Assert.Equal("SRV:Пропуск персоны с таким типом не найден;", await Api().IssuePass("SRV", p.Name, p.FirstName, p.SecondName, p.BirthDate, PassType.Temporary, newCard));
            // Input errors carry no server prefix: a non-hex card code and a missing birth date
            // are each rejected as invalid input.
            Assert.StartsWith("Неверные входные данные: некорректный код карты", await Api().IssuePass("SRV", p.Name, null, null, p.BirthDate, 1, "XYZ"));
            Assert.Equal("Неверные входные данные: отсутствует дата рождения", await Api().IssuePass("SRV", p.Name, null, null, null, 1, newCard));
        }

        [Fact]
        public async Task UpdatePersonDataAndLicencePerServer()
        {
            var pass = NewPass(UniqueCard());
            var licensed = Server("A");
            var unlicensed = Server("B");
            var api = Api(licensed, unlicensed);
            // Api has already marked both servers licensed. Clearing B's flag on the same object
            // still reaches the controller, so the put returns OK for A and B's license error in
            // B's place.
            unlicensed.IsLicensed = false;
            unlicensed.LicenseError = "Отсутствует файл лицензии";
            Assert.Equal("A:OK;B:Отсутствует файл лицензии;", await api.PutPass(null, pass));

            var p = pass.PersonData;
            var renamed = new Person { Name = Unique("Сидоров"), FirstName = "Иван", BirthDate = p.BirthDate, Org = "Новая орг", Post = "Кладовщик", TableNo = "T-9" };
            // The person is found by the old name parts, birth date and table number and replaced
            // with the new data. Fields missing from renamed, such as Dep, read back null.
            Assert.Equal("SRV:OK;", await Api().UpdatePersonData("SRV", p.Name, p.FirstName, p.SecondName, p.BirthDate, "T-77", renamed));
            var read = Assert.Single(await Api().GetPassesByPerson("SRV", renamed.Name, "Иван", null, p.BirthDate, "T-9"));
            Assert.Equal(new[] { "Новая орг", null, "Кладовщик" }, new[] { read.PersonData.Org, read.PersonData.Dep, read.PersonData.Post });
            // After the rename the old identity matches no person.
            Assert.Equal("SRV:Персона не найдена;", await Api().UpdatePersonData("SRV", p.Name, p.FirstName, p.SecondName, p.BirthDate, null, renamed));
        }
    }
}
