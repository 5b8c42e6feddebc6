namespace Obrotro.Networking.WebSocket.Rpc
{
  using System;
  using System.IO;
  using System.Runtime.Serialization;

  /// <summary>The source folder's filter criteria.</summary>
  [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
  public class RpcFileStreamerCriteria : DataContract
  {
    /// <summary>The directory containing the source files.</summary>
    [DataMember(Order = 1, EmitDefaultValue = false)]
    public string SourcePath { get; set; }

    /// <summary>The source file's search pattern.</summary>
    [DataMember(Order = 2, EmitDefaultValue = false)]
    public string SearchPattern { get; set; }

    /// <summary>The search options. <see cref="SearchOption"/>Range is [<see cref="SearchOption.TopDirectoryOnly"/>, <see cref="SearchOption.AllDirectories"/>]</summary>
    [DataMember(Order = 3, EmitDefaultValue = false)]
    public SearchOption SearchOption { get; set; }
  }

  /// <summary>The file information.</summary>
  [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
  public class RpcFileStreamerFileInfo : DataContract
  {
    /// <summary>The file name.</summary>
    [DataMember(Order = 1)]
    public string Name { get; set; }

    /// <summary>The directory containing the file.</summary>
    [DataMember(Order = 2, EmitDefaultValue = false)]
    public string DirectoryName { get; set; }

    /// <summary>The file's length.</summary>
    [DataMember(Order = 3, EmitDefaultValue = false)]
    public long Length { get; set; }

    /// <summary>The file's attributes. <see cref="FileAttributes"/></summary>
    [DataMember(Order = 4, EmitDefaultValue = false)]
    public FileAttributes Attributes { get; set; }

    /// <summary>The file's creation time in UTC.</summary>
    [DataMember(Order = 5, EmitDefaultValue = false)]
    public DateTime CreationTimeUtc { get; set; }

    /// <summary>The file's last accessed time in UTC.</summary>
    [DataMember(Order = 6, EmitDefaultValue = false)]
    public DateTime LastAccessTimeUtc { get; set; }

    /// <summary>The file's last write time in UTC.</summary>
    [DataMember(Order = 7, EmitDefaultValue = false)]
    public DateTime LastWriteTimeUtc { get; set; }
  }

  /// <summary>The initiate send streams properties.</summary>
  [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
  public class RpcFileStreamerSendStreamsProperties : DataContract
  {
    /// <summary>The directory containing the files to send.</summary>
    [DataMember(Order = 1, EmitDefaultValue = false)]
    public string SourcePath { get; set; }
  }
}
