/*
 * Shared helpers for the database tests. Server builds connection settings, Api wraps servers in
 * an APIController over one shared PostgreSqlDbDataService, and Sql runs arrange and check queries
 * directly. Unique and UniqueCard give per-run names and card codes so tests can share one
 * database without colliding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using TelnoLio.IKS.Controllers;
using TelnoLio.IKS.Models;
using TelnoLio.IKS.Services;

namespace TelnoLio.IKS.Tests
{
    /// <summary>
    /// The database stand-in that stubs/database/start.sh creates (settings from IKS_DB_* when set), and the
    /// API controller handed servers that the test itself marks licensed.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// Each setting falls back to a built-in default when its environment variable is unset,
        /// and an explicit password wins over both. IsAuthenticationServer is set so that
        /// GetAuthenticationServers returns this server.
        /// </summary>
        public static BastionPostgreSqlDbServer Server(string code = "SRV", string password = null) => new BastionPostgreSqlDbServer
        {
            Code = code,
            IP = Environment.GetEnvironmentVariable("IKS_DB_HOST") ?? "127.0.0.1",
            Port = Environment.GetEnvironmentVariable("IKS_DB_PORT") ?? "5432",
            DataBaseName = Environment.GetEnvironmentVariable("IKS_DB_NAME") ?? "bastion",
            UserName = Environment.GetEnvironmentVariable("IKS_DB_USER") ?? "iks",
            Password = password ?? Environment.GetEnvironmentVariable("IKS_DB_PASSWORD") ?? "iks",
            IsAuthenticationServer = true
        };

        /// <summary>
        /// One service instance is shared by every test and by every controller that Api builds.
        /// </summary>
        public static readonly PostgreSqlDbDataService Service = new PostgreSqlDbDataService();

        /// <summary>
        /// With no servers given, Api uses the default SRV server, which is why most calls address
        /// "SRV".
        /// </summary>
        public static APIController Api(params BaseDbServer[] servers) =>
            new APIController(new LicensedServers(servers.Length == 0 ? new BaseDbServer[] { Server() } : servers), Service);

        /// <summary>
        /// Runs arrange SQL with parameters @p0, @p1, ... and returns the first column of the first row.
        /// </summary>
        public static object Sql(string sql, params object[] values)
        {
            // Always connects with the default server settings, whatever servers a test passed to
            // Api. Servers "A" and "B" built by Server point at the same database anyway.
            var srv = Server();
            using (var conn = new NpgsqlConnection($"Host={srv.IP};Port={srv.Port};Database={srv.DataBaseName};Username={srv.UserName};Password={srv.Password}"))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    for (var i = 0; i < values.Length; i++)
                        cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                    // The connection and command are opened and disposed on every call, so no
                    // session state carries over between calls.
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Appends the first eight hex digits of a new GUID, so a prefix "Org" gives something like
        /// "Org 1a2b3c4d".
        /// </summary>
        public static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Twelve upper-case hex digits, the length the API zero-pads card codes to.
        /// </summary>
        public static string UniqueCard() => Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();

        /// <summary>
        /// Marks every server it is given as licensed by setting the flag on the passed objects
        /// themselves, so a test can still change a server's licence state afterwards. Only the two
        /// listing methods work; every other member throws NotSupportedException.
        /// </summary>
        private sealed class LicensedServers : IConfiguration
        {
            private readonly BaseDbServer[] _servers;

            public LicensedServers(BaseDbServer[] servers)
            {
                _servers = servers;
                foreach (var server in servers) server.IsLicensed = true;
            }

            public IEnumerable<BaseDbServer> GetServers() => _servers;
            public IEnumerable<BaseDbServer> GetAuthenticationServers() => _servers.Where(s => s.IsAuthenticationServer);
            public BaseDbServer GetServerById(Guid id) => throw new NotSupportedException();
            public void UpdateServer(BaseDbServer newServerData) => throw new NotSupportedException();
            public void DeleteServer(Guid id) => throw new NotSupportedException();
            public void AddServer(BaseDbServer serv) => throw new NotSupportedException();
            public License GetLicense() => throw new NotSupportedException();
            public string GenerateHardwareInfoFile() => throw new NotSupportedException();
        }
    }
}
