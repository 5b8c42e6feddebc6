/*
 * Holds one logon request as a protobuf message of 27 fields and handles copying, equality,
 * hashing, binary encoding, size calculation and merging for it. Fields keep proto3 defaults:
 * empty strings and byte strings, zero numbers, false flags, and null for nested messages. A field
 * still at its default is never written, never hashed and never copied over by a merge. WriteTo
 * and CalculateSize walk the fields in the same order with the same conditions. The stream
 * MergeFrom reverses WriteTo, and it keeps any tag it does not know in _unknownFields so that tag
 * is written out again.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

#region Messages
/// <summary>
/// Sealed message type. Every string and byte-string property rejects null, so a field is cleared
/// by setting its default value, not null; nested message properties do accept null, and null means
/// the field is absent.
/// </summary>
public sealed class LogonRequest : pb::IMessage<LogonRequest> {
  /// <summary>
  /// Shared factory used by Parser; each parse starts from a fresh instance made by the
  /// parameterless constructor and then merges the input into it.
  /// </summary>
  private static readonly pb::MessageParser<LogonRequest> _parser = new pb::MessageParser<LogonRequest>(() => new LogonRequest());
  /// <summary>
  /// Stays null until the stream MergeFrom meets a tag that no case handles, so a message built in
  /// code carries no unknown-field set at all.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;

  /// <summary>
  /// Entry point for decoding; its ParseFrom methods call the stream MergeFrom below on a new
  /// instance.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public static pb::MessageParser<LogonRequest> Parser { get { return _parser; } }

  /// <summary>
  /// Looks the schema up by position 54 in the reflection class's message list, so that index has
  /// to match where this message sits in the schema file.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public static pbr::MessageDescriptor Descriptor {
    get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[54]; }
  }

  /// <summary>
  /// Satisfies the non-generic IMessage interface by returning the same static descriptor, so
  /// reflection gets the same answer through the interface or through the type.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public LogonRequest() {
  }
  /// <summary>
  /// Copy constructor behind Clone. Strings and ByteString values are immutable, so they are shared
  /// as they are; nested messages, the services list and unknown fields are cloned, so changes made
  /// through the copy do not reach the source.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public LogonRequest(LogonRequest other) : this() {
    workerId_ = other.workerId_;
    sequenceNumber_ = other.sequenceNumber_;
    // A null source field stays null, so a field that was absent in the source is still absent in
    // the copy, not set to an empty message.
    Timestamp = other.timestamp_ != null ? other.Timestamp.Clone() : null;
    SessionKey = other.sessionKey_ != null ? other.SessionKey.Clone() : null;
    protocol_ = other.protocol_;
    isBrokered_ = other.isBrokered_;
    appState_ = other.appState_;
    userSid_ = other.userSid_;
    displayUserName_ = other.displayUserName_;
    displayDomain_ = other.displayDomain_;
    // Reads the backing field directly, unlike the Timestamp line, but the result is the same
    // because the getter only returns that field.
    ClientIp = other.clientIp_ != null ? other.clientIp_.Clone() : null;
    ConnectedViaIp = other.connectedViaIp_ != null ? other.connectedViaIp_.Clone() : null;
    clientName_ = other.clientName_;
    clientHardwareId_ = other.clientHardwareId_;
    clientProductId_ = other.clientProductId_;
    clientVersion_ = other.clientVersion_;
    clientBuildNumber_ = other.clientBuildNumber_;
    encryptionLevel_ = other.encryptionLevel_;
    displayHorizontalResolution_ = other.displayHorizontalResolution_;
    displayVerticalResolution_ = other.displayVerticalResolution_;
    rdsCalId_ = other.rdsCalId_;
    rdsCal_ = other.rdsCal_;
    logonComplete_ = other.logonComplete_;
    isAnonymous_ = other.isAnonymous_;
    connectionMode_ = other.connectionMode_;
    sessionToken_ = other.sessionToken_;
    // The services field is readonly, so it cannot be replaced here; the copy gets its own list
    // from Clone and keeps it for the rest of its life.
    services_ = other.services_.Clone();
    // Gives the copy its own unknown-field set, so tags this class does not understand survive a
    // clone and are written again by WriteTo.
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  /// <summary>
  /// Deep copy through the copy constructor, meant for callers that want to change a request
  /// without affecting the source.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public LogonRequest Clone() {
    return new LogonRequest(this);
  }

  /// <summary>Field number for the "WorkerId" field.</summary>
  public const int WorkerIdFieldNumber = 1;
  /// <summary>
  /// Starts as "" rather than null, which lets Equals, GetHashCode, WriteTo and CalculateSize read
  /// Length with no null check.
  /// </summary>
  private string workerId_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string WorkerId {
    get { return workerId_; }
    set {
      // Throws ArgumentNullException on null, which keeps the non-null rule that every Length
      // check in this class depends on.
      workerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "SequenceNumber" field.</summary>
  public const int SequenceNumberFieldNumber = 2;
  /// <summary>
  /// Encoded as a plain varint: 300 takes two bytes after the one-byte tag 16, so three in all,
  /// while any negative value takes ten bytes.
  /// </summary>
  private long sequenceNumber_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public long SequenceNumber {
    get { return sequenceNumber_; }
    set {
      sequenceNumber_ = value;
    }
  }

  /// <summary>Field number for the "Timestamp" field.</summary>
  public const int TimestampFieldNumber = 3;
  /// <summary>
  /// Null means the field is absent; setting an empty DateTime instead still writes tag 26 with a
  /// zero length, because presence is tested with null and not with content.
  /// </summary>
  private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime timestamp_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime Timestamp {
    get { return timestamp_; }
    set {
      timestamp_ = value;
    }
  }

  /// <summary>Field number for the "SessionKey" field.</summary>
  public const int SessionKeyFieldNumber = 4;
  private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid sessionKey_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid SessionKey {
    get { return sessionKey_; }
    set {
      sessionKey_ = value;
    }
  }

  /// <summary>Field number for the "Protocol" field.</summary>
  public const int ProtocolFieldNumber = 5;
  private string protocol_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string Protocol {
    get { return protocol_; }
    set {
      protocol_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "IsBrokered" field.</summary>
  public const int IsBrokeredFieldNumber = 6;
  private bool isBrokered_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool IsBrokered {
    get { return isBrokered_; }
    set {
      isBrokered_ = value;
    }
  }

  /// <summary>Field number for the "AppState" field.</summary>
  public const int AppStateFieldNumber = 7;
  private string appState_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string AppState {
    get { return appState_; }
    set {
      appState_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "UserSid" field.</summary>
  public const int UserSidFieldNumber = 8;
  private string userSid_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string UserSid {
    get { return userSid_; }
    set {
      userSid_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "DisplayUserName" field.</summary>
  public const int DisplayUserNameFieldNumber = 9;
  private string displayUserName_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string DisplayUserName {
    get { return displayUserName_; }
    set {
      displayUserName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "DisplayDomain" field.</summary>
  public const int DisplayDomainFieldNumber = 10;
  private string displayDomain_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string DisplayDomain {
    get { return displayDomain_; }
    set {
      displayDomain_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "ClientIp" field.</summary>
  public const int ClientIpFieldNumber = 11;
  private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress clientIp_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress ClientIp {
    get { return clientIp_; }
    set {
      clientIp_ = value;
    }
  }

  /// <summary>Field number for the "ConnectedViaIp" field.</summary>
  public const int ConnectedViaIpFieldNumber = 12;
  private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress connectedViaIp_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress ConnectedViaIp {
    get { return connectedViaIp_; }
    set {
      connectedViaIp_ = value;
    }
  }

  /// <summary>Field number for the "ClientName" field.</summary>
  public const int ClientNameFieldNumber = 13;
  private string clientName_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string ClientName {
    get { return clientName_; }
    set {
      clientName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "ClientHardwareId" field.</summary>
  public const int ClientHardwareIdFieldNumber = 14;
  /// <summary>
  /// Plain int32 varint: zero is skipped on the wire, and a negative value is sign-extended to ten
  /// bytes, which CalculateSize also counts.
  /// </summary>
  private int clientHardwareId_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int ClientHardwareId {
    get { return clientHardwareId_; }
    set {
      clientHardwareId_ = value;
    }
  }

  /// <summary>Field number for the "ClientProductId" field.</summary>
  public const int ClientProductIdFieldNumber = 15;
  private int clientProductId_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int ClientProductId {
    get { return clientProductId_; }
    set {
      clientProductId_ = value;
    }
  }

  /// <summary>Field number for the "ClientVersion" field.</summary>
  public const int ClientVersionFieldNumber = 16;
  private string clientVersion_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string ClientVersion {
    get { return clientVersion_; }
    set {
      clientVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "ClientBuildNumber" field.</summary>
  public const int ClientBuildNumberFieldNumber = 17;
  private string clientBuildNumber_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string ClientBuildNumber {
    get { return clientBuildNumber_; }
    set {
      clientBuildNumber_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "EncryptionLevel" field.</summary>
  public const int EncryptionLevelFieldNumber = 18;
  private int encryptionLevel_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int EncryptionLevel {
    get { return encryptionLevel_; }
    set {
      encryptionLevel_ = value;
    }
  }

  /// <summary>Field number for the "DisplayHorizontalResolution" field.</summary>
  public const int DisplayHorizontalResolutionFieldNumber = 19;
  private int displayHorizontalResolution_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int DisplayHorizontalResolution {
    get { return displayHorizontalResolution_; }
    set {
      displayHorizontalResolution_ = value;
    }
  }

  /// <summary>Field number for the "DisplayVerticalResolution" field.</summary>
  public const int DisplayVerticalResolutionFieldNumber = 20;
  private int displayVerticalResolution_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int DisplayVerticalResolution {
    get { return displayVerticalResolution_; }
    set {
      displayVerticalResolution_ = value;
    }
  }

  /// <summary>Field number for the "RdsCalId" field.</summary>
  public const int RdsCalIdFieldNumber = 21;
  private int rdsCalId_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int RdsCalId {
    get { return rdsCalId_; }
    set {
      rdsCalId_ = value;
    }
  }

  /// <summary>Field number for the "RdsCal" field.</summary>
  public const int RdsCalFieldNumber = 22;
  /// <summary>
  /// Empty by default; the setter refuses null, so an absent value and an empty value cannot be
  /// told apart, and neither one is written.
  /// </summary>
  private pb::ByteString rdsCal_ = pb::ByteString.Empty;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public pb::ByteString RdsCal {
    get { return rdsCal_; }
    set {
      rdsCal_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "LogonComplete" field.</summary>
  public const int LogonCompleteFieldNumber = 23;
  private bool logonComplete_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool LogonComplete {
    get { return logonComplete_; }
    set {
      logonComplete_ = value;
    }
  }

  /// <summary>Field number for the "IsAnonymous" field.</summary>
  public const int IsAnonymousFieldNumber = 24;
  private bool isAnonymous_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool IsAnonymous {
    get { return isAnonymous_; }
    set {
      isAnonymous_ = value;
    }
  }

  /// <summary>Field number for the "ConnectionMode" field.</summary>
  public const int ConnectionModeFieldNumber = 25;
  private string connectionMode_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string ConnectionMode {
    get { return connectionMode_; }
    set {
      connectionMode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "SessionToken" field.</summary>
  public const int SessionTokenFieldNumber = 26;
  /// <summary>
  /// Same rules as RdsCal: a non-null ByteString that is written only when it holds at least one
  /// byte.
  /// </summary>
  private pb::ByteString sessionToken_ = pb::ByteString.Empty;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public pb::ByteString SessionToken {
    get { return sessionToken_; }
    set {
      sessionToken_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "Services" field.</summary>
  public const int ServicesFieldNumber = 27;
  /// <summary>
  /// 218 is field 27 shifted left by three, plus wire type 2 (length-delimited), so 27 * 8 + 2 =
  /// 218; the codec writes that tag before each element and parses elements with
  /// ServiceReference.Parser.
  /// </summary>
  private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> _repeated_services_codec
      = pb::FieldCodec.ForMessage(218, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference.Parser);
  /// <summary>
  /// Readonly and exposed with only a getter; callers add, remove or clear items on the returned
  /// list instead of assigning a new one.
  /// </summary>
  private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> services_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> Services {
    get { return services_; }
  }

  /// <summary>
  /// Casts with as, so any object that is not a LogonRequest, null included, reaches the typed
  /// overload as null and compares unequal.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override bool Equals(object other) {
    return Equals(other as LogonRequest);
  }

  /// <summary>
  /// Compares field by field in field-number order and returns at the first difference, after the
  /// reference checks handle null and identical instances.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool Equals(LogonRequest other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (WorkerId != other.WorkerId) return false;
    if (SequenceNumber != other.SequenceNumber) return false;
    // The static object.Equals treats two nulls as equal and a null and a non-null value as
    // unequal, so an absent nested message never equals an empty one that is present.
    if (!object.Equals(Timestamp, other.Timestamp)) return false;
    if (!object.Equals(SessionKey, other.SessionKey)) return false;
    if (Protocol != other.Protocol) return false;
    if (IsBrokered != other.IsBrokered) return false;
    if (AppState != other.AppState) return false;
    if (UserSid != other.UserSid) return false;
    if (DisplayUserName != other.DisplayUserName) return false;
    if (DisplayDomain != other.DisplayDomain) return false;
    if (!object.Equals(ClientIp, other.ClientIp)) return false;
    if (!object.Equals(ConnectedViaIp, other.ConnectedViaIp)) return false;
    if (ClientName != other.ClientName) return false;
    if (ClientHardwareId != other.ClientHardwareId) return false;
    if (ClientProductId != other.ClientProductId) return false;
    if (ClientVersion != other.ClientVersion) return false;
    if (ClientBuildNumber != other.ClientBuildNumber) return false;
    if (EncryptionLevel != other.EncryptionLevel) return false;
    if (DisplayHorizontalResolution != other.DisplayHorizontalResolution) return false;
    if (DisplayVerticalResolution != other.DisplayVerticalResolution) return false;
    if (RdsCalId != other.RdsCalId) return false;
    // ByteString's == compares contents, so two separate buffers holding the same bytes count as
    // equal.
    if (RdsCal != other.RdsCal) return false;
    if (LogonComplete != other.LogonComplete) return false;
    if (IsAnonymous != other.IsAnonymous) return false;
    if (ConnectionMode != other.ConnectionMode) return false;
    if (SessionToken != other.SessionToken) return false;
    // The lists match only when they are the same length and every pair at the same position is
    // equal, so the same services in a different order make the requests unequal.
    if(!services_.Equals(other.services_)) return false;
    // Static Equals again: two null unknown-field sets are equal, but null and an empty set are
    // not.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override int GetHashCode() {
    // Starts at 1 and XORs in only the fields that are not at their default, so two instances that
    // Equals accepts always give the same hash whatever order they were built in.
    int hash = 1;
    if (WorkerId.Length != 0) hash ^= WorkerId.GetHashCode();
    if (SequenceNumber != 0L) hash ^= SequenceNumber.GetHashCode();
    if (timestamp_ != null) hash ^= Timestamp.GetHashCode();
    if (sessionKey_ != null) hash ^= SessionKey.GetHashCode();
    if (Protocol.Length != 0) hash ^= Protocol.GetHashCode();
    if (IsBrokered != false) hash ^= IsBrokered.GetHashCode();
    if (AppState.Length != 0) hash ^= AppState.GetHashCode();
    if (UserSid.Length != 0) hash ^= UserSid.GetHashCode();
    if (DisplayUserName.Length != 0) hash ^= DisplayUserName.GetHashCode();
    if (DisplayDomain.Length != 0) hash ^= DisplayDomain.GetHashCode();
    if (clientIp_ != null) hash ^= ClientIp.GetHashCode();
    if (connectedViaIp_ != null) hash ^= ConnectedViaIp.GetHashCode();
    if (ClientName.Length != 0) hash ^= ClientName.GetHashCode();
    if (ClientHardwareId != 0) hash ^= ClientHardwareId.GetHashCode();
    if (ClientProductId != 0) hash ^= ClientProductId.GetHashCode();
    if (ClientVersion.Length != 0) hash ^= ClientVersion.GetHashCode();
    if (ClientBuildNumber.Length != 0) hash ^= ClientBuildNumber.GetHashCode();
    if (EncryptionLevel != 0) hash ^= EncryptionLevel.GetHashCode();
    if (DisplayHorizontalResolution != 0) hash ^= DisplayHorizontalResolution.GetHashCode();
    if (DisplayVerticalResolution != 0) hash ^= DisplayVerticalResolution.GetHashCode();
    if (RdsCalId != 0) hash ^= RdsCalId.GetHashCode();
    if (RdsCal.Length != 0) hash ^= RdsCal.GetHashCode();
    if (LogonComplete != false) hash ^= LogonComplete.GetHashCode();
    if (IsAnonymous != false) hash ^= IsAnonymous.GetHashCode();
    if (ConnectionMode.Length != 0) hash ^= ConnectionMode.GetHashCode();
    if (SessionToken.Length != 0) hash ^= SessionToken.GetHashCode();
    // Mixed in whether or not the list is empty; an empty list still adds the same value each
    // time, so equal messages still agree.
    hash ^= services_.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override string ToString() {
    // Builds the library's diagnostic JSON form; it is meant for logs and debugging and not as a
    // wire format.
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void WriteTo(pb::CodedOutputStream output) {
    // Writes each non-default field as a tag followed by its value, in ascending field-number
    // order, then the services list, then any unknown fields. CalculateSize must mirror these
    // exact conditions, or buffers sized from it will not fit the output.
    if (WorkerId.Length != 0) {
      // Tag 10 is field 1 times 8 plus wire type 2 for a length-delimited string; WriteString then
      // adds the UTF-8 byte length and the bytes.
      output.WriteRawTag(10);
      output.WriteString(WorkerId);
    }
    if (SequenceNumber != 0L) {
      // 16 is field 2 times 8 with wire type 0 (varint), so it needs no length prefix.
      output.WriteRawTag(16);
      output.WriteInt64(SequenceNumber);
    }
    if (timestamp_ != null) {
      // Field 3 as a length-delimited message: 3 * 8 + 2 = 26; WriteMessage puts the nested size
      // before the nested bytes.
      output.WriteRawTag(26);
      output.WriteMessage(Timestamp);
    }
    if (sessionKey_ != null) {
      output.WriteRawTag(34);
      output.WriteMessage(SessionKey);
    }
    if (Protocol.Length != 0) {
      output.WriteRawTag(42);
      output.WriteString(Protocol);
    }
    if (IsBrokered != false) {
      output.WriteRawTag(48);
      output.WriteBool(IsBrokered);
    }
    if (AppState.Length != 0) {
      output.WriteRawTag(58);
      output.WriteString(AppState);
    }
    if (UserSid.Length != 0) {
      output.WriteRawTag(66);
      output.WriteString(UserSid);
    }
    if (DisplayUserName.Length != 0) {
      output.WriteRawTag(74);
      output.WriteString(DisplayUserName);
    }
    if (DisplayDomain.Length != 0) {
      output.WriteRawTag(82);
      output.WriteString(DisplayDomain);
    }
    if (clientIp_ != null) {
      output.WriteRawTag(90);
      output.WriteMessage(ClientIp);
    }
    if (connectedViaIp_ != null) {
      output.WriteRawTag(98);
      output.WriteMessage(ConnectedViaIp);
    }
    if (ClientName.Length != 0) {
      output.WriteRawTag(106);
      output.WriteString(ClientName);
    }
    if (ClientHardwareId != 0) {
      output.WriteRawTag(112);
      output.WriteInt32(ClientHardwareId);
    }
    if (ClientProductId != 0) {
      output.WriteRawTag(120);
      output.WriteInt32(ClientProductId);
    }
    if (ClientVersion.Length != 0) {
      // Field 16 gives 16 * 8 + 2 = 130, which does not fit in seven bits; as a varint it becomes
      // 0x82 0x01, passed here as the two raw bytes 130 and 1.
      output.WriteRawTag(130, 1);
      output.WriteString(ClientVersion);
    }
    if (ClientBuildNumber.Length != 0) {
      output.WriteRawTag(138, 1);
      output.WriteString(ClientBuildNumber);
    }
    if (EncryptionLevel != 0) {
      output.WriteRawTag(144, 1);
      output.WriteInt32(EncryptionLevel);
    }
    if (DisplayHorizontalResolution != 0) {
      output.WriteRawTag(152, 1);
      output.WriteInt32(DisplayHorizontalResolution);
    }
    if (DisplayVerticalResolution != 0) {
      output.WriteRawTag(160, 1);
      output.WriteInt32(DisplayVerticalResolution);
    }
    if (RdsCalId != 0) {
      output.WriteRawTag(168, 1);
      output.WriteInt32(RdsCalId);
    }
    if (RdsCal.Length != 0) {
      output.WriteRawTag(178, 1);
      output.WriteBytes(RdsCal);
    }
    if (LogonComplete != false) {
      // Field 23 with wire type 0 gives 184, and 184 as a varint is the two bytes 184 and 1,
      // matching the 2 + 1 that CalculateSize counts.
      output.WriteRawTag(184, 1);
      output.WriteBool(LogonComplete);
    }
    if (IsAnonymous != false) {
      output.WriteRawTag(192, 1);
      output.WriteBool(IsAnonymous);
    }
    if (ConnectionMode.Length != 0) {
      output.WriteRawTag(202, 1);
      output.WriteString(ConnectionMode);
    }
    if (SessionToken.Length != 0) {
      output.WriteRawTag(210, 1);
      output.WriteBytes(SessionToken);
    }
    // Writes tag 218 and a length-prefixed body for each element in list order; an empty list
    // writes nothing.
    services_.WriteTo(output, _repeated_services_codec);
    // Unknown fields go last, so their bytes follow all known fields, whatever position they had
    // in the input.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int CalculateSize() {
    // Adds up tag bytes and encoded value sizes under the same conditions WriteTo uses. For
    // WorkerId "abc" it adds 1 tag byte plus ComputeStringSize, which is 1 length byte and 3 UTF-8
    // bytes, so 5.
    int size = 0;
    if (WorkerId.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(WorkerId);
    }
    if (SequenceNumber != 0L) {
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(SequenceNumber);
    }
    if (timestamp_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Timestamp);
    }
    if (sessionKey_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(SessionKey);
    }
    if (Protocol.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(Protocol);
    }
    if (IsBrokered != false) {
      // One tag byte plus one byte for the value: true always encodes as the single varint byte 1.
      size += 1 + 1;
    }
    if (AppState.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(AppState);
    }
    if (UserSid.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(UserSid);
    }
    if (DisplayUserName.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(DisplayUserName);
    }
    if (DisplayDomain.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(DisplayDomain);
    }
    if (clientIp_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(ClientIp);
    }
    if (connectedViaIp_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(ConnectedViaIp);
    }
    if (ClientName.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(ClientName);
    }
    if (ClientHardwareId != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(ClientHardwareId);
    }
    if (ClientProductId != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(ClientProductId);
    }
    if (ClientVersion.Length != 0) {
      // From field 16 upward the tag varint takes two bytes, which is why the tag cost changes
      // from 1 to 2 here and in every field after it.
      size += 2 + pb::CodedOutputStream.ComputeStringSize(ClientVersion);
    }
    if (ClientBuildNumber.Length != 0) {
      size += 2 + pb::CodedOutputStream.ComputeStringSize(ClientBuildNumber);
    }
    if (EncryptionLevel != 0) {
      size += 2 + pb::CodedOutputStream.ComputeInt32Size(EncryptionLevel);
    }
    if (DisplayHorizontalResolution != 0) {
      size += 2 + pb::CodedOutputStream.ComputeInt32Size(DisplayHorizontalResolution);
    }
    if (DisplayVerticalResolution != 0) {
      size += 2 + pb::CodedOutputStream.ComputeInt32Size(DisplayVerticalResolution);
    }
    if (RdsCalId != 0) {
      size += 2 + pb::CodedOutputStream.ComputeInt32Size(RdsCalId);
    }
    if (RdsCal.Length != 0) {
      size += 2 + pb::CodedOutputStream.ComputeBytesSize(RdsCal);
    }
    if (LogonComplete != false) {
      // Two tag bytes for field 23 and one value byte, the same pair WriteRawTag(184, 1) and
      // WriteBool emit.
      size += 2 + 1;
    }
    if (IsAnonymous != false) {
      size += 2 + 1;
    }
    if (ConnectionMode.Length != 0) {
      size += 2 + pb::CodedOutputStream.ComputeStringSize(ConnectionMode);
    }
    if (SessionToken.Length != 0) {
      size += 2 + pb::CodedOutputStream.ComputeBytesSize(SessionToken);
    }
    // The codec counts the two tag bytes, the length prefix and the body of every element; an
    // empty list adds 0.
    size += services_.CalculateSize(_repeated_services_codec);
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void MergeFrom(LogonRequest other) {
    // A null source is ignored, so merging null leaves this message unchanged and throws nothing.
    if (other == null) {
      return;
    }
    // Only non-default source values overwrite, so a merge can set fields but can never clear one
    // back to "", 0 or false.
    if (other.WorkerId.Length != 0) {
      WorkerId = other.WorkerId;
    }
    if (other.SequenceNumber != 0L) {
      SequenceNumber = other.SequenceNumber;
    }
    if (other.timestamp_ != null) {
      // Creates an empty nested message when this side has none and then merges field by field, so
      // data already held in an existing Timestamp is kept where the source leaves it at its
      // default.
      if (timestamp_ == null) {
        Timestamp = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime();
      }
      Timestamp.MergeFrom(other.Timestamp);
    }
    if (other.sessionKey_ != null) {
      if (sessionKey_ == null) {
        SessionKey = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid();
      }
      SessionKey.MergeFrom(other.SessionKey);
    }
    if (other.Protocol.Length != 0) {
      Protocol = other.Protocol;
    }
    if (other.IsBrokered != false) {
      IsBrokered = other.IsBrokered;
    }
    if (other.AppState.Length != 0) {
      AppState = other.AppState;
    }
    if (other.UserSid.Length != 0) {
      UserSid = other.UserSid;
    }
    if (other.DisplayUserName.Length != 0) {
      DisplayUserName = other.DisplayUserName;
    }
    if (other.DisplayDomain.Length != 0) {
      DisplayDomain = other.DisplayDomain;
    }
    if (other.clientIp_ != null) {
      if (clientIp_ == null) {
        ClientIp = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress();
      }
      ClientIp.MergeFrom(other.ClientIp);
    }
    if (other.connectedViaIp_ != null) {
      if (connectedViaIp_ == null) {
        ConnectedViaIp = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress();
      }
      ConnectedViaIp.MergeFrom(other.ConnectedViaIp);
    }
    if (other.ClientName.Length != 0) {
      ClientName = other.ClientName;
    }
    if (other.ClientHardwareId != 0) {
      ClientHardwareId = other.ClientHardwareId;
    }
    if (other.ClientProductId != 0) {
      ClientProductId = other.ClientProductId;
    }
    if (other.ClientVersion.Length != 0) {
      ClientVersion = other.ClientVersion;
    }
    if (other.ClientBuildNumber.Length != 0) {
      ClientBuildNumber = other.ClientBuildNumber;
    }
    if (other.EncryptionLevel != 0) {
      EncryptionLevel = other.EncryptionLevel;
    }
    if (other.DisplayHorizontalResolution != 0) {
      DisplayHorizontalResolution = other.DisplayHorizontalResolution;
    }
    if (other.DisplayVerticalResolution != 0) {
      DisplayVerticalResolution = other.DisplayVerticalResolution;
    }
    if (other.RdsCalId != 0) {
      RdsCalId = other.RdsCalId;
    }
    if (other.RdsCal.Length != 0) {
      RdsCal = other.RdsCal;
    }
    if (other.LogonComplete != false) {
      LogonComplete = other.LogonComplete;
    }
    if (other.IsAnonymous != false) {
      IsAnonymous = other.IsAnonymous;
    }
    if (other.ConnectionMode.Length != 0) {
      ConnectionMode = other.ConnectionMode;
    }
    if (other.SessionToken.Length != 0) {
      SessionToken = other.SessionToken;
    }
    // Appends the source's services after the existing ones instead of replacing them; merging the
    // same request twice doubles the list.
    services_.Add(other.services_);
    // Joins both unknown-field sets and tolerates either being null; the result stays null only
    // when both were null.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    // ReadTag returns 0 at the end of the input or of the current length-limited nested message,
    // which ends the loop. Every case matches one full tag value, field number and wire type
    // together, so a known field number sent with a different wire type falls to the default case.
    while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
        default:
          // Keeps the unrecognised field with its raw value instead of dropping it, so a later
          // WriteTo sends it on.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
          break;
        case 10: {
          // When a scalar field repeats in the input, each read overwrites the one before, so the
          // last occurrence wins.
          WorkerId = input.ReadString();
          break;
        }
        case 16: {
          SequenceNumber = input.ReadInt64();
          break;
        }
        case 26: {
          // Reuses an existing Timestamp, so a second occurrence of field 3 merges into the first
          // instead of replacing it, as protobuf requires for message fields.
          if (timestamp_ == null) {
            Timestamp = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime();
          }
          // Reads the length prefix and merges that many bytes into the instance made or kept just
          // above.
          input.ReadMessage(timestamp_);
          break;
        }
        case 34: {
          if (sessionKey_ == null) {
            SessionKey = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid();
          }
          input.ReadMessage(sessionKey_);
          break;
        }
        case 42: {
          Protocol = input.ReadString();
          break;
        }
        case 48: {
          IsBrokered = input.ReadBool();
          break;
        }
        case 58: {
          AppState = input.ReadString();
          break;
        }
        case 66: {
          UserSid = input.ReadString();
          break;
        }
        case 74: {
          DisplayUserName = input.ReadString();
          break;
        }
        case 82: {
          DisplayDomain = input.ReadString();
          break;
        }
        case 90: {
          if (clientIp_ == null) {
            ClientIp = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress();
          }
          input.ReadMessage(clientIp_);
          break;
        }
        case 98: {
          if (connectedViaIp_ == null) {
            ConnectedViaIp = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress();
          }
          input.ReadMessage(connectedViaIp_);
          break;
        }
        case 106: {
          ClientName = input.ReadString();
          break;
        }
        case 112: {
          ClientHardwareId = input.ReadInt32();
          break;
        }
        case 120: {
          ClientProductId = input.ReadInt32();
          break;
        }
        // ReadTag hands back the decoded tag, so the two bytes written as 130, 1 come back here as
        // the single value 130.
        case 130: {
          ClientVersion = input.ReadString();
          break;
        }
        case 138: {
          ClientBuildNumber = input.ReadString();
          break;
        }
        case 144: {
          EncryptionLevel = input.ReadInt32();
          break;
        }
        case 152: {
          DisplayHorizontalResolution = input.ReadInt32();
          break;
        }
        case 160: {
          DisplayVerticalResolution = input.ReadInt32();
          break;
        }
        case 168: {
          RdsCalId = input.ReadInt32();
          break;
        }
        case 178: {
          // A zero-length value read here sets the field to an empty ByteString, which is the
          // default, so the next WriteTo will leave it out.
          RdsCal = input.ReadBytes();
          break;
        }
        case 184: {
          LogonComplete = input.ReadBool();
          break;
        }
        case 192: {
          IsAnonymous = input.ReadBool();
          break;
        }
        case 202: {
          ConnectionMode = input.ReadString();
          break;
        }
        case 210: {
          SessionToken = input.ReadBytes();
          break;
        }
        case 218: {
          // Parses one ServiceReference per tag 218 and appends it, so elements keep the order
          // they had in the stream.
          services_.AddEntriesFrom(input, _repeated_services_codec);
          break;
        }
      }
    }
  }

}

#endregion

}

#endregion Designer generated code
