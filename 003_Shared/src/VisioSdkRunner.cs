/*
 * Converts a .vsdx file to PO JSON by running an embedded JavaScript SDK inside a WebView2 that is
 * never placed on a form. ParseVsdxAsync loads a generated page holding the SDK and a bootstrap
 * function, then calls that function with the file as base64 once navigation completes. The page
 * answers through web messages. Each non-EMF media item arrives as an upload request: the host
 * uploads it and resolves the waiting JS promise by its id. A final result message completes or
 * fails the shared TaskCompletionSource. The WebView2 is disposed as soon as that task finishes or
 * the token cancels it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraBex.Shared
{
    /// <summary>在隐藏的 WebView2 中运行 visio-sdk（JS）完成 vsdx→PO 转换。</summary>
    public static class VisioSdkRunner
    {
        /// <summary>
        /// MaxJsonLength is raised to 1024 × 1024 × 256 characters, because whole base64 files and
        /// the result JSON pass through this serializer.
        /// </summary>
        private static readonly JavaScriptSerializer _ser = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 256 };

        public static async Task<string> ParseVsdxAsync(
            string vsdxPath, CoreWebView2Environment env, string cookieHeader, string tokenValue, CancellationToken ct)
        {
            var bytes = File.ReadAllBytes(vsdxPath);
            var b64 = Convert.ToBase64String(bytes);
            var fileName = Path.GetFileName(vsdxPath);
            // Completed by whichever comes first: navigation failure, script fault, result message
            // or cancellation. All paths use TrySet*, so later attempts are ignored.
            var tcs = new TaskCompletionSource<string>();

            using (var wv = new WebView2())
            {
                await wv.EnsureCoreWebView2Async(env);
                var core = wv.CoreWebView2;
                // Both handlers are attached before navigation starts, so no message or completion
                // event can be missed.
                core.WebMessageReceived += (s, e) =>
                {
                    HandleMessageAsync(core, tcs, e, cookieHeader, tokenValue);
                };
                core.NavigationCompleted += (s, e) =>
                {
                    if (!e.IsSuccess)
                    {
                        tcs.TrySetException(new InvalidOperationException("SDK 页面加载失败: " + e.WebErrorStatus));
                        return;
                    }
                    // Serialize turns both values into quoted, escaped string literals that can be
                    // spliced into the script text.
                    var script = "window.__visioRun(" + _ser.Serialize(b64) + "," + _ser.Serialize(fileName) + ");";
                    // Only a failure of the call itself fails the task. __visioRun is async, so
                    // its real outcome arrives later as a result message.
                    core.ExecuteScriptAsync(script).ContinueWith(t =>
                    {
                        if (t.IsFaulted) tcs.TrySetException(t.Exception.InnerException);
                    }, TaskScheduler.Default);
                };

                core.NavigateToString(BuildHtml());

                // Cancellation only cancels the awaited task; leaving the using block then
                // disposes the WebView2 while the page may still be working.
                using (ct.Register(() => tcs.TrySetCanceled()))
                    return await tcs.Task;
            }
        }

        /// <summary>
        /// async void, so every exception is caught below and routed into tcs; otherwise it would
        /// escape to the event dispatcher.
        /// </summary>
        private static async void HandleMessageAsync(
            CoreWebView2 core, TaskCompletionSource<string> tcs,
            CoreWebView2WebMessageReceivedEventArgs e, string cookieHeader, string tokenValue)
        {
            try
            {
                var msg = e.WebMessageAsJson;
                var obj = _ser.DeserializeObject(msg) as Dictionary<string, object>;
                if (obj == null) return;

                var t = obj.TryGetValue("t", out var tv) ? tv?.ToString() : null;
                if (t == "upload")
                {
                    // Missing fields default to id "0", an empty data string and extension png.
                    var id = obj.TryGetValue("id", out var idv) ? idv?.ToString() : "0";
                    var data = obj.TryGetValue("data", out var dv) ? dv?.ToString() : "";
                    var ext = obj.TryGetValue("ext", out var ev) ? ev?.ToString() : "png";
                    string filePath;
                    try
                    {
                        // If the upload throws, the image is resolved as an inline data URL
                        // instead, so the conversion still finishes.
                        filePath = await ImportFileHelper.UploadBase64ImageAsync(
                            "data:image/" + ext + ";base64," + data, cookieHeader, tokenValue);
                    }
                    catch
                    {
                        filePath = "data:image/" + ext + ";base64," + data;
                    }
                    // Calls the resolver stored under the same id in handleMedia, which unblocks
                    // that media item's promise in the page.
                    var script = "window.__upResolvers[" + id + "](" + _ser.Serialize(filePath) + ");";
                    await core.ExecuteScriptAsync(script);
                }
                else if (t == "result")
                {
                    // Only a real boolean true counts as success; a missing or non-boolean ok is
                    // treated as failure.
                    var ok = obj.TryGetValue("ok", out var ov) && ov is bool b && b;
                    if (ok)
                    {
                        var json = obj.TryGetValue("json", out var jv) ? jv?.ToString() : "";
                        tcs.TrySetResult(json);
                    }
                    else
                    {
                        var err = obj.TryGetValue("error", out var erv) ? erv?.ToString() : "Visio 解析失败";
                        tcs.TrySetException(new InvalidOperationException(err));
                    }
                }
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }

        private static string BuildHtml()
        {
            // Escapes closing script tags inside the SDK text so they cannot end the inline script
            // element early.
            var sdk = LoadSdk().Replace("</script>", "<\\/script>");
            // The bootstrap decodes the base64 into a File and runs VisioPo.exportPo. EMF media is
            // returned to the SDK directly as a data URL. Every other media item gets an
            // incrementing id, and its resolver waits for the host's upload reply. Success and any
            // thrown error are both reported through a result message.
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" +
                "<script>" + sdk + "</script>" +
                "<script>" +
                "window.__upResolvers={};window.__seq=0;" +
                "window.__visioRun=async function(b64,fileName){try{" +
                "var bin=atob(b64),bytes=new Uint8Array(bin.length);for(var i=0;i<bin.length;i++)bytes[i]=bin.charCodeAt(i);" +
                "var file=new File([bytes],fileName);" +
                "var pom=await VisioPo.exportPo({file:file,ignoreTextAngle:true," +
                "handleMedia:function(res){return new Promise(function(resolve){" +
                "if(res.ext==='emf'){resolve('data:image/emf;base64,'+res.data);return;}" +
                "var id=++window.__seq;window.__upResolvers[id]=resolve;" +
                "window.chrome.webview.postMessage({t:'upload',id:id,data:res.data,ext:res.ext});" +
                "});}});" +
                "window.chrome.webview.postMessage({t:'result',ok:true,json:JSON.stringify(pom)});" +
                "}catch(err){window.chrome.webview.postMessage({t:'result',ok:false,error:String(err&&err.message||err)});}" +
                "};" +
                "</script></body></html>";
        }

        /// <summary>
        /// Returns the first manifest resource whose name ends with .visio.sdk.umd.js under ordinal
        /// comparison, decoded as UTF-8, and throws if none exists.
        /// </summary>
        private static string LoadSdk()
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (!name.EndsWith(".visio.sdk.umd.js", StringComparison.Ordinal)) continue;
                using (var s = asm.GetManifestResourceStream(name))
                using (var r = new StreamReader(s, Encoding.UTF8))
                    return r.ReadToEnd();
            }
            throw new InvalidOperationException("未找到内嵌资源 visio.sdk.umd.js");
        }
    }
}
