namespace Obrotro.StackControlCallback
{
    #region Protocol port structures

    // The consumer of this structure is Obrotro Brokering Protocol Listener. No information should be added to this
    // structure unless they are visible to the CBP Listener.
    public class ProtocolUdpPortDetails
    {
        /// <summary>
        /// Port fields are unsigned, so a negative port cannot be represented; a value of zero is
        /// passed through as-is and is not checked here.
        /// </summary>
        public uint UdpIcaPort { get; set; } // UDP ICA primary port

        public uint UdpCgpPort { get; set; } // UDP CGP primary port

        public uint UdpDtlsPort { get; set; }	// UDP DTLS primary port

        public uint UdpHtml5Port { set; get; }	// UDP HTML5 primary port

        public uint Reserved1 { set; get; }	// Reserved for future use

        public uint Reserved2 { set; get; }	// Reserved for future use

        public HDX_OVER_UDP HdxOverUdp { set; get; }	// Supported udp for HDx over UDP?
    }

    public class ProtocolIPPortDetails
    {
        /// <summary>
        /// A single field covers both ICA and RDP, so setting one protocol's port always sets the
        /// other's as well.
        /// </summary>
        public uint IcaRdpPort { get; set; } // ICA and RDP share the same port as per spec

        public uint CgpPort { get; set; } // CGP

        public uint SslPort { get; set; } // SSL

        public uint Html5Port { get; set; } // Port used for html5 protocol

        public uint Reserved1 { set; get; }	// Reserved for future use

        public uint Reserved2 { set; get; }	// Reserved for future use

        /// <summary>
        /// Kept as text and read together with IpAddressType, so the two must be set as a pair for
        /// the address to be interpreted correctly.
        /// </summary>
        public string IpAddress { set; get; } // IP Address

        public IP_ADDRESS_TYPE IpAddressType { set; get; } // IP Address type
    }

    /// <summary>
    /// Launch details without user restrictions or flags; AppLaunchInfo2 repeats every field and
    /// adds AllowedUsers and Flags, so a change to a shared field must be made in both classes.
    /// </summary>
    public class AppLaunchInfo
    {
        /// <summary>
        /// Held as a long flag rather than a bool; keep the width unchanged so both sides of the
        /// contract still agree on it.
        /// </summary>
        public long Encryption { set; get; } //Obrotro encryption is enabled or not

        public string[] ConfiguredFTAs { set; get; } //Configuration for associate with Users File Type Association

        public string DisplayName { set; get; } //Application Display Name

        public string CommandLineExecutable { set; get; } //Application Executable

        public string CommandLineArguments { set; get; } //Application Launch arguments

        public string WorkingDirectory { set; get; } //Application Launch working directory

        public string CpuPriorityLevel { set; get; } //Application Cpu priority

        public int AudioRequired { set; get; } //Audio enabled or not

        /// <summary>
        /// Stored as an int flag, not a bool, so any nonzero value must be expected by readers
        /// rather than only 1.
        /// </summary>
        public int WaitForPrinterCreation { set; get; }	//Set 1 if auto client creation is specified for use
    }

    public class AppLaunchInfo2
    {
        public long Encryption { set; get; }			//Obrotro encryption is enabled or not

        public string[] ConfiguredFTAs { set; get; }	//Configuration for associate with Users File Type Association

        public string[] AllowedUsers { set; get; }		//Allowed users

        public string DisplayName { set; get; }			//Application Display Name

        public string CommandLineExecutable { set; get; }	//Application Executable

        public string CommandLineArguments { set; get; }	//Application Launch arguments

        public string WorkingDirectory { set; get; }	//Application Launch working directory

        public string CpuPriorityLevel { set; get; }	//Application Cpu priority

        public int AudioRequired { set; get; }			//Audio enabled or not

        public int WaitForPrinterCreation { set; get; }	//Set 1 if auto client creation is specified for use

        /// <summary>
        /// Only present in the second version; consumers of the first version never see these
        /// flags.
        /// </summary>
        public APPLICATION_FLAGS Flags { set; get; }	// Applicationflags
    }

    #endregion

    // *****************************************************************************************
    // Connection structures

    public class ConnectionDetails
    {
        /// <summary>
        /// A public field alongside an auto-property of the same name in a different case; the two
        /// are separate storage, so writing one never updates the other.
        /// </summary>
        public byte[] launchRefHash;
        public byte[] LaunchRefHash { get; set; }

        /// <summary>
        /// As with launchRefHash, this field and the TicketHash property hold independent values.
        /// </summary>
        public byte[] ticketHash;
        public byte[] TicketHash { get; set; }

        // User desktop sessionkeys.
        public string[] SessionKeys { get; set; }

        public string ClientAddress { get; set; }

        public string ClientName { get; set; }

        public string BrowserName { get; set; }

        public string UserSid { get; set; }

        public IP_ADDRESS_TYPE ClientAddressType { get; set; }

        public PROTOCOL_TYPE Protocol { get; set; }

        /// <summary>
        /// Held as an int; a hardware identifier that exceeds the int range cannot be carried here.
        /// </summary>
        public int ClientHardwareID { get; set; }

        public int RdsCalId { get; set; }

    }

    /// <summary>
    /// Same as ConnectionDetails plus CasTransactionID; shared fields must be kept in step across
    /// both versions.
    /// </summary>
    public class ConnectionDetails2
    {
        /// <summary>
        /// A field and a property with the same name in different case; they are not linked to each
        /// other.
        /// </summary>
        public byte[] launchRefHash;
        public byte[] LaunchRefHash { get; set; }

