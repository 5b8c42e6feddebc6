/*
 * Groups several session auto-reconnect records into one event payload.
 */
using System.Collections.Generic;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands   
{
   public class VdaEuemAutoReconnectsContainer : VdaEventPayload
   {
      public List<VdaEuemSessionAutoReconnect> sessionAutoReconnects { get; set; }
   }
}
