/*
 * Buffers command messages in two FIFO queues, urgent and regular, that share one lock.
 * AddToCommandQueue compresses a payload and enqueues it, and GetUrgentMessages and
 * GetRegularMessages drain each queue up to a byte budget. Adding and draining are both ignored
 * until a registration event records CBPv1_5 as the negotiated version. A reaper callback empties
 * both queues once the agent has stayed unregistered for the cleanup period. QueuePluginMessages
 * hands a list of messages to the plugin manager.
 */
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Diagnostics.Tracing;
using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Command Queue - Urgent and regular priority command queues
    /// </summary>
    public class CommandQueue : ICommandQueue
    {
        /// <summary>
        /// The count is read under the queue lock so it is consistent with concurrent Enqueue,
        /// drain and Clear calls. The answer can still change as soon as the lock is released.
        /// </summary>
        public bool UrgentMessagesQueued
        {
            get
            {
                bool result;
                lock (m_CommandQueueLock)
                {
                    result = (m_UrgentCommandQueue.Count > 0);
                }
                return result;
            }
        }

        /// <summary>
        /// The queue starts unregistered with version UnInitialized, so every add and get is
        /// ignored until the registration handler runs. The deregistration time is set to now, so
        /// the cleanup period counts from construction.
        /// </summary>
        public CommandQueue(IInformationManager informationManager)
        {
            m_RegularCommandQueue = new Queue<CommandQueueMessage>();
            m_UrgentCommandQueue = new Queue<CommandQueueMessage>();
            m_InformationManager = informationManager;
            m_Registered = false;
            m_LastDeregistrationTime = DateTime.UtcNow;
            // The cleanup period is read once here, so later changes to the information manager's
            // value are not picked up.
            m_CleanupTimePeriod = m_InformationManager.CommandQueueCleanupTimePeriod;
            m_CbpVersion = CbpVersion.UnInitialized;
            m_CommandQueueLock = new object();

            // Subscribe for registration notification
            m_InformationManager.RegistrationManager.SubscribeForRegistrationNotifications(RegistrationEventHandler);

            // Subscribe for reaper notification
            m_InformationManager.ReaperThreadForCleanup.SubscribeForReaperNotifications(CommandQueueCleanupMethod);
        }

        public void AddToCommandQueue(bool urgent, string componentName, string commandName, string commandQueuePayload)
        {
            Log.BrokerAgent.TraceEntry("CommandQueue.AddToCommandQueue - Adding message - urgent: {0}, componentName: {1}, commandName: {2}, commandQueuePayload: {3}", urgent, componentName, commandName, commandQueuePayload);

            // Only CBPv1_5 accepts messages. Before the first registration event the version is
            // UnInitialized, so the message is dropped with an error trace.
            if (m_CbpVersion != CbpVersion.CBPv1_5)
            {
                Log.BrokerAgent.TraceError("CommandQueue.AddToCommandQueue - CbpVersion: {0} not CBPv1_5, ignoring call to AddToCommandQueue", m_CbpVersion);
            }
            else if (!(string.IsNullOrEmpty(commandQueuePayload)))
            {
                // A null or empty payload skips this block silently. Payload holds the compressed
                // bytes, so the maxBytes budgets in the get methods count compressed size, not the
                // length of the original string.
                CommandQueueMessage message =
                    new CommandQueueMessage()
                    {
                        CommandName = commandName,
                        ComponentName = componentName,
                        Payload = AgentSupportMethods.ZipStringPayloadToByte(commandQueuePayload)
                    };
                Enqueue(urgent, message);
            }
            Log.BrokerAgent.TraceExit("CommandQueue.AddToCommandQueue");
        }

        /// <summary>
        /// Both AddToCommandQueue overloads use this method. The lock keeps an enqueue from
        /// overlapping with drains and with the Clear calls in cleanup.
        /// </summary>
        private void Enqueue(bool urgent, CommandQueueMessage message)
        {
            lock (m_CommandQueueLock)
            {
                if (urgent)
                {
                    m_UrgentCommandQueue.Enqueue(message);
                }
                else
                {
                    m_RegularCommandQueue.Enqueue(message);
                }
            }
        }

        /// <summary>
        /// Adds a binary payload: like the string form, the payload is zipped into the message.
        /// </summary>
        public void AddToCommandQueue(bool urgent, string componentName, string commandName, byte[] commandQueuePayload)
        {
            Log.BrokerAgent.TraceEntry("CommandQueue.AddToCommandQueue - Adding message - urgent: {0}, componentName: {1}, commandName: {2}, payload bytes: {3}", urgent, componentName, commandName, commandQueuePayload != null ? commandQueuePayload.Length : 0);

            if (m_CbpVersion != CbpVersion.CBPv1_5)
            {
                Log.BrokerAgent.TraceError("CommandQueue.AddToCommandQueue - CbpVersion: {0} not CBPv1_5, ignoring call to AddToCommandQueue", m_CbpVersion);
            }
            else if (commandQueuePayload != null && commandQueuePayload.Length > 0)
            {
                // A null or zero-length array skips this block without an error trace; for a null
                // array the entry trace logs 0 bytes.
                CommandQueueMessage message =
                    new CommandQueueMessage()
                    {
                        CommandName = commandName,
                        ComponentName = componentName,
                        Payload = AgentSupportMethods.ZipBytePayloadToByte(commandQueuePayload)
                    };
                Enqueue(urgent, message);
            }
            Log.BrokerAgent.TraceExit("CommandQueue.AddToCommandQueue");
        }

        /// <summary>
        /// Moves urgent messages in FIFO order into the caller's list until the next one would push
        /// the total compressed size past maxBytes, then returns that total. With maxBytes 100 and
        /// payloads of 40, 50 and 30, it takes 40 and 50, stops at 30 because 120 &gt; 100, and
        /// returns 90; the 30-byte message stays at the head. If the first message is larger than
        /// maxBytes, nothing is taken and 0 is returned.
        /// </summary>
        public Int32 GetUrgentMessages(IList<CommandQueueMessage> messageList, int maxBytes)
        {
            Int32 messagesSize = 0;

            if (m_CbpVersion != CbpVersion.CBPv1_5)
            {
                Log.BrokerAgent.TraceError("CommandQueue.GetUrgentMessages - CbpVersion: {0} not CBPv1_5, ignoring call to GetUrgentMessages", m_CbpVersion);
            }
            else
            {
                // The null check sits inside the version branch, so a null list throws only once
                // CBPv1_5 is set; before that, 0 is returned.
                if (null == messageList)
                {
                    Log.BrokerAgent.TraceError("");
                    throw new ArgumentNullException("messageList");
                }
                if (null != m_UrgentCommandQueue)
                {
                    lock (m_CommandQueueLock)
                    {
                        while (m_UrgentCommandQueue.Count > 0)
                        {
                            // Peek comes before Dequeue so that a message which does not fit stays
                            // queued for the next call.
                            CommandQueueMessage queueMessage = m_UrgentCommandQueue.Peek();
                            int messageSize = queueMessage.Payload.Length;
                            if (messagesSize + messageSize > maxBytes)
                            {
                                break;
                            }
                            Log.BrokerAgent.TraceInformation("CommandQueue.GetUrgentMessages: Dequeuing urgent command queue entry-  Component Name = {0}, command = {1}", queueMessage.ComponentName, queueMessage.CommandName);
                            messageList.Add(m_UrgentCommandQueue.Dequeue());
                            messagesSize = messagesSize + messageSize;
                        }
                    }
                }
            }
            return (messagesSize);
        }

        /// <summary>
        /// Drains the regular queue by the same FIFO byte budget as GetUrgentMessages, except that
        /// a null list returns 0 instead of throwing.
        /// </summary>
        public Int32 GetRegularMessages(IList<CommandQueueMessage> messageList, int maxBytes)
        {
            Int32 messagesSize = 0;

            if (m_CbpVersion != CbpVersion.CBPv1_5)
            {
                Log.BrokerAgent.TraceError("CommandQueue.GetRegularMessages - CbpVersion: {0} not CBPv1_5, ignoring call to GetRegularMessages", m_CbpVersion);
            }
            else if (null != m_RegularCommandQueue && null != messageList)
            {
                lock (m_CommandQueueLock)
                {
                    while (m_RegularCommandQueue.Count > 0)
                    {
                        CommandQueueMessage queueMessage = m_RegularCommandQueue.Peek();
                        int messageSize = queueMessage.Payload.Length;
                        if (messagesSize + messageSize > maxBytes)
                        {
                            break;
                        }
                        Log.BrokerAgent.TraceInformation("CommandQueue.GetRegularMessages: Dequeuing regular command queue entry-  Component Name = {0}, command = {1}", queueMessage.ComponentName, queueMessage.CommandName);
                        messageList.Add(m_RegularCommandQueue.Dequeue());
                        messagesSize = messagesSize + messageSize;
                    }
                }
            }
            return (messagesSize);
        }

        /// <summary>
        /// Passes each message to the plugin manager by component and command name, in list order.
        /// If one message fails, the error is logged and the loop goes on to the next.
        /// </summary>
        public void QueuePluginMessages(IList<CommandQueueMessage> messages)
        {
            if (messages == null)
            {
                Log.BrokerAgent.TraceInformation("CommandQueue.QueuePluginMessages: messages field null, no messages to queue");
                return;
            }
            // Without a plugin manager the whole list is dropped with a single error trace.
            if (m_InformationManager.PluginManager != null)
            {
                foreach (CommandQueueMessage message in messages)
                {
                    try
                    {
                        m_InformationManager.PluginManager.QueueMessageToPlugin(message.ComponentName, message.CommandName, message.Payload);
                    }
                    catch (Exception e)
                    {
                        Log.BrokerAgent.TraceError("CommandQueue.QueuePluginMessages: Queue message to plugin {0}, command {1} failed with exception {2}", message.ComponentName, message.CommandName, e);
                    }
                }
            }
            else
            {
                Log.BrokerAgent.TraceError("CommandQueue.QueuePluginMessages: m_InformationManager.PluginManager is null, cannot queue messages");
            }
        }

        /// <summary>
        /// This reaper callback clears both queues only while unregistered and only after the
        /// cleanup period has passed since the last deregistration. It measures that time with
        /// DateTime.UtcNow, not the currentUtcTime argument. With a 10-minute period and
        /// deregistration at 12:00, a tick at 12:09 does nothing and a tick at 12:10 clears.
        /// Resetting the timestamp means a further clear needs another full period.
        /// </summary>
        private void CommandQueueCleanupMethod(DateTime currentUtcTime)
        {
            lock (m_CommandQueueLock)
            {
                if (!m_Registered && DateTime.UtcNow - m_LastDeregistrationTime >= m_CleanupTimePeriod)
                {
                    Log.BrokerAgent.TraceInformation("CommandQueue.CommandQueueCleanupMethod - Clearing regular and urgent queuees");
                    m_RegularCommandQueue.Clear();
                    m_UrgentCommandQueue.Clear();
                    m_LastDeregistrationTime = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// A hard or soft registration marks the agent registered and stores the version that gates
        /// every add and get. NotRegistered records the time for cleanup but keeps the version, so
        /// messages are still accepted and drained until the reaper clears them.
        /// </summary>
        private void RegistrationEventHandler(RegistrationEvent registrationEvent, SessionBrokeringMode sessionMode, CbpVersion cbpVersion, IList<ServiceReference> brokerServices, int registrationId)
        {
            Log.BrokerAgent.TraceEntry("CommandQueue.RegistrationEventHandler - registrationEvent: {0}", registrationEvent);

            //based on registration event
            switch (registrationEvent)
            {
                case RegistrationEvent.RegisteredHard:
                case RegistrationEvent.RegisteredSoft:
                    lock (m_CommandQueueLock)
                    {
                        m_Registered = true;
                        m_CbpVersion = cbpVersion;
                    }
                    break;
                case RegistrationEvent.NotRegistered:
                    lock (m_CommandQueueLock)
                    {
                        m_Registered = false;
                        m_LastDeregistrationTime = DateTime.UtcNow;
                    }
                    break;
                default:
                    Log.BrokerAgent.TraceInformation("CommandQueue.RegistrationEventHandler: Unknown registration event, ignoring event");
                    break;
            }
            Log.BrokerAgent.TraceExit("CommandQueue.RegistrationEventHandler");
        }

        private readonly Queue<CommandQueueMessage> m_RegularCommandQueue;
        private readonly Queue<CommandQueueMessage> m_UrgentCommandQueue;
        private readonly IInformationManager m_InformationManager;
        private readonly TimeSpan m_CleanupTimePeriod;
        /// <summary>
        /// The lock guards both queues, m_Registered, m_LastDeregistrationTime and the version
        /// writes in the registration handler.
        /// </summary>
        private readonly object m_CommandQueueLock;
        private bool m_Registered;
        private DateTime m_LastDeregistrationTime;
        private CbpVersion m_CbpVersion;
    }
}
