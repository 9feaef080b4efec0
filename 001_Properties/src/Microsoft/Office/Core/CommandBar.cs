/*
 * Declares the Office CommandBar COM interface, exposing only its Controls collection. The Guid
 * and DispId values must match the Office type library for calls to bind.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [ComImport]
    [TypeIdentifier]
    [Guid("000C0304-0000-0000-C000-000000000046")]
    public interface CommandBar : _IMsoOleAccDispObj
    {
        [DispId(1610874883)]
        CommandBarControls Controls
        {
            [DispId(1610874883)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
