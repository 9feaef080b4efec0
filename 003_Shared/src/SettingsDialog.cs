/*
 * Builds the settings windows as complete HTML pages shown through WebViewDialog: ShowSettings
 * opens a menu page of section rows, and ShowSection opens one section page headed by a back row.
 * Each page is assembled by Page from the shared Css and Script strings plus a body filled with
 * values read at render time, such as stored toggles, offline-editor detection and file
 * association state. Clicks in a page call methods on a SettingsBridge that is exposed to script
 * as the host object "settings", and some results come back through the script's callback
 * functions. Window heights are not measured but summed from the row-height constants, so a body
 * builder and its height formula must change together.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SyraBex.Shared.Offline;

namespace SyraBex.Shared
{
    /// <summary>
    /// 设置窗体（共享，三端复用）。
    ///
    /// 一级页是分区菜单（一行一个分区 + 右箭头），点开进对应二级页；二级页顶部有「‹ 返回」行。
    /// 窗体用 WebViewDialog.DialogSizeMode.FixedLogical，宽高是逻辑像素，显示时按 DPI 缩放；
    /// 高度 = 文档 padding + 各行高度之和，行数或行高变了务必同步调这里的常量。
    ///
    /// 本类是静态设置入口；实际开关值在 WebViewHostBase 静态读写（与 Ribbon 共享）。
    /// </summary>
    public static class SettingsDialog
    {
        // 设置菜单分区 id（一级菜单 → 二级页）
        internal const string SecWriting = "writing";
        /// <summary>
        /// These ids are written into each menu row's onOpen call and are matched by ShowSection's
        /// switch; SecWriting has no case of its own there, so it, like any unrecognised id,
        /// reaches the default branch and opens the writing page.
        /// </summary>
        internal const string SecOffline = "offline";
        internal const string SecAssoc = "assoc";     // 文件关联
        internal const string SecGeneral = "general"; // 桌面与缓存
        internal const string SecUpdate = "update";   // 自动更新
        internal const string SecRibbon = "ribbon";   // 功能区分组
        // 逻辑像素布局常量
        private const int BodyPadding = 40;             // 文档 padding 上下合计
        private const int BackRowHeight = 40;           // 二级页「‹ 返回」行高
        private const int PlainRowHeight = 48;          // 普通行（菜单行 / 无说明的开关行）
        private const int DescRowHeight = 67;           // 带说明的开关 / 按钮行
        private const int AssocDescHeight = 58;         // 文件关联页顶部说明
        /// <summary>
        /// This height holds only because #offlineDesc is clamped to three lines in Css; longer
        /// status or error text is cut off rather than growing the row.
        /// </summary>
        private const int OfflineStateRowHeight = 100;  // 离线能力状态行（说明限三行）
        private const int DialogWidth = 340;            // 窗体逻辑宽度
        /// <summary>
        /// Shared by every page through Page; the toggles depend on .switch hiding its checkbox and
        /// on the input:checked + .slider rules, so a toggle's input must stay directly before its
        /// slider span.
        /// </summary>
        private const string Css = @"
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  padding:20px 24px;
}
/* 一级菜单行（用户 2026-09-28）：只列分区标题 + 右箭头 */
.menu-item {
  display:flex; align-items:center; justify-content:space-between;
  padding:14px 0; border-bottom:1px solid #F0F0F0; cursor:pointer;
}
.menu-item:last-child { border-bottom:none; }
.menu-title { font-size:14px; color:#212930; }
.menu-item:hover .menu-title { color:#167AFF; }
.menu-arrow { flex:none; margin-left:12px; color:#C0C6D0; font-size:16px; line-height:1; }
/* 二级页顶部「‹ 返回」行 */
.nav-back {
  display:flex; align-items:center; height:26px; margin-bottom:14px;
  font-size:13px; color:#167AFF; cursor:pointer;
}
.nav-back:hover { color:#0F63D6; }
.nav-back-arrow { font-size:16px; line-height:1; margin-right:4px; }
.setting-item {
  display:flex; align-items:center; justify-content:space-between;
  padding:14px 0; border-bottom:1px solid #F0F0F0;
}
.setting-item:last-child { border-bottom:none; }
.sec-desc { font-size:12px; color:#9AA5B8; margin-bottom:2px; }
.setting-label { font-size:14px; color:#212930; }
.setting-desc { font-size:12px; color:#9AA5B8; margin-top:4px; }
.action-btn {
  flex:none; height:30px; padding:0 16px; margin-left:12px;
  border:1px solid #167AFF; background:#fff; color:#167AFF;
  border-radius:6px; font-size:13px; cursor:pointer; white-space:nowrap;
}
.action-btn:hover { background:#167AFF; color:#fff; }
.action-btn:disabled { opacity:.6; cursor:default; }
.action-btn:disabled:hover { background:#fff; color:#167AFF; }
.switch { position:relative; width:48px; height:24px; display:inline-block; flex:none; margin-left:12px; }
.switch input { opacity:0; width:0; height:0; }
.slider {
  position:absolute; cursor:pointer; top:0; left:0; right:0; bottom:0;
  background:#E0E0E0; border-radius:24px; transition:.25s;
  font-size:12px; color:#fff; user-select:none;
}
.slider:before {
  content:""""; position:absolute; height:18px; width:18px; left:3px; bottom:3px;
  background:#fff; border-radius:50%; transition:.25s;
  box-shadow:0 1px 3px rgba(0,0,0,.15);
}
.slider .label-on, .slider .label-off {
  position:absolute; top:50%; transform:translateY(-50%);
  font-size:11px; font-weight:500; line-height:1;
}
.slider .label-on { left:7px; opacity:0; transition:.25s; }
.slider .label-off { right:7px; opacity:1; transition:.25s; color:#999; }
input:checked + .slider { background:#167AFF; }
input:checked + .slider:before { transform:translateX(24px); }
input:checked + .slider .label-on { opacity:1; color:#fff; }
input:checked + .slider .label-off { opacity:0; }
/* 开关锁定期间置灰（如文件关联改注册表期间，防连点） */
.switch input:disabled + .slider { opacity:.45; cursor:not-allowed; }
/* 「同时应用到三端」批量勾选行：原生小勾选框 + 说明文字 */
.batch-check { display:flex; align-items:center; gap:8px; cursor:pointer; user-select:none; }
.batch-check input { width:15px; height:15px; margin:0; flex:none; accent-color:#167AFF; cursor:pointer; }
.batch-check span { font-size:13px; color:#5A6472; line-height:1.3; }
/* 离线能力状态说明限三行：状态/错误文案长短不一，限高后版面高度稳定 */
#offlineDesc { display:-webkit-box; -webkit-line-clamp:3; -webkit-box-orient:vertical; overflow:hidden; }
";
        /// <summary>
        /// Runs in every page; calls reach the bridge through
        /// window.chrome.webview.hostObjects.settings, the name registered as HostObject in both
        /// dialogs. onOfflineProgress, onOfflineState, onShortcutResult, onAssocResult and
        /// onNewMenuResult are callbacks for the host side, and they find their targets by the
        /// element ids the body builders emit, so those ids must stay in step.
        /// </summary>
        private const string Script = @"
  // 一级菜单 → 二级分区
  function onOpen(id) {
    try { window.chrome.webview.hostObjects.settings.openSection(id); } catch (e) {}
  }
  // 二级「‹ 返回」：只关二级、回一级（与标题栏 X / 点遮罩的「退出设置」区分，见 SettingsDialog 类注释）
  function onBack() {
    try { window.chrome.webview.hostObjects.settings.back(); } catch (e) {}
  }
  function onFloatToggle(checked) {
    window.chrome.webview.hostObjects.settings.setSelectionFloatEnabled(checked);
  }
  function onAiContextToggle(checked) {
    window.chrome.webview.hostObjects.settings.setAiContextEnabled(checked);
  }
  // 「开始」选项卡 SyraBex 组显示开关：是否批量由勾选框决定（C# 侧按端写入并即时刷新功能区）
  function onRibbonToggle(checked) {
    var batch = false;
    var b = document.getElementById('ribbonBatch');
    if (b) batch = b.checked;
    try { window.chrome.webview.hostObjects.settings.setHomeGroupEnabled(checked, batch); } catch (e) {}
  }
  // 离线编辑能力（检测 / 修复）：文案以 C# 为唯一来源（初始渲染与回推同一套，见 OfflineStateText），
  // 页面只负责刷新文案
  function onOfflineRepair(btn) {
    btn.disabled = true; btn.textContent = '检测中…';
    try { window.chrome.webview.hostObjects.settings.repairOffline(); }
    catch (e) { onOfflineState('检测调用失败，请重试', '检测并重新绑定'); }
  }
  function onOfflineProgress(text) {
    var d = document.getElementById('offlineDesc');
    if (d && text) d.textContent = text;
  }
  function onOfflineState(desc, btn) {
    var d = document.getElementById('offlineDesc');
    if (d && desc) d.textContent = desc;
    var b = document.getElementById('offlineRepairBtn');
    if (b) { b.textContent = btn || '检测并重新绑定'; b.disabled = false; }
  }
  function onAutoUpdate(checked) {
    try { window.chrome.webview.hostObjects.settings.setAutoUpdateEnabled(checked); } catch (e) {}
  }
  function onClearCache(btn) {
    btn.disabled = true; btn.textContent = '清理中…';
    try { window.chrome.webview.hostObjects.settings.clearAllCache(); } catch (e) {}
    setTimeout(function () {
      btn.textContent = '已清理';
      setTimeout(function () { btn.disabled = false; btn.textContent = '清 理'; }, 2000);
    }, 800);
  }
  // 生成桌面快捷方式：结果由 C# 回 onShortcutResult(结果码) ——
  // 与文件关联同款「回推实况」做法，按钮文案只显示真实结果
  function onCreateShortcut(btn) {
    btn.disabled = true; btn.textContent = '生成中…';
    try { window.chrome.webview.hostObjects.settings.createDesktopShortcut(); } catch (e) { onShortcutResult('failed'); }
  }
  var SHORTCUT_TEXT = { created: '已生成', alreadyexists: '已存在', notarget: '未安装', failed: '失败' };
  function onShortcutResult(code) {
    var btn = document.getElementById('shortcutBtn');
    if (!btn) return;
    btn.textContent = SHORTCUT_TEXT[String(code).toLowerCase()] || '生成失败';
    setTimeout(function () { btn.disabled = false; btn.textContent = '生 成'; }, 2000);
  }
  // 文件关联（按分组逐个设置）：关联/取消都要改注册表并刷新 shell，
  // 先锁住该分组的开关，等 C# 回 onAssocResult(分组, 实况) 再刷新 ——
  // 显示的一律是注册表实况，不是点击意图
  function onAssocToggle(el, groupId) {
    el.disabled = true;
    try { window.chrome.webview.hostObjects.settings.setFileAssociation(groupId, el.checked); } catch (e) {}
  }
  function onAssocResult(groupId, state) {
    var el = document.getElementById('assoc_' + groupId);
    if (el) { el.checked = !!state; el.disabled = false; }
  }
  // 「系统菜单快速新建」：改的是本程序自有的注册表键，同样等 C# 回 onNewMenuResult(实况) 再刷新
  function onNewMenuToggle(el) {
    el.disabled = true;
    try { window.chrome.webview.hostObjects.settings.setNewMenu(el.checked); } catch (e) { onNewMenuResult(el.checked); }
  }
  function onNewMenuResult(state) {
    var el = document.getElementById('newMenuToggle');
    if (el) { el.checked = !!state; el.disabled = false; }
  }
";

        /// <summary>
        /// Opens the top-level menu. The two optional sections are probed once and the same flags
        /// drive both the menu rows and the height, so these cannot disagree. With both optional
        /// sections the height is 40 + 48 × 6 = 328 logical pixels; with neither it is 40 + 48 × 4
        /// = 232.
        /// </summary>
        public static void ShowSettings()
        {
            // 打开设置主页时清掉残留的二级分区页
            WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.SettingsSection);
            bool hasAssoc = HasAssocSection();
            bool hasRibbon = HasRibbonSection();
            // WebView2 桥接：菜单项导航进下级分区（openSection）
            var bridge = new SettingsBridge((Form)null);
            // The About category makes this window exclusive with other About-category dialogs,
            // and it is also the category that ShowSection's OnFormClosed brings back to the
            // front.
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.About, // 与关于/更新公告互斥
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,
                WhiteTitleBar = true,
                Title = "设置",
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close, // 设置不支持最大化
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                // 固定高度：文档 padding + 菜单行（四个固定入口 + 按宿主能力出现的分区）
                LogicalSize = new System.Drawing.Size(DialogWidth, BodyPadding + PlainRowHeight * (4 + (hasAssoc ? 1 : 0) + (hasRibbon ? 1 : 0))),
                // 设置主页遮罩完全透明：主窗体不遮暗
                Mask = true, MaskOpacity = 0.0,
                Html = BuildMenuHtml(hasAssoc, hasRibbon),
                HostObject = ("settings", bridge),
                OnWebViewReady = (control) => { bridge.Attach(control.CoreWebView2); },
                OnFormCreated = (form) => { bridge.SetForm(form); }
            });
        }

        /// <summary>打开二级分区页：「‹ 返回」行 + 分区内容，高度按分区行数计算。</summary>
        internal static void ShowSection(string id)
        {
            // 换分区：先关上一个二级页（二级页都是 Html 页、地址同为空，不关会把旧页抬回前台）
            WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.SettingsSection);
            // Each case sets title, body and summed height together. Examples: ribbon 40+40+67+48
            // = 195; offline 40+40+100 = 180; general and the default writing page 40+40+67×2 =
            // 214; update 40+40+67 = 147.
            string title;
            string body;
            int logicalHeight;
            switch (id)
            {
                case SecRibbon: title = "功能区"; body = BuildRibbonBody(); logicalHeight = BodyPadding + BackRowHeight + DescRowHeight + PlainRowHeight; break;
                case SecOffline: title = "本地编辑（离线）"; body = BuildOfflineBody(); logicalHeight = BodyPadding + BackRowHeight + OfflineStateRowHeight; break;
                // The association height uses the row count returned by BuildAssocBody: three
                // groups give four rows and 40+40+58+48×4 = 330; with no host or no groups, rows
                // is 0 and the window is 138 high with only the back row.
                case SecAssoc:
                    title = "文件关联";
                    string assocBody;
                    int assocRows;
                    BuildAssocBody(WebViewHost.Current as IFileAssociationHost, out assocBody, out assocRows);
                    body = assocBody;
                    logicalHeight = BodyPadding + BackRowHeight + AssocDescHeight + PlainRowHeight * assocRows;
                    break;
                case SecGeneral: title = "桌面与缓存"; body = BuildGeneralBody(); logicalHeight = BodyPadding + BackRowHeight + DescRowHeight * 2; break;
                case SecUpdate: title = "自动更新"; body = BuildUpdateBody(); logicalHeight = BodyPadding + BackRowHeight + DescRowHeight; break;
                default:
                    title = "文档插件划词生成";
                    body = BuildWritingBody();
                    logicalHeight = BodyPadding + BackRowHeight + DescRowHeight * 2;
                    break;
            }
            // Unlike the menu's bridge, this one is given the section id it was opened for.
            var bridge = new SettingsBridge((Form)null, id);
            // Section pages exclude each other through the SettingsSection category, while the
            // menu window stays open underneath and is brought forward again by OnFormClosed when
            // the section window closes.
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.SettingsSection, // 二级页之间互斥
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,
                WhiteTitleBar = true,
                Title = title,
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new System.Drawing.Size(DialogWidth, logicalHeight),
                Mask = true, MaskOpacity = 0.0, // 二级页遮罩同样完全透明（同设置主页）
                Html = BuildSectionHtml(body),
                HostObject = ("settings", bridge),
                OnWebViewReady = (control) => { bridge.Attach(control.CoreWebView2); },
                OnFormCreated = (form) => { bridge.SetForm(form); },
                // 二级页关闭时把设置主页抬回前台
                OnFormClosed = () => WebViewDialog.BringToFrontCategoryForm(WebViewDialog.MutexCategory.About)
            });
        }

        /// <summary>本地编辑（离线）二级页：状态行 + 检测/修复按钮。</summary>
        private static string BuildOfflineBody()
        {
            // Detection runs synchronously while the page is built; the error is passed as null,
            // so the first render never shows the failure text, and the script comments name
            // OfflineStateText as the source of the text pushed to onOfflineState as well.
            var state = OfflineEditorAssets.Detect();
            var version = OfflineEditorAssets.InstalledClientVersion();
            string desc, btn;
            OfflineStateText(state, version, null, out desc, out btn);
            // desc and btn are escaped because they go in as HTML text; the ids offlineDesc and
            // offlineRepairBtn are the elements onOfflineProgress and onOfflineState update.
            return @"
  <div class=""setting-item"">
    <div>
      <div class=""setting-label"">离线编辑能力</div>
      <div class=""setting-desc"" id=""offlineDesc"">" + Esc(desc) + @"</div>
    </div>
    <button class=""action-btn"" id=""offlineRepairBtn"" onclick=""onOfflineRepair(this)"">" + Esc(btn) + @"</button>
  </div>";
        }

        /// <summary>功能区分区只在 Word / Excel / PPT 三端显示。</summary>
        private static bool HasRibbonSection()
        {
            // A null platform becomes empty and gives false, and an exception while reading the
            // platform also hides the section instead of failing the menu.
            try
            {
                var key = AnalyticsTracker.Platform ?? "";
                return key == "word" || key == "excel" || key == "ppt";
            }
            catch { return false; }
        }

        /// <summary>「开始」选项卡 SyraBex 组显示开关的二级页：单开关 + 批量勾选行。</summary>
        private static string BuildRibbonBody()
        {
            // The same platform key selects the stored switch state and the display name; for any
            // other key the label reads Office.
            var key = AnalyticsTracker.Platform ?? "";
            var name = PlatformDisplayName(key);
            var checkedAttr = WebViewHostBase.ReadHomeGroupEnabled(key) ? "checked" : "";
            // The ribbonBatch checkbox always starts unchecked and is read only by onRibbonToggle
            // when the switch is clicked, so ticking it on its own changes nothing.
            return @"
  <div class=""setting-item"">
    <div>
      <div class=""setting-label"">「开始」选项卡 SyraBex 组</div>
      <div class=""setting-desc"">在" + Esc(name) + @"「开始」选项卡显示快速新建组（AI绘图 / 流程图 / 思维导图 / 文件）</div>
    </div>
    <label class=""switch"">
      <input type=""checkbox"" id=""homeGroupToggle"" " + checkedAttr + @" onclick=""onRibbonToggle(this.checked)"">
      <span class=""slider"">
        <span class=""label-on"">开</span>
        <span class=""label-off"">关</span>
      </span>
    </label>
  </div>
  <div class=""setting-item"">
    <label class=""batch-check"">
      <input type=""checkbox"" id=""ribbonBatch"">
      <span>同时应用到 Word、Excel、PPT 三端</span>
    </label>
  </div>";
        }

        /// <summary>当前端的显示名（用于功能区开关文案）。</summary>
        private static string PlatformDisplayName(string platform)
        {
            // Only the three keys HasRibbonSection accepts get a specific name; anything else,
            // including an empty key, returns Office.
            switch (platform)
            {
                case "word": return "Word";
                case "excel": return "Excel";
                case "ppt": return "PowerPoint";
                default: return "Office";
            }
        }

        /// <summary>文档插件划词生成二级页内容。</summary>
        private static string BuildWritingBody()
        {
            // Each switch's initial checked attribute reflects the stored value at render time;
            // after that the page only reports clicks and does not re-read the stored values.
            var floatChecked = WebViewHostBase.ReadSelectionFloatEnabled() ? "checked" : "";
            var aiChecked = WebViewHostBase.ReadAiContextEnabled() ? "checked" : "";
            return @"
  <div class=""setting-item"">
    <div>
      <div class=""setting-label"">划词悬浮菜单</div>
      <div class=""setting-desc"">选中文本时显示悬浮操作菜单</div>
    </div>
    <label class=""switch"">
      <input type=""checkbox"" id=""floatToggle"" " + floatChecked + @" onclick=""onFloatToggle(this.checked)"">
      <span class=""slider"">
        <span class=""label-on"">开</span>
        <span class=""label-off"">关</span>
      </span>
    </label>
  </div>
  <div class=""setting-item"">
    <div>
      <div class=""setting-label"">基于上下文生成</div>
      <div class=""setting-desc"">划词AI生成时包含前后文内容</div>
    </div>
    <label class=""switch"">
      <input type=""checkbox"" id=""aiContextToggle"" " + aiChecked + @" onclick=""onAiContextToggle(this.checked)"">
      <span class=""slider"">
        <span class=""label-on"">开</span>
        <span class=""label-off"">关</span>
      </span>
    </label>
  </div>";
        }

        /// <summary>桌面与缓存二级页内容：生成桌面快捷方式 + 清理缓存。</summary>
        private static string BuildGeneralBody()
        {
            // Both buttons start with static text; the spaced labels 生 成 and 清 理 match the strings
            // the script restores after its timers, and shortcutBtn is the id onShortcutResult
            // looks up.
            return @"
  <div class=""setting-item"">
    <div>
      <div class=""setting-label"">桌面快捷方式</div>
      <div class=""setting-desc"">在桌面创建客户端快捷方式（安装时未装官网客户端才会自动创建，这里可自助补建）</div>
    </div>
    <button class=""action-btn"" id=""shortcutBtn"" onclick=""onCreateShortcut(this)"">生 成</button>
  </div>
  <div class=""setting-item"">
    <div>
      <div class=""setting-label"">清理缓存</div>
      <div class=""setting-desc"">网页显示异常（如白屏）时清理插件网页缓存，不影响登录与文档</div>
    </div>
    <button class=""action-btn"" id=""clearCacheBtn"" onclick=""onClearCache(this)"">清 理</button>
  </div>";
        }

        /// <summary>自动更新二级页：单开关「有新版静默下载，关闭前台窗口后自动安装」。</summary>
        private static string BuildUpdateBody()
        {
            // The checkbox reports through onchange rather than onclick, passing its new checked
            // state to onAutoUpdate.
            var auChecked = WebViewHostBase.ReadAutoUpdateEnabled() ? "checked" : "";
            return @"
  <div class=""setting-item"">
    <div>
      <div class=""setting-label"">自动更新</div>
      <div class=""setting-desc"">有新版本时静默下载，关闭所有前台窗口后自动安装</div>
    </div>
    <label class=""switch-wrap""><input type=""checkbox"" id=""autoUpdateChk"" " + auChecked + @" onchange=""onAutoUpdate(this.checked)"" /><span class=""switch-slider""></span></label>
  </div>";
        }

        /// <summary>当前宿主支持文件关联且有分组时，才出「文件关联」菜单条目。</summary>
        private static bool HasAssocSection()
        {
            // Probes the current host the same way BuildAssocBody does, so the menu row appears
            // only when the section would have at least one group row; a host that is not an
            // IFileAssociationHost, a null or empty group list, or an exception each give false.
            var host = WebViewHost.Current as IFileAssociationHost;
            if (host == null) return false;
            try
            {
                var groups = host.FileAssociationGroups;
                return groups != null && groups.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>设置主页内容：一级菜单列表，点开进对应二级分区。</summary>
        private static string BuildMenuHtml(bool hasAssoc, bool hasRibbon)
        {
            // Append order is the display order; the four unconditional rows are writing, offline,
            // general and update, which is the 4 in ShowSettings' height formula, and each
            // optional row adds one PlainRowHeight.
            var sb = new System.Text.StringBuilder();
            if (hasRibbon) sb.Append(MenuItem("功能区", SecRibbon));
            sb.Append(MenuItem("文档插件划词生成", SecWriting));
            sb.Append(MenuItem("本地编辑（离线）", SecOffline)); // 固定入口（与宿主无关）
            if (hasAssoc) sb.Append(MenuItem("文件关联", SecAssoc));
            sb.Append(MenuItem("桌面与缓存", SecGeneral)); // 固定入口
            sb.Append(MenuItem("自动更新", SecUpdate)); // 固定入口（与宿主无关）
            return Page(sb.ToString());
        }

        /// <summary>
        /// The title is HTML-escaped, while the id is placed as it is inside the quoted onOpen
        /// argument.
        /// </summary>
        private static string MenuItem(string title, string id)
        {
            return @"
  <div class=""menu-item"" onclick=""onOpen('" + id + @"')"">
    <div class=""menu-title"">" + Esc(title) + @"</div>
    <div class=""menu-arrow"">›</div>
  </div>";
        }

        /// <summary>
        /// Every section page starts with the back row, which is why each section height includes
        /// BackRowHeight.
        /// </summary>
        private static string BuildSectionHtml(string body)
        {
            return Page(@"<div class=""nav-back"" onclick=""onBack()""><span class=""nav-back-arrow"">‹</span>返回</div>" + body);
        }

        /// <summary>离线编辑分区文案：状态/错误文案的唯一来源，初始渲染与回推共用。</summary>
        internal static void OfflineStateText(OfflineCapability state, string version, string error, out string desc, out string btn)
        {
            // A missing version adds nothing; otherwise it is wrapped in full-width parentheses
            // and placed right after the status word.
            var v = string.IsNullOrEmpty(version) ? "" : "（" + version + "）";
            switch (state)
            {
                case OfflineCapability.Ready:
                    desc = "可用" + v + "。新建/打开本地文件会直接进入离线编辑器。";
                    btn = "重新检测并绑定";
                    break;
                case OfflineCapability.NotBound:
                    desc = "已检测到客户端" + v + "，离线资源待绑定。首次需解包约 236MB。";
                    btn = "检测并重新绑定";
                    break;
                // Any state other than Ready and NotBound falls through to this text.
                default: // NotInstalled
                    desc = "未检测到可用的官网客户端。离线编辑器复用它的资源，请先安装。";
                    btn = "前往下载安装";
                    break;
            }
            // A non-empty error replaces the state text entirely but keeps the button text chosen
            // by the state. The restart hint is appended only when there is no error, the state is
            // not NotInstalled and offline editing is not yet enabled; for example, NotBound with
            // no error and editing disabled shows the binding text followed by the hint.
            if (!string.IsNullOrEmpty(error))
                desc = "绑定失败：" + error;
            // 离线编辑入口尚未启用时，提示需重启宿主才会显示
            if (string.IsNullOrEmpty(error) && state != OfflineCapability.NotInstalled && !OfflineEditorAssets.IsOfflineEditingEnabled())
                desc += "重启 Office / 客户端后，离线编辑入口才会显示。";
        }

        /// <summary>
        /// Null or empty gives an empty string. The ampersand is replaced first so that the
        /// entities produced by the later replacements are not escaped a second time; single quotes
        /// are left unchanged.
        /// </summary>
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;");
        }

        /// <summary>二级「文件关联」页内容：每分组一个开关行 + 末尾系统菜单快速新建开关。
        /// 返回 HTML 与开关行数（分组数 + 1）。</summary>
        private static void BuildAssocBody(IFileAssociationHost host, out string html, out int rows)
        {
            // The outputs start empty and zero, so every early return leaves ShowSection with an
            // empty body and no row height.
            html = "";
            rows = 0;
            if (host == null) return;
            List<FileAssocGroup> groups;
            try { groups = host.FileAssociationGroups; }
            catch { return; }
            if (groups == null || groups.Count == 0) return;

            var sb = new System.Text.StringBuilder();
            sb.Append(@"
  <div class=""sec-desc"">双击对应格式的文件时用 SyraBex 打开并导入；该格式已被其它程序关联时，点开关后需在系统「默认应用」页里找到 SyraBexAddin 确认一次</div>");
            // Each group adds one switch row whose id is assoc_ followed by the group id, the name
            // onAssocResult looks up; if the registration check throws, the row is still shown,
            // with its switch off.
            foreach (var g in groups)
            {
                var on = false;
                try { on = host.IsFileAssociationRegistered(g.Id); } catch { }
                sb.Append(@"
  <div class=""setting-item"">
    <div class=""setting-label"">").Append(g.Label).Append(@"</div>
    <label class=""switch"">
      <input type=""checkbox"" id=""assoc_").Append(g.Id).Append(@""" ").Append(on ? "checked" : "").Append(@" onclick=""onAssocToggle(this,'").Append(g.Id).Append(@"')"">
      <span class=""slider"">
        <span class=""label-on"">开</span>
        <span class=""label-off"">关</span>
      </span>
    </label>
  </div>");
                rows++;
            }
            // 新建菜单的写入目标指向客户端，开关显示的是其注册实况
            var newMenuOn = false;
            // The target is switched to the client before the query, so the switch shows that
            // target's new-menu registration; if either call throws, the switch is rendered off.
            try { FileAssociation.UseClientAsTarget(); newMenuOn = FileAssociation.IsNewMenuRegistered(); }
            catch { }
            sb.Append(@"
  <div class=""setting-item"">
    <div class=""setting-label"">系统菜单快速新建</div>
    <label class=""switch"">
      <input type=""checkbox"" id=""newMenuToggle"" ").Append(newMenuOn ? "checked" : "").Append(@" onclick=""onNewMenuToggle(this)"">
      <span class=""slider"">
        <span class=""label-on"">开</span>
        <span class=""label-off"">关</span>
      </span>
    </label>
  </div>");
            // The new-menu row is counted too, so rows ends as the group count plus one.
            rows++;
            html = sb.ToString();
        }

        /// <summary>
        /// Wraps content in a full document with the shared styles and script; the script comes
        /// after the content, and the inline handlers look up their functions only when clicked.
        /// </summary>
        private static string Page(string content)
        {
            return @"<!doctype html><html><head><meta charset=""utf-8""><style>
" + Css + @"
</style></head><body>" + content + @"<script>
" + Script + @"
</script></body></html>";
        }
    }
}
