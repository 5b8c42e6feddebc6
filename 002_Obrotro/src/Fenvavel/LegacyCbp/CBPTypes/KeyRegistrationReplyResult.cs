using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// InternalError is 0, so a reply with the result field missing reads as a failure and never as
  /// success.
  /// </summary>
  public enum KeyRegistrationReplyResult {
    /// <summary>
    /// * Controller had an internal error while processing the registration.
    /// </summary>
    [pbr::OriginalName("InternalError")] InternalError = 0,
    /// <summary>
    /// * Trust error (trusted root CA problem)
    /// </summary>
    [pbr::OriginalName("TrustError")] TrustError = 1,
    /// <summary>
    /// * Success.
    /// </summary>
    [pbr::OriginalName("Successful")] Successful = 2,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
