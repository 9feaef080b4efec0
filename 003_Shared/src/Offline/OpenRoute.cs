/*
 * Decides from plain inputs whether a document opens in the local offline editor or the cloud, and
 * what to do when opening an original. Each Decide* wrapper builds an OpenContext and funnels into
 * Decide, which checks the offline switch, then the entry, then network state, then the embedded
 * local-origin flag. The other helpers classify extensions, offline-host URLs and category
 * strings, and ShouldPromptSaveAsMine combines the local-origin test with a file-existence or
 * user-id check.
 */
using System;
using System.IO;

namespace SyraBex.Shared.Offline {
    // 本地打开路由（纯逻辑）。
    //
    // 判定 = { 功能开关, 打开入口, 网络, 原文件类型, 本地来源 } 几个维度的组合，
    // 统一收在本类的唯一入口里。
    //
    // 特意不依赖宿主取值：当前入口所需的信息由调用方通过 OpenContext 注入。
    public sealed class OpenContext
    {
        // 存量文件：原文件路径。
        public string LocalFile;
        // 入口对应的文档类型。
        public string Kind;
        // 内嵌场景：当前文档的 host。非内嵌场景留 null。
        public string Host;
        // 内嵌场景：当前文档走的是离线 scheme。
        public bool LocalOrigin;
    }

    public static class OpenRoute
    {
        /// <summary>
        /// The OpenFile branch returns before the network check, so opening a file depends only on
        /// its extension; New and NewFromTemplate reach Local only when no network is available.
        /// </summary>
        public static OpenTarget Decide(OpenEntry entry, OpenContext ctx)
        {
            // 离线编辑开关关闭时一律走在线。
            if (!OfflineEditorAssets.IsOfflineEditingEnabled())
                return OpenTarget.Cloud;

            // 只有 SyraBex 原生文件（.pos/.posf/.posm/.poso）进入本地编辑器。
            if (entry == OpenEntry.OpenFile) {
                // A null ctx passes null here, which yields false and so Cloud.
                if (!IsSyraBexNativeFile(ctx?.LocalFile)) {
                    return OpenTarget.Cloud;
                }
                return OpenTarget.Local;
            }

            // 网卡不可用时走本地；判定抛异常时继续往下判定。
            try {
                // If this query throws, the exception is swallowed and routing continues as if the
                // network were up.
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) {
                    return OpenTarget.Local;
                }
            } catch {
            }
            // 内嵌场景下离线 scheme 的文档留在本地。
            if (entry == OpenEntry.Embedded && ctx != null && ctx.LocalOrigin) {
                return OpenTarget.Local;
            }

            return OpenTarget.Cloud;
        }

        public static bool IsSyraBexNativeFile(string path)
        {
            string ext;
            try {
                // Example: "Notes.POSF" gives ".POSF", then "posf", a match; "a.pos.bak" gives
                // "bak", no match; any exception yields false.
                ext = (Path.GetExtension(path ?? "") ?? "")
                    .TrimStart('.')
                    .ToLowerInvariant();
            } catch {
                return false;
            }
            return ext == "pos" || ext == "posf" || ext == "posm" || ext == "poso";
        }

        // 各入口的薄封装，逻辑仍全部在 Decide。
        public static OpenTarget DecideNew(string kind)
        {
            return Decide(OpenEntry.New, new OpenContext { Kind = kind });
        }
        public static OpenTarget DecideNewFromTemplate(string kind)
        {
            return Decide(OpenEntry.NewFromTemplate,
                new OpenContext { Kind = kind });
        }
        public static OpenTarget DecideOpenFile(string localFile)
        {
            return Decide(OpenEntry.OpenFile, new OpenContext { LocalFile = localFile });
        }
        public static OpenTarget DecideEmbedded(string host, string kind,
            bool localOrigin = false)
        {
            return Decide(OpenEntry.Embedded, new OpenContext {
                Host = host,
                Kind = kind,
                LocalOrigin = localOrigin,
            });
        }

        // 打开原稿的装配/降级决策，纯函数。
        public static OpenOriginalAction DecideOpenOriginal(
            string host, string kind, bool localOrigin, string url)
        {
            bool offlineOn = OfflineEditorAssets.IsOfflineEditingEnabled();
            // Starts as online so a throwing query is treated as connected.
            bool online = true;
            try {
                online = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            } catch {
                // 判定抛异常时按联网处理
            }

            // 离线开关打开时，本地来源或断网的文档交给本地编辑器。
            if (offlineOn && (localOrigin || !online)) {
                return OpenOriginalAction.LocalEditor;
            }
            // 本地来源文档没有在线原稿。
            if (localOrigin) {
                return OpenOriginalAction.NeedClient;
            }

            // A whitespace-only URL counts as missing, and this check precedes the network check,
            // so an offline call with no URL gives Workbench rather than NeedNetwork.
            bool hasUrl = !string.IsNullOrEmpty((url ?? "").Trim());
            // 没有原稿地址：回工作台。
            if (!hasUrl) {
                return OpenOriginalAction.Workbench;
            }
            if (!online) {
                return OpenOriginalAction.NeedNetwork;
            }
            return OpenOriginalAction.CloudDoc;
        }

        // 地址的 host 是离线 scheme 时视为本地来源。
        public static bool IsLocalOriginSource(string url)
        {
            if (string.IsNullOrEmpty(url)) {
                return false;
            }
            try {
                // Relative or malformed URLs throw here and give false; only the host is compared,
                // case-insensitively, so the scheme does not matter.
                var u = new Uri(url, UriKind.Absolute);
                return string.Equals(u.Host, "syrabex-offline.local",
                    StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        // 把分类值映射到桌面端的四类文档。
        public static string KindOfCategory(string category)
        {
            // Example: " Mind_Free " becomes "mind_free" and maps to "mind"; null, empty or
            // unknown values fall back to "flow".
            switch ((category ?? "").Trim().ToLowerInvariant()) {
                case "mind_free":
                case "mind":
                    return "mind";
                case "outline":
                    return "outline";
                case "markdown":
                    return "markdown";
                default:
                    return "flow";
            }
        }

        // 保存前是否需要询问用户保存为"我的文档"：
        //   - 本地来源文档：没有本地文件或本地文件不存在 → true
        //   - 其它文档：含 uid 且与当前用户 id 不一致 → true
        public static bool ShouldPromptSaveAsMine(PoImageMeta meta)
        {
            if (meta == null) {
                return false;
            }
            // Either the flag or an offline-host Url marks the document local-origin, and such
            // documents never reach the user-id comparison.
            if (meta.IsLocalOrigin || IsLocalOriginSource(meta.Url)) {
                string localFile = (meta.LocalFile ?? "").Trim();
                if (localFile.Length == 0) {
                    return true;
                }
                try {
                    return !File.Exists(localFile);
                } catch {
                    // A file-system exception is treated like a missing file and prompts.
                    return true;
                }
            }
            var userId = WebViewHostBase.CurrentUserId;
            // Prompts only when both ids are non-empty and differ under case-sensitive ordinal
            // comparison.
            return !string.IsNullOrEmpty(meta.Uid) && !string.IsNullOrEmpty(userId)
                && !string.Equals(meta.Uid, userId, StringComparison.Ordinal);
        }
    }
}
