/*
 * Intercepts top-level navigations in tab WebViews and redirects them. HookTab cancels navigations
 * to personal-files pages, to any http(s) page inside the workbench, or to editor pages inside the
 * AI page, then on the UI thread opens the workbench at a nav key or passes the URL to
 * OpenDialogUrl. Navigations the host starts itself are registered per core with
 * ExpectHostNavigation and let through once by TakeExpected. On workbench tabs it also listens for
 * aiboard messages that show or hide the embedded AI panel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared;

namespace SyraBex.AddinClient
{
    /// <summary>
    /// 工作台导航：站点「我的文件」页地址 ↔ 工作台导航键；页签内的站内跳转由宿主接管——
    /// 去「我的文件」切到工作台页签定位，工作台页 / AI 页里打开的文档进新页签。
    /// 宿主自己发起的导航先 ExpectHostNavigation 登记，放行一次。
    /// 工作台页的「AI 绘图」在页签的内嵌 AI 面板里打开，页面切到别的栏目时收起。
    /// </summary>
    internal static class WorkbenchNav
    {
        /// <summary>
        /// Keyed weakly by core, so an entry does not keep its WebView alive. Each core holds one
        /// expected URL, and a newer one replaces the earlier.
        /// </summary>
        private static readonly ConditionalWeakTable<CoreWebView2, string> Expected = new ConditionalWeakTable<CoreWebView2, string>();

        /// <summary>登记宿主即将发起的导航（下一次导到 url 时不接管）。</summary>
        internal static void ExpectHostNavigation(CoreWebView2 core, string url)
        {
            if (core == null) return;
            lock (Expected)
            {
                // ConditionalWeakTable.Add throws on an existing key, hence the remove first; a
                // null url is stored as empty.
                Expected.Remove(core);
                Expected.Add(core, url ?? "");
            }
        }

        /// <summary>站点「我的文件」页对应的工作台导航键（file:&lt;chartId&gt; 或 recent）；其它地址为 null。</summary>
        internal static string TargetOfUrl(string url)
        {
            if (!WebViewHostBase.IsPersonalFilesPageUrl(url)) return null;
            return WebViewHostBase.WorkbenchNavKeyOfPersonalFiles(WebViewHostBase.PersonalFilesChartId(url));
        }

        /// <summary>在工作台页内切到 target 的脚本（结果 true 表示页面已就绪并已切换）。</summary>
        internal static string ClickScript(string target)
        {
            return string.IsNullOrEmpty(target) ? null : WebViewHostBase.WorkbenchNavScript(target);
        }

        /// <summary>接管页签 WebView 的顶层导航。aiPage：AI 页（生成的文档进新页签）；workbench：工作台页（本地 HTML，站点页一律进页签）。</summary>
        internal static void HookTab(ClientHost host, WebView2 wv, bool aiPage, bool workbench)
        {
            var core = wv == null ? null : wv.CoreWebView2;
            if (host == null || core == null) return;
            core.NavigationStarting += (s, e) =>
            {
                try
                {
                    string url = e.Uri ?? "";
                    // A navigation already cancelled by another handler is left alone. A match
                    // with the registered URL consumes that entry, so only that one navigation
                    // passes.
                    if (e.Cancel || TakeExpected(core, url)) return;
                    string target = TargetOfUrl(url);
                    bool http = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                    // Example: in a workbench tab, an https page with no nav key is cancelled and
                    // reopened through OpenDialogUrl, while a non-http URL such as the local
                    // workbench HTML passes through.
                    if (target == null && !(workbench && http) && !(aiPage && WebViewHostBase.IsNativeEditorUrl(url))) return;
                    e.Cancel = true;
                    ClientHost.Log("页签导航接管: " + url + (target != null ? " → 工作台 " + target : " → 新页签"));
                    host.InvokeOnUiThread(() =>
                    {
                        if (target != null) host.OpenWorkbenchAt(target);
                        else host.OpenDialogUrl(url);
                    });
                }
                catch (Exception ex) { ClientHost.Log("页签导航接管失败: " + ex.Message); }
            };
            if (!workbench) return;
            // Removing before adding keeps a single handler when HookTab runs more than once on
            // the same core; because the handler is a static method, the removal matches it.
            core.WebMessageReceived -= OnWorkbenchMessage;
            core.WebMessageReceived += OnWorkbenchMessage;
        }

        /// <summary>工作台页消息 {op:'aiboard', show}：显示（AI 页带 hide_left）或收起内嵌 AI 面板。</summary>
        private static void OnWorkbenchMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var m = new JavaScriptSerializer().DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
                var shell = (WebViewHost.Current as ClientHost)?.Shell;
                // Messages that are not a JSON object or not op aiboard, or that arrive without a
                // live client shell, are ignored.
                if (m == null || shell == null || !m.TryGetValue("op", out var op) || !"aiboard".Equals(op)) return;
                // show must be boolean true, so a missing or false show hides the panel. hide_left
                // is appended with & or ? depending on whether AiUrl already has a query.
                if (m.TryGetValue("show", out var show) && true.Equals(show))
                    shell.ShowWorkbenchAiBoard(Config.AiUrl + (Config.AiUrl.IndexOf('?') >= 0 ? "&" : "?") + "hide_left");
                else shell.HideWorkbenchAiBoard();
            }
            catch (Exception ex) { ClientHost.Log("工作台 AI 面板消息处理失败: " + ex.Message); }
        }

        private static bool TakeExpected(CoreWebView2 core, string url)
        {
            lock (Expected)
            {
                string expected;
                // The match ignores case; a mismatch leaves the entry in place for a later
                // navigation.
                if (!Expected.TryGetValue(core, out expected) || !string.Equals(expected, url, StringComparison.OrdinalIgnoreCase)) return false;
                Expected.Remove(core);
                return true;
            }
        }
    }
}
