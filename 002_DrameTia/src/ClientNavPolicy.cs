/*
 * Decides where top-level navigations and new-window requests from the client WebView2 should go.
 * A URL goes through TrySyraBexPath only if it is absolute, http or https, and accepted by
 * IsSiteUrl; it is then reduced to a lowercase path with trailing slashes removed. Only pages
 * recognised as in-client stay in the WebView: login, native editor, tool or AI, workbench, or a
 * path under the prefix list. RouteNavToBrowser and RouteNewWindowToBrowser are the entry points,
 * and both use ShouldRouteToBrowser before handing the URL to the shell through OpenInBrowser. The
 * class keeps no mutable state.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SyraBex.AddinClient
{
    /// <summary>
    /// <para><b>客户端页面白名单 · ClientNavPolicy</b></para>
    /// <para><b>场景</b>：客户端 WebView2 里的顶层导航与新窗口请求由本类裁决。</para>
    /// <para><b>策略</b>：只有「客户端页面白名单」内的页面才留在 WebView2 内；其余 SyraBex 页面一律派发到系统浏览器。</para>
    /// <para>白名单包括：登录页、编辑器承载页（<see cref="SyraBex.Shared.WebViewHostBase.IsNativeEditorUrl"/>）、工具/AI 页、工作台页，以及 <see cref="InClientPathPrefixes"/> 中的路径。</para>
    /// </summary>
    internal static class ClientNavPolicy
    {
        /// <summary>客户端内页根路径白名单（小写）。</summary>
        private static readonly string[] InClientPathPrefixes =
        {
            "/dlgapi",
            "/vip",
            "/payment",
            "/setting",
            "/user/center",
            "/editor/view",
            "/view",
            "/preview",
            "/template",
            "/thirds/editortry",
            "/login",
            "/register",
            "/error"
        };

        /// <summary>url 是否属于客户端页面白名单（应留在 WebView 内而不派发浏览器）。</summary>
        internal static bool IsInClientPage(string url)
        {
            string path;
            // TrySyraBexPath rejects null, empty, relative, non-http(s) and non-site URLs, so none
            // of these is ever counted as an in-client page.
            if (!TrySyraBexPath(url, out path))
            {
                return false;   // 非 SyraBex 域名默认不在白名单
            }
            // These four checks look at the full URL, query included, and run before the prefix
            // table, so any one of them can admit a page whose path is not in the list.
            if (SyraBex.Shared.WebViewHostBase.IsLoginUrl(url)) return true;
            if (SyraBex.Shared.WebViewHostBase.IsNativeEditorUrl(url)) return true;
            if (ClientHost.IsToolOrAiPageUrl(url)) return true;
            if (WorkbenchNav.TargetOfUrl(url) != null) return true;

            foreach (var p in InClientPathPrefixes)
            {
                // Only whole segments match. With the prefix "/view", both "/view" and "/view/abc"
                // match but "/viewer" does not. "/editor/view/x" also fails against "/view", which
                // is why "/editor/view" has its own entry.
                if (path == p || path.StartsWith(p + "/", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>url 是否应由系统浏览器承接（白名单外的 SyraBex 页面才派发）。</summary>
        internal static bool ShouldRouteToBrowser(string url)
        {
            string path;
            // An off-site URL returns false here as well, so external links are left to the
            // caller's own handling and are never pushed to the system browser.
            return TrySyraBexPath(url, out path) && !IsInClientPage(url);
        }

        /// <summary>
        /// 站内回跳闭环：<paramref name="targetUrl"/> 路径与 <paramref name="currentUrl"/> 相同（主机亦同）。
        /// </summary>
        internal static bool IsSamePageNavigation(string targetUrl, string currentUrl)
        {
            string targetPath;
            if (!TrySyraBexPath(targetUrl, out targetPath))
            {
                return false;
            }
            string currentPath;
            if (!TrySyraBexPath(currentUrl, out currentPath))
            {
                return false;
            }

            // Hosts are compared on their own because the normalised path no longer carries the
            // host; any parse failure counts as "not the same page".
            try
            {
                var hostTarget = new Uri(targetUrl, UriKind.Absolute).Host;
                var hostCurrent = new Uri(currentUrl, UriKind.Absolute).Host;
                if (!string.Equals(hostTarget, hostCurrent, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            // Both paths are already lowercased and trimmed, so "/Vip/" and "/vip" count as the
            // same page. Query and fragment play no part in the comparison.
            return string.Equals(targetPath, currentPath, StringComparison.Ordinal);
        }

        /// <summary>解析 SyraBex 主机的规范化绝对路径（小写、去冗余尾斜杠）。非该域名返回 false。</summary>
        private static bool TrySyraBexPath(string url, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(url)) return false;
            try
            {
                var u = new Uri(url, UriKind.Absolute);
                // Schemes such as file, data or about are rejected before the site check, so they
                // never reach the whitelist logic.
                if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
                if (!SyraBex.Shared.WebViewHostBase.IsSiteUrl(url)) return false;
                // Trailing slashes are stripped but the root is kept: "/Setting//" becomes
                // "/setting", while "/" stays "/".
                var p = u.AbsolutePath.ToLowerInvariant();
                while (p.Length > 1 && p.EndsWith("/", StringComparison.Ordinal)) p = p.Substring(0, p.Length - 1);
                path = p;
                return true;
            }
            catch { return false; }
        }

        /// <summary>派发到系统浏览器（ShellExecute）。</summary>
        internal static void OpenInBrowser(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                ClientHost.Log("非客户端承载的 SyraBex 页面 → 系统浏览器: " + url);
                // With UseShellExecute the URL is opened by the Windows default handler. Failures
                // are only logged and never rethrown to the caller.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ClientHost.Log("系统浏览器打开失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 导航分派合一入口：白名单外则取消导航并派发浏览器；重定向不处理。
        /// </summary>
        /// <returns>true = 已派发浏览器（调用方直接 return）。</returns>
        internal static bool RouteNavToBrowser(CoreWebView2NavigationStartingEventArgs e)
        {
            // Only the first navigation of a chain is judged; redirected navigations are always
            // left to the WebView.
            if (e == null || e.IsRedirected) return false;
            var url = e.Uri;
            if (!ShouldRouteToBrowser(url)) return false;
            // Cancel is set before the browser is launched so the WebView never loads the page. A
            // true return tells the caller to stop its own handling.
            e.Cancel = true;
            OpenInBrowser(url);
            return true;
        }

        /// <summary>新窗口分派合一入口：白名单外派发浏览器；handled 由调用方置位。</summary>
        internal static bool RouteNewWindowToBrowser(string uri)
        {
            // There are no event args here, so when this returns true the caller must set Handled
            // itself.
            if (!ShouldRouteToBrowser(uri)) return false;
            OpenInBrowser(uri);
            return true;
        }
    }
}
