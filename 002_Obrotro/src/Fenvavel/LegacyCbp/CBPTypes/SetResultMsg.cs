/*
 * Wraps a single SetResult enum value as a protobuf message. Parser builds an empty instance whose
 * Result starts at SetResult.Default, and MergeFrom(CodedInputStream) reads field 1 as a varint
 * enum. Default is treated as unset throughout: WriteTo and CalculateSize skip it, the hash
 * ignores it, and MergeFrom(SetResultMsg) never copies it over another value. A message holding
 * only Default therefore serializes to zero bytes unless unknown fields are present.
 */
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes
{
    public sealed class SetResultMsg : Google.Protobuf.IMessage<SetResultMsg>, Google.Protobuf.IMessage, System.IEquatable<SetResultMsg>, Google.Protobuf.IDeepCloneable<SetResultMsg>
    {

        static readonly Google.Protobuf.MessageParser<SetResultMsg> _parser = new Google.Protobuf.MessageParser<SetResultMsg>(() => new SetResultMsg());
        private Google.Protobuf.UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static Google.Protobuf.MessageParser<SetResultMsg> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Indexes the descriptor list held by CbpProtobufReflection; the position has to match
            // this message.
            get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[71]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public SetResultMsg() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public SetResultMsg(SetResultMsg other) : this() {
            // An enum is a value type, so assignment copies it.
            result_ = other.result_;
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public SetResultMsg Clone() {
            return new SetResultMsg(this);
        }

        /// <summary>Field number for the "Result" field.</summary>
        public const int ResultFieldNumber = 1;
        /// <summary>
        /// Starting at Default means that a new message, or a parsed one that lacked field 1,
        /// reports Default.
        /// </summary>
        private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult result_ = global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult.Default;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult Result {
            get { return result_; }
            set {
                result_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override bool Equals(object other) {
            return Equals(other as SetResultMsg);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Equals(SetResultMsg other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // Enum values are compared by their underlying number.
            if (Result != other.Result) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override int GetHashCode() {
            int hash = 1;
            // Default is left out so that an unset message and one explicitly set to Default hash
            // alike, matching Equals.
            if (Result != global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult.Default) hash ^= Result.GetHashCode();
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
            if (Result != global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult.Default) {
                // Tag 8 is (1 << 3) | 0, field 1 encoded as a varint.
                output.WriteRawTag(8);
                // The enum goes out as its int value, so whatever number is stored is what gets
                // sent.
                output.WriteEnum((int)Result);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public int CalculateSize() {
            int size = 0;
            if (Result != global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult.Default) {
                // ComputeEnumSize is the varint length of that int. A value from 0 to 127 takes
                // one byte, so the field adds 2 in total.
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeEnumSize((int)Result);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(SetResultMsg other) {
            if (other == null) {
                return;
            }
            // A Default result in the source counts as absent, so it cannot reset a result already
            // set here.
            if (other.Result != global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult.Default) {
                Result = other.Result;
            }
            // Unknown fields from both messages are combined.
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(Google.Protobuf.CodedInputStream input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                switch (tag) {
                    default:
                        // Unrecognized tags are kept so they are written back later.
                        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 8: {
                            // The int is cast straight to SetResult. A C# enum holds any int, so a
                            // number with no named member is kept as it is rather than rejected.
                            Result = (global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SetResult)input.ReadEnum();
                            break;
                        }
                }
            }
        }
    }
}
