/*
 * Defines the data contracts that the launch service exchanges over WCF: request objects for
 * preparing, logging off, disconnecting and messaging a session, the reply with its ports, the
 * fault, notification entries and audit records, plus the enums they carry. All but Message and
 * MessageStyle share the one namespace held by Constants. Members marked EmitDefaultValue = false
 * are left out of the XML when they hold their default, so the receiver rebuilds that default.
 * Classes implementing IExtensibleDataObject hold unknown incoming elements in ExtensionData and
 * write them back out when re-serialized.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Skylight
{
    /// <summary>
    /// Declared const because attribute arguments must be compile-time constants; changing the
    /// value renames the XML namespace of every contract and fault that uses it, so both ends must
    /// change together.
    /// </summary>
    static internal class Constants
    {
        internal const string SkylightLaunchNamespace = "http://Obrotro.Fenvavel.SkylightLaunch";
    }

    #region SkylightLaunch Types

    /// <summary>
    /// Data contract enums travel by member name, and only members marked EnumMember can be
    /// serialized; a Reason cast from any number but 0 fails to serialize, since InvalidArgument is
    /// the sole member.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public enum ErrorType
    {
        [EnumMember]
        InvalidArgument = 0,
    };

    /// <summary>
    /// Detail payload of the typed faults declared on ISkylightLaunch; a fresh instance carries
    /// Reason InvalidArgument and a null Message.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightFault : IExtensibleDataObject
    {
        private ExtensionDataObject extData;
        private ErrorType reason;
        private string message;

        /// <summary>
        /// Filled by the serializer with elements this contract does not declare, so an instance
        /// passed on keeps them; the same holds for each ExtensionData property in this file.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        /// <summary>
        /// Always written, even at InvalidArgument, because only members with EmitDefaultValue =
        /// false are skipped at their default.
        /// </summary>
        [DataMember]
        public ErrorType Reason
        {
            get { return reason; }
            set { reason = value; }
        }

        [DataMember]
        public string Message
        {
            get { return message; }
            set { message = value; }
        }
    };

    /// <summary>
    /// Invalid is 0, so a field of this type that was never set reads as Invalid rather than App or
    /// Desktop.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public enum AppDesktopResourceType
    {
        [EnumMember]
        Invalid = 0,

        [EnumMember]
        App = 1,

        [EnumMember]
        Desktop = 2
    }

    /// <summary>
    /// Describes the resource to launch; it reaches the service through
    /// SkylightPrepareAppRequest.ResourceDetails.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightResourceDetails : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string BrowserName { get; set; }

        /// <summary>
        /// A plain string, so the serializer passes any text through unchecked.
        /// </summary>
        [DataMember]
        public string ResourceType { get; set; }

        /// <summary>
        /// Omitted when null, and an absent element deserializes as null, so receivers must cope
        /// with no app details.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public SkylightAppDetails AppDetails { get; set; }
    }

    /// <summary>
    /// Launch settings for one application. Members without EmitDefaultValue = false are always
    /// written, so false booleans, a zero Encryption and null strings or lists still appear, the
    /// nulls as nil elements.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightAppDetails : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public bool AudioRequired { get; set; }

        [DataMember]
        public int Encryption { get; set; }

        [DataMember]
        public bool WaitForPrinterCreation { get; set; }

        [DataMember]
        public string CommandLineExecutable { get; set; }

        /// <summary>
        /// CommandLineArguments and WorkingDirectory are dropped when null, unlike
        /// CommandLineExecutable, which is always written.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string CommandLineArguments { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string WorkingDirectory { get; set; }

        [DataMember]
        public string CpuPriorityLevel { get; set; }

        /// <summary>
        /// Left out only when null; an empty list is still written as an empty collection.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IList<SkylightConfiguredFta> ConfiguredFtaList { get; set; }

        [DataMember]
        public IList<string> AllowedUsers { get; set; }
    }

    /// <summary>
    /// One entry of ConfiguredFtaList, pairing an Extension with its Handler, OpenArguments,
    /// Description and MimeType. DataMember sits on the properties rather than the m_ fields, so
    /// the property names set the element names.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightConfiguredFta : IExtensibleDataObject
    {
        private ExtensionDataObject m_ExtData;
        private string m_Extension;
        private string m_OpenArguments;
        private string m_Handler;
        private string m_Description;
        private string m_MimeType;

        public ExtensionDataObject ExtensionData
        {
            get { return m_ExtData; }
            set { m_ExtData = value; }
        }

        [DataMember]
        public string Extension
        {
            get { return m_Extension; }
            set { m_Extension = value; }
        }

        [DataMember]
        public string OpenArguments
        {
            get { return m_OpenArguments; }
            set { m_OpenArguments = value; }
        }

        [DataMember]
        public string Handler
        {
            get { return m_Handler; }
            set { m_Handler = value; }
        }

        [DataMember]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DataMember]
        public string MimeType
        {
            get { return m_MimeType; }
            set { m_MimeType = value; }
        }
    }

    /// <summary>
    /// Request for PrepareSession. Only Timeout is always written; every other member is optional
    /// and dropped at its default, so a request with only Timeout set serializes to one element.
    /// With no explicit Order, elements go in alphabetical order of member name, so renaming a
    /// property moves its element.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightPrepareRequest : IExtensibleDataObject
    {
        private ExtensionDataObject extData;
        private int timeout;
        private string userName;
        private string domain;
        private string userSid;
        private byte[] encryptedPassword;
        private byte[] logonticketHash;
        private byte[] launchRefHash;
        private byte[] lmode;
        private Guid sessionKey;

        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember]
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        /// <summary>
        /// Byte arrays are written as base64 text and passed through unchanged; a null array is
        /// omitted here.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] EncryptedPassword
        {
            get { return encryptedPassword; }
            set { encryptedPassword = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string UserSid
        {
            get { return userSid; }
            set { userSid = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] LogonTicketHash
        {
            get { return logonticketHash; }
            set { logonticketHash = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] LaunchRefHash
        {
            get { return launchRefHash; }
            set { launchRefHash = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] LMode
        {
            get { return lmode; }
            set { lmode = value; }
        }

        /// <summary>
        /// A key left at its default is not written, and the receiver then reads back that same
        /// default.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public Guid SessionKey
        {
            get { return sessionKey; }
            set { sessionKey = value; }
        }
    }

    /// <summary>
    /// Holds the same members as SkylightPrepareRequest plus ResourceDetails, declared separately
    /// rather than inherited, so a member added to one must be added to the other for the two
    /// prepare operations to stay alike.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightPrepareAppRequest : IExtensibleDataObject
    {
        private ExtensionDataObject extData;
        private int timeout;
        private string userName;
        private string domain;
        private string userSid;
        private byte[] encryptedPassword;
        private byte[] logonticketHash;
        private byte[] launchRefHash;
        private byte[] lmode;
        private Guid sessionKey;
        private SkylightResourceDetails resourceDetails;

        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember]
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string UserSid
        {
            get { return userSid; }
            set { userSid = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] EncryptedPassword
        {
            get { return encryptedPassword; }
            set { encryptedPassword = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] LogonTicketHash
        {
            get { return logonticketHash; }
            set { logonticketHash = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] LaunchRefHash
        {
            get { return launchRefHash; }
            set { launchRefHash = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] LMode
        {
            get { return lmode; }
            set { lmode = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public Guid SessionKey
        {
            get { return sessionKey; }
            set { sessionKey = value; }
        }

        /// <summary>
        /// Optional; when null the element is absent and the service receives null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public SkylightResourceDetails ResourceDetails
        {
            get { return resourceDetails; }
            set { resourceDetails = value; }
        }
    }

    /// <summary>
    /// Reply shared by PrepareSession and PrepareAppSession. Result is always written; each port is
    /// written only when non-zero, so a port of 0 and a missing port both read back as 0. Example:
    /// IcaPort 5000 with the other ports at 0 yields only the Result and IcaPort elements.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightPrepareReply : IExtensibleDataObject
    {
        private ExtensionDataObject extData;
        private SkylightPrepareResult result;
        private int icaport;
        private int cgpport;
        private int sslport;
        private int websocketport;

        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember]
        public SkylightPrepareResult Result
        {
            get { return result; }
            set { result = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int IcaPort
        {
            get { return icaport; }
            set { icaport = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int CgpPort
        {
            get { return cgpport; }
            set { cgpport = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int SslPort
        {
            get { return sslport; }
            set { sslport = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int WebSocketPort
        {
            get { return websocketport; }
            set { websocketport = value; }
        }
    }

    /// <summary>
    /// Request for LogOff. SessionKey has Order = 4 and MaximumWaitTime has none, and unordered
    /// members are written first, so the XML holds MaximumWaitTime then SessionKey. The serializer
    /// matches elements in that order on read, so the order is part of the contract.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightLogoffRequest : IExtensibleDataObject
    {
        private ExtensionDataObject extData;
        private Guid sessionKey;
        private int maximumwaittime;

        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 4)]
        public Guid SessionKey
        {
            get { return sessionKey; }
            set { sessionKey = value; }
        }

        /// <summary>
        /// Always written, so a value of 0 is sent explicitly rather than omitted.
        /// </summary>
        [DataMember]
        public int MaximumWaitTime
        {
            get { return maximumwaittime; }
            set { maximumwaittime = value; }
        }
    }

    /// <summary>
    /// Matches SkylightLogoffRequest member for member, with the same element order, but is a
    /// separate contract used by Disconnect.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightDisconnectRequest : IExtensibleDataObject
    {
        private ExtensionDataObject extData;
        private Guid sessionKey;
        private int maximumwaittime;

        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 4)]
        public Guid SessionKey
        {
            get { return sessionKey; }
            set { sessionKey = value; }
        }

        [DataMember]
        public int MaximumWaitTime
        {
            get { return maximumwaittime; }
            set { maximumwaittime = value; }
        }
    }

    /// <summary>
    /// Serialized by member name like every enum here, so the hexadecimal values matter only inside
    /// the process; a value that matches no member, such as 0x50, fails to serialize. Its namespace
    /// differs from the launch contracts.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public enum MessageStyle
    {
        /// <summary>
        /// Critical, stop sign
        /// </summary>
        [EnumMember]
        Critical = 0x00000010,

        /// <summary>
        /// Question mark
        /// </summary>
        [EnumMember]
        Question = 0x00000020,

        /// <summary>
        /// Exclamation point
        /// </summary>
        [EnumMember]
        Exclamation = 0x00000030,

        /// <summary>
        /// Information, (i)
        /// </summary>
        [EnumMember]
        Information = 0x00000040,
    }

    /// <summary>
    /// Shares its namespace with MessageStyle, not with the launch contracts, so inside
    /// SkylightSendMessageRequest its child elements are qualified differently from their parent.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class Message : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// Specifies the text to display in the message box.
        /// </summary>
        [DataMember]
        public string Text { get; set; }

        /// <summary>
        /// Specifies the title of the message box.
        /// </summary>
        [DataMember]
        public string Title { get; set; }

        /// <summary>
        /// Specifies the style of the message box.
        /// </summary>
        [DataMember]
        public MessageStyle Style { get; set; }
    }


    /// <summary>
    /// Request for SendMessage. Unordered members go first in alphabetical order, then SessionKey
    /// with Order = 4, which gives MaximumWaitTime, Message and then SessionKey on the wire.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightSendMessageRequest : IExtensibleDataObject
    {
        private ExtensionDataObject extData;
        private Guid sessionKey;
        private Message message;
        private int maximumwaittime;

        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 4)]
        public Guid SessionKey
        {
            get { return sessionKey; }
            set { sessionKey = value; }
        }

        /// <summary>
        /// Always written; a null Message goes out as a nil element.
        /// </summary>
        [DataMember]
        public Message Message
        {
            get { return message; }
            set { message = value; }
        }

        [DataMember]
        public int MaximumWaitTime
        {
            get { return maximumwaittime; }
            set { maximumwaittime = value; }
        }
    }

    /// <summary>
    /// Snapshot of one session as carried in notification entries. It does not implement
    /// IExtensibleDataObject, so elements it does not declare are dropped on read. Every member is
    /// always written, with enums sent by name.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightAgentSessionData
    {
        /// <summary>
        /// SkylightConnectionProtocol begins with Undefined, so an unset Protocol reads as
        /// Undefined.
        /// </summary>
        [DataMember]
        public SkylightConnectionProtocol Protocol { get; set; }

        [DataMember]
        public bool IsBrokered { get; set; }

        /// <summary>
        /// AppLaunch is 0 in SkylightAgentAppEvent, so an AppState that was never set reads as
        /// AppLaunch, not Undefined.
        /// </summary>
        [DataMember]
        public SkylightAgentAppEvent AppState { get; set; }

        [DataMember]
        public string Applications { get; set; }

        [DataMember]
        public DateTime LogonTime { get; set; }

        [DataMember]
        public string UserSid { get; set; }

        /// <summary>
        /// Addresses here are strings with a separate type field, unlike SkylightSessionAuditData,
        /// which uses IPAddress.
        /// </summary>
        [DataMember]
        public string ClientIP { get; set; }

        [DataMember]
        public SkylightIpAddressType ClientIpType { get; set; }

        [DataMember]
        public string ConnectedViaIP { get; set; }

        [DataMember]
        public SkylightIpAddressType ConnectedViaIPType { get; set; }

        [DataMember]
        public string ClientName { get; set; }

        [DataMember]
        public string ClientVersion { get; set; }

        [DataMember]
        public int ClientHardwareId { get; set; }

        [DataMember]
        public int ClientProductId { get; set; }

        [DataMember]
        public string ClientBuildNumber { get; set; }

        [DataMember]
        public string ClientAddress { get; set; }

        [DataMember]
        public int DisplayHorizontalResolution { get; set; }

        [DataMember]
        public int DisplayVerticalResolution { get; set; }

        [DataMember]
        public SkylightEncryptionLevel EncryptionLevel { get; set; }

        [DataMember]
        public SkylightIcaSessionState SessionState { get; set; }

        [DataMember]
        public string DomainName { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public Guid SessionKey { get; set; }

        [DataMember]
        public bool PreLogoff { get; set; }

        [DataMember]
        public bool IsAnonymous { get; set; }

        /// <summary>
        /// Undefined is 0 in SkylightAgentConnectionMode, so an unset ConnectionMode reads as
        /// Undefined.
        /// </summary>
        [DataMember]
        public SkylightAgentConnectionMode ConnectionMode { get; set; }
    }

    /// <summary>
    /// Session-level part of a notification: the event, its reason code and the session snapshot in
    /// ThisSessionsData, with no extension data kept.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightNotifySessionEntry
    {
        [DataMember]
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Logon is 0 in SkylightAgentSessionEvent, so a SessionEvent never set reads as Logon.
        /// </summary>
        [DataMember]
        public SkylightAgentSessionEvent SessionEvent { get; set; }

        [DataMember]
        public bool LogonComplete { get; set; }

        [DataMember]
        public SkylightTerminateReasonCode ReasonCode { get; set; }

        [DataMember]
        public SkylightAgentSessionData ThisSessionsData { get; set; }

        /// <summary>
        /// Written as base64, or as a nil element when null.
        /// </summary>
        [DataMember]
        public Byte[] RdsCal { get; set; }

        [DataMember]
        public int RdsCalId { get; set; }
    }

    /// <summary>
    /// App-level part of a notification, holding the app event, the session snapshot and a map of
    /// the session's applications.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightNotifyAppEntry
    {
        /// <summary>
        /// Private, yet still written and read, since the data contract serializer honours
        /// DataMember on non-public members; code outside the class cannot reach it.
        /// </summary>
        [DataMember]
        private DateTime AppEventDateTime { get; set; }

        [DataMember]
        public Guid SessionKey { get; set; }

        [DataMember]
        public SkylightAgentAppEvent AppEvent { get; set; }

        [DataMember]
        public string BrowserName { get; set; }

        [DataMember]
        public SkylightAgentSessionData ThisSessionsData { get; set; }

        /// <summary>
        /// Dictionaries serialize as a sequence of key/value entries; the member is written even
        /// when null.
        /// </summary>
        [DataMember]
        public IDictionary<string, int> SessionApplications { get; set; }
    }

    /// <summary>
    /// Returned by QuerySingleNotification. It wraps one event with its time and type plus a
    /// session entry and an app entry; both entries are always written, as nil elements when null.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightSingleNotificationEvent : IExtensibleDataObject
    {
        [DataMember]
        public DateTime EventDateTime { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public SkylightNotificationTypes NotificationType { get; set; }

        [DataMember]
        public SkylightNotifySessionEntry NotificationSessionDetails { get; set; }

        [DataMember]
        public SkylightNotifyAppEntry NotificationAppDetails { get; set; }
    }

    /// <summary>
    /// One element of the list that QuerySessionAudit returns. Unlike SkylightAgentSessionData, it
    /// carries Protocol, ConnectionState, AppState and ConnectionMode as strings and
    /// EncryptionLevel as an int, so no enum member check happens on the wire.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public class SkylightSessionAuditData
    {
        [DataMember]
        public Guid SessionKey { get; set; }

        [DataMember]
        public string Protocol { get; set; }

        [DataMember]
        public bool IsBrokered { get; set; }

        [DataMember]
        public string ConnectionState { get; set; }

        [DataMember]
        public bool PreLogoff { get; set; }

        [DataMember]
        public string AppState { get; set; }

        [DataMember]
        public IDictionary<string, int> Applications { get; set; }

        [DataMember]
        public string UserSid { get; set; }

        [DataMember]
        public string DisplayUserName { get; set; }

        [DataMember]
        public string DisplayDomain { get; set; }

        [DataMember]
        public DateTime LogonTime { get; set; }

        [DataMember]
        public IPAddress ClientIp { get; set; }

        [DataMember]
        public IPAddress ConnectedViaIp { get; set; }

        [DataMember]
        public string ClientName { get; set; }

        [DataMember]
        public int ClientHardwareId { get; set; }

        [DataMember]
        public int ClientProductId { get; set; }

        /// <summary>
        /// ClientVersion and ClientBuildNumber are the only optional members of this class and are
        /// dropped when null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string ClientVersion { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string ClientBuildNumber { get; set; }

        [DataMember]
        public int EncryptionLevel { get; set; }

        [DataMember]
        public int DisplayHorizontalResolution { get; set; }

        [DataMember]
        public int DisplayVerticalResolution { get; set; }

        [DataMember]
        public bool IsAnonymous { get; set; }

        [DataMember]
        public string ConnectionMode { get; set; }
    }

    /// <summary>
    /// Implicit values are AppLaunch 0, AppKilled 1 and Undefined 2; only the names travel.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public enum SkylightAgentAppEvent
    {
        [EnumMember]
        AppLaunch,
        [EnumMember]
        AppKilled,
        [EnumMember]
        Undefined
    }

    /// <summary>
    /// Implicit values run from Undefined 0 to VdaHighAvailabilityMode 6; inserting a member
    /// renumbers those after it inside the process, though names on the wire stay the same.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public enum SkylightAgentConnectionMode
    {
        [EnumMember]
        Undefined, // Default value
        [EnumMember]
        Brokered,
        [EnumMember]
        Unbrokered,
        //Third-party broker initiating the connection  <not licensed>
        [EnumMember]
        ThirdPartyBroker,
        //Third-party broker initiating the connection <licensed>
        [EnumMember]
        ThirdPartyBrokerWithLicensing,
        //Connection using leased user connections
        [EnumMember]
        LeasedConnection,
        //Connection using VDA High availability mode
        [EnumMember]
        VdaHighAvailabilityMode
    }

    /// <summary>
    /// Implicit values run from None 0 to AutoClientReconnect 3.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public enum SkylightAgentListenerState
    {
        [EnumMember]
        None, // Listener is not supported
        [EnumMember]
        Disabled, // Listener is supported, but is not currently activated
        [EnumMember]
        Listening, // Listener is waiting for a connect notification
        [EnumMember]
        AutoClientReconnect // Listener is waiting for a reconnect notification
    }

    /// <summary>
    /// Console is 0, Ica 1 and Rdp 2, then Undefined jumps to 10; the gap has no effect on the
    /// wire, where names are sent.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public enum SkylightAgentProtocol
    {
        [EnumMember]
        ProtocolTypeConsole, // Console
        [EnumMember]
        ProtocolTypeIca, // ICA
        [EnumMember]
        ProtocolTypeRdp, // RDP
        [EnumMember]
        ProtocolTypeUndefined = 10
    }

    /// <summary>
    /// Members take 0 through 12 in declared order, then Undefined is set to 100, so a default
    /// value reads as Logon.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public enum SkylightAgentSessionEvent
    {
        [EnumMember]
        Logon, // A new user has logged on
        [EnumMember]
        LogonComplete, // Logon is complete
        [EnumMember]
        Disconnect, // A session or console has been disconnected
        [EnumMember]
        Reconnect, // A previously disconnected session is reconnected
        [EnumMember]
        ShadowConnect, // A shadow session has been connected
        [EnumMember]
        ShadowDisconnect, // A shadow session has been disconnected
        [EnumMember]
        Linger, // The VDA session is lingering
        [EnumMember]
        PreLogoff, // Session PreLogoff has been initiated to driver
        [EnumMember]
        Logoff, // A user is logged off
        [EnumMember]
        Terminate, // The session connection is terminated
        [EnumMember]
        UserToken, // A User Token is available
        [EnumMember]
        AppNotify, // Application state notification
        [EnumMember]
        Connect, // A new connection is established
        [EnumMember]
        Undefined = 100
    }

    /// <summary>
    /// Undefined is 0, so it is the value of any field of this type that was never set.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public enum SkylightConnectionProtocol
    {
        [EnumMember]
        Undefined,
        [EnumMember]
        Console,
        [EnumMember]
        Ica,
        [EnumMember]
        Rdp
    }

    /// <summary>
    /// Returned directly by Disconnect; Success is 0, so a default-constructed result reads as
    /// Success.
    /// </summary>
    [DataContract(Namespace = Constants.SkylightLaunchNamespace)]
    public enum SkylightDisconnectResult
    {
        [EnumMember]
        Success,
        [EnumMember]
        Failure,
        [EnumMember]
        Timeout
    }
    #endregion
}
