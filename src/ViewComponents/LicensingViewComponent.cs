/*
 * View component that renders the Status view with the license returned by the injected
 * configuration service, for embedding in pages.
 */
using TelnoLio.IKS.Models;
using TelnoLio.IKS.Services;
using Microsoft.AspNetCore.Mvc;

namespace TelnoLio.IKS.ViewComponents
{
    [ViewComponent(Name = "LicensingComponent")]
    public class LicensingViewComponent : ViewComponent
    {
        private readonly IConfiguration _configurationManager;
        public LicensingViewComponent(IConfiguration confMan)
        {
            _configurationManager = confMan;
        }
        public IViewComponentResult Invoke()
        {
            return View("Status", _configurationManager.GetLicense());
        }
    }
}
