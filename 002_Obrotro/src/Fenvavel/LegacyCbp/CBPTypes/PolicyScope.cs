using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// Computer is the protobuf default at 0; Both must be checked separately and never inferred from
  /// the other two.
  /// </summary>
  public enum PolicyScope {
    /// <summary>
    /// * Notification applies to machine-scoped policy
    /// </summary>
    [pbr::OriginalName("Computer")] Computer = 0,
    /// <summary>
    /// * Notification applies to user-scoped policy
    /// </summary>
    [pbr::OriginalName("User")] User = 1,
    /// <summary>
    /// * Notification applies to both machine-scoped and user-scoped policies
    /// </summary>
    [pbr::OriginalName("Both")] Both = 2,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
