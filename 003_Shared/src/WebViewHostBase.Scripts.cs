/*
 * Holds process-wide state shared by every WebView host instance, plus JavaScript payloads meant
 * to be injected into WebView2 pages. The cached login fields are filled once when the type
 * initializes. The form lists and dictionaries are plain collections that live for the whole
 * process. The scripts reach back to the host only through chrome.webview.postMessage (the
 * 'po:whitescreen' message) and through host objects under chrome.webview.hostObjects
 * (poClipboard, poLocalEdit, bridge), so a script achieves nothing unless the host registers the
 * matching object or handles that message. Most scripts set a window flag so a second injection
 * does nothing, and most swallow their own exceptions so a failure cannot break the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Svg;

namespace SyraBex.Shared
{
    public partial class WebViewHostBase : IWebViewHost, IFileAssociationHost
    {
        /// <summary>
        /// Three lowercase platform keys in a fixed order: word, excel, ppt. The field is readonly,
        /// but that only fixes the array reference, so any code can still overwrite an element in
        /// place.
        /// </summary>
        public static readonly string[] RibbonPlatforms = new string[] { "word", "excel", "ppt" };

        /// <summary>
        /// White with an alpha of 3 out of 255, so almost, but not fully, transparent. It is
        /// internal, so only code in this assembly can reach it.
        /// </summary>
        internal static readonly System.Drawing.Color WpsSafeIconBg = Color.FromArgb(3, 255, 255, 255);

        /// <summary>
        /// Static field initializers run once, in textual order, when the type first initializes,
        /// so these four reads happen before any instance exists. If one of the readers throws, the
        /// whole type fails to initialize and every later use raises TypeInitializationException.
        /// The fields are not readonly, so login and logout code can replace the values later.
        /// </summary>
        private static string _loginUserName = ReadCachedLoginName();
        /// <summary>
        /// Read during type initialization, right after the cached name. Like the name, it keeps
        /// whatever the cache returned until it is reassigned.
        /// </summary>
        private static string _loginAvatarUrl = ReadCachedLoginAvatar();
        /// <summary>
        /// Read in the same one-time initialization pass as the login name and avatar. The value is
        /// shared by every host instance in the process.
        /// </summary>
        private static string _currentUserId = ReadCachedUserId();
        /// <summary>
        /// Filled from the orgs JSON reader as the last of the four cached values. It is stored as
        /// a raw string, so any parsing happens wherever it is read.
        /// </summary>
        private static string _loginOrgsJson = ReadOrgsJsonFile();

        /// <summary>
        /// Process-wide registry of open WebView forms. Entries are strong references, so a form
        /// stays reachable until it is removed from this list. List&lt;T&gt; is not thread-safe, so
        /// access from more than one thread must hold a lock.
        /// </summary>
        private static readonly List<System.Windows.Forms.Form> _openWebViewForms =
            new List<System.Windows.Forms.Form>();

        /// <summary>
        /// Dedicated private lock object, so no code outside this class can take the same lock by
        /// accident.
        /// </summary>
        private static readonly object _formsLock = new object();

        /// <summary>
        /// Maps a string entry key to its form. With the default comparer, keys are case-sensitive.
        /// Add throws on a duplicate key, the indexer silently overwrites, and a null key throws.
        /// </summary>
        private static readonly Dictionary<string, System.Windows.Forms.Form>
            _entryForms = new Dictionary<string, System.Windows.Forms.Form>();

        /// <summary>
        /// Keyed by Form instance, so lookups use reference identity rather than any form content.
        /// Each entry keeps its form alive until the entry is removed.
        /// </summary>
        private static readonly Dictionary<System.Windows.Forms.Form, FullScreenState> _fsStates =
            new Dictionary<System.Windows.Forms.Form, FullScreenState>();

        /// <summary>
        /// ConditionalWeakTable holds its keys weakly. An entry disappears once its CoreWebView2 is
        /// collected, so the table never keeps a WebView alive. The presence of a key can therefore
        /// mark work already done once for that instance without a cleanup step.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CoreWebView2, object>
            _ctxMenuPatched =
            new System.Runtime.CompilerServices.ConditionalWeakTable<CoreWebView2, object>();

        /// <summary>
        /// Case-insensitive set of edit-command names. For example, "SelectAll" and "selectall"
        /// both match "selectAll", and so do "PASTE" and "paste".
        /// </summary>
        private static readonly HashSet<string> EditContextMenuNames = new HashSet<string>(
            new[] { "undo", "redo", "cut", "copy", "paste", "pasteAndMatchStyle", "delete", "selectAll" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Private lock object kept separate from _formsLock, so the two critical sections never
        /// block each other.
        /// </summary>
        private static readonly object _envLock = new object();

        /// <summary>
        /// Takes over paste on flow-chart editor pages only. A path counts as a flow chart if it
        /// contains 'diagraming' or '/diagram/', or ends with '/diagram'; for '/app/diagram' the
        /// path length is 12 and indexOf gives 4, which equals 12 minus 8. The listener is
        /// registered at document start and retried on DOMContentLoaded and load. It only takes
        /// over when poClipboard.Peek returns JSON with ver 1, ok, kind 'visio', format 'vsdx' and
        /// base64 data. In that case preventDefault runs synchronously, the SDK loads once (its
        /// promise is reset on failure so a later paste retries), and the first page is inserted
        /// via insertTemplate. Any other result falls through to native paste.
        /// </summary>
        public static readonly string VisioPasteHostScript = @"
(function () {
    if (window.__PO_VISIO_PASTE_INJECTED__) return;

    // 宿主 host object 探测（必须有，否则整个脚本不做任何事）
    var clip = null;
    try {
        var wv = window.chrome && window.chrome.webview;
        var sync = wv && wv.hostObjects && wv.hostObjects.sync;
        var obj = sync && sync.poClipboard;
        if (obj && typeof obj.Peek === 'function') clip = obj;
    } catch (e) { }
    if (!clip) return;

    // 监听注册本身也要条件化：只在「流程图」编辑器页面才注册 paste 监听。
    // 原因：虽然 onPaste 内部有 CANVAS 过滤（非 flow 页面 return，不调 preventDefault），
    // 但 window capture 阶段注册的 paste 监听本身可能干扰页面原生 paste handler 的正常路径
    // （实测脑图页面粘 Visio 会没反应）。把注册也条件化后，非流程图页面上
    // 连监听都不存在，完全不干扰页面自己的粘贴处理（粘 Visio 会按图片粘贴、粘文本/节点正常走）。
    //
    // IIFE 执行时机是 document-start，PoEditorClient 此时多半还没定义（SyraBex 页面框架
    // 在 document.body 加载后才初始化），所以这里用「立即尝试 + DOMContentLoaded/load 兜底」。
    // 不用 window.fileType 判定——SyraBex v6_editor 升级后该值不再可靠（脑图/流程图可能
    // 都叫同一个 fileType）。改用 URL 路径硬过滤：流程图页面是 /diagraming/，脑图是 /mindmap/。
    // URL 路由是 SyraBex 对外稳定契约，不受框架内部重构影响。
    var sdkPromise = null;

    function isFlowEditor() {
        var p = (location.pathname || '').toLowerCase();
        // 流程图路由：/diagraming/xxx 或 /diagram/xxx 或离线虚拟主机下 /v5_editor/source/diagraming/xxx
        return p.indexOf('diagraming') >= 0 || p.indexOf('/diagram/') >= 0 || p.indexOf('/diagram') === p.length - 8;
    }

    function tryRegisterPaste() {
        if (window.__PO_VISIO_PASTE_LISTENED__) return;
        if (!isFlowEditor()) return;   // URL 不是流程图路径 → 根本不注册监听

        // 确认是流程图编辑器：注册监听并打标记，后续 load 事件不会再重复触发
        window.__PO_VISIO_PASTE_INJECTED__ = 1;
        window.__PO_VISIO_PASTE_LISTENED__ = 1;

        // ---- 以下粘贴接管逻辑与之前完全一致 ----

    // visio.sdk.umd.js 固定路径：SyraBex 前端框架从 v5_editor 升级到 v6_editor 后，
    // 所有静态资源（含 staticBasePath 指向）都切到 /v6_editor/static，但 visio.sdk.umd.js
    // 作为独立工具库没有跟着部署过去（v6_editor/static/assets/js 下完全没有这个文件）。
    // 硬编码 /v5_editor/static 绕过——该路径在 CDN 上稳定存在（工具库不随框架版本变）。
    // 离线环境有 WEBROOT（虚拟主机根）时仍走 WEBROOT 那条路（离线包里 v5_editor/source 下有）。
    function sdkUrl() {
        if (typeof WEBROOT !== 'undefined') return '/' + WEBROOT + '/v5_editor/source/static/assets/js/visio.sdk.umd.js';
        return '/v5_editor/static/assets/js/visio.sdk.umd.js';
    }

    function loadSdk() {
        if (window.VisioPo) return Promise.resolve(window.VisioPo);
        if (sdkPromise) return sdkPromise;
        sdkPromise = new Promise(function (resolve, reject) {
            var src = sdkUrl();
            var s = document.createElement('script');
            s.src = src;
            s.onload = function () {
                if (window.VisioPo) { resolve(window.VisioPo); return; }
                sdkPromise = null;
                reject(new Error('VisioPo not mounted: ' + src));
            };
            s.onerror = function () {
                sdkPromise = null;
                reject(new Error('visio.sdk failed to load: ' + src));
            };
            (document.head || document.documentElement).appendChild(s);
        });
        return sdkPromise;
    }

    function bytesOf(b64) {
        var bin = atob(b64);
        var out = new Uint8Array(bin.length);
        for (var i = 0; i < bin.length; i++) out[i] = bin.charCodeAt(i);
        return out;
    }

    function insertVisio(res) {
        loadSdk().then(function (VisioPo) {
            return VisioPo.exportPo({
                file: new File([bytesOf(res.data)], res.name || 'clipboard.vsdx'),
                ignoreTextAngle: true,
                handleMedia: function (m) {
                    return Promise.resolve('data:image/' + m.ext + ';base64,' + m.data);
                }
            });
        }).then(function (pages) {
            var def = pages && pages.length ? pages[0] : null;
            if (!def || !def.elements) throw new Error('empty parse result');
            var client = window.PoEditorClient;
            if (!client || typeof client.insertTemplate !== 'function') {
                throw new Error('PoEditorClient.insertTemplate not exposed');
            }
            client.insertTemplate({ def: def });
        })['catch'](function (err) {
            // 已经 preventDefault 过了，页面不会再粘一张位图——必须给用户一个交代
            try { new window.Toast({ type: 'error', msg: '' + ((err && err.message) || err) }); } catch (e) { }
        });
    }

    function onPaste(e) {
        if (!isFlowEditor()) return;   // URL 不是流程图路径 → 放行走原生粘贴

        var res;
        try {
            var raw = clip.Peek();
            if (!raw) return;                  // 宿主异常返回空串：放行
            res = JSON.parse(raw);
        } catch (err) { return; }                // 协议不认识：放行
        if (!res || res.ver !== 1) return;
        if (!res.ok) {
            if (res.reason === 'too-large') return; // 放行走原生粘贴
            return;
        }
        if (res.kind !== 'visio' || res.format !== 'vsdx' || !res.data) return;

        // 命中：干净接管（必须在同步段完成，挪到 setTimeout 后拦不住）
        e.preventDefault();
        e.stopPropagation();
        insertVisio(res);
    }

    // ---- 把 onPaste 注册到 window capture 阶段 ----
    // 抢在页面 designer.*.js 自己的 document paste 监听之前（同一节点 capture 比 bubble 早，
    // window 又比 document 早；而 AddScriptToExecuteOnDocumentCreated 先于页面脚本）。
    // 注册必须在 tryRegisterPaste 里完成——只有确认是流程图页面才注册，其他页面根本没有监听。
    window.addEventListener('paste', onPaste, true);
    }  // 结束 tryRegisterPaste 函数

    // 立即尝试注册（PoEditorClient 可能还没就绪，这时 ft 是空串 → 跳过）
    tryRegisterPaste();
    // DOMContentLoaded / load 时再次尝试：SyraBex 页面框架在 body 加载后才初始化 PoEditorClient
    if (document.readyState === 'loading') {
        document.addEventListener('DOMContentLoaded', tryRegisterPaste, false);
        window.addEventListener('load', tryRegisterPaste, false);
    }

})();
";

        /// <summary>
        /// Runs only when the path, or the top window's path in an iframe, contains '/mermaid' or
        /// '/latex'. A cross-origin top window throws on access and is treated as a match. It adds
        /// a style tag marked data-po-mermaid to the document and to every same-origin iframe. The
        /// rule stretches .container to the full viewport height and removes its horizontal margin.
        /// It rescans on every DOM mutation and every 1000 ms, and the marker attribute keeps each
        /// document at one copy of the style.
        /// </summary>
        public static readonly string MermaidCssInjectScript = @"
(function () {
    if (window.__PO_MERMAID_CSS__) return;
    function isToolPage() {
        try {
            var p = (location.pathname || '').toLowerCase();
            if (p.indexOf('/mermaid') >= 0 || p.indexOf('/latex') >= 0) return true;
            if (window !== window.top) {
                try {
                    var tp = (window.top.location.pathname || '').toLowerCase();
                    return tp.indexOf('/mermaid') >= 0 || tp.indexOf('/latex') >= 0;
                } catch (e) { return true; } // 跨源 iframe：无法核对顶层，维持原行为
            }
        } catch (e) { return false; }
        return false;
    }
    if (!isToolPage()) return; // 非 Mermaid/LaTeX 页面：不注入样式/不挂观察器/无副作用
    window.__PO_MERMAID_CSS__ = true;
    function injectCss(doc) {
        if (!doc) return;
        try {
            if (doc.querySelector('style[data-po-mermaid]')) return;
            var s = doc.createElement('style');
            s.setAttribute('data-po-mermaid', '1');
            s.textContent = '.container{height:calc(100vh - 0px)!important;margin:0 0px!important;}';
            // 文档极早期（document.created 注入时）head/documentElement 可能尚未创建，
            // 此时跳过，等 MutationObserver 下一次触发再注入，避免 appendChild 空引用报错。
            var root = doc.head || doc.documentElement;
            if (root) root.appendChild(s);
        } catch (e) {}
    }
    function scanFrames() {
        injectCss(document);
        try {
            var fs = document.querySelectorAll('iframe');
            for (var i = 0; i < fs.length; i++) {
                try { if (fs[i].contentDocument) injectCss(fs[i].contentDocument); } catch (e) {}
            }
        } catch (e) {}
    }
    scanFrames();
    try {
        var mo = new MutationObserver(function() { scanFrames(); });
        mo.observe(document.documentElement || document, {childList:true,subtree:true});
    } catch (e) {}
    setInterval(scanFrames, 1000);
})();
";

        /// <summary>
        /// Listens in the capture phase because a script's load error is fired on the script
        /// element and does not bubble to window. It only acts on the site's own host and on src
        /// paths under /js/ starting with main., vendors., runtime~main. or runtime.. It shares the
        /// sessionStorage counter __PO_WS_RELOAD with WhiteScreenHealScript. With the counter at 0
        /// it sets 1 and posts; at 1 it sets 2 and posts; at 2 it stops. That caps the host
        /// notifications at two per tab session, each sent 1200 ms after the failure.
        /// </summary>
        public static readonly string MainJsFailureCatcherScript = @"
(function () {
    try {
        if (window.__poMainJsCatcher) return;
        window.__poMainJsCatcher = 1;
        if (location.hostname.indexOf('syrabex.com') < 0) return;
        window.addEventListener('error', function (e) {
            try {
                var t = e && e.target;
                if (!t || t === window || t.nodeName !== 'SCRIPT' || !t.src) return;
                if (!/\/js\/(main\.|vendors\.|runtime~main\.|runtime\.)/.test(String(t.src))) return;
                var KEY = '__PO_WS_RELOAD';
                var n = parseInt(sessionStorage.getItem(KEY) || '0', 10);
                if (n >= 2) return;
                sessionStorage.setItem(KEY, String(n + 1));
                setTimeout(function () {
                    try {
                        if (window.chrome && chrome.webview && chrome.webview.postMessage)
                            chrome.webview.postMessage('po:whitescreen');
                    } catch (x) {}
                }, 1200);
            } catch (e2) {}
        }, true);
    } catch (e) {}
})();
";

        /// <summary>
        /// Reads the shared __PO_WS_RELOAD counter once at page start and does nothing if it has
        /// already reached 2. Script load failures matching the main-bundle pattern only set a
        /// flag. At 3000 ms, and only if that flag is set, it bumps the counter, posts
        /// 'po:whitescreen' for the host, and after another 3000 ms deletes every Cache Storage
        /// entry before reloading. A failure therefore leads to a reload about 6 seconds after
        /// start. Because the counter survives the reload in sessionStorage, at most two such
        /// reloads happen per tab session.
        /// </summary>
        public static readonly string WhiteScreenHealScript = @"
(function () {
    try {
        if (location.hostname.indexOf('syrabex.com') < 0) return;
        var KEY = '__PO_WS_RELOAD';
        var n = parseInt(sessionStorage.getItem(KEY) || '0', 10);
        if (n >= 2) return; // 本会话已自愈过 2 次，不再重试（防死循环）

        var failed = false;
        function isMainScript(src) {
            return /\/js\/(main\.|vendors\.|runtime~main\.|runtime\.)/.test(src);
        }
        function onErr(e) {
            try {
                var t = e && e.target;
                if (!t || t === window || t.nodeName !== 'SCRIPT' || !t.src) return;
                if (isMainScript(String(t.src))) failed = true; // 主 JS 加载失败 → 缓存损坏
            } catch (e2) {}
        }
        window.addEventListener('error', onErr, true);

        // 主 JS 加载失败后（约 3 秒）自愈：通知宿主清磁盘缓存 + 兜底清 SW 缓存重载
        setTimeout(function () {
            try {
                if (!failed) return;
                sessionStorage.setItem(KEY, String(n + 1));
                try {
                    if (window.chrome && chrome.webview && chrome.webview.postMessage)
                        chrome.webview.postMessage('po:whitescreen');
                } catch (e) {}
            } catch (e) {}
            setTimeout(function () {
                var p = Promise.resolve();
                try {
                    if (window.caches && caches.keys)
                        p = caches.keys().then(function (ks) {
                            return Promise.all(ks.map(function (k) { return caches.delete(k); }));
                        });
                } catch (e) {}
                p.then(function () { try { location.reload(true); } catch (e2) {} });
            }, 3000);
        }, 3000);
    } catch (e) {}
})();
";

        /// <summary>
        /// Rewrites image URLs from 'chart_image/template/thumb/' to
        /// 'chart_image/template/thumb200/'. For example '.../thumb/a.png' becomes
        /// '.../thumb200/a.png'. String replace changes only the first match in each value. The
        /// rewrite happens in three places: the img src setter on the prototype, a MutationObserver
        /// watching added nodes and changes to src, data-src, data-original and data-url, and a
        /// poll every 2000 ms. fixElem rewrites any attribute that holds the old path, not only
        /// those four. The new path does not contain 'thumb/', so rewritten values never match
        /// again and the observer does not loop on its own writes.
        /// </summary>
        public static readonly string Thumb200PatchScript = @"
(function () {
    if (window.__po_thumb200_patch__) return;
    window.__po_thumb200_patch__ = true;
    var OLD = 'chart_image/template/thumb/';
    var NEW = 'chart_image/template/thumb200/';
    function fix(u) {
        if (typeof u !== 'string') return u;
        return u.indexOf(OLD) >= 0 ? u.replace(OLD, NEW) : u;
    }
    function fixElem(el) {
        if (!el || el.nodeType !== 1) return;
        var attrs = el.attributes;
        for (var i = 0; i < attrs.length; i++) {
            var a = attrs[i];
            if (a.value && a.value.indexOf(OLD) >= 0) { a.value = fix(a.value); }
        }
    }
    // 1) Hook img.src setter：懒加载器把 data-src 赋给 src 时先替换再加载
    try {
        var desc = Object.getOwnPropertyDescriptor(HTMLImageElement.prototype, 'src');
        if (desc && desc.set) {
            var origSet = desc.set;
            Object.defineProperty(HTMLImageElement.prototype, 'src', {
                configurable: true, enumerable: desc.enumerable, get: desc.get,
                set: function (v) { origSet.call(this, fix(v)); }
            });
        }
    } catch (e) {}
    // 2) MutationObserver：新增节点 + 关键属性变化
    try {
        var mo = new MutationObserver(function (muts) {
            for (var i = 0; i < muts.length; i++) {
                var m = muts[i];
                if (m.type === 'attributes') fixElem(m.target);
                var nodes = m.addedNodes;
                for (var j = 0; j < nodes.length; j++) {
                    var n = nodes[j];
                    if (!n || n.nodeType !== 1) continue;
                    fixElem(n);
                    if (n.querySelectorAll) {
                        var imgs = n.querySelectorAll('img');
                        for (var k = 0; k < imgs.length; k++) fixElem(imgs[k]);
                    }
                }
            }
        });
        mo.observe(document.documentElement, { childList: true, subtree: true, attributes: true, attributeFilter: ['src', 'data-src', 'data-original', 'data-url'] });
    } catch (e) {}
    // 3) 定时兜底：懒加载滚动触发/异步赋值均被修正
    setInterval(function () {
        try {
            var imgs = document.querySelectorAll('img');
            for (var i = 0; i < imgs.length; i++) fixElem(imgs[i]);
        } catch (e) {}
    }, 2000);
})();
";

        /// <summary>
        /// First consumes a pending target from sessionStorage. Both keys are removed before use,
        /// so the target applies once. The page navigates there only if the stored time is under
        /// 60000 ms old, the target is not about:blank, and it differs from the current URL; in
        /// that case it returns without patching. Otherwise it saves the native window.open as
        /// __po_native_window_open__ and replaces window.open. An empty or about:blank URL returns
        /// a stub window. A URL whose absolute form starts with the current origin navigates this
        /// window and returns a stub whose location setter also navigates. Any other URL goes to
        /// the native open.
        /// </summary>
        public static readonly string WindowOpenPatchScript = @"
(function () {
    var NAV_KEY = '__po_open_target';
    var NAV_TIME_KEY = '__po_open_target_t';
    var NAV_FRESH_MS = 60000;
    function abs(u) {
        try { return new URL(u, window.location.href).href; }
        catch (e) { return String(u); }
    }
    function doNav(u) { try { window.location.href = u; } catch (e) {} }
    function makeProxy() {
        return {
            set location(v) { doNav(typeof v === 'string' ? v : (v && v.href ? v.href : '')); },
            get location() { return { href: '', toString: function () { return ''; } }; },
            focus: function () {}, close: function () {},
            document: window.document, locationbar: {}, menubar: {},
            scrollbars: {}, statusbar: {}, toolbar: {}
        };
    }
    try {
        var pending = sessionStorage.getItem(NAV_KEY);
        var pendingT = parseInt(sessionStorage.getItem(NAV_TIME_KEY) || '0', 10) || 0;
        if (pending) {
            try { sessionStorage.removeItem(NAV_KEY); sessionStorage.removeItem(NAV_TIME_KEY); } catch (e) {}
            if (Date.now() - pendingT < NAV_FRESH_MS && pending !== 'about:blank'
                && abs(pending) !== window.location.href) { window.location.href = pending; return; }
        }
    } catch (e) {}
    var orig = window.open;
    // 保存原生 window.open 引用，供 IframePopupInterceptScript 等「不能用 location.href」
    // 的场景调用（否则 location.href 触发导航即使 Cancel=true 也会卸载当前页面造成白屏）。
    // 原生 window.open(url, '_blank') 会触发 WebView2 的 NewWindowRequested 事件，
    // C# 侧三段分流（IsSidebarPopupUrl / 编辑页 / 其它）直接处理，不触碰当前窗口 DOM。
    window.__po_native_window_open__ = orig;
    window.open = function (url, name, specs, replace) {
        if (!url || url === 'about:blank') return makeProxy();
        var a = abs(url);
        // 同源：用 location 走侧边栏内导航（进入 NavigationStarting 分流逻辑
        // → 弹窗类 → Cancel → OpenModalUrl；编辑页 → Cancel → OpenDialogUrl）。
        if (a.indexOf(window.location.origin) === 0) { doNav(a); return makeProxy(); }
        // 非同源（三方登录授权页、外链）：保留原生 window.open 行为，
        // 让 WebView2 弹 NewWindowRequested → C# 侧决定是否系统浏览器打开。
        try { return orig.apply(window, arguments); } catch (e) { return makeProxy(); }
    };
})();
";

        /// <summary>
        /// Adds an extra item right after the li[ac="save"] entry of #header-file-menu. It polls
        /// every 60 ms for the first 3 seconds and every 1000 ms after that, indefinitely. The item
        /// id check prevents duplicates and restores the item if the page re-renders the menu. A
        /// document click in the capture phase walks up from the target to the item. It then passes
        /// chartId, title (falling back to saveName) and fileType from page globals to
        /// RequestLocalEdit on poLocalEdit, or on bridge if poLocalEdit is absent. Missing values
        /// are sent as empty strings. A rejected promise from the host call is swallowed.
        /// </summary>
        public static readonly string LocalEditMenuScript = @"
(function () {
    var MENU_ID = 'header-file-menu';
    var ITEM_ID = 'po-local-edit-menu-item';
    var LABEL = '本地编辑';
    if (window.__PO_LOCAL_EDIT_MENU__) return;
    window.__PO_LOCAL_EDIT_MENU__ = true;

    var ICON = '<svg viewBox=""0 0 16 16"" width=""14"" height=""14"" fill=""currentColor"" aria-hidden=""true"">'
        + '<path d=""M8 1.6a.8.8 0 0 1 .8.8v5.53l2.02-2.02a.8.8 0 1 1 1.13 1.13l-3.4 3.4a.8.8 0 0 1-1.1 0l-3.4-3.4A.8.8 0 1 1 5.18 5.91L7.2 7.93V2.4A.8.8 0 0 1 8 1.6Z""/>'
        + '<path d=""M2.8 10.4a.8.8 0 0 1 .8.8v1.3c0 .17.13.3.3.3h8.2a.3.3 0 0 0 .3-.3v-1.3a.8.8 0 0 1 1.6 0v1.3A1.9 1.9 0 0 1 12.1 14.4H3.9A1.9 1.9 0 0 1 2 12.5v-1.3a.8.8 0 0 1 .8-.8Z""/>'
        + '</svg>';

    // 页面给不出信息时由宿主按 URL 兜底解析（见 OfflineEditorHost.BeginCloudToLocal）。
    function docInfo() {
        var out = { chartId: '', title: '', kind: '' };
        try {
            var o = window.chartObj || {};
            if (o.chartId) out.chartId = String(o.chartId);
            if (o.diagramInfo && o.diagramInfo.title) out.title = String(o.diagramInfo.title);
            if (window.fileType) out.kind = String(window.fileType);
            if (!out.title && window.saveName) out.title = String(window.saveName);
        } catch (e) { }
        return out;
    }

    function patch() {
        var menu = document.getElementById(MENU_ID);
        if (!menu) return;
        if (document.getElementById(ITEM_ID)) return;
        var saveLi = menu.querySelector('li[ac=""save""]');
        if (!saveLi) return;
        var li = document.createElement('li');
        li.id = ITEM_ID;
        li.className = saveLi.className || 'po-menu-item';
        li.setAttribute('ac', 'local-edit');
        li.innerHTML = '<div class=""po-menu-item-box"">'
            + '<span class=""po-menu-icon"" style=""display:inline-flex;align-items:center;justify-content:center;width:16px;height:16px;"">' + ICON + '</span>'
            + '<span class=""text"">' + LABEL + '</span>'
            + '</div>';
        saveLi.parentNode.insertBefore(li, saveLi.nextSibling);
    }

    document.addEventListener('click', function (ev) {
        var el = ev.target;
        while (el && el.nodeType === 1) {
            if (el.id === ITEM_ID) {
                if (ev.preventDefault) ev.preventDefault();
                var info = docInfo();
                try {
                    var ho = window.chrome && window.chrome.webview && window.chrome.webview.hostObjects;
                    // 桥对象查找顺序：窄桥 poLocalEdit → 插件主桥 bridge（见 LocalEditBridge 的注释：
                    // 客户端刻意不挂主桥，挂上去有可能被站点的特性探测带进插件分支）。
                    var b = (ho && (ho.poLocalEdit || ho.bridge)) || null;
                    if (b && b.RequestLocalEdit) {
                        var r = b.RequestLocalEdit(info.chartId, info.title, info.kind);
                        if (r && r.then) r.then(null, function () { });
                    }
                } catch (e) { }
                return;
            }
            el = el.parentNode;
        }
    }, true);

    var bootAt = Date.now();
    (function tick() {
        try { patch(); } catch (e) { }
        window.setTimeout(tick, Date.now() - bootAt < 3000 ? 60 : 1000);
    })();
})();
";

        /// <summary>
        /// The C# Replace runs once when the field initializes, so the injected text hard-codes
        /// "web" wherever the placeholder stood. The body regex turns "reqSourceClient":"abc" or
        /// 'abc' into "reqSourceClient":"web". The query regex turns ?reqSourceClient=abc#h into
        /// ?reqSourceClient=web#h. Both fetch and XMLHttpRequest are wrapped. A Request object with
        /// a JSON content type has its cloned text read and is resent with a rebuilt init when the
        /// text changed. Otherwise only the URL is swapped, copying the body as an ArrayBuffer. Any
        /// exception falls back to the original fetch with the untouched arguments.
        /// </summary>
        public static readonly string ReqSourceClientPatchScript = @"
(function () {
    if (window.__po_req_source_patched) return;
    window.__po_req_source_patched = true;
    var TARGET = '__PO_REQ_SOURCE_TARGET__';
    var RE_BODY = /(""reqSourceClient""\s*:\s*)(""[^""]*""|'[^']*')/g;
    var RE_QS = /([?&]reqSourceClient=)[^&#]*/g;
    function fixBody(s) {
        if (typeof s !== 'string' || s.indexOf('reqSourceClient') < 0) return s;
        return s.replace(RE_BODY, function (m, p1) { return p1 + '""' + TARGET + '""'; })
                .replace(RE_QS, '$1' + TARGET);
    }
    function fixUrl(u) {
        if (typeof u !== 'string' || u.indexOf('reqSourceClient') < 0) return u;
        return u.replace(RE_QS, '$1' + TARGET);
    }
    // 1) fetch
    var origFetch = window.fetch;
    if (origFetch) {
        function sendWith(req, url2, body) {
            return origFetch.call(window, url2, {
                method: req.method, headers: req.headers, body: body,
                credentials: req.credentials, cache: req.cache,
                redirect: req.redirect, referrerPolicy: req.referrerPolicy,
                keepalive: req.keepalive, signal: req.signal
            });
        }
        function refetch(req, url2) {
            if (url2 === req.url) return origFetch.call(window, req);
            if (!req.body) return origFetch.call(window, url2, req);
            return req.arrayBuffer().then(function (b) { return sendWith(req, url2, b); });
        }
        window.fetch = function (input, init) {
            try {
                if (typeof input === 'string' || (window.URL && input instanceof URL)) {
                    var url = fixUrl(String(input));
                    var body = init && init.body;
                    if (typeof body === 'string' && body.indexOf('reqSourceClient') >= 0) {
                        init = Object.assign({}, init, { body: fixBody(body) });
                    }
                    return origFetch.call(this, url, init);
                }
                if (input && typeof input === 'object' && typeof input.clone === 'function') {
                    var req = input;
                    var url2 = fixUrl(req.url);
                    var ct = '';
                    try { ct = req.headers.get('content-type') || ''; } catch (e) { }
                    if (req.body && ct.indexOf('json') >= 0) {
                        return req.clone().text().then(function (t) {
                            var t2 = fixBody(t);
                            if (t2 === t) return refetch(req, url2);
                            return sendWith(req, url2, t2);
                        }, function () { return refetch(req, url2); });
                    }
                    return refetch(req, url2);
                }
            } catch (e) { }
            return origFetch.apply(this, arguments);
        };
    }
    // 2) XMLHttpRequest（axios 等老链路）
    var XHR = window.XMLHttpRequest;
    if (XHR && XHR.prototype) {
        var origOpen = XHR.prototype.open;
        var origSend = XHR.prototype.send;
        XHR.prototype.open = function (method, url) {
            try {
                if (arguments.length > 1 && typeof url === 'string') arguments[1] = fixUrl(url);
            } catch (e) { }
            return origOpen.apply(this, arguments);
        };
        XHR.prototype.send = function (body) {
            try {
                if (typeof body === 'string' && body.indexOf('reqSourceClient') >= 0) arguments[0] = fixBody(body);
            } catch (e) { }
            return origSend.apply(this, arguments);
        };
    }
})();
".Replace("__PO_REQ_SOURCE_TARGET__", "web");

        /// <summary>
        /// Catches iframes whose URL looks like a pay, login or setting page, through the src
        /// property setter, setAttribute('src') and a MutationObserver. A pay match is any URL
        /// containing '/dlgapi', 'dlgPay', 'paymember' or '/pay'. isLogin('/user/login?x=1') strips
        /// the query to '/user/login', which ends with '/login', so it returns true. On paths
        /// starting '/ai', pay URLs load normally. A caught frame is tagged, removed and pointed at
        /// about:blank. On the next tick its original absolute URL opens through the saved native
        /// window.open. Without that saved reference it uses whatever window.open is current.
        /// </summary>
        public static readonly string IframePopupInterceptScript = @"
