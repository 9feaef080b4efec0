/*
 * ClientTab holds one tab's state: its key, title, host panels, WebView2 controls and the TabItem
 * that draws it; Scope and ChartId derive meaning from the key prefix. TabStrip is a panel that
 * owns the ordered tab list. AddTab creates a TabItem for each tab and re-raises its clicks, close
 * and context requests as strip events, and mouse events on the empty bar are forwarded as well.
 * Relayout sizes and places the items, and OnLayout, scale changes and tab changes all call it.
 * Drag reordering edits the list during mouse moves, relays out, then offsets the dragged item to
 * follow the cursor until mouse-up snaps it back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SyraBex.Shared;

namespace SyraBex.AddinClient
{
    internal sealed class ClientTab
    {
        /// <summary>
        /// The prefix of Key ("local:" or "editor:") decides the scope, the chart id and the local
        /// path used by the tab menu.
        /// </summary>
        public string Key;
        public string Title;
        /// <summary>true：可关闭；false：固定标签（首页工作台）。</summary>
        public bool Closable;
        public bool IsWorkbench;
        public string IconKey;
        public System.Windows.Forms.Panel Host;
        public Microsoft.Web.WebView2.WinForms.WebView2 WebView;
        /// <summary>主 WebView2 的异步初始化任务。</summary>
        internal System.Threading.Tasks.Task<Microsoft.Web.WebView2.WinForms.WebView2> WebViewInit;
        /// <summary>
        /// A second host panel and WebView2 pair, separate from Host and WebView; this file reads
        /// neither of them.
        /// </summary>
        public System.Windows.Forms.Panel BoardHost;
        public Microsoft.Web.WebView2.WinForms.WebView2 BoardWebView;
        /// <summary>
        /// AddTab sets this and RemoveTab disposes the item and resets it to null, so null means
        /// the tab is not currently shown.
        /// </summary>
        internal TabItem Item;

        /// <summary>按 Key 判定作用范围：local: 为本地；editor: 且为原生编辑器地址为云端；其余为无。</summary>
        internal TabScope Scope()
        {
            string key = Key ?? "";
            if (key.StartsWith("local:", StringComparison.Ordinal))
                return TabScope.Local;
            // An "editor:" key whose address fails IsNativeEditorUrl falls through to None, just
            // like an unknown prefix.
            if (key.StartsWith("editor:", StringComparison.Ordinal)
                && WebViewHostBase.IsNativeEditorUrl(key.Substring("editor:".Length)))
                return TabScope.Cloud;
            return TabScope.None;
        }

        /// <summary>
        /// 标签对应文件的 chartId：优先从 editor: 地址取；
        /// 取不到时再读当前 WebView 的 Source。
        /// 仍取不到返回空串，调用方自行处理。
        /// </summary>
        internal string ChartId()
        {
            string url = "";
            // For keys without the "editor:" prefix, "" is passed on, and the id then comes only
            // from the WebView's current Source.
            if (!string.IsNullOrEmpty(Key) && Key.StartsWith("editor:", System.StringComparison.Ordinal))
                url = Key.Substring("editor:".Length);
            string id = WebViewHostBase.FileIdOfEditorUrl(url);
            if (string.IsNullOrEmpty(id))
            {
                try
                {
                    var core = WebView == null ? null : WebView.CoreWebView2;
                    if (core != null) id = WebViewHostBase.FileIdOfEditorUrl(core.Source);
                }
                catch { /* CoreWebView2 未就绪或 Source 取不到 → 保持空串 */ }
            }
            // A null id from FileIdOfEditorUrl is normalised to "", which the tab menu treats as
            // "no chart id".
            return id ?? "";
        }
    }

    /// <summary>
    /// 标签栏主体：自绘 TabItem 自左向右排列，末尾为新建按钮；可拖拽排序。
    /// </summary>
    internal sealed class TabStrip : Panel
    {
        private readonly List<ClientTab> _tabs = new List<ClientTab>();
        private float _scale = 1.25f;
        /// <summary>
        /// The spacing between items and before the new-file button; it is recomputed whenever
        /// UiScale changes.
        /// </summary>
        private int _gap = 4;
        private readonly NewFileButton _newBtn;
        private bool _inLayout;  // 防 Relayout ↔ OnLayout 的轻微重入

        /// <summary>
        /// The selected tab; RemoveTab resets it to null when that tab is removed.
        /// </summary>
        private ClientTab _active;

        public event Action<ClientTab> TabClicked;
        public event Action<ClientTab> TabClosed;
        public event Action<ClientTab, Point> TabContextMenuRequested;
        public event Action NewFileRequested;
        /// <summary>在标签栏空白处按下鼠标。</summary>
        public event MouseEventHandler BarMouseDown;
        public event MouseEventHandler BarMouseMove;
        public event MouseEventHandler BarMouseUp;
        /// <summary>双击标签栏空白处。</summary>
        public event EventHandler BarDoubleClick;

        internal float UiScale
        {
            get { return _scale; }
            set
            {
                // Items that already exist keep the scale they were built with; only items created
                // later by AddTab receive the new value.
                _scale = value > 0 ? value : 1.25f;
                _gap = DpiScale.Px(4, _scale);
                Relayout();
            }
        }

        public TabStrip()
        {
            Dock = DockStyle.Fill;
            BackColor = BarBack;
            Padding = new Padding(6, 4, 6, 4);
            _gap = DpiScale.Px(4, _scale);
            // The width of 30 is not scaled. The height is the value at construction time, and
            // Relayout later matches it to the item height.
            _newBtn = new NewFileButton(12) { Size = new Size(30, TabHeight), BackColor = BarBack };  // 12：+ 号略大，易点按
            _newBtn.Click += delegate { if (NewFileRequested != null) NewFileRequested(); };
            Controls.Add(_newBtn);
            // 标签栏空白区的鼠标事件转发给外部。
            MouseDown += delegate(object s, MouseEventArgs e) { if (BarMouseDown != null) BarMouseDown(this, e); };
            MouseMove += delegate(object s, MouseEventArgs e) { if (BarMouseMove != null) BarMouseMove(this, e); };
            MouseUp += delegate(object s, MouseEventArgs e) { if (BarMouseUp != null) BarMouseUp(this, e); };
            DoubleClick += delegate(object s, EventArgs e) { if (BarDoubleClick != null) BarDoubleClick(this, e); };
        }

        /// <summary>
        /// This returns the live list, so a caller that edits it directly bypasses AddTab's item
        /// creation and Relayout.
        /// </summary>
        public IList<ClientTab> Tabs { get { return _tabs; } }

        // item 高度 = 栏内容区高度（扣除上下内边距），至少 20。
        private int TabHeight
        {
            // For example, a 36 px tall strip with 4 px top and bottom padding gives 28, and
            // anything under 28 px tall is floored to 20.
            get { return Math.Max(20, ClientSize.Height - Padding.Vertical); }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Relayout();
        }

        /// <summary>固定宽标签按 MaxWidth 排在最前；其余标签平分剩余宽度（不超过首个的 MaxWidth）；
        /// 新建按钮放在最后一个标签之后，但不超出栏右边界。
        ///</summary>
        private void Relayout()
        {
            // Setting sizes and locations below can raise layout again; the flag makes those
            // nested calls return at once.
            if (_inLayout) return;
            _inLayout = true;
            try
            {
            int itemH = TabHeight;
            int plusW = _newBtn != null ? _newBtn.Width : 0;
            var allItems = new List<TabItem>();
            foreach (ClientTab t in _tabs)
                if (t.Item != null) allItems.Add(t.Item);

            int fixedSum = 0;
            var flexItems = new List<TabItem>();
            foreach (TabItem it in allItems)
            {
                if (it.Height != itemH) it.Height = itemH;
                if (it.FixedWidth)
                {
                    it.SetWidth(it.MaxWidth);
                    fixedSum += it.Width + _gap;
                }
                else
                    flexItems.Add(it);
            }

            // For example, at width 800 with 6 px side padding, a 30 px button and a 4 px gap,
            // available = 800 - 12 - 30 - 4 = 754.
            int available = Math.Max(10, ClientSize.Width - Padding.Horizontal - plusW - _gap);
            if (flexItems.Count > 0)
            {
                // Continuing the example, one fixed 120 px item gives fixedSum 124, and three
                // flexible items get (754 - 124) / 3 - 4 = 206 each, lowered to the first flexible
                // item's MaxWidth if that is smaller. With many tabs, share can become very small.
                int share = (available - fixedSum) / flexItems.Count - _gap;
                int cap = flexItems[0].MaxWidth;
                if (share > cap) share = cap;
                foreach (TabItem it in flexItems) it.SetWidth(share);
            }

            // 第一遍：固定宽标签放最左侧。
            int x = Padding.Left;
            foreach (TabItem it in allItems)
                if (it.FixedWidth) { it.Location = new Point(x, Padding.Top); x += it.Width + _gap; }
            // 第二遍：其余标签接着自左向右排列。
            foreach (TabItem it in allItems)
                if (!it.FixedWidth) { it.Location = new Point(x, Padding.Top); x += it.Width + _gap; }
            if (_newBtn != null)
            {
                if (_newBtn.Height != itemH) _newBtn.Height = itemH;   // 与 item 等高
                // 放在最后一个标签之后，但不超出栏右边界。
                int maxX = ClientSize.Width - Padding.Right - plusW;
                // When the tabs overflow, the button is pinned at the right edge and may overlap
                // the last tab. Child index 0 is the top of the z-order, so BringToFront keeps it
                // drawn above them.
                _newBtn.Location = new Point(Math.Min(x, maxX), Padding.Top);
                if (Controls.GetChildIndex(_newBtn) != 0) _newBtn.BringToFront();
            }
            }
            finally { _inLayout = false; }
        }

        /// <summary>新建文件菜单的屏幕锚点：`+` 按钮左下角；
        /// 句柄未建好或出错时退化为标签栏左下角。</summary>
        internal Point NewButtonScreenAnchor()
        {
            try
            {
                if (_newBtn != null && _newBtn.IsHandleCreated)
                    return _newBtn.PointToScreen(new Point(0, _newBtn.Height));
            }
            catch { /* 跨线程/未建句柄 → 退化为标签栏底边 */ }
            // This fallback is the strip's own bottom-left corner in screen coordinates.
            return PointToScreen(new Point(0, Height));
        }

        public void AddTab(ClientTab tab)
        {
            // The item gets the tab's scope at creation time; UpdateScope refreshes it later. The
            // delegates below capture the tab, so each event reports the ClientTab that owns the
            // item.
            var item = new TabItem(tab.IconKey, tab.Closable, tab.IsWorkbench, _scale, tab.Scope());
            item.SetTitle(tab.Title);
            item.Activated += delegate { if (TabClicked != null) TabClicked(tab); };
            item.Closed += delegate { if (TabClosed != null) TabClosed(tab); };
            item.ContextRequested += delegate(Point p) { if (TabContextMenuRequested != null) TabContextMenuRequested(tab, p); };
            // 拖拽排序事件接在 Item 上。
            item.MouseDown += ItemDrag_MouseDown;
            item.MouseMove += ItemDrag_MouseMove;
            item.MouseUp += ItemDrag_MouseUp;
            tab.Item = item;
            // New tabs are appended at the end of the list, and their display position follows
            // once Relayout runs.
            _tabs.Add(tab);
            Controls.Add(item);
            Relayout();
        }

        public void RemoveTab(ClientTab tab)
        {
            // 关闭时所有引用归零，确保不再重绘或抓鼠标。
            if (tab == null) return;
            // Removing a tab that is not in the list still runs the rest; a tab without an Item
            // only triggers the relayout.
            _tabs.Remove(tab);
            TabItem removedItem = tab.Item;
            if (tab.Item != null)
            {
                tab.Item.MouseDown -= ItemDrag_MouseDown;
                tab.Item.MouseMove -= ItemDrag_MouseMove;
                tab.Item.MouseUp -= ItemDrag_MouseUp;
                Controls.Remove(tab.Item);
                try { tab.Item.Dispose(); } catch { }
                tab.Item = null;
            }
            // If the removed item was being dragged, the drag state is dropped so later mouse
            // moves find no item to move.
            if (_drag != null && removedItem == _drag) { _drag = null; _dragging = false; _dragStartIndex = -1; }
            if (_active == tab) _active = null;
            Relayout();
        }

        public void SetSelected(ClientTab current)
        {
            _active = current;
            // Exactly the matching item is marked selected; passing null clears the mark on every
            // item.
            foreach (ClientTab t in _tabs)
                if (t.Item != null) t.Item.Selected = (t == current);
            Relayout();
        }

        public void UpdateTitle(ClientTab tab)
        {
            // 标题变化后宽度可能变化，需要重新布局。
            if (tab == null || tab.Item == null) return;
            tab.Item.SetTitle(tab.Title);
            Relayout();
        }

        /// <summary>作用范围变化时刷新标签的作用范围标记并重新布局。</summary>
        public void UpdateScope(ClientTab tab)
        {
            if (tab == null || tab.Item == null) return;
            tab.Item.SetScope(tab.Scope());
            Relayout();
        }

        // ---------- 拖拽排序 ----------

        private TabItem _drag;
        private Point _dragDown;
        private Point _dragLast;
        private bool _dragging;
        private const int DragThresholdPx = 4;
        private int _dragStartIndex = -1;

        internal bool IsDragging { get { return _dragging && _drag != null; } }

        internal TabItem DraggingItem
        {
            get
            {
                if (!_dragging) return null;
                return _drag;
            }
        }

        private void ItemDrag_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            var item = sender as TabItem;
            if (item == null || item.FixedWidth) return;  // 固定宽项不参与拖拽
            // The point is converted from item coordinates to strip coordinates through screen
            // coordinates, because every drag calculation uses strip positions.
            Point pt = PointToClient(item.PointToScreen(e.Location));
            _drag = item;
            _dragDown = pt;
            _dragLast = pt;
            ClientTab dragTab = _tabs.Find(t => t.Item == item);
            _dragStartIndex = dragTab != null ? _tabs.IndexOf(dragTab) : -1;
            // A press alone does not start a drag. _drag is set, but IsDragging stays false until
            // the mouse moves past the threshold.
            _dragging = false;  // 等移动超阈值再置真
        }

        private void ItemDrag_MouseMove(object sender, MouseEventArgs e)
        {
            if (_drag == null) return;
            Point pt = PointToClient(_drag.PointToScreen(e.Location));
            if (!_dragging)
            {
                int dx = pt.X - _dragDown.X;
                int dy = pt.Y - _dragDown.Y;
                // The drag starts once either axis reaches 4 px: a move of (3, 3) is ignored,
                // while (4, 0) starts it.
                if (Math.Abs(dx) < DragThresholdPx && Math.Abs(dy) < DragThresholdPx) return;
                _dragging = true;
                // Capture keeps mouse moves arriving at this item after the cursor leaves its
                // bounds.
                try { _drag.Capture = true; } catch { }
                _drag.Cursor = Cursors.SizeWE;
                _drag.BringToFront();
                _drag.Invalidate();
            }
            // 鼠标越过相邻标签中线时交换位置。
            int sideDelta = pt.X - _dragLast.X;
            if (sideDelta != 0)
            {
                ClientTab myTab = _tabs.Find(t => t.Item == _drag);
                if (myTab != null)
                {
                    int curIndex = _tabs.IndexOf(myTab);
                    if (curIndex >= 0)
                    {
                        if (sideDelta > 0)
                        {
                            // 向右拖：看右邻
                            if (curIndex + 1 < _tabs.Count)
                            {
                                ClientTab nxt = _tabs[curIndex + 1];
                                // The swap happens when the cursor passes the neighbour's
                                // midpoint. For example, with a neighbour at X 200 and width 160,
                                // it happens at pt.X 280 or more. Fixed-width neighbours never
                                // swap, and at most one swap happens per move event.
                                if (nxt.Item != null && !nxt.Item.FixedWidth
                                    && pt.X >= nxt.Item.Bounds.X + nxt.Item.Bounds.Width / 2)
                                {
                                    _tabs.RemoveAt(curIndex);
                                    _tabs.Insert(curIndex + 1, myTab);
                                    // Relayout snaps every item to its slot, including the dragged
                                    // one, so the follow step below must run after it.
                                    Relayout();
                                }
                            }
                        }
                        else
                        {
                            // 向左拖：看左邻
                            if (curIndex - 1 >= 0)
                            {
                                ClientTab prv = _tabs[curIndex - 1];
                                if (prv.Item != null && !prv.Item.FixedWidth
                                    && pt.X <= prv.Item.Bounds.X + prv.Item.Bounds.Width / 2)
                                {
                                    _tabs.RemoveAt(curIndex);
                                    _tabs.Insert(curIndex - 1, myTab);
                                    Relayout();
                                }
                            }
                        }
                    }
                }
            }
            // 拖动的标签中心跟随鼠标，并夹在条带范围内。
            int myCenter = _drag.Left + _drag.Width / 2;
            int dxFollow = pt.X - myCenter;
            if (dxFollow != 0)
            {
                _drag.Left += dxFollow;
            }
            int lo = Padding.Left;
            int hi = ClientSize.Width - _drag.Width - Padding.Right;
            if (_drag.Left < lo) _drag.Left = lo;
            if (_drag.Left > hi) _drag.Left = hi;
            _dragLast = pt;
        }

        private void ItemDrag_MouseUp(object sender, MouseEventArgs e)
        {
            bool wasDragging = _dragging;
            TabItem released = _drag;
            try
            {
                // Releasing capture can throw if the item is already disposed, so the error is
                // ignored.
                if (released != null) released.Capture = false;
            }
            catch { }
            _drag = null;
            _dragStartIndex = -1;

            if (wasDragging && released != null)
            {
                released.Cursor = Cursors.Hand;
                // Relayout moves the released item from its cursor-following position into its
                // slot in the list order.
                Relayout();  // 最终对齐重排
            }
            // 拖拽结束后异步清掉标志，未进入拖拽则直接清。
            if (wasDragging)
            {
                // _drag is already null, so IsDragging and DraggingItem report no drag now. The
                // raw flag stays true until the queued delegate runs, which needs the strip's
                // handle to exist.
                BeginInvoke((Action)(delegate { _dragging = false; }));
            }
            else
            {
                _dragging = false;
            }
        }

        /// <summary>
        /// The background colour is shared by the strip and the new-file button.
        /// </summary>
        internal static readonly Color BarBack = Color.FromArgb(240, 241, 243);
    }
}
