/*
 * Contract for a heartbeat to a controller. HeartbeatInitialize takes the machine and controller
 * details, the interval in milliseconds and an EventHandler for failure. StartHeartbeat takes a
 * registrar connection, and StopHeartbeat stops the heartbeat. Dispose comes from IDisposable.
 */
using System;
using Obrotro.Fenvavel.Protocol.Controller;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface ICbpAgentHeartBeat : IDisposable
    {
        void HeartbeatInitialize(IInformationManager informationManager,
            string computerSid,
            string registrarLocation,
            SessionBrokeringMode stackSessionMode,
            string controllerName,
            int intervalMillis,
            string connectionId,
            EventHandler heartbeatFailure,
            bool lhcActive,
            IVdaMetadata vdaMetaData);

        void StartHeartbeat(ControllerConnection<IRegistrar> connection);

        void StopHeartbeat();

        void SendImmediateHeartbeat();

        void RdsMaintenanceModeChange();

        void PvdModeChange();
    }
}
