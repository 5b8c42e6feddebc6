/*
 * Protobuf enum of two capability flags. A field that was never set reads as 0, DesktopDelivery,
 * so a missing value looks the same as an explicit DesktopDelivery.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  public enum Capability {
    /// <summary>
    /// Supports desktop selection
    /// </summary>
    [pbr::OriginalName("DesktopDelivery")] DesktopDelivery = 0,
    /// <summary>
    /// Supports ICA protocol file
    /// </summary>
    [pbr::OriginalName("IcaProtocol")] IcaProtocol = 1,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
