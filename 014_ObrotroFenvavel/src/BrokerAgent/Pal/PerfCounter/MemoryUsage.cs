/*
 * Reports total memory by reading the current SysStat memory figure and dividing it by 1024, e.g.
 * 8,388,608 gives 8192.
 */
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public class MemoryUsage : IMemoryUsage
    {
        public ulong GetTotalMemoryInMb()
        {
            SysStat sysinfo = new SysStat();
            return (ulong)sysinfo.CurrentMemoryStat().total / 1024;
        }

        public void Dispose()
        {
        }
    }
}
