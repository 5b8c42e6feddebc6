/*
 * Declares the calls into one native shared library, loaded from a fixed absolute path, along with
 * the enums, structs and delegates their signatures use. The session and connection calls take an
 * opaque handle `ws` first and return CTX_STATUS. Their results come back through ref parameters
 * such as error_code and the port or rendezvous structs, which the marshaller copies in before the
 * call and back out after it. The IsacAgentServerSet*Callback imports hand managed delegates to
 * native code, which can then call back into them. Every import sets SetLastError, so errno is
 * saved right after each call and can be read with Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.Isac
{
    public static class NativeMethods
    {
        /// <summary>
        /// The path is absolute, so the loader does not search library directories for it. Every
        /// DllImport in the class names this one constant, so changing it moves them all.
        /// </summary>
        public const string Isac_Lib = "/opt/Obrotro/VDA/lib64/libisacs.so";

        /// <summary>
        /// Returns a raw int rather than CTX_STATUS and takes no handle.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern int CtxLogInit();

        /// <summary>
        /// No CharSet is set, so SessionKey is marshalled as ANSI, which on Unix means a
        /// null-terminated UTF-8 copy that lives only for the duration of the call. The same holds
        /// for every String parameter in this class.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacDisconnectSessionKey(
            [In] IntPtr ws,
            [In] String SessionKey);

        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacLogoffSessionKey(
            [In] IntPtr ws,
            [In] String SessionKey);

        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacCancelPrepareForConnection(
            [In] IntPtr ws,
            [In] String SessionKey);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacRestartVda(
            [In] IntPtr ws
            );


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern int IsacResetThreadNetworkResolverConf();


        /// <summary>
        /// Both values go across as 32-bit unsigned ints matched by position. Swapping
        /// stack_features and hash_crypt_method still compiles, but each value would land in the
        /// other's slot.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacSetStackFeatures(
          [In] IntPtr ws,
          [In] uint stack_features,
          [In] uint hash_crypt_method);


        /// <summary>
        /// stack_caps is [In, Out], so its current contents are copied to native memory and the
        /// filled struct is copied back on return.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacQueryStackCapabilities(
          [In] IntPtr ws,
          [In, Out] ref ISAC_STACK_CAPS stack_caps);

        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacGetUserInfo(
          [In] IntPtr ws,
          [In] String SessionKey,
          [In, Out] ref ISAC_USER_INFO userInfo);

        /// <summary>
        /// Arguments are matched by position, so their order and widths must mirror the native
        /// prototype exactly. A Boolean is marshalled by default as a 4-byte BOOL, where 0 means
        /// false. error_code and endpoint_details are copied back after the call whatever status is
        /// returned.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacPrepareForConnection(
          [In] IntPtr ws,
          [In] Obrotro.StackControlCallback.PROTOCOL_TYPE protocol_type,
          [In] String SessionKey,
          [In] Boolean is_reconnect,
          [In] UInt32 timeout,
          [In] String client_ip_addr,
          [In] Obrotro.StackControlCallback.IP_ADDRESS_TYPE address_type,
          [In, Out] ref int error_code,
          [In, Out] ref ProtocolIPPortDetails endpoint_details);

        /// <summary>
        /// Same as IsacPrepareForConnection, with one extra trailing ref struct that receives the
        /// UDP ports.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacPrepareForConnection2(
          [In] IntPtr ws,
          [In] Obrotro.StackControlCallback.PROTOCOL_TYPE protocol_type,
          [In] String SessionKey,
          [In] Boolean is_reconnect,
          [In] UInt32 timeout,
          [In] String client_ip_addr,
          [In] Obrotro.StackControlCallback.IP_ADDRESS_TYPE address_type,
          [In, Out] ref int error_code,
          [In, Out] ref ProtocolIPPortDetails endpoint_details,
          [In, Out] ref ProtocolUdpPortDetails endpoint_udp_details);

        /// <summary>
        /// Adds rendezvous_enabled after the UDP struct; it is written back as a 32-bit unsigned
        /// value.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacPrepareForConnection3(
          [In] IntPtr ws,
          [In] Obrotro.StackControlCallback.PROTOCOL_TYPE protocol_type,
          [In] String SessionKey,
          [In] Boolean is_reconnect,
          [In] UInt32 timeout,
          [In] String client_ip_addr,
          [In] Obrotro.StackControlCallback.IP_ADDRESS_TYPE address_type,
          [In, Out] ref int error_code,
          [In, Out] ref ProtocolIPPortDetails endpoint_details,
          [In, Out] ref ProtocolUdpPortDetails endpoint_udp_details,
          [In, Out] ref UInt32 rendezvous_enabled);

        /// <summary>
        /// transaction_id is inserted before error_code rather than appended at the end, so
        /// arguments must follow this declaration and not the order of version 3.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacPrepareForConnection4(
          [In] IntPtr ws,
          [In] Obrotro.StackControlCallback.PROTOCOL_TYPE protocol_type,
          [In] String SessionKey,
          [In] Boolean is_reconnect,
          [In] UInt32 timeout,
          [In] String client_ip_addr,
          [In] Obrotro.StackControlCallback.IP_ADDRESS_TYPE address_type,
          [In] string transaction_id,
          [In, Out] ref int error_code,
          [In, Out] ref ProtocolIPPortDetails endpoint_details,
          [In, Out] ref ProtocolUdpPortDetails endpoint_udp_details,
          [In, Out] ref UInt32 rendezvous_enabled);

        /// <summary>
        /// Here protocol is a plain int, not the PROTOCOL_TYPE enum the prepare calls use. port is
        /// a 16-bit ushort, so no value above 65535 can be passed.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacRendezvousRequest(
          [In] IntPtr ws,
          [In] int protocol,
          [In] String token,
          [In] String fqdn,
          [In] ushort port,
          [In, Out] ref int error_code,
          [In, Out] ref RendezvousDetails rendezvousDetails);

        /// <summary>
        /// Adds transaction_id and then rendezvousVersion, in that order, between port and
        /// error_code.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacRendezvousRequest2(
          [In] IntPtr ws,
          [In] int protocol,
          [In] String token,
          [In] String fqdn,
          [In] ushort port,
          [In] string transaction_id,
          [In] int rendezvousVersion,
          [In, Out] ref int error_code,
          [In, Out] ref RendezvousDetails rendezvousDetails);


        /// <summary>
        /// sessionkeys comes back as a raw IntPtr. The marshaller copies only the pointer value, so
        /// the caller must read the entries behind it with Marshal helpers, using count as the
        /// number of entries.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacEnumerateSessions(
          [In] IntPtr ws,
          [In, Out] ref UInt32 count,
          [In, Out] ref IntPtr sessionkeys);

        /// <summary>
        /// Follows the same in/out pattern as IsacEnumerateSessions and returns a raw pointer to
        /// idle-time entries.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacEnumerateSessionsIdleTime(
          [In] IntPtr ws,
          [In, Out] ref UInt32 count,
          [In, Out] ref IntPtr sessionsIdleTime);


        /// <summary>
        /// style and timeout go across as 32-bit unsigned values and wait as a 4-byte BOOL.
        /// popup_result is copied back as a 32-bit int, so a number outside the declared
        /// POPUP_RESULT members arrives as an undefined enum value rather than raising an error.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern CTX_STATUS IsacMsgToSession(
          [In] IntPtr ws,
          [In] String SessionKey,
          [In] String title,
          [In] String message,
          [In] UInt32 style,
          [In] UInt32 timeout,
          [In] Boolean wait,
          [In, Out] ref POPUP_RESULT popup_result);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern int IsacAgentServerCreateServerTap();


        /// <summary>
        /// Returns void, so no status comes back. The errno saved through SetLastError is the only
        /// result this declaration exposes.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentThreadAcceptServerTap(int fd);


        /// <summary>
        /// The marshaller builds a native function pointer for fn that stays valid only while the
        /// delegate object is alive. The caller must hold a reference to the delegate for as long
        /// as native code may invoke it, or the garbage collector can reclaim it. This applies to
        /// every setter below.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetValidateConnection3Callback(validate_connection3_callback fn);


        /// <summary>
        /// Same registration pattern as the version 3 setter, except that the delegate receives
        /// ISAC_CONNECTION_DETAILS2.
        /// </summary>
        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetValidateConnection4Callback(validate_connection4_callback fn);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetServiceShutdownCallback(service_shutdown_callback fn);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetIsPublishedAppCallback(is_published_app_callback fn);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetIsPublishedApp2Callback(is_published_app2_callback fn);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetNotifySessionEventCallback(notify_session_event_callback fn);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetNotifyConnectEventCallback(notify_connect_event_callback fn);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetNotifyAppEventCallback(notify_app_event_callback fn);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetNotifyListenerStateChangeCallback(notify_listener_state_change_callback fn);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetGetAppLaunchInfoCallback(get_app_launch_info_callback fn);


        [DllImport(Isac_Lib, SetLastError = true)]
        public static extern void IsacAgentServerSetGetAppLaunchInfo2Callback(get_app_launch_info2_callback fn);
    }


    // Legacy CBP result to SC Desktop RendezvousDetails
    public enum RendezvousResult : int
    {
        /// <summary>
        /// Failed takes the value 1 by implicit numbering, the same number as
        /// FailedRendezvousResult in the CBPTypes enum of the same name.
        /// </summary>
        Success = 0,
        Failed
    };


    //SC Desktop IStackControl
    public enum POPUP_RESULT : int
    {
        /// <summary>
        /// The members after OK take 1 through 10 implicitly, in order. Inserting a member shifts
        /// every later value, so the codes would no longer line up with the numbers native code
        /// writes into popup_result.
        /// </summary>
        POPUP_RESULT_OK = 0,
        POPUP_RESULT_NONE,
        POPUP_RESULT_TIMEOUT,
        POPUP_RESULT_CANCEL,
        POPUP_RESULT_YES,
        POPUP_RESULT_NO,
        POPUP_RESULT_APPLY,
        POPUP_RESULT_REJECT,
        POPUP_RESULT_CLOSE,
        POPUP_RESULT_OTHER,
        POPUP_RESULT_UNKNOWN
    };

    // Legacy CBP result to SC Desktop ProtocolIPPortDetails
    [StructLayout(LayoutKind.Sequential)]
    public struct ProtocolIPPortDetails
    {
        /// <summary>
        /// Sequential layout means field order must mirror the native struct. Each port is forced
        /// into a 4-byte unsigned slot.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint IcaRdpPort;
        [MarshalAs(UnmanagedType.U4)]
        public uint CgpPort;
        [MarshalAs(UnmanagedType.U4)]
        public uint SslPort;
        [MarshalAs(UnmanagedType.U4)]
        public uint Html5Port;
        /// <summary>
        /// ByValTStr embeds a fixed 255-character buffer inline that includes the terminator. At
        /// most 254 characters fit, and a longer string is truncated when marshalled to native
        /// code.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string IpAddress;
        /// <summary>
        /// The enum is marshalled as a 4-byte unsigned value whatever its declared base type.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public Obrotro.StackControlCallback.IP_ADDRESS_TYPE IpAddressType;
    }

    //SC Desktop IStackControl
    [StructLayout(LayoutKind.Sequential)]
    public struct ProtocolUdpPortDetails
    {
        [MarshalAs(UnmanagedType.U4)]
        public uint UdpIcaPort;
        [MarshalAs(UnmanagedType.U4)]
        public uint UdpCgpPort;
        [MarshalAs(UnmanagedType.U4)]
        public uint UdpDtlsPort;
        [MarshalAs(UnmanagedType.U4)]
        public uint UdpHtml5Port;
        /// <summary>
        /// Marshalled as a 4-byte unsigned value, so the native field must have the same width and
        /// sit at the same position.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public Obrotro.StackControlService.HDX_OVER_UDP HdxOverUdp;
    }

    // Legacy CBP result to SC Desktop RendezvousDetails
    [StructLayout(LayoutKind.Sequential)]
    public struct RendezvousDetails
    {
        [MarshalAs(UnmanagedType.U4)]
        public uint Status;
    }

    /// <summary>
    /// The details struct is passed by value, so the handler receives a copy and changes made to it
    /// do not reach native code.
    /// </summary>
    public delegate VALIDATION_RESULT3 validate_connection3_callback(ISAC_CONNECTION_DETAILS_PI details);

    public delegate VALIDATION_RESULT3 validate_connection4_callback(ISAC_CONNECTION_DETAILS2 details);

    public delegate void service_shutdown_callback();

    /// <summary>
    /// Hands a raw int back to native code, not a bool or an enum.
    /// </summary>
    public delegate int is_published_app_callback(ISAC_IS_PUBLISHED_APP isPublishedApp);

    public delegate int is_published_app2_callback(ISAC_APP_LAUNCH_REF_INFO appInfo);

    /// <summary>
    /// sessionKeyStr is copied from the native string into a managed string, so it stays valid
    /// after the callback returns.
    /// </summary>
    public delegate void notify_session_event_callback(String sessionKeyStr, Obrotro.StackControlCallback.SESSION_EVENT sessionEvent, Obrotro.StackControlCallback.SESSION_EVENT_REASON sessionReasonCode, int rdsCalId);

    public delegate void notify_connect_event_callback(Obrotro.StackControlCallback.PROTOCOL_TYPE protocolType);

    public delegate void notify_app_event_callback(String sessionKeyStr, Obrotro.StackControlCallback.AppEvent appEvent, String browserName);

    public delegate void notify_listener_state_change_callback(Obrotro.StackControlCallback.ListenerState listenerState, Obrotro.StackControlCallback.PROTOCOL_TYPE protocolType);

    /// <summary>
    /// APP_LAUNCH_INFO is returned by value, so the marshaller copies the struct back to the native
    /// caller when the delegate returns.
    /// </summary>
    public delegate APP_LAUNCH_INFO get_app_launch_info_callback(String browserName);


    public delegate APP_LAUNCH_INFO2 get_app_launch_info2_callback(String browserName);
}
