/*
 * Drives the template and icon library bridges the way their web pages call them, against the
 * shared stub site. The constructor seeds two template files into the site's data folder before
 * each test. Open clears cached auth state and, when given a user, puts that user's token cookie
 * into the Host's WebView2 environment before building a bridge, so each test starts from a known
 * sign-in state. Bridge methods return JSON text in tasks: J parses it into a dictionary and Rows
 * turns a list inside it into row dictionaries. Host and ImageHost are minimal implementations
 * that record opened URLs and inserted images for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared;
using SyraBex.Shared.IconLibrary;
using SyraBex.Shared.TemplateLibrary;
using Xunit;

namespace SyraBex.Tests
{
    /// 绘图工作台：按页面的调用（tplib / iconlib 桥方法）驱动，对着站点替身。
    [Collection("site")]
    public class TemplateLibraryTests
    {
        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and arrays
        /// into object arrays, which is why Rows casts through IEnumerable.
        /// </summary>
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        private readonly SiteServer _site;

        public TemplateLibraryTests(SiteServer site)
        {
            _site = site;
            // Rewritten for every test instance. tpl-sales has type flowbase and a name containing
            // the word the search test uses; tpl-plan has type mind_free and a name without that
            // word.
            File.WriteAllText(Path.Combine(site.DataDir, "templates", "tpl-sales.json"),
                "{\"id\":\"tpl-sales\",\"name\":\"销售流程模板\",\"type\":\"flowbase\",\"tags\":[\"流程图\"],\"definition\":{\"elements\":{}}}");
            File.WriteAllText(Path.Combine(site.DataDir, "templates", "tpl-plan.json"),
                "{\"id\":\"tpl-plan\",\"name\":\"年度计划\",\"type\":\"mind_free\",\"definition\":{\"id\":\"root\"}}");
        }

        /// 页面所在的宿主：共用一个 WebView2 环境（Cookie 在此），UI 线程调用直接执行，打开的窗口与推给页面的消息记下来。
        private sealed class Host : IWebViewHost
        {
            /// <summary>
            /// GetSharedWebView2EnvAsync hands out this same environment, so a cookie that Open
            /// adds through a WebView2 built on it ends up in the environment the bridge is given.
            /// </summary>
            public readonly CoreWebView2Environment Env = CoreWebView2Environment.CreateAsync().Result;
            public readonly List<string> Opened = new List<string>();
            public Task<CoreWebView2Environment> GetSharedWebView2EnvAsync() => Task.FromResult(Env);
            public void ConfigureAddinWebView(WebView2 webview) { }
            public void RegisterWebViewForm(Form form) { }
            /// <summary>
            /// Runs the action at once on the caller's thread, so work the bridge sends to the UI
            /// thread runs inline in these tests.
            /// </summary>
            public void InvokeOnUiThread(Action action) => action();
            public string LoginUserName => "";
            public string LoginAvatarUrl => "";
            public string LoginAvatarImageFile => "";
            public string LoginProfileJson => "";
            public string LoginVipJson => "";
            public string SelectedTeamId => "";
            public string SelectedTeamOrgId => "";
            public string GetCurrentVersionString() => "1.0.0.0";
            public Task CheckLoginStateAsync(CoreWebView2 core) => Task.CompletedTask;
            /// <summary>
            /// Both open methods only record the URL, which the folder test checks for the editor
            /// address; all other parameters are ignored.
            /// </summary>
            public void OpenModalUrl(string url, Point? anchor = null) => Opened.Add(url);
            public void OpenDialogUrl(string url, string loginPageUrl = null, Action<string> onNavigated = null, string htmlContent = null, (string name, object obj)? hostObject = null,
                string dialogTitle = null, (string name, object obj)[] extraHostObjects = null, WebViewDialog.MutexCategory category = WebViewDialog.MutexCategory.Container,
                double? sizeRatio = null, Form linkedCloseForm = null, Action<Form, WebView2, Panel> onDialogContentReady = null, bool showSideBar = true,
                bool backdropMask = false, string aiPrompt = null) => Opened.Add(url);
            public void OpenWorkbenchAt(string navKey) { }
            public void ActivateHostWindow() { }
            public void PostToJs(string json) { }
        }

        private sealed class ImageHost : IImageHost
        {
            public readonly List<string[]> Inserted = new List<string[]>();
            public bool IsAvailable => true;
            public object InsertImage(string base64, string fileName, string url, string source, string tag, string format, string definition = "",
                bool writeMeta = true, bool localSource = false, string localFile = "", string localKind = "")
            {
                // Stores base64, file name, source and format in that order; the icon test
                // compares entries 1 to 3 with right.svg, icon and svg.
                Inserted.Add(new[] { base64, fileName, source, format });
                return null;
            }
            public void InsertPlainImage(string base64, string format) { }
        }

        /// 工作台打开：清认证缓存；user 非空时像浏览器登录过一样把 token Cookie 放进宿主的 WebView2 环境。
        private TemplateLibraryBridge Open(string user, Host host)
        {
            // Cleared first so that a token cached by an earlier test does not carry over.
            TemplateApi.ClearAuthCache();
            if (user != null)
            {
                var wv = new WebView2();
                // Creating a WebView2 on the host's environment and waiting for it gives SignIn a
                // CoreWebView2 whose cookie manager writes into that shared environment.
                wv.EnsureCoreWebView2Async(host.Env).Wait();
                _site.SignIn(wv.CoreWebView2, user);
            }
            return new TemplateLibraryBridge(host, true);
        }

        /// <summary>
        /// Blocks on the task and parses the returned JSON object; a JSON array or a non-object
        /// reply would fail to deserialize into a dictionary.
        /// </summary>
        private static Dictionary<string, object> J(Task<string> call) => Js.Deserialize<Dictionary<string, object>>(call.Result);

        private static IEnumerable<Dictionary<string, object>> Rows(Dictionary<string, object> d, string key = "rows") =>
            ((System.Collections.IEnumerable)d[key]).Cast<Dictionary<string, object>>();

        /// <summary>
        /// Creates a file from the seeded tpl-sales template and returns the chartId from the
        /// reply, which later steps use to find the file.
        /// </summary>
        private string NewFileFromTemplate(TemplateLibraryBridge b) =>
            (string)J(b.CreateTemplateFromUse("{\"chartId\":\"tpl-sales\",\"kind\":\"flow\",\"category\":\"flowbase\"}"))["chartId"];

        [Fact]
        public void SearchFindsTemplateByWordInName()
        {
            var b = Open(null, new Host());
            // Searching category flow for the word in tpl-sales' name must return exactly one row,
            // and that row must be tpl-sales.
            var rows = Rows(J(b.SearchTplPage("flow", "销售", 1))).ToList();
            Assert.Equal("tpl-sales", Assert.Single(rows)["chartId"]);
        }

        [Fact]
        public void FolderCreatedThenFileMovedIntoIt()
        {
            var host = new Host();
            var b = Open("tpl_folder_user", host);
            string chartId = NewFileFromTemplate(b);
            // Creating a file from a template also opens the editor, whose URL ends with
            // /diagraming/ and the new chartId.
            Assert.Contains(host.Opened, u => u.EndsWith("/diagraming/" + chartId));
            Assert.True((bool)J(b.CreateFolder("项目", "root"))["ok"]);
            // Folders come back in a separate folders list of the root listing; the entry titled
            // 项目 supplies the folderId.
            string folderId = (string)Rows(J(b.GetMyFiles("root", "all", 1)), "folders").Single(f => (string)f["title"] == "项目")["folderId"];
            Assert.True((bool)J(b.MoveFile(chartId, folderId))["ok"]);
            // The move is checked from both sides: the file is listed in the folder and no longer
            // listed at root.
            Assert.Contains(Rows(J(b.GetMyFiles(folderId, "all", 1))), r => (string)r["chartId"] == chartId);
            Assert.DoesNotContain(Rows(J(b.GetMyFiles("root", "all", 1))), r => (string)r["chartId"] == chartId);
        }

        [Fact]
        public void FileTrashedAndRestored()
        {
            var b = Open("tpl_trash_user", new Host());
            string chartId = NewFileFromTemplate(b);
            // Trashing and restoring are each checked in both the trash list and the root listing;
            // the trash must be empty after the restore, which this test's own user makes
            // possible.
            Assert.True((bool)J(b.TrashChart(chartId))["ok"]);
            Assert.Contains(Rows(J(b.GetTrashFiles(1))), r => (string)r["chartId"] == chartId);
            Assert.DoesNotContain(Rows(J(b.GetMyFiles("root", "all", 1))), r => (string)r["chartId"] == chartId);
            Assert.True((bool)J(b.RestoreTrash(chartId))["ok"]);
            Assert.Empty(Rows(J(b.GetTrashFiles(1))));
            Assert.Contains(Rows(J(b.GetMyFiles("root", "all", 1))), r => (string)r["chartId"] == chartId);
        }

        [Fact]
        public async Task IconInsertedThroughImageHost()
        {
            // The icon group comes from a subfolder of icons in the site data folder; its name 箭头
            // is the group name the lookup below matches.
            Directory.CreateDirectory(Path.Combine(_site.DataDir, "icons", "箭头"));
            File.WriteAllText(Path.Combine(_site.DataDir, "icons", "箭头", "right.svg"), "<svg xmlns='http://www.w3.org/2000/svg'/>");
            var images = new ImageHost();
            var icons = new IconLibraryBridge(images);
            var group = Js.Deserialize<List<Dictionary<string, object>>>(await icons.GetGroups()).Single(g => (string)g["name"] == "箭头");
            string url = (string)Rows(group, "icons").Single()["url"];
            Assert.Equal("ok", await icons.InsertIcon(url, "right"));
            var call = Assert.Single(images.Inserted);
            // The inserted base64 must decode to exactly the SVG text written to the site, so the
            // bytes pass through unchanged.
            Assert.Equal("<svg xmlns='http://www.w3.org/2000/svg'/>", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(call[0])));
            Assert.Equal(new[] { "right.svg", "icon", "svg" }, call.Skip(1));
        }

        [Fact]
        public void SignedOutCallAnswersAuthRequired()
        {
            // With a null user no cookie is set, so the file listing answers authRequired true and
            // the error text instead of rows.
            var d = J(Open(null, new Host()).GetMyFiles("root", "all", 1));
            Assert.True((bool)d["authRequired"]);
            Assert.Equal("请先登录", d["error"]);
        }
    }
}
