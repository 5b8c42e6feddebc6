using System;
using System.Threading;
using Obrotro.Monitor.Diagnostics.Exceptions;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Monitor.Pipeline.BaseClasses;
namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    /// <summary>
    /// Provider with certain user defined schedule performs data polling.
    /// </summary>
    public abstract class ScheduledProvider : Provider, IDisposable
    {
        /// <summary>
        /// Polling interval.
        /// </summary>
        TimeSpan _schedulePeriod = new TimeSpan(0, 5 /* 5 minutes */, 0);

        /// <summary>
        /// Guards StopDataMonitor and Dispose after the timer has been released.
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// Polling interval.
        /// </summary>
        public virtual TimeSpan SchedulePeriod
        {
            get { return _schedulePeriod; }
            set
            {
                // Setting a new period while the timer exists also fires a poll right away, not
                // just at the next tick.
                _schedulePeriod = value;
                if (_timer != null)
                {
                    // A zero due time means the callback runs at once and then repeats every
                    // period.
                    _timer.Change(new TimeSpan(0) /* I know this looks weird; but it means start execution right away */, value);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if (_timer != null)
                    {
                        _timer.Dispose();
                    }
                }
                _isDisposed = true;
            }
        }
        /// <summary>
        /// Starts the polling of data based on polling interval with minimum default of 5 minutes.
        /// </summary>
        public override void StartDataMonitor()
        {
            Plugin.TraceInformation("Starting provider '{0}'.", Name);
            InitTimer();
            Plugin.TraceInformation("Provider '{0}' successfully started.", Name);
        }

        /// <summary>
        /// Stops the data polling monitor for the current provider.
        /// </summary>
        public override void StopDataMonitor()
        {
            // This assumes StartDataMonitor ran first. Otherwise _timer is null and Change throws.
            if (!_isDisposed)
            {
                Plugin.TraceInformation("Stopping provider '{0}'.", Name);
                if (!_timer.Change(Timeout.Infinite, Timeout.Infinite))
                {
                    Plugin.TraceError("Unable to stop timer for provider '{0}'", Name);
                }
                else
                {
                    Plugin.TraceInformation("Provider '{0}' successfully stopped.", Name);
                }
            }
        }
        /// <summary>
        /// Timer for tracking polling interval.
        /// </summary>
        private Timer _timer;
        private void InitTimer()
        {
            // The timer is created only once. A restart reuses it and fires immediately with the
            // current period.
            if (_timer == null)
            {
                _timer = new Timer(TimerProc, this, new TimeSpan(0) /* I know this looks weird; but it means start execution right away */, SchedulePeriod);
            }
            else
            {
                if (!_timer.Change(new TimeSpan(0) /* I know this looks weird; but it means start execution right away */, SchedulePeriod))
                {
                    Plugin.TraceError("Unable to change sampling period for provider '{0}'", Name);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Calls can overlap if a poll takes longer than the period.
        /// </summary>
        private void TimerProc(object stateInfo)
        {
            IDataContainer container = null;

            try
            {
                container = PollData();
            }
            catch (Exception e)
            {
                string msg = e.Message;
                if (e.InnerException != null)
                {
                    // GetBaseException gives the innermost error, so nested wrappers are collapsed
                    // into one message.
                    msg = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}. Inner Error: {1}", msg, e.GetBaseException().Message);
                }
                Plugin.TraceError("Error polling data in provider {0}. Error Message: {1}", Name, msg);

                // Polling stops after the first failure and does not resume until StartDataMonitor
                // is called again.
                StopDataMonitor(); // Stop the timer here since there is no point in trying to poll invalid state
            }

            // A failed poll or a null result sends nothing.
            if (container != null)
            {
                SendData(container);
            }
        }

        /// <summary>
        /// Abstract method for pulling data. Polling data could be done through SOAP call or direct host call to a management service, or by query to database.
        /// </summary>
        /// <returns>Data fetched from the backend</returns>
        protected abstract IDataContainer PollData();

        private const int DefaultNextCollectionOffset = 5;

    }
}
