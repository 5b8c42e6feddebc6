/*
 * Holds three strings, CustomerId, SiteAddress and VirtualSiteId, as protobuf fields 1 to 3, and
 * converts them to and from the wire format. Each string starts empty, rejects null in its setter,
 * and counts as unset when empty. An unset string is skipped by WriteTo and CalculateSize, left
 * out of GetHashCode, and not copied by MergeFrom(SiteInformation). Parser makes an empty instance
 * and passes the stream to MergeFrom(CodedInputStream). Serialization sizes with CalculateSize and
 * then writes in field-number order, re-emitting any collected unknown fields last so they survive
 * a round trip.
 */
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes
{
    public sealed class SiteInformation : Google.Protobuf.IMessage<SiteInformation>, Google.Protobuf.IMessage, System.IEquatable<SiteInformation>, Google.Protobuf.IDeepCloneable<SiteInformation>
    {

        static readonly Google.Protobuf.MessageParser<SiteInformation> _parser = new Google.Protobuf.MessageParser<SiteInformation>(() => new SiteInformation());
        private Google.Protobuf.UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static Google.Protobuf.MessageParser<SiteInformation> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Fetches this type's descriptor by position from CbpProtobufReflection; the index
            // must correspond to this message.
            get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[69]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public SiteInformation() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public SiteInformation(SiteInformation other) : this() {
            // All three fields are immutable strings, so copying the references is enough for an
            // independent copy.
            customerId_ = other.customerId_;
            siteAddress_ = other.siteAddress_;
            virtualSiteId_ = other.virtualSiteId_;
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public SiteInformation Clone() {
            return new SiteInformation(this);
        }

        /// <summary>Field number for the "CustomerId" field.</summary>
        public const int CustomerIdFieldNumber = 1;
        private string customerId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string CustomerId {
            get { return customerId_; }
            set {
                // Null throws ArgumentNullException; assign an empty string to clear the value,
                // which then drops it from the wire.
                customerId_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "SiteAddress" field.</summary>
        public const int SiteAddressFieldNumber = 2;
        private string siteAddress_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string SiteAddress {
            get { return siteAddress_; }
            set {
                // Same rule as CustomerId: null is refused, and an empty string means unset.
                siteAddress_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "VirtualSiteId" field.</summary>
        public const int VirtualSiteIdFieldNumber = 3;
        private string virtualSiteId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string VirtualSiteId {
            get { return virtualSiteId_; }
            set {
                // Same rule again; all three setters are the only way the parser stores values, so
                // parsed strings are never null.
                virtualSiteId_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override bool Equals(object other) {
            return Equals(other as SiteInformation);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Equals(SiteInformation other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // The string != operator compares ordinally, so values differing only in letter case
            // are unequal.
            if (CustomerId != other.CustomerId) return false;
            if (SiteAddress != other.SiteAddress) return false;
            if (VirtualSiteId != other.VirtualSiteId) return false;
            // Unknown fields count as well, so otherwise identical messages can still differ here.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override int GetHashCode() {
            int hash = 1;
            // Empty strings add nothing, so a message with all fields empty and no unknown fields
            // hashes to 1.
            if (CustomerId.Length != 0) hash ^= CustomerId.GetHashCode();
            if (SiteAddress.Length != 0) hash ^= SiteAddress.GetHashCode();
            if (VirtualSiteId.Length != 0) hash ^= VirtualSiteId.GetHashCode();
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
            if (CustomerId.Length != 0) {
                // Tag 10 is (1 << 3) | 2: field 1, length-delimited.
                output.WriteRawTag(10);
                output.WriteString(CustomerId);
            }
            if (SiteAddress.Length != 0) {
                // Tag 18 is (2 << 3) | 2 for SiteAddress.
                output.WriteRawTag(18);
                output.WriteString(SiteAddress);
            }
            if (VirtualSiteId.Length != 0) {
                // Tag 26 is (3 << 3) | 2 for VirtualSiteId.
                output.WriteRawTag(26);
                output.WriteString(VirtualSiteId);
            }
            if (_unknownFields != null) {
                // Unknown fields are written after all known fields.
                _unknownFields.WriteTo(output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public int CalculateSize() {
            int size = 0;
            if (CustomerId.Length != 0) {
                // ComputeStringSize counts the length prefix plus the UTF-8 bytes. For CustomerId
                // "C-42" this adds 1 tag + 1 length + 4 bytes = 6, and a non-ASCII character adds
                // more than one byte.
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(CustomerId);
            }
            if (SiteAddress.Length != 0) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(SiteAddress);
            }
            if (VirtualSiteId.Length != 0) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(VirtualSiteId);
            }
            if (_unknownFields != null) {
                // Must match what _unknownFields.WriteTo emits in WriteTo so the total is exact.
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(SiteInformation other) {
            if (other == null) {
                return;
            }
            // Only non-empty source strings overwrite, so a merge can fill or replace values but
            // never blank them.
            if (other.CustomerId.Length != 0) {
                CustomerId = other.CustomerId;
            }
            if (other.SiteAddress.Length != 0) {
                SiteAddress = other.SiteAddress;
            }
            if (other.VirtualSiteId.Length != 0) {
                VirtualSiteId = other.VirtualSiteId;
            }
            // Unknown fields from both sides are combined.
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(Google.Protobuf.CodedInputStream input) {
            uint tag;
            // ReadTag returns 0 at the end of the input or of the enclosing nested message, which
            // stops the loop.
            while ((tag = input.ReadTag()) != 0) {
                switch (tag) {
                    default:
                        // Any other tag, including one of these field numbers with a different
                        // wire type, is stored rather than lost.
                        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10: {
                            // When a field number repeats in the stream, each later string
                            // replaces the earlier one, so the last occurrence wins.
                            CustomerId = input.ReadString();
                            break;
                        }
                    case 18: {
                            SiteAddress = input.ReadString();
                            break;
                        }
                    case 26: {
                            VirtualSiteId = input.ReadString();
                            break;
                        }
                }
            }
        }
    }
}
