using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// Zero means success, so an unset result field decodes as success; set a failure value
  /// explicitly on every error path.
  /// </summary>
  public enum PrepareResult {
    /// <summary>
    /// * Normal success case
    /// </summary>
    [pbr::OriginalName("Success_PrepareResult")] SuccessPrepareResult = 0,
    /// <summary>
    /// * Default failure case.
    /// </summary>
    [pbr::OriginalName("Failed_PrepareResult")] FailedPrepareResult = 1,
    /// <summary>
    /// * Load representing application/server overload.
    /// </summary>
    [pbr::OriginalName("Overloaded")] Overloaded = 2,
    /// <summary>
    /// * Reservation mismatch.
    /// </summary>
    [pbr::OriginalName("ReservationMismatch")] ReservationMismatch = 3,
    /// <summary>
    /// * Connection protocol that broker chose could not be supported by the
    /// VDA (because of configuration mismatch or other mysterious reasons)
    /// </summary>
    [pbr::OriginalName("ProtocolMismatch")] ProtocolMismatch = 4,
    /// <summary>
    /// Values 5 to 11 were added after the originals; peers that predate them see unrecognised
    /// numbers, which Google.Protobuf keeps as plain integer enum values.
    /// </summary>
    [pbr::OriginalName("RetryReconnectRequired")] RetryReconnectRequired = 5,
    [pbr::OriginalName("RetryReconnectNotAllowed")] RetryReconnectNotAllowed = 6,
    [pbr::OriginalName("RetryLaunchRequestNotAllowedInRegisteredMode")] RetryLaunchRequestNotAllowedInRegisteredMode = 7,
    [pbr::OriginalName("RetryLaunchRequestNotAllowedInUnRegisteredMode")] RetryLaunchRequestNotAllowedInUnRegisteredMode = 8,
    [pbr::OriginalName("ConnectionModeNotSupported")] ConnectionModeNotSupported = 9,
    [pbr::OriginalName("CredentialsTypeNotSupported")] CredentialsTypeNotSupported = 10,
    [pbr::OriginalName("MismatchTenantOrAnonymousIDs")] MismatchTenantOrAnonymousIds = 11,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
