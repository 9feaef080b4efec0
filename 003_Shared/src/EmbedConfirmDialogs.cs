/*
 * Builds and shows the add-in's confirmation and hint dialogs. Most dialogs hand a self-contained
 * HTML page to WebViewDialog.Show along with a COM-visible bridge object registered as a host
 * object. The page's buttons call the bridge's confirm or cancel, which runs the caller's callback
 * and then closes the dialog by its mutex category. The save-changes dialog works over web
 * messages instead: a SaveChangesSession receives ops from the page, pushes JSON replies back,
 * checks the file name and fills the SaveChangesChoice that AskSaveChanges returns. Simple notices
 * and the same-name overwrite question use MessageBox directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared.Offline;

// 通用自绘交互弹窗集合：可编辑图形确认、打开内嵌图、关闭确认、无法回到原图、保存更改、同名文件覆盖确认、本地编辑器提示等。
namespace SyraBex.Shared
{
    /// <summary>
    /// The class keeps no per-dialog state of its own; each call builds a fresh bridge or session.
    /// The only shared static members are the serializer and the overwrite provider hook.
    /// </summary>
    public static class EmbedConfirmDialogs
    {
        /// <summary>
        /// One serializer is used for two jobs: turning strings into JavaScript literals for the
        /// save page template, and parsing the messages that page posts back to the session.
        /// </summary>
        static readonly System.Web.Script.Serialization.JavaScriptSerializer Js =
            new System.Web.Script.Serialization.JavaScriptSerializer();

        /// <summary>「同名文件已存在」的用户决策：覆盖 / 自动改名（文件名后加 1 / 2 / …）/ 取消本次保存。</summary>
        public enum OverwriteDecision { Overwrite, AutoRename, Cancel }

        /// <summary>弹窗供应者（供自检覆盖用）。非 null 时 <see cref="AskOverwriteConfirm"/> 用它的
        /// 返回值代替真实弹窗。</summary>
        public static Func<string, string, OverwriteDecision> OverwriteDialogProvider;

        /// <summary>提示：发现可编辑图形，是否创建云文档并编辑。</summary>
        public static void ShowEditableGraphicConfirm(Action onConfirm, Action onCancel)
        {
            // The bridge's _fired flag makes confirm, cancel and the closed-form callback exclude
            // each other. Whichever runs first decides the outcome, so the caller gets at most one
            // of onConfirm or onCancel.
            var bridge = new EditableGraphicConfirmBridge { OnConfirm = onConfirm, OnCancel = onCancel };

            // Closing with the title-bar X reaches OnFormClosed, which calls CancelFromHost, so
            // that path counts as cancel. When a button fired first, the bridge closes the dialog
            // itself, and the later close callback finds _fired already set and does nothing. The
            // host object name editablegraphic must match the name the page reads from
            // chrome.webview.hostObjects.
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.EditableGraphicConfirm,
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,
                WhiteTitleBar = true,
                Title = "发现可编辑图形",
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new Size(380, 250),
                Mask = true,
                MaskOpacity = 0,
                Html = BuildEditableGraphicConfirmHtml(),
                HostObject = ("editablegraphic", bridge),
                OnFormClosed = () => bridge.CancelFromHost(),
                DisableContextMenu = true
            });
        }

        /// <summary>关闭「发现可编辑图形」弹窗。</summary>
        public static void Close()
        {
            // Exceptions from closing are swallowed, so calling this while no such dialog is open
            // just returns.
            try { WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.EditableGraphicConfirm); } catch { }
        }

        /// <summary>打开内嵌图 弹窗：另存我的 / 打开原图。</summary>
        public static void ShowSaveAsMineConfirm(Action onConfirm, Action onOpenOriginal)
        {
            // Here the form-closed callback maps to OnOpenOriginal, so dismissing the dialog with
            // X opens the original, the same as the left button does.
            var bridge = new SaveAsMineConfirmBridge { OnConfirm = onConfirm, OnOpenOriginal = onOpenOriginal };

            // This dialog uses the UserMismatch category, which the AI-mismatch dialog also uses.
            // Both bridges close by that category, so closing from either one closes whichever
            // UserMismatch dialog is open.
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.UserMismatch,
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,
                WhiteTitleBar = true,
                Title = "打开内嵌图",
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new Size(400, 260),
                Mask = true,
                MaskOpacity = 0,
                Html = BuildSaveAsMineConfirmHtml(),
                HostObject = ("saveasmine", bridge),
                OnFormClosed = () => bridge.OpenOriginalFromHost(),
                DisableContextMenu = true
            });
        }

        /// <summary>「云文档可用文件数不足，已使用本地编辑器打开」提示。</summary>
        public static void ShowLocalEditorFallbackHint()
        {
            // No host object is registered for this page. Its only button posts a __close__ JSON
            // string, and any exception thrown while creating the dialog is swallowed inside the
            // work item.
            Action work = () =>
            {
                try
                {
                    WebViewDialog.Show(new WebViewDialog.DialogOptions
                    {
                        Category = WebViewDialog.MutexCategory.EmbeddedLocalFallbackHint,
                        Modal = false,
                        TopMost = true,
                        ShowTitleBar = true,
                        LockSize = true,
                        WhiteTitleBar = true,
                        Title = "编辑提示",
                        TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                        SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                        LogicalSize = new Size(460, 300),
                        Mask = true,
                        MaskOpacity = 0,
                        Html = BuildLocalEditorFallbackHintHtml()
                    });
                }
                catch { }
            };
            // 弹窗需在 UI 线程上创建。
            var host = WebViewDialog.Host;
            // When a host exists, the work is marshalled onto its UI thread and the method returns
            // at once; with no host it runs on the calling thread.
            if (host != null) { host.InvokeOnUiThread(work); return; }
            work.Invoke();
        }

        /// <summary>「另存我的」需要联网登录的提示。</summary>
        public static void ShowSaveAsMineNeedNetworkHint()
        {
            // A plain OK-only message box; it has no callback and nothing follows it.
            MessageBox.Show("另存为云文档需联网登录后使用，请检查网络连接后重试。", "另存我的",
                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>本地文件插入的图打开原图需要安装客户端，可选择前往下载页。</summary>
        public static void ShowLocalOriginalNeedClientHint()
        {
            // Any answer other than Yes, including closing the box, returns without opening the
            // download page.
            if (MessageBox.Show("这张图是从本地文件插入的，打开原图需要安装官网 SyraBex 客户端。\n是否前往下载页安装？", "打开原图",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
                return;
            try
            {
                // UseShellExecute hands the URL to the shell so the default handler opens it. A
                // failure to start it is ignored.
                Process.Start(new ProcessStartInfo(Config.DownloadUrl) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>云文档对应的图打开原图需要联网的提示。</summary>
        public static void ShowOriginalNeedNetworkHint()
        {
            // An OK-only notice like the network hint above; it returns once the user dismisses
            // it.
            MessageBox.Show("这张图对应的是云文档，打开原图需联网后使用，请检查网络连接后重试。", "打开原图",
                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// This is the static page for the embedded-image dialog. The left button, with id cancel,
        /// means open the original; the right button, with id confirm, means save as mine. Both
        /// reach the host object saveasmine.
        /// </summary>
        static string BuildSaveAsMineConfirmHtml()
        {
            return @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  display:flex; flex-direction:column; align-items:center;
  position:relative;
}
.logo {
  width:40px; height:40px; margin-top:30px; border-radius:10px;
  background:linear-gradient(135deg,#1E90FF,#067BEF);
  display:flex; align-items:center; justify-content:center;
  color:#fff; font-size:18px; font-weight:700;
  box-shadow:0 4px 10px rgba(6,123,239,.25);
}
.title { font-size:16px; font-weight:600; color:#212930; margin-top:14px; }
.desc {
  margin-top:10px; font-size:13px; color:#6C7D8F; line-height:1.7;
  text-align:center; padding:0 30px;
}
.btns {
  position:absolute; bottom:22px; left:0; right:0;
  display:flex; justify-content:center; gap:12px;
}
.btn {
  height:32px; padding:0 20px; border:none; border-radius:6px;
  font-size:13px; cursor:pointer; transition:opacity .15s;
  white-space:nowrap;
}
.btn:hover { opacity:.85; }
.btn-primary {
  background:#067BEF; color:#fff;
}
.btn-secondary {
  background:#F0F2F5; color:#6C7D8F;
}
</style></head><body>
  <div class=""logo"">On</div>
  <div class=""title"">打开内嵌图</div>
  <div class=""desc"">这是一张内嵌的 SyraBex 图。<br>另存为你的云文档后即可继续编辑。</div>
  <div class=""btns"">
    <button class=""btn btn-secondary"" id=""cancel"">打开原图</button>
    <button class=""btn btn-primary"" id=""confirm"">另存我的</button>
  </div>
<script>
  var bridge = window.chrome.webview.hostObjects.saveasmine;
  // 另存我的：C# 侧先预查云文件额度，够则建云文档，不够/断网则回落本地编辑器
  document.getElementById('confirm').onclick = function(){ try { bridge.confirm(); } catch(e){} };
  // 打开原图：C# 侧按原有分流打开（本地来源→离线编辑器，其它→云文档）
  document.getElementById('cancel').onclick = function(){ try { bridge.cancel(); } catch(e){} };
</script>
</body></html>";
        }

        /// <summary>
        /// Static fallback notice page. Its single button posts a JSON string rather than calling a
        /// host object, which matches ShowLocalEditorFallbackHint registering none.
        /// </summary>
        static string BuildLocalEditorFallbackHintHtml()
        {
            return @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930; display:flex; flex-direction:column; align-items:center; justify-content:center;
  padding:0 32px; position:relative;
}
.icon {
  width:46px; height:46px; border-radius:50%;
  background:#EAF4FF; color:#067BEF;
  display:flex; align-items:center; justify-content:center;
  font-size:24px; font-weight:700; font-family:Georgia,serif; font-style:italic;
}
.heading { font-size:17px; font-weight:600; color:#212930; margin-top:18px; }
.desc {
  margin-top:10px; font-size:13px; color:#41505F; line-height:1.9; text-align:center;
}
.btn {
  margin-top:22px; min-width:120px; padding:8px 28px;
  background:#067BEF; color:#fff; font-size:13px; border:none; border-radius:6px;
  cursor:pointer; text-align:center; user-select:none;
}
.btn:hover { background:#0570DC; }
.btn:active { background:#0466C8; }
</style></head><body>
  <div class=""icon"">i</div>
  <div class=""heading"">云文档可用文件数不足</div>
  <div class=""desc"">已使用本地编辑器打开，可用图形数将受限。</div>
  <button class=""btn"" id=""ok"">知道了</button>
<script>
  document.getElementById('ok').onclick = function () {
    window.chrome.webview.postMessage('{""__close__"":true}');
  };
</script>
</body></html>";
        }

        /// <summary>「AI 绘图的图创建于另一账户，无法回到原图」弹窗：可选择新建一张 AI 图形。</summary>
        public static void ShowAiMismatchCreateNew(Action onCreateNew)
        {
            // No OnFormClosed is passed, so closing with X runs no callback. Only the 新建 button,
            // through confirm, invokes onCreateNew.
            var bridge = new AiMismatchCreateNewBridge { OnCreateNew = onCreateNew };
            // The host object name aimismatch must match the name the page script reads. Any other
            // UserMismatch dialog shares the category that the bridge closes.
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.UserMismatch,
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,
                WhiteTitleBar = true,
                Title = "无法回到原图",
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new Size(400, 270),
                Mask = true,
                MaskOpacity = 0,
                Html = BuildAiMismatchCreateNewHtml(),
                HostObject = ("aimismatch", bridge),
                DisableContextMenu = true
            });
        }

        /// <summary>
        /// Page for the AI-mismatch dialog. Button ids confirm and cancel call the bridge methods
        /// of the same names.
        /// </summary>
        static string BuildAiMismatchCreateNewHtml()
        {
            return @"<!doctype html><html><head><meta charset=""utf-8""><style>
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
  background:linear-gradient(135deg,#2ED8A6,#12B76A);
  display:flex; align-items:center; justify-content:center;
  color:#fff; font-size:18px; font-weight:700;
  box-shadow:0 4px 10px rgba(18,183,106,.25);
}
.title { font-size:16px; font-weight:600; color:#212930; margin-top:14px; }
.desc {
  margin-top:10px; font-size:13px; color:#6C7D8F; line-height:1.8;
  text-align:center; padding:0 34px;
}
.btns {
  position:absolute; bottom:20px; left:0; right:0;
  display:flex; justify-content:center; gap:12px;
}
.btn {
  height:32px; padding:0 20px; border:none; border-radius:6px;
  font-size:13px; cursor:pointer; transition:opacity .15s;
  white-space:nowrap;
}
.btn:hover { opacity:.85; }
.btn-primary { background:#067BEF; color:#fff; }
.btn-secondary { background:#F0F2F5; color:#6C7D8F; }
</style></head><body>
  <div class=""logo"">AI</div>
  <div class=""title"">无法回到原图</div>
  <div class=""desc"">这张图由「AI 绘图」生成，创建于另一账户。<br>
    当前登录账户不是创建者，无法回到原页面继续编辑。<br>
    是否新建一张 AI 图形？</div>
  <div class=""btns"">
    <button class=""btn btn-secondary"" id=""cancel"">取消</button>
    <button class=""btn btn-primary"" id=""confirm"">新建</button>
  </div>
<script>
  var bridge = window.chrome.webview.hostObjects.aimismatch;
  document.getElementById('confirm').onclick = function(){ try { bridge.confirm(); } catch(e){} };
  document.getElementById('cancel').onclick = function(){ try { bridge.cancel(); } catch(e){} };
</script>
</body></html>";
        }

        /// <summary>关闭确认弹窗（模态）。
        /// confirmIsPrimary=true 时主按钮是「确认关闭」；否则主按钮是「回到编辑器」。</summary>
        public static void ShowCloseConfirm(string title, string body, Action onConfirm, Action onCancel,
            string confirmText = "确认关闭", string cancelText = "回到编辑器", bool confirmIsPrimary = false)
        {
            // Unlike the other bridges, CloseConfirmBridge keeps no fired flag, so each button
            // click that reaches it runs its callback.
            var bridge = new CloseConfirmBridge { OnConfirm = onConfirm, OnCancel = onCancel };

            // Modal is true here, unlike the other bridge dialogs. No OnFormClosed is set, so the
            // X button closes the dialog without calling onConfirm or onCancel. The title is used
            // both as the window title and inside the generated page.
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.CloseConfirm,
                Modal = true,
                ShowTitleBar = true,
                LockSize = true,
                WhiteTitleBar = true,
                Title = title,
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new Size(380, 280),
                Mask = true,
                MaskOpacity = 0,
                Html = BuildCloseConfirmHtml(title, body, confirmText, cancelText, confirmIsPrimary),
                HostObject = ("closeconfirm", bridge),
                DisableContextMenu = true
            });
        }


        /// <summary>桥：打开内嵌图 弹窗 的 .NET 回调（脚本里的 bridge.confirm() / bridge.cancel() 跳回来）。</summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public class SaveAsMineConfirmBridge
        {
            /// <summary>
            /// Set by ShowSaveAsMineConfirm. OnConfirm runs for the right-hand button;
            /// OnOpenOriginal runs for the left button and for closing the form. Either may be
            /// null, in which case only the close happens.
            /// </summary>
            public Action OnConfirm { get; set; }
            public Action OnOpenOriginal { get; set; }
            /// <summary>
            /// Stays 0 until the first of confirm, cancel or OpenOriginalFromHost runs.
            /// Interlocked.Exchange flips it to 1 atomically, so every later or concurrent call
            /// returns at once. This stops a double click, or a button followed by the form-closed
            /// callback, from running two actions.
            /// </summary>
            private int _fired;

            /// <summary>
            /// The lowercase names matter because the page script calls bridge.confirm() and
            /// bridge.cancel(); renaming these methods breaks that call.
            /// </summary>
            public void confirm()
            {
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                // Callback exceptions are swallowed so the dialog still closes afterwards.
                try { OnConfirm?.Invoke(); } catch { }
                CloseDialog();
            }

            /// <summary>「打开原图」——按原有流程打开。</summary>
            public void cancel()
            {
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                try { OnOpenOriginal?.Invoke(); } catch { }
                CloseDialog();
            }

            /// <summary>
            /// Called from OnFormClosed. It does not close the dialog because the form is already
            /// closing.
            /// </summary>
            public void OpenOriginalFromHost()
            {
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                try { OnOpenOriginal?.Invoke(); } catch { }
            }

            /// <summary>
            /// Closes by category, not by instance, so it closes whatever UserMismatch dialog is
            /// currently shown.
            /// </summary>
            private void CloseDialog()
            {
                try { WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.UserMismatch); } catch { }
            }
        }

        /// <summary>桥：「无法回到原图」弹窗的 .NET 回调（脚本里的 bridge.confirm() / bridge.cancel() 跳回来）。</summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public class AiMismatchCreateNewBridge
        {
            /// <summary>
            /// Only confirm runs this; cancel closes the dialog without calling anything.
            /// </summary>
            public Action OnCreateNew { get; set; }
            /// <summary>
            /// The same once-only flag as in the other bridges. Here it only guards against a
            /// double click, since this dialog has no form-closed callback.
            /// </summary>
            private int _fired;

            /// <summary>「新建」——新建一张 AI 图形。</summary>
            public void confirm()
            {
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                try { OnCreateNew?.Invoke(); } catch { }
                CloseDialog();
            }

            /// <summary>「取消」——什么都不做</summary>
            public void cancel()
            {
                // The flag is still set, so a confirm arriving after cancel is ignored.
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                CloseDialog();
            }

            /// <summary>
            /// Uses the UserMismatch category, shared with the embedded-image dialog.
            /// </summary>
            private void CloseDialog()
            {
                try { WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.UserMismatch); } catch { }
            }
        }

        /// <summary>桥：可编辑图形 确认弹窗的 .NET 回调（脚本里的 bridge.confirm() / bridge.cancel() 跳回来）。</summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public class EditableGraphicConfirmBridge
        {
            /// <summary>
            /// Set by ShowEditableGraphicConfirm. OnCancel serves both the cancel button and the
            /// title-bar close.
            /// </summary>
            public Action OnConfirm { get; set; }
            public Action OnCancel { get; set; }
            /// <summary>
            /// The once-only flag shared by confirm, cancel and CancelFromHost.
            /// </summary>
            private int _fired;

            /// <summary>只响应一次，防止快速双击重复回调。</summary>
            public void confirm()
            {
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                try { OnConfirm?.Invoke(); } catch { }
                CloseDialog();
            }

            /// <summary>只响应一次，防止快速双击重复回调。</summary>
            public void cancel()
            {
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                try { OnCancel?.Invoke(); } catch { }
                CloseDialog();
            }

            /// <summary>标题栏 X 关闭：由 OnFormClosed 调回来，按取消处理。</summary>
            public void CancelFromHost()
            {
                // If a button already fired, the close callback returns here, so OnCancel never
                // runs after OnConfirm.
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                try { OnCancel?.Invoke(); } catch { }
            }

            /// <summary>
            /// Uses the same category that the static Close method targets.
            /// </summary>
            private void CloseDialog()
            {
                try { WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.EditableGraphicConfirm); } catch { }
            }
        }

        /// <summary>桥：关闭确认弹窗的 .NET 回调。</summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public class CloseConfirmBridge
        {
            /// <summary>
            /// Set by ShowCloseConfirm; each may be null.
            /// </summary>
            public Action OnConfirm { get; set; }
            public Action OnCancel { get; set; }

            /// <summary>
            /// Runs OnConfirm and then closes the CloseConfirm category. With no fired flag, a
            /// repeated message would run the callback again.
            /// </summary>
            public void confirm()
            {
                try { OnConfirm?.Invoke(); } catch { }
                CloseConfirm();
            }

            public void cancel()
            {
                try { OnCancel?.Invoke(); } catch { }
                CloseConfirm();
            }

            /// <summary>
            /// Closes the dialog without invoking either callback.
            /// </summary>
            public void close() { CloseConfirm(); }

            /// <summary>
            /// Exceptions while closing are swallowed, so a dialog that is already gone causes no
            /// error.
            /// </summary>
            private void CloseConfirm()
            {
                try { WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.CloseConfirm); } catch { }
            }
        }

        /// <summary>本机是否装了 Visio（检查 Visio.Drawing 的 ProgID 注册）。</summary>
        public static bool IsVisioInstalled()
        {
            // The ProgIDs are tried in this order, and the first key found returns true. A key
            // that throws on open is skipped, the same as a missing one.
            string[] progIds = { "Visio.Drawing.16", "Visio.Drawing.15", "Visio.Drawing.14", "Visio.Drawing.12", "Visio.Drawing.11" };
            foreach (string progId in progIds)
            {
                try
                {
                    // OpenSubKey returns null when the key is absent. The using block disposes the
                    // key handle in either case.
                    using (var k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId))
                        if (k != null) return true;
                }
                catch { }
            }
            // Reached only when none of the listed ProgIDs opened.
            return false;
        }

        /// <summary>「可编辑图形」确认弹窗页面；按钮通过宿主对象 editablegraphic 回调。</summary>
        static string BuildEditableGraphicConfirmHtml()
        {
            // Static page for the editable-graphic dialog. The button ids confirm and cancel map
            // to the bridge methods of the same names on host object editablegraphic.
            return @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  display:flex; flex-direction:column; align-items:center;
  position:relative;
}
.logo {
  width:40px; height:40px; margin-top:34px; border-radius:10px;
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
.btn-primary {
  background:#067BEF; color:#fff;
}
.btn-secondary {
  background:#F0F2F5; color:#6C7D8F;
}
</style></head><body>
  <div class=""logo"">On</div>
  <div class=""title"">发现可编辑图形</div>
  <div class=""desc"">是否使用 SyraBex 创建云文档并编辑？</div>
  <div class=""btns"">
    <button class=""btn btn-secondary"" id=""cancel"">取消</button>
    <button class=""btn btn-primary"" id=""confirm"">创建并编辑</button>
  </div>
<script>
  var bridge = window.chrome.webview.hostObjects.editablegraphic;
  // 创建并编辑：由 C# 侧负责关闭弹窗并显示等待遮罩（走 SyraBex 导入链路）
  document.getElementById('confirm').onclick = function(){ try { bridge.confirm(); } catch(e){} };
  // 取消：由 C# 侧走正规关闭路径（与标题栏 X 一致），放行原有默认链路
  document.getElementById('cancel').onclick = function(){ try { bridge.cancel(); } catch(e){} };
</script>
</body></html>";
        }

        /// <summary>关闭确认弹窗页面：正文换行转为 &lt;br&gt;，confirmIsPrimary 决定哪个按钮是主按钮（右侧蓝色）。
        /// 按钮通过宿主对象 closeconfirm 回调。</summary>
        static string BuildCloseConfirmHtml(string title, string body,
            string confirmText, string cancelText, bool confirmIsPrimary)
        {
            // Body newlines become <br>; a null body gives an empty description.
            string desc = (body ?? "").Replace("\n", "<br>");
            // confirmIsPrimary only swaps which id and text sit on each side. The script binds by
            // id, so the confirm button always calls bridge.confirm wherever it is placed.
            // Example: with the default false, the left grey button has id confirm and the label
            // 确认关闭, and the right blue button has id cancel and the label 回到编辑器.
            string secondaryId = confirmIsPrimary ? "cancel" : "confirm";
            string secondaryText = confirmIsPrimary ? cancelText : confirmText;
            string primaryId = confirmIsPrimary ? "confirm" : "cancel";
            string primaryText = confirmIsPrimary ? confirmText : cancelText;
            // The page binds to host object closeconfirm, which must match the name
            // ShowCloseConfirm registers.
            return @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  display:flex; flex-direction:column; align-items:center;
  padding-bottom:22px;
}
.logo {
  width:40px; height:40px; margin-top:34px; border-radius:10px; flex:none;
  background:linear-gradient(135deg,#1E90FF,#067BEF);
  display:flex; align-items:center; justify-content:center;
  color:#fff; font-size:18px; font-weight:700;
  box-shadow:0 4px 10px rgba(6,123,239,.25);
}
.title { font-size:16px; font-weight:600; color:#212930; margin-top:14px; flex:none; }
.desc {
  margin-top:8px; font-size:13px; color:#6C7D8F; line-height:1.6;
  text-align:center; padding:0 32px; flex:none;
}
/* 按钮走正常流而不是绝对定位钉在底部：正文行数一变，绝对定位就没有下限保护，
   多一行正文就会贴到按钮上（2026-09-24 修正）。margin-top:auto 仍把按钮压到底部，
   padding-top 则给出正文与按钮之间的**最小**间距。 */
