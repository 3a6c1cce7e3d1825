/*
 * Implements the data service on a PostgreSQL database through Npgsql. It covers login checks,
 * card blocking, dictionaries, personal passes, attendance and card events, organisations and
 * departments, devices, vehicle passes and material-value passes. Every public method goes through
 * one of two helpers. GetObjects runs a text query and builds one model per row from an XML
 * element of uppercased column attributes. ExecuteOperation runs SQL or a stored procedure in its
 * own committed transaction and returns a DbOperationResult of output parameters, optional row
 * values and a Result text of "OK" or an error message. No connection is shared, so multi-step
 * writes such as PutCarPass and PutMVPass commit each step separately.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using TelnoLio.IKS.Models;
using TelnoLio.IKS.Utils;
using Npgsql;
using NpgsqlTypes;

namespace TelnoLio.IKS.Services
{
    /// <summary>
    /// Holds no fields: every method takes the server settings and opens a fresh connection for
    /// each database call, so one instance can serve any number of servers.
    /// </summary>
    public sealed class PostgreSqlDbDataService : IDataService
    {
        public async Task<bool> Authenticate(BaseDbServer srv, string opername, string pwd)
        {
            // DbOperationResult serves only as a row marker here, because its XElement constructor
            // ignores the row, so only whether any row came back matters. Errors are swallowed by
            // GetObjects with rethrow off, so a database failure yields an empty list and reads as
            // a refused login.
            var operators = await GetObjects<DbOperationResult>(@"select o.operator_id
from operator.operators o
left join operator.roles r on o.operator_role_id = r.operator_role_id
left join operator.role_privileges rp on r.operator_role_id = rp.operator_role_id
where o.is_active = true and o.name = :OPERNAME and o.password = :PWD and rp.has_iks_login = true", 
                new[] 
                {
                    CreateParameter("opername", opername),
                    CreateParameter("pwd", pwd)
                }, 
                srv, 
                false);
            return operators.Any();
        }

        public async Task<string> CheckConnection(BaseDbServer srv)
        {
            // The count row is never read because returnAllReaderData is false. The result is
            // therefore just "OK" or the error text, for example the mapped message for a missing
            // database or failed authentication.
            var data = await ExecuteOperation(@"select count(*) from common.bconsts", null, srv, CommandType.Text);
            return data.Result;
        }

        #region Блокировка пропусков (IKSMessages)

        /// <summary>
        /// Blocks a card through msg_block_pass with pblockedid 1. The card number is uppercased
        /// but not padded, unlike PutPass.
        /// </summary>
        public async Task<string> BlockPass(BaseDbServer srv, string cardNo, string blockReason)
        {
            var pars = new[]
            {
                CreateParameter("pcardno", cardNo.ToUpper()),
                CreateParameter("pblockedid",1),
                CreateParameter("pblockreason",blockReason),
                CreateParameter("perr_out","", ParameterDirection.Output)
            };
            dynamic data = await ExecuteOperation("iks.msg_block_pass", pars, srv, CommandType.StoredProcedure);
            // A non-empty perr_out from the procedure wins. Otherwise ExecuteOperation's Result is
            // returned, which is "OK" on success or the exception message.
            return data["perr_out"] != null && !string.IsNullOrEmpty(data["perr_out"]?.ToString()) ? data["perr_out"].ToString() : data.Result;
        }

        /// <summary>
        /// Uses the same procedure as BlockPass with pblockedid 0 and an empty reason, so both
        /// share one error convention.
        /// </summary>
        public async Task<string> UnblockPass(BaseDbServer srv, string cardNo)
        {
            var pars = new[]
            {
                CreateParameter("pcardno", cardNo.ToUpper()),
                CreateParameter("pblockedid",0),
                CreateParameter("pblockreason",""),
                CreateParameter("perr_out","", ParameterDirection.Output)
            };
            dynamic data = await ExecuteOperation("iks.msg_block_pass", pars, srv, CommandType.StoredProcedure);
            return data["perr_out"] != null && !string.IsNullOrEmpty(data["perr_out"]?.ToString()) ? data["perr_out"].ToString() : data.Result;
        }

        #endregion Блокировка пропусков (IKSMessages)

        #region Dictval

        /// <summary>
        /// Reads one column of common.global_params: parname becomes the selected column and also
        /// the key read back. With returnAllReaderData the last row read wins.
        /// </summary>
        private async Task<string> GetGlobParam(BaseDbServer srv, string parname)
        {
            dynamic data = await ExecuteOperation(@"select <paramname> from common.global_params".Replace("<paramname>", parname), null, srv, CommandType.Text, true);
            // On success returns the column value, or null when there is no row. On failure
            // returns the error text itself, so callers that parse a number end up with 0 when the
            // read fails.
            return data.Result == "OK" ? data[parname]?.ToString() : data.Result;
        }

        public async Task<IEnumerable<DictVal>> GetDictVals(BaseDbServer srv, int? category)
        {
            // When category is null the query has no placeholder and the parameter is simply not
            // referenced. Otherwise only rows of that attribute id are returned.
            return await GetObjects<DictVal>(category is null 
                    ? "select attributeid as category, attributeval as value from staff.dictvals"
                    : @"select attributeid as category, attributeval as value from staff.dictvals
where attributeid = :CATEGORY", 
                new[] { CreateParameter("category", category) },
                srv,
                false);
        }

        #endregion Dictval

        #region Dictarea (EntryPoints)

        public async Task<IEnumerable<EntryPoint>> GetEntryPoints(BaseDbServer srv)
        {
            // The device type is fixed in the query. Each entry point is stamped with srv.Code so
            // PutPass can later keep only the entry points that belong to the server it writes to.
            var entryPoints = await GetObjects<EntryPoint>(@"select device_id as subdeviceno, name as subdevicename from driver.devices where device_type_id = 19", null, srv, false);
            entryPoints.ToList().ForEach(ep => ep.ServID = srv.Code);
            return entryPoints;
        }

        #endregion Dictarea

        #region AccessLevels

        public async Task<IEnumerable<AccessLevel>> GetAccessLevels(BaseDbServer srv)
        {
            // Same pattern as GetEntryPoints: all access levels, each tagged with the server code
            // so PutPass can pick the one for its server.
            var accessLevels = await GetObjects<AccessLevel>(@"select accesslevel, accesslevelname from staff.acclname", null, srv, false);
            accessLevels.ToList().ForEach(al => al.ServID = srv.Code);
            return accessLevels;
        }

        #endregion AccessLevels

        #region Pass

        /// <summary>
        /// Builds the shared pass query. It ends in "where 1=1 " so callers can append "and ..."
        /// filters without tracking whether a where clause already exists. The aliases must match
        /// what PassExtended reads, because GetObjects exposes each column under its uppercased
        /// alias. The photo column is omitted entirely when withphoto is false.
        /// </summary>
        private static string GetSqlSelectPasses(bool withphoto)
        {
            return @"select c.fullcardcode as cardcode, ps.passtype, ps.startdate as datefrom, ps.enddate as dateto, ps.cardstatus,
p.name,p.firstname, p.secondname, p.tableno, d2.attributeval as personcat, d3.attributeval as post, p.comments,
ps.alterdate as passcreatedate, ps.createdate as issuedate, p.createdate as personcreatedate,
d1.attributeval as docissueorgan, p.docser, p.docno, p.docissuedate, p.birthdate, p.birthplace, p.address, p.phone, " +
                (withphoto ? "p.photo as foto," : "") +
                   @" p.addfld1,
p.addfld2, p.addfld3, p.addfld4, p.addfld5, p.addfld6, p.addfld7, p.addfld8, p.addfld9, p.addfld10, p.addfld11, p.addfld12, 
p.addfld13, p.addfld14, p.addfld15, p.addfld16, p.addfld17, p.addfld18, p.addfld19, p.addfld20, p.depid, ps.accesslevel as accesslevelid, 
d4.attributeid as depattributeid, d5.attributeval as passcat, ps.pincode as pincode
from staff.pass ps
left join staff.person p on p.personid = ps.personid
left join staff.card c on c.cardid = ps.cardid
left join staff.dictvals d1 on d1.dictvalid = p.docissueorganid
left join staff.dictvals d2 on d2.dictvalid = p.personcatid
left join staff.dictvals d3 on d3.dictvalid = p.postid 
left join staff.dictvals d4 on d4.dictvalid = p.depid
left join staff.dictvals d5 on d5.dictvalid = ps.passkindid
where 1=1 ";
        }

        /// <summary>
        /// Pages through passes filtered by optional card status, pass type and start-date range.
        /// The from bound is inclusive and the to bound exclusive. startFrom is a 1-based row
        /// position.
        /// </summary>
        public async Task<IEnumerable<Pass>> GetPasses(BaseDbServer srv, int? cardStatus, int? passType, bool? withoutPhoto, int? startFrom, int? maxCount, DateTime? startDateFrom, DateTime? startDateTo)
        {
            var pars = new List<DbParameter>();
            // A null withoutPhoto counts as false, so the photo is included unless withoutPhoto is
            // explicitly true.
            var sql = GetSqlSelectPasses(withoutPhoto != true);
            if (cardStatus.HasValue)
            {
                // Every appended clause ends with a space so the next fragment stays separated.
                sql += "and ps.cardstatus = :CARDSTATUS ";
                pars.Add(CreateParameter("cardstatus", cardStatus.Value));
            }
            if (passType.HasValue)
            {
                sql += "and ps.passtype = :PASSTYPE ";
                pars.Add(CreateParameter("passtype", passType.Value));
            }
            if (startDateFrom.HasValue)
            {
                sql += "and ps.startdate >= :STARTDATEFROM ";
                pars.Add(CreateParameter("startdatefrom", startDateFrom.Value));
            }
            if (startDateTo.HasValue)
            {
                sql += "and ps.startdate < :STARTDATETO ";
                pars.Add(CreateParameter("startdateto", startDateTo.Value));
            }
            // Limit and offset are computed in SQL from two parameters: limit = maxcount -
            // startfrom and offset = startfrom - 1. Example: startFrom 11 and maxCount 10 give
            // maxcount 21, limit 10 and offset 10, which returns rows 11 to 20.
            sql += "limit :MAXCOUNT - :STARTFROM offset :STARTFROM - 1";
            // Null or 0 both mean the first row. This is normalised before either paging parameter
            // is created, because both depend on it.
            startFrom = !startFrom.HasValue || startFrom == 0 ? 1 : startFrom;
            // maxcount is shifted by startFrom so the SQL subtraction yields exactly maxCount.
            // Without maxCount the limit becomes int.MaxValue minus startFrom, which is
            // effectively unbounded.
            pars.Add(CreateParameter("maxcount", maxCount.HasValue ? maxCount.Value + startFrom.Value : int.MaxValue));
            pars.Add(CreateParameter("startfrom", startFrom.Value));
            // A failing query gives an empty list, because GetObjects is called with rethrow off.
            // Each returned row is then expanded.
            return await ExpandPasses(srv, await GetObjects<PassExtended>(sql, pars, srv, false));
        }

        /// <summary>
        /// Fills each extended pass with organisation and department names, its access level, that
        /// level's entry points and a time interval. This takes four separate database calls per
        /// pass. Null or empty input returns an empty list. The passes are modified in place and
        /// returned typed as Pass.
        /// </summary>
        public async Task<IEnumerable<Pass>> ExpandPasses(BaseDbServer srv, IEnumerable<PassExtended> extendedPasses)
        {
            var returnPasses = new List<Pass>();
            if (extendedPasses == null || !extendedPasses.Any())
                return returnPasses;
            foreach (var p in extendedPasses)
            {
                var pars = new[]
                {
                    CreateParameter("pattributeid", p.DepAttributeId),
                    CreateParameter("pdepid", p.DepId),
                    CreateParameter("pfullname","", ParameterDirection.Output),
                    CreateParameter("pparentorgfullname","", ParameterDirection.Output)
                };
                // get_fulldvname returns the full path name of the dictionary value and the full
                // name of its parent organisation as output parameters.
                var depNameData = await ExecuteOperation("iks.get_fulldvname", pars, srv, CommandType.StoredProcedure);
                // Attribute id 7 is the category GetOrgs lists as organisations. In that case the
                // value itself is the organisation and no department is set. Otherwise the value
                // is a department and the organisation comes from PPARENTORGFULLNAME.
                p.PersonData.Org = p.DepAttributeId == 7 ? depNameData["PFULLNAME"]?.ToString() : depNameData["PPARENTORGFULLNAME"]?.ToString();
                p.PersonData.Dep = p.DepAttributeId == 7 ? null : depNameData["PFULLNAME"]?.ToString();
                var accessLevels = new List<AccessLevel>();
                // At most one access level is kept. A missing level leaves AccessLevels as an
                // empty array, not null.
                var accessLevel = (await GetObjects<AccessLevel>("select accesslevel, accesslevelname from staff.acclname where accesslevel = :accesslevel",
                    new[] { CreateParameter("accesslevel", p.AccessLevelId) }, srv, false)).FirstOrDefault();
                if (accessLevel != null)
                {
                    accessLevel.ServID = srv.Code;
                    accessLevels.Add(accessLevel);
                }
                p.AccessLevels = accessLevels.ToArray();
                // Entry points are the sub-devices linked to the access level in staff.pacclev.
                // The left join keeps links whose device row is missing, with no name.
                var entryPoints = await GetObjects<EntryPoint>(
                    @"select p.subdeviceno, s.name as subdevicename from staff.acclname a, staff.pacclev p 
left join driver.devices s on S.device_id = p.subdeviceno 
where p.accesslevel = a.accesslevel and a.accesslevel = :ACCESSLEVEL",
                    new[] { CreateParameter("accesslevel", p.AccessLevelId) }, srv, false);
                entryPoints.ToList().ForEach(ep => ep.ServID = srv.Code);
                p.EntryPoints = entryPoints.ToArray();
                // Only the first distinct interval is assigned. With none, TimeInterval is null.
                var timeintervals = await GetObjects<TimeInterval>(@"select distinct tz.starttime as timestart, tz.endtime as timeend, 
tz.saturday as insaturday, tz.sunday as insunday, tz.holiday as inholidays
from staff.time_zones tz, staff.time_blocks b, staff.pacclev pa where tz.blockno = b.blockno and b.blockno = pa.blockno and pa.accesslevel = :ACCESSLEVEL",
                    new[] { CreateParameter("accesslevel", p.AccessLevelId) }, srv, false);
                p.TimeInterval = timeintervals.FirstOrDefault();
                returnPasses.Add(p);
            }
            return returnPasses;
        }

        /// <summary>
        /// Finds a personal pass id by the three name parts, pass type, card status, birth date and
        /// optional card code. A missing name part or birth date is not a wildcard: it matches only
        /// rows where that column is null or blank. Returns null when nothing matches or the query
        /// fails.
        /// </summary>
        private async Task<int?> GetPassId(BaseDbServer srv, PassBrief pass)
        {
            // Parameters are added only for conditions that will reference them, so the
            // placeholder set and the parameter list stay in step.
            var pars = new List<DbParameter>();
            if (!string.IsNullOrWhiteSpace(pass.PersonData.Name))
                pars.Add(CreateParameter("name", pass.PersonData.Name.Trim()));
            if (!string.IsNullOrWhiteSpace(pass.PersonData.FirstName))
                pars.Add(CreateParameter("firstname", pass.PersonData.FirstName.Trim()));
            if (!string.IsNullOrWhiteSpace(pass.PersonData.SecondName))
                pars.Add(CreateParameter("secondname", pass.PersonData.SecondName.Trim()));
            pars.Add(CreateParameter("passtype", pass.PassType));
            pars.Add(CreateParameter("status", pass.CardStatus));
            // Birth date is sent without time-zone conversion. A local midnight at UTC+3 would
            // otherwise become 21:00 of the previous day.
            if (pass.PersonData.BirthDate.HasValue)
                pars.Add(CreateParameter("birthdate", pass.PersonData.BirthDate, isDateWithTz: false));
            // Card codes are left-padded to 12 with '0' and uppercased, so "1a2b" becomes
            // "000000001A2B". An empty code, or one that pads to all zeros such as "0", adds no
            // parameter.
            if (!string.IsNullOrEmpty(pass.CardCode) && !string.Equals(pass.CardCode.PadLeft(12, '0'), "000000000000"))
                pars.Add(CreateParameter("fullcardcode", pass.CardCode.PadLeft(12, '0').ToUpper()));
            // Each angle-bracket placeholder is replaced by a fragment chosen with the same tests
            // used for the parameters above. Names compare case-insensitively through upper() on
            // both sides. Without a card code, a self-comparison stands where the card filter
            // would be.
            var data = await ExecuteOperation(@"select ps.passid as passid
from staff.pass ps
left join staff.person p on p.personid = ps.personid
left join staff.card c on c.cardid = ps.cardid
where <name_condition> and <firstname_condition> and <secondname_condition>
and ps.passtype = :passtype and ps.cardstatus = :status and <birthdate_condition> and <cardcode_condition>"
                .Replace("<birthdate_condition>", pass.PersonData.BirthDate.HasValue ?
                    "p.birthdate = :birthdate" :
                    "p.birthdate is null")
                .Replace("<name_condition>", !string.IsNullOrWhiteSpace(pass.PersonData.Name) ?
                    "upper(p.name) = upper(:name)" :
                    "(trim(p.name) is null or trim(p.name) = '')")
                .Replace("<firstname_condition>", !string.IsNullOrWhiteSpace(pass.PersonData.FirstName) ?
                    "upper(p.firstname) = upper(:firstname)" :
                    "(trim(p.firstname) is null or trim(p.firstname) = '')")
                .Replace("<secondname_condition>", !string.IsNullOrWhiteSpace(pass.PersonData.SecondName) ?
                    "upper(p.secondname) = upper(:secondname)" :
                    "(trim(p.secondname) is null or trim(p.secondname) = '')")
                .Replace("<cardcode_condition>", string.IsNullOrEmpty(pass.CardCode) || string.Equals(pass.CardCode.PadLeft(12, '0'), "000000000000") 
                    ? "c.fullcardcode = c.fullcardcode" 
                    : "c.fullcardcode = :fullcardcode"), pars.ToArray(), srv, CommandType.Text, true);
            // With returnAllReaderData every row overwrites the same key, so if several passes
            // match, the last row read decides. A value that does not parse gives 0, not null.
            if (data.IsOkResult() && data["passid"] != null)
            {
                int.TryParse(data["passid"].ToString(), out var passId);
                return passId;
            }
            return null;
        }
        /// <summary>
        /// Uses the same matching scheme as GetPassId over staff.person, except that tableno is
        /// optional. When tableno is empty the condition becomes "1 = 1" instead of requiring a
        /// blank column. Returns null when no row matches or the query fails. With several matches,
        /// the last row read wins.
        /// </summary>
        private async Task<int?> GetPersonId(BaseDbServer srv, string name, string firstname, string secondname, DateTime? birthDate, string tableno = null)
        {
            var pars = new List<DbParameter>();
            if (!string.IsNullOrWhiteSpace(name))
                pars.Add(CreateParameter("name", name.Trim()));
            if (!string.IsNullOrWhiteSpace(firstname))
                pars.Add(CreateParameter("firstname", firstname.Trim()));
            if (!string.IsNullOrWhiteSpace(secondname))
                pars.Add(CreateParameter("secondname", secondname.Trim()));
            // Kept as a plain timestamp so the stored calendar date is compared without shifting
            // to UTC.
            if (birthDate.HasValue)
                pars.Add(CreateParameter("birthdate", birthDate, isDateWithTz: false));
            if (!string.IsNullOrWhiteSpace(tableno))
                pars.Add(CreateParameter("tableno", tableno.Trim()));
            var sql = @"select p.personid from staff.person p where <name_condition> and <firstname_condition>
and <secondname_condition> and <tableno_condition> and <birthdate_condition>".Replace("<birthdate_condition>", birthDate.HasValue ?
                    "p.birthdate = :birthdate" :
                    "p.birthdate is null")
                .Replace("<name_condition>", !string.IsNullOrEmpty(name) ?
                    "upper(p.name) = upper(:name)" :
                    "(trim(p.name) is null or trim(p.name) = '')")
                .Replace("<firstname_condition>", !string.IsNullOrEmpty(firstname) ?
                    "upper(p.firstname) = upper(:firstname)" :
                    "(trim(p.firstname) is null or trim(p.firstname) = '')")
                .Replace("<secondname_condition>", !string.IsNullOrEmpty(secondname) ?
                    "upper(p.secondname) = upper(:secondname)" :
                    "(trim(p.secondname) is null or trim(p.secondname) = '')")
                .Replace("<tableno_condition>", !string.IsNullOrEmpty(tableno) ? "upper(p.tableno) = upper(:tableno)" : "1 = 1");
            // The personid column comes back under its uppercased name, which the case-insensitive
            // indexer below finds.
            var data = await ExecuteOperation(sql, pars.ToArray(), srv, CommandType.Text, true);
            if (data.IsOkResult() && data["personid"] != null)
            {
                int.TryParse(data["personid"].ToString(), out var personId);
                return personId;
            }
            return null;
        }
        public async Task<IEnumerable<Pass>> GetPassesByPerson(BaseDbServer srv, string name, string firstName, string secondName, DateTime? birthDate, string tableno, bool? withoutPhoto)
        {
            // The person is resolved first. An unknown person gives an empty array without any
            // pass query.
            var personId = await GetPersonId(srv, name, firstName, secondName, birthDate, tableno);
            // Appends the person filter to the shared query's "where 1=1" and expands every
            // matching pass.
            return personId.HasValue ? await ExpandPasses(srv, await GetObjects<PassExtended>(GetSqlSelectPasses(withoutPhoto != true) + " and p.personid = :personid", new[] { CreateParameter("personid", personId) }, srv, false)) : Array.Empty<Pass>();
        }

        public async Task<IEnumerable<Pass>> GetPassesByCardCode(BaseDbServer srv, string cardCode, bool? withoutPhoto)
        {
            // The card code is uppercased but not padded, so it must already be in the stored full
            // form to match.
            return await ExpandPasses(srv, await GetObjects<PassExtended>(GetSqlSelectPasses(withoutPhoto != true) + " and c.fullcardcode = :cardcode",
                new[] { CreateParameter("cardcode", cardCode.ToUpper()) }, srv, false));
        }

        /// <summary>
        /// Builds the where clause by hand. cardStatus alone gives "where ps.cardstatus = ...",
        /// passType alone gives "where ps.passtype = ...", and both are joined with "and".
        /// </summary>
        public async Task<long> GetPassCount(BaseDbServer srv, int? cardStatus, int? passType)
        {
            var sql = "select count(*) as count from staff.pass ps";
            if (cardStatus.HasValue)
                sql += " where ps.cardstatus = :CARDSTATUS";
            if (passType.HasValue)
                sql = cardStatus.HasValue ?
                $"{sql} and ps.passtype = :PASSTYPE" :
                $"{sql} where ps.passtype = :PASSTYPE";
            var pars = new List<DbParameter>();
            if (cardStatus.HasValue)
                pars.Add(CreateParameter("CARDSTATUS", cardStatus.Value));
            if (passType.HasValue)
                pars.Add(CreateParameter("PASSTYPE", passType.Value));
            // dynamic is used only so the indexer and Result can be read without casts. The
            // runtime type is still DbOperationResult.
            dynamic data = await ExecuteOperation(sql, pars, srv, CommandType.Text, true);
            // Returns -1 when the query fails or no count column was read. The value goes through
            // Convert.ToInt32 before widening to long.
            return data != null && data.Result == "OK" && data["count"] != null ? Convert.ToInt32(data["count"]) : -1;
        }

        /// <summary>
        /// Writes a person and their pass through put_pass in one procedure call, after two
        /// preparation steps. First the card is freed unless the same person already holds it
        /// actively. Then either an entry-point list or an access-level id is built for this
        /// server. useAccessLevelsInsteadOfEntryPoints selects which one the procedure receives;
        /// the other is sent empty or null.
        /// </summary>
        public async Task<string> PutPass(BaseDbServer srv, Pass pass, bool? useAccessLevelsInsteadOfEntryPoints)
        {
            #region Проверки и подготовка пропуска

            // Card preparation runs only when a card code is given. Without one, the pass is
            // written with an empty card number.
            if (!string.IsNullOrEmpty(pass.CardCode))
            {
                var needToFreeCard = true;
                var pars = new[]
                {
                    CreateParameter("pname", pass.PersonData?.Name),
                    CreateParameter("pfirstname", pass.PersonData?.FirstName),
                    CreateParameter("psecondname", pass.PersonData?.SecondName),
                    CreateParameter("pbirthdate", pass.PersonData?.BirthDate, isDateWithTz: false),
                    CreateParameter("pcardno", !string.IsNullOrEmpty(pass.CardCode) ? pass.CardCode.PadLeft(12, '0').ToUpper() : "")
                };
                // Looks for a pass with cardstatus 1 on this card that belongs to the same person,
                // matched by name parts and birth date case-insensitively. If the subquery finds
                // more than one person, the statement fails and the card is freed anyway.
                dynamic qdata = await ExecuteOperation(@"select p.passid from staff.pass p, staff.card c where p.personid = (select p.personid from staff.person p where upper(p.name) = upper(:PNAME) and upper(p.firstname) = upper(:PFIRSTNAME) and upper(p.secondname) = upper(:PSECONDNAME) and p.birthdate = :PBIRTHDATE) and p.cardid = c.cardid and c.fullcardcode = :PCARDNO and p.cardstatus = 1", pars, srv, CommandType.Text, true);
                // There are no output parameters here, so qdata holds only row values and Count >
                // 0 means a row was read.
                if (qdata.Count > 0 && qdata["passid"] != null)
                    needToFreeCard = false;
                if (needToFreeCard)
                {
                    // pcreatecard is 1 here, whereas ReturnPass calls the same procedure with 0.
                    var parscard = new[]
                    {
                        CreateParameter("pcardno", !string.IsNullOrEmpty(pass.CardCode) ? pass.CardCode.PadLeft(12, '0').ToUpper() : ""),
                        CreateParameter("pcardid","", ParameterDirection.Output),
                        CreateParameter("perr_out","", ParameterDirection.Output),
                        CreateParameter("pcreatecard",1)
                    };
                    dynamic carddata = await ExecuteOperation("iks.SET_CARD_FREE", parscard, srv, CommandType.StoredProcedure);
                    // A non-empty perr_out stops PutPass before anything is written for the
                    // person.
                    if (carddata["perr_out"] != null && !string.IsNullOrEmpty(carddata["perr_out"]?.ToString()))
                        return $"ошибка подготовки карты: {carddata["perr_out"]}";
                }
            }
            #endregion

            #region Проверки и подготовка данных

            var subdevarray = string.Empty;
            // Only entry points tagged with this server's code, compared case-insensitively, are
            // sent, each followed by ';'. For example, sub-devices 12 and 15 give "12;15;". Entry
            // points of other servers are skipped, so one Pass can be written to several servers
            // in turn.
            if (useAccessLevelsInsteadOfEntryPoints != true && pass.EntryPoints != null)
                pass.EntryPoints.Where(p => p != null && !string.IsNullOrEmpty(p.ServID) && p.ServID.ToUpper() == srv.Code.ToUpper()).ToList().ForEach(p => subdevarray += $@"{p.SubDeviceNo};");
            long? accessLevelId = null;
            // The first access level tagged for this server is used. If none is tagged, the id
            // stays null.
            if (useAccessLevelsInsteadOfEntryPoints == true)
                accessLevelId = pass.AccessLevels?.FirstOrDefault(a => string.Equals(a.ServID, srv.Code, StringComparison.InvariantCultureIgnoreCase))?.Id;
            // The configured photo width is read on every call. If it is missing, unreadable or
            // not a number, mw stays 0.
            var photoWidth = await GetGlobParam(srv, "PhotoWidth");
            // In entry-point mode TimeInterval must be set, since its times are read without a
            // null check. A five-character time such as "08:30" gets ":00" appended, and both
            // forms are prefixed with a fixed base date to make a full date-time string. In
            // access-level mode both times are "-".
            var timestart = useAccessLevelsInsteadOfEntryPoints == true ? "-" : pass.TimeInterval.TimeStart.Length == 5 ? $@"1899.12.30 {pass.TimeInterval.TimeStart}:00" : $@"1899.12.30 {pass.TimeInterval.TimeStart}";
            var timeend = useAccessLevelsInsteadOfEntryPoints == true ? "-" : pass.TimeInterval.TimeEnd.Length == 5 ? $@"1899.12.30 {pass.TimeInterval.TimeEnd}:00" : $@"1899.12.30 {pass.TimeInterval.TimeEnd}";
            int.TryParse(photoWidth, out var mw);

            #endregion

            #region Запись в БД

            // Blank org and department are sent as null rather than empty text. The photo is
            // Base64-decoded and passed through TransformPhoto with width mw; invalid Base64
            // throws FormatException here, outside ExecuteOperation's error handling. Day flags
            // use Convert.ToInt16, so true becomes 1, and false or a missing TimeInterval becomes
            // 0.
            var p = new DbParameter[]
            {
                CreateParameter("pname", pass.PersonData?.Name),
                CreateParameter("pfirstname", pass.PersonData?.FirstName),
                CreateParameter("psecondname", pass.PersonData?.SecondName),
                CreateParameter("ptableno", pass.PersonData?.TableNo?.Trim()),
                CreateParameter("pbirthdate", pass.PersonData?.BirthDate, isDateWithTz: false),
                CreateParameter("porg", string.IsNullOrWhiteSpace(pass.PersonData?.Org) ? null : pass.PersonData?.Org),
                CreateParameter("pdep", string.IsNullOrWhiteSpace(pass.PersonData?.Dep) ? null : pass.PersonData?.Dep),
                CreateParameter("ppost", pass.PersonData?.Post),
                CreateParameter("ppersoncat", pass.PersonData?.PersonCat),
                CreateParameter("ppasscat", pass.PassCat),
                CreateParameter("pcomments", pass.PersonData?.Comments),
                CreateParameter("paddress", pass.PersonData?.Address),
                CreateParameter("pbirthplace", pass.PersonData?.BirthPlace),
                CreateParameter("pphone", pass.PersonData?.Phone),
                CreateParameter("pphoto", !string.IsNullOrEmpty(pass.PersonData?.Foto)
                    ? Convert.FromBase64String(pass.PersonData.Foto).TransformPhoto(mw)
                    : null),
                CreateParameter("pdocissueorgan", pass.PersonData?.DocIssueOrgan),
                CreateParameter("pdocser", pass.PersonData?.DocSer),
                CreateParameter("pdocno", pass.PersonData?.DocNo),
                CreateParameter("pdocissuedate", pass.PersonData?.DocIssueDate, isDateWithTz: false),

                CreateParameter("pcardno", !string.IsNullOrEmpty(pass.CardCode) ? pass.CardCode.PadLeft(12, '0').ToUpper() : ""),
                CreateParameter("ppasstype", pass.PassType),
                CreateParameter("pstarttime", timestart),
                CreateParameter("pendtime", timeend),
                CreateParameter("psaturday", Convert.ToInt16(pass.TimeInterval?.InSaturday)),
                CreateParameter("psunday", Convert.ToInt16(pass.TimeInterval?.InSunday)),
                CreateParameter("pholiday", Convert.ToInt16(pass.TimeInterval?.InHolidays)),
                CreateParameter("psubdevarray", subdevarray),
                CreateParameter("pdatefrom", pass.DateFrom),
                CreateParameter("pdateto", pass.DateTo),

                CreateParameter("paddfield1", pass.PersonData?.AddField1),
                CreateParameter("paddfield2", pass.PersonData?.AddField2),
                CreateParameter("paddfield3", pass.PersonData?.AddField3),
                CreateParameter("paddfield4", pass.PersonData?.AddField4),
                CreateParameter("paddfield5", pass.PersonData?.AddField5),
                CreateParameter("paddfield6", pass.PersonData?.AddField6),
                CreateParameter("paddfield7", pass.PersonData?.AddField7),
                CreateParameter("paddfield8", pass.PersonData?.AddField8),
                CreateParameter("paddfield9", pass.PersonData?.AddField9),
                CreateParameter("paddfield10", pass.PersonData?.AddField10),
                CreateParameter("paddfield11", pass.PersonData?.AddField11),
                CreateParameter("paddfield12", pass.PersonData?.AddField12),
                CreateParameter("paddfield13", pass.PersonData?.AddField13),
                CreateParameter("paddfield14", pass.PersonData?.AddField14),
                CreateParameter("paddfield15", pass.PersonData?.AddField15),
                CreateParameter("paddfield16", pass.PersonData?.AddField16),
                CreateParameter("paddfield17", pass.PersonData?.AddField17),
                CreateParameter("paddfield18", pass.PersonData?.AddField18),
                CreateParameter("paddfield19", pass.PersonData?.AddField19),
                CreateParameter("paddfield20", pass.PersonData?.AddField20),
                CreateParameter("ppincode", string.IsNullOrEmpty(pass.Pincode) ? null : pass.Pincode),
                CreateParameter("paccesslevel", accessLevelId),
                CreateParameter("perr_out","", ParameterDirection.Output)
            };
            dynamic data = await ExecuteOperation("iks.put_pass", p, srv, CommandType.StoredProcedure);
            // perr_out wins over Result. A procedure-level error is therefore returned even though
            // the transaction committed and Result is "OK".
            return data["perr_out"] != null && !string.IsNullOrEmpty(data["perr_out"]?.ToString()) ? data["perr_out"].ToString() : data.Result;

            #endregion
        }

        /// <summary>
        /// Frees the card through SET_CARD_FREE with pcreatecard 0. The code is uppercased but not
        /// padded, unlike in PutPass.
        /// </summary>
        public async Task<string> ReturnPass(BaseDbServer srv, string cardCode)
        {
            var p = new[]
            {
                CreateParameter("pcardno", cardCode.ToUpper()),
                CreateParameter("pcardid","", ParameterDirection.Output),
                CreateParameter("perr_out","", ParameterDirection.Output),
                CreateParameter("pcreatecard",0)
            };
            dynamic data = await ExecuteOperation("iks.SET_CARD_FREE", p, srv, CommandType.StoredProcedure);
            return data["perr_out"] != null && !string.IsNullOrEmpty(data["perr_out"]?.ToString()) ? data["perr_out"].ToString() : data.Result;
        }

        /// <summary>
        /// Issues a pass for a person identified by name parts and birth date. birthDate is sent
        /// without time-zone conversion. Returns perr_out if set, otherwise the execution result.
        /// </summary>
        public async Task<string> IssuePass(BaseDbServer srv, string name, string firstName, string secondName, DateTime birthDate, int passType, string cardCode)
        {
            var p = new[]
            {
                CreateParameter("pname", name),
                CreateParameter("pfirstname", firstName),
                CreateParameter("psecondname", secondName),
                CreateParameter("pbirthdate", birthDate, isDateWithTz: false),
                CreateParameter("ppasstype", passType),
                CreateParameter("pcardno", cardCode.ToUpper()),
                CreateParameter("perr_out","", ParameterDirection.Output)
            };
            dynamic data = await ExecuteOperation("iks.ISSUE_PASS", p, srv, CommandType.StoredProcedure);
            return data["perr_out"] != null && !string.IsNullOrEmpty(data["perr_out"]?.ToString()) ? data["perr_out"].ToString() : data.Result;
        }
        #endregion

        #region Attendance and CardEvents
        public async Task<IEnumerable<Attendance>> GetAttendance(BaseDbServer srv, string cardCode, DateTime? dateFrom, DateTime? dateTo)
        {
            // Missing bounds default to DateTime.MinValue and DateTime.MaxValue, which leaves that
            // side of the range open. Both bounds are inclusive in the query.
            var pars = new List<DbParameter>
            {
                CreateParameter("datefrom", dateFrom ?? DateTime.MinValue),
                CreateParameter("dateto", dateTo ?? DateTime.MaxValue)
            };
            var cardHasValue = !string.IsNullOrEmpty(cardCode);
            // The card parameter and its condition are added together, only when a code is given.
            if (cardHasValue)
                pars.Add(CreateParameter("cardcode", cardCode.ToUpper()));
            // Inner joins drop attendance rows whose control area, pass, card or person row is
            // missing.
            var attendance = await GetObjects<Attendance>(
               $@"select c.fullcardcode as cardcode, a.adatetime as datetime, a.is_entrance as isentrance,
a.comments as comments, ca.name as ctrlarea, ca.control_area_id as ctrlarea_id,
p.tableno as tableno, p.name as name, p.firstname as firstname, p.secondname as secondname, p.birthdate as birthdate
from atd.attendance a
inner join staff.control_areas ca on ca.control_area_id = A.CTRLAREID
inner join staff.pass ps on a.cardid = ps.passid
inner join staff.card c on c.cardid = ps.cardid
inner join staff.person p on a.personid = p.personid
where a.adatetime >= :DATEFROM and a.adatetime <= :DATETO {(cardHasValue ? "and c.fullcardcode = :CARDCODE" : "")}", pars, srv);
            // Each control area is stamped with the server code. Rows without a control area are
            // left as they are.
            foreach (var att in attendance)
                if (att.ControlArea != null)
                    att.ControlArea.ServId = srv.Code;
            return attendance;
        }

        /// <summary>
        /// Reads card events from protocol.messages within an inclusive date range, excluding
        /// messages with device type 0 or card id 0. With withPhotos, attached images are
        /// left-joined. Events without an image still appear, and an event with several images
        /// appears once per image.
        /// </summary>
        public async Task<IEnumerable<CardEvent>> GetCardEvents(BaseDbServer srv, string cardCode, DateTime? dateFrom, DateTime? dateTo, bool withPhotos)
        {
            var pars = new List<DbParameter>
            {
                CreateParameter("datefrom", dateFrom ?? DateTime.MinValue),
                CreateParameter("dateto", dateTo ?? DateTime.MaxValue)
            };
            var cardHasValue = !string.IsNullOrEmpty(cardCode);
            if (cardHasValue)
                pars.Add(CreateParameter("cardcode", cardCode.ToUpper()));
            var cards = await GetObjects<CardEvent>(withPhotos ?
                $@"select c.fullcardcode as cardcode, m.date_time as datetime, m.message_text as msgtext,
m.message_code_id as msgcode, m.message_type_id as msgtype, m.comments as comments,
d.device_id as subdeviceno, d.name as subdevicename, ai.image as photo 
from protocol.messages m
inner join driver.devices d on m.source_device_id = d.device_id
inner join staff.card c on m.card_id = c.cardid
left join protocol.attached_images ai on ai.message_id = m.id 
where m.date_time >= :DATEFROM and m.date_time <= :DATETO
and m.device_type_id <> 0 and m.card_id <> 0 {(cardHasValue ? "and c.fullcardcode = :CARDCODE" : "")}" :
                $@"select c.fullcardcode as cardcode, m.date_time as datetime, m.message_text as msgtext,
m.message_code_id as msgcode, m.message_type_id as msgtype, m.comments as comments, d.device_id as subdeviceno, d.name as subdevicename
from protocol.messages m, driver.devices d, staff.card c
where m.card_id = c.cardid and m.date_time >= :DATEFROM and m.date_time <= :DATETO
and m.device_type_id <> 0 and m.source_device_id = d.device_id and m.card_id <> 0 {(cardHasValue ? "and c.fullcardcode = :CARDCODE" : "")}", pars, srv);
            if (cards == null || !cards.Any())
                return cards;
            // Each event's entry point gets the server code, as the dictionary lists do.
            foreach (var c in cards)
                if (c.EntryPoint != null)
                    c.EntryPoint.ServID = srv.Code;
            return cards;
        }
        #endregion

        #region Organizations and Departaments
        /// <summary>
        /// Lists every dictionary value of attribute 7 and resolves its full name through
        /// get_fulldvname, one procedure call per organisation.
        /// </summary>
        public async Task<IEnumerable<Org>> GetOrgs(BaseDbServer srv, string filter)
        {
            var orgs = await GetObjects<OrgExtended>("select dictvalid as orgid from staff.dictvals where attributeid = 7", null, srv);

            var retValOrgs = new List<Org>();
            foreach (var org in orgs)
            {
                var pars = new[]
                {
                    CreateParameter("pattributeid", 7),
                    CreateParameter("pdepid", org.OrgId()),
                    CreateParameter("pfullname","", ParameterDirection.Output),
                    CreateParameter("pparentorgfullname","", ParameterDirection.Output)
                };
                dynamic depNameData = await ExecuteOperation("iks.get_fulldvname", pars, srv, CommandType.StoredProcedure);
                org.OrgName = depNameData["PFULLNAME"]?.ToString();
                // filter is a case-insensitive substring of the full name; an empty filter keeps
                // everything. For example, "beta" keeps "Alpha \ Beta".
                if (string.IsNullOrEmpty(filter) || org.OrgName?.ToUpper().Contains(filter.ToUpper()) == true) retValOrgs.Add(org);
            }

            return retValOrgs.ToList();
        }

        /// <summary>
        /// Calls check_orgdep with a null department name. Only the execution result is returned;
        /// the dep_id output is not read.
        /// </summary>
        public async Task<string> PutOrg(BaseDbServer srv, Org org)
        {
            var pars = new[]
            {
                CreateParameter("orgname", org.OrgName),
                CreateParameter("depname", null),
                CreateParameter("dep_id","", ParameterDirection.Output)
            };
            var res = await ExecuteOperation("iks.check_orgdep", pars, srv, CommandType.StoredProcedure);
            return res.Result;
        }

        /// <summary>
        /// Renames the last segment of an organisation's full path. It looks up the current id and
        /// parent and refuses if the new full path already resolves. It then updates the dictionary
        /// value, keeping the old parent.
        /// </summary>
        public async Task<string> UpdateOrg(BaseDbServer srv, string orgNewName, Org org)
        {
            var pars = new[]
            {
                CreateParameter("porgname", org.OrgName),
                CreateParameter("pdep_id","", ParameterDirection.Output),
                CreateParameter("pparentid","", ParameterDirection.Output)
            };
            var data = await ExecuteOperation("iks.get_orgid_and_parent", pars, srv, CommandType.StoredProcedure);
            // A failed lookup returns its error text unchanged.
            if (!data.IsOkResult()) return data.Result;
            // An id that is missing or not numeric is reported as not found.
            if (!int.TryParse(data["PDEP_ID"]?.ToString(), out var orgid)) return "Организация не найдена";
            int.TryParse(data["PPARENTID"].ToString(), out var parentId);

            // Full names are segments joined by " \ ". The separator is swapped for one rare
            // character so char Split can be used, then all but the last segment are rejoined.
            var orgnames = org.OrgName.Replace(" \\ ", "∰").Split('∰');
            // Example: "Alpha \ Beta" renamed to "Gamma" keeps "Alpha", adds " \ " and becomes
            // "Alpha \ Gamma". A single-segment "Alpha" leaves an empty prefix and becomes just
            // "Gamma".
            var newOrgName = string.Join(" \\ ", orgnames, 0, orgnames.Length - 1);
            if (!string.IsNullOrEmpty(newOrgName)) newOrgName += @" \ ";
            newOrgName += orgNewName;
            pars = new[]
            {
                CreateParameter("porgname", newOrgName),
                CreateParameter("pdep_id","", ParameterDirection.Output),
                CreateParameter("pparentid","", ParameterDirection.Output)
            };
            data = await ExecuteOperation("iks.get_orgid_and_parent", pars, srv, CommandType.StoredProcedure);
            // Only a parent id other than -1 from a successful lookup counts as an existing
            // organisation with the new name.
            var existingParentId = -1;
            if (data.IsOkResult()) int.TryParse(data["PPARENTID"].ToString(), out existingParentId);
            if (existingParentId != -1) return "Такая организация уже существует";

            // The stored value receives only the new leaf name, together with the parent id read
            // at the start.
            pars = new[]
            {
                CreateParameter("v_dictvalid", orgid),
                CreateParameter("v_attributeid", 7),
                CreateParameter("v_attributeval", orgNewName),
                CreateParameter("v_dv_parentid", parentId)
            };
            var res = await ExecuteOperation("iks.update_dictval", pars, srv, CommandType.StoredProcedure);

            return res.Result;
        }

        /// <summary>
        /// Resolves the id from the full name. -1 or an unparseable id is reported as not found;
        /// otherwise delete_dictval runs and its execution result is returned.
        /// </summary>
        public async Task<string> DeleteOrg(BaseDbServer srv, Org org)
        {
            var pars = new[]
            {
                CreateParameter("porgname", org.OrgName),
                CreateParameter("pdep_id","", ParameterDirection.Output)
            };
            var data = await ExecuteOperation("iks.get_orgid", pars, srv, CommandType.StoredProcedure);
            if (!data.IsOkResult()) return data.Result;
            if (!int.TryParse(data["pdep_id"]?.ToString(), out var orgid) || orgid == -1) return "Организация не найдена";

            pars = new[] { CreateParameter("v_dictvalid", orgid) };
            var res = await ExecuteOperation("iks.delete_dictval", pars, srv, CommandType.StoredProcedure);
            return res.Result;
        }

        /// <summary>
        /// Attribute 6 values are listed as departments. Each one is resolved to its own full name
        /// and to its parent organisation's full name, one procedure call each.
        /// </summary>
        public async Task<IEnumerable<Depart>> GetDeparts(BaseDbServer srv, string parentOrgName)
        {
            var deps =
                await GetObjects<DepartExtended>(
                    "select dictvalid as depid, dv_parentid as parentid from staff.dictvals where attributeid = 6",
                    null, srv);

            var retDeparts = new List<Depart>();
            foreach (var dep in deps)
            {
                var pars = new[]
                {
                    CreateParameter("pattributeid", 6),
                    CreateParameter("pdepid", dep.DepId()),
                    CreateParameter("pfullname", "", ParameterDirection.Output),
                    CreateParameter("pparentorgfullname", "", ParameterDirection.Output)
                };
                dynamic depNameData = await ExecuteOperation("iks.get_fulldvname", pars, srv, CommandType.StoredProcedure);
                dep.DepName = depNameData["PFULLNAME"]?.ToString();
                dep.OrgName = depNameData["PPARENTORGFULLNAME"]?.ToString();
                // parentOrgName, if given, must equal the organisation's full name ignoring case;
                // it is not a substring match as in GetOrgs.
                if (string.IsNullOrEmpty(parentOrgName) || string.Equals(dep.OrgName, parentOrgName, StringComparison.CurrentCultureIgnoreCase)) retDeparts.Add(dep);
            }

            return retDeparts;
        }

        /// <summary>
        /// Same call as PutOrg, but with a department name, so check_orgdep receives both levels.
        /// </summary>
        public async Task<string> PutDepart(BaseDbServer srv, Depart depart)
        {
            var pars = new[]
            {
                CreateParameter("orgname", depart.OrgName),
                CreateParameter("depname", depart.DepName),
                CreateParameter("dep_id","", ParameterDirection.Output)
            };
            var res = await ExecuteOperation("iks.check_orgdep", pars, srv, CommandType.StoredProcedure);
            return res.Result;
        }

        /// <summary>
        /// Uses the same rename scheme as UpdateOrg, but both lookups carry the unchanged
        /// organisation name. The duplicate check is therefore scoped to that organisation.
        /// </summary>
        public async Task<string> UpdateDepart(BaseDbServer srv, string departNewName, Depart dep)
        {
            var pars = new[]
            {
                CreateParameter("porgname", dep.OrgName),
                CreateParameter("pdepname", dep.DepName),
                CreateParameter("pdep_id","", ParameterDirection.Output),
                CreateParameter("pparentid","", ParameterDirection.Output)
            };
            var data = await ExecuteOperation("iks.get_depid_and_parent", pars, srv, CommandType.StoredProcedure);
            if (!data.IsOkResult()) return data.Result;
            if (!int.TryParse(data["pdep_id"]?.ToString(), out var depid)) return "Организация не найдена";
            int.TryParse(data["pparentid"].ToString(), out var parentId);

            // Splits the department path on " \ " and swaps its last segment, exactly as UpdateOrg
            // does for organisations.
            var depnames = dep.DepName.Replace(" \\ ", "∰").Split('∰');
            var newDepName = string.Join(" \\ ", depnames, 0, depnames.Length - 1);
            if (!string.IsNullOrEmpty(newDepName)) newDepName += @" \ ";
            newDepName += departNewName;
            pars = new[]
            {
                CreateParameter("porgname", dep.OrgName),
                CreateParameter("pdepname", newDepName),
                CreateParameter("pdep_id","", ParameterDirection.Output),
                CreateParameter("pparentid","", ParameterDirection.Output)
            };
            data = await ExecuteOperation("iks.get_depid_and_parent", pars, srv, CommandType.StoredProcedure);
            var existingParentId = -1;
            if (data.IsOkResult()) int.TryParse(data["pparentid"].ToString(), out existingParentId);
            if (existingParentId != -1) return "Такое подразделение уже существует";

            // Attribute 6 and the original parent are kept; only the leaf name changes.
            pars = new[]
            {
                CreateParameter("v_dictvalid", depid),
                CreateParameter("v_attributeid", 6),
                CreateParameter("v_attributeval", departNewName),
                CreateParameter("v_dv_parentid", parentId)
            };
            var res = await ExecuteOperation("iks.update_dictval", pars, srv, CommandType.StoredProcedure);

            return res.Result;
        }

        /// <summary>
        /// Resolves the department id within its organisation. -1 or an unparseable id stops before
        /// delete_dictval.
        /// </summary>
        public async Task<string> DeleteDepart(BaseDbServer srv, Depart depart)
        {
            var pars = new[]
            {
                CreateParameter("porgname", depart.OrgName),
                CreateParameter("pdepname", depart.DepName),
                CreateParameter("pdep_id","", ParameterDirection.Output)
            };
            var data = await ExecuteOperation("iks.get_depid", pars, srv, CommandType.StoredProcedure);
            if (!data.IsOkResult()) return data.Result;
            if (!int.TryParse(data["pdep_id"]?.ToString(), out var depid) || depid == -1) return "Организация не найдена";

            pars = new[] { CreateParameter("v_dictvalid", depid) };
            var res = await ExecuteOperation("iks.delete_dictval", pars, srv, CommandType.StoredProcedure);
            return res.Result;
        }
        #endregion

        /// <summary>
        /// Calls check_dictval for a category and value pair and reads its return from the column
        /// named after the function. Returns -1 when the call fails or yields no entries; a
        /// non-numeric value becomes 0.
        /// </summary>
        public async Task<int> CheckDictVal(BaseDbServer srv, DictVal dictVal)
        {
            var pars = new[]
            {
                CreateParameter("vattributeid", dictVal.Category),
                CreateParameter("attrval", dictVal.Value)
            };
            var dictValId = -1;

            var data = await ExecuteOperation("iks.check_dictval", pars, srv, CommandType.StoredProcedure, true);
            if (data.IsOkResult() && data.Any())
                int.TryParse(data["check_dictval"].ToString(), out dictValId);

            return dictValId;
        }
        /// <summary>
        /// Returns the named constant, null when no row exists, or the error text when the query
        /// fails. Callers compare the result against "1", so a failure reads the same as off.
        /// </summary>
        public async Task<string> GetBConst(BaseDbServer srv, string constName)
        {
            dynamic data = await ExecuteOperation("select value as const_value from common.bconsts where name = :constName", new[] { CreateParameter("constName", constName) }, srv, CommandType.Text, true);
            return (string)data.Result != "OK"
                ? data.Result
                : data["const_value"]?.ToString();
        }

        #region Devices
        /// <summary>
        /// Lists devices whose driver type is not one of the excluded ones, optionally only for one
        /// driver type. With a deviceType filter the flat list is returned. Without one, devices
        /// are nested under their parents and only the roots are returned.
        /// </summary>
        public async Task<IEnumerable<Device>> GetDevices(BaseDbServer srv, int? driverId, int? deviceType)
        {
            var pars = new List<DbParameter>();
            if (driverId != null)
                pars.Add(CreateParameter("driverno", driverId));
            if (deviceType != null)
                pars.Add(CreateParameter("deviceType", deviceType));
            var deviceTypeHasValue = deviceType != null;
            // driverId is compared with the instance's driver type id, not with the instance id.
            var devices = await GetObjects<Device>(driverId == null ? $@"select sd.device_id as sdn, sd.parent_device_id as parentsdn, d.driver_type_id as driverid, sd.name as name,
sd.device_type_id as DeviceType from driver.devices sd left join driver.instances d on d.driver_instance_id = sd.driver_instance_id
left join driver.types dr on dr.driver_type_id = d.driver_type_id where dr.driver_type_id not in (0, 1, 5){(deviceTypeHasValue ? " and sd.device_type_id = :deviceType" : "")}" :
$@"select sd.device_id as sdn, sd.parent_device_id as parentsdn, d.driver_type_id as driverid, sd.name as name,
sd.device_type_id as DeviceType from driver.devices sd left join driver.instances d on d.driver_instance_id = sd.driver_instance_id
left join driver.types dr on dr.driver_type_id = d.driver_type_id where dr.driver_type_id not in (0, 1, 5) and d.driver_type_id = :DRIVERNO{(deviceTypeHasValue ? " and sd.device_type_id = :deviceType" : "")}", pars, srv);
            if (deviceType != null)
                return devices;
            // Roots are devices with no parent id. A device whose parent is absent from the result
            // is neither a root nor anyone's child, so it does not appear in the tree.
            var rootEntityes = devices.Where(dev => dev.ParentSdn == null).ToList();
            foreach (var re in rootEntityes)
                FillChildsDeviceRecursive(re, devices);
            return rootEntityes;
        }
        /// <summary>
        /// Takes dev's direct children from allDevices, removes each one from a copy named
        /// remaining, and recurses into every child with that smaller list. The removal runs inside
        /// the Where predicate as ToList enumerates it. Example: A(1), B(2, parent 1), C(3, parent
        /// 2). A gets [B] and recurses with [A, C]; B gets [C] and recurses with [A]; C gets none.
        /// </summary>
        private static void FillChildsDeviceRecursive(Device dev, IEnumerable<Device> allDevices)
        {
            var remaining = allDevices.ToList();
            dev.Childs = allDevices.Where(d =>
            {
                if (d.ParentSdn != dev.Sdn) return false;
                remaining.Remove(d);
                return true;
            }).ToList();
            // Recursion stops when dev has no children or nothing is left to search.
            if (!dev.Childs.Any() || !remaining.Any()) return;
            foreach (var child in dev.Childs)
                FillChildsDeviceRecursive(child, remaining);
        }
        #endregion

        #region Controlareas and Accesspoints

        public async Task<IEnumerable<ControlArea>> GetControlAreas(BaseDbServer srv)
        {
            // Every control area is tagged with the server code, like the other dictionary lists.
            List<ControlArea> controlAreas = (await GetObjects<ControlArea>(@"select control_area_id as ctrlarea_id, name as ctrlarea from staff.control_areas", null, srv)).ToList();
            controlAreas.ForEach(ca => ca.ServId = srv.Code);
            return controlAreas;
        }

        public async Task<IEnumerable<AccessPoint>> GetAccessPoints(BaseDbServer srv)
        {
            // Access points are devices of the listed device types, each tagged with the server
            // code.
            List<AccessPoint> accessPoints = (await GetObjects<AccessPoint>(@"select device_id as subdeviceno, name as subdevicename from driver.devices where device_type_id in (3,4,22)", null, srv)).ToList();
            accessPoints.ForEach(ap => ap.ServID = srv.Code);
            return accessPoints;
        }

        #endregion

        #region Догрузка карточки персоны

        /// <summary>
        /// Finds the person by the old identity (name parts, birth date and optional table number).
        /// It then sends the complete new card to recreate_person; fields left null in
        /// newPersonData are sent as null. An unknown person returns a message with no write. The
        /// pout_personid output is not read.
        /// </summary>
        public async Task<string> UpdatePersonData(BaseDbServer srv, string name, string firstName, string secondName, DateTime? birthDate, Person newPersonData, string tableNo)
        {
            var personId = await GetPersonId(srv, name, firstName, secondName, birthDate, tableNo);
            if (!personId.HasValue)
                return "Персона не найдена";
            // The photo width is read and parsed as in PutPass; 0 is passed on when it is missing.
            var photoWidth = await GetGlobParam(srv, "PhotoWidth");
            int.TryParse(photoWidth, out var mw);
            var pars = new[]
            {
                CreateParameter("pin_personid", personId),
                CreateParameter("pname", newPersonData?.Name),
                CreateParameter("pfirstname", newPersonData?.FirstName),
                CreateParameter("psecondname", newPersonData?.SecondName),
                CreateParameter("ptableno", newPersonData?.TableNo?.Trim()),
                CreateParameter("pbirthdate", newPersonData?.BirthDate, isDateWithTz: false),
                CreateParameter("porg", string.IsNullOrWhiteSpace(newPersonData?.Org) ? null : newPersonData?.Org),
                CreateParameter("pdep", string.IsNullOrWhiteSpace(newPersonData?.Dep) ? null : newPersonData?.Dep),
                CreateParameter("ppost", newPersonData?.Post),
                CreateParameter("ppersoncat", newPersonData?.PersonCat),
                CreateParameter("pcomments", newPersonData?.Comments),
                CreateParameter("paddress", newPersonData?.Address),
                CreateParameter("pbirthplace", newPersonData?.BirthPlace),
                CreateParameter("pphone", newPersonData?.Phone),
                CreateParameter("pphoto", !string.IsNullOrEmpty(newPersonData?.Foto) ? Convert.FromBase64String(newPersonData.Foto).TransformPhoto(mw) : null),
                CreateParameter("pdocissueorgan", newPersonData?.DocIssueOrgan),
                CreateParameter("pdocser", newPersonData?.DocSer),
                CreateParameter("pdocno", newPersonData?.DocNo),
                CreateParameter("pdocissuedate", newPersonData?.DocIssueDate, isDateWithTz: false),

                CreateParameter("paddfield1", newPersonData?.AddField1),
                CreateParameter("paddfield2", newPersonData?.AddField2),
                CreateParameter("paddfield3", newPersonData?.AddField3),
                CreateParameter("paddfield4", newPersonData?.AddField4),
                CreateParameter("paddfield5", newPersonData?.AddField5),
                CreateParameter("paddfield6", newPersonData?.AddField6),
                CreateParameter("paddfield7", newPersonData?.AddField7),
                CreateParameter("paddfield8", newPersonData?.AddField8),
                CreateParameter("paddfield9", newPersonData?.AddField9),
                CreateParameter("paddfield10", newPersonData?.AddField10),
                CreateParameter("paddfield11", newPersonData?.AddField11),
                CreateParameter("paddfield12", newPersonData?.AddField12),
                CreateParameter("paddfield13", newPersonData?.AddField13),
                CreateParameter("paddfield14", newPersonData?.AddField14),
                CreateParameter("paddfield15", newPersonData?.AddField15),
                CreateParameter("paddfield16", newPersonData?.AddField16),
                CreateParameter("paddfield17", newPersonData?.AddField17),
                CreateParameter("paddfield18", newPersonData?.AddField18),
                CreateParameter("paddfield19", newPersonData?.AddField19),
                CreateParameter("paddfield20", newPersonData?.AddField20),
                CreateParameter("pout_personid",0, ParameterDirection.Output),
                CreateParameter("perr_out","", ParameterDirection.Output)
            };
            dynamic data = await ExecuteOperation("iks.recreate_person", pars, srv, CommandType.StoredProcedure);
            return data["perr_out"] != null && !string.IsNullOrEmpty(data["perr_out"]?.ToString()) ? data["perr_out"].ToString() : data.Result;
        }

        #endregion Догрузка карточки персоны

        #region Получение ключа для генерации QR-кодов

        /// <summary>
        /// Reads the specific_params text of the root device of the driver type fixed in the query.
        /// It returns the text of the specificParams/CipherKey element, or null when there is no
        /// text or no such element.
        /// </summary>
        public async Task<string> GetElsmQrKey(BaseDbServer srv)
        {
            var data = await ExecuteOperation(@"select d.specific_params as specific_params from driver.devices d, driver.instances i  where d.driver_instance_id = i.driver_instance_id and i.driver_type_id = 987112 and d.parent_device_id is null;", new DbParameter[0], srv, CommandType.Text, true);
            // With several matching rows the last one read wins. A failed query gives null here.
            var specificParams = data.Result == "OK" && data["specific_params"] != null ? data["specific_params"].ToString() : null;
            if (string.IsNullOrEmpty(specificParams)) return null;
            // The stored text has escaped angle brackets. They are restored so the text parses as
            // XML; malformed XML makes XDocument.Parse throw XmlException to the caller.
            specificParams = specificParams.Replace("&lt;", "<").Replace("&gt;", ">");
            return System.Xml.Linq.XDocument.Parse(specificParams)?.Element("specificParams")?.Element("CipherKey")?.Value;
        }

        #endregion

        #region Вспомогательные методы
        /// <summary>
        /// srv must be the PostgreSQL server subtype; for any other type bsrv is null and reading
        /// its properties throws. Port is converted with Convert.ToInt32. Timeout is the Npgsql
        /// connection-open timeout in seconds. The connection comes back closed, and callers open
        /// and dispose it.
        /// </summary>
        private static NpgsqlConnection GetConnection(BaseDbServer srv)
        {
            var bsrv = srv as BastionPostgreSqlDbServer;
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = bsrv.IP,
                Port =  Convert.ToInt32(bsrv.Port),
                Database = bsrv.DataBaseName,
                Username = bsrv.UserName,
                Password = bsrv.Password,
                Timeout = 1024
            };
            return new NpgsqlConnection(builder.ConnectionString);
        }
        /// <summary>
        /// Maps null to DBNull. DateTime values, including non-null DateTime? values, get an
        /// explicit type. By default that is timestamptz after ToUniversalTime, so a Local or
        /// Unspecified 10:00 at UTC+3 is sent as 07:00 UTC. With isDateWithTz false they go as
        /// timestamp unchanged, which the birth and document dates here rely on. direction applies
        /// in every case.
        /// </summary>
        public DbParameter CreateParameter(string name, object value, ParameterDirection direction = ParameterDirection.Input, bool isDateWithTz = true)
        {
            if (value is DateTime dateValue)
                return new NpgsqlParameter(name, isDateWithTz ? NpgsqlDbType.TimestampTZ : NpgsqlDbType.Timestamp) { Value = isDateWithTz ? dateValue.ToUniversalTime() : dateValue, Direction = direction };
            return value == null ? new NpgsqlParameter(name, DBNull.Value) { Direction = direction } : new NpgsqlParameter(name, value) { Direction = direction };
        }
        /// <summary>
        /// Runs a text query and builds one T per row. Each row becomes an XElement named BObj with
        /// one attribute per column under the uppercased column name; byte arrays are stored as
        /// Base64 text. T is created through its constructor taking that XElement, so every model
        /// read this way needs one. On any exception the rows read so far are returned unless
        /// reThrowExceptions is true.
        /// </summary>
        private static async Task<IEnumerable<T>> GetObjects<T>(string sql, IEnumerable<DbParameter> pars, BaseDbServer srv, bool reThrowExceptions = false) where T : IBastionObject
        {
            var bastionObjects = new List<T>();
            using (var conn = GetConnection(srv))
            {
                if (conn == null) return bastionObjects;
                try
                {
                    await conn.OpenAsync();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = sql;
                        // Parameters are attached to this command only. Every call site here
                        // builds a fresh array or list for each command.
                        pars?.ToList().ForEach(p => cmd.Parameters.Add(p));
                        // ExecuteReader itself is synchronous; only opening the connection and
                        // reading rows are awaited.
                        using (var reader = cmd.ExecuteReader())
                            while (await reader.ReadAsync())
                            {
                                var element = new System.Xml.Linq.XElement("BObj");
                                for (var fld = 0; fld < reader.FieldCount; fld++)
                                    element.SetAttributeValue(reader.GetName(fld).ToUpper(), reader[fld] is byte[] ? Convert.ToBase64String((byte[])reader[fld]) : reader[fld]);
                                bastionObjects.Add((T)Activator.CreateInstance(typeof(T), element));
                            }
                    }
                }
                catch (Exception)
                {
                    if (reThrowExceptions) throw;
                }
                finally
                {
                    // Close runs in finally before the using disposes the connection, both on
                    // success and after a swallowed error.
                    conn.Close();
                }
            }
            return bastionObjects;
        }
        /// <summary>
        /// Runs sql as text or as a stored procedure inside a transaction that commits only if
        /// execution and reading succeed. Output values are copied under their uppercased names.
        /// Then, when returnAllReaderData is set, every column of every row is copied the same way,
        /// so later rows overwrite earlier ones. Result is "OK" or an error text; exceptions in the
        /// try block are converted, not thrown.
        /// </summary>
        private async Task<DbOperationResult> ExecuteOperation(string sql, IEnumerable<DbParameter> pars, BaseDbServer srv, CommandType commandType, bool returnAllReaderData = false)
        {
            var data = new DbOperationResult();
            using (var conn = GetConnection(srv))
            {
                if (conn == null)
                {
                    // An error text is returned instead of throwing, keeping every failure in
                    // Result.
                    data.Result = "некорректные настройки подключения к серверу";
                    return data;
                }
                try
                {
                    await conn.OpenAsync();
                    using (var tr = conn.BeginTransaction())
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandType = commandType;
                            cmd.CommandText = sql;
                            cmd.Transaction = tr;
                            // Holds the uppercased name of every output and input-output
                            // parameter. Each name is used both to find the parameter and as its
                            // key in the result.
                            var outPars = new List<string>();
                            pars?.ToList().ForEach(p =>
                            {
                                cmd.Parameters.Add(p);
                                if (p.Direction != ParameterDirection.Input) outPars.Add(p.ParameterName?.ToUpper());
                            });
                            using (var reader = cmd.ExecuteReader())
                            {
                                // Output values are copied right after ExecuteReader returns,
                                // before any row is read.
                                foreach (var parname in outPars)
                                    data[parname] = cmd.Parameters[parname].Value;
                                // Without returnAllReaderData the result set is left unread, and
                                // only output values and Result come back.
                                if (returnAllReaderData)
                                    while (await reader.ReadAsync())
                                        for (var fld = 0; fld < reader.FieldCount; fld++)
                                            data[reader.GetName(fld).ToUpper()] = reader[fld] is byte[] ? Convert.ToBase64String((byte[])reader[fld]) : reader[fld];
                            }
                        }
                        // Commit runs after the reader is disposed. Any exception skips it, and
                        // disposing the uncommitted transaction rolls it back.
                        tr.Commit();
                    }
                    data.Result = "OK";
                    return data;
                }
                catch (PostgresException ex)
                {
                    // Three SQLSTATE codes get their own messages naming the database or user from
                    // the connection: 3D000 missing database, 28P01 failed password authentication
                    // and 28000 no pg_hba.conf entry. Any other server error returns its own
                    // message.
                    if (string.Equals(ex.SqlState.ToUpper(), "3D000")) { data.Result = $@"База данных {conn.Database} не существует"; return data; }
                    if (string.Equals(ex.SqlState.ToUpper(), "28P01")) { data.Result = $@"Пользователь {conn.UserName} не прошел проверку подлинности"; return data; }
                    if (string.Equals(ex.SqlState.ToUpper(), "28000")) { data.Result = $@"В pg_hba.conf нет записи для этого компьютера, пользователя {conn.UserName}, базы данных {conn.Database}"; return data; }
                    data.Result = ex.Message;
                    return data;
                }
                catch (Exception ex)
                {
                    // Other failures, such as an unreachable host, also come back as text. Callers
                    // check Result or IsOkResult rather than catching exceptions.
                    data.Result = ex.Message;
                    return data;
                }
                finally
                {
                    conn.Close();
                }
            }
        }
        #endregion Вспомогательные методы

        #region Транспортные пропуска

        #region Работа с индивидуальными пропусками

        /// <summary>
        /// Creates or rewrites a vehicle pass tied to an existing personal pass. A null carPass.Id
        /// means a new pass, which is 0 for the procedure. For an existing pass, all car items are
        /// deleted first and every car is added again. Each step commits on its own, so an early
        /// error return leaves the steps already done in place.
        /// </summary>
        public async Task<string> PutCarPass(BaseDbServer srv, CarPass carPass, bool issuePass)
        {
            #region Полечаем идентификаторы пропусков и транспортного пропуска

            var passId = carPass.Id;
            // The personal pass is matched by GetPassId's exact rules. Without a match nothing is
            // written.
            var persPassId = await GetPassId(srv, carPass.Pass);
            if (!persPassId.HasValue)
                return "ошибка: персональный пропуск не найден";
            if (!passId.HasValue)
                passId = 0;

            #endregion Полечаем идентификаторы пропусков и транспортного пропуска

            #region Удаляем записи о машинах пропуска

            // Deletes items whatever the pass status, so the car list below fully replaces the old
            // one.
            if (passId != 0)
            {
                var pars = new[] { CreateParameter("cp_id", passId) };
                // очищаем пропуск любого статуса
                var data = await ExecuteOperation(@"delete from staff.car_pass_item where cp_id = :cp_id",
                pars, srv, CommandType.Text);
                if (!data.IsOkResult()) return data.Result;
            }

            #endregion Удаляем записи о машинах пропуска

            #region Создание/обновление транспортного пропуска

            // An existing pass keeps its stored number; a new one draws the next number from the
            // sequence.
            carPass.PassNum = await GetCpNumById(srv, passId.Value);
            // vcp_id is input-output: 0 asks the procedure to create a pass, and the new id comes
            // back in the same parameter. vstatus is 1 when issuePass is set, otherwise 0.
            var p = new[]
                {
                    CreateParameter("vcp_id", passId, ParameterDirection.InputOutput),
                    CreateParameter("vpassid", persPassId),
                    CreateParameter("vorder_num", null),
                    CreateParameter("vstatus", issuePass ? 1 : 0),
                    CreateParameter("vpass_num", carPass.PassNum),
                    CreateParameter("vstartdate", carPass.StartDate),
                    CreateParameter("venddate", carPass.EndDate),
                    CreateParameter("err_out","", ParameterDirection.Output)
                };
            dynamic passResult = await ExecuteOperation("iks.insertcarpass", p, srv, CommandType.StoredProcedure);
            if (!passResult.IsOkResult())
                return $@"ошибка создания транспортного пропуска: {passResult.Result}";
            // The procedure can report an error through err_out even though the call itself
            // succeeded.
            if (!string.IsNullOrEmpty(passResult["err_out"]?.ToString()))
                return passResult["err_out"].ToString();
            if (passId == 0)
            {
                var newpassid = 0;
                // A missing or non-numeric id leaves passId at 0.
                if (passResult["vcp_id"] != null)
                    int.TryParse(passResult["vcp_id"].ToString(), out newpassid);
                passId = newpassid;
            }

            #endregion Создание/обновление транспортного пропуска

            #region Создание машин

            // carOrderNum counts positions in the input array, null entries included. For example,
            // cars [X, null, Y] get order numbers 1 and 3.
            var carOrderNum = 1;
            if (carPass.Cars != null)
            {
                // The photo width is read once, before the loop, and shared by every car photo.
                var photoWidth = await GetGlobParam(srv, "PhotoWidth");
                int.TryParse(photoWidth, out var mw);
                foreach (var car in carPass.Cars)
                {
                    if (car != null)
                    {
                        //Создаём запись машины
                        p = new[]
                            {
                                CreateParameter("vregno", car.RegNo.TranslitirateToLat()),
                                CreateParameter("vcar_model", car.CarModel),
                                CreateParameter("vcar_description", car.CarDescription),
                                CreateParameter("vcar_year", car.CarYear),
                                CreateParameter("vcar_color_str", car.CarColorStr),
                                CreateParameter("vcar_weight", car.CarWeight),
                                CreateParameter("vcar_volume", car.CarVolume),
                                CreateParameter("vcar_owner_str", car.CarOwnerStr),
                                CreateParameter("vcar_type_str", car.CarTypeStr),
                                CreateParameter("vver_startdate", null),
                                CreateParameter("vrec_version", null),
                                CreateParameter("vphoto", !string.IsNullOrEmpty(car.CarPhoto) ? Convert.FromBase64String(car.CarPhoto).TransformPhoto(mw) : null),
                                CreateParameter("vcars_id", 0, ParameterDirection.InputOutput)
                            };
                        // Each car is inserted as a new row, and vcars_id returns its id. carId
                        // stays -1 when the call fails or returns no id.
                        var carResult = await ExecuteOperation("iks.insertcar", p, srv,
                        CommandType.StoredProcedure);
                        var carId = -1;
                        if (carResult.IsOkResult() && carResult["vcars_id"] != null)
                            int.TryParse(carResult["vcars_id"].ToString(), out carId);
                        if (carId == -1)
                            return "ошибка при добавлении ТС в транспортный пропуск";
                        //Привязываем созданное ТС к пропуску
                        p = new[]
                            {
                                CreateParameter("vcars_id", carId),
                                CreateParameter("vcp_id", passId),
                                CreateParameter("vorder_num", carOrderNum)
                            };
                        // Links the new car to the pass at its position in the input array.
                        var itemResult = await ExecuteOperation("iks.insertcpitem", p, srv, CommandType.StoredProcedure);
                        if (!itemResult.IsOkResult())
                            return $@"ошибка при добавлении ТС в транспортный пропуск: {itemResult.Result}";
                    }
                    carOrderNum++;
                }
            }

            #endregion Создание машин

            // Returns the insertcarpass result, which is "OK" once all cars are linked.
            return passResult.Result;
        }

        private async Task<IEnumerable<CarPass>> GetCarPasses(BaseDbServer srv, string parameter, string value)
        {
            var passes =
                await GetObjects<CarPass>(
                    @"select cp.cp_id as passid, cp.DATE_CREATE as datecreate, cp.STARTDATE, cp.ENDDATE,
cp.status, cp.pass_num as passnum, ps.passtype, ps.cardstatus, p.name, p.firstname, p.secondname, p.birthdate, c.fullcardcode as cardcode 
from staff.car_pass cp
left join staff.pass ps on ps.passid = cp.passid
left join staff.person p on p.personid = ps.personid
left join staff.card c on c.cardid = ps.cardid
where <parameter> = <value>"
                    .Replace("<parameter>", parameter)
                    .Replace("<value>", value), null, srv);
            foreach (var pass in passes)
            {
                // Cars are reached through car_pass_item. The where on cp.cp_id keeps only cars
                // linked to this pass.
                var cars = await GetObjects<Car>(
                    @"select c.regno, c.car_model as carmodel, c.car_description as cardescription,
c.car_photo as carphoto, c.car_year as caryear, c.car_color_str as carcolorstr, c.car_weight as carweight, c.car_volume as carvolume,
c.car_owner_str as carownerstr, c.car_type_str as cartypestr
from staff.cars c
left join staff.car_pass_item cpi on c.cars_id = cpi.cars_id
left join staff.car_pass cp on cp.cp_id = cpi.cp_id 
where cp.cp_id = :cp_id", new[] { CreateParameter("cp_id", pass.Id) }, srv);
                pass.Cars = cars.ToArray();
            }
            return passes;
        }

        public async Task<IEnumerable<CarPass>> GetCarPasses(BaseDbServer srv, int? status)
        {
            // A null status becomes "cp.status = cp.status"; otherwise status 1, for example,
            // gives "cp.status = 1".
            return await GetCarPasses(srv, "cp.status", status == null ? "cp.status" : status.ToString());
        }

        public async Task<IEnumerable<CarPass>> GetCarPassesByPersonPass(BaseDbServer srv, PassBrief pass)
        {
            // The personal pass is found with GetPassId, and its id goes into the filter as text.
            return await GetCarPasses(srv, "ps.passid", (await GetPassId(srv, pass)).ToString());
        }

        /// <summary>
        /// Moves a vehicle pass from status 0 to 1 through change_car_pass_status, after checking
        /// that this id currently has status 0 (the error text calls 0 a request). If the check
        /// query fails, isexist is missing, Convert.ToInt32 turns null into 0, and the result is
        /// reported as a missing pass.
        /// </summary>
        public async Task<string> IssueCarPass(BaseDbServer srv, int? passId)
        {
            // проверяем, можно ли менять статус
            var data = await ExecuteOperation(@"select count(*) as isexist from staff.car_pass cp where cp.status = :status and cp.cp_id = :passid",
                new[] { CreateParameter("status",0), CreateParameter("passid",passId) }, srv, CommandType.Text, true);
            if (Convert.ToInt32(data["isexist"]) == 0)
                return @"ошибка: отсутствует пропуск с таким идентификатором и статусом 0 (""заявка"")";

            // Only the execution Result is returned; the function's own return value is not read.
            return (await ExecuteOperation(
                    @"select iks.change_car_pass_status(:passid, :status)",
                    new[] { CreateParameter("status", 1), CreateParameter("passid", passId) }, srv, CommandType.Text))
                .Result;
        }

        /// <summary>
        /// Uses the same check-then-change pattern, from status 1 (issued, per the error text) to
        /// 5. The check and the change are separate transactions.
        /// </summary>
        public async Task<string> WithdrawCarPass(BaseDbServer srv, int? passId)
        {
            // проверяем, можно ли менять статус
            var data = await ExecuteOperation(@"select count(*) as isexist from staff.car_pass cp where cp.status = :status and cp.cp_id = :passid",
                new[] { CreateParameter("status", 1), CreateParameter("passid", passId) }, srv, CommandType.Text, true);
            if (Convert.ToInt32(data["isexist"]) == 0)
                return @"ошибка: отсутствует пропуск с таким идентификатором и статусом 1 (""выдан"")";

            return (await ExecuteOperation(
                    @"select iks.change_car_pass_status(:passid, :status)",
                    new[] { CreateParameter("status", 5), CreateParameter("passid", passId) }, srv, CommandType.Text))
                .Result;
        }

        #endregion Работа с индивидуальными пропусками
        /// <summary>
        /// For an existing pass (id not 0), returns its stored pass_num, or "" if it cannot be
        /// read. For a new pass it takes nextval of the car-pass sequence and left-pads it to six
        /// digits, so 42 becomes "000042". When constant AUTO_PASS_NUM_CPI_WITHYEAR is "1", it
        /// appends "/" and the current year.
        /// </summary>
        private async Task<string> GetCpNumById(BaseDbServer srv, int id)
        {
            var result = "";
            if (id != 0)
            {
                dynamic data = await ExecuteOperation(
                    @"select pass_num from staff.car_pass where cp_id = :passid",
                    new[] { CreateParameter("passid", id) }, srv, CommandType.Text, true);
                if (data.IsOkResult() && data["pass_num"] != null)
                    result = data["pass_num"].ToString();
            }
            else
            {
                dynamic data =
                    await ExecuteOperation(
                            @"select nextval('staff.sq_pass_num_car_pass') as newnum", null,
                            srv, CommandType.Text, true);
                if (data.IsOkResult() && data["newnum"] != null)
                    result = data["newnum"].ToString().PadLeft(6, '0');
                var autonumberwithyear =
                    await GetBConst(srv, "AUTO_PASS_NUM_CPI_WITHYEAR");
                if (autonumberwithyear == "1")
                    result = $"{result}/{DateTime.Now.Year}";
            }
            return result;
        }

        #endregion Транспортные пропуска

        #region Разовые пропуска

        #region Работа с разовыми пропусками

        /// <summary>
        /// Creates or rewrites a material-value pass the same way PutCarPass handles vehicle
        /// passes: resolve ids, delete the old items of an existing pass, write the header, then
        /// add each item. It also resolves an optional responsible person, which must exist when
        /// given. A goal organisation or department is stored as the dictionary id from
        /// check_orgdep, or -1.
        /// </summary>
        public async Task<string> PutMVPass(BaseDbServer srv, MatValuePass matValuePass, bool issuePass)
        {
            #region Полечаем идентификаторы пропусков и разового пропуска

            var passId = matValuePass.Id;
            int? matPersonId = null;
            if (matValuePass.MatPerson != null)
            {
                // Matched only by names and birth date; no table number is used.
                matPersonId = await GetPersonId(srv, matValuePass.MatPerson.Name, matValuePass.MatPerson.FirstName,
                    matValuePass.MatPerson.SecondName, matValuePass.MatPerson.BirthDate);
                if (!matPersonId.HasValue)
                    return "ошибка: материально-ответственное лицо не найдено";
            }

            var persPassId = await GetPassId(srv, matValuePass.Pass);
            if (!persPassId.HasValue)
                return "ошибка: персональный пропуск не найден";
            if (!passId.HasValue)
                passId = 0;

            #endregion Полечаем идентификаторы пропусков и разового пропуска

            #region Удаляем записи о ТМЦ пропуска

            if (passId != 0)
            {
                // Deletes items whatever the pass status, so the item list below fully replaces
                // the old one.
                var pars = new[] { CreateParameter("vp_id", passId) };
                // очищаем пропуск любого статуса
                var data = await ExecuteOperation(
                    @"delete from staff.mat_value where vp_id = :vp_id",
                    pars, srv, CommandType.Text);
                if (!data.IsOkResult()) return data.Result;
            }

            #endregion Удаляем записи о ТМЦ пропуска

            #region Создание/обновление разового пропуска

            // An existing pass keeps its number; a new one draws from the material-value sequence.
            matValuePass.PassNum = await GetMvpNumById(srv, passId.Value);
            // vvp_id is input-output, like vcp_id in PutCarPass. vdate_create is the current local
            // time, sent as timestamptz after UTC conversion, and vdate_confirm is left null.
            var p = new[]
                {
                    CreateParameter("vvp_id", passId, ParameterDirection.InputOutput),
                    CreateParameter("voperno", null),
                    CreateParameter("vpassid", persPassId),
                    CreateParameter("vpass_num", matValuePass.PassNum),
                    CreateParameter("vdate_create", DateTime.Now),
                    CreateParameter("vdate_confirm", null),
                    CreateParameter("vmat_person_id", matPersonId),
                    CreateParameter("vto_import", matValuePass.ToImport ? 1 : 0),
                    CreateParameter("vto_export", matValuePass.ToExport ? 1 : 0),
                    CreateParameter("vstatus", issuePass ? 1 : 0),
                    CreateParameter("err_out","", ParameterDirection.Output)
                };
            dynamic passResult = await ExecuteOperation("iks.insertmvpass", p, srv, CommandType.StoredProcedure);
            if (!passResult.IsOkResult())
                return $@"ошибка создания пропуска на ТМЦ: {passResult.Result}";
            if (!string.IsNullOrEmpty(passResult["err_out"]?.ToString()))
                return passResult["err_out"].ToString();
            if (passId == 0)
            {
                var newpassid = 0;
                if (passResult["vvp_id"] != null)
                    int.TryParse(passResult["vvp_id"].ToString(), out newpassid);
                passId = newpassid;
            }
            // Blank names are sent as null, and the dep_id output carries the goal dictionary id.
            p = new[]
                {
                    CreateParameter("orgname", string.IsNullOrWhiteSpace(matValuePass.GoalOrganization) ? null : matValuePass.GoalOrganization),
                    CreateParameter("depname", string.IsNullOrWhiteSpace(matValuePass.GoalDepartment) ? null : matValuePass.GoalDepartment),
                    CreateParameter("dep_id","", ParameterDirection.Output)
                };
            var res = await ExecuteOperation("iks.check_orgdep", p, srv, CommandType.StoredProcedure);
            // Stays -1 when the call fails or returns no id.
            var goalOrgDictValId = -1;
            if (res.IsOkResult() && res["dep_id"] != null)
                int.TryParse(res["dep_id"].ToString(), out goalOrgDictValId);
            p = new[]
                {
                    CreateParameter("depid", goalOrgDictValId),
                    CreateParameter("startdate", matValuePass.StartDate),
                    CreateParameter("enddate",  matValuePass.EndDate),
                    CreateParameter("vp_id", passId)
                };
            // The goal organisation and dates are written by a separate update after insertmvpass,
            // to the id just resolved, whether new or existing.
            res = await ExecuteOperation(
                @"update staff.mat_values_pass set org_dictvalid = :depid, startdate = :startdate,
enddate = :enddate where vp_id = :vp_id", p,
                srv,
                CommandType.Text);
            if (!res.IsOkResult())
                return $@"ошибка создания пропуска на ТМЦ: {res.Result}";

            #endregion Создание/обновление разового пропуска

            #region Создание ТМЦ

            // Positions count every array entry, nulls included, just as carOrderNum does for
            // cars.
            var mvOrderNum = 1;
            if (matValuePass.MatValues != null)
                foreach (var matvalue in matValuePass.MatValues)
                {
                    if (matvalue != null)
                    {
                        // The item type text is mapped to a dictionary id of category 14 through
                        // CheckDictVal; -1 is passed on when the check fails.
                        var dictValId = await CheckDictVal(srv, new DictVal { Category = 14, Value = matvalue.Type });
                        //Создаём запись ТМЦ
                        p = new[]
                            {
                                CreateParameter("vvpc_id", 0, ParameterDirection.InputOutput),
                                CreateParameter("vvp_id", passId),
                                CreateParameter("vdictvalid", dictValId),
                                CreateParameter("vvalfld1", matvalue.ValFld1),
                                CreateParameter("vvalfld2", matvalue.ValFld2),
                                CreateParameter("vvalfld3", matvalue.ValFld3),
                                CreateParameter("vvalfld4", matvalue.ValFld4),
                                CreateParameter("vvalfld5", matvalue.ValFld5),
                                CreateParameter("vvalfld6", matvalue.ValFld6),
                                CreateParameter("vvalfld7", matvalue.ValFld7),
                                CreateParameter("vvalfld8", matvalue.ValFld8),
                                CreateParameter("vvalfld9", matvalue.ValFld9),
                                CreateParameter("vvalfld10", matvalue.ValFld10),
                                CreateParameter("vorder_num", mvOrderNum)
                            };
                        // Fields 1 to 10 go through insertmatvalue, which returns the new item id
                        // in vvpc_id. Fields 11 to 20 are then written to that row by a direct
                        // update, so both calls must succeed for a complete item.
                        var matValueResult = await ExecuteOperation("iks.insertmatvalue", p, srv,
                            CommandType.StoredProcedure);
                        var matValueId = -1;
                        if (matValueResult.IsOkResult() && matValueResult["vvpc_id"] != null)
                            int.TryParse(matValueResult["vvpc_id"].ToString(), out matValueId);
                        if (matValueId == -1)
                            return "ошибка при добавлении ТМЦ в пропуск на ТМЦ";
                        p = new[]
                            {
                                CreateParameter("valfld11", matvalue.ValFld11),
                                CreateParameter("valfld12", matvalue.ValFld12),
                                CreateParameter("valfld13", matvalue.ValFld13),
                                CreateParameter("valfld14", matvalue.ValFld14),
                                CreateParameter("valfld15", matvalue.ValFld15),
                                CreateParameter("valfld16", matvalue.ValFld16),
                                CreateParameter("valfld17", matvalue.ValFld17),
                                CreateParameter("valfld18", matvalue.ValFld18),
                                CreateParameter("valfld19", matvalue.ValFld19),
                                CreateParameter("valfld20", matvalue.ValFld20),
                                CreateParameter("vpc_id", matValueId)
                            };
                        var fieldsResult = await ExecuteOperation(@"update staff.mat_value set valfld11 = :valfld11, valfld12 = :valfld12,
valfld13 = :valfld13, valfld14 = :valfld14, valfld15 = :valfld15, valfld16 = :valfld16, valfld17 = :valfld17, valfld18 = :valfld18,
valfld19 = :valfld19, valfld20 = :valfld20 where vpc_id = :vpc_id", p, srv, CommandType.Text);
                        if (!fieldsResult.IsOkResult())
                            return $@"ошибка при добавлении ТМЦ в пропуск на ТМЦ: {fieldsResult.Result}";
                    }
                    mvOrderNum++;
                }

            #endregion Создание ТМЦ

            // Returns the insertmvpass result once every item has been written.
            return passResult.Result;
        }

        /// <summary>
        /// Uses the same textual filter scheme as the private GetCarPasses. For each pass it loads
        /// the items and, when a goal is set, resolves the goal names with one get_fulldvname call.
        /// </summary>
        private async Task<IEnumerable<MatValuePass>> GetMvPasses(BaseDbServer srv, string parameter, string value)
        {
            var returnPasses = new List<MatValuePass>();
            var passes = (await GetObjects<MatValuePassExtended>(
                @"select mvp.vp_id as passid, mvp.pass_num, mvp.date_create as createdate,
mvp.to_import as toimport, mvp.to_export as toexport,
mvp.status, mvp.startdate, mvp.enddate, mvp.pass_num as passnum, d1.dictvalid as goalorgid,
matp.name as matpname, matp.firstname as matpfirstname, matp.secondname as matpsecondname, matp.birthdate as matpbirthdate,
ps.passtype, ps.cardstatus, d2.attributeid as GOALORGATTRIBUTEID,
passp.name, passp.firstname, passp.secondname, passp.birthdate, c.fullcardcode as cardcode 
from staff.mat_values_pass mvp
left join staff.dictvals d1 on d1.dictvalid = mvp.org_dictvalid
left join staff.person matp on matp.personid = mvp.mat_person_id
left join staff.pass ps on ps.passid = mvp.passid
left join staff.person passp on passp.personid = ps.personid
left join staff.dictvals d2 on d2.dictvalid = mvp.org_dictvalid
left join staff.card c on c.cardid = ps.cardid
where <parameter> = <value>"
                    .Replace("<parameter>", parameter)
                    .Replace("<value>", value), null, srv)).ToList();
            foreach (var mvp in passes)
            {
                var mvs = await GetObjects<MatValue>(
                    @"select d.attributeval as type, mv.valfld1, mv.valfld2, mv.valfld3,
mv.valfld4, mv.valfld5, mv.valfld6, mv.valfld7, mv.valfld8, mv.valfld9, mv.valfld10, mv.valfld11, mv.valfld12, mv.valfld13,
mv.valfld14, mv.valfld15, mv.valfld16, mv.valfld17, mv.valfld18, mv.valfld19, mv.valfld20, mv.order_num as ordernum
from staff.mat_value mv left join staff.dictvals d on d.dictvalid = mv.dictvalid
where vp_id = :vp_id",
                    new[] { CreateParameter("vp_id", mvp.Id) }, srv);
                mvp.MatValues = mvs.ToArray();

                // A GoalOrgId() of 0 skips the name lookup and leaves both goal names unset.
                if (mvp.GoalOrgId() != 0)
                {
                    var pars = new[]
                                        {
                    CreateParameter("pattributeid", mvp.GoalOrgAttributeId()),
                    CreateParameter("pdepid", mvp.GoalOrgId()),
                    CreateParameter("pfullname","", ParameterDirection.Output),
                    CreateParameter("pparentorgfullname","", ParameterDirection.Output)
                };
                    dynamic depNameData = await ExecuteOperation("iks.get_fulldvname", pars, srv, CommandType.StoredProcedure);
                    // The attribute 7 rule is the same as in ExpandPasses: the value is either the
                    // organisation itself, or a department under its parent organisation.
                    mvp.GoalOrganization = mvp.GoalOrgAttributeId() == 7 ? depNameData["PFULLNAME"]?.ToString() : depNameData["PPARENTORGFULLNAME"]?.ToString();
                    mvp.GoalDepartment = mvp.GoalOrgAttributeId() == 7 ? null : depNameData["PFULLNAME"]?.ToString();
                }
                returnPasses.Add(mvp);
            }
            return returnPasses;
        }

        public async Task<IEnumerable<MatValuePass>> GetMVPasses(BaseDbServer srv, int? status)
        {
            // A null status becomes "mvp.status = mvp.status"; otherwise the number is placed as a
            // literal.
            return await GetMvPasses(srv, "mvp.status", status == null ? "mvp.status" : status.ToString());
        }

        public async Task<IEnumerable<MatValuePass>> GetMVPassesByPersonPass(BaseDbServer srv, PassBrief pass)
        {
            // The personal pass is found with GetPassId, and its id goes into the filter as text.
            return await GetMvPasses(srv, "ps.passid", (await GetPassId(srv, pass)).ToString());
        }


        /// <summary>
        /// Moves a material-value pass from status 0 to 1 after checking its current status. A
        /// failed check reads as a missing pass, just as in IssueCarPass.
        /// </summary>
        public async Task<string> IssueMVPass(BaseDbServer srv, int? passId)
        {
            // проверяем, можно ли менять статус
            var data = await ExecuteOperation(@"select count(*) as isexist from staff.mat_values_pass vp where vp.status = :status
and vp.vp_id = :passid",
                new[] { CreateParameter("status", 0), CreateParameter("passid", passId) }, srv, CommandType.Text, true);
            if (Convert.ToInt32(data["isexist"]) == 0)
                return @"ошибка: отсутствует пропуск с таким идентификатором и статусом 0 (""заявка"")";

            return (await ExecuteOperation(
                    @"select iks.change_mat_values_pass_status(:passid, :status)",
                    new[] { CreateParameter("status", 1), CreateParameter("passid", passId) }, srv, CommandType.Text))
                .Result;
        }


        /// <summary>
        /// Changes a material-value pass from status 1 to 5 using the same two-transaction
        /// check-then-change pattern.
        /// </summary>
        public async Task<string> WithdrawMVPass(BaseDbServer srv, int? passId)
        {
            // проверяем, можно ли менять статус
            var data = await ExecuteOperation(@"select count(*) as isexist from staff.mat_values_pass vp where vp.status = :status
and vp.vp_id = :passid",
                new[] { CreateParameter("status", 1), CreateParameter("passid", passId) }, srv, CommandType.Text, true);
            if (Convert.ToInt32(data["isexist"]) == 0)
                return @"ошибка: отсутствует пропуск с таким идентификатором и статусом 1 (""выдан"")";

            return (await ExecuteOperation(
                    @"select iks.change_mat_values_pass_status(:passid, :status)",
                    new[] { CreateParameter("status", 5), CreateParameter("passid", passId) }, srv, CommandType.Text))
                .Result;
        }

        #endregion Работа с разовыми пропусками
        /// <summary>
        /// Works like GetCpNumById, but with the material-value sequence and the
        /// AUTO_PASS_NUM_MVP_WITHYEAR constant. A new number is padded to six digits, with "/" and
        /// the year appended when the constant is "1".
        /// </summary>
        private async Task<string> GetMvpNumById(BaseDbServer srv, int id)
        {
            var result = "";
            if (id != 0)
            {
                dynamic data = await ExecuteOperation(
                    @"select pass_num from staff.mat_values_pass where vp_id = :passid",
                    new[] { CreateParameter("passid", id) }, srv, CommandType.Text, true);
                if (data.IsOkResult() && data["pass_num"] != null)
                    result = data["pass_num"].ToString();
            }
            else
            {
                dynamic data =
                    await ExecuteOperation(
                        @"select nextval('staff.sq_pass_num_mat_values_pass') as newnum", null,
                        srv, CommandType.Text, true);
                if (data.IsOkResult() && data["newnum"] != null)
                    result = data["newnum"].ToString().PadLeft(6, '0');
                var autonumberwithyear =
                    await GetBConst(srv, "AUTO_PASS_NUM_MVP_WITHYEAR");
                if (autonumberwithyear == "1")
                    result = $"{result}/{DateTime.Now.Year}";
            }
            return result;
        }


        #endregion Разовые пропуска

        /// <summary>
        /// A dictionary of values read back from one command, keyed by uppercased name, plus the
        /// Result text. It can also be created by GetObjects, but its XElement constructor reads
        /// nothing from the row.
        /// </summary>
        [IKSBastionObject("")]
        public class DbOperationResult : Dictionary<string, object>, IBastionObject
        {
            public DbOperationResult()
            {
            }

            public DbOperationResult(System.Xml.Linq.XElement xml)
            {
            }

            public string Result { get; set; }

            /// <summary>
            /// Hides the base indexer: get and set both uppercase the key, so "perr_out" and
            /// "PERR_OUT" are the same entry, and a missing key gives null instead of
            /// KeyNotFoundException. dynamic access in the service binds to this indexer because
            /// the runtime type is DbOperationResult.
            /// </summary>
            public new object this[string key]
            {
                get
                {
                    TryGetValue(key.ToUpper(), out var value);
                    return value;
                }
                set => base[key.ToUpper()] = value;
            }

            /// <summary>
            /// Compares Result with "OK" ignoring case. Result must be set, as ExecuteOperation
            /// does on every return path, because ToUpper on a null Result throws.
            /// </summary>
            public bool IsOkResult()
            {
                return string.Equals("OK", Result.ToUpper());
            }
        }
    }
}
