/*
 * Protobuf rendezvous outcome whose numbers match Isac.RendezvousResult (success 0, failure 1).
 * Both types share the same name, so code that uses both must qualify them by namespace.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  public enum RendezvousResult {
    [pbr::OriginalName("Success_RendezvousResult")] SuccessRendezvousResult = 0,
    [pbr::OriginalName("Failed_RendezvousResult")] FailedRendezvousResult = 1,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
