using System;
using System.Collections.Generic;
using System.Threading;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    /// <summary>
    /// One message a plug-in sends to the broker: the sender's assembly name, the urgency and the
    /// message.
    /// </summary>
    public class PluginToBrokerCommandQueueEntry
    {
        public readonly string m_TargetPlugin;
        public readonly bool m_Urgent;
        public readonly PluginCommandQueueMessage m_CommandQueueMessage;

        public PluginToBrokerCommandQueueEntry(string targetPlugin, bool urgent, PluginCommandQueueMessage commandQueueMessage)
        {
            m_TargetPlugin = targetPlugin;
            m_Urgent = urgent;
            m_CommandQueueMessage = commandQueueMessage;
        }
    }

    /// <summary>
    /// The outgoing queue shared by all plug-ins: CommandQueue.SendMessageToBroker adds to it under
    /// m_Mutex and sets m_MessageQueuedEvent; the agent's PluginManager drains it under the same
    /// mutex, resets the event, and sets m_StopQueuingMessages when it terminates.
    /// </summary>
    public class PluginToBrokerCommandQueue : IDisposable
    {
        public readonly Mutex m_Mutex = new Mutex();
        public readonly ManualResetEvent m_MessageQueuedEvent = new ManualResetEvent(false);
        public readonly Queue<PluginToBrokerCommandQueueEntry> m_Queue = new Queue<PluginToBrokerCommandQueueEntry>();
        public volatile bool m_StopQueuingMessages;

        private bool m_Disposed;

        /// <summary>
        /// Queues a message; once the queue is stopped or disposed the message is dropped and
        /// false is returned.
        /// </summary>
        internal bool QueueMessage(PluginToBrokerCommandQueueEntry entry)
        {
            if (m_StopQueuingMessages || m_Disposed)
            {
                return false;
            }
            m_Mutex.WaitOne();
            try
            {
                m_Queue.Enqueue(entry);
                m_MessageQueuedEvent.Set();
            }
            finally
            {
                m_Mutex.ReleaseMutex();
            }
            return true;
        }

        public void Dispose()
        {
            if (!m_Disposed)
            {
                m_Disposed = true;
                m_StopQueuingMessages = true;
                m_MessageQueuedEvent.Dispose();
                m_Mutex.Dispose();
            }
        }
    }
}
