/*
 * Draws a gear icon and keeps the signed-in user's name, avatar, profile, membership,
 * organisations and selected team or space in small UTF-8 cache files. Each property writes
 * through to its file and falls back to a fixed default ("", "{}", "[]" or "personal") when the
 * file is missing or unreadable. The file also tracks open browser windows in several registries:
 * every window, windows per entry URL, and windows bound to a document's COM identity. These
 * registries let windows be reused, closed with their document, or closed in bulk. Separate
 * helpers set up WebView2 instances: page-driven full screen, a trimmed context menu, a
 * developer-tools hotkey, permission handling, the user agent, injected scripts and one shared
 * environment. Almost every step swallows its own exceptions, so a failure leaves the previous
 * state or default in place rather than throwing to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraBex.Shared
{
    public partial class WebViewHostBase : IWebViewHost, IFileAssociationHost
    {
        /// <summary>
        /// Returns a new bitmap that the caller owns and must dispose; if drawing throws, the
        /// possibly blank bitmap is still returned.
        /// </summary>
        public static Bitmap DrawSettingsGear(int size)
        {
            var bmp = new Bitmap(size, size);
            try
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // Fills the background first so anti-aliased gear edges blend with that colour
                    // rather than with transparency.
                    g.Clear(WpsSafeIconBg);

                    using (var brush = new SolidBrush(Color.FromArgb(108, 125, 143)))
                    {
                        float cx = size / 2.0f, cy = size / 2.0f;
                        // Radii scale with the size; for size 32 the teeth reach 13.44 px, the
                        // valleys 9.6 px and the hole 4.48 px from the centre.
                        float outerR = size * 0.42f, innerR = size * 0.30f;
                        float holeR = size * 0.14f;
                        var pts = new List<PointF>();
                        // Sixteen vertices alternate between outer and inner radius, which gives
                        // eight teeth.
                        for (int i = 0; i < 16; i++)
                        {
                            // Subtracting a quarter turn puts the first vertex, an outer tooth
                            // tip, straight above the centre.
                            double ang = Math.PI * 2.0 / 16.0 * i - Math.PI / 2.0;
                            float r = (i % 2 == 0) ? outerR : innerR;
                            pts.Add(new PointF(cx + (float)(r * Math.Cos(ang)), cy + (float)(r * Math.Sin(ang))));
                        }
                        using (var path = new GraphicsPath())
                        {
                            path.AddPolygon(pts.ToArray());
                            // The ellipse sits inside the polygon, and GraphicsPath's default
                            // alternate fill mode leaves an overlapped area unfilled, so the
                            // filled region becomes a ring with a hole.
                            path.AddEllipse(cx - holeR, cy - holeR, holeR * 2, holeR * 2);
                            using (var region = new Region(path))
                            {
                                g.FillRegion(brush, region);
                            }
                        }
                    }
                }
            }
            catch { }
            return bmp;
        }

        // ---- 登录用户名（与插件同用一份共享本地缓存） ----
        public string LoginUserName
        {
            get { return _loginUserName; }
            set
            {
                // Null is stored as an empty string, so the getter and CurrentLoginName never
                // return null once this setter has run.
                _loginUserName = value ?? "";
                // The file write and the change notification are in separate try blocks, so a
                // failed write still marks the login state as changed.
                try { File.WriteAllText(LoginNameCacheFile, _loginUserName, Encoding.UTF8); } catch { }
                try { LoginStateSync.MarkLocalChange(); } catch { }
            }
        }

        /// <summary>
        /// Trims whitespace and line breaks that a hand-edited or externally written file may
        /// contain; a missing or unreadable file gives "".
        /// </summary>
        private static string ReadCachedLoginName()
        {
            try
            {
                return File.Exists(LoginNameCacheFile)
                    ? File.ReadAllText(LoginNameCacheFile, Encoding.UTF8).Trim()
                    : "";
            }
            catch { return ""; }
        }

        public string LoginAvatarUrl
        {
            get { return _loginAvatarUrl; }
            set
            {
                // Unlike LoginUserName, changing the avatar does not call
                // LoginStateSync.MarkLocalChange.
                _loginAvatarUrl = value ?? "";
                try { File.WriteAllText(LoginAvatarCacheFile, _loginAvatarUrl, Encoding.UTF8); } catch { }
            }
        }

        private static string ReadCachedLoginAvatar()
        {
            try
            {
                return File.Exists(LoginAvatarCacheFile)
                    ? File.ReadAllText(LoginAvatarCacheFile, Encoding.UTF8).Trim()
                    : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the path only while the image file exists, so callers can treat "" as "no avatar
        /// downloaded".
        /// </summary>
        public string LoginAvatarImageFile { get { return File.Exists(AvatarImageFile) ? AvatarImageFile : ""; } }

        public string LoginProfileJson
        {
            get
            {
                // Reads the file on every access with no in-memory copy, so the value always
                // reflects the latest write to the file.
                try { return File.Exists(ProfileFile) ? File.ReadAllText(ProfileFile, Encoding.UTF8) : "{}"; }
                catch { return "{}"; }
            }
            set
            {
                // Null or empty input is ignored, so this setter cannot clear a stored profile;
                // the old file stays in place.
                try { if (!string.IsNullOrEmpty(value)) File.WriteAllText(ProfileFile, value, Encoding.UTF8); } catch { }
            }
        }

        public string LoginVipJson
        {
            get
            {
                try { return File.Exists(VipFile) ? File.ReadAllText(VipFile, Encoding.UTF8) : "{}"; }
                catch { return "{}"; }
            }
            set
            {
                try
                {
                    // As with the profile, empty input leaves the old file, but the member-state
                    // refresh below still runs.
                    if (!string.IsNullOrEmpty(value)) File.WriteAllText(VipFile, value, Encoding.UTF8);
                    // 会员状态随账号变化，重算会员状态
                    try { AnalyticsTracker.RefreshMemberState(); } catch { }
                }
                catch { }
            }
        }

        // ---- 用户标识（uid） ----
        public static string CurrentUserId
        {
            get { return _currentUserId; }
            set
            {
                // Static, so the user id is shared by every host instance in the process, unlike
                // the instance-level avatar or profile.
                _currentUserId = value ?? "";
                try { File.WriteAllText(UserIdFile, _currentUserId, Encoding.UTF8); } catch { }
            }
        }

        // 账号主键（登录名）
        internal static string CurrentLoginName { get { return _loginUserName ?? ""; } }

        private static string ReadCachedUserId()
        {
            try
            {
                return File.Exists(UserIdFile)
                    ? File.ReadAllText(UserIdFile, Encoding.UTF8).Trim()
                    : "";
            }
            catch { return ""; }
        }

        // ---- 多空间/企业空间：当前登录包含的全部空间（orgs 数组 JSON） ----
        // 由 SetOrgsJson 写入并落盘
        public string LoginOrgsJson
        {
            // Returns "[]" until SetOrgsJson assigns the field, so callers can always parse the
            // result as a JSON array.
            get { return _loginOrgsJson ?? "[]"; }
        }

        public void SetOrgsJson(string json)
        {
            // Blank or whitespace input is normalised to an empty array before it is cached and
            // written.
            if (string.IsNullOrWhiteSpace(json)) json = "[]";
            _loginOrgsJson = json;
            try { File.WriteAllText(OrgsFile, json, Encoding.UTF8); } catch { }
        }

        private static string ReadOrgsJsonFile()
        {
            try
            {
                // Trims the content and gives "[]" for a missing or unreadable file; any non-empty
                // text is returned without JSON validation.
                return File.Exists(OrgsFile) ? File.ReadAllText(OrgsFile, Encoding.UTF8).Trim() : "[]";
            }
            catch { return "[]"; }
        }

        // ---- 当前空间选择（SelectedSpace / SelectedTeamId / SelectedTeamOrgId / SelectedTeamName） ----
        public static string SelectedSpace
        {
            // Has no cached field: each read goes to the file, with "personal" as the default when
            // the file is absent or fails.
            get
            {
                try
                {
                    return File.Exists(SelectedSpaceFile)
                        ? File.ReadAllText(SelectedSpaceFile, Encoding.UTF8).Trim()
                        : "personal";
                }
                catch { return "personal"; }
            }
            set
            {
                // Null is written as "personal", and non-null values are written without trimming.
                try { File.WriteAllText(SelectedSpaceFile, value ?? "personal", Encoding.UTF8); } catch { }
            }
        }

        public void SetSelectedSpace(string space)
        {
            SelectedSpace = space ?? "personal";
            // Updates the file before refreshing the login button, so the button sees the new
            // space when it reads SelectedSpace.
            RefreshLoginButton();
        }

        // ---- 团队切换：当前选中的团队身份（teamId / orgId / 名称） ----
        public static bool HasTeam
        {
            // Checks only the stored teamId and ignores SelectedSpace, so it can be true while the
            // personal space is selected.
            get { return !string.IsNullOrEmpty(ReadSelectedTeamField("teamId")); }
        }

        // 当前是否处于「团队/企业空间」以及团队信息。
        // 仅当选中空间为 "team" 且存在 teamId 时成立。
        public static bool IsTeamSpace(out string teamId, out string orgId)
        {
            // The out values stay null on every false return, including when an exception is
            // caught.
            teamId = null;
            orgId = null;
            try
            {
                // The check is an exact, case-sensitive comparison; any stored value other than
                // "team" counts as not a team space.
                if (SelectedSpace != "team")
                {
                    return false;
                }

                // When WebViewHost.Current is null, tid is null and the method returns false even
                // if a teamId is stored in the file.
                string tid = (WebViewHost.Current != null) ? WebViewHost.Current.SelectedTeamId : null;
                string orgid = (WebViewHost.Current != null) ? WebViewHost.Current.SelectedTeamOrgId : null;
                if (string.IsNullOrEmpty(tid))
                {
                    return false;
                }
                teamId = tid;
                orgId = orgid;
                return true;
            }
            catch { return false; }
        }

        public static bool IsTeamSpace()
        {
            string t;
            string o;
            // Overload for callers that need only the yes/no answer and discard the team
            // identifiers.
            return IsTeamSpace(out t, out o);
        }

        public string SelectedTeamId
        {
            // Each of these three properties is one key in a single JSON object file, read and
            // rewritten through the helpers below.
            get { return ReadSelectedTeamField("teamId"); }
            set { WriteSelectedTeamField("teamId", value); }
        }

        public string SelectedTeamOrgId
        {
            get { return ReadSelectedTeamField("teamOrgId"); }
            set { WriteSelectedTeamField("teamOrgId", value); }
        }

        public string SelectedTeamName
        {
            get { return ReadSelectedTeamField("teamName"); }
            set { WriteSelectedTeamField("teamName", value); }
        }

        // 团队空间视图地址
        public string TeamSpaceUrl
        {
            get
            {
                try
                {
                    // Missing or unreadable file yields "", which callers can treat as having no
                    // team view address.
                    return File.Exists(TeamSpaceUrlFile)
                        ? File.ReadAllText(TeamSpaceUrlFile, Encoding.UTF8).Trim()
                        : "";
                }
                catch { return ""; }
            }
            set
            {
                try { File.WriteAllText(TeamSpaceUrlFile, value ?? "", Encoding.UTF8); } catch { }
            }
        }

        /// <summary>
        /// Missing file, missing key or a parse failure all give "", so callers cannot tell "never
        /// set" apart from "set to empty".
        /// </summary>
        private static string ReadSelectedTeamField(string key)
        {
            try
            {
                if (!File.Exists(SelectedTeamFile)) return "";
                var dict = ParseSimpleJson(File.ReadAllText(SelectedTeamFile, Encoding.UTF8));
                return dict.ContainsKey(key) ? dict[key] : "";
            }
            catch { return ""; }
        }

        private static void WriteSelectedTeamField(string key, string value)
        {
            try
            {
                // Reads and merges the whole object before writing, so setting one key keeps the
                // other keys already in the file.
                var dict = ParseSimpleJson(File.Exists(SelectedTeamFile) ? File.ReadAllText(SelectedTeamFile, Encoding.UTF8) : "{}");
                // Null is stored as "", which ReadSelectedTeamField then returns unchanged.
                dict[key] = value ?? "";
                // Read-modify-write with no lock: two concurrent writes to different keys can lose
                // one of them.
                File.WriteAllText(SelectedTeamFile, BuildSimpleJson(dict), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Adds the form once to the global list and hooks its closing so the list and any saved
        /// full-screen state are dropped.
        /// </summary>
        public void RegisterWebViewForm(Form form)
        {
            if (form == null) return;
            lock (_formsLock)
            {
                if (!_openWebViewForms.Contains(form))
                {
                    _openWebViewForms.Add(form);
                }
            }
            // The handler is added on every call, so a repeated registration adds another handler;
            // it only repeats harmless removals.
            form.FormClosed += (s, e) =>
            {
                lock (_formsLock) { _openWebViewForms.Remove(form); }
                lock (_fsStates) { _fsStates.Remove(form); }
            };
            AttachFullScreenSupport(form);
        }

        /// <summary>视频全屏状态变化（entering=true 进入，false 退出）。供所有共享窗体订阅以同步宿主侧占位 UI（如退出按钮）</summary>
        public static event Action<Form, bool> FullScreenChanged;
        /// <summary>
        /// Copies the delegate before the null check so a subscriber removed concurrently cannot
        /// cause a null call; subscriber exceptions are swallowed.
        /// </summary>
        private static void RaiseFullScreen(Form form, bool entering) { try { var h = FullScreenChanged; if (h != null) h(form, entering); } catch { } }

        // 网页全屏状态跟踪：监听 WebView2 ContainsFullScreenElementChanged，
        // 网页触发全屏时窗体铺满所在屏幕，退出时还原之前的边框/位置/置顶
        public static void AttachFullScreenSupport(Form form)
        {
            if (form == null) return;
            try
            {
                // Collects WebView2 controls anywhere in the form's control tree at call time;
                // controls added later are not hooked.
                var wvs = new List<WebView2>();
                void Collect(Control g)
                {
                    var wv = g as WebView2;
                    if (wv != null) wvs.Add(wv);
                    if (g.HasChildren)
                    {
                        foreach (Control c in g.Controls) Collect(c);
                    }
                }
                Collect(form);

                foreach (var wv in wvs)
                {
                    // An initialised control is hooked now; an uninitialised one is hooked once
                    // its CoreWebView2 becomes available.
                    if (wv.CoreWebView2 != null)
                    {
                        // The event carries no value, so the current state is read again through
                        // SafeContainsFullScreen at the moment it fires.
                        wv.CoreWebView2.ContainsFullScreenElementChanged += (s2, e2) =>
                            OnFullScreenChanged(form, SafeContainsFullScreen(wv));
                    }
                    else
                    {
                        wv.CoreWebView2InitializationCompleted += (s2, e2) =>
                        {
                            if (wv.CoreWebView2 != null)
                                wv.CoreWebView2.ContainsFullScreenElementChanged += (s3, e3) =>
                                    OnFullScreenChanged(form, SafeContainsFullScreen(wv));
                        };
                    }
                }
            }
            catch { }
        }

        private static bool SafeContainsFullScreen(WebView2 wv)
        {
            try { return wv.CoreWebView2 != null && wv.CoreWebView2.ContainsFullScreenElement; }
            catch { return false; }
        }

        private static void OnFullScreenChanged(Form form, bool entering)
        {
            // Disposed forms are skipped because touching their handles would throw.
            if (form == null || form.IsDisposed) return;
            try
            {
                if (form.InvokeRequired)
                {
                    // Marshals to the form's UI thread synchronously and re-enters, so the rest of
                    // the method always runs on that thread.
                    form.Invoke((MethodInvoker)(() => OnFullScreenChanged(form, entering)));
                    return;
                }

                if (entering)
                {
                    lock (_fsStates)
                    {
                        // Only the first entering notification saves state; a repeat would
                        // otherwise save the full-screen bounds as the restore target.
                        if (_fsStates.ContainsKey(form)) return;
                        _fsStates[form] = new FullScreenState
                        {
                            Border = form.FormBorderStyle,
                            Bounds = form.Bounds,
                            TopMost = form.TopMost
                        };
                    }
                    var screen = Screen.FromControl(form);
                    // Leaves maximized or minimized state first, because Bounds assignments do not
                    // take effect while the window is maximized.
                    form.WindowState = FormWindowState.Normal;
                    form.FormBorderStyle = FormBorderStyle.None;
                    form.TopMost = true;
                    // Uses the bounds of the screen that currently holds the form, so a window on
                    // a second monitor stays there.
                    form.Bounds = screen.Bounds;
                    form.BringToFront();
                    form.Activate();
                    RaiseFullScreen(form, true);
                }
                else
                {
                    FullScreenState st = null;
                    lock (_fsStates)
                    {
                        // The saved state is removed as it is read, so a second exit notification
                        // finds nothing and does nothing.
                        if (_fsStates.TryGetValue(form, out st)) _fsStates.Remove(form);
                    }
                    if (st != null)
                    {
                        form.TopMost = st.TopMost;
                        // Restores the border before the bounds, because changing the border style
                        // can resize the window.
                        form.FormBorderStyle = st.Border;
                        form.Bounds = st.Bounds;
                        form.Invalidate(true);
                        RaiseFullScreen(form, false);
                    }
                }
            }
            catch { }
        }

        // 卸载插件时关掉本 dll 打开的所有浏览窗体（含子类 WebViewDialog 等）
        private static void CloseAllWebViewForms()
        {
            Form[] snapshot;
            lock (_formsLock)
            {
                // Copies the list under the lock so closing a form, which removes it from the list
                // in its FormClosed handler, cannot change the collection during the loop.
                snapshot = _openWebViewForms.ToArray();
            }
            foreach (var f in snapshot)
            {
                try { if (!f.IsDisposed) f.Close(); } catch { }
            }
        }

        // 关闭最近打开的浏览窗口（API 会话即将被重置，窗口内的
        // 这类请求会打到新会话上并立刻报错），可能已释放的窗口直接跳过
        public static void CloseLastWebViewForm()
        {
            Form target = null;
            lock (_formsLock)
            {
                // Walks from the end because forms are appended on registration, so the last live
                // entry is the most recently registered one.
                for (int i = _openWebViewForms.Count - 1; i >= 0; i--)
                {
                    var f = _openWebViewForms[i];
                    if (f != null && !f.IsDisposed) { target = f; break; }
                }
            }
            if (target == null) return;
            try
            {
                if (target.InvokeRequired)
                    target.BeginInvoke((MethodInvoker)(() => { try { target.Close(); } catch { } }));
                else
                    try { target.Close(); } catch { }
            }
            catch { }

            // 会话丢失时把关联窗体一并关闭（关联窗口记录在 Tag）。
            Form linked = null;
            // Only a Form stored in Tag counts as linked; other Tag values, or a Tag pointing back
            // at the target, are ignored.
            try { linked = target.Tag as Form; } catch { }
            if (linked != null && !object.ReferenceEquals(linked, target) && !linked.IsDisposed)
            {
                try
                {
                    if (linked.InvokeRequired)
                        linked.BeginInvoke((MethodInvoker)(() => { try { linked.Close(); } catch { } }));
                    else
                        try { linked.Close(); } catch { }
                }
                catch { }
            }
        }

        // 从文档 COM 对象提取稳定 key（取 IUnknown 原始指针；不 Release，仅作字典键）
        private static IntPtr DocComKey(object doc)
        {
            try
            {
                // Zero is the "no key" result for null, non-COM objects or any failure, and every
                // caller treats it as a reason to do nothing.
                if (doc == null) return IntPtr.Zero;
                if (Marshal.IsComObject(doc))
                {
                    // Uses the IUnknown pointer as the identity, so different COM wrappers for the
                    // same document give the same key.
                    IntPtr p = Marshal.GetIUnknownForObject(doc);
                    Marshal.Release(p);
                    return p;
                }
            }
            catch { }
            return IntPtr.Zero;
        }

        // 将刚创建的窗体挂接到"当前激活文档"：文档关闭时联动关闭该窗体
        private void AttachToActiveDocument(Form form)
        {
            try
            {
                // The active document comes from the provider delegate in _info; if that delegate
                // or _info is missing, the key is zero and nothing is bound.
                IntPtr key = DocComKey(_info?.ActiveDocumentProvider?.Invoke());
                if (key == IntPtr.Zero || form == null) return;
                lock (_docBindLock)
                {
                    List<Form> list;
                    if (!_docBoundForms.TryGetValue(key, out list))
                    {
                        list = new List<Form>();
                        _docBoundForms[key] = list;
                    }
                    // A document maps to a list, so several windows can close together with one
                    // document, and each window is listed once.
                    if (!list.Contains(form)) list.Add(form);
                }
                // The key is captured now, so detaching uses the same key even if another document
                // is active when the form closes.
                form.FormClosed += (s, e) => DetachFromDocument(key, form);
            }
            catch { }
        }

        private void DetachFromDocument(IntPtr key, Form form)
        {
            try
            {
                lock (_docBindLock)
                {
                    List<Form> list;
                    if (_docBoundForms.TryGetValue(key, out list))
                    {
                        list.Remove(form);
                        // Empty lists are removed so the dictionary does not grow with closed
                        // documents.
                        if (list.Count == 0) _docBoundForms.Remove(key);
                    }
                }
            }
            catch { }
        }

        // 文档关闭事件触发时调用：关掉该文档下所有已挂接的浏览窗体
        public void CloseFormsOfDocument(object doc)
        {
            IntPtr key = DocComKey(doc);
            if (key == IntPtr.Zero) return;
            Form[] snapshot;
            lock (_docBindLock)
            {
                List<Form> list;
                if (!_docBoundForms.TryGetValue(key, out list)) return;
                // Takes a snapshot because closing each form fires DetachFromDocument, which
                // changes this list.
                snapshot = list.ToArray();
            }
            foreach (var f in snapshot)
            {
                try
                {
                    if (f == null || f.IsDisposed) continue;
                    if (f.InvokeRequired)
                        f.BeginInvoke((MethodInvoker)(() => { try { f.Close(); } catch { } }));
                    else
                        try { f.Close(); } catch { }
                }
                catch { }
            }
        }

        // 从 URL 提取"入口键"：去掉查询串和末尾斜杠
        private static string GetEntryKey(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            int q = url.IndexOf('?');
            string baseUrl = (q >= 0) ? url.Substring(0, q) : url;
            if (baseUrl.EndsWith("/")) baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);
            return baseUrl;
        }

        // 激活窗体：若已最小化则先还原，再提到前台
        private static void ActivateForm(Form f)
        {
            if (f == null) return;
            // Activate alone does not restore a minimized window, so the window state is reset
            // first.
            if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
            f.Activate();
        }

        // 如果该入口已有窗口则激活最前，返回 true
        private static bool TryActivateEntry(string entryKey)
        {
            if (string.IsNullOrEmpty(entryKey)) return false;
            lock (_entryForms)
            {
                Form f;
                // A key that points at a null or disposed form is treated as absent and removed
                // below, so the caller then opens a new window.
                if (_entryForms.TryGetValue(entryKey, out f) && f != null && !f.IsDisposed)
                {
                    ActivateForm(f);
                    return true;
                }
                if (_entryForms.ContainsKey(entryKey)) _entryForms.Remove(entryKey);
            }
            return false;
        }

        // 登记窗体，并在关闭时自动移除
        private static void RegisterEntryForm(string entryKey, Form form)
        {
            if (string.IsNullOrEmpty(entryKey) || form == null) return;
            // A later form under the same key replaces the earlier one, and the key then activates
            // only the newer form.
            lock (_entryForms) { _entryForms[entryKey] = form; }
            form.FormClosed += (s, e) =>
            {
                lock (_entryForms)
                {
                    Form f;
                    // Removes the entry only if it still points at this form, so closing an older
                    // window does not remove a newer window's entry.
                    if (_entryForms.TryGetValue(entryKey, out f) &&
                        ReferenceEquals(f, form))
                    {
                        _entryForms.Remove(entryKey);
                    }
                }
            };
        }

        // 增强：对话框/WebForm 关闭时释放入口登记与分类窗口登记，
        // 防止已关闭窗体残留在字典里导致这些路径永久失效
        private static void ReleaseDialogRegistrations(Form form)
        {
            if (form == null) return;
            try
            {
                lock (_entryForms)
                {
                    // Matches by value because the form's key is not known here; ToList copies the
                    // keys before removal so the dictionary is not changed mid-enumeration.
                    foreach (var k in _entryForms.Where(kv => ReferenceEquals(kv.Value, form)).Select(kv => kv.Key).ToList())
                        _entryForms.Remove(k);
                }
            }
            catch { }
            try { WebViewDialog.UnregisterCategoryForm(form); } catch { }
        }

        // 按开发者工具解除状态配置 WebView2 调试能力。
        // 未解除：禁用浏览器快捷键，并精简右键菜单；
        // 已解除：恢复 WebView2 默认右键菜单与快捷键。
        public static void ApplyDevToolsConfig(object coreWebView2, bool forceDisableContextWhenLocked = true)
        {
            // Anything other than a CoreWebView2 instance is ignored, which lets callers pass the
            // untyped object they hold.
            if (coreWebView2 == null) return;
            var core = coreWebView2 as CoreWebView2;
            if (core == null) return;
            try
            {
                if (Config.DevToolsUnlocked)
                {
                    core.Settings.AreDefaultContextMenusEnabled = true;
                    core.Settings.AreBrowserAcceleratorKeysEnabled = true;
                }
                else if (forceDisableContextWhenLocked)
                {
                    // The default menu stays enabled so that OnContextMenuRequested can trim it;
                    // disabling it would also remove cut, copy and paste.
                    core.Settings.AreDefaultContextMenusEnabled = true;
                    core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                    AttachEditContextMenuPolicy(core);
                }
            }
            catch { }

            // Runs whatever the developer-tools state is, and even if the settings above threw.
            AttachPermissionAutoAllow(core);
        }

        /// <summary>
        /// 右键菜单精简策略：在 Office/WPS 嵌入 WebView 中保留
        /// 剪切/复制/粘贴（选中文字或命中可编辑输入框时）；其余项目一律隐藏。
        /// </summary>
        internal static void AttachEditContextMenuPolicy(CoreWebView2 core)
        {
            if (core == null) return;
            object marker;
            // Each core is hooked once; the marker table prevents a second ContextMenuRequested
            // handler on repeated ApplyDevToolsConfig calls.
            if (_ctxMenuPatched.TryGetValue(core, out marker)) return;
            try
            {
                _ctxMenuPatched.Add(core, new object());
                core.ContextMenuRequested += OnContextMenuRequested;
            }
            catch { }
        }

        private static void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            try
            {
                // Checked again on every menu request, so unlocking developer tools later shows
                // the full menu without reattaching.
                if (Config.DevToolsUnlocked) return;
                var target = e.ContextMenuTarget;
                bool editing = target != null && (target.IsEditable || target.HasSelection);
                if (!editing)
                {
                    // With no selection and no editable target, Handled suppresses the menu
                    // entirely.
                    e.Handled = true;
                    return;
                }
                // Iterates backwards so RemoveAt does not shift items that have not been checked
                // yet.
                for (int i = e.MenuItems.Count - 1; i >= 0; i--)
                {
                    var item = e.MenuItems[i];
                    string name = item != null ? (item.Name ?? "") : "";
                    if (!EditContextMenuNames.Contains(name))
                        e.MenuItems.RemoveAt(i);
                }
                // If no allowed item remains, the menu is suppressed instead of showing an empty
                // menu.
                if (e.MenuItems.Count == 0) e.Handled = true;
            }
            catch { }
        }

        // Ctrl+F8 打开开发者工具窗口
        public static void AttachDevToolsHotkey(WebView2 webview)
        {
            if (webview == null) return;
            try
            {
                // Removing before adding keeps exactly one subscription however often this is
                // called for the same control.
                webview.KeyDown -= OnDevToolsHotkeyKeyDown;
                webview.KeyDown += OnDevToolsHotkeyKeyDown;
            }
            catch { }
        }

        private static void OnDevToolsHotkeyKeyDown(object sender, KeyEventArgs e)
        {
            // Requires Ctrl and F8 without Alt; Shift is not checked, so Ctrl+Shift+F8 also opens
            // the tools.
            if (!(e.Control && !e.Alt && e.KeyCode == Keys.F8)) return;
            var wv = sender as WebView2;
            // Does nothing, and does not consume the key, before the control's CoreWebView2 is
            // initialised.
            if (wv?.CoreWebView2 == null) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            try
            {
                wv.CoreWebView2.OpenDevToolsWindow();
            }
            catch { }
        }

        private static void AttachPermissionAutoAllow(CoreWebView2 core)
        {
            if (core == null) return;
            try
            {
                // The same remove-then-add pattern keeps a single permission handler per core.
                core.PermissionRequested -= OnTrustedPermissionRequested;
                core.PermissionRequested += OnTrustedPermissionRequested;
            }
            catch { }
        }

        // 对主程序域名自动允许摄像头/麦克风等媒体权限，避免
        // 插件 WebView2 弹原生权限提示（体验类优化）
        private static void OnTrustedPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            try
            {
                bool trusted = false;
                Uri u = null;
                // Requests whose URI does not parse as absolute stay untrusted and are denied.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u))
                {
                    // Trusted hosts are the main domain, any subdomain of it, or the offline local
                    // host; the leading dot in the suffix check keeps a host that merely ends with
                    // the same letters from matching.
                    string h = u.Host;
                    trusted = h.Equals("syrabex.com", StringComparison.OrdinalIgnoreCase)
                              || h.EndsWith(".syrabex.com", StringComparison.OrdinalIgnoreCase)
                              || h.Equals("syrabex-offline.local", StringComparison.OrdinalIgnoreCase);
                }
                // 主程序域名允许摄像头/麦克风等；其余域名一律默认拒绝，
                // 防止第三方页面在插件 WebView 中静默获取设备权限
                e.State = trusted
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;

                // Only requests from the offline local host are logged, with both the permission
                // kind and the decision.
                if (u != null && u.Host.Equals("syrabex-offline.local", StringComparison.OrdinalIgnoreCase))
                {
                    Offline.OfflineLog.Write("权限请求 " + e.PermissionKind + " " + e.Uri
                        + " → " + (trusted ? "Allow" : "Deny"));
                }
            }
            catch { }
        }

        public static string WebView2DataFolder
        {
            get
            {
                // Resolved per user under local application data, so each Windows account has its
                // own browser profile.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SyraBex", "WebView2");
            }
        }

        public async System.Threading.Tasks.Task<CoreWebView2Environment> GetSharedWebView2EnvAsync()
        {
            // The first check without the lock handles the common case where the environment
            // already exists.
            if (_sharedEnv != null) return _sharedEnv;
            lock (_envLock)
            {
                if (_sharedEnv != null) return _sharedEnv;
            }
            string dataFolder = WebView2DataFolder;
            try { Directory.CreateDirectory(dataFolder); } catch { }
            // Creation is awaited outside the lock, because a C# lock cannot span an await;
            // concurrent first calls may each create an environment.
            var env = await CoreWebView2Environment.CreateAsync(
                null,
                dataFolder);
            lock (_envLock)
            {
                // Only the first stored environment is kept, and every caller returns that one, so
                // all WebViews share one user-data folder.
                if (_sharedEnv == null) _sharedEnv = env;
            }
            return _sharedEnv;
        }

        public void ConfigureAddinWebView(WebView2 webview)
        {
            // Requires an initialised CoreWebView2; callers must call this after initialisation or
            // nothing is configured.
            if (webview?.CoreWebView2 == null) return;
            AttachDevToolsHotkey(webview);
            // 为插件 WebView2 追加 UserAgent 标识，
            // 使主程序页面能识别当前来自插件而非普通浏览器。
            try
            {
                // Each configuration step has its own try block so one failure does not skip the
                // later scripts and host objects.
                string flag = _info.AddinUAFlag ?? "";
                if (!string.IsNullOrEmpty(flag))
                {
                    string origUa = webview.CoreWebView2.Settings.UserAgent ?? "";
                    // The Contains check keeps repeated calls from appending the flag and suffix
                    // more than once.
                    if (!origUa.Contains(flag))
                    {
                        string platformSuffix = BuildUaPlatformSuffix(_info.PlatformName);
                        webview.CoreWebView2.Settings.UserAgent = origUa + " " + flag
                            + (string.IsNullOrEmpty(platformSuffix) ? "" : " " + platformSuffix);
                    }
                }
            }
            catch { }
            // 注入宿主环境脚本
            try
            {
                string envScript = _info.AddinEnvScript;
                if (!string.IsNullOrEmpty(envScript))
                {
                    // The returned task is not awaited, and a document-creation script runs only
                    // for documents created after it is registered, so the page loaded at call
                    // time is not affected.
                    webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(envScript);
                }
            }
            catch { }
            // 注入主程序 JS 失败捕获脚本
            try
            {
                webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(MainJsFailureCatcherScript);
            }
            catch { }
            // 启动成图剪贴板监看，并向嵌入页暴露 poClipboard 宿主对象
            try
            {
                ClipboardFigureWatcher.Ensure();
                // Exposes the shared clipboard object to page script under a fixed name; the
                // watcher is started first, before the object is exposed.
                webview.CoreWebView2.AddHostObjectToScript("poClipboard", PoClipboard.Instance);
            }
            catch { }
            // Visio 粘贴宿主脚本
            try { webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(VisioPasteHostScript); }
            catch { }
        }

        private static string BuildUaPlatformSuffix(string platformName)
        {
            if (string.IsNullOrEmpty(platformName)) return "";
            // Trims and lower-cases before checking for empty, so whitespace-only input also
            // returns "".
            string p = platformName.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(p)) return "";
            // Capitalises only the first letter, e.g. "  demo " becomes "Demo" and gives
            // "(Demo;wysiwyg)".
            string cap = char.ToUpperInvariant(p[0]) + (p.Length > 1 ? p.Substring(1) : "");
            return "(" + cap + ";wysiwyg)";
        }

        public static void AttachLocalEditBridge(CoreWebView2 core, Action<string, string, string> handler)
        {
            if (core == null) return;
            try
            {
                // Each call creates a new bridge object holding the given handler and exposes it
                // to page script.
                core.AddHostObjectToScript("poLocalEdit",
                    new SyraBex.Shared.Offline.LocalEditBridge { Handler = handler });
            }
            catch { }
        }

        public static async System.Threading.Tasks.Task<string> CallAiPromptAsync(
            CoreWebView2 core, string prompt, bool autoSend)
        {
            if (core == null) return null;
            try
            {
                // The serializer turns the prompt into a quoted, escaped JavaScript string
                // literal, so quotes or newlines cannot break the generated code.
                string str = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Serialize(prompt ?? string.Empty);
                // The patch script is prepended, and the call runs only if window.__poAiPrompt
                // exists; otherwise the expression yields 'none'.
                string call = AiPromptPatchScript + "(window.__poAiPrompt?window.__poAiPrompt(" + str
                    + "," + (autoSend ? "true" : "false") + "):'none')";
                // ExecuteScriptAsync returns the result as JSON, so the fallback comes back as the
                // quoted text "none"; null means no core or an exception.
                return await core.ExecuteScriptAsync(call);
            }
            catch { return null; }
        }
    }
}
