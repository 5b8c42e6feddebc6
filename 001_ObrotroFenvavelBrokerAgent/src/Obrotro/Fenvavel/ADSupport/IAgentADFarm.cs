/*
 * A farm is set up by Initialize with controller names, a port, SIDs and lookup options, and is
 * then asked to FindControllers; it is disposable.
 */
namespace Obrotro.Fenvavel.ADSupport
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public interface IAgentADFarm : IDisposable
    {
        void Initialize(ReadOnlyCollection<string> ddcs, int port, ReadOnlyCollection<string> sids, string endpointPattern,
                        bool supportMultipleForestEnvironment, bool useCnameLookup, bool cnameSuppressOrgFqdnLookup);

        IList<IAgentADControllerInfo> FindControllers();
    }
}
