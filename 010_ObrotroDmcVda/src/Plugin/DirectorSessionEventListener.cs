using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.Fenvavel.BrokerAgent.Log;
using PluginTrace = Obrotro.Fenvavel.BrokerAgent.Log.Plugin;

namespace Obrotro.Dmc.Vda.Plugin {
    /// <summary>
    /// This class is a SessionEventListener as defined in the plug-in template code. 
    /// It is required to receive session events from the broker.
    /// </summary>
    public class DirectorSessionEventListener : SessionEventListener {

        /// <summary>
        /// Provide the ability to specify what will be done when an ApplicationKilled event is received from the broker.
        /// </summary>
        /// <param name="appEventNotification">An object containing the information about the event.</param>
        public override void OnApplicationKilled(PluginAppEventNotification appEventNotification) {
            // Each override only writes a trace line; none of them changes session state or
            // replies to the broker.
            PluginTrace.TraceEntry("OnApplicationKilled: [SessionKey=" + appEventNotification.SessionKey.ToString() + ", BrowserName=" + appEventNotification.BrowserName + "]");
        }

        /// <summary>
        /// Provide the ability to specify what will be done when an ApplicationLaunched event is received from the broker.
        /// </summary>
        /// <param name="appEventNotification">An object containing the information about the event.</param>
        public override void OnApplicationLaunched(PluginAppEventNotification appEventNotification) {
            PluginTrace.TraceEntry("OnApplicationLaunched: [SessionKey=" + appEventNotification.SessionKey.ToString() + ", BrowserName=" + appEventNotification.BrowserName + "]");
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a PrepareSession event is received from the broker.
        /// </summary>
        /// <param name="prepareSessionNotification">An object containing the information about the event.</param>
        public override void OnPrepareSession(PluginPrepareSessionEventNotification prepareSessionNotification) {
            // The launch token is written as a fixed "xxxx" so its value never reaches the log,
            // while user name and domain are written in full.
            PluginTrace.TraceEntry("OnPrepareSession: [SessionKey=" + prepareSessionNotification.SessionKey.ToString() + ", UserName=" + prepareSessionNotification.UserName + ", Domain=" + prepareSessionNotification.Domain + ", IsReconnect=" + prepareSessionNotification.IsReconnect.ToString() + ", LaunchToken=xxxx, Success=" + prepareSessionNotification.Success.ToString() + "]");
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a Logon event is received from the broker.
        /// </summary>
        /// <param name="sessionEventNotification">An object containing the information about the event.</param>
        public override void OnLogOn(PluginSessionEventNotification sessionEventNotification) {
            PluginTrace.TraceEntry("OnLogOn: [SessionKey=" + sessionEventNotification.SessionKey.ToString() + "]");
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a LogonComplete event is received from the broker.
        /// </summary>
        /// <param name="sessionEventNotification">An object containing the information about the event.</param>
        public override void OnLogOnComplete(PluginSessionEventNotification sessionEventNotification) {
            PluginTrace.TraceEntry("OnLogOnComplete: [SessionKey=" + sessionEventNotification.SessionKey.ToString() + "]");
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a Connect event is received from the broker.
        /// </summary>
        /// <param name="connectNotification">An object containing the information about the event.</param>
        public override void OnConnect(PluginConnectEventNotification connectNotification) {
            // Connect notifications are logged by protocol only, without a session key.
            PluginTrace.TraceEntry("OnConnect: [Protocol=" + connectNotification.Protocol.ToString() + "]");
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a Disconnect event is received from the broker.
        /// </summary>
        /// <param name="sessionEventNotification">An object containing the information about the event.</param>
        public override void OnDisconnect(PluginSessionEventNotification sessionEventNotification) {
            PluginTrace.TraceEntry("OnDisconnect: [SessionKey=" + sessionEventNotification.SessionKey.ToString() + "]");
        }

        /// <summary>
        /// Occurs when a previously-disconnected active session is reconnected.
        /// </summary>
        /// <param name="sessionEventNotification">An object containing the information about the event.</param>
        public override void OnReconnect(PluginSessionEventNotification sessionEventNotification) {
            PluginTrace.TraceEntry("OnReconnect: [SessionKey=" + sessionEventNotification.SessionKey.ToString() + "]");
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a Logoff event is received from the broker.
        /// </summary>
        /// <param name="sessionEventNotification">An object containing the information about the event.</param>
        public override void OnLogOff(PluginSessionEventNotification sessionEventNotification) {
            PluginTrace.TraceEntry("OnLogOff: [SessionKey=" + sessionEventNotification.SessionKey.ToString() + "]");
        }

        /// <summary>
        /// Provide the ability to specify what will be done when a TerminateSession event is received from the 
        /// broker.
        /// </summary>
        /// <param name="terminateNotification">An object containing the information about the event.</param>
        public override void OnTerminateSession(PluginTerminateEventNotification terminateNotification) {
            // The terminate reason code is logged through ToString, so the trace shows whatever
            // text that type produces.
            PluginTrace.TraceEntry("OnTerminateSession: [SessionKey=" + terminateNotification.SessionKey.ToString() + ", TerminateReasonCode=" + terminateNotification.TerminateReasonCode.ToString() + "]");
        }
    }
}
