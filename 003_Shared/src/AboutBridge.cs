/*
 * Hosts a COM-visible object that script in the about dialog's WebView2 calls to check for,
 * download and install updates, open links and flip session settings. Each public lowercase method
 * does its work and then reports back by running a short script on the attached CoreWebView2,
 * which calls a window.__set* hook if the page defines it. Until Attach supplies the core, every
 * status, version and update-state push returns without effect. checkUpdate and downloadNow leave
 * a pending-update record through AutoUpdate, and restartNow reads that record to launch the
 * installer.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SyraBex.Shared
{
    /// <summary>
    /// 关于弹窗内嵌 WebView2 的宿主 COM 对象，供页面脚本调用。
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class AboutBridge
    {
        /// <summary>
        /// Target of close(); it can be swapped through SetForm, and close() does nothing while it
        /// is null.
        /// </summary>
        private Form _form;
        /// <summary>
        /// Every push to the page goes through this core; it stays null until Attach is called.
        /// </summary>
        private CoreWebView2 _core;
        public AboutBridge(Form form) { _form = form; }
        internal void Attach(CoreWebView2 core) { _core = core; }
        internal void SetForm(Form form) { _form = form; }

        public void close() { _form?.Close(); }

        /// <summary>主动检查更新 → 更新可用 / 无新版本 / 失败。</summary>
        public async void checkUpdate()
        {
            // Runs before the first await, so the message appears at once. Later results are
            // marshalled back through UiInvoke.
            SetStatus("正在检查更新…", false);
            try
            {
                var latest = await AboutDialog.FetchLatestVersionAsync();
                WebViewHostBase.UiInvoke(() =>
                {
                    if (latest == null) { SetStatus("检查更新失败，请稍后重试", true); return; }
                    var cur = WebViewHost.Current?.GetCurrentVersionString() ?? "1.0.0.0";
                    // A current version of "—" is treated as outdated, so the fetched release is
                    // offered. Otherwise a positive CompareVersion on the normalized strings means
                    // the server's version is newer.
                    if (cur == "—" || AboutDialog.CompareVersion(
                            AboutDialog.NormalizeVersion(latest.Version),
                            AboutDialog.NormalizeVersion(cur)) > 0)
                    {
                        // 强更 / 手动关自动更新 → 跳转下载页；否则走无感已下载版
                        if (latest.ForceUpdate || !WebViewHostBase.ReadAutoUpdateEnabled())
                        {
                            // A forced update, or auto-update switched off, skips the in-app
                            // download and shows the download URL as a clickable link instead.
                            SetStatusLink("发现新版本 " + latest.Version + "，点击下载", latest.DownloadUrl);
                        }
                        else
                        {
                            // 已下载 → "点击重启以更新"；否则"下载更新"
                            var pending = AutoUpdate.GetPendingIfReady();
                            // Restart is offered only when the ready package has exactly the same
                            // version string. A pending package for an older release falls through
                            // to a fresh download offer.
                            if (pending != null && pending.Version == latest.Version)
                                SetUpdateState("ready", latest.Version, latest.VersionContent, 0, "点击重启以更新");
                            else
                                SetUpdateState("available", latest.Version, latest.VersionContent, 0, "下载更新");
                        }
                    }
                    else SetStatus("已是最新版本 " + cur, false);

                    // 版本已不低于强更触发版本时立即解除内存锁
                    if (WebViewHostBase.ForceUpdateMode && !AboutDialog.IsForceUpdateRequired(latest, cur))
                    {
                        // This runs even when already up to date. When the running version no
                        // longer requires a forced update, the in-memory lock is lifted and the
                        // ribbon redrawn, and a redraw failure is ignored.
                        WebViewHostBase.SetForceUpdateMode(false, null);
                        try { WebViewHostBase.InvalidateAllRibbon(); } catch { }
                    }
                });
            }
            catch (Exception ex)
            {
                WebViewHostBase.UiInvoke(() => { SetStatus("检查更新失败：" + ex.Message, true); });
            }
        }

        /// <summary>
        /// "下载更新"按钮：拉取最新版本 → HTTPS GET → 原子落盘
        /// %LocalAppData%\shared-syraBex\updates\{ver}\setup.exe → 写 pending_update.json。
        /// </summary>
        public async void downloadNow()
        {
            try
            {
                // Auto-update off blocks this path, matching checkUpdate, which offers only a link
                // in that case.
                if (!WebViewHostBase.ReadAutoUpdateEnabled()) { WebViewHostBase.UiInvoke(() => { SetStatus("自动更新已关闭，请在设置中开启", true); }); return; }
                var latest = await AboutDialog.FetchLatestVersionAsync();
                if (latest == null || string.IsNullOrEmpty(latest.DownloadUrl))
                {
                    WebViewHostBase.UiInvoke(() => { SetStatus("下载失败：无法获取下载地址", true); });
                    return;
                }
                // Uses the layout DataDirectory/updates/<version>/setup.exe, the same one
                // CheckAndDownloadAsync builds, so a package fetched by either is recognised by
                // GetPendingIfReady.
                var versionDir = System.IO.Path.Combine(WebViewHostBase.DataDirectory, "updates", latest.Version);
                var setupPath = System.IO.Path.Combine(versionDir, "setup.exe");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(setupPath));
                // Progress may arrive from a background continuation, so each percentage is
                // marshalled to the UI thread and redraws the button as downloading.
                Action<int> onProgress = pct =>
                {
                    WebViewHostBase.UiInvoke(() =>
                    {
                        // 下载阶段：动作按钮文案改为「下载中 N%」
                        SetUpdateState("downloading", latest.Version, latest.VersionContent, pct, null);
                    });
                };
                // The file is written to a .downloading temp and moved into place only on success.
                // False means an HTTP error status or exhausted retries.
                var ok = await AutoUpdate.DownloadWithProgressAsync(latest.DownloadUrl, setupPath, onProgress);
                if (!ok)
                {
                    WebViewHostBase.UiInvoke(() => { SetStatus("下载失败，请稍后重试", true); });
                    return;
                }
                // The record is written only after setup.exe is complete. DownloadedAt uses the
                // round-trip ("o") UTC format.
                AutoUpdate.AtomicWritePending(AutoUpdate.Serialize(new AutoUpdate.PendingUpdateInfo
                {
                    Version = latest.Version,
                    SetupPath = setupPath,
                    DownloadedAt = DateTime.UtcNow.ToString("o")
                }));
                WebViewHostBase.UiInvoke(() => { SetUpdateState("ready", latest.Version, latest.VersionContent, 100, "点击重启以更新"); });
            }
            catch (Exception ex)
            {
                WebViewHostBase.UiInvoke(() => { SetStatus("下载异常：" + ex.Message, true); });
            }
        }

        /// <summary>
        /// "点击重启以更新"按钮：仅当 pending_update.json 存在且 setup.exe 文件存在时调用 TriggerInstall。
        /// 否则状态文案提示不存在。
        /// </summary>
        public void restartNow()
        {
            try
            {
                // Checked again here because the package may have been deleted, or the installed
                // version may have caught up, since the button was drawn.
                var pending = AutoUpdate.GetPendingIfReady();
                if (pending == null)
                {
                    WebViewHostBase.UiInvoke(() => { SetStatus("安装包已不存在，请重新检查更新", true); });
                    return;
                }
                // TriggerInstall also returns false when auto-update is off, so that case shows
                // this same launch-failure text.
                if (!AutoUpdate.TriggerInstall())
                {
                    WebViewHostBase.UiInvoke(() => { SetStatus("启动安装器失败，请稍后重试", true); });
                }
            }
            catch (Exception ex)
            {
                WebViewHostBase.UiInvoke(() => { SetStatus("触发安装异常：" + ex.Message, true); });
            }
        }

        public void openUrl(string url)
        {
            try { System.Diagnostics.Process.Start(url); } catch { /* ignore */ }
        }

        // ===== 开发者工具 ==========================================================
        public bool getDevToolsEnabled()
        {
            return Config.GetDebugDevToolsEnabled();
        }
        public void setDevToolsEnabled(bool enabled)
        {
            // Only the flag is stored; the dialog has to be reopened before it matters.
            Config.SetDebugDevToolsEnabled(enabled);
            SetStatus(enabled
                ? "已开启开发者工具：关闭并重开网页弹窗后，按 F12 / Ctrl+Shift+I 调起 DevTools（仅本次会话生效）。"
                : "已关闭开发者工具。", false);
        }

        // ===== 绕过强制更新 ==========================================================
        public bool getForceUpdateBypass()
        {
            return Config.GetForceUpdateBypass();
        }
        public void setForceUpdateBypass(bool enabled)
        {
            try
            {
                // Enabling lifts the force-update lock immediately. Disabling leaves this session
                // unlocked and waits for the next startup check.
                Config.SetForceUpdateBypass(enabled);
                if (enabled)
                {
                    // 立即解除强更内存锁，无需重启
                    WebViewHostBase.SetForceUpdateMode(false, null);
                    SetStatus("已绕过强制更新：所有功能已恢复，无需重启。", false);
                }
                else
                {
                    SetStatus("已关闭绕过：下次启动时若命中强更条件将恢复拦截。", false);
                }
            }
            catch (Exception ex)
            {
                SetStatus("保存失败：" + ex.Message, true);
            }
        }

        // ===== 导入方式（原生 / 网页，仅本次会话生效） ====================
        public bool getNativeImportEnabled()
        {
            return Config.GetNativeImportEnabled();
        }
        public void setNativeImportEnabled(bool enabled)
        {
            Config.SetNativeImportEnabled(enabled);
            SetStatus(enabled
                ? "已启用原生导入：下次点击导入时使用文件选择方式（仅本次会话生效）。"
                : "已关闭原生导入：下次点击导入时使用网页内嵌导入页。", false);
        }

        // ===== 跳转外链拦截（关闭后外部地址直接在容器内跳转）==============
        public bool getExternalNavGuardDisabled()
        {
            return Config.GetExternalNavGuardDisabled();
        }
        public void setExternalNavGuardDisabled(bool disabled)
        {
            Config.SetExternalNavGuardDisabled(disabled);
            SetStatus(disabled
                ? "已关闭跳转外链拦截：外部/本地地址将直接在容器内跳转，不再弹确认窗（仅本次会话生效）。"
                : "已开启跳转外链拦截：外部地址将先弹「即将离开 SyraBex」确认窗。", false);
        }

        /// <summary>把版本号推给页面显示。</summary>
        internal void PushVersion()
        {
            try
            {
                var v = WebViewHost.Current?.GetCurrentVersionString() ?? "1.0.0.0";
                SetVersion("版本 " + v);
            }
            catch { /* ignore */ }
        }

        private async void SetVersion(string text)
        {
            if (_core == null) return;
            // The script evaluates to 'ok' or a 'missing-…' marker depending on whether the hook
            // exists; the returned value is not inspected.
            var script = "if(window.__setVersion){window.__setVersion(" + EscapeJs(text) + ");'ok';}else{'missing-__setVersion';}";
            try { await _core.ExecuteScriptAsync(script); } catch { }
        }

        private async void SetStatus(string text, bool error)
        {
            if (_core == null) return;
            var script = "if(window.__setStatus){window.__setStatus(" + EscapeJs(text) + "," + (error ? "true" : "false") + ");'ok';}else{'missing-__setStatus';}";
            try { await _core.ExecuteScriptAsync(script); } catch { }
        }

        /// <summary>把状态区渲染为可点击的下载链接（强更 / 无感已关闭时使用）。</summary>
        private void SetStatusLink(string text, string url)
        {
            if (_core == null) return;
            var script = "if(window.__setStatusLink)window.__setStatusLink(" +
                EscapeJs(text) + "," + EscapeJs(url) + ");";
            _core.ExecuteScriptAsync(script);
        }

        /// <summary>按当前状态切换「检查更新」按钮区（downloading / ready / available）。</summary>
        private void SetUpdateState(string state, string version, string changelog, int percent, string actionText)
        {
            if (_core == null) return;
            // Builds an object literal with unquoted keys. Strings go through EscapeJs and null
            // becomes "", while percent is a bare integer, e.g.
            // {state:"downloading",…,percent:42,…}.
            var json = "{state:" + EscapeJs(state)
                + ",version:" + EscapeJs(version ?? "")
                + ",changelog:" + EscapeJs(changelog ?? "")
                + ",percent:" + percent.ToString()
                + ",actionText:" + EscapeJs(actionText ?? "")
                + "}";
            var script = "if(window.__setUpdateState)window.__setUpdateState(" + json + ");";
            _core.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Produces a double-quoted JavaScript literal, escaping only backslash, double quote, CR
        /// and LF; a null input gives "". For example, a"b becomes "a\"b".
        /// </summary>
        private static string EscapeJs(string s)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append('"');
            foreach (var ch in s ?? "")
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(ch); break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
