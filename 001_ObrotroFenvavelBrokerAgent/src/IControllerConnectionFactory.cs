using System.Collections.Generic;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Creates communication channels to controllers.
    /// </summary>
    public interface IControllerConnectionFactory
    {
        /// <summary>
        /// throwOnError selects an exception or a null result on failure. doNotCache keeps the
        /// channel out of any cache.
        /// </summary>
        T CreateControllerChannel<T>(EndpointReference endpointReference,
            bool throwOnError,
            bool doNotCache) where T : class;

        /// <summary>
        /// Same as the overload above, but connects using the given IP address.
        /// </summary>
        T CreateControllerChannel<T>(EndpointReference endpointReference,
            bool throwOnError,
            string connectUsingIpThisIpAddress,
            bool doNotCache) where T : class;

        /// <summary>
        /// Tries a list of service references. allowNtlmAuthentication permits NTLM.
        /// hasSpnInSandbox tells that the controller SPN is known in the sandbox (Kerberos on
        /// Windows); the legacy and websocket channels do not use it.
        /// </summary>
        T CreateControllerChannel<T>(IList<ServiceReference> servicesReferences,
            bool throwOnError,
            bool allowNtlmAuthentication,
            bool doNotCache = false,
            bool hasSpnInSandbox = false) where T : class;

        /// <summary>
        /// Authenticates with a ticket cache and a Uid instead of Windows credentials.
        /// </summary>
        T CreateControllerChannel<T>(IList<ServiceReference> servicesReferences,
            string TicketCache,
            int Uid) where T : class;

        /// <summary>
        /// Closes a channel created by this factory.
        /// </summary>
        void CloseConnectionChannel(IAgentClientChannel channel);
    }
}
