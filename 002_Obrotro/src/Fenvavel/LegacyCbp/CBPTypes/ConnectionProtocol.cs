using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// An unset field decodes as Ica because 0 is the protobuf default.
  /// </summary>
  public enum ConnectionProtocol {
    /// <summary>
    /// Obrotro ICA connections. Also referred to as just ICA connections.
    /// </summary>
    [pbr::OriginalName("Ica")] Ica = 0,
    /// <summary>
    /// Microsoft Remote Desktop connections. Also referred to as RDP
    /// connections.
    /// </summary>
    [pbr::OriginalName("Rdp")] Rdp = 1,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
