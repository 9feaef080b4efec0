// Microsoft.Office.Core 的替身（stand-in for office.dll，此处没有 Office）：命令栏（右键菜单）。
// CommandBar 接口由加载项自带（001_Properties/src/Microsoft/Office/Core/CommandBar.cs，嵌入互操作类型），本程序集不再定义；
// 与真 Office 交出的 COM 对象一样，CommandBars["Text"] 交出的对象可强转成该接口：它是一个透明代理，
// 对 CommandBar 接口的调用（Controls）由这里的菜单状态作答。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Microsoft.Office.Core
{
    public interface _IMsoOleAccDispObj { }

    public enum MsoControlType { msoControlButton = 1, msoControlPopup = 10 }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    /// <summary>
    /// Only the "Text" bar exists, and only string names are accepted; Office also accepts a
    /// numeric index and offers many more bars.
    /// </summary>
    public sealed class CommandBars
    {
        // Word 的文字右键菜单名为 "Text"
        readonly Dictionary<string, object> _bars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["Text"] = new CommandBarProxy().GetTransparentProxy()
        };

        /// <summary>按名称取命令栏；结果强转为 Microsoft.Office.Core.CommandBar 使用</summary>
        public object this[object Index] =>
            Index is string name && _bars.TryGetValue(name, out var bar) ? bar : throw new ArgumentException("No command bar named " + Index, nameof(Index));

        sealed class CommandBarProxy : RealProxy, IRemotingTypeInfo
        {
            readonly CommandBarControls _controls = new CommandBarControls();

            public CommandBarProxy() : base(typeof(_IMsoOleAccDispObj)) { }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o) =>
                fromType == typeof(_IMsoOleAccDispObj) || fromType.IsInterface && fromType.FullName == "Microsoft.Office.Core.CommandBar";

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                return call.MethodName == "get_Controls"
                    ? new ReturnMessage(_controls, null, 0, call.LogicalCallContext, call)
                    : new ReturnMessage(new MissingMemberException("CommandBar", call.MethodName), call);
            }
        }
    }

    public sealed class CommandBarControls : IEnumerable<CommandBarControl>
    {
        readonly List<CommandBarControl> _items = new List<CommandBarControl>();

        // 加一个按钮或子菜单（Type = msoControlPopup）；Before 为从 1 起的插入位置
        public CommandBarControl Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            // Id, Parameter and Temporary are ignored; in Office a nonzero Id adds that built-in
            // control.
            CommandBarControl c = Type is MsoControlType t && t == MsoControlType.msoControlPopup ? (CommandBarControl)new CommandBarPopup() : new CommandBarButton();
            c.Owner = this;
            if (Before is int b && b >= 1 && b <= _items.Count) _items.Insert(b - 1, c); else _items.Add(c);
            return c;
        }

        internal void Remove(CommandBarControl c) => _items.Remove(c);

        public IEnumerator<CommandBarControl> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CommandBarControl
    {
        internal CommandBarControls Owner;

        public string Caption { get; set; }
        public string Tag { get; set; }

        public void Delete(object Temporary = null) => Owner?.Remove(this);
    }

    public sealed class CommandBarButton : CommandBarControl
    {
        public event _CommandBarButtonEvents_ClickEventHandler Click;

        // 宿主用：相当于用户点了该菜单项
        public void Execute()
        {
            bool cancelDefault = false;
            Click?.Invoke(this, ref cancelDefault);
        }
    }

    public sealed class CommandBarPopup : CommandBarControl
    {
        public CommandBarControls Controls { get; } = new CommandBarControls();
    }
}
