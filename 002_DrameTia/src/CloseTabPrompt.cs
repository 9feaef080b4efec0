/*
 * Handles closing an editor tab. First the offline-editor host is given the chance to handle the
 * close. After that, only tabs whose editor URL is a mind map, diagram, outline or Markdown page
 * and whose title contains a placeholder keyword get a non-modal prompt suggesting a new file
 * name; the remaining tabs close at once. The prompt page posts confirm or cancel, and a Session
 * for that dialog turns this into either a plain close or RenameThenClose. Renaming runs inside
 * the tab's own page: an injected script posts to the editor's rename endpoint using the page's
 * cookies plus the token cookie as a header, and the host polls a window flag for the result.
 * After confirm or cancel the tab is closed, whether or not the rename succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using WebViewDialog = SyraBex.Shared.WebViewDialog;

namespace SyraBex.AddinClient
{
    /// <summary>关闭编辑页签前的改名提醒（客户端 Host 侧）：
    /// 编辑器页签标题含占位关键词时，关闭前弹窗建议修改文件名。</summary>
    internal static class CloseTabPrompt
    {
        /// <summary>标题命中这些关键词时需提醒后关闭。</summary>
        private static readonly string[] PlaceholderKeywords = { "未命名", "中心主题", "副本" };

        /// <summary>适用改名编辑器的路径前缀（思维导图、流程图、大纲笔记、Markdown）。</summary>
        private static readonly string[] RenameableEditorPaths =
        {
            "/mindmap/", "/diagraming/", "/outline/", "/markdown_editor/"
        };

        /// <summary>弹窗消息解析与脚本参数序列化共用的 JSON 序列化器。</summary>
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        /// <summary>
        /// Tracks the latest rename prompt so a new one closes it first. Session.Closed clears it
        /// only while it still refers to that session's form.
        /// </summary>
        private static Form _current;

        /// <summary>标题命中关键词则返回该关键词，否则 null。</summary>
        internal static string MatchKeyword(string fileName)
        {
            // Uses an ordinal substring test in table order, so a title containing several
            // keywords returns the first one listed. A null or empty title gives null.
            var name = fileName ?? "";
            if (name.Length == 0) return null;
            foreach (var keyword in PlaceholderKeywords)
            {
                if (name.IndexOf(keyword, StringComparison.Ordinal) >= 0) return keyword;
            }
            return null;
        }

        /// <summary>
        /// 该标签关闭前是否提醒改名：思维导图、流程图、大纲笔记、Markdown 文档。
        /// 优先取页签键中的编辑器地址，否则取活动页地址，再匹配改名编辑器路径。
        /// </summary>
        private static bool IsRenameableEditor(ClientTab tab)
        {
            if (tab == null) return false;
            var key = "";
            // A key of the form "editor:" plus a URL takes priority. Otherwise the WebView's
            // current Source is used, and any failure reading it leaves an empty string.
            if (!string.IsNullOrEmpty(tab.Key) && tab.Key.StartsWith("editor:", StringComparison.Ordinal))
            {
                key = tab.Key.Substring("editor:".Length);
            }
            if (key.Length == 0)
            {
                string source;
                try
                {
                    var core = tab.WebView == null ? null : tab.WebView.CoreWebView2;
                    source = core == null ? "" : (core.Source ?? "");
                }
                catch { source = ""; }
                key = source;
            }
            if (key.Length == 0) return false;
            try
            {
                var url = key;
                // Query and fragment are cut off by hand before parsing. A relative or unparsable
                // value throws and lands in the catch below, giving false.
                var q = url.IndexOf('?');
                if (q >= 0) url = url.Substring(0, q);
                var h = url.IndexOf('#');
                if (h >= 0) url = url.Substring(0, h);
                var path = new Uri(url, UriKind.Absolute).AbsolutePath;
                foreach (var prefix in RenameableEditorPaths)
                {
                    // Each prefix ends in "/", so a bare "/mindmap" path does not qualify, while
                    // "/MindMap/abc" does because the comparison ignores case.
                    if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        private static CoreWebView2 TabCore(ClientTab tab)
        {
            try
            {
                var wv = tab == null ? null : tab.WebView;
                // Returns null rather than throwing when the tab, its WebView or its core is gone,
                // because the offline host receives whatever this returns.
                return wv == null || wv.IsDisposed ? null : wv.CoreWebView2;
            }
            catch { return null; }
        }

        /// <summary>关闭页签：离线编辑器先走离线关闭流程；标题含占位关键词的编辑器页签先提醒改名，其余直接关闭。</summary>
        internal static void PromptAndClose(ClientHost host, ClientTab tab, Action<bool> offlineResolved = null, Action saveLaunched = null)
        {
            var shell = host == null ? null : host.Shell;
            if (shell == null || shell.IsDisposed) return;
            // Tabs marked not closable are ignored completely: no prompt and no close.
            if (tab == null || !tab.Closable) return;
            // 离线编辑器关闭：交由离线编辑器宿主处理。
            if (SyraBex.Shared.Offline.OfflineEditorHost.BeginContainerClose(tab.Host, TabCore(tab), offlineResolved, saveLaunched)) return;

            // 仅纯编辑器页面才有「修改并关闭」提醒，其余页面直接关闭
            if (!IsRenameableEditor(tab))
            {
                shell.CloseTab(tab);
                return;
            }

            // The keyword found here is also shown in the prompt text, telling the user which
            // placeholder word triggered it.
            var matched = MatchKeyword(tab.Title);
            if (matched == null)
            {
                shell.CloseTab(tab);
                return;
            }

            var prev = _current;
            if (prev != null && !prev.IsDisposed)
            {
                // Closing an older prompt runs its Closed callback, which only marks that session
                // used; its tab is not closed by this.
                try { prev.Close(); } catch { }
            }

            // OldName is trimmed so that Confirm can compare it with the trimmed input and skip
            // unchanged names.
            var session = new Session
            {
                Host = host,
                Shell = shell,
                Tab = tab,
                OldName = (tab.Title ?? "").Trim()
            };
            try
            {
                host.ShowDialogWindow(new WebViewDialog.DialogOptions
                {
                    Category = WebViewDialog.MutexCategory.General,
                    Title = "修改文件名",
                    Html = BuildHtml(session.OldName, matched),
                    Modal = false,
                    ShowTitleBar = true,
                    WhiteTitleBar = true,      // 标题栏填充白色，不继承深色主题
                    TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                    SizeMode = WebViewDialog.DialogSizeMode.Auto,
                    LogicalSize = new Size(400, 300),
                    LockSize = true,
                    Mask = true,
                    MaskOpacity = 0,
                    DisableContextMenu = true,
                    OnWebMessageReceived = (wv, raw) => session.OnMessage(raw),
                    OnFormClosed = () => session.Closed(),
                    OnFormCreated = f =>
                    {
                        session.Dialog = f;
                        _current = f;
                    }
                });
            }
            catch (Exception ex)
            {
                ClientHost.Log("关闭页签提醒弹窗打开失败: " + ex.Message);
                _current = null;
                // If the prompt cannot be shown, the tab is closed directly so the close request
                // still completes.
                try { shell.CloseTab(tab); } catch { }
            }
        }

        #region 确认 → 页内重命名 → 收起

        /// <summary>
        /// Runs as async void from the dialog callback. ConfigureAwait(true) keeps every
        /// continuation on the UI thread, so the error dialog and the shell calls run there. No
        /// exception reaches the caller: errors are logged, and finally always closes the tab.
        /// </summary>
        private static async void RenameThenClose(ClientHost host, ClientTab tab, string newName)
        {
            var shell = host == null ? null : host.Shell;
            try
            {
                var error = await RenameInEditorAsync(tab, newName).ConfigureAwait(true);
                if (error != null)
                {
                    // After a failed rename the error is shown and the method returns, but finally
                    // still closes the tab; the failure is only reported, not retried.
                    NativeDialogs.Error(shell, error);
                    return;
                }
                // The new name is recorded for the template library only when the tab has a
                // non-empty ChartId.
                var chartId = tab.ChartId();
                if (chartId.Length > 0)
                {
                    SyraBex.Shared.TemplateLibrary.TemplateLibraryBridge.RecordFileName(chartId, newName);
                }
                try { shell.RefreshWorkbenchPage(); } catch { }
            }
            catch (Exception ex)
            {
                ClientHost.Log("关闭页签前改名失败: " + ex.Message);
            }
            finally
            {
                // Closing happens here so it also runs after an error message or an exception.
                try { if (shell != null && !shell.IsDisposed) shell.CloseTab(tab); } catch { }
            }
        }

        /// <summary>页内改名脚本：在编辑器页面内以同源 fetch（带 cookie 与 token 头）提交改名，
        /// 画布类编辑器发送 changeTitle 消息，其余调用改名接口；结果写入 window.__poRenameAck。</summary>
        private const string EditorRenameScript =
            "(function(){try{window.__poRenameAck='pending';"
            + "var path=__PATH__,ver=__VER__,canvas=__CANVAS__,id=__ID__,title=__TITLE__,"
            + "token=__TOKEN__;"
            + "var enc=encodeURIComponent,body,url;"
            + "if(canvas){"
            + "var msg=JSON.stringify([{action:'changeTitle',title:title,editorVersion:'V2'}]);"
            + "body='mlfffid='+enc(id)+'&mlffcid='+enc(id)+'&msgStr='+enc(msg)"
            + "+'&canvasId='+enc(id)+'&chartId='+enc(id)+'&ignore=msgStr&msgversion='+enc(ver);"
            + "url=path+'?mlfffid='+enc(id)+'&mlffcid='+enc(id);"
            + "}else{"
            + "body='title='+enc(title)+'&ignore=title&chartId='+enc(id);url=path;}"
            + "fetch(url,{method:'POST',credentials:'include',"
            + "headers:{'content-type':'application/x-www-form-urlencoded; charset=UTF-8',"
            + "'token':token,'x-requested-with':'XMLHttpRequest'},body:body})"
            + ".then(function(r){return r.text().then(function(t){var bad=false;"
            + "try{var j=JSON.parse(t);if(j&&j.code!==undefined)bad=(String(j.code)!=='200');}catch(e){}"
            + "window.__poRenameAck=(r.ok&&!bad)?'ok':('http'+r.status);});})"
            + ".catch(function(e){window.__poRenameAck='err:'+((e&&e.message)||e);});"
            + "}catch(e){window.__poRenameAck='err:'+e.message;}})();";

        /// <summary>各编辑器改名接口与参数形态（按当前活动页地址匹配）。</summary>
        private static Tuple<string, string, bool> EditorRenameApiOfUrl(string url)
        {
            // Matches a lowercase substring against the whole URL, checking diagram first and then
            // mind map. Anything else, outlines and Markdown included, uses the chart rename
            // endpoint with the plain title body. Item1 is the endpoint path, Item2 the value sent
            // as msgversion, and Item3 selects the canvas message form.
            var u = (url ?? "").ToLowerInvariant();
            if (u.Contains("/diagraming/"))
                return Tuple.Create("/api/personal/diagraming/canvas/v2/msg", "", true);
            if (u.Contains("/mindmap/"))
                return Tuple.Create("/api/personal/mindmap/canvas/msg", "v6", true);
            return Tuple.Create("/api/personal/chart/rename", "", false);
        }

        /// <summary>在编辑器页面内重命名：页内脚本（同源自动带 cookie，并附 token）。
        /// 返回 null 表示成功。</summary>
        private static async System.Threading.Tasks.Task<string> RenameInEditorAsync(ClientTab tab, string title)
        {
            try
            {
                // Every outcome is a user-facing message string; null means the rename was
                // confirmed by the page.
                if (tab == null || tab.WebView == null || tab.WebView.IsDisposed)
                    return "该页签的编辑器页面不可用，无法重命名。";
                var core = tab.WebView.CoreWebView2;
                if (core == null)
                    return "该页签的编辑器页面尚未加载完成，请稍后再试。";
                var chartId = tab.ChartId();
                var current = "";
                // The endpoint is chosen from the page the WebView is showing now, not from the
                // tab key used by IsRenameableEditor.
                try { current = core.Source ?? ""; } catch { }
                var api = EditorRenameApiOfUrl(current);
                var token = "";
                try
                {
                    // The token cookie for the site base URL is read from the WebView's own cookie
                    // store and sent as a request header. If the lookup fails, an empty token is
                    // sent.
                    var cookies = await core.CookieManager
                        .GetCookiesAsync(SyraBex.Shared.Config.SiteBaseUrl + "/")
                        .ConfigureAwait(true);
                    var tokenCookie = cookies == null ? null :
                        System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.AsEnumerable(cookies),
                            x => x.Name == "token");
                    if (tokenCookie != null) token = tokenCookie.Value ?? "";
                }
                catch { }
                // Each value goes into the script as a JSON string literal through Js.Serialize,
                // so quotes or backslashes in the title cannot break the script. __CANVAS__
                // becomes a bare true or false.
                var script = EditorRenameScript
                    .Replace("__PATH__", Js.Serialize(api.Item1))
                    .Replace("__VER__", Js.Serialize(api.Item2 ?? ""))
                    .Replace("__CANVAS__", api.Item3 ? "true" : "false")
                    .Replace("__ID__", Js.Serialize(chartId ?? ""))
                    .Replace("__TITLE__", Js.Serialize(title ?? ""))
                    .Replace("__TOKEN__", Js.Serialize(token ?? ""));
                // This returns once the script has started the fetch, not when the fetch finishes,
                // which is why the result is polled afterwards.
                await core.ExecuteScriptAsync(script).ConfigureAwait(true);
                // The flag is read every 200 ms. A "pending" reading decrements i, so it uses no
                // attempt and polling continues while the request is in flight. Only empty
                // readings count, and four of them end in the no-response error.
                for (var i = 0; i < 4; i++)
                {
                    await System.Threading.Tasks.Task.Delay(200).ConfigureAwait(true);
                    // ExecuteScriptAsync returns the value as JSON text, so the surrounding quotes
                    // are trimmed: "\"ok\"" becomes ok.
                    var ack = ((await core.ExecuteScriptAsync("window.__poRenameAck||''")
                        .ConfigureAwait(true)) ?? "").Trim().Trim('"');
                    if (ack == "pending") { i--; continue; }
                    if (ack.Length == 0) continue;
                    // Any other value is passed into the message. A 500 status gives http500, and
                    // a 2xx response whose JSON code is not 200 gives http200.
                    if (ack != "ok")
                    {
                        ClientHost.Log("页内重命名未成功: " + ack);
                        return "重命名失败：" + ack;
                    }
                    return null;
                }
                ClientHost.Log("页内重命名未收到回执");
                return "重命名失败：未收到页面响应。";
            }
            catch (Exception ex)
            {
                ClientHost.Log("页内重命名失败: " + ex.Message);
                return "重命名失败：" + ex.Message;
            }
        }

        #endregion

        /// <summary>
        /// Both the current name and the keyword are HTML-escaped before insertion; the name ends
        /// up inside the input's value attribute.
        /// </summary>
        private static string BuildHtml(string fileName, string keyword)
        {
            const string tpl = @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  display:flex; flex-direction:column; align-items:center;
  position:relative;
}
.logo {
  width:40px; height:40px; margin-top:30px; border-radius:10px;
  background:linear-gradient(135deg,#1E90FF,#067BEF);
  display:flex; align-items:center; justify-content:center;
  color:#fff; font-size:18px; font-weight:700;
  box-shadow:0 4px 10px rgba(6,123,239,.25);
}
.title { font-size:16px; font-weight:600; color:#212930; margin-top:14px; }
.desc {
  margin-top:8px; font-size:13px; color:#6C7D8F; line-height:1.6;
  text-align:center; padding:0 28px;
}
.name {
  margin-top:14px; width:calc(100% - 56px); height:34px; padding:0 10px;
  border:1px solid #DCDFE6; border-radius:6px;
  font-size:13px; color:#212930; outline:none;
}
.name:focus { border-color:#067BEF; }
.hint { height:16px; margin-top:6px; font-size:12px; color:#E34D59; }
.btns {
  position:absolute; bottom:22px; left:0; right:0;
  display:flex; justify-content:center; gap:12px;
}
.btn {
  height:32px; padding:0 20px; border:none; border-radius:6px;
  font-size:13px; cursor:pointer; transition:opacity .15s;
}
.btn:hover { opacity:.85; }
.btn-primary { background:#067BEF; color:#fff; }
.btn-secondary { background:#F0F2F5; color:#6C7D8F; }
</style></head><body>
  <div class=""logo"">On</div>
  <div class=""title"">修改文件名</div>
  <div class=""desc"">文件名包含“__KEYWORD__”，关闭后不便查找，建议修改后再关闭。</div>
  <input class=""name"" id=""name"" maxlength=""100"" value=""__NAME__"" />
  <div class=""hint"" id=""hint""></div>
  <div class=""btns"">
    <button class=""btn btn-secondary"" id=""cancel"">取消</button>
    <button class=""btn btn-primary"" id=""confirm"">确认修改</button>
  </div>
<script>
  var input = document.getElementById('name');
  var hint = document.getElementById('hint');
  function post(v){ try { window.chrome.webview.postMessage(v); } catch(e){} }
  input.focus();
  input.select();
  input.onkeydown = function(e){
    if (e.key === 'Enter' || e.keyCode === 13) { document.getElementById('confirm').click(); }
  };
  document.getElementById('confirm').onclick = function(){
    var v = (input.value || '').trim();
    if (!v) { hint.textContent = '请输入文件名'; input.focus(); return; }
    post({ op: 'confirm', name: v });
  };
  document.getElementById('cancel').onclick = function(){ post({ op: 'cancel' }); };
</script>
</body></html>";
            // The keyword is replaced before the name, so a file name that itself contains the
            // text __KEYWORD__ is shown exactly as typed.
            return tpl
                .Replace("__KEYWORD__", HtmlEsc(keyword))
                .Replace("__NAME__", HtmlEsc(fileName));
        }

        /// <summary>
        /// &amp; is replaced first so the entities added by the later replacements are not escaped
        /// twice; the double quote is escaped because the name sits inside value="...".
        /// </summary>
        private static string HtmlEsc(string s)
        {
            return (s ?? "")
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }

        /// <summary>
        /// Holds the tab, shell and original name for one prompt, so a reply affects only the tab
        /// it was opened for.
        /// </summary>
        private sealed class Session
        {
            internal ClientHost Host;
            internal MainForm Shell;
            internal ClientTab Tab;
            internal string OldName;
            internal Form Dialog;
            /// <summary>
            /// 0 until the first confirm, cancel or close; set to 1 once by Interlocked and never
            /// reset.
            /// </summary>
            private int _fired;

            internal void OnMessage(string raw)
            {
                Dictionary<string, object> obj;
                try { obj = Js.DeserializeObject(raw ?? "") as Dictionary<string, object>; }
                catch { obj = null; }
                // Messages that fail to parse or are not JSON objects are ignored; any op other
                // than confirm or cancel is ignored too.
                if (obj == null) return;
                var op = Str(obj, "op");
                if (op == "confirm")
                {
                    Confirm(Str(obj, "name"));
                }
                else if (op == "cancel")
                {
                    Cancel();
                }
            }

            private void Confirm(string newName)
            {
                // Only the first confirm, cancel or close wins, so pressing Enter twice or
                // clicking during the close cannot start two renames.
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                OnUi(() =>
                {
                    CloseDialog();
                    var name = (newName ?? "").Trim();
                    // An empty name or one equal to the trimmed old name (case-sensitive) closes
                    // the tab without any server call. The page already blocks empty input, but
                    // the host checks again.
                    if (name.Length == 0 || name == OldName)
                    {
                        CloseTab();
                        return;
                    }
                    // The dialog is already closed; the rename continues on its own and closes the
                    // tab when done.
                    CloseTabPrompt.RenameThenClose(Host, Tab, name);
                });
            }

            private void Cancel()
            {
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                OnUi(() =>
                {
                    CloseDialog();
                    CloseTab();   // 取消 → 直接关闭，不改名
                });
            }

            internal void Closed()
            {
                // Closing the prompt by its title-bar button only marks the session used and
                // leaves the tab open, unlike Cancel.
                Interlocked.Exchange(ref _fired, 1);
                if (ReferenceEquals(CloseTabPrompt._current, Dialog))
                {
                    CloseTabPrompt._current = null;
                }
            }

            private void CloseTab()
            {
                // The shell may already be gone by the time a queued action runs; errors are
                // swallowed.
                try { if (Shell != null && !Shell.IsDisposed) Shell.CloseTab(Tab); } catch { }
            }

            private void CloseDialog()
            {
                var d = Dialog;
                try { if (d != null && !d.IsDisposed) d.Close(); } catch { }
            }

            private void OnUi(Action work)
            {
                var d = Dialog;
                if (d != null && !d.IsDisposed)
                {
                    try
                    {
                        // Messages may arrive off the UI thread. BeginInvoke queues the work on
                        // the dialog's thread, and otherwise the work runs inline with exceptions
                        // swallowed.
                        if (d.InvokeRequired)
                        {
                            d.BeginInvoke(new Action(() => { try { work(); } catch { } }));
                            return;
                        }
                    }
                    catch { }
                }
                try { work(); } catch { }
            }

            private static string Str(Dictionary<string, object> obj, string key)
            {
                object v;
                // Returns an empty string for a missing key or a null value, so callers can
                // compare with == without null checks.
                if (obj == null || !obj.TryGetValue(key, out v) || v == null) return "";
                return Convert.ToString(v);
            }
        }
    }
}
