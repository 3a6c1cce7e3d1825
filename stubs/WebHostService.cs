// Stand-in for WebHostService from Microsoft.AspNetCore.Hosting.WindowsServices, a package that is
// not served here. It runs an IWebHost under the Windows service manager: used only on Windows by
// Program.RunAsIKSService.
using System.ServiceProcess;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public class WebHostService : ServiceBase
    {
        private readonly IWebHost _host;

        public WebHostService(IWebHost host)
        {
            _host = host;
        }

        protected sealed override void OnStart(string[] args)
        {
            OnStarting(args);
            _host.Start();
            OnStarted();
        }

        protected sealed override void OnStop()
        {
            OnStopping();
            _host.StopAsync().GetAwaiter().GetResult();
        }

        protected virtual void OnStarting(string[] args) { }

        protected virtual void OnStarted() { }

        protected virtual void OnStopping() { }
    }
}
