/*
 * Managed copies of the wtsapi32 session structures and constants that session monitoring reads.
 * Sequential layout with the ANSI character set makes each struct follow the native ANSI field
 * order and string widths. Reordering, dropping or resizing a field therefore shifts every later
 * field in the marshalled data.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    using System;
    using System.Runtime.InteropServices;

    // The wtsapi32 types that SessionMonitoring reads (Wtsapi32.h, ANSI forms), with the members it uses.

    /// <summary>WTS_CONNECTSTATE_CLASS: connection state of a session.</summary>
    public enum WTS_CONNECTSTATE_CLASS
    {
        /// <summary>
        /// These values must equal the native enum numbers because State fields are copied straight
        /// from native memory. A state other than these two still arrives, as an unnamed value.
        /// </summary>
        WTSActive = 0,
        WTSDisconnected = 4
    }

    /// <summary>WTS_INFO_CLASS: the kind of information WTSQuerySessionInformation returns.</summary>
    public enum WTS_INFO_CLASS
    {
        WTSSessionInfo = 24
    }

    /// <summary>WTS_SESSION_INFO, one element of the WTSEnumerateSessions array.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct WTS_SESSION_INFO
    {
        public Int32 SessionID;

        [MarshalAs(UnmanagedType.LPStr)]
        public string pWinStationName;

        public WTS_CONNECTSTATE_CLASS State;
    }

    /// <summary>LARGE_INTEGER.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LARGE_INTEGER
    {
        public long QuadPart;
    }

    /// <summary>WTSINFO (WTSSessionInfo).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct WTSINFO
    {
        public WTS_CONNECTSTATE_CLASS State;
        public Int32 SessionId;
        public Int32 IncomingBytes;
        public Int32 OutgoingBytes;
        public Int32 IncomingFrames;
        public Int32 OutgoingFrames;
        public Int32 IncomingCompressedBytes;
        public Int32 OutgoingCompressedBytes;

        /// <summary>
        /// ByValTStr reads a fixed inline char array of SizeConst bytes. UserName's size is one
        /// larger than USERNAME_LENGTH.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WtsNativeMethods.WINSTATIONNAME_LENGTH)]
        public string WinStationName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WtsNativeMethods.DOMAIN_LENGTH)]
        public string Domain;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WtsNativeMethods.USERNAME_LENGTH + 1)]
        public string UserName;

        public LARGE_INTEGER ConnectTime;
        public LARGE_INTEGER DisconnectTime;
        public LARGE_INTEGER LastInputTime;
        public LARGE_INTEGER LogonTime;
        public LARGE_INTEGER CurrentTime;
    }
}
