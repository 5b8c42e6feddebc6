namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// The factory class of performance counters.
    /// </summary>
    public class PerfMonFactory : IPerfMonFactory
    {
        /// <summary>
        /// Create a specific performance counter by specified category and counter name.
        /// </summary>
        /// <param name="categoryName">the category name</param>
        /// <param name="counterName">the counter name</param>
        /// <returns>the performance counter</returns>
        public IPerfMon Create(string categoryName, string counterName)
        {
            // Each call opens a new underlying counter, and the caller owns it and must Dispose
            // it.
            return new PerfMon(categoryName, counterName);
        }

        /// <summary>
        /// Create a the performance counter by specified category counter and instance name.
        /// </summary>
        /// <param name="categoryName">the category name</param>
        /// <param name="counterName">the counter name</param>
        /// <param name="instanceName">the instance name</param>
        /// <returns>performance counter name object</returns>
        public IPerfMon Create(string categoryName, string counterName, string instanceName)
        {
            return new PerfMon(categoryName, counterName, instanceName);
        }

        /// <summary>
        /// Call NextValue() method of the specific perfmon object
        /// </summary>
        /// <param name="perf">perfmon object </param>
        /// <returns>return result of the call of NextValue()</returns>
        public float NextValue(IPerfMon perf)
        {
            // perf must be a non-null PerfMon. For any other IPerfMon, or null, the as cast gives
            // null and the call throws a NullReferenceException.
            return (perf as PerfMon).NextValue();
        }
    }
}
