/*
 * Opens WebView2-backed dialog windows and keeps at most one live window per mutex category. Show
 * turns a DialogOptions into a ModalWebViewForm. It first checks the category registry
 * (_categoryForms and _categoryUrls under _categoryLock) to reuse, close or confirm-close an
 * existing window. It then sizes and centres the form on the screen under the anchor or cursor,
 * and in the Load handler awaits Host's shared environment, wires resource, window, message and
 * navigation handlers, and navigates. Host must be assigned before Show runs. Diagnostics are
 * appended to text logs under the local application data folder, and write failures are ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared;

namespace SyraBex.Shared
{
    /// <summary>
    /// 承载一个 WebView2 窗口对话框的统一管线：创建 → 共享 CoreWebView2Environment → 绑定 →
    /// 原生边框/无边框圆角 → 页面配置 → 导航。
    /// </summary>
    public static class WebViewDialog
    {
        // 缩略图请求排错日志：req 拦截 → thumb200 redirect
        private static readonly string ThumbLogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyraBex", "thumb_debug.log");
        /// <summary>
        /// Appends one line to the thumbnail log. The folder is created on every call, so a deleted
        /// folder comes back. Every IO error is swallowed, so a log failure can't break the
        /// resource-request handler that calls this.
        /// </summary>
        internal static void LogThumb(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ThumbLogFile));
                // Timestamp is time of day only, to the millisecond, with no date part, for
                // example "14:03:07.512 req: ...".
                File.AppendAllText(ThumbLogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            }
            catch { }
        }

        // 互斥型弹窗窗口登记表。同 category 再触发时，旧窗体已存活且 url 字面一致 → 置顶；
        // url 字面不同 → 关闭旧窗口再开新窗口。非互斥（MutexCategory.None）不维护。
        private static readonly Dictionary<MutexCategory, Form> _categoryForms = new Dictionary<MutexCategory, Form>();
        /// <summary>
        /// URL stored next to each registered form; a null URL is stored as "". Show compares it
        /// case-insensitively with the new URL to choose between reusing and replacing the window.
        /// </summary>
        private static readonly Dictionary<MutexCategory, string> _categoryUrls = new Dictionary<MutexCategory, string>();
        /// <summary>
        /// One lock guards both dictionaries, because a form and its URL are read and updated
        /// together.
        /// </summary>
        private static readonly object _categoryLock = new object();

        /// <summary>
        /// Display names used in the close-confirmation prompt and as the analytics category.
        /// Categories not listed here, such as UserMismatch, IconLibrary, General and Other, fall
        /// back to the enum name in GetCategoryDisplayName.
        /// </summary>
        private static readonly Dictionary<MutexCategory, string> _categoryNames = new Dictionary<MutexCategory, string>
        {
            { MutexCategory.Login, "登录" },
            { MutexCategory.Container, "SyraBex 工作区" },
            { MutexCategory.MemberPrivilege, "会员权益" },
            { MutexCategory.Help, "帮助" },
            { MutexCategory.AIDictionary, "AI划词" },
            { MutexCategory.ContactSupport, "联系客服" },
            { MutexCategory.About, "关于" },
            { MutexCategory.AccountCenter, "账户中心" },
            { MutexCategory.TeamPicker, "选择团队" },
            { MutexCategory.Import, "导入" },
            { MutexCategory.CloseConfirm, "关闭编辑器" },
            { MutexCategory.EditableGraphicConfirm, "可编辑图形" },
            { MutexCategory.TemplateLibrary, "绘图工作台" },
            { MutexCategory.TemplateView, "模板详情" },
            { MutexCategory.Download, "下载完成" },
            { MutexCategory.Tool, "文档工具" },
            { MutexCategory.WorkbenchEditor, "编辑器" },
            { MutexCategory.PaymentRecords, "交易记录" },
            { MutexCategory.MarkdownWordHint, "插入提示" },
            { MutexCategory.LeaveConfirm, "即将离开 SyraBex" },
            { MutexCategory.SaveChangesConfirm, "保存更改" },
            { MutexCategory.SettingsSection, "设置" },
            { MutexCategory.EmbeddedLocalFallbackHint, "编辑提示" },
        };

        /// <summary>
        /// Returns the mapped name, or the enum member name when unmapped; for example IconLibrary
        /// yields "IconLibrary". Normal has the same value as Container, so it gets Container's
        /// name.
        /// </summary>
        private static string GetCategoryDisplayName(MutexCategory category)
        {
            if (_categoryNames.TryGetValue(category, out var name))
                return name;
            return category.ToString();
        }

        /// <summary>
        /// True only when a non-null, non-disposed form is registered. None is never registered, so
        /// it returns false without taking the lock.
        /// </summary>
        private static bool HasCategoryForm(MutexCategory category)
        {
            if (category == MutexCategory.None) return false;
            lock (_categoryLock)
            {
                return _categoryForms.TryGetValue(category, out var f) && f != null && !f.IsDisposed;
            }
        }

        /// <summary>
        /// Closes the registered form and clears its slot. A form owned by another thread gets
        /// Close posted through BeginInvoke, so this call does not wait for the close. Exceptions
        /// from Close are swallowed.
        /// </summary>
        private static void CloseCategoryForm(MutexCategory category)
        {
            if (category == MutexCategory.None) return;
            lock (_categoryLock)
            {
                if (_categoryForms.TryGetValue(category, out var existing)
                    && existing != null && !existing.IsDisposed)
                {
                    if (existing.InvokeRequired)
                    {
                        existing.BeginInvoke((Action)(() => { try { existing.Close(); } catch { } }));
                    }
                    else
                    {
                        try { existing.Close(); } catch { }
                    }
                }
                // The slot is removed even when the stored form was already disposed, so a stale
                // entry doesn't linger.
                _categoryForms.Remove(category);
            }
        }

        /// <summary>确认并关闭指定分类的已有窗口：编辑器页面需用户确认，其余直接关闭。用于在打开新窗口之前调用。</summary>
        public static bool ConfirmAndCloseCategoryForm(MutexCategory category, string newDialogTitle = null)
        {
            // Returns true when the caller may go on opening its window. The form and URL are read
            // under the lock, but the MessageBox is shown after the lock is released, so a pending
            // prompt never blocks other registry calls.
            if (category == MutexCategory.None) return true;

            Form existingForm = null;
            string existingUrl = null;
            lock (_categoryLock)
            {
                _categoryForms.TryGetValue(category, out existingForm);
                _categoryUrls.TryGetValue(category, out existingUrl);
            }

            // No live window means nothing to confirm.
            if (existingForm == null || existingForm.IsDisposed) return true;

            // Only editor pages get a prompt. Every other page is closed silently, including a
            // window registered with an empty or missing URL, because IsEditorUrl returns false
            // for those.
            if (!IsEditorUrl(existingUrl))
            {
                CloseCategoryForm(category);
                return true;
            }

            var existingDisplayName = GetCategoryDisplayName(category);
            string confirmMessage;
            // With no new title the prompt names only the existing window. With newDialogTitle
            // "导入" it also names the dialog about to open.
            if (string.IsNullOrEmpty(newDialogTitle))
            {
                confirmMessage = $"检测到已打开一个「{existingDisplayName}」窗口，是否关闭当前窗口并继续？";
            }
            else
            {
                confirmMessage = $"检测到已打开一个「{existingDisplayName}」窗口，是否关闭当前窗口并打开「{newDialogTitle}」？";
            }

            var result = MessageBox.Show(confirmMessage, "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer other than Yes counts as refusal: the old window is raised and the caller
            // must abort.
            if (result != DialogResult.Yes)
            {
                BringToFrontCategoryForm(category);
                return false;
            }
            CloseCategoryForm(category);
            return true;
        }

        private static bool IsEditorUrl(string url)
        {
            // Null or empty URLs are never editors. Otherwise the result is true when either of
            // the two WebViewHostBase URL checks matches.
            if (string.IsNullOrEmpty(url)) return false;
            return WebViewHostBase.IsNativeEditorUrl(url) || WebViewHostBase.IsTmpEditorUrl(url);
        }

        /// <summary>将已存在的分类窗口置顶 + 激活，保留原位置（不移动）。</summary>
        public static void BringToFrontCategoryForm(MutexCategory category)
        {
            // The lookup happens under the lock, but the window calls happen outside it. Work is
            // marshalled to the form's own thread when needed. The outer catch covers failures of
            // a BeginInvoke on a form whose handle is gone.
            if (category == MutexCategory.None) return;
            Form form = null;
            lock (_categoryLock)
            {
                _categoryForms.TryGetValue(category, out form);
            }
            if (form == null || form.IsDisposed) return;
            try
            {
                if (form.InvokeRequired)
                {
                    form.BeginInvoke((Action)(() => BringFormToFrontCore(form)));
                }
                else
                {
                    BringFormToFrontCore(form);
                }
            }
            catch { }
        }

        /// <summary>两阶段置顶（Activate + 临时 TopMost 切换）+ 最小化还原，保留现有位置。</summary>
        private static void BringFormToFrontCore(Form form)
        {
            // Flipping TopMost on and off lifts the window above others without leaving it
            // topmost. Activate in between gives it focus. Location is never touched, so a
            // minimised window comes back where it was.
            try
            {
                form.TopMost = true;
                form.Activate();
                form.TopMost = false;
                if (form.WindowState == FormWindowState.Minimized)
                {
                    form.WindowState = FormWindowState.Normal;
                }
            }
            catch { }
        }

        /// <summary>
        /// 外部对话框用于登记分类窗口，确保 CloseByCategory / HasCategoryForm 可用。
        /// </summary>
        public static void RegisterCategoryForm(MutexCategory category, Form form, string url = null, Action onFormClosed = null)
        {
            // Calls with None or a null form do nothing, so non-mutex dialogs never enter the
            // registry.
            if (category == MutexCategory.None || form == null) return;
            lock (_categoryLock)
            {
                // A different live form already in this slot is closed; it is posted to its own
                // thread if needed. Passing the same form again only refreshes its URL.
                if (_categoryForms.TryGetValue(category, out var existing)
                    && existing != null && !existing.IsDisposed
                    && !ReferenceEquals(existing, form))
                {
                    if (existing.InvokeRequired)
                    {
                        existing.BeginInvoke((Action)(() => { try { existing.Close(); } catch { } }));
                    }
                    else
                    {
                        try { existing.Close(); } catch { }
                    }
                }
                // The new form takes the slot before the old one has actually closed. A null URL
                // becomes "", which Show treats as "no URL registered".
                _categoryForms[category] = form;
                _categoryUrls[category] = url ?? "";
            }
            // On close, onFormClosed runs first. The slot is then cleared only if it still holds
            // this form. Example: A is registered, B replaces it, then A's close finishes; A's
            // handler sees B in the slot and leaves it.
            form.FormClosed += (s, e) =>
            {
                try { onFormClosed?.Invoke(); } catch { }
                lock (_categoryLock)
                {
                    if (_categoryForms.TryGetValue(category, out var r) && ReferenceEquals(r, form))
                    {
                        _categoryForms.Remove(category);
                        _categoryUrls.Remove(category);
                    }
                }
            };
        }

        /// <summary>获取指定分类已注册且未销毁的窗口；不存在则返回 null。</summary>
        public static System.Windows.Forms.Form GetCategoryForm(MutexCategory category)
        {
            // None has no slot.
            if (category == MutexCategory.None) return null;
            lock (_categoryLock)
            {
                _categoryForms.TryGetValue(category, out var f);
                // A disposed form whose entry has not been removed yet is reported as absent.
                return (f != null && !f.IsDisposed) ? f : null;
            }
        }

        /// <summary>外部对话框在窗口关闭时调用，移除登记表条目，确保互斥关系随窗口生命周期结束而解除。</summary>
        public static void UnregisterCategoryForm(System.Windows.Forms.Form form)
        {
            if (form == null) return;
            lock (_categoryLock)
            {
                // Keys are collected first because a Dictionary can't be changed while it is being
                // enumerated. Every category that points at this form is cleared, covering a form
                // registered under several categories.
                var keysToRemove = new System.Collections.Generic.List<MutexCategory>();
                foreach (var kv in _categoryForms)
                {
                    if (ReferenceEquals(kv.Value, form))
                        keysToRemove.Add(kv.Key);
                }
                foreach (var key in keysToRemove)
                {
                    _categoryForms.Remove(key);
                    _categoryUrls.Remove(key);
                }
            }
        }

        /// <summary>关闭指定分类登记表中的窗口（无条件关闭，不弹确认），用于外部对话框需要强制替换前调用。</summary>
        public static void CloseByCategory(MutexCategory category)
        {
            // Unlike CloseCategoryForm, this leaves the slot in place. For forms registered
            // through RegisterCategoryForm, the FormClosed handler clears it once the close
            // completes.
            if (category == MutexCategory.None) return;
            lock (_categoryLock)
            {
                if (_categoryForms.TryGetValue(category, out var form)
                    && form != null && !form.IsDisposed)
                {
                    if (form.InvokeRequired)
                    {
                        form.BeginInvoke((Action)(() => { try { form.Close(); } catch { } }));
                        // Cross-thread closes are only posted; the return just leaves the lock.
                        return;
                    }
                    try { form.Close(); } catch { }
                }
            }
        }

        // 进程标记 p<pid>/<进程名>，用于在诊断日志中区分进程
        private static readonly string ProcTag = BuildProcTag();
        /// <summary>
        /// Built once, when the static field initialises. Process id 4120 named "host" gives
        /// "p4120/host"; any failure gives "p?".
        /// </summary>
        private static string BuildProcTag()
        {
            try
            {
                var p = Process.GetCurrentProcess();
                return "p" + p.Id + "/" + p.ProcessName;
            }
            catch { return "p?"; }
        }

        // 诊断日志（AppData\Local\SyraBex\webview_dialog.log）

        internal static void DiagLog(string msg)
        {
            // Each line reads: date and time to the millisecond | process tag | "t" plus managed
            // thread id | message. UTF-8 is set explicitly because many messages contain Chinese
            // text. All IO errors are swallowed.
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex");
                try { Directory.CreateDirectory(dir); } catch { }
                File.AppendAllText(Path.Combine(dir, "webview_dialog.log"),
                    $"{DateTime.Now:yyyy/M/d HH:mm:ss.fff} | {ProcTag} t{System.Threading.Thread.CurrentThread.ManagedThreadId} | {msg}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>注入平台级 WebView2 宿主实现。必须在首次 Show 之前赋值。</summary>
        public static IWebViewHost Host { get; set; }

        /// <summary>
        /// Only two behaviours exist: FixedLogical scales LogicalSize by DPI, and RatioOfScreen
        /// takes a share of the working area.
        /// </summary>
        public enum DialogSizeMode
        {
            /// <summary>逻辑像素 → × (DPI/96) 换为设备像素。</summary>
            FixedLogical,
            /// <summary>按屏幕可用区域比例（0~1）。</summary>
            RatioOfScreen,
            /// <summary>
            /// Auto and Fixed share FixedLogical's value, so ApplySizeAndCenter treats all three
            /// the same way.
            /// </summary>
            Auto = FixedLogical,
            Fixed = FixedLogical,
        }

        /// <summary>互斥分类。同一分类（非 None）同时只保留一个窗口。</summary>
        public enum MutexCategory
        {
            None = 0,                // 非互斥
            Login = 1,               // 登录
            Container = 2,           // 工作区容器
            MemberPrivilege = 3,     // 会员权益
            Help = 4,                // 帮助
            AIDictionary = 5,        // AI划词
            ContactSupport = 6,      // 联系客服
            About = 7,               // 关于
            AccountCenter = 8,       // 账户中心
            TeamPicker = 9,          // 选择团队
            Import = 10,             // 导入
            WpsConfirm = 11,         // WPS 确认
            CloseConfirm = 12,       // 关闭编辑器确认
            EditableGraphicConfirm = 13, // 可编辑图形确认
            UserMismatch = 14,       // 账户不一致提示
            IconLibrary = 15,        // 图标库
            TemplateLibrary = 16,      // 绘图工作台模板库
            TemplateView = 17,        // 模板详情
            Download = 18,            // 下载完成提示
            Tool = 19,                // 文档工具
            WorkbenchEditor = 20,     // 工作台编辑器
            PaymentRecords = 21,      // 交易记录
            MarkdownWordHint = 22,    // Markdown 插入 Word 提示
            LeaveConfirm = 23,        // 即将离开确认
            SaveChangesConfirm = 24,  // 保存更改确认
            SettingsSection = 25,     // 设置
            EmbeddedLocalFallbackHint = 26, // 嵌入式编辑器本地 URL 回退提示
            General = 27,             // 通用提示（关闭程序、改名）
            Other = 28,               // 其他
            /// <summary>
            /// Normal shares Container's value, so both names use the same registry slot, display
            /// name and window.
            /// </summary>
            Normal = Container,       // 缺省（同 Container）
        }

        /// <summary>
        /// Bit flags combined with |; Show tests each bit with &amp;. All = 7 = Minimize | Maximize
        /// | Close. ShowCloseButton is another name for Close.
        /// </summary>
        [Flags]
        public enum TitleBarButtons
        {
            None = 0,
            Minimize = 1,
            Maximize = 2,
            Close = 4,
            All = 7,
            ShowCloseButton = Close,
        }

        /// <summary>
        /// Options read by Show and by the form's event handlers. The handlers keep a reference to
        /// this same instance and read its properties when they fire, not when Show is called.
        /// </summary>
        public sealed class DialogOptions
        {
            /// <summary>互斥分类。同一分类在打开前会先确认关闭已有实例。</summary>
            public MutexCategory Category { get; set; } = MutexCategory.None;

            /// <summary>true→ShowDialog 模态显示；false→Show 非模态显示。</summary>
            public bool Modal { get; set; } = true;

            /// <summary>置顶。默认值=是否模态，若显式给值则覆盖。</summary>
            public bool? TopMost { get; set; } = null;

            /// <summary>lock_size=true → 禁止用户调整大小。</summary>
            public bool LockSize { get; set; } = false;

            /// <summary>白色原生标题栏。</summary>
            public bool WhiteTitleBar { get; set; } = false;

            /// <summary>自定义原生标题栏背景色；与 <see cref="WhiteTitleBar"/> 同时存在时本色优先。</summary>
            public Color? TitleBarColor { get; set; } = null;

            /// <summary>统计来源标识，随打开事件上报。</summary>
            public string Source { get; set; }

            /// <summary>是否显示原生标题栏；false→无边框圆角窗体。</summary>
            public bool ShowTitleBar { get; set; } = true;

            /// <summary>最小化/最大化/关闭按钮的显示控制。</summary>
            public TitleBarButtons TitleBarButtons { get; set; } = TitleBarButtons.Close;

            /// <summary>无标题栏但保留原生边框（仅在可调整大小的窗体上生效）。</summary>
            public bool CaptionlessNativeBorder { get; set; } = false;

            /// <summary>弹窗窗口标题。缺省空。</summary>
            public string Title { get; set; } = string.Empty;

            // ----- 自动定位与大小（优先级：ClientSizeOverride > SizeMode） -----
            /// <summary>尺寸计算模式。</summary>
            public DialogSizeMode SizeMode { get; set; } = DialogSizeMode.FixedLogical;
            /// <summary>逻辑大小（供 FixedLogical 使用）；默认来自 Config.DialogDefault*。</summary>
            public Size LogicalSize { get; set; } = new Size(Config.DialogDefaultLogicalWidth, Config.DialogDefaultLogicalHeight);
            /// <summary>客户区大小（物理，设备像素）；给定则直接生效，无需推导。优先级最高。缺省=null。</summary>
            public Size? ClientSizeOverride { get; set; } = null;
            /// <summary>屏占比（供 RatioOfScreen 使用）；默认来自 Config.DialogScreenRatio。</summary>
            public double ScreenRatio { get; set; } = Config.DialogScreenRatio;
            /// <summary>锚点（物理屏幕坐标，设备像素），用于选择目标屏；缺省=指针当前处。</summary>
            public Point? AnchorPoint { get; set; } = null;

            // ----- 页面内容 -----
            /// <summary>首次导航到的 URL（优先级：URL > HTML 二选一；Url 非空时忽略 Html）。</summary>
            public string Url { get; set; } = null;
            /// <summary>URL 为空时用的页面 HTML。</summary>
            public string Html { get; set; } = null;
            /// <summary>文档创建时注入的脚本。</summary>
            public string InjectScript { get; set; } = null;

            // ----- 关联回调 -----
            /// <summary>导航完成回调（成功=true, 失败=false）。</summary>
            public Action<WebView2, bool> OnNavigationCompleted { get; set; }
            /// <summary>顶层导航开始回调（Url）。</summary>
            public Action<WebView2, string> OnNavigationStarting { get; set; }
            /// <summary>可否决顶层导航：返回 true 则取消本次导航（NavigationStarting 时触发）。</summary>
            public Func<WebView2, CoreWebView2NavigationStartingEventArgs, bool> OnNavigationStartingCancellable { get; set; }
            /// <summary>WebView2 初始化完成回调。</summary>
            public Action<WebView2> OnWebViewReady { get; set; }
            /// <summary>window.open/target=_blank 被宿主拦截时的回调。</summary>
            public Action<string> OnNewWindowRequested { get; set; }

            /// <summary>
            /// When true, WindowOpenPatchScript is not added to the documents the dialog creates.
            /// </summary>
            public bool DisableWindowOpenPatch { get; set; } = false;
            /// <summary>
            /// When true, the Load handler prepares the WebView but does not navigate; the caller
            /// must navigate itself, for example from OnWebViewReady.
            /// </summary>
            public bool DeferNavigation { get; set; } = false;

            /// <summary>
            /// Invoked right after the form is constructed, before border style, size and position
            /// are applied; exceptions are swallowed.
            /// </summary>
            public Action<Form> OnFormCreated { get; set; }
            /// <summary>
            /// Runs when the form closes. With a category it goes through the registry's FormClosed
            /// handler; otherwise Show attaches it directly.
            /// </summary>
            public Action OnFormClosed { get; set; }
            /// <summary>
            /// Show only stores this form in the dialog's Tag.
            /// </summary>
            public Form LinkedCloseForm { get; set; }
            /// <summary>
            /// Called after the border setup but before sizing and before the WebView core exists,
            /// so the WebView can't navigate yet.
            /// </summary>
            public Action<Form, WebView2, Panel> OnDialogContentReady { get; set; }
            /// <summary>
            /// Receives raw JSON for every message that the built-in whitescreen and close markers
            /// did not consume.
            /// </summary>
            public Action<WebView2, string> OnWebMessageReceived { get; set; }

            /// <summary>
            /// The object is exposed to page script only when both the name and the object are set.
            /// </summary>
            public (string name, object obj) HostObject { get; set; } = (null, null);

            // ----- 页面浏览/调试配置 -----
            public bool DisableContextMenu { get; set; } = true;
            /// <summary>
            /// Decides whether a NewWindowRequested handler is attached at all. If this is false
            /// and OnNewWindowRequested is null, WebView2's own new-window behaviour applies.
            /// </summary>
            public bool OpenNewWindowInBrowser { get; set; } = true;
            /// <summary>
            /// Controls confirmation of external URLs in top-level navigation, frame navigation and
            /// new-window requests.
            /// </summary>
            public bool GuardExternalNav { get; set; } = true;

            /// <summary>本地卡片图片资源目录。</summary>
            public string ResourceDirectory { get; set; } = null;
            // ----- 阴影遮罩 -----
            /// <summary>是否在弹窗下方显示半透明遮罩层；默认 true。</summary>
            public bool Mask { get; set; } = true;
            /// <summary>遮罩透明度（0~1）。</summary>
            public double MaskOpacity { get; set; } = Config.DialogMaskOpacity;
            /// <summary>遮罩自定义范围（物理像素）；null=用选区屏幕。</summary>
            public Rectangle? MaskBounds { get; set; } = null;
            /// <summary>非模态时点击遮罩自动关闭弹窗；默认 true。设为 false 则点遮罩无反应。</summary>
            public bool MaskClickToClose { get; set; } = true;
        }

        /// <summary>
        /// Clips the form to a rounded rectangle over its client area. The radius is capped at half
        /// the smaller side: radius 16 on a 300x20 client gives r = 10. Sizes below 2 pixels are
        /// skipped.
        /// </summary>
        private static void ApplyRoundedRegion(Form form, int radius)
        {
            try
            {
                if (form == null || form.IsDisposed) return;
                int w = form.ClientSize.Width;
                int h = form.ClientSize.Height;
                if (w < 2 || h < 2) return;

                int r = Math.Min(radius, Math.Min(w, h) / 2);
                var path = new System.Drawing.Drawing2D.GraphicsPath();
                // Each corner arc is drawn in a 2r square. Start angles 180, 270, 0 and 90, each
                // sweeping 90 degrees, trace the corners clockwise from the top left.
                path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                path.AddArc(w - r * 2, 0, r * 2, r * 2, 270, 90);
                path.AddArc(w - r * 2, h - r * 2, r * 2, r * 2, 0, 90);
                path.AddArc(0, h - r * 2, r * 2, r * 2, 90, 90);
                path.CloseFigure();
                form.Region = new Region(path);
            }
            catch { }
        }

        /// <summary>容器页按宿主给出的专用 UA 设置（弹窗与客户端页签共用）。</summary>
        public static void ApplyContainerPageUserAgent(CoreWebView2 core, string url)
        {
            try
            {
                // Only hosts that implement IContainerPageUaHost take part. The host gets the URL
                // and the current UA, and the UA changes only if it returns a different, non-empty
                // string.
                var host = Host as IContainerPageUaHost;
                if (host == null || core == null) return;

                var prev = core.Settings.UserAgent;
                var next = host.UserAgentForContainerPage(url, prev);
                if (!string.IsNullOrEmpty(next) && next != prev)
                    core.Settings.UserAgent = next;
            }
            catch { }
        }

        private static void TryOpen(string uri)
        {
            // Failures to start the URI are swallowed, so an unusable address does nothing.
            try { Process.Start(uri); } catch { }
        }

        /// <summary>按选项打开新窗口请求的地址：外链经确认，其余交由系统默认方式打开。</summary>
        public static void FallbackNewWindow(DialogOptions opt, string uri, IWin32Window owner)
        {
            // Does nothing when opening in the browser is off or the URI is empty. With the guard
            // on, external URLs go through ExternalNav confirmation with the given owner;
            // everything else opens directly.
            if (opt == null || !opt.OpenNewWindowInBrowser || string.IsNullOrEmpty(uri)) return;
            try
            {
                if (opt.GuardExternalNav && ExternalNav.IsExternalUrl(uri))
                    ExternalNav.ConfirmExternalNav(uri, owner);
                else
                    TryOpen(uri);
            }
            catch { }
        }

        /// <summary>读取本地卡片图片：资源目录 → 登录头像缓存 → 程序集内嵌资源。</summary>
        private static byte[] ReadResource(DialogOptions opt, string name)
        {
            // Sources are tried in order: ResourceDirectory, then the login avatar file for the
            // avatar name, then the embedded resource. A null return makes the request handler
            // answer 404.
            if (!string.IsNullOrEmpty(opt.ResourceDirectory))
            {
                var path = ResolveResourcePath(opt.ResourceDirectory, name);
                if (path != null && File.Exists(path))
                    return File.ReadAllBytes(path);
            }
            // "avatar_cache.png", matched without regard to case, is served from the current login
            // avatar file when the resource directory doesn't provide it.
            if (string.Equals(name, "avatar_cache.png", StringComparison.OrdinalIgnoreCase)
                && WebViewHost.Current != null
                && !string.IsNullOrEmpty(WebViewHost.Current.LoginAvatarImageFile)
                && File.Exists(WebViewHost.Current.LoginAvatarImageFile))
            {
                return File.ReadAllBytes(WebViewHost.Current.LoginAvatarImageFile);
            }
            try
            {
                // The embedded resource name is the fixed prefix followed directly by the
                // requested file name.
                using (var stream = typeof(ScriptBridge).Assembly.GetManifestResourceStream("SyraBex.Shared.AccountCardImages." + name))
                {
                    if (stream != null)
                    {
                        var bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        return bytes;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>将资源名解析为资源目录内的完整路径；落在目录之外或无法解析时返回 null。</summary>
        private static string ResolveResourcePath(string directory, string name)
        {
            try
            {
                // A trailing separator is added so the prefix check matches whole folder names.
                // With base "C:\res\", the path "C:\res2\a.png" is rejected, and a name like
                // "..\x.png" resolves outside the folder and returns null.
                var baseDir = Path.GetFullPath(directory);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDir += Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(Path.Combine(baseDir, name));
                // Paths are compared without regard to case, the same way Windows compares file
                // paths.
                return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch { return null; }
        }

        private static void ApplySizeAndCenter(ModalWebViewForm form, DialogOptions opt, Screen clickScreen)
        {
            // 设备像素 = 逻辑 px × (dpiX/96)
            float dpi;
            // DPI comes from a Graphics object on the form's handle. A failure or a non-positive
            // value falls back to 96, which gives scale 1.
            try
            {
                using (var g = form.CreateGraphics())
                    dpi = g.DpiX;
            }
            catch { dpi = 96f; }
            if (dpi <= 0) dpi = 96f;
            float scale = dpi / 96f;

            // 1) 尺寸按优先级选源
            if (opt.ClientSizeOverride.HasValue)
            {
                // Used exactly as given, in device pixels, with no DPI scaling.
                form.ClientSize = opt.ClientSizeOverride.Value;
            }
            else if (opt.SizeMode == DialogSizeMode.FixedLogical)
            {
                // Example: a logical size of 800x600 at 144 DPI gives scale 1.5, so the client
                // area is 1200x900.
                form.ClientSize = new Size(
                    (int)Math.Round(opt.LogicalSize.Width * scale),
                    (int)Math.Round(opt.LogicalSize.Height * scale));
            }
            else
            {
                // A ratio outside (0, 1] becomes 0.85. Example: a 1920x1040 working area at 0.85
                // gives a 1632x884 client area.
                double r = (opt.ScreenRatio > 0 && opt.ScreenRatio <= 1) ? opt.ScreenRatio : 0.85;
                form.ClientSize = new Size(
                    (int)Math.Round(clickScreen.WorkingArea.Width * r),
                    (int)Math.Round(clickScreen.WorkingArea.Height * r));
            }

            // 2) 上限钳制：保证不超过当前选区工作区的 95%，避免在小屏场景被裁切（无条件兜底，不依赖 LockSize）
            var wa = clickScreen.WorkingArea;
            // Example: a 1366x728 working area gives limits of 1297x691, so a 1200x900 client
            // becomes 1200x691. Each side is clamped on its own, so the aspect ratio can change.
            int maxW = (int)(wa.Width * 0.95);
            int maxH = (int)(wa.Height * 0.95);
            if (form.ClientSize.Width > maxW || form.ClientSize.Height > maxH)
            {
                form.ClientSize = new Size(
                    Math.Min(form.ClientSize.Width, maxW),
                    Math.Min(form.ClientSize.Height, maxH));
            }

            // 3) 居中选区工作区。
            form.Location = new Point(
                clickScreen.WorkingArea.X + (clickScreen.WorkingArea.Width - form.Width) / 2,
                clickScreen.WorkingArea.Y + (clickScreen.WorkingArea.Height - form.Height) / 2);
        }

        /// <summary>
        /// The HRESULT it returns is discarded by the caller.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        /// <summary>
        /// Attribute id for the caption colour, which takes a 4-byte colour value.
        /// </summary>
        private const int DWMWA_CAPTION_COLOR = 35; // Windows 11

        private static void SetTitleBarColor(ModalWebViewForm form, Color color)
        {
            try
            {
                // The colour uses COLORREF layout 0x00BBGGRR, with red in the low byte. Example:
                // R=255, G=32, B=64 packs to 0x004020FF. Reading form.Handle creates the window
                // handle if it doesn't exist yet.
                int rgb = color.B << 16 | color.G << 8 | color.R;
                DwmSetWindowAttribute(form.Handle, DWMWA_CAPTION_COLOR, ref rgb, 4);
            }
            catch { }
        }

        /// <summary>一次调用：按 opt 创建窗口、初始化 WebView2 并导航，随后按模态/非模态显示。</summary>
        public static void Show(DialogOptions opt)
        {
            // A null opt uses defaults: modal, no category, fixed logical size, and a blank HTML
            // page.
            if (opt == null) opt = new DialogOptions();

            // Host supplies the environment, the WebView configuration and form registration, so
            // Show cannot continue without it.
            if (Host == null)
                throw new InvalidOperationException("WebViewDialog.Host 未设置（宿主 ThisAddIn 应在启动早期赋值）。");

            // The open is tracked before the mutex check, so opens that end in reuse or a declined
            // prompt are still counted.
            AnalyticsTracker.TrackDialogOpen(
                category: GetCategoryDisplayName(opt.Category),
                url: opt.Url ?? "",
                modal: opt.Modal,
                source: opt.Source
            );

            // ① 互斥判定 + 复用：同 category 再触发时，旧窗体已存活且 url 字面一致 → 置顶；
            // url 字面不同 → 关闭旧窗口再开新窗口。
            if (opt.Category != MutexCategory.None)
            {
                // Null becomes "". So two HTML-only dialogs in the same category compare equal,
                // and the second just raises the first whatever its content.
                var newUrl = opt.Url ?? "";
                Form existingForm = null;
                string existingUrl = null;
                lock (_categoryLock)
                {
                    _categoryForms.TryGetValue(opt.Category, out existingForm);
                    _categoryUrls.TryGetValue(opt.Category, out existingUrl);
                }

                // Same category and a URL equal ignoring case: the existing window is raised and
                // nothing new is created.
                if (existingForm != null && !existingForm.IsDisposed
                    && string.Equals(newUrl, existingUrl ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    BringToFrontCategoryForm(opt.Category);
                    return;
                }

                // 旧窗体仍在但 url 未登记：直接关闭
                if (existingForm != null && !existingForm.IsDisposed
                    && string.IsNullOrEmpty(existingUrl) && !string.IsNullOrEmpty(newUrl))
                {
                    // An old window with no URL, replaced by a dialog that has one, is closed
                    // without asking.
                    CloseCategoryForm(opt.Category);
                }
                else
                {
                    // An empty title is passed as null so the prompt uses its generic wording. A
                    // false result means the user refused, and Show returns without creating a
                    // form.
                    var titleForConfirm = string.IsNullOrEmpty(opt.Title) ? null : opt.Title;
                    if (!ConfirmAndCloseCategoryForm(opt.Category, titleForConfirm)) return;
                }
            }

            // ② 定位（锚点优先，否则取鼠标当前所在屏）
            Point clickPt = opt.AnchorPoint ?? Cursor.Position;
            // Screen.FromPoint returns the screen containing the point, or the nearest one.
            var clickScreen = Screen.FromPoint(clickPt);

            // ③ 创建 Form + WebView 容器
            var form = new ModalWebViewForm();
            form.Text = opt.Title;
            // With no explicit TopMost, modal dialogs are topmost and non-modal ones are not.
            form.TopMost = opt.TopMost ?? opt.Modal;

            // 回调外部：窗体已创建
            try { opt.OnFormCreated?.Invoke(form); } catch { }

            // 定位 & 大小（先设位置再 Show，避免闪烁）
            form.StartPosition = FormStartPosition.Manual;

            // 无标题栏：去掉边框并裁成圆角区域
            if (!opt.ShowTitleBar)
            {
                // The borderless branch drops every system button and clips to a 16-pixel rounded
                // region. The region is reapplied on every Resize because a Region is fixed in
                // pixels.
                form.FormBorderStyle = FormBorderStyle.None;
                form.ControlBox = false;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.Resize += (s2, e2) => ApplyRoundedRegion(form, 16);
                // The first clip uses the form's current size; the Resize handler redoes it after
                // ApplySizeAndCenter sets the real size.
                try { ApplyRoundedRegion(form, 16); } catch { }
            }
            else if (opt.LockSize)
            {
                // A locked size with a title bar keeps a fixed border, and only the close box can
                // be shown.
                form.FormBorderStyle = FormBorderStyle.FixedSingle;
                form.ControlBox = (opt.TitleBarButtons & TitleBarButtons.Close) != 0;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
            }
            else
            {
                // Buttons follow the flags: Close | Minimize shows close and minimise and hides
                // maximise.
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.ControlBox = (opt.TitleBarButtons & TitleBarButtons.Close) != 0;
                form.MinimizeBox = (opt.TitleBarButtons & TitleBarButtons.Minimize) != 0;
                form.MaximizeBox = (opt.TitleBarButtons & TitleBarButtons.Maximize) != 0;

                // CaptionlessNativeBorder overrides the button flags. It is only read in this
                // sizable branch, so it has no effect when ShowTitleBar is false or LockSize is
                // true.
                if (opt.CaptionlessNativeBorder)
                {
                    form.ControlBox = false;
                    form.MinimizeBox = false;
                    form.MaximizeBox = false;
                    form.Captionless = true;
                }
            }

            // Callback exceptions are swallowed so a faulty callback can't stop the dialog from
            // opening.
            if (opt.OnDialogContentReady != null)
            {
                try { opt.OnDialogContentReady(form, form.WebView, form.Content); }
                catch { }
            }

            // 先置到选区所在屏工作区左上角，使窗口在目标屏上创建。
            form.Location = clickScreen.WorkingArea.Location;
            // Creating the handle while the form sits at the target screen's origin lets
            // ApplySizeAndCenter read DPI from a real window there.
            try { form.CreateControl(); } catch { }

            // 计算尺寸与居中（基于选区屏 DPI，物理像素）
            ApplySizeAndCenter(form, opt, clickScreen);
            // Minimum and maximum are pinned to the outer size, so the user can't resize. Each
            // later resize clears both first, because they would otherwise block the new
            // ClientSize.
            if (opt.LockSize)
                form.MinimumSize = form.MaximumSize = form.Size;

            // ④ 挂事件
            form.Shown += (s2, e2) =>
            {
                // A one-shot timer, 300 ms after the form is first shown, clears the size limits
                // and sizes and centres again, then pins them again when LockSize is set. The
                // timer stops and disposes itself on its first tick.
                var t = new System.Windows.Forms.Timer { Interval = 300 };
                t.Tick += (s3, e3) =>
                {
                    t.Stop();
                    t.Dispose();
                    try
                    {
                        // 显示后按目标屏重新计算尺寸并居中
                        form.MinimumSize = Size.Empty;
                        form.MaximumSize = Size.Empty;
                        ApplySizeAndCenter(form, opt, clickScreen);
                        if (opt.LockSize)
                            form.MinimumSize = form.MaximumSize = form.Size;
                    }
                    catch { }
                };
                t.Start();

                // 诊断：Shown 后 1.2s 探 core 状态
                var snap = new System.Windows.Forms.Timer { Interval = 1200 };
                // A diagnostic 1.2 s after Shown logs the length of the body text,
                // document.readyState and location.href joined by '|', for example
                // "1532|complete|…". A null core is logged as such.
                snap.Tick += (s4, e4) =>
                {
                    snap.Stop(); snap.Dispose();
                    try
                    {
                        var core = form.WebView?.CoreWebView2;
                        if (core == null) { DiagLog("snap:core=null cat=" + opt.Category); return; }
                        core.ExecuteScriptAsync("(function(){try{return (document.body?document.body.innerText:'').length+'|'+document.readyState+'|'+location.href;}catch(e){return 'err:'+e;}})();")
                            .ContinueWith(t2 => DiagLog("snap:cat=" + opt.Category + " " + (t2.Result ?? "?")));
                    }
                    catch (Exception ex) { DiagLog("snap:EX cat=" + opt.Category + " " + ex.Message); }
                };
                snap.Start();
            };

            // All WebView setup runs in this async Load handler, once Show or ShowDialog has
            // started and the handle exists. Order: title colour, environment, core binding,
            // resize, resource filters, event handlers, document scripts, then navigation. Any
            // exception closes the form.
            form.Load += async (s, e) =>
            {
                DiagLog("load:begin cat=" + opt.Category + " modal=" + opt.Modal + " url=" + (opt.Url ?? "-") + " htmlLen=" + (opt.Html == null ? -1 : opt.Html.Length) + " defer=" + opt.DeferNavigation);
                var swLoad = System.Diagnostics.Stopwatch.StartNew();
                // initDone only tells the close and handle-destroyed log lines whether core
                // initialisation had finished.
                bool initDone = false;
                try { form.FormClosing += (a, b) => DiagLog("form:closing cat=" + opt.Category + " initDone=" + initDone + " ms=" + swLoad.ElapsedMilliseconds); } catch { }
                try { form.FormClosed += (a, b) => DiagLog("form:closed cat=" + opt.Category + " initDone=" + initDone + " ms=" + swLoad.ElapsedMilliseconds); } catch { }
                try
                {
                    // TitleBarColor takes priority over WhiteTitleBar; with neither set, the
                    // caption keeps the system colour.
                    if (opt.TitleBarColor.HasValue)
                        SetTitleBarColor(form, opt.TitleBarColor.Value);
                    else if (opt.WhiteTitleBar)
                        SetTitleBarColor(form, Color.White);
                    var webview = form.WebView;
                    try { webview.HandleDestroyed += (a, b) => DiagLog("webview:handleDestroyed cat=" + opt.Category + " initDone=" + initDone + " ms=" + swLoad.ElapsedMilliseconds); } catch { }

                    // ---------- 线程上下文与调用栈诊断 ----------
                    try
                    {
                        var thr = System.Threading.Thread.CurrentThread;
                        var sc = System.Threading.SynchronizationContext.Current;
                        DiagLog("thr cat=" + opt.Category + " tid=" + thr.ManagedThreadId + " sta=" + thr.GetApartmentState() + " syncCtx=" + (sc == null ? "null" : sc.GetType().Name) + " invReq=" + webview.InvokeRequired);
                        // Only the last 30 lines of the stack trace, the outermost callers, are
                        // logged, joined by " <<< ".
                        var st = (System.Environment.StackTrace ?? "").Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries); var sb = new System.Text.StringBuilder(); for (int i = Math.Max(0, st.Length - 30); i < st.Length; i++) sb.Append(st[i]).Append(" <<< "); DiagLog("stack cat=" + opt.Category + " n=" + st.Length + " >>> " + sb);
                    }
                    catch { }

                    // ---------- 创建环境 + 绑定 core（初始化期间 400ms 心跳日志） ----------
                    var hb = new System.Windows.Forms.Timer { Interval = 400 };
                    // Counts heartbeat ticks so log lines show how long the environment and core
                    // awaits took.
                    int hbN = 0;
                    try
                    {
                        // Ticks every 400 ms while the awaits below are pending. Timer ticks need
                        // the UI thread to process messages, so a gap in heartbeat lines shows
                        // that the thread was blocked.
                        hb.Tick += (a, b) => { DiagLog("hb cat=" + opt.Category + " n=" + (++hbN) + " ms=" + swLoad.ElapsedMilliseconds); };
                        hb.Start();
                        // Stops the heartbeat if the form closes before initialisation ends.
                        form.FormClosed += (a, b) => { try { hb.Stop(); hb.Dispose(); } catch { } };
                    }
                    catch { }
                    try
                    {
                        // Every dialog binds to the one environment from Host rather than creating
                        // its own.
                        var env = await Host.GetSharedWebView2EnvAsync();
                        DiagLog("load:env ready cat=" + opt.Category);
                        DiagLog("pre-init cat=" + opt.Category + " formVisible=" + form.Visible + " formCreated=" + form.IsHandleCreated + " wvCreated=" + webview.IsHandleCreated + " wvVisible=" + webview.Visible + " wvSize=" + webview.Width + "x" + webview.Height + " contentSize=" + form.Content.Width + "x" + form.Content.Height);
                        // If binding fails, the error is logged and the form is closed from inside
                        // Load; the return skips all later setup.
                        await webview.EnsureCoreWebView2Async(env);
                        initDone = true;
                    }
                    catch (Exception envEx)
                    {
                        try { hb.Stop(); } catch { }
                        DiagLog("hb stop cat=" + opt.Category + " n=" + hbN + " ms=" + swLoad.ElapsedMilliseconds);
                        DiagLog("load:env/CoreWebView2 初始化失败 cat=" + opt.Category + " elapsed=" + swLoad.ElapsedMilliseconds + " formDisposed=" + form.IsDisposed + " wvDisposed=" + webview.IsDisposed + " | " + envEx);
                        form.Close();
                        return;
                    }
                    try { hb.Stop(); } catch { }
                    DiagLog("hb stop cat=" + opt.Category + " n=" + hbN + " ms=" + swLoad.ElapsedMilliseconds);

                    // A bind that completes with no core also closes the form.
                    if (webview.CoreWebView2 == null)
                    {
                        DiagLog("load:core=null cat=" + opt.Category);
                        form.Close();
                        return;
                    }
                    DiagLog("load:core ready cat=" + opt.Category + " ms=" + swLoad.ElapsedMilliseconds);

                    // Third sizing pass, now that the core exists; limits are cleared first so the
                    // new ClientSize is not blocked.
                    form.MinimumSize = Size.Empty;
                    form.MaximumSize = Size.Empty;
                    ApplySizeAndCenter(form, opt, clickScreen);
                    if (opt.LockSize)
                        form.MinimumSize = form.MaximumSize = form.Size;

                    // Applies the dev-tools settings, and passes DisableContextMenu along with the
                    // core.
                    WebViewHostBase.ApplyDevToolsConfig(webview.CoreWebView2, opt.DisableContextMenu);

                    // 本地卡片图片：https://local-card/images/<name>
                    webview.CoreWebView2.AddWebResourceRequestedFilter("https://local-card/images/*", CoreWebView2WebResourceContext.All);
                    // Serves local card image requests from ReadResource. The name is the text
                    // after the images prefix, with any query string cut off:
                    // "avatar_cache.png?v=3" becomes "avatar_cache.png". Missing images and
                    // exceptions both get an empty 404.
                    webview.CoreWebView2.WebResourceRequested += (s2, ev) =>
                    {
                        // Disposing the deferral at the end of the using block completes the
                        // request with whatever Response was set.
                        using (ev.GetDeferral())
                        {
                            try
                            {
                                var uri = ev.Request.Uri;
                                if (!uri.StartsWith("https://local-card/images/", StringComparison.OrdinalIgnoreCase))
                                    return;
                                var name = uri.Substring("https://local-card/images/".Length).Split('?')[0];
                                byte[] bytes = ReadResource(opt, name);
                                if (bytes != null)
                                {
                                    // Only ".svg" gets image/svg+xml; every other extension is
                                    // labelled image/png.
                                    string ct = Path.GetExtension(name).ToLowerInvariant() == ".svg" ? "image/svg+xml" : "image/png";
                                    ev.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(
                                        new MemoryStream(bytes), 200, "OK", $"Content-Type: {ct}\r\nCache-Control: no-cache");
                                    return;
                                }
                                ev.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(
                                    new MemoryStream(new byte[0]), 404, "Not Found", "");
                            }
                            catch
                            {
                                ev.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(
                                    new MemoryStream(new byte[0]), 404, "Not Found", "");
                            }
                        }
                    };

                    // The handler is attached only when something will consume the request.
                    // Handled = true stops WebView2 from opening its own popup window.
                    if (opt.OnNewWindowRequested != null || opt.OpenNewWindowInBrowser)
                    {
                        webview.CoreWebView2.NewWindowRequested += (nwClr, nwArgs) =>
                        {
                            using (nwArgs.GetDeferral())
                            {
                                // Handled is set before the empty-URI check, so empty requests are
                                // dropped silently.
                                nwArgs.Handled = true;
                                var uri = nwArgs.Uri;
                                if (string.IsNullOrEmpty(uri)) return;
                                if (opt.OnNewWindowRequested != null)
                                {
                                    // 用父 Form 派发到 UI 线程
                                    var parentForm = webview.Parent as Form;
                                    var cb = opt.OnNewWindowRequested;
                                    // The callback is posted through the WebView's parent when
                                    // that parent is a live Form. Otherwise it runs directly on
                                    // the thread that raised the event.
                                    if (parentForm != null && !parentForm.IsDisposed)
                                        parentForm.BeginInvoke((Action)(() => cb(uri)));
                                    else
                                        cb(uri);
                                }
                                else if (opt.OpenNewWindowInBrowser)
                                {
                                    // Same rule as FallbackNewWindow, with the WebView's form as
                                    // the owner of the confirmation.
                                    if (opt.GuardExternalNav && ExternalNav.IsExternalUrl(uri))
                                        ExternalNav.ConfirmExternalNav(uri, webview.FindForm());
                                    else
                                        TryOpen(uri);
                                }
                            }
                        };
                    }

                    // Exposed to script through WebView2 host objects under the given name.
                    if (opt.HostObject.obj != null && !string.IsNullOrEmpty(opt.HostObject.name))
                        webview.CoreWebView2.AddHostObjectToScript(opt.HostObject.name, opt.HostObject.obj);

                    try
                    {
                        // A failure in Host's configuration is logged but does not stop the
                        // dialog.
                        Host.ConfigureAddinWebView(webview);
                        DiagLog("load:configured cat=" + opt.Category);
                    }
                    catch (Exception exCfg)
                    {
                        DiagLog("load:ConfigureAddinWebView 失败 cat=" + opt.Category + " | " + exCfg);
                    }

                    // Uses opt.Url, which is null for HTML dialogs; whether that changes the UA is
                    // up to the host.
                    ApplyContainerPageUserAgent(webview.CoreWebView2, opt.Url);

                    // Scripts registered here run in every document created after this point,
                    // including the first navigation below. Their calls are not awaited.
                    if (!opt.DisableWindowOpenPatch)
                        webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.WindowOpenPatchScript);
                    webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.TrackerInjectScript);
                    webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.Thumb200PatchScript);
                    webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.ReqSourceClientPatchScript);

                    // 模板缩略图：/thumb/ → /thumb200/ 重定向
                    webview.CoreWebView2.AddWebResourceRequestedFilter("https://po-img.syrabex.example/*", CoreWebView2WebResourceContext.All);
                    // For template chart images only. A URL containing "/thumb/" is answered with
                    // a 302 to the same URL with "/thumb200/", for example
                    // "…/template/12/thumb/a.png" becomes "…/template/12/thumb200/a.png". Other
                    // requests are left alone and go to the network.
                    webview.CoreWebView2.WebResourceRequested += (s2, ev) =>
                    {
                        try
                        {
                            var uri = ev.Request.Uri;
                            if (uri.IndexOf("/chart_image/template/", StringComparison.OrdinalIgnoreCase) < 0) return;
                            LogThumb("req: " + uri);
                            if (uri.IndexOf("/thumb/", StringComparison.OrdinalIgnoreCase) < 0) return;
                            var target = uri.Replace("/thumb/", "/thumb200/");
                            LogThumb("redirect: " + target);
                            // The redirect response has no body; only the Location header matters.
                            ev.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(
                                null, 302, "Found", "Location: " + target);
                        }
                        catch { }
                    };

                    // Messages are matched by substring anywhere in the JSON. The whitescreen
                    // marker clears the caches and reloads, the close marker closes the form, and
                    // anything else goes to OnWebMessageReceived. Each marker returns early, so
                    // marked messages never reach the callback.
                    webview.CoreWebView2.WebMessageReceived += (s2, e2) =>
                    {
                        try
                        {
                            var json = e2.WebMessageAsJson;
                            if (json != null && json.IndexOf("po:whitescreen", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // The cache-clear task is not awaited. The reload is posted to the
                                // form's thread through BeginInvoke.
                                WebViewHostBase.ClearWebViewCachesAsync(webview.CoreWebView2);
                                try
                                {
                                    if (!form.IsDisposed)
                                        form.BeginInvoke((Action)(() => { try { webview.CoreWebView2.Reload(); } catch { } }));
                                }
                                catch { }
                                return;
                            }
                            if (json != null && json.IndexOf("__close__", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                if (!form.IsDisposed) form.Close();
                                return;
                            }
                            try { opt.OnWebMessageReceived?.Invoke(webview, json); } catch { }
                        }
                        catch { }
                    };

                    // Runs before the navigation handlers are attached and before navigation, so a
                    // deferred-navigation caller can start its own navigation from here.
                    opt.OnWebViewReady?.Invoke(webview);

                    // Checks run in order: the external-link guard, then the veto callback, then
                    // the plain notification. Only user-initiated, non-redirect external
                    // navigations are caught; script and redirect navigations pass through.
                    webview.CoreWebView2.NavigationStarting += (s2, e2) =>
                    {
                        try
                        {
                            // guarded：只拦截用户发起的真外链
                            if (opt.GuardExternalNav && !e2.IsRedirected && e2.IsUserInitiated && ExternalNav.IsExternalUrl(e2.Uri ?? ""))
                            {
                                e2.Cancel = true;
                                ExternalNav.ConfirmExternalNav(e2.Uri, form.WebView?.FindForm());
                                return;
                            }
                        }
                        catch { }
                        // A veto returning true cancels the navigation and skips
                        // OnNavigationStarting.
                        if (opt.OnNavigationStartingCancellable != null)
                        {
                            try
                            {
                                if (opt.OnNavigationStartingCancellable(webview, e2))
                                {
                                    e2.Cancel = true;
                                    return;
                                }
                            }
                            catch { }
                        }
                        try { opt.OnNavigationStarting?.Invoke(webview, e2.Uri ?? ""); }
                        catch { }
                    };
                    // Frame navigations get only the external-link guard; no option callback sees
                    // them.
                    webview.CoreWebView2.FrameNavigationStarting += (sf, ef) =>
                    {
                        try
                        {
                            if (opt.GuardExternalNav && !ef.IsRedirected && ef.IsUserInitiated && ExternalNav.IsExternalUrl(ef.Uri ?? ""))
                            {
                                ef.Cancel = true;
                                ExternalNav.ConfirmExternalNav(ef.Uri, webview.FindForm());
                            }
                        }
                        catch { }
                    };
                    // Every completion is logged first. A success runs the white-screen heal
                    // script and the blank-page check, and a failure appends a line to the
                    // navigation error log. OnNavigationCompleted is called last either way.
                    webview.CoreWebView2.NavigationCompleted += (s2, e2) =>
                    {
                        try
                        {
                            DiagLog("nav:done cat=" + opt.Category + " ok=" + e2.IsSuccess + " err=" + e2.WebErrorStatus + " src=" + (webview.CoreWebView2 == null ? "?" : webview.CoreWebView2.Source));
                        }
                        catch { }
                        try
                        {
                            if (e2.IsSuccess)
                            {
                                var core = webview?.CoreWebView2;
                                if (core != null)
                                {
                                    core.ExecuteScriptAsync(WebViewHostBase.WhiteScreenHealScript);
                                    WebViewHostBase.HealIfBlankAsync(webview, core);
                                }
                            }
                        }
                        catch { }
                        try
                        {
                            if (!e2.IsSuccess)
                            {
                                var dir = Path.Combine(
                                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex");
                                var file = Path.Combine(dir, "webview_nav_error.log");
                                try { Directory.CreateDirectory(dir); } catch { }
                                // One line per failed navigation: time to the second, success
                                // flag, WebErrorStatus, HTTP status, current Source and window
                                // title.
                                File.AppendAllText(file, string.Format("{0:yyyy/M/d HH:mm:ss} | ok={1} | err={2} | http={3} | uri={4} | title={5}{6}",
                                    DateTime.Now, e2.IsSuccess, e2.WebErrorStatus, e2.HttpStatusCode,
                                    webview?.CoreWebView2?.Source ?? "?", form.Text ?? "", Environment.NewLine));
                            }
                        }
                        catch { }
                        try { opt.OnNavigationCompleted?.Invoke(webview, e2.IsSuccess); }
                        catch { }
                    };
                    // The caller's script is registered after the built-in scripts.
                    if (!string.IsNullOrEmpty(opt.InjectScript))
                        webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(opt.InjectScript);

                    // 导航：延迟 / URL / HTML 三选一
                    if (opt.DeferNavigation)
                    {
                        // Deferred: zoom is enabled, but no navigation is started here.
                        DiagLog("load:navigate=defer cat=" + opt.Category);
                        try { webview.CoreWebView2.Settings.IsZoomControlEnabled = true; } catch { }
                    }
                    else if (!string.IsNullOrEmpty(opt.Url))
                    {
                        // URL pages allow zoom.
                        DiagLog("load:navigate=url " + (opt.Url ?? "") + " cat=" + opt.Category);
                        try { webview.CoreWebView2.Settings.IsZoomControlEnabled = true; } catch { }
                        webview.CoreWebView2.Navigate(opt.Url);
                    }
                    else
                    {
                        // HTML pages disable zoom; a null Html loads an empty "<html></html>"
                        // document.
                        DiagLog("load:navigate=html len=" + (((opt.Html ?? "").Length)) + " cat=" + opt.Category);
                        try { webview.CoreWebView2.Settings.IsZoomControlEnabled = false; } catch { }
                        webview.CoreWebView2.NavigateToString(opt.Html ?? "<html></html>");
                    }
                    DiagLog("load:done cat=" + opt.Category);
                }
                catch (Exception exEnv)
                {
                    // Any unexpected setup failure closes the dialog instead of leaving an empty
                    // window.
                    DiagLog("load:EXCEPTION cat=" + opt.Category + " | " + exEnv);
                    try { if (!form.IsDisposed) { form.Close(); } } catch { }
                }
            };

            // 关联关闭窗体记录在 Tag 上
            try
            {
                // The linked form is kept only in Tag.
                if (opt.LinkedCloseForm != null) form.Tag = opt.LinkedCloseForm;
            }
            catch { }

            // Host sees the form before it is shown and before the Load setup runs.
            Host.RegisterWebViewForm(form);
            // OnFormClosed is attached exactly once: through the registry handler for mutex
            // categories, or directly otherwise.
            if (opt.Category != MutexCategory.None)
                RegisterCategoryForm(opt.Category, form, opt.Url, opt.OnFormClosed);
            else if (opt.OnFormClosed != null)
                form.FormClosed += (s, e) =>
                {
                    try { opt.OnFormClosed(); } catch { }
                };

            // Modal path: the mask appears before ShowDialog and closes after it returns.
            // ShowDialog blocks, and Load runs inside it. Clicking the mask does nothing in this
            // path.
            if (opt.Modal)
            {
                Form mask = null;
                if (opt.Mask)
                {
                    // MaskBounds, when given, overrides the mask's screen area.
                    mask = opt.MaskBounds.HasValue
                        ? new ModalMaskForm(opt.MaskBounds.Value, opt.MaskOpacity)
                        : new ModalMaskForm(clickScreen, opt.MaskOpacity);
                    mask.Show();
                    DiagLog("show:mask shown cat=" + opt.Category + " opacity=" + opt.MaskOpacity);
                }
                DiagLog("show:ShowDialog begin cat=" + opt.Category);
                form.ShowDialog();
                DiagLog("show:ShowDialog end cat=" + opt.Category);
                if (mask != null) mask.Close();
            }
            else
            {
                // Non-modal path: the mask takes the form's Owner, if OnFormCreated set one. The
                // mask is shown before the form, and BringToFront then keeps the form above it.
                // Show returns right after the form appears.
                Form mask = null;
                if (opt.Mask)
                {
                    mask = opt.MaskBounds.HasValue
                        ? new ModalMaskForm(opt.MaskBounds.Value, opt.MaskOpacity)
                        : new ModalMaskForm(clickScreen, opt.MaskOpacity);
                    try
                    {
                        if (form.Owner != null) mask.Owner = form.Owner;
                    }
                    catch { }
                    mask.Show();
                }
                form.Show();
                if (mask != null)
                {
                    try { if (!form.IsDisposed) form.BringToFront(); } catch { }
                    DiagLog("show:mask(nonmodal) cat=" + opt.Category + " opacity=" + opt.MaskOpacity + " owner=" + (form.Owner != null ? form.Owner.GetType().Name : "null"));
                    // A mask click closes the dialog, unless MaskClickToClose is false.
                    if (opt.MaskClickToClose)
                    {
                        try
                        {
                            mask.Click += (s2, e2) =>
                            {
                                try { if (!form.IsDisposed) form.Close(); } catch { }
                            };
                        }
                        catch { }
                    }
                    try
                    {
                        // The mask is closed when the dialog closes, so it never outlives the
                        // dialog.
                        form.FormClosed += (s2, e2) =>
                        {
                            try { mask.Close(); } catch { }
                        };
                    }
                    catch { }
                }
            }
        }
    }
}
