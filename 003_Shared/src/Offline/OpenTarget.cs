namespace SyraBex.Shared.Offline {
    // 打开去向（OpenRoute.Decide 的结果）：云端编辑器 / 本地离线编辑器。
    public enum OpenTarget
    {
        Cloud,
        /// <summary>
        /// LocalEditor shares this value, so both names compare equal and a switch cannot list them
        /// as two separate cases.
        /// </summary>
        Local,
        // 客户端的叫法，与 Local 同义。
        LocalEditor = Local,
    }

    // 打开入口。
    public enum OpenEntry
    {
        New,
        NewFromTemplate,
        OpenFile,
        Embedded,
    }

    // 打开文档内原稿的去向（OpenRoute.DecideOpenOriginal 的结果）。
    public enum OpenOriginalAction
    {
        LocalEditor,
        NeedClient,
        Workbench,
        CloudDoc,
        NeedNetwork,
        // 插件侧的叫法：离线编辑器 = LocalEditor，在线原稿 = CloudDoc。
        OfflineEditor = LocalEditor,
        Online = CloudDoc,
    }
}
