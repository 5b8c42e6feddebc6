using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
   /// <summary>
   /// Data collected when a session does an auto reconnect.
   /// </summary>
   public class VdaEuemSessionAutoReconnect : VdaSessionPayload
   {
      /// <summary>
      /// The number of auto reconnect tries made by the session.
      /// </summary>
      public uint AutoReconnectCount { get; set; }
      /// <summary>
      /// The type of the auto reconnect.
      /// </summary>
      public uint AutoReconnectType { get; set; }
      /// <summary>
      /// This value is entered by the Client.
      /// </summary>
      public string TimeStamp { get; set; }
   }
}
