/*
 * Plain data for one menu item; Line returns a new separator entry on every access.
 */
using System;

namespace SyraBex.AddinClient
{
    /// <summary>菜单项：文本、危险色、分隔线与点击动作。</summary>
    internal sealed class MenuEntry
    {
        internal string Text;
        internal bool Danger;
        internal bool Separator;
        internal Action Click;

        internal static MenuEntry Line { get { return new MenuEntry { Separator = true }; } }
    }
}
