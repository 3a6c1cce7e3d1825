/*
 * Configures the ASP.NET Core application: it loads the appsettings configuration, registers the
 * configuration and data services as singletons, sets up cookie authentication and MVC, and then
 * builds the request pipeline. Program passes this class to UseStartup, and the runtime calls
 * ConfigureServices before Configure.
 */
using TelnoLio.IKS.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace TelnoLio.IKS
{
    public class Startup
    {
        public Startup(IHostingEnvironment env)
        {
            // appsettings.json is required and the environment-specific file is optional.
            // Environment variables are added last, so they override both files.
            var builder = new ConfigurationBuilder()
                .SetBasePath(env.ContentRootPath)
                .AddJsonFile("appsettings.json")
                .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true)
                .AddEnvironmentVariables();
            Configuration = builder.Build();
        }

        public IConfigurationRoot Configuration { get; set; }

        // This method gets called by the runtime. Use this method to add services to the container
        public void ConfigureServices(IServiceCollection services)
        {
            // Add framework services.
            services.AddSingleton<TelnoLio.IKS.Services.IConfiguration, TelnoLio.IKS.Services.ConfigurationManager>();
            // Both services are singletons, so one instance is shared by all concurrent requests.
            services.AddSingleton<IDataService, PostgreSqlDbDataService>();
            // Actions marked [Authorize] challenge this scheme. Users who are not signed in are
            // sent to /Home/Unauthorized/, and users without the required rights to
            // /Home/AccessDenied/.
            services.AddAuthentication(Consts.CookieSchemeName)
                .AddCookie(Consts.CookieSchemeName, options =>
                {
                    options.LoginPath = new PathString("/Home/Unauthorized/");
                    options.AccessDeniedPath = new PathString($"/Home/AccessDenied/");

                    // The authentication cookie is valid for one day.
                    options.ExpireTimeSpan = TimeSpan.FromDays(1);
                    // методы API меняют данные и по GET: куки авторизации не отправляются при переходах с чужих сайтов
                    options.Cookie.SameSite = SameSiteMode.Strict;
                });
            services.AddMvc();
            services.AddHttpContextAccessor();
        }
        public void Configure(IApplicationBuilder app, IHostingEnvironment env, ILoggerFactory loggerFactory)
        {
            // Authentication comes first in the pipeline, so the user is known before MVC actions
            // run.
            app.UseAuthentication();

            // Unhandled exceptions re-execute the request at /Home/Error, and error status codes
            // with no body get a default status page.
            app.UseExceptionHandler("/Home/Error");
            app.UseStatusCodePages();
            // UseDefaultFiles only rewrites a folder path to its default file, such as / to
            // /index.html, so it must come before UseStaticFiles, which serves the file.
            app.UseDefaultFiles();
            app.UseStaticFiles();

            app.UseMvc(routes =>
            {
                routes.MapRoute(
                    name: "default",
                    template: "{controller=Home}/{action=Index}/{id?}");
            });
        }
    }
}
