/*
 * Opens a fixed-size, non-modal about dialog whose page is filled in from an HTML template by
 * string replacement and calls back into C# through a host object named about. The same class also
 * fetches release information from a remote version endpoint and compares it with the running
 * version. ShowAbout hands one bridge to the dialog's form and WebView callbacks, and C# then
 * pushes the version and update check both on a 1.5-second timer and after a successful
 * navigation. FetchLatestVersionAsync turns the JSON reply into a LatestVersion or null. The
 * comparison methods use NormalizeVersion and CompareVersion, and a lock-guarded static field
 * keeps the last result stored through SetCachedLatest.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;

namespace SyraBex.Shared
{
    /// <summary>
    /// 关于页弹窗：通过 WebViewDialog.Show 打开内嵌 HTML，并注入名为 'about' 的宿主对象。
    ///
    /// HTML 里画版本号、更新区、服务条款/隐私政策链接以及隐藏的开发调试面板。
    /// 版本号通过 WebViewHost.GetCurrentVersionString() 获取后填进 HTML。
    /// </summary>
    public static class AboutDialog
    {
        /// <summary>
        /// Each call creates its own bridge, so every opened dialog has a separate host object. The
        /// bridge receives the form through OnFormCreated and the CoreWebView2 through
        /// OnWebViewReady. The same instance is exposed to the page as about, so script calls and
        /// the C# pushes share its state.
        /// </summary>
        public static void ShowAbout()
        {
            var bridge = new AboutBridge(null);

            // Html is built once per open, so the version string and both link URLs are read at
            // the moment the dialog opens. Mask is on with opacity 0.0, which keeps a mask in
            // place without darkening anything behind it.
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.About,
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,
                WhiteTitleBar = true,
                Title = "关于 SyraBex",
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                // 关于页专属尺寸 300×400。HTML 里也有关闭按钮（见 .close 容器），标题栏关闭保留。
                LogicalSize = new System.Drawing.Size(300, 400),
                Mask = true,
                MaskOpacity = 0.0,
                Html = BuildHtml(),
                HostObject = ("about", bridge),
                OnFormCreated = f => bridge.SetForm(f),
                OnWebViewReady = wv =>
                {
                    // Attach runs before the delayed push is scheduled, so the bridge already
                    // holds the CoreWebView2 when PushVersion and checkUpdate later run.
                    bridge.Attach(wv.CoreWebView2);
                    // 延迟 1.5 秒后推送版本并检查更新；有 UI 同步上下文时回到 UI 线程执行
                    var uiCtx = System.Threading.SynchronizationContext.Current;
                    // A Task.Delay continuation runs on a thread-pool thread, so the context
                    // captured above is used to post the work back to the callback's thread. When
                    // no context existed, the calls run directly on the pool thread. Together with
                    // OnNavigationCompleted, PushVersion and checkUpdate can each run twice for
                    // one page load.
                    System.Threading.Tasks.Task.Delay(1500).ContinueWith(_ =>
                    {
                        try
                        {
                            if (uiCtx != null)
                            {
                                uiCtx.Post(__ =>
                                {
                                    // Exceptions are swallowed both inside the posted callback and
                                    // around the whole continuation, so a failed push is never
                                    // observed from the timer task.
                                    try { bridge.PushVersion(); bridge.checkUpdate(); } catch { }
                                }, null);
                            }
                            else { bridge.PushVersion(); bridge.checkUpdate(); }
                        }
                        catch { }
                    });
                },
                OnNavigationCompleted = (wv, ok) =>
                {
                    // Nothing is pushed when navigation fails. The two calls are wrapped
                    // separately, so an exception in PushVersion does not stop checkUpdate from
                    // running.
                    if (ok)
                    {
                        try { bridge.PushVersion(); } catch { }
                        try { bridge.checkUpdate(); } catch { }
                    }
                },
            });
        }

        private static void TryOpen(string url)
        {
            // Process.Start with a bare URL string goes through shell execution. Any exception,
            // for example when no handler is registered, is discarded and nothing is reported to
            // the caller.
            try { System.Diagnostics.Process.Start(url); } catch { }
        }

        private static string BuildHtml()
        {
            // This markup for the forced-update bypass toggle is spliced into the debug panel. Its
            // ids fuBypass and fuState are the ones the script fragment below looks up, so the two
            // fragments must change together.
            string fuBypassHtml = @"
    <label><input type=""checkbox"" id=""fuBypass""> 绕过强制更新拦截</label>
    <div class=""state"" id=""fuState""></div>
    <div class=""hint"">勾选后：强制更新模式不再拦截任何功能，重启 Office 即生效。取消勾选则恢复强更拦截。仅调试使用。</div>";
            // The script reads the stored bypass flag through the host object. Promise.resolve
            // accepts either a plain value or a promise, and a throw or rejection renders the box
            // unchecked. On change it sends the new value and redraws immediately instead of
            // waiting for a read-back.
            string fuBypassJs = @"
  var _fuChk = document.getElementById('fuBypass');
  var _fuState = document.getElementById('fuState');
  function __renderFuState(enabled){
    _fuChk.checked = !!enabled;
    _fuState.textContent = enabled ? '当前状态：已绕过' : '当前状态：未绕过';
    _fuState.className = 'state ' + (enabled ? 'on' : 'off');
  }
  try { Promise.resolve(about.getForceUpdateBypass()).then(__renderFuState, function(){ __renderFuState(false); }); }
  catch(e) { __renderFuState(false); }
  _fuChk.onchange = function(e){
    var en = !!e.target.checked;
    about.setForceUpdateBypass(en);
    __renderFuState(en);
  };";

            // The page's own script never calls the functions named __set…; they are the entry
            // points for the host. Each status setter hides the update area and each update render
            // hides the status line, so only one occupies space. __setUpdateState chooses by
            // s.state. For 'downloading', s.percent is truncated and clamped, so 57.8 shows 57%
            // and 130 shows 100%. 'ready' switches the button to restart, and any other or missing
            // state shows download with s.actionText. Five clicks on the version reveal the debug
            // panel and reset the counter, with no time limit between clicks.
            string tpl = @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  display:flex; flex-direction:column; align-items:center;
  position:relative;
  overflow:hidden;
}
.close {
  position:absolute; top:12px; right:15px; width:12px; height:12px;
  cursor:pointer; opacity:.45;
}
.close:hover { opacity:.8; }
.close::before,.close::after {
  content:""""; position:absolute; left:5px; top:-1px; width:2px; height:14px; background:#9AA5B8; border-radius:1px;
}
.close::before { transform:rotate(45deg); }
.close::after { transform:rotate(-45deg); }
.logo {
  width:50px; height:50px; margin-top:50px; border-radius:12px;
  background:linear-gradient(135deg,#1E90FF,#067BEF);
  display:flex; align-items:center; justify-content:center;
  color:#fff; font-size:22px; font-weight:700; letter-spacing:.5px;
  box-shadow:0 6px 14px rgba(6,123,239,.25);
}
.title { font-size:20px; font-weight:600; color:#212930; margin-top:16px; }
.version-row {
  margin-top:6px; display:flex; align-items:center; gap:6px;
  font-size:14px; color:#6C7D8F;
}
.version { min-width:48px; text-align:center; }
.refresh {
  width:16px; height:16px; cursor:pointer; opacity:.7;
}
.refresh:hover { opacity:1; }
.refresh.spin { animation:spin 1s linear infinite; }
@keyframes spin { to { transform:rotate(360deg); } }
.status {
  margin-top:18px; font-size:12px; color:#6C7D8F; min-height:16px; text-align:center;
}
.status.error { color:#C0392B; }
.status.linked { color:#067BEF; cursor:pointer; text-decoration:underline; }
/* ── 自动更新区（用户 2026-10-08：更新日志 + 进度条 + 按钮，三档分流）── */
.update-area { display:none; margin-top:14px; text-align:left; }
.update-area.show { display:block; }
.changelog {
  background:#F2F6FA; border:1px solid #E3E8EF; border-radius:8px;
  padding:10px 12px; font-size:12px; color:#41505F; line-height:1.6;
  max-height:80px; overflow-y:auto; white-space:pre-wrap;
}
.changelog-title { font-size:12px; color:#6C7D8F; margin-bottom:4px; font-weight:600; }
.action-row { display:flex; align-items:center; gap:8px; margin-top:10px; }
.update-btn {
  flex:1; padding:7px 0; background:#067BEF; color:#fff; border:none;
  border-radius:6px; font-size:13px; font-weight:600; cursor:pointer; text-align:center;
}
.update-btn:hover { background:#0564CC; }
.update-btn:disabled { background:#9AA5B8; cursor:default; }
.progress-bar {
  flex:1; height:20px; background:#E3E8EF; border-radius:10px; overflow:hidden;
  position:relative;
}
.progress-fill {
  height:100%; width:0; background:linear-gradient(90deg,#067BEF,#4DA3FF);
  border-radius:10px; transition:width .3s ease;
}
.progress-text {
  position:absolute; inset:0; font-size:11px; color:#212930;
  display:flex; align-items:center; justify-content:center;
}
.privacy {
  margin-top:auto; flex-shrink:0; padding:20px 28px 16px; width:100%; text-align:center;
  font-size:12px; color:#9AA5B8; line-height:1.6; box-sizing:border-box;
}
.privacy a { color:#067BEF; text-decoration:none; }
.privacy a:hover { text-decoration:underline; }
.debug-panel {
  display:none; margin-top:14px; width:240px; padding:14px;
  border:1px solid #E3E8EF; border-radius:10px; background:#FAFBFC; text-align:left;
}
.debug-panel.show { display:block; }
.debug-panel h4 { font-size:13px; color:#212930; margin-bottom:8px; }
.debug-panel label { display:flex; align-items:center; gap:8px; font-size:12px; color:#41505F; cursor:pointer; }
.debug-panel input { width:15px; height:15px; cursor:pointer; }
.debug-panel .hint { font-size:11px; color:#9AA5B8; line-height:1.5; margin-top:8px; }
.debug-panel .state { font-size:11px; margin-top:8px; font-weight:bold; }
.debug-panel .state.on { color:#0A7D3B; }
.debug-panel .state.off { color:#9AA5B8; }
</style></head><body>
  <div class=""close"" id=""close"" title=""关闭""></div>
  <div class=""logo"">On</div>
  <div class=""title"">SyraBex</div>
  <div class=""version-row"">
    <span class=""version"" id=""version"">版本 __VERSION__</span>
    <svg class=""refresh"" id=""refresh"" viewBox=""0 0 16 16"" fill=""none"" xmlns=""http://www.w3.org/2000/svg"">
      <path d=""M13.5 8a5.5 5.5 0 1 1-1.6-3.9"" stroke=""#067BEF"" stroke-width=""1.4"" stroke-linecap=""round""/>
      <path d=""M13.5 2.2V5h-2.8"" stroke=""#067BEF"" stroke-width=""1.4"" stroke-linecap=""round"" stroke-linejoin=""round""/>
    </svg>
  </div>
  <div class=""status"" id=""status""></div>
  <div class=""update-area"" id=""updateArea"">
    <div class=""changelog-title"" id=""changelogTitle""></div>
    <div class=""changelog"" id=""changelog""></div>
    <div class=""action-row"" id=""actionRow"">
      <button class=""update-btn"" id=""updateBtn"" onclick=""onUpdateAction()"">下载更新</button>
    </div>
    <div class=""action-row"" id=""progressRow"" style=""display:none"">
      <div class=""progress-bar""><div class=""progress-fill"" id=""progressFill""></div><div class=""progress-text"" id=""progressText"">0%</div></div>
    </div>
  </div>
  <div class=""privacy"">
    我们非常在意你的隐私，请查看
    <a href=""__TOS__"" id=""terms"">服务条款</a>
    和
    <a href=""__PRIVACY__"" id=""privacy"">隐私政策</a>
  </div>
  <div class=""debug-panel"" id=""debugPanel"">
    <h4>开发调试</h4>
    <label><input type=""checkbox"" id=""devTools""> 启用 WebView 开发者工具 (F12 / 原生右键)</label>
    <div class=""state"" id=""devState""></div>
    <div class=""hint"">勾选开启：关闭并重开 Word/Excel/PPT（侧边栏重建）及所有网页弹窗后生效。恢复 WebView2 浏览器原生右键与加速键：页面内按 F12 / Ctrl+Shift+I 可调起 DevTools，网页端未屏蔽右键的区域右键会出现浏览器原生菜单（检查元素 / 重新加载 / 另存为图片等）；网页端自行拦截右键（preventDefault）的区域保持其原始行为，不强开。取消勾选即关闭（侧边栏和弹窗全部重启后生效）。仅当次 Office 会话生效，重新打开 Office 后自动恢复为关闭。<br>注意：Ctrl+F8 是研发调试快捷键，不依赖本开关，任意网页区域内随时可按。</div>
    <hr style=""border:none;border-top:1px solid #E3E8EF;margin:12px 0;"">
    __FU_BYPASS_HTML__
    <label><input type=""checkbox"" id=""nativeImport""> 使用原生导入</label>
    <div class=""state"" id=""nativeImportState""></div>
    <div class=""hint"">勾选后：导入改用原生文件选择方式（选文件→上传/解析→打开编辑器，Visio 走本地解析链路）；取消勾选则使用网页内嵌导入页。下次点击导入即生效，无需重启。仅当次 Office 会话生效，重新打开 Office 后自动恢复为关闭。</div>
    <label><input type=""checkbox"" id=""navGuardOff""> 关闭跳转外链拦截（研发联调）</label>
    <div class=""state"" id=""navGuardState""></div>
    <div class=""hint"">勾选后：不再弹「即将离开 SyraBex」确认窗，页面内点击外部链接或本地地址（如 http://192.168.x.x）直接在容器内跳转，便于本地联调。取消勾选恢复拦截（外部链接先确认、用系统浏览器打开）。立即生效，无需重启；仅当次 Office 会话生效，重新打开 Office 后自动恢复为拦截。</div>
  </div>
<script>
  function __setVersion(v){ document.getElementById('version').textContent = v; }
  function __showStatusOnly(){
    // 互斥：status 可见 → update-area 彻底 display:none（不是 hide，是不占位）
    document.getElementById('status').style.display = '';
    document.getElementById('updateArea').classList.remove('show');
  }
  function __showUpdateAreaOnly(){
    // 互斥：update-area 可见 → status 彻底 display:none（不是清空 textContent，是不占位）
    document.getElementById('status').style.display = 'none';
    document.getElementById('updateArea').classList.add('show');
  }
  function __setStatus(t,err){
    var el = document.getElementById('status');
    el.textContent = t || '';
    el.className = 'status' + (err ? ' error' : '');
    el.onclick = null;
    __showStatusOnly();
    var r = document.getElementById('refresh');
    if(t && t.indexOf('正在')>=0){ r.classList.add('spin'); } else { r.classList.remove('spin'); }
  }
  function __setStatusLink(t,url){
    var el = document.getElementById('status');
    el.textContent = t || '';
    el.className = 'status linked';
    el.onclick = function(){ about.openUrl(url); };
    __showStatusOnly();
    var r = document.getElementById('refresh');
    r.classList.remove('spin');
  }
  // C# 调：渲染更新状态
  function __setUpdateState(s){
    __showUpdateAreaOnly();
    // changelog
    var ct = document.getElementById('changelogTitle');
    var cc = document.getElementById('changelog');
    if (s.changelog) {
      ct.textContent = '新版本 ' + (s.version||'') + ' 更新日志';
      cc.textContent = s.changelog;
      ct.style.display=''; cc.style.display='';
    } else {
      ct.style.display='none'; cc.style.display='none';
    }
    var actionRow = document.getElementById('actionRow');
    var progressRow = document.getElementById('progressRow');
    var btn = document.getElementById('updateBtn');
    if (s.state === 'downloading') {
      actionRow.style.display = 'none';
      progressRow.style.display = '';
      var p = Math.max(0, Math.min(100, s.percent|0));
      document.getElementById('progressFill').style.width = p + '%';
      document.getElementById('progressText').textContent = p + '%';
    } else if (s.state === 'ready') {
      actionRow.style.display = '';
      progressRow.style.display = 'none';
      btn.textContent = '点击重启以更新';
      btn.disabled = false;
      btn.dataset.action = 'restart';
    } else {
      actionRow.style.display = '';
      progressRow.style.display = 'none';
      btn.textContent = s.actionText || '下载更新';
      btn.disabled = false;
      btn.dataset.action = 'download';
    }
  }
  function onUpdateAction(){
    var btn = document.getElementById('updateBtn');
    var act = btn.dataset.action || 'download';
    if (act === 'restart') {
      try { about.restartNow(); } catch(e) {
        btn.disabled = false;
        console.error('restartNow 异常', e);
      }
    } else {
      btn.disabled = true;
      try { about.downloadNow(); } catch(e) {
        btn.disabled = false;
      }
    }
  }
  var about = window.chrome.webview.hostObjects.about;
  document.getElementById('close').onclick = function(){ about.close(); };
  document.getElementById('refresh').onclick = function(){ about.checkUpdate(); };
  document.getElementById('terms').onclick = function(e){ e.preventDefault(); about.openUrl('__TOS__'); };
  document.getElementById('privacy').onclick = function(e){ e.preventDefault(); about.openUrl('__PRIVACY__'); };

  // 隐藏调试入口：连续点击版本号 5 次，唤出开发调试面板（无视觉提示，保持隐蔽）
  var _vc = 0;
  var _ver = document.getElementById('version');
  _ver.onclick = function(){
    _vc++;
    if (_vc >= 5) {
      document.getElementById('debugPanel').classList.add('show');
      _vc = 0;
    }
  };

  // 调试开关：以「真实持久化值」为准，避免显示态与实际状态不一致
  var _chk = document.getElementById('devTools');
  var _state = document.getElementById('devState');
  function __renderDevState(enabled){
    _chk.checked = !!enabled;
    _state.textContent = enabled ? '当前状态：已开启' : '当前状态：已关闭';
    _state.className = 'state ' + (enabled ? 'on' : 'off');
  }
  try { Promise.resolve(about.getDevToolsEnabled()).then(__renderDevState, function(){ __renderDevState(false); }); }
  catch(e) { __renderDevState(false); }
  _chk.onchange = function(e){
    var en = !!e.target.checked;
    about.setDevToolsEnabled(en);   // 内存态，仅当次会话生效
    __renderDevState(en);           // 立即按用户操作刷新显示，不因读回延迟而错位
  };

  // 强更绕过开关（DEBUG 与 Release 均注入；注：勿在本行写占位符名，会被 Replace 污染）
  __FU_BYPASS_JS__

  // 原生导入开关
  var _niChk = document.getElementById('nativeImport');
  var _niState = document.getElementById('nativeImportState');
  function __renderNiState(enabled){
    _niChk.checked = !!enabled;
    _niState.textContent = enabled ? '当前状态：已启用' : '当前状态：未启用';
    _niState.className = 'state ' + (enabled ? 'on' : 'off');
  }
  try { Promise.resolve(about.getNativeImportEnabled()).then(__renderNiState, function(){ __renderNiState(false); }); }
  catch(e) { __renderNiState(false); }
  _niChk.onchange = function(e){
    var en = !!e.target.checked;
    about.setNativeImportEnabled(en);
    __renderNiState(en);
  };

  // 关闭跳转外链拦截开关（研发联调：需进本地地址）
  var _ngChk = document.getElementById('navGuardOff');
  var _ngState = document.getElementById('navGuardState');
  function __renderNavGuardState(off){
    _ngChk.checked = !!off;
    _ngState.textContent = off ? '当前状态：拦截已关闭' : '当前状态：拦截已开启';
    _ngState.className = 'state ' + (off ? 'on' : 'off');
  }
  try { Promise.resolve(about.getExternalNavGuardDisabled()).then(__renderNavGuardState, function(){ __renderNavGuardState(false); }); }
  catch(e) { __renderNavGuardState(false); }
  _ngChk.onchange = function(e){
    var off = !!e.target.checked;
    about.setExternalNavGuardDisabled(off);
    __renderNavGuardState(off);
  };
</script>
</body></html>";

            return tpl.Replace("__VERSION__", WebViewHost.Current?.GetCurrentVersionString() ?? "1.0.0.0")
                      .Replace("__FU_BYPASS_HTML__", fuBypassHtml)
                      .Replace("__FU_BYPASS_JS__", fuBypassJs)
                      .Replace("__TOS__", Config.TosUrl)
                      .Replace("__PRIVACY__", Config.PrivacyUrl);
        }

        // ===================================================================
        //  版本检查
        //
        //  公共静态接口：
        //    IsUpgradeAvailable()    —— 最新版本是否高于当前版本（拉取失败时为 false）
        //    GetCachedLatest()       —— 返回最近一次缓存的 API 结果；尚未缓存时为 null
        //
        //  要点：
        //    1) API 异常（超时/网络/非 200）→ latest = null（不缓存失败结果）
        //    2) ForceUpdate 仅在「latest.Version > current 且 latest.ForceUpdate == true」时触发（MiniVersion 为空视为全员强制）
        // ===================================================================
        internal static async Task<bool> IsUpgradeAvailableAsync()
        {
            // Each call fetches fresh data and does not update the cache. A null result from any
            // network, parse or publish-status failure counts as no upgrade.
            var latest = await FetchLatestVersionAsync();
            if (latest == null) return false;
            string current = WebViewHost.Current.GetCurrentVersionString();
            // Both sides are normalized first, so "v1.0.6" against "1.0.5" compares 1.0.6 with
            // 1.0.5 and gives 1.
            int cmp = CompareVersion(NormalizeVersion(latest.Version), NormalizeVersion(current));
            // When the running version string is "—", the comparison is ignored and any fetched
            // release counts as an upgrade. Otherwise only a strictly newer release does, so equal
            // versions return false.
            return (current == "—") ? true : (cmp > 0);
        }

        /// <summary>
        /// This blocks the calling thread until the asynchronous check finishes, which can take up
        /// to the 10-second HTTP timeout when the server is slow.
        /// </summary>
        public static bool IsUpgradeAvailable()
        {
            return IsUpgradeAvailableAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Null is accepted and clears the cache. The stored object is kept by reference, so later
        /// changes to its properties are seen by every reader of GetCachedLatest.
        /// </summary>
        internal static void SetCachedLatest(LatestVersion latest)
        {
            lock (_cacheLock)
            {
                _cachedLatest = latest;
            }
        }

        /// <summary>
        /// This returns null until something has called SetCachedLatest. IsForceUpdateRequiredAsync
        /// stores only successful fetches, so a failed fetch leaves the previous value in place.
        /// </summary>
        public static LatestVersion GetCachedLatest()
        {
            lock (_cacheLock)
            {
                return _cachedLatest;
            }
        }

        /// <summary>
        /// The same lock object guards both the write in SetCachedLatest and the read in
        /// GetCachedLatest of the shared field below.
        /// </summary>
        private static readonly object _cacheLock = new object();
        private static LatestVersion _cachedLatest = null;

        /// <summary>
        /// FetchLatestVersionAsync fills this from the data object of the JSON reply. A string
        /// property is "" when its key is present with a JSON null, and stays null when the key is
        /// absent.
        /// </summary>
        public sealed class LatestVersion
        {
            /// <summary>最新版本号（如 "1.0.5.5"）。</summary>
            public string Version { get; set; }
            /// <summary>下载地址（downUrl）。</summary>
            public string DownloadUrl { get; set; }
            /// <summary>版本内容 / 更新日志（versionContent，为空可）。</summary>
            public string VersionContent { get; set; }
            /// <summary>是否强制更新（forcedUpdate）。</summary>
            public bool ForceUpdate { get; set; }
            /// <summary>旧版本下限（miniVersion；为空表示全员强制）。</summary>
            public string MiniVersion { get; set; }
            /// <summary>发布状态（publishStatus；"2" 表示已可上线）。</summary>
            public string PublishStatus { get; set; }
        }

        /// <summary>
        /// 拉取最新版本信息。
        /// GET /api/personal/office/plugin/version/get/latest ，超时 10s，异常安全降级。
        /// </summary>
        public static async Task<LatestVersion> FetchLatestVersionAsync()
        {
            // The request, deserialization and field mapping all sit inside one try, so any
            // failure, including a timeout, becomes a null result instead of an exception.
            try
            {
                // This ORs TLS 1.2 into the process-wide ServicePointManager protocols rather than
                // replacing them, so protocols already enabled stay on. A failure to set the flag
                // is ignored.
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                string url = Config.SiteBaseUrl + "/api/personal/office/plugin/version/get/latest";
                // A new HttpClient is created and disposed per call, so the headers added below
                // apply only to this one request.
                using (var client = new HttpClient())
                {
                    // A timeout surfaces as a cancellation exception, which the outer catch turns
                    // into null after about 10 seconds.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    client.DefaultRequestHeaders.Add("Accept", "application/json, text/plain, */*");
                    // TryAddWithoutValidation sends the runtime-built User-Agent value without
                    // header-format validation.
                    client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SyraBex-Office-Addin/" + WebViewHost.Current.GetCurrentVersionString());
                    // The HTTP status code is not inspected. The body is read whatever the status,
                    // and success is decided by the JSON code field below.
                    string body = await (await client.GetAsync(url)).Content.ReadAsStringAsync();

                    var ser = new JavaScriptSerializer();
                    // JavaScriptSerializer maps JSON objects to Dictionary<string, object>, which
                    // is why the nested data value can be cast with as below. A body that is not a
                    // JSON object throws and ends in the catch.
                    var root = ser.Deserialize<Dictionary<string, object>>(body);
                    if (root == null) return null;
                    object codeObj = null;
                    root.TryGetValue("code", out codeObj);
                    // Comparing the ToString() output accepts the code as either the number 200 or
                    // the string "200". A missing code or any other value returns null.
                    if (codeObj == null || codeObj.ToString() != "200") return null;

                    object dataObj = null;
                    root.TryGetValue("data", out dataObj);
                    var data = dataObj as Dictionary<string, object>;
                    // A missing data key, or a data value that is not a JSON object, returns null
                    // here.
                    if (data == null) return null;

                    var latest = new LatestVersion();
                    object v;
                    if (data.TryGetValue("version", out v)) latest.Version = v == null ? "" : v.ToString();
                    object d;
                    if (data.TryGetValue("downUrl", out d)) latest.DownloadUrl = d == null ? "" : d.ToString();
                    object vc;
                    if (data.TryGetValue("versionContent", out vc)) latest.VersionContent = vc == null ? "" : vc.ToString();
                    object fu;
                    // Only a real JSON boolean true sets ForceUpdate. A string "true" or the
                    // number 1 leaves it false.
                    if (data.TryGetValue("forcedUpdate", out fu)) latest.ForceUpdate = fu is bool && (bool)fu;
                    object mv;
                    if (data.TryGetValue("miniVersion", out mv)) latest.MiniVersion = mv == null ? "" : mv.ToString();
                    object ps;
                    if (data.TryGetValue("publishStatus", out ps)) latest.PublishStatus = ps == null ? "" : ps.ToString();

                    // 仅发布状态为 "2"（已可上线）才视为有效最新版本
                    if (latest.PublishStatus != "2") return null;

                    // Reaching this line means publishStatus was "2"; a missing publishStatus
                    // leaves the property null and fails that check. A missing or empty version
                    // also returns null, so a non-null result always has a non-empty Version.
                    return string.IsNullOrEmpty(latest.Version) ? null : latest;
                }
            }
            catch (Exception)
            {
                // API 异常时不返回任何结果，返回 null 即安全降级。
                return null;
            }
        }

        /// <summary>
        /// 强制更新检测：latest.Version &gt; current 且 latest.ForceUpdate == true，
        /// 且（latest.MiniVersion 为空） 或 （current &lt; latest.MiniVersion）。
        /// latest 为 null 或 current 为 "—" 直接 false。
        /// </summary>
        public static bool IsForceUpdateRequired(LatestVersion latest, string curVersion)
        {
            if (latest == null) return false;
            // Unlike IsUpgradeAvailableAsync, which treats "—" as always upgradable, an unknown
            // current version is never forced here.
            if (curVersion == "—") return false;
            int cmp = CompareVersion(NormalizeVersion(latest.Version), NormalizeVersion(curVersion));
            // Both versions are normalized, so a latest of "v1.0.5" against a current "1.0.5"
            // gives 0 and is not forced.
            if (cmp <= 0) return false;                // latest ≤ cur：无需更新
            if (!latest.ForceUpdate) return false;     // 服务端未下发强更标志
            if (string.IsNullOrEmpty(latest.MiniVersion)) return true;
            // Only versions strictly below MiniVersion are forced. With latest 1.0.6, current
            // 1.0.5, ForceUpdate true and MiniVersion 1.0.4, comparing 1.0.5 with 1.0.4 gives 1,
            // so the result is false. With MiniVersion 1.0.6 the comparison gives -1 and the
            // update is forced.
            return CompareVersion(NormalizeVersion(curVersion), NormalizeVersion(latest.MiniVersion)) < 0;
        }

        /// <summary>便捷版：拉一次 latest（成功则缓存）后直接给 bool。</summary>
        public static async Task<bool> IsForceUpdateRequiredAsync()
        {
            var latest = await FetchLatestVersionAsync();
            // Only non-null results are cached, so a failed fetch keeps the old cached value. This
            // call still answers from the fresh null result and returns false.
            if (latest != null) SetCachedLatest(latest);
            string cur = WebViewHost.Current.GetCurrentVersionString();
            return IsForceUpdateRequired(latest, cur);
        }

        /// <summary>版本号归一化：去掉前缀 v/V。</summary>
        internal static string NormalizeVersion(string v)
        {
            // Null or empty becomes "0", which compares equal to 0.0 and any all-zero version.
            // TrimStart removes every leading v or V, so "vV2.1" becomes "2.1".
            if (string.IsNullOrEmpty(v)) return "0";
            return v.TrimStart('v', 'V');
        }

        /// <summary>点分数字版本比较：返回 -1（a&lt;b） / 0（=） / 1（a&gt;b）。</summary>
        internal static int CompareVersion(string a, string b)
        {
            // A null input becomes an empty string, whose single empty segment parses as 0.
            var pa = (a ?? "").Split('.');
            var pb = (b ?? "").Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int pai = ParseSeg(pa, i), pbi = ParseSeg(pb, i);
                // The first differing segment decides, and segments compare as numbers, so 1.10 is
                // greater than 1.9.
                if (pai != pbi) return pai < pbi ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Missing segments count as 0, and so do segments that are not integers, such as "beta",
        /// "5-rc" or values beyond int range. So "1.0.beta" equals "1.0.0", and the "—" version
        /// string also parses as 0.
        /// </summary>
        private static int ParseSeg(string[] parts, int i)
        {
            if (i >= parts.Length) return 0;
            int n;
            return int.TryParse(parts[i], out n) ? n : 0;
        }
    }
}
