using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// Fail is 0, so a reply with no status set reads as failure; success must be sent explicitly as
  /// Ok.
  /// </summary>
  public enum SuccessStatus {
    /// <summary>
    /// Broker asked the VDA to perform an invalid operation.
    /// </summary>
    [pbr::OriginalName("Fail")] Fail = 0,
    /// <summary>
    /// * Normal success case
    /// </summary>
    [pbr::OriginalName("Ok")] Ok = 1,
    /// <summary>
    /// Broker sent an unknown command. LOGON Agent MUST return InvalidCommand
    /// in this case.
    /// </summary>
    [pbr::OriginalName("InvalidCommand")] InvalidCommand = 2,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
