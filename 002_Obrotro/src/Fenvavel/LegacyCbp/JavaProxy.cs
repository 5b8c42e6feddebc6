/*
 * Creates client proxy objects for broker contracts by matching the requested interface type
 * against contract names carried in service endpoint references. The two list overloads scan the
 * references that have endpoints and look at each one's first endpoint. From a match they build a
 * ticketing, dynamic data sink or notify broker proxy, passing it the whole reference list; the
 * second of them also hands a ticket cache and user id to the notify broker proxy. The endpoint
 * overload builds only a registrar proxy. Every overload returns null and traces an error when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Log;


namespace Obrotro.Fenvavel.LegacyCbp
{
    /// <summary>
    /// Handle the Contract including ITicketing, IDynamicDataSink, NotifyBroker and IRegistrar
    /// Define an AttemptConnection to create the Ticketing, DynamicDataSink, and NotifyBroker objects.
    /// </summary>
    public class JavaProxy : ILegacyCbp, IDisposable
    {
        #region Public Methods
        // Create the ITicketing, IDynamicDataSink and INotifyBroker objects
        public T AttemptConnection<T>(
            IList<ServiceReference> servicesReferences)
            where T : class
        {
            // Stays null unless a matching proxy is built, so callers must check the returned
            // value for null.
            T result = null;

            // Only the first reference's endpoints are checked here; a later reference with no
            // endpoints is skipped by the loop.
            if ((servicesReferences == null) || (servicesReferences.Count == 0) || (servicesReferences[0].Endpoints.Count == 0))
            {
                CBP.TraceError("LegacyCbp.AttemptConnection: Error: Specified service ref is null or empty");
                return result;
            }

            // Matching is by substring: a first endpoint with contract "ITicketing" matches a T
            // whose full name ends in ".ITicketing". Because of the breaks, the first reference
            // that matches T and one of the three names wins; a reference that matches T but none
            // of those names lets the loop go on.
            foreach (ServiceReference servicesReference in servicesReferences.Where(reference => reference.Endpoints.Count > 0))
            {
                EndpointReference endpoint = servicesReference.Endpoints[0];
                if (typeof(T).FullName.Contains(endpoint.Contract))
                {
                    if (endpoint.Contract.Contains("Ticketing"))
                    {
                        // The full reference list, not just the matched reference, goes to the
                        // proxy. If the proxy type can't be cast to T, "as" yields null and the
                        // loop still stops, which leads to the error trace below.
                        result = new ProxyTicketing(servicesReferences) as T;
                        break;
                    }
                    else if (endpoint.Contract.Contains("DynamicDataSink"))
                    {
                        result = new ProxyDynamicDataSink(servicesReferences) as T;
                        break;
                    }
                    else if (endpoint.Contract.Contains("NotifyBroker"))
                    {
                        result = new ProxyNotifyBroker(servicesReferences) as T;
                        break;
                    }
                }
            }

            if (result == null)
                CBP.TraceError("LegacyCbp.AttemptConnection: Error: Cannot find related endpoint");

            return result;
        }

        // Create the ITicketing, IDynamicDataSink and INotifyBroker objects
        public T AttemptConnection<T>(
            IList<ServiceReference> servicesReferences,
            String TicketCache,
            int Uid)
            where T : class
        {
            T result = null;

            // Same input checks and matching as the overload above; only the notify broker case
            // differs.
            if ((servicesReferences == null) || (servicesReferences.Count == 0) || (servicesReferences[0].Endpoints.Count == 0))
            {
                CBP.TraceError("LegacyCbp.AttemptConnection: Error: Specified service ref is null or empty");
                return result;
            }

            foreach (ServiceReference servicesReference in servicesReferences.Where(reference => reference.Endpoints.Count > 0))
            {
                EndpointReference endpoint = servicesReference.Endpoints[0];
                if (typeof(T).FullName.Contains(endpoint.Contract))
                {
                    if (endpoint.Contract.Contains("Ticketing"))
                    {
                        result = new ProxyTicketing(servicesReferences) as T;
                        break;
                    }
                    else if (endpoint.Contract.Contains("DynamicDataSink"))
                    {
                        result = new ProxyDynamicDataSink(servicesReferences) as T;
                        break;
                    }
                    else if (endpoint.Contract.Contains("NotifyBroker"))
                    {
                        // Only this branch receives TicketCache and Uid; ticketing and data sink
                        // proxies are built exactly as in the other overload.
                        result = new ProxyNotifyBroker(servicesReferences, TicketCache, Uid) as T;
                        break;
                    }
                }
            }

            if (result == null)
                CBP.TraceError("LegacyCbp.AttemptConnection: Error: Cannot find related endpoint");

            return result;
        }
        #endregion

        #region ILegacyCbp Members

        // Create the IRegistrar object
        public T AttemptConnection<T>(
            EndpointReference endpoint,
            bool throwOnError,
            bool allowNtlmAuthentication,
            string connectUsingIpThisIpAddress,
            bool cacheFactory) where T : class
        {
            T result = null;

            if (endpoint == null)
            {
                CBP.TraceError("LegacyCbp.AttemptConnection: Error: Specified endpoint is null");
                return result;
            }

            CBP.TraceInformation("LegacyCbp.AttemptConnection:Type FUll Name:{0}", typeof(T).FullName);
            // Both tests must pass: T's full name must contain the contract, and the contract must
            // name a registrar, so other contracts are refused here even when T matches them.
            if (typeof(T).FullName.Contains(endpoint.Contract) && endpoint.Contract.Contains("Registrar"))
            {
                // Only the endpoint and the IP address string are passed on to the proxy.
                result = new ProxyRegistrar(endpoint, connectUsingIpThisIpAddress) as T;
            }
            else
            {
                CBP.TraceError("LegacyCbp.AttemptConnection: Error: Cannot find related endpoint or not supported call");
            }
            return result;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }
        #endregion
    }
}
