/*
 * Callbacks from the ICA stack into the agent. They cover session, app, listener and connect
 * events, service shutdown, connection validation, reverse seamless app listing, published-app
 * checks and launch info, and a reverse prepare built from connection lease details.
 */
using System;
using Obrotro.StackControlCallback;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface IIcaStackControlCallback
    {
        void NotifySessionEvent(Guid sessionKey,
            SESSION_EVENT sessionEvent,
            SESSION_EVENT_REASON sessionReasonCode,
            Int32 rdsCalId);

        void ServiceShutdown();


        /// <summary>
        /// The first three validation versions take the same ConnectionDetails and differ only in
        /// their result type. ValidateConnection4 takes ConnectionDetails2 instead.
        /// </summary>
        ValidationResult ValidateConnection(ConnectionDetails details);

        ValidationResult2 ValidateConnection2(ConnectionDetails details);

        ValidationResult3 ValidateConnection3(ConnectionDetails details);

        /// <summary>
        /// Fourth version, taking the details with the CAS transaction id.
        /// </summary>
        ValidationResult3 ValidateConnection4(ConnectionDetails2 details);

        RSApp[] EnumerateReverseSeamlessApps(Guid sessionKey);

        INITIAL_PROGRAM_TYPE IsPublishedApp(string browserName);

        /// <summary>
        /// The same, from the launch reference of the app.
        /// </summary>
        INITIAL_PROGRAM_TYPE IsPublishedApp2(AppLaunchRefInfo appLaunchRefInfo);

        AppLaunchInfo GetAppLaunchInfo(string browserName);

        AppLaunchInfo2 GetAppLaunchInfo2(string browserName);

        void NotifyAppEvent(Guid sessionKey,
            AppEvent appEvent,
            string browserName);

        void NotifyListenerStateChange(ListenerState listenerState, PROTOCOL_TYPE protocolType);

        void NotifyConnectEvent(PROTOCOL_TYPE protocolType);

        /// <summary>
        /// Takes lease details rather than a session key, and answers with a SessionResult.
        /// </summary>
        SessionResult ReversePrepareForConnection(ConnectionLeaseDetails connectionLeaseDetails);
    }
}
