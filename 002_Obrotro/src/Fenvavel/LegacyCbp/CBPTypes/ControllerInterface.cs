/*
 * Protobuf enum naming controller interfaces. The C# names lower-case everything after the first
 * letter, while OriginalName keeps the proto spelling; for example, Iregistrar maps to
 * "IRegistrar".
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  public enum ControllerInterface {
    [pbr::OriginalName("IRegistrar")] Iregistrar = 0,
    [pbr::OriginalName("ITicketing")] Iticketing = 1,
    [pbr::OriginalName("IDynamicDataSink")] IdynamicDataSink = 2,
    [pbr::OriginalName("INotifyBroker")] InotifyBroker = 3,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
