/*
 * Command queue with two priorities. Callers add commands, each with a string or a byte payload
 * and an urgent flag. The urgent and regular messages are read out separately into a list the
 * caller supplies. Each read is bounded by maxBytes and returns an int, and plugin messages are
 * queued as a list.
 */
using System.Collections.Generic;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface ICommandQueue
    {
        void AddToCommandQueue(bool urgent,
            string componentName,
            string commandName,
            string commandQueuePayload);

        /// <summary>
        /// The same for a binary payload (e.g. a serialized CasCommandQueuePayload).
        /// </summary>
        void AddToCommandQueue(bool urgent,
            string componentName,
            string commandName,
            byte[] commandQueuePayload);

        int GetUrgentMessages(IList<CommandQueueMessage> messageList, int maxBytes);

        int GetRegularMessages(IList<CommandQueueMessage> messageList, int maxBytes);

        void QueuePluginMessages(IList<CommandQueueMessage> messages);
    }
}
