using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.BrokerAgent
{
    #region IClassFactory
    // IClassFactory
    //
    // To work around a limitation in .NET 2.0, we need to provide our own
    // implementation of the COM class factory interface, with the attribute
    // PreserveSig. This is because .NET 2.0 was built for WinXP/Win2K3 where
    // this was not needed. Windows 2008 and Vista are stricter in this regard.
    // See this connect topic for futher details:
    // http://connect.microsoft.com/VisualStudio/feedback/ViewFeedback.aspx
    // ?FeedbackID=359207&SiteID=210
    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as the int and throws no exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateInstance(
            IntPtr pUnkOuter,
            ref Guid riid,
            out IntPtr ppvObject);

        /// <summary>
        /// PreserveSig again. fLock is marshalled as a Win32 BOOL.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }
    #endregion
}
