/*
 * Each Register or DeRegister method finds the caller's PluginRegistration from the calling
 * assembly and adds or removes one handler under a lock on that registration. Each Notify method
 * builds its notification, takes a fresh list of the plug-ins that receive notifications, and
 * invokes the matching handler field of each in turn, synchronously on the calling thread. The
 * Notify methods read the handler fields without the lock. That works because delegates are
 * immutable, so a concurrent registration is either wholly seen or not seen at all.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    /// <summary>
    /// Session notifications: a plug-in registers handlers (recorded under its assembly, see
    /// PluginRegistration), and the agent's notification thread calls the Notify methods, which
    /// raise the matching handlers of every plug-in that takes notifications.
    /// </summary>
    public static class SessionNotifications
    {
        /// <summary>
        /// NoInlining is needed on each Register and DeRegister method: GetCallingAssembly names
        /// the assembly of the method that called this one. If the JIT inlined this method into the
        /// plug-in's code, it would name the plug-in's caller instead and file the handler under
        /// the wrong assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterAppKilledEventHandler(AppKilledEventHandler handler)
        {
            // Of adds a registration on first use, so a plug-in's first call creates its entry,
            // with ReceivesNotifications already true.
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            // += on a delegate field reads, combines and writes, which is not atomic. The lock
            // keeps two threads registering for the same plug-in from losing a handler. Adding the
            // same handler twice makes it run twice per event.
            lock (r) r.AppKilled += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterAppKilledEventHandler(AppKilledEventHandler handler)
        {
            // Of uses GetOrAdd, so deregistering from an assembly that never registered still
            // creates an empty registration for it.
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            // Removing a handler that was never added leaves the field unchanged, and a handler
            // added twice loses only its last copy. Removing the last handler sets the field to
            // null, which the Notify methods' ?.Invoke treats as having no handler.
            lock (r) r.AppKilled -= handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterAppLaunchEventHandler(AppLaunchEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.AppLaunch += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterAppLaunchEventHandler(AppLaunchEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.AppLaunch -= handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterConnectEventHandler(ConnectEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.Connect += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterConnectEventHandler(ConnectEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.Connect -= handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterDisconnectEventHandler(DisconnectEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.Disconnect += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterDisconnectEventHandler(DisconnectEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.Disconnect -= handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterReconnectEventHandler(ReconnectEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.Reconnect += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterReconnectEventHandler(ReconnectEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.Reconnect -= handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterLogonCompleteEventHandler(LogonCompleteEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.LogonComplete += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterLogonCompleteEventHandler(LogonCompleteEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.LogonComplete -= handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterLogonEventHandler(LogonEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.Logon += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterLogonEventHandler(LogonEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.Logon -= handler;
        }

        /// <summary>
        /// PrepareSession handlers of all plug-ins receive one shared notification holding the
        /// user, domain and launch token that NotifyPrepareSessionEvent was given.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterPrepareSessionEventHandler(PrepareSessionEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.PrepareSession += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterPrepareSessionEventHandler(PrepareSessionEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.PrepareSession -= handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterPreLogoffEventHandler(PreLogoffEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.PreLogoff += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterPreLogoffEventHandler(PreLogoffEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.PreLogoff -= handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterTerminateEventHandler(TerminateEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.Terminate += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterTerminateEventHandler(TerminateEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.Terminate -= handler;
        }

        /// <summary>
        /// No handler type exists for registration events, so no plug-in can subscribe to them and
        /// there is nothing to raise.
        /// </summary>
        public static void NotifyRegistrationEvent(PluginRegistrationEvent registrationEvent)
        {
        }

        public static void NotifyConnectEvent(PluginProtocol protocol)
        {
            // Built once and shared by every receiver, so a handler that sets Protocol changes it
            // for the plug-ins raised after it.
            var notification = new PluginConnectEventNotification { Protocol = protocol };
            // Receivers is a new list on each call and follows the concurrent dictionary's
            // enumeration order, not the order of registration. A plug-in added after the list is
            // taken misses this call.
            foreach (var r in PluginRegistration.Receivers)
            {
                // ?.Invoke reads the field once, so a concurrent DeRegister that nulls it cannot
                // cause a null reference here. A handler that throws ends the loop, and the
                // remaining handlers and plug-ins get nothing from this call.
                r.Connect?.Invoke(notification);
            }
        }

        /// <summary>
        /// Raises the handlers of the event; the reason code goes only with Terminate.
        /// </summary>
        public static void NotifySessionEvent(Guid sessionKey, PluginSessionEvent sessionEvent, PluginTerminateReasonCode reasonCode)
        {
            var notification = new PluginSessionEventNotification { SessionKey = sessionKey };
            foreach (var r in PluginRegistration.Receivers)
            {
                // The switch has no default, so a value outside the five cases raises nothing, and
                // reasonCode is ignored for every case except Terminate.
                switch (sessionEvent)
                {
                    case PluginSessionEvent.Logon:
                        r.Logon?.Invoke(notification);
                        break;
                    case PluginSessionEvent.LogonComplete:
                        r.LogonComplete?.Invoke(notification);
                        break;
                    case PluginSessionEvent.Disconnect:
                        r.Disconnect?.Invoke(notification);
                        break;
                    case PluginSessionEvent.PreLogoff:
                        r.PreLogoff?.Invoke(notification);
                        break;
                    case PluginSessionEvent.Terminate:
                        // A new object per plug-in, so changes one plug-in makes to it never reach
                        // another plug-in's Terminate handlers.
                        r.Terminate?.Invoke(new PluginTerminateEventNotification { SessionKey = sessionKey, TerminateReasonCode = reasonCode });
                        break;
                }
            }
        }

        public static void NotifyAppEvent(Guid sessionKey, PluginAppEvent appEvent, string browserName)
        {
            var notification = new PluginAppEventNotification { SessionKey = sessionKey, BrowserName = browserName };
            foreach (var r in PluginRegistration.Receivers)
            {
                // Only AppLaunch and AppKilled raise handlers; with appEvent Undefined and two
                // receivers, the loop invokes nothing.
                if (appEvent == PluginAppEvent.AppLaunch)
                {
                    r.AppLaunch?.Invoke(notification);
                }
                else if (appEvent == PluginAppEvent.AppKilled)
                {
                    r.AppKilled?.Invoke(notification);
                }
            }
        }

        public static void NotifyPrepareSessionEvent(Guid sessionKey, bool isReconnect, string domain, string userName, string launchToken, bool success)
        {
            var notification = new PluginPrepareSessionEventNotification
            {
                SessionKey = sessionKey,
                IsReconnect = isReconnect,
                Domain = domain,
                UserName = userName,
                LaunchToken = launchToken,
                Success = success
            };
            foreach (var r in PluginRegistration.Receivers)
            {
                r.PrepareSession?.Invoke(notification);
            }
        }

        /// <summary>
        /// As with registration events, no handler type exists for validation results, so there is
        /// nothing to raise.
        /// </summary>
        public static void NotifyValidateSessionEvent(Guid sessionKey, PluginValidateTicketExchangeResult result, DateTime validationResponseTimeStamp, bool isReconnect)
        {
        }
    }
}
