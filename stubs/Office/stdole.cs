// stdole 的替身（stand-in for stdole.dll，此处没有 OLE 自动化类型库）：功能区图标用的图片接口，GUID 同真 IPictureDisp。
using System.Runtime.InteropServices;

namespace stdole
{
    [ComImport]
    [Guid("7BF80981-BF32-101A-8BBB-00AA00300CAB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPictureDisp { }
}
