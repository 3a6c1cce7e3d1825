/*
 * Keeps a list of database server records in an XML file under the web root and checks a
 * hardware-bound license file kept beside it. ReadServers and WriteServers handle all access to
 * the server file and share one lock. The public add, update and delete methods read the whole
 * list, change it in memory and write it all back. GetServers joins the list with GetLicense to
 * mark how many servers the license covers. GetLicense decrypts the license in two passes, and the
 * second pass is keyed by a string built from the first non-loopback network card's address, which
 * GenerateHardwareInfoFile also writes to a file.
 */
using TelnoLio.IKS.Models;
using TelnoLio.IKS.Utils;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace TelnoLio.IKS.Services
{
    public class ConfigurationManager : IConfiguration
    {
        #region Data

        private IHostingEnvironment _hostEnv;
        /// <summary>
        /// Guards the servers file so that, within this instance, a read never overlaps the
        /// delete-and-recreate done by WriteServers.
        /// </summary>
        private readonly Object _serversLocker = new Object();

        #endregion
        #region Construct&Destruct

        public ConfigurationManager(IHostingEnvironment hostEnv)
        {
            _hostEnv = hostEnv;
        }

        #endregion
        #region Private

        /// <summary>
        /// Returns the deserialized list, or null when the file is missing or its root is not a
        /// List of BaseDbServer; callers turn null into an empty list.
        /// </summary>
        private IEnumerable<BaseDbServer> ReadServers()
        {
            lock (_serversLocker)
            {
                try
                {
                    DataContractSerializer ser = new DataContractSerializer(typeof(List<BaseDbServer>));
                    using (FileStream fs = new FileStream(Path.Combine(_hostEnv.WebRootPath, Consts.ServersFileName), FileMode.Open))
                    {
                        return ser.ReadObject(fs) as List<BaseDbServer>;
                    }
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
            }
        }

        private void WriteServers(IEnumerable<BaseDbServer> servers)
        {
            lock (_serversLocker)
            {
                // The old file is deleted first because FileMode.CreateNew throws if the file
                // still exists; File.Delete does not throw when the file is absent.
                File.Delete(Path.Combine(_hostEnv.WebRootPath, Consts.ServersFileName));
                using (FileStream fs = new FileStream(Path.Combine(_hostEnv.WebRootPath, Consts.ServersFileName), FileMode.CreateNew))
                {
                    DataContractSerializer ser = new DataContractSerializer(typeof(List<BaseDbServer>));
                    ser.WriteObject(fs, servers);
                }
            }
        }

        #endregion

        /// <summary>
        /// Every call re-reads both the server file and the license. With a license Count of 2 and
        /// three servers, indexes 0 and 1 get IsLicensed true, and index 2 gets false plus the
        /// over-limit message, as long as the license had no error. When the license failed, its
        /// Error is copied to every server instead.
        /// </summary>
        public IEnumerable<BaseDbServer> GetServers()
        {
            var ret = (ReadServers()?.ToList()) ?? new List<BaseDbServer>();

            License license = GetLicense();
            for (int i = 0; i < ret.Count(); i++)
            {
                ret[i].IsLicensed = i < license.Count;
                ret[i].LicenseError = license.Error;
                if(string.IsNullOrEmpty(license.Error) && i >= license.Count)
                {
                    ret[i].LicenseError = $"Превышено количество лицензий (файл лицензии для работы {license.Count} серверов)";
                }
            }

            return ret;
        }

        public BaseDbServer GetServerById(Guid id)
        {
            // Goes through GetServers, so the returned server carries the license flags; returns
            // null when the list is empty or no Id matches.
            var servers = GetServers();
            if (servers.Count() > 0)
            {
                return servers.FirstOrDefault(x => x.Id == id);
            }
            return null;
        }

        public void UpdateServer(BaseDbServer newServerData)
        {
            // Reads the raw list rather than GetServers, so no license flags are computed here; a
            // missing file or an unknown Id ends the call without writing.
            var servers = ReadServers();
            var item = servers?.FirstOrDefault(srv => srv.Id.Equals(newServerData.Id));
            if (item == null)
            {
                return;
            }
            item.Code = newServerData.Code;
            item.Name = newServerData.Name;
            item.IP = newServerData.IP;
            item.Port = newServerData.Port;
            // DataBaseName is copied only when both the stored and the incoming record are
            // BastionPostgreSqlDbServer.
            if (item is BastionPostgreSqlDbServer && newServerData is BastionPostgreSqlDbServer)
            {
                (item as BastionPostgreSqlDbServer).DataBaseName = (newServerData as BastionPostgreSqlDbServer).DataBaseName;
            }
            item.UserName = newServerData.UserName;
            item.Password = newServerData.Password;
            item.IsAuthenticationServer = newServerData.IsAuthenticationServer;

            // The code is made unique against every other server, ignoring case, by appending a
            // counter to the requested code. With "DB" and "db (1)" already present, a requested
            // "Db" becomes "Db (1)", then "Db (2)".
            string parseCode = newServerData.Code;
            List<string> codes = new List<string>();
            foreach (BaseDbServer serv in servers.Where(srv => !srv.Id.Equals(newServerData.Id)))
            {
                codes.Add(serv.Code.ToUpper());
            }

            int iter = 1;
            while (codes.Contains(item.Code.ToUpper()))
            {
                item.Code = $"{parseCode} ({iter++})";
            }

            WriteServers(servers);
        }

        public void DeleteServer(Guid id)
        {
            // When the Id is not found, Remove gets null and changes nothing, but the list is
            // still written back; a missing file ends up as an empty list.
            var servers = ReadServers()?.ToList() ?? new List<BaseDbServer>();
            var item = servers.FirstOrDefault(x => x.Id == id);
            servers.Remove(item);
            WriteServers(servers);
        }

        public void AddServer(BaseDbServer serv)
        {
            var servers = ReadServers()?.ToList() ?? new List<BaseDbServer>();

            // Applies the same case-insensitive renaming as UpdateServer, here against all stored
            // servers; the caller's object is changed in place.
            string parseCode = serv.Code;
            List<string> codes = new List<string>();
            foreach (BaseDbServer s in servers)
            {
                codes.Add(s.Code.ToUpper());
            }

            int iter = 1;
            while (codes.Contains(serv.Code.ToUpper()))
            {
                serv.Code = $"{parseCode} ({iter++})";
            }

            // A fresh Id is always assigned, replacing any Id the caller set.
            serv.Id = Guid.NewGuid();
            servers.Add(serv);
            WriteServers(servers);
        }

        /// <summary>
        /// Status starts false and becomes true only after every check passes. Each failure is
        /// turned into a Russian-language Error message instead of being thrown.
        /// </summary>
        public License GetLicense()
        {
            License lic = new License
            {
                Status = false
            };
            try
            {
                // Only the first 2048 bytes of the license file are read; unread positions in the
                // buffer stay zero.
                byte[] temp = new byte[2048];
                using (FileStream fstream = System.IO.File.Open(Path.Combine(_hostEnv.WebRootPath, Consts.LicenseFileName), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (fstream.Length == 0)
                    {
                        throw new IKSEmptyLicenseFileException();
                    }
                    fstream.Read(temp, 0, 2048);
                }

                // Finds the length of the encrypted data by scanning from index 1 for the first
                // run of ten zero bytes; nullLen ends at the start of that run. For a 100-byte
                // file with no such run inside it, the run starts at the buffer's zero padding, so
                // nullLen is 100. Zero bytes at the end of a shorter file are cut off along with
                // the padding.
                int nullLen = 0;
                for (int i = 0; i < 1000000; i++)
                {
                    nullLen++;
                    if (temp[nullLen] == 0 && temp[nullLen + 1] == 0 && temp[nullLen + 2] == 0 && temp[nullLen + 3] == 0 && temp[nullLen + 4] == 0 &&
                        temp[nullLen + 5] == 0 && temp[nullLen + 6] == 0 && temp[nullLen + 7] == 0 && temp[nullLen + 8] == 0 && temp[nullLen + 9] == 0)
                    {
                        break;
                    }
                }

                byte[] dataFromLicenseFile = new byte[nullLen];
                for (int i = 0; i < nullLen; i++)
                {
                    dataFromLicenseFile[i] = temp[i];
                }

                // The first pass uses a fixed key. Its output is treated as Base64 text holding a
                // second layer keyed by the hardware string, and a mismatched hardware key is
                // reported through the CryptographicException handler below.
                var tempRes = EncryptionExtensions.Decrypt(
                            dataFromLicenseFile,
                            Encoding.UTF8.GetBytes(Consts.LICENSESTRKEY),
                            Consts.LICENSEIVKEY);

                tempRes = EncryptionExtensions.Decrypt(
                            Convert.FromBase64String(tempRes),
                            Encoding.UTF8.GetBytes(GetHardwareInfoString()),
                            Consts.LICENSEIVKEY);

                // The decrypted text is dot-separated. Fields 0, 1 and 4 must equal fixed markers,
                // field 2 is a Windows file time for the expiry, and field 3 is the server count
                // or "infinity". Text with fewer than five fields throws an index error, which the
                // general handler reports.
                string[] sp = tempRes.Split('.');

                if (!String.Equals(sp[0], "telnolio") || !String.Equals(sp[1], "iksv2") || !String.Equals(sp[4], "module"))
                {
                    throw new IKSIncorrectLicenseFileException();
                }

                // DateTime.FromFileTime returns local time, which matches the DateTime.Now
                // comparison on the next line.
                lic.ExpirationDate = DateTime.FromFileTime(Convert.ToInt64(sp[2]));
                if (DateTime.Now > lic.ExpirationDate)
                {
                    throw new IKSLicenseExpirateException(lic.ExpirationDate);
                }

                // "infinity" is mapped to Int32.MaxValue, so GetServers never marks a server as
                // over the limit.
                lic.Count = String.Equals(sp[3], "infinity") ? Int32.MaxValue: Convert.ToInt32(sp[3]);
                lic.Status = true;
            }
            catch (System.UnauthorizedAccessException)
            {
                lic.Error = "Нет доступа к файлу лицензии";
            }
            catch (System.IO.FileNotFoundException)
            {
                lic.Error = "Отсутствует файл лицензии";
            }
            catch (IKSException iex)
            {
                // The exceptions thrown above reach this handler only if they derive from
                // IKSException; otherwise the general handler wraps them.
                lic.Error = iex.Message;
            }
            catch (CryptographicException)
            {
                lic.Error = "Файл лицензии не соответствует аппаратной конфигурации сервера (сгенерирован для другой системы) или повреждён (некорректен)";
            }
            catch (Exception ex)
            {
                lic.Error = $"Ошибка чтения файла лицензии ({ex.ToString()}: {ex.Message})";
            }

            return lic;
        }

        public string GenerateHardwareInfoFile()
        {
            // Writes the hardware string as DataContract-serialized XML, replacing any earlier
            // file, and returns the full path.
            string fileName = Path.Combine(_hostEnv.WebRootPath, Consts.InfoForLicenseFileName);
            File.Delete(fileName);
            using (FileStream fs = new FileStream(fileName, FileMode.CreateNew))
            {
                DataContractSerializer ser = new DataContractSerializer(typeof(string));
                ser.WriteObject(fs, GetHardwareInfoString());
            }

            return fileName;
        }

        #region Private
        /// <summary>
        /// Takes the physical address of the first non-loopback network interface as hex text and
        /// pads it on the right with '0' to 32 characters, so a 12-digit address becomes those
        /// digits plus 20 zeros. With no such interface the result is 32 zeros. Since all 32
        /// characters are ASCII, they give a 32-byte UTF-8 key for the second license pass.
        /// </summary>
        private string GetHardwareInfoString()
        {
            return (NetworkInterface.GetAllNetworkInterfaces()?.FirstOrDefault(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback)?
                .GetPhysicalAddress().ToString().PadRight(32, '0') ?? "").PadLeft(32, '0');
        }
        #endregion

        public IEnumerable<BaseDbServer> GetAuthenticationServers()
        {
            // Uses the raw list, so the results carry no license flags; the filter is deferred and
            // runs only when the caller enumerates it.
            return (ReadServers() ?? new List<BaseDbServer>()).Where(serv => serv.IsAuthenticationServer == true);
        }
    }
}
