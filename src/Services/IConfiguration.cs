/*
 * Declares configuration access: a server list managed by Guid, the servers used to authenticate
 * operators, license data, and generation of a hardware information file.
 */
using System;
using System.Collections.Generic;

namespace TelnoLio.IKS.Services
{
    using Models;

    public interface IConfiguration
    {
        IEnumerable<BaseDbServer> GetServers();

        BaseDbServer GetServerById(Guid id);

        void UpdateServer(BaseDbServer newServerData);

        void DeleteServer(Guid id);

        void AddServer(BaseDbServer serv);

        IEnumerable<BaseDbServer> GetAuthenticationServers();

        License GetLicense();

        string GenerateHardwareInfoFile();
    }
}
