/*
 * Holds a reply made of a boolean Result and a list of CommandQueueMessage entries, and converts
 * it to and from protobuf binary format. Parsing goes through Parser, which builds an empty
 * instance and feeds it to MergeFrom(CodedInputStream). Writing uses CalculateSize and WriteTo,
 * which test the same conditions in the same field order. Tags the reader does not know are kept
 * in _unknownFields and written back after the known fields, so a round trip keeps them.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {
#region Messages
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
public sealed class NotifyBrokerReply : pb::IMessage<NotifyBrokerReply> {
  public static pb::MessageParser<NotifyBrokerReply> Parser { get { return _parser; } }

  public static pbr::MessageDescriptor Descriptor {
    // Picks the descriptor by its position, 55, in the shared reflection descriptor's message
    // list, so this index has to follow that list's order.
    get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[55]; }
  }

  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public NotifyBrokerReply() {
  }

  /// <summary>
  /// The message list and unknown fields are cloned rather than shared, so adding to the copy's
  /// Messages leaves the original's list unchanged.
  /// </summary>
  public NotifyBrokerReply(NotifyBrokerReply other) : this() {
    result_ = other.result_;
    messages_ = other.messages_.Clone();
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  public NotifyBrokerReply Clone() {
    return new NotifyBrokerReply(this);
  }

  /// <summary>Field number for the "result" field.</summary>
  public const int ResultFieldNumber = 1;
  private bool result_;
  public bool Result {
    get { return result_; }
    set {
      result_ = value;
    }
  }

  /// <summary>Field number for the "messages" field.</summary>
  public const int MessagesFieldNumber = 2;
  private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CommandQueueMessage> messages_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CommandQueueMessage>();
  public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CommandQueueMessage> Messages {
    get { return messages_; }
  }

  public override bool Equals(object other) {
    return Equals(other as NotifyBrokerReply);
  }

  public bool Equals(NotifyBrokerReply other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (Result != other.Result) return false;
    if(!messages_.Equals(other.messages_)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode() {
    int hash = 1;
    if (Result != false) hash ^= Result.GetHashCode();
    hash ^= messages_.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  public void WriteTo(pb::CodedOutputStream output) {
    // False is the default and is not written at all; a reader that sees no field 1 leaves Result
    // false, so the value still round-trips.
    if (Result != false) {
      // Tag 8 is field 1 with wire type 0 (varint): 1<<3|0 = 8.
      output.WriteRawTag(8);
      output.WriteBool(Result);
    }
    messages_.WriteTo(output, _repeated_messages_codec);
    if (_unknownFields != null) {
      _unknownFields.WriteTo(output);
    }
  }

  public int CalculateSize() {
    int size = 0;
    if (Result != false) {
      // One byte for tag 8 plus one byte for the varint of true.
      size += 1 + 1;
    }
    size += messages_.CalculateSize(_repeated_messages_codec);
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  public void MergeFrom(NotifyBrokerReply other) {
    if (other == null) {
      return;
    }
    // Only a true Result overwrites, so merging a reply whose Result is false never clears a true
    // one.
    if (other.Result != false) {
      Result = other.Result;
    }
    // Repeated entries append: merging a reply with 3 messages into one with 2 leaves 5.
    messages_.Add(other.messages_);
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    // ReadTag returns 0 at the end of the input or of the enclosing length limit, which ends the
    // loop.
    while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
        default:
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
          break;
        case 8: {
          Result = input.ReadBool();
          break;
        }
        // Tag 18 is 2<<3|2, field 2, length-delimited; each occurrence adds one message to the
        // list.
        case 18: {
          messages_.AddEntriesFrom(input, _repeated_messages_codec);
          break;
        }
      }
    }
  }

  private static readonly pb::MessageParser<NotifyBrokerReply> _parser = new pb::MessageParser<NotifyBrokerReply>(() => new NotifyBrokerReply());
  private pb::UnknownFieldSet _unknownFields;
  /// <summary>
  /// Ties tag 18 to the element parser; WriteTo, CalculateSize and the read path all use it, so
  /// they agree on the encoding.
  /// </summary>
  private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CommandQueueMessage> _repeated_messages_codec
      = pb::FieldCodec.ForMessage(18, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CommandQueueMessage.Parser);

}

#endregion
}

#endregion Designer generated code
