/*
 * Reads named settings from an appSettings section with built-in defaults, and holds a few
 * process-wide switches in static fields. The section is loaded lazily on first use: the executing
 * assembly's own config if it has any settings, otherwise the host process's config. Setting
 * properties go through Get on each access, so a missing or empty value yields the default. Most
 * URL defaults are paths under SiteBaseUrl built by Url. The Set methods only change memory, so
 * their values last until the process exits.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;

namespace SyraBex.Shared
{
    /// <summary>
    /// 运行时配置访问器（替代分散的环境变量）。
    /// 优先读取本程序集自己的 .config，失败时读取宿主进程的配置文件。
    /// 环境变量在 Office/COM 宿主里继承性不可靠；配置文件对所有部署形态都有效。
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Lazy defers loading until the first Get and runs LoadSection once; the result is reused
        /// for the rest of the process.
        /// </summary>
        private static readonly Lazy<AppSettingsSection> _settings =
            new Lazy<AppSettingsSection>(LoadSection);

        private static AppSettingsSection LoadSection()
        {
            try
            {
                var exeSection = ConfigurationManager
                    .OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location)
                    .AppSettings;
                // An assembly config with zero settings, or one that fails to open, is treated as
                // absent so the host config is used instead.
                if (exeSection != null && exeSection.Settings.Count > 0) return exeSection;
            }
            catch { }

            // Not wrapped in try; if this throws, the failure surfaces when the Lazy value is
            // read, which Get catches, so every setting then falls back to its default.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            return config.AppSettings;
        }

        private static string Get(string key, string fallback)
        {
            try
            {
                // Settings[key] is null for a missing key, so the null-conditional chain yields
                // null instead of throwing.
                var val = _settings.Value?.Settings[key]?.Value;
                // An empty value counts as unset and yields the fallback.
                if (!string.IsNullOrEmpty(val)) return val;
            }
            catch { }
            return fallback;
        }

        private static int GetInt(string key, int fallback)
        {
            // Parses with the current culture; text that is not a whole number, such as '260px',
            // gives the fallback.
            return int.TryParse(Get(key, null), out int v) ? v : fallback;
        }

        private static double GetDouble(string key, double fallback)
        {
            // Invariant culture makes '0.85' parse the same way on machines that use a comma as
            // the decimal separator.
            return double.TryParse(Get(key, null), NumberStyles.Any,
                                    CultureInfo.InvariantCulture, out double v) ? v : fallback;
        }

        /// <summary>
        /// Trailing slashes are trimmed so Url can add exactly one.
        /// </summary>
        public static string SiteBaseUrl => Get("SiteBaseUrl", "https://www.syrabex.com").TrimEnd('/');

        public static string Url(string relativePath)
        {
            // Leading slashes on relativePath are trimmed, so Url("/login") and Url("login") give
            // the same result.
            return SiteBaseUrl + "/" + relativePath.TrimStart('/');
        }

        /// <summary>
        /// A configured value is used as is; only the fallback follows SiteBaseUrl.
        /// </summary>
        public static string LoginUrl => Get("LoginUrl", Url("login"));
        public static string DiagramsUrl => Get("DiagramsUrl", Url("diagrams"));
        public static string PayUrl => Get("PayUrl", Url("dlgapi?type=dlgPay&pointspage=价格页&pointssource=立即购买&overd=true&title=购买个人版&pay_page_from=officeaddin"));
        public static string PaymentRecordsUrl => Get("PaymentRecordsUrl", Url("payment"));
        public static string SettingUrl => Get("SettingUrl", Url("setting"));
        public static string VipUrl => Get("VipUrl", Url("vip"));
        public static string UserCenterUrl => Get("UserCenterUrl", Url("user/center"));
        public static string TemplateCreateUrl => Get("TemplateCreateUrl", Url("template_create"));
        /// <summary>
        /// Ends with a slash so a search term can be appended directly.
        /// </summary>
        public static string TemplateSearchPrefix => Get("TemplateSearchPrefix", Url("template/search/"));

        public static string LatexUrl => Get("LatexUrl", Url("latex?fullscreen=true"));
        public static string MermaidUrl => Get("MermaidUrl", Url("mermaid-ai?fullscreen=true"));
        /// <summary>
        /// Unlike the properties around it, this default is a fixed absolute address and does not
        /// follow SiteBaseUrl.
        /// </summary>
        public static string AiUrl => Get("AiUrl", "https://www.syrabex.com/ai");
        public static string ThirdsFlowUrl => Get("ThirdsFlowUrl", Url("thirds/editortry?category=flow"));
        public static string ThirdsMindUrl => Get("ThirdsMindUrl", Url("thirds/editortry?category=mind"));
        public static string ThirdsMarkdownUrl => Get("ThirdsMarkdownUrl", Url("thirds/editortry?category=markdown"));

        public static string TosUrl => Get("TosUrl", Url("tos"));
        public static string PrivacyUrl => Get("PrivacyUrl", Url("privacy-policy"));
        public static string DownloadUrl => Get("DownloadUrl", Url("download"));
        // 离线编辑器资源目录（官网客户端的编辑器网页），缺省 %LOCALAPPDATA%\SyraBex\offline
        public static string OfflineAssetsDir => Get("OfflineAssetsDir", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "offline"));
        public static string HelpCenterUrl => Get("HelpCenterUrl", Url("help"));
        public static string SupportUrl => Get("SupportUrl", Url("support"));
        public static string ContactUrl => Get("ContactUrl", Url("contact"));
        public static string AboutUrl => Get("AboutUrl", Url("about"));
        public static string OrgHomeUrl => Get("OrgHomeUrl", Url("org/home"));

        // ─── 选区对话框配置 ───────────────────────────────────────
        // 开关、最大字符数，以及各图类对应的 AI 入口地址（带 utm_source）。
        public static bool SelectionDialogEnabled => Get("SelectionDialog.Enabled", "true") != "false";
        public static int SelectionDialogMaxChars => GetInt("SelectionDialog.MaxChars", 5000);
        /// <summary>
        /// Each Selection*Url default differs only in its utm_source query value, and each key can
        /// be overridden separately.
        /// </summary>
        public static string SelectionMindUrl => Get("SelectionDialog.MindUrl",
            "https://www.syrabex.com/ai?utm_source=mind");
        public static string SelectionFlowUrl => Get("SelectionDialog.FlowUrl",
            "https://www.syrabex.com/ai?utm_source=flow");
        public static string SelectionInfoUrl => Get("SelectionDialog.InfoUrl",
            "https://www.syrabex.com/ai?utm_source=infographic");
        public static string SelectionArchUrl => Get("SelectionDialog.ArchUrl",
            "https://www.syrabex.com/ai?utm_source=architecture");
        public static string SelectionSwimlaneUrl => Get("SelectionDialog.SwimlaneUrl",
            "https://www.syrabex.com/ai?utm_source=swimlane");
        public static string SelectionSequenceUrl => Get("SelectionDialog.SequenceUrl",
            "https://www.syrabex.com/ai?utm_source=MermaidSequence");
        public static string SelectionErUrl => Get("SelectionDialog.ErUrl",
            "https://www.syrabex.com/ai?utm_source=erDiagram");

        // ─── 联系客服配置 ─────────────────────────────────────────
        // 联系客服弹窗的标题、尺寸、二维码资源名和扫码引导文案可配置。
        public static string ContactDialogTitle => Get("ContactDialog.Title", "联系客服");
        /// <summary>
        /// Width and height fall back independently, so one unparsable value does not reset the
        /// other.
        /// </summary>
        public static int ContactDialogWidth => GetInt("ContactDialog.Width", 260);
        public static int ContactDialogHeight => GetInt("ContactDialog.Height", 300);
        public static string ContactDialogQrResource => Get("ContactDialog.QrResource", "SyraBex.Shared.ContactImages.qr_contact.png");
        public static string ContactDialogQrTipText => Get("ContactDialog.QrTipText", "扫码咨询");

        // ─── 居中弹窗配置 ───────────────────────────────────────────
        // 逻辑尺寸（320×400）、屏幕占比与遮罩不透明度。
        public static int DialogDefaultLogicalWidth => GetInt("Dialog.DefaultLogicalWidth", 320);
        public static int DialogDefaultLogicalHeight => GetInt("Dialog.DefaultLogicalHeight", 400);
        /// <summary>
        /// No range check is done here, so a configured ratio or opacity outside 0 to 1 is passed
        /// through unchanged.
        /// </summary>
        public static double DialogScreenRatio => GetDouble("Dialog.ScreenRatio", 0.85);
        public static double DialogMaskOpacity => GetDouble("Dialog.MaskOpacity", 0.65);

        // ─── 侧边栏模态窗口配置 ─────────────────────────────────────
        // 与 DialogDefaultLogicalWidth/Height 独立的模态窗口尺寸。
        public static int DialogSideBarModalWidth => GetInt("Dialog.SideBarModalWidth", 840);
        public static int DialogSideBarModalHeight => GetInt("Dialog.SideBarModalHeight", 670);

        // ─── 升级提示抑制间隔（天） ──────────────────────────────────
        public static int UpgradeHintSuppressIntervalDays => GetInt("UpgradeHint.SuppressIntervalDays", 7);

        // WebView 右键菜单默认禁用；DevToolsUnlocked 成立时放开。
        public static bool DisableWebViewContextMenu
        {
            // Not configured directly: the context menu is disabled exactly when DevToolsUnlocked
            // is false.
            get { return !DevToolsUnlocked; }
        }

        /// <summary>强制升级跳过标记文件的路径。</summary>
        public static string ForceUpdateBypassFlagPath
        {
            get
            {
                var dataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Only builds the path; nothing in this class reads or writes that file.
                return System.IO.Path.Combine(dataDir, "SyraBex", "forceupdate_bypass.flag");
            }
        }

        /// <summary>始终返回 false（不跳过升级）。</summary>
        public static bool GetForceUpdateBypass()
        {
            return false;
        }

        /// <summary>不做任何处理。</summary>
        public static void SetForceUpdateBypass(bool enabled) { }

        /// <summary>
        /// In-memory flags that start false; they are not stored anywhere and reset when the
        /// process restarts.
        /// </summary>
        private static bool _nativeImportEnabled;
        private static bool _externalNavGuardDisabled;
        private static bool _debugDevToolsEnabled;

        /// <summary>原生嵌入式导入按钮是否启用</summary>
        public static bool GetNativeImportEnabled() => _nativeImportEnabled;

        public static void SetNativeImportEnabled(bool enabled)
        {
            _nativeImportEnabled = enabled;
        }

        public static bool GetExternalNavGuardDisabled()
        {
            return _externalNavGuardDisabled;
        }

        public static void SetExternalNavGuardDisabled(bool disabled)
        {
            _externalNavGuardDisabled = disabled;
        }

        public static bool GetDebugDevToolsEnabled()
        {
            return _debugDevToolsEnabled;
        }

        public static void SetDebugDevToolsEnabled(bool enabled)
        {
            _debugDevToolsEnabled = enabled;
        }

        public static bool DevToolsUnlocked
        {
            get
            {
                // 配置 WebView.DisableContextMenu=false 或开发者开关打开时解锁。
                var configOverride = Get("WebView.DisableContextMenu", "true") == "false";
                // Either source unlocks: the config override, which needs the exact lowercase text
                // 'false', or the runtime switch set through SetDebugDevToolsEnabled.
                var devToolsSwitchOn = GetDebugDevToolsEnabled();
                return configOverride || devToolsSwitchOn;
            }
        }

        // ─── HTTP 代理策略（Http.ProxyMode），缺省为 "auto" ──────────────
        public static string HttpProxyMode
        {
            get
            {
                var mode = Get("Http.ProxyMode", "auto");
                return string.IsNullOrEmpty(mode) ? "auto" : mode;
            }
        }

        /// <summary>
        /// Returned as a string; the default applies only when the key is missing or empty.
        /// </summary>
        public static string LatestVersion => Get("LatestVersion", "9999.0.0.0");

        /// <summary>
        /// 确保各项本地数据目录存在
        /// </summary>
        public static void EnsureLocalDirs()
        {
            try
            {
                // Creates the same backups subfolders that BackupStore uses under its primary
                // root, plus Downloads; folders that already exist are left as they are, and any
                // failure is swallowed.
                var dataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var root = Path.Combine(dataDir, "SyraBex");
                Directory.CreateDirectory(root);
                Directory.CreateDirectory(Path.Combine(root, "data", "backups", "docs"));
                Directory.CreateDirectory(Path.Combine(root, "data", "backups", "visio"));
                Directory.CreateDirectory(Path.Combine(root, "data", "backups", "pos"));
                Directory.CreateDirectory(Path.Combine(root, "Downloads"));
            }
            catch { }
        }
    }
}
