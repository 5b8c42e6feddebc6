#pragma warning disable 1591
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// These are the list of interfaces a worker is expected to implement.
  /// </summary>
  public enum WorkerInterface {
    [pbr::OriginalName("IConfiguration")] Iconfiguration = 0,
    [pbr::OriginalName("ILaunch")] Ilaunch = 1,
    [pbr::OriginalName("ISessionManager")] IsessionManager = 2,
    [pbr::OriginalName("IDynamicDataQuery")] IdynamicDataQuery = 3,
    [pbr::OriginalName("IQueryAgent")] IqueryAgent = 4,
  }
  #endregion
}

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region enums
  /// <summary>
  /// This is the list of worker 'functions' that can be invoked by the controller
  /// </summary>
  public enum   WorkerMethod {
    [pbr::OriginalName("Set")] Set = 0,
    [pbr::OriginalName("PrepareSession")] PrepareSession = 1,
    [pbr::OriginalName("PrepareAppSession")] PrepareAppSession = 2,
    [pbr::OriginalName("CancelLaunch")] CancelLaunch = 3,
    [pbr::OriginalName("PrepareRendezvousSession")] PrepareRendezvousSession = 4,
    [pbr::OriginalName("Disconnect_Worker")] DisconnectWorker = 5,
    [pbr::OriginalName("LogOff")] LogOff = 6,
    [pbr::OriginalName("SendMessage")] SendMessage = 7,
    [pbr::OriginalName("Reboot")] Reboot = 8,
    [pbr::OriginalName("ExecuteCommands")] ExecuteCommands = 9,
    [pbr::OriginalName("ReRegisterNow")] ReRegisterNow = 10,
    [pbr::OriginalName("StartRecording")] StartRecording = 11,
    [pbr::OriginalName("StopRecording")] StopRecording = 12,
    [pbr::OriginalName("GetRecordingStatus")] GetRecordingStatus = 13,
    [pbr::OriginalName("Get")] Get = 14,
    [pbr::OriginalName("QueryAllSessions")] QueryAllSessions = 15,
    [pbr::OriginalName("QueryAllSessions2")] QueryAllSessions2 = 16,
    [pbr::OriginalName("QueryUsers")] QueryUsers = 17,
    [pbr::OriginalName("QueryAllFtas")] QueryAllFtas = 18,
    [pbr::OriginalName("QueryAllStartMenuShortcuts")] QueryAllStartMenuShortcuts = 19,
    [pbr::OriginalName("QueryStartMenuShortcutIcon")] QueryStartMenuShortcutIcon = 20,
  }

  #endregion

}

#endregion Designer generated code
#pragma warning restore 1591