(function () {
    if (window.__PO_IFRAME_INTERCEPTED__) return;
    window.__PO_IFRAME_INTERCEPTED__ = true;
    // 幂等键：同一个 iframe 绝不能被多条拦截链路重复处理，
    // 否则会重复 native.open → 重复触发 NewWindowRequested →
    // 重复打开会员权益弹窗。三条链路共用此键做前置兜底。
    var HIDE_KEY = '__po_hidden_popup_frame__';

    // 当前是否为 AI 侧边栏页（/ai 路径）：AI 页内触发的会员升级 iframe 弹窗
    // 直接放行原样加载（AI 页宽度足够承载），不再拦截转容器级弹窗。
    var IS_AI_PAGE = (window.location.pathname.indexOf('/ai') === 0);

    function isDlgPay(u) {
        return (u.indexOf('/dlgapi') >= 0 || u.indexOf('type=dlgPay') >= 0
            || u.indexOf('dlgPay') >= 0 || u.indexOf('paymember') >= 0
            || u.indexOf('/pay') >= 0);
    }
    function isLogin(u) {
        var p = u; var q = p.indexOf('?'); if (q >= 0) p = p.substring(0, q);
        var h = p.indexOf('#'); if (h >= 0) p = p.substring(0, h);
        p = p.replace(/\/+$/, '').toLowerCase();
        return (p === '/login' || p.endsWith('/login')
            || u.indexOf('/login?') >= 0 || u.indexOf('/login/') >= 0);
    }
    function isSetting(u) {
        var p = u; var q = p.indexOf('?'); if (q >= 0) p = p.substring(0, q);
        var h = p.indexOf('#'); if (h >= 0) p = p.substring(0, h);
        p = p.replace(/\/+$/, '').toLowerCase();
        return (p === '/setting' || p.endsWith('/setting'));
    }
    function isPopupUrl(url) {
        if (!url) return false;
        try {
            var abs = url;
            if (url.indexOf('http') !== 0) {
                try { abs = new URL(url, window.location.href).href; }
                catch (e) { abs = String(url); }
            }
            var pay = isDlgPay(abs);
            // AI 侧边栏页：放行会员升级 iframe（不拦截、不触发容器级弹窗）
            if (IS_AI_PAGE && pay) return false;
            return pay || isLogin(abs) || isSetting(abs);
        } catch (e) { return false; }
    }
    // 按用户要求：彻底回到「最早 removeChild 方案」——拦截后立刻从 DOM 树里移除
    // iframe，强制让 contentWindow === null，前端后续 postMessage(...) 会抛：
    //   Cannot read properties of null (reading 'postMessage')
    // 为什么这么做：
    //   ① 上一版「隐藏 iframe 保留节点」→ contentWindow 仍可用，postMessage 不报错，
    //     前端 dlg 组件的整个初始化流程（创建 mask 遮罩 / 弹层容器 / append 到 body）
    //     都顺利完成 → 全屏 mask 盖在侧边栏上 → 出现「iframe 遮罩」视觉。
    //   ② 现在主动 removeChild 触发 postMessage 报错 → 前端初始化流程被 JS 异常中断
    //     （通常在 try/catch 或 Promise 链里）→ mask 遮罩 / 弹层容器根本没机会渲染
    //     或被自动回滚 → **侧边栏完全看不到任何遮罩**，只有 console 里一行报错。
    // 用户明确表示：可以接受这个报错，不能接受整页遮罩。
    // 跳转仍走原生 window.open(url, '_blank') → NewWindowRequested → 容器级独立弹窗，
    // 全程使用被拦截时拿到的原始 URL（所有 query 参数完整保留）。
    function hideFrame(f, redirectUrl) {
        if (!f) return;
        // 立刻 removeChild，强制 contentWindow === null → 抛 postMessage 异常
        // → 中断前端弹层初始化 → mask 遮罩不渲染。
        try {
            if (f.parentNode) f.parentNode.removeChild(f);
        } catch (_) {}
        try {
            // 双重兜底：即使父节点不存在，也把自身所有对外可见属性清空。
            try { f.style.display = 'none'; } catch (_) {}
            try { f.setAttribute && f.setAttribute('aria-hidden', 'true'); } catch (_) {}
        } catch (_) {}
        // 原生 window.open(url, '_blank') 触发 NewWindowRequested → 容器级独立弹窗。
        // setTimeout 保证先让 removeChild / 前端异常跑完，再开新窗口（事件循环解耦）。
        if (redirectUrl) {
            setTimeout(function () { doRedirect(redirectUrl); }, 0);
        }
    }
    function doRedirect(u) {
        try {
            var native = window.__po_native_window_open__ || window.open;
            if (native) native.call(window, u, '_blank');
        } catch (e) {}
    }
    // 链路 1：HTMLIFrameElement.src 属性写入
    try {
        var proto = HTMLIFrameElement.prototype;
        var desc = Object.getOwnPropertyDescriptor(proto, 'src')
            || Object.getOwnPropertyDescriptor(HTMLElement.prototype, 'src');
        if (desc && desc.set) {
            Object.defineProperty(proto, 'src', {
                configurable: true, enumerable: true,
                get: desc.get,
                set: function (v) {
                    // 同 iframe 已被链路1/2/3 任意一条拦截：不再处理，
                    // 直接走原生 setter（调用方会把 src 改回 about:blank 或原 URL）。
                    // 保证「使用第一次被拦截的原始 URL」，绝不二次改写/截断参数。
                    if (this && this[HIDE_KEY]) return desc.set.call(this, v);
                    var s = String(v || '');
                    if (isPopupUrl(s)) {
                        var abs = s;
                        try { if (s.indexOf('http') !== 0) abs = new URL(s, window.location.href).href; } catch (_) { abs = s; }
                        try { this[HIDE_KEY] = true; } catch (_) {}
                        hideFrame(this, abs);
                        // 用 about:blank 调原生 setter：保留 contentWindow 引用、不加载真实弹窗页
                        return desc.set.call(this, 'about:blank');
                    }
                    return desc.set.call(this, v);
                }
            });
        }
    } catch (e) {}
    // 链路 2：iframe.setAttribute('src', v)
    try {
        var origSet = Element.prototype.setAttribute;
        Element.prototype.setAttribute = function (name, val) {
            if (this && this.tagName === 'IFRAME'
                && typeof name === 'string' && name.toLowerCase() === 'src') {
                if (this[HIDE_KEY]) return origSet.apply(this, arguments);
                var s = String(val || '');
                if (isPopupUrl(s)) {
                    var abs = s;
                    try { if (s.indexOf('http') !== 0) abs = new URL(s, window.location.href).href; } catch (_) { abs = s; }
                    try { this[HIDE_KEY] = true; } catch (_) {}
                    hideFrame(this, abs);
                    return origSet.call(this, 'src', 'about:blank');
                }
            }
            return origSet.apply(this, arguments);
        };
    } catch (e) {}
    // 链路 3：MutationObserver 兜底（innerHTML / 克隆 / late append）
    try {
        function scan(root) {
            if (!root) return;
            var list = root.tagName === 'IFRAME' ? [root] : [];
            if (root.querySelectorAll) list = list.concat(
                Array.prototype.slice.call(root.querySelectorAll('iframe')));
            for (var i = 0; i < list.length; i++) {
                var f = list[i];
                if (!f || f[HIDE_KEY]) continue;
                var s = (f && f.src) ? f.src : (f && f.getAttribute ? f.getAttribute('src') : '');
                if (s && isPopupUrl(String(s))) {
                    var abs = s;
                    try { if (s.indexOf('http') !== 0) abs = new URL(s, window.location.href).href; }
                    catch (_) {}
                    try { f[HIDE_KEY] = true; } catch (_) {}
                    hideFrame(f, abs);
                    try { f.src = 'about:blank'; } catch (_) {}
                    try { f.setAttribute && f.setAttribute('src', 'about:blank'); } catch (_) {}
                }
            }
        }
        var mo = new MutationObserver(function (muts) {
            try {
                for (var i = 0; i < muts.length; i++) {
                    var m = muts[i];
                    if (m.addedNodes && m.addedNodes.length) {
                        for (var j = 0; j < m.addedNodes.length; j++) scan(m.addedNodes[j]);
                    }
                    if (m.type === 'attributes' && m.target
                        && m.target.tagName === 'IFRAME') {
                        scan(m.target);
                    }
                }
            } catch (_) {}
        });
        function startObs() {
            try {
                mo.observe(document.documentElement, {
                    childList: true, subtree: true,
                    attributes: true, attributeFilter: ['src']
                });
                scan(document.documentElement);
            } catch (_) {}
        }
        if (document.readyState === 'loading') {
            document.addEventListener('DOMContentLoaded', startObs);
        } else {
            startObs();
        }
    } catch (e) {}
})();
";

        /// <summary>
        /// Exposes window.__poAiPrompt(prompt, autoSend), which returns a status string. It returns
        /// 'skip' unless the path is '/ai' or starts with '/ai/'. If the page's setInput bridge
        /// exists, a false result is retried every 200 ms up to 40 times, about 8 seconds. 150 ms
        /// after a success it checks the composer textarea; if that is still empty it writes
        /// directly, otherwise it calls send. Without the bridge it writes through the native value
        /// setter and dispatches input events. The newer layout clicks .send-button after 150 ms,
        /// and the older one fires synthetic Enter keys with keyCode 13. If no textarea exists yet,
        /// it watches the DOM for up to 8000 ms and returns 'dom-wait'.
        /// </summary>
        public static readonly string AiPromptPatchScript = @"
