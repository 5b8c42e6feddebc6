/*
 * Defines two protocol buffer message classes, Ping2Request and KeyValidationResult, which
 * Google.Protobuf serializes to and parses from the binary wire format. Each class stores its
 * values in private backing fields that start at the proto3 defaults (empty string, zero, null
 * sub-message, empty collection) and exposes them through properties. Tags it does not recognize
 * are kept in an UnknownFieldSet, so they survive a read-then-write round trip. WriteTo and
 * CalculateSize skip scalar and message fields that hold their default, and they must agree byte
 * for byte. MergeFrom(CodedInputStream) switches on the same tag values that WriteTo emits, and
 * both classes get their descriptors from CbpProtobufReflection by position.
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
/// Holds sixteen fields. Two are repeated message lists (load_, messages_), one is a string-to-int
/// map (sessionIdleTimes_), two are optional sub-messages that may be null, and the rest are
/// strings and int32 values.
/// </summary>
public sealed class Ping2Request : pb::IMessage<Ping2Request> {
  /// <summary>
  /// The shared parser builds an empty instance with this factory and then fills it through
  /// MergeFrom(CodedInputStream).
  /// </summary>
  private static readonly pb::MessageParser<Ping2Request> _parser = new pb::MessageParser<Ping2Request>(() => new Ping2Request());
  /// <summary>
  /// Stays null until an unrecognized tag is read or merged in, so every use below checks for null
  /// before touching it.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pb::MessageParser<Ping2Request> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pbr::MessageDescriptor Descriptor {
    // Position 27 in the file descriptor's message list; this must stay aligned with the order of
    // messages in CbpProtobufReflection or reflection will describe the wrong type.
    get { return CbpProtobufReflection.Descriptor.MessageTypes[27]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public const int WorkerIdFieldNumber = 1;
  private string workerId_ = "";

  public const int LoadFieldNumber = 2;
  /// <summary>
  /// Tag 18 is field 2 shifted left three bits with wire type 2 (length-delimited), (2 &lt;&lt; 3)
  /// | 2; each LoadRuleIndex is written as its own tagged, length-prefixed record.
  /// </summary>
  private static readonly pb::FieldCodec<LoadRuleIndex> _repeated_load_codec
      = pb::FieldCodec.ForMessage(18, LoadRuleIndex.Parser);

  public const int WorkerStateFieldNumber = 3;
  private string workerState_ = "";

  public const int RdsMaintenanceModeFieldNumber = 4;
  private string rdsMaintenanceMode_ = "";

  public const int MaxNumberOfSessionsFieldNumber = 5;
  private int maxNumberOfSessions_;

  public const int ConcurrentLogonsToleranceFieldNumber = 6;
  private int concurrentLogonsTolerance_;

  public const int MessagesFieldNumber = 7;
  /// <summary>
  /// Tag 58 is (7 &lt;&lt; 3) | 2, so each CommandQueueMessage is written as a separate
  /// length-delimited record under field 7.
  /// </summary>
  private static readonly pb::FieldCodec<CommandQueueMessage> _repeated_messages_codec
      = pb::FieldCodec.ForMessage(58, CommandQueueMessage.Parser);

  public const int PvdPercentDoneFieldNumber = 8;
  private int pvdPercentDone_;

  public const int PvdErrorTextFieldNumber = 9;
  private string pvdErrorText_ = "";

  public const int PvdEstimatedTimeToCompletionFieldNumber = 10;
  private int pvdEstimatedTimeToCompletion_;

  public const int MachineMetaDataFieldNumber = 11;
  private string machineMetaData_ = "";

  public const int SessionMetaDataFieldNumber = 12;
  private string sessionMetaData_ = "";

  public const int KeyValidationRequestFieldNumber = 13;
  private KeyValidationRequest keyValidationRequest_;

  public const int SessionIdleTimesFieldNumber = 14;
  /// <summary>
  /// Each map entry is encoded as a small embedded message under tag 114, (14 &lt;&lt; 3) | 2.
  /// Inside it the key uses tag 10 (field 1, string) and the value uses tag 16 (field 2, varint).
  /// </summary>
  private static readonly pbc::MapField<string, int>.Codec _map_sessionIdleTimes_codec
      = new pbc::MapField<string, int>.Codec(pb::FieldCodec.ForString(10), pb::FieldCodec.ForInt32(16), 114);

  public const int EndpointFieldNumber = 15;
  private EndpointReference endpoint_;

  public const int IpAddressFieldNumber = 16;
  private string ipAddress_ = "";

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public Ping2Request() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public Ping2Request(Ping2Request other) : this() {
    // Strings are immutable, so sharing them is harmless, while the collections and sub-messages
    // are cloned so that the copy and the source hold separate mutable objects.
    workerId_ = other.workerId_;
    load_ = other.load_.Clone();
    workerState_ = other.workerState_;
    rdsMaintenanceMode_ = other.rdsMaintenanceMode_;
    maxNumberOfSessions_ = other.maxNumberOfSessions_;
    concurrentLogonsTolerance_ = other.concurrentLogonsTolerance_;
    messages_ = other.messages_.Clone();
    pvdPercentDone_ = other.pvdPercentDone_;
    pvdErrorText_ = other.pvdErrorText_;
    pvdEstimatedTimeToCompletion_ = other.pvdEstimatedTimeToCompletion_;
    machineMetaData_ = other.machineMetaData_;
    sessionMetaData_ = other.sessionMetaData_;
    // A sub-message is absent when null, so null is carried over as null instead of being turned
    // into an empty instance that would then be written out.
    keyValidationRequest_ = other.keyValidationRequest_ != null ? other.keyValidationRequest_.Clone() : null;
    sessionIdleTimes_ = other.sessionIdleTimes_.Clone();
    endpoint_ = other.endpoint_ != null ? other.endpoint_.Clone() : null;
    ipAddress_ = other.ipAddress_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public Ping2Request Clone() {
    return new Ping2Request(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string WorkerId {
    get { return workerId_; }
    set {
      // CheckNotNull throws ArgumentNullException on null, which keeps every string field
      // non-null; GetHashCode, WriteTo, CalculateSize and MergeFrom all read .Length without a
      // null check and depend on this.
      workerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>
  /// The list is readonly and has no setter, so callers change its contents in place; MergeFrom and
  /// parsing append to it rather than replace it.
  /// </summary>
  private readonly pbc::RepeatedField<LoadRuleIndex> load_ = new pbc::RepeatedField<LoadRuleIndex>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public pbc::RepeatedField<LoadRuleIndex> Load {
    get { return load_; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string WorkerState {
    get { return workerState_; }
    set {
      workerState_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string RdsMaintenanceMode {
    get { return rdsMaintenanceMode_; }
    set {
      rdsMaintenanceMode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int MaxNumberOfSessions {
    get { return maxNumberOfSessions_; }
    set {
      maxNumberOfSessions_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int ConcurrentLogonsTolerance {
    get { return concurrentLogonsTolerance_; }
    set {
      concurrentLogonsTolerance_ = value;
    }
  }

  private readonly pbc::RepeatedField<CommandQueueMessage> messages_ = new pbc::RepeatedField<CommandQueueMessage>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public pbc::RepeatedField<CommandQueueMessage> Messages {
    get { return messages_; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int PvdPercentDone {
    get { return pvdPercentDone_; }
    set {
      pvdPercentDone_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string PvdErrorText {
    get { return pvdErrorText_; }
    set {
      pvdErrorText_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int PvdEstimatedTimeToCompletion {
    get { return pvdEstimatedTimeToCompletion_; }
    set {
      pvdEstimatedTimeToCompletion_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string MachineMetaData {
    get { return machineMetaData_; }
    set {
      machineMetaData_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string SessionMetaData {
    get { return sessionMetaData_; }
    set {
      sessionMetaData_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public KeyValidationRequest KeyValidationRequest {
    get { return keyValidationRequest_; }
    set {
      // Unlike the string setters, this accepts null, and assigning null clears the sub-message so
      // that WriteTo no longer emits tag 106.
      keyValidationRequest_ = value;
    }
  }

  private readonly pbc::MapField<string, int> sessionIdleTimes_ = new pbc::MapField<string, int>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public pbc::MapField<string, int> SessionIdleTimes {
    get { return sessionIdleTimes_; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public EndpointReference Endpoint {
    get { return endpoint_; }
    set {
      endpoint_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string IpAddress {
    get { return ipAddress_; }
    set {
      ipAddress_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override bool Equals(object other) {
    // The `as` cast turns null or an object of another type into null, which the typed overload
    // answers with false.
    return Equals(other as Ping2Request);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public bool Equals(Ping2Request other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // String fields compare by value with ordinal ==, and the repeated and map fields compare
    // element by element through the collections' own Equals.
    if (WorkerId != other.WorkerId) return false;
    if(!load_.Equals(other.load_)) return false;
    if (WorkerState != other.WorkerState) return false;
    if (RdsMaintenanceMode != other.RdsMaintenanceMode) return false;
    if (MaxNumberOfSessions != other.MaxNumberOfSessions) return false;
    if (ConcurrentLogonsTolerance != other.ConcurrentLogonsTolerance) return false;
    if(!messages_.Equals(other.messages_)) return false;
    if (PvdPercentDone != other.PvdPercentDone) return false;
    if (PvdErrorText != other.PvdErrorText) return false;
    if (PvdEstimatedTimeToCompletion != other.PvdEstimatedTimeToCompletion) return false;
    if (MachineMetaData != other.MachineMetaData) return false;
    if (SessionMetaData != other.SessionMetaData) return false;
    // The static object.Equals treats two null sub-messages as equal and calls the instance Equals
    // only when the first one is non-null.
    if (!object.Equals(KeyValidationRequest, other.KeyValidationRequest)) return false;
    if (!SessionIdleTimes.Equals(other.SessionIdleTimes)) return false;
    if (!object.Equals(Endpoint, other.Endpoint)) return false;
    if (IpAddress != other.IpAddress) return false;
    // The static Equals also makes two messages with no unknown fields (both null) compare equal.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override int GetHashCode() {
    // The hash starts at 1 and XORs in the hash of each non-default field. For example, a message
    // with only MaxNumberOfSessions = 5 hashes to 1 ^ 5 = 4, because int.GetHashCode returns the
    // value itself.
    int hash = 1;
    if (WorkerId.Length != 0) hash ^= WorkerId.GetHashCode();
    // The collections are hashed unconditionally, because an empty collection still has a stable
    // hash on both sides of an equal pair.
    hash ^= load_.GetHashCode();
    if (WorkerState.Length != 0) hash ^= WorkerState.GetHashCode();
    if (RdsMaintenanceMode.Length != 0) hash ^= RdsMaintenanceMode.GetHashCode();
    if (MaxNumberOfSessions != 0) hash ^= MaxNumberOfSessions.GetHashCode();
    if (ConcurrentLogonsTolerance != 0) hash ^= ConcurrentLogonsTolerance.GetHashCode();
    hash ^= messages_.GetHashCode();
    if (PvdPercentDone != 0) hash ^= PvdPercentDone.GetHashCode();
    if (PvdErrorText.Length != 0) hash ^= PvdErrorText.GetHashCode();
    if (PvdEstimatedTimeToCompletion != 0) hash ^= PvdEstimatedTimeToCompletion.GetHashCode();
    if (MachineMetaData.Length != 0) hash ^= MachineMetaData.GetHashCode();
    if (SessionMetaData.Length != 0) hash ^= SessionMetaData.GetHashCode();
    if (keyValidationRequest_ != null) hash ^= KeyValidationRequest.GetHashCode();
    hash ^= SessionIdleTimes.GetHashCode();
    if (endpoint_ != null) hash ^= Endpoint.GetHashCode();
    if (IpAddress.Length != 0) hash ^= IpAddress.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override string ToString() {
    // Renders the message in the library's JSON diagnostic form, which is meant for logs and
    // debugging.
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void WriteTo(pb::CodedOutputStream output) {
    // Under proto3 rules an empty string is not written, and a reader that sees nothing for field
    // 1 falls back to the same empty default.
    if (WorkerId.Length != 0) {
      // 10 is (1 << 3) | 2, which marks field 1 as length-delimited.
      output.WriteRawTag(10);
      output.WriteString(WorkerId);
    }
    load_.WriteTo(output, _repeated_load_codec);
    if (WorkerState.Length != 0) {
      output.WriteRawTag(26);
      output.WriteString(WorkerState);
    }
    if (RdsMaintenanceMode.Length != 0) {
      output.WriteRawTag(34);
      output.WriteString(RdsMaintenanceMode);
    }
    if (MaxNumberOfSessions != 0) {
      // 40 is (5 << 3) | 0, a varint. A negative int32 is sign-extended and takes ten bytes on the
      // wire.
      output.WriteRawTag(40);
      output.WriteInt32(MaxNumberOfSessions);
    }
    if (ConcurrentLogonsTolerance != 0) {
      output.WriteRawTag(48);
      output.WriteInt32(ConcurrentLogonsTolerance);
    }
    messages_.WriteTo(output, _repeated_messages_codec);
    if (PvdPercentDone != 0) {
      output.WriteRawTag(64);
      output.WriteInt32(PvdPercentDone);
    }
    if (PvdErrorText.Length != 0) {
      output.WriteRawTag(74);
      output.WriteString(PvdErrorText);
    }
    if (PvdEstimatedTimeToCompletion != 0) {
      output.WriteRawTag(80);
      output.WriteInt32(PvdEstimatedTimeToCompletion);
    }
    if (MachineMetaData.Length != 0) {
      output.WriteRawTag(90);
      output.WriteString(MachineMetaData);
    }
    if (SessionMetaData.Length != 0) {
      output.WriteRawTag(98);
      output.WriteString(SessionMetaData);
    }
    if (keyValidationRequest_ != null) {
      output.WriteRawTag(106);
      output.WriteMessage(KeyValidationRequest);
    }
    // Writes one tag-114 record per map entry, and writes nothing when the map is empty.
    sessionIdleTimes_.WriteTo(output, _map_sessionIdleTimes_codec);
    if (endpoint_ != null) {
      output.WriteRawTag(122);
      output.WriteMessage(Endpoint);
    }
    if (IpAddress.Length != 0) {
      // The tag for field 16 is (16 << 3) | 2 = 130. That does not fit in one varint byte, so it
      // is written as 130 (low seven bits 2 plus the continuation bit) followed by 1.
      output.WriteRawTag(130, 1);
      output.WriteString(IpAddress);
    }
    // Unknown fields are written after all known fields, in the order they were collected.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int CalculateSize() {
    // Mirrors WriteTo step by step. Fields 1 to 15 add one byte for their tag, and
    // ComputeStringSize already includes the string's length prefix.
    int size = 0;
    if (WorkerId.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(WorkerId);
    }
    size += load_.CalculateSize(_repeated_load_codec);
    if (WorkerState.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(WorkerState);
    }
    if (RdsMaintenanceMode.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(RdsMaintenanceMode);
    }
    if (MaxNumberOfSessions != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxNumberOfSessions);
    }
    if (ConcurrentLogonsTolerance != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(ConcurrentLogonsTolerance);
    }
    size += messages_.CalculateSize(_repeated_messages_codec);
    if (PvdPercentDone != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(PvdPercentDone);
    }
    if (PvdErrorText.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(PvdErrorText);
    }
    if (PvdEstimatedTimeToCompletion != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(PvdEstimatedTimeToCompletion);
    }
    if (MachineMetaData.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(MachineMetaData);
    }
    if (SessionMetaData.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(SessionMetaData);
    }
    if (keyValidationRequest_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(KeyValidationRequest);
    }
    size += sessionIdleTimes_.CalculateSize(_map_sessionIdleTimes_codec);
    if (endpoint_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Endpoint);
    }
    if (IpAddress.Length != 0) {
      // Adds 2 here because field 16's tag takes two bytes, as WriteTo shows.
      size += 2 + pb::CodedOutputStream.ComputeStringSize(IpAddress);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(Ping2Request other) {
    // Merging a null message does nothing.
    if (other == null) {
      return;
    }
    // Scalars are copied only when the other message's value is non-default, so a merge can never
    // reset a field back to empty or zero.
    if (other.WorkerId.Length != 0) {
      WorkerId = other.WorkerId;
    }
    // Repeated fields concatenate: this message's elements come first, followed by the other
    // message's elements.
    load_.Add(other.load_);
    if (other.WorkerState.Length != 0) {
      WorkerState = other.WorkerState;
    }
    if (other.RdsMaintenanceMode.Length != 0) {
      RdsMaintenanceMode = other.RdsMaintenanceMode;
    }
    if (other.MaxNumberOfSessions != 0) {
      MaxNumberOfSessions = other.MaxNumberOfSessions;
    }
    if (other.ConcurrentLogonsTolerance != 0) {
      ConcurrentLogonsTolerance = other.ConcurrentLogonsTolerance;
    }
    messages_.Add(other.messages_);
    if (other.PvdPercentDone != 0) {
      PvdPercentDone = other.PvdPercentDone;
    }
    if (other.PvdErrorText.Length != 0) {
      PvdErrorText = other.PvdErrorText;
    }
    if (other.PvdEstimatedTimeToCompletion != 0) {
      PvdEstimatedTimeToCompletion = other.PvdEstimatedTimeToCompletion;
    }
    if (other.MachineMetaData.Length != 0) {
      MachineMetaData = other.MachineMetaData;
    }
    if (other.SessionMetaData.Length != 0) {
      SessionMetaData = other.SessionMetaData;
    }
    // Sub-messages merge recursively instead of being replaced, and an empty instance is created
    // first when this side has none.
    if (other.keyValidationRequest_ != null) {
      if (keyValidationRequest_ == null) {
        keyValidationRequest_ = new KeyValidationRequest();
      }
      KeyValidationRequest.MergeFrom(other.KeyValidationRequest);
    }
    sessionIdleTimes_.Add(other.sessionIdleTimes_);
    if (other.endpoint_ != null) {
      if (endpoint_ == null) {
        endpoint_ = new EndpointReference();
      }
      Endpoint.MergeFrom(other.Endpoint);
    }
    if (other.IpAddress.Length != 0) {
      IpAddress = other.IpAddress;
    }
    // The other message's unknown fields are added to this one's and the resulting set is kept.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    // ReadTag returns 0 at the end of the input, or at the end of the current nested message's
    // length limit, which ends the loop.
    while ((tag = input.ReadTag()) != 0) {
    switch(tag) {
        default:
          // Any unmatched tag is stored rather than dropped. This includes a known field number
          // that arrives with an unexpected wire type, since the case values are full tags and not
          // field numbers.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
          break;
        case 10: {
          // When the same scalar tag appears more than once, each read overwrites the previous
          // value, so the last one wins.
          WorkerId = input.ReadString();
          break;
        }
        case 18: {
          // Each occurrence of tag 18 appends one LoadRuleIndex, so elements spread across the
          // input are collected in order.
          load_.AddEntriesFrom(input, _repeated_load_codec);
          break;
        }
        case 26: {
          WorkerState = input.ReadString();
          break;
        }
        case 34: {
          RdsMaintenanceMode = input.ReadString();
          break;
        }
        case 40: {
          MaxNumberOfSessions = input.ReadInt32();
          break;
        }
        case 48: {
          ConcurrentLogonsTolerance = input.ReadInt32();
          break;
        }
        case 58: {
          messages_.AddEntriesFrom(input, _repeated_messages_codec);
          break;
        }
        case 64: {
          PvdPercentDone = input.ReadInt32();
          break;
        }
        case 74: {
          PvdErrorText = input.ReadString();
          break;
        }
        case 80: {
          PvdEstimatedTimeToCompletion = input.ReadInt32();
          break;
        }
        case 90: {
          MachineMetaData = input.ReadString();
          break;
        }
        case 98: {
          SessionMetaData = input.ReadString();
          break;
        }
        case 106: {
          // A repeated tag 106 merges into the instance that already exists instead of replacing
          // it, which follows the protobuf rule for embedded messages.
          if (keyValidationRequest_ == null) {
            keyValidationRequest_ = new KeyValidationRequest();
          }
          input.ReadMessage(keyValidationRequest_);
          break;
        }
        case 114: {
          // Reads one key/value entry for each tag-114 record; the value from a later record is
          // stored under the same key as an earlier one when keys repeat.
          sessionIdleTimes_.AddEntriesFrom(input, _map_sessionIdleTimes_codec);
          break;
        }
        case 122: {
          if (endpoint_ == null) {
            endpoint_ = new EndpointReference();
          }
          input.ReadMessage(endpoint_);
          break;
        }
        // ReadTag returns the decoded varint, so field 16 is matched as 130 here even though it
        // spans two bytes on the wire.
        case 130: {
          IpAddress = input.ReadString();
          break;
        }
      }
    }
  }

}

/// <summary>
/// A message with two string fields, Result and FailureReason, built the same way as Ping2Request:
/// proto3 defaults, unknown-field preservation, and tag-driven parsing.
/// </summary>
public sealed class KeyValidationResult : pb::IMessage<KeyValidationResult> {
  private static readonly pb::MessageParser<KeyValidationResult> _parser = new pb::MessageParser<KeyValidationResult>(() => new KeyValidationResult());
  private pb::UnknownFieldSet _unknownFields;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pb::MessageParser<KeyValidationResult> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pbr::MessageDescriptor Descriptor {
    // Position 28 in the file descriptor's message list, directly after Ping2Request's entry.
    get { return CbpProtobufReflection.Descriptor.MessageTypes[28]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public const int ResultFieldNumber = 1;
  private string result_ = "";

  public const int FailureReasonFieldNumber = 2;
  private string failureReason_ = "";

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public KeyValidationResult() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public KeyValidationResult(KeyValidationResult other) : this() {
    // Both fields are immutable strings, so only the unknown-field set needs an explicit clone.
    result_ = other.result_;
    failureReason_ = other.failureReason_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public KeyValidationResult Clone() {
    return new KeyValidationResult(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string Result {
    get { return result_; }
    set {
      // Rejects null for the same reason as Ping2Request's string setters: the size, write and
      // hash code read .Length directly.
      result_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string FailureReason {
    get { return failureReason_; }
    set {
      failureReason_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override bool Equals(object other) {
    return Equals(other as KeyValidationResult);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public bool Equals(KeyValidationResult other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (Result != other.Result) return false;
    if (FailureReason != other.FailureReason) return false;
    // Two instances without unknown fields hold null in both, which the static Equals treats as
    // equal.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override int GetHashCode() {
    int hash = 1;
    // Empty strings are left out of the hash, so a default instance hashes to 1.
    if (Result.Length != 0) hash ^= Result.GetHashCode();
    if (FailureReason.Length != 0) hash ^= FailureReason.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void WriteTo(pb::CodedOutputStream output) {
    if (Result.Length != 0) {
      // 10 is (1 << 3) | 2 and 18 below is (2 << 3) | 2, both length-delimited strings.
      output.WriteRawTag(10);
      output.WriteString(Result);
    }
    if (FailureReason.Length != 0) {
      output.WriteRawTag(18);
      output.WriteString(FailureReason);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int CalculateSize() {
    int size = 0;
    // Each non-empty field adds one tag byte plus its length-prefixed UTF-8 size, matching what
    // WriteTo emits.
    if (Result.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(Result);
    }
    if (FailureReason.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(FailureReason);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(KeyValidationResult other) {
    if (other == null) {
      return;
    }
    // Only non-empty strings from the other message overwrite this one's values.
    if (other.Result.Length != 0) {
      Result = other.Result;
    }
    if (other.FailureReason.Length != 0) {
      FailureReason = other.FailureReason;
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
    switch(tag) {
        default:
          // Unknown tags are kept so they are written back out by WriteTo.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
          break;
        case 10: {
          // A repeated tag 10 overwrites the earlier value, so the last occurrence in the input
          // wins.
          Result = input.ReadString();
          break;
        }
        case 18: {
          FailureReason = input.ReadString();
          break;
        }
      }
    }
  }

}

#endregion
}

#endregion Designer generated code
