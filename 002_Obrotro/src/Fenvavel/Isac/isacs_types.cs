using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.Isac
{
    // The native session library's status codes and the structs passed to and from it. Layouts are
    // sequential and must match libisacs byte for byte: strings are char*, bool is a 4-byte int,
    // enums are int, byte arrays are inline buffers.

    public enum CTX_STATUS : int
    {
        CTXSTATUS_SUCCESS = 0,
        CTXSTATUS_UNSUCCESSFUL = 1,
        CTXSTATUS_NOT_FOUND = 2,
        CTXSTATUS_INVALID_PARAMETER = 3,
        CTXSTATUS_WINSTA_NO_SERVER = 4
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ISAC_STACK_CAPS
    {
        public uint supported_protocols;
        public string stack_version;
        public uint stack_capabilities;
        public uint stack_max_cred_sec_alg;
    }

    /// <summary>
    /// TicketCacheEnv is native memory of ticket_cache_env_size bytes that the caller frees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ISAC_USER_INFO
    {
        public int UID;
        public string SID;
        public uint ticket_cache_env_size;
        public IntPtr TicketCacheEnv;
    }

    /// <summary>
    /// 48 bytes with padding: the records of IsacEnumerateSessionsIdleTime are read with that stride.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ISAC_SESSION_IDLE_TIME
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 37)]
        public string session_key;
        public ulong last_input_time;
    }

    /// <summary>
    /// Connection details of the older validate callback, without a transaction id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ISAC_CONNECTION_DETAILS_PI
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] LaunchRefHash;
        public uint LaunchRefHashLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] TicketHash;
        public uint TicketHashLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16 * 37)]
        public byte[] SessionKeys;
        public uint SessionKeyCount;
        public string ClientAddress;
        public string ClientName;
        public string BrowserName;
        public string UserSid;
        public Obrotro.StackControlCallback.IP_ADDRESS_TYPE ClientAddressType;
        public Obrotro.StackControlCallback.PROTOCOL_TYPE Protocol;
        public uint ClientHardwareID;
        public uint RdsCalId;
    }

    /// <summary>
    /// The hashes are inline buffers with a separate length; SessionKeys holds SessionKeyCount
    /// keys in 37-byte slots.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ISAC_CONNECTION_DETAILS2
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] LaunchRefHash;
        public uint LaunchRefHashLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] TicketHash;
        public uint TicketHashLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16 * 37)]
        public byte[] SessionKeys;
        public uint SessionKeyCount;
        public string ClientAddress;
        public string ClientName;
        public string BrowserName;
        public string UserSid;
        public Obrotro.StackControlCallback.IP_ADDRESS_TYPE ClientAddressType;
        public Obrotro.StackControlCallback.PROTOCOL_TYPE Protocol;
        public uint ClientHardwareID;
        public uint RdsCalId;
        public string TransactionID;
    }

    /// <summary>
    /// EncryptedPassword is native memory of EncryptedPasswordLen bytes, handed over to the stack.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VALIDATION_RESULT3
    {
        public int EncryptedPasswordLen;
        public IntPtr EncryptedPassword;
        public string SessionKey;
        public string UserName;
        public string Domain;
        public string LicenseMessageTitle;
        public string LicenseMessage;
        public string BrokeredUserSid;
        public bool IsReconnect;
        public int CredSecAlgorithm;
        public int EncryptionLevel;
        public int ValidateResult;
        public int ConnectionMode;
        public bool IsSessionToLinger;
        public string CredentialsType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ISAC_IS_PUBLISHED_APP
    {
        public string BrowserName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ISAC_APP_LAUNCH_REF_INFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] LaunchRefHash;
        public uint LaunchRefHashLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] TicketHash;
        public uint TicketHashLength;
        public string BrowserName;
    }

    /// <summary>
    /// A string array (see StackControlCallback.MarshalStringArray) is Count NUL-terminated
    /// strings packed in a native block of Size bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct APP_LAUNCH_INFO
    {
        public long Encryption;
        public int ConfiguredFTAsSize;
        public int ConfiguredFTAsCount;
        public IntPtr ConfiguredFTAs;
        public string DisplayName;
        public string CommandLineExecutable;
        public string CommandLineArguments;
        public string WorkingDirectory;
        public string CpuPriorityLevel;
        public int AudioRequired;
        public int WaitForPrinterCreation;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct APP_LAUNCH_INFO2
    {
        public long Encryption;
        public int ConfiguredFTAsSize;
        public int ConfiguredFTAsCount;
        public IntPtr ConfiguredFTAs;
        public int AllowedUsersSize;
        public int AllowedUsersCount;
        public IntPtr AllowedUsers;
        public string DisplayName;
        public string CommandLineExecutable;
        public string CommandLineArguments;
        public string WorkingDirectory;
        public string CpuPriorityLevel;
        public int AudioRequired;
        public int WaitForPrinterCreation;
    }
}
