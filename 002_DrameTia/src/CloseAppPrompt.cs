/*
 * Shows a small non-modal WebView dialog that asks whether to minimise the client to the tray,
 * exit it, or cancel. The page's reply is turned into one of the two actions the caller supplies.
 * Show closes any dialog still tracked in the static _current, builds the HTML (hiding the exit
 * button when no exit action is given), and wires the dialog's message, close and create callbacks
 * to a Session created for that dialog. The Session reads the op field from the page message and
 * lets only the first choice, or the window closing, take effect. If the dialog cannot be opened,
 * the minimise action runs instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using WebViewDialog = SyraBex.Shared.WebViewDialog;

namespace SyraBex.AddinClient
{
    /// <summary>关闭客户端确认弹窗（Client Host 侧）：选择最小化到托盘、退出客户端或取消。</summary>
    internal static class CloseAppPrompt
    {
        /// <summary>
        /// Tracks the most recently created prompt so that a second Show can close it first.
        /// Session.Closed clears it only while it still refers to that session's own form.
        /// </summary>
        private static Form _current;

        /// <summary>打开确认弹窗：最小化到托盘 / 退出客户端。exitApp 为空时隐藏退出按钮。</summary>
        internal static void Show(ClientHost host, Action minimizeToTray, Action exitApp)
        {
            var shell = host == null ? null : host.Shell;
            // Without a live shell or a minimise action there is neither a window to host the
            // prompt nor a fallback, so nothing is shown.
            if (shell == null || shell.IsDisposed || minimizeToTray == null)
            {
                return;
            }
            var prev = _current;
            if (prev != null && !prev.IsDisposed)
            {
                // Closing the previous dialog triggers its Closed callback, which marks that
                // session as used, so a late click in the old dialog cannot run an action.
                try { prev.Close(); } catch { }
            }

            // The session exists before the dialog does; its Dialog field stays null until
            // OnFormCreated runs.
            var session = new Session { MinimizeToTray = minimizeToTray, ExitApp = exitApp };
            try
            {
                host.ShowDialogWindow(new WebViewDialog.DialogOptions
                {
                    Category = WebViewDialog.MutexCategory.General,
                    Title = "关闭 SyraBex",
                    Html = BuildHtml(exitApp != null),
                    Modal = false,
                    ShowTitleBar = true,
                    WhiteTitleBar = true,                             // 标题栏填充白色，不继承深色主题
                    TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                    SizeMode = WebViewDialog.DialogSizeMode.Auto,
                    LogicalSize = new Size(420, 230),
                    LockSize = true,
                    Mask = true,
                    MaskOpacity = 0,
                    DisableContextMenu = true,
                    OnWebMessageReceived = (wv, raw) => session.OnMessage(raw),
                    OnFormClosed = () => session.Closed(),
                    OnFormCreated = f =>
                    {
                        // Until this callback runs, Session.OnUi has no form to marshal to and
                        // runs its work directly on the calling thread.
                        session.Dialog = f;
                        _current = f;
                    }
                });
            }
            catch (Exception ex)
            {
                ClientHost.Log("关闭客户端确认弹窗打开失败: " + ex.Message);
                _current = null;
                // If the prompt fails to open, the close request is treated as a minimise, so the
                // click is never silently lost.
                try { minimizeToTray(); } catch { }   // 兜底：异常时等同"最小化到托盘"
            }
        }

        /// <summary>
        /// Builds the page from a fixed template; only the exit button's class changes between the
        /// two variants.
        /// </summary>
        private static string BuildHtml(bool canExit)
        {
            const string tpl = @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  display:flex; flex-direction:column; align-items:center;
  position:relative;
}
.logo {
  width:40px; height:40px; margin-top:28px; border-radius:10px;
  background:linear-gradient(135deg,#1E90FF,#067BEF);
  display:flex; align-items:center; justify-content:center;
  color:#fff; font-size:18px; font-weight:700;
  box-shadow:0 4px 10px rgba(6,123,239,.25);
}
.title { font-size:16px; font-weight:600; color:#212930; margin-top:14px; }
.desc {
  margin-top:8px; font-size:13px; color:#6C7D8F; line-height:1.6;
  text-align:center; padding:0 28px;
}
.btns {
  position:absolute; bottom:22px; left:0; right:0;
  display:flex; justify-content:center; gap:12px;
}
.btn {
  height:32px; padding:0 20px; border:none; border-radius:6px;
  font-size:13px; cursor:pointer; transition:opacity .15s;
}
.btn:hover { opacity:.85; }
.btn-primary { background:#067BEF; color:#fff; }
.btn-secondary { background:#F0F2F5; color:#6C7D8F; }
.btn.hide { display:none; }
</style></head><body>
  <div class=""logo"">On</div>
  <div class=""title"">关闭 SyraBex</div>
  <div class=""desc"">选择「最小化到托盘」可让客户端继续在后台运行，<br/>选择「退出客户端」将关闭所有窗口并结束进程。</div>
  <div class=""btns"">
    <button class=""btn btn-secondary"" id=""cancel"">取消</button>
    <button class=""btn btn-secondary"" id=""min"">最小化到托盘</button>
    <button class=""btn btn-primary __EXIT_HIDE__"" id=""exit"">退出客户端</button>
  </div>
<script>
  function post(v){ try { window.chrome.webview.postMessage(v); } catch(e){} }
  document.getElementById('min').onclick = function(){ post({ op: 'minimize' }); };
  document.getElementById('exit').onclick = function(){ post({ op: 'exit' }); };
  document.getElementById('cancel').onclick = function(){ post({ op: 'cancel' }); };
  // 键盘 Esc = 取消（与标题栏 X 同义）
  document.onkeydown = function(e){ if (e.key === 'Escape' || e.keyCode === 27) post({ op: 'cancel' }); };
</script>
</body></html>";
            // An empty replacement leaves the exit button visible. "hide" adds the .hide class,
            // whose display:none removes the button.
            return tpl.Replace("__EXIT_HIDE__", canExit ? "" : "hide");
        }

        /// <summary>
        /// Holds the actions and form for one dialog instance, so replies from an older dialog
        /// cannot reach a newer one.
        /// </summary>
        private sealed class Session
        {
            internal Action MinimizeToTray;
            internal Action ExitApp;
            internal Form Dialog;
            /// <summary>
            /// 0 until the first choice or close; Interlocked sets it to 1 once and it never goes
            /// back.
            /// </summary>
            private int _fired;

            internal void OnMessage(string raw)
            {
                var op = "";
                try
                {
                    // raw is expected to be JSON such as {"op":"minimize"}. Text that fails to
                    // parse returns early; anything else without a recognised op leaves op empty,
                    // and no branch runs.
                    var obj = new JavaScriptSerializer().DeserializeObject(raw ?? "") as Dictionary<string, object>;
                    object o;
                    if (obj != null && obj.TryGetValue("op", out o) && o != null)
                    {
                        op = Convert.ToString(o);
                    }
                }
                catch
                {
                    return;
                }
                if (op == "minimize")
                {
                    // Interlocked.Exchange tests and sets the flag in one step, so two quick
                    // clicks, or a click racing the window closing, start at most one action.
                    if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                    // The dialog is closed before the action runs, so minimising or exiting does
                    // not leave the prompt on screen.
                    OnUi(() => { CloseDialog(); Fire(MinimizeToTray); });
                }
                else if (op == "exit")
                {
                    if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                    // If ExitApp is null, Fire does nothing. The exit button is hidden in that
                    // case anyway.
                    OnUi(() => { CloseDialog(); Fire(ExitApp); });
                }
                else if (op == "cancel")
                {
                    if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                    // Cancel, also sent by the Esc key, only closes the dialog and runs no action.
                    OnUi(CloseDialog);
                }
            }

            internal void Closed()
            {
                // Closing by the title-bar X, or from code, sets the flag so later messages are
                // ignored; a close without a choice therefore runs no action.
                Interlocked.Exchange(ref _fired, 1);
                // _current is cleared only if it still refers to this dialog, so a newer prompt
                // that replaced it stays tracked.
                if (ReferenceEquals(CloseAppPrompt._current, Dialog))
                {
                    CloseAppPrompt._current = null;
                }
            }

            private static void Fire(Action action)
            {
                // A null action is skipped, and an exception from the action is logged rather than
                // thrown back into the message handler.
                if (action == null) return;
                try { action(); }
                catch (Exception ex) { ClientHost.Log("关闭客户端动作失败: " + ex.Message); }
            }

            private void CloseDialog()
            {
                var d = Dialog;
                // Close may be reached after the form was already disposed or closed by the user;
                // errors are swallowed.
                try { if (d != null && !d.IsDisposed) d.Close(); } catch { }
            }

            private void OnUi(Action work)
            {
                var d = Dialog;
                if (d != null && !d.IsDisposed)
                {
                    try
                    {
                        // Messages may arrive off the UI thread. BeginInvoke queues the work on
                        // the form's thread and returns at once; on the UI thread, or when no
                        // usable form exists, the work runs inline. Exceptions from the work are
                        // swallowed either way.
                        if (d.InvokeRequired)
                        {
                            d.BeginInvoke(new Action(() => { try { work(); } catch { } }));
                            return;
                        }
                    }
                    catch { }
                }
                try { work(); } catch { }
            }
        }
    }
}