        public byte[] ticketHash;
        public byte[] TicketHash { get; set; }

        // User desktop sessionkeys.
        public string[] SessionKeys { get; set; }

        public string ClientAddress { get; set; }

        public string ClientName { get; set; }

        public string BrowserName { get; set; }

        public string UserSid { get; set; }

        public IP_ADDRESS_TYPE ClientAddressType { get; set; }

        public PROTOCOL_TYPE Protocol { get; set; }

        public int ClientHardwareID { get; set; }

        public int RdsCalId { get; set; }

        /// <summary>
        /// The only addition over ConnectionDetails.
        /// </summary>
        public string CasTransactionID { get; set; }
    }

    public class AppLaunchRefInfo
    {
        public byte[] LaunchRefHash { get; set; }

        public byte[] TicketHash { get; set; }

        public string BrowserName { get; set; }
    }

    public class ValidationResult
    {
        /// <summary>
        /// Kept as raw bytes; this contract neither parses nor checks the length.
        /// </summary>
        public byte[] RdsCal { get; set; } // RDS CALs for MS RDP support

        /// <summary>
        /// Holds an encrypted password; this type does not decrypt it, so whoever receives it needs
        /// the matching key.
        /// </summary>
        public byte[] EncryptedPassword { get; set; }
        public System.Guid SessionKey { get; set; } // A GUID for session reliability

        public string UserName { get; set; }
        public string Domain { get; set; }

        public string LicenseMessageTitle { get; set; } // A title for license message box, unicode
        public string LicenseMessage { get; set; } // A message for license expiry, unicode

        public string BrokeredUserSid { get; set; }

        /// <summary>
        /// A short used as a flag (0 or nonzero) instead of a bool, matching the wire shape
        /// expected by the other side.
        /// </summary>
        public short IsReconnect { get; set; } // Is this a reconnect (vs new) connection

        public LICENSE_RESULT LicenseResult { get; set; }
        public ENCRYPTION_LEVEL EncryptionLevel { get; set; }
    }

    /// <summary>
    /// Version two drops LicenseResult and adds CredSecAlgorithm, ValidateResult, ConnectionMode
    /// and IsSessionToLinger; it is not a superset of ValidationResult.
    /// </summary>
    public class ValidationResult2
    {
        public byte[] RdsCal { get; set; } // RDS CALs for MS RDP support

        public byte[] EncryptedPassword { get; set; }

        public System.Guid SessionKey { get; set; } // A GUID for session reliability

        public string UserName { get; set; }

        public string Domain { get; set; }

        public string LicenseMessageTitle { get; set; } // A title for license message box, unicode

        public string LicenseMessage { get; set; } // A message for license expiry, unicode

        public string BrokeredUserSid { get; set; }

        public short IsReconnect { get; set; } // Is this a reconnect (vs new) connection

        public int CredSecAlgorithm { get; set; }

        public ENCRYPTION_LEVEL EncryptionLevel { get; set; }

        public VALIDATE_RESULT ValidateResult { get; set; }

        public CONNECTION_MODE ConnectionMode { get; set; }

        public short IsSessionToLinger { get; set; }
    }

    /// <summary>
    /// Identical to ValidationResult2 apart from the extra CredentialsType.
    /// </summary>
    public class ValidationResult3
    {
        public byte[] RdsCal { get; set; } // RDS CALs for MS RDP support

        public byte[] EncryptedPassword { get; set; }

        public System.Guid SessionKey { get; set; } // A GUID for session reliability

        public string UserName { get; set; }

        public string Domain { get; set; }

        public string LicenseMessageTitle { get; set; } // A title for license message box, unicode

        public string LicenseMessage { get; set; } // A message for license expiry, unicode

        public string BrokeredUserSid { get; set; }

        public short IsReconnect { get; set; } // Is this a reconnect (vs new) connection

        public int CredSecAlgorithm { get; set; }

        public ENCRYPTION_LEVEL EncryptionLevel { get; set; }

        public VALIDATE_RESULT ValidateResult { get; set; }

        public CONNECTION_MODE ConnectionMode { get; set; }

        public short IsSessionToLinger { get; set; }

        public string CredentialsType { get; set; }
    }


    public class RSApp
    { 
        /// <summary>
        /// The long fields act as on/off flags in the same style as Encryption in AppLaunchInfo.
        /// </summary>
        public long AddtoStartMenu { get; set; }
        public long AddToClientDesktop { get; set; }
        public long UseArbitraryParameters { get; set; }

        public byte[] Icon { get; set; }

        public string[] ConfiguredFTAs { get; set; }            // Configuration for associate with Users File Type Association
        public string DisplayName { get; set; }
        public string BrowserName { get; set; }
        public string Description { get; set; }
        public string CommandLineExecutable { get; set; }
        public string CommandLineArguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string StartMenuFolder { get; set; }
    };

    /// <summary>
    /// All fields are opaque byte arrays; this type carries them without interpreting them.
    /// </summary>
    public class ConnectionLeaseDetails
    {
        public byte[] UserId { get; set; }
        public byte[] AppId { get; set; }
        public byte[] CpfToken { get; set; }
        public byte[] ConnectionLease { get; set; }
    }


    public class SessionResult
    {
        /// <summary>
        /// Return wrapped up result list
        /// </summary>
        public byte[] result { get; set; }
    }
}
