// VSTO 的替身（stand-in for Microsoft.Office.Tools，此处没有 VSTO/Office）：自定义任务窗格与其集合、智能标记集合。
// 窗格只保存控件、标题、可见、宽度、停靠位置与所属窗口（无真 Office 窗口可停靠）。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public sealed class CustomTaskPane : IDisposable
    {
        internal CustomTaskPane(UserControl control, string title, object window)
        {
            Control = control;
            Title = title;
            Window = window;
        }

        public UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }
        /// <summary>
        /// Setting Visible raises no VisibleChanged event here, unlike VSTO's task pane.
        /// </summary>
        public bool Visible { get; set; }
        public int Width { get; set; }
        /// <summary>
        /// Changing it raises no DockPositionChanged event here, unlike VSTO.
        /// </summary>
        public MsoCTPDockPosition DockPosition { get; set; } = MsoCTPDockPosition.msoCTPDockPositionRight;

        // 关闭窗格并释放其中的控件
        public void Dispose()
        {
            Visible = false;
            Control.Dispose();
        }
    }

    public sealed class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>, IDisposable
    {
        readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();
        readonly Func<object> _activeWindow;

        internal CustomTaskPaneCollection(Func<object> activeWindow) { _activeWindow = activeWindow; }

        public int Count => _panes.Count;
        public bool IsInitializing { get; private set; }

        // 不给窗口时属于宿主当前的活动窗口（同 VSTO）
        public CustomTaskPane Add(UserControl control, string title) => Add(control, title, _activeWindow());

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(control, title, window);
            _panes.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            if (!_panes.Remove(customTaskPane)) return false;
            customTaskPane.Dispose();
            return true;
        }

        public void BeginInit() => IsInitializing = true;
        public void EndInit() => IsInitializing = false;

        public void Dispose()
        {
            foreach (var pane in _panes) pane.Dispose();
            _panes.Clear();
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() => _panes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>智能标记集合：本加载项不注册智能标记，只有初始化状态</summary>
    public sealed class SmartTagCollection : IDisposable
    {
        public bool IsInitializing { get; private set; }
        public bool IsDisposed { get; private set; }

        public void BeginInit() => IsInitializing = true;
        public void EndInit() => IsInitializing = false;
        public void Dispose() => IsDisposed = true;
    }
}
