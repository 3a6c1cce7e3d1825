/*
 * Serves the entry pages and cookie sign-in. Login picks its mode from the configured
 * authentication servers: with none, the GET action signs every visitor in under the anonymous
 * role; otherwise the POST action tries each server through the data service and signs in an
 * operator on the first success. Index ends anonymous sessions once servers exist, and
 * Unauthorized sends page requests back to the login form while API requests get a JSON string.
 */
namespace TelnoLio.IKS.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Claims;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Diagnostics;

    using Services;
    using Models;

    public class HomeController : Controller
    {
        private readonly IConfiguration _configurationManager;
        private readonly IDataService _dataService;

        public HomeController([FromServices] IConfiguration configurationManager, [FromServices] IDataService dataService)
        {
            _configurationManager = configurationManager;
            _dataService = dataService;
        }

        public async Task<IActionResult> Index()
        {
            try {
                // Exceptions from the server lookup or the sign-out are swallowed, so the home
                // page still renders.
                if (_configurationManager.GetAuthenticationServers().Any() && this.User.IsInRole(Consts.RoleAnonymous))
                {
                    await HttpContext.SignOutAsync(Consts.CookieSchemeName);
                }
            } catch {}

            return View();
        }


        [HttpGet("Login")]
        [AllowAnonymous]
        public async Task<IActionResult> Login(string returnUrl = null)
        {
            // Without authentication servers, the visitor is signed in with the anonymous name and
            // role and sent straight to the server list.
            if (!_configurationManager.GetAuthenticationServers().Any())
            {
                var claims = new List<Claim>
                    {
                        new Claim(ClaimTypes.Name, Consts.RoleAnonymous), new Claim(ClaimTypes.Role, Consts.RoleAnonymous)
                };

                await HttpContext.SignInAsync(Consts.CookieSchemeName, new ClaimsPrincipal(new ClaimsIdentity(claims, "cookie")));

                return Redirect("~/BastionServers");
            }

            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        [HttpPost("Login")]
        [AllowAnonymous]
        public async Task<IActionResult> Login([FromForm] BastionOperator formOper, string returnUrl = null)
        {
            ViewData["ReturnUrl"] = returnUrl;
            // Any earlier session is dropped first, so a failed attempt leaves the visitor signed
            // out.
            await HttpContext.SignOutAsync(Consts.CookieSchemeName);
            var servers = _configurationManager.GetAuthenticationServers();
            // Servers are tried in configured order, stopping at the first one that accepts the
            // credentials; with zero servers, control falls through to the error path.
            foreach(var server in servers)
            {
                var result = await _dataService.Authenticate(server, formOper.Opername, formOper.Password);
                if (result)
                {
                    var claims = new List<Claim>
                    {
                        new Claim(ClaimTypes.Name, formOper.Opername), new Claim(ClaimTypes.Role, Consts.RoleOperator)
                    };

                    await HttpContext.SignInAsync(Consts.CookieSchemeName, new ClaimsPrincipal(new ClaimsIdentity(claims, "cookie")));
                    // Only a non-empty local URL is followed; a return to /login, in any letter
                    // case, goes to the home page instead.
                    if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl) && returnUrl.ToLower() != "/login")
                    {
                        return Redirect(returnUrl);
                    }
                    return RedirectToAction("Index", "Home");
                }
            }

            ModelState.AddModelError("Opername", "Не удалось выполнить вход");
            ModelState.AddModelError("Password", "Убедитесь, что сервер(а) авторизации доступен(ы), логин и пароль оператора введены правильно, а также оператор активен и имеет право доступа к системе ИКС");
            return View();
        }


        public IActionResult Error()
        {
            var exceptionHandlerPathFeature = HttpContext.Features[typeof(IExceptionHandlerFeature)];
            // Without an exception handler feature, for example when this action is requested
            // directly, the view gets a generic exception instead of null.
            var exception = (exceptionHandlerPathFeature == null) ? new Exception("Возникла непредвиденная ошибка") : (exceptionHandlerPathFeature as IExceptionHandlerFeature)?.Error;
            return View(exception);
        }

        public IActionResult Unauthorized(string returnUrl = null)
        {
            // A returnUrl containing api anywhere, in any case, is treated as an API call. For
            // example, /Passes?id=1 redirects to /Login?returnurl=%2FPasses%3Fid%3D1, while
            // /api/passes gets the JSON string.
            if (!string.IsNullOrEmpty(returnUrl) && !returnUrl.ToLower().Contains("api"))
            {
                return Redirect("/Login?returnurl=" + Uri.EscapeDataString(returnUrl));
            }

            return Json("unauthorized");
        }

        public IActionResult AccessDenied()
        {
            return Json("access denied");
        }

        public IActionResult GenerateInfoFile()
        {
            ViewBag.Message = "Файл с информацией для лицензирования сгенерирован: " + _configurationManager.GenerateHardwareInfoFile();
            return View("Message");
        }
    }
}
