// WebView2 浏览器的替身（stand-in for the WebView2 browser, which can't run here）：不渲染任何内容。
// 只含项目代码用到的成员，签名与 Microsoft.Web.WebView2 1.0.2903.40 一致。
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>普通 Control；EnsureCoreWebView2Async 建出 CoreWebView2 并引发 CoreWebView2InitializationCompleted。</summary>
    public class WebView2 : Control
    {
        /// <summary>
        /// Unlike WebView2, setup runs synchronously and raises CoreWebView2InitializationCompleted
        /// before returning. Later calls ignore their environment instead of rejecting a different
        /// one.
        /// </summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor { get; set; } = 1.0;

        public bool AllowExternalDrop { get; set; } = true;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment());
                CoreWebView2.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            }
            return Task.CompletedTask;
        }
    }
}
