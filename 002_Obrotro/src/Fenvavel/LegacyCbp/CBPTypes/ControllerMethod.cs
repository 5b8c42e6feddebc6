/*
 * Protobuf enum of controller method identifiers, numbered 0 to 24. The numbers are what travels
 * on the wire, so new methods must take fresh values and never renumber existing ones. Variants
 * such as Register2, Ping2 and Logon2 are separate values, not aliases. An unset field reads as
 * Probe (0).
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  public enum ControllerMethod {
    [pbr::OriginalName("Probe")] Probe = 0,
    [pbr::OriginalName("Register")] Register = 1,
    [pbr::OriginalName("Register2")] Register2 = 2,
    [pbr::OriginalName("Ping")] Ping = 3,
    [pbr::OriginalName("Deregister")] Deregister = 4,
    [pbr::OriginalName("Ping2")] Ping2 = 5,
    [pbr::OriginalName("RegisterKey")] RegisterKey = 6,
    [pbr::OriginalName("RegisterGct")] RegisterGct = 7,
    [pbr::OriginalName("SignKey")] SignKey = 8,
    [pbr::OriginalName("Validate")] Validate = 9,
    [pbr::OriginalName("ValidateApp")] ValidateApp = 10,
    [pbr::OriginalName("GetIcons")] GetIcons = 11,
    [pbr::OriginalName("GetResourceDetails")] GetResourceDetails = 12,
    [pbr::OriginalName("Notify")] Notify = 13,
    [pbr::OriginalName("Logon")] Logon = 14,
    [pbr::OriginalName("Logon2")] Logon2 = 15,
    [pbr::OriginalName("LogonComplete")] LogonComplete = 16,
    /// <summary>
    /// The proto name contains an underscore, Disconnect_Controller, which the C# name drops. JSON
    /// and reflection use the OriginalName spelling.
    /// </summary>
    [pbr::OriginalName("Disconnect_Controller")] DisconnectController = 17,
    [pbr::OriginalName("Reconnect")] Reconnect = 18,
    [pbr::OriginalName("Reconnect2")] Reconnect2 = 19,
    [pbr::OriginalName("PreLogoff")] PreLogoff = 20,
    [pbr::OriginalName("Terminated")] Terminated = 21,
    [pbr::OriginalName("AppChange")] AppChange = 22,
    [pbr::OriginalName("UserNotify")] UserNotify = 23,
    [pbr::OriginalName("UserNotify2")] UserNotify2 = 24,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
