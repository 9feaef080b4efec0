/*
 * Opens the template library workbench as an HTML dialog inside the host's web view. Show clears
 * the auth cache, reports a funnel event, creates the bridge objects, fills the placeholder tokens
 * in the page from BuildHtml with icon and thumbnail data URIs and mode flags, and then hands the
 * finished page to host.OpenDialogUrl. IconDataUri reads embedded PNG resources and base64-encodes
 * them. A missing or unreadable resource yields null, which Show replaces with an empty string, so
 * the token is still removed from the page.
 */
using System;
using System.IO;
using System.Windows.Forms;
using SyraBex.Shared.IconLibrary;

namespace SyraBex.Shared.TemplateLibrary
{
    /// <summary>
    /// 模板库 HTML 对话框的静态宿主。
    /// 不是窗体类：调用 host.OpenDialogUrl，并把 TemplateLibraryBridge 以名字 "tplib" 注入 JS。
    /// 资源 icon 与文件类型 icon 是两套不同 icon，分开加载嵌入资源：
    /// - 资源：template / mindmap / flow / sticker / mermaid / latex / markdown
    /// - 文件：myfiles / fileicon_mindmap / fileicon_flow
    /// </summary>
    public static partial class TemplateLibraryHtml
    {
        /// <summary>
        /// 打开模板库。
        /// initialNav：首次打开时激活的左侧导航页，默认 "recent"。
        /// clientMode：为 true 时不注入图标库 bridge。
        /// </summary>
        public static void Show(IWebViewHost host, IImageHost imageHost, string initialNav = "recent", bool clientMode = false)
        {
            // 每次打开工作台先清一次认证缓存。
            TemplateApi.ClearAuthCache();

            // 漏斗：工作台打开。
            try { AnalyticsTracker.TrackWorkbenchOpen(initialNav, clientMode); }
            catch { /* 漏斗上报失败不影响工作台打开。 */ }
            // The same clientMode flag goes to the bridge and into the {{CLIENT_MODE}} token, so
            // the bridge and the page agree on the mode.
            var b = new TemplateLibraryBridge(host, clientMode);
            // In client mode no icon library bridge exists, and OpenDialogUrl then receives null
            // instead of the extra bridge array.
            var iconBridge = clientMode ? null : new IconLibraryBridge(imageHost);
            // 按 icon 类型注入两套独立的 data URI：资源 icon 与文件类型 icon 不互用。
            var html = BuildHtml()
                .Replace("{{ICON_TPL}}", IconDataUri("template") ?? "")
                .Replace("{{ICON_MIND}}", IconDataUri("mindmap") ?? "")
                .Replace("{{ICON_FLOW}}", IconDataUri("flow") ?? "")
                .Replace("{{ICON_ICON}}", IconDataUri("sticker") ?? "")
                .Replace("{{ICON_MERMAID}}", IconDataUri("mermaid") ?? "")
                .Replace("{{ICON_LATEX}}", IconDataUri("latex") ?? "")
                .Replace("{{ICON_MARKDOWN}}", IconDataUri("markdown") ?? "")
                .Replace("{{ICON_MYFILES}}", IconDataUri("myfiles") ?? "")
                // Word / Excel / PPT 三个快捷入口，用宿主自己的 icon。
                .Replace("{{ICON_WORD}}", TemplateLibraryBridge.HostIconUri("word") ?? "")
                .Replace("{{ICON_EXCEL}}", TemplateLibraryBridge.HostIconUri("excel") ?? "")
                .Replace("{{ICON_PPT}}", TemplateLibraryBridge.HostIconUri("ppt") ?? "")
                // 文件类型 tile 的缩略图。
                .Replace("{{THUMB_MIND}}", TemplateLibraryBridge.TypeThumbUri("mind"))
                .Replace("{{THUMB_FLOW}}", TemplateLibraryBridge.TypeThumbUri("flow"))
                .Replace("{{THUMB_OUTLINE}}", TemplateLibraryBridge.TypeThumbUri("outline"))
                .Replace("{{THUMB_MARKDOWN}}", TemplateLibraryBridge.TypeThumbUri("markdown"))
                .Replace("{{THUMB_WORD}}", TemplateLibraryBridge.TypeThumbUri("word"))
                .Replace("{{THUMB_EXCEL}}", TemplateLibraryBridge.TypeThumbUri("excel"))
                .Replace("{{THUMB_PPT}}", TemplateLibraryBridge.TypeThumbUri("ppt"))
                .Replace("{{FILEICON_MIND}}", IconDataUri("fileicon_mindmap") ?? "")
                .Replace("{{FILEICON_FLOW}}", IconDataUri("fileicon_flow") ?? "")
                .Replace("{{CLIENT_MODE}}", clientMode ? "1" : "0")
                // 离线编辑入口开关：可用为 1，否则为 0。
                .Replace("{{OFFLINE_ENABLED}}", SyraBex.Shared.Offline.OfflineEditorAssets.IsOfflineEditingEnabled() ? "1" : "0")
                .Replace("{{INITIAL_NAV}}", initialNav ?? "recent");
            // The main bridge is passed as the single named pair. The icon library bridge is
            // passed only through the optional array of additional bridges, so the page sees
            // "iconlib" only outside client mode.
            host.OpenDialogUrl(
                null,
                null,
                null,
                html,
                ("tplib", (object)b),
                "绘图工作台",
                iconBridge == null ? null : new (string, object)[] { ("iconlib", (object)iconBridge) },
                WebViewDialog.MutexCategory.Container,
                0.9,
                null,
                null,
                true,
                false,
                null);
        }

        /// <summary>按 icon 类型读嵌入资源 SyraBex.Shared.Icons.&lt;key&gt;.png 转 data URI；读不到返回 null。
        /// key 可为资源类的 template/mindmap/flow/sticker/mermaid/latex/markdown，或文件类型的 myfiles/fileicon_mindmap/fileicon_flow。</summary>
        private static string IconDataUri(string key)
        {
            // Any exception, including a null key, is swallowed and reported as null, the same as
            // a missing resource.
            try
            {
                // The key is lowercased, so for example "Flow" and "flow" both resolve to
                // SyraBex.Shared.Icons.flow.png.
                var resName = "SyraBex.Shared.Icons." + key.ToLowerInvariant() + ".png";
                using (var stream = typeof(TemplateLibraryHtml).Assembly.GetManifestResourceStream(resName))
                {
                    // GetManifestResourceStream gives null when no resource has that name.
                    if (stream == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        // The whole resource is buffered so that ToArray returns every byte of the
                        // PNG for encoding.
                        stream.CopyTo(ms);
                        // The result is a complete data URI that can go straight into an img src
                        // or CSS url in the page.
                        return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch { return null; }
        }
    }
}
