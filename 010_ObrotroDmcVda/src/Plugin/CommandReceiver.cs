using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.Dmc.Vda.Plugin {
    /// <summary>
    /// This class provides the ability to send a command from plug-in to the broker.
    /// </summary>
    public abstract class CommandReceiver {

        /// <summary>
        /// Provide the ability to specify what will be done when a command is received from the broker.
        /// </summary>
        /// <param name="message">This contains the command name and the payload (data) associated with the command.</param>
        public virtual void OnReceive(PluginCommandQueueMessage message) {
            // no op, leave it up to the subclasses to override
        }

        /// <summary>
        /// Sends the command from the plug-in to the broker with ordinary processing priority.
        /// </summary>
        /// <param name="commandName">The name for the command being sent from the plug-in to the broker.</param>
        /// <param name="payload">The data (payload) associated with the command.</param>
        public static void SendCommand(string commandName, string payload) {
            // Delegates to the three-argument overload with urgent set to false, so callers that
            // do not care about priority never mark a message urgent.
            SendCommand(commandName, payload, false);
        }

        /// <summary>
        /// Sends the command from the plug-in to the broker.
        /// </summary>
        /// <param name="commandName">The name for the command being sent from the plug-in to the broker.</param>
        /// <param name="payload">The data (payload) associated with the command.</param>
        /// <param name="urgent">If transmission priority is deemed urgent, this will be set to true.</param>
        public static void SendCommand(string commandName, string payload, bool urgent) {
            // The command name and payload are wrapped in one message object; the urgent flag
            // travels to the queue beside it, not inside the message.
            CommandQueue.SendMessageToBroker(new PluginCommandQueueMessage(commandName, payload), urgent);
        }
    }
}
