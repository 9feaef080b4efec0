// VSTO 的替身（stand-in for Microsoft.Office.Tools，此处没有 VSTO）：加载项基类。
// 宿主经 IEntryPoint 驱动生命周期；GetHostItem 向构造时给的服务提供者要 IHostItemProvider 取宿主对象。
using System;
using Microsoft.Office.Core;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace Microsoft.Office.Tools
{
    public interface Factory
    {
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IHostItemProvider hostItemProvider, IServiceProvider serviceProvider, string primaryCookie, string identifier, object containerComponent);
        SmartTagCollection CreateSmartTagCollection(IHostItemProvider hostItemProvider, IServiceProvider serviceProvider, string primaryCookie, string identifier, object containerComponent);
    }

    public abstract class AddInBase : IEntryPoint
    {
        readonly IServiceProvider _services;
        IHostItemProvider _items;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _services = serviceProvider;
        }

        /// <summary>处于 BeginInit 与 EndInit 之间</summary>
        public bool IsInitializing { get; private set; }

        protected ICachedDataProvider DataHost { get; private set; }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        // 从服务提供者取得宿主对象来源与数据缓存（加载项宿主不提供缓存时 DataHost 为 null）
        protected virtual void Initialize()
        {
            _items = _services?.GetService(typeof(IHostItemProvider)) as IHostItemProvider;
            DataHost = _services?.GetService(typeof(ICachedDataProvider)) as ICachedDataProvider;
        }

        protected abstract void InitializeDataBindings();
        protected abstract void FinishInitialization();

        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        protected abstract IRibbonExtensibility CreateRibbonExtensibilityObject();

        // 运行时按接口 GUID 索取服务：IRibbonExtensibility 交给 CreateRibbonExtensibilityObject
        protected virtual object RequestService(Guid serviceGuid) =>
            serviceGuid == typeof(IRibbonExtensibility).GUID ? CreateRibbonExtensibilityObject() : null;

        protected T GetHostItem<T>(Type primaryType, string primaryCookie) => (T)GetHostObject(primaryType, primaryCookie);

        internal object GetHostObject(Type primaryType, string primaryCookie) =>
            (_items ?? throw new InvalidOperationException("Initialize has not run or the service provider offers no IHostItemProvider"))
                .GetHostObject(primaryType, primaryCookie);

        public void BeginInit() => IsInitializing = true;
        public void EndInit() => IsInitializing = false;

        void IEntryPoint.Initialize() => Initialize();
        void IEntryPoint.InitializeDataBindings() => InitializeDataBindings();
        void IEntryPoint.FinishInitialization() => FinishInitialization();
        void IEntryPoint.OnShutdown() => OnShutdown();
        object IEntryPoint.RequestService(Guid serviceGuid) => RequestService(serviceGuid);
    }
}
