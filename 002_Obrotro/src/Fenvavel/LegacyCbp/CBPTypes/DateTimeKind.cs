/*
 * Protobuf enum whose members and numbers match System.DateTimeKind (Unspecified 0, Utc 1, Local
 * 2), but it is a separate type in this namespace, so converting between the two needs a cast.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  public enum DateTimeKind {
    [pbr::OriginalName("Unspecified")] Unspecified = 0,
    [pbr::OriginalName("Utc")] Utc = 1,
    [pbr::OriginalName("Local")] Local = 2,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
