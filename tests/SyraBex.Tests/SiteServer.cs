/*
 * Runs the stub site server as a child mono process, shared by every test class in the xUnit
 * "site" collection, so they all use one server and one data folder. The constructor blocks until
 * the server prints its listening line. SignIn gets tokens over HTTP and can put one into a
 * WebView2 cookie store. Dispose kills the process and deletes the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace SyraBex.Tests
{
    /// 测试共用：以 mono 启动 stubs/SyraBexServer（站点替身），端口取自 SyraBex.Shared.dll.config 的 SiteBaseUrl。
    public sealed class SiteServer : IDisposable
    {
        public readonly string BaseUrl = SyraBex.Shared.Config.SiteBaseUrl;
        /// <summary>
        /// Unique per fixture; tests put template, icon, download and version files into it, and it
        /// is passed to the server process as its data folder.
        /// </summary>
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "sbx-site-" + Guid.NewGuid().ToString("N"));
        private readonly Process _proc;

        public SiteServer()
        {
            Directory.CreateDirectory(Path.Combine(DataDir, "templates"));
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyraBexServer.exe");
            // The arguments are the executable, the port parsed from BaseUrl, the data folder and
            // --test; standard output is redirected so its first line can be read.
            _proc = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {new Uri(BaseUrl).Port} \"{DataDir}\" --test")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the server writes its first line, so no test runs before the
            // port is listening; any other first line fails the fixture.
            var line = _proc.StandardOutput.ReadLine();
            Assert.StartsWith("SyraBexServer listening", line);
        }

        /// 以用户身份登录站点，返回站点发的 token
        public string SignIn(string name)
        {
            using (var h = new HttpClientHandler { UseCookies = true })
            using (var c = new HttpClient(h))
            {
                // The login request makes the server set a token cookie in the handler's
                // container; the response body is ignored.
                c.GetStringAsync(BaseUrl + "/login?name=" + name).Wait();
                // A missing cookie gives null from the indexer, so a failed login throws here
                // instead of returning an empty token.
                return h.CookieContainer.GetCookies(new Uri(BaseUrl))["token"].Value;
            }
        }

        /// 浏览器登录后的样子：token Cookie 落在 WebView2 的 Cookie 管理器里
        public void SignIn(CoreWebView2 core, string name)
        {
            var cm = core.CookieManager;
            // The cookie is scoped to BaseUrl's host and path /, so requests to that site from
            // this WebView2 environment carry it.
            cm.AddOrUpdateCookie(cm.CreateCookie("token", SignIn(name), new Uri(BaseUrl).Host, "/"));
        }

        public void Dispose()
        {
            // Both cleanup steps swallow errors, so an already-exited process or a locked folder
            // does not fail the run.
            try { _proc.Kill(); } catch { }
            try { Directory.Delete(DataDir, true); } catch { }
        }
    }

    /// <summary>
    /// Binds the name site to SiteServer: a single instance is created for all classes marked
    /// [Collection("site")] and disposed after them.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteServer> { }
}
