/*
 * Keeps one process-wide queue of polling requests, holding at most one entry per item type.
 * Producers calling AddToQueue merge their ids into a pending entry, while a consumer blocks in
 * GetNextRequest until something arrives. A lock guards the queue contents, and a manual-reset
 * event signals consumers: every enqueue sets it, and a dequeue resets it once the queue is empty.
 * A null id array means every item of that type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Obrotro.Monitor.Common
{
    public static class PollingQueue
    {
        public static int Count
        {
            get
            {
                // Because each type has at most one entry, this is the number of distinct types
                // waiting, not the number of ids.
                return _itemQueue.Count;
            }
        }

        public static int AddToQueue<T>(string[] itemIds)
        {
            return AddToQueue(typeof(T), itemIds);
        }

        public static int AddToQueue(Type type, string[] itemIds)
        {
            return Enqueue(type, itemIds);
        }

        public static PollingRequestItem GetNextRequest(CancellationToken cancellationToken)
        {
            return Dequeue(cancellationToken);
        }

        private static int Enqueue(Type type, string[] itemIds)
        {
            lock (_queueLock)
            {
                // This is a linear search by exact type. A second request for a type that is
                // already queued merges into that entry instead of adding a new one.
                var foundItem =_itemQueue.FirstOrDefault(item => item.ItemType == type);
                if (foundItem != null)
                {
                    // Item found, append ids (if any) to existing queue item, or set queue to all if any array of ids is null
                    // and then ensure you only keep the unique list in the queue

                    if (itemIds == null || foundItem.ItemIds == null)
                    {
                        // nothing in queue already or nothing being added, so update everything
                        foundItem.ItemIds = null;
                    }
                    else
                    {
                        // For example, pending ids a and b plus incoming b and c become a, b and
                        // c. Once ItemIds is null, later id lists cannot narrow it back down.
                        var idsList = foundItem.ItemIds.Concat(itemIds);
                        foundItem.ItemIds = idsList.Distinct().ToArray();
                    } 
                }
                else
                {
                    var newItem = new PollingRequestItem(type, itemIds);
                    _itemQueue.Enqueue(newItem);
                }
            }

            // The event is set after every call, merges included, so a waiting consumer wakes even
            // when the queue length did not change.
            _newDataEvent.Set();
            var queueSize = _itemQueue.Count;
            return queueSize;
        }

        private static PollingRequestItem Dequeue(CancellationToken cancellationToken)
        {
            var shouldExit = false;
            PollingRequestItem newItem = null;
            try
            {
                // This blocks until a producer sets the event or the token is cancelled. Disposal
                // of the event also ends the wait.
                _newDataEvent.Wait(cancellationToken);
            }

            catch (ObjectDisposedException)
            {
                shouldExit = true;
            }

                // Canceling the token causes the token to throw an OperationCanceledException
                // The calling thread should handle this.

            catch (OperationCanceledException)
            {
                // Both catch paths leave newItem null, so the caller sees null on cancellation or
                // disposal as well as on an empty queue.
                shouldExit = true;
            }

            if (!shouldExit)
            {
                lock (_queueLock)
                {
                    // The event can be set while the queue is empty, for example after another
                    // consumer took the last entry. In that case the event is reset and null is
                    // returned.
                    if (_itemQueue.Count > 0)
                    {
                        newItem = _itemQueue.Dequeue();
                        if (_itemQueue.Count <= 0)
                        {
                            // The event is reset only when the last entry leaves. While entries
                            // remain it stays set, so the next call returns at once.
                            _newDataEvent.Reset();
                        }
                    }
                    else
                    {
                        _newDataEvent.Reset();
                    }
                }
            }

            return newItem;
        }

        static readonly object _queueLock = new object();

        static readonly Queue<PollingRequestItem> _itemQueue = new Queue<PollingRequestItem>();

        static readonly ManualResetEventSlim _newDataEvent = new ManualResetEventSlim(false);
    }

    /// <summary>
    /// Holds one pending request: the type to poll and its ids, where null means all items of that
    /// type. Enqueue replaces ItemIds under the queue lock instead of appending to it.
    /// </summary>
    public class PollingRequestItem
    {
        public PollingRequestItem(Type itemType, string[] itemIds)
        {
            ItemType = itemType;
            ItemIds = itemIds;
        }

        public Type ItemType { get; set; }

        public string[] ItemIds { get; set; }
    }
}
