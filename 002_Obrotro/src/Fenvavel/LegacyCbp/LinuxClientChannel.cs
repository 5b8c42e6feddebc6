/*
 * Provides a channel factory whose three overloads each return a new LinuxClientChannel, whatever
 * proxy is passed by reference; the ref argument is neither read nor replaced.
 */
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Log;


namespace Obrotro.Fenvavel.LegacyCbp
{
    public class LinuxClientChannelFactory : IAgentClientChannelFactory
    {
        #region IClientChannelFactory Members

        public IAgentClientChannel CreateClientChannel(ref ITicketing ticketing)
        {
            return new LinuxClientChannel();
        }

        public IAgentClientChannel CreateClientChannel(ref IDynamicDataSink dynamicDataSink)
        {
            return new LinuxClientChannel();
        }

        public IAgentClientChannel CreateClientChannel(ref INotifyBroker notifyBroker)
        {
            return new LinuxClientChannel();
        }
        #endregion
    }

    public class LinuxClientChannel : IAgentClientChannel
    {
        #region IClientChannel Members

        /// <summary>
        /// close and Abort have empty bodies, so calling them in any order, or more than once, has
        /// no effect.
        /// </summary>
        public void close()
        {
        }

        public void Abort()
        {
        }
        #endregion
    }
}
