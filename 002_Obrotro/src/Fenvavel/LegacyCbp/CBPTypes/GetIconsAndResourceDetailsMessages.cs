/*
 * Defines four protobuf message types: an icon request carrying int32 ids and service references,
 * an icon reply mapping int32 keys to byte strings, a resource-details request with two strings
 * and service references, and an app-details record of strings, flags, an int and two lists. Each
 * type runs the same cycle: its static Parser creates an empty instance and fills it through
 * MergeFrom(CodedInputStream), which reads tags until the stream reports 0. WriteTo and
 * CalculateSize walk the fields in field-number order and must agree byte for byte, because the
 * library sizes nested messages before writing them. Fields a type does not recognise are kept in
 * _unknownFields and written back, so a parse-and-write round trip keeps them. Each Descriptor
 * indexes the shared reflection descriptor, so indices 47 to 50 must match the message order
 * there.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {
  /// <summary>
  /// Request message with a repeated int32 list (field 1) and a repeated ServiceReference list
  /// (field 2); both lists are read-only references that callers fill in place.
  /// </summary>
  public sealed class GetIconsRequest : pb::IMessage<GetIconsRequest>, pb::IMessage, global::System.IEquatable<GetIconsRequest>, pb::IDeepCloneable<GetIconsRequest>
  {
    /// <summary>
    /// The factory gives every parse a fresh instance, so parsing never mutates an existing
    /// message; ParseFrom then drives MergeFrom(CodedInputStream) on it.
    /// </summary>
    private static readonly pb::MessageParser<GetIconsRequest> _parser = new pb::MessageParser<GetIconsRequest>(() => new GetIconsRequest());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in; every method below checks for
    /// null before using it.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<GetIconsRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Position 47 in the reflection descriptor's message list; reordering messages there without
      // changing this index would attach the wrong schema to this type.
      get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[47]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public GetIconsRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public GetIconsRequest(GetIconsRequest other) : this() {
      // Cloning the lists gives the copy its own storage, so adding to the copy's IconsToFetch
      // does not change this instance.
      iconsToFetch_ = other.iconsToFetch_.Clone();
      services_ = other.services_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public GetIconsRequest Clone() {
      return new GetIconsRequest(this);
    }

    /// <summary>Field number for the "IconsToFetch" field.</summary>
    public const int IconsToFetchFieldNumber = 1;
    /// <summary>
    /// Tag 10 is (1 &lt;&lt; 3) | 2, the length-delimited wire type, so the codec writes the ints
    /// packed: ids 3 and 5 go out as 0x0A, length 2, 0x03, 0x05.
    /// </summary>
    private static readonly pb::FieldCodec<int> _repeated_iconsToFetch_codec
        = pb::FieldCodec.ForInt32(10);
    /// <summary>
    /// Never reassigned; Clone, MergeFrom and parsing all work on this one list.
    /// </summary>
    private readonly pbc::RepeatedField<int> iconsToFetch_ = new pbc::RepeatedField<int>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::RepeatedField<int> IconsToFetch {
      get { return iconsToFetch_; }
    }

    /// <summary>Field number for the "Services" field.</summary>
    public const int ServicesFieldNumber = 2;
    /// <summary>
    /// Tag 18 is (2 &lt;&lt; 3) | 2: each ServiceReference is written as its own length-delimited
    /// record, one tag per element, never packed.
    /// </summary>
    private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> _repeated_services_codec
        = pb::FieldCodec.ForMessage(18, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference.Parser);
    private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> services_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> Services {
      get { return services_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as GetIconsRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(GetIconsRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if(!iconsToFetch_.Equals(other.iconsToFetch_)) return false;
      if(!services_.Equals(other.services_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      // Hashes are combined with XOR; reordering the elements of a list can change its hash, since
      // Equals is order-sensitive as well.
      hash ^= iconsToFetch_.GetHashCode();
      hash ^= services_.GetHashCode();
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
      // Known fields are written before the unknown ones, in ascending field number; an empty list
      // writes nothing at all.
      iconsToFetch_.WriteTo(output, _repeated_iconsToFetch_codec);
      services_.WriteTo(output, _repeated_services_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      // Must mirror WriteTo exactly; a field added to one method and not the other corrupts any
      // enclosing message that relies on this size.
      size += iconsToFetch_.CalculateSize(_repeated_iconsToFetch_codec);
      size += services_.CalculateSize(_repeated_services_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(GetIconsRequest other) {
      if (other == null) {
        return;
      }
      // Merging appends rather than replaces: merging [1, 2] into [2] yields [2, 1, 2], with
      // duplicates kept.
      iconsToFetch_.Add(other.iconsToFetch_);
      services_.Add(other.services_);
      // Combines both unknown sets; the result stays null only when both sides are null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop; a message with no bytes
      // parses to empty lists.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          // Any other tag, including a known field number arriving with an unexpected wire type,
          // is stored in the unknown set instead of being dropped.
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          // Both encodings of field 1 are accepted: 10 is the packed form and 8, (1 << 3) | 0, is
          // one varint per element, so data from either kind of writer parses into the same list.
          case 10:
          case 8: {
            iconsToFetch_.AddEntriesFrom(input, _repeated_iconsToFetch_codec);
            break;
          }
          // Each occurrence of tag 18 adds one ServiceReference, so elements spread across the
          // input are gathered in the order they arrive.
          case 18: {
            services_.AddEntriesFrom(input, _repeated_services_codec);
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Reply message holding a single map from int32 keys to raw byte strings, keyed the same way as
  /// the int32 ids in the request.
  /// </summary>
  public sealed class GetIconsReply : pb::IMessage<GetIconsReply>, pb::IMessage, global::System.IEquatable<GetIconsReply>, pb::IDeepCloneable<GetIconsReply>
  {
    private static readonly pb::MessageParser<GetIconsReply> _parser = new pb::MessageParser<GetIconsReply>(() => new GetIconsReply());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<GetIconsReply> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Position 48 in the shared descriptor list, directly after the request type.
      get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[48]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public GetIconsReply() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public GetIconsReply(GetIconsReply other) : this() {
      // The map is cloned so the copy can be changed independently; the byte strings themselves
      // are immutable values.
      icons_ = other.icons_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public GetIconsReply Clone() {
      return new GetIconsReply(this);
    }

    /// <summary>Field number for the "Icons" field.</summary>
    public const int IconsFieldNumber = 1;
    /// <summary>
    /// Each map entry is written as a nested record under tag 10, with the key as field 1 varint
    /// (tag 8) and the value as field 2 length-delimited (tag 18); key 7 with two bytes of data
    /// encodes as 0x0A 0x06 0x08 0x07 0x12 0x02 followed by the two bytes.
    /// </summary>
    private static readonly pbc::MapField<int, pb::ByteString>.Codec _map_icons_codec
        = new pbc::MapField<int, pb::ByteString>.Codec(pb::FieldCodec.ForInt32(8), pb::FieldCodec.ForBytes(18), 10);
    /// <summary>
    /// Exposed through Icons only, with no setter, so callers add and remove entries on this one
    /// instance.
    /// </summary>
    private readonly pbc::MapField<int, pb::ByteString> icons_ = new pbc::MapField<int, pb::ByteString>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::MapField<int, pb::ByteString> Icons {
      get { return icons_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as GetIconsReply);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(GetIconsReply other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Map equality compares entries by key and value, so insertion order does not affect the
      // result.
      if (!Icons.Equals(other.Icons)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      hash ^= Icons.GetHashCode();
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
      // An empty map writes nothing; entries are emitted one tagged record each before any unknown
      // fields.
      icons_.WriteTo(output, _map_icons_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      // Counts the tag, length prefix and inner key and value bytes of every entry, matching what
      // WriteTo emits.
      size += icons_.CalculateSize(_map_icons_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(GetIconsReply other) {
      if (other == null) {
        return;
      }
      // Copies every entry of the other map into this one, so keys that only appear on one side
      // are all kept.
      icons_.Add(other.icons_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          // Each tag-10 record carries one key-value pair; when the same key appears twice in the
          // input, the later value replaces the earlier one.
          case 10: {
            icons_.AddEntriesFrom(input, _map_icons_codec);
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Request message with two string fields and a repeated ServiceReference list under field 3, the
  /// same element type the icon request carries under field 2.
  /// </summary>
  public sealed class GetResourceDetailsRequest : pb::IMessage<GetResourceDetailsRequest>, pb::IMessage, global::System.IEquatable<GetResourceDetailsRequest>, pb::IDeepCloneable<GetResourceDetailsRequest>
  {
    private static readonly pb::MessageParser<GetResourceDetailsRequest> _parser = new pb::MessageParser<GetResourceDetailsRequest>(() => new GetResourceDetailsRequest());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<GetResourceDetailsRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Position 49 in the shared descriptor list.
      get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[49]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public GetResourceDetailsRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public GetResourceDetailsRequest(GetResourceDetailsRequest other) : this() {
      // Strings are immutable, so plain assignment is enough; only the list needs its own clone.
      workerId_ = other.workerId_;
      browserName_ = other.browserName_;
      services_ = other.services_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public GetResourceDetailsRequest Clone() {
      return new GetResourceDetailsRequest(this);
    }

    /// <summary>Field number for the "WorkerId" field.</summary>
    public const int WorkerIdFieldNumber = 1;
    /// <summary>
    /// Starts as the empty string rather than null, which lets the Length checks below run without
    /// null guards.
    /// </summary>
    private string workerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string WorkerId {
      get { return workerId_; }
      set {
        // Assigning null throws ArgumentNullException, which keeps the not-null rule that the
        // Length checks depend on.
        workerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "BrowserName" field.</summary>
    public const int BrowserNameFieldNumber = 2;
    private string browserName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string BrowserName {
      get { return browserName_; }
      set {
        browserName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "Services" field.</summary>
    public const int ServicesFieldNumber = 3;
    /// <summary>
    /// Tag 26 is (3 &lt;&lt; 3) | 2, so this list sits at field 3 here, not field 2 as in
    /// GetIconsRequest; the two codecs are not interchangeable.
    /// </summary>
    private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> _repeated_services_codec
        = pb::FieldCodec.ForMessage(26, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference.Parser);
    private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> services_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ServiceReference> Services {
      get { return services_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as GetResourceDetailsRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(GetResourceDetailsRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Strings compare by value, so two separately built requests with the same text are equal.
      if (WorkerId != other.WorkerId) return false;
      if (BrowserName != other.BrowserName) return false;
      if(!services_.Equals(other.services_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      // An empty string adds nothing to the hash, just as it adds nothing to the output.
      if (WorkerId.Length != 0) hash ^= WorkerId.GetHashCode();
      if (BrowserName.Length != 0) hash ^= BrowserName.GetHashCode();
      hash ^= services_.GetHashCode();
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
      // An empty string is the default and is left out entirely; a reader sees a missing field and
      // keeps "" again, so the round trip gives the same value.
      if (WorkerId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(WorkerId);
      }
      if (BrowserName.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(BrowserName);
      }
      services_.WriteTo(output, _repeated_services_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (WorkerId.Length != 0) {
        // One byte for tag 10 plus the length prefix and UTF-8 bytes: WorkerId "w1" costs 1 + 1 +
        // 2 = 4 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(WorkerId);
      }
      if (BrowserName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(BrowserName);
      }
      size += services_.CalculateSize(_repeated_services_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(GetResourceDetailsRequest other) {
      if (other == null) {
        return;
      }
      // Only non-empty values overwrite, so a merge can never clear a string back to "": merging
      // WorkerId "" into "a" leaves "a".
      if (other.WorkerId.Length != 0) {
        WorkerId = other.WorkerId;
      }
      if (other.BrowserName.Length != 0) {
        BrowserName = other.BrowserName;
      }
      // The list appends like the repeated fields in the other messages, while the two strings
      // replace.
      services_.Add(other.services_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          case 10: {
            // A repeated tag 10 in the input overwrites the earlier value, so the last occurrence
            // wins.
            WorkerId = input.ReadString();
            break;
          }
          case 18: {
            BrowserName = input.ReadString();
            break;
          }
          // Every tag-26 record adds one element; a missing list leaves Services empty rather than
          // null.
          case 26: {
            services_.AddEntriesFrom(input, _repeated_services_codec);
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Record message with eight scalar fields (six strings, two bools and one int32) followed by a
  /// repeated ConfiguredFta list and a repeated string list, numbered 1 to 10.
  /// </summary>
  public sealed class AppDetails : pb::IMessage<AppDetails>, pb::IMessage, global::System.IEquatable<AppDetails>, pb::IDeepCloneable<AppDetails>
  {
    private static readonly pb::MessageParser<AppDetails> _parser = new pb::MessageParser<AppDetails>(() => new AppDetails());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<AppDetails> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Position 50 in the shared descriptor list, the last of the four types here.
      get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[50]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public AppDetails() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public AppDetails(AppDetails other) : this() {
      // Scalars are copied by assignment; the two lists below are cloned so the copy owns separate
      // storage.
      displayName_ = other.displayName_;
      audioRequired_ = other.audioRequired_;
      encryption_ = other.encryption_;
      waitForPrinterCreation_ = other.waitForPrinterCreation_;
      commandLineExecutable_ = other.commandLineExecutable_;
      commandLineArguments_ = other.commandLineArguments_;
      workingDirectory_ = other.workingDirectory_;
      cpuPriorityLevel_ = other.cpuPriorityLevel_;
      configuredFtaList_ = other.configuredFtaList_.Clone();
      allowedUsers_ = other.allowedUsers_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public AppDetails Clone() {
      return new AppDetails(this);
    }

    /// <summary>Field number for the "DisplayName" field.</summary>
    public const int DisplayNameFieldNumber = 1;
    /// <summary>
    /// As in the other messages, every string field starts at "" and its setter rejects null, so
    /// the Length checks never meet a null.
    /// </summary>
    private string displayName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string DisplayName {
      get { return displayName_; }
      set {
        displayName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "AudioRequired" field.</summary>
    public const int AudioRequiredFieldNumber = 2;
    /// <summary>
    /// False is the default; false is never written and only true changes a merge target.
    /// </summary>
    private bool audioRequired_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool AudioRequired {
      get { return audioRequired_; }
      set {
        audioRequired_ = value;
      }
    }

    /// <summary>Field number for the "Encryption" field.</summary>
    public const int EncryptionFieldNumber = 3;
    /// <summary>
    /// Plain int32 with no range check; 0 is the default and is left out of the output, hashing and
    /// merging alike.
    /// </summary>
    private int encryption_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int Encryption {
      get { return encryption_; }
      set {
        encryption_ = value;
      }
    }

    /// <summary>Field number for the "WaitForPrinterCreation" field.</summary>
    public const int WaitForPrinterCreationFieldNumber = 4;
    private bool waitForPrinterCreation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool WaitForPrinterCreation {
      get { return waitForPrinterCreation_; }
      set {
        waitForPrinterCreation_ = value;
      }
    }

    /// <summary>Field number for the "CommandLineExecutable" field.</summary>
    public const int CommandLineExecutableFieldNumber = 5;
    private string commandLineExecutable_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string CommandLineExecutable {
      get { return commandLineExecutable_; }
      set {
        commandLineExecutable_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "CommandLineArguments" field.</summary>
    public const int CommandLineArgumentsFieldNumber = 6;
    private string commandLineArguments_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string CommandLineArguments {
      get { return commandLineArguments_; }
      set {
        commandLineArguments_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "WorkingDirectory" field.</summary>
    public const int WorkingDirectoryFieldNumber = 7;
    private string workingDirectory_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string WorkingDirectory {
      get { return workingDirectory_; }
      set {
        workingDirectory_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "CpuPriorityLevel" field.</summary>
    public const int CpuPriorityLevelFieldNumber = 8;
    private string cpuPriorityLevel_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string CpuPriorityLevel {
      get { return cpuPriorityLevel_; }
      set {
        cpuPriorityLevel_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ConfiguredFtaList" field.</summary>
    public const int ConfiguredFtaListFieldNumber = 9;
    /// <summary>
    /// Tag 74 is (9 &lt;&lt; 3) | 2, one length-delimited ConfiguredFta record per element.
    /// </summary>
    private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta> _repeated_configuredFtaList_codec
        = pb::FieldCodec.ForMessage(74, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta.Parser);
    private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta> configuredFtaList_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta> ConfiguredFtaList {
      get { return configuredFtaList_; }
    }

    /// <summary>Field number for the "AllowedUsers" field.</summary>
    public const int AllowedUsersFieldNumber = 10;
    /// <summary>
    /// Tag 82 is (10 &lt;&lt; 3) | 2; each string is written as its own tagged record and
    /// duplicates are kept.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_allowedUsers_codec
        = pb::FieldCodec.ForString(82);
    private readonly pbc::RepeatedField<string> allowedUsers_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::RepeatedField<string> AllowedUsers {
      get { return allowedUsers_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as AppDetails);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(AppDetails other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Every scalar must match before the lists are compared; the lists compare element by
      // element in order.
      if (DisplayName != other.DisplayName) return false;
      if (AudioRequired != other.AudioRequired) return false;
      if (Encryption != other.Encryption) return false;
      if (WaitForPrinterCreation != other.WaitForPrinterCreation) return false;
      if (CommandLineExecutable != other.CommandLineExecutable) return false;
      if (CommandLineArguments != other.CommandLineArguments) return false;
      if (WorkingDirectory != other.WorkingDirectory) return false;
      if (CpuPriorityLevel != other.CpuPriorityLevel) return false;
      if(!configuredFtaList_.Equals(other.configuredFtaList_)) return false;
      if(!allowedUsers_.Equals(other.allowedUsers_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      // Only non-default values contribute, mirroring WriteTo: two records that differ only in
      // fields left at their defaults hash alike and are also Equal.
      if (DisplayName.Length != 0) hash ^= DisplayName.GetHashCode();
      if (AudioRequired != false) hash ^= AudioRequired.GetHashCode();
      if (Encryption != 0) hash ^= Encryption.GetHashCode();
      if (WaitForPrinterCreation != false) hash ^= WaitForPrinterCreation.GetHashCode();
      if (CommandLineExecutable.Length != 0) hash ^= CommandLineExecutable.GetHashCode();
      if (CommandLineArguments.Length != 0) hash ^= CommandLineArguments.GetHashCode();
      if (WorkingDirectory.Length != 0) hash ^= WorkingDirectory.GetHashCode();
      if (CpuPriorityLevel.Length != 0) hash ^= CpuPriorityLevel.GetHashCode();
      hash ^= configuredFtaList_.GetHashCode();
      hash ^= allowedUsers_.GetHashCode();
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
      if (DisplayName.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(DisplayName);
      }
      // Tag 16 is (2 << 3) | 0, the varint wire type, followed by a single byte 1.
      if (AudioRequired != false) {
        output.WriteRawTag(16);
        output.WriteBool(AudioRequired);
      }
      // Tag 24 is (3 << 3) | 0; a negative Encryption is sign-extended to a ten-byte varint, so -1
      // costs 11 bytes in total where 1 costs 2.
      if (Encryption != 0) {
        output.WriteRawTag(24);
        output.WriteInt32(Encryption);
      }
      if (WaitForPrinterCreation != false) {
        output.WriteRawTag(32);
        output.WriteBool(WaitForPrinterCreation);
      }
      if (CommandLineExecutable.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(CommandLineExecutable);
      }
      if (CommandLineArguments.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(CommandLineArguments);
      }
      if (WorkingDirectory.Length != 0) {
        output.WriteRawTag(58);
        output.WriteString(WorkingDirectory);
      }
      if (CpuPriorityLevel.Length != 0) {
        output.WriteRawTag(66);
        output.WriteString(CpuPriorityLevel);
      }
      // Both lists follow the scalars, in field-number order, and are written element by element
      // through their codecs.
      configuredFtaList_.WriteTo(output, _repeated_configuredFtaList_codec);
      allowedUsers_.WriteTo(output, _repeated_allowedUsers_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (DisplayName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(DisplayName);
      }
      if (AudioRequired != false) {
        // One tag byte plus one value byte; a true bool always takes exactly 2 bytes.
        size += 1 + 1;
      }
      if (Encryption != 0) {
        // ComputeInt32Size gives the varint length: Encryption 300 takes 2 bytes, so the field
        // costs 3.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Encryption);
      }
      if (WaitForPrinterCreation != false) {
        size += 1 + 1;
      }
      if (CommandLineExecutable.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CommandLineExecutable);
      }
      if (CommandLineArguments.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CommandLineArguments);
      }
      if (WorkingDirectory.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(WorkingDirectory);
      }
      if (CpuPriorityLevel.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CpuPriorityLevel);
      }
      size += configuredFtaList_.CalculateSize(_repeated_configuredFtaList_codec);
      size += allowedUsers_.CalculateSize(_repeated_allowedUsers_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(AppDetails other) {
      if (other == null) {
        return;
      }
      // Scalars overwrite only when the other side holds a non-default value, so merging cannot
      // turn AudioRequired from true back to false or Encryption back to 0.
      if (other.DisplayName.Length != 0) {
        DisplayName = other.DisplayName;
      }
      if (other.AudioRequired != false) {
        AudioRequired = other.AudioRequired;
      }
      if (other.Encryption != 0) {
        Encryption = other.Encryption;
      }
      if (other.WaitForPrinterCreation != false) {
        WaitForPrinterCreation = other.WaitForPrinterCreation;
      }
      if (other.CommandLineExecutable.Length != 0) {
        CommandLineExecutable = other.CommandLineExecutable;
      }
      if (other.CommandLineArguments.Length != 0) {
        CommandLineArguments = other.CommandLineArguments;
      }
      if (other.WorkingDirectory.Length != 0) {
        WorkingDirectory = other.WorkingDirectory;
      }
      if (other.CpuPriorityLevel.Length != 0) {
        CpuPriorityLevel = other.CpuPriorityLevel;
      }
      // Both lists are appended to, not replaced, so merging the same record twice doubles its
      // ConfiguredFta and AllowedUsers entries.
      configuredFtaList_.Add(other.configuredFtaList_);
      allowedUsers_.Add(other.allowedUsers_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // Tags 10 to 82 each map to one field; a scalar seen twice takes its last value, while
        // list tags add another element each time.
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          case 10: {
            DisplayName = input.ReadString();
            break;
          }
          // A bool read from the wire overwrites the current value even when it is false, unlike
          // the object merge above, which skips false.
          case 16: {
            AudioRequired = input.ReadBool();
            break;
          }
          case 24: {
            Encryption = input.ReadInt32();
            break;
          }
          case 32: {
            WaitForPrinterCreation = input.ReadBool();
            break;
          }
          case 42: {
            CommandLineExecutable = input.ReadString();
            break;
          }
          case 50: {
            CommandLineArguments = input.ReadString();
            break;
          }
          case 58: {
            WorkingDirectory = input.ReadString();
            break;
          }
          case 66: {
            CpuPriorityLevel = input.ReadString();
            break;
          }
          case 74: {
            configuredFtaList_.AddEntriesFrom(input, _repeated_configuredFtaList_codec);
            break;
          }
          // Each tag-82 record adds one string to AllowedUsers, with empty strings and duplicates
          // kept.
          case 82: {
            allowedUsers_.AddEntriesFrom(input, _repeated_allowedUsers_codec);
            break;
          }
        }
      }
    }

  }

}
