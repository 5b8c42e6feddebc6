/*
 * Contract for a periodic heartbeat sent over a controller registrar connection; it can be stopped
 * or sent at once, and it raises HeartbeatFailure when it fails.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;

    public interface IAgentHeartBeat : IDisposable
    {
        void StartHeartbeat(int intervalMillis, CbpVersion cbpVersion, SessionBrokeringMode stackSessionMode, ControllerConnection<Protocol.Controller.IRegistrar> connection, string computerSid, string connectionId, bool lhcActive);
        void StopHeartbeat();
        void SendImmediateHeartbeat();
        event EventHandler HeartbeatFailure;
    }
}
