/*
 * Notification payloads and the handler delegate types that plug-ins register, each delegate kept
 * per plug-in in the PluginRegistration field of the same role. SessionNotifications builds one
 * notification per Notify call and passes that same object to each receiving plug-in's handlers.
 * Every property is settable, so a change one handler makes is seen by the handlers raised after
 * it. Terminate is the exception: each plug-in gets its own PluginTerminateEventNotification.
 */
using System;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    public class PluginAppEventNotification
    {
        public Guid SessionKey { get; set; }

        public string BrowserName { get; set; }
    }

    public class PluginConnectEventNotification
    {
        public PluginProtocol Protocol { get; set; }
    }

    public class PluginSessionEventNotification
    {
        public Guid SessionKey { get; set; }
    }

    public class PluginPrepareSessionEventNotification
    {
        public Guid SessionKey { get; set; }

        public string UserName { get; set; }

        public string Domain { get; set; }

        public bool IsReconnect { get; set; }

        public string LaunchToken { get; set; }

        /// <summary>
        /// Carries NotifyPrepareSessionEvent's success argument unchanged, so handlers are also
        /// raised for preparations that failed and tell them apart only by this flag.
        /// </summary>
        public bool Success { get; set; }
    }

    public class PluginTerminateEventNotification
    {
        public Guid SessionKey { get; set; }

        public PluginTerminateReasonCode TerminateReasonCode { get; set; }
    }

    /// <summary>
    /// One call answers a whole batch of synchronous commands, with the responses returned together
    /// in a single list.
    /// </summary>
    public delegate PluginSynchronousMessageResponseList ProcessSynchronousMessageDelegate(PluginSynchronousMessageList messageList);

    public delegate void MessageFromBrokerEventHandler(PluginCommandQueueMessage message);

    public delegate void AppKilledEventHandler(PluginAppEventNotification notification);

    public delegate void AppLaunchEventHandler(PluginAppEventNotification notification);

    public delegate void ConnectEventHandler(PluginConnectEventNotification notification);

    public delegate void DisconnectEventHandler(PluginSessionEventNotification notification);

    public delegate void ReconnectEventHandler(PluginSessionEventNotification notification);

    public delegate void LogonCompleteEventHandler(PluginSessionEventNotification notification);

    public delegate void LogonEventHandler(PluginSessionEventNotification notification);

    public delegate void PrepareSessionEventHandler(PluginPrepareSessionEventNotification notification);

    public delegate void PreLogoffEventHandler(PluginSessionEventNotification notification);

    public delegate void TerminateEventHandler(PluginTerminateEventNotification notification);
}
