/*
 * Raises the DispatchAsync event again and again, with delays taken from an interval sequencer,
 * and marks some runs as long-interval runs. ScheduleInAsync starts or restarts the chain: it asks
 * the deferred scheduler for a delay task and chains InternalDispatchAsync after it. Each
 * InternalDispatchAsync run takes the next interval, raises the event through OnDispatchAsync,
 * then schedules its own next run in its finally block. The scheduling fields are replaced under
 * ThisLock. Disposal clears the sequencer, which is the disposed flag, cancels the pending delay
 * and removes all handlers.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    public class SequencedTimer
        : IDisposable
    {
        /// <summary>
        /// A null value here is what IsDisposed reports, so Dispose nulls it to stop further
        /// scheduling.
        /// </summary>
        private IIntervalSequencer m_intervalSequencer;

        /// <summary>
        /// Start of the current long interval; set when a restart is requested and again on each
        /// long-interval run.
        /// </summary>
        private DateTime m_longIntervalStart;

        /// <summary>
        /// The pending delay from the deferred scheduler; its AsyncState is the work item whose
        /// StartTime is logged.
        /// </summary>
        private Task m_deferredSchedulerTask;
        /// <summary>
        /// Starts completed so that the first ScheduleInAsync call never sees a run in progress.
        /// </summary>
        private Task m_checkConnectionsTask = Task.CompletedTask;

        /// <summary>
        /// Passed into every TC trace context; the one-argument constructor uses an empty string.
        /// </summary>
        private readonly string m_tcms;

        private readonly object ThisLock = new object();

        #region public SequencedTimer

        public SequencedTimer(IIntervalSequencer intervalSequencer)
            : this(intervalSequencer, string.Empty)
        { }

        public SequencedTimer(IIntervalSequencer intervalSequencer, string tcms)
        {
            if (intervalSequencer == null)
                throw new ArgumentNullException("intervalSequencer");

            if (tcms == null)
                throw new ArgumentNullException("tcms");

            m_intervalSequencer = intervalSequencer;
            m_tcms = tcms;
        }

        #endregion

        #region public event DispatchAsync

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<SequencedTimerEventArgs> DispatchAsync;

        #endregion

        #region protected virtual OnDispatchAsync

        protected virtual async Task OnDispatchAsync(SequencedTimerEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit(new TC(m_tcms), "SequencedTimer.OnDispatchAsync"))
            {
                // The handler is copied to a local so that an unsubscribe or Dispose clearing the
                // event cannot null it between the check and the call.
                var handlerTmp = DispatchAsync;
                if (handlerTmp == null)
                {
                    return;
                }

                // Handler exceptions are caught and logged here, so they never reach
                // InternalDispatchAsync and the next run is still scheduled.
                try
                {
                    await handlerTmp.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Rpc.TraceError(new TC(m_tcms), "SequencedTimer.OnDispatchAsync - Error: {0}", ex);
                    }
                }
            }
        }

        #endregion

        #region public ScheduleInAsync

        public Task ScheduleInAsync(TimeSpan delayBy, bool restartIntervalSequence = true, bool runAgainIfCurrentlyRunning = true)
        {
            lock (ThisLock)
            {
                if (IsDisposed)
                {
                    return Task.CompletedTask;
                }

                // Cancel any currently pending tasks...
                if (!StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_deferredSchedulerTask)
                    && m_checkConnectionsTask.Status < TaskStatus.RanToCompletion)
                {
                    if (runAgainIfCurrentlyRunning)
                    {
                        // The whole call is retried after the current run ends; by then that run
                        // has scheduled its next delay, which the retry tries to cancel before
                        // scheduling anew.
                        return m_checkConnectionsTask.ContinueWith(task => ScheduleInAsync(delayBy, restartIntervalSequence, runAgainIfCurrentlyRunning), TaskScheduler.Default).Unwrap();
                    }
                    else
                    {
                        return m_checkConnectionsTask;
                    }
                }

                // Resetting the sequencer makes the next run see IsReset, so that run always
                // counts as a long interval.
                if (restartIntervalSequence)
                {
                    m_longIntervalStart = DateTime.Now;
                    m_intervalSequencer.Reset();
                }

                m_deferredSchedulerTask = StaticThreadPoolDeferredScheduler.Instance.Delay(delayBy);

                // The returned task completes after this one run, not after the runs it later
                // schedules for itself.
                m_checkConnectionsTask = m_deferredSchedulerTask.ContinueWith(task1 => InternalDispatchAsync(), TaskScheduler.Default).Unwrap();
                
                var item = (IDeferredSchedulerWorkItem)m_deferredSchedulerTask.AsyncState;
                Log.Core.TraceInformation(new TC(m_tcms), "SequencedTimer.ScheduleInAsync - Next run in {0} (at: {1})", delayBy, item.StartTime.ToLocalTime());

                return m_checkConnectionsTask;
            }
        }

        #endregion

        #region private async InternalDispatchAsync

        private async Task InternalDispatchAsync()
        {
            using (Log.Core.TraceEntryExit(new TC(m_tcms), "SequencedTimer.InternalDispatchAsync"))
            {
                // Defaults to MaxInterval so that, if anything throws before GetNext, the finally
                // block still reschedules after one maximum interval.
                var nextInterval = m_intervalSequencer.MaxInterval;
                try
                {
                    bool isReset;
                    lock (ThisLock)
                    {
                        if (IsDisposed)
                        {
                            return;
                        }

                        isReset = m_intervalSequencer.IsReset;
                        nextInterval = m_intervalSequencer.GetNext();
                    }

                    var longIntervalStart = m_longIntervalStart;

                    var now = DateTime.Now;

                    var elapsedSinceLongIntervalStart = now - longIntervalStart;
                    // Example: MaxInterval 60s, 50s elapsed, next interval 15s gives 50 + 15 = 65
                    // >= 60, so this is a long interval.
                    var isLongInterval = isReset || elapsedSinceLongIntervalStart + nextInterval >= m_intervalSequencer.MaxInterval;

                    // Time left until two maximum intervals after the old long-interval start;
                    // with 60s maximum and 100s elapsed this is 20s.
                    var maxTimeToNextLongIntervalRun = longIntervalStart + m_intervalSequencer.MaxInterval + m_intervalSequencer.MaxInterval - now;

                    if (isLongInterval)
                    {
                        // Our new start of the next long interval
                        m_longIntervalStart = now;
                        // Never report less than one maximum interval until the next long run
                        if (maxTimeToNextLongIntervalRun < m_intervalSequencer.MaxInterval)
                        {
                            // In the example above, 20s is raised to 60s.
                            maxTimeToNextLongIntervalRun = m_intervalSequencer.MaxInterval;
                        }
                    }

                    // Rounds up to whole seconds, so 20.3s becomes 21s.
                    maxTimeToNextLongIntervalRun = TimeSpan.FromSeconds(Math.Ceiling(maxTimeToNextLongIntervalRun.TotalSeconds));

                    Log.Core.TraceVerbose(new TC(m_tcms), "SequencedTimer.InternalDispatchAsync - LongIntervalStart={0}, Elapsed={1}, NextInterval={2}, IsLongInterval={3}, MaxTimeToNextLongIntervalRun={4}", longIntervalStart, elapsedSinceLongIntervalStart, nextInterval, isLongInterval, maxTimeToNextLongIntervalRun);

                    // The start passed here is already the new start on a long run, while the
                    // elapsed time is measured from the old one.
                    var eventArgs = new SequencedTimerEventArgs(this, m_longIntervalStart, elapsedSinceLongIntervalStart, nextInterval, isLongInterval, maxTimeToNextLongIntervalRun);
                    await this.OnDispatchAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);

                    // If this is the long interval, then subtract the time spent dispatching from our next interval...
                    if (isLongInterval)
                    {
                        // Example: next interval 30s and dispatch took 4s gives 26s; a 40s
                        // dispatch gives zero rather than a negative delay.
                        var elapsedSinceNow = DateTime.Now - now;
                        nextInterval -= elapsedSinceNow;
                        if (nextInterval < TimeSpan.Zero)
                        {
                            nextInterval = TimeSpan.Zero;
                        }

                        Log.Core.TraceVerbose(new TC(m_tcms), "SequencedTimer.InternalDispatchAsync - Adjusted NextInterval={0}", nextInterval);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Core.TraceError(new TC(m_tcms), "SequencedTimer.InternalDispatchAsync - Error: {0}", ex);
                    }
                }
                finally
                {
                    // Runs even after an error, so the chain keeps going; once disposed nothing is
                    // scheduled and the chain ends.
                    lock (ThisLock)
                    {
                        if (!IsDisposed)
                        {
                            m_deferredSchedulerTask = StaticThreadPoolDeferredScheduler.Instance.Delay(nextInterval);

                            m_checkConnectionsTask = m_deferredSchedulerTask.ContinueWith(task1 => InternalDispatchAsync(), TaskScheduler.Default).Unwrap();

                            var item = (IDeferredSchedulerWorkItem)m_deferredSchedulerTask.AsyncState;
                            Log.Core.TraceInformation(new TC(m_tcms), "SequencedTimer.InternalDispatchAsync - Next run in {0} (at: {1})", nextInterval, item.StartTime.ToLocalTime());
                        }
                    }
                }
            }
        }

        #endregion

        #region public virtual IsDisposed

        public virtual bool IsDisposed
        {
            get
            {
                return m_intervalSequencer == null;
            }
        }

        #endregion

        #region public Dispose

        /// <summary>
        /// The finalizer is suppressed even if Dispose(true) throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        ~SequencedTimer()
        {
            Dispose(false);
        }

        /// <summary>
        /// The same cleanup runs from Dispose and from the finalizer; the disposing flag is not
        /// used. On a second call the sequencer step is skipped, but cancelling and clearing run
        /// again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (ThisLock)
            {
                if (m_intervalSequencer != null)
                {
                    {
                        IDisposable disposableIntervalSequencer;
                        // Only sequencers that implement IDisposable are disposed; a failure is
                        // logged and the timer is still marked disposed.
                        if ((disposableIntervalSequencer = m_intervalSequencer as IDisposable) != null)
                        {
                            try
                            {
                                disposableIntervalSequencer.Dispose();
                            }
                            catch (Exception ex)
                            {
                                Log.Rpc.TraceError(new TC(m_tcms), "SequencedTimer.Dispose - Error: {0}", ex);
                            }
                        }
                    }
                    // Once this is null, runs already in flight skip error logging and do not
                    // reschedule.
                    m_intervalSequencer = null;
                }

                try
                {
                    if (m_deferredSchedulerTask != null)
                    {
                        // A pending delay is cancelled; a dispatch whose status is Running is
                        // waited for so it finishes before handlers are cleared.
                        StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_deferredSchedulerTask);
                        if (m_checkConnectionsTask.Status == TaskStatus.Running)
                        {
                            try
                            {
                                m_checkConnectionsTask.Wait();
                            }
                            catch (Exception ex)
                            {
                                Log.Rpc.TraceError(new TC(m_tcms), "SequencedTimer.Dispose - Error: {0}", ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Core.TraceError(new TC(m_tcms), "SequencedTimer.Dispose - Error: {0}", ex);
                }

                try
                {
                    // Removing all handlers lets subscribers be released and makes any later
                    // OnDispatchAsync call return early.
                    this.DispatchAsync = null;
                }
                catch (Exception ex)
                {
                    Log.Core.TraceError(new TC(m_tcms), "SequencedTimer.Dispose - Error: {0}", ex);
                }
            }
        }

        #endregion
    }
}
