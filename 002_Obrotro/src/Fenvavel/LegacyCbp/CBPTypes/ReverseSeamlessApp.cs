/*
 * Describes one application with display and browser names, a description, the command line and
 * working directory, start-menu and desktop flags, icon bytes and an icon id, a flag for arbitrary
 * parameters, and a list of ConfiguredFta entries. It serialises to and from the protobuf binary
 * format. Scalar fields at their default (empty string or bytes, false, 0) are treated as unset:
 * WriteTo and CalculateSize skip them, and MergeFrom never copies them over existing values. The
 * ConfiguredFta list is written, sized and read through the single static codec, and merging
 * appends to it rather than replacing it. Unrecognised tags read by MergeFrom(CodedInputStream)
 * are kept in _unknownFields and written again at the end of WriteTo.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  /// <summary>
  ///App to register in the guest agent
  /// </summary>
  public sealed class ReverseSeamlessApp : pb::IMessage<ReverseSeamlessApp> {
    /// <summary>
    /// Shared parser; each parse starts from a new empty instance and merges the bytes into it.
    /// </summary>
    private static readonly pb::MessageParser<ReverseSeamlessApp> _parser = new pb::MessageParser<ReverseSeamlessApp>(() => new ReverseSeamlessApp());
    /// <summary>
    /// Null until a tag outside the switch is read; it is included in equality, hashing, size and
    /// output.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "DisplayName" field.</summary>
    public const int DisplayNameFieldNumber = 1;
    /// <summary>
    /// Empty means unset; the string fields below follow the same rule and are never null.
    /// </summary>
    private string displayName_ = "";

    /// <summary>Field number for the "BrowserName" field.</summary>
    public const int BrowserNameFieldNumber = 2;
    private string browserName_ = "";

    /// <summary>Field number for the "Description" field.</summary>
    public const int DescriptionFieldNumber = 3;
    private string description_ = "";

    /// <summary>Field number for the "CommandLineExecutable" field.</summary>
    public const int CommandLineExecutableFieldNumber = 4;
    private string commandLineExecutable_ = "";

    /// <summary>Field number for the "CommandLineArguments" field.</summary>
    public const int CommandLineArgumentsFieldNumber = 5;
    private string commandLineArguments_ = "";

    /// <summary>Field number for the "WorkingDirectory" field.</summary>
    public const int WorkingDirectoryFieldNumber = 6;
    private string workingDirectory_ = "";

    /// <summary>Field number for the "AddToStartMenu" field.</summary>
    public const int AddToStartMenuFieldNumber = 7;
    /// <summary>
    /// False is the default and is not written, so false and absent are indistinguishable on the
    /// wire.
    /// </summary>
    private bool addToStartMenu_;

    /// <summary>Field number for the "StartMenuFolder" field.</summary>
    public const int StartMenuFolderFieldNumber = 8;
    private string startMenuFolder_ = "";

    /// <summary>Field number for the "AddToClientDesktop" field.</summary>
    public const int AddToClientDesktopFieldNumber = 9;
    private bool addToClientDesktop_;

    /// <summary>Field number for the "Icon" field.</summary>
    public const int IconFieldNumber = 10;
    /// <summary>
    /// Starts as the empty byte string; an empty icon is not written.
    /// </summary>
    private pb::ByteString icon_ = pb::ByteString.Empty;

    /// <summary>Field number for the "IconUid" field.</summary>
    public const int IconUidFieldNumber = 11;
    /// <summary>
    /// 0 is treated as unset and is not written.
    /// </summary>
    private int iconUid_;

    /// <summary>Field number for the "UseArbitraryParameters" field.</summary>
    public const int UseArbitraryParametersFieldNumber = 12;
    private bool useArbitraryParameters_;

    /// <summary>Field number for the "Extensions" field.</summary>
    public const int ExtensionsFieldNumber = 13;
    /// <summary>
    /// Tag 106 is (13 &lt;&lt; 3) | 2, meaning field 13 length-delimited. WriteTo, CalculateSize
    /// and MergeFrom all use this one codec, so the tag stays consistent.
    /// </summary>
    private static readonly pb::FieldCodec<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta> _repeated_extensions_codec
        = pb::FieldCodec.ForMessage(106, global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta.Parser);
    /// <summary>
    /// Readonly: the list object is never replaced, which is why Extensions has no setter and
    /// callers change its contents instead.
    /// </summary>
    private readonly pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta> extensions_ = new pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta>();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<ReverseSeamlessApp> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Position in the shared reflection descriptor's message list; it must match this message's
      // place in the schema.
      get { return global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.CbpProtobufReflection.Descriptor.MessageTypes[73]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ReverseSeamlessApp() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ReverseSeamlessApp(ReverseSeamlessApp other) : this() {
      displayName_ = other.displayName_;
      browserName_ = other.browserName_;
      description_ = other.description_;
      commandLineExecutable_ = other.commandLineExecutable_;
      commandLineArguments_ = other.commandLineArguments_;
      workingDirectory_ = other.workingDirectory_;
      addToStartMenu_ = other.addToStartMenu_;
      startMenuFolder_ = other.startMenuFolder_;
      addToClientDesktop_ = other.addToClientDesktop_;
      // ByteString is immutable, so sharing the same instance between copies is harmless.
      icon_ = other.icon_;
      iconUid_ = other.iconUid_;
      useArbitraryParameters_ = other.useArbitraryParameters_;
      // The list is cloned, so adding to or removing from the copy's list leaves the original's
      // list unchanged.
      extensions_ = other.extensions_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ReverseSeamlessApp Clone() {
      return new ReverseSeamlessApp(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string DisplayName {
      get { return displayName_; }
      set {
        displayName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string BrowserName {
      get { return browserName_; }
      set {
        browserName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string Description {
      get { return description_; }
      set {
        description_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string CommandLineExecutable {
      get { return commandLineExecutable_; }
      set {
        commandLineExecutable_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string CommandLineArguments {
      get { return commandLineArguments_; }
      set {
        commandLineArguments_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string WorkingDirectory {
      get { return workingDirectory_; }
      set {
        workingDirectory_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool AddToStartMenu {
      get { return addToStartMenu_; }
      set {
        addToStartMenu_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string StartMenuFolder {
      get { return startMenuFolder_; }
      set {
        startMenuFolder_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool AddToClientDesktop {
      get { return addToClientDesktop_; }
      set {
        addToClientDesktop_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pb::ByteString Icon {
      get { return icon_; }
      set {
        // Null is rejected; use ByteString.Empty to clear the icon.
        icon_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int IconUid {
      get { return iconUid_; }
      set {
        iconUid_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool UseArbitraryParameters {
      get { return useArbitraryParameters_; }
      set {
        useArbitraryParameters_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::RepeatedField<global::Obrotro.Fenvavel.LegacyCbp.CBPTypes.ConfiguredFta> Extensions {
      // Read-only property that returns the live list; changes to it change this message.
      get { return extensions_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as ReverseSeamlessApp);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(ReverseSeamlessApp other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (DisplayName != other.DisplayName) return false;
      if (BrowserName != other.BrowserName) return false;
      if (Description != other.Description) return false;
      if (CommandLineExecutable != other.CommandLineExecutable) return false;
      if (CommandLineArguments != other.CommandLineArguments) return false;
      if (WorkingDirectory != other.WorkingDirectory) return false;
      if (AddToStartMenu != other.AddToStartMenu) return false;
      if (StartMenuFolder != other.StartMenuFolder) return false;
      if (AddToClientDesktop != other.AddToClientDesktop) return false;
      // ByteString's != compares contents, not references.
      if (Icon != other.Icon) return false;
      if (IconUid != other.IconUid) return false;
      if (UseArbitraryParameters != other.UseArbitraryParameters) return false;
      // RepeatedField equality compares the elements in order, so the same entries in a different
      // order are unequal.
      if(!extensions_.Equals(other.extensions_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      if (DisplayName.Length != 0) hash ^= DisplayName.GetHashCode();
      if (BrowserName.Length != 0) hash ^= BrowserName.GetHashCode();
      if (Description.Length != 0) hash ^= Description.GetHashCode();
      if (CommandLineExecutable.Length != 0) hash ^= CommandLineExecutable.GetHashCode();
      if (CommandLineArguments.Length != 0) hash ^= CommandLineArguments.GetHashCode();
      if (WorkingDirectory.Length != 0) hash ^= WorkingDirectory.GetHashCode();
      // Only a true flag contributes, matching the rule that false is not set.
      if (AddToStartMenu != false) hash ^= AddToStartMenu.GetHashCode();
      if (StartMenuFolder.Length != 0) hash ^= StartMenuFolder.GetHashCode();
      if (AddToClientDesktop != false) hash ^= AddToClientDesktop.GetHashCode();
      if (Icon.Length != 0) hash ^= Icon.GetHashCode();
      if (IconUid != 0) hash ^= IconUid.GetHashCode();
      if (UseArbitraryParameters != false) hash ^= UseArbitraryParameters.GetHashCode();
      // The list's hash is always folded in, even when the list is empty.
      hash ^= extensions_.GetHashCode();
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
      if (BrowserName.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(BrowserName);
      }
      if (Description.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Description);
      }
      if (CommandLineExecutable.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(CommandLineExecutable);
      }
      if (CommandLineArguments.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(CommandLineArguments);
      }
      if (WorkingDirectory.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(WorkingDirectory);
      }
      if (AddToStartMenu != false) {
        // Tag 56 is (7 << 3) | 0, a varint. The flags at 72 and 96 and the integer at 88 use the
        // same varint wire type.
        output.WriteRawTag(56);
        output.WriteBool(AddToStartMenu);
      }
      if (StartMenuFolder.Length != 0) {
        output.WriteRawTag(66);
        output.WriteString(StartMenuFolder);
      }
      if (AddToClientDesktop != false) {
        output.WriteRawTag(72);
        output.WriteBool(AddToClientDesktop);
      }
      if (Icon.Length != 0) {
        // Tag 82 is (10 << 3) | 2; the bytes go out with a length prefix.
        output.WriteRawTag(82);
        output.WriteBytes(Icon);
      }
      if (IconUid != 0) {
        output.WriteRawTag(88);
        // Negative values take the full ten-byte varint form, so a negative id costs more space
        // than a small positive one.
        output.WriteInt32(IconUid);
      }
      if (UseArbitraryParameters != false) {
        output.WriteRawTag(96);
        output.WriteBool(UseArbitraryParameters);
      }
      // Writes each element with tag 106 and a length prefix. An empty list writes nothing.
      extensions_.WriteTo(output, _repeated_extensions_codec);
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
      if (BrowserName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(BrowserName);
      }
      if (Description.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Description);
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
      if (AddToStartMenu != false) {
        // One tag byte plus one byte for the encoded true.
        size += 1 + 1;
      }
      if (StartMenuFolder.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(StartMenuFolder);
      }
      if (AddToClientDesktop != false) {
        size += 1 + 1;
      }
      if (Icon.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(Icon);
      }
      if (IconUid != 0) {
        // For example, IconUid 5 adds 1 + 1 = 2 bytes and IconUid -1 adds 1 + 10 = 11 bytes,
        // matching what WriteInt32 emits.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(IconUid);
      }
      if (UseArbitraryParameters != false) {
        size += 1 + 1;
      }
      // Counts the tag, length prefix and body of every element, consistent with the codec used in
      // WriteTo.
      size += extensions_.CalculateSize(_repeated_extensions_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(ReverseSeamlessApp other) {
      if (other == null) {
        return;
      }
      // Non-empty strings overwrite; an empty value in other cannot clear a value already set
      // here.
      if (other.DisplayName.Length != 0) {
        DisplayName = other.DisplayName;
      }
      if (other.BrowserName.Length != 0) {
        BrowserName = other.BrowserName;
      }
      if (other.Description.Length != 0) {
        Description = other.Description;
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
      // A true flag is copied over, but a false flag in other cannot reset a true flag here.
      if (other.AddToStartMenu != false) {
        AddToStartMenu = other.AddToStartMenu;
      }
      if (other.StartMenuFolder.Length != 0) {
        StartMenuFolder = other.StartMenuFolder;
      }
      if (other.AddToClientDesktop != false) {
        AddToClientDesktop = other.AddToClientDesktop;
      }
      if (other.Icon.Length != 0) {
        Icon = other.Icon;
      }
      // A zero id in other leaves the current id unchanged.
      if (other.IconUid != 0) {
        IconUid = other.IconUid;
      }
      if (other.UseArbitraryParameters != false) {
        UseArbitraryParameters = other.UseArbitraryParameters;
      }
      // Appends other's entries without removing duplicates, so merging the same message twice
      // doubles the list.
      extensions_.Add(other.extensions_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Keeps any field this switch does not name so it can be written back later.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          case 10: {
            // If a field occurs more than once, the last value read wins for scalars.
            DisplayName = input.ReadString();
            break;
          }
          case 18: {
            BrowserName = input.ReadString();
            break;
          }
          case 26: {
            Description = input.ReadString();
            break;
          }
          case 34: {
            CommandLineExecutable = input.ReadString();
            break;
          }
          case 42: {
            CommandLineArguments = input.ReadString();
            break;
          }
          case 50: {
            WorkingDirectory = input.ReadString();
            break;
          }
          case 56: {
            AddToStartMenu = input.ReadBool();
            break;
          }
          case 66: {
            StartMenuFolder = input.ReadString();
            break;
          }
          case 72: {
            AddToClientDesktop = input.ReadBool();
            break;
          }
          case 82: {
            Icon = input.ReadBytes();
            break;
          }
          case 88: {
            IconUid = input.ReadInt32();
            break;
          }
          case 96: {
            UseArbitraryParameters = input.ReadBool();
            break;
          }
          case 106: {
            // Each occurrence of tag 106 appends one parsed ConfiguredFta, so entries accumulate
            // across the input.
            extensions_.AddEntriesFrom(input, _repeated_extensions_codec);
            break;
          }
        }
      }
    }

  }

}

#endregion Designer generated code
