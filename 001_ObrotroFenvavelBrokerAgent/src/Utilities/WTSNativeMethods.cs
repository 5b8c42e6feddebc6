/*
 * Declares wtsapi32 imports and size constants for listing Terminal Services sessions and querying
 * per-session data. The enumerate and query calls return nonzero on success and fill a native
 * buffer pointer that the caller must release with WTSFreeMemory. Because SetLastError is set,
 * Marshal.GetLastWin32Error gives the failure code.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    using System;
    using System.Runtime.InteropServices;

    public static class WtsNativeMethods
    {
        // Constants copied from Wtsapi32.h
        public const int WINSTATIONNAME_LENGTH = 32;

        public const int DOMAIN_LENGTH = 17;

        public const int USERNAME_LENGTH = 20;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSEnumerateSessions(IntPtr serverHandle,
            [MarshalAs(UnmanagedType.U4)] int reserved,
            [MarshalAs(UnmanagedType.U4)] int version,
            ref IntPtr sessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 count);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSQuerySessionInformation(
            IntPtr serverHandle,
            [MarshalAs(UnmanagedType.U4)] Int32 sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            ref IntPtr ppBuffer,
            [MarshalAs(UnmanagedType.U4)] ref Int32 bytesReturned);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern void WTSFreeMemory(IntPtr memoryHandle);

        /// <summary>
        /// IntPtr.Zero, passed as the server handle, addresses the local machine.
        /// </summary>
        public static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero; 
    }
}
