// 示例：替 Word 与 VSTO 做宿主的那一份——在替身 Word（一个文档）里启动 SyraBex Word 加载项，
// 取功能区、触发 OnLoad，按命令行给的按钮 id 逐个点击（OnAction），最后打印文档正文与内嵌图片。
using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Word;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Word = Microsoft.Office.Interop.Word;

namespace WordHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // ActiveDocument is read at the end, so this Word must already hold a document.
            var word = new Word.Application();

            // 如 VSTO：构造加载项，再 Initialize → InitializeDataBindings → FinishInitialization（InternalStartup 与 Startup 事件）
            IEntryPoint addin = new SyraBex.ThisAddIn(new ApplicationFactory(), new HostItemProvider(word));
            addin.Initialize();
            addin.InitializeDataBindings();
            addin.FinishInitialization();

            // 如 Office：取功能区与其 XML，回调按 XML 里写的方法名调用
            var ribbon = (IRibbonExtensibility)addin.RequestService(typeof(IRibbonExtensibility).GUID);
            // The document ribbon id is requested, and the root's onLoad attribute names the
            // method that receives the IRibbonUI.
            var ui = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Word.Document"));
            Call(ribbon, (string)ui.Root.Attribute("onLoad"), new RibbonUI());
            foreach (string id in args)
            {
                // Only an element with both a matching id and an onAction attribute counts, so a
                // group or label with that id is skipped.
                var button = ui.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == id && e.Attribute("onAction") != null);
                // An unknown id is reported on stderr, and the remaining ids still run.
                if (button == null) { Console.Error.WriteLine("功能区上没有按钮 " + id); continue; }
                Call(ribbon, (string)button.Attribute("onAction"), new RibbonControl(id));
                Pump(TimeSpan.FromSeconds(2));   // Word 的消息循环：让按钮打开的窗口与异步任务跑起来
            }

            var doc = word.ActiveDocument;
            // Word ends paragraphs with \r, so the trailing one is dropped and the rest become
            // platform newlines.
            Console.WriteLine("正文：" + doc.Content.Text.TrimEnd('\r').Replace("\r", Environment.NewLine));
            int n = 0;
            foreach (var shape in doc.InlineShapes)
                Console.WriteLine($"图片 {++n}：{shape.Type} {shape.AlternativeText}");
            addin.OnShutdown();
        }

        /// <summary>
        /// The callback is found by name on the ribbon's runtime type. A missing name makes
        /// GetMethod return null, and Invoke then throws a NullReferenceException.
        /// </summary>
        static void Call(object ribbon, string callback, object arg) =>
            ribbon.GetType().GetMethod(callback).Invoke(ribbon, new[] { arg });

        static void Pump(TimeSpan span)
        {
            // DoEvents runs every 20 ms until the span ends, so queued window messages and
            // UI-thread continuations get processed.
            for (var end = DateTime.Now + span; DateTime.Now < end; Thread.Sleep(20))
                System.Windows.Forms.Application.DoEvents();
        }

        // 这里没有画出来的功能区：失效通知无需重画
        sealed class RibbonUI : IRibbonUI
        {
            public void Invalidate() { }
            public void InvalidateControl(string ControlID) { }
        }

        sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; }
        }
    }
}
