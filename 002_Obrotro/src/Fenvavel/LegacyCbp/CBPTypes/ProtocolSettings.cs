/*
 * Holds one protocol's name together with an XmlElement of settings, and converts the pair to and
 * from the protobuf wire format. Parsing goes through Parser, which builds an empty instance and
 * feeds the stream to MergeFrom(CodedInputStream). Serializing calls CalculateSize to size the
 * buffer and then WriteTo, so both must test the same conditions. Fields left at their defaults
 * (an empty name or a null Settings) are never written. Any tag this type does not recognize is
 * kept in _unknownFields and written back unchanged after the known fields.
 */
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes
{
    public sealed class ProtocolSettings : Google.Protobuf.IMessage<ProtocolSettings>, Google.Protobuf.IMessage, System.IEquatable<ProtocolSettings>, Google.Protobuf.IDeepCloneable<ProtocolSettings>
    {

        /// <summary>
        /// Shared by every parse; its factory gives each parse a fresh empty instance, so no field
        /// values carry over from one parsed message to the next.
        /// </summary>
        static readonly Google.Protobuf.MessageParser<ProtocolSettings> _parser = new Google.Protobuf.MessageParser<ProtocolSettings>(() => new ProtocolSettings());
        /// <summary>
        /// Stays null until a field with an unrecognized tag is read or merged, which is why every
        /// method below checks it for null before use.
        /// </summary>
        private Google.Protobuf.UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static Google.Protobuf.MessageParser<ProtocolSettings> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Looks this type's descriptor up by position in the descriptor list held by
            // CbpProtobufReflection, so the index must match where this message sits in that list.
            get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[68]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public ProtocolSettings() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public ProtocolSettings(ProtocolSettings other) : this() {
            // Strings are immutable, so copying the reference gives the copy an independent value.
            protocolName_ = other.protocolName_;
            // Settings goes through its own Clone instead of being shared by reference, and a null
            // Settings stays null in the copy.
            settings_ = other.settings_ != null ? other.settings_.Clone() : null;
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public ProtocolSettings Clone() {
            return new ProtocolSettings(this);
        }

        /// <summary>Field number for the "ProtocolName" field.</summary>
        public const int ProtocolNameFieldNumber = 1;
        private string protocolName_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string ProtocolName {
            get { return protocolName_; }
            set {
                // Null is refused with an ArgumentNullException. To clear the name, assign an
                // empty string, which is then treated as unset and is not written.
                protocolName_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "Settings" field.</summary>
        public const int SettingsFieldNumber = 2;
        private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.XmlElement settings_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.XmlElement Settings {
            get { return settings_; }
            set {
                // Unlike ProtocolName, this setter accepts null, which means the field is absent,
                // so WriteTo and CalculateSize skip it.
                settings_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override bool Equals(object other) {
            return Equals(other as ProtocolSettings);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Equals(ProtocolSettings other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (ProtocolName != other.ProtocolName) return false;
            if (!object.Equals(Settings, other.Settings)) return false;
            // Unknown fields take part in equality, so two messages that differ only in
            // unrecognized data compare unequal.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override int GetHashCode() {
            int hash = 1;
            // Default values are left out of the XOR mix, which starts at 1, so a message with no
            // fields set and no unknown fields hashes to 1.
            if (ProtocolName.Length != 0) hash ^= ProtocolName.GetHashCode();
            if (settings_ != null) hash ^= Settings.GetHashCode();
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
            if (ProtocolName.Length != 0) {
                // Tag 10 is field 1 with wire type 2 (length-delimited), that is (1 << 3) | 2. An
                // empty name is omitted entirely.
                output.WriteRawTag(10);
                output.WriteString(ProtocolName);
            }
            if (settings_ != null) {
                // Tag 18 is (2 << 3) | 2; WriteMessage writes the nested message's byte length
                // before its contents.
                output.WriteRawTag(18);
                output.WriteMessage(Settings);
            }
            if (_unknownFields != null) {
                // Unknown fields go out after the known ones, so data this type cannot interpret
                // survives a read followed by a rewrite.
                _unknownFields.WriteTo(output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public int CalculateSize() {
            int size = 0;
            if (ProtocolName.Length != 0) {
                // The 1 is the single tag byte, because field numbers below 16 fit in one byte.
                // For a name "tcp", this adds 1 tag byte + 1 length byte + 3 bytes = 5.
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(ProtocolName);
            }
            if (settings_ != null) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeMessageSize(Settings);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(ProtocolSettings other) {
            if (other == null) {
                return;
            }
            // Only a non-empty name overwrites, so a merge can set the name but can never clear
            // it.
            if (other.ProtocolName.Length != 0) {
                ProtocolName = other.ProtocolName;
            }
            // A present Settings is merged field by field into this instance's XmlElement, which
            // is created empty first if needed, rather than replacing the reference.
            if (other.settings_ != null) {
                if (settings_ == null) {
                    settings_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.XmlElement();
                }
                Settings.MergeFrom(other.Settings);
            }
            // Unknown fields from both messages are combined rather than replaced.
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(Google.Protobuf.CodedInputStream input) {
            uint tag;
            // ReadTag returns 0 at the end of the input, or at the limit of a nested message being
            // read, and that ends the loop.
            while ((tag = input.ReadTag()) != 0) {
                switch (tag) {
                    default:
                        // Any other tag lands here and is stored, not dropped. That includes field
                        // 1 or 2 arriving with an unexpected wire type, because the cases match
                        // the whole tag.
                        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10: {
                            // If field 1 appears more than once in the stream, the last value
                            // wins.
                            ProtocolName = input.ReadString();
                            break;
                        }
                    case 18: {
                            // Repeated occurrences of field 2 merge into the same XmlElement
                            // instead of replacing it.
                            if (settings_ == null) {
                                settings_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.XmlElement();
                            }
                            input.ReadMessage(settings_);
                            break;
                        }
                }
            }
        }
    }
}
