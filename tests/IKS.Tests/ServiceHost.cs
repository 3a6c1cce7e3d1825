/*
 * Runs the service's real Startup on an in-memory TestServer rooted in a fresh temporary folder,
 * so each host has its own servers file and licence state. Tests add servers through Config, then
 * issue requests with Send, which can follow redirects or stop at them. PostForm copies the
 * anti-forgery token from a form page into a post. Cookies from every response are kept by the
 * wrapping handler, so a login carries over to later calls until Dispose removes the client, the
 * server and the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Internal;
using Microsoft.AspNetCore.TestHost;
using TelnoLio.IKS.Services;

namespace TelnoLio.IKS.Tests
{
    /// <summary>
    /// The service through its own Startup on a TestServer, with its own content root and a client that keeps cookies.
    /// </summary>
    public sealed class ServiceHost : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps hosts apart when tests run in parallel.
        /// </summary>
        public readonly string ContentRoot = Path.Combine(Path.GetTempPath(), "iks-host-" + Guid.NewGuid());
        public string WebRoot => Path.Combine(ContentRoot, "wwwroot");
        /// <summary>
        /// The servers file and licence state of this host, as the service itself reads them.
        /// </summary>
        public ConfigurationManager Config => new ConfigurationManager(new HostingEnvironment { WebRootPath = WebRoot });
        private readonly TestServer _server;
        public readonly HttpClient Client;

        public ServiceHost()
        {
            Directory.CreateDirectory(WebRoot);
            // An empty appsettings.json is written so the new content root has a configuration
            // file to load.
            File.WriteAllText(Path.Combine(ContentRoot, "appsettings.json"), "{}");
            _server = new TestServer(new WebHostBuilder().UseContentRoot(ContentRoot).UseStartup<Startup>());
            Client = new HttpClient(new CookieHandler(_server.CreateHandler())) { BaseAddress = _server.BaseAddress };
        }

        public void Dispose()
        {
            Client.Dispose();
            _server.Dispose();
            // The recursive delete removes wwwroot and anything the service wrote there.
            Directory.Delete(ContentRoot, true);
        }

        public async Task<HttpResponseMessage> Send(HttpMethod method, string url, HttpContent content = null, bool follow = true)
        {
            var response = await Client.SendAsync(new HttpRequestMessage(method, url) { Content = content });
            // Any 3xx status is followed with a plain GET to its Location until a non-redirect
            // arrives; the original method and body are not sent again.
            while (follow && (int)response.StatusCode / 100 == 3)
                response = await Client.GetAsync(response.Headers.Location);
            return response;
        }

        public async Task<string> Text(string url) => WebUtility.HtmlDecode(await (await Send(HttpMethod.Get, url)).Content.ReadAsStringAsync());

        public async Task<HttpResponseMessage> PostForm(string formUrl, string postUrl, IDictionary<string, string> fields)
        {
            var form = await (await Send(HttpMethod.Get, formUrl)).Content.ReadAsStringAsync();
            // The regex needs the attributes in exactly this order; if it does not match,
            // Groups[1].Value is empty and the post goes out with an empty token.
            var token = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            // The fields are copied, so the caller's dictionary never gets the token added.
            var all = fields.ToDictionary(f => f.Key, f => f.Value);
            all["__RequestVerificationToken"] = token;
            return await Send(HttpMethod.Post, postUrl, new FormUrlEncodedContent(all), follow: false);
        }

        private sealed class CookieHandler : DelegatingHandler
        {
            private readonly CookieContainer _cookies = new CookieContainer();

            public CookieHandler(HttpMessageHandler inner) : base(inner) { }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Cookies stored for this URI are attached before sending, and Set-Cookie values
                // are stored afterwards, which gives later requests the login session.
                var header = _cookies.GetCookieHeader(request.RequestUri);
                if (!string.IsNullOrEmpty(header)) request.Headers.Add("Cookie", header);
                var response = await base.SendAsync(request, cancellationToken);
                if (response.Headers.TryGetValues("Set-Cookie", out var values))
                    foreach (var value in values) _cookies.SetCookies(request.RequestUri, value);
                return response;
            }
        }
    }
}
