/*
 * Holds a resource's browser name, resource type and an optional nested AppDetails message, and
 * converts them to and from the protobuf binary format. Instances are read by the static Parser,
 * which creates an empty object and feeds the bytes to MergeFrom(CodedInputStream). They are
 * written by WriteTo, and CalculateSize must count exactly the bytes WriteTo emits. Empty strings
 * and a null AppDetails count as unset, so they are left out of writing, sizing, hashing and
 * merging. Tags the switch does not know are kept in _unknownFields and written back after the
 * known fields, so a read-then-write round trip keeps them.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  /// <summary>
  /// Details of a resource: its browser name, its type and its application details.
  /// </summary>
  public sealed class ResourceDetails : pb::IMessage<ResourceDetails> {
    /// <summary>
    /// Shared parser whose factory supplies a fresh empty instance for each parse.
    /// </summary>
    private static readonly pb::MessageParser<ResourceDetails> _parser = new pb::MessageParser<ResourceDetails>(() => new ResourceDetails());
    /// <summary>
    /// Stays null until an unrecognised tag is read.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "BrowserName" field.</summary>
    public const int BrowserNameFieldNumber = 1;
    /// <summary>
    /// The empty string is both the default and the unset value; it is never null because the
    /// setter rejects null.
    /// </summary>
    private string browserName_ = "";

    /// <summary>Field number for the "ResourceType" field.</summary>
    public const int ResourceTypeFieldNumber = 2;
    private string resourceType_ = "";

    /// <summary>Field number for the "AppDetails" field.</summary>
    public const int AppDetailsFieldNumber = 3;
    /// <summary>
    /// Null means the nested message is absent; this is the only field here whose presence can be
    /// told apart from a default value.
    /// </summary>
    private global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppDetails appDetails_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<ResourceDetails> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Looked up by position in the shared reflection descriptor's message list, so that position
      // has to match where this message sits in the schema.
      get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[74]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ResourceDetails() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ResourceDetails(ResourceDetails other) : this() {
      browserName_ = other.browserName_;
      resourceType_ = other.resourceType_;
      // Strings are immutable and can be shared, but the nested message is cloned so that edits to
      // the copy do not reach the original.
      appDetails_ = other.appDetails_ != null ? other.appDetails_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ResourceDetails Clone() {
      return new ResourceDetails(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string BrowserName {
      get { return browserName_; }
      set {
        // CheckNotNull throws on null, which keeps the Length checks elsewhere from failing on a
        // null string.
        browserName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string ResourceType {
      get { return resourceType_; }
      set {
        resourceType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppDetails AppDetails {
      get { return appDetails_; }
      set {
        // Unlike the string setters, this accepts null, which clears the nested message.
        appDetails_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as ResourceDetails);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(ResourceDetails other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (BrowserName != other.BrowserName) return false;
      if (ResourceType != other.ResourceType) return false;
      // object.Equals treats two nulls as equal and one null as unequal, so it never calls Equals
      // on a null reference.
      if (!object.Equals(AppDetails, other.AppDetails)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      // Unset fields are skipped, so an empty string hashes the same as a field that was never
      // set, which matches Equals.
      int hash = 1;
      if (BrowserName.Length != 0) hash ^= BrowserName.GetHashCode();
      if (ResourceType.Length != 0) hash ^= ResourceType.GetHashCode();
      if (appDetails_ != null) hash ^= AppDetails.GetHashCode();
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
      if (BrowserName.Length != 0) {
        // Tag 10 is (1 << 3) | 2, meaning field 1 with a length-delimited wire type. Likewise 18
        // is field 2 and 26 is field 3.
        output.WriteRawTag(10);
        output.WriteString(BrowserName);
      }
      if (ResourceType.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(ResourceType);
      }
      if (appDetails_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(AppDetails);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (BrowserName.Length != 0) {
        // The leading 1 is the tag byte; field numbers below 16 fit a one-byte tag.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(BrowserName);
      }
      if (ResourceType.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ResourceType);
      }
      if (appDetails_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AppDetails);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(ResourceDetails other) {
      if (other == null) {
        return;
      }
      // Only non-empty values overwrite, so an empty string in other cannot clear a value here.
      if (other.BrowserName.Length != 0) {
        BrowserName = other.BrowserName;
      }
      if (other.ResourceType.Length != 0) {
        ResourceType = other.ResourceType;
      }
      if (other.appDetails_ != null) {
        if (appDetails_ == null) {
          // Creates a target first so the nested message is merged field by field instead of being
          // replaced.
          appDetails_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppDetails();
        }
        AppDetails.MergeFrom(other.AppDetails);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          case 10: {
            // If field 1 occurs twice, the later value wins.
            BrowserName = input.ReadString();
            break;
          }
          case 18: {
            ResourceType = input.ReadString();
            break;
          }
          case 26: {
            // Repeated occurrences of field 3 merge into the same nested instance instead of
            // replacing it.
            if (appDetails_ == null) {
              appDetails_ = new global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppDetails();
            }
            input.ReadMessage(appDetails_);
            break;
          }
        }
      }
    }

  }

}

#endregion Designer generated code