.btns {
  margin-top:auto; padding-top:20px;
  display:flex; justify-content:center; gap:12px; flex:none;
}
.btn {
  height:32px; min-width:80px; padding:0 22px; border:none; border-radius:6px;
  font-size:13px; cursor:pointer; transition:opacity .15s;
}
.btn:hover { opacity:.85; }
.btn-primary {
  background:#067BEF; color:#fff;
}
.btn-secondary {
  background:#F0F2F5; color:#6C7D8F;
}
</style></head><body>
  <div class=""logo"">On</div>
  <div class=""title"">" + title + @"</div>
  <div class=""desc"">" + desc + @"</div>
  <div class=""btns"">
    <button class=""btn btn-secondary"" id=""" + secondaryId + @""">" + secondaryText + @"</button>
    <button class=""btn btn-primary"" id=""" + primaryId + @""">" + primaryText + @"</button>
  </div>
<script>
  var bridge = window.chrome.webview.hostObjects.closeconfirm;
  // 「本次动作」侧：记录结果并关闭弹窗，由 C# 侧真正执行（关编辑器 / 转本地编辑）
  document.getElementById('confirm').onclick = function(){ try { bridge.confirm(); } catch(e){} };
  // 「不执行」侧：走 C# 侧正规关闭路径（与标题栏 X 一致），什么都不做
  document.getElementById('cancel').onclick = function(){ try { bridge.cancel(); } catch(e){} };
