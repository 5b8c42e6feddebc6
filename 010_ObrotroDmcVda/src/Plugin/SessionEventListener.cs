using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.Dmc.Vda.Plugin {
    /// <summary>
    /// This class provides the ability to create a plug-in that can receive events from the broker.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///   <listheader>
    ///     <description>Session Events</description>
    ///   </listheader>
    ///   <item>
    ///     <description>PrepareSession</description>
    ///   </item>
    ///   <item>
    ///      <description>Logon</description>
    ///   </item>
    ///   <item>
    ///     <description>LogonComplete</description>
    ///   </item>
    ///   <item>
    ///     <description>Connect</description>
    ///   </item>
    ///   <item>
    ///      <description>Disconnect</description>
    ///   </item>
    ///   <item>
    ///      <description>Reconnect</description>
    ///   </item>
    ///   <item>
    ///      <description>PreLogoff</description>
    ///   </item>
    ///   <item>
    ///      <description>Logoff</description>
    ///   </item>
    ///   <item>
    ///      <description>Terminate</description>
    ///   </item>
    /// </list></remarks>
    public abstract class SessionEventListener {
        /// <summary>
        /// Provide the ability to specify what will be done when an ApplicationKilled event is received from the broker.
        /// </summary>
        /// <param name="appEventNotification">An object containing the information about the event.</param>
        public virtual void OnApplicationKilled(PluginAppEventNotification appEventNotification) {
            // no op, leave it up to the subclasses to override
        }

        /// <summary>
        /// Provide the ability to specify what will be done when an ApplicationLaunched event is received from the broker.
        /// </summary>
        /// <param name="appEventNotification">An object containing the information about the event.</param>
        public virtual void OnApplicationLaunched(PluginAppEventNotification appEventNotification) {
            // no op, leave it up to the subclasses to override
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a Connect event is received from the broker.
        /// </summary>
        /// <param name="connectNotification">An object containing the information about the event.</param>
        public virtual void OnConnect(PluginConnectEventNotification connectNotification) {
            // no op, leave it up to the subclasses to override
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a PrepareSession event is received from the broker.
        /// </summary>
        /// <param name="prepareSessionNotification">An object containing the information about the event.</param>
        public virtual void OnPrepareSession(PluginPrepareSessionEventNotification prepareSessionNotification) {
            // no op, leave it up to the subclasses to override
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a Logon event is received from the broker.
        /// </summary>
        /// <param name="sessionEventNotification">An object containing the information about the event.</param>
        public virtual void OnLogOn(PluginSessionEventNotification sessionEventNotification) {
            // no op, leave it up to the subclasses to override
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a LogonComplete event is received from the broker.
        /// </summary>
        /// <param name="sessionEventNotification">An object containing the information about the event.</param>
        public virtual void OnLogOnComplete(PluginSessionEventNotification sessionEventNotification) {
            // no op, leave it up to the subclasses to override
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a Reconnect event is received from the broker.
        /// </summary>
        /// <param name="sessionEventNotification">An object containing the information about the event.</param>
        public virtual void OnReconnect(PluginSessionEventNotification sessionEventNotification) {
            // no op, leave it up to the subclasses to override
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a Disconnect event is received from the broker.
        /// </summary>
        /// <param name="sessionEventNotification">An object containing the information about the event.</param>
        public virtual void OnDisconnect(PluginSessionEventNotification sessionEventNotification) {
            // no op, leave it up to the subclasses to override
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a LogOff event is received from the broker.
        /// </summary>
        /// <param name="sessionEventNotification">An object containing the information about the event.</param>
        public virtual void OnLogOff(PluginSessionEventNotification sessionEventNotification) {
            // no op, leave it up to the subclasses to override
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a TerminateSession event is received from the broker.
        /// </summary>
        /// <param name="terminateNotification">An object containing the information about the event.</param>
        public virtual void OnTerminateSession(PluginTerminateEventNotification terminateNotification) {
            // no op, leave it up to the subclasses to override
        }
    }
}
