/*
 * Builds and shows the right-click menu for a tab, choosing among four layouts: a local file tab
 * with a path, a "local:" tab with no path, a tab without a chart id, and a cloud file tab with
 * collaboration or personal actions. Local file commands call the bridge synchronously and read
 * its JSON reply in RunSync. Cloud commands are tasks started through Run; OpFailureAsync turns
 * their JSON into null on success or an error text. After a successful cloud command, the
 * workbench page is refreshed and a toast is shown. Quick-access state is read once, before the
 * menu opens, and that fixes both the toggle label and its direction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared;
using SyraBex.Shared.Offline;
using SyraBex.Shared.TemplateLibrary;

namespace SyraBex.AddinClient
{
    /// <summary>
    /// 标签右键菜单。
    /// 本地文件：保存 / 另存为 / 复制 / 打开文件位置 / 复制文件路径 / 关闭（保存走页内 OfflineEditorHost 保存回调）。
    /// 云端文件（共享库）：协作 → 添加/取消快捷访问 / 退出协作；个人 → 移动到 / 复制到 / 快捷访问；均附刷新页面 / 关闭。
    /// </summary>
    internal sealed class TabFileMenu
    {
        private readonly MainForm _shell;
        private readonly TemplateLibraryBridge _bridge;
        private readonly float _scale;
        /// <summary>
        /// One serializer instance is shared by RunSync, OpFailureAsync, IsInQuickAccessAsync and
        /// ParseFolders.
        /// </summary>
        private readonly JavaScriptSerializer _js = new JavaScriptSerializer();

        internal TabFileMenu(MainForm shell, TemplateLibraryBridge bridge, float scale)
        {
            _shell = shell;
            _bridge = bridge;
            // A non-positive scale falls back to 1.25; for example, 0 becomes 1.25 and is passed
            // to every menu, toast and dialog.
            _scale = scale > 0 ? scale : 1.25f;
        }

        /// <summary>
        /// Being async void, any exception escaping this method would go unobserved by the caller,
        /// so the outer catch logs every failure instead.
        /// </summary>
        internal async void Show(ClientTab tab, Point screenPt)
        {
            try
            {
                if (_shell == null || tab == null) return;
                // LocalFileOf runs before the scope check. Scope() also reports Local for every
                // "local:" key, so the branch below only handles a key that is exactly "local:"
                // with an empty path.
                string local = LocalFileOf(tab);
                if (local != null) { ShowLocalFileMenu(tab, local, screenPt); return; }
                if (tab.Scope() == TabScope.Local)
                {
                    var localEntries = new List<MenuEntry>
                    {
                        new MenuEntry { Text = "保存", Click = () => InvokePageSave(tab, false) },
                        new MenuEntry { Text = "另存为", Click = () => InvokePageSave(tab, true) },
                        MenuEntry.Line,
                        new MenuEntry { Text = "关闭", Click = () => _shell.RequestCloseTab(tab) }
                    };
                    new FileContextMenu(_scale, localEntries).ShowAt(_shell, screenPt, false);
                    return;
                }

                // The workbench tab gets no menu at all when it has no chart id; any other tab
                // without one gets only refresh and close.
                string chartId = ChartIdOf(tab);
                if (string.IsNullOrEmpty(chartId))
                {
                    if (tab.IsWorkbench) return;
                    var genericEntries = new List<MenuEntry>
                    {
                        new MenuEntry { Text = "刷新页面", Click = () => _shell.ReloadTab(tab) },
                        new MenuEntry { Text = "关闭", Click = () => _shell.RequestCloseTab(tab) }
                    };
                    new FileContextMenu(_scale, genericEntries).ShowAt(_shell, screenPt, false);
                    return;
                }

                // The title falls back to the tab title and then to "", and it is used only in the
                // confirm and picker texts.
                string title = TemplateLibraryBridge.FileNameOf(chartId);
                if (string.IsNullOrEmpty(title)) title = tab.Title ?? "";
                bool collab = TemplateLibraryBridge.IsCollabFile(chartId);
                bool inQuick = false;
                // The menu waits for this query. If the query fails, the error is logged and the
                // label reads as "add", so clicking it tries to add.
                try { inQuick = await IsInQuickAccessAsync(chartId).ConfigureAwait(true); }
                catch (Exception ex) { ClientHost.Log("快捷访问状态查询失败: " + ex.Message); }
                string quickText = inQuick ? "取消快捷访问" : "添加到快捷访问";

                var entries = new List<MenuEntry>();
                if (collab)
                {
                    // inQuick is captured when the menu opens, so the click requests the opposite
                    // of that state even if it has changed since.
                    entries.Add(new MenuEntry { Text = quickText, Click = () => Run(() => SetQuickAccessAsync(chartId, !inQuick)) });
                    // Danger marks the entry, and QuitCollaAsync still asks for confirmation
                    // before calling the bridge.
                    entries.Add(new MenuEntry { Text = "退出协作", Danger = true, Click = () => Run(() => QuitCollaAsync(chartId, title, tab)) });
                }
                else
                {
                    entries.Add(new MenuEntry { Text = "移动到", Click = () => Run(() => PickFolderAsync(chartId, title, true)) });
                    entries.Add(new MenuEntry { Text = "复制到", Click = () => Run(() => PickFolderAsync(chartId, title, false)) });
                    entries.Add(new MenuEntry { Text = quickText, Click = () => Run(() => SetQuickAccessAsync(chartId, !inQuick)) });
                }
                entries.Add(new MenuEntry { Text = "刷新页面", Click = () => _shell.ReloadTab(tab) });
                entries.Add(new MenuEntry { Text = "关闭", Click = () => _shell.RequestCloseTab(tab) });
                new FileContextMenu(_scale, entries).ShowAt(_shell, screenPt, false);
            }
            catch (Exception ex)
            {
                ClientHost.Log("标签右键菜单失败: " + ex.Message);
            }
        }

        // ---------- 文件身份取值 ----------

        private static string ChartIdOf(ClientTab tab)
        {
            if (tab == null) return "";
            return tab.ChartId();
        }

        // ---------- 本地文件菜单 ----------

        private static string LocalFileOf(ClientTab tab)
        {
            // The prefix test is ordinal and case-sensitive. For example, "local:D:\a.txt" yields
            // "D:\a.txt", while "local:" and "Local:x" both yield null.
            if (tab == null || string.IsNullOrEmpty(tab.Key)) return null;
            if (!tab.Key.StartsWith("local:", StringComparison.Ordinal)) return null;
            string p = tab.Key.Substring("local:".Length);
            return p.Length == 0 ? null : p;
        }

        private void ShowLocalFileMenu(ClientTab tab, string localFile, Point screenPt)
        {
            // These bridge calls return JSON synchronously and RunSync reads the reply. "Open file
            // location" passes no success text, so it shows no toast on success.
            var entries = new List<MenuEntry>
            {
                new MenuEntry { Text = "保存", Click = () => InvokePageSave(tab, false) },
                new MenuEntry { Text = "另存为", Click = () => InvokePageSave(tab, true) },
                MenuEntry.Line,
                new MenuEntry { Text = "复制", Click = () => RunSync(_bridge.CopyLocalFile(localFile), "已复制文件") },
                new MenuEntry { Text = "打开文件位置", Click = () => RunSync(_bridge.RevealLocalFile(localFile), null) },
                new MenuEntry { Text = "复制文件路径", Click = () => RunSync(_bridge.CopyText(localFile), "已复制文件路径") },
                new MenuEntry { Text = "关闭", Click = () => _shell.RequestCloseTab(tab) }
            };
            new FileContextMenu(_scale, entries).ShowAt(_shell, screenPt, false);
        }

        /// <summary>右键「保存 / 另存为」：在文档自己的页面里执行保存。</summary>
        private async void InvokePageSave(ClientTab tab, bool saveAs)
        {
            try
            {
                // A disposed WebView2 is not touched; a null core is passed instead, and
                // InvokePageSaveAsync decides the outcome.
                WebView2 wv = tab == null ? null : tab.WebView;
                var core = wv != null && !wv.IsDisposed ? wv.CoreWebView2 : null;
                bool ok = await OfflineEditorHost.InvokePageSaveAsync(tab == null ? null : tab.Host, core, saveAs).ConfigureAwait(true);
                if (!ok)
                {
                    ClientHost.Log("本地文档右键菜单：页面未接受" + (saveAs ? "另存为" : "保存"));
                    // Toasts are wrapped so that a failure while showing one cannot escape this
                    // async void method.
                    try { NativeDialogs.Toast(_shell, _scale, "页面尚未就绪，请稍后再试"); } catch { }
                }
            }
            catch (Exception ex)
            {
                ClientHost.Log("本地文档右键菜单：唤起" + (saveAs ? "另存为" : "保存") + "异常: " + ex.Message);
                try { NativeDialogs.Toast(_shell, _scale, "操作失败，请稍后再试"); } catch { }
            }
        }

        /// <summary>
        /// A reply with "ok" true shows the optional toast. Any other reply, including one that is
        /// not a JSON object, shows "msg" or the generic failure text, and parse exceptions are
        /// shown with their message.
        /// </summary>
        private void RunSync(string json, string okText)
        {
            try
            {
                var obj = _js.DeserializeObject(json ?? "") as Dictionary<string, object>;
                if (IsTrue(obj, "ok"))
                {
                    if (!string.IsNullOrEmpty(okText)) NativeDialogs.Toast(_shell, _scale, okText);
                    return;
                }
                string msg = Str(obj, "msg");
                NativeDialogs.Error(_shell, string.IsNullOrEmpty(msg) ? "操作失败" : msg);
            }
            catch (Exception ex) { NativeDialogs.Error(_shell, "操作失败：" + ex.Message); }
        }

        // ---------- 共享库文件菜单 ----------

        private async System.Threading.Tasks.Task QuitCollaAsync(string chartId, string title, ClientTab tab)
        {
            string msg = "退出后将无法再访问他人共享的“" + title + "”。确定退出协作？";
            // Nothing is sent unless the user confirms; the tab is closed only after the bridge
            // reports success.
            if (!NativeDialogs.Confirm(_shell, _scale, "退出协作", msg, "退出", true)) return;
            string err = await OpFailureAsync(_bridge.QuitColla(chartId)).ConfigureAwait(true);
            if (err != null) { NativeDialogs.Error(_shell, err); return; }
            _shell.CloseTab(tab);
            RefreshWorkbench();
            NativeDialogs.Toast(_shell, _scale, "已退出协作");
        }

        private async System.Threading.Tasks.Task PickFolderAsync(string chartId, string title, bool move)
        {
            string verb = move ? "移动" : "复制";
            string treeJson;
            try { treeJson = await _bridge.GetFolderTree().ConfigureAwait(true); }
            catch (Exception ex) { NativeDialogs.Error(_shell, "目录加载失败：" + ex.Message); return; }
            // A null list covers every malformed reply, including "ok" not being true, so the
            // picker never opens on bad data.
            var folders = ParseFolders(treeJson);
            if (folders == null) { NativeDialogs.Error(_shell, "目录加载失败"); return; }

            string selected;
            using (var dlg = new FolderPickerDialog(_scale, verb + "到", "将“" + title + "”" + verb + "到：", verb, folders, "我的文件"))
            {
                if (dlg.ShowDialog(_shell) != DialogResult.OK) return;
                selected = dlg.SelectedId;
            }
            // Cancelling the dialog, or confirming with no folder selected, leaves the file
            // untouched; only the chosen move or copy is started.
            if (string.IsNullOrEmpty(selected)) return;
            string err = await OpFailureAsync(move ? _bridge.MoveFile(chartId, selected) : _bridge.CopyFile(chartId, selected)).ConfigureAwait(true);
            if (err != null) { NativeDialogs.Error(_shell, err); return; }
            RefreshWorkbench();
            NativeDialogs.Toast(_shell, _scale, move ? "已移动" : "已复制");
        }

        private async System.Threading.Tasks.Task SetQuickAccessAsync(string chartId, bool add)
        {
            string err = await OpFailureAsync(add ? _bridge.AddShortAccess(chartId) : _bridge.RemoveShortAccess(chartId)).ConfigureAwait(true);
            if (err != null) { NativeDialogs.Error(_shell, err); return; }
            RefreshWorkbench();
            NativeDialogs.Toast(_shell, _scale, add ? "已添加到快捷访问" : "已取消快捷访问");
        }

        /// <summary>
        /// Refresh errors are swallowed so that a succeeded operation is not reported as failed.
        /// </summary>
        private void RefreshWorkbench()
        {
            try { _shell.RefreshWorkbenchPage(); } catch { }
        }

        /// <summary>
        /// This wrapper logs the full exception and shows its message, so faults from the menu's
        /// async tasks reach the user; a null work delegate is ignored.
        /// </summary>
        private async void Run(Func<System.Threading.Tasks.Task> work)
        {
            try { if (work != null) await work().ConfigureAwait(true); }
            catch (Exception ex) { ClientHost.Log("标签文件操作异常: " + ex); NativeDialogs.Error(_shell, "操作失败：" + ex.Message); }
        }

        // ---------- 工具 ----------

        /// <summary>
        /// 共享库命令返回的是「桥接结果」：失败形如 {"ok":false,"msg":"…"}。
        /// 成功 → null、失败 → msg，让菜单能弹明确的错误框。
        /// </summary>
        private async System.Threading.Tasks.Task<string> OpFailureAsync(System.Threading.Tasks.Task<string> op)
        {
            string json;
            try { json = await op.ConfigureAwait(true); }
            catch (Exception ex) { return "操作失败：" + ex.Message; }
            // For example, {"ok":true} gives null, {"ok":false,"msg":"x"} gives "x", and
            // {"ok":false} or a reply that is not an object gives "操作失败".
            var obj = _js.DeserializeObject(json ?? "") as Dictionary<string, object>;
            if (IsTrue(obj, "ok")) return null;
            string msg = Str(obj, "msg");
            return string.IsNullOrEmpty(msg) ? "操作失败" : msg;
        }

        /// <summary>从 GetShortAccess 命令返回 JSON 中判断该文件是否已在快捷访问列表里；无数据返回 false。</summary>
        private async System.Threading.Tasks.Task<bool> IsInQuickAccessAsync(string chartId)
        {
            // Exceptions from the bridge are not caught here; Show catches them and treats the
            // file as not in quick access. The match on chartId is an ordinal string comparison.
            string json = await _bridge.GetShortAccess().ConfigureAwait(true);
            var root = _js.DeserializeObject(json ?? "") as Dictionary<string, object>;
            if (root == null) return false;
            object rowsObj;
            if (!root.TryGetValue("rows", out rowsObj)) return false;
            var rows = rowsObj as IEnumerable;
            if (rows == null) return false;
            foreach (object o in rows)
            {
                var dict = o as Dictionary<string, object>;
                if (dict != null && string.Equals(Str(dict, "chartId"), chartId, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Entries that are not objects are skipped. Missing id, title or parentId values become
        /// "", so root folders carry an empty ParentId.
        /// </summary>
        private List<FolderNode> ParseFolders(string json)
        {
            var root = _js.DeserializeObject(json ?? "") as Dictionary<string, object>;
            if (root == null || !IsTrue(root, "ok")) return null;
            object arr;
            if (!root.TryGetValue("folders", out arr)) return null;
            var list = arr as IEnumerable;
            if (list == null) return null;
            var result = new List<FolderNode>();
            foreach (object o in list)
            {
                var dict = o as Dictionary<string, object>;
                if (dict == null) continue;
                result.Add(new FolderNode { Id = Str(dict, "id"), Title = Str(dict, "title"), ParentId = Str(dict, "parentId") });
            }
            return result;
        }

        private static bool IsTrue(Dictionary<string, object> obj, string key)
        {
            object v;
            // The string form is compared to "True" ignoring case: a boolean true and the string
            // "true" both pass, while 1 or "yes" do not.
            return obj != null && obj.TryGetValue(key, out v) && v != null
                && string.Equals(Convert.ToString(v), "True", StringComparison.OrdinalIgnoreCase);
        }

        private static string Str(Dictionary<string, object> obj, string key)
        {
            object v;
            // Missing keys and null values become "", so callers only need to test for an empty
            // string.
            if (obj == null || !obj.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }
    }
}
