using Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter;
using System;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    ///     Implementation of performance counter.
    /// </summary>
    public class PerfMon : IPerfMon, IDisposable
    {
        private readonly IPerformanceCounter _counter;

        /// <summary>
        ///     Initializes a new instance of the <see cref="PerfMon"/> class.
        ///     Constructor initializes, among other things, the CategoryName and CounterName of the associated <see cref="PerfMon"/>.
        /// </summary>
        /// <remarks>
        ///     The underlying system monitors only RawFraction counters, and so that is what is built in here.
        /// </remarks>
        /// <param name="perfCategoryName"> Name of the performance counter category, as depicted in Performance Monitor. </param>
        /// <param name="perfCounterName"> Name of the performance counter </param>
        public PerfMon(string perfCategoryName, string perfCounterName)
        {
            // The counter is always opened as RawFraction through the shared static factory, which
            // must be assigned before any PerfMon is constructed or this line throws a
            // NullReferenceException.
            _counter = InformationManager.g_PerformanceCounterFactory.NewInstance(perfCategoryName, perfCounterName, false, PerfCounterType.RawFraction);
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="PerfMon"/> class.
        ///     Constructor initializes, among other things, the CategoryName and CounterName of the associated <see cref="PerfMon"/>.
        /// </summary>
        /// <remarks>
        ///     The underlying system monitors only RawFraction counters, and so that is what is built in here.
        /// </remarks>
        /// <param name="perfCategoryName"> Name of the performance counter category, as depicted in Performance Monitor. </param>
        /// <param name="perfCounterName"> Name of the performance counter </param>
        /// <param name="perfInstanceName"> Name of the performance instance </param>
        public PerfMon(string perfCategoryName, string perfCounterName, string perfInstanceName)
        {
            // Same as the two-name constructor, with the instance name passed on to select one
            // instance of the counter.
            _counter = InformationManager.g_PerformanceCounterFactory.NewInstance(perfCategoryName, perfCounterName, perfInstanceName, false, PerfCounterType.RawFraction);
        }

        /// <summary>
        ///     Gets or sets the CategoryName of the associated <see cref="PerfMon"/>.
        /// </summary>
        public string CategoryName
        {
            get { return _counter.CategoryName; }
            // Renaming changes GetHashCode, so do not rename a PerfMon while it is held as a key
            // in a hash-based collection.
            set { _counter.CategoryName = value; }
        }

        /// <summary>
        ///     Gets or sets the CounterName of the associated <see cref="PerfMon"/>.
        /// </summary>
        public string CounterName
        {
            get { return _counter.CounterName; }
            set { _counter.CounterName = value; }
        }

        /// <summary>
        ///     Gets or sets the InstanceName of the associated <see cref="PerfMon"/>.
        /// </summary>
        public string InstanceName
        {
            get { return _counter.InstanceName; }
            set { _counter.InstanceName = value; }
        }

        /// <summary>
        ///     This method returns the next value of the perfmon counter.
        /// </summary>
        /// <remarks>
        ///     The Performance Console periodically polls the value of the counter.
        /// </remarks>
        /// <returns>The next value of the counter associated with this Perf Monitor.</returns>
        public float NextValue()
        {
            return _counter.NextValue();
        }

        public override int GetHashCode()
        {
            // A null name hashes as a fixed placeholder string, so the hash is always defined. XOR
            // ignores order, so category "A" with counter "B" hashes the same as category "B" with
            // counter "A".
            return (CategoryName ?? "CategoryName").GetHashCode() ^
                   (CounterName ?? "CounterName").GetHashCode() ^
                   (InstanceName ?? "InstanceName").GetHashCode();
        }

        #region IDisposable

        /// <summary>
        ///     Implements the correct dispose pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The counter is already released here, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The finalizer runs even when a constructor threw before assigning _counter, so it
            // can be null here.
            if (_counter != null)
            {
                // The counter is closed first, then disposed, on both the Dispose and finalizer
                // paths.
                _counter.Close();
                _counter.Dispose();
            }
        }
        ~PerfMon()
        {
            Dispose(false);
        }

        #endregion //IDisposable
    }
}
