/*
 * Four protobuf message classes carry data between the core and the CHO side: a key-sign reply, a
 * single message ticket, client connection details, and worker connection details. Each follows
 * proto3 rules: a field holding its default (empty string, zero, or ConnectionProtocol.Ica) is
 * left out on the wire and reads back as that default. To parse, the static Parser creates an
 * empty instance and fills it through MergeFrom(CodedInputStream). To serialize, CalculateSize
 * gives the byte count and WriteTo writes the same bytes. Tags these classes don't recognise are
 * kept in _unknownFields and written out again.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes
{
    #region Messages

    #region Messaging + Ticket

    /// <summary>
    /// Structured return value for IBlockingChannel.KeySignRequest
    /// This is returned to the WAN-side CHO by the core's KeySignRequestMessageHandler
    /// </summary>
    public sealed class KeySignReply : IMessage<KeySignReply>
    {
        /// <summary>
        /// Shared by every caller because it holds no per-message state. Its factory supplies a
        /// fresh empty reply, which the library's parse methods then fill through
        /// MergeFrom(CodedInputStream).
        /// </summary>
        private static readonly MessageParser<KeySignReply> _parser = new MessageParser<KeySignReply>(() => new KeySignReply());
        /// <summary>
        /// Fields read with a tag this class does not handle end up here. It stays null until the
        /// first such field is read or merged, which is why every use checks for null. Keeping
        /// these fields lets a reply pass through and be re-sent without losing data.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        public static MessageParser<KeySignReply> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        public static MessageDescriptor Descriptor
        {
            // Returns the entry at position 35 of the shared reflection descriptor's message list.
            // ToString's JSON formatter uses this descriptor to find field names, so the index and
            // this class must describe the same message.
            get { return CbpProtobufReflection.Descriptor.MessageTypes[35]; }
        }

        [DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor
        {
            // Explicit interface member, so code holding only an IMessage reaches the same static
            // descriptor.
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        public KeySignReply()
        {
        }

        [DebuggerNonUserCode]
        public KeySignReply(KeySignReply other) : this()
        {
            // Strings are immutable, so copying references gives an independent copy. Unknown
            // fields are cloned rather than shared, so later merges into either message stay
            // separate.
            result_ = other.result_;
            signedKey_ = other.signedKey_;
            failureReason_ = other.failureReason_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public KeySignReply Clone()
        {
            // Delegates to the copy constructor, so any field added later must also be copied
            // there.
            return new KeySignReply(this);
        }

        /// <summary>Field number for the "Result" field.</summary>
        public const int ResultFieldNumber = 1;
        /// <summary>
        /// Starts as "" instead of null. WriteTo, CalculateSize and both MergeFrom overloads treat
        /// "" as not set.
        /// </summary>
        private string result_ = "";

        [DebuggerNonUserCode]
        public string Result
        {
            get { return result_; }
            set
            {
                // CheckNotNull throws ArgumentNullException for null. This keeps the backing field
                // non-null, which the unguarded .Length checks elsewhere depend on.
                result_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "SignedKey" field.</summary>
        public const int SignedKeyFieldNumber = 2;
        private string signedKey_ = "";

        [DebuggerNonUserCode]
        public string SignedKey
        {
            get { return signedKey_; }
            set
            {
                signedKey_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "FailureReason" field.</summary>
        public const int FailureReasonFieldNumber = 3;
        private string failureReason_ = "";

        [DebuggerNonUserCode]
        public string FailureReason
        {
            get { return failureReason_; }
            set
            {
                failureReason_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other)
        {
            // The as cast yields null for a different type, so the typed overload returns false
            // instead of throwing.
            return Equals(other as KeySignReply);
        }

        [DebuggerNonUserCode]
        public bool Equals(KeySignReply other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // String != compares contents with an ordinal comparison, so two separately built
            // replies with equal text count as equal.
            if (Result != other.Result) return false;
            if (SignedKey != other.SignedKey) return false;
            if (FailureReason != other.FailureReason) return false;
            // The static object.Equals returns true when both sets are null. A reply carrying an
            // unknown field therefore never equals one without it.
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            // Starts at 1 and XORs in the hash of each non-default field, so an empty reply hashes
            // to 1. Because it uses XOR, two fields with the same value cancel out: Result =
            // SignedKey = "x" with no FailureReason also gives 1.
            int hash = 1;
            if (Result.Length != 0) hash ^= Result.GetHashCode();
            if (SignedKey.Length != 0) hash ^= SignedKey.GetHashCode();
            if (FailureReason.Length != 0) hash ^= FailureReason.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString()
        {
            // Produces JSON text for logs and the debugger, using the descriptor's field names. It
            // is separate from the binary form that WriteTo produces.
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output)
        {
            // Empty strings are skipped. A receiver that finds no field 1 reads Result as "", so
            // the value still comes through intact.
            if (Result.Length != 0)
            {
                // Tag 10 is field 1 shifted left three bits, OR-ed with wire type 2
                // (length-delimited). Tags 18 and 26 below are fields 2 and 3 built the same way.
                // Each must match its case label in MergeFrom(CodedInputStream).
                output.WriteRawTag(10);
                output.WriteString(Result);
            }
            if (SignedKey.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(SignedKey);
            }
            if (FailureReason.Length != 0)
            {
                output.WriteRawTag(26);
                output.WriteString(FailureReason);
            }
            // Unknown fields are written after the known ones, so fields this class does not model
            // still reach the next reader.
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize()
        {
            // This must mirror WriteTo step for step, because callers size buffers from it. For
            // example, a reply with only Result = "ok" takes 1 tag byte + 1 length byte + 2 UTF-8
            // bytes = 4.
            int size = 0;
            if (Result.Length != 0)
            {
                // The 1 is the tag byte: for field numbers up to 15, tag and wire type fit in a
                // single varint byte. ComputeStringSize adds the length prefix and the UTF-8 byte
                // count.
                size += 1 + CodedOutputStream.ComputeStringSize(Result);
            }
            if (SignedKey.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(SignedKey);
            }
            if (FailureReason.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(FailureReason);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(KeySignReply other)
        {
            // A null source is ignored instead of throwing.
            if (other == null) return;
            // Only non-empty values overwrite, so a merge can set a field but never clear one.
            // Merging {Result "ok"} into {Result "a", SignedKey "k"} gives Result "ok" and
            // SignedKey "k".
            if (other.Result.Length != 0) Result = other.Result;
            if (other.SignedKey.Length != 0) SignedKey = other.SignedKey;
            if (other.FailureReason.Length != 0) FailureReason = other.FailureReason;
            // The library call returns the combined set, which may be new when this side was null,
            // so the result is assigned back.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input or the current length limit, which ends
            // the loop. If a field appears twice, the later value replaces the earlier one.
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    default:
                        // The switch matches the whole tag, so a known field number sent with an
                        // unexpected wire type (for example field 1 as tag 8) also lands here
                        // instead of failing.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10:
                    {
                        // Goes through the property setter, so the same non-null rule applies to
                        // parsed values as to values set by callers.
                        Result = input.ReadString();
                        break;
                    }
                    case 18:
                    {
                        SignedKey = input.ReadString();
                        break;
                    }
                    case 26:
                    {
                        FailureReason = input.ReadString();
                        break;
                    }
                }
            }
        }

}
    /// <summary>
    /// Represents the contents of a single message
    /// </summary>
    public sealed class Ticket : IMessage<Ticket>
    {
        /// <summary>
        /// One parser serves all tickets. It builds an empty Ticket for each parse and fills it
        /// through MergeFrom(CodedInputStream).
        /// </summary>
        private static readonly MessageParser<Ticket> _parser = new MessageParser<Ticket>(() => new Ticket());
        /// <summary>
        /// Null until a tag other than 10 or 18 is read or merged in. Every reader of this field
        /// checks for null.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        public static MessageParser<Ticket> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        public static MessageDescriptor Descriptor
        {
            // Looks up position 36 in the same shared descriptor list used by the other classes
            // here. Reflection-based formatting of a Ticket depends on that entry.
            get { return CbpProtobufReflection.Descriptor.MessageTypes[36]; }
        }

        [DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        public Ticket()
        {
        }

        [DebuggerNonUserCode]
        public Ticket(Ticket other) : this()
        {
            // Both values are immutable strings, so sharing the references is enough. Only the
            // unknown-field set needs a real clone.
            type_ = other.type_;
            data_ = other.data_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public Ticket Clone() {
            // Returns a separate Ticket, so changing the copy's Type or Data leaves this one
            // unchanged.
            return new Ticket(this);
        }

        /// <summary>Field number for the "Type" field.</summary>
        public const int TypeFieldNumber = 1;
        /// <summary>
        /// An empty Type is indistinguishable on the wire from a ticket with no type at all.
        /// </summary>
        private string type_ = "";
        /// <summary>
        /// The type of ticket (class name)
        /// </summary>

        [DebuggerNonUserCode]
        public string Type {
            get { return type_; }
            set {
                // A null value throws. Clear the field by assigning "" instead.
                type_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "Data" field.</summary>
        public const int DataFieldNumber = 2;
        /// <summary>
        /// Held as a string and written as a length-delimited string, so any binary payload has to
        /// be text-encoded before it is assigned here.
        /// </summary>
        private string data_ = "";
        /// <summary>
        /// Serialized data, encrypted
        /// </summary>

        [DebuggerNonUserCode]
        public string Data {
            get { return data_; }
            set {
                // Null is rejected so that Data.Length can be read safely in WriteTo,
                // CalculateSize and MergeFrom.
                data_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other) {
            // Anything that is not a Ticket, or is null, becomes null here, and the typed overload
            // then reports false.
            return Equals(other as Ticket);
        }

        [DebuggerNonUserCode]
        public bool Equals(Ticket other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // Ordinal string comparison on both fields, then the unknown fields decide the result.
            if (Type != other.Type) return false;
            if (Data != other.Data) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode() {
            // Empty fields contribute nothing, so a default Ticket hashes to 1, the same as a
            // default KeySignReply.
            int hash = 1;
            if (Type.Length != 0) hash ^= Type.GetHashCode();
            if (Data.Length != 0) hash ^= Data.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output) {
            // Tag 10 marks field 1 and tag 18 marks field 2, both length-delimited. An empty value
            // writes no bytes at all.
            if (Type.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(Type);
            }
            if (Data.Length != 0) {
                output.WriteRawTag(18);
                output.WriteString(Data);
            }
            // Fields this class does not know are echoed after Type and Data.
            if (_unknownFields != null) {
                _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize() {
            // For example, Type = "A" and Data = "xyz" give (1 + 1 + 1) + (1 + 1 + 3) = 8 bytes.
            int size = 0;
            if (Type.Length != 0) {
                size += 1 + CodedOutputStream.ComputeStringSize(Type);
            }
            if (Data.Length != 0) {
                size += 1 + CodedOutputStream.ComputeStringSize(Data);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(Ticket other) {
            if (other == null) {
                return;
            }
            // Empty values in the source are treated as absent, so they never wipe out this
            // ticket's existing values.
            if (other.Type.Length != 0) {
                Type = other.Type;
            }
            if (other.Data.Length != 0) {
                Data = other.Data;
            }
            // Reassigned because the merge may create a set when this ticket had none.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input) {
            uint tag;
            // Loops until ReadTag reports the end of the input with 0. A repeated Type or Data tag
            // leaves the last value read.
            while ((tag = input.ReadTag()) != 0) {
                switch(tag) {
                    default:
                        // Unrecognised tags are stored instead of rejected, so data from a sender
                        // with more fields is kept.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10: {
                        Type = input.ReadString();
                        break;
                    }
                    case 18: {
                        Data = input.ReadString();
                        break;
                    }
                }
            }
        }
    }
    #endregion

    #region NetworkCoordinator

    /// <summary>
    /// Sent by the WAN-side CHO to the core when we need to connect a controller to a broker
    /// resolved by the WAN-side CHO via network coordinator
    /// These are the needed pieces of information for the core side to connect the
    /// agent socket
    /// </summary>
    public sealed class ClientConnectionInfo : IMessage<ClientConnectionInfo>
    {
        /// <summary>
        /// Stateless and shared. Each parse gets a new empty ClientConnectionInfo from the factory.
        /// </summary>
        private static readonly MessageParser<ClientConnectionInfo> _parser = new MessageParser<ClientConnectionInfo>(() => new ClientConnectionInfo());
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        public static MessageParser<ClientConnectionInfo> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        public static MessageDescriptor Descriptor
        {
            // Reads entry 37 of the shared descriptor's message list, so this class and that entry
            // must stay paired.
            get { return CbpProtobufReflection.Descriptor.MessageTypes[37]; }
        }

        [DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        public ClientConnectionInfo()
        {
        }

        [DebuggerNonUserCode]
        public ClientConnectionInfo(ClientConnectionInfo other) : this()
        {
            // Three strings are copied by reference and RdsCalId by value. Neither needs a deep
            // copy, unlike the unknown-field set.
            clientName_ = other.clientName_;
            clientAddress_ = other.clientAddress_;
            clientHardwareId_ = other.clientHardwareId_;
            rdsCalId_ = other.rdsCalId_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public ClientConnectionInfo Clone()
        {
            return new ClientConnectionInfo(this);
        }

        /// <summary>Field number for the "ClientName" field.</summary>
        public const int ClientNameFieldNumber = 1;
        /// <summary>
        /// Defaults to "" like the other string fields here. Empty means not set for both encoding
        /// and merging.
        /// </summary>
        private string clientName_ = "";

        [DebuggerNonUserCode]
        public string ClientName
        {
            get { return clientName_; }
            set {
                // Throws on null, keeping the invariant that ClientName.Length can always be read.
                clientName_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "ClientAddress" field.</summary>
        public const int ClientAddressFieldNumber = 2;
        private string clientAddress_ = "";

        [DebuggerNonUserCode]
        public string ClientAddress
        {
            get { return clientAddress_; }
            set {
                clientAddress_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "ClientHardwareId" field.</summary>
        public const int ClientHardwareIdFieldNumber = 3;
        private string clientHardwareId_ = "";

        [DebuggerNonUserCode]
        public string ClientHardwareId
        {
            get { return clientHardwareId_; }
            set {
                clientHardwareId_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "RdsCalId" field.</summary>
        public const int RdsCalIdFieldNumber = 4;
        /// <summary>
        /// Defaults to 0. Zero is never written and is what a reader sees when field 4 is absent.
        /// </summary>
        private int rdsCalId_;

        [DebuggerNonUserCode]
        public int RdsCalId
        {
            get { return rdsCalId_; }
            set {
                // No check is needed because an int cannot be null. Any value, including a
                // negative one, is accepted.
                rdsCalId_ = value;
            }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other)
        {
            // A non-matching type turns into null, which the typed overload maps to false.
            return Equals(other as ClientConnectionInfo);
        }

        [DebuggerNonUserCode]
        public bool Equals(ClientConnectionInfo other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (ClientName != other.ClientName) return false;
            if (ClientAddress != other.ClientAddress) return false;
            if (ClientHardwareId != other.ClientHardwareId) return false;
            // Compared with the other fields before the unknown fields, which are checked last by
            // the static object.Equals.
            if (RdsCalId != other.RdsCalId) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            int hash = 1;
            if (ClientName.Length != 0) hash ^= ClientName.GetHashCode();
            if (ClientAddress.Length != 0) hash ^= ClientAddress.GetHashCode();
            if (ClientHardwareId.Length != 0) hash ^= ClientHardwareId.GetHashCode();
            // Only a non-zero id affects the hash, matching the rule that zero counts as unset.
            if (RdsCalId != 0) hash ^= RdsCalId.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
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
            // Fields are written in field-number order, 1 to 4, each only when not at its default.
            if (ClientName.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(ClientName);
            }
            if (ClientAddress.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(ClientAddress);
            }
            if (ClientHardwareId.Length != 0)
            {
                output.WriteRawTag(26);
                output.WriteString(ClientHardwareId);
            }
            if (RdsCalId != 0)
            {
                // Tag 32 is field 4 with wire type 0 (varint), unlike the length-delimited string
                // tags before it.
                output.WriteRawTag(32);
                // WriteInt32 sign-extends negative values, so a negative id always costs 10 bytes
                // of varint.
                output.WriteInt32(RdsCalId);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize()
        {
            // Mirrors WriteTo. For example, RdsCalId = 300 alone gives 1 tag byte + 2 varint bytes
            // = 3. RdsCalId = -1 alone gives 1 + 10 = 11.
            int size = 0;
            if (ClientName.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(ClientName);
            }
            if (ClientAddress.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(ClientAddress);
            }
            if (ClientHardwareId.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(ClientHardwareId);
            }
            if (RdsCalId != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(RdsCalId);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(ClientConnectionInfo other)
        {
            // Ignores a null source, so callers can merge optional data without checking it first.
            if (other == null) return;
            if (other.ClientName.Length != 0) ClientName = other.ClientName;
            if (other.ClientAddress.Length != 0) ClientAddress = other.ClientAddress;
            if (other.ClientHardwareId.Length != 0) ClientHardwareId = other.ClientHardwareId;
            // A zero id in the source cannot reset a non-zero id here, because zero is read as
            // absent.
            if (other.RdsCalId != 0) RdsCalId = other.RdsCalId;
            // The combined unknown-field set is assigned back, since it may be newly created.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            // Reads tags until ReadTag returns 0. Repeated scalar tags keep only the last value
            // read.
            while ((tag = input.ReadTag()) != 0)
            {
                switch(tag)
                {
                    default:
                        // Unknown tags, including field 4 sent with a non-varint wire type, are
                        // stored instead of dropped.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10:
                    {
                        ClientName = input.ReadString();
                        break;
                    }
                    case 18:
                    {
                        ClientAddress = input.ReadString();
                        break;
                    }
                    case 26:
                    {
                        ClientHardwareId = input.ReadString();
                        break;
                    }
                    case 32:
                    {
                        // ReadInt32 reads the varint and truncates it to 32 bits, so the 10-byte
                        // form of a negative value reads back as that negative number.
                        RdsCalId = input.ReadInt32();
                        break;
                    }
                }
            }
        }
    }
    #endregion

    #region CHO

    /// <summary>
    /// This message is exchanged between the brokera and the Agent. It is used by the LocalController whenever
    /// a new worker CBP connection is received, to identify the characteristics of that connection.
    /// This is how a broker agent knows what type of connection it is dealing with.
    /// </summary>
    public sealed class WorkerConnectionInfo : IMessage<WorkerConnectionInfo>
    {
        /// <summary>
        /// Shared, stateless parser. Parsing creates an empty instance and fills it tag by tag.
        /// </summary>
        private static readonly MessageParser<WorkerConnectionInfo> _parser = new MessageParser<WorkerConnectionInfo>(() => new WorkerConnectionInfo());
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        public static MessageParser<WorkerConnectionInfo> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        public static MessageDescriptor Descriptor
        {
            // Points at entry 38 of the shared descriptor list, which the JSON diagnostics use for
            // field names.
            get { return CbpProtobufReflection.Descriptor.MessageTypes[38]; }
        }

        [DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        public WorkerConnectionInfo()
        {
        }

        [DebuggerNonUserCode]
        public WorkerConnectionInfo(WorkerConnectionInfo other) : this()
        {
            protocol_ = other.protocol_;
            sessionId_ = other.sessionId_;
            sessionStartTime_ = other.sessionStartTime_;
            user_ = other.user_;
            // Unlike the scalar fields, the groups list is cloned, so adding to or removing from
            // one copy's Groups leaves the other's unchanged.
            groups_ = other.groups_.Clone();
            desktopId_ = other.desktopId_;
            displayUserName_ = other.displayUserName_;
            displayDomain_ = other.displayDomain_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public WorkerConnectionInfo Clone()
        {
            return new WorkerConnectionInfo(this);
        }

        /// <summary>Field number for the "Protocol" field.</summary>
        public const int ProtocolFieldNumber = 1;
        /// <summary>
        /// Ica is this field's default. Like "" for strings, it is never written and is what a
        /// reader assumes when field 1 is absent.
        /// </summary>
        private ConnectionProtocol protocol_ = ConnectionProtocol.Ica;

        [DebuggerNonUserCode]
        public ConnectionProtocol Protocol {
            get { return protocol_; }
            set {
                // No range check: any ConnectionProtocol value, including a number outside the
                // declared members, is stored.
                protocol_ = value;
            }
        }

        /// <summary>Field number for the "SessionId" field.</summary>
        public const int SessionIdFieldNumber = 2;
        /// <summary>
        /// Defaults to "". An empty session id is neither encoded nor able to overwrite a value
        /// during a merge.
        /// </summary>
        private string sessionId_ = "";

        [DebuggerNonUserCode]
        public string SessionId
        {
            get { return sessionId_; }
            set {
                sessionId_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "SessionStartTime" field.</summary>
        public const int SessionStartTimeFieldNumber = 3;
        private string sessionStartTime_ = "";

        /// <summary>
        /// Timestamp string representation of when this session was started
        /// </summary>
        [DebuggerNonUserCode]
        public string SessionStartTime
        {
            get { return sessionStartTime_; }
            set {
                // The timestamp is stored as text only. Nothing here parses or checks its format.
                sessionStartTime_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "User" field.</summary>
        public const int UserFieldNumber = 4;
        private string user_ = "";

        [DebuggerNonUserCode]
        public string User
        {
            get { return user_; }
            set {
                user_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "Groups" field.</summary>
        public const int GroupsFieldNumber = 5;
        /// <summary>
        /// Tag 42 is field 5, length-delimited. The codec writes each element with its own tag, so
        /// each group costs tag + length + bytes.
        /// </summary>
        private static readonly FieldCodec<string> _repeated_groups_codec
            = FieldCodec.ForString(42);
        /// <summary>
        /// Readonly with no setter: callers change the list in place through Groups and can never
        /// replace or null it.
        /// </summary>
        private readonly RepeatedField<string> groups_ = new RepeatedField<string>();

        [DebuggerNonUserCode]
        public RepeatedField<string> Groups
        {
            get { return groups_; }
        }

        /// <summary>Field number for the "DesktopId" field.</summary>
        public const int DesktopIdFieldNumber = 6;
        /// <summary>
        /// Default "". When empty, the field is left out of the encoded message.
        /// </summary>
        private string desktopId_ = "";

        /// <summary>
        /// This will be used to set the CtxConnDesktopId environment variable in session
        /// </summary>
        [DebuggerNonUserCode]
        public string DesktopId
        {
            get { return desktopId_; }
            set {
                desktopId_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "DisplayUserName" field.</summary>
        public const int DisplayUserNameFieldNumber = 7;
        /// <summary>
        /// Another optional string. It is written as field 7 only when non-empty.
        /// </summary>
        private string displayUserName_ = "";

        [DebuggerNonUserCode]
        public string DisplayUserName
        {
            get { return displayUserName_; }
            set {
                displayUserName_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "DisplayDomain" field.</summary>
        public const int DisplayDomainFieldNumber = 8;
        /// <summary>
        /// Also optional. It is written as field 8 only when non-empty.
        /// </summary>
        private string displayDomain_ = "";

        [DebuggerNonUserCode]
        public string DisplayDomain
        {
            get { return displayDomain_; }
            set {
                displayDomain_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other)
        {
            return Equals(other as WorkerConnectionInfo);
        }

        [DebuggerNonUserCode]
        public bool Equals(WorkerConnectionInfo other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Protocol != other.Protocol) return false;
            if (SessionId != other.SessionId) return false;
            if (SessionStartTime != other.SessionStartTime) return false;
            if (User != other.User) return false;
            // RepeatedField equality compares element by element in order, so ["a","b"] and
            // ["b","a"] differ.
            if(!groups_.Equals(other.groups_)) return false;
            if (DesktopId != other.DesktopId) return false;
            if (DisplayUserName != other.DisplayUserName) return false;
            if (DisplayDomain != other.DisplayDomain) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            int hash = 1;
            // The protocol counts only when it is not Ica, matching the rule that Ica is the unset
            // default.
            if (Protocol != ConnectionProtocol.Ica) hash ^= Protocol.GetHashCode();
            if (SessionId.Length != 0) hash ^= SessionId.GetHashCode();
            if (SessionStartTime.Length != 0) hash ^= SessionStartTime.GetHashCode();
            if (User.Length != 0) hash ^= User.GetHashCode();
            // Mixed in without a length check, because the list is never null and is hashed even
            // when empty.
            hash ^= groups_.GetHashCode();
            if (DesktopId.Length != 0) hash ^= DesktopId.GetHashCode();
            if (DisplayUserName.Length != 0) hash ^= DisplayUserName.GetHashCode();
            if (DisplayDomain.Length != 0) hash ^= DisplayDomain.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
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
            if (Protocol != ConnectionProtocol.Ica)
            {
                // Tag 8 is field 1 with wire type 0. WriteEnum writes the enum's numeric value as
                // a varint.
                output.WriteRawTag(8);
                output.WriteEnum((int) Protocol);
            }
            if (SessionId.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(SessionId);
            }
            if (SessionStartTime.Length != 0)
            {
                output.WriteRawTag(26);
                output.WriteString(SessionStartTime);
            }
            if (User.Length != 0)
            {
                // Tag 34 is field 4. Groups follow immediately, so fields still go out in
                // field-number order.
                output.WriteRawTag(34);
                output.WriteString(User);
            }
            // Writes nothing for an empty list. Otherwise every element, including an empty
            // string, is written with tag 42.
            groups_.WriteTo(output, _repeated_groups_codec);
            if (DesktopId.Length != 0)
            {
                output.WriteRawTag(50);
                output.WriteString(DesktopId);
            }
            if (DisplayUserName.Length != 0)
            {
                output.WriteRawTag(58);
                output.WriteString(DisplayUserName);
            }
            if (DisplayDomain.Length != 0)
            {
                output.WriteRawTag(66);
                output.WriteString(DisplayDomain);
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
            // Mirrors WriteTo in the same order. Skipping a field here that WriteTo writes would
            // make the computed size disagree with the bytes written.
            if (Protocol != ConnectionProtocol.Ica)
            {
                size += 1 + CodedOutputStream.ComputeEnumSize((int) Protocol);
            }
            if (SessionId.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(SessionId);
            }
            if (SessionStartTime.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(SessionStartTime);
            }
            if (User.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(User);
            }
            // For example, Groups = ["ab", "c"] adds (1 + 1 + 2) + (1 + 1 + 1) = 7 bytes. An empty
            // list adds 0.
            size += groups_.CalculateSize(_repeated_groups_codec);
            if (DesktopId.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(DesktopId);
            }
            if (DisplayUserName.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(DisplayUserName);
            }
            if (DisplayDomain.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(DisplayDomain);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(WorkerConnectionInfo other)
        {
            if (other == null) return;
            // A source still set to Ica cannot switch this message back to Ica, because Ica counts
            // as absent.
            if (other.Protocol != ConnectionProtocol.Ica) Protocol = other.Protocol;
            if (other.SessionId.Length != 0) SessionId = other.SessionId;
            if (other.SessionStartTime.Length != 0) SessionStartTime = other.SessionStartTime;
            if (other.User.Length != 0) User = other.User;
            // Appends rather than replaces, and duplicates are kept: merging ["a"] into ["a"]
            // gives ["a", "a"].
            groups_.Add(other.groups_);
            if (other.DesktopId.Length != 0) DesktopId = other.DesktopId;
            if (other.DisplayUserName.Length != 0) DisplayUserName = other.DisplayUserName;
            if (other.DisplayDomain.Length != 0) DisplayDomain = other.DisplayDomain;
            // The merged unknown-field set is assigned back, since the library may have created a
            // new one.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            // Reads until ReadTag returns 0. Scalar fields keep their last value, while repeated
            // field 5 accumulates.
            while ((tag = input.ReadTag()) != 0)
            {
                switch(tag)
                {
                    default:
                        // Stores unrecognised tags, including a known field number sent with the
                        // wrong wire type, so they are written again later.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 8:
                    {
                        // Sets the backing field directly. The int-to-enum cast accepts numbers
                        // outside the declared members, and these are kept and written back
                        // unchanged.
                        protocol_ = (ConnectionProtocol) input.ReadEnum();
                        break;
                    }
                    case 18:
                    {
                        SessionId = input.ReadString();
                        break;
                    }
                    case 26:
                    {
                        SessionStartTime = input.ReadString();
                        break;
                    }
                    case 34:
                    {
                        User = input.ReadString();
                        break;
                    }
                    case 42:
                    {
                        // Each tag-42 occurrence adds to the existing list, so parsing into a
                        // non-empty message extends Groups rather than replacing it.
                        groups_.AddEntriesFrom(input, _repeated_groups_codec);
                        break;
                    }
                    case 50:
                    {
                        // Goes through the setter, so parsed values follow the same non-null rule
                        // as values callers assign.
                        DesktopId = input.ReadString();
                        break;
                    }
                    case 58:
                    {
                        DisplayUserName = input.ReadString();
                        break;
                    }
                    case 66:
                    {
                        // A later field-8 tag overwrites this value, like every other
                        // single-valued field in this loop.
                        DisplayDomain = input.ReadString();
                        break;
                    }
                }
            }
        }
    }
    #endregion

}
    #endregion
