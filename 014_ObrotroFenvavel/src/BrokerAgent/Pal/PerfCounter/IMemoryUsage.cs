/*
 * Disposable source of a total memory figure in megabytes, as an unsigned long.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public interface IMemoryUsage : IDisposable
    {
        ulong GetTotalMemoryInMb();
    }
}
