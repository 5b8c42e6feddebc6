/*
 * Protobuf enum of message box styles. Critical is 0, so an unset field reads as Critical rather
 * than Information.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  public enum MessageStyle {
    [pbr::OriginalName("Critical")] Critical = 0,
    [pbr::OriginalName("Question")] Question = 1,
    [pbr::OriginalName("Exclamation")] Exclamation = 2,
    [pbr::OriginalName("Information")] Information = 3,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
