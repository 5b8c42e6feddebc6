/*
 * Hands back a connected T, a reference type, built from a list of service references (optionally
 * with a ticket cache and uid) or from one endpoint with connection options; it must be disposed.
 */
using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.LegacyCbp
{
    public interface ILegacyCbp : IDisposable
    {
        T AttemptConnection<T>(IList<ServiceReference> servicesReferences) where T : class;

        T AttemptConnection<T>(IList<ServiceReference> servicesReferences, String TicketCache, int Uid) where T : class;

        T AttemptConnection<T>(EndpointReference endpoint, bool throwOnError, bool allowNtlmAuthentication, string connectUsingIpThisIpAddress, bool cacheFactory) where T : class;
    }
}
