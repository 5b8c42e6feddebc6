/*
 * Bundles four parts into one protobuf message: an optional WorkerSettings, a list of
 * ProtocolSettings, a list of capability strings and an optional SiteInformation. The two single
 * message fields are null when absent and are created on demand while parsing or merging. The two
 * lists are readonly and never null, and MergeFrom only ever appends to them. Each list has a
 * static FieldCodec that holds its wire tag, and WriteTo, CalculateSize and
 * MergeFrom(CodedInputStream) all use that codec, so the three stay consistent. Unknown tags are
 * kept in _unknownFields and written back last.
 */
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes
{
    public sealed class SetRequest : Google.Protobuf.IMessage<SetRequest>, Google.Protobuf.IMessage, System.IEquatable<SetRequest>, Google.Protobuf.IDeepCloneable<SetRequest>
    {

        /// <summary>
        /// One parser instance serves all parses; each call starts from a new empty SetRequest.
        /// </summary>
        static readonly Google.Protobuf.MessageParser<SetRequest> _parser = new Google.Protobuf.MessageParser<SetRequest>(() => new SetRequest());
        private Google.Protobuf.UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static Google.Protobuf.MessageParser<SetRequest> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Reads this type's descriptor by index from the CbpProtobufReflection list; the index
            // must track this message's position there.
            get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[70]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public SetRequest() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public SetRequest(SetRequest other) : this() {
            // Singular messages are copied through their own Clone and keep null as null, so the
            // copy does not hold the original's references.
            workerSettings_ = other.workerSettings_ != null ? other.workerSettings_.Clone() : null;
            // No null check is needed here, because both list fields are readonly and initialized
            // where they are declared.
            protocolSettings_ = other.protocolSettings_.Clone();
            controllerCapabilities_ = other.controllerCapabilities_.Clone();
            siteInformation_ = other.siteInformation_ != null ? other.siteInformation_.Clone() : null;
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public SetRequest Clone() {
            return new SetRequest(this);
        }

        /// <summary>Field number for the "WorkerSettings" field.</summary>
        public const int WorkerSettingsFieldNumber = 1;
        private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerSettings workerSettings_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerSettings WorkerSettings {
            get { return workerSettings_; }
            set {
                workerSettings_ = value;
            }
        }

        /// <summary>Field number for the "ProtocolSettings" field.</summary>
        public const int ProtocolSettingsFieldNumber = 2;
        /// <summary>
        /// Tag 18 is (2 &lt;&lt; 3) | 2. Each list element is written as its own tagged,
        /// length-prefixed ProtocolSettings, and the same codec is used to parse them back.
        /// </summary>
        private static readonly Google.Protobuf.FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ProtocolSettings> _repeated_protocolSettings_codec
            = Google.Protobuf.FieldCodec.ForMessage(18, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ProtocolSettings.Parser);
        /// <summary>
        /// Readonly with a get-only property, so callers add or remove items but cannot replace the
        /// list or set it to null. Equals and GetHashCode call it without a null check.
        /// </summary>
        private readonly Google.Protobuf.Collections.RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ProtocolSettings> protocolSettings_ = new Google.Protobuf.Collections.RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ProtocolSettings>();
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public Google.Protobuf.Collections.RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ProtocolSettings> ProtocolSettings {
            get { return protocolSettings_; }
        }

        /// <summary>Field number for the "ControllerCapabilities" field.</summary>
        public const int ControllerCapabilitiesFieldNumber = 3;
        /// <summary>
        /// Tag 26 is (3 &lt;&lt; 3) | 2. Every element is written with its own tag, so an empty
        /// string inside the list is still sent, unlike an empty singular string field.
        /// </summary>
        private static readonly Google.Protobuf.FieldCodec<string> _repeated_controllerCapabilities_codec
            = Google.Protobuf.FieldCodec.ForString(26);
        private readonly Google.Protobuf.Collections.RepeatedField<string> controllerCapabilities_ = new Google.Protobuf.Collections.RepeatedField<string>();
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public Google.Protobuf.Collections.RepeatedField<string> ControllerCapabilities {
            get { return controllerCapabilities_; }
        }

        /// <summary>Field number for the "SiteInformation" field.</summary>
        public const int SiteInformationFieldNumber = 4;
        private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SiteInformation siteInformation_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SiteInformation SiteInformation {
            get { return siteInformation_; }
            set {
                siteInformation_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override bool Equals(object other) {
            return Equals(other as SetRequest);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Equals(SetRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // object.Equals treats two nulls as equal and null versus non-null as unequal, and
            // otherwise defers to the message's own Equals.
            if (!object.Equals(WorkerSettings, other.WorkerSettings)) return false;
            // List equality compares count and then elements in order, so the same entries in a
            // different order make the requests unequal.
            if (!protocolSettings_.Equals(other.protocolSettings_)) return false;
            if (!controllerCapabilities_.Equals(other.controllerCapabilities_)) return false;
            if (!object.Equals(SiteInformation, other.SiteInformation)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override int GetHashCode() {
            int hash = 1;
            if (workerSettings_ != null) hash ^= WorkerSettings.GetHashCode();
            // The lists are hashed unconditionally since they can never be null.
            hash ^= protocolSettings_.GetHashCode();
            hash ^= controllerCapabilities_.GetHashCode();
            if (siteInformation_ != null) hash ^= SiteInformation.GetHashCode();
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
            // WorkerSettings is written whenever it is non-null, even if it is empty. An empty
            // instance still costs 2 bytes: tag 10 and a zero length.
            if (workerSettings_ != null) {
                output.WriteRawTag(10);
                output.WriteMessage(WorkerSettings);
            }
            // Writes each element with the codec's tag; an empty list writes nothing. Fields go
            // out in number order 1 to 4, followed by unknown fields.
            protocolSettings_.WriteTo(output, _repeated_protocolSettings_codec);
            controllerCapabilities_.WriteTo(output, _repeated_controllerCapabilities_codec);
            if (siteInformation_ != null) {
                // Tag 34 is (4 << 3) | 2 for the nested SiteInformation.
                output.WriteRawTag(34);
                output.WriteMessage(SiteInformation);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public int CalculateSize() {
            int size = 0;
            if (workerSettings_ != null) {
                // These terms mirror WriteTo one for one; any field added to one method must be
                // added to the other, or the computed size and the written bytes will disagree.
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeMessageSize(WorkerSettings);
            }
            // Covers every element's tag, length prefix and contents, and is 0 for an empty list.
            size += protocolSettings_.CalculateSize(_repeated_protocolSettings_codec);
            size += controllerCapabilities_.CalculateSize(_repeated_controllerCapabilities_codec);
            if (siteInformation_ != null) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeMessageSize(SiteInformation);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(SetRequest other) {
            if (other == null) {
                return;
            }
            // A present WorkerSettings is merged into the existing instance, which is created
            // empty first, rather than replacing it.
            if (other.workerSettings_ != null) {
                if (workerSettings_ == null) {
                    workerSettings_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerSettings();
                }
                WorkerSettings.MergeFrom(other.WorkerSettings);
            }
            // Lists are appended rather than replaced, so merging the same request twice doubles
            // every entry; duplicates are kept.
            protocolSettings_.Add(other.protocolSettings_);
            controllerCapabilities_.Add(other.controllerCapabilities_);
            if (other.siteInformation_ != null) {
                if (siteInformation_ == null) {
                    siteInformation_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SiteInformation();
                }
                SiteInformation.MergeFrom(other.SiteInformation);
            }
            // Unknown fields from the source are combined with this message's own.
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(Google.Protobuf.CodedInputStream input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                switch (tag) {
                    default:
                        // Any tag not listed, including a known field number with an unexpected
                        // wire type, is preserved here.
                        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10: {
                            if (workerSettings_ == null) {
                                workerSettings_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.WorkerSettings();
                            }
                            // Further occurrences of field 1 merge into the same WorkerSettings
                            // instead of starting over.
                            input.ReadMessage(workerSettings_);
                            break;
                        }
                    case 18: {
                            // Each occurrence of tag 18 adds one ProtocolSettings, so entries
                            // accumulate in the order they appear in the stream.
                            protocolSettings_.AddEntriesFrom(input, _repeated_protocolSettings_codec);
                            break;
                        }
                    case 26: {
                            // Capability strings are likewise appended one per tag occurrence,
                            // keeping their order and any duplicates.
                            controllerCapabilities_.AddEntriesFrom(input, _repeated_controllerCapabilities_codec);
                            break;
                        }
                    case 34: {
                            if (siteInformation_ == null) {
                                siteInformation_ =
                                    new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.SiteInformation();
                            }
                            // As with field 1, a repeated field 4 merges into the SiteInformation
                            // already present.
                            input.ReadMessage(siteInformation_);
                            break;
                        }
                }
            }
        }
    }
}
