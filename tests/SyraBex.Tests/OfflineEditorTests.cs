/*
 * Tests the local editor host against a temporary asset folder and a temporary .pos file. Each
 * test body runs on the shared UI thread because the WebView2 controls are created there. The
 * first test builds a fake installed editor page and lets the host navigate to it through the
 * offline origin. It then saves through the poOffline host object and web-message RPC, and checks
 * the written file, a backup of the old text and the active-editor flag. The second test points
 * the asset folder at a missing path and checks that detection, asset preparation and Show all
 * report the editor as absent.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared.Offline;
using Xunit;

namespace SyraBex.Tests
{
    /// 本地（离线）编辑器：打开 .pos、页面经 poOffline 保存（带备份）、未装资源时的路由
    public class OfflineEditorTests : IDisposable
    {
        /// <summary>
        /// Both documents have the same meta.diagramInfo and differ only in diagram.elements, so
        /// the file content shows which one was written last.
        /// </summary>
        private const string OldDoc = "{\"diagram\":{\"elements\":{}},\"meta\":{\"diagramInfo\":{\"category\":\"flow\"}}}";
        private const string NewDoc = "{\"diagram\":{\"elements\":{\"a\":1}},\"meta\":{\"diagramInfo\":{\"category\":\"flow\"}}}";

        // 资源目录回到配置值，不影响其它测试
        public void Dispose() => OfflineEditorAssets.Dir = null;

        /// <summary>
        /// Each call makes a new folder under the system temp path, named by a GUID, so tests never
        /// share files; nothing here deletes it.
        /// </summary>
        private static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "sbx-offline-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void OpenPos_PageSavesChange_FileWrittenWithBackup()
        {
            UiThread.Run(() =>
            {
                var dir = TempDir();
                // The page must sit at v5_editor/source/diagraming/index.html below the asset
                // root; the Source assertion below expects this same relative path under the
                // offline host name.
                var pageDir = Path.Combine(dir, "assets", "v5_editor", "source", "diagraming");
                Directory.CreateDirectory(pageDir);
                File.WriteAllText(Path.Combine(pageDir, "index.html"), "<html><title>offline editor</title></html>");
                OfflineEditorAssets.Dir = Path.Combine(dir, "assets");
                // A random six-character suffix keeps the backup file-name prefix unique, because
                // backups go to a per-user folder that outlives the temp folder.
                var pos = Path.Combine(dir, "plan" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".pos");
                File.WriteAllText(pos, OldDoc);

                var root = new Panel();
                var wv = new WebView2();
                root.Controls.Add(wv);
                wv.EnsureCoreWebView2Async();
                var core = wv.CoreWebView2;
                var container = new OfflineEditorHost.Container { Root = root, RequestClose = () => { } };
                // PrepareOfflineAssets returns null when no assets exist, as the second test
                // checks; here its result is passed to PrepareOfflineCore as the mapped value.
                string mapped = OfflineEditorHost.PrepareOfflineAssets();
                OfflineEditorHost.PrepareOfflineCore(container, mapped, wv, core, pos, null, false, null);

                // 页面从离线资源加载（建控件后导航事件投递到界面线程，这里抽消息）
                UiThread.PumpUntil(() => core.Html != null);
                // The source must be the offline virtual host followed by the same path that was
                // written under the asset folder, which shows the folder is served under that host
                // name.
                Assert.StartsWith("https://syrabex-offline.local/v5_editor/source/diagraming/index.html", core.Source);
                Assert.Contains("offline editor", core.Html);

                // 页面经宿主对象取文档，改动后经消息 RPC 保存
                var page = (OfflineEditorHost.Container)core.HostObjects["poOffline"];
                Assert.Contains("diagramInfo", page.Open());
                // Each RPC message carries the __poRpc marker, a numeric id, the host object name,
                // the method and a JSON argument array; SetDirty(true) is sent before Save.
                core.RaiseWebMessageReceived("{\"__poRpc\":1,\"id\":1,\"host\":\"poOffline\",\"method\":\"SetDirty\",\"args\":[true]}");
                // The new document is serialized into a JSON string so that it arrives as one
                // string argument, followed by false as the second argument.
                core.RaiseWebMessageReceived("{\"__poRpc\":1,\"id\":2,\"host\":\"poOffline\",\"method\":\"Save\",\"args\":["
                    + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(NewDoc) + ",false]}");

                Assert.Equal(NewDoc, File.ReadAllText(pos));
                // Backups are looked up under LocalApplicationData/SyraBex/data/backups/pos, named
                // after the .pos file without its extension plus a dash; at least one of them must
                // hold the old text.
                var backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "data", "backups", "pos");
                Assert.Contains(Directory.GetFiles(backups, Path.GetFileNameWithoutExtension(pos) + "-*"), f => File.ReadAllText(f) == OldDoc);
                Assert.True(OfflineEditorHost.IsActiveLocalEditor(root));
            });
        }

        [Fact]
        public void OpenWithoutAssets_IsNotInstalled()
        {
            UiThread.Run(() =>
            {
                // A folder named none inside a brand-new temp folder never exists, so detection
                // finds nothing.
                OfflineEditorAssets.Dir = Path.Combine(TempDir(), "none");
                var pos = Path.Combine(TempDir(), "a.pos");
                File.WriteAllText(pos, OldDoc);

                Assert.Equal(OfflineCapability.NotInstalled, OfflineEditorAssets.Detect());
                Assert.Null(OfflineEditorHost.PrepareOfflineAssets());
                // When the assets are missing, Show returns false instead of opening the file.
                Assert.False(OfflineEditorHost.Show(pos, false));
            });
        }
    }
}
