/*
 * Defines protobuf message classes for exchanging batches of commands. A SynchronousMessage pairs
 * a command name with a byte payload, SynchronousMessageList collects them, and
 * ExecuteCommandsRequest wraps one list with a service name. The reply side mirrors this:
 * SynchronousMessageResponse (status, error text, payload) is gathered in
 * SynchronousMessageResponseList, and ReRegisterNowRequest has no fields. Each class writes
 * through WriteTo, sizes itself through CalculateSize, which must agree with WriteTo byte for
 * byte, and is parsed by its static Parser. Fields at their default are never written, and
 * unrecognised tags are kept so they survive a read and rewrite.
 */
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes
{
    using System;
    using System.Diagnostics;

    using Google.Protobuf;
    using Google.Protobuf.Collections;
    using Google.Protobuf.Reflection;

    /// <summary>
    /// Holds one command: field 1 is the command name and field 2 a byte payload. Nothing here
    /// compresses or decompresses the payload; the bytes are stored and sent exactly as assigned.
    /// </summary>
    public sealed class SynchronousMessage : IMessage<SynchronousMessage>, IMessage, IEquatable<SynchronousMessage>, IDeepCloneable<SynchronousMessage>
    {
        /// <summary>
        /// One parser is shared by every parse. Its factory yields an empty instance, which
        /// MergeFrom(CodedInputStream) then fills from the input.
        /// </summary>
        private static readonly MessageParser<SynchronousMessage> _parser = new MessageParser<SynchronousMessage>(() => new SynchronousMessage());
        /// <summary>
        /// Stays null until an unrecognised tag is read or merged in, so a message without unknown
        /// fields adds nothing for them to its size, hash or output.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        /// <summary>
        /// Wire tags below are derived from these numbers as (number &lt;&lt; 3) | wire type. Field
        /// 1 as a length-delimited value gives (1 &lt;&lt; 3) | 2 = 10, and field 2 gives 18.
        /// </summary>
        public const int CommandNameFieldNumber = 1;
        public const int GZippedMessageFieldNumber = 2;

        /// <summary>
        /// Both fields start at their protobuf defaults and are never null, so the Length checks
        /// below need no null test.
        /// </summary>
        private string commandName_ = "";
        private ByteString gZippedMessage_ = ByteString.Empty;

        [DebuggerNonUserCode]
        public static MessageParser<SynchronousMessage> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        public static MessageDescriptor Descriptor { get { return CbpProtobufReflection.Descriptor.MessageTypes[90]; } }

        [DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

        [DebuggerNonUserCode]
        public SynchronousMessage()
        {
        }

        [DebuggerNonUserCode]
        public SynchronousMessage(SynchronousMessage other) : this()
        {
            // Strings and ByteString are immutable, so sharing the references still yields an
            // independent copy; only the unknown-field set needs an explicit clone.
            commandName_ = other.commandName_;
            gZippedMessage_ = other.gZippedMessage_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public SynchronousMessage Clone()
        {
            return new SynchronousMessage(this);
        }

        [DebuggerNonUserCode]
        public string CommandName
        {
            get { return commandName_; }
            // Null is rejected with an exception. Assigning the empty string is how the field is
            // cleared, and an empty name is then left out of the output.
            set { commandName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        public ByteString GZippedMessage
        {
            get { return gZippedMessage_; }
            set { gZippedMessage_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other)
        {
            // The as cast turns both null and objects of other types into null, which the typed
            // overload reports as unequal.
            return Equals(other as SynchronousMessage);
        }

        [DebuggerNonUserCode]
        public bool Equals(SynchronousMessage other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (CommandName != other.CommandName) return false;
            // ByteString compares by content, so two separate payload instances holding the same
            // bytes are equal.
            if (GZippedMessage != other.GZippedMessage) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            int hash = 1;
            // Default values are skipped, so an instance with no name, no payload and no unknown
            // fields hashes to 1. Equal instances still hash alike, because their defaults are
            // equal too.
            if (CommandName.Length != 0) hash ^= CommandName.GetHashCode();
            if (GZippedMessage.Length != 0) hash ^= GZippedMessage.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString()
        {
            // Produces JSON text of the fields for logs and debugging, not the binary wire form.
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output)
        {
            // Empty values are left out entirely, so on the wire an empty name cannot be told
            // apart from an absent one; a reader gets the default either way.
            if (CommandName.Length != 0)
            {
                // Tag 10 is followed by the length and UTF-8 bytes of the name.
                output.WriteRawTag(10);
                output.WriteString(CommandName);
            }
            if (GZippedMessage.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteBytes(GZippedMessage);
            }
            if (_unknownFields != null)
            {
                // Unknown fields are written after the known ones, in the order they were
                // collected.
                _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize()
        {
            // Mirrors WriteTo step for step, so callers can size buffers and length prefixes
            // before writing. Example: a name "abc" adds 1 tag byte, 1 length byte and 3 data
            // bytes, giving 5.
            int size = 0;
            if (CommandName.Length != 0)
            {
                // The leading 1 is the tag byte; one byte suffices because field numbers below 16
                // encode their tag in a single byte.
                size += 1 + CodedOutputStream.ComputeStringSize(CommandName);
            }
            if (GZippedMessage.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeBytesSize(GZippedMessage);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(SynchronousMessage other)
        {
            // Merging from null does nothing rather than throwing.
            if (other == null)
            {
                return;
            }
            // Only non-empty values overwrite, so a merge can set fields but never clear them back
            // to empty.
            if (other.CommandName.Length != 0)
            {
                CommandName = other.CommandName;
            }
            if (other.GZippedMessage.Length != 0)
            {
                GZippedMessage = other.GZippedMessage;
            }
            // Unknown fields from both sides are combined, not replaced.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input or of the current length limit, which ends
            // the loop. When this message is nested, the outer reader's limit makes the loop stop
            // at this message's end.
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    // The default case is listed first, but C# matches cases by value, so 10 and
                    // 18 still reach their own branches. Any other tag is kept as unknown,
                    // including a known field number sent with an unexpected wire type.
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10:
                        // If the tag appears more than once, each read overwrites the last, so the
                        // final occurrence wins.
                        CommandName = input.ReadString();
                        break;
                    case 18:
                        GZippedMessage = input.ReadBytes();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Wraps a repeated field of SynchronousMessage under field number 1, so a batch of commands
    /// travels as one nested message.
    /// </summary>
    public sealed class SynchronousMessageList : IMessage<SynchronousMessageList>, IMessage, IEquatable<SynchronousMessageList>, IDeepCloneable<SynchronousMessageList>
    {
        private static readonly MessageParser<SynchronousMessageList> _parser = new MessageParser<SynchronousMessageList>(() => new SynchronousMessageList());
        /// <summary>
        /// Codec for the elements of field 1: each element is preceded by tag 10 and encoded as a
        /// length-delimited SynchronousMessage read through that class's Parser.
        /// </summary>
        private static readonly FieldCodec<SynchronousMessage> _repeated_messageList_codec = FieldCodec.ForMessage(10, SynchronousMessage.Parser);
        private UnknownFieldSet _unknownFields;

        public const int MessageListFieldNumber = 1;

        /// <summary>
        /// Readonly and never null; callers change the contents through MessageList instead of
        /// replacing the list.
        /// </summary>
        private readonly RepeatedField<SynchronousMessage> messageList_ = new RepeatedField<SynchronousMessage>();

        [DebuggerNonUserCode]
        public static MessageParser<SynchronousMessageList> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        public static MessageDescriptor Descriptor { get { return CbpProtobufReflection.Descriptor.MessageTypes[91]; } }

        [DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

        [DebuggerNonUserCode]
        public SynchronousMessageList()
        {
        }

        [DebuggerNonUserCode]
        public SynchronousMessageList(SynchronousMessageList other) : this()
        {
            // Replaces the empty list from the field initializer with a clone whose
            // SynchronousMessage elements are cloned as well. Edits to the copy therefore leave
            // the source untouched.
            messageList_ = other.messageList_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public SynchronousMessageList Clone()
        {
            return new SynchronousMessageList(this);
        }

        [DebuggerNonUserCode]
        public RepeatedField<SynchronousMessage> MessageList
        {
            get { return messageList_; }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other)
        {
            return Equals(other as SynchronousMessageList);
        }

        [DebuggerNonUserCode]
        public bool Equals(SynchronousMessageList other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            // RepeatedField equality compares count and then each element in order, so the same
            // commands in a different order are unequal.
            if (!messageList_.Equals(other.messageList_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            int hash = 1;
            // The list is hashed unconditionally; even an empty list contributes its own hash
            // value.
            hash ^= messageList_.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output)
        {
            // Each element becomes its own tag-10 record; an empty list writes nothing, so the
            // message then encodes to zero bytes.
            messageList_.WriteTo(output, _repeated_messageList_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize()
        {
            int size = 0;
            // Example: two elements that each encode to 5 bytes add (1 tag + 1 length + 5) twice,
            // giving 14.
            size += messageList_.CalculateSize(_repeated_messageList_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(SynchronousMessageList other)
        {
            if (other == null)
            {
                return;
            }
            // Appends the other list's elements after the current ones instead of replacing them.
            messageList_.Add(other.messageList_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10:
                        // Each tag-10 record appends one element. Records spread across the input,
                        // or across several merged inputs, therefore accumulate in arrival order.
                        messageList_.AddEntriesFrom(input, _repeated_messageList_codec);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Addresses a batch of commands: field 1 names a service and field 2 nests a
    /// SynchronousMessageList.
    /// </summary>
    public sealed class ExecuteCommandsRequest : IMessage<ExecuteCommandsRequest>, IMessage, IEquatable<ExecuteCommandsRequest>, IDeepCloneable<ExecuteCommandsRequest>
    {
        private static readonly MessageParser<ExecuteCommandsRequest> _parser = new MessageParser<ExecuteCommandsRequest>(() => new ExecuteCommandsRequest());
        private UnknownFieldSet _unknownFields;

        public const int ServiceNameFieldNumber = 1;
        public const int MessagesFieldNumber = 2;

        private string serviceName_ = "";
        /// <summary>
        /// Null means the list is absent. Unlike the string field this one may be null, and that
        /// state differs on the wire from a present but empty list.
        /// </summary>
        private SynchronousMessageList messages_;

        [DebuggerNonUserCode]
        public static MessageParser<ExecuteCommandsRequest> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        public static MessageDescriptor Descriptor { get { return CbpProtobufReflection.Descriptor.MessageTypes[92]; } }

        [DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

        [DebuggerNonUserCode]
        public ExecuteCommandsRequest()
        {
        }

        [DebuggerNonUserCode]
        public ExecuteCommandsRequest(ExecuteCommandsRequest other) : this()
        {
            serviceName_ = other.serviceName_;
            // Clones the nested list when present, so the copy owns its own commands; null stays
            // null.
            messages_ = other.messages_ != null ? other.messages_.Clone() : null;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public ExecuteCommandsRequest Clone()
        {
            return new ExecuteCommandsRequest(this);
        }

        [DebuggerNonUserCode]
        public string ServiceName
        {
            get { return serviceName_; }
            set { serviceName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        public SynchronousMessageList Messages
        {
            get { return messages_; }
            // There is no null check here: assigning null removes the nested list, so it is no
            // longer written.
            set { messages_ = value; }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other)
        {
            return Equals(other as ExecuteCommandsRequest);
        }

        [DebuggerNonUserCode]
        public bool Equals(ExecuteCommandsRequest other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (ServiceName != other.ServiceName) return false;
            // The static Equals treats two null lists as equal and null against non-null as
            // unequal, before comparing any contents.
            if (!Equals(Messages, other.Messages)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            int hash = 1;
            if (ServiceName.Length != 0) hash ^= ServiceName.GetHashCode();
            // The nested list is hashed only when present, so an absent list and one that hashes
            // to 0 both leave the hash unchanged.
            if (messages_ != null) hash ^= Messages.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output)
        {
            if (ServiceName.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(ServiceName);
            }
            // The nested list is written whenever it is non-null, even with no messages in it. An
            // empty list yields tag 18 and length 0, two bytes, and a reader then sees the list as
            // present.
            if (messages_ != null)
            {
                output.WriteRawTag(18);
                // WriteMessage writes the nested list's size as a length prefix and then its
                // bytes, which is why CalculateSize uses ComputeMessageSize for the same value.
                output.WriteMessage(Messages);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize()
        {
            int size = 0;
            if (ServiceName.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(ServiceName);
            }
            if (messages_ != null)
            {
                // Example for an empty list: 1 tag byte plus ComputeMessageSize of a zero-length
                // message (1 length byte) gives 2, matching what WriteTo emits.
                size += 1 + CodedOutputStream.ComputeMessageSize(Messages);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(ExecuteCommandsRequest other)
        {
            if (other == null)
            {
                return;
            }
            if (other.ServiceName.Length != 0)
            {
                ServiceName = other.ServiceName;
            }
            // The nested list is merged, not replaced: a missing list is created first, and then
            // the other's messages are appended to it.
            if (other.messages_ != null)
            {
                if (messages_ == null)
                {
                    messages_ = new SynchronousMessageList();
                }
                Messages.MergeFrom(other.Messages);
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10:
                        ServiceName = input.ReadString();
                        break;
                    case 18:
                        // If field 2 appears more than once, each occurrence merges into the same
                        // list. Their messages are concatenated rather than the last occurrence
                        // winning.
                        if (messages_ == null)
                        {
                            messages_ = new SynchronousMessageList();
                        }
                        // ReadMessage reads the length prefix, limits the stream to that many
                        // bytes and runs the list's own MergeFrom within that limit.
                        input.ReadMessage(messages_);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Reports the outcome of one command: field 1 is a SuccessStatus enum, field 2 error text and
    /// field 3 a byte payload.
    /// </summary>
    public sealed class SynchronousMessageResponse : IMessage<SynchronousMessageResponse>, IMessage, IEquatable<SynchronousMessageResponse>, IDeepCloneable<SynchronousMessageResponse>
    {
        private static readonly MessageParser<SynchronousMessageResponse> _parser = new MessageParser<SynchronousMessageResponse>(() => new SynchronousMessageResponse());
        private UnknownFieldSet _unknownFields;

        public const int StatusFieldNumber = 1;
        public const int ErrorMessageFieldNumber = 2;
        /// <summary>
        /// Field 1 is a varint, so its tag is (1 &lt;&lt; 3) | 0 = 8. Fields 2 and 3 are
        /// length-delimited, giving tags 18 and 26.
        /// </summary>
        public const int GZippedMessageFieldNumber = 3;

        private SuccessStatus status_ = SuccessStatus.Fail;
        private string errorMessage_ = "";
        private ByteString gZippedMessage_ = ByteString.Empty;

        [DebuggerNonUserCode]
        public static MessageParser<SynchronousMessageResponse> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        public static MessageDescriptor Descriptor { get { return CbpProtobufReflection.Descriptor.MessageTypes[93]; } }

        [DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

        [DebuggerNonUserCode]
        public SynchronousMessageResponse()
        {
        }

        [DebuggerNonUserCode]
        public SynchronousMessageResponse(SynchronousMessageResponse other) : this()
        {
            // All three values are an enum or immutable types, so copying them shares nothing that
            // could change later.
            status_ = other.status_;
            errorMessage_ = other.errorMessage_;
            gZippedMessage_ = other.gZippedMessage_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public SynchronousMessageResponse Clone()
        {
            return new SynchronousMessageResponse(this);
        }

        [DebuggerNonUserCode]
        public SuccessStatus Status
        {
            get { return status_; }
            // Unlike the string and byte setters, this has no null check, since an enum value
            // cannot be null.
            set { status_ = value; }
        }

        [DebuggerNonUserCode]
        public string ErrorMessage
        {
            get { return errorMessage_; }
            set { errorMessage_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        public ByteString GZippedMessage
        {
            get { return gZippedMessage_; }
            set { gZippedMessage_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other)
        {
            return Equals(other as SynchronousMessageResponse);
        }

        [DebuggerNonUserCode]
        public bool Equals(SynchronousMessageResponse other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            // Status is compared first, so responses with different outcomes are unequal
            // regardless of their text or payload.
            if (Status != other.Status) return false;
            if (ErrorMessage != other.ErrorMessage) return false;
            if (GZippedMessage != other.GZippedMessage) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            int hash = 1;
            // The status adds to the hash only when its numeric value is non-zero, matching the
            // rule used for writing it.
            if (Status != 0) hash ^= Status.GetHashCode();
            if (ErrorMessage.Length != 0) hash ^= ErrorMessage.GetHashCode();
            if (GZippedMessage.Length != 0) hash ^= GZippedMessage.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output)
        {
            // The status is written only when its numeric value is non-zero. A zero status is left
            // out, and a reader falls back to its own default.
            if (Status != 0)
            {
                output.WriteRawTag(8);
                // The enum goes on the wire as its integer value in varint form.
                output.WriteEnum((int)Status);
            }
            if (ErrorMessage.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(ErrorMessage);
            }
            if (GZippedMessage.Length != 0)
            {
                output.WriteRawTag(26);
                output.WriteBytes(GZippedMessage);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize()
        {
            int size = 0;
            if (Status != 0)
            {
                // Example: a status with numeric value 1 takes 1 tag byte plus 1 varint byte,
                // giving 2.
                size += 1 + CodedOutputStream.ComputeEnumSize((int)Status);
            }
            if (ErrorMessage.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(ErrorMessage);
            }
            if (GZippedMessage.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeBytesSize(GZippedMessage);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(SynchronousMessageResponse other)
        {
            if (other == null)
            {
                return;
            }
            // A zero status in the source never overwrites a non-zero status already held here.
            if (other.Status != 0)
            {
                Status = other.Status;
            }
            if (other.ErrorMessage.Length != 0)
            {
                ErrorMessage = other.ErrorMessage;
            }
            if (other.GZippedMessage.Length != 0)
            {
                GZippedMessage = other.GZippedMessage;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 8:
                        // The integer read is cast without a range check. A value that
                        // SuccessStatus does not name is kept as that number rather than rejected.
                        status_ = (SuccessStatus)input.ReadEnum();
                        break;
                    case 18:
                        ErrorMessage = input.ReadString();
                        break;
                    case 26:
                        GZippedMessage = input.ReadBytes();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Carries a batch of SynchronousMessageResponse records under field 1, the reply counterpart
    /// of SynchronousMessageList.
    /// </summary>
    public sealed class SynchronousMessageResponseList : IMessage<SynchronousMessageResponseList>, IMessage, IEquatable<SynchronousMessageResponseList>, IDeepCloneable<SynchronousMessageResponseList>
    {
        private static readonly MessageParser<SynchronousMessageResponseList> _parser = new MessageParser<SynchronousMessageResponseList>(() => new SynchronousMessageResponseList());
        /// <summary>
        /// Each response is written after tag 10 as a length-delimited SynchronousMessageResponse
        /// and read back through that class's Parser.
        /// </summary>
        private static readonly FieldCodec<SynchronousMessageResponse> _repeated_responseList_codec = FieldCodec.ForMessage(10, SynchronousMessageResponse.Parser);
        private UnknownFieldSet _unknownFields;

        public const int ResponseListFieldNumber = 1;

        /// <summary>
        /// Readonly and never null; callers fill it through ResponseList.
        /// </summary>
        private readonly RepeatedField<SynchronousMessageResponse> responseList_ = new RepeatedField<SynchronousMessageResponse>();

        [DebuggerNonUserCode]
        public static MessageParser<SynchronousMessageResponseList> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        public static MessageDescriptor Descriptor { get { return CbpProtobufReflection.Descriptor.MessageTypes[94]; } }

        [DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

        [DebuggerNonUserCode]
        public SynchronousMessageResponseList()
        {
        }

        [DebuggerNonUserCode]
        public SynchronousMessageResponseList(SynchronousMessageResponseList other) : this()
        {
            // Replaces the initializer's empty list with a clone whose responses are cloned too,
            // so the copy is independent of the source.
            responseList_ = other.responseList_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public SynchronousMessageResponseList Clone()
        {
            return new SynchronousMessageResponseList(this);
        }

        [DebuggerNonUserCode]
        public RepeatedField<SynchronousMessageResponse> ResponseList
        {
            get { return responseList_; }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other)
        {
            return Equals(other as SynchronousMessageResponseList);
        }

        [DebuggerNonUserCode]
        public bool Equals(SynchronousMessageResponseList other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            // Compares element by element in order, so the same responses in another order are
            // unequal.
            if (!responseList_.Equals(other.responseList_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            int hash = 1;
            hash ^= responseList_.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output)
        {
            // Writes one tag-10 record per response, in list order; an empty list writes nothing.
            responseList_.WriteTo(output, _repeated_responseList_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize()
        {
            int size = 0;
            size += responseList_.CalculateSize(_repeated_responseList_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(SynchronousMessageResponseList other)
        {
            if (other == null)
            {
                return;
            }
            // Appends the other list's responses after the existing ones.
            responseList_.Add(other.responseList_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10:
                        // Each tag-10 record read appends one response in arrival order.
                        responseList_.AddEntriesFrom(input, _repeated_responseList_codec);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Declares no fields, so its content is only the unknown fields it has collected; with none,
    /// it encodes to zero bytes.
    /// </summary>
    public sealed class ReRegisterNowRequest : IMessage<ReRegisterNowRequest>, IMessage, IEquatable<ReRegisterNowRequest>, IDeepCloneable<ReRegisterNowRequest>
    {
        private static readonly MessageParser<ReRegisterNowRequest> _parser = new MessageParser<ReRegisterNowRequest>(() => new ReRegisterNowRequest());
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        public static MessageParser<ReRegisterNowRequest> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        public static MessageDescriptor Descriptor { get { return CbpProtobufReflection.Descriptor.MessageTypes[95]; } }

        [DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

        [DebuggerNonUserCode]
        public ReRegisterNowRequest()
        {
        }

        [DebuggerNonUserCode]
        public ReRegisterNowRequest(ReRegisterNowRequest other) : this()
        {
            // Only the unknown-field set needs copying, since there are no declared fields.
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public ReRegisterNowRequest Clone()
        {
            return new ReRegisterNowRequest(this);
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other)
        {
            return Equals(other as ReRegisterNowRequest);
        }

        [DebuggerNonUserCode]
        public bool Equals(ReRegisterNowRequest other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            // With no declared fields, two instances are equal exactly when their unknown-field
            // sets are.
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            int hash = 1;
            // An instance without unknown fields always hashes to 1.
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output)
        {
            // With no unknown fields nothing is written, so the whole message encodes to nothing.
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize()
        {
            int size = 0;
            // Returns 0 unless unknown fields were collected, matching the empty output of
            // WriteTo.
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(ReRegisterNowRequest other)
        {
            if (other == null)
            {
                return;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input)
        {
            // No tag is recognised, so every field read, whatever its number, is stored as an
            // unknown field and written back out by WriteTo.
            while (input.ReadTag() != 0)
            {
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            }
        }
    }
} // namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes
