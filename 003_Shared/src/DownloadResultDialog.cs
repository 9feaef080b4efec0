/*
 * Shows a modal WebView2 dialog for a finished download and turns the page's button clicks or key
 * presses into a DownloadResultChoice passed to the caller's onResult. BuildHtml fills the page
 * template with the escaped file name and optional hint, and strips the insert button when
 * insertion is not allowed. The page posts 'save', 'insert' or 'close' back through postMessage.
 * Confirm runs onResult on the UI thread and closes the Download-category dialog only when it
 * returns true. PromptSaveDownloadedFile is a separate helper that copies a temporary download to
 * a path the user picks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace SyraBex.Shared
{
    public static class DownloadResultDialog
    {
        /// <summary>
        /// SVG 插入文档时的效果提示，可通过 <see cref="ShowDownloadResult"/> 的 insertHint 参数显示为淡色小字。
        /// </summary>
        public const string SvgInsertHint = "插入时会转换为 EMF 矢量格式，可能出现失真，效果不作保证";

        /// <summary>
        /// Page template with two placeholders, __FILE__ and __HINT__, that BuildHtml replaces.
        /// Enter posts 'insert' when the insert button exists and 'save' otherwise, and Escape
        /// posts 'close'. BuildHtml removes the insert button and its onclick line by exact text
        /// match, so those two lines must stay character-for-character equal to the strings in
        /// BuildHtml.
        /// </summary>
        private const string Template = @"<!DOCTYPE html>
<html lang=""zh-CN"">
<head>
<meta charset=""utf-8"">
<style>
  * { margin:0; padding:0; box-sizing:border-box; }
  html,body { height:100%; }
  body {
    font-family:-apple-system,""PingFang SC"",""Microsoft YaHei UI"",""Segoe UI"",Roboto,Helvetica,Arial,sans-serif;
    background:#fff; color:#212930;
    display:flex; flex-direction:column; align-items:center; justify-content:center;
    overflow:hidden; user-select:none;
    animation:fadeUp .22s ease-out;
  }
  @keyframes fadeUp { from{opacity:0; transform:translateY(8px);} to{opacity:1; transform:none;} }

  .icon { width:56px; height:56px; margin-bottom:14px; }
  .ring { stroke-dasharray:163; stroke-dashoffset:163; animation:drawRing .5s ease-out forwards; }
  .tick { stroke-dasharray:40; stroke-dashoffset:40; animation:drawTick .3s .35s ease-out forwards; }
  @keyframes drawRing { to { stroke-dashoffset:0; } }
  @keyframes drawTick { to { stroke-dashoffset:0; } }

  h1 { font-size:20px; font-weight:600; letter-spacing:.3px; }
  #file {
    max-width:320px; margin-top:8px; font-size:13px; color:#6C7D8F;
    white-space:nowrap; overflow:hidden; text-overflow:ellipsis;
  }
  .actions { display:flex; gap:12px; margin-top:24px; }
  .btn {
    min-width:134px; height:38px; padding:0 18px;
    display:inline-flex; align-items:center; justify-content:center;
    border:none; border-radius:10px; font-size:14px; font-weight:500;
    cursor:pointer; transition:box-shadow .15s,background .15s,filter .15s,transform .05s;
  }
  .btn:active { transform:scale(.98); }
  #btnSave { background:#fff; color:#067BEF; box-shadow:inset 0 0 0 1px #D3DEF0; }
  #btnSave:hover { background:#F5F9FF; }
  #btnInsert {
    background:linear-gradient(135deg,#1E90FF,#067BEF); color:#fff;
    box-shadow:0 4px 12px rgba(6,123,239,.28);
  }
  #btnInsert:hover { filter:brightness(1.06); }
  .hint {
    max-width:376px; margin-top:12px; font-size:12px; line-height:1.5;
    color:#8A98A8; text-align:center;
  }
</style>
</head>
<body>
  <svg class=""icon"" viewBox=""0 0 56 56"" width=""56"" height=""56"">
    <defs>
      <linearGradient id=""g"" x1=""0"" y1=""0"" x2=""1"" y2=""1"">
        <stop offset=""0"" stop-color=""#34D399""/>
        <stop offset=""1"" stop-color=""#059669""/>
      </linearGradient>
    </defs>
    <circle cx=""28"" cy=""28"" r=""26"" fill=""none"" stroke=""url(#g)"" stroke-width=""3"" class=""ring""/>
    <circle cx=""28"" cy=""28"" r=""24"" fill=""url(#g)""/>
    <path class=""tick"" d=""M17 29l7.5 7.5L39 21"" fill=""none"" stroke=""#fff"" stroke-width=""3.5"" stroke-linecap=""round"" stroke-linejoin=""round""/>
  </svg>
  <h1>下载完成</h1>
  <div id=""file"">__FILE__</div>
  <div class=""actions"">
    <button id=""btnSave"" class=""btn"">保存到本地</button>
    <button id=""btnInsert"" class=""btn"">图片嵌入文档</button>
  </div>
  __HINT__
  <script>
    function post(v){ try{ window.chrome.webview.postMessage(v); }catch(e){} }
    document.getElementById('btnSave').onclick = function(){ post('save'); };
    var bi = document.getElementById('btnInsert');
    if (bi) bi.onclick = function(){ post('insert'); };
    document.addEventListener('keydown', function(e){
      if (e.key === 'Escape') { post('close'); return; }
      if (e.key === 'Enter') { if (bi) post('insert'); else post('save'); }
    });
  </script>
</body>
</html>";

        /// <summary>显示下载结果对话框。onResult 返回 true=成功关闭。onConfirmed 在关闭后调用；insertHint 非空时在按钮下方显示提示文字。</summary>
        public static void ShowDownloadResult(string fileName, bool canInsert, Func<DownloadResultChoice, bool> onResult, Action onConfirmed = null, string insertHint = null)
        {
            // Shared through the closure by the message handler and Confirm, so a second click
            // while onResult is still running is ignored.
            bool busy = false;
            try
            {
                busy = false;
                // Modal dialog, 420 wide and 40 logical units taller (276 instead of 236) when a
                // hint line is shown. The Download category lets Confirm and the close message
                // find and close this same dialog.
                WebViewDialog.Show(new WebViewDialog.DialogOptions
                {
                    Category = WebViewDialog.MutexCategory.Download,
                    Modal = true,
                    ShowTitleBar = true,
                    WhiteTitleBar = true,
                    Title = "下载完成",
                    TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                    LockSize = true,
                    LogicalSize = new Size(420, string.IsNullOrEmpty(insertHint) ? 236 : 276),
                    Mask = true,
                    MaskOpacity = 0,
                    Html = BuildHtml(fileName, canInsert, insertHint),
                    OnWebMessageReceived = (wv, raw) =>
                    {
                        string d = raw;
                        // When the message arrives as a JSON string literal with its quotes, for
                        // example "save" in quotes, the quotes are stripped so it matches the
                        // plain cases below. Anything else, including null, matches no case and is
                        // ignored.
                        if (d != null && d.Length >= 2 && d[0] == '"' && d[d.Length - 1] == '"') d = d.Substring(1, d.Length - 2);
                        switch (d)
                        {
                            case "save":
                                Confirm(DownloadResultChoice.Save);
                                break;
                            case "insert":
                                Confirm(DownloadResultChoice.Insert);
                                break;
                            // Escape or the close message only closes the dialog; onResult is not
                            // called.
                            case "close":
                                WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.Download);
                                break;
                        }
                    }
                });
            }
            catch { }

            // Runs its work on the UI thread via UiInvoke. The dialog's TopMost is dropped while
            // onResult runs, so any window it opens, such as a save dialog, is not hidden behind
            // it. TopMost is restored only if the dialog stays open.
            void Confirm(DownloadResultChoice c)
            {
                if (busy) return;
                busy = true;
                WebViewHostBase.UiInvoke(new Action(delegate
                {
                    Form f = WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.Download);
                    bool wasTop = f != null && f.TopMost;
                    if (f != null) f.TopMost = false;

                    bool ok = false;
                    // A null callback or an exception from onResult counts as failure and leaves
                    // the dialog open for another try.
                    try { ok = onResult?.Invoke(c) ?? false; } catch { }

                    // Cleared before the outcome is handled, so the user can choose again after a
                    // failed attempt.
                    busy = false;
                    if (ok)
                    {
                        // On success the dialog is closed first, then a blocking info box is
                        // shown, and onConfirmed runs only after that box is dismissed.
                        WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.Download);
                        MessageBox.Show(c == DownloadResultChoice.Save ? "保存成功" : "插入成功", "SyraBex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        onConfirmed?.Invoke();
                    }
                    else
                    {
                        if (f != null && !f.IsDisposed) f.TopMost = wasTop;
                    }
                }));
            }
        }

        /// <summary>弹保存对话框，把下载的临时文件另存。返回 true=已保存。</summary>
        public static bool PromptSaveDownloadedFile(string tmpFile, string suggestedName, IWin32Window owner)
        {
            // Returns false when the temp file is missing, the user cancels, or any step throws.
            try
            {
                if (string.IsNullOrEmpty(tmpFile) || !System.IO.File.Exists(tmpFile)) return false;
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Title = "保存下载的文件";
                    // Falls back to the temp file's own name; for example, a temp path ending in
                    // abc.png suggests abc.png.
                    dlg.FileName = string.IsNullOrEmpty(suggestedName) ? System.IO.Path.GetFileName(tmpFile) : suggestedName;
                    dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
                    // Choosing the temp file's own path (compared as full paths, ignoring case)
                    // counts as saved without copying, so the file is not deleted below.
                    if (string.Equals(System.IO.Path.GetFullPath(dlg.FileName), System.IO.Path.GetFullPath(tmpFile), StringComparison.OrdinalIgnoreCase)) return true;
                    // Overwrites an existing target. The temp file is removed afterwards, and a
                    // failed delete still reports success.
                    System.IO.File.Copy(tmpFile, dlg.FileName, true);
                    try { System.IO.File.Delete(tmpFile); } catch { }
                    return true;
                }
            }
            catch { return false; }
        }

        private static string BuildHtml(string fileName, bool canInsert, string insertHint)
        {
            // File name and hint are HTML-escaped before insertion. An empty hint removes the
            // placeholder entirely, so no empty div takes up space.
            string html = Template.Replace("__FILE__", Esc(fileName));
            html = html.Replace("__HINT__", string.IsNullOrEmpty(insertHint)
                ? "" : "<div class=\"hint\">" + Esc(insertHint) + "</div>");
            // Without the button, getElementById returns null for 'btnInsert', so the page's bi is
            // null and Enter posts 'save'.
            if (!canInsert)
            {
                html = html.Replace("<button id=\"btnInsert\" class=\"btn\">图片嵌入文档</button>", "");
                html = html.Replace("if (bi) bi.onclick = function(){ post('insert'); };", "");
            }
            return html;
        }

        private static string Esc(string s)
        {
            // Ampersand is replaced first so the entities made by the later replacements are not
            // escaped again; for example, a<b&c becomes a&lt;b&amp;c. Null becomes an empty
            // string.
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }
}
