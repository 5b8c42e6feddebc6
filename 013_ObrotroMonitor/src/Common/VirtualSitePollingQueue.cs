using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Obrotro.Monitor.Common
{
  /// <summary>
  /// Hands out polling requests first in, first out, with at most one queued request per type.
  /// GetNextRequest blocks until Enqueue signals.
  /// </summary>
  public class VirtualSitePollingQueue : IDisposable
  {
    private readonly object _queueLock = new object();
    private readonly Queue<PollingRequestItem> _itemQueue = new Queue<PollingRequestItem>();
    private readonly ManualResetEventSlim _newDataEvent = new ManualResetEventSlim(false);

    public VirtualSitePollingQueue()
    {
      _queueLock = new object();
      _itemQueue = new Queue<PollingRequestItem>();
      _newDataEvent = new ManualResetEventSlim(false);
    }

    public int Count
    {
      get { return _itemQueue.Count; }
    }

    public int AddToQueue<T>(string[] itemIds)
    {
      return AddToQueue(typeof (T), itemIds);
    }

    public int AddToQueue(Type type, string[] itemIds)
    {
      return Enqueue(type, itemIds);
    }

    public PollingRequestItem GetNextRequest(CancellationToken cancellationToken)
    {
      return Dequeue(cancellationToken);
    }

    #region Private Methods

    private int Enqueue(Type type, string[] itemIds)
    {
      // Synchronizes access to the queue
      lock (_queueLock)
      {
        // Check to see if there is already a request in the queue of the same type and if so append the ids to ids
        // to that existing request.  This will reduce the number of requests that come from frequent polling.

        var existingRequest = _itemQueue.FirstOrDefault(item => item.ItemType == type);

        // A new request of a type already queued is merged into that request and keeps its place
        // in line.
        if (existingRequest != null)
        {
          // A null id list on either side wins: the merged request gets null ids, and later ids
          // for that type are not added while it waits.
          if (itemIds == null || existingRequest.ItemIds == null)
            existingRequest.ItemIds = null;

          else
          {

            // Concat the new and existing id's
            var itemIdItems = existingRequest.ItemIds.Concat(itemIds);
            // make the id's distinct
            existingRequest.ItemIds = itemIdItems.Distinct().ToArray();
          }
        }
        else
        {
          var item = new PollingRequestItem(type, itemIds);
          _itemQueue.Enqueue(item);
        }
      }

      _newDataEvent.Set();
      var count = _itemQueue.Count;
      return count;
    }

    private PollingRequestItem Dequeue(CancellationToken cancellationToken)
    {
      var operationCanceled = false;
      PollingRequestItem item = null;

      try
      {
        // The result is null when the wait is cancelled or the event is disposed, and also when
        // the event was set but the queue is already empty; callers must check for null.
        _newDataEvent.Wait(cancellationToken);
      }
      catch (ObjectDisposedException)
      {
        operationCanceled = true;
      }
      catch (OperationCanceledException)
      {
        operationCanceled = true;
      }

      if (!operationCanceled)
      {
        lock (_queueLock)
        {
          if (_itemQueue.Count > 0)
          {
            item = _itemQueue.Dequeue();

            // Reset the event signal in case the queue has been emptied.
            if (_itemQueue.Count <= 0)
              _newDataEvent.Reset();
          }
          else
          {
            // Reset the event signal in case the list is emptied.
            _newDataEvent.Reset();
          }
        }
      }

      return item;
    }

    #endregion

    #region IDisposable members

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }


    private void Dispose(bool disposing)
    {
      if (disposing)
        _newDataEvent.Dispose();
    }
    #endregion
  }
}
