/*
 * Shows a borderless, rounded, topmost card with the logged-in user's profile and membership. The
 * data is the avatar file path and two JSON strings, read from WebViewHost.Current when the card
 * is constructed. The constructor parses the JSON into dictionaries, sizes the window from
 * ComputeBodyHeight, places it over the current process's main window, and adds close and purchase
 * buttons. OnPaint then draws the header, avatar, name, optional info rows and membership rows in
 * the same order ComputeBodyHeight counted them. A left press in the upper area drags the card; a
 * release without movement over the avatar, name or introduction row closes it and opens the
 * settings URL.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SyraBex.Shared
{
    /// <summary>
    /// 个人账号卡片 - 无边框圆角卡片。
    /// 数据源：WebViewHost.LoginAvatarImageFile / LoginProfileJson / LoginVipJson
    /// </summary>
    public class AccountCardForm : Form
    {
        // 行业编号 → 行业中文名
        private static readonly Dictionary<string, string> IndustryMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"1", "互联网/IT"}, {"2", "金融"}, {"3", "教育"}, {"4", "制造业"}, {"5", "医疗健康"},
            {"6", "文化/传媒/娱乐"}, {"7", "房地产/建筑"}, {"8", "零售/电商"}, {"9", "物流/交通"}, {"10", "能源/环保"},
            {"11", "政府/公共事业"}, {"12", "咨询/专业服务"}, {"13", "农业"}, {"14", "餐饮/旅游"}, {"15", "其它"}
        };

        /// <summary>
        /// Layout sizes in pixels. Because AutoScaleMode is None they are used unscaled. W is also
        /// the fixed window width that painting, button placement and screen clamping all assume.
        /// </summary>
        private const int W = 480;
        private const int Pad = 32;
        private const int HeaderH = 150;
        private const int AvatarSize = 96;
        private const int NameGap = 30;
        private const int Radius = 18;
        private const int RowH = 30;

        // 配色
        private static readonly Color BrandTop = Color.FromArgb(91, 158, 247);
        private static readonly Color BrandBottom = Color.FromArgb(45, 140, 240);
        private static readonly Color Bg = Color.White;
        private static readonly Color Border = Color.FromArgb(232, 232, 232);
        private static readonly Color TextMain = Color.FromArgb(26, 26, 26);
        private static readonly Color TextSub = Color.FromArgb(153, 153, 153);
        private static readonly Color TextVal = Color.FromArgb(51, 51, 51);
        private static readonly Color Line = Color.FromArgb(242, 242, 242);

        /// <summary>
        /// The path and both dictionaries are read once in the constructor. Either dictionary is
        /// null when its JSON was empty or failed to parse.
        /// </summary>
        private readonly string _avatarPath;
        private readonly Dictionary<string, object> _profile;
        private readonly Dictionary<string, object> _vip;
        /// <summary>
        /// Height below the header, fixed at construction; the window height is HeaderH plus this.
        /// </summary>
        private readonly int _bodyHeight;
        /// <summary>
        /// Hit areas for IsOpenUrlHit. _avatarRect and _nameRect are set in the constructor to
        /// match what OnPaint draws. _introRect is assigned only while painting an introduction
        /// row, so it stays Rectangle.Empty until then.
        /// </summary>
        private Rectangle _introRect;
        private Rectangle _avatarRect;
        private Rectangle _nameRect;

        /// <summary>
        /// Fills a RECT with the window's outer bounds in screen coordinates; only
        /// ComputeShowLocation uses it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Opens the card modally. When the current process has a main window, that handle is
        /// wrapped and passed as the dialog's owner; otherwise ShowDialog runs with no explicit
        /// owner.
        /// </summary>
        public static void ShowCard()
        {
            var form = new AccountCardForm();
            IntPtr wordHwnd = GetWordHwnd();
            if (wordHwnd != IntPtr.Zero)
            {
                form.ShowDialog(new WindowWrapper(wordHwnd));
                return;
            }
            form.ShowDialog();
        }

        /// <summary>
        /// Order matters: the data must be parsed before ComputeBodyHeight runs. The size must be
        /// set before ComputeShowLocation, SetRoundRegion and the purchase button's Y position, all
        /// of which read the final height.
        /// </summary>
        public AccountCardForm()
        {
            _avatarPath = WebViewHost.Current.LoginAvatarImageFile;
            _profile = ParseJson(WebViewHost.Current.LoginProfileJson);
            _vip = ParseJson(WebViewHost.Current.LoginVipJson);

            FormBorderStyle = FormBorderStyle.None;
            BackColor = Bg;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            // Keeps the hard-coded pixel layout from being rescaled, so painting, the hit
            // rectangles and ComputeBodyHeight stay in step.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            Font = new Font("Microsoft YaHei", 9f);

            Icon = PopupLogoIcon.Icon;
            Paint += OnPaint;

            _bodyHeight = ComputeBodyHeight();
            Size = new Size(W, HeaderH + _bodyHeight);
            Location = ComputeShowLocation(Height);

            // Mirrors OnPaint's avatar position: with W = 480 and AvatarSize = 96 the avatar box
            // is (192, 27, 96, 96). The name rect spans the full width from y = 180 to 232,
            // covering the nickname and ID lines.
            int cx = W / 2;
            int avatarX = cx - AvatarSize / 2;
            int avatarY = 27;
            _avatarRect = new Rectangle(avatarX, avatarY, AvatarSize, AvatarSize);
            _nameRect = new Rectangle(0, HeaderH + NameGap, W, 52);
            SetRoundRegion();

            // Sits in the header's top-right corner at x = 480 - 28 - 10 = 442.
            var closeBtn = new Button
            {
                Text = "✕", Size = new Size(28, 28),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold),
                Cursor = Cursors.Hand, Location = new Point(W - 28 - 10, 14)
            };
            closeBtn.FlatAppearance.BorderSize = 0;
            closeBtn.BackColor = Color.FromArgb(0, 0, 0, 32);
            // A 28 x 28 rectangle with radius 14 makes the four arcs meet, so the button is
            // clipped to a circle.
            closeBtn.Region = RoundedRegion(new Rectangle(0, 0, 28, 28), 14);
            closeBtn.Click += (s, e) => Close();
            Controls.Add(closeBtn);

            // A width of 416 equals W minus the two Pad margins, so the button spans the content
            // column.
            var btn = new Button
            {
                Text = "购买会员", Size = new Size(416, 44),
                FlatStyle = FlatStyle.Flat,
                BackColor = BrandBottom,
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Region = RoundedRegion(new Rectangle(0, 0, btn.Width, btn.Height), 10);
            // The card is closed before the payment URL is opened. Any exception from reading or
            // opening the URL is swallowed, so a failure just leaves the card closed.
            btn.Click += (s, e) =>
            {
                Close();
                try
                {
                    string payUrl = Config.PayUrl;
                    WebViewHost.Current.OpenModalUrl(payUrl);
                }
                catch { }
            };
            // Anchored to the bottom at y = Height - 32 - 44. This falls inside the 64-pixel
            // button band plus the bottom Pad that ComputeBodyHeight reserved.
            btn.Location = new Point(Pad, Height - Pad - 44);
            Controls.Add(btn);

            // Only presses at or above y = HeaderH + 82 = 232 start a drag, which covers the
            // header and the name rect. A press on the avatar or name therefore also starts a
            // drag, and MouseUp uses _didMove to tell a click from a drag.
            MouseDown += (s, e) => {
                if (e.Y <= HeaderH + 82 && e.Button == MouseButtons.Left)
                {
                    StartDrag(e.Location);
                }
            };
            // Runs after the OnMouseUp override has ended any drag, because base.OnMouseUp raises
            // this event. A release with no movement over a hit area closes the card and opens
            // Config.SettingUrl, ignoring any exception.
            MouseUp += (s, e) => {
                if (e.Button != MouseButtons.Left) return;
                if (_didMove) return;
                if (IsOpenUrlHit(e.Location))
                {
                    Close();
                    try
                    {
                        WebViewHost.Current.OpenModalUrl(Config.SettingUrl);
                    }
                    catch { }
                }
            };
        }

        /// <summary>
        /// _didMove is cleared only by StartDrag and is set by any mouse move during a drag.
        /// _dragOffset is the pressed point relative to the card's top-left corner.
        /// </summary>
        bool _dragging;
        bool _didMove;
        Point _dragOffset;

        /// <summary>
        /// Receives MouseDown's client coordinates. With no border these equal the offset from the
        /// window's top-left, so subtracting them from the cursor keeps the grabbed point under the
        /// pointer. Capture keeps mouse messages coming to the form when the cursor leaves it.
        /// </summary>
        void StartDrag(Point screenPoint)
        {
            _dragging = true;
            _didMove = false;
            _dragOffset = new Point(screenPoint.X, screenPoint.Y);
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging)
            {
                // Any move while dragging counts as movement, even a one-pixel jitter, and that
                // suppresses the click on release.
                _didMove = true;
                // Example: pressing at (100, 40) with the cursor now at screen (900, 300) puts the
                // card at (800, 260).
                Location = new Point(Cursor.Position.X - _dragOffset.X, Cursor.Position.Y - _dragOffset.Y);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Ends the drag and releases capture before base raises MouseUp, so the constructor's
            // handler sees the drag already finished.
            if (_dragging) { _dragging = false; Capture = false; }
            base.OnMouseUp(e);
        }

        private bool IsOpenUrlHit(Point pt)
        {
            // 头像圈内：圆形检测
            if (_avatarRect.Contains(pt))
            {
                // Circle test with center (240, 75) and r = 48. A point at (200, 35) lies inside
                // the box, but dx = dy = -40 gives 3200 > 2304, so the avatar's corners are not
                // clickable.
                int cx = _avatarRect.X + _avatarRect.Width / 2;
                int cy = _avatarRect.Y + _avatarRect.Height / 2;
                int r = _avatarRect.Width / 2;
                int dx = pt.X - cx, dy = pt.Y - cy;
                if (dx * dx + dy * dy <= r * r) return true;
            }
            // 昵称区域：整行
            if (_nameRect.Contains(pt)) return true;
            // 有简介时：简介一行
            if (!string.IsNullOrEmpty(ReadIntro()) && _introRect != Rectangle.Empty && _introRect.Contains(pt)) return true;
            return false;
        }

        /// <summary>
        /// Returns an empty string when there is no profile or no string introduction.
        /// </summary>
        private string ReadIntro()
        {
            if (_profile == null) return "";
            return Str(_profile, "introduction");
        }

        // ---------------------- 数据解析 ----------------------
        private static Dictionary<string, object> ParseJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var ser = new JavaScriptSerializer();
                return ser.Deserialize<Dictionary<string, object>>(json);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key, or a non-string value.
        /// JavaScriptSerializer yields numbers and booleans as non-string objects, so a field sent
        /// as 1 rather than "1" reads as empty.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d != null && d.TryGetValue(k, out v))
                return v as string ?? "";
            return "";
        }

        // ---------------------- 行业格式化 ----------------------
        private static string FormatIndustry(Dictionary<string, object> profile)
        {
            if (profile == null) return "";
            // 优先返回支持方提供的中文名字
            string industryName = Str(profile, "industryName");
            if (!string.IsNullOrEmpty(industryName)) return industryName;

            string industry = Str(profile, "industry");
            if (string.IsNullOrEmpty(industry)) return "";

            // 使用映射表将行业编号转换为中文行业名称
            string chinese;
            if (IndustryMap.TryGetValue(industry, out chinese))
                return chinese;

            if (industry.All(char.IsDigit)) return "其它";
            return industry;
        }

        // ---------------------- 高度自适应布局 ----------------------
        private int ComputeBodyHeight()
        {
            // Reserves space for the same sections OnPaint draws, in the same order. The result
            // fixes the window height, and the purchase button sits at its bottom.
            int top = 0;
            top += 30;                   // 顶部色块下的留白
            top += 52;                   // 昵称区高度 (20 font ~28px + padding)

            string company = _profile != null ? Str(_profile, "company") : "";
            string occupation = _profile != null ? Str(_profile, "occupation") : "";
            string intro = _profile != null ? Str(_profile, "introduction") : "";
            string industry = FormatIndustry(_profile);
            string registTime = FormatRegist();

            // Counts the same five optional fields that OnPaint shows as rows; each one present
            // adds RowH.
            int infoRows = 0;
            if (!string.IsNullOrEmpty(industry)) infoRows++;
            if (!string.IsNullOrEmpty(company)) infoRows++;
            if (!string.IsNullOrEmpty(occupation)) infoRows++;
            if (!string.IsNullOrEmpty(intro)) infoRows++;
            if (!string.IsNullOrEmpty(registTime)) infoRows++;

            // The Pad covers a separator with 16 pixels above and below it. Example: two rows add
            // 32 + 60 = 92.
            if (infoRows > 0) { top += Pad; top += infoRows * RowH; }

            top += Pad;            // 会员块上边距
            top += 30;                   // 会员块高度

            // Example: two info rows plus an expiry row give 82 + 92 + 62 + 30 + 96 = 362, so the
            // window is 512 tall. With nothing optional the body is 240 and the window 390.
            if (ResolveVipExpire() != null) top += 30;

            top += 64;                   // 按钮区高度
            top += Pad;                     // 底部安全边距

            return top;
        }

        /// <summary>
        /// Reads registDate from the membership JSON, not from the profile. A parseable value is
        /// shown as yyyy-MM-dd; anything else is shown unchanged.
        /// </summary>
        private string FormatRegist()
        {
            string regist = _vip != null ? Str(_vip, "registDate") : "";
            if (string.IsNullOrEmpty(regist)) return "";
            DateTime? d = ParseExpire(regist);
            if (d.HasValue) return d.Value.ToString("yyyy-MM-dd");
            return regist;
        }

        /// <summary>
        /// Clips the window to its rounded outline using the current size, so it must run after
        /// Size is set.
        /// </summary>
        private void SetRoundRegion()
        {
            Region = RoundedRegion(new Rectangle(0, 0, Width, Height), Radius);
        }

        private static Region RoundedRegion(Rectangle rect, int radius)
        {
            using (GraphicsPath path = RoundedRect(rect, radius))
                return new Region(path);
        }

        /// <summary>
        /// Builds a closed clockwise outline starting at the top-left corner. Each corner arc sits
        /// in a square of side 2 * radius; for the card, radius 18 gives 36 x 36 arc boxes.
        /// </summary>
        public static GraphicsPath RoundedRect(Rectangle rect, int radius)
        {
            int d = radius * 2;
            var path = new GraphicsPath();
            path.StartFigure();
            path.AddArc(rect.X, rect.Y, d, d, 180, 90);
            path.AddLine(rect.X + radius, rect.Y, rect.Right - radius, rect.Y);
            path.AddArc(rect.Right - d, rect.Y, d, d, 270, 90);
            path.AddLine(rect.Right, rect.Y + radius, rect.Right, rect.Bottom - radius);
            path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0, 90);
            path.AddLine(rect.Right - radius, rect.Bottom, rect.X + radius, rect.Bottom);
            path.AddArc(rect.X, rect.Bottom - d, d, d, 90, 90);
            path.AddLine(rect.X, rect.Bottom - radius, rect.X, rect.Y + radius);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Centers the card horizontally over the main window and 130 pixels below its top, then
        /// clamps it into the working area of that window's screen. Without a usable window it goes
        /// to the primary screen, centered and 80 pixels down.
        /// </summary>
        private static Point ComputeShowLocation(int cardHeight)
        {
            IntPtr wordHwnd = GetWordHwnd();
            if (wordHwnd != IntPtr.Zero)
            {
                RECT wordRect;
                if (GetWindowRect(wordHwnd, out wordRect))
                {
                    // Example: a window from Left = 100 to Right = 1500 is 1400 wide, so cardLeft
                    // = 100 + (1400 - 480) / 2 = 560.
                    int wordWidth = wordRect.Right - wordRect.Left;
                    // 横向相对 Word 居中
                    int cardLeft = wordRect.Left + (wordWidth - W) / 2;
                    // 纵向：Word顶部下移 130
                    int cardTop = wordRect.Top + 130;
                    Rectangle screen = Screen.FromHandle(wordHwnd).WorkingArea;
                    // Right and bottom are clamped before left and top. When the card is larger
                    // than the working area, its left or top edge therefore stays on screen.
                    if (cardLeft + W > screen.Right) cardLeft = screen.Right - W;
                    if (cardLeft < screen.Left) cardLeft = screen.Left;
                    if (cardTop + cardHeight > screen.Bottom) cardTop = screen.Bottom - cardHeight;
                    if (cardTop < screen.Top) cardTop = screen.Top;
                    return new Point(cardLeft, cardTop);
                }
            }
            Rectangle fallback = Screen.PrimaryScreen.WorkingArea;
            // Math.Max keeps the card from starting left of the working area when that area is
            // narrower than W.
            return new Point(fallback.Left + Math.Max(0, (fallback.Width - W) / 2), fallback.Top + 80);
        }

        /// <summary>
        /// Returns the current process's main window handle, or IntPtr.Zero when there is none or
        /// the lookup throws. ShowCard and ComputeShowLocation both check for zero.
        /// </summary>
        private static IntPtr GetWordHwnd()
        {
            try
            {
                return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { return IntPtr.Zero; }
        }

        private void OnPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // ---- 卡片边框 ----
            using (var pen = new Pen(Border, 1))
            using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Radius))
                g.DrawPath(pen, path);

            // ---- 顶部蓝色渐变区 ----
            using (GraphicsPath hdr = RoundedRect(new Rectangle(0, 0, W, 151), Radius))
            {
                // The gradient is clipped to a rounded path so its top corners follow the card's
                // radius. The clip is reset before anything else is drawn.
                g.SetClip(hdr, CombineMode.Replace);
                using (var br = new LinearGradientBrush(new Rectangle(0, 0, W, HeaderH), BrandTop, BrandBottom, LinearGradientMode.Vertical))
                    g.FillRectangle(br, 0, 0, W, HeaderH);
                g.ResetClip();
            }

            // ---- 头像 ----
            int cx = W / 2;
            int avatarX = cx - AvatarSize / 2;
            int avatarY = 27;
            // The avatar file is loaded on every paint and disposed at the end of it. LoadAvatar
            // returns null when the file is missing or unreadable.
            Image avatar = LoadAvatar();
            using (var circlePath = new GraphicsPath())
            {
                circlePath.AddEllipse(avatarX, avatarY, AvatarSize, AvatarSize);
                using (var br = new SolidBrush(Color.White))
                    g.FillPath(br, circlePath);
            }
            // A full white circle is drawn first. The photo, or a brand-colored placeholder, is
            // then clipped to a circle inset by 4 pixels, leaving a 4-pixel white ring around an
            // 88-pixel disc.
            using (var cp = new GraphicsPath())
            {
                int inset = 4;
                cp.AddEllipse(avatarX + inset, avatarY + inset, AvatarSize - inset * 2, AvatarSize - inset * 2);
                g.SetClip(cp);
                if (avatar != null)
                    g.DrawImage(avatar, avatarX + inset, avatarY + inset, AvatarSize - inset * 2, AvatarSize - inset * 2);
                else
                {
                    using (var br = new SolidBrush(BrandBottom))
                        g.FillRectangle(br, avatarX + inset, avatarY + inset, AvatarSize - inset * 2, AvatarSize - inset * 2);
                }
                g.ResetClip();
            }
            if (avatar != null) avatar.Dispose();

            // ---- 昵称 ----
            int y = HeaderH + NameGap;
            // Falls back from fullName to WebViewHost's LoginUserName, and to "未登录" when that is
            // null. The name starts at y = 180.
            string nickName = _profile != null ? Str(_profile, "fullName") : "";
            if (string.IsNullOrEmpty(nickName))
                nickName = WebViewHost.Current.LoginUserName ?? "未登录";
            DrawCenterText(g, nickName, y, 20f, FontStyle.Bold, TextMain);
            y += 30;

            // The ID line is drawn only when present, but ComputeBodyHeight always reserves its 22
            // pixels inside the 52-pixel name block.
            string userId = _profile != null ? Str(_profile, "userId") : "";
            if (!string.IsNullOrEmpty(userId))
            {
                DrawCenterText(g, "ID：" + userId, y, 12f, FontStyle.Regular, TextSub);
                y += 22;
            }

            // ---- 分割线 + 信息块 ----
            string industry = FormatIndustry(_profile);
            string company = _profile != null ? Str(_profile, "company") : "";
            string occupation = _profile != null ? Str(_profile, "occupation") : "";
            string intro = _profile != null ? Str(_profile, "introduction") : "";
            string registTime = FormatRegist();
            bool hasInfoBlock = !string.IsNullOrEmpty(industry) ||
                                !string.IsNullOrEmpty(company) ||
                                !string.IsNullOrEmpty(occupation) ||
                                !string.IsNullOrEmpty(intro) ||
                                !string.IsNullOrEmpty(registTime);

            if (hasInfoBlock)
            {
                y += 16;
                using (var lp = new Pen(Line))
                    g.DrawLine(lp, Pad, y, W - Pad, y);
                y += 16;

                if (!string.IsNullOrEmpty(industry))
                    y = DrawRow(g, "行业", industry, y);
                if (!string.IsNullOrEmpty(company))
                    y = DrawRow(g, "公司", company, y);
                if (!string.IsNullOrEmpty(occupation))
                    y = DrawRow(g, "职业", occupation, y);
                if (!string.IsNullOrEmpty(intro))
                {
                    // Recorded before drawing, so the click area matches the introduction row's
                    // actual position, which shifts with the rows above it.
                    _introRect = new Rectangle(Pad, y, W - Pad * 2, RowH);
                    y = DrawRow(g, "简介", intro, y);
                }
                if (!string.IsNullOrEmpty(registTime))
                    y = DrawRow(g, "注册时间", registTime, y);
            }

            // ---- 分割线 + 会员块 ----
            y += 16;
            using (var lp = new Pen(Line))
                g.DrawLine(lp, Pad, y, W - Pad, y);
            y += 16;

            DrawRow(g, "会员", ResolveVipText(), y);
            y += 30;

            // The expiry row appears only when ResolveVipExpire returns a date. ComputeBodyHeight
            // uses the same test to add its 30 pixels.
            string expire = ResolveVipExpire();
            if (expire != null)
                DrawRow(g, "到期", expire, y);
        }

        /// <summary>
        /// Draws a gray label at the left margin and the value after it, then returns y + RowH so
        /// callers can chain rows.
        /// </summary>
        private int DrawRow(Graphics g, string label, string value, int y)
        {
            using (var labelFont = new Font("Microsoft YaHei", 12f))
            using (var valueFont = new Font("Microsoft YaHei", 13f))
            using (var labelBrush = new SolidBrush(TextSub))
            using (var valueBrush = new SolidBrush(TextVal))
            {
                g.DrawString(label, labelFont, labelBrush, Pad, y + 3);
                int labelW = (int)g.MeasureString(label, labelFont).Width;
                // This is the width left after the label and a 12-pixel gap. For example, a label
                // measuring 40 pixels leaves 480 - 64 - 40 - 12 = 364.
                int availW = W - Pad * 2 - labelW - 12;
                string shown = value;
                // Drops one trailing character at a time until the value fits, never going below
                // one character. A shortened value is then marked with an ellipsis.
                while (shown.Length > 1 && g.MeasureString(shown, valueFont).Width > availW)
                    shown = shown.Substring(0, shown.Length - 1);
                if (shown != value) shown += "…";
                g.DrawString(shown, valueFont, valueBrush, Pad + labelW + 12, y + 2);
            }
            return y + RowH;
        }

        /// <summary>
        /// Centers text across the full card width in a box that starts at y and is size + 8 pixels
        /// tall.
        /// </summary>
        private void DrawCenterText(Graphics g, string text, int y, float size, FontStyle style, Color color)
        {
            using (var f = new Font("Microsoft YaHei", size, style))
            using (var brush = new SolidBrush(color))
            {
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
                g.DrawString(text, f, brush, new RectangleF(0, y, W, size + 8), sf);
            }
        }

        /// <summary>
        /// Null membership data means "免费版". A parseable expiry in the past overrides everything.
        /// Otherwise a createChartStatus other than empty, "0" or "false" gives "个人版". Examples:
        /// status "1" with a past expiry gives "免费版"; status "true" with no expiry gives "个人版".
        /// </summary>
        private string ResolveVipText()
        {
            if (_vip == null) return "免费版";
            string createStatus = Str(_vip, "createChartStatus");
            string expireTime = Str(_vip, "expireTime");
            bool hasCreatePriv = !string.IsNullOrEmpty(createStatus) &&
                                 !createStatus.Equals("0", StringComparison.OrdinalIgnoreCase) &&
                                 !createStatus.Equals("false", StringComparison.OrdinalIgnoreCase);
            var expire = ParseExpire(expireTime);
            if (expire.HasValue && expire.Value < DateTime.Now)
                return "免费版";
            if (hasCreatePriv) return "个人版";
            return "免费版";
        }

        /// <summary>
        /// Returns the expiry as yyyy-MM-dd only when the same privilege test passes and the expiry
        /// parses to a future time. Otherwise it returns null, which hides the row and its reserved
        /// height.
        /// </summary>
        private string ResolveVipExpire()
        {
            if (_vip == null) return null;
            string createStatus = Str(_vip, "createChartStatus");
            string expireTime = Str(_vip, "expireTime");
            bool hasCreatePriv = !string.IsNullOrEmpty(createStatus) &&
                                 !createStatus.Equals("0", StringComparison.OrdinalIgnoreCase) &&
                                 !createStatus.Equals("false", StringComparison.OrdinalIgnoreCase);
            if (!hasCreatePriv) return null;

            DateTime? expire = ParseExpire(expireTime);
            if (expire == null) return null;
            if (expire.Value < DateTime.Now) return null;
            return expire.Value.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Strings that parse as Int64 are treated as Unix timestamps. Values below 10^12 are taken
        /// as seconds and scaled to milliseconds (1500000000 becomes 1500000000000), and larger
        /// ones are taken as milliseconds. Out-of-range values give null. Other strings go through
        /// DateTime.TryParse with the current culture.
        /// </summary>
        private static DateTime? ParseExpire(String expire)
        {
            if (String.IsNullOrEmpty(expire)) return null;
            long epoch;
            if (Int64.TryParse(expire, out epoch))
            {
                if (epoch < 1000000000000L) epoch *= 1000;
                try { return DateTimeOffset.FromUnixTimeMilliseconds(epoch).LocalDateTime; }
                catch { return null; }
            }
            DateTime dt;
            if (DateTime.TryParse(expire, out dt)) return dt;
            return null;
        }

        /// <summary>
        /// Returns null when the path is empty, the file does not exist, or loading throws.
        /// </summary>
        private Image LoadAvatar()
        {
            try
            {
                if (!string.IsNullOrEmpty(_avatarPath) && File.Exists(_avatarPath))
                    return Image.FromFile(_avatarPath);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The field order matches the Win32 RECT that GetWindowRect fills: left, top, right,
        /// bottom.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

    /// <summary>
    /// Wraps a raw window handle as an IWin32Window so it can be passed to ShowDialog as the owner.
    /// </summary>
    internal class WindowWrapper : IWin32Window
    {
        private readonly IntPtr _hwnd;
        public WindowWrapper(IntPtr hwnd) { _hwnd = hwnd; }
        public IntPtr Handle { get { return _hwnd; } }
    }
}
