/*
 * Exercises the shared host library directly on a UI thread, without the client program. Most
 * facts build a fresh WebViewHostBase and install it as both the current host and the dialog host.
 * Dialogs are then driven either by calling their host-object bridges or, for modal dialogs that
 * block in their own message loop, by a WinForms timer that plays the page. Async calls are
 * awaited by pumping messages until the task completes, because continuations are posted back to
 * the UI thread. Sign-in state comes from the test site server through cookies set on a WebView2
 * page.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared;
using Xunit;

namespace SyraBex.Tests
{
    /// 库的宿主：登录态、关于/检查更新、设置开关、下载结果选择、账户卡片、离站确认、找客户端、保存更改确认（经 WebView2 替身与站点替身）
    [Collection("site")]
    public class HostLibraryTests
    {
        /// <summary>
        /// The site server fixture shared by the "site" collection.
        /// </summary>
        private readonly SiteServer _site;
        public HostLibraryTests(SiteServer site) { _site = site; }

        private static WebViewHostBase NewHost()
        {
            // Sets both static references so that dialogs opened by library code find this host.
            var host = new WebViewHostBase(new WebViewHostBase.HostInfo { PlatformName = "Office", AddinUAFlag = "SyraBex.AddIn.Office" });
            WebViewHost.Current = host;
            WebViewDialog.Host = host;
            return host;
        }

        private static WebView2 NewPage(WebViewHostBase host)
        {
            var wv = new WebView2();
            // Nested waits: first for the shared environment, then for the core created on it.
            Run(wv.EnsureCoreWebView2Async(Run(host.GetSharedWebView2EnvAsync())));
            return wv;
        }

        // 建了 WinForms 控件后 await 的续体投递到界面线程：同步等待时抽消息循环
        private static T Run<T>(Task<T> t) { UiThread.PumpUntil(() => t.IsCompleted); return t.Result; }
        /// <summary>
        /// Wait after completion rethrows a faulted task's exception, wrapped in an
        /// AggregateException.
        /// </summary>
        private static void Run(Task t) { UiThread.PumpUntil(() => t.IsCompleted); t.Wait(); }


        [Fact]
        public void SignIn_CookiePickedUpByLoginCheck_ThenLogout()
        {
            UiThread.Run(() =>
            {
                var host = NewHost();
                var wv = NewPage(host);
                // Logs out first, so state left by another test cannot make the first check report
                // a user.
                Run(host.LogoutAsync());
                Run(host.CheckLoginStateAsync(wv.CoreWebView2));
                // An empty string, not null, means signed out.
                Assert.Equal("", host.LoginUserName);

                _site.SignIn(wv.CoreWebView2, "alice");
                Run(host.CheckLoginStateAsync(wv.CoreWebView2));
                Assert.Equal("alice", host.LoginUserName);
                // The site server reports a non-member, and the JSON carries that as the string
                // "false".
                Assert.Contains("\"member\":\"false\"", host.LoginVipJson);

                Run(host.LogoutAsync());
                Assert.Equal("", host.LoginUserName);
                // Logout must also remove the site's cookies from the page's cookie store.
                Assert.Empty(Run(wv.CoreWebView2.CookieManager.GetCookiesAsync(_site.BaseUrl + "/")));
            });
        }

        [Fact]
        public void About_CheckUpdate_ReportsServerVersion_PageClosesDialog()
        {
            UiThread.Run(() =>
            {
                NewHost();
                AboutDialog.ShowAbout();
                // The about page's web view is created asynchronously, so the core is polled for
                // before its host object is read.
                var wv = WebViewHostBase.WebViewOf(WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.About));
                UiThread.PumpUntil(() => wv.CoreWebView2 != null);
                var bridge = (AboutBridge)wv.CoreWebView2.HostObjects["about"];

                // While version.json exists the site answers with this version. Deleting it below
                // makes the next check fail.
                File.WriteAllText(Path.Combine(_site.DataDir, "version.json"),
                    "{\"version\":\"9.9.9.9\",\"downUrl\":\"" + _site.BaseUrl + "/download\",\"versionContent\":\"新功能\",\"forcedUpdate\":false,\"miniVersion\":\"\",\"publishStatus\":\"2\"}");
                bridge.checkUpdate();
                // Results reach the page as executed scripts, so the test waits for one containing
                // the version.
                UiThread.PumpUntil(() => wv.CoreWebView2.ExecutedScripts.Any(s => s.Contains("9.9.9.9")));
                Assert.Contains(wv.CoreWebView2.ExecutedScripts, s => s.Contains("9.9.9.9"));

                File.Delete(Path.Combine(_site.DataDir, "version.json"));
                bridge.checkUpdate();
                UiThread.PumpUntil(() => wv.CoreWebView2.ExecutedScripts.Any(s => s.Contains("检查更新失败")));
                Assert.Contains(wv.CoreWebView2.ExecutedScripts, s => s.Contains("检查更新失败"));

                bridge.close();   // 页面上的关闭按钮
                // Closing the dialog also frees its About category slot.
                Assert.Null(WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.About));
            });
        }

        [Fact]
        public void Settings_AutoUpdateSwitchPersists()
        {
            UiThread.Run(() =>
            {
                // A bare Form is enough as the bridge's owner.
                var bridge = new SettingsBridge(new Form());
                bridge.setAutoUpdateEnabled(false);
                // Switching both ways keeps the test independent of the previously stored value.
                Assert.False(WebViewHostBase.ReadAutoUpdateEnabled());
                bridge.setAutoUpdateEnabled(true);
                Assert.True(WebViewHostBase.ReadAutoUpdateEnabled());
            });
        }

        [Fact]
        public void DownloadResult_PageChoiceReachesCaller()
        {
            UiThread.Run(() =>
            {
                NewHost();
                var choices = new System.Collections.Generic.List<DownloadResultChoice>();
                string html = null;
                // 先点「插入」，回调拿到后再点「关闭」
                var timer = ActAsPage(WebViewDialog.MutexCategory.Download, core =>
                {
                    if (html == null) { html = core.Html; core.RaiseWebMessageReceived("\"insert\""); return false; }
                    if (choices.Count == 0) return false;
                    core.RaiseWebMessageReceived("\"close\"");
                    return true;
                });
                // ShowDownloadResult is modal, so the timer has to be started before this call.
                DownloadResultDialog.ShowDownloadResult("图.png", true, c => { choices.Add(c); return false; });
                // Done when the timer has stopped and the Download slot is empty.
                UiThread.PumpUntil(() => !timer.Enabled && WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.Download) == null);

                Assert.Contains("图.png", html);
                Assert.Equal(DownloadResultChoice.Insert, Assert.Single(choices));
                Assert.Null(WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.Download));
            });
        }

        [Fact]
        public void AccountCard_ShowsSignedInFreeUser_PayClosesCard()
        {
            UiThread.Run(() =>
            {
                var host = NewHost();
                var wv = NewPage(host);
                _site.SignIn(wv.CoreWebView2, "erin");
                Run(host.CheckLoginStateAsync(wv.CoreWebView2));
                // Snapshot of open forms, so only forms opened by the pay action are closed at the
                // end.
                var before = Application.OpenForms.Cast<Form>().ToList();
                AccountCardHtml.ShowCard();
                var core = WebViewHostBase.WebViewOf(WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.AccountCenter))?.CoreWebView2;
                UiThread.PumpUntil(() => core?.Html != null);

                Assert.Contains("erin", core.Html);
                Assert.Contains("免费版", core.Html);        // 站点替身答非会员：卡片不得显示为会员
                Assert.Contains("memberPromo", core.Html);
                // 页面点「立即开通」：打开支付页，随后关掉卡片
                ((dynamic)core.HostObjects["card"]).openPay();
                UiThread.PumpUntil(() => WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.AccountCenter) == null);
                Assert.Null(WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.AccountCenter));
                // Closes any forms opened since the snapshot, such as the pay page, so they do not
                // linger into other tests.
                foreach (var f in Application.OpenForms.Cast<Form>().Except(before).ToList()) f.Close();
                // Logs out so the signed-in state does not carry over to other tests.
                Run(host.LogoutAsync());
            });
        }

        [Fact]
        public void ExternalLink_LeaveSiteConfirm_CancelDoesNotLeave()
        {
            UiThread.Run(() =>
            {
                NewHost();
                string html = null;
                // Set up before ConfirmOpenExternal, which blocks in a modal loop. The step
                // cancels on the first tick after the page has content.
                ActAsPage(WebViewDialog.MutexCategory.LeaveConfirm, core =>
                {
                    html = core.Html;
                    ((dynamic)core.HostObjects["leavesite"]).cancel();
                    return true;
                });
                Assert.False(ExternalNav.IsExternalUrl(Config.Url("template")));   // 配置的站点是自己的站
                Assert.True(ExternalNav.IsExternalUrl("https://example.org/a"));
                // Cancelling in the page makes ConfirmOpenExternal return false.
                Assert.False(ExternalNav.ConfirmOpenExternal("https://example.org/a"));
                Assert.Contains("example.org/a", html);
                Assert.Null(WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.LeaveConfirm));
            });
        }

        [Fact]
        public void OpenClient_FindsClientBuiltBesideAddin()
        {
            // 没登记过客户端（测试里的客户端实例登记的是测试宿主程序）：按可执行文件名在加载项旁边找到客户端
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\SyraBexAddin", false);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyraBexAddinClient.exe"), ClientLauncher.ResolveExePath());
        }

        [Fact]
        public void SaveChangesConfirm_PageChoiceReturnsPath()
        {
            UiThread.Run(() =>
            {
                NewHost();
                // The folder is never created; only the path composition is checked.
                var dir = Path.Combine(Path.GetTempPath(), "sbx-save");
                ActAsPage(WebViewDialog.MutexCategory.SaveChangesConfirm, core =>
                {
                    // The page sends a different name than the request, with mode "local".
                    core.RaiseWebMessageReceived("{\"op\":\"save\",\"name\":\"流程2\",\"mode\":\"local\"}");
                    return true;
                });
                var choice = EmbedConfirmDialogs.AskSaveChanges(new EmbedConfirmDialogs.SaveChangesConfirmRequest
                    { FileName = "流程", NameReadOnly = false, Directory = dir, Extension = "posf" });

                Assert.Equal(EmbedConfirmDialogs.SaveChangesChoice.Decision.Save, choice.Choice);
                // The full path is the directory, the page's name and the Extension: "流程2" plus
                // "posf" gives dir\流程2.posf.
                Assert.Equal(Path.Combine(dir, "流程2.posf"), choice.FullPath);
                // True because the page's name differs from the requested FileName "流程".
                Assert.True(choice.NameModified);
                Assert.Null(WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.SaveChangesConfirm));
            });
        }

        // 模态弹窗在自己的消息循环里等页面：计时器充当页面，弹窗页载入后每 50ms 调一次 step，step 返回 true 即停；15 秒未完则关窗
        private static System.Windows.Forms.Timer ActAsPage(WebViewDialog.MutexCategory category, Func<Microsoft.Web.WebView2.Core.CoreWebView2, bool> step)
        {
            var deadline = DateTime.Now.AddSeconds(15);
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (o, e) =>
            {
                var form = WebViewDialog.GetCategoryForm(category);
                var core = WebViewHostBase.WebViewOf(form)?.CoreWebView2;
                // On timeout the timer stops and closes the form, so the modal call returns and
                // the test fails on its asserts instead of hanging.
                if (DateTime.Now > deadline) { timer.Stop(); form?.Close(); return; }
                // No page content yet; try again on the next tick.
                if (core?.Html == null) return;
                // Stopped before the step, so the tick cannot run again while the step is running.
                // It restarts only if the step returns false.
                timer.Stop();
                if (!step(core)) timer.Start();
            };
            timer.Start();
            return timer;
        }
    }
}
