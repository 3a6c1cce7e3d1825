/*
 * MVC controller for the list of database servers kept by the configuration service, with pages to
 * list, create, edit and delete PostgreSQL entries. Every action requires an authenticated user.
 * All reads and writes go through the injected IConfiguration service, so the controller itself
 * holds no server data. Each POST action checks the antiforgery token and redisplays the form when
 * model validation fails.
 */
using System.Linq;
using TelnoLio.IKS.Models;
using TelnoLio.IKS.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace IKS.Controllers
{
    /// <summary>
    /// Every action is addressed under /BastionServers, and Index has no template of its own, so it
    /// answers at /BastionServers itself.
    /// </summary>
    [Route("BastionServers")]
    public class BastionServersController : Controller
    {
        private readonly IConfiguration _configurationManager;
        public BastionServersController([FromServices] IConfiguration configurationManager)
        {
            _configurationManager = configurationManager;
        }
        [Authorize]
        public IActionResult Index()
        {
            // The warning is only set in ViewBag, and the list of servers is still shown when no
            // authentication server is configured.
            if (!_configurationManager.GetAuthenticationServers().Any())
            {
                ViewBag.ConfigError = "Внимание! Не сконфигурировано ни одного сервера авторизации";
            }

            // A null result from GetServers becomes an empty list, so the view always receives a
            // collection.
            return View(_configurationManager.GetServers() ?? new System.Collections.Generic.List<BastionPostgreSqlDbServer>());
        }
        [Authorize]
        [HttpGet("CreatePg")]
        public IActionResult CreatePg()
        {
            return View("CreatePg");
        }

        [Authorize]
        [HttpPost("CreatePg")]
        [ValidateAntiForgeryToken]
        public IActionResult CreatePg(BastionPostgreSqlDbServer bastionServer)
        {
            if (ModelState.IsValid)
            {
                _configurationManager.AddServer(bastionServer);
                return RedirectToAction("Index");
            }

            // When validation fails, the form is shown again with the values the user entered.
            return View(bastionServer);
        }
        [Authorize]
        [HttpGet("Edit")]
        public IActionResult Edit(System.Guid? id)
        {
            if (!id.HasValue)
            {
                return NotFound();
            }

            var server = _configurationManager.GetServerById(id.Value);
            if (server == null)
            {
                return NotFound();
            }

            // The GET edit page renders the view EditPg, whose form posts to the EditPg action
            // below. The cast assumes the stored entry is a PostgreSQL server.
            return View("EditPg", (BastionPostgreSqlDbServer)server);
        }
        [Authorize]
        [HttpPost("EditPg")]
        [ValidateAntiForgeryToken]
        public IActionResult EditPg(BastionPostgreSqlDbServer bastionServer)
        {
            if (!ModelState.IsValid)
            {
                return View(bastionServer);
            }

            // The changed entry is handed to UpdateServer as bound from the form.
            _configurationManager.UpdateServer(bastionServer);
            return RedirectToAction("Index");
        }
        [Authorize]
        [HttpGet("Delete")]
        public IActionResult Delete(System.Guid? id)
        {
            if (!id.HasValue)
            {
                return NotFound();
            }

            // The confirmation page looks the server up again, and DeleteConfirmed takes a
            // non-nullable id posted from that page.
            var server = _configurationManager.GetServerById(id.Value);
            if (server == null)
            {
                return NotFound();
            }

            return View(server);
        }

        [Authorize]
        [HttpPost("DeleteConfirmed")]
        [ValidateAntiForgeryToken]
        public IActionResult DeleteConfirmed(System.Guid id)
        {
            _configurationManager.DeleteServer(id);
            return RedirectToAction("Index");
        }

        [Authorize]
        [HttpGet("CheckConnection")]
        public IActionResult CheckConnection(BaseDbServer bastionServer)
        {
            return RedirectToAction("Index");
        }
    }
}
