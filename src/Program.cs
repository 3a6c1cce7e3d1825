/*
 * Entry point that prepares a file log next to the executable, builds a Kestrel web host from
 * wwwroot/host.json and runs it, either in the foreground or as a Windows service. BuildWebHost
 * reads the HTTP and HTTPS switches, ports and certificate settings. It refuses ports already in
 * use and then hands the rest of the setup to Startup. Any startup failure is caught in Main,
 * logged with hints about certificate problems, and not rethrown. IKSWebHostService wraps the host
 * for the Windows service manager and logs its lifecycle.
 */
using TelnoLio.IKS.Utils;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using NReco.Logging.File;

namespace TelnoLio.IKS
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var logger_factory = new LoggerFactory();
            // Under a debugger the working directory is used; otherwise it is the folder of the
            // entry assembly, so the log and host.json paths do not depend on where the process
            // was started from.
            var currdirectory = System.Diagnostics.Debugger.IsAttached ?
                 System.IO.Directory.GetCurrentDirectory() : 
                 Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            Directory.CreateDirectory(Path.Combine(currdirectory, "Logs"));
            // The second argument makes the file logger append to an existing iksservice.log
            // instead of overwriting it.
            logger_factory.AddFile(Path.Combine(currdirectory, "Logs", "iksservice.log"), true);
            var mylogger = logger_factory.CreateLogger("Run process");

            try
            {
                // On Windows the host runs as a service unless a debugger is attached or the exact
                // argument "--console=true" is passed; Linux and macOS always run in the
                // foreground. On any other platform nothing runs, and Main only disposes the
                // logger.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    if (System.Diagnostics.Debugger.IsAttached || args.Contains("--console=true"))
                    {
                        BuildWebHost(currdirectory, args).Run();
                    }
                    else
                    {
                        BuildWebHost(currdirectory, args).RunAsIKSService(mylogger);
                    }
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    BuildWebHost(currdirectory, args).Run();    // for Linux
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    BuildWebHost(currdirectory, args).Run();    // for MacOS
                }
            }
            catch (Exception e)
            {
                // Only the message text is logged, not the stack trace. The process then ends
                // normally because the exception is not rethrown.
                mylogger.LogCritical($"Произошла ошибка: {e.Message}");
                if (e is System.Security.Cryptography.CryptographicException)
                {
                    mylogger.LogCritical("Предположительно, ошибка сертификата.");
                }
                else if (e is JsonReaderException || e is FormatException || e is ArgumentException)
                {
                    // A FormatException also comes from Convert.ToInt32 in BuildWebHost when a
                    // port or switch in host.json is not numeric, and that case is reported with
                    // this same message.
                    mylogger.LogCritical("Предположительно, ошибка сертификата. Возможно, путь к файлу сертификата прописан неверно. Убедитесь, что в файле настроек host.json указан полный путь к файлу сертификата через двойные обратные слеши ('//')");
                }
                // Inner exceptions are logged down to two levels; deeper ones are dropped.
                if (e.InnerException != null)
                {
                    mylogger.LogCritical(e.InnerException.Message);
                    if(e.InnerException.InnerException != null)
                        mylogger.LogCritical(e.InnerException.InnerException.Message);
                }
            }
            // файловый логгер пишет в фоне: освобождение фабрики дописывает журнал до выхода
            logger_factory.Dispose();
        }

        /// <summary>
        /// Host settings come only from wwwroot/host.json under mainPath, separately from the
        /// appsettings files that Startup loads.
        /// </summary>
        public static IWebHost BuildWebHost(string mainPath, string[]args)
        {
            var hostConfig = new ConfigurationBuilder()
                                .SetBasePath(mainPath)
                                .AddJsonFile(Path.Combine("wwwroot","host.json"));
            
            var config = hostConfig.Build();
            // Convert.ToInt32 of a missing value gives 0, so an absent UseHttps or UseHttp key
            // disables that endpoint, and an absent port becomes 0.
            bool useHttps = Convert.ToInt32(config.GetSection("HOST").GetSection("UseHttps").Value) == 1;
            bool useHttp = Convert.ToInt32(config.GetSection("HOST").GetSection("UseHttp").Value) == 1;
            var sertName = config.GetSection("SSL").GetSection("CertificatePath").Value;
            var sertPassword = config.GetSection("SSL").GetSection("CertificatePassword").Value;
            var httpPort = Convert.ToInt32(config.GetSection("HOST").GetSection("HttpPort").Value);
            var httpsPort = Convert.ToInt32(config.GetSection("HOST").GetSection("HttpsPort").Value);

            // Only enabled endpoints are checked, so a clash is reported with a readable message
            // before Kestrel tries to bind.
            if(useHttp && !CheckPort(httpPort))
            {
                throw new Exception($"Порт {httpPort} используется другой программой");
            }

            if (useHttps && !CheckPort(httpsPort))
            {
                throw new Exception($"Порт {httpsPort} используется другой программой");
            }

            var host = WebHost.CreateDefaultBuilder(args)
                .UseKestrel(options =>
                {
                    if (useHttp)
                    {
                        // IPAddress.Any binds the port on every IPv4 interface.
                        options.Listen(IPAddress.Any, httpPort, listenOptions =>
                        {
                            listenOptions.UseConnectionLogging();
                        });
                    }

                    if (useHttps)
                    {
                        options.Listen(IPAddress.Any, httpsPort, listenOptions =>
                        {
                            // The certificate file and password are loaded when Kestrel applies
                            // these options, and a failure there reaches the catch block in Main.
                            listenOptions.UseHttps(sertName, sertPassword);
                            listenOptions.UseConnectionLogging();
                        });
                    }

                })
                .UseContentRoot(mainPath)
                .UseIISIntegration()
                .UseStartup<Startup>()
                .Build();

            return host;
        }

        public static bool CheckPort(int port)
        {
            var ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] endPoints = ipProperties.GetActiveTcpListeners();
            foreach (IPEndPoint ep in endPoints)
            {
                if (ep.Port == port)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public static class IKSWebHostWindowsServiceExtensions
    {
        /// <summary>
        /// ServiceBase.Run blocks until the service manager stops the service.
        /// </summary>
        public static void RunAsIKSService(this IWebHost host, ILogger logger)
        {
            var webHostService = new IKSWebHostService(host, logger);
            System.ServiceProcess.ServiceBase.Run(webHostService);
        }
    }

    /// <summary>
    /// Service wrapper that logs each lifecycle step with the local time at Critical level, then
    /// calls the base class, which starts or stops the web host.
    /// </summary>
    class IKSWebHostService : Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService
    {
        private readonly ILogger _logger;

        public IKSWebHostService(IWebHost host, ILogger logger)
            : base(host)
        {
            _logger = logger;
        }

        protected override void OnStarting(string[] args)
        {
            _logger.LogCritical("Service starting at " + DateTime.Now.ToString());
            base.OnStarting(args);
        }

        protected override void OnStarted()
        {
            _logger.LogCritical("Service started at " + DateTime.Now.ToString());
            base.OnStarted();
        }

        protected override void OnStopping()
        {
            // The message says "stopped", but it is written before base.OnStopping shuts the host
            // down.
            _logger.LogCritical("Service stopped at " + DateTime.Now.ToString());
            base.OnStopping();
        }
    }
}
