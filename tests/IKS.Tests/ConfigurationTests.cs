/*
 * Checks ConfigurationManager against a throwaway web root that each test instance creates and
 * Dispose deletes recursively. Tests write, empty, corrupt or replace the license and servers
 * files directly, then read back through GetLicense, GetServers and the update calls. A license
 * file changed between calls changes the next reported error, and that error is also copied onto
 * every server.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Hosting.Internal;
using TelnoLio.IKS.Models;
using TelnoLio.IKS.Services;
using Xunit;

namespace TelnoLio.IKS.Tests
{
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the folder name keeps the web roots of concurrently running test
        /// instances apart.
        /// </summary>
        private readonly string _webRoot = Path.Combine(Path.GetTempPath(), "iks-tests-" + Guid.NewGuid());
        private readonly ConfigurationManager _config;

        public ConfigurationTests()
        {
            Directory.CreateDirectory(_webRoot);
            _config = new ConfigurationManager(new HostingEnvironment { WebRootPath = _webRoot });
        }

        public void Dispose() => Directory.Delete(_webRoot, true);

        private static BastionPostgreSqlDbServer Server(string code) => new BastionPostgreSqlDbServer
        {
            Code = code, Name = "Сервер " + code, IP = "127.0.0.1", Port = "5432", DataBaseName = "bastion", UserName = "iks", Password = "s3cret"
        };

        private string LicensePath => Path.Combine(_webRoot, Consts.LicenseFileName);

        [Fact]
        public void LicenceErrorsMarkServersUnlicensed()
        {
            _config.AddServer(Server("A"));
            _config.AddServer(Server("B"));

            Assert.Equal("Отсутствует файл лицензии", _config.GetLicense().Error);
            Assert.All(_config.GetServers(), s =>
            {
                Assert.False(s.IsLicensed);
                Assert.Equal("Отсутствует файл лицензии", s.LicenseError);
            });

            File.WriteAllBytes(LicensePath, new byte[0]);
            Assert.Equal("Файл лицензии пуст (не содержит данных)", _config.GetLicense().Error);
            Assert.All(_config.GetServers(), s => Assert.Equal("Файл лицензии пуст (не содержит данных)", s.LicenseError));

            // Sixty-four arbitrary bytes are read as a license but do not match this machine's
            // hardware. StartsWith is used because the message carries further detail after this
            // prefix.
            File.WriteAllBytes(LicensePath, Enumerable.Range(1, 64).Select(i => (byte)i).ToArray());
            Assert.StartsWith("Файл лицензии не соответствует аппаратной конфигурации сервера", _config.GetLicense().Error);

            File.Delete(LicensePath);
            // Replacing the file with a directory of the same name makes the read fail, and this
            // is reported as no access rather than as a missing file.
            Directory.CreateDirectory(LicensePath);
            var unreadable = _config.GetLicense();
            Assert.False(unreadable.Status);
            Assert.Equal("Нет доступа к файлу лицензии", unreadable.Error);
            Assert.All(_config.GetServers(), s => Assert.False(s.IsLicensed));
        }

        [Fact]
        public void ServersAreAddedUpdatedAndDeletedById()
        {
            _config.AddServer(Server("SRV"));
            // Codes clash without regard to case, so "srv" is stored as "srv (1)". Update follows
            // the same rule: renaming that server to "OTHER" clashes with "Other" and yields
            // "OTHER (1)".
            _config.AddServer(Server("srv"));
            _config.AddServer(Server("Other"));
            var servers = _config.GetServers().ToList();
            Assert.Equal(new[] { "SRV", "srv (1)", "Other" }, servers.Select(s => s.Code));
            // Every added server gets its own non-empty Id, which update and delete then use.
            Assert.Equal(3, servers.Select(s => s.Id).Distinct().Count());
            Assert.DoesNotContain(Guid.Empty, servers.Select(s => s.Id));

            var changed = Server("OTHER");
            changed.Id = servers[1].Id;
            changed.DataBaseName = "second";
            _config.UpdateServer(changed);
            var updated = (BastionPostgreSqlDbServer)_config.GetServerById(servers[1].Id);
            Assert.Equal("OTHER (1)", updated.Code);
            Assert.Equal("second", updated.DataBaseName);
            Assert.Equal("SRV", _config.GetServerById(servers[0].Id).Code);

            // Deleting by Id removes only that server and keeps the others in their original
            // order.
            _config.DeleteServer(servers[1].Id);
            Assert.Equal(new[] { servers[0].Id, servers[2].Id }, _config.GetServers().Select(s => s.Id));
        }

        [Fact]
        public void UnreadableServersFileIsNotOverwritten()
        {
            var path = Path.Combine(_webRoot, Consts.ServersFileName);
            // A truncated XML root makes the servers file unreadable. Both adding and listing
            // throw, and the file text is unchanged afterwards, so a failed load never rewrites
            // the file.
            File.WriteAllText(path, "<ArrayOfBaseDbServer");
            Assert.ThrowsAny<Exception>(() => _config.AddServer(Server("A")));
            Assert.ThrowsAny<Exception>(() => _config.GetServers());
            Assert.Equal("<ArrayOfBaseDbServer", File.ReadAllText(path));
        }

        [Fact]
        public void PasswordIsStoredEncrypted()
        {
            // The stored XML holds an EncodedPassword element instead of the plain password.
            // GetServers decodes it back, and HiddenPassword masks it as six asterisks.
            _config.AddServer(Server("A"));
            var xml = File.ReadAllText(Path.Combine(_webRoot, Consts.ServersFileName));
            Assert.DoesNotContain("s3cret", xml);
            Assert.Contains("EncodedPassword", xml);
            var server = _config.GetServers().Single();
            Assert.Equal("s3cret", server.Password);
            Assert.Equal("******", server.HiddenPassword);
            Assert.Equal("bastion", ((BastionPostgreSqlDbServer)server).DataBaseName);
        }
    }
}
