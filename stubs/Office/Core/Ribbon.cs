// Microsoft.Office.Core 的替身（stand-in for office.dll，此处没有 Office）：功能区接口与任务窗格停靠位置。
// IRibbonUI / IRibbonControl 由宿主（替 Office 驱动功能区的一方）实现。
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [Guid("000C0396-0000-0000-C000-000000000046")]
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    /// <summary>
    /// Office also defines left, top, bottom and floating positions; only right exists here.
    /// </summary>
    public enum MsoCTPDockPosition { msoCTPDockPositionRight = 2 }
}
