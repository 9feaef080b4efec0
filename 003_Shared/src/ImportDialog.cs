namespace SyraBex.Shared
{
    /// <summary>
    /// 导入弹窗入口：选文件（ImportFileHelper.ShowOpenFileDialog）→ 带站点登录态导入 → 成功后打开导入的文档，
    /// 失败 / 超时 / 配额不足各自提示。流程与宿主的原生导入一致，直接复用宿主的 OpenImportPicker。
    /// </summary>
    public static class ImportDialog
    {
        public static void Show(WebViewHostBase host)
        {
            // A null host is ignored; the picker runs the whole import.
            host?.OpenImportPicker();
        }
    }
}
