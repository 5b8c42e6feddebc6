/*
 * Keeps a counter in memory: a raw value, a base value, the previous raw value and the time of the
 * last write. Every mutator does nothing when ReadOnly is true, and the constructors without a
 * readOnly argument set it to true, so such counters keep their initial zero. Each write that goes
 * through saves the old raw value and stamps the current time. NextValue turns this state into a
 * reading according to CounterType: the plain value, a per-second rate since the last write, or an
 * average of value over base.
 */
using System;
using System.Diagnostics;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public class PerformanceCounter : IPerformanceCounter
    {
        public string CategoryName { get; set; }
        public string CounterName  { get; set; }
        public string InstanceName { get; set; }
        public PerfCounterType CounterType { get; set; }
        public bool ReadOnly { get; set; }
        /// <summary>
        /// Current count returned by RawValue and changed by the increment methods.
        /// </summary>
        private long m_RawValue;
        /// <summary>
        /// Raw value before the most recent raw write, used as the start point of a rate.
        /// </summary>
        private long m_PreviousRawValue;
        /// <summary>
        /// Divisor for AverageCount64 readings.
        /// </summary>
        private long m_RawBaseValue;
        /// <summary>
        /// Time of the most recent write, stored as DateTime.Now ticks so NextValue can subtract it
        /// from the current ticks.
        /// </summary>
        private TimeSpan m_PreviousTimestamp;

        /// <summary>
        /// AverageTimer32 has no case in NextValue, so a counter built here always reads 0.
        /// </summary>
        public PerformanceCounter()
        {
            CategoryName = "NONE";
            CounterName = "NONE";
            InstanceName = "";
            ReadOnly = true;
            CounterType = PerfCounterType.AverageTimer32;
        }

        public PerformanceCounter(string categoryName, string counterName, PerfCounterType type)
        {
            CategoryName = categoryName;
            CounterName = counterName;
            InstanceName = "";
            ReadOnly = true;
            CounterType = type;
        }

        public PerformanceCounter(string categoryName, string counterName, bool readOnly, PerfCounterType type)
        {
            CategoryName = categoryName;
            CounterName = counterName;
            InstanceName = "";
            ReadOnly = readOnly;
            CounterType = type;
        }

        public PerformanceCounter(string categoryName, string counterName, string instanceName, PerfCounterType type)
        {
            CategoryName = categoryName;
            CounterName = counterName;
            InstanceName = instanceName;
            ReadOnly = true;
            CounterType = type;
        }

        public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly, PerfCounterType type)
        {
            CategoryName = categoryName;
            CounterName = counterName;
            InstanceName = instanceName;
            ReadOnly = readOnly;
            CounterType = type;
        }

        public long RawValue
        {
            get
            {
                return m_RawValue;
            }
            // Saves the old value before replacing it, so a rate counter measures the change made
            // by this write.
            set
            {
                if(!ReadOnly)
                {
                    PreviousRawValue = RawValue;
                    m_RawValue = value;
                    PreviousTimestamp = new TimeSpan(DateTime.Now.Ticks);
                }
            }
        }

        public long RawBaseValue
        {
            get
            {
                return m_RawBaseValue;
            }
            // Restamps the time but keeps PreviousRawValue, so a later rate is measured from this
            // base write.
            set
            {
                if(!ReadOnly)
                {
                    m_RawBaseValue = value;
                    PreviousTimestamp = new TimeSpan(DateTime.Now.Ticks);
                }
            }
        }

        public long PreviousRawValue
        {
            get
            {
                return m_PreviousRawValue;
            }
            set
            {
                m_PreviousRawValue = value;
            }
        }

        public TimeSpan PreviousTimestamp
        {
            get
            {
                return m_PreviousTimestamp;
            }
            set
            {
                m_PreviousTimestamp = value;
            }
        }
        

        /// <summary>
        /// Returns the current value whether or not the add happened. A read-only counter returns
        /// its value unchanged.
        /// </summary>
        public long IncrementBy(long value)
        {
            if(!ReadOnly)
            {
                PreviousRawValue = RawValue;
                m_RawValue += value;
                PreviousTimestamp = new TimeSpan(DateTime.Now.Ticks);
            }

            return m_RawValue;
        }

        public long Decrement()
        {
            if(!ReadOnly)
            {
                PreviousRawValue = RawValue;
                m_RawValue--;
                PreviousTimestamp = new TimeSpan(DateTime.Now.Ticks);
            }

            return m_RawValue;
        }

        public long Increment()
        {
            if(!ReadOnly)
            {
                PreviousRawValue = RawValue;
                m_RawValue++;
                PreviousTimestamp = new TimeSpan(DateTime.Now.Ticks);
            }

            return m_RawValue;
        }

        /// <summary>
        /// Base writes update only the base and the timestamp. The raw value and its previous value
        /// stay as they are.
        /// </summary>
        public long IncrementBase()
        {
            if(!ReadOnly)
            {
                m_RawBaseValue++;
                PreviousTimestamp = new TimeSpan(DateTime.Now.Ticks);
            }

            return m_RawBaseValue;
        }

        public long IncrementBaseBy(long value)
        {
            if(!ReadOnly)
            {
                m_RawBaseValue += value;
                PreviousTimestamp = new TimeSpan(DateTime.Now.Ticks);
            }

            return m_RawBaseValue;
        }

        /// <summary>
        /// For NumberOfItems types, returns RawValue as is. For CountPerTimeInterval types, returns
        /// (RawValue - PreviousRawValue) divided by the seconds since the last write, e.g. 100 to
        /// 150 with the last write 2 s ago gives 25. AverageCount64 returns RawValue /
        /// RawBaseValue, e.g. 300 / 4 = 75. Reading never changes state.
        /// </summary>
        public float NextValue()
        {
            switch(CounterType)
            {
                    case PerfCounterType.NumberOfItems32:
                    case PerfCounterType.NumberOfItems64:
                    {
                        return (float)RawValue;
                    }

                    case PerfCounterType.CountPerTimeInterval32:
                    case PerfCounterType.CountPerTimeInterval64:
                    {
                        // The tick difference is divided by TicksPerSecond to give the elapsed time
                        // in seconds. For example, 1 s (10,000,000 ticks) becomes 1, so rates come
                        // out per second.
                        double elapsedSeconds = (double)(DateTime.Now.Ticks - PreviousTimestamp.Ticks) / TimeSpan.TicksPerSecond;
                        float value = 0;
                        // Leaves 0 when no time has passed since the last write, so the division
                        // never uses zero or a negative span.
                        if(elapsedSeconds > 0)
                        {
                            value = (float)(((double)RawValue - PreviousRawValue) / elapsedSeconds);
                        }

                        return value;
                    }

                    case PerfCounterType.AverageCount64:
                    {
                        // A base of zero or below yields 0 instead of dividing.
                        return RawBaseValue > 0 ? (float)((double)RawValue / RawBaseValue) : (float) 0;
                    }

                    default:
                    {
                        return  0;
                    }
            }
        }

        public void Dispose()
        {
        }

        public void Close()
        {
        }
    }
}
