/*
 * Asks through a non-modal WebView dialog whether to import a file and returns the answer as a
 * Task<bool>. ConfirmAsync creates a TaskCompletionSource and builds inline HTML whose two buttons
 * post {op:'confirm'} or {op:'cancel'}. It then opens the dialog with its callbacks routed to a
 * Session. Session settles the task at most once: true on confirm, false on cancel or when the
 * window closes; after a button click it closes the window itself. With no usable shell the task
 * completes false at once, and if opening the dialog throws it completes true.
 */
namespace SyraBex.AddinClient
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;
    using static SyraBex.Shared.WebViewDialog;

    /// <summary>
    /// 文件关联打开时的"是否导入"确认，复用本地 WebView 弹窗(非模态窗）。
    /// 两个按钮：取消 / 导入。用户点击或关闭弹窗(×)→ true/false。
    /// </summary>
    internal static class ImportPrompt
    {
        /// <summary>
        /// One shared serializer parses every incoming web message.
        /// </summary>
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        /// <summary>
        /// 等用户确认是否导入。
        /// 宿主拿不到(尚未就绪)时返回 false;弹窗开不出来时退化为 true(直接走导入)。
        /// </summary>
        internal static Task<bool> ConfirmAsync(ClientHost host, string filePath)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            MainForm shell = host == null ? null : host.Shell;
            // Without a live shell no dialog can be shown, so the answer is no.
            if (shell == null || shell.IsDisposed)
            {
                tcs.TrySetResult(false);
                return tcs.Task;
            }

            // The session exists before the dialog so the callbacks below can capture it.
            Session session = new Session(tcs);
            try
            {
                // OnFormCreated stores the form so Finish can close it. Until that runs, Dialog is
                // null and Finish only sets the result.
                host.ShowDialogWindow(new DialogOptions
                {
                    Category = MutexCategory.Other,
                    Title = "导入到 SyraBex",
                    Html = BuildHtml(Path.GetFileName(filePath)),
                    Modal = false,
                    ShowTitleBar = true,
                    WhiteTitleBar = true,
                    TitleBarButtons = TitleBarButtons.ShowCloseButton,
                    SizeMode = DialogSizeMode.Fixed,
                    LogicalSize = new Size(420, 260),
                    LockSize = true,
                    Mask = true,
                    MaskOpacity = 0,
                    DisableContextMenu = true,
                    OnWebMessageReceived = (wv, raw) => session.OnMessage(raw),
                    OnFormClosed = session.Closed,
                    OnFormCreated = form => session.Dialog = form,
                });
            }
            catch (Exception ex)
            {
                ClientHost.Log("导入确认弹窗打开失败: " + ex.Message);
                tcs.TrySetResult(true); // 兜底：弹不出来就直接导入。
            }

            return tcs.Task;
        }

        /// <summary>内联 HTML。仅两个按钮向宿主发消息；关闭按钮走窗口 ×。</summary>
        private static string BuildHtml(string fileName)
        {
            // Only the file name is escaped; the rest of the text, including the <br>, is fixed
            // markup.
            string descText = "将「" + HtmlEsc(fileName) + "」导入 SyraBex，多端随时在线编辑。"
                              + "<br>导入后生成一份云端文件，本地原文件不受影响。";
            // The page script posts a plain object with an op field through
            // window.chrome.webview.postMessage and swallows errors when that bridge is absent.
            // Closing goes through the title bar ×, not the page.
            return "<!doctype html><html><head><meta charset=\"utf-8\"><style>\n"
                 + "* { margin:0; padding:0; box-sizing:border-box; }\n"
                 + "html,body { height:100%; }\n"
                 + "body {\n"
                 + "  font-family: -apple-system, \"PingFang SC\", \"Microsoft YaHei UI\", \"Segoe UI\", Roboto, Helvetica, Arial, sans-serif;\n"
                 + "  background:#fff; color:#212930;\n"
                 + "  display:flex; flex-direction:column; align-items:center;\n"
                 + "  position:relative;\n"
                 + "}\n"
                 + ".logo {\n"
                 + "  width:40px; height:40px; margin-top:34px; border-radius:10px;\n"
                 + "  background:linear-gradient(135deg,#1E90FF,#067BEF);\n"
                 + "  display:flex; align-items:center; justify-content:center;\n"
                 + "  color:#fff; font-size:18px; font-weight:700;\n"
                 + "  box-shadow:0 4px 10px rgba(6,123,239,.25);\n"
                 + "}\n"
                 + ".title { font-size:16px; font-weight:600; color:#212930; margin-top:14px; }\n"
                 + ".desc {\n"
                 + "  margin-top:8px; font-size:13px; color:#6C7D8F; line-height:1.6;\n"
                 + "  text-align:center; padding:0 20px;\n"
                 + "}\n"
                 + ".btns {\n"
                 + "  position:absolute; bottom:22px; left:0; right:0;\n"
                 + "  display:flex; justify-content:center; gap:12px;\n"
                 + "}\n"
                 + ".btn {\n"
                 + "  height:32px; padding:0 20px; border:none; border-radius:6px;\n"
                 + "  font-size:13px; cursor:pointer; transition:opacity .15s;\n"
                 + "  font-family:inherit;\n"
                 + "}\n"
                 + ".btn:hover { opacity:.85; }\n"
                 + ".btn-primary { background:#067BEF; color:#fff; }\n"
                 + ".btn-secondary { background:#F0F2F5; color:#6C7D8F; }\n"
                 + "</style></head><body>\n"
                 + "  <div class=\"logo\">On</div>\n"
                 + "  <div class=\"title\">导入到 SyraBex</div>\n"
                 + "  <div class=\"desc\">" + descText + "</div>\n"
                 + "  <div class=\"btns\">\n"
                 + "    <button class=\"btn btn-secondary\" id=\"cancel\">取消</button>\n"
                 + "    <button class=\"btn btn-primary\" id=\"confirm\">导入</button>\n"
                 + "  </div>\n"
                 + "<script>\n"
                 + "  function post(v){ try { window.chrome.webview.postMessage(v); } catch(e){} }\n"
                 + "  document.getElementById('confirm').onclick = function(){ post({ op: 'confirm' }); };\n"
                 + "  document.getElementById('cancel').onclick = function(){ post({ op: 'cancel' }); };\n"
                 + "</script>\n"
                 + "</body></html>";
        }

        /// <summary>
        /// '&amp;' is replaced first so the entities added by the later replacements are not
        /// escaped again. For example, a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c, whereas replacing
        /// '&amp;' last would turn &amp;lt; into &amp;amp;lt;.
        /// </summary>
        private static string HtmlEsc(string s)
        {
            return (s ?? "")
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }

        private sealed class Session
        {
            private readonly TaskCompletionSource<bool> _tcs;
            internal Form Dialog;
            /// <summary>
            /// The first Finish sets this to 1 through Interlocked.Exchange, so only one outcome is
            /// applied even when calls come from different threads.
            /// </summary>
            private int _fired; // 0=未决 1=已决

            internal Session(TaskCompletionSource<bool> tcs)
            {
                this._tcs = tcs;
            }

            /// <summary>JS 发来的是 {op, ...} 对象。</summary>
            internal void OnMessage(string raw)
            {
                // Malformed JSON, a payload that is not an object, or a missing op leaves op
                // empty. Any op other than confirm or cancel is ignored, and the dialog stays
                // open.
                string op = "";
                try
                {
                    var message = Js.DeserializeObject(raw ?? "") as Dictionary<string, object>;
                    object o;
                    if (message != null && message.TryGetValue("op", out o))
                    {
                        op = Convert.ToString(o);
                    }
                }
                catch
                {
                }

                if (op == "confirm")
                {
                    this.Finish(true);
                }
                else if (op == "cancel")
                {
                    this.Finish(false);
                }
            }

            /// <summary>弹窗关闭(含标题栏 ×)时调用。</summary>
            internal void Closed()
            {
                // If a button already decided, this call does nothing: Finish sets _fired before
                // closing the form, and the close then arrives here as a second call that is
                // ignored.
                this.Finish(false);
            }

            private void Finish(bool ok)
            {
                if (Interlocked.Exchange(ref this._fired, 1) != 0)
                {
                    return; // 只触发一次回调
                }

                // 关闭残壳。调用方本就不依赖弹窗状态,无需阻塞等关闭动画。
                Form f = this.Dialog;
                // From another thread, the close and the result are both posted to the form's UI
                // thread with BeginInvoke, and the result is set after Close is called. If
                // BeginInvoke throws, control falls through to the direct close below.
                if (f != null && !f.IsDisposed)
                {
                    try
                    {
                        if (f.InvokeRequired)
                        {
                            f.BeginInvoke((Action)(() =>
                            {
                                try { f.Close(); } catch { }
                                this._tcs.TrySetResult(ok);
                            }));
                            return;
                        }
                    }
                    catch
                    {
                    }
                }

                // On the UI thread, or when there is no form, the form is closed directly and the
                // result is set here.
                try
                {
                    if (f != null && !f.IsDisposed)
                    {
                        f.Close();
                    }
                }
                catch
                {
                }

                this._tcs.TrySetResult(ok);
            }
        }
    }
}
