/*
 * Gives the page one COM-visible method. RequestLocalEdit forwards its three strings to Handler
 * and does nothing when no handler is set. Handler exceptions are written to the offline log
 * rather than passed back to the page.
 */
using System;
using System.Runtime.InteropServices;

namespace SyraBex.Shared.Offline {
    // 云端编辑器页「本地编辑」菜单的窄桥（宿主对象 poLocalEdit，见 LocalEditMenuScript）：
    // 页面交出 chartId / 标题 / 类型，由 Handler 就地转本地编辑（OfflineEditorHost.BeginCloudToLocal）。
    // 客户端刻意不挂插件主桥 bridge：挂上去有可能被站点的特性探测带进插件分支，所以单给这一个方法。
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LocalEditBridge
    {
        [ComVisible(false)]
        public Action<string, string, string> Handler { get; set; }

        public void RequestLocalEdit(string chartId, string title, string kind)
        {
            try { Handler?.Invoke(chartId, title, kind); }
            catch (Exception ex) { OfflineLog.Write("本地编辑请求处理失败 " + ex); }
        }
    }
}
