/*
 * Carries a token string and an integer Timeout as a protobuf message. Parser creates an empty
 * instance, and MergeFrom(CodedInputStream) fills it tag by tag. WriteTo and CalculateSize skip
 * exactly the same fields, so the size computed in advance matches the bytes written. An empty
 * Token and a zero Timeout both count as unset: they are never written and never overwrite another
 * value in a merge. Unrecognized fields are carried along in _unknownFields.
 */
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes
{
    public sealed class ReservationToken : Google.Protobuf.IMessage<ReservationToken>, Google.Protobuf.IMessage, System.IEquatable<ReservationToken>, Google.Protobuf.IDeepCloneable<ReservationToken>
    {
        static readonly Google.Protobuf.MessageParser<ReservationToken> _parser =
            new Google.Protobuf.MessageParser<ReservationToken>(() => new ReservationToken());

        private Google.Protobuf.UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static Google.Protobuf.MessageParser<ReservationToken> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            get {
                // Picks this type's descriptor by its position in the list held by
                // CbpProtobufReflection; the index has to match this message's place there.
                return CbpProtobufReflection.Descriptor.MessageTypes[72];
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public ReservationToken() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public ReservationToken(ReservationToken other) : this() {
            // A string and an int, so plain assignment already gives the copy independent values.
            token_ = other.token_;
            timeout_ = other.timeout_;
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public ReservationToken Clone() {
            return new ReservationToken(this);
        }

        /// <summary>Field number for the "Token" field.</summary>
        public const int TokenFieldNumber = 1;
        private string token_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string Token  {
            get { return token_; }
            set {
                // Null throws ArgumentNullException; an empty string is accepted and behaves as
                // unset on the wire.
                token_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "Timeout" field.</summary>
        public const int TimeoutFieldNumber = 2;
        /// <summary>
        /// No range check is made, so any int, including a negative one, can be stored. Zero cannot
        /// be told apart from never set.
        /// </summary>
        private int timeout_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public int Timeout {
            get { return timeout_; }
            set {
                timeout_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override bool Equals(object other) {
            return Equals(other as ReservationToken);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Equals(ReservationToken other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (Token != other.Token) return false;
            // Because zero is the default, a token whose Timeout is explicitly 0 equals one that
            // never had Timeout set.
            if (Timeout != other.Timeout) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override int GetHashCode() {
            int hash = 1;
            if (Token.Length != 0) hash ^= Token.GetHashCode();
            // Zero is skipped, like the empty Token, so default values leave the starting hash of
            // 1 unchanged.
            if (Timeout != 0) hash ^= Timeout.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override string ToString() {
            return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void WriteTo(Google.Protobuf.CodedOutputStream output) {
            if (Token.Length != 0) {
                // Tag 10 is field 1, wire type 2: a length prefix followed by the UTF-8 bytes.
                output.WriteRawTag(10);
                output.WriteString(Token);
            }
            if (Timeout != 0) {
                // Tag 16 is (2 << 3) | 0, field 2 encoded as a varint.
                output.WriteRawTag(16);
                output.WriteInt32(Timeout);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public int CalculateSize() {
            int size = 0;
            if (Token.Length != 0) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(Token);
            }
            if (Timeout != 0) {
                // ComputeInt32Size gives the varint length. Timeout 300 needs 2 bytes, so this
                // adds 3. A negative value is sign-extended and takes 10 bytes, which gives 11.
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt32Size(Timeout);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(ReservationToken other) {
            if (other == null) {
                return;
            }
            if (other.Token.Length != 0) {
                Token = other.Token;
            }
            // A zero Timeout in the source is treated as absent and leaves the current value in
            // place.
            if (other.Timeout != 0) {
                Timeout = other.Timeout;
            }
            // Unknown fields of both sides are combined.
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(Google.Protobuf.CodedInputStream input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                switch (tag) {
                    default:
                        // Unrecognized tags, including a known field number with the wrong wire
                        // type, are stored so WriteTo can emit them again.
                        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10: {
                            Token = input.ReadString();
                            break;
                        }
                    case 16: {
                            // A repeated field 2 in the stream simply overwrites, so the last
                            // value wins.
                            Timeout = input.ReadInt32();
                            break;
                        }
                }
            }
        }
    }
}
