/*
 * Opens and manages the host's WebView2 windows: free-standing dialogs, URL popups, the login and
 * payment dialogs, the team picker and navigation of the workbench. OpenCustomDialog and
 * OpenNonModalUrl build their own form (a white content panel holding a WebView2, plus a sidebar)
 * and attach the shared WebView2 environment in the form's Load handler. The other dialogs go
 * through WebViewDialog.Show with an options object: OpenModalUrl sends login URLs to a fixed-size
 * login dialog, payment URLs to a fixed-size dialog with injected styling and outward-redirected
 * navigation, and all others to a screen-ratio dialog. The team picker and RefreshDialogAvatars
 * share static state (_teamPickerForm, _dialogAvatars) with the rest of the class, and
 * CreateDialogShell / RebuildDialogShellForReuse build or rebuild the content-plus-sidebar layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Svg;

namespace SyraBex.Shared
{
    public partial class WebViewHostBase : IWebViewHost, IFileAssociationHost
    {
		public void OpenCustomDialog(
			string title,
			Func<Form, WebView2, CoreWebView2, Task> onCoreReady)
		{
			// Without a callback the dialog could not do anything with its page, so no window is
			// created at all.
			if (onCoreReady == null) return;

			// The dialog is sized from the screen under the mouse, falling back to the primary
			// screen. For example, a 1920x1040 working area gives a 1440x780 web area.
			var clickScreen = Screen.FromPoint(Cursor.Position) ?? Screen.PrimaryScreen;
			var wa = clickScreen.WorkingArea;
			int w = (int)(wa.Width * 0.75);
			int h = (int)(wa.Height * 0.75);

			var shell = CreateDialogShell(title, clickScreen, showSideBar: true, editorCloseConfirm: false);
			var dialog = shell.Form;
			// The sidebar width is added on top of the 75% area, so the web content itself keeps
			// the full 75% size.
			dialog.ClientSize = new Size(w + shell.SideWidth, h);

			// Load fires during Show, so the WebView2 core is created only once the form exists.
			// The caller's callback runs only after the core is ready.
			dialog.Load += async (s, e) =>
			{
				try
				{
					var env = await GetSharedWebView2EnvAsync();
					await shell.WebView.EnsureCoreWebView2Async(env);
					var core = shell.WebView.CoreWebView2;
					// If the core could not be created, the empty dialog is closed rather than
					// left blank.
					if (core == null) { dialog.Close(); return; }
					await onCoreReady(dialog, shell.WebView, core);
				}
				catch (Exception ex)
				{
					// Any failure during setup or in the caller's callback closes the dialog;
					// Close is itself guarded because the form may already be closing.
					try { dialog.Close(); } catch { }
				}
			};

			// Registration and HideWorkbenchUnder both run before Show, so they are in place by
			// the time Load fires.
			RegisterWebViewForm(dialog);

			HideWorkbenchUnder(dialog, WorkbenchFormOrNull());
			dialog.Show();
		}

        public void OpenNonModalUrl(string url)
        {
            // An empty URL opens nothing.
            if (string.IsNullOrEmpty(url)) return;

            // The popup stays on top and out of the taskbar, and has no system buttons; closing is
            // left to the sidebar built below.
            var form = new ResizableBorderForm
            {
                Text = ResolveDialogTitle(url),
                FormBorderStyle = FormBorderStyle.Sizable,
                ShowInTaskbar = false,
                TopMost = true,
                AutoScaleMode = AutoScaleMode.None,
                StartPosition = FormStartPosition.Manual,
                ControlBox = false,
                MinimizeBox = false,
                MaximizeBox = false
            };

            // The sidebar width is computed from the base value 44 for the screen under the mouse,
            // matching CreateDialogShell.
            int sideW = DpiScale.Px(44, DpiScale.OfScreen(Screen.FromPoint(Cursor.Position)));

            var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            var webview = new WebView2 { Dock = DockStyle.Fill };
            // The zoom is fixed at 1 so the page is not shown scaled.
            webview.ZoomFactor = 1;
            content.Controls.Add(webview);

            var sidebar = BuildDialogSideBar(form, sideW, webview, editorCloseConfirm: true);
            // The content panel is added before the sidebar. WinForms lays out docked controls
            // from the end of the collection, so the sidebar takes its space first and the Fill
            // panel gets the rest.
            form.Controls.Add(content);
            form.Controls.Add(sidebar);

            form.Load += async (s, e) =>
            {
                try
                {
                    var env = await GetSharedWebView2EnvAsync();
                    await webview.EnsureCoreWebView2Async(env);
                    var core = webview.CoreWebView2;
                    if (core == null) { form.Close(); return; }
                    // Navigation goes through NavigateWithBridge with a null third argument rather
                    // than a plain Navigate.
                    NavigateWithBridge(core, url, null);
                }
                catch (Exception) { try { form.Close(); } catch { } }
            };

            RegisterWebViewForm(form);
            // Shown runs after the window is first displayed, so MakeWindowResizable acts on a
            // form whose handle exists.
            form.Shown += (s2, e2) =>
            {
                try { form.MakeWindowResizable(); } catch { }
            };
            form.Show();
        }

        // ========== 模态 WebView ==========

		public virtual void OpenModalUrl(string url, Point? anchor = null)
		{
			if (string.IsNullOrEmpty(url)) return;

			// Login URLs take priority over the payment check and get their own fixed-size dialog.
			if (IsLoginUrl(url))
			{
				OpenLoginWebView(url);
				return;
			}

			if (IsDlgPay(url))
			{
                // The ai_pay flag is a case-insensitive substring match anywhere in the URL. It
                // chooses both the dialog size and the injected CSS.
                bool ai_pay = url.IndexOf("ai_pay=true", StringComparison.OrdinalIgnoreCase) >= 0;
                // With ai_pay the size is fixed at 840x580. Otherwise it is 90% of the configured
                // modal size, rounded; a configured width of 1000 would give 900.
                int width = ai_pay == true ? 840 : (int)Math.Round(Config.DialogSideBarModalWidth * 0.9);
                int height = ai_pay == true ? 580 : (int)Math.Round(Config.DialogSideBarModalHeight * 0.9);

                // The margins are half the box size (420 of 840, 290 of 580, 335 of 670), which
                // centres the fixed box on the 50%/50% point. The non-ai_pay variant also scales
                // the box to 0.9.
                string css =ai_pay==true? "width:840px;min-height:580px;z-index:100;position:fixed;top:50%;left:50%;overflow:hidden;margin-top:-290px;margin-left:-420px;-webkit-font-smoothing:antialiased;transform:scale(1)": "width:840px;min-height:670px;z-index:100;position:fixed;top:50%;left:50%;overflow:hidden;margin-top:-335px;margin-left:-420px;-webkit-font-smoothing:antialiased;transform:scale(0.9)";
                // The script polls every 100 ms, about 41 times at most. It restyles the first
                // element that is position:fixed with a non-none transform and then stops, so if
                // no such element appears in time the page is left as is.
                string cjs = "(function(){\r\n  var css='" + css + "';\r\n  var tries=0;\r\n  var id=setInterval(function(){\r\n    var all=document.querySelectorAll('*');\r\n    for(var i=0;i<all.length;i++){\r\n      var s=getComputedStyle(all[i]);\r\n      if(s.position==='fixed' && s.transform && s.transform!=='none'){\r\n        all[i].style.cssText = css; clearInterval(id); return;\r\n      }\r\n    }\r\n    if(++tries>40) clearInterval(id);\r\n  },100);\r\n})();";
                WebViewDialog.Show(new WebViewDialog.DialogOptions
				{
                    Category = WebViewDialog.MutexCategory.MemberPrivilege,
                    Title = ResolveDialogTitle(url),
                    Modal = false,
                    ShowTitleBar = true,
                    WhiteTitleBar = true,
                    TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                    SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
					LogicalSize = new System.Drawing.Size(width, height),
					LockSize = true,
					AnchorPoint = anchor,
					Mask = true,
					MaskOpacity = 0,
					Url = url,
					HostObject = ("bridge", CreateBridgeForWebView()),
					InjectScript = cjs,
					OpenNewWindowInBrowser = true,
                    OnNavigationStartingCancellable = (WebView2 wv, CoreWebView2NavigationStartingEventArgs navArgs) =>
					{
						// Navigations under the dlgapi prefix, and ones not started by the user,
						// return false. User-initiated navigations elsewhere are handed to the
						// external-URL confirmation or the default browser and return true. Any
						// exception returns false.
						try
						{
                            string src = navArgs.Uri ?? "";

                            if (src.StartsWith(Config.Url("dlgapi"), StringComparison.OrdinalIgnoreCase))
                            {
                                return false;
                            }
                            if (!navArgs.IsUserInitiated)
                            {
                                return false;
                            }
                            if (ExternalNav.IsExternalUrl(src))
                            {
                                ExternalNav.ConfirmExternalNav(src, wv.FindForm());
                            }
                            else if (IsHttpOrHttpsUrl(src))
                            {
                                // Only http/https addresses reach the shell launcher; other
                                // schemes that aren't external URLs are dropped. A launch failure
                                // is ignored.
                                try { Process.Start(new ProcessStartInfo(src) { UseShellExecute = true }); } catch { }
                            }
                            return true;
                        }
						catch { return false; }
					},
					OnWebViewReady = (WebView2 wv) =>
					{
						// Each script is registered in its own try, so one failure does not stop
						// the others; they run on every new document in this dialog.
						try { wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WindowOpenPatchScript); } catch { }
						try { wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.TrackerInjectScript); } catch { }
						try { wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.MermaidCssInjectScript); } catch { }
						try { wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.ReqSourceClientPatchScript); } catch { }
						wv.CoreWebView2.NewWindowRequested += (s, e) =>
						{
							try
							{
                                // The request is marked handled first, so no new WebView2 window
                                // opens even if the launch below throws.
                                e.Handled = true;
                                if (ExternalNav.IsExternalUrl(e.Uri))
                                {
                                    ExternalNav.ConfirmExternalNav(e.Uri, wv.FindForm());
                                }
                                else if (IsHttpOrHttpsUrl(e.Uri))
                                {
                                    Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
                                }
                            }
							catch { }
						};
					},
					OnNavigationCompleted = async (WebView2 wv, bool ok) =>
					{
						// Any page this dialog finishes loading outside the dlgapi prefix is sent
						// out (external confirmation or browser), and the dialog is navigated back
						// to the original payment URL.
						try {
                            string currentUrl = wv?.CoreWebView2?.Source?.ToString() ?? "";
                            if (currentUrl.Length > 0 && !currentUrl.StartsWith(Config.Url("dlgapi"), StringComparison.OrdinalIgnoreCase)) {
                                if (ExternalNav.IsExternalUrl(currentUrl))
                                {
                                    ExternalNav.ConfirmExternalNav(currentUrl, wv.FindForm());
                                }
                                else if (IsHttpOrHttpsUrl(currentUrl))
                                {
                                    try { Process.Start(new ProcessStartInfo(currentUrl) { UseShellExecute = true }); } catch { }
                                }
                                try { wv.CoreWebView2.Navigate(url); } catch { }
                                return;
                            }
                            // Only site pages that are not login pages trigger a login-state
                            // check.
                            if (!IsSiteUrl(currentUrl) || currentUrl.IndexOf("/login", StringComparison.OrdinalIgnoreCase) >= 0) return;
                            await CheckLoginStateAsync(wv.CoreWebView2);
						}
						catch { }
					}
				});
                return;
			}
			// Any other URL gets a screen-ratio dialog whose ratio GetModalRatio picks from the
			// URL.
			OpenModalWebView(url, GetModalRatio(url), anchor);
		}

		private void OpenModalWebView(string url, double ratio, Point? anchor = null)
		{
			WebViewDialog.Show(new WebViewDialog.DialogOptions
			{
				Category = GetDialogCategory(url),
				Title = ResolveDialogTitle(url),
				Modal = false,
				ShowTitleBar = true,
				WhiteTitleBar = true,
				TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
				SizeMode = WebViewDialog.DialogSizeMode.RatioOfScreen,
				ScreenRatio = ratio,
				LockSize = true,
				AnchorPoint = anchor,
				Mask = true,
				MaskOpacity = 0,
				Url = url,
				HostObject = ("bridge", CreateBridgeForWebView()),
				InjectScript = IsDlgPay(url) ? "(function(){\r\n  var css='width:840px;min-height:670px;z-index:100;position:fixed;top:50%;left:50%;overflow:hidden;margin-top:-335px;margin-left:-420px;-webkit-font-smoothing:antialiased;transform:scale(1)';\r\n  var tries=0;\r\n  var id=setInterval(function(){\r\n    var all=document.querySelectorAll('*');\r\n    for(var i=0;i<all.length;i++){\r\n      var s=getComputedStyle(all[i]);\r\n      if(s.position==='fixed' && s.transform && s.transform!=='none'){\r\n        all[i].style.cssText = css; clearInterval(id); return;\r\n      }\r\n    }\r\n    if(++tries>40) clearInterval(id);\r\n  },100);\r\n})();" : null,
				OpenNewWindowInBrowser = true,
				OnWebViewReady = (WebView2 wv) =>
				{
					try { wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WindowOpenPatchScript); } catch { }
					try { wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.TrackerInjectScript); } catch { }
					try { wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.MermaidCssInjectScript); } catch { }
					try { wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.ReqSourceClientPatchScript); } catch { }
					wv.CoreWebView2.NewWindowRequested += (s, e) =>
					{
						// Unlike the payment dialog, new-window requests here load inside the same
						// WebView2 instead of leaving the app.
						try { e.Handled = true; wv.CoreWebView2.Navigate(e.Uri); } catch { }
					};
				},
				OnNavigationCompleted = async (WebView2 wv, bool ok) =>
				{
					try
					{
						var src = wv?.CoreWebView2?.Source?.ToString() ?? "";
						// A completed load on a site page outside /login refreshes the login
						// state; other pages are ignored.
						if (IsSiteUrl(src) && src.IndexOf("/login", StringComparison.OrdinalIgnoreCase) < 0)
							await CheckLoginStateAsync(wv.CoreWebView2);
					}
					catch { }
				}
			});
		}

		/// <summary>
		/// The login dialog has no mask, no context menu and no external-navigation guard. Links
		/// that open a new window are not sent to the browser.
		/// </summary>
		private void OpenLoginWebView(string url)
		{
			WebViewDialog.Show(new WebViewDialog.DialogOptions
			{
				Category = WebViewDialog.MutexCategory.Login,
				Title = "登录 SyraBex",
				Modal = false,
				ShowTitleBar = true,
				WhiteTitleBar = true,
				TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
				SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
				LogicalSize = new System.Drawing.Size(420, 570),
				LockSize = true,
				Mask = false,
				Url = url,
				HostObject = ("bridge", CreateBridgeForWebView()),
				OpenNewWindowInBrowser = false,
				GuardExternalNav = false,
				DisableContextMenu = true,
				OnWebViewReady = (WebView2 wv) => { },
				OnNavigationCompleted = async (WebView2 wv, bool ok) =>
				{
					try
					{
						var src = wv?.CoreWebView2?.Source?.ToString() ?? "";
						// Reaching a site page that is no longer a login URL is treated as a
						// completed sign-in. The login state is refreshed, the ribbon is
						// invalidated and the dialog closes itself.
						if (IsSiteUrl(src) && !IsLoginUrl(src))
						{
							try { await CheckLoginStateAsync(wv.CoreWebView2); } catch { }
							try { _info.InvalidateRibbonAll?.Invoke(); } catch { }
							var f = wv?.FindForm();
							if (f != null && !f.IsDisposed)
							{
								// Close is marshalled to the form's thread with BeginInvoke when
								// this continuation runs off that thread.
								if (f.InvokeRequired) f.BeginInvoke((Action)(() => { try { f.Close(); } catch { } }));
								else { try { f.Close(); } catch { } }
							}
						}
					}
					catch { }
				}
			});
		}

		public void OpenTeamPicker()
		{
			try
			{
				var anchor = Cursor.Position;
				// Removing the handler before adding it keeps a single subscription, however many
				// times the picker is opened.
				ScriptBridge.TeamPickerClose -= TeamPickerCloseHandler;
				ScriptBridge.TeamPickerClose += TeamPickerCloseHandler;
				WebViewDialog.Show(new WebViewDialog.DialogOptions
				{
					Category = WebViewDialog.MutexCategory.TeamPicker,
					Modal = false,
					ShowTitleBar = true,
					WhiteTitleBar = true,
					Title = "选择团队空间",
					TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
					SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
					LogicalSize = new System.Drawing.Size(420, 520),
					LockSize = true,
					Mask = true,
					MaskOpacity = 0,
					AnchorPoint = anchor,
					Html = TeamPickerHtml(),
					HostObject = ("bridge", Bridge),
					OnFormCreated = f =>
					{
						// The form reference lives only while the window is open, so
						// TeamPickerCloseHandler never closes a stale form.
						_teamPickerForm = f;
						f.FormClosed += (s2, e2) => _teamPickerForm = null;
					}
				});
			}
			catch (Exception) { }
		}

		private void TeamPickerCloseHandler()
		{
			// This runs when the bridge raises TeamPickerClose. It closes only a live, undisposed
			// picker.
			try { if (_teamPickerForm != null && !_teamPickerForm.IsDisposed) _teamPickerForm.Close(); }
			catch { }
		}

		// ====== 导航入口（打开主窗体 / 跳转指定目录）======
		//
		// 全部委托给 OpenWorkbenchAt，导航单源：

		// 打开"主窗体"（我的文件）。
		public void OpenWorkbenchMyFiles()
		{
			OpenWorkbenchMyFiles(null);
		}

		// 以指定文件夹为默认导航目标打开"主窗体"。
		public void OpenWorkbenchMyFiles(string chartId)
		{
			// The folder id is turned into a navigation key, so both overloads end in
			// OpenWorkbenchAt.
			OpenWorkbenchAt(WorkbenchNavKeyOfPersonalFiles(chartId));
		}

		public virtual void OpenWorkbenchAt(string navKey)
		{
			// A null or empty key falls back to WorkbenchDefaultNav.
			string key = string.IsNullOrEmpty(navKey) ? WorkbenchDefaultNav : navKey;
			try
			{
				var imgHost = Bridge?.ImageHost;
				// An already-open workbench is reused when possible; otherwise the template
				// library window is opened at the key. Without an ImageHost, or on any exception,
				// the code falls through to the diagrams URL dialog.
				if (imgHost != null)
				{
					if (TryNavigateOpenWorkbench(key)) return;

					SyraBex.Shared.TemplateLibrary.TemplateLibraryHtml.Show(this, imgHost, key);
					return;
				}
			}
			catch (Exception) { }
			OpenDialogUrl(Config.DiagramsUrl);
		}

		// 把当前已打开的主窗体(ModalWebViewForm)里的 WebView2 切到目标目录并激活该窗体。
		// 未打开返回 false —— 不替调用方开窗。
		public static bool TryNavigateOpenWorkbench(string navKey)
		{
			try
			{
				var form = WorkbenchFormOrNull() as ModalWebViewForm;
				var core = form?.WebView?.CoreWebView2;
				if (core == null) return false;

				// The script is not awaited, so true means only that the script was sent; the
				// page's own false result (navigation function missing) is not seen here.
				core.ExecuteScriptAsync(WorkbenchNavScript(navKey));
				ActivateForm(form);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>工作台页切到 navKey 的脚本：页面已就绪并已切换时结果为 true（客户端工作台页签共用）。</summary>
		public static string WorkbenchNavScript(string navKey)
		{
			// The key is passed through EscapeJsStringLiteral. The script returns false when
			// window.__poNavTo is not defined yet or throws.
			return "(function(){try{if(typeof window.__poNavTo!=='function')return false;window.__poNavTo("
				+ EscapeJsStringLiteral(navKey) + ");return true;}catch(e){return false;}})()";
		}

		private static string TeamPickerHtml()
		{
			// The page fills itself synchronously from the bridge's GetTeams JSON; an empty or
			// missing list shows a placeholder, and a parse or bridge error shows its message.
			// Each team's label falls back from orgName to name to orgId. Clicking a team calls
			// SelectTeam with the id, the name and a team URL built from the id.
			return @"<!DOCTYPE html><html lang=""zh-CN""><head><meta charset=""utf-8""/>
<style>
* { box-sizing: border-box; }
html, body { margin: 0; height: 100%; font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei"", sans-serif; background: #f5f6f8; color: #1f2329; }
.wrap { display: flex; flex-direction: column; height: 100%; }
.head { padding: 18px 20px 12px; font-size: 16px; font-weight: 600; }
.sub { padding: 0 20px 10px; font-size: 12px; color: #8a9099; }
.list { flex: 1; overflow-y: auto; padding: 0 12px 12px; }
.item { display: flex; align-items: center; gap: 12px; padding: 12px 14px; margin-bottom: 8px; background: #fff; border: 1px solid #e6e8eb; border-radius: 10px; cursor: pointer; transition: .15s; }
.item:hover { border-color: #4c8bf5; background: #f0f6ff; }
.avatar { width: 34px; height: 34px; border-radius: 8px; background: linear-gradient(135deg,#4c8bf5,#6aa0ff); color: #fff; display: flex; align-items: center; justify-content: center; font-weight: 600; font-size: 15px; flex: none; }
.name { font-size: 14px; font-weight: 500; }
.empty { padding: 40px 20px; text-align: center; color: #8a9099; font-size: 13px; }
</style></head>
<body><div class=""wrap"">
<div class=""head"">选择团队空间</div>
<div class=""sub"">新建文件将创建到所选团队的「我的空间」</div>
<div class=""list"" id=""list""></div>
</div>
<script>
(function () {
  var list = document.getElementById('list');
  function render(arr) {
    list.innerHTML = '';
    if (!arr || arr.length === 0) { list.innerHTML = '<div class=""empty"">暂无团队，请先在网页端加入团队</div>'; return; }
    arr.forEach(function (t) {
      var id = t.orgId || '';
      var name = t.orgName || t.name || id;
      var div = document.createElement('div');
      div.className = 'item';
      div.innerHTML = '<div class=""avatar"">' + (name ? name.charAt(0) : '?') + '</div><div class=""name""></div>';
      div.querySelector('.name').textContent = name;
      div.onclick = function () {
        try {
          var url = 'https://www.syrabex.com/org/teams/' + id;
          window.chrome.webview.hostObjects.sync.bridge.SelectTeam(id, name, url);
        } catch (e) {}
      };
      list.appendChild(div);
    });
  }
  try {
    var json = window.chrome.webview.hostObjects.sync.bridge.GetTeams();
    var arr = JSON.parse(json || '[]');
    render(arr);
  } catch (e) {
    list.innerHTML = '<div class=""empty"">加载团队列表失败：' + (e && e.message ? e.message : e) + '</div>';
  }
})();
</script></body></html>";
		}

		/// <summary>
		/// 仅 UI 拓扑：无标题栏、可选右侧侧栏的 WebView2 弹窗骨架。从 OpenCustomDialog 抽出这段复用。
		/// </summary>

		private static DialogShell CreateDialogShell(string title, Screen clickScreen, bool showSideBar, bool editorCloseConfirm = true)
		{
			// The shell is centred on the screen, shows in the taskbar and has no system buttons;
			// callers set the title and client size themselves.
			var dialog = new ResizableBorderForm
			{
				Text = title,
				StartPosition = FormStartPosition.CenterScreen,
				FormBorderStyle = FormBorderStyle.Sizable,
				ShowInTaskbar = true,
				ControlBox = false,
				MinimizeBox = false,
				MaximizeBox = false,
				AutoScaleMode = AutoScaleMode.None
			};

			int sideW = DpiScale.Px(44, DpiScale.OfScreen(clickScreen));

			var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
			var webview = new WebView2 { Dock = DockStyle.Fill };
			content.Controls.Add(webview);

			// With showSideBar false the returned SideBar is null, but SideWidth is still set.
			var sidebar = showSideBar ? BuildDialogSideBar(dialog, sideW, webview, editorCloseConfirm) : null;

			dialog.Controls.Add(content);
			if (sidebar != null) dialog.Controls.Add(sidebar);

			return new DialogShell { Form = dialog, Content = content, WebView = webview, SideBar = sidebar, SideWidth = sideW };
		}

		// 统一换页：把现有弹窗"就地"换成另一个页面，而不是真的再开一个 WebView2 窗口。
        private static DialogShell RebuildDialogShellForReuse(Form form, string title, bool showSideBar, bool editorCloseConfirm = true, bool canGoBack = false)
        {
            Panel content = null;
            Panel sidebar = null;
            // The content panel is found by its WebView2 child. The first other Panel is taken as
            // the sidebar, so the form should hold exactly these two panels.
            foreach (Control c in form.Controls)
            {
                var p = c as Panel;
                if (p == null) continue;
                if (p.Controls.OfType<WebView2>().Any()) content = p;
                else if (sidebar == null) sidebar = p;
            }
            if (content == null)
                throw new InvalidOperationException("弹窗结构里找不到内容区（含 WebView2 的 Panel），无法就地换页");

            int sideW = DpiScale.Px(44, DpiScale.OfScreen(Screen.FromHandle(form.Handle)));

            var oldWv = content.Controls.OfType<WebView2>().FirstOrDefault();
            // The old WebView2 is removed and disposed so the new page starts from a fresh control
            // in the same panel and position.
            if (oldWv != null) { content.Controls.Remove(oldWv); try { oldWv.Dispose(); } catch { } }

            var wv = new WebView2 { Dock = DockStyle.Fill };
            content.Controls.Add(wv);

            // The sidebar is rebuilt instead of kept, because it is bound to the WebView2 it was
            // created with; canGoBack is passed only to the new one.
            if (sidebar != null) { form.Controls.Remove(sidebar); try { sidebar.Dispose(); } catch { } sidebar = null; }
            if (showSideBar) { sidebar = BuildDialogSideBar(form, sideW, wv, editorCloseConfirm, canGoBack); form.Controls.Add(sidebar); }

            try { form.Text = title; } catch { }
            // Full-screen support is attached again for the rebuilt contents.
            AttachFullScreenSupport(form);

            return new DialogShell { Form = form, Content = content, WebView = wv, SideBar = sidebar, SideWidth = sideW };
        }

		public static bool IsHttpOrHttpsUrl(string url)
		{
			Uri u;
			// Only absolute URIs with an http or https scheme pass. Relative paths, "mailto:" and
			// null give false.
			return Uri.TryCreate(url, UriKind.Absolute, out u)
				&& (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
		}

		private static void EnsureClientSize(Form form, int targetW, int targetH)
		{
			try
			{
				if (form.ClientSize.Width == targetW && form.ClientSize.Height == targetH) return;
				// The border and caption size is the outer size minus the client size. A form of
				// 816x639 with a client area of 800x600 has a 16x39 frame, so a 1000x700 target
				// gives a 1016x739 form.
				int chromeW = form.Width - form.ClientSize.Width;
				int chromeH = form.Height - form.ClientSize.Height;
				form.Size = new Size(targetW + chromeW, targetH + chromeH);
				var scr = Screen.FromControl(form);
				// After resizing, the form is centred in the working area of the screen it is on.
				int x = scr.WorkingArea.X + (scr.WorkingArea.Width - form.Width) / 2;
				int y = scr.WorkingArea.Y + (scr.WorkingArea.Height - form.Height) / 2;
				form.Location = new Point(x, y);
			}
			catch { }
		}

        public static System.Drawing.Image LoadAvatarRound(int size)
        {
            // A zero or negative size gives null instead of an empty bitmap.
            if (size <= 0) return null;

            System.Drawing.Image source = null;
            Stream ms = null;

            try
            {
                var host = WebViewHost.Current;
                string userName     = host?.LoginUserName;
                string avatarFile   = host?.LoginAvatarImageFile;

                // A custom avatar is used only when a login user name is present and the avatar
                // file exists.
                if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(avatarFile) && File.Exists(avatarFile))
                {
                    try
                    {
                        // The file is read into memory first, so the image does not keep the file
                        // locked.
                        byte[] bytes = File.ReadAllBytes(avatarFile);
                        ms = new MemoryStream(bytes);
                        source = System.Drawing.Image.FromStream(ms);   // 从文件取 → source 非空 = 自定义 avatar
                    }
                    catch (Exception e)
                    {
                        TryLogLoginCheck($"AVATAR_LOAD_FAIL:{e.Message}");
                        source = null;
                        if (ms != null) { ms.Dispose(); ms = null; }
                    }
                }

                // 没拿到自定义 avatar → 用 SyraBex 的默认 logo，这样"也至少有个头像"，观感一致。
                if (source == null)
                {
                    // The fallback logo is read from an embedded resource. If that resource is
                    // missing, the method returns null.
                    ms = typeof(PopupLogoIcon).Assembly.GetManifestResourceStream("SyraBex.Shared.Icons.syrabex_logo.png");
                    if (ms != null) source = System.Drawing.Image.FromStream(ms);
                }

                if (source == null) return null;

                // 裁成圆形
                var bmp = new System.Drawing.Bitmap(size, size);
                // Everything outside the ellipse is clipped, leaving transparent corners; the
                // source is stretched to size x size whatever its shape.
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.SmoothingMode     = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.Clear(System.Drawing.Color.Transparent);
                    using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        path.AddEllipse(0, 0, size, size);
                        g.SetClip(path);
                        g.DrawImage(source, new System.Drawing.Rectangle(0, 0, size, size));
                    }
                }

                // The caller owns the returned bitmap. Source and stream are released in finally
                // only after drawing, because an image from Image.FromStream needs its stream kept
                // open while it is used.
                return bmp;
            }
            catch (Exception ex)
            {
                TryLogLoginCheck($"AVATAR_RENDER_FAIL:{ex.Message}");
                return null;
            }
            finally
            {
                if (source != null) try { source.Dispose(); } catch { }
                if (ms != null) try { ms.Dispose(); } catch { }
            }
        }

		private static void RefreshDialogAvatars()
		{
			// The loop runs over a copy, so disposed boxes can be removed from _dialogAvatars
			// during it.
			var snapshot = _dialogAvatars.ToArray();
			for (int i = 0; i < snapshot.Length; i++)
			{
				var pb = snapshot[i];
				try
				{
					if (pb.IsDisposed) { _dialogAvatars.Remove(pb); continue; }
					Action apply = () =>
					{
						try
						{
							if (pb.IsDisposed) return;
							// Each box gets a new round image sized to its current width. If
							// loading fails, the old image stays.
							var img = LoadAvatarRound(pb.Width);
							if (img != null) pb.Image = img;
						}
						catch { }
					};
					// The update is posted to the control's thread when called from elsewhere.
					if (pb.InvokeRequired) pb.BeginInvoke(apply);
					else apply();
				}
				catch { }
			}
		}
    }
}
