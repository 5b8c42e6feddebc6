/*
 * Makes a client channel for a ticketing, dynamic data sink or notify broker object, which is
 * passed by ref so the callee may reassign it.
 */
using Obrotro.Fenvavel.Protocol.Controller;

namespace Obrotro.Fenvavel.LegacyCbp
{
    public interface IAgentClientChannelFactory
    {
        IAgentClientChannel CreateClientChannel(ref ITicketing ticketing);
        IAgentClientChannel CreateClientChannel(ref IDynamicDataSink dynamicDataSink);
        IAgentClientChannel CreateClientChannel(ref INotifyBroker notifyBroker);
    }
}
