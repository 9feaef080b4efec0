/*
 * Opens the payment records page in a non-modal WebView2 dialog that has a fixed logical size and
 * a white title bar carrying only a close button.
 */
namespace SyraBex.Shared
{
    /// <summary>「交易记录」独立弹窗。
    /// - 标题栏白色 + 关闭按钮（LockSize + ShowTitleBar + WhiteTitleBar + Close 按钮）
    /// - WebViewDialog.Show(Category="PaymentRecords", Modal=false) 以 modeless 方式打开。
    /// </summary>
    public static class PaymentRecordsDialog
    {
        public static void Show()
        {
            // The mask is enabled at opacity 0.0, so it stays fully transparent.
            var opts = new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.PaymentRecords,
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,
                WhiteTitleBar = true,
                Title = "交易记录",
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new System.Drawing.Size(1200, 660),
                Mask = true,
                MaskOpacity = 0.0,
                Url = Config.PaymentRecordsUrl
            };
            // The URL is read from Config each time Show is called.
            WebViewDialog.Show(opts);
        }
    }
}