(function () {
    if (window.__poAiPrompt) return;
    function findOldInput() {
        try {
            return document.querySelector('.copilot_input_content textarea')
                || document.querySelector('.input_box textarea');
        } catch (e) { return null; }
    }
    function findNewInput() {
        try {
            return document.querySelector('.composer__field textarea')
                || document.querySelector('.composer textarea');
        } catch (e) { return null; }
    }
    function findNewSendBtn() {
        try { return document.querySelector('.send-button'); } catch (e) { return null; }
    }
    function setValue(el, text) {
        try { el.focus(); } catch (e) { }
        try {
            var d = Object.getOwnPropertyDescriptor(HTMLTextAreaElement.prototype, 'value');
            if (d && d.set) d.set.call(el, text); else el.value = text;
        } catch (e) { try { el.value = text; } catch (e2) { } }
        // 新版 AI 落地页（Vue）必须用 InputEvent 才能触发 v-model 更新（普通 Event('input') 不生效，
        // 实测 send-button 不启用）；旧环境/内核不支持 InputEvent 时回退普通 Event。
        try {
            el.dispatchEvent(new InputEvent('input', { bubbles: true, inputType: 'insertText', data: text }));
        } catch (e) {
            try { el.dispatchEvent(new Event('input', { bubbles: true })); } catch (e2) { }
        }
        try { el.dispatchEvent(new Event('change', { bubbles: true })); } catch (e) { }
    }
    function pressEnter(el) {
        try { el.focus(); } catch (e) { }
        var types = ['keydown', 'keypress', 'keyup'];
        for (var i = 0; i < types.length; i++) {
            var ev;
            try { ev = new KeyboardEvent(types[i], { key: 'Enter', code: 'Enter', bubbles: true, cancelable: true }); }
            catch (e) { continue; }
            try { Object.defineProperty(ev, 'keyCode', { get: function () { return 13; } }); } catch (e) { }
            try { Object.defineProperty(ev, 'which', { get: function () { return 13; } }); } catch (e) { }
            try { el.dispatchEvent(ev); } catch (e) { }
        }
    }
    function clickSend() {
        try {
            var btn = findNewSendBtn();
            if (btn && !btn.disabled) btn.click();
        } catch (e) { }
    }
    // 无页面端方法时：判断新版/旧版，分别写入 + 触发。输入框尚未 mount 返回 null。
    function applyByVersion(text, autoSend) {
        var newEl = findNewInput();
        if (newEl) {
            setValue(newEl, text);
            // 新版 Vue 的 v-model 是异步更新（nextTick）：setValue 后立即点 send-button 时它可能仍是 disabled，
            // 延迟等 Vue 更新完成后再点（否则表现为「内容进了输入框但没开始生成」）。
            if (autoSend) setTimeout(clickSend, 150);
            return 'dom-new';
        }
        var oldEl = findOldInput();
        if (oldEl) {
            setValue(oldEl, text);
            if (autoSend) pressEnter(oldEl);   // 旧版：回车触发
            return 'dom-old';
        }
        return null;
    }
    // 页面端方法（站点桥）触发：setInput 返回 false（生成中/未就绪）轮询重试，最长 8s
    function sendViaBridge(text, autoSend) {
        var tries = 0, maxTries = 40;
        function tick() {
            var ok;
            try { ok = window.SyraBexWordAddinAI.setInput({ prompt: text }); }
            catch (e) { return 'bridge'; }
            if (ok === false && tries < maxTries) { tries++; setTimeout(tick, 200); return 'bridge-retry'; }
            if (ok === false) return 'bridge';
            // 桥 setInput 返回成功，但新版可能没真正写进 composer 输入框（桥仍指向旧输入框）——
            // 延迟验证新版输入框，失效则回退 DOM 直写 + 触发；有效（或旧版无 composer）则 send。
            setTimeout(function () {
                var newEl = findNewInput();
                if (newEl && !newEl.value) {
                    applyByVersion(text, autoSend);
                } else if (autoSend) {
                    try { window.SyraBexWordAddinAI.send(); } catch (e) { }
                }
            }, 150);
            return 'bridge';
        }
        return tick();
    }
    window.__poAiPrompt = function (prompt, autoSend) {
        // 只服务 AI 页（用户 2026-09-16：其它页面一律不注入、不写输入框）——
        // 非 /ai 开头的页面直接返回 'skip'，不做任何 DOM 操作
        try {
            var path = (location.pathname || '').toLowerCase();
            if (path !== '/ai' && path.indexOf('/ai/') !== 0) return 'skip';
        } catch (e) { return 'skip'; }
        // 主题：正常传字符串；兼容误传 {prompt:…} 对象（否则会被写成 [object Object]）
        var text = (typeof prompt === 'string') ? prompt
            : (prompt && typeof prompt.prompt === 'string' ? prompt.prompt : '');
        // 1. 页面端方法存在 → 用页面端方法触发生成（站点桥 setInput + send）
        try {
            if (window.SyraBexWordAddinAI && typeof window.SyraBexWordAddinAI.setInput === 'function') {
                return sendViaBridge(text, autoSend);
            }
        } catch (e) { }
        // 2. 页面端方法不存在 → 判断新版/旧版，分别写入 + 触发
        var r = applyByVersion(text, autoSend);
        if (r) return r;
        // 输入框尚未 mount：观察 DOM，出现后按版本处理
        var settled = false;
        var deadline = Date.now() + 8000;
        var mo = null, iv = null;
        function cleanup() {
            try { if (mo) mo.disconnect(); } catch (e) { }
            try { if (iv) clearInterval(iv); } catch (e) { }
        }
        function tryNow() {
            if (settled) return;
            var r2 = applyByVersion(text, autoSend);
            if (!r2) return;
            settled = true; cleanup();
        }
        try {
            mo = new MutationObserver(tryNow);
            mo.observe(document.documentElement || document, { childList: true, subtree: true });
        } catch (e) { }
        iv = setInterval(function () {
            if (Date.now() > deadline) { settled = true; cleanup(); return; }
            tryNow();
        }, 50);
        return 'dom-wait';
    };
})();
";

        /// <summary>
        /// Process-wide list of forms held by strong reference until removed. Like every
        /// List&lt;T&gt;, it is not thread-safe, and WinForms objects should only be touched from
        /// their UI thread.
        /// </summary>
        private static readonly List<System.Windows.Forms.Form> _workbenchCovers =
            new List<System.Windows.Forms.Form>();

        /// <summary>
        /// Picture boxes held by strong reference across all hosts, so a disposed dialog's avatar
        /// stays reachable until its entry is removed from this list.
        /// </summary>
        private static readonly List<System.Windows.Forms.PictureBox> _dialogAvatars =
            new List<System.Windows.Forms.PictureBox>();

        /// <summary>
        /// Plain static flag shared by every host. It is neither volatile nor locked, so a write on
        /// one thread is not guaranteed to be seen promptly by another.
        /// </summary>
        private static bool _isLoggingOut = false;

        /// <summary>
        /// Starts at 0L. A 64-bit field is not guaranteed atomic to read or write in a 32-bit
        /// process, so concurrent access can observe a torn value unless it is synchronized.
        /// </summary>
        private static long _lastSessionExpiredResetMs = 0L;

        /// <summary>
        /// String-to-string cache using the default ordinal, case-sensitive comparer, so "A1" and
        /// "a1" are separate keys. It lives for the whole process and has no size limit or expiry.
        /// </summary>
        private static readonly Dictionary<string, string> _teamSpaceGroupIdCache =
            new Dictionary<string, string>();
    }
}
