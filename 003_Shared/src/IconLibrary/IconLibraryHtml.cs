/*
 * Opens the 贴画 library as a non-modal WebView2 dialog. The whole interface is one static HTML
 * page, linked to the host through a bridge object registered as iconlib. The page's script calls
 * the bridge's GetGroups, Search and InsertIcon methods as promises and parses the JSON strings
 * they return. It renders either a home view of group cards or a search grid that pages in more
 * results as the user scrolls. Clicking an icon sends its URL and name back through InsertIcon.
 */
using System;

namespace SyraBex.Shared.IconLibrary
{
    /// <summary>
    /// 贴画界面：WebView2 渲染。
    /// 上半部分为搜索栏（固定），下半部分加载分组内容或搜索结果。
    /// </summary>
    public static class IconLibraryHtml
    {
        /// <summary>
        /// Each call builds a fresh bridge around the given host and passes everything to the
        /// dialog in one options object. The window is non-modal, shows only a close button, and
        /// has a fixed logical size of 780×600 with resizing locked.
        /// </summary>
        public static void Show(IImageHost imageHost)
        {
            // The script reaches this object as window.chrome.webview.hostObjects.iconlib, so the
            // name given in HostObject below must match it. If it does not, the page shows its
            // bridge-initialisation error and stops running.
            var bridge = new IconLibraryBridge(imageHost);
            // InsertIcon's result drives a toast: 'ok' confirms the icon's name, any other string
            // is shown as-is, and a rejected call shows a generic failure. Each toast hides 1600
            // ms after the latest call. On the home view the hot-search row hides once the content
            // scrolls past 10px and returns near the top. While the row is hidden, the top bar
            // gets a 14px bottom padding.
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.IconLibrary,
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,
                WhiteTitleBar = true,
                Title = "贴画",
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new System.Drawing.Size(780, 600),
                Mask = true,
                MaskOpacity = 0.0,
                Html = BuildHtml(),
                HostObject = ("iconlib", bridge),
                // 禁用 WebView2 默认右键菜单
                DisableContextMenu = true
            });
        }

        /// <summary>
        /// Returns a constant page; no C# values are spliced in. In this verbatim string each
        /// doubled quote is emitted as one quote, so attributes read normally and esc's /""/g
        /// matches a single double quote. jsArg makes values usable inside onclick attributes by
        /// JSON-encoding and then HTML-escaping them. For example, a"b becomes "a\"b", then
        /// &amp;quot;a\&amp;quot;b&amp;quot;, which the HTML parser turns back into "a\"b" before
        /// the handler runs. The scroll listener requests page searchPage + 1 once fewer than 120px
        /// remain below the view. loadingMore blocks repeat requests until the response or error
        /// arrives.
        /// </summary>
        private static string BuildHtml()
        {
            // The bridge lookup runs first; if it fails, it writes the error into the content area
            // and rethrows, so the rest of the script never runs. showHome clears the search state
            // and expects GetGroups to return a JSON array of groups, each with a name and icons
            // of {name,url}. Unparsable text, or an object carrying error, shows a message with a
            // retry button. doSearch with page 1 replaces the content with a summary and an empty
            // #grid. Higher pages only append cells to #grid and fail silently.
            return @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#F5F6F7; color:#212930; overflow:hidden;
  display:flex; flex-direction:column;
}
/* ── 顶栏：搜索框 + 大家都在搜（同一白色模块）───── */
.topbar {
  background:#FFF; display:flex; flex-direction:column; flex:none;
  padding:14px 16px 0; gap:12px; border-bottom:1px solid #EEF0F2;
}
.topbar .row1 { display:flex; align-items:center; gap:10px; }
.topbar .back {
  width:36px; height:36px; flex:none; border:none; border-radius:50%;
  background:#F5F6F7; color:#4B5563; font-size:18px; cursor:pointer;
  display:none; align-items:center; justify-content:center;
}
.topbar .back:hover { background:#EDEFF2; }
.topbar .back.visible { display:flex; }
.search {
  flex:1; height:44px; border-radius:22px; border:1px solid #E5E7EB;
  background:#F5F6F7; display:flex; align-items:center; padding:0 18px; gap:10px;
}
.search svg { flex:none; }
.search input {
  flex:1; border:none; outline:none; background:transparent;
  font-size:14px; color:#212930;
}
.search input::placeholder { color:#9CA3AF; }
.search .go {
  flex:none; border:none; border-radius:18px; height:30px; padding:0 18px;
  background:#067BEF; color:#FFF; font-size:13px; cursor:pointer;
}
.search .go:hover { opacity:.88; }

/* 首页：大家都在搜（搜索框下方、隔离线上方，白色模块内居中纯文本） */
.hot {
  display:flex; align-items:center; justify-content:center; gap:12px;
  flex-wrap:wrap; padding-bottom:14px; border-bottom:1px solid #E8EAED; /* 隔离线 */
}
.hot[hidden] { display:none; } /* 覆盖 display:flex，让 hidden 属性生效 */
.hot-label { font-size:13px; color:#6C7D8F; }
.hot-tag {
  border:none; background:none; font-size:13px; color:#4B5563;
  cursor:pointer; padding:0 2px;
}
.hot-tag:hover { color:#067BEF; }

/* ── 内容区 ─────────────────────────────── */
.content { flex:1; overflow-y:auto; padding:16px 16px 24px; }

/* 首页：区块标题 */
.section-title {
  font-size:14px; font-weight:600; color:#212930; margin:0 2px 12px;
}

/* 首页：分组九宫格网格（参考 首页.svg：4 列分组卡片，每卡片 3×3 图标 + 组名） */
.group-grid {
  display:grid; grid-template-columns:repeat(4, 1fr); gap:16px;
}
.group-card {
  background:#FFF; border-radius:12px; padding:10px;
  box-shadow:0 1px 3px rgba(16,24,40,.05);
}
.group-icons {
  display:grid; grid-template-columns:repeat(3, 1fr); gap:6px;
}
.group-icons .cell {
  aspect-ratio:1; border-radius:8px; display:flex; align-items:center;
  justify-content:center; cursor:pointer; background:#FAFBFC;
}
.group-icons .cell:hover { background:#EAF3FE; }
.group-icons img { width:72%; height:72%; object-fit:contain; }
.group-footer {
  display:flex; align-items:center; justify-content:space-between;
  margin-top:8px;
}
.group-footer .name { font-size:13px; font-weight:600; color:#212930; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }
.group-footer .more {
  border:none; background:none; color:#6C7D8F; font-size:12px;
  cursor:pointer; display:flex; align-items:center; gap:2px; padding:2px 4px;
  border-radius:6px; flex:none;
}
.group-footer .more:hover { background:#F0F2F5; color:#212930; }

/* 搜索结果页：概览 + 网格 */
.search-summary { font-size:13px; color:#6C7D8F; margin:2px 2px 14px; }
.search-summary b { color:#212930; font-weight:600; }
.search-summary em { color:#067BEF; font-style:normal; font-weight:600; }
.icon-grid {
  display:grid; grid-template-columns:repeat(auto-fill, minmax(128px, 1fr)); gap:12px;
}
.icon-grid .cell {
  aspect-ratio:1; border-radius:8px; background:#FFF; display:flex;
  align-items:center; justify-content:center; cursor:pointer;
  box-shadow:0 1px 2px rgba(16,24,40,.04);
}
.icon-grid .cell:hover { background:#EAF3FE; box-shadow:0 2px 6px rgba(6,123,239,.15); }
.icon-grid .cell { position:relative; }
.icon-grid .cell .badge {
  display:none; position:absolute; top:3px; right:3px;
  background:#FFF; color:#FF4D4F; font-size:9px; line-height:1;
  padding:2.5px 5px; border-radius:999px; border:1px solid #FF4D4F;
}
.icon-grid .cell:hover .badge { display:block; }
.icon-grid img { width:80%; height:80%; object-fit:contain; }
.load-more {
  display:block; margin:18px auto 0; border:1px solid #E5E7EB; border-radius:18px;
  height:36px; padding:0 28px; background:#FFF; color:#4B5563; font-size:13px; cursor:pointer;
}
.load-more:hover { border-color:#067BEF; color:#067BEF; }

/* 空态 / 加载 / 错误 */
.state { text-align:center; color:#9CA3AF; font-size:13px; padding:60px 0; }
.state .retry {
  display:inline-block; margin-top:14px; border:1px solid #E5E7EB; border-radius:18px;
  height:34px; padding:0 24px; background:#FFF; color:#4B5563; font-size:13px; cursor:pointer;
}
.state .retry:hover { border-color:#067BEF; color:#067BEF; }

/* Toast */
.toast {
  position:fixed; left:50%; bottom:32px; transform:translateX(-50%);
  background:rgba(17,24,39,.85); color:#FFF; font-size:13px; padding:9px 20px;
  border-radius:20px; opacity:0; pointer-events:none; transition:opacity .2s; z-index:99;
  max-width:70%; white-space:nowrap; overflow:hidden; text-overflow:ellipsis;
}
.toast.show { opacity:1; }
</style></head><body>
  <div class=""topbar"" id=""topbar"">
    <div class=""row1"">
      <button class=""back"" id=""btnBack"" title=""返回"">&#8592;</button>
      <div class=""search"">
        <svg width=""18"" height=""18"" viewBox=""0 0 24 24"" fill=""none"">
          <path d=""M9.6 0A9.6 9.6 0 1 0 16.34 16.34L23.5 23.5L21.4 21.4L14.7 14.7A9.6 9.6 0 0 0 9.6 0Zm0 1.5a8.1 8.1 0 1 1 0 16.2 8.1 8.1 0 0 1 0-16.2Z"" fill=""#9CA3AF""/>
        </svg>
        <input id=""iptSearch"" type=""text"" placeholder=""搜索图标名称"" />
        <button class=""go"" id=""btnSearchGo"" hidden>搜索</button>
      </div>
    </div>
    <div class=""hot"" id=""hot"" hidden>
      <span class=""hot-label"">大家都在搜：</span>
      <button class=""hot-tag"" onclick=""doSearch('箭头', 1)"">箭头</button>
      <button class=""hot-tag"" onclick=""doSearch('人物', 1)"">人物</button>
      <button class=""hot-tag"" onclick=""doSearch('墨迹', 1)"">墨迹</button>
      <button class=""hot-tag"" onclick=""doSearch('医疗', 1)"">医疗</button>
    </div>
  </div>

  <div class=""content"" id=""content""></div>
  <div class=""toast"" id=""toast""></div>

<script>
  var bridge = null;
  try {
    if (!window.chrome || !window.chrome.webview) { throw new Error('chrome.webview 不可用'); }
    bridge = window.chrome.webview.hostObjects.iconlib;
    if (!bridge) { throw new Error('hostObjects.iconlib 未找到'); }
  } catch (e) {
    document.getElementById('content').innerHTML = '<div class=""state"">桥接初始化失败: ' +
      esc(e && e.name + ': ' + e.message) + '</div>';
    throw e;
  }
  var el = {
    topbar: document.getElementById('topbar'),
    back: document.getElementById('btnBack'),
    search: document.getElementById('iptSearch'),
    go: document.getElementById('btnSearchGo'),
    hot: document.getElementById('hot'),
    content: document.getElementById('content'),
    toast: document.getElementById('toast')
  };
  var searchPage = 1;
  var searchKeyword = '';

  // ── 「大家都在搜」显隐：隐藏时顶栏底部保留留白 ──
  function showHot(){
    el.hot.hidden = false;
    if (el.topbar) el.topbar.style.paddingBottom = '0';
  }
  function hideHot(){
    el.hot.hidden = true;
    if (el.topbar) el.topbar.style.paddingBottom = '14px'; // 隐藏后搜索框下方留白
  }

  // ── Toast ─────────────────────────────
  var toastTimer = null;
  function toast(msg){
    el.toast.textContent = msg;
    el.toast.classList.add('show');
    if (toastTimer) clearTimeout(toastTimer);
    toastTimer = setTimeout(function(){ el.toast.classList.remove('show'); }, 1600);
  }

  // ── 图标点击：直接插入 ──────────────────
  function insertIcon(url, name){
    bridge.InsertIcon(url, name).then(function(r){
      if (r === 'ok') toast('已插入「' + name + '」');
      else toast(r);
    }).catch(function(e){ toast('插入失败'); });
  }

  // ── 首页：分组卡片流 ────────────────────
  function showHome(){
    searchPage = 1;
    searchKeyword = '';
    el.back.classList.remove('visible');
    el.go.hidden = false;
    showHot(); // 大家都在搜（顶栏白色模块内）
    el.content.innerHTML = '<div class=""state"">加载中…</div>';
    bridge.GetGroups().then(function(json){
      var groups;
      try { groups = JSON.parse(json); } catch(e){ groups = null; }
      if (!groups || groups.error){
        el.content.innerHTML = '<div class=""state"">' + (groups && groups.error ? esc(groups.error) : '加载失败') +
          '<br><button class=""retry"" onclick=""showHome()"">重试</button></div>';
        return;
      }
      var html = '<div class=""section-title"">精选推荐</div>';
      html += '<div class=""group-grid"">';
      groups.forEach(function(g){
        html += '<div class=""group-card"">';
        html += '<div class=""group-icons"">';
        (g.icons || []).forEach(function(ic){
          html += '<div class=""cell"" title=""' + esc(ic.name) + '"" onclick=""insertIcon(' + jsArg(ic.url) + ',' + jsArg(ic.name) + ')"">' +
                  '<img src=""' + esc(ic.url) + '"" alt="""" loading=""lazy"" referrerpolicy=""no-referrer""></div>';
        });
        html += '</div>';
        html += '<div class=""group-footer"">';
        html += '<span class=""name"">' + esc(g.name) + '</span>';
        html += '<button class=""more"" onclick=""doSearch(' + jsArg(g.name) + ', 1)"">更多 &#8250;</button>';
        html += '</div></div>';
      });
      html += '</div>';
      el.content.innerHTML = html;
    }).catch(function(e){
      el.content.innerHTML = '<div class=""state"">加载失败' +
        esc(e ? ((e.name ? e.name + ': ' : '') + (e.message || '')) : '') +
        '<br><button class=""retry"" onclick=""showHome()"">重试</button></div>';
    });
  }

  // ── 搜索结果页 ─────────────────────────
  function showSearchSummary(keyword, total, hasMore){
    el.back.classList.add('visible');
    el.go.hidden = false;
    el.hot.hidden = true; // 搜索结果页不显示「大家都在搜」
    var html = '<div class=""search-summary"">找到 <b>' + total + '</b> 个&nbsp;&ldquo;<em>' + esc(keyword) + '</em>&rdquo; 相关的图标</div>';
    html += '<div class=""icon-grid"" id=""grid""></div>';
    html += '<div class=""state"" id=""moreState"" style=""display:none"">没有更多了</div>';
    el.content.innerHTML = html;
  }

  function doSearch(keyword, page){
    searchKeyword = keyword;
    searchPage = page;
    var first = (page === 1);
    hideHot(); // 进入搜索即隐藏「大家都在搜」（顶栏留白）
    if (first){
      el.content.innerHTML = '<div class=""state"">搜索中…</div>';
    }
    el.search.value = keyword;
    bridge.Search(keyword, page).then(function(json){
      var data;
      try { data = JSON.parse(json); } catch(e){ data = null; }
      if (!data || data.error){
        if (first) el.content.innerHTML = '<div class=""state"">' + (data && data.error ? esc(data.error) : '搜索失败') + '</div>';
        return;
      }
      hasMore = data.hasMore;
      if (first){
        showSearchSummary(keyword, data.total, data.hasMore);
        renderSearchCells(data.elements, false);
      } else {
        renderSearchCells(data.elements, true);
        if (!hasMore){
          var st = document.getElementById('moreState');
          if (st) st.style.display = 'block';
        }
      }
      loadingMore = false;
    }).catch(function(e){
      loadingMore = false;
      if (first) el.content.innerHTML = '<div class=""state"">搜索失败' +
        esc(e ? ((e.name ? e.name + ': ' : '') + (e.message || '')) : '') + '</div>';
    });
  }

  function renderSearchCells(elements, append){
    var grid = document.getElementById('grid');
    if (!grid) return;
    (elements || []).forEach(function(ic){
      var div = document.createElement('div');
      div.className = 'cell';
      div.title = ic.name;
      div.innerHTML = '<img src=""' + esc(ic.url) + '"" alt="""" loading=""lazy"" referrerpolicy=""no-referrer"">' +
                      '<span class=""badge"">限免</span>';
      div.onclick = function(){ insertIcon(ic.url, ic.name); };
      grid.appendChild(div);
    });
  }

  // 无限滚动：滚到底部自动加载下一页（替代“加载更多”按钮）
  el.content.addEventListener('scroll', function(){
    // 首页下拉滚动后隐藏「大家都在搜」（滚回顶部恢复显示）
    if (!searchKeyword){
      if (el.content.scrollTop > 10) hideHot();
      else showHot();
    }
    if (searchKeyword && hasMore && !loadingMore){
      var d = el.content.scrollHeight - el.content.scrollTop - el.content.clientHeight;
      if (d < 120){
        loadingMore = true;
        doSearch(searchKeyword, searchPage + 1);
      }
    }
  });

  // ── 事件 ───────────────────────────────
  el.back.onclick = showHome;
  el.search.addEventListener('keydown', function(e){
    if (e.key === 'Enter'){
      var kw = el.search.value.trim();
      if (kw) doSearch(kw, 1);
    }
  });
  el.go.onclick = function(){
    var kw = el.search.value.trim();
    if (kw) doSearch(kw, 1);
  };

  function esc(s){
    return String(s == null ? '' : s).replace(/&/g,'&amp;').replace(/</g,'&lt;')
      .replace(/>/g,'&gt;').replace(/""/g,'&quot;').replace(/'/g,'&#39;');
  }

  // 生成可放入 HTML 属性内联脚本的字符串字面量
  function jsArg(s){
    return esc(JSON.stringify(String(s == null ? '' : s)));
  }

  // 启动
  showHome();
</script>
</body></html>";
        }
    }
}
