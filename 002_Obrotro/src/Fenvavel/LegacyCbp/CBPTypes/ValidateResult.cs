using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// Deny is 0, so a missing or defaulted result refuses the connection rather than allowing it.
  /// </summary>
  public enum ValidateResult {
    /// <summary>
    /// * Timed out. Used when we want to explicitly distinguish the label to show
    /// why we got no response.
    /// </summary>
    [pbr::OriginalName("Deny")] Deny = 0,
    /// <summary>
    /// * Possible positive outcomes (controller recognized)
    /// </summary>
    [pbr::OriginalName("Allow")] Allow = 1,
    /// <summary>
    /// * Possible negative outcomes (recognized but something bad)
    /// </summary>
    [pbr::OriginalName("Unlicensed")] Unlicensed = 2,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
