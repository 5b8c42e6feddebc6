/*
 * Provides a farm object whose Initialize ignores every argument and whose FindControllers returns
 * null, so holders of it get no controllers; Dispose only suppresses finalization, and the
 * finalizer routes through it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.Util;

namespace Obrotro.Fenvavel.ADSupport
{
    public class LinuxAgentADFarm : IAgentADFarm
    {
        public void Initialize(ReadOnlyCollection<string> ddcs, int port, ReadOnlyCollection<string> sids,
            string endpointPattern, bool supportMultipleForestEnvironment, bool useCnameLookup,
            bool cnameSuppressOrgFqdnLookup)
        {
        }

        ~LinuxAgentADFarm()
        {
            Dispose();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        public IList<IAgentADControllerInfo> FindControllers()
        {
            // Returns null rather than an empty list, so callers must check before enumerating.
            return null;
        }
    }
}
