/*
 * Serves as the host object behind the settings dialog and its per-section dialogs. The page calls
 * its lowercase methods to write persisted switches through WebViewHostBase, toggle file
 * associations and the new-file menu, clear caches, create a desktop shortcut and repair offline
 * components. Results are pushed back by ExecuteScriptAsync calls to page functions such as
 * onAssocResult and onOfflineState. The form and the CoreWebView2 arrive after construction
 * through SetForm and Attach, and Attach starts a one-second association poll for the "assoc"
 * section. Work finished on background threads returns to the form's thread through RunOnUi.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraBex.Shared
{
    /// <summary>
    /// 宿主对象：首页设置抽屉包装下的设置项（与设置弹窗共用同一持久化开关）。
    /// </summary>
    public class SettingsBridge
    {
        /// <summary>
        /// null selects the full settings dialog; "assoc" is the only value the shown code acts on,
        /// in Attach.
        /// </summary>
        private readonly string _section;
        private Form _form;
        private CoreWebView2 _core;
        /// <summary>
        /// Created only by StartAssocWatch and disposed when the form closes.
        /// </summary>
        private System.Windows.Forms.Timer _assocTimer;
        // 离线组件修复进行中：防重复点击
        private volatile bool _offlineRepairing;
        // 文件关联设置弹窗的上一次关联态快照；用于检测关联态是否发生变化
        private readonly Dictionary<string, bool> _assocSeen = new Dictionary<string, bool>();

        // 弹窗内部的「返回」是否被点过
        internal bool WentBack => _wentBack;
        private volatile bool _wentBack;
        // 可选 section：null 为设置弹窗（默认）；某个分区 id（如 assoc）为对应分区的弹窗
        public SettingsBridge(Form form) : this(form, null) { }
        /// <summary>
        /// Also called with a null form when the window is created later and supplied by SetForm.
        /// </summary>
        public SettingsBridge(Form form, string section) { _form = form; _section = section; }

        // 延迟构造时补上弹窗的 form
        internal void SetForm(Form form) { _form = form; }

        /// <summary>
        /// The poll registers its disposal on FormClosed only if _form is already set. SetForm must
        /// therefore run before Attach for the timer to stop with the window.
        /// </summary>
        internal void Attach(CoreWebView2 core)
        {
            _core = core;
            if (_section == "assoc") StartAssocWatch();   // 文件关联弹窗：监听关联态变化并推送
        }

        // 设置抽屉左边的菜单（如入口「文件关联」）：打开对应分区的独立弹窗
        public void openSection(string id) { SettingsDialog.ShowSection(id); }

        // 分区弹窗里的「返回」按钮：记下返回并关闭窗体。
        // 关窗体用 Close()——走 WinForms 自身的关窗路径。
        public void back()
        {
            // The flag is set before Close, so a caller checking WentBack once the form has closed
            // sees true.
            _wentBack = true;
            var f = _form;
            try { if (f != null && !f.IsDisposed) f.Close(); } catch { }
        }

        // ---- 文件关联：主进程监听关联态并推送 ----
        // 会话内监听：打开文件关联弹窗时，每 1s 读一次关联态；
        // 仅在关联态发生变化后推送。
        private void StartAssocWatch()
        {
            // Watching starts only when the host implements IFileAssociationHost and reports at
            // least one group. A group whose initial read throws has no snapshot entry, so the
            // first tick pushes its state.
            var host = WebViewHost.Current as IFileAssociationHost;
            List<FileAssocGroup> groups;
            try { groups = host == null ? null : host.FileAssociationGroups; } catch { groups = null; }
            if (groups == null || groups.Count == 0) return;

            foreach (var g in groups)
            {
                try { _assocSeen[g.Id] = host.IsFileAssociationRegistered(g.Id); } catch { }
            }
            // A WinForms Timer raises Tick on the thread that created it, so PushAssocStates and
            // its ExecuteScriptAsync calls run on that message loop.
            _assocTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _assocTimer.Tick += (s, e) => PushAssocStates(host);
            _assocTimer.Start();

            if (_form != null) _form.FormClosed += (s, e) => { _assocTimer.Dispose(); };
        }

        // 读最新态 → 与上次快照比对 → 有变动才推送；快照随之更新，避免重复推送
        private void PushAssocStates(IFileAssociationHost host)
        {
            // Without a core nothing is pushed and the snapshot stays unchanged, so a change is
            // still detected on a later tick. For example, a snapshot of true followed by a read
            // of false pushes false and stores it; the next tick sees no change and stays silent.
            if (_core == null) return;
            List<FileAssocGroup> groups;
            try { groups = host.FileAssociationGroups; } catch { return; }
            if (groups == null) return;

            foreach (var g in groups)
            {
                bool state;
                try { state = host.IsFileAssociationRegistered(g.Id); } catch { continue; }
                bool last;
                if (!_assocSeen.TryGetValue(g.Id, out last) || last != state)
                {
                    _assocSeen[g.Id] = state;
                    PushAssocResult(g.Id, state);
                }
            }
        }

        private void PushAssocResult(string groupId, bool state)
        {
            // Js turns the group id into a quoted JavaScript string literal, so quotes in the id
            // cannot break the script.
            try { _core?.ExecuteScriptAsync("onAssocResult(" + Js(groupId) + ", " + (state ? "true" : "false") + ");"); } catch { }
        }

        // 选区浮层：写入开关
        public void setSelectionFloatEnabled(bool enabled) => WebViewHostBase.WriteSelectionFloatEnabled(enabled);

        // AI 问答自动使用选区/快捷工具上下文：写入开关
        public void setAiContextEnabled(bool enabled) => WebViewHostBase.WriteAiContextEnabled(enabled);

        // 自动更新：写入开关
        public void setAutoUpdateEnabled(bool enabled) => WebViewHostBase.WriteAutoUpdateEnabled(enabled);

        /// <summary>
        /// Nothing is written when the current platform is unknown, even with applyAll set. With
        /// applyAll, every entry in WebViewHostBase.RibbonPlatforms gets the same value.
        /// </summary>
        public void setHomeGroupEnabled(bool enabled, bool applyAll)
        {
            var cur = AnalyticsTracker.Platform;
            if (string.IsNullOrEmpty(cur)) return;
            if (applyAll)
            {
                foreach (var platform in WebViewHostBase.RibbonPlatforms)
                    WebViewHostBase.WriteHomeGroupEnabled(platform, enabled);
            }
            else
            {
                WebViewHostBase.WriteHomeGroupEnabled(cur, enabled);
            }
        }

        // 离线编辑组件修复：未安装时打开下载页；否则后台补齐，完成后向弹窗推送新状态。
        // 补齐是长任务，放后台线程并用单次标志防重复点击。
        public void repairOffline()
        {
            // The volatile flag blocks repeat clicks until the background task clears it. In the
            // not-installed branch it is cleared at once, the download page opens and the current
            // state is pushed with no error.
            if (_offlineRepairing) return;
            _offlineRepairing = true;
            if (SyraBex.Shared.Offline.OfflineEditorAssets.Detect() == SyraBex.Shared.Offline.OfflineCapability.NotInstalled)
            {
                _offlineRepairing = false;
                openOfflineDownload();
                PushOfflineState(null);
                return;
            }
            System.Threading.Tasks.Task.Run(new Action(() =>
            {
                string err = null;
                try
                {
                    // The progress callback runs on the background thread; PushOfflineProgress
                    // hands each message to the UI thread.
                    SyraBex.Shared.Offline.OfflineEditorAssets.EnsurePrepared(msg => PushOfflineProgress(msg));
                }
                catch (Exception ex)
                {
                    // The message is shortened by ReadableError, and the pushed state text then
                    // includes it.
                    err = ReadableError(ex);
                }
                _offlineRepairing = false;
                PushOfflineState(err);
            }));
        }

        // 用系统默认的 https 处理程序打开官网下载页
        private void openOfflineDownload()
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Config.DownloadUrl) { UseShellExecute = true }); }
            catch (Exception ex) { SyraBex.Shared.Offline.OfflineLog.Write("打开官网下载页失败：" + ex.Message); }
        }

        // 按当前能力态生成弹窗的描述/修复按钮文字并推送
        private void PushOfflineState(string error)
        {
            // Capability and version are detected again at push time, so the text reflects the
            // state after the repair.
            var cap = SyraBex.Shared.Offline.OfflineEditorAssets.Detect();
            string ver = SyraBex.Shared.Offline.OfflineEditorAssets.InstalledClientVersion();
            string desc, btn;
            SettingsDialog.OfflineStateText(cap, ver, error, out desc, out btn);
            RunOnUi(() =>
            {
                try { _core?.ExecuteScriptAsync("onOfflineState(" + Js(desc) + ", " + Js(btn) + ");"); } catch { }
            });
        }

        // 补齐进度文案推送
        private void PushOfflineProgress(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            RunOnUi(() =>
            {
                try { _core?.ExecuteScriptAsync("onOfflineProgress(" + Js(message) + ");"); } catch { }
            });
        }

        // 编组到弹窗的 UI 线程：走窗口句柄的 BeginInvoke（没有窗口或句柄时直接执行）。
        private void RunOnUi(Action action)
        {
            if (action == null) return;
            var f = _form;   // 读一次：dispose 竞态下句柄/form 可能在判存后失效
            // With no form or no handle, the action runs synchronously on the calling thread,
            // which can be the background repair thread.
            if (f == null || !f.IsHandleCreated) { try { action(); } catch { } return; }
            try { f.BeginInvoke(action); } catch { }
        }

        private static string ReadableError(Exception ex)
        {
            var msg = ex?.Message;
            if (string.IsNullOrEmpty(msg)) msg = "未知错误";
            msg = msg.Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks become spaces before cutting. For example, a 150-character message keeps
            // its first 120 characters plus "…".
            return msg.Length > 120 ? msg.Substring(0, 120) + "…" : msg;
        }

        /// <summary>
        /// JavaScriptSerializer emits a quoted JSON string, and null is serialized as an empty
        /// literal.
        /// </summary>
        private static string Js(string s)
            => new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(s ?? "");

        // 清除缓存：清理插件缓存，宿主支持时再清理 WebView2 缓存
        public void clearAllCache()
        {
            WebViewHostBase.ClearAllPluginCaches();
            var cache = WebViewHost.Current as IWebCacheCleanerHost;
            try { cache?.ClearWebCaches(); } catch { }
            // "all" is tracked when the host could clear WebView2 caches, and "dialog" when only
            // plugin caches were cleared.
            try { AnalyticsTracker.TrackCacheClear(cache != null ? "all" : "dialog"); } catch { }
        }

        // 创建桌面快捷方式并把结果推送给弹窗
        public void createDesktopShortcut()
        {
            string result = "failed";
            // The lowercased enum name from DesktopShortcut.Ensure, or "failed" when it throws. It
            // is placed inside single quotes without going through Js.
            try { result = DesktopShortcut.Ensure().ToString().ToLowerInvariant(); } catch { }
            try { AnalyticsTracker.TrackDesktopShortcutCreate(result); } catch { }
            try { _core?.ExecuteScriptAsync("onShortcutResult('" + result + "');"); } catch { }
        }

        /// <summary>
        /// 文件关联一组扩展名（宿主要求实现文件关联）。
        /// 结果经 ExecuteScriptAsync 回推弹窗（onAssocResult）。
        /// </summary>
        public void setFileAssociation(string groupId, bool enabled)
        {
            bool ok = false;
            try
            {
                var host = WebViewHost.Current as IFileAssociationHost;
                if (host != null) ok = host.SetFileAssociation(groupId, enabled);
            }
            catch { ok = false; }
            // Success reports the requested state, and failure reports the opposite. For example,
            // a failed attempt to enable pushes false. Storing the value in the snapshot stops the
            // poll from pushing the same state again.
            bool state = ok ? enabled : !enabled;
            _assocSeen[groupId] = state;
            PushAssocResult(groupId, state);

            try { AnalyticsTracker.TrackFileAssocToggle(groupId, enabled, ok, enabled && !ok); } catch { }
        }

        public void setNewMenu(bool enabled)
        {
            bool ok = false;
            try
            {
                // FileAssociation.UseClientAsTarget runs before every registration change. An
                // exception from either call reports failure.
                FileAssociation.UseClientAsTarget();
                ok = FileAssociation.SetNewMenuRegistered(enabled);
            }
            catch { ok = false; }

            try { AnalyticsTracker.TrackNewMenuToggle(enabled, ok); } catch { }
            // Only the success flag is pushed, not the requested value.
            try { _core?.ExecuteScriptAsync("onNewMenuResult(" + (ok ? "true" : "false") + ");"); } catch { }
        }
    }
}
