/*
 * Lists the three visual styles for card dialog buttons.
 */
namespace SyraBex.AddinClient
{
    /// <summary>卡片对话框按钮样式：主按钮（蓝底）、幽灵按钮（白底描边）、危险按钮（红底）。</summary>
    internal enum CardButtonStyle
    {
        Primary,
        Ghost,
        Danger
    }
}
