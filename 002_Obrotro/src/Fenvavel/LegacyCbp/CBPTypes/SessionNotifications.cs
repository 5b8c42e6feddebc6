/*
 * Defines LogonCompleteRequest and DisconnectRequest. Both carry a worker id string, a 64-bit
 * sequence number, DateTime and Guid sub-messages, and a repeated ServiceReference list, and both
 * can copy, compare, hash, size, write and parse themselves in protobuf binary format. Reading
 * runs through the static Parser, which creates an empty instance and calls
 * MergeFrom(CodedInputStream). Writing needs CalculateSize and WriteTo to test the same presence
 * conditions in the same field order. Scalars at their defaults and null sub-messages are left off
 * the wire, and unknown tags are kept and written out again after the known fields.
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
/// Every field is optional on the wire: an empty WorkerId, a zero SequenceNumber or a null
/// Timestamp or SessionKey is simply not written.
/// </summary>
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
public sealed class LogonCompleteRequest : pb::IMessage<LogonCompleteRequest> {
  public static pb::MessageParser<LogonCompleteRequest> Parser { get { return _parser; } }

  public static pbr::MessageDescriptor Descriptor {
    // Picks the descriptor at position 56 of the shared reflection descriptor's message list; that
    // order must stay in step with this index.
    get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[56]; }
  }

  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public LogonCompleteRequest() {
  }

  public LogonCompleteRequest(LogonCompleteRequest other) : this() {
    workerId_ = other.workerId_;
    sequenceNumber_ = other.sequenceNumber_;
    // Goes through the setters with cloned sub-messages, so the copy owns its own DateTime and
    // Guid; a null sub-message stays null.
    Timestamp = other.timestamp_ != null ? other.Timestamp.Clone() : null;
    SessionKey = other.sessionKey_ != null ? other.SessionKey.Clone() : null;
    services_ = other.services_.Clone();
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  public LogonCompleteRequest Clone() {
    return new LogonCompleteRequest(this);
  }

  /// <summary>Field number for the "worker_id" field.</summary>
  public const int WorkerIdFieldNumber = 1;
  private string workerId_ = "";
  public string WorkerId {
    get { return workerId_; }
    set {
      // Null is rejected with ArgumentNullException, so WorkerId is never null and the later
      // WorkerId.Length checks can rely on that.
      workerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "sequence_number" field.</summary>
  public const int SequenceNumberFieldNumber = 2;
  private long sequenceNumber_;
  public long SequenceNumber {
    get { return sequenceNumber_; }
    set {
      sequenceNumber_ = value;
    }
  }

  /// <summary>Field number for the "timestamp" field.</summary>
  public const int TimestampFieldNumber = 3;
  /// <summary>
  /// Null means the timestamp is absent; an instance is created only when one is assigned, merged
  /// in or parsed.
  /// </summary>
  private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime timestamp_;
  public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime Timestamp {
    get { return timestamp_; }
    set {
      timestamp_ = value;
    }
  }

  /// <summary>Field number for the "session_key" field.</summary>
  public const int SessionKeyFieldNumber = 4;
  private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid sessionKey_;
  public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid SessionKey {
    get { return sessionKey_; }
    set {
      sessionKey_ = value;
    }
  }

  /// <summary>Field number for the "services" field.</summary>
  public const int ServicesFieldNumber = 5;
  private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> services_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference>();
  public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> Services {
    get { return services_; }
  }

  public override bool Equals(object other) {
    return Equals(other as LogonCompleteRequest);
  }

  public bool Equals(LogonCompleteRequest other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (WorkerId != other.WorkerId) return false;
    if (SequenceNumber != other.SequenceNumber) return false;
    // object.Equals treats two nulls as equal and null against non-null as unequal; otherwise the
    // DateTime's own Equals decides.
    if (!object.Equals(Timestamp, other.Timestamp)) return false;
    if (!object.Equals(SessionKey, other.SessionKey)) return false;
    if(!services_.Equals(other.services_)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode() {
    int hash = 1;
    // Default-valued fields add nothing to the hash, just as WriteTo leaves them out.
    if (WorkerId.Length != 0) hash ^= WorkerId.GetHashCode();
    if (SequenceNumber != 0L) hash ^= SequenceNumber.GetHashCode();
    if (timestamp_ != null) hash ^= Timestamp.GetHashCode();
    if (sessionKey_ != null) hash ^= SessionKey.GetHashCode();
    hash ^= services_.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  public void WriteTo(pb::CodedOutputStream output) {
    if (WorkerId.Length != 0) {
      // Tag 10 is 1<<3|2: field 1, length-delimited string.
      output.WriteRawTag(10);
      output.WriteString(WorkerId);
    }
    if (SequenceNumber != 0L) {
      // Tag 16 is 2<<3|0: field 2 as a varint.
      output.WriteRawTag(16);
      output.WriteInt64(SequenceNumber);
    }
    if (timestamp_ != null) {
      // Tag 26 is 3<<3|2; WriteMessage writes the sub-message's length and then its bytes.
      output.WriteRawTag(26);
      output.WriteMessage(Timestamp);
    }
    if (sessionKey_ != null) {
      output.WriteRawTag(34);
      output.WriteMessage(SessionKey);
    }
    // Each ServiceReference goes out under tag 42 (5<<3|2) through the codec; an empty list writes
    // nothing.
    services_.WriteTo(output, _repeated_services_codec);
    if (_unknownFields != null) {
      _unknownFields.WriteTo(output);
    }
  }

  public int CalculateSize() {
    int size = 0;
    if (WorkerId.Length != 0) {
      // One tag byte plus the length prefix and UTF-8 bytes: "w1" gives 1 + (1 + 2) = 4.
      size += 1 + pb::CodedOutputStream.ComputeStringSize(WorkerId);
    }
    if (SequenceNumber != 0L) {
      // Varint size grows with magnitude: 300 takes 2 bytes, giving 3 in all, and any negative
      // value takes 10.
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(SequenceNumber);
    }
    if (timestamp_ != null) {
      // ComputeMessageSize includes the sub-message's own length prefix, so this matches what
      // WriteMessage emits.
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Timestamp);
    }
    if (sessionKey_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(SessionKey);
    }
    size += services_.CalculateSize(_repeated_services_codec);
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  public void MergeFrom(LogonCompleteRequest other) {
    if (other == null) {
      return;
    }
    // Only non-default scalars overwrite, so merging a message with an empty WorkerId keeps the
    // current one.
    if (other.WorkerId.Length != 0) {
      WorkerId = other.WorkerId;
    }
    if (other.SequenceNumber != 0L) {
      SequenceNumber = other.SequenceNumber;
    }
    if (other.timestamp_ != null) {
      // Sub-messages merge field by field into the existing instance; a new DateTime is made only
      // when this side has none.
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
    // The service list appends rather than replaces, so repeated merges accumulate entries,
    // duplicates included.
    services_.Add(other.services_);
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
        default:
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
          break;
        case 10: {
          WorkerId = input.ReadString();
          break;
        }
        case 16: {
          SequenceNumber = input.ReadInt64();
          break;
        }
        case 26: {
          if (timestamp_ == null) {
            Timestamp = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime();
          }
          // Reads the length prefix and parses that many bytes into timestamp_. A second tag 26 in
          // the same input merges into the same instance.
          input.ReadMessage(timestamp_);
          break;
        }
        case 34: {
          if (sessionKey_ == null) {
            SessionKey = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid();
          }
          // Same merge-on-repeat rule for the session key.
          input.ReadMessage(sessionKey_);
          break;
        }
        case 42: {
          // Each tag 42 occurrence adds one ServiceReference.
          services_.AddEntriesFrom(input, _repeated_services_codec);
          break;
        }
      }
    }
  }

  /// <summary>
  /// Parser's factory gives every parse a fresh, empty instance, so no state leaks between parses.
  /// </summary>
  private static readonly pb::MessageParser<LogonCompleteRequest> _parser = new pb::MessageParser<LogonCompleteRequest>(() => new LogonCompleteRequest());
  private pb::UnknownFieldSet _unknownFields;
  /// <summary>
  /// The field number in the codec's tag, 42, has to equal the case label in
  /// MergeFrom(CodedInputStream) and ServicesFieldNumber 5.
  /// </summary>
  private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> _repeated_services_codec
      = pb::FieldCodec.ForMessage(42, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference.Parser);

}

#endregion
#region Messages
/// <summary>
/// Same field numbers, types and tags as LogonCompleteRequest, so the bytes of one parse as the
/// other; the class and descriptor index differ.
/// </summary>
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
public sealed class DisconnectRequest : pb::IMessage<DisconnectRequest> {
  public static pb::MessageParser<DisconnectRequest> Parser { get { return _parser; } }

  public static pbr::MessageDescriptor Descriptor {
    // Position 57 in the same shared message list.
    get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[57]; }
  }

  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public DisconnectRequest() {
  }

  public DisconnectRequest(DisconnectRequest other) : this() {
    workerId_ = other.workerId_;
    sequenceNumber_ = other.sequenceNumber_;
    Timestamp = other.timestamp_ != null ? other.Timestamp.Clone() : null;
    SessionKey = other.sessionKey_ != null ? other.SessionKey.Clone() : null;
    // The readonly list may be replaced here because this is a constructor; the empty list from
    // the field initializer is dropped.
    services_ = other.services_.Clone();
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  public DisconnectRequest Clone() {
    return new DisconnectRequest(this);
  }

  /// <summary>Field number for the "worker_id" field.</summary>
  public const int WorkerIdFieldNumber = 1;
  private string workerId_ = "";
  public string WorkerId {
    get { return workerId_; }
    set {
      workerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "sequence_number" field.</summary>
  public const int SequenceNumberFieldNumber = 2;
  private long sequenceNumber_;
  public long SequenceNumber {
    get { return sequenceNumber_; }
    set {
      sequenceNumber_ = value;
    }
  }

  /// <summary>Field number for the "timestamp" field.</summary>
  public const int TimestampFieldNumber = 3;
  private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime timestamp_;
  public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime Timestamp {
    get { return timestamp_; }
    set {
      timestamp_ = value;
    }
  }

  /// <summary>Field number for the "session_key" field.</summary>
  public const int SessionKeyFieldNumber = 4;
  private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid sessionKey_;
  public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid SessionKey {
    get { return sessionKey_; }
    set {
      sessionKey_ = value;
    }
  }

  /// <summary>Field number for the "services" field.</summary>
  public const int ServicesFieldNumber = 5;
  private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> services_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference>();
  public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> Services {
    get { return services_; }
  }

  public override bool Equals(object other) {
    // A LogonCompleteRequest becomes null through the as cast, so it never equals a
    // DisconnectRequest even with identical fields.
    return Equals(other as DisconnectRequest);
  }

  public bool Equals(DisconnectRequest other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (WorkerId != other.WorkerId) return false;
    if (SequenceNumber != other.SequenceNumber) return false;
    if (!object.Equals(Timestamp, other.Timestamp)) return false;
    if (!object.Equals(SessionKey, other.SessionKey)) return false;
    if(!services_.Equals(other.services_)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode() {
    int hash = 1;
    if (WorkerId.Length != 0) hash ^= WorkerId.GetHashCode();
    if (SequenceNumber != 0L) hash ^= SequenceNumber.GetHashCode();
    if (timestamp_ != null) hash ^= Timestamp.GetHashCode();
    if (sessionKey_ != null) hash ^= SessionKey.GetHashCode();
    hash ^= services_.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  public void WriteTo(pb::CodedOutputStream output) {
    if (WorkerId.Length != 0) {
      output.WriteRawTag(10);
      output.WriteString(WorkerId);
    }
    if (SequenceNumber != 0L) {
      output.WriteRawTag(16);
      output.WriteInt64(SequenceNumber);
    }
    if (timestamp_ != null) {
      output.WriteRawTag(26);
      output.WriteMessage(Timestamp);
    }
    if (sessionKey_ != null) {
      output.WriteRawTag(34);
      output.WriteMessage(SessionKey);
    }
    services_.WriteTo(output, _repeated_services_codec);
    // Unknown fields go last, after field 5, in whatever order they were read.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(output);
    }
  }

  public int CalculateSize() {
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
    size += services_.CalculateSize(_repeated_services_codec);
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  public void MergeFrom(DisconnectRequest other) {
    if (other == null) {
      return;
    }
    if (other.WorkerId.Length != 0) {
      WorkerId = other.WorkerId;
    }
    if (other.SequenceNumber != 0L) {
      SequenceNumber = other.SequenceNumber;
    }
    // A null Timestamp in the other message leaves this one's Timestamp as it is, so merge never
    // clears a sub-message.
    if (other.timestamp_ != null) {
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
    services_.Add(other.services_);
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
        default:
          // MergeFieldFrom reads and stores the whole field for any tag not listed here, so later
          // fields still line up.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
          break;
        case 10: {
          WorkerId = input.ReadString();
          break;
        }
        case 16: {
          SequenceNumber = input.ReadInt64();
          break;
        }
        case 26: {
          if (timestamp_ == null) {
            Timestamp = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTime();
          }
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
          services_.AddEntriesFrom(input, _repeated_services_codec);
          break;
        }
      }
    }
  }

  private static readonly pb::MessageParser<DisconnectRequest> _parser = new pb::MessageParser<DisconnectRequest>(() => new DisconnectRequest());
  private pb::UnknownFieldSet _unknownFields;
  /// <summary>
  /// The codec here is separate from LogonCompleteRequest's but uses the same tag, 42, and the same
  /// parser.
  /// </summary>
  private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> _repeated_services_codec
      = pb::FieldCodec.ForMessage(42, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference.Parser);

}

#endregion
}
#endregion Designer generated code
