/*
 * Defines the messages and records sent on the CBP service contract, each as a plain data contract
 * that DataContractSerializer maps to XML in one shared namespace. Requests pair with replies, for
 * example QueryAllSessionsRequest with QueryAllSessionsReply, whose entries are SessionData.
 * RegisterRequest nests ServiceReference, EndpointReference, CapabilityDescription and a whole
 * QueryAllSessionsReply. Every type implements IExtensibleDataObject, so elements a peer sends
 * that this build does not know are kept in ExtensionData and written back out when the object is
 * serialized again. The numbered variants (UserNotifyRequest2, QueryAllSessionsReply2,
 * SessionData2) are defined alongside the originals rather than replacing them. No type holds
 * logic, so all behaviour comes from the DataContract and DataMember settings.
 */
#region using

using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml;

#endregion

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    /// <summary>
    /// The contract name defaults to the class name and each member name to its property name, so
    /// renaming a class or property here changes the XML a peer expects and breaks interop with
    /// builds that still use the old name.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class PreLogoffRequest : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        /// <summary>
        /// This is not a DataMember. On read the serializer fills it with any elements it does not
        /// recognise, and on write it emits them again, so a newer peer's extra fields survive a
        /// round trip through this type.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        // Backend Host ID

        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public long SequenceNumber { get; set; }

        // Local Time on this system.

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public Guid SessionKey { get; set; }
    }

    /// <summary>
    /// Has the same four members as PreLogoffRequest plus TerminatedReason. None of the five has an
    /// Order, so they are written alphabetically (SequenceNumber, SessionKey, TerminatedReason,
    /// Timestamp, WorkerId) rather than in declaration order.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class TerminatedRequest : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        // Backend Host ID

        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public long SequenceNumber { get; set; }

        // Local Time on this system.

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public Guid SessionKey { get; set; }

        /// <summary>
        /// EmitDefaultValue is left at true, so a null reason is still written, as a nil element,
        /// rather than being omitted.
        /// </summary>
        [DataMember]
        public string TerminatedReason { get; set; }
    }

    /// <summary>
    /// Carries the session's AppState together with its Applications map. No member here opts out
    /// of emitting defaults, so a null map goes out as a nil element.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class AppChangeRequest : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        // Backend Host ID

        [DataMember]
        public string WorkerId { get; set; }

        // Local System wide monotonically increasing number.

        [DataMember]
        public long SequenceNumber { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public Guid SessionKey { get; set; }

        [DataMember]
        public string AppState { get; set; }

        [DataMember]
        public IDictionary<string, SessionApplication> Applications { get; set; }
    }

    /// <summary>
    /// Unlike the session-change requests above, it has no Timestamp. A LogonComplete of false is
    /// still emitted because EmitDefaultValue is left at its default.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class UserNotifyRequest : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        // Backend Host ID

        [DataMember]
        public string WorkerId { get; set; }

        // Local System wide monotonically increasing number.

        [DataMember]
        public long SequenceNumber { get; set; }

        [DataMember]
        public Guid SessionKey { get; set; }

        [DataMember]
        public string UserSid { get; set; }

        [DataMember]
        public bool LogonComplete { get; set; }
    }

    /// <summary>
    /// Holds every member of UserNotifyRequest plus UserToken and LocalUserSid. It is a separate
    /// contract with its own name, not a subclass, so the two are distinct types on the wire.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class UserNotifyRequest2 : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        // Backend Host ID

        [DataMember]
        public string WorkerId { get; set; }

        // Local System wide monotonically increasing number.

        [DataMember]
        public long SequenceNumber { get; set; }

        [DataMember]
        public Guid SessionKey { get; set; }

        [DataMember]
        public string UserSid { get; set; }

        [DataMember]
        public bool LogonComplete { get; set; }

        [DataMember]
        public string UserToken { get; set; }

        [DataMember]
        public string LocalUserSid { get; set; }

    }

    /// <summary>
    /// Has no DataMember at all. The request carries nothing beyond ExtensionData, which stays
    /// empty unless a newer peer added elements.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryAllSessionsRequest : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion
    }

    /// <summary>
    /// SessionData and RdsCals are left out of the XML when null. A receiver therefore cannot tell
    /// an omitted list from one sent as null, and must treat a missing list as null rather than
    /// empty.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryAllSessionsReply : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        /// <summary>
        /// QueryResult and SequenceNumber are always written; SequenceNumber goes out as 0 if it
        /// was never set.
        /// </summary>
        [DataMember]
        public string QueryResult { get; set; } // success or code for why it failed.

        // Local System wide monotonically increasing number.

        [DataMember]
        public long SequenceNumber { get; set; }

        /// <summary>
        /// Example: a reply built with SessionData = null produces no SessionData element, and
        /// deserializing it leaves the property null rather than an empty list.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IList<SessionData> SessionData { get; set; }

        /// <summary>
        /// Each byte[] value is written as base64 text under its int key, and the whole map is
        /// dropped when null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IDictionary<int, byte[]> RdsCals { get; set; }
    }

    /// <summary>
    /// Has the same shape and settings as QueryAllSessionsReply, except that its list holds
    /// SessionData2, whose client addresses are strings instead of IPAddress objects.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryAllSessionsReply2 : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        [DataMember]
        public string QueryResult { get; set; } // success or code for why it failed.

        // Local System wide monotonically increasing number.

        [DataMember]
        public long SequenceNumber { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IList<SessionData2> SessionData { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IDictionary<int, byte[]> RdsCals { get; set; }
    }

    /// <summary>
    /// Members without an Order come first, in alphabetical order, then the Order 1 members, then
    /// Order 2 (TenantId, UserId). So ClientBuildNumber, ClientVersion and IdleDuration, which lack
    /// an Order, come before AppStateDuration on the wire even though they are declared later.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class SessionData : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        // It is the same for Multi-Session and Hosted Desktops.

        [DataMember]
        public Guid SessionKey { get; set; }

        // for CSP: 0 => unshared, 1 => cloneable shared session.. hardcoded value is fine 
        //for ICA: value is same as SessionKey
        [DataMember]
        public string SessionSharingKey { get; set; }

        // Each protocol will need to specify which protocol is being sent here.

        [DataMember]
        public string Protocol { get; set; }

        [DataMember]
        public bool IsBrokered { get; set; }

        // Active, Inactive, Locked

        [DataMember]
        public string ConnectionState { get; set; }

        /// <summary>
        /// PreLogoff, IsBrokered and the other members without opt-outs are always written, so
        /// false and null values still appear in the XML.
        /// </summary>
        [DataMember]
        public bool PreLogoff { get; set; }

        [DataMember]
        public string AppState { get; set; }

        /// <summary>
        /// Omitted when TimeSpan.Zero, so a zero-length state and an absent one read back the same.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public TimeSpan AppStateDuration { get; set; }

        [DataMember]
        public IDictionary<string, SessionApplication> Applications { get; set; }

        [DataMember]
        public string UserSid { get; set; }

        [DataMember]
        public string DisplayUserName { get; set; }

        [DataMember]
        public string DisplayDomain { get; set; }

        [DataMember]
        public DateTime LogonTime { get; set; }

        /// <summary>
        /// Here ClientIp and ConnectedViaIp are IPAddress, while SessionData2 uses strings named
        /// ClientIP and ConnectedViaIP. XML names are case-sensitive, so neither type reads the
        /// other's address elements.
        /// </summary>
        [DataMember]
        public IPAddress ClientIp { get; set; }

        [DataMember]
        public IPAddress ConnectedViaIp { get; set; }

        [DataMember]
        public string ClientName { get; set; }

        [DataMember]
        public int ClientHardwareId { get; set; }

        /// <summary>
        /// A ClientProductId of 0 is omitted, and a missing element leaves 0 after deserialization,
        /// so zero and "not sent" cannot be told apart.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public int ClientProductId { get; set; }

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

        // There is no client, so we are rendering agents.

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public bool IsAnonymous { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public string ConnectionMode { get; set; }

        /// <summary>
        /// Only a null token is omitted. An empty array is not the default value, so it is written
        /// as an empty element.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public byte[] SessionToken { get; set; }

        // added for F-series DC, to identify the tenant id to which the session belongs
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public Guid TenantId { get; set; }

        // added for F-series DC, to identify the user if authentcated by portico Ws-federation
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public string UserId { get; set; }

        /// <summary>
        /// Has no Order, so it sorts among the unordered members near the start of the element; a
        /// value of 0 is dropped from the XML.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int IdleDuration { get; set; }
    }

    /// <summary>
    /// Mirrors SessionData member for member, except the two address fields are strings with
    /// different names. The Order and EmitDefaultValue settings match, so every other member
    /// serializes in the same sequence.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class SessionData2 : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        // It is the same for Multi-Session and Hosted Desktops.

        [DataMember]
        public Guid SessionKey { get; set; }

        // for CSP: 0 => unshared, 1 => cloneable shared session.. hardcoded value is fine 
        //for ICA: value is same as SessionKey
        [DataMember]
        public string SessionSharingKey { get; set; }

        // Each protocol will need to specify which protocol is being sent here.

        [DataMember]
        public string Protocol { get; set; }

        [DataMember]
        public bool IsBrokered { get; set; }

        // Active, Inactive, Locked

        [DataMember]
        public string ConnectionState { get; set; }

        [DataMember]
        public bool PreLogoff { get; set; }

        [DataMember]
        public string AppState { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public TimeSpan AppStateDuration { get; set; }

        [DataMember]
        public IDictionary<string, SessionApplication> Applications { get; set; }

        [DataMember]
        public string UserSid { get; set; }

        [DataMember]
        public string DisplayUserName { get; set; }

        [DataMember]
        public string DisplayDomain { get; set; }

        [DataMember]
        public DateTime LogonTime { get; set; }

        /// <summary>
        /// This type does not parse or validate these strings; any text, including null, passes
        /// through unchanged.
        /// </summary>
        [DataMember]
        public string ClientIP { get; set; }

        [DataMember]
        public string ConnectedViaIP { get; set; }

        [DataMember]
        public string ClientName { get; set; }

        [DataMember]
        public int ClientHardwareId { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public int ClientProductId { get; set; }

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

        // There is no client, so we are rendering agents.

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public bool IsAnonymous { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public string ConnectionMode { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public byte[] SessionToken { get; set; }

        // added for F-series DC, to identify the tenant id to which the session belongs
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public Guid TenantId { get; set; }

        // added for F-series DC, to identify the user if authentcated by portico Ws-federation
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public string UserId { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int IdleDuration { get; set; }
    }

    /// <summary>
    /// Because EmitDefaultValue is left true, an empty list is distinct from null here: null goes
    /// out as nil, and an empty list as an empty element.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryUsersRequest : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        // if null, all, otherwise only those requested

        [DataMember]
        public IList<Guid> SessionKeys { get; set; }
    }

    /// <summary>
    /// Holds only the QueryResult string; this reply defines no members for user data.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryUsersReply : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        // success or code for why it failed.

        [DataMember]
        public string QueryResult { get; set; }
    }

    /// <summary>
    /// Like QueryAllSessionsRequest, it has no DataMember, so only extension data can travel with
    /// it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryAllFtasRequest : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion
    }

    /// <summary>
    /// Extensions has no EmitDefaultValue opt-out. Unlike Shortcuts in
    /// QueryAllStartMenuShortcutsReply, a null list here is sent as nil rather than dropped.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryAllFtasReply : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        [DataMember]
        public IList<FtaExtension> Extensions { get; set; }
    }

    /// <summary>
    /// ExtensionName and FileTypes are always written, with null as nil, while ContentType and
    /// PerceivedType are dropped when null.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class FtaExtension : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        [DataMember]
        public string ExtensionName { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string ContentType { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string PerceivedType { get; set; }

        [DataMember]
        public IList<FtaFileType> FileTypes { get; set; }
    }

    /// <summary>
    /// Only Name is always written. Every other string is omitted when null, so a receiver must
    /// expect any of them to be missing; an empty string is not the default and is still sent.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class FtaFileType : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        [DataMember]
        public string Name { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Description { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Open { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string OpenExecutable { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string OpenArgs { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Edit { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string EditExecutable { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string EditArgs { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Print { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string PrintTo { get; set; }
    }

    /// <summary>
    /// Carries no members; the reply alone holds the shortcut list.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryAllStartMenuShortcutsRequest : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryAllStartMenuShortcutsReply : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IList<StartMenuShortcut> Shortcuts { get; set; }
    }

    /// <summary>
    /// All six members lack an Order and an opt-out, so all are always written, alphabetically:
    /// CommandLineArguments, CommandLineExecutable, Description, DisplayName, ShortcutPath,
    /// WorkingDirectory.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class StartMenuShortcut : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string CommandLineExecutable { get; set; }

        [DataMember]
        public string CommandLineArguments { get; set; }

        [DataMember]
        public string WorkingDirectory { get; set; }

        [DataMember]
        public string ShortcutPath { get; set; }
    }

    /// <summary>
    /// Carries one path string, which this type does not check in any way.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryStartMenuShortcutIconRequest : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        [DataMember]
        public string ShortcutPath { get; set; }
    }

    /// <summary>
    /// Icon bytes are written as base64 text. A null Icon is sent as nil because EmitDefaultValue
    /// is left true.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class QueryStartMenuShortcutIconReply : IExtensibleDataObject
    {
        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        [DataMember]
        public byte[] Icon { get; set; }
    }

    /// <summary>
    /// Uses explicit backing fields instead of auto-properties. The DataMember attribute sits on
    /// the property, so the serializer goes through the getter and setter, and the fields
    /// themselves are not part of the contract.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class ServiceReference : IExtensibleDataObject
    {
        IList<EndpointReference> endpoints;
        ExtensionDataObject extData;

        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        #endregion

        [DataMember]
        public IList<EndpointReference> Endpoints
        {
            get { return endpoints; }
            set { endpoints = value; }
        }

    }

    
    /// <summary>
    /// Holds three unvalidated strings. Address, Binding and Contract are written in alphabetical
    /// order, which here matches declaration order.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class EndpointReference : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        string address;
        string binding;
        string contract;

        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        #endregion

        [DataMember]
        public string Address
        {
            get { return address; }
            set { address = value; }
        }

        [DataMember]
        public string Binding
        {
            get { return binding; }
            set { binding = value; }
        }

        [DataMember]
        public string Contract
        {
            get { return contract; }
            set { contract = value; }
        }

    }
    


    /// <summary>
    /// Name is required, so XML without a Name element fails deserialization with a
    /// SerializationException. Data is optional and dropped when null.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class CapabilityDescription : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        
        Capability name;
        XmlElement data;

        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        #endregion

        [DataMember(IsRequired = true)]
        public Capability Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// The XmlElement is written as-is inside the Data element, so its content can be any XML
        /// the sender builds.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue=false)]
        public XmlElement Data
        {
            get { return data; }
            set { data = value; }
        }

    }

    

    /// <summary>
    /// Wire order example: the members without an Order go first, alphabetically (Capabilities,
    /// CurrentReplica, Id, Reason, ReplicasTried, Services, WorkerInformation). Then come Order 1
    /// (CredentialSecurityVersion, Policies, WorkerCapabilities), Order 2 (HygieneBlob,
    /// TransactionId) and Order 3 (QueryAllSessionsResult), so declaration order has no bearing on
    /// the XML.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class RegisterRequest : IExtensibleDataObject
    {
        ExtensionDataObject extData;

        string id;
        RegisterReason registerReason;

        IList<ServiceReference> replicasTried;
        ServiceReference currentReplica;

        IList<ServiceReference> services;
        IList<CapabilityDescription> capabilities;

        // Controller to CA
        IList<string> workerCapabilities;
        XmlElement workerInformation;
        int credentialSecurityVersion;
        IList<Guid> policies;

        // PreLogoff on CA to per-Session PreLogoff State.
        byte[] hygieneBlob;

        // RequestHosting Live Probe - CA to CApsules query
        QueryAllSessionsReply queryAllSessionsResults;
        
        // AD assignment - to correlate register response
        Guid transactionId;

        #region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        #endregion

        /// <summary>
        /// Id, Reason, Services, Capabilities and ReplicasTried must each appear as an element or
        /// deserialization throws. A null value is still written as nil, which counts as present.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        [DataMember(IsRequired = true)]
        public RegisterReason Reason
        {
            get { return registerReason; }
            set { registerReason = value; }
        }

        [DataMember(IsRequired = true)]
        public IList<ServiceReference> Services
        {
            get { return services; }
            set { services = value; }
        }
        
        [DataMember(IsRequired = true)]
        public IList<CapabilityDescription> Capabilities
        {
            get { return capabilities; }
            set { capabilities = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue=false)]
        public XmlElement WorkerInformation
        {
            get { return workerInformation; }
            set { workerInformation = value; }
        }

        [DataMember(IsRequired = true)]
        public IList<ServiceReference> ReplicasTried
        {
            get { return replicasTried; }
            set { replicasTried = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue=false)]
        public ServiceReference CurrentReplica
        {
            get { return currentReplica; }
            set { currentReplica = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order=1)]
        public IList<string> WorkerCapabilities
        {
            get { return workerCapabilities; }
            set { workerCapabilities = value; }
        }

        /// <summary>
        /// A CredentialSecurityVersion of 0 is omitted, so receivers see 0 whether or not the
        /// sender set it.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue=false, Order=1)]
        public int CredentialSecurityVersion
        {
            get { return credentialSecurityVersion; }
            set { credentialSecurityVersion = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue=false, Order=1)]
        public IList<Guid> Policies
        {
            get { return policies; }
            set { policies = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue=false, Order=2)]
        public byte[] HygieneBlob
        {
            get { return hygieneBlob; }
            set { hygieneBlob = value; }
        }

        /// <summary>
        /// Nests a full QueryAllSessionsReply, with its own optional lists, inside the
        /// registration, and is dropped when null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public QueryAllSessionsReply QueryAllSessionsResult
        {
            get { return queryAllSessionsResults; }
            set { queryAllSessionsResults = value; }
        }

        /// <summary>
        /// Guid.Empty is the default and is not sent, so a receiver that finds no TransactionId
        /// element gets Guid.Empty.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public Guid TransactionId
        {
            get { return transactionId; }
            set { transactionId = value; }
        }

    }

    
}
