/*
 * Collects items added from any thread and passes them, one whole collection at a time, to a
 * subclass's ProcessData on a background task that the constructor starts. AddToQueue appends
 * under _queueLock and sets DataReadyEvent. ProcessDataLoop wakes on that signal or when
 * CheckPeriod runs out, and then decides whether to flush. GetQueuedData swaps the collection out,
 * so each batch belongs to ProcessData while new items go into a fresh collection. Dispose cancels
 * StopTokenSource, which ends the loop.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Monitor.Common.Extensions;

namespace Obrotro.Monitor.Common
{
  public abstract class MultithreadedCollectionQueue<T> : IDisposable
  {
    private Collection<T> _queue;
    private readonly object _queueLock = new object();
    /// <summary>
    /// Records whether the queue is currently full, so the full and no-longer-full messages are
    /// traced once per change rather than once per item.
    /// </summary>
    private bool maxQueueSizeExceeded = false;
    /// <summary>
    /// Runs on the loop's thread with a batch already taken out of the queue. If it throws, the
    /// error is traced and that batch is not put back.
    /// </summary>
    protected abstract void ProcessData(Collection<T> data);

    protected MultithreadedCollectionQueue()
    {
      // the queue can contain up to 100 * MaxQueueItemsBeforeProcessing events
      // after that max, the queue will start dropping events
      MaxQueueItemsBeforeProcessing = 1000;
      CheckPeriod = new TimeSpan(0, 0, 1);
      _queue = new Collection<T>();

      StopTokenSource = new CancellationTokenSource();
      DataReadyEvent = new ManualResetEventSlim();
      
      Task.Factory.StartNew(() => ProcessDataLoop(StopTokenSource.Token, Guid.Empty), StopTokenSource.Token);
    }

    #region IDisposable implementation

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    public TimeSpan CheckPeriod { get; set; }

    public int MaxQueueItemsBeforeProcessing { get; set; }

    public int MaxQueueItems
    {
      // With the default threshold of 1000, this caps the queue at 100,000 items. The cap is
      // recomputed on each read, so changing the threshold moves the cap too.
      get { return 100*MaxQueueItemsBeforeProcessing; }
    }

    protected void ProcessDataLoop(CancellationToken stopToken, Guid virtualSiteId)
    {
      while (true)
      {
        var dataReady = false;

        var stopRequested = false;

        try
        {
          // Returns true once the event is set and false after CheckPeriod passes with no signal.
          // Cancelling the token throws instead.
          dataReady = DataReadyEvent.Wait(CheckPeriod, stopToken);
        }
        catch (OperationCanceledException)
        {
          stopRequested = true;
        }

        if (stopToken.IsCancellationRequested || stopRequested)
        {
          Plugin.TraceInformation("Queue data processing cancellation has been requested.");
          return;
        }

        var count = 0;

        lock (_queueLock)
        {
          count = _queue.Count;
        }

        try
        {
          // A signal flushes only at the threshold, while a timeout flushes whatever is pending.
          // For example, a signal at 400 items resets the event, and if no item arrives within
          // CheckPeriod, those 400 are processed.
          if ((dataReady && count >= MaxQueueItemsBeforeProcessing) || (!dataReady && count > 0))
          {
            Plugin.TraceInformation("Processing Data in queue. Reason: {0}, Count:{1}, Type:{2}",
              (dataReady && count >= MaxQueueItemsBeforeProcessing
                ? "Max queued items threshold was reached."
                : "Max time threshold has been reached"),
              count, typeof (T).ToString());

            ProcessData(GetQueuedData());
          }
          else
          {
            DataReadyEvent.Reset();
          }
        }
        catch (Exception ex2)
        {
          Plugin.TraceError(" Exception while processing items in Queue. Exception: {0}, {1}, Count: {2}, Type: {3} ",
            ex2.DetailedMessage(), ex2.StackTrace, count, typeof (T).ToString());
        }
      }
    }

    protected void AddToQueue(T payload)
    {
      var queueSize = 0;

      lock (_queueLock)
      {
        queueSize = _queue.Count;

        if (queueSize < MaxQueueItems)
        {
          if (maxQueueSizeExceeded)
          {
             Plugin.TraceInformation("Max queue items of {0} not exceeded anymore. Adding events to queue",
             MaxQueueItems);
            maxQueueSizeExceeded = false;
          }
          _queue.Add(payload);
        }
        else
        {
          if (!maxQueueSizeExceeded)
          {
            Plugin.TraceError("Max queue items of {0} has been exceeded. Dropping events until the queue is reduced",
            MaxQueueItems);
            maxQueueSizeExceeded = true;
          }
          // submission queue is full.
          // For now, we will drop new events.
        }
      }


      // The event is set even when the item was dropped, so the loop still wakes and drains a full
      // queue.
      DataReadyEvent.Set();
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        StopTokenSource.Cancel();
        DataReadyEvent.Set();
        DataReadyEvent.Dispose();
      }
    }

    private Collection<T> GetQueuedData()
    {
      Collection<T> data;
      lock (_queueLock)
      {
        // Swapping under the lock means AddToQueue never adds to a batch that has been handed out.
        data = Interlocked.Exchange(ref _queue, new Collection<T>());
      }
      DataReadyEvent.Reset();

      return data;
    }

    #region Private Vars

    private ManualResetEventSlim DataReadyEvent { get; set; }

    private CancellationTokenSource StopTokenSource { get; set; }

    #endregion
  }
}
