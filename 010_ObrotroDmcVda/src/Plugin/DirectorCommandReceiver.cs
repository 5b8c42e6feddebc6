using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.Fenvavel.BrokerAgent.Log;
using PluginTrace = Obrotro.Fenvavel.BrokerAgent.Log.Plugin;

namespace Obrotro.Dmc.Vda.Plugin {
    /// <summary>
    /// This class is a CommandReceiver as defined in the plug-in template code. Known shorthand for CommandQueue is CQ. 
    /// This class is required to receive commands from the broker.
    /// </summary>
    public class DirectorCommandReceiver : CommandReceiver {

        /// <summary>
        /// This method is called when the broker sends a command to the plug-in.
        /// </summary>
        /// <param name="message">The command name and payload of a message sent from the broker.</param>
        public override void OnReceive(PluginCommandQueueMessage message) {
            // The payload is written to the trace as is, so anything the broker puts in it shows
            // up in the logs.
            PluginTrace.TraceEntry("Received Message:  [CommandName=" + message.CommandName + ", Payload=" + message.PayLoad + "]");

            // Answers every asynchronous command with a "REPLY_"-prefixed name and an echoed
            // payload, e.g. "Ping"/"x" becomes "REPLY_Ping"/"ECHO: x", sent at normal priority.
            CommandReceiver.SendCommand("REPLY_" + message.CommandName, "ECHO: " + message.PayLoad);
        }
    }
}