</script>
</body></html>";
        }

        /// <summary>
        /// 询问「目录里已存在同名文件」的处理方式。三选一：覆盖原文件（是）/ 自动改名（否，文件名后加 1 / 2 / …，
        /// 保留原文件）/ 取消（本次保存作废）。任何异常按取消处理。
        /// </summary>
        public static OverwriteDecision AskOverwriteConfirm(string fileName, string directory)
        {
            // Any exception from the provider or from MessageBox lands in the catch and yields
            // Cancel, so callers never see an exception.
            try
            {
                // The field is copied to a local so the null check and the call see the same
                // delegate, even if another thread resets the field in between.
                var provider = OverwriteDialogProvider;
                if (provider != null)
                {
                    var scripted = provider(fileName, directory);
                    // A value outside the three named members, such as an integer cast to the
                    // enum, is treated as Cancel.
                    return scripted == OverwriteDecision.Overwrite || scripted == OverwriteDecision.AutoRename || scripted == OverwriteDecision.Cancel
                        ? scripted
                        : OverwriteDecision.Cancel;
                }

                // An empty directory is shown as （默认）. Button1 is the default button, so pressing
                // Enter chooses Yes, which means overwrite.
                DialogResult result = MessageBox.Show(
                    "目录「" + (string.IsNullOrEmpty(directory) ? "（默认）" : directory) + "」里已存在同名文件：\r\n" + fileName +
                    "\r\n\r\n点击「是」覆盖现有文件，\r\n「否」自动改名（在文件名后加 1 / 2 / ……），\r\n「取消」放弃本次保存。",
                    "同名文件已存在", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                if (result == DialogResult.Yes) return OverwriteDecision.Overwrite;
                if (result == DialogResult.No) return OverwriteDecision.AutoRename;
                // Cancel, or any other result such as closing the box, maps to Cancel.
                return OverwriteDecision.Cancel;
            }
            catch { return OverwriteDecision.Cancel; }
        }

        /// <summary>弹出「保存更改」模态弹窗（本机目录 / 云文档目录），返回用户的选择；弹窗失败按取消处理。</summary>
        public static SaveChangesChoice AskSaveChanges(SaveChangesConfirmRequest req)
        {
            // A null request is replaced by the defaults: a read-only name, no cloud tab, and
            // discard allowed.
            if (req == null) req = new SaveChangesConfirmRequest();
            // The session owns the Choice object returned below. It starts as Cancel, so closing
            // the dialog without a page message, for example with the X button, leaves Cancel.
            var session = new SaveChangesSession { Request = req, Choice = new SaveChangesChoice() };
            try
            {
                // The height is 240 when the path is locked, otherwise 320 without a cloud loader
                // or 460 with one, plus 56 when a hint note is shown. Example: unlocked,
                // CloudFolders set and a non-empty Hint give 460 + 56 = 516 logical pixels.
                int height = (req.LockedPath ? 240 : req.CloudFolders == null ? 320 : 460)
                             + (string.IsNullOrEmpty(req.Hint) ? 0 : 56);
                // OnDialogContentReady hands the form and the WebView2 to the session, which Push
                // and OnUi need; anything pushed before that is dropped because _view is still
                // null. Web messages go to session.OnMessage. An empty request title falls back to
                // the default window title.
                WebViewDialog.Show(new WebViewDialog.DialogOptions
                {
                    Category = WebViewDialog.MutexCategory.SaveChangesConfirm,
                    Modal = true,
                    ShowTitleBar = true,
                    LockSize = true,
                    WhiteTitleBar = true,
                    Title = string.IsNullOrEmpty(req.Title) ? "保存对此文件所做的更改？" : req.Title,
                    TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                    SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                    LogicalSize = new Size(420, height),
                    Mask = true,
                    MaskOpacity = 0,
                    Html = BuildSaveChangesConfirmHtml(req),
                    DisableContextMenu = true,
                    OnDialogContentReady = (form, view, content) => session.Attach(form, view),
                    OnWebMessageReceived = (view, raw) => session.OnMessage(raw)
                });
            }
            catch (Exception)
            {
                // If showing the dialog throws, the result is forced to Cancel.
                session.Choice.Choice = SaveChangesChoice.Decision.Cancel;
            }
            return session.Choice;
        }

        /// <summary>清理主文件名：去空白、去掉重复的扩展名；为空或含非法字符时返回 null。</summary>
        static string CleanMainName(string name, string extension)
        {
            // Example: name " Plan.vsdx " with extension ".vsdx" trims to "Plan.vsdx", passes the
            // character check and, because it ends with ".vsdx" ignoring case, becomes "Plan".
            string main = (name ?? "").Trim();
            if (main.Length == 0) return null;
            // The invalid-character check runs on the trimmed name before the extension is
            // stripped, so a path separator or any other character that Windows forbids in file
            // names rejects the whole name.
            if (main.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            string ext = (extension ?? "").Trim().TrimStart('.');
            // With no extension, the trimmed name is returned unchanged.
            if (ext.Length == 0) return main;
            string dotExt = "." + ext;
            if (main.EndsWith(dotExt, StringComparison.OrdinalIgnoreCase))
                main = main.Substring(0, main.Length - dotExt.Length);
            // A name that was only the extension, such as ".vsdx", strips to empty and returns
            // null.
            return main.Length != 0 ? main : null;
        }

        /// <summary>目录 + 主文件名 + 扩展名合成完整路径；任一部分无效时返回 null。</summary>
        static string CombinePath(string dir, string name, string extension)
        {
            // A null or empty directory makes the whole result null, which Finish reports as an
            // invalid file name.
            if (string.IsNullOrEmpty(dir)) return null;
            string fileName = CleanMainName(name, extension);
            if (fileName == null) return null;
            // The extension is normalised the same way as in CleanMainName and ExtSuffix, so
            // "vsdx" and ".vsdx" both end up with exactly one dot.
            string ext = (extension ?? "").Trim().TrimStart('.');
            if (ext.Length > 0) fileName = fileName + "." + ext;
            try
            {
                // Trailing slashes are trimmed before Path.Combine, and an exception there returns
                // null. Example: directory "D:\out\", name "Plan" and extension "vsdx" give
                // "D:\out\Plan.vsdx".
                return Path.Combine(dir.TrimEnd('\\', '/'), fileName);
            }
            catch { return null; }
        }

        /// <summary>保存更改弹窗页面：文件名 + 保存位置（本机 / 云文档页签），按钮经 postMessage 回发 op。</summary>
        static string BuildSaveChangesConfirmHtml(SaveChangesConfirmRequest req)
        {
            // The cloud tab appears only when a loader is supplied and the path is not locked.
            // This flag drives the panel height, its noCloud class and the hidden tabs below.
            bool showCloud = req.CloudFolders != null && !req.LockedPath;
            // An empty SaveTextLocal falls back to the insert wording in insert mode, or to 保存
            // otherwise.
            string saveTextLocal = string.IsNullOrEmpty(req.SaveTextLocal)
                ? (req.InsertMode ? "保存本地文件并插入" : "保存")
                : req.SaveTextLocal;
            string saveTextCloud = string.IsNullOrEmpty(req.SaveTextCloud) ? "保存到云文档" : req.SaveTextCloud;
            string nameValue = req.FileName;
            string suffix = ExtSuffix(req.Extension);
            // With a locked path, the input shows the full combined path instead of the main name.
            // If combining fails it shows just the directory, or an empty string. The separate
            // extension suffix is dropped.
            if (req.LockedPath)
            {
                nameValue = CombinePath(req.Directory, req.FileName, req.Extension) ?? req.Directory ?? "";
                suffix = "";
            }

            // An attribute snippet spliced in through placeholders to hide an element.
            const string hidden = " style=\"display:none\"";
            // The template uses __NAME__-style placeholders that the Replace chain below fills in.
            // The page keeps the chosen target in loc, posts {op:...} objects to the host, and
            // listens for {dir}, {tree}, {treeErr} and {err} replies. renderTree expects
            // tree.folders to be an array of objects with id, title and depth, and indents 8px
            // plus 12px per depth level.
            string html = @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  display:flex; flex-direction:column; align-items:center;
  position:relative;
}
.logo {
  width:40px; height:40px; margin-top:26px; border-radius:10px;
  background:linear-gradient(135deg,#1E90FF,#067BEF);
  display:flex; align-items:center; justify-content:center;
  color:#fff; font-size:18px; font-weight:700;
  box-shadow:0 4px 10px rgba(6,123,239,.25);
}
.title { font-size:16px; font-weight:600; color:#212930; margin-top:14px; }
/* 标题下的多画布说明（用户 2026-09-28 需求）：仅画布数 > 1 时显示 */
.note {
  width:calc(100% - 56px); margin-top:10px; padding:7px 10px;
  background:#F2F7FF; border:1px solid #D7E7FB; border-radius:6px;
  font-size:12px; color:#3C6E9F; line-height:1.6;
}
.form { width:calc(100% - 56px); margin-top:18px; position:relative; }
.label { font-size:12px; color:#6C7D8F; margin-bottom:6px; }
/* 主文件名 + 固定扩展名合成一个输入框外观：扩展名是宿主定的，只显示不可改 */
.namebox {
  display:flex; align-items:center; width:100%; height:34px; padding:0 10px;
  border:1px solid #DCDFE6; border-radius:6px; background:#fff;
}
.namebox:focus-within { border-color:#067BEF; }
.namebox[readonly] { background:#F5F6F8; cursor:default; }
.name {
  flex:1 1 auto; min-width:0; height:32px; padding:0;
  border:none; background:transparent;
  font-size:13px; color:#212930; outline:none;
}
.name[readonly] { color:#6C7D8F; cursor:default; }
.suffix { flex:0 0 auto; margin-left:2px; font-size:13px; color:#6C7D8F; user-select:none; }
.field { margin-top:14px; }
/* 保存位置：本机 / 云文档两个页签 + 一块固定高的位置浏览区（页签切换只换内容） */
.tabs { display:flex; gap:6px; margin-bottom:8px; height:26px; }
.tab {
  height:26px; line-height:26px; padding:0 12px; border-radius:13px;
  font-size:12px; color:#6C7D8F; background:#F0F2F5; cursor:pointer; user-select:none;
}
.tab.on { background:#E7F1FE; color:#067BEF; }
.panel { height:__PANELH__px; }
.pane { height:100%; }
/* 本机：整个目录路径 + 选目录按钮 */
.localrow { height:100%; display:flex; flex-direction:column; }
.localrow .cur {
  flex:1 1 auto; min-height:0; overflow:hidden; font-size:12px; color:#212930;
  line-height:18px; word-break:break-all;
}
.mini {
  flex:0 0 auto; height:28px; padding:0 10px; border:1px solid #DCDFE6; border-radius:6px;
  background:#fff; color:#067BEF; font-size:12px; cursor:pointer;
}
.mini:hover { border-color:#067BEF; }
/* 没有云文档位置时（弹窗只存本机）：浏览区压回原来那一行的高度 */
.panel.noCloud { height:34px; }
.panel.noCloud .localrow { flex-direction:row; align-items:center; }
.panel.noCloud .localrow .cur {
  flex:1 1 auto; white-space:nowrap; text-overflow:ellipsis; line-height:34px;
  border:1px solid #DCDFE6; border-radius:6px; padding:0 10px; margin-right:8px;
}
/* 云文档：扁平目录树，按 depth 缩进，超出滚动 */
.tree { height:100%; overflow:auto; border:1px solid #DCDFE6; border-radius:6px; }
.node {
  height:26px; line-height:26px; padding:0 8px; font-size:12px; color:#212930;
  cursor:pointer; white-space:nowrap; overflow:hidden; text-overflow:ellipsis;
}
.node:hover { background:#F5F8FC; }
.node.on { background:#E7F1FE; color:#067BEF; }
.tree-tip { padding:14px 8px; font-size:12px; color:#98A6B5; text-align:center; }
.hint { height:16px; margin-top:8px; font-size:12px; color:#E34D59; }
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
</style></head><body>
  <div class=""logo"">On</div>
  <div class=""title"">__TITLE__</div>
  <div class=""note"" id=""note""__NOTEHIDE__>__NOTE__</div>
  <div class=""form"">
    <div class=""label"">文件名</div>
    <div class=""namebox""__READONLY__>
      <input class=""name"" id=""name"" maxlength=""120"" spellcheck=""false"" value=""__NAME__""__READONLY__>
      <span class=""suffix"">__SUFFIX__</span>
    </div>
    <div class=""field""__PATHFIELDHIDE__>
      <div class=""label"">保存位置</div>
      <div class=""tabs""__TABSHIDE__>
        <span class=""tab on"" id=""tabLocal"">本机</span>
        <span class=""tab"" id=""tabCloud""__CLOUDHIDE__>云文档</span>
      </div>
      <div class=""panel__PANELCLS__"">
        <div class=""pane"" id=""paneLocal"">
          <div class=""localrow"">
            <span class=""cur"" id=""localDir""></span>
            <button class=""mini"" id=""btnLocal"">选择文件夹</button>
          </div>
        </div>
        <div class=""pane"" id=""paneCloud"" hidden>
          <div class=""tree"" id=""tree""></div>
        </div>
      </div>
    </div>
    <div class=""hint"" id=""hint""></div>
  </div>
  <div class=""btns"">
    <button class=""btn btn-secondary"" id=""cancel"">__CANCEL_TEXT__</button>
    <button class=""btn btn-secondary"" id=""discard""__DISCARDHIDE__>__DISCARD_TEXT__</button>
    <button class=""btn btn-primary"" id=""save"">__SAVE_TEXT__</button>
  </div>
<script>
  var input = document.getElementById('name');
  var localDir = document.getElementById('localDir');
  var hint = document.getElementById('hint');
  var treeBox = document.getElementById('tree');
  var paneLocal = document.getElementById('paneLocal');
  var paneCloud = document.getElementById('paneCloud');
  var tabLocal = document.getElementById('tabLocal');
  var tabCloud = document.getElementById('tabCloud');
  // 落点状态：mode=local 存本机目录（dir），mode=cloud 存云文档目录（folderId/folderTitle）
  var loc = { mode:'local', dir:__DIRJS__, folderId:__FID__, folderTitle:__FTITLE__, tree:null, treeErr:'', loading:false };
  // 「保存」按钮的两套文案（本机 / 云文档），随页签切换，见 renderTabs
  var saveTexts = [__SAVETEXTJS__];

  function post(v){ try { window.chrome.webview.postMessage(v); } catch(e){} }
  function esc(s){
    return String(s == null ? '' : s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;');
  }
  function renderTarget(){
    localDir.textContent = loc.dir; localDir.title = loc.dir;
  }
  function renderTabs(){
    tabLocal.className = 'tab' + (loc.mode === 'local' ? ' on' : '');
    tabCloud.className = 'tab' + (loc.mode === 'cloud' ? ' on' : '');
    paneLocal.hidden = loc.mode !== 'local';
    paneCloud.hidden = loc.mode !== 'cloud';
    document.getElementById('save').textContent = loc.mode === 'cloud' ? saveTexts[1] : saveTexts[0];
  }
  function showTreeTip(t){
    treeBox.innerHTML = '<div class=""tree-tip"">' + esc(t) + '</div>';
  }
  function renderTree(){
    var folders = (loc.tree && loc.tree.folders) || [];
    if (!folders.length) { showTreeTip('没有可用的云文档目录'); return; }
    var html = '';
    for (var i = 0; i < folders.length; i++){
      var f = folders[i] || {};
      var pad = 8 + (parseInt(f.depth, 10) || 0) * 12;
      html += '<div class=""node' + (f.id === loc.folderId ? ' on' : '') + '"" data-i=""' + i + '"" style=""padding-left:' + pad + 'px"">' + esc(f.title) + '</div>';
    }
    treeBox.innerHTML = html;
    var nodes = treeBox.getElementsByClassName('node');
    for (var j = 0; j < nodes.length; j++){
      nodes[j].onclick = function(){
        var f = folders[parseInt(this.getAttribute('data-i'), 10)] || {};
        loc.folderId = f.id || 'root';
        loc.folderTitle = f.title || '我的文件';
        loc.mode = 'cloud';
        renderTabs(); renderTree();
      };
    }
  }
  function loadTree(){
    if (loc.tree) { renderTree(); return; }
    if (loc.treeErr) { showTreeTip(loc.treeErr); return; }
    if (loc.loading) return;
    loc.loading = true;
    showTreeTip('正在加载…');
    post({ op: 'cloudFolders' });
  }

  // 宿主 → 弹窗：{dir:本机目录} / {tree:目录树} / {treeErr:原因} / {err:校验失败原因}
  window.chrome.webview.addEventListener('message', function(e){
    var d = e.data || {};
    if (typeof d === 'string') { try { d = JSON.parse(d); } catch (er) { d = {}; } }
    if (d.dir) { loc.dir = d.dir; hint.textContent = ''; renderTarget(); }
    if (d.tree) { loc.loading = false; loc.tree = d.tree; if (loc.mode === 'cloud') renderTree(); }
    if (d.treeErr) { loc.loading = false; loc.treeErr = d.treeErr; if (loc.mode === 'cloud') showTreeTip(d.treeErr); }
    if (d.err) { hint.textContent = d.err; }
  });

  tabLocal.onclick = function(){ loc.mode = 'local'; renderTabs(); };
  tabCloud.onclick = function(){ loc.mode = 'cloud'; renderTabs(); loadTree(); };
  document.getElementById('btnLocal').onclick = function(){ hint.textContent = ''; post({ op: 'pickDir' }); };
  document.getElementById('cancel').onclick = function(){ post({ op: 'cancel' }); };
  document.getElementById('discard').onclick = function(){ post({ op: 'discard' }); };
  document.getElementById('save').onclick = function(){
    var n = (input.value || '').trim();
    if (!n) { hint.textContent = '请输入文件名'; input.focus(); return; }
    post({ op: 'save', name: n, mode: loc.mode, folderId: loc.folderId, folderTitle: loc.folderTitle });
  };
  input.onkeydown = function(e){ if (e.key === 'Enter' || e.keyCode === 13) document.getElementById('save').click(); };
  renderTabs();
  renderTarget();
  if (!input.readOnly) { input.focus(); input.select(); }
</script>
</body></html>";

            // Values that land in HTML go through HtmlEsc; values that land in the script as
            // string literals go through Js.Serialize, so quotes inside them become escapes.
            // Placeholders such as __READONLY__ appear twice, and string.Replace fills every
            // occurrence. An empty cloud folder id defaults to root, and an empty title to 我的文件,
            // the same fallbacks the page uses for a tree node that lacks them. __SAVETEXTJS__
            // becomes two literals, local at index 0 and cloud at index 1.
            return html
                .Replace("__TITLE__", HtmlEsc(req.Title))
                .Replace("__NOTEHIDE__", string.IsNullOrEmpty(req.Hint) ? hidden : "")
                .Replace("__NOTE__", HtmlEsc(req.Hint))
                .Replace("__NAME__", HtmlEsc(nameValue))
                .Replace("__SUFFIX__", HtmlEsc(suffix))
                .Replace("__READONLY__", req.NameReadOnly ? " readonly" : "")
                .Replace("__DIRJS__", Js.Serialize(req.Directory ?? ""))
                .Replace("__FID__", Js.Serialize(string.IsNullOrEmpty(req.CloudFolderId) ? "root" : req.CloudFolderId))
                .Replace("__FTITLE__", Js.Serialize(string.IsNullOrEmpty(req.CloudFolderTitle) ? "我的文件" : req.CloudFolderTitle))
                .Replace("__PANELH__", showCloud ? "124" : "34")
                .Replace("__PANELCLS__", showCloud ? "" : " noCloud")
                .Replace("__TABSHIDE__", showCloud ? "" : hidden)
                .Replace("__CLOUDHIDE__", showCloud ? "" : hidden)
                .Replace("__PATHFIELDHIDE__", req.LockedPath ? hidden : "")
                .Replace("__DISCARDHIDE__", req.AllowDiscard ? "" : hidden)
                .Replace("__CANCEL_TEXT__", "取消")
                .Replace("__DISCARD_TEXT__", req.InsertMode ? "仅插入文档" : "不保存")
                .Replace("__SAVE_TEXT__", HtmlEsc(saveTextLocal))
                .Replace("__SAVETEXTJS__", Js.Serialize(saveTextLocal) + "," + Js.Serialize(saveTextCloud));
        }

        /// <summary>
        /// "vsdx", ".vsdx" and " .vsdx " all yield ".vsdx"; an empty or null value yields no
        /// suffix.
        /// </summary>
        static string ExtSuffix(string extension)
        {
            string ext = (extension ?? "").Trim().TrimStart('.');
            return ext.Length != 0 ? "." + ext : "";
        }

        /// <summary>
        /// &amp; is escaped first so the entities produced by the later replacements are not
        /// escaped twice. Double quotes are escaped because values also go into attributes such as
        /// value="__NAME__". Null becomes an empty string.
        /// </summary>
        static string HtmlEsc(string s)
        {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>「保存更改」弹窗的请求参数。</summary>
        public sealed class SaveChangesConfirmRequest
        {
            /// <summary>锁死路径：不显示保存位置，文件名框显示完整路径。</summary>
            public bool LockedPath;

            /// <summary>插入式保存：主按钮文案为「保存本地文件并插入」，「不保存」按钮为「仅插入文档」。</summary>
            public bool InsertMode;

            /// <summary>
            /// The main name shown in the input. Finish compares the final name with it
            /// case-insensitively to set NameModified, and on the local route uses it instead of
            /// the input when LockedPath is set.
            /// </summary>
            public string FileName = "";
            public bool NameReadOnly = true;        // 主文件名只读
            public string Directory = "";           // 默认/本次保存目录
            public string Extension = "";           // 实际扩展名
            public string Title = "保存对此文件所做的更改？";
            public bool AllowDiscard = true;        // 是否显示「不保存」按钮
            public string Hint = "";                // 标题下的说明；空串 = 不显示
            public string SaveTextLocal = "";       // 「保存」按钮文案（本机路线；空 = 缺省 InsertMode ? 「保存本地文件并插入」 : 「保存」）
            public string SaveTextCloud = "";       // 「保存」按钮文案（云文档路线；空 = 缺省 「保存到云文档」）
            public string CloudFolderId = "";       // 云文档页签的默认选中目录；空 = 根目录
            public string CloudFolderTitle = "";    // 与上配对的显示名
            /// <summary>云文档页签的目录树加载函数，返回目录树 JSON。为 null = 本次不提供云文档页签。</summary>
            public Func<Task<string>> CloudFolders;
        }

        /// <summary>「保存更改」弹窗的用户选择。</summary>
        public sealed class SaveChangesChoice
        {
            /// <summary>
            /// Choice starts as Cancel, so any path that never reaches Finish reports Cancel.
            /// </summary>
            public enum Decision { Cancel, Discard, Save }
            public Decision Choice = Decision.Cancel;
            /// <summary>
            /// Set only on Save, by comparing the final main name with the request's FileName,
            /// ignoring case.
            /// </summary>
            public bool NameModified;
            /// <summary>
            /// Filled only on a local save; it stays empty for cloud saves and for Cancel or
            /// Discard.
            /// </summary>
            public string FullPath = "";   // 本机保存时的完整文件路径
            public bool ToCloud;           // true 时保存到云文档
            public string Name = "";       // 文件名（不含扩展名）
            public string CloudFolderId = "";     // ToCloud 时用户选的目录 id
            public string CloudFolderTitle = "";  // 与上配对的显示名
        }

        /// <summary>一次「保存更改」弹窗的会话：接收页面消息、选择目录、加载云文档目录树、写回用户选择。</summary>
        private sealed class SaveChangesSession
        {
            /// <summary>
            /// Request is changed during the session: PickDirectory overwrites Directory with the
            /// picked folder, and Finish then uses it to build FullPath.
            /// </summary>
            internal SaveChangesConfirmRequest Request;
            internal SaveChangesChoice Choice;
            /// <summary>
            /// Null until Attach runs. Until then Push drops every message and OnUi runs work on
            /// the calling thread.
            /// </summary>
            private Form _form;
            private Microsoft.Web.WebView2.WinForms.WebView2 _view;
            /// <summary>
            /// Once-only flag for Finish. It is reset to 0 when validation fails, so the user can
            /// correct the name and save again.
            /// </summary>
            private int _fired;

            // 云文档目录树缓存与加载状态
            private string _tree;
            /// <summary>
            /// _tree holds the raw folder JSON after a successful load, and _treeLoading blocks a
            /// second concurrent request. On failure only _treeLoading is cleared.
            /// </summary>
            private bool _treeLoading;

            /// <summary>
            /// Called from OnDialogContentReady; pushes can reach the page only after this has run.
            /// </summary>
            internal void Attach(Form form, Microsoft.Web.WebView2.WinForms.WebView2 view)
            {
                _form = form;
                _view = view;
            }

            /// <summary>
            /// raw is parsed as JSON. Anything that fails to parse or is not a JSON object is
            /// ignored, and an unknown op falls through with no effect.
            /// </summary>
            internal void OnMessage(string raw)
            {
                Dictionary<string, object> o;
                try { o = Js.DeserializeObject(raw ?? "") as Dictionary<string, object>; } catch { o = null; }
                if (o == null) return;
                string op = Str(o, "op");
                OfflineLog.Write("保存弹窗消息：" + raw);

                if (op == "pickDir") { PickDirectory(); return; }
                if (op == "cloudFolders") { BeginLoadCloudFolders(); return; }
                // Cancel and discard also go through Finish, so they share the once-only guard
                // with save.
                if (op == "cancel") { Finish(SaveChangesChoice.Decision.Cancel, null, false, null, null); return; }
                if (op == "discard") { Finish(SaveChangesChoice.Decision.Discard, null, false, null, null); return; }
                if (op == "save")
                {
                    // mode must be exactly "cloud", compared ordinally, to take the cloud route.
                    // Any other value, including a missing one, saves locally.
                    Finish(SaveChangesChoice.Decision.Save,
                        Str(o, "name"),
                        string.Equals(Str(o, "mode"), "cloud", StringComparison.Ordinal),
                        Str(o, "folderId"),
                        Str(o, "folderTitle"));
                }
            }

            /// <summary>打开系统「选择文件夹」对话框；期间临时取消弹窗的置顶，结束后恢复。</summary>
            private void PickDirectory()
            {
                // Runs on the UI thread, because the folder dialog and the form's TopMost must be
                // used from there.
                OnUi(() =>
                {
                    // The owner is used only while the form is alive; wasTop records its state so
                    // finally can restore it.
                    Form owner = (_form != null && !_form.IsDisposed) ? _form : null;
                    bool wasTop = owner != null && owner.TopMost;
                    try
                    {
                        using (var dlg = new FolderBrowserDialog())
                        {
                            dlg.Description = "选择保存位置";
                            dlg.ShowNewFolderButton = true;
                            string cur = Request.Directory;
                            // The start folder is preselected only if it still exists.
                            if (!string.IsNullOrEmpty(cur) && System.IO.Directory.Exists(cur)) dlg.SelectedPath = cur;
                            // TopMost is cleared before ShowDialog so the folder picker is not
                            // covered by the topmost dialog. It is restored in finally even if
                            // ShowDialog throws.
                            if (owner != null) owner.TopMost = false;
                            DialogResult dr = (owner != null) ? dlg.ShowDialog(owner) : dlg.ShowDialog();
                            // Cancelling, or an empty selection, leaves Request.Directory and the
                            // page unchanged.
                            if (dr != DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath))
                            {
                                OfflineLog.Write("保存弹窗：选择位置取消/失败 ret=" + dr + " path=" + dlg.SelectedPath);
                                return;
                            }
                            Request.Directory = dlg.SelectedPath;
                            OfflineLog.Write("保存弹窗：选择位置 → " + dlg.SelectedPath);
                            // The page's dir handler updates the shown path and clears any error
                            // hint.
                            Push("{\"dir\":" + Js.Serialize(dlg.SelectedPath) + "}");
                        }
                    }
                    catch (Exception e)
                    {
                        // The error appears in the page's red hint line.
                        Push("{\"err\":" + Js.Serialize("打开选择位置失败：" + e.Message) + "}");
                    }
                    finally
                    {
                        if (owner != null && wasTop) { try { owner.TopMost = true; } catch { } }
                    }
                });
            }

            /// <summary>开始加载云文档目录树（已加载或加载中时不重复）。
            /// 成功回 {tree:目录树 JSON}，失败回 {treeErr:原因}。</summary>
            private void BeginLoadCloudFolders()
            {
                // Returns early when a tree is cached or a load is running, so repeated tab clicks
                // send at most one request.
                if (!string.IsNullOrEmpty(_tree) || _treeLoading) return;
                Func<Task<string>> loader = Request.CloudFolders;
                if (loader == null)
                {
                    // Without a loader the page gets a treeErr, which it stores and shows in place
                    // of the tree.
                    Push("{\"treeErr\":" + Js.Serialize("云文档目录不可用") + "}");
                    return;
                }
                _treeLoading = true;
                // The returned task is not awaited. LoadCloudFoldersCoreAsync catches its own
                // exceptions and reports them through Push.
                OnUi(() => { LoadCloudFoldersCoreAsync(); });
            }

            /// <summary>目录树加载核心；空结果或异常时回 {treeErr}，页面可再次切换页签重试。</summary>
            private async Task LoadCloudFoldersCoreAsync()
            {
                try
                {
                    // The await may resume on another thread; Push marshals back to the form when
                    // that is needed.
                    string json = await Request.CloudFolders();
                    // An empty result is treated as a failure by throwing into the catch below.
                    if (string.IsNullOrEmpty(json)) throw new InvalidOperationException("目录树为空");

                    // On success _treeLoading stays true, but the cached _tree already blocks any
                    // further load.
                    _tree = json;
                    // json is inserted without quoting, so the loader must return a valid JSON
                    // value whose folders array the page can read.
                    Push("{\"tree\":" + json + "}");
                }
                catch (Exception ex)
                {
                    // Clearing the flag lets a later cloudFolders message start a new load; _tree
                    // stays unset.
                    _treeLoading = false;
                    Push("{\"treeErr\":" + Js.Serialize("获取云文档目录失败：" + ex.Message) + "}");
                }
            }

            private void Finish(SaveChangesChoice.Decision decision, string name,
                                bool cloud, string folderId, string folderTitle)
            {
                // The flag is set before dispatching to the UI thread, so a second message
                // arriving in the meantime is dropped.
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                // Choice is written and the form is closed only inside this UI-thread work item.
                OnUi(() =>
                {
                    if (decision == SaveChangesChoice.Decision.Save)
                    {
                        if (cloud)
                        {
                            // 云文档路线：只需文件名与目录，没有本地全路径。
                            string clean = CleanMainName(name, Request.Extension);
                            // On an invalid name the flag is reset and an err message is shown,
                            // leaving the dialog open for another attempt.
                            if (clean == null)
                            {
                                System.Threading.Interlocked.Exchange(ref _fired, 0);
                                Push("{\"err\":" + Js.Serialize("文件名无效，请重新输入") + "}");
                                return;
                            }
                            Choice.Choice = decision;
                            Choice.ToCloud = true;
                            Choice.Name = clean;
                            // Example: FileName "Plan", and a typed "plan.vsdx" with extension
                            // vsdx cleans to "plan". That equals "Plan" ignoring case, so
                            // NameModified is false.
                            Choice.NameModified = !string.Equals(clean, Request.FileName, StringComparison.OrdinalIgnoreCase);
                            // The folder id and title are taken as the page posted them; missing
                            // values become empty strings.
                            Choice.CloudFolderId = folderId ?? "";
                            Choice.CloudFolderTitle = folderTitle ?? "";
                        }
                        else
                        {
                            // 本机路线：锁死路径时以 Request.FileName 为准，否则以输入框为准；
                            // 文件名无效时提示重输。
                            string fn = Request.LockedPath ? Request.FileName : name;
                            // The name is checked on its own first. CombinePath below repeats that
                            // check and also fails when Directory is empty, so an empty directory
                            // also shows up as an invalid file name.
                            if (CleanMainName(fn, Request.Extension) == null)
                            {
                                System.Threading.Interlocked.Exchange(ref _fired, 0);
                                Push("{\"err\":" + Js.Serialize("文件名无效，请重新输入") + "}");
                                return;
                            }
                            string full = CombinePath(Request.Directory, fn, Request.Extension);
                            if (full == null)
                            {
                                System.Threading.Interlocked.Exchange(ref _fired, 0);
                                Push("{\"err\":" + Js.Serialize("文件名无效，请重新输入") + "}");
                                return;
                            }
                            OfflineLog.Write("保存弹窗：合成落点 dir=" + Request.Directory + " name=" + fn + " → " + full);
                            Choice.Choice = decision;
                            Choice.FullPath = full;
                            // The name is read back from the combined path, so it reflects the
                            // cleaned main name rather than the raw input.
                            Choice.Name = Path.GetFileNameWithoutExtension(full);
                            Choice.NameModified = !string.Equals(Choice.Name, Request.FileName, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    else
                    {
                        // Cancel and Discard only record the decision; the name and path fields
                        // stay empty.
                        Choice.Choice = decision;
                    }
                    // The form closes only after a choice is recorded; validation failures return
                    // earlier and keep it open.
                    CloseDialog();
                });
            }

            private void CloseDialog()
            {
                Form f = _form;
                // Exceptions from closing a form that is already closing are swallowed.
                try { if (f != null && !f.IsDisposed) f.Close(); } catch { }
            }

            /// <summary>向弹窗页面发送 JSON 消息；非 UI 线程先 BeginInvoke 回主线程。</summary>
            private void Push(string json)
            {
                // PostWebMessageAsJson delivers the string as a parsed object in the page's
                // message event. If the view or its CoreWebView2 is not ready, the message is
                // dropped.
                Action go = () =>
                {
                    try
                    {
                        var cw = _view == null ? null : _view.CoreWebView2;
                        if (cw != null) cw.PostWebMessageAsJson(json);
                    }
                    catch { }
                };
                Form f = _form;
                try
                {
                    // BeginInvoke is used only when the form has a handle and the caller is on
                    // another thread. In every other case, including before Attach or after
                    // disposal, go runs inline and may do nothing.
                    if (f != null && !f.IsDisposed && f.IsHandleCreated && f.InvokeRequired) { f.BeginInvoke(go); return; }
                }
                catch { }
                go();
            }

            private void OnUi(Action work)
            {
                Form f = _form;
                try
                {
                    // Uses the same marshalling rule as Push, with work wrapped so that exceptions
                    // on either path are swallowed.
                    if (f != null && !f.IsDisposed && f.IsHandleCreated && f.InvokeRequired) { f.BeginInvoke(new Action(() => { try { work(); } catch { } })); return; }
                }
                catch { }
                try { work(); } catch { }
            }

            private static string Str(Dictionary<string, object> o, string key)
            {
                if (o == null) return "";
                object v;
                // Missing keys and null values become empty strings; any other value is converted
                // with Convert.ToString, so a number posted by the page still arrives as text.
                return (o.TryGetValue(key, out v) && v != null) ? Convert.ToString(v) : "";
            }
        }
    }
}
