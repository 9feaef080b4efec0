/*
 * Wires the Word add-in's lifecycle. Startup builds the shared WebView host from a HostInfo filled
 * with Word-specific callbacks, registers this add-in as the current host for both WebViewHost and
 * WebViewDialog, subscribes to Word window and document events, starts the float hook, and then
 * starts the update work. Shutdown removes the login subscription, stops the mouse hook and the
 * float toolbar, and records shutdown. PostToJs forwards to the host and does nothing while the
 * host is unset. EnsureAiMenu adds temporary AI buttons to the Text context menu and keeps
 * references to them in lists.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using SyraBex.Shared;

namespace SyraBex
{
    public sealed partial class ThisAddIn
    {
        // 加载项启动：建宿主（WebView2 弹窗、登录态、脚本桥），登记为全局宿主，挂 Word 事件、划选浮动栏、强更检查与无感更新
        void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            _host = new WebViewHostBase(new WebViewHostBase.HostInfo
            {
                PlatformName = "Word",
                AddinUAFlag = AddinUAFlag,
                AddinEnvScript = AddinEnvScript,
                ImageHost = WordImageHost.Instance,
                InvalidateRibbonControl = ImageShell.RibbonImageShell.InvalidateControl,
                InvalidateRibbonAll = ImageShell.RibbonImageShell.InvalidateAll,
                GetActiveWindow = () => this.Application.ActiveWindow,
                HideSidebar = HideTaskPane,
                MarkdownInserter = (markdown, fileName) => MarkdownInserter.Insert(markdown, fileName),
                GetCustomTaskPanes = GetCustomTaskPanes,
                ActiveDocumentProvider = GetActiveDocumentObject,
            });
            // These are set after _host is built, so anything that reaches the add-in through
            // these statics finds a working host.
            WebViewHost.Current = this;
            WebViewDialog.Host = this;

            this.Application.WindowBeforeDoubleClick += Application_WindowBeforeDoubleClick;
            this.Application.WindowBeforeRightClick += Application_WindowBeforeRightClick;
            this.Application.WindowSelectionChange += Application_WindowSelectionChange;
            this.Application.DocumentBeforeClose += Application_DocumentBeforeClose;
            StartFloatHook();
            // WPS 不一定引发 WindowBeforeDoubleClick：改由鼠标钩子识别图形双击
            if (IsRunningUnderWps() && _mouseHook != null) _mouseHook.LeftButtonDoubleClick += OnWpsMouseDoubleClick;
            WebViewHostBase.LoginAction += OnLoginSuccessForAi;
            AnalyticsTracker.TrackStartup();
            CheckForceUpdateAsync();
            // 无感更新：上次启动已下载好的安装包先装；再在后台检查并下载新版本（失败不影响启动）
            AutoUpdate.TriggerInstall();
            _ = AutoUpdate.CheckAndDownloadAsync(GetCurrentVersionString());
        }

        void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            // LoginAction is static, so it would keep this add-in referenced if it were not
            // unsubscribed here.
            WebViewHostBase.LoginAction -= OnLoginSuccessForAi;
            // Each cleanup step swallows its own exception, so a failure in one step still lets
            // the others and the shutdown tracking run.
            try { _mouseHook?.Stop(); } catch { }
            try { _floatBar?.HideToolbar(); } catch { }
            AnalyticsTracker.TrackShutdown();
        }

        public void PostToJs(string json) { _host?.PostToJs(json); }

        // 文字右键菜单挂上「AI生成」子菜单（各图类一项，点击走 AiMenuItem_Click）；菜单里已有时不重复添加
        void EnsureAiMenu(Selection sel)
        {
            if (sel == null) return;
            var menu = (Microsoft.Office.Core.CommandBar)this.Application.CommandBars["Text"];
            if (MenuHasAiPopup(menu)) return;
            // Temporary controls are not saved with the command-bar customizations, so the menu
            // has to be added again in each session.
            var popup = (CommandBarPopup)menu.Controls.Add(MsoControlType.msoControlPopup, Temporary: true);
            popup.Caption = AiMenuCaption;
            popup.Tag = AiMenuTag;
            // One button is added per entry in SelectionFloatBar.Commands. The command goes in Tag
            // so that the shared AiMenuItem_Click handler can tell which button was clicked.
            foreach (var (command, label) in SelectionFloatBar.Commands)
            {
                var button = (CommandBarButton)popup.Controls.Add(MsoControlType.msoControlButton, Temporary: true);
                button.Caption = label;
                button.Tag = command;
                button.Click += AiMenuItem_Click;
                _aiMenuButtons.Add(button);   // 持有引用，COM 事件才不会随对象回收而失效
            }
            _aiMenuPopups.Add(popup);
        }
    }
}
