/*
 * Hands out in-memory counters and registers each new one in the PerformanceCounters registry,
 * whose construction starts its periodic logging thread. Each overload with a category and counter
 * name first searches the registry and returns an existing match, so only the first call's type
 * and read-only flag take effect for that name. Overloads without an instance name search for an
 * empty instance name, which matches only counters with an empty instance. The parameterless
 * overload skips the search and registers a new default counter on each call. StartCounters starts
 * a SysStat sampler.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public class PerformanceCounterFactory : IPerformanceCounterFactory
    {
        public void StartCounters()
        {
            SysStat sta = new SysStat();
            sta.Start();
        }
        public IPerformanceCounter NewInstance()
        {
            IPerformanceCounter counter = new PerformanceCounter();
            PerformanceCounters.GetInstance().AddPerformanceCounter(counter);
            return counter;
        }

        public IPerformanceCounter NewInstance(string categoryName, string counterName, PerfCounterType type)
        {
            // The lookup and the later add are separate locked calls on the registry.
            IPerformanceCounter counter = PerformanceCounters.GetInstance().FindPerformanceCounter(categoryName, counterName);
            if(counter == null)
            {
                counter = new PerformanceCounter(categoryName, counterName, type);
                PerformanceCounters.GetInstance().AddPerformanceCounter(counter);
            }
            return counter;
        }

        public IPerformanceCounter NewInstance(string categoryName, string counterName, bool readOnly, PerfCounterType type)
        {
            IPerformanceCounter counter = PerformanceCounters.GetInstance().FindPerformanceCounter(categoryName, counterName);
            if(counter == null)
            {
                counter = new PerformanceCounter(categoryName, counterName, readOnly, type);
                PerformanceCounters.GetInstance().AddPerformanceCounter(counter);
            }
            return counter;
        }

        /// <summary>
        /// The instance name is matched case-insensitively, so "Main" finds a counter created as
        /// "main".
        /// </summary>
        public IPerformanceCounter NewInstance(string categoryName, string counterName, string instanceName, PerfCounterType type)
        {
            IPerformanceCounter counter = PerformanceCounters.GetInstance().FindPerformanceCounter(categoryName, counterName, instanceName);
            if(counter == null)
            {
                counter = new PerformanceCounter(categoryName, counterName, instanceName, type);
                PerformanceCounters.GetInstance().AddPerformanceCounter(counter);
            }
            return counter;
        }

        public IPerformanceCounter NewInstance(string categoryName, string counterName, string instanceName, bool readOnly, PerfCounterType type)
        {
            IPerformanceCounter counter = PerformanceCounters.GetInstance().FindPerformanceCounter(categoryName, counterName, instanceName);
            if(counter == null)
            {
                counter = new PerformanceCounter(categoryName, counterName, instanceName, readOnly, type);
                PerformanceCounters.GetInstance().AddPerformanceCounter(counter);
            }
            return counter;
        }
    }
}
