/*
 * Declares the contracts through which shared WebView2 pages reach the application that hosts
 * them. IWebViewHost covers the WebView2 environment, UI-thread dispatch, login and team state,
 * dialogs and posting JSON to the page, and WebViewHost.Current holds the active host. Smaller
 * optional interfaces cover file associations, inserting images into the host document, clearing
 * web caches, container-page user agents, a dialog navigation callback, and a marker for button
 * services.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraBex.Shared
{
    /// <summary>
    /// WebView2 宿主能力：WebViewHostBase、Word 加载项（ThisAddIn，转发给 WebViewHostBase）与客户端（ClientHost）实现。
    /// </summary>
    public interface IWebViewHost
    {
        Task<CoreWebView2Environment> GetSharedWebView2EnvAsync();
        void ConfigureAddinWebView(WebView2 webview);
        void RegisterWebViewForm(Form form);
        void InvokeOnUiThread(Action action);

        string LoginUserName { get; }
        string LoginAvatarUrl { get; }
        string LoginAvatarImageFile { get; }
        string LoginProfileJson { get; }
        string LoginVipJson { get; }
        string SelectedTeamId { get; }
        string SelectedTeamOrgId { get; }
        string GetCurrentVersionString();
        Task CheckLoginStateAsync(CoreWebView2 core);

        void OpenModalUrl(string url, Point? anchor = null);
        /// <summary>
        /// Every parameter after url has a default, so callers name only what they need; by default
        /// a side bar is shown, no backdrop mask is drawn, and the dialog falls in the Container
        /// mutex category.
        /// </summary>
        void OpenDialogUrl(string url, string loginPageUrl = null, Action<string> onNavigated = null, string htmlContent = null, (string name, object obj)? hostObject = null, string dialogTitle = null, (string name, object obj)[] extraHostObjects = null, WebViewDialog.MutexCategory category = WebViewDialog.MutexCategory.Container, double? sizeRatio = null, Form linkedCloseForm = null, Action<Form, WebView2, Panel> onDialogContentReady = null, bool showSideBar = true, bool backdropMask = false, string aiPrompt = null);
        void OpenWorkbenchAt(string navKey);
        void ActivateHostWindow();

        /// <summary>向宿主当前页面投递一条 JSON 消息（页面经 chrome.webview message 事件接收）。</summary>
        void PostToJs(string json);
    }

    /// <summary>宿主的全局当前实例（加载项或客户端启动时设置）。</summary>
    public static class WebViewHost
    {
        /// <summary>
        /// This is null until a host assigns it, and it has no locking.
        /// </summary>
        public static IWebViewHost Current { get; set; }
    }

    /// <summary>文件关联：设置页按分组显示开关。</summary>
    public interface IFileAssociationHost
    {
        List<FileAssocGroup> FileAssociationGroups { get; }
        bool IsFileAssociationRegistered(string groupId);
        bool SetFileAssociation(string groupId, bool enabled);
    }

    /// <summary>一组一起关联的文件类型（设置页一个开关）。</summary>
    public class FileAssocGroup
    {
        public string Id { get; set; }
        public string Label { get; set; }
    }

    /// <summary>把图片写入宿主文档（Word 由 WordImageHost 实现）。</summary>
    public interface IImageHost
    {
        /// <summary>当前能否插入（有打开的文档）。</summary>
        bool IsAvailable { get; }
        /// <summary>
        /// By default an image is inserted with metadata, with no definition and no local source.
        /// </summary>
        object InsertImage(string base64, string fileName, string url, string source, string tag, string format,
                           string definition = "", bool writeMeta = true, bool localSource = false,
                           string localFile = "", string localKind = "");
        void InsertPlainImage(string base64, string format);
    }

    /// <summary>宿主支持清除 WebView2 缓存时实现。</summary>
    public interface IWebCacheCleanerHost
    {
        void ClearWebCaches();
    }

    /// <summary>宿主按容器页地址给出专用 UA（返回空或原值表示不改）。</summary>
    public interface IContainerPageUaHost
    {
        string UserAgentForContainerPage(string url, string currentUserAgent);
    }

    /// <summary>弹窗页面服务：导航完成回调（登录页除外）。</summary>
    public interface IDialogServices
    {
        Action<string> OnNavigated { get; }
    }

    /// <summary>弹窗按钮服务（标记接口）。</summary>
    public interface IButtonServices
    {
    }
}
