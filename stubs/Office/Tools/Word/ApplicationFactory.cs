// VSTO 的替身（stand-in for Microsoft.Office.Tools.Word，此处没有 VSTO）：Word 加载项的工厂，宿主 new ApplicationFactory() 交给 ThisAddIn 构造函数。
using System;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace Microsoft.Office.Tools.Word
{
    /// <summary>
    /// Word's VSTO ApplicationFactory also offers GetVstoObject and HasVstoObject; only the two
    /// Factory methods exist here.
    /// </summary>
    public class ApplicationFactory : Factory
    {
        // containerComponent 为加载项本身：不指定窗口的窗格归入其宿主 Word 的活动窗口
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IHostItemProvider hostItemProvider, IServiceProvider serviceProvider, string primaryCookie, string identifier, object containerComponent) =>
            new CustomTaskPaneCollection(() =>
                ((containerComponent as AddInBase)?.GetHostObject(typeof(Microsoft.Office.Interop.Word.Application), "Application") as Microsoft.Office.Interop.Word.Application)?.ActiveWindow);

        public SmartTagCollection CreateSmartTagCollection(IHostItemProvider hostItemProvider, IServiceProvider serviceProvider, string primaryCookie, string identifier, object containerComponent) =>
            new SmartTagCollection();
    }
}
