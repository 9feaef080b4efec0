/*
 * Exposes a COM-visible object to page script so that web pages can push results into the host.
 * InsertImage filters out requests before forwarding to IImageHost: no image host, empty data, no
 * open document, a mind or flow editor result without a source, or a repeat of the last message
 * and modification key. InsertMarkdown and RequestLocalEdit hand off to delegates that the host
 * assigns. GetTrackerInfo and GetTeams return JSON, and SelectTeam writes the chosen team into the
 * host and raises TeamPickerClose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace SyraBex.Shared
{
    /// <summary>
    /// 以 "bridge" 名注入页面的宿主对象（window.chrome.webview.hostObjects.bridge）：
    /// 页面与侧边栏下载回调经它把图片 / Markdown 写入文档，读取埋点身份，选择团队空间，请求本地编辑。
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ScriptBridge
    {
        /// <summary>
        /// This may be null; GetTeams and SelectTeam both check for that.
        /// </summary>
        private readonly WebViewHostBase _host;
        // 最近一次插入的「消息 id#修改序号」，页面重复回调同一结果时只插一次
        private string _lastInsertKey;

        public ScriptBridge(WebViewHostBase host, IImageHost imageHost)
        {
            _host = host;
            ImageHost = imageHost;
        }

        public IImageHost ImageHost { get; private set; }

        /// <summary>Markdown 写入器：(markdown, 文件名)。</summary>
        public Action<string, string> MarkdownInserter { get; set; }

        /// <summary>「本地编辑」处理：(chartId, 标题, 类型)。</summary>
        public Action<string, string, string> LocalEditHandler { get; set; }

        /// <summary>导图/流程图编辑器窗口的桥：插入的图必须带图表源（source），否则双击无法回到原图。</summary>
        public bool MindOrFlowEditorMustHaveDefinition { get; set; }

        /// <summary>团队选择完成，通知关闭团队选择窗口。</summary>
        public static event Action TeamPickerClose;

        /// <summary>把图片插入宿主文档。forExport=导出下载的图（不写元数据）。返回 true=已插入。</summary>
        public bool InsertImage(string base64, string fileName, string url, string source, string tag, string format,
                                string pageLabel, bool forExport, bool autoSelected, string modSeq, string messageId)
        {
            if (ImageHost == null || string.IsNullOrEmpty(base64) || !ImageHost.IsAvailable) return false;
            if (MindOrFlowEditorMustHaveDefinition && string.IsNullOrEmpty(source)) return false;
            // The key joins message id and modification sequence, for example "m1#3", and a null
            // modSeq gives "m1#". Only the last key is kept, so a result is skipped only when it
            // repeats back to back, and a call with no message id is never deduplicated.
            string key = string.IsNullOrEmpty(messageId) ? null : messageId + "#" + modSeq;
            if (key != null && key == _lastInsertKey) return false;
            // An empty format becomes png. The source is passed as the definition only for mind or
            // flow editor bridges, and export downloads are inserted without metadata.
            ImageHost.InsertImage(base64, fileName, url, source, tag, string.IsNullOrEmpty(format) ? "png" : format,
                                  MindOrFlowEditorMustHaveDefinition ? source : "", !forExport);
            // The key is recorded only after InsertImage returns, so an insert that throws can be
            // retried with the same key.
            if (key != null) _lastInsertKey = key;
            return true;
        }

        /// <summary>把 Markdown 写入宿主文档。返回 true=已交给写入器。</summary>
        public bool InsertMarkdown(string markdown, string fileName)
        {
            if (MarkdownInserter == null || string.IsNullOrEmpty(markdown)) return false;
            MarkdownInserter(markdown, fileName ?? "");
            return true;
        }

        /// <summary>页面埋点脚本读取容器身份：{device_id, session_id, cuid, user_name}。</summary>
        public string GetTrackerInfo()
        {
            // Null tracker values become empty strings, so the JSON always has all four keys.
            return new JavaScriptSerializer().Serialize(new Dictionary<string, string>
            {
                { "device_id", AnalyticsTracker.DeviceId ?? "" },
                { "session_id", AnalyticsTracker.SessionId ?? "" },
                { "cuid", AnalyticsTracker.UserId ?? "" },
                { "user_name", AnalyticsTracker.UserName ?? "" },
            });
        }

        /// <summary>团队选择页：当前登录可进入的空间（orgs 数组 JSON）。</summary>
        public string GetTeams()
        {
            return _host?.LoginOrgsJson ?? "[]";
        }

        /// <summary>团队选择页：选中团队后记下团队身份并切到团队空间，关闭选择窗口。</summary>
        public void SelectTeam(string id, string name, string url)
        {
            if (_host == null || string.IsNullOrEmpty(id)) return;
            _host.SelectedTeamId = id;
            // The same id is stored as both the team id and the team org id.
            _host.SelectedTeamOrgId = id;
            _host.SelectedTeamName = name ?? "";
            _host.TeamSpaceUrl = url ?? "";
            _host.SetSelectedSpace("team");
            // Because the event is static, every subscriber across all bridges is notified.
            TeamPickerClose?.Invoke();
        }

        /// <summary>编辑器菜单「本地编辑」：交给 LocalEditHandler。</summary>
        public void RequestLocalEdit(string chartId, string title, string kind)
        {
            LocalEditHandler?.Invoke(chartId, title, kind);
        }
    }
}
