/*
 * Holds one protocol-buffer message of 34 fields: a ticket, tokens, credentials, hashes, session
 * keys, flags, tracing data and six repeated lists. Bytes come in through
 * MergeFrom(CodedInputStream), which dispatches on each wire tag and stores any tag it does not
 * recognize in an unknown-field set. They go out through CalculateSize and WriteTo, which must
 * agree byte for byte and which skip scalars left at their default, in ascending field-number
 * order. The copy constructor and Clone give a deep copy, while MergeFrom(PrepareRequest) overlays
 * non-default values and appends list entries. Equals and GetHashCode cover every field plus the
 * unknown-field set.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes
{
  /// <summary>
  /// All state lives in the private backing fields plus _unknownFields. Instances are mutable and
  /// carry no locking, so one instance should not be written from several threads at once.
  /// </summary>
  public sealed class PrepareRequest : pb::IMessage<PrepareRequest>
      , pb::IDeepCloneable<PrepareRequest>
  {
    /// <summary>
    /// One parser is shared by all callers, and the lambda gives it a fresh empty instance for each
    /// parse, which it then fills through MergeFrom(CodedInputStream). Parsing therefore never
    /// reuses or changes an existing message.
    /// </summary>
    private static readonly pb::MessageParser<PrepareRequest> _parser = new pb::MessageParser<PrepareRequest>(() => new PrepareRequest());
    /// <summary>
    /// Stays null until the parser meets a tag that no case handles. It is kept so that WriteTo
    /// re-emits those bytes and Equals, GetHashCode and CalculateSize take them into account.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>
    /// The attribute makes a debugger with Just My Code step over this member, as it does for every
    /// member below that carries it.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PrepareRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up this type by its position in the message list of the schema's file descriptor.
      // The index has to match the schema's declaration order, because reflection-based tools such
      // as the JSON formatter used by ToString read field names and numbers from the descriptor.
      get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[75]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // This explicit interface member only forwards to the static Descriptor, so code that holds
      // the message as a plain IMessage gets the same descriptor.
      get { return Descriptor; }
    }

    /// <summary>
    /// Leaves every field at its initializer: strings "", byte fields ByteString.Empty, nested
    /// messages null and repeated lists empty. Each of these counts as unset and is not written.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PrepareRequest() {
    }

    /// <summary>
    /// Makes a deep copy, field by field. A nested message is cloned only when it is non-null, so
    /// an absent sub-message stays absent. Strings and ByteStrings are shared because both types
    /// are immutable.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PrepareRequest(PrepareRequest other) : this() {
      ticket_ = other.ticket_ != null ? other.ticket_.Clone() : null;
      timeout_ = other.timeout_;
      launchToken_ = other.launchToken_;
      reservationToken_ = other.reservationToken_ != null ? other.reservationToken_.Clone() : null;
      brokeringToken_ = other.brokeringToken_;
      dirtyWorkstationOnConnect_ = other.dirtyWorkstationOnConnect_;
      // RepeatedField.Clone builds a new list, so adding to or removing from the copy's list
      // leaves the source list unchanged.
      ticketServices_ = other.ticketServices_.Clone();
      addressTypesRequested_ = other.addressTypesRequested_.Clone();
      sessionProperties_ = other.sessionProperties_.Clone();
      settings_ = other.settings_ != null ? other.settings_.Clone() : null;
      protocol_ = other.protocol_;
      reverseSeamlessApps_ = other.reverseSeamlessApps_.Clone();
      resourceDetails_ = other.resourceDetails_ != null ? other.resourceDetails_.Clone() : null;
      encryptedPassword_ = other.encryptedPassword_;
      credentialsType_ = other.credentialsType_;
      userName_ = other.userName_;
      domain_ = other.domain_;
      ticketHash_ = other.ticketHash_;
      launchRefHash_ = other.launchRefHash_;
      sessionKey_ = other.sessionKey_ != null ? other.sessionKey_.Clone() : null;
      sessionSharingKey_ = other.sessionSharingKey_;
      isReconnect_ = other.isReconnect_;
      isSessionSharingAppLaunch_ = other.isSessionSharingAppLaunch_;
      messages_ = other.messages_.Clone();
      isAnonymous_ = other.isAnonymous_;
      connectionMode_ = other.connectionMode_;
      sessionToLingerAfterLastApp_ = other.sessionToLingerAfterLastApp_;
      disableAnonymousAutoLogoff_ = other.disableAnonymousAutoLogoff_;
      tenantId_ = other.tenantId_ != null ? other.tenantId_.Clone() : null;
      userId_ = other.userId_;
      sessionData_ = other.sessionData_.Clone();
      userToken_ = other.userToken_;
      transactionID_ = other.transactionID_;
      traceContext_ = other.traceContext_ != null ? other.traceContext_.Clone() : null;
      // Copies the stored unknown tags so the clone writes them out too. A null source set gives a
      // null result.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PrepareRequest Clone() {
      // Delegates to the copy constructor, so nested messages and lists in the result can be
      // changed without touching this instance.
      return new PrepareRequest(this);
    }

    /// <summary>Field number for the "ticket" field.</summary>
    public const int TicketFieldNumber = 1;
    /// <summary>
    /// Null means the field is absent. WriteTo and CalculateSize skip it, and the setter accepts
    /// null as a way to clear it.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Ticket ticket_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Ticket Ticket {
      get { return ticket_; }
      set {
        ticket_ = value;
      }
    }

    /// <summary>Field number for the "timeout" field.</summary>
    public const int TimeoutFieldNumber = 2;
    /// <summary>
    /// Zero is the default and is never written. A negative value still costs ten bytes on the
    /// wire, because int32 is encoded as a sign-extended varint.
    /// </summary>
    private int timeout_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int Timeout {
      get { return timeout_; }
      set {
        timeout_ = value;
      }
    }

    /// <summary>Field number for the "launch_token" field.</summary>
    public const int LaunchTokenFieldNumber = 3;
    private string launchToken_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LaunchToken {
      get { return launchToken_; }
      set {
        // CheckNotNull throws ArgumentNullException on null, which keeps every string field
        // non-null. GetHashCode, WriteTo and CalculateSize depend on this when they read .Length
        // without a null check.
        launchToken_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "reservation_token" field.</summary>
    public const int ReservationTokenFieldNumber = 4;
    /// <summary>
    /// Null means absent. MergeFrom creates an empty instance before merging into it.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReservationToken reservationToken_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReservationToken ReservationToken {
      get { return reservationToken_; }
      set {
        reservationToken_ = value;
      }
    }

    /// <summary>Field number for the "brokering_token" field.</summary>
    public const int BrokeringTokenFieldNumber = 5;
    /// <summary>
    /// Empty string is the default and is not serialized, so an explicitly set "" cannot be told
    /// apart from an unset value after a round trip.
    /// </summary>
    private string brokeringToken_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string BrokeringToken {
      get { return brokeringToken_; }
      set {
        brokeringToken_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "dirty_workstation_on_connect" field.</summary>
    public const int DirtyWorkstationOnConnectFieldNumber = 6;
    /// <summary>
    /// False is the default and is never written. Only true costs bytes: one tag byte plus one
    /// value byte.
    /// </summary>
    private bool dirtyWorkstationOnConnect_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool DirtyWorkstationOnConnect {
      get { return dirtyWorkstationOnConnect_; }
      set {
        dirtyWorkstationOnConnect_ = value;
      }
    }

    /// <summary>Field number for the "ticket_services" field.</summary>
    public const int TicketServicesFieldNumber = 7;
    /// <summary>
    /// The codec's tag 58 is field 7 shifted left three bits with wire type 2 (length-delimited),
    /// that is 7*8+2. Each element is written under this tag and read back with
    /// ServiceReference.Parser.
    /// </summary>
    private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> _repeated_ticketServices_codec
        = pb::FieldCodec.ForMessage(58, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference.Parser);
    /// <summary>
    /// The list is readonly and has no setter, so callers change its contents in place. MergeFrom
    /// appends to it rather than replacing it.
    /// </summary>
    private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> ticketServices_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> TicketServices {
      get { return ticketServices_; }
    }

    /// <summary>Field number for the "address_types_requested" field.</summary>
    public const int AddressTypesRequestedFieldNumber = 8;
    /// <summary>
    /// Tag 66 is field 8 with wire type 2, so the values are written packed: one tag, one length,
    /// then a varint per value. The casts convert to and from int without checking, so a number
    /// that no AddressType member defines is still stored and written again as that number.
    /// </summary>
    private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.AddressType> _repeated_addressTypesRequested_codec
        = pb::FieldCodec.ForEnum(66, x => (int) x, x => (global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.AddressType) x);
    private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.AddressType> addressTypesRequested_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.AddressType>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.AddressType> AddressTypesRequested {
      get { return addressTypesRequested_; }
    }

    /// <summary>Field number for the "session_properties" field.</summary>
    public const int SessionPropertiesFieldNumber = 9;
    /// <summary>
    /// Tag 74 is 9*8+2. Each key-value entry is written as its own length-delimited element.
    /// </summary>
    private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValuePair> _repeated_sessionProperties_codec
        = pb::FieldCodec.ForMessage(74, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValuePair.Parser);
    private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValuePair> sessionProperties_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValuePair>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValuePair> SessionProperties {
      get { return sessionProperties_; }
    }

    /// <summary>Field number for the "settings" field.</summary>
    public const int SettingsFieldNumber = 10;
    /// <summary>
    /// Null means absent. It is written under tag 82 (10*8+2) only when set.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ValidateReplySettings settings_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ValidateReplySettings Settings {
      get { return settings_; }
      set {
        settings_ = value;
      }
    }

    /// <summary>Field number for the "protocol" field.</summary>
    public const int ProtocolFieldNumber = 11;
    /// <summary>
    /// The setter rejects null. An empty value is treated as unset by WriteTo and by both MergeFrom
    /// overloads.
    /// </summary>
    private string protocol_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Protocol {
      get { return protocol_; }
      set {
        protocol_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "reverse_seamless_apps" field.</summary>
    public const int ReverseSeamlessAppsFieldNumber = 12;
    /// <summary>
    /// Tag 98 is 12*8+2, one length-delimited entry per reverse seamless app.
    /// </summary>
    private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReverseSeamlessApp> _repeated_reverseSeamlessApps_codec
        = pb::FieldCodec.ForMessage(98, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReverseSeamlessApp.Parser);
    private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReverseSeamlessApp> reverseSeamlessApps_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReverseSeamlessApp>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReverseSeamlessApp> ReverseSeamlessApps {
      get { return reverseSeamlessApps_; }
    }

    /// <summary>Field number for the "resource_details" field.</summary>
    public const int ResourceDetailsFieldNumber = 13;
    /// <summary>
    /// Null means absent. Serialized under tag 106 (13*8+2) when present.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ResourceDetails resourceDetails_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ResourceDetails ResourceDetails {
      get { return resourceDetails_; }
      set {
        resourceDetails_ = value;
      }
    }

    /// <summary>Field number for the "encrypted_password" field.</summary>
    public const int EncryptedPasswordFieldNumber = 14;
    /// <summary>
    /// Starts as ByteString.Empty, not null, and the setter rejects null. An empty value is not
    /// serialized.
    /// </summary>
    private pb::ByteString encryptedPassword_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pb::ByteString EncryptedPassword {
      get { return encryptedPassword_; }
      set {
        encryptedPassword_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "credentials_type" field.</summary>
    public const int CredentialsTypeFieldNumber = 15;
    /// <summary>
    /// The setter rejects null. Tag 122 (15*8+2) is the last tag here that fits in a single byte,
    /// because fields 16 and above need a two-byte varint tag.
    /// </summary>
    private string credentialsType_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CredentialsType {
      get { return credentialsType_; }
      set {
        credentialsType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "user_name" field.</summary>
    public const int UserNameFieldNumber = 16;
    /// <summary>
    /// Field 16 is the first field whose tag takes two bytes, which is why CalculateSize adds 2
    /// rather than 1 for this field and for all later ones.
    /// </summary>
    private string userName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string UserName {
      get { return userName_; }
      set {
        userName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "domain" field.</summary>
    public const int DomainFieldNumber = 17;
    private string domain_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Domain {
      get { return domain_; }
      set {
        domain_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ticket_hash" field.</summary>
    public const int TicketHashFieldNumber = 18;
    /// <summary>
    /// Compared by content in Equals through ByteString's equality operator. An empty value is not
    /// written.
    /// </summary>
    private pb::ByteString ticketHash_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pb::ByteString TicketHash {
      get { return ticketHash_; }
      set {
        ticketHash_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "launch_ref_hash" field.</summary>
    public const int LaunchRefHashFieldNumber = 19;
    private pb::ByteString launchRefHash_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pb::ByteString LaunchRefHash {
      get { return launchRefHash_; }
      set {
        launchRefHash_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "session_key" field.</summary>
    public const int SessionKeyFieldNumber = 20;
    /// <summary>
    /// This Guid is a message type from this namespace, not System.Guid. Null means absent, and
    /// MergeFrom merges into an existing instance rather than replacing it.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid sessionKey_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid SessionKey {
      get { return sessionKey_; }
      set {
        sessionKey_ = value;
      }
    }

    /// <summary>Field number for the "session_sharing_key" field.</summary>
    public const int SessionSharingKeyFieldNumber = 21;
    /// <summary>
    /// The setter rejects null. Written under field 21 when non-empty.
    /// </summary>
    private string sessionSharingKey_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SessionSharingKey {
      get { return sessionSharingKey_; }
      set {
        sessionSharingKey_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "is_reconnect" field.</summary>
    public const int IsReconnectFieldNumber = 22;
    /// <summary>
    /// Written as the two-byte tag for field 22 plus one value byte, and only when true.
    /// </summary>
    private bool isReconnect_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool IsReconnect {
      get { return isReconnect_; }
      set {
        isReconnect_ = value;
      }
    }

    /// <summary>Field number for the "is_session_sharing_app_launch" field.</summary>
    public const int IsSessionSharingAppLaunchFieldNumber = 23;
    /// <summary>
    /// Serialized only when true, like the other boolean fields.
    /// </summary>
    private bool isSessionSharingAppLaunch_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool IsSessionSharingAppLaunch {
      get { return isSessionSharingAppLaunch_; }
      set {
        isSessionSharingAppLaunch_ = value;
      }
    }

    /// <summary>Field number for the "messages" field.</summary>
    public const int MessagesFieldNumber = 24;
    /// <summary>
    /// Tag 194 is 24*8+2. As a varint it takes two bytes, which the codec handles for every
    /// element.
    /// </summary>
    private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CommandQueueMessage> _repeated_messages_codec
        = pb::FieldCodec.ForMessage(194, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CommandQueueMessage.Parser);
    /// <summary>
    /// The list is appended to by both MergeFrom overloads and is never replaced.
    /// </summary>
    private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CommandQueueMessage> messages_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CommandQueueMessage>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CommandQueueMessage> Messages {
      get { return messages_; }
    }

    /// <summary>Field number for the "is_anonymous" field.</summary>
    public const int IsAnonymousFieldNumber = 25;
    /// <summary>
    /// Written only when true.
    /// </summary>
    private bool isAnonymous_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool IsAnonymous {
      get { return isAnonymous_; }
      set {
        isAnonymous_ = value;
      }
    }

    /// <summary>Field number for the "connection_mode" field.</summary>
    public const int ConnectionModeFieldNumber = 26;
    /// <summary>
    /// The setter rejects null, and an empty value is not written.
    /// </summary>
    private string connectionMode_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ConnectionMode {
      get { return connectionMode_; }
      set {
        connectionMode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "session_to_linger_after_last_app" field.</summary>
    public const int SessionToLingerAfterLastAppFieldNumber = 27;
    /// <summary>
    /// Written only when true, costing three bytes in all.
    /// </summary>
    private bool sessionToLingerAfterLastApp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool SessionToLingerAfterLastApp {
      get { return sessionToLingerAfterLastApp_; }
      set {
        sessionToLingerAfterLastApp_ = value;
      }
    }

    /// <summary>Field number for the "disable_anonymous_auto_logoff" field.</summary>
    public const int DisableAnonymousAutoLogoffFieldNumber = 28;
    /// <summary>
    /// Written only when true, costing three bytes in all.
    /// </summary>
    private bool disableAnonymousAutoLogoff_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool DisableAnonymousAutoLogoff {
      get { return disableAnonymousAutoLogoff_; }
      set {
        disableAnonymousAutoLogoff_ = value;
      }
    }

    /// <summary>Field number for the "tenant_id" field.</summary>
    public const int TenantIdFieldNumber = 29;
    /// <summary>
    /// Same message type as SessionKey. Null means absent, and when present it is merged into
    /// rather than replaced.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid tenantId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid TenantId {
      get { return tenantId_; }
      set {
        tenantId_ = value;
      }
    }

    /// <summary>Field number for the "user_id" field.</summary>
    public const int UserIdFieldNumber = 30;
    /// <summary>
    /// The setter rejects null, and an empty value is not written.
    /// </summary>
    private string userId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string UserId {
      get { return userId_; }
      set {
        userId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "session_data" field.</summary>
    public const int SessionDataFieldNumber = 31;
    /// <summary>
    /// Tag 250 is 31*8+2. It uses the same element type as SessionProperties but keeps a separate
    /// list and tag, so the two lists stay apart on the wire.
    /// </summary>
    private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValuePair> _repeated_sessionData_codec
        = pb::FieldCodec.ForMessage(250, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValuePair.Parser);
    private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValuePair> sessionData_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValuePair>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValuePair> SessionData {
      get { return sessionData_; }
    }

    /// <summary>Field number for the "user_token" field.</summary>
    public const int UserTokenFieldNumber = 32;
    /// <summary>
    /// Field 32 is the first field whose tag needs a second varint byte of 2, which is why WriteTo
    /// emits 130,2 for it.
    /// </summary>
    private string userToken_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string UserToken {
      get { return userToken_; }
      set {
        userToken_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "transactionID" field.</summary>
    public const int TransactionIDFieldNumber = 33;
    /// <summary>
    /// The setter rejects null, and an empty value is not written.
    /// </summary>
    private string transactionID_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TransactionID {
      get { return transactionID_; }
      set {
        transactionID_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "trace_context" field.</summary>
    public const int TraceContextFieldNumber = 34;
    /// <summary>
    /// Null means absent. This is the highest field number, so it is written last before the
    /// unknown fields.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.TraceContext traceContext_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.TraceContext TraceContext {
      get { return traceContext_; }
      set {
        traceContext_ = value;
      }
    }

    /// <summary>
    /// The as-cast gives null for a null argument or an object of another type, and the typed
    /// overload then returns false.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PrepareRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PrepareRequest other) {
      // Returns false on null before any field is read, so a caller may pass null without a check.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // Identity short-circuit: an instance equals itself without a comparison of all 34 fields.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals returns true when both are null and false when only one is, and otherwise
      // uses the nested message's own Equals, so the comparison is deep.
      if (!object.Equals(Ticket, other.Ticket)) return false;
      if (Timeout != other.Timeout) return false;
      // String != compares ordinally with no culture or case folding, so "A" and "a" make two
      // requests unequal.
      if (LaunchToken != other.LaunchToken) return false;
      if (!object.Equals(ReservationToken, other.ReservationToken)) return false;
      if (BrokeringToken != other.BrokeringToken) return false;
      if (DirtyWorkstationOnConnect != other.DirtyWorkstationOnConnect) return false;
      // RepeatedField.Equals compares count and then each element in order, so the same entries in
      // a different order count as different.
      if(!ticketServices_.Equals(other.ticketServices_)) return false;
      if(!addressTypesRequested_.Equals(other.addressTypesRequested_)) return false;
      if(!sessionProperties_.Equals(other.sessionProperties_)) return false;
      if (!object.Equals(Settings, other.Settings)) return false;
      if (Protocol != other.Protocol) return false;
      if(!reverseSeamlessApps_.Equals(other.reverseSeamlessApps_)) return false;
      if (!object.Equals(ResourceDetails, other.ResourceDetails)) return false;
      // ByteString's != operator compares the bytes, not the references, so two separately read
      // copies of the same bytes are equal.
      if (EncryptedPassword != other.EncryptedPassword) return false;
      if (CredentialsType != other.CredentialsType) return false;
      if (UserName != other.UserName) return false;
      if (Domain != other.Domain) return false;
      if (TicketHash != other.TicketHash) return false;
      if (LaunchRefHash != other.LaunchRefHash) return false;
      if (!object.Equals(SessionKey, other.SessionKey)) return false;
      if (SessionSharingKey != other.SessionSharingKey) return false;
      if (IsReconnect != other.IsReconnect) return false;
      if (IsSessionSharingAppLaunch != other.IsSessionSharingAppLaunch) return false;
      if(!messages_.Equals(other.messages_)) return false;
      if (IsAnonymous != other.IsAnonymous) return false;
      if (ConnectionMode != other.ConnectionMode) return false;
      if (SessionToLingerAfterLastApp != other.SessionToLingerAfterLastApp) return false;
      if (DisableAnonymousAutoLogoff != other.DisableAnonymousAutoLogoff) return false;
      if (!object.Equals(TenantId, other.TenantId)) return false;
      if (UserId != other.UserId) return false;
      if(!sessionData_.Equals(other.sessionData_)) return false;
      if (UserToken != other.UserToken) return false;
      if (TransactionID != other.TransactionID) return false;
      if (!object.Equals(TraceContext, other.TraceContext)) return false;
      // Compared last, so two messages that match on all known fields still differ if one kept
      // unrecognized tags that the other lacks.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each field that is not at its default. Default-valued
      // fields are skipped, so an unset field and one set to its default give the same hash, which
      // matches Equals treating them as equal.
      int hash = 1;
      // The hash reads the current field values, so changing a message while it is a dictionary
      // key or set member leaves it in the wrong bucket.
      if (ticket_ != null) hash ^= Ticket.GetHashCode();
      if (Timeout != 0) hash ^= Timeout.GetHashCode();
      // String hashes in .NET can differ between processes, so this value is not fit for
      // persisting or for comparing across machines.
      if (LaunchToken.Length != 0) hash ^= LaunchToken.GetHashCode();
      if (reservationToken_ != null) hash ^= ReservationToken.GetHashCode();
      if (BrokeringToken.Length != 0) hash ^= BrokeringToken.GetHashCode();
      if (DirtyWorkstationOnConnect != false) hash ^= DirtyWorkstationOnConnect.GetHashCode();
      // Repeated lists are always mixed in, because a RepeatedField hashes by its elements in
      // order, and an empty list contributes a fixed value.
      hash ^= ticketServices_.GetHashCode();
      hash ^= addressTypesRequested_.GetHashCode();
      hash ^= sessionProperties_.GetHashCode();
      if (settings_ != null) hash ^= Settings.GetHashCode();
      if (Protocol.Length != 0) hash ^= Protocol.GetHashCode();
      hash ^= reverseSeamlessApps_.GetHashCode();
      if (resourceDetails_ != null) hash ^= ResourceDetails.GetHashCode();
      if (EncryptedPassword.Length != 0) hash ^= EncryptedPassword.GetHashCode();
      if (CredentialsType.Length != 0) hash ^= CredentialsType.GetHashCode();
      if (UserName.Length != 0) hash ^= UserName.GetHashCode();
      if (Domain.Length != 0) hash ^= Domain.GetHashCode();
      if (TicketHash.Length != 0) hash ^= TicketHash.GetHashCode();
      if (LaunchRefHash.Length != 0) hash ^= LaunchRefHash.GetHashCode();
      if (sessionKey_ != null) hash ^= SessionKey.GetHashCode();
      if (SessionSharingKey.Length != 0) hash ^= SessionSharingKey.GetHashCode();
      if (IsReconnect != false) hash ^= IsReconnect.GetHashCode();
      if (IsSessionSharingAppLaunch != false) hash ^= IsSessionSharingAppLaunch.GetHashCode();
      hash ^= messages_.GetHashCode();
      if (IsAnonymous != false) hash ^= IsAnonymous.GetHashCode();
      if (ConnectionMode.Length != 0) hash ^= ConnectionMode.GetHashCode();
      if (SessionToLingerAfterLastApp != false) hash ^= SessionToLingerAfterLastApp.GetHashCode();
      if (DisableAnonymousAutoLogoff != false) hash ^= DisableAnonymousAutoLogoff.GetHashCode();
      if (tenantId_ != null) hash ^= TenantId.GetHashCode();
      if (UserId.Length != 0) hash ^= UserId.GetHashCode();
      hash ^= sessionData_.GetHashCode();
      if (UserToken.Length != 0) hash ^= UserToken.GetHashCode();
      if (TransactionID.Length != 0) hash ^= TransactionID.GetHashCode();
      if (traceContext_ != null) hash ^= TraceContext.GetHashCode();
      // Included only when unknown tags were read, which keeps the hash in line with the final
      // check in Equals.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Renders the message as JSON through the descriptor for logs and debugging. It is not meant
      // as a stable wire or storage format.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // Each present field is written as its tag byte(s) followed by its value. The tag is field
      // number times 8 plus the wire type, so 10 is field 1 with wire type 2, a length-prefixed
      // nested message.
      if (ticket_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Ticket);
      }
      if (Timeout != 0) {
        // Tag 16 is field 2 times 8 with wire type 0 (varint), followed by the int32 value.
        output.WriteRawTag(16);
        output.WriteInt32(Timeout);
      }
      if (LaunchToken.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(LaunchToken);
      }
      if (reservationToken_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(ReservationToken);
      }
      if (BrokeringToken.Length != 0) {
        // Tag 42 is 5*8+2: a length prefix, then the UTF-8 bytes of the string.
        output.WriteRawTag(42);
        output.WriteString(BrokeringToken);
      }
      if (DirtyWorkstationOnConnect != false) {
        // Tag 48 is 6*8+0, and the boolean follows as a one-byte varint of 0 or 1.
        output.WriteRawTag(48);
        output.WriteBool(DirtyWorkstationOnConnect);
      }
      // RepeatedField.WriteTo writes each element under the codec's tag and writes nothing at all
      // for an empty list.
      ticketServices_.WriteTo(output, _repeated_ticketServices_codec);
      // The enum codec carries a length-delimited tag, so the values are written packed in one
      // block rather than with one tag per value.
      addressTypesRequested_.WriteTo(output, _repeated_addressTypesRequested_codec);
      sessionProperties_.WriteTo(output, _repeated_sessionProperties_codec);
      if (settings_ != null) {
        output.WriteRawTag(82);
        output.WriteMessage(Settings);
      }
      if (Protocol.Length != 0) {
        output.WriteRawTag(90);
        output.WriteString(Protocol);
      }
      reverseSeamlessApps_.WriteTo(output, _repeated_reverseSeamlessApps_codec);
      if (resourceDetails_ != null) {
        output.WriteRawTag(106);
        output.WriteMessage(ResourceDetails);
      }
      // Tag 114 is 14*8+2. The bytes are written as they are, behind a varint length.
      if (EncryptedPassword.Length != 0) {
        output.WriteRawTag(114);
        output.WriteBytes(EncryptedPassword);
      }
      if (CredentialsType.Length != 0) {
        output.WriteRawTag(122);
        output.WriteString(CredentialsType);
      }
      if (UserName.Length != 0) {
        // Field 16 with wire type 2 gives the value 130, which as a varint splits into a low byte
        // of 130 (7 data bits 2 plus the continuation bit) and a high byte of 1. So this field
        // takes two tag bytes.
        output.WriteRawTag(130, 1);
        output.WriteString(UserName);
      }
      if (Domain.Length != 0) {
        output.WriteRawTag(138, 1);
        output.WriteString(Domain);
      }
      if (TicketHash.Length != 0) {
        output.WriteRawTag(146, 1);
        output.WriteBytes(TicketHash);
      }
      if (LaunchRefHash.Length != 0) {
        output.WriteRawTag(154, 1);
        output.WriteBytes(LaunchRefHash);
      }
      if (sessionKey_ != null) {
        // 162,1 is the varint form of 20*8+2 = 162, the length-delimited tag for the nested
        // session key message.
        output.WriteRawTag(162, 1);
        output.WriteMessage(SessionKey);
      }
      if (SessionSharingKey.Length != 0) {
        output.WriteRawTag(170, 1);
        output.WriteString(SessionSharingKey);
      }
      if (IsReconnect != false) {
        // 176,1 is the varint form of 22*8+0 = 176, a varint tag for the boolean.
        output.WriteRawTag(176, 1);
        output.WriteBool(IsReconnect);
      }
      if (IsSessionSharingAppLaunch != false) {
        output.WriteRawTag(184, 1);
        output.WriteBool(IsSessionSharingAppLaunch);
      }
      // Messages sits between fields 23 and 25 so that the output stays in ascending field-number
      // order.
      messages_.WriteTo(output, _repeated_messages_codec);
      if (IsAnonymous != false) {
        output.WriteRawTag(200, 1);
        output.WriteBool(IsAnonymous);
      }
      if (ConnectionMode.Length != 0) {
        output.WriteRawTag(210, 1);
        output.WriteString(ConnectionMode);
      }
      if (SessionToLingerAfterLastApp != false) {
        output.WriteRawTag(216, 1);
        output.WriteBool(SessionToLingerAfterLastApp);
      }
      if (DisableAnonymousAutoLogoff != false) {
        output.WriteRawTag(224, 1);
        output.WriteBool(DisableAnonymousAutoLogoff);
      }
      if (tenantId_ != null) {
        // 234,1 is the varint form of 29*8+2 = 234.
        output.WriteRawTag(234, 1);
        output.WriteMessage(TenantId);
      }
      if (UserId.Length != 0) {
        output.WriteRawTag(242, 1);
        output.WriteString(UserId);
      }
      // Written between fields 30 and 32 to keep the field-number order.
      sessionData_.WriteTo(output, _repeated_sessionData_codec);
      if (UserToken.Length != 0) {
        // 32*8+2 = 258 gives a first varint byte of (258 & 127) | 128 = 130 and a second byte of
        // 258 >> 7 = 2. MergeFrom matches the decoded value 258.
        output.WriteRawTag(130, 2);
        output.WriteString(UserToken);
      }
      if (TransactionID.Length != 0) {
        output.WriteRawTag(138, 2);
        output.WriteString(TransactionID);
      }
      if (traceContext_ != null) {
        // 146,2 is the varint form of 34*8+2 = 274, the highest tag in this message.
        output.WriteRawTag(146, 2);
        output.WriteMessage(TraceContext);
      }
      // Unknown fields are appended after all known ones, so their position in the output may
      // differ from where they appeared in the input.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Must add exactly the bytes that WriteTo emits, under the same conditions. The library uses
      // this figure for length prefixes and buffer sizing, so a field added to one method has to
      // be added to the other as well.
      int size = 0;
      if (ticket_ != null) {
        // 1 is the one-byte tag. ComputeMessageSize already counts the nested message's varint
        // length prefix along with its body.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Ticket);
      }
      if (Timeout != 0) {
        // Adds the one-byte tag plus the int32 varint length, which ranges from 1 byte for small
        // values up to 10 bytes for negatives.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Timeout);
      }
      if (LaunchToken.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LaunchToken);
      }
      if (reservationToken_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ReservationToken);
      }
      if (BrokeringToken.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(BrokeringToken);
      }
      if (DirtyWorkstationOnConnect != false) {
        // One tag byte plus one byte for the boolean, so a true flag among fields 1 to 15 costs 2
        // bytes.
        size += 1 + 1;
      }
      // The repeated field computes the tags and payloads of all its elements with the same codec
      // used for writing. For the packed enum list that means one tag, one length and the packed
      // values.
      size += ticketServices_.CalculateSize(_repeated_ticketServices_codec);
      size += addressTypesRequested_.CalculateSize(_repeated_addressTypesRequested_codec);
      size += sessionProperties_.CalculateSize(_repeated_sessionProperties_codec);
      if (settings_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Settings);
      }
      if (Protocol.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Protocol);
      }
      size += reverseSeamlessApps_.CalculateSize(_repeated_reverseSeamlessApps_codec);
      if (resourceDetails_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ResourceDetails);
      }
      if (EncryptedPassword.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(EncryptedPassword);
      }
      if (CredentialsType.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CredentialsType);
      }
      if (UserName.Length != 0) {
        // Fields 16 and above use the 2-byte tag counted here. ComputeStringSize adds the length
        // prefix and the UTF-8 byte count.
        size += 2 + pb::CodedOutputStream.ComputeStringSize(UserName);
      }
      if (Domain.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(Domain);
      }
      if (TicketHash.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeBytesSize(TicketHash);
      }
      if (LaunchRefHash.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeBytesSize(LaunchRefHash);
      }
      if (sessionKey_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SessionKey);
      }
      if (SessionSharingKey.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(SessionSharingKey);
      }
      if (IsReconnect != false) {
        // Two tag bytes plus one value byte: a true IsReconnect adds 3 to the size.
        size += 2 + 1;
      }
      if (IsSessionSharingAppLaunch != false) {
        size += 2 + 1;
      }
      size += messages_.CalculateSize(_repeated_messages_codec);
      if (IsAnonymous != false) {
        size += 2 + 1;
      }
      if (ConnectionMode.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(ConnectionMode);
      }
      if (SessionToLingerAfterLastApp != false) {
        size += 2 + 1;
      }
      if (DisableAnonymousAutoLogoff != false) {
        size += 2 + 1;
      }
      if (tenantId_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(TenantId);
      }
      if (UserId.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(UserId);
      }
      // Counts the entries of the field-31 list in the same position where WriteTo writes them.
      size += sessionData_.CalculateSize(_repeated_sessionData_codec);
      if (UserToken.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(UserToken);
      }
      if (TransactionID.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(TransactionID);
      }
      if (traceContext_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(TraceContext);
      }
      // Adds the stored unknown tags, matching what WriteTo appends after the known fields.
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PrepareRequest other) {
      // A null source is a no-op rather than an error.
      if (other == null) {
        return;
      }
      if (other.ticket_ != null) {
        // When the target lacks the sub-message, an empty one is created first so that the merge
        // fills it instead of taking over the source's instance.
        if (ticket_ == null) {
          ticket_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Ticket();
        }
        Ticket.MergeFrom(other.Ticket);
      }
      // Only non-zero values overwrite. A source Timeout of 0 leaves the target's value alone, so
      // a merge can never reset a scalar to its default.
      if (other.Timeout != 0) {
        Timeout = other.Timeout;
      }
      if (other.LaunchToken.Length != 0) {
        LaunchToken = other.LaunchToken;
      }
      if (other.reservationToken_ != null) {
        if (reservationToken_ == null) {
          reservationToken_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReservationToken();
        }
        ReservationToken.MergeFrom(other.ReservationToken);
      }
      if (other.BrokeringToken.Length != 0) {
        BrokeringToken = other.BrokeringToken;
      }
      if (other.DirtyWorkstationOnConnect != false) {
        DirtyWorkstationOnConnect = other.DirtyWorkstationOnConnect;
      }
      // Appends the source's entries after the existing ones. Nothing is deduplicated or replaced.
      ticketServices_.Add(other.ticketServices_);
      addressTypesRequested_.Add(other.addressTypesRequested_);
      sessionProperties_.Add(other.sessionProperties_);
      if (other.settings_ != null) {
        if (settings_ == null) {
          settings_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ValidateReplySettings();
        }
        Settings.MergeFrom(other.Settings);
      }
      if (other.Protocol.Length != 0) {
        Protocol = other.Protocol;
      }
      reverseSeamlessApps_.Add(other.reverseSeamlessApps_);
      if (other.resourceDetails_ != null) {
        if (resourceDetails_ == null) {
          resourceDetails_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ResourceDetails();
        }
        ResourceDetails.MergeFrom(other.ResourceDetails);
      }
      // An empty source byte string leaves the target's bytes unchanged.
      if (other.EncryptedPassword.Length != 0) {
        EncryptedPassword = other.EncryptedPassword;
      }
      if (other.CredentialsType.Length != 0) {
        CredentialsType = other.CredentialsType;
      }
      if (other.UserName.Length != 0) {
        UserName = other.UserName;
      }
      if (other.Domain.Length != 0) {
        Domain = other.Domain;
      }
      if (other.TicketHash.Length != 0) {
        TicketHash = other.TicketHash;
      }
      if (other.LaunchRefHash.Length != 0) {
        LaunchRefHash = other.LaunchRefHash;
      }
      if (other.sessionKey_ != null) {
        if (sessionKey_ == null) {
          sessionKey_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid();
        }
        SessionKey.MergeFrom(other.SessionKey);
      }
      if (other.SessionSharingKey.Length != 0) {
        SessionSharingKey = other.SessionSharingKey;
      }
      // A false source flag is treated as unset, so merging cannot clear a flag that is true on
      // the target.
      if (other.IsReconnect != false) {
        IsReconnect = other.IsReconnect;
      }
      if (other.IsSessionSharingAppLaunch != false) {
        IsSessionSharingAppLaunch = other.IsSessionSharingAppLaunch;
      }
      messages_.Add(other.messages_);
      if (other.IsAnonymous != false) {
        IsAnonymous = other.IsAnonymous;
      }
      if (other.ConnectionMode.Length != 0) {
        ConnectionMode = other.ConnectionMode;
      }
      if (other.SessionToLingerAfterLastApp != false) {
        SessionToLingerAfterLastApp = other.SessionToLingerAfterLastApp;
      }
      if (other.DisableAnonymousAutoLogoff != false) {
        DisableAnonymousAutoLogoff = other.DisableAnonymousAutoLogoff;
      }
      if (other.tenantId_ != null) {
        if (tenantId_ == null) {
          tenantId_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid();
        }
        TenantId.MergeFrom(other.TenantId);
      }
      if (other.UserId.Length != 0) {
        UserId = other.UserId;
      }
      sessionData_.Add(other.sessionData_);
      if (other.UserToken.Length != 0) {
        UserToken = other.UserToken;
      }
      if (other.TransactionID.Length != 0) {
        TransactionID = other.TransactionID;
      }
      if (other.traceContext_ != null) {
        if (traceContext_ == null) {
          traceContext_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.TraceContext();
        }
        TraceContext.MergeFrom(other.TraceContext);
      }
      // Combines both unknown-field sets, so tags that neither side recognizes still reach the
      // output.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      // Reads fields until the input runs out or the current nested-message limit is reached. The
      // same field may appear several times and in any order.
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop. The value is the decoded
      // varint, which is why later cases use numbers such as 130 and 258 rather than their raw
      // bytes.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Any tag without a matching case is stored instead of dropped. This includes a known
            // field sent with a different wire type: field 2 as length-delimited gives tag 18,
            // which lands here and not in the Timeout case.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          case 10: {
            // When the field appears again, the new bytes are merged into the existing sub-message
            // rather than replacing it.
            if (ticket_ == null) {
              ticket_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Ticket();
            }
            input.ReadMessage(ticket_);
            break;
          }
          case 16: {
            // For scalar fields the last occurrence in the input wins.
            Timeout = input.ReadInt32();
            break;
          }
          case 26: {
            // The property setter is used, so the null check applies, though ReadString yields a
            // string and not null.
            LaunchToken = input.ReadString();
            break;
          }
          case 34: {
            if (reservationToken_ == null) {
              reservationToken_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReservationToken();
            }
            input.ReadMessage(reservationToken_);
            break;
          }
          case 42: {
            BrokeringToken = input.ReadString();
            break;
          }
          case 48: {
            DirtyWorkstationOnConnect = input.ReadBool();
            break;
          }
          case 58: {
            // Each occurrence of tag 58 adds one element, so the order of elements follows the
            // order on the wire.
            ticketServices_.AddEntriesFrom(input, _repeated_ticketServices_codec);
            break;
          }
          // 66 is the packed form (8*8+2) and 64 the unpacked form (8*8+0). Both are accepted and
          // end up in the same list, whichever form the sender used.
          case 66:
          case 64: {
            addressTypesRequested_.AddEntriesFrom(input, _repeated_addressTypesRequested_codec);
            break;
          }
          case 74: {
            sessionProperties_.AddEntriesFrom(input, _repeated_sessionProperties_codec);
            break;
          }
          case 82: {
            if (settings_ == null) {
              settings_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ValidateReplySettings();
            }
            input.ReadMessage(settings_);
            break;
          }
          case 90: {
            Protocol = input.ReadString();
            break;
          }
          case 98: {
            reverseSeamlessApps_.AddEntriesFrom(input, _repeated_reverseSeamlessApps_codec);
            break;
          }
          case 106: {
            if (resourceDetails_ == null) {
              resourceDetails_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ResourceDetails();
            }
            input.ReadMessage(resourceDetails_);
            break;
          }
          case 114: {
            // Reads the length-prefixed bytes and replaces any earlier value.
            EncryptedPassword = input.ReadBytes();
            break;
          }
          case 122: {
            CredentialsType = input.ReadString();
            break;
          }
          // 130 is the decoded tag 16*8+2 for UserName, which on the wire is the two bytes 130,1.
          case 130: {
            UserName = input.ReadString();
            break;
          }
          case 138: {
            Domain = input.ReadString();
            break;
          }
          case 146: {
            TicketHash = input.ReadBytes();
            break;
          }
          case 154: {
            LaunchRefHash = input.ReadBytes();
            break;
          }
          case 162: {
            if (sessionKey_ == null) {
              sessionKey_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid();
            }
            input.ReadMessage(sessionKey_);
            break;
          }
          case 170: {
            SessionSharingKey = input.ReadString();
            break;
          }
          case 176: {
            // 176 is 22*8+0. The next varint is read as a boolean, and any non-zero value counts
            // as true.
            IsReconnect = input.ReadBool();
            break;
          }
          case 184: {
            IsSessionSharingAppLaunch = input.ReadBool();
            break;
          }
          case 194: {
            // Tag 194 adds one CommandQueueMessage per occurrence.
            messages_.AddEntriesFrom(input, _repeated_messages_codec);
            break;
          }
          case 200: {
            IsAnonymous = input.ReadBool();
            break;
          }
          case 210: {
            ConnectionMode = input.ReadString();
            break;
          }
          case 216: {
            SessionToLingerAfterLastApp = input.ReadBool();
            break;
          }
          case 224: {
            DisableAnonymousAutoLogoff = input.ReadBool();
            break;
          }
          case 234: {
            // TenantId is merged into if it is already present, like the other sub-messages.
            if (tenantId_ == null) {
              tenantId_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid();
            }
            input.ReadMessage(tenantId_);
            break;
          }
          case 242: {
            UserId = input.ReadString();
            break;
          }
          case 250: {
            // Tag 250 appends one entry to SessionData. Entries under tag 74 go to
            // SessionProperties instead, even though both lists hold the same type.
            sessionData_.AddEntriesFrom(input, _repeated_sessionData_codec);
            break;
          }
          // 258 is 32*8+2, decoded from the wire bytes 130,2.
          case 258: {
            UserToken = input.ReadString();
            break;
          }
          case 266: {
            TransactionID = input.ReadString();
            break;
          }
          case 274: {
            // Highest known field. Any tag beyond it, or any unmatched one, goes to the default
            // case.
            if (traceContext_ == null) {
              traceContext_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.TraceContext();
            }
            input.ReadMessage(traceContext_);
            break;
          }
        }
      }
    }

  }
}

#endregion Designer generated code
