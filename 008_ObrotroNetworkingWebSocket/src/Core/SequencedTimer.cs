/*
 * Runs a repeating timer whose gaps come from an interval sequencer, and raises an async dispatch
 * event on each tick. ScheduleInAsync starts or moves the next run: it cancels the pending delay,
 * optionally restarts the sequence, and chains InternalDispatchAsync onto a deferred-scheduler
 * delay. Each dispatch works out whether the current long interval has been reached, raises
 * DispatchAsync with those figures, then reschedules itself, so runs form a chain rather than a
 * fixed-period timer. ThisLock guards the task fields and the sequencer, and disposal is marked by
 * nulling the sequencer, which the scheduling paths check before starting another delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    using Tracing;
    using TC = Diagnostics.Tracing.TC;

    #region Sequenced Timer

    public class SequencedTimer : IDisposable
    {
        /// <summary>
        /// Source of the gaps between runs; Dispose sets it to null, and that null is the only
        /// disposed state IsDisposed reads.
        /// </summary>
        private IIntervalSequencer m_intervalSequencer;
        /// <summary>
        /// Copy of MaxInterval taken at construction, used as the next interval when reading the
        /// sequencer's current MaxInterval throws.
        /// </summary>
        private readonly TimeSpan m_maxInterval;
        private readonly object ThisLock = new object();
        /// <summary>
        /// Start of the current long interval; set when a schedule restarts the sequence and moved
        /// to the dispatch time whenever a run counts as long.
        /// </summary>
        private DateTime m_longIntervalStart;
        /// <summary>
        /// Pending delay from the deferred scheduler; cancelling it before it fires stops the
        /// dispatch chained onto it.
        /// </summary>
        private Task m_deferredSchedulerTask;
        /// <summary>
        /// Task for the next or current dispatch; it starts completed, so the status check in
        /// ScheduleInAsync treats a fresh timer as idle.
        /// </summary>
        private Task m_checkConnectionsTask = Task.CompletedTask;
        private readonly string m_tcms;

        public SequencedTimer(IIntervalSequencer intervalSequencer, string tcms = "")
        {
            if (intervalSequencer == null)
                throw new ArgumentNullException("intervalSequencer");

            m_maxInterval = intervalSequencer.MaxInterval;
            m_intervalSequencer = intervalSequencer;
            m_tcms = tcms ?? string.Empty;
        }

        public event AsyncEventHandler<SequencedTimerEventArgs> DispatchAsync;

        protected virtual async Task OnDispatchAsync(SequencedTimerEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit(new TC(m_tcms), "SequencedTimer.OnDispatchAsync"))
            {
                // Copied to a local so a concurrent Dispose clearing the event cannot null it
                // between the check and the call.
                var handler = DispatchAsync;
                if (handler != null)
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Handler errors are logged, not rethrown, so the calling dispatch still
                        // reaches its reschedule step; after disposal they are dropped without a
                        // trace.
                        if (!IsDisposed)
                            Log.Rpc.TraceError(new TC(m_tcms), "SequencedTimer.OnDispatchAsync - Error: {0}", ex);
                    }
            }
        }

        public Task ScheduleInAsync(TimeSpan delayBy, bool restartIntervalSequence = true, bool runAgainIfCurrentlyRunning = true)
        {
            lock (ThisLock)
            {
                if (IsDisposed)
                    return Task.CompletedTask; // disposed, break out

                // If the pending delay can no longer be cancelled, a dispatch has been released;
                // TaskStatus values below RanToCompletion mean it is unfinished, so the call
                // either queues a fresh ScheduleInAsync to run after it and returns that
                // schedule's task, or hands back the running task.
                if (!StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_deferredSchedulerTask))
                {
                    // Task is already running
                    if ((int)m_checkConnectionsTask.Status < (int)TaskStatus.RanToCompletion)
                    {
                        // run again after Task has completed
                        if (runAgainIfCurrentlyRunning)
                            return m_checkConnectionsTask.ContinueWith(task =>
                                    ScheduleInAsync(delayBy, restartIntervalSequence, runAgainIfCurrentlyRunning),
                                    CancellationToken.None, TaskContinuationOptions.AttachedToParent, TaskScheduler.Default).Unwrap();
                        else
                            return m_checkConnectionsTask;
                    }
                }

                // reset timeout timer for healthy connections
                if (restartIntervalSequence)
                {
                    m_longIntervalStart = DateTime.Now;
                    m_intervalSequencer.Reset();
                }

                m_deferredSchedulerTask = StaticThreadPoolDeferredScheduler.Instance.Delay(delayBy);
                // NotOnCanceled keeps a cancelled delay from running the dispatch; the returned
                // task then ends cancelled.
                m_checkConnectionsTask = m_deferredSchedulerTask.ContinueWith(task =>
                        InternalDispatchAsync(),
                        CancellationToken.None, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default).Unwrap();
                // The delay task's AsyncState must be the scheduler's work item, or this cast
                // throws; its StartTime is used only for the trace.
                var workItem = ((IDeferredSchedulerWorkItem) m_deferredSchedulerTask.AsyncState);
                Log.Core.TraceInformation(new TC(m_tcms), "SequencedTimer.ScheduleInAsync - Next run in {0} (at: {1})",
                    delayBy, workItem.StartTime.ToLocalTime());
                return m_checkConnectionsTask;
            }
        }

        private async Task InternalDispatchAsync()
        {
            using (Log.Core.TraceEntryExit(new TC(m_tcms), "SequencedTimer.InternalDispatchAsync"))
            {
                TimeSpan nextInterval;

                try
                {
                    // Used as the reschedule interval if a later step throws before GetNext
                    // returns.
                    nextInterval = m_intervalSequencer.MaxInterval;
                }
                catch (Exception ex)
                {
                    // A failure here after disposal ends the run without rescheduling, since the
                    // finally block below is not yet entered.
                    if (IsDisposed)
                        return; // disposed, breaking out..

                    Log.Core.TraceError(new TC(m_tcms), "SequencedTimer.InternalDispatchAsync - Error: {0}", ex);
                    // restore previous state
                    nextInterval = m_maxInterval;
                }

                try
                {
                    //sequence Timeout
                    bool isReset;
                    lock (ThisLock)
                    {
                        if (IsDisposed)
                            return; // disposed, break out

                        // IsReset is read before GetNext so it reflects the sequencer's state
                        // before this call advances it.
                        isReset = m_intervalSequencer.IsReset;
                        nextInterval = m_intervalSequencer.GetNext();
                    }

                    DateTime longIntervalStart = m_longIntervalStart;
                    DateTime now = DateTime.Now;

                    TimeSpan nowElapsed = now - longIntervalStart;
                    // A run is long when the sequence was reset, or when waiting the next interval
                    // would reach MaxInterval from the long-interval start; e.g. MaxInterval 60s,
                    // elapsed 50s and next 15s gives 65s ≥ 60s, so it is long.
                    bool isLongInterval = isReset || nowElapsed + nextInterval >= m_intervalSequencer.MaxInterval;

                    // Time until two MaxIntervals past the old start: with MaxInterval 60s and 50s
                    // elapsed this is 70s; it uses the old start even when the start is moved
                    // below.
                    TimeSpan maxTimeTilLongIntervalExpire = longIntervalStart + m_intervalSequencer.MaxInterval + m_intervalSequencer.MaxInterval - now;
                    if (isLongInterval)
                    {
                        // For a long run the start moves to now; a late run, e.g. 100s elapsed
                        // with MaxInterval 60s giving 20s, is raised to 60s by the clamp below.
                        m_longIntervalStart = now;

                        // ensure a full minimum period has passed before alerting a close to long interval expiry
                        if (maxTimeTilLongIntervalExpire < m_intervalSequencer.MaxInterval)
                            maxTimeTilLongIntervalExpire = m_intervalSequencer.MaxInterval;
                    }

                    // round up to next second, for clarity in traces
                    maxTimeTilLongIntervalExpire = TimeSpan.FromSeconds(Math.Ceiling(maxTimeTilLongIntervalExpire.TotalSeconds));

                    // The expiry logged and dispatched has been rounded up to whole seconds, e.g.
                    // 70.2s becomes 71s.
                    Log.Core.TraceVerbose(new TC(m_tcms),
                        "SequencedTimer.InternalDispatchAsync - LongIntervalStart={0}, Elapsed={1}, NextInterval={2}, IsLongInterval={3}, MaxTimeToNextLongIntervalRun={4}",
                        longIntervalStart, nowElapsed, nextInterval, isLongInterval, maxTimeTilLongIntervalExpire);

                    // Perform Timeout Event activity
                    var args = new SequencedTimerEventArgs(this, m_longIntervalStart, nowElapsed,
                        nextInterval, isLongInterval, maxTimeTilLongIntervalExpire);
                    await OnDispatchAsync(args).ConfigureAwait(false);

                    // A positive ResetDelay from a handler replaces the sequenced interval and
                    // rewinds the sequencer; zero or negative leaves the sequence as it is.
                    if (args.ResetDelay > TimeSpan.Zero)
                    {
                        nextInterval = args.ResetDelay;
                        m_intervalSequencer.Reset();

                        Log.Core.TraceVerbose(new TC(m_tcms),
                            "SequencedTimer.InternalDispatchAsync - Delay reset sequence timer NextInterval={0}",
                            nextInterval);
                    }
                    else if (isLongInterval)
                    {
                        // After a long run the time spent in the handlers is taken off the next
                        // wait: next 15s with a 4s dispatch waits 11s, and a dispatch longer than
                        // the interval waits zero.
                        TimeSpan dispatchElapsed = DateTime.Now - now;
                        nextInterval -= dispatchElapsed;
                        if (nextInterval < TimeSpan.Zero)
                            nextInterval = TimeSpan.Zero;

                        Log.Core.TraceVerbose(new TC(m_tcms),
                            "SequencedTimer.InternalDispatchAsync - Adjusted NextInterval={0}",
                            nextInterval);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Core.TraceError(new TC(m_tcms), "SequencedTimer.InternalDispatchAsync - Error: {0}", ex);
                }
                finally
                {
                    // The finally reschedules even after errors in the dispatch, so one failed run
                    // does not stop the chain; only disposal, checked under the lock, ends it.
                    lock (ThisLock)
                    {
                        if (!IsDisposed)
                        {
                            // reschedule for next event
                            m_deferredSchedulerTask = StaticThreadPoolDeferredScheduler.Instance.Delay(nextInterval);
                            m_checkConnectionsTask = m_deferredSchedulerTask.ContinueWith(task1 =>
                                InternalDispatchAsync(),
                                CancellationToken.None, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default).Unwrap();
                            var workItem = ((IDeferredSchedulerWorkItem) m_deferredSchedulerTask.AsyncState);
                            Log.Core.TraceInformation(new TC(m_tcms), "SequencedTimer.InternalDispatchAsync - Next run in {0} (at: {1})",
                                nextInterval, workItem.StartTime.ToLocalTime());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both ScheduleInAsync and the dispatch reschedule check this before starting a new delay.
        /// </summary>
        public virtual bool IsDisposed => m_intervalSequencer == null;

        #region IDisposable

        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            finally
            {
                // In finally so the finalizer is suppressed even when Dispose(true) throws.
                GC.SuppressFinalize(this);
            }
        }

        ~SequencedTimer()
        {
            // Runs the same locked cleanup as an explicit Dispose.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (ThisLock)
            {
                if (m_intervalSequencer != null)
                {
                    if (m_intervalSequencer is IDisposable disposable)
                    {
                        try
                        {
                            disposable.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Rpc.TraceError(new TC(m_tcms), "SequencedTimer.Dispose - Error: {0}", ex);
                        }
                    }

                    // Nulling the sequencer is what makes IsDisposed true, stopping
                    // ScheduleInAsync and the dispatch reschedule.
                    m_intervalSequencer = null;
                }

                try
                {
                    if (m_deferredSchedulerTask != null)
                    {
                        // Cancels the pending delay so no new dispatch starts; a dispatch whose
                        // Status reports Running is waited on synchronously, and its errors are
                        // logged.
                        StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_deferredSchedulerTask);
                        // wait for it to settle
                        if (m_checkConnectionsTask.Status == TaskStatus.Running)
                        {
                            try
                            {
                                m_checkConnectionsTask.ConfigureAwait(false).GetAwaiter().GetResult();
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
                    // Drops all subscribers, so the timer no longer references handler objects.
                    DispatchAsync = null;
                }
                catch (Exception ex)
                {
                    Log.Core.TraceError(new TC(m_tcms), "SequencedTimer.Dispose - Error: {0}", ex);
                }
            }
        }

        #endregion
    }

    #endregion
}
