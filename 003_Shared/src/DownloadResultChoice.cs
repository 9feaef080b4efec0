namespace SyraBex.Shared
{
    /// <summary>下载结果对话框的选择。</summary>
    public enum DownloadResultChoice
    {
        /// <summary>
        /// Save and SaveAs share one value, so a result of Save also compares equal to SaveAs.
        /// </summary>
        Save,
        Insert,
        // 对话框的「保存到本地」即另存为（调用方按 SaveAs 弹保存对话框）
        SaveAs = Save,
    }
}
