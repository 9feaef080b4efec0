/*
 * Drives the Word add-in end to end through its public surface, with every call made on the test
 * UI thread. A shared fixture starts the add-in once. The tests press ribbon buttons, call the
 * editor page bridge and raise Word double-click and right-click events, then poll open forms,
 * WebView2 sources, document shapes and ribbon labels until the expected state appears. Sign-in is
 * done by writing a site-issued token cookie into the add-in's shared WebView2 environment. The
 * update test starts fresh add-in instances in new AppDomains and checks the files written under
 * DataDirectory with the auto-update switch off and then on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Word;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared;
using SyraBex.Shared.Offline;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace SyraBex.Tests
{
    /// 像 VSTO 一样在替身 Word 里启动加载项并取功能区（一个进程只能启动一次），加载项跑在测试共用的界面线程上
    public sealed class StartedWordAddin : IDisposable
    {
        public Word.Application Word { get; private set; }
        public ThisAddIn AddIn { get; private set; }
        public ImageShell.RibbonImageShell Ribbon { get; private set; }

        public StartedWordAddin()
        {
            // All startup steps run on the UI thread in this order: Initialize, data bindings and
            // FinishInitialization. The ribbon is then fetched through RequestService with the
            // IRibbonExtensibility GUID and handed a RibbonUI in OnLoad.
            UiThread.Run(() =>
            {
                Word = new Word.Application();
                IEntryPoint addin = new ThisAddIn(new ApplicationFactory(), new HostItemProvider(Word));
                addin.Initialize();
                addin.InitializeDataBindings();
                addin.FinishInitialization();
                AddIn = (ThisAddIn)addin;
                Ribbon = (ImageShell.RibbonImageShell)addin.RequestService(typeof(IRibbonExtensibility).GUID);
                Ribbon.OnLoad(new RibbonUI());
            });
        }

        // 没有画出来的功能区：失效通知无需重画
        private sealed class RibbonUI : IRibbonUI
        {
            public void Invalidate() { }
            public void InvalidateControl(string ControlID) { }
        }

        /// 在加载项的 UI 线程上执行
        public T Ui<T>(Func<T> f)
        {
            // Runs f through UiThread.Run and returns its result. Side-effect-only callers return
            // 0 so that this generic form can be used.
            T r = default(T);
            UiThread.Run(() => r = f());
            return r;
        }

        /// 等到 f 在 UI 线程上给出非 null（最多 10 秒）
        public T Wait<T>(Func<T> f) where T : class
        {
            // Polls 100 times with a 100 ms sleep after each miss, about 10 seconds in all, and
            // returns null on timeout. Predicates that return "" for true and null for false let
            // this wait on plain conditions.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                var r = Ui(f);
                if (r != null) return r;
            }
            return null;
        }

        public void Dispose() { }
    }

    /// Word 加载项：功能区新建云文件，编辑器页经 bridge 插图（带元数据）、插 Markdown，双击插件图按 OpenRoute 重开原稿
    [Collection("site")]
    public class WordAddinTests : IClassFixture<StartedWordAddin>
    {
        /// <summary>
        /// Base64 image data passed to the bridge as the inserted picture and written out as a file
        /// in the WPS test.
        /// </summary>
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        /// <summary>
        /// Mind-map definition JSON; the tests expect the document to store exactly this string.
        /// </summary>
        private const string Definition = "{\"root\":{\"data\":{\"text\":\"季度计划\"},\"children\":[]}}";
        private readonly StartedWordAddin _w;
        private readonly SiteServer _site;

        public WordAddinTests(StartedWordAddin w, SiteServer site)
        {
            _w = w;
            _site = site;
        }

        /// <summary>
        /// A ribbon control that carries only the id the handlers look at.
        /// </summary>
        private sealed class Button : IRibbonControl
        {
            public Button(string id) { Id = id; }
            public string Id { get; }
        }

        /// <summary>
        /// Enumerates a control and all its descendants depth-first, starting with the control
        /// itself.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));

        // 打开着的弹窗里、已挂 bridge 的页面（WebView2）
        private static IEnumerable<WebView2> Pages() =>
            Application.OpenForms.Cast<Form>().SelectMany(All).OfType<WebView2>().Where(v => v.CoreWebView2?.HostObjects.ContainsKey("bridge") == true);

        /// <summary>
        /// The page source must equal url exactly, and a missing page yields null after the Wait
        /// timeout.
        /// </summary>
        private ScriptBridge BridgeOf(string url) =>
            _w.Wait(() => Pages().FirstOrDefault(v => v.CoreWebView2.Source == url)?.CoreWebView2.HostObjects["bridge"] as ScriptBridge);

        /// <summary>
        /// Closes the form hosting that page, and does nothing when no page has that source.
        /// </summary>
        private void CloseEditor(string url) => _w.Ui(() => { Pages().FirstOrDefault(v => v.CoreWebView2.Source == url)?.FindForm()?.Close(); return 0; });

        // 像用户在登录页登录过：站点发的 token 落进加载项共用的 WebView2 环境，加载项据此刷新登录态
        private void SignIn()
        {
            // A throwaway WebView2 on the shared environment exists only to write the cookie for
            // the site host. CheckLoginStateAsync then reads the login state through it, and the
            // outer Wait caps that at 10 seconds.
            string token = _site.SignIn("word_user");
            Assert.True(_w.Ui(() =>
            {
                var wv = new WebView2();
                wv.EnsureCoreWebView2Async(_w.AddIn.GetSharedWebView2EnvAsync().Result).Wait();
                var cm = wv.CoreWebView2.CookieManager;
                cm.AddOrUpdateCookie(cm.CreateCookie("token", token, new Uri(_site.BaseUrl).Host, "/"));
                return _w.AddIn.CheckLoginStateAsync(wv.CoreWebView2);
            }).Wait(10000));
            Assert.Equal("word_user", _w.Ui(() => _w.AddIn.LoginUserName));
        }

        // 点功能区按钮新建云文件，等编辑器弹窗打开；返回编辑器地址
        private string NewFileFromRibbon(string buttonId, string editorPath)
        {
            // Every call signs in again before pressing the button.
            SignIn();
            _w.Ui(() => { _w.Ribbon.OnAction(new Button(buttonId)); return 0; });
            // The first open page whose source contains editorPath is taken, and its source
            // becomes the key that BridgeOf and CloseEditor use.
            string url = _w.Wait(() => Pages().Select(v => v.CoreWebView2.Source).FirstOrDefault(s => s.Contains(editorPath)));
            Assert.NotNull(url);
            return url;
        }

        /// <summary>
        /// Keeps the inline shapes whose alt text parses as image metadata with this url; shapes
        /// whose alt text does not parse drop out through the null-conditional.
        /// </summary>
        private List<Word.InlineShape> ShapesOf(string url) => _w.Ui(() =>
            _w.Word.ActiveDocument.InlineShapes.Where(s => PoImageMeta.Parse(s.AlternativeText)?.Url == url).ToList());

        // 新建导图，编辑器页插入当前图（导图编辑器须带图表定义），关掉编辑器，从文档读回元数据
        private PoImageMeta InsertNewMindMap()
        {
            string url = NewFileFromRibbon("BtnMindMap", "/mindmap/");
            var bridge = BridgeOf(url);
            // The insert must report success, and the editor is closed before the shape is read
            // back.
            Assert.True(_w.Ui(() => bridge.InsertImage(Png, "季度计划.png", url, Definition, "", "png", "", false, false, "1", url)));
            CloseEditor(url);
            return PoImageMeta.Parse(_w.Ui(() => ShapesOf(url).Single().AlternativeText));
        }

        [Fact]
        public void EditorInsertsImage_MetaInAltTextAndDefinitionInDocument()
        {
            var meta = InsertNewMindMap();

            Assert.Equal("mind", meta.Type);
            // The id must equal the last path segment of the editor URL: for example,
            // .../mindmap/abc gives abc.
            Assert.Equal(meta.Url.Substring(meta.Url.LastIndexOf('/') + 1), meta.Id);
            Assert.Equal(OpenMode.Dialog, meta.GetOpenMode());
            // The definition is looked up by blob id in the document's custom XML parts, with null
            // passed as the second source.
            Assert.Equal(Definition, _w.Ui(() => CustomXmlDefReader.ReadDefinitionWithFallback(_w.Word.ActiveDocument.CustomXMLParts, null, meta.BlobId)));
        }

        [Fact]
        public void EditorInsertsMarkdown_AsFormattedText()
        {
            string url = NewFileFromRibbon("BtnMarkdown", "/markdown_editor/");
            var bridge = BridgeOf(url);
            // A random suffix keeps this heading apart from text that other tests leave in the
            // shared document.
            string tag = "周报" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True(_w.Ui(() => bridge.InsertMarkdown("# " + tag + "\n\n本周 **已上线** 两项\n\n![图](file:///tmp/a.png)", tag + ".md")));
            CloseEditor(url);

            string text = _w.Ui(() => _w.Word.ActiveDocument.Content.Text);
            // Paragraphs appear separated by \r, and the # and ** markers are gone.
            Assert.Contains(tag + "\r本周 已上线 两项\r", text);
            Assert.Contains("(file:///tmp/a.png)", text);   // 本地图片不加载，留作链接文字
            // The search starts at the tag so it hits this test's text, and the three characters
            // of the bold word must report Bold as 1.
            int bold = text.IndexOf("已上线", text.IndexOf(tag));
            Assert.Equal(1, _w.Ui(() => _w.Word.ActiveDocument.Range(bold, bold + 3).Bold));
        }

        [Fact]
        public void DoubleClickImage_ReopensOriginalInEditor_SaveReplacesIt()
        {
            var meta = InsertNewMindMap();
            // OpenRoute must pick the online route for this cloud mind map in Word before the
            // double-click is raised.
            Assert.Equal(OpenOriginalAction.Online, OpenRoute.DecideOpenOriginal("word", meta.Type, meta.IsLocalOrigin, meta.Url));

            Assert.True(_w.Ui(() =>
            {
                var shape = ShapesOf(meta.Url).Single();
                _w.Word.Selection.SetRange(shape.Range.Start, shape.Range.End);
                // Selecting the shape's range first makes it the target of the raised
                // double-click.
                return _w.Word.RaiseWindowBeforeDoubleClick();
            }));

            // 原稿在编辑器弹窗里重开；编辑器再插图时替换这张，而不是多插一张
            var bridge = BridgeOf(meta.Url);
            Assert.NotNull(bridge);
            // The second insert with the same url must replace the existing shape, so exactly one
            // shape is left.
            Assert.Equal(meta.Id, _w.Ui(() => _w.AddIn.PendingReplaceId));
            _w.Ui(() => bridge.InsertImage(Png, "季度计划.png", meta.Url, Definition, "", "png", "", false, false, "2", meta.Url));
            CloseEditor(meta.Url);
            Assert.Single(ShapesOf(meta.Url));
        }

        [Fact]
        public void OpenDialog_ReportsNavigation_EmptyUrlOpensGivenLoginPage()
        {
            string reported = null;
            // onNavigated must report the exact Mermaid URL once its navigation succeeds.
            _w.Ui(() => { _w.AddIn.OpenDialogUrl(Config.MermaidUrl, onNavigated: u => reported = u); return 0; });
            Assert.NotNull(_w.Wait(() => reported));
            Assert.Equal(Config.MermaidUrl, reported);
            CloseEditor(reported);

            string loginPage = Config.LoginUrl + "?from=dialog";
            // An empty url with a login page given opens that page, and its source must match
            // exactly, query included.
            _w.Ui(() => { _w.AddIn.OpenDialogUrl("", loginPage); return 0; });
            var login = _w.Wait(() => Pages().FirstOrDefault(v => v.CoreWebView2.Source == loginPage));
            Assert.NotNull(login);
            _w.Ui(() => { login.FindForm().Close(); return 0; });
        }

        /// <summary>
        /// Strips U+2060 word joiners from the ribbon label before comparing.
        /// </summary>
        private string Label(string id) => _w.Ui(() => _w.Ribbon.GetLabel(new Button(id)).Replace("\u2060", ""));

        [Fact]
        public void Ribbon_ShowsSignedInUser_BackToLoginAfterLogout()
        {
            SignIn();
            // The user name word_user is shown as its first five characters followed by an
            // ellipsis.
            Assert.Equal("word_…", Label("BtnLoginMain"));
            _w.Ui(() => { _w.Ribbon.OnAction(new Button("BtnLogout")); return 0; });
            // The lambda maps an empty name to "" and anything else to null, which turns the
            // condition into the non-null signal that Wait expects.
            Assert.NotNull(_w.Wait(() => string.IsNullOrEmpty(_w.AddIn.LoginUserName) ? "" : null));
            Assert.Equal("登录", Label("BtnLoginMain"));
        }

        [Fact]
        public void VipWhileSignedOut_LoginPageSignsIn_RibbonShowsUser_PayPageOpensOnce()
        {
            // The test starts signed out, whatever earlier tests left behind.
            _w.Ui(() => { _w.Ribbon.OnAction(new Button("BtnLogout")); return 0; });
            Assert.NotNull(_w.Wait(() => string.IsNullOrEmpty(_w.AddIn.LoginUserName) ? "" : null));
            _w.Ui(() => { _w.Ribbon.OnAction(new Button("BtnVipMain")); return 0; });
            var login = _w.Wait(() => Pages().FirstOrDefault(v => v.CoreWebView2.Source == Config.LoginUrl));
            Assert.NotNull(login);
            // 登录页提交表单：站点替身登录 alice 后离开登录页；其余全由加载项自己完成
            _w.Ui(() => { login.CoreWebView2.Navigate(Config.LoginUrl + "?name=alice"); return 0; });
            // The ribbon must show alice and the login window must close itself with no further
            // test action.
            Assert.NotNull(_w.Wait(() => Label("BtnLoginMain") == "alice" ? "" : null));
            Assert.NotNull(_w.Wait(() => login.IsDisposed ? "" : null));
            // 登录后续跑暂存的「开通会员」：购买页只导航一次，不反复重载
            var pay = _w.Wait(() => Pages().FirstOrDefault(v => v.CoreWebView2.Source.StartsWith(Config.Url("dlgapi"))));
            Assert.NotNull(pay);
            // Navigations are counted only from the moment the pay page is found. Pumping messages
            // after 1.5 s and seeing zero shows that the page was not reloaded.
            int navigations = 0;
            _w.Ui(() => { pay.CoreWebView2.NavigationStarting += (s, e) => navigations++; return 0; });
            Thread.Sleep(1500);
            Assert.Equal(0, _w.Ui(() => { Application.DoEvents(); return navigations; }));
            _w.Ui(() => { pay.FindForm().Close(); return 0; });
        }

        [Fact]
        public void AiMenuOnSelectedText_OpensAiSidebarWithTextAsPrompt()
        {
            SignIn();
            string text = "项目计划：需求、设计、开发、测试" + Guid.NewGuid().ToString("N").Substring(0, 6);
            _w.Ui(() =>
            {
                var doc = _w.Word.ActiveDocument;
                doc.Content.InsertAfter(text + "\r");
                int s = doc.Content.Text.IndexOf(text);
                _w.Word.Selection.SetRange(s, s + text.Length);
                _w.Word.RaiseWindowBeforeRightClick();
                // 右键菜单「AI生成」→「思维导图」
                var bar = _w.Word.CommandBars["Text"];
                // The Controls property is read by reflection on the CommandBar type taken from
                // the add-in's assembly.
                var controls = (CommandBarControls)typeof(ThisAddIn).Assembly.GetType("Microsoft.Office.Core.CommandBar").GetProperty("Controls").GetValue(bar);
                controls.OfType<CommandBarPopup>().Single(c => c.Caption == "AI生成").Controls.OfType<CommandBarButton>().First(b => b.Tag == "mind").Execute();
                return 0;
            });
            // AI 侧边栏打开 AI 页，选中文字作为提示词写进页面输入框
            var pane = _w.Wait(() => _w.AddIn.CustomTaskPanes.FirstOrDefault(p => p.Title == "AI生成" && p.Visible && All(p.Control).OfType<WebView2>()
                .Any(v => v.CoreWebView2?.ExecutedScripts.Any(js => js.Contains("\"prompt\"") && js.Contains(text)) == true)));
            // The pane must be visible and titled AI生成, and one of its WebView2 controls must have
            // run a script containing both a "prompt" key and the selected text.
            Assert.NotNull(pane);
            Assert.StartsWith(Config.SelectionMindUrl, ((ImageShell.TaskPaneUI.TaskPaneHost)pane.Control).PendingUrl);
        }

        [Fact]
        public void WpsEditableGraphic_DoubleClickConfirm_ImportsIntoNewEditor()
        {
            SignIn();
            string def = "{\"root\":{\"data\":{\"text\":\"WPS图\"},\"children\":[]}}";
            // The definition is URL-escaped and then base64-encoded. That string sits inside a
            // JSON object that is base64-encoded again, which is the form the extobj data
            // attribute holds.
            string inner = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Uri.EscapeDataString(def)));
            string data = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"Category\":\"mind\",\"FileId\":\"f1\",\"Definition\":\"" + inner + "\"}"));
            string png = System.IO.Path.GetTempFileName() + ".png";
            System.IO.File.WriteAllBytes(png, Convert.FromBase64String(Png));
            // Sources open before the import are recorded so the new mind-map editor can be told
            // apart from pages already open.
            var before = _w.Ui(() => Pages().Select(v => v.CoreWebView2.Source).ToList());
            _w.Ui(() =>
            {
                // WPS 存下的可编辑图形：customXml 里的 extobj + 替代文字为 insertimage 的图片
                var doc = _w.Word.ActiveDocument;
                doc.CustomXMLParts.Add("<s:customData xmlns:s=\"http://www.wps.cn/officeDocument/2013/wpsCustomData\"><s:extobj name=\"wpsobj1\"><s:extobjdata type=\"0\" data=\"" + data + "\"/></s:extobj></s:customData>");
                var end = doc.Content;
                end.Collapse(0);
                var shape = doc.InlineShapes.AddPicture(png, Range: end);
                shape.AlternativeText = "insertimage";
                _w.Word.Selection.SetRange(shape.Range.Start, shape.Range.End);
                return _w.Word.RaiseWindowBeforeDoubleClick();
            });
            var confirm = _w.Wait(() => Application.OpenForms.Cast<Form>().SelectMany(All).OfType<WebView2>()
                .Select(v => v.CoreWebView2?.HostObjects.TryGetValue("editablegraphic", out var b) == true ? b as EmbedConfirmDialogs.EditableGraphicConfirmBridge : null).FirstOrDefault(b => b != null));
            Assert.NotNull(confirm);
            // The confirm dialog is found through its editablegraphic host object, and calling
            // confirm on it acts as the user's confirmation.
            _w.Ui(() => { confirm.confirm(); return 0; });
            // 导入为新的云端导图，在编辑器里打开
            string url = _w.Wait(() => Pages().Select(v => v.CoreWebView2.Source).FirstOrDefault(s => s.Contains("/mindmap/") && !before.Contains(s)));
            Assert.NotNull(url);
            CloseEditor(url);
        }
    }
    /// 启动时的无感更新：站点有新版本与安装包时，加载项启动后在后台下好（留待下次启动安装）；开关关掉时不下载。
    /// 每次启动在自己的 AppDomain 里（加载项的宿主是进程级静态量）。
    [Collection("site")]
    public class AutoUpdateAtStartupTests
    {
        public sealed class Starter : MarshalByRefObject
        {
            /// <summary>
            /// A null lifetime service gives the cross-domain proxy an unlimited lease, and
            /// MarshalByRefObject makes Start run inside the new domain.
            /// </summary>
            public override object InitializeLifetimeService() => null;
            public void Start() => new StartedWordAddin();
        }

        private readonly SiteServer _site;
        public AutoUpdateAtStartupTests(SiteServer site) { _site = site; }

        private static void StartAddin()
        {
            // Each start gets a fresh AppDomain built from the current setup information, so the
            // add-in's process-wide static state begins anew.
            var domain = AppDomain.CreateDomain("Word" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            ((Starter)domain.CreateInstanceAndUnwrap(typeof(Starter).Assembly.FullName, typeof(Starter).FullName)).Start();
        }

        [Fact]
        public void Startup_DownloadsNewerVersion_OnlyWithSwitchOn()
        {
            const string ver = "99.1.0.0";
            string pending = Path.Combine(WebViewHostBase.DataDirectory, "pending_update.json");
            string updates = Path.Combine(WebViewHostBase.DataDirectory, "updates", ver);
            string stale = Path.Combine(WebViewHostBase.DataDirectory, "updates", "stale");
            // The installer bytes served by the site; the test compares them with the downloaded
            // copy.
            var setup = new byte[] { 0x4d, 0x5a, 0x90, 0x00, 0x03 };
            File.Delete(pending);
            Directory.CreateDirectory(Path.Combine(_site.DataDir, "downloads"));
            File.WriteAllBytes(Path.Combine(_site.DataDir, "downloads", "setup.exe"), setup);
            // The site's version.json advertises ver as a non-forced release, with downUrl
            // pointing at the setup.exe served above.
            File.WriteAllText(Path.Combine(_site.DataDir, "version.json"), "{\"version\":\"" + ver + "\",\"downUrl\":\"" + _site.BaseUrl
                + "/downloads/setup.exe\",\"versionContent\":\"新功能\",\"forcedUpdate\":false,\"miniVersion\":\"\",\"publishStatus\":\"2\"}");
            try
            {
                WebViewHostBase.WriteAutoUpdateEnabled(false);
                StartAddin();
                Thread.Sleep(1500);
                // With the switch off, no pending_update.json may exist after 1.5 s.
                Assert.False(File.Exists(pending));

                // 上次留下的安装包不比当前版本新：不算待装，启动照常下载新版本
                Directory.CreateDirectory(stale);
                File.WriteAllBytes(Path.Combine(stale, "setup.exe"), setup);
                // The pending file names the running assembly's own version, which is not newer,
                // so the startup must still download ver.
                File.WriteAllText(pending, AutoUpdate.Serialize(new AutoUpdate.PendingUpdateInfo
                    { Version = typeof(WebViewHostBase).Assembly.GetName().Version.ToString(), SetupPath = Path.Combine(stale, "setup.exe") }));
                WebViewHostBase.WriteAutoUpdateEnabled(true);
                StartAddin();
                // Polls for up to 15 seconds until pending_update.json mentions ver.
                for (int i = 0; i < 150 && !File.ReadAllText(pending).Contains(ver); i++) Thread.Sleep(100);
                Assert.Equal(setup, File.ReadAllBytes(Path.Combine(updates, "setup.exe")));
                Assert.Contains(ver, File.ReadAllText(pending));
            }
            finally
            {
                // Cleanup removes everything the test wrote and turns the switch back on, even
                // when an assertion failed.
                File.Delete(Path.Combine(_site.DataDir, "version.json"));
                File.Delete(pending);
                if (Directory.Exists(updates)) Directory.Delete(updates, true);
                if (Directory.Exists(stale)) Directory.Delete(stale, true);
                WebViewHostBase.WriteAutoUpdateEnabled(true);
            }
        }
    }
}
