/*
 * Reports idle session state transitions as an int per session key. The firstPing flag marks the
 * first query.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface ISessionMonitoring : IDisposable
    {
        IDictionary<System.Guid, int> QueryIdleSessionStateTransitions(bool firstPing);
    }
}
