/*
 * Keeps a snapshot of any Visio shapes on the Windows clipboard and serves it as JSON through the
 * COM-visible PoClipboard singleton. Ensure creates a zero-size tool window that is registered for
 * clipboard updates. On creation and on every WM_CLIPBOARDUPDATE, the window runs Sniff. Sniff
 * reads the Visio payload, cuts it down to the embedded .vsdx ZIP, and stores its size, SHA-1,
 * base64 and the clipboard sequence number under the Sync lock. PeekJson copies those fields under
 * the same lock and reports none once the live sequence number has moved on. Until Ensure has
 * succeeded, Peek only ever yields the none JSON, because every field is still at its default.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace SyraBex.Shared
{
    /// <summary>
    /// 供网页侧读取剪贴板中 Visio 图形（vsdx）的宿主对象。
    ///
    /// 设计：
    ///   - 用 NativeWindow 作为剪贴板监听宿主
    ///     (user32!AddClipboardFormatListener / WM_CLIPBOARDUPDATE)：
    ///     剪贴板内容变化时重新嗅探，启动即抓一次；
    ///   - 如果剪贴板被占用 / 还没准备好，就退避后再读，最多 3 次。
    ///
    /// JSON 形态：
    ///   none  → `{"ver":1,"ok":false,"reason":"none"}`
    ///   visio → `{"ver":1,"ok":true,"kind":"visio","format":"vsdx",
    ///             "name":"clipboard.vsdx","size":N,"sha1":"...","data":"<base64>"}`
    ///   large → `{"ver":1,"ok":false,"reason":"too-large","size":N}`
    /// 
    /// data 是 `.vsdx` ZIP/OPC 本体的 base64（不是 EMF）。
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PoClipboard
    {
        /// <summary>宿主对象名。</summary>
        public const string HostObjectName = "poClipboard";

        /// <summary>
        /// The single shared instance handed to the web side; the private constructor below stops
        /// any other instance being made.
        /// </summary>
        public static readonly PoClipboard Instance = new PoClipboard();

        private PoClipboard() { }

        /// <summary>返回最近一次完成的快照 JSON。</summary>
        public string Peek() { return ClipboardFigureWatcher.PeekJson(); }
    }

    /// <summary>
    /// 剪贴板 Visio 嗅探器。
    ///
    /// 关键约定：
    /// - 所有跨线程状态共用 `Sync` 保护。
    /// - 同一份 vsdx zip ↔ `sha1` 一致，网页侧可据此判断内容是否变更。
    /// - `WM_CLIPBOARDUPDATE` 需要一个真实的 HWND 做接收窗口，
    ///   没有句柄 `AddClipboardFormatListener` 立刻返回 0。
    ///   `System.Windows.Forms.NativeWindow` 直接抹平这个 plumbing。
    /// </summary>
    public static class ClipboardFigureWatcher
    {
        /// <summary>
        /// Guards the one-time creation of _watcher and all five snapshot fields, so a reader never
        /// sees one sniff's hash paired with another sniff's data.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>剪贴板监听专用的窗口封装，WndProc 里看到 WM_CLIPBOARDUPDATE 就重新嗅探。</summary>
        private sealed class Watcher : NativeWindow
        {
            private readonly Action _onUpdate;
            private readonly SynchronizationContext _ctx;
            /// <summary>
            /// Keeps the handle that was registered, so OnHandleChange can still unregister it
            /// after Handle has already become zero.
            /// </summary>
            private IntPtr _registered;

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool AddClipboardFormatListener(IntPtr hwnd);

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

            // 隐藏的工具窗口，不抢焦点。
            private const int WS_EX_TOOLWINDOW = 0x00000080;
            private const int WS_EX_NOACTIVATE = 0x08000000;

            /// <summary>
            /// Captures the creating thread's SynchronizationContext before anything else, then
            /// creates the window, registers it and takes a first snapshot. If registration fails,
            /// the handle is destroyed and the exception reaches Ensure, which leaves _watcher null
            /// so a later Ensure tries again.
            /// </summary>
            public Watcher(Action onUpdate)
            {
                _onUpdate = onUpdate;
                _ctx = SynchronizationContext.Current;
                var cp = new CreateParams
                {
                    Caption = "SyraBexClipboardWatcher",
                    Style = 0x00000000, // WS_OVERLAPPED 默认
                    ExStyle = WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE,
                    Width = 0,
                    Height = 0,
                };
                CreateHandle(cp);
                _registered = Handle;
                if (!AddClipboardFormatListener(_registered))
                {
                    DestroyHandle();
                    throw new InvalidOperationException("AddClipboardFormatListener failed");
                }
                // Initial sniff, so content already on the clipboard is seen without waiting for
                // the next change.
                Post();
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WMClipboardUpdate)
                    Post();
                base.WndProc(ref m);
            }

            /// <summary>
            /// Exceptions from the callback are swallowed on both paths, so a failing sniff cannot
            /// break the window's message loop or the posting context.
            /// </summary>
            private void Post()
            {
                // 有同步上下文时投递到创建线程执行，否则直接调用。
                if (_ctx != null)
                    _ctx.Post(_ => { try { _onUpdate(); } catch { } }, null);
                else
                    try { _onUpdate(); } catch { }
            }

            /// <summary>
            /// Runs when the handle changes; once it drops to zero, the listener is removed exactly
            /// once and _registered is cleared so the removal is not repeated.
            /// </summary>
            protected override void OnHandleChange()
            {
                if (Handle == IntPtr.Zero && _registered != IntPtr.Zero)
                {
                    try { RemoveClipboardFormatListener(_registered); } catch { }
                    _registered = IntPtr.Zero;
                }
                base.OnHandleChange();
            }
        }

        [DllImport("user32.dll")]
        private static extern int GetClipboardSequenceNumber();

        private static Watcher _watcher;

        // 最近一次成功快照
        private static bool _tooLarge;
        /// <summary>
        /// Holds the raw payload length when _tooLarge is set, and otherwise the length of the
        /// extracted ZIP.
        /// </summary>
        private static int _size;
        private static string _sha1;      // 解出 vsdx zip 后再 sha1
        private static string _base64;    // Ok 且不过大才回 Base64
        private static int _seq;          // 生成快照时的剪贴板序号，Peek 时用来防「读期间又换下一份」不一致

        /// <summary>
        /// Two clipboard format names; ReadVisioBytes tries the 15.0 one first and uses 11.0 only
        /// when 15.0 is absent.
        /// </summary>
        private const string VsdxFormat15 = "Visio 15.0 Shapes";
        private const string VsdxFormat11 = "Visio 11.0 Shapes";
        private const int WMClipboardUpdate = 0x031D;
        /// <summary>
        /// Checked against the raw payload before the ZIP is extracted, so a 21 MB payload is
        /// reported too-large even if its ZIP would be smaller.
        /// </summary>
        private const int MaxRawBytes = 20 * 1024 * 1024; // 20 MB
        /// <summary>
        /// Up to 3 attempts with a 50 ms sleep between them, so a locked clipboard costs at most
        /// about 100 ms of waiting.
        /// </summary>
        private const int ReadRetries = 3;
        private const int ReadRetryDelayMs = 50;

        /// <summary>
        /// Double-checked creation: the unlocked check is the fast path, and the locked check stops
        /// two threads from each creating a window. With no sync context, the constructor calls
        /// Sniff directly while Sync is held; C# locks are re-entrant on the same thread, so
        /// Sniff's own lock does not deadlock.
        /// </summary>
        public static void Ensure()
        {
            if (_watcher != null) return;
            lock (Sync)
            {
                if (_watcher != null) return;
                try { _watcher = new Watcher(Sniff); }
                catch { _watcher = null; }
            }
        }

        public static string PeekJson()
        {
            string base64, sha1; bool tooLarge; int size, snapSeq;
            // All five fields are copied in one locked step, so the JSON below is built from a
            // single consistent snapshot.
            lock (Sync) { base64 = _base64; sha1 = _sha1; tooLarge = _tooLarge; size = _size; snapSeq = _seq; }
            // 剪贴板序号与生成快照时不一致（剪贴板已换内容）→ 丢快照。
            int live = GetClipboardSequenceNumber();
            // A zero on either side skips the check. Otherwise, for example, a snapshot taken at
            // 41 with a live number of 42 yields none, because the clipboard has changed since the
            // sniff.
            if (snapSeq != 0 && live != 0 && live != snapSeq) return NoneJson();
            // Too-large is tested before the data check; in that state base64 is null, so without
            // this order the reply would be none.
            if (tooLarge)
                return "{\"ver\":1,\"ok\":false,\"reason\":\"too-large\",\"size\":" + size + "}";
            if (string.IsNullOrEmpty(base64))
                return NoneJson();
            // sha1 is lowercase hex and data is base64, and neither contains quotes or
            // backslashes, so they are concatenated without JSON escaping.
            return "{\"ver\":1,\"ok\":true,\"kind\":\"visio\",\"format\":\"vsdx\"," +
                   "\"name\":\"clipboard.vsdx\",\"size\":" + size +
                   ",\"sha1\":\"" + sha1 + "\",\"data\":\"" + base64 + "\"}";
        }

        private static string NoneJson() { return "{\"ver\":1,\"ok\":false,\"reason\":\"none\"}"; }

        /// <summary>
        /// The clipboard is read outside the lock, because reading may retry and sleep; only the
        /// field writes hold Sync. The sequence number is taken after the read.
        /// </summary>
        private static void Sniff()
        {
            bool tooLarge; int size;
            byte[] zipBytes = ReadVisioBytes(out tooLarge, out size);
            lock (Sync)
            {
                _seq = GetClipboardSequenceNumber();
                _size = size;
                _tooLarge = tooLarge;
                // A missing, empty or non-ZIP payload clears the data and hash, so Peek answers
                // none unless the too-large flag is set.
                if (zipBytes == null || zipBytes.Length == 0)
                {
                    _base64 = null;
                    _sha1 = null;
                }
                else
                {
                    _sha1 = Sha1Hex(zipBytes);
                    _base64 = Convert.ToBase64String(zipBytes);
                }
            }
        }

        // ---- 读剪贴板 Visio 字节（VSDX zip/OPC）----

        private static byte[] ReadVisioBytes(out bool tooLarge, out int size)
        {
            // Both outputs are reset first, so every early return reports not-too-large with size
            // 0 unless a later branch sets them.
            tooLarge = false; size = 0;
            for (int attempt = 0; attempt < ReadRetries; attempt++)
            {
                try
                {
                    var dataObj = Clipboard.GetDataObject();
                    if (dataObj == null) return null;

                    // 优先 15.0，次选 11.0
                    string fmt = null;
                    // autoConvert is false, so only formats the source actually placed on the
                    // clipboard count.
                    if (dataObj.GetDataPresent(VsdxFormat15, false)) fmt = VsdxFormat15;
                    else if (dataObj.GetDataPresent(VsdxFormat11, false)) fmt = VsdxFormat11;
                    if (fmt == null) return null;

                    var obj = dataObj.GetData(fmt, false);
                    var raw = ReadAllBytes(obj);
                    if (raw == null || raw.Length == 0) return null;
                    // The limit is 20 × 1024 × 1024 = 20,971,520 bytes; a larger payload is
                    // neither extracted nor hashed, and only its length is kept.
                    if (raw.Length > MaxRawBytes) { tooLarge = true; size = raw.Length; return null; }

                    var zip = ExtractVsdxZip(raw);
                    // Size 0 here means no ZIP signature was found and nothing is stored.
                    size = zip != null ? zip.Length : 0;
                    return zip;
                }
                catch (ExternalException)
                {
                    // 剪贴板被别人锁/未准备，退一下再试
                    if (attempt == ReadRetries - 1) return null;
                    Thread.Sleep(ReadRetryDelayMs);
                }
                catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Handles three payload shapes: MemoryStream, byte[] and other Stream types. A
        /// MemoryStream is taken whole through ToArray, whatever its Position; other streams are
        /// copied from their current position. Any other object type gives null, which the caller
        /// treats as no Visio data.
        /// </summary>
        private static byte[] ReadAllBytes(object obj)
        {
            if (obj is MemoryStream ms) return ms.ToArray();
            if (obj is byte[] bytes) return bytes;
            if (obj is Stream s)
            {
                using (var copy = new MemoryStream())
                {
                    s.CopyTo(copy);
                    return copy.ToArray();
                }
            }
            return null;
        }

        /// <summary>Visio 负载可能带前置头，找到 ZIP 起点（50 4B 03 04）后从该处截到尾部。</summary>
        private static byte[] ExtractVsdxZip(byte[] raw)
        {
            int start = -1;
            for (int i = 0; i + 3 < raw.Length; i++)
            {
                if (raw[i] == 0x50 && raw[i + 1] == 0x4B && raw[i + 2] == 0x03 && raw[i + 3] == 0x04)
                { start = i; break; }
            }
            if (start < 0) return null;
            if (start == 0) return raw;
            var zip = new byte[raw.Length - start];
            Buffer.BlockCopy(raw, start, zip, 0, zip.Length);
            return zip;
        }

        /// <summary>
        /// Produces 40 lowercase hex characters, two per hash byte.
        /// </summary>
        private static string Sha1Hex(byte[] data)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var h = sha.ComputeHash(data);
                var sb = new StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
