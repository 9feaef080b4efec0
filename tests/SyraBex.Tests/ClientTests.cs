/*
 * Runs the client end to end inside its own AppDomain. The xUnit class creates one ClientDriver,
 * keeps it in a static field and reuses it for every test, and each fact calls one driver method
 * that throws a message on failure. The driver starts the program's entry point on an STA thread
 * and signs in through the test site's login URL. It then reaches the main window, its private tab
 * list and open dialogs through static accessors and reflection. Later launches call the entry
 * point again from the test thread, so the running instance receives their arguments. Checks poll
 * for up to 20 seconds. Since tests share one instance and one site data folder, each finds its
 * own new file by comparing file ids before and after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using SyraBex.AddinClient;
using SyraBex.Shared;
using Xunit;
using Core = Microsoft.Web.WebView2.Core.CoreWebView2;

namespace SyraBex.Tests
{
    /// 客户端 DrameTia：按 Program.Main 起第一个实例（未登录 → 登录窗 → 经站点替身登录后显示主窗口），
    /// 再测第二次启动经管道转交的 --quick-new、关闭编辑页签的改名提示、FreeMind 文件导入、
    /// 工作台模板新建、工作台内嵌 AI 面板、打开本地 .pos 进本地编辑页签并保存、关窗进托盘后再次启动唤回。
    /// 客户端跑在自己的 AppDomain：Mono 的 WinForms 同步上下文、共享库的宿主与登录态都是进程级静态量，不与加载项测试混用。
    [Collection("site")]
    public class ClientTests
    {
        /// <summary>
        /// Shared by all test instances. xUnit constructs ClientTests once per fact, so only the
        /// first construction starts the client and later ones reuse it.
        /// </summary>
        private static ClientDriver _client;

        public ClientTests(SiteServer site)
        {
            // Locking on the type object serializes constructions, so two tests cannot both see
            // null and start two clients.
            lock (typeof(ClientTests))
            {
                if (_client != null) return;
                // Reuses the current domain's setup, so the new domain loads assemblies from the
                // same base directory.
                var domain = AppDomain.CreateDomain("DrameTia", null, AppDomain.CurrentDomain.SetupInformation);
                // ClientDriver derives from MarshalByRefObject, so this returns a proxy and every
                // later call runs inside the client domain.
                var client = (ClientDriver)domain.CreateInstanceAndUnwrap(typeof(ClientDriver).Assembly.FullName, typeof(ClientDriver).FullName);
                client.StartSignedIn(site.BaseUrl, site.DataDir);
                // Assigned only after StartSignedIn returns. If sign-in throws, the field stays
                // null and the next test tries again.
                _client = client;
            }
        }

        [Fact]
        public void SecondLaunch_QuickNew_OpensTabForNewServerFile() => _client.SecondLaunchQuickNew();

        [Fact]
        public void CloseEditorTab_PromptsRename_CancelClosesTab() => _client.CloseTabThroughPrompt();

        [Fact]
        public void ImportFreeMindFile_EndsInEditorTab() => _client.ImportFreeMind();

        [Fact]
        public void WorkbenchUseTemplate_OpensEditorTab() => _client.WorkbenchUseTemplate();

        [Fact]
        public void WorkbenchAiEntry_ShowsAiBoard_OtherSectionHidesIt() => _client.WorkbenchAiBoard();

        [Fact]
        public void SecondLaunch_LocalPosFile_OpensLocalTabThatSaves() => _client.OpenLocalPos();

        [Fact]
        public void CloseWindow_ToTray_SecondLaunchRestores() => _client.CloseToTrayAndBack();
    }

    /// 在客户端 AppDomain 里驱动 Program 建起的 MainForm；不满足时抛异常（消息带回测试）
    public sealed class ClientDriver : MarshalByRefObject
    {
        /// <summary>
        /// _offline is the folder prepared for local editor assets; OpenLocalPos also writes its
        /// .pos file there.
        /// </summary>
        private string _site, _data, _offline;
        private ClientHost _host;
        /// <summary>
        /// Usable only after StartSignedIn has captured a ClientHost whose shell exists; before
        /// that _host is null.
        /// </summary>
        private MainForm Shell => _host.Shell;

        /// <summary>
        /// A null lease never expires, so the proxy stays connected however long passes between
        /// tests.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        // 第一个实例：Program.Main 跑在自己的 STA 线程；登录窗里打开站点替身的 /login?name=alice 即登录
        public void StartSignedIn(string site, string data)
        {
            _site = site;
            _data = data;
            // Clears saved login state so the first instance starts signed out and shows the login
            // dialog this method drives.
            WebViewHostBase.ClearLoginState();
            // 本地编辑器资源（离线编辑开关按进程里首次判定，须在启动前备好）
            _offline = Path.Combine(data, "offline");
            Directory.CreateDirectory(Path.Combine(_offline, "v5_editor", "source", "diagraming"));
            File.WriteAllText(Path.Combine(_offline, "v5_editor", "source", "diagraming", "index.html"), "<html><title>offline editor</title></html>");
            // Set before the entry point runs, because the offline switch is decided once per
            // process.
            SyraBex.Shared.Offline.OfflineEditorAssets.Dir = _offline;
            // An empty argument array makes this a plain first launch. The thread is a background
            // thread, so it does not keep the test process alive.
            var ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Polled off the UI thread (onUi false) because the main window handle may not exist
            // yet. The lambda also stores the host into _host as a side effect.
            Wait(() => (_host = WebViewHost.Current as ClientHost)?.Shell != null && DialogCore(WebViewDialog.MutexCategory.Login) != null, "登录窗", false);
            // The navigation is marshalled onto the login form's thread through Invoke.
            WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.Login).Invoke((Action)(() =>
                DialogCore(WebViewDialog.MutexCategory.Login).Navigate(_site + "/login?name=alice")));
            // Passes only when all of these hold at once: the window is shown, the login name is
            // recorded, the login dialog is gone, and a workbench tab exists.
            Wait(() => Shell.Visible && _host.LoginUserName == "alice" && DialogCore(WebViewDialog.MutexCategory.Login) == null
                       && Tabs().Any(t => t.IsWorkbench), "登录后显示主窗口与工作台页签");
        }

        public void SecondLaunchQuickNew()
        {
            // Snapshot of existing file ids; WaitNewFile returns the first id not in this set.
            var before = new HashSet<string>(SiteFiles().Keys);
            // 第二次启动：同名互斥体已被占用 → 经命名管道把 quicknew:mindmap 交给第一个实例后返回
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--quick-new", "mindmap" } });
            var tab = WaitEditorTab(WaitNewFile(before));
            Check(!tab.IsWorkbench && tab.Closable, "新页签是可关闭的编辑页签");
        }

        public void CloseTabThroughPrompt()
        {
            var before = new HashSet<string>(SiteFiles().Keys);
            // Creates the file directly through the shell instead of through a second launch.
            OnUi(() => Shell.QuickNew("mind_free"));
            var tab = WaitEditorTab(WaitNewFile(before));
            Wait(() => tab.Title == "未命名文件", "页签标题取页面标题");

            OnUi(() => Shell.RequestCloseTab(tab));
            // The rename prompt opens in the General dialog category. Waiting for Html means the
            // page content has been set, not just the form.
            Wait(() => DialogCore(WebViewDialog.MutexCategory.General)?.Html != null, "改名提示弹窗");
            Check(DialogCore(WebViewDialog.MutexCategory.General).Html.Contains("value=\"未命名文件\""), "提示里带当前文件名");
            // Shows that closing is deferred until the prompt is answered.
            Check(Tabs().Contains(tab), "提示期间页签还在");
            // 页面点「取消」：不改名，直接关闭页签
            OnUi(() => DialogCore(WebViewDialog.MutexCategory.General).RaiseWebMessageReceived("{\"op\":\"cancel\"}"));
            // Both conditions must hold: the tab is removed and the General dialog slot is
            // released.
            Wait(() => !Tabs().Contains(tab) && DialogCore(WebViewDialog.MutexCategory.General) == null, "页签与弹窗都已关闭");
        }

        public void ImportFreeMind()
        {
            // A random six-character suffix keeps repeated runs from colliding in the temp folder.
            // The base name is also the expected cloud file name below.
            string mm = Path.Combine(Path.GetTempPath(), "Trip-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".mm");
            File.WriteAllText(mm, "<map><node TEXT=\"Trip\"><node TEXT=\"Tickets\"/><node TEXT=\"Hotel\"/></node></map>");
            try
            {
                var before = new HashSet<string>(SiteFiles().Keys);
                OnUi(() => Shell.OpenImportFile(mm));
                // 导入确认弹窗：页面点「导入」
                Wait(() => DialogCore(WebViewDialog.MutexCategory.Other)?.Html?.Contains(Path.GetFileName(mm)) == true, "导入确认弹窗");
                OnUi(() => DialogCore(WebViewDialog.MutexCategory.Other).RaiseWebMessageReceived("{\"op\":\"confirm\"}"));
                string id = WaitNewFile(before);
                WaitEditorTab(id);
                // Reads the stored record straight from the site's data folder.
                var file = SiteFiles()[id];
                // For a file named "Trip-1a2b3c.mm", the expected cloud name is "Trip-1a2b3c".
                Check((string)file["name"] == Path.GetFileNameWithoutExtension(mm), "云文件名取自本地文件名");
                Check(((string)file["definition"]).Contains("Tickets"), "导入的是解析出的导图");
            }
            finally { File.Delete(mm); }
        }

        public void WorkbenchUseTemplate()
        {
            // The template file is written into the site's templates folder before the page call,
            // so the id sent below can be found.
            File.WriteAllText(Path.Combine(_data, "templates", "tpl-client.json"),
                "{\"id\":\"tpl-client\",\"name\":\"客户端模板\",\"type\":\"flowbase\",\"definition\":{\"elements\":{}}}");
            var before = new HashSet<string>(SiteFiles().Keys);
            // Single throws unless there is exactly one workbench tab.
            var wb = Tabs().Single(t => t.IsWorkbench);
            OnUi(() => Shell.ActivateWorkbench());
            Wait(() => wb.WebView?.CoreWebView2?.Html?.Contains("tplib") == true, "工作台页签载入模板库页");
            // 页面点模板「使用」：经消息 RPC 调 tplib.CreateTemplateFromUse
            OnUi(() => wb.WebView.CoreWebView2.RaiseWebMessageReceived("{\"__poRpc\":1,\"id\":1,\"host\":\"tplib\",\"method\":\"CreateTemplateFromUse\",\"args\":["
                + new JavaScriptSerializer().Serialize("{\"chartId\":\"tpl-client\",\"kind\":\"flow\",\"category\":\"flowbase\"}") + "]}"));
            // A flow template is expected to open in the diagraming editor instead of the default
            // mindmap editor.
            WaitEditorTab(WaitNewFile(before), "diagraming");
        }

        public void WorkbenchAiBoard()
        {
            var wb = Tabs().Single(t => t.IsWorkbench);
            OnUi(() => Shell.ActivateWorkbench());
            Wait(() => wb.WebView?.CoreWebView2?.Html?.Contains("aiboard") == true, "工作台页签载入模板库页");
            // 页面点「AI 绘图」：AI 页（hide_left）在工作台页签的内嵌面板里打开
            OnUi(() => wb.WebView.CoreWebView2.RaiseWebMessageReceived("{\"op\":\"aiboard\",\"show\":true}"));
            // Mono 的 WinForms 没有 Control.DeviceDpi：面板定位（LayoutWorkbenchBoard）在这里跑不起来，面板只在有它的运行时上显示
            bool layoutRuns = typeof(System.Windows.Forms.Control).GetProperty("DeviceDpi") != null;
            // On runtimes without DeviceDpi only the board's source URL is checked; otherwise the
            // board host must also be visible.
            Wait(() => wb.BoardWebView?.CoreWebView2?.Source == Config.AiUrl + "?hide_left" && (!layoutRuns || wb.BoardHost.Visible), "内嵌 AI 面板显示 AI 页");
            // 页面切到别的栏目：面板收起
            OnUi(() => wb.WebView.CoreWebView2.RaiseWebMessageReceived("{\"op\":\"aiboard\",\"show\":false}"));
            // There is no layoutRuns guard here, so the board must be hidden on every runtime.
            Wait(() => !wb.BoardHost.Visible, "内嵌 AI 面板收起");
        }

        public void OpenLocalPos()
        {
            string pos = Path.Combine(_offline, "plan-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".pos");
            File.WriteAllText(pos, "{\"diagram\":{\"elements\":{}},\"meta\":{\"diagramInfo\":{\"category\":\"flow\"}}}");
            // 以 '/' 开头的参数按开关跳过（Windows 约定），这里交相对路径
            string arg = Uri.UnescapeDataString(new Uri(Environment.CurrentDirectory + "/").MakeRelativeUri(new Uri(pos)).ToString());
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { arg } });
            ClientTab tab = null;
            // The tab key is "local:" followed by the argument exactly as passed, so the relative
            // form must match.
            Wait(() => (tab = Tabs().FirstOrDefault(t => t.Key == "local:" + arg)) != null && Shell.ActiveCoreWebView2?.Html?.Contains("offline editor") == true, "本地编辑页签");
            // 页面经 poOffline 保存改动
            OnUi(() => tab.WebView.CoreWebView2.RaiseWebMessageReceived("{\"__poRpc\":1,\"id\":1,\"host\":\"poOffline\",\"method\":\"Save\",\"args\":["
                + new JavaScriptSerializer().Serialize("{\"diagram\":{\"elements\":{\"a\":1}}}") + ",false]}"));
            // Polled off the UI thread because it only reads the file.
            Wait(() => File.ReadAllText(pos).Contains("\"a\":1"), "本地文件已保存", false);
        }

        public void CloseToTrayAndBack()
        {
            // Closing the shell is expected to raise a prompt in the General category instead of
            // closing at once.
            OnUi(() => Shell.Close());
            Wait(() => DialogCore(WebViewDialog.MutexCategory.General)?.Html?.Contains("minimize") == true, "关窗提示");
            OnUi(() => DialogCore(WebViewDialog.MutexCategory.General).RaiseWebMessageReceived("{\"op\":\"minimize\"}"));
            // A surviving workbench tab shows that the window was hidden, not torn down.
            Wait(() => !Shell.Visible && Tabs().Any(t => t.IsWorkbench), "主窗口进托盘");
            // 再次启动（无参数）：经管道唤回已有实例
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            Wait(() => Shell.Visible, "主窗口唤回");
        }

        /// <summary>
        /// Returns null when no form of that category is open or the form is not a
        /// ModalWebViewForm. The waits treat null as "dialog closed".
        /// </summary>
        private static Core DialogCore(WebViewDialog.MutexCategory category) =>
            (WebViewDialog.GetCategoryForm(category) as ModalWebViewForm)?.WebView?.CoreWebView2;

        /// <summary>
        /// Reads the private _tabs list by reflection and returns a copy, so later changes on the
        /// UI thread do not disturb the caller's enumeration.
        /// </summary>
        private List<ClientTab> Tabs() =>
            new List<ClientTab>((List<ClientTab>)typeof(MainForm).GetField("_tabs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Shell));

        /// <summary>
        /// Invoke blocks until the action has run on the UI thread; an exception thrown there
        /// surfaces here.
        /// </summary>
        private void OnUi(Action a) => Shell.Invoke(a);

        private static void Check(bool ok, string what)
        {
            // The message crosses the AppDomain boundary and ends up in the test result.
            if (!ok) throw new Exception("未满足：" + what);
        }

        // 条件在界面线程上求值（主窗口句柄建好之前算未满足），最多等 20 秒
        private void Wait(Func<bool> cond, string what, bool onUi = true)
        {
            // 200 attempts, each followed by a 100 ms sleep in the increment clause, give the
            // 20-second limit.
            for (int i = 0; i < 200; i++, Thread.Sleep(100))
                if (onUi ? Shell.IsHandleCreated && (bool)Shell.Invoke(cond) : cond()) return;
            Check(false, what + "（等待超时）");
        }

        // 站点替身里 alice 名下的文件（id → 记录）
        private Dictionary<string, Dictionary<string, object>> SiteFiles() =>
            Directory.CreateDirectory(Path.Combine(_data, "users", "alice", "files")).GetFiles("*.json")
                .ToDictionary(f => Path.GetFileNameWithoutExtension(f.Name), f => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f.FullName)));

        private string WaitNewFile(HashSet<string> before)
        {
            string id = null;
            // Returns the first new id in enumeration order. If one action creates several files,
            // which id comes back is not fixed.
            Wait(() => (id = SiteFiles().Keys.FirstOrDefault(k => !before.Contains(k))) != null, "站点新建了文件", false);
            return id;
        }

        // 导图编辑页签已打开、在前台并已导航到该文件
        private ClientTab WaitEditorTab(string fileId, string editor = "mindmap")
        {
            string url = _site + "/" + editor + "/" + fileId;
            ClientTab tab = null;
            // Requiring the active web view's source to equal the URL means the tab is both in
            // front and navigated.
            Wait(() => (tab = Tabs().FirstOrDefault(t => t.Key == "editor:" + url)) != null && Shell.ActiveCoreWebView2?.Source == url, "编辑页签 " + url);
            return tab;
        }
    }
}
