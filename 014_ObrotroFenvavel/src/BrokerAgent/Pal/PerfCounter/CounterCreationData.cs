/*
 * Holds the name, help text and type of a counter to be created, with default values of empty
 * strings and NumberOfItems32. Equality compares only the name and the type, so help text never
 * affects Equals. GetHashCode returns the same value for every instance, which keeps it consistent
 * with Equals because equal objects always share a hash.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public class CounterCreationData : ICounterCreationData, IEquatable<CounterCreationData>
    {
        public PerfCounterType CounterType { get; set; }

        public string CounterName { get; set; }

        public string CounterHelp { get; set; }

        public CounterCreationData()
        {
            CounterName = string.Empty;
            CounterHelp = string.Empty;
            CounterType = PerfCounterType.NumberOfItems32;
        }

        public CounterCreationData(string counterName, string counterHelp, PerfCounterType counterType)
        {
            CounterName = counterName;
            CounterHelp = counterHelp;
            CounterType = counterType;
        }

        public override bool Equals(object obj)
        {
            if(obj == null)
                return false;
            
            CounterCreationData other = obj as CounterCreationData;
            if(other == null)
                return false;

            return this.Equals(other);
        }

        /// <summary>
        /// A null argument gives false. Otherwise two entries named "Requests" of type
        /// NumberOfItems32 are equal even if their help texts differ.
        /// </summary>
        public bool Equals(CounterCreationData other)
        {
            if(other == null)
                return false;

            return CounterName == other.CounterName
                && CounterType == other.CounterType;
        }

        public override int GetHashCode()
        {
            return -1;
        }

        public void Dispose()
        {
        }
    }
}
