/*
 * Gives tabs and card controls one rounded-rectangle path by delegating to AccountCardForm, with
 * the radius raised to at least 1.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using SyraBex.Shared;

namespace SyraBex.AddinClient
{
    /// <summary>标签条与卡片控件共用的形状。</summary>
    internal static class TabShapes
    {
        /// <summary>圆角矩形路径（与账户卡片同一画法）。</summary>
        internal static GraphicsPath Rounded(Rectangle rect, int radius)
        {
            return AccountCardForm.RoundedRect(rect, System.Math.Max(1, radius));
        }
    }
}
