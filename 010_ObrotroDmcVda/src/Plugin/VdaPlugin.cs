using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.Dmc.Vda.Plugin {
    /// <summary>
    /// This class is the base class for the VDA plug-ins.
    /// </summary>
    /// <remarks>This class provides the interfaces to:
    /// <list type="bullet">
    ///   <listheader>
    ///     <description>send and receive commands</description>
    ///   </listheader>
    ///   <item>
    ///     <description>register and deregister for events</description>
    ///   </item>
    /// </list></remarks>
    public class VdaPlugin {

        /// <summary>
        /// The commandReceiver parameter is used in this method to register for commands asynchronously sent from the broker to the plug-in.
        /// </summary>
        /// <param name="commandReceiver">The command receiver object to be registered.</param>
        public void RegisterCommandReceiver(CommandReceiver commandReceiver) {
            // The handler wraps the receiver's OnReceive, so any CommandReceiver subclass can be
            // registered without further code.
            CommandQueue.RegisterMessageFromBrokerEventHandler(new MessageFromBrokerEventHandler(commandReceiver.OnReceive));
        }

        /// <summary>
        /// The commandReceiver parameter is used in this method to deregister for commands sent from the broker to the plug-in.
        /// </summary>
        /// <param name="commandReceiver">The command receiver object to deregister.</param>
        public void DeregisterCommandReceiver(CommandReceiver commandReceiver) {
            // Deregistration builds a new delegate for the same instance and method; it detaches
            // the earlier registration only if the queue matches delegates by value equality, as
            // multicast delegate removal does.
            CommandQueue.DeRegisterMessageFromBrokerEventHandler(new MessageFromBrokerEventHandler(commandReceiver.OnReceive));
        }

        /// <summary>
        /// The sessionEventListener parameter is used in this method to register for session events.
        /// </summary>
        /// <param name="sessionEventListener">The session event listener to be registered.</param>
        public void RegisterSessionEventListener(SessionEventListener sessionEventListener) {
            // Ten handlers are registered, one for each overridable listener method.
            SessionNotifications.RegisterAppKilledEventHandler(new AppKilledEventHandler(sessionEventListener.OnApplicationKilled));
            SessionNotifications.RegisterAppLaunchEventHandler(new AppLaunchEventHandler(sessionEventListener.OnApplicationLaunched));
            SessionNotifications.RegisterConnectEventHandler(new ConnectEventHandler(sessionEventListener.OnConnect));
            SessionNotifications.RegisterDisconnectEventHandler(new DisconnectEventHandler(sessionEventListener.OnDisconnect));
            SessionNotifications.RegisterReconnectEventHandler(new ReconnectEventHandler(sessionEventListener.OnReconnect));
            SessionNotifications.RegisterLogonCompleteEventHandler(new LogonCompleteEventHandler(sessionEventListener.OnLogOnComplete));
            SessionNotifications.RegisterLogonEventHandler(new LogonEventHandler(sessionEventListener.OnLogOn));
            SessionNotifications.RegisterPrepareSessionEventHandler(new PrepareSessionEventHandler(sessionEventListener.OnPrepareSession));
            // OnLogOff is bound to the PreLogoff event, so it runs when logoff is about to happen
            // rather than once it has finished.
            SessionNotifications.RegisterPreLogoffEventHandler(new PreLogoffEventHandler(sessionEventListener.OnLogOff));
            SessionNotifications.RegisterTerminateEventHandler(new TerminateEventHandler(sessionEventListener.OnTerminateSession));
        }

        /// <summary>
        /// The sessionEventListener parameter is used in this method to deregister for session events.
        /// </summary>
        /// <param name="sessionEventListener">The session event listener to be deregistered.</param>
        public void DeregisterSessionEventListener(SessionEventListener sessionEventListener) {
            // Each removal must use the same event and method pair as registration, including
            // PreLogoff bound to OnLogOff, or that handler stays attached.
            SessionNotifications.DeRegisterAppKilledEventHandler(new AppKilledEventHandler(sessionEventListener.OnApplicationKilled));
            SessionNotifications.DeRegisterAppLaunchEventHandler(new AppLaunchEventHandler(sessionEventListener.OnApplicationLaunched));
            SessionNotifications.DeRegisterConnectEventHandler(new ConnectEventHandler(sessionEventListener.OnConnect));
            SessionNotifications.DeRegisterDisconnectEventHandler(new DisconnectEventHandler(sessionEventListener.OnDisconnect));
            SessionNotifications.DeRegisterReconnectEventHandler(new ReconnectEventHandler(sessionEventListener.OnReconnect));
            SessionNotifications.DeRegisterLogonCompleteEventHandler(new LogonCompleteEventHandler(sessionEventListener.OnLogOnComplete));
            SessionNotifications.DeRegisterLogonEventHandler(new LogonEventHandler(sessionEventListener.OnLogOn));
            SessionNotifications.DeRegisterPrepareSessionEventHandler(new PrepareSessionEventHandler(sessionEventListener.OnPrepareSession));
            SessionNotifications.DeRegisterPreLogoffEventHandler(new PreLogoffEventHandler(sessionEventListener.OnLogOff));
            SessionNotifications.DeRegisterTerminateEventHandler(new TerminateEventHandler(sessionEventListener.OnTerminateSession));
        }
    }
}
