/*
 * Exposes the access-control data API as HTTP endpoints under the api route, plus two anonymous
 * pages that describe the API itself. Almost every action follows the same pattern: read the
 * configured servers from _configurationManager, keep those whose Code matches srvCode
 * case-insensitively (or all of them when srvCode is empty, in the fan-out actions), skip or
 * report unlicensed ones, and forward the call to _dataService. Read actions merge the per-server
 * results into one array, deduplicating by key in a few of them. Write actions build a string of
 * "CODE:result;" pieces, one per matched server. Login sets the cookie that the
 * Operator-restricted actions check, so clients must call it first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using TelnoLio.IKS.Models;
using TelnoLio.IKS.Services;
using TelnoLio.IKS.Utils;
using TelnoLio.IKS.ViewModels;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

// ReSharper disable InvertIf

namespace TelnoLio.IKS.Controllers
{
  /// <summary>
  /// All routes are relative to "api". An action without its own route template (Index) is reached
  /// at the bare prefix.
  /// </summary>
  [Route("api")]
  public class APIController : Controller
  {
    /// <summary>
    /// Source of both server lists: GetServers for data calls and GetAuthenticationServers for
    /// Login. Each action reads the list afresh, so a configuration change shows up on the next
    /// request.
    /// </summary>
    private readonly IConfiguration _configurationManager;
    /// <summary>
    /// Performs every per-server database operation; this controller only picks the servers and
    /// combines their answers.
    /// </summary>
    private readonly IDataService _dataService;

    /// <summary>
    /// Both dependencies come from the DI container through [FromServices] and are kept for the
    /// lifetime of the controller instance.
    /// </summary>
    public APIController([FromServices] IConfiguration configurationManager, [FromServices] IDataService dataService)
    {
      _configurationManager = configurationManager;
      _dataService = dataService;
    }

    [AllowAnonymous]
    public async Task<IActionResult> Index()
    {
      // Builds the API help page model from this controller's own type, so new actions appear on
      // the page without a separate list being edited.
      var desc = await APIMetadataHelper.GetAPIMethodsDescription(GetType());
      return View(desc);
    }

    [HttpGet("ObjectDescription")]
    [AllowAnonymous]
    public IActionResult ObjectDescription([FromQuery] string Object)
    {
      // Returns a view describing the data object named by the Object query value; the lookup
      // itself is done by APIMetadataHelper.
      return View(APIMetadataHelper.GetAPIBastionDataObjectDescription(Object));
    }

    #region Authentication

    [IKSAPIMethod]
    [AllowAnonymous]
    [HttpGet("GetVersion")]
    public string GetVersion()
    {
      // Anonymous, so clients can check the version before logging in.
      return Consts.Version;
    }

    /// <summary>
    /// Authenticates an operator and, on success, issues the cookie used by every [Authorize(Roles
    /// = "Operator")] action in this controller.
    /// </summary>
    [IKSAPIMethod]
    [HttpPost("Login")]
    [AllowAnonymous]
    public async Task<IActionResult> Login([FromBody] BastionOperator oper = null)
    {
      if (oper != null)
      {
        // Signing out first means a failed attempt also drops any previous session; the caller is
        // never left logged in as a former operator.
        await HttpContext.SignOutAsync(Consts.CookieSchemeName);
        var servers = _configurationManager.GetAuthenticationServers();
        // Authentication servers are tried in configuration order, and the first one that accepts
        // the credentials wins. Later servers are not contacted after a success.
        foreach (BaseDbServer srv in servers)
        {
          var authenticate = await _dataService.Authenticate(srv, oper.Opername, oper.Password);
          if (authenticate)
          {
            // The role claim carries Consts.RoleOperator. The Operator-restricted actions admit
            // the caller only if that value matches their role name.
            var claims = new List<Claim>
            {
              new Claim(ClaimsIdentity.DefaultNameClaimType, oper.Opername),
              new Claim(ClaimsIdentity.DefaultRoleClaimType, Consts.RoleOperator)
      };
      // A non-empty authentication type ("cookie") is what makes the identity count as
      // authenticated. Without it the principal would be anonymous even after sign-in.
      var identity = new ClaimsIdentity(claims, "cookie");
      var claimsPrincipal = new ClaimsPrincipal(identity);
      await HttpContext.SignInAsync(
              Consts.CookieSchemeName, claimsPrincipal);
      // Returns the JSON string "success" rather than a status code, so clients must inspect the
      // body.
      return Json("success");
    }
  }
}
// Reached both when the body is missing and when no authentication server accepted the
// credentials. The earlier sign-out still applies in both cases.
return Json("fail");
    }

    [IKSAPIMethod]
    [HttpPost("LogOff")]
    public async Task<IActionResult> LogOff()
    {
      // Removes the operator cookie, then sends the browser to the home page instead of returning
      // a data result.
      await HttpContext.SignOutAsync(Consts.CookieSchemeName);
      return RedirectToAction(nameof(HomeController.Index), "Home");
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetServers")]
    public IEnumerable<string> GetServers()
    {
      // Lists the codes of every configured server, licensed or not, in configuration order. These
      // are the values the srvCode parameters elsewhere expect.
      var strServers = new List<string>();
      var servers = _configurationManager.GetServers();
      foreach (BaseDbServer srv in servers)
      {
        strServers.Add(srv.Code);
      }
      return strServers;
    }

    [IKSAPIMethod]
    [AllowAnonymous]
    [HttpGet("CheckConnection")]
    public async Task<string> CheckConnection([FromQuery] string srvCode)
    {
      // Accumulates one "CODE:status;" line per matched server, separated by Environment.NewLine.
      var strResult = "";
      var servers = _configurationManager.GetServers();
      foreach (BaseDbServer srv in servers)
      {
        // Continue unless srvCode is empty (check every server) or equals this server's code when
        // both are upper-cased, e.g. "msk" matches "MSK".
        if (!(string.IsNullOrEmpty(srvCode) ||
              srvCode.ToUpper() == srv.Code.ToUpper())) continue;
        // Unlicensed servers are not contacted; their LicenseError text is reported in place of a
        // connection result.
        strResult += srv.IsLicensed
          ? $"{srv.Code}:{await _dataService.CheckConnection(srv)};{Environment.NewLine}"
          : $"{srv.Code}:{srv.LicenseError};{Environment.NewLine}";
      }
      // An empty result means no configured server matched srvCode, so a fixed "no server with
      // this code" message is returned instead.
      return !string.IsNullOrEmpty(strResult) ? strResult : "В конфигурации отсутствует сервер с таким кодом";
    }

    #endregion

    #region Entry points

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetEntryPoints")]
    public async Task<IEnumerable<EntryPoint>> GetEntryPoints([FromQuery] string srvCode)
    {
      // With srvCode empty, entry points of every licensed server are concatenated. With it set,
      // only the matching server contributes. Unlicensed servers add nothing and produce no
      // message.
      var entryPoints = new List<EntryPoint>();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (!string.IsNullOrEmpty(srvCode))
        {
          // Case-insensitive match by upper-casing both sides. A non-matching server is skipped
          // before its license is looked at.
          if (srv.Code.ToUpper() != srvCode.ToUpper()) continue;
          if (srv.IsLicensed)
            entryPoints.AddRange(await _dataService.GetEntryPoints(srv));
        }
        else
        {
          if (srv.IsLicensed)
            entryPoints.AddRange(await _dataService.GetEntryPoints(srv));
        }
      }
      // Duplicates across servers are kept; no merging is done for entry points.
      return entryPoints.ToArray();
    }

    #endregion

    #region Access levels

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetAccessLevels")]
    public async Task<IEnumerable<AccessLevel>> GetAccessLevels([FromQuery] string srvCode)
    {
      // Same selection as GetEntryPoints: all licensed servers when srvCode is empty, otherwise
      // only the matching licensed one.
      var accls = new List<AccessLevel>();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (!string.IsNullOrEmpty(srvCode))
        {
          if (srv.Code.ToUpper() != srvCode.ToUpper()) continue;
          if (srv.IsLicensed)
            accls.AddRange(await _dataService.GetAccessLevels(srv));
        }
        else
        {
          if (srv.IsLicensed)
            accls.AddRange(await _dataService.GetAccessLevels(srv));
        }
      }
      // Entries from different servers are concatenated without deduplication.
      return accls.ToArray();
    }

    #endregion

    #region Dictionaty values

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetDictVals")]
    public async Task<IEnumerable<DictVal>> GetDictVals([FromQuery] string srvCode, [FromQuery] int? category)
    {
      // Keyed by "Category:VALUE" so that the same dictionary value reported by several servers
      // appears once.
      var dictValsDict = new Dictionary<string, DictVal>();

      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        // An empty srvCode merges the dictionaries of all licensed servers; otherwise only the
        // named server is queried.
        if (string.IsNullOrEmpty(srvCode) || srv.Code.ToUpper() == srvCode.ToUpper())
        {
          if (!srv.IsLicensed) continue;
          // A null category is passed through to the data service unchanged.
          var dictVals = await _dataService.GetDictVals(srv, category);
          foreach (var loc in dictVals)
          {
            // Value is upper-cased in the key, so category 3 with "Guest" and "GUEST" collapse to
            // key "3:GUEST". A later server or row overwrites an earlier one. A null Value yields
            // key "3:".
            dictValsDict[$"{loc.Category}:{loc.Value?.ToUpper()}"] = loc;
          }
        }
      }

      // The order follows first insertion of each key, while the stored object is the last one
      // seen for that key.
      return dictValsDict.Values.ToArray();
    }

    #endregion

    #region Card events

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetCardEvents")]
    public async Task<IEnumerable<CardEvent>> GetCardEvents([FromQuery] string srvCode, [FromQuery] string cardCode, [FromQuery] DateTime? dateFrom, [FromQuery] DateTime? dateTo, [FromQuery] bool withPhotos)
    {
      // Card events are read from one server only, so srvCode is required.
      var cardEvents = new List<CardEvent>();
      // A missing server code yields an empty array rather than an error message.
      if (string.IsNullOrEmpty(srvCode)) return cardEvents.ToArray();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (srv.Code.ToUpper() != srvCode.ToUpper() || !srv.IsLicensed) continue;
        // Card codes are left-padded with zeros to 12 characters, e.g. "1A2B" becomes
        // "000000001A2B". Codes of 12 or more characters pass unchanged, and a null cardCode stays
        // null.
        cardEvents.AddRange(await _dataService.GetCardEvents(srv, cardCode?.PadLeft(12, '0'), dateFrom, dateTo, withPhotos));
      }

      return cardEvents.ToArray();
    }

    #endregion

    #region Attendance

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetAttendance")]
    public async Task<IEnumerable<Attendance>> GetAttendance([FromQuery] string srvCode, [FromQuery] string cardCode, [FromQuery] DateTime? dateFrom, [FromQuery] DateTime? dateTo)
    {
      // Same single-server rule as GetCardEvents: an empty srvCode returns an empty array.
      var attendance = new List<Attendance>();
      if (string.IsNullOrEmpty(srvCode)) return attendance.ToArray();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (srv.Code.ToUpper() != srvCode.ToUpper() || !srv.IsLicensed) continue;
        // cardCode is padded to 12 characters with leading zeros as in GetCardEvents. Null is
        // passed through as null.
        attendance.AddRange(await _dataService.GetAttendance(srv, cardCode?.PadLeft(12, '0'), dateFrom, dateTo));
      }

      return attendance.ToArray();
    }

    #endregion

    #region Passes

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetPasses")]
    public async Task<IEnumerable<Pass>> GetPasses([FromQuery] string srvCode, [FromQuery] int? cardStatus,
      [FromQuery] int? passType, [FromQuery] int? startFrom, [FromQuery] int? maxCount, [FromQuery] bool? withoutPhoto,
      [FromQuery] DateTime? startDateFrom, [FromQuery] DateTime? startDateTo)
    {
      // Paged pass listing from one server. Returns an empty array when srvCode is missing.
      var passes = new List<Pass>();
      if (string.IsNullOrEmpty(srvCode)) return passes.ToArray();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        // Unlike most actions here, the match uses current-culture case-insensitive comparison
        // instead of ToUpper on both sides.
        if (!string.Equals(srv.Code, srvCode, StringComparison.CurrentCultureIgnoreCase) ||
            !srv.IsLicensed) continue;
        // Argument order differs from the action's parameter order (withoutPhoto comes before
        // startFrom and maxCount), so keep it aligned with the data service signature when
        // editing.
        passes.AddRange(await _dataService.GetPasses(srv, cardStatus, passType, withoutPhoto, startFrom, maxCount,
          startDateFrom, startDateTo));
      }

      return passes.ToArray();
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetPassesByPerson")]
    public async Task<IEnumerable<Pass>> GetPassesByPerson([FromQuery] string srvCode, [FromQuery] string name,
      [FromQuery] string firstName, [FromQuery] string secondName, [FromQuery] DateTime? birthDate,
      [FromQuery] string tableNo, [FromQuery] bool? withoutPhoto = false
    )
    {
      // Finds passes by personal data on one server. All name parts and tableNo go to the data
      // service as given, null included.
      var passes = new List<Pass>();
      if (string.IsNullOrEmpty(srvCode)) return passes.ToArray();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (srv.Code.ToUpper() != srvCode.ToUpper() || !srv.IsLicensed) continue;
        passes.AddRange(await _dataService.GetPassesByPerson(srv, name, firstName, secondName, birthDate, tableNo,
          withoutPhoto));
      }

      // Results from every matching licensed server are concatenated.
      return passes.ToArray();
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetPassesByCardCode")]
    public async Task<IEnumerable<Pass>> GetPassesByCardCode([FromQuery] string srvCode, [FromQuery] string cardCode,
      [FromQuery] bool? withoutPhoto = false
    )
    {
      // Lookup of passes by card number on one server.
      var passes = new List<Pass>();
      // Both srvCode and cardCode are required. Either one empty yields an empty array.
      if (string.IsNullOrEmpty(srvCode) || string.IsNullOrEmpty(cardCode)) return passes.ToArray();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (srv.Code.ToUpper() != srvCode.ToUpper() || !srv.IsLicensed) continue;
        passes.AddRange(
          await _dataService.GetPassesByCardCode(srv, cardCode.PadLeft(12, '0'), withoutPhoto));
      }

      return passes.ToArray();
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetPassCount")]
    public async Task<long> GetPassCount([FromQuery] string srvCode, [FromQuery] int? cardStatus, [FromQuery] int? passType)
    {
      // Counts passes on a single server. The first licensed server whose code matches answers,
      // and the loop stops there.
      if (!string.IsNullOrEmpty(srvCode))
      {
        var servers = _configurationManager.GetServers();
        foreach (var srv in servers)
        {
          if (srv.Code.ToUpper() != srvCode.ToUpper() || !srv.IsLicensed) continue;
          return await _dataService.GetPassCount(srv, cardStatus, passType);
        }
      }
      // -1 signals that no count was produced: srvCode was empty, or no licensed server matched
      // it.
      return -1;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPut("PutPass")]
    public async Task<string> PutPass([FromQuery] string srvCode, [FromBody] Pass pass, [FromQuery] bool? useAccessLevelsInsteadOfEntryPoints = false)
    {
      // The Validate argument is true unless the query flag is explicitly true; a missing or false
      // flag both give true.
      var strResult = pass.Validate(useAccessLevelsInsteadOfEntryPoints != true);
      // A non-empty validation message is returned as-is, before any server is contacted.
      if (!string.IsNullOrEmpty(strResult)) return strResult;

      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        // An empty srvCode writes the pass to every configured server. A result for two servers
        // looks like "S1:<result>;S2:<license error>;".
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          // Unlicensed servers are not written to, but their LicenseError is included so the
          // caller sees which servers were skipped.
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.PutPass(srv, pass, useAccessLevelsInsteadOfEntryPoints) +
                         ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      // Empty when no configured server matched srvCode, since nothing was appended after
      // validation.
      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("BlockPass")]
    public async Task<string> BlockPass([FromQuery] string srvCode, [FromQuery] string cardCode,
      [FromQuery] string blockReason="Заблокирован web-интеграцией")
    {
      // Blocks a card on the matched servers and concatenates per-server results in "CODE:result;"
      // form.
      string strResult = "";
      // cardCode is required. An empty srvCode, by contrast, means every server.
      if (string.IsNullOrEmpty(cardCode)) return "Неверные входные данные: отсутствует номер карты";
      // A blank or whitespace reason is replaced by the same default as the parameter's, so an
      // explicit empty reason never reaches the data service.
      if (string.IsNullOrWhiteSpace(blockReason)) blockReason = "Заблокирован web-интеграцией";
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.BlockPass(srv, cardCode.PadLeft(12, '0'), blockReason) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("UnblockPass")]
    public async Task<string> UnblockPass([FromQuery] string srvCode, [FromQuery] string cardCode)
    {
      // Mirror of BlockPass without a reason: fans out to all servers when srvCode is empty, or to
      // the matching one.
      string strResult = "";
      // Fails fast with a fixed message when no card number is given. No server is contacted.
      if (string.IsNullOrEmpty(cardCode)) return "Неверные входные данные: отсутствует номер карты";
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.UnblockPass(srv, cardCode.PadLeft(12, '0')) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("ReturnPass")]
    public async Task<string> ReturnPass([FromQuery] string srvCode, [FromQuery] string cardCode)
    {
      // Same fan-out and result format as UnblockPass, calling ReturnPass on each matched licensed
      // server.
      string strResult = "";
      // Only cardCode is checked up front. srvCode may be empty to address every server.
      if (string.IsNullOrEmpty(cardCode)) return "Неверные входные данные: отсутствует номер карты";
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.ReturnPass(srv, cardCode.PadLeft(12, '0')) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("IssuePass")]
    public async Task<string> IssuePass([FromQuery] string srvCode, [FromQuery] string name, [FromQuery] string firstName, [FromQuery] string secondName, [FromQuery] DateTime? birthDate, [FromQuery] int? passType, [FromQuery] string cardCode)
    {
      // Issues a person pass to a card on the matched servers. Each check below returns a fixed
      // message and stops before any server call.
      string strResult = "";
      if (passType == null) return "Неверные входные данные: отсутствует тип пропуска";
      if (string.IsNullOrEmpty(cardCode)) return "Неверные входные данные: отсутствует номер карты";
      // CheckForValidCardNo runs on the unpadded code, so the 12-digit padding applied later does
      // not affect validation.
      if (!cardCode.CheckForValidCardNo()) return "Неверные входные данные: некорректный код карты (параметр cardNo должен быть 16-разрядным числом в виде строки длиной не более 12 цифр)";
      // birthDate and passType are both checked for null above, which is what allows the .Value
      // accesses in the call below.
      if (birthDate == null) return "Неверные входные данные: отсутствует дата рождения";

      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.IssuePass(srv, name, firstName, secondName, birthDate.Value, passType.Value, cardCode.PadLeft(12, '0')) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    #endregion

    #region Organizations

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetOrgs")]
    public async Task<IEnumerable<Org>> GetOrgs([FromQuery] string srvCode, [FromQuery] string filter)
    {
      // Organizations are keyed by upper-cased name so one that exists on several servers is
      // returned once. The last server's copy wins.
      var organizations = new Dictionary<string, Org>();
      var servers = _configurationManager.GetServers();
      foreach (BaseDbServer srv in servers)
      {
        // The license check comes before the code filter, so a named but unlicensed server is
        // silently skipped rather than reported.
        if (!srv.IsLicensed) continue;
        if(!string.IsNullOrEmpty(srvCode))
          if (srv.Code?.ToUpper() != srvCode.ToUpper()) continue;
        var orgs = await _dataService.GetOrgs(srv, filter);
        foreach (var org in orgs)
        {
          // A null OrgName maps to the empty-string key, so all nameless organizations collapse
          // into one entry.
          organizations[org.OrgName?.ToUpper() ?? string.Empty] = org;
        }
      }

      return organizations.Values.ToArray();
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPut("PutOrg")]
    public async Task<string> PutOrg([FromQuery] string srvCode, [FromBody] Org org)
    {
      // Creates an organization on the matched servers. A non-empty Validate result is returned
      // before any server call.
      var strResult = org.Validate();
      if (!string.IsNullOrEmpty(strResult)) return strResult;

      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        // No srvCode means every server. Otherwise a current-culture case-insensitive match
        // selects the server.
        if (!string.IsNullOrEmpty(srvCode))
          if (!string.Equals(srvCode, srv.Code, StringComparison.CurrentCultureIgnoreCase)) continue;
        if (srv.IsLicensed)
          strResult += srv.Code + ":" + await _dataService.PutOrg(srv, org) + ";";
        else
          strResult += srv.Code + ":" + srv.LicenseError + ";";
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPost("UpdateOrg")]
    public async Task<string> UpdateOrg([FromQuery] string srvCode, [FromQuery] string orgNewName, [FromBody] Org org)
    {
      // Renames an organization. The body identifies the existing one and orgNewName supplies the
      // new name.
      string strResult = org.Validate();
      if (!string.IsNullOrEmpty(strResult)) return strResult;
      // Checks run in order: body validation, then a missing new name, then length. Only the first
      // failure is reported.
      if (string.IsNullOrEmpty(orgNewName)) return "Неверные входные данные: отсутствует новое имя организации";
      // The limit comes from Consts.OrgDepNameMaxLenght, and the check counts UTF-16 characters
      // via Length.
      if (orgNewName.Length > Consts.OrgDepNameMaxLenght)
        return
          $"Неверные входные данные: новое имя организации не может быть длиннее {Consts.OrgDepNameMaxLenght} символов";
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        // Unlike PutOrg, an empty srvCode skips every server here, so the call returns an empty
        // string after validation; a server code must be given.
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() != srv.Code.ToUpper()) continue;
        if (srv.IsLicensed)
          strResult += srv.Code + ":" + await _dataService.UpdateOrg(srv, orgNewName, org) + ";";
        else
          strResult += srv.Code + ":" + srv.LicenseError + ";";
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPost("DeleteOrg")]
    public async Task<string> DeleteOrg([FromQuery] string srvCode, [FromBody] Org org)
    {
      // Deletes an organization after validation. The server code follows the same rule as
      // UpdateOrg.
      string strResult = org.Validate();
      if (!string.IsNullOrEmpty(strResult)) return strResult;
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        // An empty srvCode matches no server, so nothing is deleted and an empty string is
        // returned.
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() != srv.Code.ToUpper()) continue;
        if (srv.IsLicensed)
          strResult += srv.Code + ":" + await _dataService.DeleteOrg(srv, org) + ";";
        else
          strResult += srv.Code + ":" + srv.LicenseError + ";";
      }

      return strResult;
    }

    #endregion

    #region Departments

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetDeparts")]
    public async Task<IEnumerable<Depart>> GetDeparts([FromQuery] string srvCode, [FromQuery] string parentOrgName)
    {
      // Departments are deduplicated across servers by organization and department name together.
      var deps = new Dictionary<string, Depart>();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        // As in GetOrgs, unlicensed servers are skipped before the code filter and leave no trace
        // in the result.
        if (!srv.IsLicensed) continue;
        if (string.IsNullOrEmpty(srvCode) || srv.Code.ToUpper() == srvCode.ToUpper())
        {
          // A null parentOrgName is passed through. How it is treated is decided by the data
          // service.
          var departs = await _dataService.GetDeparts(srv, parentOrgName);
          foreach (var depart in departs)
          {
            // The key joins the upper-cased names with a backslash, e.g. org "Acme", department
            // "Sales" gives "ACME\SALES". Equal keys from later servers overwrite earlier ones.
            deps[$"{depart.OrgName?.ToUpper()}\\{depart.DepName?.ToUpper()}"] = depart;
          }
        }
      }
      return deps.Values.ToArray();
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPut("PutDepart")]
    public async Task<string> PutDepart([FromQuery] string srvCode, [FromBody] Depart depart)
    {
      // Creates a department. Validation failure is returned first, then the usual all-or-one
      // server fan-out.
      string strResult = depart.Validate();
      if (!string.IsNullOrEmpty(strResult)) return strResult;

      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.PutDepart(srv, depart) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPost("UpdateDepart")]
    public async Task<string> UpdateDepart([FromQuery] string srvCode, [FromQuery] string departNewName,
      [FromBody] Depart depart)
    {
      // Renames a department with the same checks as UpdateOrg, but here an empty srvCode applies
      // the rename to every server.
      string strResult = depart.Validate();
      if (!string.IsNullOrEmpty(strResult)) return strResult;
      if (string.IsNullOrEmpty(departNewName)) return "Неверные входные данные: отсутствует новое имя подразделения";
      // Shares the length limit with organization names (Consts.OrgDepNameMaxLenght).
      if (departNewName.Length > Consts.OrgDepNameMaxLenght)
        return
          $"Неверные входные данные: новое имя подразделения не может быть длиннее {Consts.OrgDepNameMaxLenght} символов";

      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.UpdateDepart(srv, departNewName, depart) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPost("DeleteDepart")]
    public async Task<string> DeleteDepart([FromQuery] string srvCode, [FromBody] Depart depart)
    {
      // Deletes a department. Unlike DeleteOrg, an empty srvCode targets all servers.
      string strResult = depart.Validate();
      if (!string.IsNullOrEmpty(strResult)) return strResult;

      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.DeleteDepart(srv, depart) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    #endregion

    #region Material values passes

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPut("PutMVPass")]
    public async Task<string> PutMVPass([FromQuery] string srvCode, [FromBody] MatValuePass matValuePass, [FromQuery] bool issuePass)
    {
      // Creates a material-values pass on the matched servers. issuePass is forwarded unchanged to
      // each call.
      var strResult = matValuePass.Validate();
      if (!string.IsNullOrEmpty(strResult)) return strResult;

      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.PutMVPass(srv, matValuePass, issuePass) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetMVPasses")]
    public async Task<IEnumerable<MatValuePass>> GetMVPasses([FromQuery] string srvCode, [FromQuery] int? status)
    {
      // The server list is read, but the loop runs only when srvCode is given. Otherwise an empty
      // array is returned.
      var passes = new List<MatValuePass>();
      var servers = _configurationManager.GetServers();
      if (!string.IsNullOrEmpty(srvCode))
      {
        foreach (var srv in servers)
        {
          if (srv.Code.ToUpper() != srvCode.ToUpper() || !srv.IsLicensed) continue;
          // A null status is forwarded as-is to the data service.
          passes.AddRange(await _dataService.GetMVPasses(srv, status));
        }
      }

      return passes.ToArray();
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPost("GetMVPassesByPersonPass")]
    public async Task<IEnumerable<MatValuePass>> GetMVPassesByPersonPass([FromQuery] string srvCode,
      [FromBody] PassBrief pass)
    {
      // Finds material-values passes linked to a person pass on one server.
      var passes = new List<MatValuePass>();
      // A missing body or server code returns an empty array without touching configuration.
      if (pass == null || string.IsNullOrEmpty(srvCode)) return passes.ToArray();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (srv.Code.ToUpper() != srvCode.ToUpper() || !srv.IsLicensed) continue;
        passes.AddRange(await _dataService.GetMVPassesByPersonPass(srv, pass));
      }

      return passes.ToArray();
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("IssueMVPass")]
    public async Task<string> IssueMVPass([FromQuery] string srvCode, [FromQuery] int? passId)
    {
      // Issues an existing material-values pass by its identifier.
      var strResult = "";
      // The server code is required here, so only the server whose code matches is called.
      if (string.IsNullOrEmpty(srvCode)) return "Неверные входные данные: отсутствует код сервера";
      // passId stays nullable when forwarded, but null never reaches the data service because of
      // this check.
      if (passId == null) return "Неверные входные данные: отсутствует идентификатор пропуска";
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.IssueMVPass(srv, passId) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("WithdrawMVPass")]
    public async Task<string> WithdrawMVPass([FromQuery] string srvCode, [FromQuery] int? passId)
    {
      // Reverse of IssueMVPass with identical checks and result format.
      var strResult = "";
      if (string.IsNullOrEmpty(srvCode)) return "Неверные входные данные: отсутствует код сервера";
      if (passId == null) return "Неверные входные данные: отсутствует идентификатор пропуска";
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.WithdrawMVPass(srv, passId) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    #endregion

    #region Car passes

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPut("PutCarPass")]
    public async Task<string> PutCarPass([FromQuery] string srvCode, [FromBody] CarPass carPass, [FromQuery] bool issuePass)
    {
      // Creates a car pass. Validate's message, if any, is returned before fan-out; issuePass is
      // passed through.
      var strResult = carPass.Validate();
      if (!string.IsNullOrEmpty(strResult)) return strResult;

      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.PutCarPass(srv, carPass, issuePass) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetCarPasses")]
    public async Task<IEnumerable<CarPass>> GetCarPasses([FromQuery] string srvCode, [FromQuery] int? status)
    {
      // Same shape as GetMVPasses: requires srvCode, otherwise returns an empty array.
      var passes = new List<CarPass>();
      var servers = _configurationManager.GetServers();
      if (!string.IsNullOrEmpty(srvCode))
      {
        foreach (var srv in servers)
        {
          if (srv.Code.ToUpper() != srvCode.ToUpper() || !srv.IsLicensed) continue;
          // Results from every licensed server whose code matches are appended in configuration
          // order.
          passes.AddRange(await _dataService.GetCarPasses(srv, status));
        }
      }

      return passes.ToArray();
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPost("GetCarPassesByPersonPass")]
    public async Task<IEnumerable<CarPass>> GetCarPassesByPersonPass([FromQuery] string srvCode,
      [FromBody] PassBrief pass)
    {
      // Car passes linked to a person pass on one server. A null body or empty srvCode gives an
      // empty array.
      var passes = new List<CarPass>();
      if (pass == null || string.IsNullOrEmpty(srvCode)) return passes.ToArray();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (srv.Code.ToUpper() != srvCode.ToUpper() || !srv.IsLicensed) continue;
        passes.AddRange(await _dataService.GetCarPassesByPersonPass(srv, pass));
      }

      return passes.ToArray();
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("IssueCarPass")]
    public async Task<string> IssueCarPass([FromQuery] string srvCode, [FromQuery] int? passId)
    {
      // Issues an existing car pass. Server code and identifier are both required before any
      // server is contacted.
      var strResult = "";
      if (string.IsNullOrEmpty(srvCode)) return "Неверные входные данные: отсутствует код сервера";
      if (passId == null) return "Неверные входные данные: отсутствует идентификатор пропуска";
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.IssueCarPass(srv, passId) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("WithdrawCarPass")]
    public async Task<string> WithdrawCarPass([FromQuery] string srvCode, [FromQuery] int? passId)
    {
      // Withdraws a car pass with the same checks and "CODE:result;" output as IssueCarPass.
      var strResult = "";
      if (string.IsNullOrEmpty(srvCode)) return "Неверные входные данные: отсутствует код сервера";
      if (passId == null) return "Неверные входные данные: отсутствует идентификатор пропуска";
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.WithdrawCarPass(srv, passId) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }

      return strResult;
    }

    #endregion

    #region Devices

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetDevices")]
    public async Task<IEnumerable<Device>> GetDevices([FromQuery] string srvCode, [FromQuery] int? driverId, [FromQuery] int? deviceType)
    {
      // Devices are listed only for a named server. An empty srvCode returns an empty array.
      var devices = new List<Device>();
      var servers = _configurationManager.GetServers();
      if (!string.IsNullOrEmpty(srvCode))
      {
        foreach (var srv in servers)
        {
          if (srv.Code.ToUpper() != srvCode.ToUpper() || !srv.IsLicensed) continue;
          // driverId and deviceType are optional filters forwarded unchanged, null included.
          devices.AddRange(await _dataService.GetDevices(srv, driverId, deviceType));
        }
      }
      return devices.ToArray();
    }

    #endregion

    #region Control areas

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetControlAreas")]
    public async Task<IEnumerable<ControlArea>> GetControlAreas([FromQuery] string srvCode)
    {
      // All licensed servers when srvCode is empty, otherwise only the match. Results are
      // concatenated without deduplication.
      var controlAreas = new List<ControlArea>();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (!string.IsNullOrEmpty(srvCode))
        {
          if(srv.Code.ToUpper() != srvCode.ToUpper()) continue;
          if (srv.IsLicensed)
            controlAreas.AddRange(await _dataService.GetControlAreas(srv));
        }
        else
        {
          if (srv.IsLicensed)
            controlAreas.AddRange(await _dataService.GetControlAreas(srv));
        }
      }

      return controlAreas.ToArray();
    }

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetAccessPoints")]
    public async Task<IEnumerable<AccessPoint>> GetAccessPoints([FromQuery] string srvCode)
    {
      // Same selection and concatenation as GetControlAreas, for access points.
      var accessPoint = new List<AccessPoint>();
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (!string.IsNullOrEmpty(srvCode))
        {
          if (srv.Code.ToUpper() != srvCode.ToUpper()) continue;
          if (srv.IsLicensed)
            accessPoint.AddRange(await _dataService.GetAccessPoints(srv));
        }
        else
        {
          if (srv.IsLicensed)
            accessPoint.AddRange(await _dataService.GetAccessPoints(srv));
        }
      }

      return accessPoint.ToArray();
    }

    #endregion

    #region Person data

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpPut("UpdatePersonData")]
    public async Task<string> UpdatePersonData([FromQuery] string srvCode, [FromQuery] string name, [FromQuery] string firstName,
      [FromQuery] string secondName, [FromQuery] DateTime? birthDate, [FromQuery] string tableNo, [FromBody] Person newPersonData)
    {
      // The person to change is identified by the query fields, and the new values come from the
      // body.
      var strResult = "";
      // Only the last name and the new data are required. firstName, secondName, birthDate and
      // tableNo may be null.
      if (string.IsNullOrEmpty(name)) return "Неверные входные данные: отсутствует фамилия";
      if (newPersonData == null) return "Неверные входные данные: отсутствуют новые данные персоны";
      var servers = _configurationManager.GetServers();
      foreach (var srv in servers)
      {
        if (string.IsNullOrEmpty(srvCode) || srvCode.ToUpper() == srv.Code.ToUpper())
        {
          if (srv.IsLicensed)
            strResult += srv.Code + ":" + await _dataService.UpdatePersonData(srv, name, firstName, secondName, birthDate, newPersonData, tableNo) + ";";
          else
            strResult += srv.Code + ":" + srv.LicenseError + ";";
        }
      }
      return strResult;
    }

    #endregion

    #region QrPass

    [IKSAPIMethod]
    [Authorize(Roles = "Operator")]
    [HttpGet("GetQrPass")]
    public async Task<string> GetQrPass([FromQuery] string srvCode, [FromQuery] string cardCode)
    {
      // Every error here starts with a fixed prefix ending in a colon and space, which never occur
      // in Base64, so callers can tell an error from image data.
      if (string.IsNullOrEmpty(cardCode)) return "Ошибка: Неверные входные данные: отсутствует номер карты";

      string resultStr;
      var servers = _configurationManager.GetServers();
      if(string.IsNullOrEmpty(srvCode)) return "Ошибка: Неверные входные данные: не указан код сервера";
      // Only the first server whose code matches, compared with invariant culture and ignoring
      // case, is used.
      var srv = servers.FirstOrDefault(s => string.Equals(s.Code, srvCode, StringComparison.InvariantCultureIgnoreCase));
      if(srv==null) return "Ошибка: Неверные входные данные: не найден сервер с таким кодом";
      // The QR format is chosen per server by the QR_PASS_FORMAT_TYPE constant: "1" selects the
      // encrypted form, any other value the numeric form.
      var useNewQr = await _dataService.GetBConst(srv, "QR_PASS_FORMAT_TYPE") == "1";

      try
      {
        if (useNewQr)
        {
          // An empty or missing key ends the request with an error before anything is encrypted.
          var key=await _dataService.GetElsmQrKey(srv);
          if (string.IsNullOrEmpty(key)) return "Ошибка: не найден ключ шифрования QR-пропусков в формате Elsys Mobile";
          // A fresh GUID per call makes the payload, and so the QR image, differ on every request
          // even for the same card.
          var guid = Guid.NewGuid();
          // The payload is the card code and GUID joined by a semicolon inside square brackets,
          // e.g. "[00000A1B2C3D;<guid>]".
          var str = $@"[{cardCode};{guid}]";
          // The encrypted text, not the raw card code, is what gets encoded into the QR image.
          var aesStr = Tools.AesEncrypt(str, key);
          var qrBytes = Tools.GenerateQr(aesStr);
          // The QR image bytes are returned to the client as a Base64 string.
          resultStr = Convert.ToBase64String(qrBytes);
        }
        else
        {
          // Reads how many low-order bytes of the card code are kept. A non-numeric constant
          // throws and is reported by the catch below.
          var codeIdent = Convert.ToInt32(await _dataService.GetBConst(srv, "CARDACC_MIN_CODE_IDENT_LENGTH"));
          // cardCode is read as hexadecimal. Non-hex input or a value too large for long throws
          // and is turned into an error string.
          var lgCode = long.Parse(cardCode,NumberStyles.HexNumber);
          // Keeps the low codeIdent bytes, e.g. codeIdent 3 gives mask 0xFFFFFF, so "A1B2C3D"
          // becomes 0x1B2C3D.
          var mask = (1L << (8 * codeIdent)) - 1;
          lgCode = lgCode & mask;
          // The masked number is encoded in decimal, so 0x1B2C3D appears in the QR as "1780797".
          var qrBytes = Tools.GenerateQr(lgCode.ToString());
          resultStr = Convert.ToBase64String(qrBytes);
        }
      }
      catch (Exception e)
      {
        // Any failure in either branch becomes the prefixed message text instead of an HTTP error.
        return "Ошибка: " + e.Message;
      }

      return resultStr;
    }

    #endregion
  }
}
