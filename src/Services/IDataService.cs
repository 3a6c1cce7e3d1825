/*
 * Declares asynchronous operations, each run against the BaseDbServer passed as its first
 * argument: operator authentication, connection checks, reference data reads, pass queries and
 * changes, organisation and department maintenance, material-value and car passes, devices and
 * areas, person updates and constant lookups. Because the server is chosen per call, a caller can
 * try several servers in turn, as the login action does. Most operations that change data return a
 * Task<string>. Authenticate alone returns a bool, and GetPassCount returns a long.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelnoLio.IKS.Services
{
    using Models;

    public interface IDataService
    {
        /// <summary>
        /// The POST Login action calls this once per configured authentication server and signs the
        /// operator in on the first true result.
        /// </summary>
        Task<bool> Authenticate(BaseDbServer srv, string opername, string pwd);

        Task<string> CheckConnection(BaseDbServer srv);

        Task<IEnumerable<EntryPoint>> GetEntryPoints(BaseDbServer srv);

        Task<IEnumerable<AccessLevel>> GetAccessLevels(BaseDbServer srv);

        Task<IEnumerable<DictVal>> GetDictVals(BaseDbServer srv, int? category);

        Task<IEnumerable<CardEvent>> GetCardEvents(BaseDbServer srv, string cardCode, DateTime? dateFrom, DateTime? dateTo,
            bool withPhotos);

        Task<IEnumerable<Attendance>> GetAttendance(BaseDbServer srv, string cardCode, DateTime? dateFrom,
            DateTime? dateTo);

        Task<IEnumerable<Pass>> GetPasses(BaseDbServer srv, int? cardStatus, int? passType, bool? withoutPhoto,
            int? startFrom, int? maxCount, DateTime? startDateFrom, DateTime? startDateTo);

        Task<IEnumerable<Pass>> GetPassesByPerson(BaseDbServer srv, string name, string firstName, string secondName, DateTime? birthDate,
            string tableno, bool? withoutPhoto);

        Task<IEnumerable<Pass>> GetPassesByCardCode(BaseDbServer srv, string cardCode, bool? withoutPhoto);

        /// <summary>
        /// Takes the same card status and pass type filters as GetPasses, without the paging and
        /// date arguments.
        /// </summary>
        Task<long> GetPassCount(BaseDbServer srv, int? cardStatus, int? passType);

        /// <summary>
        /// The nullable flag gives implementations three states: true, false and not given.
        /// </summary>
        Task<string> PutPass(BaseDbServer srv, Pass pass, bool? useAccessLevelsInsteadOfEntryPoints);

        Task<string> BlockPass(BaseDbServer srv, string cardCode, string blockReason);

        Task<string> UnblockPass(BaseDbServer srv, string cardCode);

        Task<string> ReturnPass(BaseDbServer srv, string cardCode);

        Task<string> IssuePass(BaseDbServer srv, string name, string firstName, string secondName, DateTime birthDate,
            int passType, string cardCode);

        Task<IEnumerable<Org>> GetOrgs(BaseDbServer srv, string filter);

        Task<string> PutOrg(BaseDbServer srv, Org org);

        Task<string> UpdateOrg(BaseDbServer srv, string orgNewName, Org org);

        Task<string> DeleteOrg(BaseDbServer srv, Org org);

        Task<IEnumerable<Depart>> GetDeparts(BaseDbServer srv, string parentOrgName);

        Task<string> PutDepart(BaseDbServer srv, Depart depart);

        Task<string> UpdateDepart(BaseDbServer srv, string departNewName, Depart depart);

        Task<string> DeleteDepart(BaseDbServer srv, Depart depart);

        /// <summary>
        /// PutMVPass and PutCarPass share the issuePass switch, while their Issue and Withdraw
        /// counterparts act later on a nullable pass id.
        /// </summary>
        Task<string> PutMVPass(BaseDbServer srv, MatValuePass matValuePass, bool issuePass);

        Task<IEnumerable<MatValuePass>> GetMVPasses(BaseDbServer srv, int? status);

        /// <summary>
        /// Both ByPersonPass lookups find material-value and car passes from a PassBrief rather
        /// than from a card code.
        /// </summary>
        Task<IEnumerable<MatValuePass>> GetMVPassesByPersonPass(BaseDbServer srv, PassBrief pass);

        Task<string> IssueMVPass(BaseDbServer srv, int? passId);

        Task<string> WithdrawMVPass(BaseDbServer srv, int? passId);

        Task<string> PutCarPass(BaseDbServer srv, CarPass carPass, bool issuePass);

        Task<IEnumerable<CarPass>> GetCarPasses(BaseDbServer srv, int? status);

        Task<IEnumerable<CarPass>> GetCarPassesByPersonPass(BaseDbServer srv, PassBrief pass);

        Task<string> IssueCarPass(BaseDbServer srv, int? passId);

        Task<string> WithdrawCarPass(BaseDbServer srv, int? passId);

        Task<IEnumerable<Device>> GetDevices(BaseDbServer srv, int? driverId, int? deviceType);

        Task<IEnumerable<ControlArea>> GetControlAreas(BaseDbServer srv);

        Task<IEnumerable<AccessPoint>> GetAccessPoints(BaseDbServer srv);

        /// <summary>
        /// The current name parts, birth date and table number are passed as separate arguments
        /// beside the Person argument.
        /// </summary>
        Task<string> UpdatePersonData(BaseDbServer srv, string name, string firstName, string secondName, DateTime? birthDate, Person newPersonData, string tableNo);

        Task<string> GetBConst(BaseDbServer srv, string constName);

        Task<string> GetElsmQrKey(BaseDbServer srv);
    }
}
