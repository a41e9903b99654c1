/*
 * Declares an HTTP verb enum and interop types. These are sequential-layout input structs shaped
 * like the Windows keyboard, mouse and hardware input records, and a COM interface declaration for
 * QueryService.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Declared outside any namespace, so it is visible everywhere without a using.
/// </summary>
public enum HttpVerb
{
    GET, POST, PUT, DELETE
}

namespace Talremex.DataExtraction.Web
{
    [StructLayoutAttribute(LayoutKind.Sequential)]
    public struct HARDWAREINPUT
    {
        uint uMsg;
        UInt16 wParamL;
        UInt16 wParamH;
    }

    [StructLayoutAttribute(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public UInt16 wVk;
        public UInt16 wScan;
        public UInt32 dwFlags;
        public UInt32 time;
        public IntPtr dwExtraInfo;
    }

    [StructLayoutAttribute(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        int dx;
        int dy;
        UInt32 mouseData;
        UInt32 dwFlags;
        UInt32 time;
        IntPtr dwExtraInfo;
    }

    /// <summary>
    /// Inside this namespace, this name hides System.IServiceProvider.
    /// </summary>
    [ComImport, ComVisible(true),
    Guid("6D5140C1-7436-11CE-8034-00AA006009FA"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IServiceProvider
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing on failure.
        /// </summary>
        [PreserveSig]
        int QueryService(
            ref Guid guidService, 
            ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)]out object ppvObject);
    }
}
