/*
 * Opens an embedded PO definition with a fixed order of fallbacks. A loading form covers the cloud
 * quota query. If quota is available, the definition is imported through the cloud path and
 * nothing else runs. Otherwise the offline editor is tried. If that is unavailable too, the user
 * gets a quota hint when quota is exhausted, or a network hint when it is indeterminate.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Svg;

namespace SyraBex.Shared
{
public partial class WebViewHostBase : IWebViewHost, IFileAssociationHost
{
    public enum CloudFileQuotaStatus
    {
        Available,
        Exhausted,
        Indeterminate
    }
    private async Task OpenDefinitionAsync(string definition, PoImageMeta meta, string hostFileName)
    {
        EmbedConfirmDialogs.Close();
        System.Windows.Forms.Form loading = null;
        try
        {
            loading = ShowLoadingForm("正在打开…");
        }
        catch { }
        // Assigned only inside the try: if the quota query throws, the exception propagates after
        // the finally closes the loading form.
        CloudFileQuotaStatus quota;
        try
        {
            quota = await QueryCloudFileQuotaStatusAsync().ConfigureAwait(true);
            if (quota == CloudFileQuotaStatus.Available)
            {
                await ImportWpsDefinitionAsync(
                    definition,
                    ImportCategoryOfUrl(meta?.Url, meta?.Type),
                    meta?.GetOpenMode() ?? OpenMode.Dialog,
                    hostFileName,
                    "另存新建-内嵌PO")
                    .ConfigureAwait(true);
                return;
            }
        }
        finally
        {
            try { loading?.Close(); } catch { }
        }

        if (SyraBex.Shared.Offline.OfflineEditorAssets.IsLocalEditorAvailable())
        {
            // A non-empty LocalKind takes precedence over Type as the extension passed to the
            // offline editor.
            var ext = string.IsNullOrEmpty(meta?.LocalKind) ? meta?.Type : meta.LocalKind;
            if (SyraBex.Shared.Offline.OfflineEditorHost.ShowEmbedded(
                    definition, ext, meta?.LocalFile, owner: null))
            {
                EmbedConfirmDialogs.ShowLocalEditorFallbackHint();
                return;
            }
        }

        if (quota == CloudFileQuotaStatus.Exhausted)
            ShowFileQuotaHintPublic("另存新建-内嵌PO", null, null);
        else
            EmbedConfirmDialogs.ShowSaveAsMineNeedNetworkHint();
    }
}
}
