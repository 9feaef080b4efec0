/*
 * Supplies the add-in's ribbon through IRibbonExtensibility callbacks. It loads the ribbon XML,
 * answers the host's per-control queries for labels, images, enabled and visible state and
 * screentips, and routes button clicks. GetCustomUI runs first; OnLoad then keeps the IRibbonUI in
 * a static field, so the static Invalidate helpers and the event handlers can later make the host
 * re-query those callbacks. Clicks go through OnAction, which checks force-update mode and login
 * before ExecuteButtonAction dispatches on the control id; a click held back for login is stored
 * and replayed by OnLoginSuccess. Images come from cached embedded PNGs, a circular avatar, or
 * vector symbols drawn with GDI+ on a nearly transparent background, and each is converted to
 * IPictureDisp. Static dictionaries keyed by control id hold the icon, label, template-search and
 * permission data the callbacks read.
 */
using SyraBex;
using SyraBex.Shared;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using SyraBex.Shared.Offline;
using SyraBex.Shared.TemplateLibrary;
using ScriptBridge = SyraBex.Shared.ScriptBridge;

namespace ImageShell
{
    /// <summary>
    /// Exposes the class to COM so the host can call GetCustomUI and the callback methods named in
    /// the ribbon XML, such as OnAction, GetLabel and GetImage.
    /// </summary>
    [ComVisible(true)]
    public class RibbonImageShell : IRibbonExtensibility
    {
        /// <summary>
        /// Set by OnLoad and null until then. Every static Invalidate helper copies it to a local
        /// and does nothing while it is null, so calls made before the ribbon loads are silently
        /// dropped.
        /// </summary>
        private static IRibbonUI _ribbonUi;
        /// <summary>
        /// Control ids that InvalidateSelButtons refreshes as one batch. SelInfo has entries in
        /// _pngIconMap and _iconSpecs but is not in this list, so that batch does not refresh it.
        /// </summary>
        private static readonly string[] _selToImageIds = { "SelMind", "SelFlow", "SelArch", "SelSwimlane", "SelSequence", "SelEr" };
        /// <summary>
        /// The instance most recently passed to OnLoad. OnLoginSuccess is static and needs it to
        /// call the instance method ExecuteButtonAction.
        /// </summary>
        private static RibbonImageShell _instance;
        /// <summary>
        /// Holds at most one control id. A second click that is blocked by login before the first
        /// login completes overwrites the first, so only the latest click is replayed.
        /// </summary>
        private static string _pendingActionAfterLogin;

        #region IRibbonExtensibility

        /// <summary>
        /// Returns the ribbon XML from the first source that exists: a loose RibbonImageShell.xml
        /// in the assembly's directories, then the newest copy found under
        /// LocalApplicationData\Apps\2.0, then an embedded resource, and finally a ribbon with no
        /// tabs. Because loose files are checked first, a file placed beside the assembly overrides
        /// the XML compiled into it. Each diagnostic write to ribbon_debug.log sits in its own
        /// empty catch, so logging failures never stop the XML from loading.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            try
            {
                // CreateDirectory succeeds when the folder already exists, so it runs on every
                // call to ensure the log path is valid before appending.
                string debugLogDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex");
                System.IO.Directory.CreateDirectory(debugLogDir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(debugLogDir, "ribbon_debug.log"), DateTime.Now.ToString() + " | GetCustomUI 被调用, ribbonID=" + ribbonID + "\n");
            }
            catch { }

            // Loads the manifest resource names once. They are written to the log and searched
            // again for the embedded fallback further down.
            var asm = Assembly.GetExecutingAssembly();
            var allResources = asm.GetManifestResourceNames();
            var resourceList = string.Join("\n", allResources);
            // WriteAllText replaces the log file's contents. The file therefore begins with the
            // resource list and assembly paths from the latest call, and later steps append to it.
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "ribbon_debug.log"), DateTime.Now.ToString() + " | 资源列表:\n" + resourceList + "\nAssembly.Location: " + (asm.Location ?? "(null)") + "\nCodeBase: " + (asm.CodeBase ?? "(null)") + "\nBaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory); }
            catch { }

            // Directories are tried in the order they are added: the CodeBase directory, then the
            // Location directory, then the AppDomain base directory. The same directory can appear
            // more than once, which only repeats a file check.
            var searchDirs = new System.Collections.Generic.List<string>();
            try
            {
                // CodeBase is a file URI rather than a path, so Uri.LocalPath converts it before
                // the directory is taken. Location can point to a shadow-copied assembly, which is
                // why both are tried.
                var codeBase = asm.CodeBase;
                if (!string.IsNullOrEmpty(codeBase))
                {
                    var uri = new Uri(codeBase);
                    var dir = System.IO.Path.GetDirectoryName(uri.LocalPath);
                    if (!string.IsNullOrEmpty(dir)) searchDirs.Add(dir);
                }
            }
            catch { }
            try
            {
                var dir = System.IO.Path.GetDirectoryName(asm.Location);
                if (!string.IsNullOrEmpty(dir)) searchDirs.Add(dir);
            }
            catch { }
            // The base directory is added unconditionally and last, so the loop below always has
            // at least one place to look.
            searchDirs.Add(AppDomain.CurrentDomain.BaseDirectory);

