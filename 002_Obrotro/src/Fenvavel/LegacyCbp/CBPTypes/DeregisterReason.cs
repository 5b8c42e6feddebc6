using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// ShutDown is 0, so a deregistration message with no reason set is read as a service shutdown.
  /// </summary>
  public enum DeregisterReason {
    /// <summary>
    /// * VDA Service is shutting down
    /// </summary>
    [pbr::OriginalName("ShutDown")] ShutDown = 0,
    /// <summary>
    /// * VDA Host is going to standby/sleep.
    /// </summary>
    [pbr::OriginalName("Suspending")] Suspending = 1,
    /// <summary>
    /// * VDA failed back to a different controller
    /// </summary>
    [pbr::OriginalName("Failback")] Failback = 2,
    /// <summary>
    /// * VDA decided to withdraw from service due to failure to retrieve settings
    /// from the controller.
    /// </summary>
    [pbr::OriginalName("SettingsFailure")] SettingsFailure = 3,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
