using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// * Tell the LOGON Agent whether the set operation succeeded and if not, the
  /// reason for the failure.
  /// </summary>
  public enum SetResult {
    /// <summary>
    /// Default at 0 marks an unset result, so success is 1 and is never implied by an empty field.
    /// </summary>
    [pbr::OriginalName("SetResult_DEFAULT")] Default = 0,
    [pbr::OriginalName("Success_SetResult")] SuccessSetResult = 1,
    [pbr::OriginalName("InvalidFormat")] InvalidFormat = 2,
    [pbr::OriginalName("DeniedByLocalPolicy")] DeniedByLocalPolicy = 3,
    [pbr::OriginalName("Rejected")] Rejected = 4,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
