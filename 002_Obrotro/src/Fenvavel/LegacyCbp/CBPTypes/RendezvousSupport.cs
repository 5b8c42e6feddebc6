using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// Unknown at 0 lets an unset field be told apart from an explicit Disabled or Enabled.
  /// </summary>
  public enum RendezvousSupport {
    /// <summary>
    /// The state is currently unknown or undetermined
    /// </summary>
    [pbr::OriginalName("Unknown")] Unknown = 0,
    /// <summary>
    /// The support for relevous has been disabled for the session
    /// </summary>
    [pbr::OriginalName("Disabled")] Disabled = 1,
    /// <summary>
    /// The support for relevous has been enabled for the session
    /// </summary>
    [pbr::OriginalName("Enabled")] Enabled = 2,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
