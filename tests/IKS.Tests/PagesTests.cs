/*
 * Drives the web pages and API through one ServiceHost per test instance, which is disposed after
 * each test. The tests cover the anonymous login path, the server create, edit and delete forms,
 * form validation, API access denial, a failed login against an unreachable authentication server,
 * and the API description and info pages. Results are checked both in the returned HTML and in the
 * servers XML file under the host's web root, which confirms that page actions reach the stored
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using TelnoLio.IKS.Models;
using Xunit;

namespace TelnoLio.IKS.Tests
{
    public class PagesTests : IDisposable
    {
        private readonly ServiceHost _host = new ServiceHost();

        public void Dispose() => _host.Dispose();

        private string ServersXml => File.ReadAllText(Path.Combine(_host.WebRoot, Consts.ServersFileName));

        /// <summary>
        /// Form fields for a PostgreSQL server under the names the create and edit forms post; only
        /// the code and database name vary between calls.
        /// </summary>
        private static Dictionary<string, string> Fields(string code, string database) => new Dictionary<string, string>
        {
            ["Code"] = code, ["Name"] = "Тестовый", ["IP"] = "127.0.0.1", ["Port"] = "5432",
            ["DataBaseName"] = database, ["UserName"] = "iks", ["Password"] = "pwd", ["IsAuthenticationServer"] = "false"
        };

        [Fact]
        public async Task AnonymousLoginManagesServers()
        {
            // With no authentication server configured, GET /Login signs the caller in without
            // credentials and redirects straight to the server list. follow false keeps the
            // redirect response so its Location and cookies can be inspected.
            var login = await _host.Send(HttpMethod.Get, "/Login", follow: false);
            Assert.Equal("/BastionServers", login.Headers.Location.OriginalString);
            Assert.Contains("samesite=strict", string.Join(";", login.Headers.GetValues("Set-Cookie")));
            // With no authentication server configured yet, the list page shows a warning.
            Assert.Contains("Внимание! Не сконфигурировано ни одного сервера авторизации", await _host.Text("/BastionServers"));

            var created = await _host.PostForm("/BastionServers/CreatePg", "/BastionServers/CreatePg", Fields("SRV1", "bastion"));
            Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
            var list = await _host.Text("/BastionServers");
            Assert.Contains("<td>SRV1</td>", list);
            Assert.Contains("<td>bastion</td>", list);
            // The list shows each server's license error because the host's web root holds no
            // license file.
            Assert.Contains("Отсутствует файл лицензии", list);
            Assert.Contains("SRV1", ServersXml);

            var id = _host.Config.GetServers().Single().Id;
            var edit = Fields("SRV2", "other");
            edit["Id"] = id.ToString();
            // The edit posts the server Id along with the new fields, and the stored entry's code
            // and database change in place.
            var edited = await _host.PostForm("/BastionServers/Edit?id=" + id, "/BastionServers/EditPg", edit);
            Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
            list = await _host.Text("/BastionServers");
            Assert.Contains("<td>SRV2</td>", list);
            Assert.DoesNotContain("SRV1", list);
            Assert.Contains("other", ServersXml);

            Assert.Contains("DeleteConfirmed?id=" + id, await _host.Text("/BastionServers/Delete?id=" + id));
            // A GET to the confirm URL leaves the server in the file; only the POST below removes
            // it.
            await _host.Send(HttpMethod.Get, "/BastionServers/DeleteConfirmed?id=" + id);
            Assert.Contains("SRV2", ServersXml);
            var deleted = await _host.PostForm("/BastionServers/Delete?id=" + id, "/BastionServers/DeleteConfirmed?id=" + id, new Dictionary<string, string>());
            Assert.Equal(HttpStatusCode.Redirect, deleted.StatusCode);
            Assert.DoesNotContain("SRV2", await _host.Text("/BastionServers"));
            Assert.DoesNotContain("SRV2", ServersXml);
        }

        [Fact]
        public async Task CreateWithEmptyCodeShowsValidationMessage()
        {
            // The anonymous login comes first so the create form is posted within a signed-in
            // session.
            await _host.Send(HttpMethod.Get, "/Login");
            var response = await _host.PostForm("/BastionServers/CreatePg", "/BastionServers/CreatePg", Fields("", "bastion"));
            // An empty code re-renders the form with status 200 and the required-field message,
            // and no servers file is written.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Требуется поле Код сервера", WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync()));
            Assert.False(File.Exists(Path.Combine(_host.WebRoot, Consts.ServersFileName)));
        }

        [Fact]
        public async Task UnauthorizedAndAnonymousCallersAreTurnedAway()
        {
            var page = await _host.Send(HttpMethod.Get, "/BastionServers", follow: false);
            // Following the first redirect by hand leads to /Login, with returnurl holding the
            // originally requested path.
            var unauthorized = await _host.Send(HttpMethod.Get, page.Headers.Location.PathAndQuery, follow: false);
            Assert.Equal("/Login?returnurl=%2FBastionServers", unauthorized.Headers.Location.OriginalString);
            // Without a session, API calls answer with the JSON string "unauthorized" instead of
            // redirecting. After the anonymous login they answer "access denied", so an anonymous
            // session reaches pages but not the API.
            Assert.Equal("\"unauthorized\"", await (await _host.Send(HttpMethod.Get, "/api/GetServers")).Content.ReadAsStringAsync());

            await _host.Send(HttpMethod.Get, "/Login");
            Assert.Equal("\"access denied\"", await (await _host.Send(HttpMethod.Get, "/api/GetServers")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task LoginAgainstUnreachableServerShowsFormWithErrors()
        {
            // Once an authentication server that cannot be reached is configured, /Login shows the
            // credential form instead of signing in anonymously.
            _host.Config.AddServer(new BastionPostgreSqlDbServer
            {
                Code = "AUTH", IP = "127.0.0.1", Port = "1", DataBaseName = "none", UserName = "iks", Password = "x", IsAuthenticationServer = true
            });
            Assert.Contains("name=\"Opername\"", await _host.Text("/Login"));
            var response = await _host.Send(HttpMethod.Post, "/Login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Opername"] = "admin", ["Password"] = "admin", ["returnUrl"] = "/BastionServers"
            }));
            // The failed login re-renders the form with the error text and keeps returnUrl as a
            // field value.
            var html = WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
            Assert.Contains("Не удалось выполнить вход", html);
            Assert.Contains("Убедитесь, что сервер(а) авторизации доступен(ы)", html);
            Assert.Contains("value=\"/BastionServers\"", html);
        }

        [Fact]
        public async Task ApiDescriptionAndInfoPages()
        {
            // The description lists methods with nullable parameter types, and array return types
            // link to their object pages.
            var api = await _host.Text("/api");
            Assert.Contains("/api/GetPasses", api);
            Assert.Contains("Int32? startFrom", api);
            Assert.Contains("<a href=/api/ObjectDescription?object=Pass><b>Pass</b></a>[]", api);
            Assert.Contains("Отсутствует файл лицензии", api);

            // The object query parameter is matched without regard to case: "Object" here and
            // "object" in the generated link.
            var pass = await _host.Text("/api/ObjectDescription?Object=Pass");
            Assert.Contains("<b>Pass</b> (Пропуск)", pass);
            Assert.Contains("DateTime? DateFrom", pass);

            // The page writes the licensing info file into the web root and reports its full path.
            var info = await _host.Text("/Home/GenerateInfoFile");
            var file = Path.Combine(_host.WebRoot, Consts.InfoForLicenseFileName);
            Assert.Contains("Файл с информацией для лицензирования сгенерирован: " + file, info);
            Assert.True(File.Exists(file));

            // The error page also carries the license error text.
            var error = await _host.Text("/Home/Error");
            Assert.Contains("Возникла непредвиденная ошибка", error);
            Assert.Contains("Отсутствует файл лицензии", error);
        }
    }
}
