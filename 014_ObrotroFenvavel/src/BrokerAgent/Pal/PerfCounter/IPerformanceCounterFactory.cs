/*
 * Creates performance counters, either blank or addressed by category and counter name plus an
 * optional instance name and read-only flag, each with a PerfCounterType; StartCounters takes no
 * arguments and returns nothing.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public interface IPerformanceCounterFactory
    {
        void StartCounters();
        IPerformanceCounter NewInstance();
        IPerformanceCounter NewInstance(string categoryName, string counterName, PerfCounterType type);
        IPerformanceCounter NewInstance(string categoryName, string counterName, bool readOnly, PerfCounterType type);
        IPerformanceCounter NewInstance(string categoryName, string counterName, string instanceName, PerfCounterType type);
        IPerformanceCounter NewInstance(string categoryName, string counterName, string instanceName, bool readOnly, PerfCounterType type);
    }
}
