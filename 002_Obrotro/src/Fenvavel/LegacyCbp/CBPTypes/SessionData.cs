/*
 * Defines a session record as a protobuf message, with implementations of the Google.Protobuf
 * message interface for deep copying, value equality, hashing, binary encoding, size calculation
 * and decoding. Each wire field has a field-number constant, a backing field and a property.
 * Scalars, strings and bytes count as absent when they hold their default, and sub-messages count
 * as absent when null; absent fields are never written. WriteTo and CalculateSize walk the fields
 * in the same ascending order, and CalculateSize must report exactly the byte count WriteTo
 * produces. MergeFrom(CodedInputStream) is the inverse of WriteTo. Any tag it does not recognise
 * is kept in _unknownFields and written back out unchanged.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {
  /// <summary>
  /// Implements IMessage&lt;SessionData&gt;, so library code such as the shared Parser,
  /// JsonFormatter and nested ReadMessage/WriteMessage calls drive this class only through WriteTo,
  /// CalculateSize, MergeFrom, Clone and Descriptor.
  /// </summary>
  public sealed class SessionData : pb::IMessage<SessionData>
  {
    /// <summary>
    /// Holds every field whose tag is not matched in MergeFrom(CodedInputStream), so data from a
    /// newer schema survives a read and a write. It stays null until the first unknown tag arrives,
    /// and each method below checks for that null before using it.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Static and shared by all callers. Its factory lambda gives every parse a fresh empty
    /// instance, which is then filled by MergeFrom(CodedInputStream), so parsing never touches an
    /// existing object.
    /// </summary>
    private static readonly pb::MessageParser<SessionData> _parser = new pb::MessageParser<SessionData>(() => new SessionData());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<SessionData> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Returns the entry at position 102 in the message-type list of the shared file descriptor
      // from CbpProtobufReflection. JsonFormatter and other reflection-based code read field names
      // and numbers from this descriptor.
      get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[102]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public SessionData() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public SessionData(SessionData other) : this() {
      // Null stays null, so an absent sub-message stays absent in the copy instead of becoming an
      // empty but present one. Clone is only called when a value exists.
      sessionKey_ = other.sessionKey_ != null ? other.sessionKey_.Clone() : null;
      sessionSharingKey_ = other.sessionSharingKey_;
      protocol_ = other.protocol_;
      isBrokered_ = other.isBrokered_;
      connectionState_ = other.connectionState_;
      preLogoff_ = other.preLogoff_;
      appState_ = other.appState_;
      appStateDuration_ = other.appStateDuration_ != null ? other.appStateDuration_.Clone() : null;
      // The map is never null (readonly, initialized at declaration), so it is cloned without a
      // null check.
      applications_ = other.applications_.Clone();
      userSid_ = other.userSid_;
      displayUserName_ = other.displayUserName_;
      displayDomain_ = other.displayDomain_;
      logonTime_ = other.logonTime_ != null ? other.logonTime_.Clone() : null;
      clientIp_ = other.clientIp_ != null ? other.clientIp_.Clone() : null;
      connectedViaIp_ = other.connectedViaIp_ != null ? other.connectedViaIp_.Clone() : null;
      clientName_ = other.clientName_;
      clientHardwareId_ = other.clientHardwareId_;
      clientProductId_ = other.clientProductId_;
      clientVersion_ = other.clientVersion_;
      clientBuildNumber_ = other.clientBuildNumber_;
      encryptionLevel_ = other.encryptionLevel_;
      displayHorizontalResolution_ = other.displayHorizontalResolution_;
      displayVerticalResolution_ = other.displayVerticalResolution_;
      isAnonymous_ = other.isAnonymous_;
      connectionMode_ = other.connectionMode_;
      // Copied by reference; ByteString is immutable, so the copy and the source can share the
      // same bytes.
      sessionToken_ = other.sessionToken_;
      tenantId_ = other.tenantId_ != null ? other.tenantId_.Clone() : null;
      userId_ = other.userId_;
      idleDuration_ = other.idleDuration_;
      // Copies any unknown fields as well, so a clone writes the same bytes as its source,
      // including tags this class does not understand.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public SessionData Clone() {
      return new SessionData(this);
    }

    /// <summary>Field number for the "SessionKey" field.</summary>
    public const int SessionKeyFieldNumber = 1;
    /// <summary>
    /// A nested message type from this namespace, not System.Guid. A null value means absent:
    /// WriteTo, CalculateSize and GetHashCode all skip it.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid sessionKey_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid SessionKey {
      get { return sessionKey_; }
      set {
        // Unlike the string setters, this accepts null, and assigning null removes the field from
        // the encoded output.
        sessionKey_ = value;
      }
    }

    /// <summary>Field number for the "SessionSharingKey" field.</summary>
    public const int SessionSharingKeyFieldNumber = 2;
    /// <summary>
    /// Starts as the empty string, which counts as absent. An empty value is never written, so
    /// after a round trip an explicit "" cannot be told apart from a field that was never set.
    /// </summary>
    private string sessionSharingKey_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SessionSharingKey {
      get { return sessionSharingKey_; }
      set {
        // ProtoPreconditions.CheckNotNull throws ArgumentNullException for null, which keeps the
        // Length checks in WriteTo, CalculateSize and GetHashCode from ever meeting a null. Assign
        // "" to clear the field instead.
        sessionSharingKey_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "Protocol" field.</summary>
    public const int ProtocolFieldNumber = 3;
    private string protocol_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Protocol {
      get { return protocol_; }
      set {
        protocol_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "IsBrokered" field.</summary>
    public const int IsBrokeredFieldNumber = 4;
    /// <summary>
    /// Defaults to false, which is the absent state. Only true is ever written, so false and
    /// never-set are indistinguishable on the wire.
    /// </summary>
    private bool isBrokered_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool IsBrokered {
      get { return isBrokered_; }
      set {
        isBrokered_ = value;
      }
    }

    /// <summary>Field number for the "ConnectionState" field.</summary>
    public const int ConnectionStateFieldNumber = 5;
    private string connectionState_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ConnectionState {
      get { return connectionState_; }
      set {
        connectionState_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "PreLogoff" field.</summary>
    public const int PreLogoffFieldNumber = 6;
    private bool preLogoff_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool PreLogoff {
      get { return preLogoff_; }
      set {
        preLogoff_ = value;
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

    /// <summary>Field number for the "AppStateDuration" field.</summary>
    public const int AppStateDurationFieldNumber = 8;
    /// <summary>
    /// The schema's own TimeSpan message in this namespace, not System.TimeSpan. It follows the
    /// same null-means-absent rule as the other sub-messages.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.TimeSpan appStateDuration_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.TimeSpan AppStateDuration {
      get { return appStateDuration_; }
      set {
        appStateDuration_ = value;
      }
    }

    /// <summary>Field number for the "Applications" field.</summary>
    public const int ApplicationsFieldNumber = 9;
    /// <summary>
    /// Codec for map field 9, whose entries are written with tag 74 = (9 &lt;&lt; 3) | 2, a
    /// length-delimited entry. Inside each entry the key uses tag 10, which is field 1 as a string,
    /// and the value uses tag 18, which is field 2 as a SessionApplication message read through its
    /// Parser.
    /// </summary>
    private static readonly pbc::MapField<string, SessionApplication>.Codec _map_applications_codec
        = new pbc::MapField<string, SessionApplication>.Codec(pb::FieldCodec.ForString(10), pb::FieldCodec.ForMessage(18, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SessionApplication.Parser), 74);
    /// <summary>
    /// Readonly with a getter only, so callers change contents through the map itself rather than
    /// replacing it. It is never null, which is why the map is used without null checks throughout.
    /// </summary>
    private readonly pbc::MapField<string, SessionApplication> applications_ = new pbc::MapField<string, SessionApplication>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::MapField<string, SessionApplication> Applications {
      get { return applications_; }
    }

    /// <summary>Field number for the "UserSid" field.</summary>
    public const int UserSidFieldNumber = 10;
    private string userSid_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string UserSid {
      get { return userSid_; }
      set {
        userSid_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "DisplayUserName" field.</summary>
    public const int DisplayUserNameFieldNumber = 11;
    private string displayUserName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string DisplayUserName {
      get { return displayUserName_; }
      set {
        displayUserName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "DisplayDomain" field.</summary>
    public const int DisplayDomainFieldNumber = 12;
    private string displayDomain_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string DisplayDomain {
      get { return displayDomain_; }
      set {
        displayDomain_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "LogonTime" field.</summary>
    public const int LogonTimeFieldNumber = 13;
    /// <summary>
    /// The schema's DateTime message in this namespace, not System.DateTime; null means absent.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime logonTime_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime LogonTime {
      get { return logonTime_; }
      set {
        logonTime_ = value;
      }
    }

    /// <summary>Field number for the "ClientIp" field.</summary>
    public const int ClientIpFieldNumber = 14;
    /// <summary>
    /// The schema's IPAddress message in this namespace, not System.Net.IPAddress. It is cloned,
    /// merged and null-checked in the same way as ConnectedViaIp.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress clientIp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress ClientIp {
      get { return clientIp_; }
      set {
        clientIp_ = value;
      }
    }

    /// <summary>Field number for the "ConnectedViaIp" field.</summary>
    public const int ConnectedViaIpFieldNumber = 15;
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress connectedViaIp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress ConnectedViaIp {
      get { return connectedViaIp_; }
      set {
        connectedViaIp_ = value;
      }
    }

    /// <summary>Field number for the "ClientName" field.</summary>
    public const int ClientNameFieldNumber = 16;
    private string clientName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ClientName {
      get { return clientName_; }
      set {
        clientName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ClientHardwareId" field.</summary>
    public const int ClientHardwareIdFieldNumber = 17;
    /// <summary>
    /// Encoded as a protobuf int32 varint. Zero is the absent state and is never written, and under
    /// the int32 encoding a negative value takes ten bytes on the wire.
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
    public const int ClientProductIdFieldNumber = 18;
    private int clientProductId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int ClientProductId {
      get { return clientProductId_; }
      set {
        clientProductId_ = value;
      }
    }

    /// <summary>Field number for the "ClientVersion" field.</summary>
    public const int ClientVersionFieldNumber = 19;
    private string clientVersion_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ClientVersion {
      get { return clientVersion_; }
      set {
        clientVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ClientBuildNumber" field.</summary>
    public const int ClientBuildNumberFieldNumber = 20;
    private string clientBuildNumber_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ClientBuildNumber {
      get { return clientBuildNumber_; }
      set {
        clientBuildNumber_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "EncryptionLevel" field.</summary>
    public const int EncryptionLevelFieldNumber = 21;
    private int encryptionLevel_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int EncryptionLevel {
      get { return encryptionLevel_; }
      set {
        encryptionLevel_ = value;
      }
    }

    /// <summary>Field number for the "DisplayHorizontalResolution" field.</summary>
    public const int DisplayHorizontalResolutionFieldNumber = 22;
    private int displayHorizontalResolution_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int DisplayHorizontalResolution {
      get { return displayHorizontalResolution_; }
      set {
        displayHorizontalResolution_ = value;
      }
    }

    /// <summary>Field number for the "DisplayVerticalResolution" field.</summary>
    public const int DisplayVerticalResolutionFieldNumber = 23;
    private int displayVerticalResolution_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int DisplayVerticalResolution {
      get { return displayVerticalResolution_; }
      set {
        displayVerticalResolution_ = value;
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
    /// Defaults to ByteString.Empty rather than null. An empty token has Length 0 and is never
    /// written.
    /// </summary>
    private pb::ByteString sessionToken_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pb::ByteString SessionToken {
      get { return sessionToken_; }
      set {
        sessionToken_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "TenantId" field.</summary>
    public const int TenantIdFieldNumber = 27;
    /// <summary>
    /// A second field of the nested Guid message type, handled exactly like SessionKey: cloned in
    /// the copy constructor, merged recursively, null means absent.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid tenantId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid TenantId {
      get { return tenantId_; }
      set {
        tenantId_ = value;
      }
    }

    /// <summary>Field number for the "UserId" field.</summary>
    public const int UserIdFieldNumber = 28;
    private string userId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string UserId {
      get { return userId_; }
      set {
        userId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "IdleDuration" field.</summary>
    public const int IdleDurationFieldNumber = 29;
    /// <summary>
    /// Plain int32 with no unit given by the code. Zero counts as absent and is skipped when
    /// writing.
    /// </summary>
    private int idleDuration_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int IdleDuration {
      get { return idleDuration_; }
      set {
        idleDuration_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as SessionData);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(SessionData other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Static object.Equals treats two nulls as equal and null versus non-null as different, so
      // an absent sub-message only equals another absent one, never an empty present one.
      if (!object.Equals(SessionKey, other.SessionKey)) return false;
      if (SessionSharingKey != other.SessionSharingKey) return false;
      if (Protocol != other.Protocol) return false;
      if (IsBrokered != other.IsBrokered) return false;
      if (ConnectionState != other.ConnectionState) return false;
      if (PreLogoff != other.PreLogoff) return false;
      if (AppState != other.AppState) return false;
      if (!object.Equals(AppStateDuration, other.AppStateDuration)) return false;
      // Compares map contents entry by entry rather than by reference.
      if (!Applications.Equals(other.Applications)) return false;
      if (UserSid != other.UserSid) return false;
      if (DisplayUserName != other.DisplayUserName) return false;
      if (DisplayDomain != other.DisplayDomain) return false;
      if (!object.Equals(LogonTime, other.LogonTime)) return false;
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
      if (IsAnonymous != other.IsAnonymous) return false;
      if (ConnectionMode != other.ConnectionMode) return false;
      // ByteString overloads == to compare byte contents, so two distinct instances holding the
      // same bytes are equal.
      if (SessionToken != other.SessionToken) return false;
      if (!object.Equals(TenantId, other.TenantId)) return false;
      if (UserId != other.UserId) return false;
      if (IdleDuration != other.IdleDuration) return false;
      // Two null sets are equal. A set on only one side makes the messages differ, even when every
      // known field matches.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      if (sessionKey_ != null) hash ^= SessionKey.GetHashCode();
      if (SessionSharingKey.Length != 0) hash ^= SessionSharingKey.GetHashCode();
      if (Protocol.Length != 0) hash ^= Protocol.GetHashCode();
      if (IsBrokered != false) hash ^= IsBrokered.GetHashCode();
      if (ConnectionState.Length != 0) hash ^= ConnectionState.GetHashCode();
      if (PreLogoff != false) hash ^= PreLogoff.GetHashCode();
      if (AppState.Length != 0) hash ^= AppState.GetHashCode();
      if (appStateDuration_ != null) hash ^= AppStateDuration.GetHashCode();
      // The map is mixed in without a condition; an empty map still contributes its own hash.
      hash ^= Applications.GetHashCode();
      if (UserSid.Length != 0) hash ^= UserSid.GetHashCode();
      if (DisplayUserName.Length != 0) hash ^= DisplayUserName.GetHashCode();
      if (DisplayDomain.Length != 0) hash ^= DisplayDomain.GetHashCode();
      if (logonTime_ != null) hash ^= LogonTime.GetHashCode();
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
      if (IsAnonymous != false) hash ^= IsAnonymous.GetHashCode();
      if (ConnectionMode.Length != 0) hash ^= ConnectionMode.GetHashCode();
      if (SessionToken.Length != 0) hash ^= SessionToken.GetHashCode();
      if (tenantId_ != null) hash ^= TenantId.GetHashCode();
      if (UserId.Length != 0) hash ^= UserId.GetHashCode();
      if (IdleDuration != 0) hash ^= IdleDuration.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Produces a JSON rendering for logs and debugging via JsonFormatter.ToDiagnosticString. It
      // is not meant as the wire format.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (sessionKey_ != null) {
        // Protobuf tag 10 = (1 << 3) | 2: field 1 with the length-delimited wire type.
        // WriteMessage then writes the sub-message length and its bytes.
        output.WriteRawTag(10);
        output.WriteMessage(SessionKey);
      }
      if (SessionSharingKey.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(SessionSharingKey);
      }
      if (Protocol.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Protocol);
      }
      if (IsBrokered != false) {
        // Tag 32 = (4 << 3) | 0: field 4 with the varint wire type, which is also used for bool
        // values.
        output.WriteRawTag(32);
        output.WriteBool(IsBrokered);
      }
      if (ConnectionState.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(ConnectionState);
      }
      if (PreLogoff != false) {
        output.WriteRawTag(48);
        output.WriteBool(PreLogoff);
      }
      if (AppState.Length != 0) {
        output.WriteRawTag(58);
        output.WriteString(AppState);
      }
      if (appStateDuration_ != null) {
        output.WriteRawTag(66);
        output.WriteMessage(AppStateDuration);
      }
      // Writes nothing for an empty map. Otherwise each entry is written as its own tag 74 record
      // holding the key and value.
      applications_.WriteTo(output, _map_applications_codec);
      if (UserSid.Length != 0) {
        output.WriteRawTag(82);
        output.WriteString(UserSid);
      }
      if (DisplayUserName.Length != 0) {
        output.WriteRawTag(90);
        output.WriteString(DisplayUserName);
      }
      if (DisplayDomain.Length != 0) {
        output.WriteRawTag(98);
        output.WriteString(DisplayDomain);
      }
      if (logonTime_ != null) {
        output.WriteRawTag(106);
        output.WriteMessage(LogonTime);
      }
      if (clientIp_ != null) {
        output.WriteRawTag(114);
        output.WriteMessage(ClientIp);
      }
      if (connectedViaIp_ != null) {
        output.WriteRawTag(122);
        output.WriteMessage(ConnectedViaIp);
      }
      if (ClientName.Length != 0) {
        // Fields 16 and above need two tag bytes. For example, 130 = (16 << 3) | 2 encodes as the
        // varint bytes 0x82 0x01, written here as the pair (130, 1).
        output.WriteRawTag(130, 1);
        output.WriteString(ClientName);
      }
      if (ClientHardwareId != 0) {
        output.WriteRawTag(136, 1);
        output.WriteInt32(ClientHardwareId);
      }
      if (ClientProductId != 0) {
        output.WriteRawTag(144, 1);
        output.WriteInt32(ClientProductId);
      }
      if (ClientVersion.Length != 0) {
        output.WriteRawTag(154, 1);
        output.WriteString(ClientVersion);
      }
      if (ClientBuildNumber.Length != 0) {
        output.WriteRawTag(162, 1);
        output.WriteString(ClientBuildNumber);
      }
      if (EncryptionLevel != 0) {
        output.WriteRawTag(168, 1);
        output.WriteInt32(EncryptionLevel);
      }
      if (DisplayHorizontalResolution != 0) {
        output.WriteRawTag(176, 1);
        output.WriteInt32(DisplayHorizontalResolution);
      }
      if (DisplayVerticalResolution != 0) {
        output.WriteRawTag(184, 1);
        output.WriteInt32(DisplayVerticalResolution);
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
      if (tenantId_ != null) {
        output.WriteRawTag(218, 1);
        output.WriteMessage(TenantId);
      }
      if (UserId.Length != 0) {
        output.WriteRawTag(226, 1);
        output.WriteString(UserId);
      }
      if (IdleDuration != 0) {
        // Tag 232 = (29 << 3) | 0, the varint IdleDuration field, encoded as the two bytes (232,
        // 1).
        output.WriteRawTag(232, 1);
        output.WriteInt32(IdleDuration);
      }
      if (_unknownFields != null) {
        // Unknown fields go last, after all known ones, so their original tags and values are
        // reproduced unchanged.
        _unknownFields.WriteTo(output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (sessionKey_ != null) {
        // One tag byte, plus the length prefix and contents counted by ComputeMessageSize, which
        // calls the sub-message's own CalculateSize.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(SessionKey);
      }
      if (SessionSharingKey.Length != 0) {
        // Example: for "abc" the total is 1 tag byte + 1 length byte + 3 UTF-8 bytes = 5.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SessionSharingKey);
      }
      if (Protocol.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Protocol);
      }
      if (IsBrokered != false) {
        // One tag byte plus one byte for the true value.
        size += 1 + 1;
      }
      if (ConnectionState.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ConnectionState);
      }
      if (PreLogoff != false) {
        size += 1 + 1;
      }
      if (AppState.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AppState);
      }
      if (appStateDuration_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AppStateDuration);
      }
      // Includes the tag, length and key/value bytes of every entry; an empty map adds 0.
      size += applications_.CalculateSize(_map_applications_codec);
      if (UserSid.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(UserSid);
      }
      if (DisplayUserName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(DisplayUserName);
      }
      if (DisplayDomain.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(DisplayDomain);
      }
      if (logonTime_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(LogonTime);
      }
      if (clientIp_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ClientIp);
      }
      if (connectedViaIp_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ConnectedViaIp);
      }
      if (ClientName.Length != 0) {
        // The constant becomes 2 from field 16 on, matching the two-byte tags in WriteTo.
        size += 2 + pb::CodedOutputStream.ComputeStringSize(ClientName);
      }
      if (ClientHardwareId != 0) {
        // Example: ClientHardwareId = 300 needs a two-byte varint, so 2 + 2 = 4 bytes.
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(ClientHardwareId);
      }
      if (ClientProductId != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(ClientProductId);
      }
      if (ClientVersion.Length != 0) {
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
      if (IsAnonymous != false) {
        // Two tag bytes (192, 1) plus one byte for true.
        size += 2 + 1;
      }
      if (ConnectionMode.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(ConnectionMode);
      }
      if (SessionToken.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeBytesSize(SessionToken);
      }
      if (tenantId_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(TenantId);
      }
      if (UserId.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(UserId);
      }
      if (IdleDuration != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(IdleDuration);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(SessionData other) {
      if (other == null) {
        return;
      }
      if (other.sessionKey_ != null) {
        // Creates an empty target first so that the merge below combines fields rather than
        // replacing the whole sub-message.
        if (sessionKey_ == null) {
          sessionKey_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid();
        }
        SessionKey.MergeFrom(other.SessionKey);
      }
      if (other.SessionSharingKey.Length != 0) {
        // Assigns through the property, so the setter's null check also applies here.
        SessionSharingKey = other.SessionSharingKey;
      }
      if (other.Protocol.Length != 0) {
        Protocol = other.Protocol;
      }
      if (other.IsBrokered != false) {
        IsBrokered = other.IsBrokered;
      }
      if (other.ConnectionState.Length != 0) {
        ConnectionState = other.ConnectionState;
      }
      if (other.PreLogoff != false) {
        PreLogoff = other.PreLogoff;
      }
      if (other.AppState.Length != 0) {
        AppState = other.AppState;
      }
      if (other.appStateDuration_ != null) {
        if (appStateDuration_ == null) {
          appStateDuration_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.TimeSpan();
        }
        AppStateDuration.MergeFrom(other.AppStateDuration);
      }
      // Adds the entries of other's map to this map.
      applications_.Add(other.applications_);
      if (other.UserSid.Length != 0) {
        UserSid = other.UserSid;
      }
      if (other.DisplayUserName.Length != 0) {
        DisplayUserName = other.DisplayUserName;
      }
      if (other.DisplayDomain.Length != 0) {
        DisplayDomain = other.DisplayDomain;
      }
      if (other.logonTime_ != null) {
        if (logonTime_ == null) {
          logonTime_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime();
        }
        LogonTime.MergeFrom(other.LogonTime);
      }
      if (other.clientIp_ != null) {
        if (clientIp_ == null) {
          clientIp_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress();
        }
        ClientIp.MergeFrom(other.ClientIp);
      }
      if (other.connectedViaIp_ != null) {
        if (connectedViaIp_ == null) {
          connectedViaIp_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress();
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
      if (other.IsAnonymous != false) {
        IsAnonymous = other.IsAnonymous;
      }
      if (other.ConnectionMode.Length != 0) {
        ConnectionMode = other.ConnectionMode;
      }
      if (other.SessionToken.Length != 0) {
        SessionToken = other.SessionToken;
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
      if (other.IdleDuration != 0) {
        IdleDuration = other.IdleDuration;
      }
      // Combines both unknown-field sets, creating one if only other has any.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Any tag not listed below is stored with its value in _unknownFields rather than
            // being dropped, and is written back out later by WriteTo.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          case 10: {
            // Allocates only when absent, so a second occurrence of tag 10 merges into the Guid
            // built by the first.
            if (sessionKey_ == null) {
              sessionKey_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid();
            }
            // Reads the length prefix, then parses exactly that many bytes into the existing Guid.
            input.ReadMessage(sessionKey_);
            break;
          }
          case 18: {
            // Each occurrence overwrites the previous value. ReadString never returns null, so the
            // setter's check passes.
            SessionSharingKey = input.ReadString();
            break;
          }
          case 26: {
            Protocol = input.ReadString();
            break;
          }
          case 32: {
            IsBrokered = input.ReadBool();
            break;
          }
          case 42: {
            ConnectionState = input.ReadString();
            break;
          }
          case 48: {
            PreLogoff = input.ReadBool();
            break;
          }
          case 58: {
            AppState = input.ReadString();
            break;
          }
          case 66: {
            if (appStateDuration_ == null) {
              appStateDuration_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.TimeSpan();
            }
            input.ReadMessage(appStateDuration_);
            break;
          }
          case 74: {
            // Each tag 74 carries one key/value entry, so this runs once per entry in the stream.
            applications_.AddEntriesFrom(input, _map_applications_codec);
            break;
          }
          case 82: {
            UserSid = input.ReadString();
            break;
          }
          case 90: {
            DisplayUserName = input.ReadString();
            break;
          }
          case 98: {
            DisplayDomain = input.ReadString();
            break;
          }
          case 106: {
            if (logonTime_ == null) {
              logonTime_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime();
            }
            input.ReadMessage(logonTime_);
            break;
          }
          case 114: {
            if (clientIp_ == null) {
              clientIp_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress();
            }
            input.ReadMessage(clientIp_);
            break;
          }
          case 122: {
            if (connectedViaIp_ == null) {
              connectedViaIp_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.IPAddress();
            }
            input.ReadMessage(connectedViaIp_);
            break;
          }
          // ReadTag returns the whole decoded varint, so the two wire bytes (130, 1) arrive here
          // as the single value 130.
          case 130: {
            ClientName = input.ReadString();
            break;
          }
          case 136: {
            ClientHardwareId = input.ReadInt32();
            break;
          }
          case 144: {
            ClientProductId = input.ReadInt32();
            break;
          }
          case 154: {
            ClientVersion = input.ReadString();
            break;
          }
          case 162: {
            ClientBuildNumber = input.ReadString();
            break;
          }
          case 168: {
            EncryptionLevel = input.ReadInt32();
            break;
          }
          case 176: {
            DisplayHorizontalResolution = input.ReadInt32();
            break;
          }
          case 184: {
            DisplayVerticalResolution = input.ReadInt32();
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
            // Replaces the whole token; bytes fields are not concatenated across occurrences.
            SessionToken = input.ReadBytes();
            break;
          }
          case 218: {
            if (tenantId_ == null) {
              tenantId_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid();
            }
            input.ReadMessage(tenantId_);
            break;
          }
          case 226: {
            UserId = input.ReadString();
            break;
          }
          case 232: {
            // Read as a signed int32 varint and stored as-is, with no range check.
            IdleDuration = input.ReadInt32();
            break;
          }
        }
      }
    }
  }
}

#endregion Designer generated code
