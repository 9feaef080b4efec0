/*
 * Produces the whole workbench page as one verbatim string: CSS, a fixed navigation bar, and an
 * inline script that renders every view. Each view function asks the host for JSON through rpc,
 * which tags the request with an increasing id, parks its resolve/reject pair in pending, and
 * settles it when a reply with the same id comes back over the webview message channel. Replies
 * pass through parse or JSON.parse, and results are rendered into #list while #head holds that
 * view's controls. Shared state lives in cur (current nav, folder, tag, tab, page), which refresh
 * paths such as op and go(key, true) read back.
 */
namespace SyraBex.Shared.TemplateLibrary
{
    public static partial class TemplateLibraryHtml
    {
        /// <summary>
        /// 工作台页面：左侧导航（最近 / 我的文件 / 快捷访问 / 协作 / 收藏 / 回收站 / 本地文件 / 模板 / 我的模板 / 贴画 / 工具），右侧列表。
        /// 经消息 RPC（__poRpc）调用宿主注入的 tplib / iconlib；宿主推送（toast、付费、会员、文件数）走同一消息通道。
        /// {{…}} 占位由 Show 替换；window.__poNavTo(key) 供宿主切换导航。
        /// </summary>
        private static string BuildHtml()
        {
            // The markup quotes attributes and script strings with single quotes, since a double
            // quote inside this @ string would need doubling. go splits keys on the first colon:
            // 'file:abc' sets cur.nav to 'mine', asks GetFileLocInfo for the folder (root unless
            // ok and not deleted), then showMine highlights and scrolls to row f_abc; 'flow:x'
            // opens flow templates with tag x, any key starting with 'mind' maps to mind
            // templates, and unknown keys fall back to recent. fmt only reformats all-digit
            // strings of 12 or more characters as millisecond timestamps. The pay dialog polls
            // PollOrderStatus every 2000 ms; hideMask stops it, and success creates the file from
            // the saved useArg.
            return @"<!doctype html><html><head><meta charset='utf-8'><title>绘图工作台</title><style>
*{box-sizing:border-box}body{margin:0;display:flex;height:100vh;font:13px 'Microsoft YaHei UI',sans-serif;color:#212930;background:#F5F6F7}
nav{width:180px;background:#fff;border-right:1px solid #E8EAED;padding:10px 0;overflow-y:auto}
nav a{display:flex;align-items:center;gap:6px;padding:7px 16px;cursor:pointer}nav a:hover,nav a.on{background:#EAF3FE;color:#067BEF}
nav img{width:16px;height:16px}nav .sep{padding:12px 16px 4px;color:#8A94A6;font-size:12px}#member{padding:12px 16px;color:#6C7D8F}
main{flex:1;display:flex;flex-direction:column;min-width:0}#head{padding:12px 16px;background:#fff;border-bottom:1px solid #EEF0F2;display:flex;flex-wrap:wrap;gap:6px;align-items:center}
#list{flex:1;overflow-y:auto;padding:12px 16px}.row{display:flex;align-items:center;gap:10px;background:#fff;border-radius:8px;padding:8px 12px;margin-bottom:6px;cursor:pointer}
.row img{width:40px;height:40px;object-fit:cover;border-radius:4px;background:#F0F2F5}.row .t{flex:1;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}.row .m{color:#8A94A6;font-size:12px}
.row.hl{outline:2px solid #067BEF}.grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(160px,1fr));gap:12px}
.card{background:#fff;border-radius:8px;padding:8px;cursor:pointer}.card img{width:100%;height:110px;object-fit:cover;background:#F0F2F5;border-radius:4px}.card .t{margin:6px 0;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
button.b{border:1px solid #E5E7EB;background:#fff;border-radius:14px;padding:3px 10px;cursor:pointer;font-size:12px}button.b:hover{border-color:#067BEF;color:#067BEF}
#list .sep{margin:12px 0 6px;color:#8A94A6}input{border:1px solid #E5E7EB;border-radius:14px;padding:4px 12px}.state{text-align:center;color:#9CA3AF;padding:40px 0}
#toast{position:fixed;left:50%;bottom:28px;transform:translateX(-50%);background:rgba(17,24,39,.85);color:#fff;padding:8px 18px;border-radius:18px;display:none}
#mask{position:fixed;inset:0;background:rgba(0,0,0,.3);display:none;align-items:center;justify-content:center}#box{background:#fff;border-radius:10px;padding:18px;min-width:300px}
</style></head><body>
<nav id='nav'>
<a data-nav='recent'><img src='{{ICON_MYFILES}}'>最近文件</a><a data-nav='mine'><img src='{{FILEICON_MIND}}'>我的文件</a><a data-nav='short'>快捷访问</a>
<a data-nav='collab'>与我协作</a><a data-nav='mycollab'>我发起的协作</a><a data-nav='fav'>我的收藏</a><a data-nav='trash'>回收站</a><a data-nav='local'><img src='{{FILEICON_FLOW}}'>本地文件</a>
<div class='sep'>模板</div><a data-nav='flow'><img src='{{ICON_FLOW}}'>流程图模板</a><a data-nav='mind'><img src='{{ICON_MIND}}'>思维导图模板</a>
<a data-nav='mytpl'><img src='{{ICON_TPL}}'>我的模板</a><a data-nav='icon' id='iconNav'><img src='{{ICON_ICON}}'>贴画</a>
<div class='sep'>工具</div><a id='toolAi'>AI 绘图</a><a id='toolMermaid'><img src='{{ICON_MERMAID}}'>Mermaid</a><a id='toolLatex'><img src='{{ICON_LATEX}}'>LaTeX</a>
<div id='member'></div></nav>
<main><div id='head'></div><div id='list'></div></main><div id='toast'></div><div id='mask'><div id='box'></div></div>
<script>
var CLIENT = '{{CLIENT_MODE}}' === '1', OFFLINE = '{{OFFLINE_ENABLED}}' === '1';
var THUMB = { mind: '{{THUMB_MIND}}', flow: '{{THUMB_FLOW}}', outline: '{{THUMB_OUTLINE}}', markdown: '{{THUMB_MARKDOWN}}', word: '{{THUMB_WORD}}', excel: '{{THUMB_EXCEL}}', ppt: '{{THUMB_PPT}}' };
var HOSTICON = { word: '{{ICON_WORD}}', excel: '{{ICON_EXCEL}}', ppt: '{{ICON_PPT}}' };
var head = document.getElementById('head'), list = document.getElementById('list'), cur = {}, pending = {}, seq = 0, useArg = null, payTimer = null;
// ── 消息 RPC：{__poRpc,id,host,method,args} → {__poRpc,id,ok,result|error} ──
function rpc(host, method) {
  var args = [].slice.call(arguments, 2);
  return new Promise(function (res, rej) { var id = ++seq; pending[id] = [res, rej]; chrome.webview.postMessage({ __poRpc: 1, id: id, host: host, method: method, args: args }); });
}
function tp(method) { return rpc.apply(null, ['tplib'].concat([].slice.call(arguments))); }
chrome.webview.addEventListener('message', function (e) {
  var m = e.data; if (typeof m === 'string') { try { m = JSON.parse(m); } catch (x) { return; } }
  if (!m) return;
  if (m.__poRpc) { var p = pending[m.id]; if (p) { delete pending[m.id]; if (m.ok) p[0](m.result); else p[1](new Error(m.error)); } return; }
  if (m.type === 'toast') toast(m.msg);
  else if (m.type === 'authrequired') showState('请先登录');
  else if (m.type === 'tplvipopen') tp('ShowMemberPrivilegeDialog');
  else if (m.type === 'tplfilequota') toast('文件数已达上限，开通会员或清理文件后再使用模板');
  else if (m.type === 'tplpayopen') showPay(m);
});
function el(tag, cls, text) { var e = document.createElement(tag); if (cls) e.className = cls; if (text != null) e.textContent = text; return e; }
function btn(text, fn) { var b = el('button', 'b', text); b.onclick = function (ev) { ev.stopPropagation(); fn(); }; return b; }
function img(src) { var i = el('img'); i.src = src || ''; i.referrerPolicy = 'no-referrer'; return i; }
function toast(msg) { var t = document.getElementById('toast'); t.textContent = msg; t.style.display = 'block'; clearTimeout(t._h); t._h = setTimeout(function () { t.style.display = 'none'; }, 1800); }
function showState(text) { list.innerHTML = ''; list.appendChild(el('div', 'state', text)); }
// 解析桥的 JSON；未登录 / 出错时显示提示并返回 null
function parse(j) { var d; try { d = JSON.parse(j); } catch (x) { d = { error: String(j) }; } if (d && d.authRequired) { showState('请先登录后查看'); return null; } if (d && d.error) { showState(d.error); return null; } return d; }
function load(p, fn) { showState('加载中…'); p.then(function (j) { var d = parse(j); if (d) { list.innerHTML = ''; fn(d); } }, function (e) { showState('加载失败：' + e.message); }); }
function op(p, after) { p.then(function (j) { var d = JSON.parse(j); if (d.authRequired) toast('请先登录'); else if (d.ok === false) toast(d.msg || '操作失败'); else { toast('已完成'); if (after) after(d); else go(cur.nav, true); } }, function (e) { toast(e.message); }); }
function more(d, next, text) { var o = document.getElementById('moreBtn'); if (o) o.remove(); if (d.hasMore) { var m = btn(text || '下一页', next); m.id = 'moreBtn'; list.appendChild(m); } }
function setHead() { head.innerHTML = ''; for (var i = 0; i < arguments.length; i++) head.appendChild(arguments[i]); }
function searchBox(ph, fn, val) { var i = el('input'); i.placeholder = ph; i.value = val || ''; i.onkeydown = function (e) { if (e.key === 'Enter') fn(i.value.trim()); }; return i; }
// ── 文件行（时间为毫秒时间戳时按本地时间显示） ──
function fmt(t) { return /^\d{12,}$/.test(t || '') ? new Date(+t).toLocaleString() : (t || ''); }
function fileRow(r, acts) {
  var row = el('div', 'row'); row.appendChild(img(r.img || THUMB[r.type] || THUMB.flow)); row.appendChild(el('span', 't', r.title || '未命名'));
  row.appendChild(el('span', 'm', (r.ownerName ? r.ownerName + ' · ' : '') + fmt(r.lastModify))); (acts || []).forEach(function (b) { row.appendChild(b); });
  if (r.chartId) row.id = 'f_' + r.chartId;
  row.onclick = function () { if (cur.nav !== 'trash') tp('OpenMyFile', r.chartId, r.type, '工作台'); };
  return row;
}
function fileActs(r) {
  return [btn('重命名', function () { var t = prompt('新名称', r.title); if (t) op(tp('RenameChart', r.chartId, t)); }),
    btn('移动', function () { pickFolder(function (f) { op(tp('MoveFile', r.chartId, f)); }); }),
    btn('复制', function () { pickFolder(function (f) { op(tp('CopyFile', r.chartId, f)); }); }),
    btn('快捷访问', function () { op(tp('AddShortAccess', r.chartId), function () { toast('已加入快捷访问'); }); }),
    btn('删除', function () { if (confirm('删除「' + r.title + '」？')) op(tp('TrashChart', r.chartId)); })];
}
function pickFolder(done) {
  tp('GetFolderTree').then(function (j) {
    var d = parse(j); if (!d) return; var box = document.getElementById('box'), sel = el('select'); box.innerHTML = '';
    d.folders.forEach(function (f) { var o = el('option', null, new Array(f.depth + 1).join('　') + f.title); o.value = f.id; sel.appendChild(o); });
    box.appendChild(el('div', null, '选择目标文件夹')); box.appendChild(sel);
    box.appendChild(btn('确定', function () { hideMask(); done(sel.value); })); box.appendChild(btn('取消', hideMask));
    document.getElementById('mask').style.display = 'flex';
  });
}
function hideMask() { document.getElementById('mask').style.display = 'none'; if (payTimer) { clearInterval(payTimer); payTimer = null; } }
function showFiles(d, acts) { (d.rows || []).forEach(function (r) { list.appendChild(fileRow(r, acts ? acts(r) : [])); }); if (!(d.rows || []).length && !(d.folders || []).length) showState('暂无文件'); }
// ── 我的文件 ──
function showMine(folderId, page, hl) {
  cur.folderId = folderId || 'root';
  setHead(searchBox('搜索文件', function (kw) { if (kw) load(tp('SearchFile', kw, '', 1), function (d) { showFiles(d, fileActs); }); else showMine(cur.folderId, 1); }),
    btn('新建文件夹', function () { var t = prompt('文件夹名称', '新建文件夹'); if (t) op(tp('CreateFolder', t, cur.folderId)); }));
  tp('GetFolderPath', cur.folderId).then(function (j) {
    var d = JSON.parse(j); (d.path || []).forEach(function (p) { head.appendChild(btn('› ' + p.title, function () { showMine(p.id, 1); })); });
  });
  load(tp('GetMyFiles', cur.folderId, 'all', page || 1, 60, 'lastModify', 'desc'), function (d) {
    (d.folders || []).forEach(function (f) {
      var row = fileRow({ title: '📁 ' + f.title, img: '{{ICON_MYFILES}}', lastModify: f.lastModify }, [
        btn('重命名', function () { var t = prompt('新名称', f.title); if (t) op(tp('RenameFolder', f.folderId, t)); }),
        btn('删除', function () { if (confirm('删除文件夹「' + f.title + '」？')) op(tp('TrashFolder', f.folderId)); })]);
      row.onclick = function () { showMine(f.folderId, 1); }; list.appendChild(row);
    });
    showFiles(d, fileActs); more(d, function () { showMine(cur.folderId, (page || 1) + 1); });
    var h = hl && document.getElementById('f_' + hl); if (h) { h.classList.add('hl'); h.scrollIntoView(); }
  });
}
function showPaged(method, page, acts) {
  cur.page = page || 1;
  load(tp.apply(null, method.concat([cur.page])), function (d) { showFiles(d, acts); more(d, function () { showPaged(method, cur.page + 1, acts); }); });
}
// ── 回收站 ──
function showTrash(page) {
  setHead(btn('清空回收站', function () { if (confirm('清空回收站？')) op(tp('RemoveFromTrashAll')); }));
  load(tp('GetTrashFiles', page || 1), function (d) {
    (d.folders || []).forEach(function (f) {
      list.appendChild(fileRow({ title: '📁 ' + f.title, img: '{{ICON_MYFILES}}', lastModify: f.lastModify }, [
        btn('恢复', function () { op(tp('RestoreFolder', f.folderId)); }), btn('彻底删除', function () { op(tp('RemoveFolderFromTrash', f.folderId)); })]));
    });
    showFiles(d, function (r) { return [btn('恢复', function () { op(tp('RestoreTrash', r.chartId)); }), btn('彻底删除', function () { op(tp('RemoveFromTrash', r.chartId)); })]; });
    more(d, function () { showTrash((page || 1) + 1); });
  });
}
// ── 本地文件与插入记录 ──
function showLocal() {
  setHead(OFFLINE ? btn('打开本地文件', function () { tp('OpenLocalFileDialog'); }) : el('span', null, '本地文件'));
  load(tp('GetLocalFiles'), function (d) {
    d.items.forEach(function (it) {
      var row = fileRow({ title: it.name, img: THUMB[it.kind], lastModify: it.kindName + ' · ' + it.modifiedAt.substring(0, 10) }, [
        btn('打开所在文件夹', function () { tp('RevealLocalFile', it.path); }), btn('上传到云', function () { op(tp('UploadLocalToCloud', it.path), function () { toast('已上传'); }); }),
        btn('移除记录', function () { tp('RemoveLocalFileRecord', it.path).then(showLocal); })]);
      row.onclick = function () { tp('OpenLocalDiagram', it.path); }; list.appendChild(row);
    });
    tp('GetLocalInsertFiles').then(function (j) {
      var items = JSON.parse(j).items; if (items.length) list.appendChild(el('div', 'sep', '插入过图的文档'));
      items.forEach(function (it) {
        var row = fileRow({ title: it.name, img: HOSTICON[it.host] || THUMB[it.host], lastModify: it.hostName + ' · ' + (it.title || '') }, [
          btn('移除记录', function () { tp('RemoveLocalInsert', it.path).then(showLocal); })]);
        row.onclick = function () { tp('OpenLocalFile', it.path); }; list.appendChild(row);
      });
    });
  });
}
// ── 模板 ──
function tplCard(r) {
  var c = el('div', 'card'), arg = JSON.stringify({ chartId: r.chartId, kind: r.kind, category: r.category, title: r.title, priceLabel: r.priceLabel, act: r.act,
    cloneCount: r.cloneCount, likeCount: r.likeCount, folderId: '', source: '工作台' });
  c.appendChild(img(r.img || THUMB[r.kind])); c.appendChild(el('div', 't', r.title)); c.appendChild(el('span', 'm', r.priceLabel + ' '));
  c.appendChild(btn('使用', function () { useArg = arg; tp('QuickUseTemplate', arg); }));
  c.onclick = function () { tp('OpenTemplatePreview', arg); };
  return c;
}
function showTpl(category, tag, page) {
  cur.category = category; cur.tag = tag || '';
  if (!page || page === 1) {
    setHead(searchBox('搜索模板', function (kw) { showTpl(category, kw, 1); }, cur.tag));
    tp('GetTags', category).then(function (j) {
      var d = JSON.parse(j); (d.tags || []).forEach(function (t) {
        head.appendChild(btn(t.name, function () { if (t.name === '我的文件') go('mine'); else if (t.name === '我的模板') go('mytpl'); else showTpl(category, t.name === '精选推荐' ? '' : t.name, 1); }));
      });
    });
  }
  var grid;
  var p = tp('SearchTplPage', category, cur.tag, page || 1).then(function (j) {
    var d = parse(j); if (!d) return;
    if (!page || page === 1) { list.innerHTML = ''; grid = el('div', 'grid'); list.appendChild(grid); } else grid = list.querySelector('.grid');
    d.rows.forEach(function (r) { grid.appendChild(tplCard(r)); });
    if (!d.rows.length && (!page || page === 1)) showState('没有找到相关模板');
    more(d, function () { showTpl(category, cur.tag, d.nextPage); }, '加载更多');
  }, function (e) { showState('加载失败：' + e.message); });
  if (!page || page === 1) showState('加载中…');
}
function showMyTpl(tab, page) {
  cur.tab = tab;
  setHead(btn('最近使用', function () { showMyTpl('used', 1); }), btn('我的收藏', function () { showMyTpl('fav', 1); }), btn('我发布的', function () { showMyTpl('pub', 1); }));
  load(tp('GetMyTemplates', tab, page || 1), function (d) {
    var grid = el('div', 'grid'); list.appendChild(grid); d.rows.forEach(function (r) { grid.appendChild(tplCard(r)); });
    if (!d.rows.length) showState('暂无模板'); more(d, function () { showMyTpl(tab, (page || 1) + 1); });
  });
}
// 付费模板：扫码链接 + 轮询订单，支付完成后创建文件
function showPay(m) {
  var box = document.getElementById('box'); box.innerHTML = '';
  box.appendChild(el('div', null, '付费模板 ￥' + m.price)); var a = el('a', null, '打开支付页扫码支付'); a.href = m.qr; a.target = '_blank'; box.appendChild(a);
  box.appendChild(el('div', 'm', '支付完成后将自动创建文件')); box.appendChild(btn('关闭', hideMask));
  document.getElementById('mask').style.display = 'flex';
  payTimer = setInterval(function () {
    tp('PollOrderStatus', m.uuid).then(function (j) { var d = JSON.parse(j); if (d.paid) { hideMask(); op(tp('CreateTemplateFromUse', useArg), function () { toast('已创建'); }); } });
  }, 2000);
}
// ── 贴画（iconlib） ──
function il(method) { return rpc.apply(null, ['iconlib'].concat([].slice.call(arguments))); }
function iconCell(ic) { var c = el('div', 'card'); c.appendChild(img(ic.url)); c.appendChild(el('div', 't', ic.name)); c.onclick = function () { il('InsertIcon', ic.url, ic.name).then(function (r) { toast(r === 'ok' ? '已插入「' + ic.name + '」' : r); }); }; return c; }
function showIcons(kw, page) {
  setHead(searchBox('搜索图标名称', function (k) { showIcons(k, 1); }, kw), btn('全部分组', function () { showIcons('', 1); }));
  load(kw ? il('Search', kw, page || 1) : il('GetGroups'), function (d) {
    var grid = el('div', 'grid'); list.appendChild(grid);
    if (kw) { d.elements.forEach(function (ic) { grid.appendChild(iconCell(ic)); }); more(d, function () { showIcons(kw, (page || 1) + 1); }); }
    else d.forEach(function (g) { grid.appendChild(el('div', 't', g.name)); g.icons.forEach(function (ic) { grid.appendChild(iconCell(ic)); }); });
  });
}
// ── 导航 ──
// 客户端：「AI 绘图」在工作台页签的内嵌面板里打开；切到别的栏目时收起
function aiBoard(show) { chrome.webview.postMessage({ op: 'aiboard', show: show }); }
function go(key, keep) {
  if (CLIENT) aiBoard(false);
  key = key || 'recent'; var base = key.split(':')[0], arg = key.substring(base.length + 1);
  if (base.indexOf('mind') === 0) base = 'mind';
  cur.nav = base === 'file' ? 'mine' : base;
  [].forEach.call(document.querySelectorAll('nav a'), function (a) { a.classList.toggle('on', a.getAttribute('data-nav') === cur.nav); });
  if (!keep) setHead();
  if (base === 'recent') { setHead(el('span', null, '最近文件')); showPaged(['GetHistoryFiles'], 1); }
  else if (base === 'mine') showMine(keep ? cur.folderId : 'root', 1);
  else if (base === 'file') tp('GetFileLocInfo', arg).then(function (j) { var d = JSON.parse(j); showMine(d.ok && !d.deleted ? d.folderId : 'root', 1, arg); });
  else if (base === 'short') { setHead(el('span', null, '快捷访问')); load(tp('GetShortAccess'), function (d) { showFiles(d, function (r) { return [btn('取消快捷访问', function () { op(tp('RemoveShortAccess', r.chartId)); })]; }); }); }
  else if (base === 'collab') { setHead(el('span', null, '与我协作')); showPaged(['GetCollabFiles', 'root'], 1, function (r) { return [btn('退出协作', function () { op(tp('QuitColla', r.chartId)); })]; }); }
  else if (base === 'mycollab') { setHead(el('span', null, '我发起的协作')); showPaged(['GetMyCollab', 'root'], 1); }
  else if (base === 'fav') { setHead(el('span', null, '我的收藏')); showPaged(['GetFavFiles'], 1); }
  else if (base === 'trash') showTrash(1);
  else if (base === 'local') showLocal();
  else if (base === 'mytpl') showMyTpl(cur.tab || 'used', 1);
  else if (base === 'icon' && !CLIENT) showIcons('', 1);
  else if (base === 'flow' || base === 'mind') showTpl(base, keep ? cur.tag : arg, 1);
  else go('recent');
}
window.__poNavTo = go;
[].forEach.call(document.querySelectorAll('nav a[data-nav]'), function (a) { a.onclick = function () { go(a.getAttribute('data-nav')); }; });
document.getElementById('toolAi').onclick = function () { if (CLIENT) aiBoard(true); else tp('OpenAiCreate', 'ai', ''); };
document.getElementById('toolMermaid').onclick = function () { tp('OpenTool', 'mermaid'); };
document.getElementById('toolLatex').onclick = function () { tp('OpenTool', 'latex'); };
if (CLIENT) document.getElementById('iconNav').style.display = 'none';
tp('GetMemberStatus').then(function (j) {
  var d = JSON.parse(j), m = document.getElementById('member'); m.textContent = d.lifetime ? '永久会员' : d.text + ' ';
  if (d.text !== '会员') m.appendChild(btn('开通会员', function () { tp('ShowMemberPrivilegeDialog'); }));
});
go('{{INITIAL_NAV}}');
</script></body></html>";
        }
    }
}
