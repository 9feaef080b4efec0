// VSTO 运行时的替身（stand-in for Microsoft.VisualStudio.Tools.Applications.Runtime，此处没有 VSTO）。
// 宿主（examples/WordHost、测试）代替 VSTO：new ThisAddIn(new ApplicationFactory(), new HostItemProvider(app))，
// 再经 IEntryPoint 依次调用 Initialize、InitializeDataBindings、FinishInitialization，用 RequestService 取功能区，最后 OnShutdown。
using System;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { Index = index; }

        public int Index { get; }
    }

    /// <summary>按类型与 cookie 交出宿主对象（如 "Application"）</summary>
    public interface IHostItemProvider
    {
        object GetHostObject(Type primaryType, string primaryCookie);
    }

    /// <summary>文档级数据缓存；加载项的宿主通常不提供（此时 AddInBase.DataHost 为 null）</summary>
    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object component);
        void StartCaching(object component, string memberName);
        void StopCaching(object component, string memberName);
        bool IsCached(object component, string memberName);
        bool NeedsFill(object component, string memberName);
    }

    /// <summary>运行时驱动加载项生命周期、索取服务（如 IRibbonExtensibility）的入口</summary>
    public interface IEntryPoint
    {
        void Initialize();
        void InitializeDataBindings();
        void FinishInitialization();
        void OnShutdown();
        object RequestService(Guid serviceGuid);
    }

    /// <summary>替身附加：宿主交给加载项构造函数的服务提供者，只提供 IHostItemProvider，cookie "Application" 对应给定的应用对象</summary>
    public sealed class HostItemProvider : IServiceProvider, IHostItemProvider
    {
        readonly object _application;

        public HostItemProvider(object application) { _application = application; }

        public object GetService(Type serviceType) => serviceType == typeof(IHostItemProvider) ? this : null;

        public object GetHostObject(Type primaryType, string primaryCookie) =>
            primaryCookie == "Application" && primaryType.IsInstanceOfType(_application)
                ? _application
                : throw new ArgumentException("No host object " + primaryCookie + " of type " + primaryType);
    }
}