            // The first directory that contains the file wins. An I/O error in one directory only
            // moves the search on to the next one.
            foreach (var baseDir in searchDirs)
            {
                try
                {
                    var fp = System.IO.Path.Combine(baseDir, "RibbonImageShell.xml");
                    if (System.IO.File.Exists(fp))
                    {
                        try { System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "ribbon_debug.log"), "\n" + DateTime.Now.ToString() + " | 已从 " + fp + " 读取 Ribbon XML\n"); } catch { }
                        return System.IO.File.ReadAllText(fp);
                    }
                }
                catch { }
            }

            try
            {
                // This tree is searched only if no loose file was found beside the assembly.
                var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
                if (System.IO.Directory.Exists(dir))
                {
                    var found = new System.Collections.Generic.List<string>();
                    var stack = new System.Collections.Generic.Stack<string>();
                    stack.Push(dir);
                    // Depth-first walk using an explicit stack. The bound of 20 limits how many
                    // matching files are collected, not how many directories are visited, so a
                    // large tree with few matches is still walked in full.
                    while (stack.Count > 0 && found.Count < 20)
                    {
                        var current = stack.Pop();
                        try
                        {
                            var fp = System.IO.Path.Combine(current, "RibbonImageShell.xml");
                            if (System.IO.File.Exists(fp)) found.Add(fp);
                            // Subdirectories are pushed after the current directory is checked. A
                            // directory that cannot be listed is skipped together with its
                            // subtree, and the walk carries on.
                            foreach (var sub in System.IO.Directory.GetDirectories(current)) stack.Push(sub);
                        }
                        catch { }
                    }
                    if (found.Count > 0)
                    {
                        // When several copies exist, the one with the latest last-write time wins.
                        // For example, of two matches written at different times, the more
                        // recently written file is read.
                        var best = found.Select(p => new { Path = p, Time = System.IO.File.GetLastWriteTime(p) }).OrderByDescending(x => x.Time).First().Path;
                        try { System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "ribbon_debug.log"), "\n" + DateTime.Now.ToString() + " | 已从（递归搜索）" + best + " 读取 Ribbon XML\n"); } catch { }
                        return System.IO.File.ReadAllText(best);
                    }
                }
            }
            catch { }

            // The match is by suffix and ignores case, so a resource such as
            // Namespace.RibbonImageShell.xml qualifies whatever its namespace prefix. The first
            // match in manifest order is used.
            var targetResource = allResources.FirstOrDefault(n => n.EndsWith("RibbonImageShell.xml", StringComparison.OrdinalIgnoreCase));
            if (targetResource != null)
            {
                using (var stream = asm.GetManifestResourceStream(targetResource))
                using (var reader = new System.IO.StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }

            try { System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "ribbon_debug.log"), DateTime.Now.ToString() + " | 错误：未找到 RibbonImageShell.xml（文件与嵌入资源均缺失）\n"); } catch { }
            // Last resort: a valid customUI document with an empty tabs element, so the host loads
            // without error but shows no add-in tab.
            return "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\"><ribbon><tabs></tabs></ribbon></customUI>";
        }

        /// <summary>
        /// Called by the host once the ribbon is built. It stores the IRibbonUI and this instance
        /// in static fields for the static helpers and handlers below.
        /// </summary>
        public void OnLoad(IRibbonUI ribbonUi)
        {
            _ribbonUi = ribbonUi;
            _instance = this;
            // The events are static, so removing the handler before adding it keeps exactly one
            // subscription even if OnLoad runs more than once. Otherwise each handler would fire
            // once per extra call.
            WebViewHostBase.LoginAction -= OnLoginSuccess;
            WebViewHostBase.LoginAction += OnLoginSuccess;
            WebViewHostBase.HomeGroupVisibilityChanged -= OnHomeGroupVisibilityChanged;
            WebViewHostBase.HomeGroupVisibilityChanged += OnHomeGroupVisibilityChanged;
        }

        /// <summary>
        /// Re-queries the group GroupSyraBexNew when its visibility setting changes. GetVisible
        /// then reads the new value through ReadHomeGroupEnabled.
        /// </summary>
        private static void OnHomeGroupVisibilityChanged(string platform)
        {
            try
            {
                // The event carries a platform name. Only changes for this add-in's own
                // AnalyticsTracker.Platform, compared ignoring case, cause a refresh.
                if (!string.Equals(platform, AnalyticsTracker.Platform, StringComparison.OrdinalIgnoreCase)) return;
                var ui = _ribbonUi;
                if (ui == null) return;
                // The field is copied to a local before being captured, so the marshalled call
                // uses the IRibbonUI that was current when the event arrived. Exceptions thrown
                // inside the UI-thread call are caught separately from the outer try.
                WebViewHostBase.UiInvoke(() => { try { ui.InvalidateControl("GroupSyraBexNew"); } catch { } });
            }
            catch { }
        }

        /// <summary>
        /// Replays the click that OnAction held back while no user was logged in. It does nothing
        /// when no click is pending.
        /// </summary>
        private static void OnLoginSuccess()
        {
            if (string.IsNullOrEmpty(_pendingActionAfterLogin)) return;
            var pendingId = _pendingActionAfterLogin;
            // The pending id is cleared before the action is dispatched, so a second login event
            // cannot run the same action twice.
            _pendingActionAfterLogin = null;
            try
            {
                // The replay is marshalled to the UI thread through UiInvoke. The null-conditional
                // skips the replay if OnLoad never stored an instance.
                WebViewHostBase.UiInvoke(() => _instance?.ExecuteButtonAction(pendingId));
            }
            catch { }
        }

        /// <summary>
        /// Label callback. The login and my-files buttons get labels built at runtime; other ids
        /// are looked up in _selToImageLabels, then in _largeIconLabels. Anything unmatched, or any
        /// exception, falls back to the control id itself.
        /// </summary>
        public string GetLabel(IRibbonControl control)
        {
            try
            {
                // Names longer than six characters are cut to five plus an ellipsis. For example,
                // an eight-character name becomes five characters followed by the ellipsis, six in
                // all, and JoinNoBreak then puts joiners between them.
                if (control.Id == "BtnLoginMain")
                {
                    var userName = Globals.ThisAddIn.LoginUserName;
                    if (!string.IsNullOrEmpty(userName))
                        return JoinNoBreak(userName.Length > 6 ? userName.Substring(0, 5) + "…" : userName);
                    return JoinNoBreak("登录");
                }
                if (control.Id == "BtnMyFilesMain")
                {
                    // A null, empty or "personal" space shows the personal-files label. Any other
                    // space shows the selected team's name, shortened the same way as the user
                    // name, or a generic team-space label when no team name is known.
                    var space = SyraBex.ThisAddIn.SelectedSpace;
                    if (space == "personal" || string.IsNullOrEmpty(space))
                        return JoinNoBreak("个人文件");
                    var teamName = Globals.ThisAddIn.SelectedTeamName;
                    if (!string.IsNullOrEmpty(teamName))
                        return JoinNoBreak(teamName.Length > 6 ? teamName.Substring(0, 5) + "…" : teamName);
                    return JoinNoBreak("团队空间");
                }
                string label;
                // These labels already contain U+2060 joiners, so they are returned as is without
                // going through JoinNoBreak.
                if (_selToImageLabels.TryGetValue(control.Id, out label))
                    return label;
                string largeLabel;
                // A null value, as stored for BtnLoginMain, is treated as no label, so the lookup
                // falls through to the id fallback. BtnLoginMain itself never reaches this point
                // because it returns earlier.
                if (_largeIconLabels.TryGetValue(control.Id, out largeLabel) && largeLabel != null)
                    return largeLabel;
            }
            catch { }
            return control.Id;
        }

        /// <summary>
        /// 在每个字符之间插入零宽空格（U+2060 WORD JOINER），防止 WPS 功能区按钮文字中的英文单词被自动换行拆开。
        /// WPS 按单词（空白字符）做换行，纯英文长串（如 "Mermaid"、"Prototype"）会通过在词内断行而超出按钮，
        /// 且零宽字符会在每个换行点结尾处被残留，形成突兀的竖线。
        /// WORD JOINER 是专为防止换行设计的不可见字符：WPS 不会在它两侧断行，因此可放心插入。
        /// </summary>
        private static string JoinNoBreak(string text)
        {
            // Null or empty input is returned unchanged. Otherwise a joiner goes between each pair
            // of adjacent characters but not at either end, so n characters become 2n-1. For
            // example, a two-character label becomes three characters.
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (i > 0) sb.Append('\u2060');
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Asks the host to call every get* callback again for one control on its next refresh. It
        /// does nothing before OnLoad, and errors from the host are swallowed.
        /// </summary>
        public static void InvalidateControl(string controlId)
        {
            try
            {
                var ui = _ribbonUi;
                if (ui != null)
                    ui.InvalidateControl(controlId);
            }
            catch { }
        }

        /// <summary>
        /// Refreshes labels, images and screentips for the six selection buttons in _selToImageIds
        /// together, for example when GetScreentip's selection-dependent text should change.
        /// </summary>
        public static void InvalidateSelButtons()
        {
            try
            {
                var ui = _ribbonUi;
                if (ui == null) return;
                foreach (var id in _selToImageIds)
                    ui.InvalidateControl(id);
            }
            catch { }
        }

        /// <summary>
        /// Behaves the same as InvalidateControl: the host refreshes labels and images for a
        /// control as one unit.
        /// </summary>
        public static void InvalidateLabel(string controlId)
        {
            try
            {
                var ui = _ribbonUi;
                if (ui != null)
                    ui.InvalidateControl(controlId);
            }
            catch { }
        }

        /// <summary>
        /// Invalidate makes the host re-query every control in the add-in's ribbon, for instance
        /// after login state changes many labels and icons at once.
        /// </summary>
        public static void InvalidateAll()
        {
            try
            {
                var ui = _ribbonUi;
                if (ui != null)
                    ui.Invalidate();
            }
            catch { }
        }

        /// <summary>
        /// Opens the template site searched for the word mapped to this button. Ids that have no
        /// entry in _templateSearchWords do nothing.
        /// </summary>
        private void OpenTemplateSearch(string id)
        {
            string word;
            if (_templateSearchWords.TryGetValue(id, out word))
            {
                // UrlEncode percent-encodes the word as UTF-8 before it is appended to the prefix.
                // For example, BtnBpmn maps to "BPMN", which contains no special characters and is
                // appended unchanged.
                var url = Config.TemplateSearchPrefix + System.Net.WebUtility.UrlEncode(word);
                Globals.ThisAddIn.OpenDialogUrl(url);
            }
        }

        /// <summary>
        /// Image callback, tried in this order: the logged-in avatar, then the login PNG, then a
        /// mapped PNG, then a drawn gear for settings, then a large icon with a label, and finally
        /// a 32×32 vector symbol. A later step runs only if every earlier matching step produced
        /// nothing, so a PNG always beats a vector icon for the same id. Any exception yields a
        /// blank 32×32 image, or null if even that fails.
        /// </summary>
        public stdole.IPictureDisp GetImage(IRibbonControl control)
        {
            try
            {
                if (control.Id == "BtnLoginMain")
                {
                    var avatarPath = Globals.ThisAddIn.LoginAvatarImageFile;
                    // The avatar is used only when someone is logged in and the avatar file
                    // exists. If the file cannot be decoded, DrawCircularAvatar returns null and
                    // the login PNG is tried instead.
                    if (!string.IsNullOrEmpty(Globals.ThisAddIn.LoginUserName) && System.IO.File.Exists(avatarPath))
                    {
                        var avatar = DrawCircularAvatar(avatarPath);
                        if (avatar != null) return PictureDispFromBitmap(avatar);
                    }
                    // BtnLoginMain has no entry in _pngIconMap. If the login PNG resource is
                    // missing, it skips the PNG lookup and is eventually drawn as the vector Login
                    // symbol from _iconSpecs.
                    var pngLogin = LoadPngBitmap("login");
                    if (pngLogin != null)
                        return PictureDispFromBitmap(ScalePngToLargeButton(pngLogin, 24));
                }

                string pngKey;
                // The map ignores case, so a differently cased id still finds its PNG. The cached
                // bitmap is only read here: ScalePngToLargeButton draws it onto a new bitmap, so
                // the cache entry stays valid.
                if (_pngIconMap.TryGetValue(control.Id, out pngKey))
                {
                    var pngBmp = LoadPngBitmap(pngKey);
                    if (pngBmp != null)
                        return PictureDispFromBitmap(ScalePngToLargeButton(pngBmp, 24));
                }

                // BtnSettings is also in _pngIconMap, so the drawn gear is reached only when the
                // settings PNG cannot be loaded.
                if (control.Id == "BtnSettings")
                {
                    var gear = WebViewHostBase.DrawSettingsGear(24);
                    if (gear != null)
                        return PictureDispFromBitmap(ScalePngToLargeButton(gear, 24));
                }

                // This path requires the id to be in _largeIconIds as well as having a label. Ids
                // missing from that set go to the 32×32 drawing below even if they have a label.
                if (_largeIconIds.Contains(control.Id) && _largeIconLabels.TryGetValue(control.Id, out string labelText))
                {
                    return DrawLargeIconWithLabel(control.Id, labelText);
                }

                // Fallback canvas of 32×32, the same size used by every other image path in this
                // method except the large labelled icon.
                int s = 32;
                using (var bmp = new Bitmap(s, s))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(WpsSafeBg);

                    // Ids with no icon spec still get an image: the canvas cleared to WpsSafeBg,
                    // which appears blank.
                    if (_iconSpecs.TryGetValue(control.Id, out (IconType type, Color color) tuple))
                        DrawIcon(g, tuple.type, tuple.color, s);
                    return PictureDispFromBitmap(bmp);
                }
            }
            catch (Exception)
            {
                // Fallback for any failure above, such as a GDI+ error. A blank image keeps the
                // button's layout in place, and null is returned only if even this bitmap cannot
                // be created.
                try
                {
                    using (var safe = new Bitmap(32, 32))
                    using (var g = Graphics.FromImage(safe))
                    {
                        g.Clear(WpsSafeBg);
                        return PictureDispFromBitmap(safe);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Draws an 80×112 image: a 64×64 icon centred at the top, and the label beneath it in the
        /// icon's base colour. Height is 64 + 44 + 4 = 112.
        /// </summary>
        private static stdole.IPictureDisp DrawLargeIconWithLabel(string id, string text)
        {
            int iconSize = 64;
            int labelHeight = 44;
            int totalW = 80;
            int totalH = iconSize + labelHeight + 4;

            using (var bmp = new Bitmap(totalW, totalH))
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(WpsSafeBg);

                // Ids with no spec get a default blue for the text, and their icon area stays
                // blank because DrawIcon is not called for them.
                Color bgColor = _iconSpecs.ContainsKey(id) ? _iconSpecs[id].color : Color.FromArgb(45, 140, 240);
                using (var iconBmp = new Bitmap(iconSize, iconSize))
                using (var ig = Graphics.FromImage(iconBmp))
                {
                    ig.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    ig.Clear(WpsSafeBg);
                    if (_iconSpecs.TryGetValue(id, out (IconType type, Color color) tuple))
                        DrawIcon(ig, tuple.type, tuple.color, iconSize);
                    // The icon is drawn on its own bitmap and then copied in, centred horizontally
                    // at (80 - 64) / 2 = 8.
                    g.DrawImage(iconBmp, (totalW - iconSize) / 2, 0);
                }

                using (var font = new Font("Microsoft YaHei", 11f, FontStyle.Regular))
                using (var brush = new SolidBrush(bgColor))
                {
                    // The text is centred from its measured width and starts 2 pixels below the
                    // icon. A label wider than 80 pixels gives a negative x, and both of its ends
                    // are clipped by the bitmap edges.
                    var size = g.MeasureString(text, font);
                    float tx = (totalW - size.Width) / 2f;
                    float ty = iconSize + 2;
                    g.DrawString(text, font, brush, tx, ty);
                }

                return PictureDispFromBitmap(bmp);
            }
        }

        /// <summary>
        /// Builds a 32×32 round avatar. The source is scaled to cover the square and centred, then
        /// clipped to a circle and outlined with a light grey ring. It returns null on any load or
        /// draw error, so the caller can fall back to the login PNG.
        /// </summary>
        private static System.Drawing.Bitmap DrawCircularAvatar(string path)
        {
            try
            {
                using (var src = System.Drawing.Image.FromFile(path))
                {
                    int size = 32;
                    // Cover scaling takes the larger of the two ratios, so the shorter side fills
                    // the square and the longer side overflows. For example, a 64×48 image gives
                    // max(0.5, 0.667) = 0.667, so it is drawn at 42×32 with offsetX = (32 - 42) /
                    // 2 = -5, and 5 pixels are cropped from each side.
                    float coverScale = Math.Max((float)size / src.Width, (float)size / src.Height);
                    int drawW = (int)(src.Width * coverScale);
                    int drawH = (int)(src.Height * coverScale);
                    int offsetX = (size - drawW) / 2;
                    int offsetY = (size - drawH) / 2;

                    // The intermediate square is not disposed in this method, so it stays alive
                    // after the avatar is drawn from it.
                    var squared = new System.Drawing.Bitmap(size, size);
                    using (var sg = System.Drawing.Graphics.FromImage(squared))
                    {
                        sg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        sg.Clear(WpsSafeBg);
                        sg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        sg.DrawImage(src, offsetX, offsetY, drawW, drawH);
                    }

                    var result = new System.Drawing.Bitmap(size, size);
                    using (var g = System.Drawing.Graphics.FromImage(result))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.Clear(WpsSafeBg);
                        using (var clipPath = new System.Drawing.Drawing2D.GraphicsPath())
                        {
                            clipPath.AddEllipse(0, 0, size, size);
                            // The elliptical clip limits the copy to the circle. Pixels outside it
                            // keep the WpsSafeBg fill from Clear.
                            g.SetClip(clipPath);
                            g.DrawImage(squared, 0, 0);
                        }
                        using (var borderPen = new System.Drawing.Pen(Color.FromArgb(221, 221, 221), 1.5f))
                        {
                            // A 1.5-pixel pen is centred on its path, so insetting the ellipse by
                            // half the width (0.75) keeps the whole ring inside the 32-pixel
                            // bitmap.
                            g.DrawEllipse(borderPen, 0.75f, 0.75f, size - 1.5f, size - 1.5f);
                        }
                    }
                    return result;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Draws a rounded gradient tile in the given colour, then a white symbol chosen by type.
        /// Every IconType member has a case in the switch. The symbol methods receive the area
        /// inset by 2 pixels on each side.
        /// </summary>
        private static void DrawIcon(Graphics g, IconType type, Color color, int s)
        {
            DrawGradientBg(g, color, s);

            // For the usual s = 32 this gives a 28-pixel area starting at (2, 2). Most symbol
            // methods use fixed pixel offsets sized for that area rather than s, so at iconSize 64
            // their shapes keep the same size and sit toward the top left.
            float ox = 2, oy = 2, ss = s - 4;
            var p = new Pen(Color.White, 2f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            var b = new SolidBrush(Color.White);

            // The pen and brush are created for this call only and disposed in finally, so a
            // symbol method may change them, as DrawShareSymbol does with the pen width, without
            // affecting other icons.
            try
            {
                switch (type)
                {
                    case IconType.Login: DrawLoginSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Folder: DrawFolderSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Template: DrawTemplateSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Ai: DrawAiSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Vip: DrawVipSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Help: DrawHelpSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.About: DrawAboutSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Mind: DrawMindSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Note: DrawNoteSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Flow: DrawFlowSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Arch: DrawArchSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Uml: DrawUmlSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Er: DrawErSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Net: DrawNetSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Tech: DrawTechSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Gantt: DrawGanttSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Seq: DrawSeqSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Venn: DrawVennSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Fish: DrawFishSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Other: DrawOtherSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Info: DrawInfoSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Org: DrawOrgSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Time: DrawTimeSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Code: DrawCodeSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Trash: DrawTrashSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Gallery: DrawGallerySymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Setting: DrawSettingSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Colla: DrawCollaSymbol(g, p, b, ox, oy, ss); break;
                    case IconType.Share: DrawShareSymbol(g, p, b, ox, oy, ss); break;
                }
            }
            finally
            {
                p.Dispose();
                b.Dispose();
            }
        }

        /// <summary>
        /// Fills a rounded square inset 2 pixels, with a diagonal gradient from the base colour at
        /// the top left to a lighter shade at the bottom right. At s = 32 the tile is 28×28 at (2,
        /// 2).
        /// </summary>
        private static void DrawGradientBg(Graphics g, Color baseColor, int s)
        {
            float radius = 6, size = s - 4, left = 2, top = 2;
            // ControlPaint.Light with 0.35 blends the colour partway towards white, giving a
            // gentle gradient rather than a fade to white.
            Color lighter = ControlPaint.Light(baseColor, 0.35f);
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(left, top), new PointF(left + size, top + size), baseColor, lighter))
            using (var path = RoundedRect((int)left, (int)top, (int)size, (int)size, (int)radius))
            {
                g.FillPath(brush, path);
            }
        }

        /// <summary>
        /// Head and shoulders: a 9-pixel filled circle above the centre, and the lower half of an
        /// ellipse (angles 0 to 180) under it, drawn with its own slightly thicker pen.
        /// </summary>
        private static void DrawLoginSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2, cy = oy + s / 2;
            g.FillEllipse(b, cx - 4.5f, cy - 7, 9, 9);
            // The arc's colour is taken from the brush when it is a SolidBrush, so the head and
            // shoulders match; any other brush type gives white.
            using (var pen2 = new Pen((b is SolidBrush sb) ? sb.Color : Color.White, 2.2f))
            {
                g.DrawArc(pen2, cx - 8, cy - 1, 16, 14, 0, 180);
            }
        }

        /// <summary>
        /// Folder outline with a raised tab. The tab runs from l+7 to l+16 and rises 3 pixels above
        /// the body's top edge t; the body is 20×14 below t. All values are absolute offsets, so s
        /// is ignored.
        /// </summary>
        private static void DrawFolderSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float l = ox + 4, t = oy + 8, w = 20, h = 14;
            g.DrawLine(p, l, t, l + 7, t);
            g.DrawLine(p, l + 7, t, l + 9, t - 3);
            g.DrawLine(p, l + 9, t - 3, l + 16, t - 3);
            g.DrawLine(p, l + 16, t - 3, l + 16, t);
            g.DrawLines(p, new PointF[] { new PointF(l, t), new PointF(l, t + h), new PointF(l + w, t + h), new PointF(l + w, t), new PointF(l + 16, t) });
        }

        /// <summary>
        /// A 2×2 grid of 8-pixel squares 3 pixels apart: the top-left and bottom-right are filled,
        /// and the other two are outlined.
        /// </summary>
        private static void DrawTemplateSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + 5, cy = oy + 5, bs = 8, gap = 3;
            g.FillRectangle(b, cx, cy, bs, bs);
            g.DrawRectangle(p, cx + bs + gap, cy, bs, bs);
            g.DrawRectangle(p, cx, cy + bs + gap, bs, bs);
            g.FillRectangle(b, cx + bs + gap, cy + bs + gap, bs, bs);
        }

        /// <summary>
        /// An eight-point star: outer points at radius 9 on the axes alternate with inner points at
        /// 0.7 × 3.5 on the diagonals. A small dot then fills the centre.
        /// </summary>
        private static void DrawAiSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2, cy = oy + s / 2, r = 9, rs = 3.5f;
            var n = new PointF[]
            {
                new PointF(cx, cy - r), new PointF(cx + rs * 0.7f, cy - rs * 0.7f), new PointF(cx + r, cy),
                new PointF(cx + rs * 0.7f, cy + rs * 0.7f), new PointF(cx, cy + r), new PointF(cx - rs * 0.7f, cy + rs * 0.7f),
                new PointF(cx - r, cy), new PointF(cx - rs * 0.7f, cy - rs * 0.7f)
            };
            g.FillPolygon(b, n);
            g.FillEllipse(b, cx - 2, cy - 2, 4, 4);
        }

        /// <summary>
        /// Crown: a trapezoid body with a band beneath it and three 3.5-pixel jewels across the
        /// top.
        /// </summary>
        private static void DrawVipSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2, cy = oy + s / 2;
            var pts = new PointF[] { new PointF(cx - 9, cy - 5), new PointF(cx - 3, cy + 8), new PointF(cx + 3, cy + 8), new PointF(cx + 9, cy - 5) };
            g.FillPolygon(b, pts);
            g.FillRectangle(b, cx - 7, cy + 8, 14, 2.5f);
            g.FillEllipse(b, cx - 9, cy - 7, 3.5f, 3.5f);
            g.FillEllipse(b, cx - 1.75f, cy - 9, 3.5f, 3.5f);
            g.FillEllipse(b, cx + 5.5f, cy - 7, 3.5f, 3.5f);
        }

        /// <summary>
        /// A ring of diameter 20 holding a question-mark curve drawn as a 140-degree arc starting
        /// at 200 degrees, with a dot below it.
        /// </summary>
        private static void DrawHelpSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2, cy = oy + s / 2;
            g.DrawEllipse(p, cx - 10, cy - 10, 20, 20);
            g.DrawArc(p, cx - 5.5f, cy - 6, 11, 11, 200, 140);
            g.FillEllipse(b, cx - 1.8f, cy + 5, 3.6f, 3.6f);
        }

        /// <summary>
        /// A ring of diameter 20 holding a dot and a 3×10 bar, forming an information mark.
        /// </summary>
        private static void DrawAboutSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2, cy = oy + s / 2;
            g.DrawEllipse(p, cx - 10, cy - 10, 20, 20);
            g.FillEllipse(b, cx - 2, cy - 7, 4, 4);
            g.FillRectangle(b, cx - 1.5f, cy - 1, 3, 10);
        }

        /// <summary>
        /// A central node joined by four lines to 4.5-pixel nodes near the corners, 10 pixels out
        /// horizontally and 9 vertically. The end nodes are placed by their top-left corner, so
        /// they sit roughly over the line ends.
        /// </summary>
        private static void DrawMindSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2, cy = oy + s / 2;
            g.FillEllipse(b, cx - 3.5f, cy - 3.5f, 7, 7);
            g.DrawLine(p, cx, cy, cx - 10, cy - 9);
            g.DrawLine(p, cx, cy, cx + 10, cy - 9);
            g.DrawLine(p, cx, cy, cx - 10, cy + 9);
            g.DrawLine(p, cx, cy, cx + 10, cy + 9);
            g.FillEllipse(b, cx - 12, cy - 11.5f, 4.5f, 4.5f);
            g.FillEllipse(b, cx + 7.5f, cy - 11.5f, 4.5f, 4.5f);
            g.FillEllipse(b, cx - 12, cy + 7, 4.5f, 4.5f);
            g.FillEllipse(b, cx + 7.5f, cy + 7, 4.5f, 4.5f);
        }

        /// <summary>
        /// A 16×18 page with three text lines, 4.5 pixels apart, inset 3.5 pixels from each side.
        /// </summary>
        private static void DrawNoteSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float l = ox + 6, t = oy + 5, w = 16, h = 18;
            g.DrawRectangle(p, l, t, w, h);
            g.DrawLine(p, l + 3.5f, t + 6, l + w - 3.5f, t + 6);
            g.DrawLine(p, l + 3.5f, t + 10.5f, l + w - 3.5f, t + 10.5f);
            g.DrawLine(p, l + 3.5f, t + 15, l + w - 3.5f, t + 15);
        }

        /// <summary>
        /// A rounded 14×11 box followed on the right by an arrow at its vertical middle. The
        /// arrowhead is two 3-pixel diagonals meeting at l + w + 7.5.
        /// </summary>
        private static void DrawFlowSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float l = ox + 3, t = oy + 8, w = 14, h = 11;
            using (var path = RoundedRect((int)l, (int)t, (int)w, (int)h, 3))
            {
                g.DrawPath(p, path);
            }
            float cy = t + h / 2;
            g.DrawLine(p, l + w + 1.5f, cy, l + w + 7.5f, cy);
            g.DrawLine(p, l + w + 4.5f, cy - 3, l + w + 7.5f, cy);
            g.DrawLine(p, l + w + 4.5f, cy + 3, l + w + 7.5f, cy);
        }

        /// <summary>
        /// Two outlined 18×6 layers and a filled base bar, stacked 8 pixels apart.
        /// </summary>
        private static void DrawArchSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float l = ox + 5, w = 18, t1 = oy + 6, t2 = oy + 14, t3 = oy + 22;
            g.DrawRectangle(p, l, t1, w, 6);
            g.DrawRectangle(p, l, t2, w, 6);
            g.FillRectangle(b, l, t3, w, 3);
        }

        /// <summary>
        /// A class box 18×22, split into three sections by lines at 7 and 14, with a shorter line
        /// inside the middle section.
        /// </summary>
        private static void DrawUmlSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float l = ox + 5, w = 18, t = oy + 3, h = 22;
            g.DrawRectangle(p, l, t, w, h);
            g.DrawLine(p, l, t + 7, l + w, t + 7);
            g.DrawLine(p, l, t + 14, l + w, t + 14);
            g.DrawLine(p, l + 4, t + 10.5f, l + w - 4, t + 10.5f);
        }

        /// <summary>
        /// Two 11×9 entities, the second 14 pixels to the right and 4 pixels lower, joined by a
        /// line between the middles of their facing sides.
        /// </summary>
        private static void DrawErSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float l = ox + 3, t = oy + 7, w = 11, h = 9;
            g.DrawRectangle(p, l, t, w, h);
            g.DrawRectangle(p, l + 14, t + 4, w, h);
            g.DrawLine(p, l + w, t + h / 2, l + 14, t + 4 + h / 2);
        }

        /// <summary>
        /// Three filled nodes (top, left and right) each joined to an outlined hub below the
        /// centre. Only this symbol's horizontal positions depend on s.
        /// </summary>
        private static void DrawNetSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2;
            var top = new PointF(cx, oy + 5);
            var left = new PointF(ox + 5, oy + 22);
            var right = new PointF(ox + s - 5, oy + 22);
            var bot = new PointF(cx, oy + 15);
            g.DrawLine(p, top, bot);
            g.DrawLine(p, left, bot);
            g.DrawLine(p, right, bot);
            g.FillEllipse(b, top.X - 3, top.Y - 3, 6, 6);
            g.FillEllipse(b, left.X - 3, left.Y - 3, 6, 6);
            g.FillEllipse(b, right.X - 3, right.Y - 3, 6, 6);
            g.DrawEllipse(p, bot.X - 4, bot.Y - 4, 8, 8);
        }

        /// <summary>
        /// A flag: a vertical pole with a filled triangular pennant 12 pixels wide at the top.
        /// </summary>
        private static void DrawTechSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float l = ox + 7, t = oy + 5, h = 18;
            g.DrawLine(p, l, t, l, t + h);
            g.DrawLine(p, l, t, l + 12, t + 3);
            g.DrawLine(p, l, t + 6, l + 12, t + 9);
            g.FillPolygon(b, new PointF[] { new PointF(l, t), new PointF(l + 12, t + 3), new PointF(l, t + 6) });
        }

        /// <summary>
        /// A vertical axis with three filled bars of different starts and lengths, like tasks on a
        /// timeline.
        /// </summary>
        private static void DrawGanttSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float x = ox + 4;
            g.DrawLine(p, x, oy + 7, x, oy + 24);
            g.FillRectangle(b, x + 2, oy + 9, 15, 3);
            g.FillRectangle(b, x + 6, oy + 14, 11, 3);
            g.FillRectangle(b, x + 1, oy + 19, 17, 3);
        }

        /// <summary>
        /// Two lifelines 8 pixels in from each side and a message sloping down from left to right,
        /// with an arrowhead at the right lifeline.
        /// </summary>
        private static void DrawSeqSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float left = ox + 8, right = ox + s - 8;
            g.DrawLine(p, left, oy + 3, left, oy + 25);
            g.DrawLine(p, right, oy + 3, right, oy + 25);
            g.DrawLine(p, left, oy + 11, right, oy + 16);
            g.DrawLine(p, right - 3, oy + 13.5f, right, oy + 16);
            g.DrawLine(p, right - 3, oy + 18.5f, right, oy + 16);
        }

        /// <summary>
        /// Two outlined circles of diameter 13 whose centres are 4 pixels apart horizontally, so
        /// they overlap heavily.
        /// </summary>
        private static void DrawVennSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2, cy = oy + s / 2;
            g.DrawEllipse(p, cx - 8.5f, cy - 6.5f, 13, 13);
            g.DrawEllipse(p, cx - 4.5f, cy - 6.5f, 13, 13);
        }

        /// <summary>
        /// A spine with an arrowhead at the right, plus two pairs of ribs leaving the spine at x +
        /// 9 and x + 17 and slanting up and down towards x + 13 and x + 21.
        /// </summary>
        private static void DrawFishSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cy = oy + s / 2 + 3;
            g.DrawLine(p, ox + 4, cy, ox + s - 4, cy);
            g.DrawLine(p, ox + s - 7, cy - 4, ox + s - 4, cy);
            g.DrawLine(p, ox + s - 7, cy + 4, ox + s - 4, cy);
            g.DrawLine(p, ox + 9, cy, ox + 13, oy + 6);
            g.DrawLine(p, ox + 9, cy, ox + 13, oy + s - 2);
            g.DrawLine(p, ox + 17, cy, ox + 21, oy + 6);
            g.DrawLine(p, ox + 17, cy, ox + 21, oy + s - 2);
        }

        /// <summary>
        /// An outlined square, an outlined circle and a filled triangle, showing mixed shapes.
        /// </summary>
        private static void DrawOtherSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            g.DrawRectangle(p, ox + 4, oy + 4, 9, 9);
            g.DrawEllipse(p, ox + 15, oy + 4, 9, 9);
            g.FillPolygon(b, new PointF[] { new PointF(ox + 9, oy + 24), new PointF(ox + 14, oy + 16), new PointF(ox + 19, oy + 24) });
        }

        /// <summary>
        /// A baseline with three filled bars of heights 10, 15 and 7 standing on it, forming a
        /// small bar chart.
        /// </summary>
        private static void DrawInfoSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float base_ = oy + s - 3;
            g.DrawLine(p, ox + 4, base_, ox + s - 4, base_);
            g.FillRectangle(b, ox + 7, base_ - 10, 4.5f, 10);
            g.FillRectangle(b, ox + 13, base_ - 15, 4.5f, 15);
            g.FillRectangle(b, ox + 19, base_ - 7, 4.5f, 7);
        }

        /// <summary>
        /// One box at the top centre, a stem down, and two child boxes at the left and right edges.
        /// The short crossbar spans only 8 pixels, so it does not reach the child boxes.
        /// </summary>
        private static void DrawOrgSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2, ty = oy + 3;
            g.DrawRectangle(p, cx - 5, ty, 10, 6);
            g.DrawLine(p, cx, ty + 6, cx, ty + 13);
            g.DrawLine(p, cx - 4, ty + 13, cx + 4, ty + 13);
            g.DrawRectangle(p, ox + 4, ty + 13, 9, 6);
            g.DrawRectangle(p, ox + s - 13, ty + 13, 9, 6);
        }

        /// <summary>
        /// A horizontal line with three dots; a short tick rises above each dot, from 3.5 to 7
        /// pixels above the line.
        /// </summary>
        private static void DrawTimeSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cy = oy + s / 2;
            g.DrawLine(p, ox + 3, cy, ox + s - 3, cy);
            float r = 2.5f;
            g.FillEllipse(b, ox + 6 - r, cy - r, r * 2, r * 2);
            g.FillEllipse(b, ox + 14 - r, cy - r, r * 2, r * 2);
            g.FillEllipse(b, ox + s - 8 - r, cy - r, r * 2, r * 2);
            g.DrawLine(p, ox + 6, cy - 3.5f, ox + 6, cy - 7);
            g.DrawLine(p, ox + 14, cy - 3.5f, ox + 14, cy - 7);
            g.DrawLine(p, ox + s - 8, cy - 3.5f, ox + s - 8, cy - 7);
        }

        /// <summary>
        /// Angle brackets on both sides and a short slash between them. The slash's horizontal
        /// position is fixed rather than centred on s.
        /// </summary>
        private static void DrawCodeSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cy = oy + s / 2;
            g.DrawLines(p, new PointF[] { new PointF(ox + 10, cy - 6), new PointF(ox + 5, cy), new PointF(ox + 10, cy + 6) });
            g.DrawLines(p, new PointF[] { new PointF(ox + s - 10, cy - 6), new PointF(ox + s - 5, cy), new PointF(ox + s - 10, cy + 6) });
            g.DrawLine(p, ox + 13, cy - 5, ox + 15, cy + 5);
        }

        private static void DrawTrashSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float ll = ox + 5, rr = ox + s - 5, ltop = oy + 8, lbottom = oy + s - 4;
            float ll2 = ll + 3, rr2 = rr - 3;
            g.DrawLines(p, new PointF[] { new PointF(ll, ltop), new PointF(rr, ltop), new PointF(rr2, lbottom), new PointF(ll2, lbottom), new PointF(ll, ltop) });
            g.DrawLine(p, ll - 1, ltop, rr + 1, ltop);
            g.DrawLine(p, ox + s / 2 - 3.5f, ltop - 3, ox + s / 2 + 3.5f, ltop - 3);
            g.DrawLine(p, ox + s / 2 - 2.5f, ltop + 3, ox + s / 2 - 2.5f, lbottom - 2);
            g.DrawLine(p, ox + s / 2, ltop + 3, ox + s / 2, lbottom - 2);
            g.DrawLine(p, ox + s / 2 + 2.5f, ltop + 3, ox + s / 2 + 2.5f, lbottom - 2);
        }

        /// <summary>
        /// The same 2×2 pattern as DrawTemplateSymbol, but with 9-pixel squares and a 2-pixel gap.
        /// </summary>
        private static void DrawGallerySymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + 5, cy = oy + 5, sq = 9, gap = 2;
            g.FillRectangle(b, cx, cy, sq, sq);
            g.DrawRectangle(p, cx + sq + gap, cy, sq, sq);
            g.DrawRectangle(p, cx, cy + sq + gap, sq, sq);
            g.FillRectangle(b, cx + sq + gap, cy + sq + gap, sq, sq);
        }

        /// <summary>
        /// A filled disc of radius 8.5 surrounded by eight small dots at radius 11.5, one every 45
        /// degrees starting at 0 on the positive x axis. A final circle of radius 3.5 is filled
        /// with the pen's brush.
        /// </summary>
        private static void DrawSettingSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2, cy = oy + s / 2;
            float outerR = 8.5f, innerR = 3.5f;
            g.FillEllipse(b, cx - outerR, cy - outerR, outerR * 2, outerR * 2);
            float toothR = outerR + 3;
            for (int a = 0; a < 8; a++)
            {
                float angle = (float)(a * 45 * Math.PI / 180.0);
                float tx = cx + (float)Math.Cos(angle) * toothR;
                float ty = cy + (float)Math.Sin(angle) * toothR;
                g.FillEllipse(b, tx - 1.6f, ty - 1.6f, 3.2f, 3.2f);
            }
            g.FillEllipse(p.Brush, cx - innerR, cy - innerR, innerR * 2, innerR * 2);
        }

        /// <summary>
        /// Three filled circles of radius 4.5, one above and two lower ones either side, with lines
        /// from the top one to each lower one. Positions are given by the circles' top-left
        /// corners, and the lines join points offset by r from those corners.
        /// </summary>
        private static void DrawCollaSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            float cx = ox + s / 2, cy = oy + s / 2;
            float r = 4.5f, d = 7.5f;
            g.FillEllipse(b, cx, cy - d, r * 2, r * 2);
            g.FillEllipse(b, cx - d, cy + d * 0.4f, r * 2, r * 2);
            g.FillEllipse(b, cx + d, cy + d * 0.4f, r * 2, r * 2);
            g.DrawLine(p, cx + r, cy - d + r, cx - d + r, cy + d * 0.4f + r);
            g.DrawLine(p, cx + r, cy - d + r, cx + d + r, cy + d * 0.4f + r);
        }

        /// <summary>
        /// The only symbol here sized entirely in proportion to s. For s = 28 the pen width is
        /// max(1.6, 1.4) = 1.6 and the head radius is about 3.1. It changes the width of the pen
        /// passed in, which is safe only because DrawIcon creates that pen for each call.
        /// </summary>
        private static void DrawShareSymbol(Graphics g, Pen p, Brush b, float ox, float oy, float s)
        {
            p.Width = Math.Max(1.6f, s * 0.05f);
            float r = s * 0.11f;
            float cx = ox + s * 0.38f;
            float topY = oy + s * 0.30f;
            float tipY = topY + r * 1.2f;
            g.FillEllipse(b, cx - r, topY - r, r * 2, r * 2);
            g.DrawLine(p, cx, tipY, cx - s * 0.14f, oy + s * 0.78f);
            g.DrawLine(p, cx, tipY, cx + s * 0.14f, oy + s * 0.78f);
            float rightX = ox + s * 0.74f;
            float topY2 = oy + s * 0.34f;
            float botY = oy + s * 0.70f;
            float r2 = s * 0.07f;
            g.FillEllipse(b, rightX - r2, topY2 - r2, r2 * 2, r2 * 2);
            g.FillEllipse(b, rightX - r2, botY - r2, r2 * 2, r2 * 2);
            g.DrawLine(p, rightX, topY2 + r2, rightX, botY - r2);
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four corner arcs. AddArc takes r as the size of
        /// the ellipse's bounding box, so the corner radius is actually r / 2; DrawGradientBg's 6
        /// gives 3-pixel corners.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath RoundedRect(int x, int y, int w, int h, int r)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(x, y, r, r, 180, 90);
            path.AddArc(x + w - r, y, r, r, 270, 90);
            path.AddArc(x + w - r, y + h - r, r, r, 0, 90);
            path.AddArc(x, y + h - r, r, r, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Selects the symbol that DrawIcon draws. Entries in _iconSpecs pair each value with a
        /// tile colour, and several button ids share one value.
        /// </summary>
        private enum IconType
        {
            Login, Folder, Template, Ai, Vip, Help, About, Mind, Note, Flow,
            Arch, Uml, Er, Net, Tech, Gantt, Seq, Venn, Fish, Other, Info,
            Org, Time, Code, Trash, Gallery, Setting, Colla, Share
        }

        /// <summary>
        /// Converts a GDI+ image into the IPictureDisp that ribbon image callbacks must return.
        /// Disposing the source right after, as GetImage's using blocks do, relies on the
        /// conversion not needing the bitmap afterwards.
        /// </summary>
        private static stdole.IPictureDisp PictureDispFromBitmap(Bitmap bmp)
        {
            return (stdole.IPictureDisp)AxHostHelper.GetIPictureDispFromPicture(bmp);
        }

        /// <summary>
        /// AxHost.GetIPictureDispFromPicture is protected, so a subclass is the only way to call
        /// it. The private constructor shows the class exists only for that static method and is
        /// never instantiated.
        /// </summary>
        private class AxHostHelper : System.Windows.Forms.AxHost
        {
            private AxHostHelper() : base("") { }
            public static object GetIPictureDispFromPicture(Image image)
            {
                return System.Windows.Forms.AxHost.GetIPictureDispFromPicture(image);
            }
        }

        // WPS 对“纯白不透明”图标存在兼容性问题（会保留圆角但不显示图标）。
        // 这里改用一个极弱的非白背景（约 1% alpha），让图标原 PNG 能在按钮内正常显示。
        private static readonly Color WpsSafeBg = Color.FromArgb(3, 255, 255, 255);

        /// <summary>
        /// Centres src on a new 32×32 canvas at contentSize×contentSize, resampling with bicubic
        /// filtering when its size differs. The source is never disposed here, which the cached
        /// bitmaps from LoadPngBitmap depend on.
        /// </summary>
        private static Bitmap ScalePngToLargeButton(Bitmap src, int contentSize)
        {
            if (src.Width == contentSize && src.Height == contentSize)
            {
                var result = new Bitmap(32, 32);
                using (var g = Graphics.FromImage(result))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.Clear(WpsSafeBg);
                    // With contentSize 24 the offset is (32 - 24) / 2 = 4, leaving a 4-pixel
                    // margin of WpsSafeBg on each side.
                    int offX = (32 - contentSize) / 2;
                    int offY = (32 - contentSize) / 2;
                    g.DrawImage(src, offX, offY, contentSize, contentSize);
                }
                return result;
            }
            else
            {
                var result = new Bitmap(32, 32);
                using (var g = Graphics.FromImage(result))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.Clear(WpsSafeBg);
                    int offset = (32 - contentSize) / 2;
                    g.DrawImage(src, new System.Drawing.Rectangle(offset, offset, contentSize, contentSize));
                }
                return result;
            }
        }

        // PNG 图标缓存
        private static readonly Dictionary<string, Bitmap> _iconPngCache
            = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads an embedded PNG from the shared assembly and caches it by key, ignoring case.
        /// Callers share the cached bitmap and must not dispose it. A missing resource returns null
        /// and is not cached, so it is looked up again on each call.
        /// </summary>
        private static Bitmap LoadPngBitmap(string key)
        {
            // The lock covers only the cache lookup and the store, not the load. Two threads that
            // miss at the same time may both load the image, and the last write is kept.
            lock (_iconPngCache)
            {
                if (_iconPngCache.TryGetValue(key, out var cached))
                    return cached;
            }
            try
            {
                var asm = typeof(ScriptBridge).Assembly;
                // The key is lower-cased to build the resource name. For example, "MindMap" and
                // "mindmap" both resolve to SyraBex.Shared.Icons.mindmap.png.
                var resourceName = "SyraBex.Shared.Icons." + key.ToLowerInvariant() + ".png";
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    Bitmap original;
                    // GDI+ requires the stream behind a bitmap to stay open for the bitmap's
                    // lifetime. Copying into a new Bitmap detaches the cached image from the
                    // resource stream, which is disposed when the using block ends.
                    using (var loaded = new Bitmap(stream))
                        original = new Bitmap(loaded);
                    lock (_iconPngCache)
                    {
                        _iconPngCache[key] = original;
                    }
                    return original;
                }
            }
            catch { return null; }
        }

        // button id → PNG 文件名
        private static readonly Dictionary<string, string> _pngIconMap
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "BtnVip",               "vip"           },
            { "BtnVipMain",           "vip"           },
            { "BtnContact",           "contact"       },
            { "BtnFlow",              "flow"          },
            { "BtnHomeFlow",          "flow"          },
            { "BtnMindMap",           "mindmap"       },
            { "BtnHomeMindMap",       "mindmap"       },
            { "BtnLogout",            "logout"        },
            { "BtnMyFilesMain",       "myfiles"       },
            { "BtnHomeFiles",         "myfiles"       },
            { "Share",                "colla"         },
            { "BtnAccount",           "account"       },
            { "BtnAiProto",           "ai"            },
            { "BtnLatex",             "latex"         },
            { "BtnMarkdown",          "markdown"      },
            { "BtnHomeMarkdown",      "markdown"      },
            { "BtnHomeAi",            "ai"            },
            { "BtnMermaid",           "mermaid"       },
            { "BtnHelp",              "help"          },
            { "BtnAbout",             "about"         },
            { "BtnSettings",          "settings"      },
            { "BtnOpenClient",        "syrabex_logo" },
            { "BtnOpenLocal",         "myfiles"       },
            { "BtnLocalNewMind",      "mindmap"       },
            { "BtnLocalNewFlow",      "flow"          },
            { "BtnLocalNewNote",      "mindnote"      },
            { "BtnLocalNewMd",        "markdown"      },
            { "BtnImport",            "import"        },
            { "BtnDrawTpl",           "template"      },
            { "BtnIconLib",           "sticker"       },
            { "BtnMindLibMain",       "mindmap"       },
            { "BtnFlowLibMain",       "flow"          },
            { "BtnCreativeLibMain",   "creative"      },
            { "BtnMoreTpl",           "moretpl"       },
            { "SelMind",              "ai"            },
            { "SelFlow",              "flow"          },
            { "SelInfo",              "info"          },
            { "SelArch",              "arch"          },
            { "SelSwimlane",          "swim"          },
            { "SelSequence",          "seq"           },
            { "SelEr",                "er"            },
        };

        /// <summary>
        /// Tile colour and symbol for vector-drawn icons. This map is read when no PNG is found and
        /// by DrawLargeIconWithLabel. Unlike _pngIconMap it uses the default comparer, so ids here
        /// must match the ribbon XML's case exactly.
        /// </summary>
        private static readonly Dictionary<string, (IconType type, Color color)> _iconSpecs = new Dictionary<string, (IconType, Color)>
        {
            { "BtnLoginMain",         (IconType.Login,    Color.FromArgb(45, 140, 240)) },
            { "BtnMyFilesMain",      (IconType.Folder,   Color.FromArgb(16, 124, 65))  },
            { "Share",                (IconType.Share,    Color.FromArgb(16, 124, 65))  },
            { "BtnImport",            (IconType.Folder,  Color.FromArgb(16, 124, 65))  },
            { "BtnDrawTpl",           (IconType.Template, Color.FromArgb(121, 85, 72)) },
            { "BtnCreativeLibMain",   (IconType.Template, Color.FromArgb(121, 85, 72)) },
            { "BtnMoreTpl",           (IconType.Template, Color.FromArgb(121, 85, 72)) },
            { "BtnAccount",           (IconType.Setting,  Color.FromArgb(45, 140, 240)) },
            { "BtnMarkdown",          (IconType.Code,     Color.FromArgb(45, 140, 240)) },
            { "BtnHomeMarkdown",      (IconType.Code,     Color.FromArgb(45, 140, 240)) },
            { "BtnMermaid",           (IconType.Code,     Color.FromArgb(55, 110, 180)) },
            { "BtnLatex",             (IconType.Code,     Color.FromArgb(230, 126, 34)) },
            { "BtnMindMap",           (IconType.Mind,     Color.FromArgb(16, 124, 65))  },
            { "BtnHomeMindMap",      (IconType.Mind,     Color.FromArgb(16, 124, 65))  },
            { "BtnMindLibMain",       (IconType.Mind,     Color.FromArgb(16, 124, 65))  },
            { "BtnFlow",              (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "BtnHomeFlow",          (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "BtnFlowLibMain",       (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "BtnBasicFlow",         (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "BtnSwimlane",          (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "BtnBpmn",              (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "BtnState",             (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "BtnValueStream",       (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "BtnArch",              (IconType.Arch,     Color.FromArgb(55, 110, 180)) },
            { "BtnUml",               (IconType.Uml,      Color.FromArgb(55, 110, 180)) },
            { "BtnEr",                (IconType.Er,       Color.FromArgb(55, 110, 180)) },
            { "BtnNetwork",           (IconType.Net,      Color.FromArgb(55, 110, 180)) },
            { "BtnDeploy",            (IconType.Arch,     Color.FromArgb(55, 110, 180)) },
            { "BtnRoadmap",           (IconType.Tech,     Color.FromArgb(230, 126, 34)) },
            { "BtnGantt",             (IconType.Gantt,    Color.FromArgb(230, 126, 34)) },
            { "BtnSequence",          (IconType.Seq,      Color.FromArgb(230, 126, 34)) },
            { "BtnVenn",              (IconType.Venn,     Color.FromArgb(230, 126, 34)) },
            { "BtnFishbone",          (IconType.Fish,     Color.FromArgb(230, 126, 34)) },
            { "BtnAiProto",           (IconType.Ai,       Color.FromArgb(107, 79, 187)) },
            { "BtnHomeAi",            (IconType.Ai,       Color.FromArgb(107, 79, 187)) },
            { "BtnInfo",              (IconType.Info,     Color.FromArgb(107, 79, 187)) },
            { "BtnPrototype",         (IconType.Other,    Color.FromArgb(107, 79, 187)) },
            { "SelMind",              (IconType.Ai,       Color.FromArgb(107, 79, 187)) },
            { "SelFlow",              (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "SelInfo",              (IconType.Info,     Color.FromArgb(107, 79, 187)) },
            { "SelArch",              (IconType.Arch,     Color.FromArgb(55, 110, 180)) },
            { "SelSwimlane",          (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "SelSequence",          (IconType.Seq,      Color.FromArgb(230, 126, 34)) },
            { "SelEr",                (IconType.Er,       Color.FromArgb(55, 110, 180)) },
            { "BtnOrg",               (IconType.Org,      Color.FromArgb(107, 79, 187)) },
            { "BtnTimeline",          (IconType.Time,     Color.FromArgb(107, 79, 187)) },
            { "BtnVip",               (IconType.Vip,      Color.FromArgb(192, 138, 0))  },
            { "BtnVipMain",           (IconType.Vip,      Color.FromArgb(192, 138, 0))  },
            { "BtnHelp",              (IconType.Help,     Color.FromArgb(92, 92, 92))  },
            { "BtnContact",           (IconType.Help,     Color.FromArgb(16, 124, 65))  },
            { "BtnAbout",             (IconType.About,    Color.FromArgb(55, 110, 180))  },
            { "BtnOpenClient",        (IconType.Login,    Color.FromArgb(45, 140, 240)) },
            { "BtnOpenLocal",         (IconType.Folder,   Color.FromArgb(45, 140, 240)) },
            { "BtnLocalNewMind",      (IconType.Mind,     Color.FromArgb(45, 140, 240)) },
            { "BtnLocalNewFlow",      (IconType.Flow,     Color.FromArgb(45, 140, 240)) },
            { "BtnLocalNewNote",      (IconType.Note,     Color.FromArgb(45, 140, 240)) },
            { "BtnLocalNewMd",        (IconType.Code,     Color.FromArgb(45, 140, 240)) },
        };

        /// <summary>
        /// Search words for OpenTemplateSearch. Each key must also appear among the template-search
        /// cases in ExecuteButtonAction, or its button never reaches the lookup.
        /// </summary>
        private static readonly Dictionary<string, string> _templateSearchWords = new Dictionary<string, string>
        {
            { "BtnArch", "架构图" }, { "BtnUml", "UML图" }, { "BtnEr", "ER图" }, { "BtnNetwork", "网络拓扑图" },
            { "BtnDeploy", "部署图" }, { "BtnRoadmap", "技术路线图" }, { "BtnGantt", "甘特图" }, { "BtnSequence", "时序图" },
            { "BtnVenn", "韦恩图" }, { "BtnFishbone", "鱼骨图" }, { "BtnMindMapTpl", "思维导图" },
            { "BtnBasicFlow", "基础流程图" }, { "BtnInfo", "信息图" }, { "BtnPrototype", "原型图" }, { "BtnOrg", "组织结构图" },
            { "BtnTimeline", "时间轴" }, { "BtnSwimlane", "泳道图" }, { "BtnBpmn", "BPMN" }, { "BtnState", "状态机图" },
            { "BtnValueStream", "价值流图" }, { "BtnWire", "布线图" }, { "BtnBarChart", "柱状图" }, { "BtnPieChart", "饼图" }
        };

        /// <summary>
        /// Gate for DrawLargeIconWithLabel. GetImage uses the large labelled image only for ids in
        /// this set that also have a label, so an empty set sends every id down the other image
        /// paths.
        /// </summary>
        private static readonly HashSet<string> _largeIconIds = new HashSet<string>();

        /// <summary>
        /// Labels shared by GetLabel and DrawLargeIconWithLabel. The CJK labels already contain
        /// U+2060 between characters because GetLabel returns them unchanged, while the Latin ones
        /// are stored plainly. The null for BtnLoginMain means its label comes from GetLabel's
        /// login branch.
        /// </summary>
        private static readonly Dictionary<string, string> _largeIconLabels = new Dictionary<string, string>
        {
            { "BtnLoginMain",       null },
            { "BtnImport",          "导\u2060入" },
            { "BtnFlow",            "流\u2060程\u2060图" },
            { "BtnHomeFlow",        "流\u2060程\u2060图" },
            { "BtnMindMap",         "思\u2060维\u2060导\u2060图" },
            { "BtnHomeMindMap",     "思\u2060维\u2060导\u2060图" },
            { "BtnMarkdown",        "Markdown" },
            { "BtnHomeMarkdown",    "Markdown" },
            { "BtnMermaid",         "Mermaid" },
            { "BtnLatex",           "Latex" },
            { "BtnAiProto",         "AI\u2060绘\u2060图" },
            { "BtnHomeAi",          "AI\u2060绘\u2060图" },
            { "BtnContact",         "联\u2060系\u2060客\u2060服" },
        };

        /// <summary>
        /// Labels for the selection buttons, stored with joiners. GetScreentip removes the joiners
        /// before adding its own suffix. SelInfo has no entry, so it gets neither a label nor a
        /// selection screentip from this table.
        /// </summary>
        private static readonly Dictionary<string, string> _selToImageLabels = new Dictionary<string, string>
        {
            { "SelMind",     "思\u2060维\u2060导\u2060图" },
            { "SelFlow",     "流\u2060程\u2060图" },
            { "SelArch",     "架\u2060构\u2060图" },
            { "SelSwimlane", "泳\u2060道\u2060图" },
            { "SelSequence", "时\u2060序\u2060图" },
            { "SelEr",       "ER\u2060图" },
        };

        /// <summary>
        /// Buttons that OnAction runs even with nobody logged in. Any other id is stored for replay
        /// and the login page opens instead, so a new button that must work offline needs to be
        /// listed here.
        /// </summary>
        private static readonly string[] AlwaysEnabledWhenLoggedOut = new[]
        {
            "BtnLoginMain", "BtnAccount", "BtnLogout", "BtnHelp", "BtnContact", "BtnAbout",
            "BtnSettings",
            "BtnOpenClient", "BtnOpenLocal", "BtnLocalNewMind", "BtnLocalNewFlow", "BtnLocalNewNote", "BtnLocalNewMd"
        };

        /// <summary>
        /// The only buttons that still work in force-update mode. Every other click opens the
        /// force-update dialog near the cursor.
        /// </summary>
        private static readonly string[] ForceUpdateEnabled = new[]
        {
            "BtnAbout", "BtnHelp", "BtnContact", "BtnSettings"
        };

        #endregion

        #region Ribbon 回调

        /// <summary>
        /// Entry point for every ribbon click. It records analytics, then applies the force-update
        /// check, then the login check, then dispatches. The force-update check comes first, so a
        /// logged-out user in that mode sees the update dialog rather than the login page. Errors
        /// from dispatch are shown in a message box.
        /// </summary>
        public void OnAction(IRibbonControl control)
        {
            try
            {
                // Tracking has its own try block, so a failure to record the click never prevents
                // the action from running.
                AnalyticsTracker.TrackRibbonClick(control.Id, "", "");
            }
            catch { }
            try
            {
                if (WebViewHostBase.ForceUpdateMode)
                {
                    var allowed = false;
                    foreach (var id in ForceUpdateEnabled)
                    {
                        if (control.Id == id) { allowed = true; break; }
                    }
                    if (!allowed)
                    {
                        ForceUpdateDialog.ShowForceUpdate(WebViewHost.Current.GetCurrentVersionString(), WebViewHostBase.ForceUpdateInfo, Cursor.Position);
                        return;
                    }
                }

                // A click that needs login is stored in _pendingActionAfterLogin before the login
                // modal opens. OnLoginSuccess runs it later, so the user does not have to click
                // again.
                if (string.IsNullOrEmpty(Globals.ThisAddIn.LoginUserName))
                {
                    bool needsLogin = true;
                    foreach (var id in AlwaysEnabledWhenLoggedOut)
                        if (control.Id == id) { needsLogin = false; break; }
                    if (needsLogin)
                    {
                        _pendingActionAfterLogin = control.Id;
                        Globals.ThisAddIn.OpenModalUrl(Config.LoginUrl);
                        return;
                    }
                }
                ExecuteButtonAction(control.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show("操作失败：" + ex.Message, "syrabex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps a control id to its action. It is called from OnAction and, through OnLoginSuccess,
        /// to replay a held click, so it must not assume the login check has just run. Unlisted
        /// ids, including the dynamic mf_* menu buttons, fall to the default case.
        /// </summary>
        private void ExecuteButtonAction(string buttonId)
        {
            switch (buttonId)
            {
                // BtnLoginMain and BtnAccount behave the same: the account card when logged in,
                // otherwise the login page. The else branch is reached only by BtnLoginMain and
                // BtnAccount clicks made while logged out, which OnAction lets through.
                case "BtnLoginMain":
                    if (!string.IsNullOrEmpty(Globals.ThisAddIn.LoginUserName))
                        AccountCardHtml.ShowCard();
                    else
                        Globals.ThisAddIn.OpenModalUrl(Config.LoginUrl);
                    break;
                case "BtnAccount":
                    if (!string.IsNullOrEmpty(Globals.ThisAddIn.LoginUserName))
                        AccountCardHtml.ShowCard();
                    else
                        Globals.ThisAddIn.OpenModalUrl(Config.LoginUrl);
                    break;
                case "BtnLogout":
                    SyraBex.ThisAddIn.LogoutAsync();
                    break;

                // All of these go to OnTemplateSearch's word lookup. An id listed here without an
                // entry in _templateSearchWords does nothing.
                case "BtnBasicFlow":
                case "BtnPrototype":
                case "BtnNetwork":
                case "BtnRoadmap":
                case "BtnDeploy":
                case "BtnArch":
                case "BtnVenn":
                case "BtnInfo":
                case "BtnBpmn":
                case "BtnWire":
                case "BtnUml":
                case "BtnOrg":
                case "BtnEr":
                case "BtnGantt":
                case "BtnState":
                case "BtnSequence":
                case "BtnSwimlane":
                case "BtnFishbone":
                case "BtnTimeline":
                case "BtnBarChart":
                case "BtnPieChart":
                case "BtnMindMapTpl":
                case "BtnValueStream":
                    OpenTemplateSearch(buttonId);
                    break;

                case "BtnLatex":
                    Globals.ThisAddIn.OpenDialogUrl(Config.LatexUrl);
                    break;
                case "BtnMermaid":
                    Globals.ThisAddIn.OpenDialogUrl(Config.MermaidUrl);
                    break;
                case "BtnAiProto":
                case "BtnHomeAi":
                    // A millisecond timestamp parameter is appended so the URL differs on every
                    // click. The separator depends on whether the URL already has a query: "…/ai"
                    // becomes "…/ai?t=123" and "…/ai?x=1" becomes "…/ai?x=1&t=123".
                    Globals.ThisAddIn.OpenDialogUrl(Config.AiUrl + (Config.AiUrl.Contains("?") ? "&" : "?") + "t=" + DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString());
                    break;

                // AI 选区编辑入口
                case "SelArch":
                case "SelMind":
                case "SelFlow":
                case "SelEr":
                case "SelSwimlane":
                case "SelSequence":
                    // Removing the three-character prefix and lower-casing gives the sidebar's
                    // diagram type. For example, "SelSwimlane" becomes "swimlane" and "SelEr"
                    // becomes "er"; the false is passed through to OpenAiSelectionSidebar
                    // unchanged. Any new Sel id must follow the same naming.
                    Globals.ThisAddIn.OpenAiSelectionSidebar(buttonId.Substring(3).ToLower(), false);
                    break;

                // The main buttons create a new file of the given type directly. The Home flow and
                // mind-map variants open the template library for that category instead, while
                // BtnHomeMarkdown creates a file like BtnMarkdown.
                case "BtnFlow":
                    Globals.ThisAddIn.CreateNewFileAndOpen("flowbase");
                    break;
                case "BtnMindMap":
                    Globals.ThisAddIn.CreateNewFileAndOpen("mind_free");
                    break;
                case "BtnMarkdown":
                    Globals.ThisAddIn.CreateNewFileAndOpen("markdown");
                    break;
                case "BtnHomeFlow":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "flow");
                    break;
                case "BtnHomeMindMap":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "mind_free");
                    break;
                case "BtnHomeMarkdown":
                    Globals.ThisAddIn.CreateNewFileAndOpen("markdown");
                    break;

                // These menu ids have no action of their own and open the file workbench, the same
                // as the default case.
                case "MenuOther":
                case "MenuMind":
                case "MenuFlow":
                case "MenuArch":
                case "MenuTech":
                    Globals.ThisAddIn.OpenWorkbenchMyFiles();
                    break;

                case "BtnHelp":
                    Globals.ThisAddIn.OpenSidebar("帮助中心", Config.SupportUrl);
                    break;

                case "BtnVipMain":
                case "BtnVip":
                    Globals.ThisAddIn.OpenModalUrl(Config.PayUrl);
                    break;
                case "BtnVipRecords":
                    PaymentRecordsDialog.Show();
                    break;
                case "BtnAbout":
                    AboutDialog.ShowAbout();
                    break;
                case "BtnSettings":
                    SettingsDialog.ShowSettings();
                    break;
                case "BtnOpenClient":
                    ClientLauncher.Open();
                    break;
                case "BtnOpenLocal":
                    OfflineEditorHost.Show(null, false);
                    break;
                case "BtnLocalNewMind":
                    OfflineEditorHost.ShowNew("mind");
                    break;
                case "BtnLocalNewFlow":
                    OfflineEditorHost.ShowNew("flow");
                    break;
                case "BtnLocalNewNote":
                    OfflineEditorHost.ShowNew("outline");
                    break;
                case "BtnLocalNewMd":
                    OfflineEditorHost.ShowNew("markdown");
                    break;
                case "BtnHomeFiles":
                case "BtnMyFilesMain":
                    Globals.ThisAddIn.OpenWorkbenchMyFiles();
                    break;
                case "BtnImport":
                    Globals.ThisAddIn.OpenImportDialog();
                    break;
                case "BtnIconLib":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "icon");
                    break;
                case "BtnDrawTpl":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "mind_free");
                    break;

                case "BtnMindLibMain":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "mind_free");
                    break;
                // The template-library sub-entries pass a category and a sub-category joined by a
                // colon. The part before the colon matches the top-level categories, mind_free and
                // flow, used by the main library buttons.
                case "mind_style":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "mind:风格样式");
                    break;
                case "mind_note":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "mind:读书笔记");
                    break;
                case "mind_model":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "mind:分析模型");
                    break;
                case "mind_summary":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "mind:工作总结");
                    break;

                case "BtnFlowLibMain":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "flow");
                    break;
                case "flow_flow":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "flow:流程图");
                    break;
                case "flow_swim":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "flow:泳道图");
                    break;
                case "flow_arch":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "flow:架构图");
                    break;

                case "BtnCreativeLibMain":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "flow:创意素材");
                    break;
                case "cr_creative":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "flow:创意类");
                    break;
                case "cr_timeline":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "flow:时间轴");
                    break;
                case "cr_bar":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "flow:柱状图");
                    break;
                case "cr_funnel":
                    TemplateLibraryHtml.Show(Globals.ThisAddIn, WordImageHost.Instance, "flow:漏斗图");
                    break;
                case "BtnMoreTpl":
                    Globals.ThisAddIn.OpenDialogUrl(Config.SiteBaseUrl + "/template");
                    break;
                case "BtnContact":
                    ContactDialog.ShowContact();
                    break;
                // Any id not listed above, such as mf_personal or mf_<orgId> from
                // GetMyFilesMenuContent, opens the file workbench.
                default:
                    Globals.ThisAddIn.OpenWorkbenchMyFiles();
                    break;
            }
        }

        /// <summary>
        /// Builds the space list for the my-files menu. Personal is always first, followed by each
        /// organisation in the login profile's "orgs" array. A missing or unparsable profile, or
        /// any error, leaves only the personal entry.
        /// </summary>
        private static List<KeyValuePair<string, string>> GetSpaceList()
        {
            var list = new List<KeyValuePair<string, string>>();
            list.Add(new KeyValuePair<string, string>("personal", "个人空间"));
            var profile = Globals.ThisAddIn.LoginProfileJson;
            if (!string.IsNullOrEmpty(profile))
            {
                try
                {
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var dict = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(profile);
                    if (dict != null && dict.ContainsKey("orgs"))
                    {
                        var orgs = dict["orgs"] as System.Collections.Generic.List<object>;
                        if (orgs != null)
                        {
                            foreach (var o in orgs)
                            {
                                var m = o as System.Collections.Generic.Dictionary<string, object>;
                                if (m != null)
                                {
                                    // An org is added only when both orgId and orgName are present
                                    // and non-empty after ToString. Entries that are not objects,
                                    // or that lack either field, are skipped without stopping the
                                    // loop.
                                    var oid = m.ContainsKey("orgId") ? (m["orgId"]?.ToString() ?? "") : "";
                                    var oname = m.ContainsKey("orgName") ? (m["orgName"]?.ToString() ?? "") : "";
                                    if (!string.IsNullOrEmpty(oid) && !string.IsNullOrEmpty(oname))
                                        list.Add(new KeyValuePair<string, string>(oid, oname));
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Linear search of a freshly built space list, so the profile JSON is parsed again on
        /// every call. It returns null when no key matches, including for a null orgId.
        /// </summary>
        private static KeyValuePair<string, string>? FindOrg(string orgId)
        {
            foreach (var kv in GetSpaceList())
                if (kv.Key == orgId) return kv;
            return null;
        }

        /// <summary>
        /// Opens the file workbench without passing any space id.
        /// </summary>
        private static void OpenSelectedSpace()
        {
            Globals.ThisAddIn.OpenWorkbenchMyFiles();
        }

        #endregion

        #region 按钮状态回调

        /// <summary>
        /// Controls enabled by default. Only dynamic menu buttons whose ids start with mf_, other
        /// than mf_team and mf_personal, depend on HasTeam; for example, mf_42 is disabled while
        /// the user has no team.
        /// </summary>
        public bool GetEnabled(IRibbonControl control)
        {
            var id = control.Id;
            if (id != null && id.StartsWith("mf_", StringComparison.Ordinal))
            {
                if (id != "mf_team" && id != "mf_personal")
                    return SyraBex.ThisAddIn.HasTeam;
            }
            return true;
        }

        /// <summary>
        /// Controls visible by default, including when a lookup throws. GroupSyraBexNew follows the
        /// stored per-platform setting, BtnImport is hidden while the team space is selected, and
        /// BtnMoreTpl is always hidden.
        /// </summary>
        public bool GetVisible(IRibbonControl control)
        {
            try
            {
                if (control.Id == "GroupSyraBexNew")
                {
                    return WebViewHostBase.ReadHomeGroupEnabled(AnalyticsTracker.Platform);
                }
                if (control.Id == "BtnImport")
                {
                    return SyraBex.ThisAddIn.SelectedSpace != "team";
                }
                if (control.Id == "BtnMoreTpl")
                {
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Screentip callback. Only ids starting with Sel get text, and it depends on whether text
        /// is selected, so the tip is refreshed only when these buttons are invalidated, for
        /// instance by InvalidateSelButtons. All other ids return an empty string.
        /// </summary>
        public string GetScreentip(IRibbonControl control)
        {
            var id = control.Id;
            if (id != null && id.StartsWith("Sel", StringComparison.Ordinal))
            {
                // With no selection, every Sel button shows the same hint to open the sidebar.
                // With a selection, ids without a label, such as SelInfo, fall through to the
                // empty string.
                if (!Globals.ThisAddIn.HasTextSelection())
                    return "点击打开 AI 侧边栏，选中文字后可自动生成";
                string baseLabel;
                if (_selToImageLabels.TryGetValue(id, out baseLabel))
                    return baseLabel.Replace("\u2060", "") + "：基于当前选中文字生成";
            }
            return "";
        }

        /// <summary>
        /// Returns the XML for a dynamic menu: one button per entry from GetSpaceList, with id mf_
        /// plus the space key, wired back to GetEnabled and OnAction. Because those ids fall to
        /// ExecuteButtonAction's default case, each of them opens the file workbench.
        /// </summary>
        public string GetMyFilesMenuContent(IRibbonControl control)
        {
            var xml = new System.Text.StringBuilder();
            xml.Append("<menu xmlns=\"" + MyFilesNs + "\">");
            foreach (var kv in GetSpaceList())
            {
                // The personal entry gets a fixed label; team entries use the organisation name
                // followed by a team-files suffix.
                string label = kv.Key == "personal" ? "个人空间（个人文件）" : kv.Value + "（团队文件）";
                string id = "mf_" + kv.Key;
                // The ampersand is escaped first so the entities added for < and " are not escaped
                // again. For example, an org named A&B becomes "A&amp;B" followed by the
                // team-files suffix inside the label attribute.
                xml.Append("<button id=\"" + id + "\" label=\"" + label.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;") + "\" getEnabled=\"GetEnabled\" onAction=\"OnAction\" />");
            }
            xml.Append("</menu>");
            return xml.ToString();
        }

        /// <summary>
        /// The dynamic menu must use the same customUI namespace as the ribbon XML, the 2009/07
        /// schema also used by GetCustomUI's empty fallback.
        /// </summary>
        private const string MyFilesNs = "http://schemas.microsoft.com/office/2009/07/customui";

        #endregion
    }
}
