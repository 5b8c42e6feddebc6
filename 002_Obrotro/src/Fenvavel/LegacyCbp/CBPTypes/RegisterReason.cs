using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// StartUp is 0, so a registration that omits the reason is read as a service start.
  /// </summary>
  public enum RegisterReason {
    /// <summary>
    /// * VDA Service Starting Up.
    /// </summary>
    [pbr::OriginalName("StartUp")] StartUp = 0,
    /// <summary>
    /// * VDA is is being redirected to this controller from another controller.
    /// </summary>
    [pbr::OriginalName("Redirected")] Redirected = 1,
    /// <summary>
    /// * VDA is is being failed over from another controller.
    /// </summary>
    [pbr::OriginalName("Failover")] Failover = 2,
    /// <summary>
    /// * VDA's settings have changed.
    /// </summary>
    [pbr::OriginalName("DataChanged")] DataChanged = 3,
    /// <summary>
    /// * Broker asked the VDA to register (MS Remote Desktop VDAs)
    /// </summary>
    [pbr::OriginalName("BrokerRequested")] BrokerRequested = 4,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
