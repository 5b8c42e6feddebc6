using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Resources;
using System;
using System.Diagnostics;
using System.Runtime;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// DeferredScheduler enables users to schedule <see cref="Task"/> or callback using a dedicated thread.
    /// </summary>
    [DebuggerDisplay("RequestedCount={RequestedCount}, ActiveCount={ActiveCount}")]
    public abstract class DeferredScheduler : IDisposable
    {
        /// <summary>
        /// Max scheduled item
        /// </summary>
        // ReSharper disable once InconsistentNaming
        public static IDeferredSchedulerWorkItem MaxWorkItem
        {
            // Exposes the sentinel, which has DateTime.MaxValue as its start time and
            // uint.MaxValue as its sequence. It sorts after every item with an earlier start time,
            // so it can stand in for "nothing scheduled" without null checks.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return s_maxWorkItem; }
        }

        /// <summary>
        /// ExecuteTask callback
        /// </summary>
        private static readonly WaitCallback ExecuteTask = ExecuteTaskImpl;

        /// <summary>
        /// Handles ITaskHandler calls
        /// </summary>
        /// <param name="state"></param>
        private static void ExecuteTaskImpl(object state)
        {
            ((ITaskHandler)state).Execute();
        }

        /// <summary>
        /// This is to handle the <see cref="CancellationToken.Register(Action{object},object,bool)"/> callback.
        /// State is the WorkItem
        /// </summary>
        private readonly Action<object> Cancel;

        /// <summary>
        /// Max time that the worker will sleep between items
        /// </summary>
        /// <remarks>Max value for 32 bit</remarks>
        internal static readonly TimeSpan MaxSleep = TimeSpan.FromMilliseconds(int.MaxValue);

        /// <summary>
        /// This is used to check if the worker should sleep or invoke the request.
        /// Items due within this threshold are invoked, otherwise the worker sleeps the required amount.
        /// </summary>
        private static readonly TimeSpan Threshold = TimeSpan.FromMilliseconds(1);

        /// <summary>
        /// Provides unique sequenceNumber which gets incremented on every Schedule call.
        /// </summary>
        private int m_sequence;

        /// <summary>
        /// Lazily created task scheduler associated with this DeferredScheduler.
        /// </summary>
        private TaskScheduler m_taskScheduler;

        /// <summary>
        /// This is maxWorkItem sentinel so we don't have to check against nulls.
        /// </summary>
        private static readonly WorkItem s_maxWorkItem = new WorkItem(DateTime.MaxValue, uint.MaxValue, null, "MaxWorkItem");

        /// <summary>
        /// Holds the SortedSet of <see cref="WorkItem"/>.
        /// Sorted by StartTime and Sequence
        /// </summary>
        private readonly SortedSet<WorkItem> m_sortedWorkItems = new SortedSet<WorkItem>(WorkItem.Comparer);

        /// <summary>
        /// This is to make sure new caller doesn't invalidate earliest workItem.
        /// Should be always set to valid/maxValue workItem from the m_sortedWorkItemsList.
        /// </summary>
        private WorkItem m_earliestWorkItem = s_maxWorkItem;

        /// <summary>
        /// Provides a queue to stores requests/WorkItem while the deferredScheduler is inside a critical section
        /// Once the critical section is completed the requests will be drained from the queue and added to the respective data structures
        /// </summary>
        private readonly ConcurrentQueue<WorkItem> m_requestsQueue = new ConcurrentQueue<WorkItem>();

        /// <summary>
        /// Used for synchronization
        /// </summary>
        internal readonly object m_sync = new object();

        /// <summary>
        /// Instantiates a <see cref="DeferredScheduler"/> object.
        /// </summary>
        protected DeferredScheduler()
        {
            // Created once per instance and passed to every CancellationToken.Register call, so
            // registering allocates no new delegate. It is an instance delegate because CancelImpl
            // calls this scheduler's Enqueue.
            Cancel = CancelImpl;
        }

        /// <summary>
        /// Schedules a callback to be fired at <paramref name="utcDateTime" />.
        /// Fires callback asynchronously after passing <paramref name="utcDateTime"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="utcDateTime">The fire time.</param>
        /// <param name="callback">The WaitCallback to execute.</param>
        /// <returns>
        /// A handle to the scheduled work item.
        /// It can be used to cancel the work item.        
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IDeferredSchedulerWorkItem ScheduleAt(DateTime utcDateTime, WaitCallback callback)
        {
            // A null callback is rejected because a null m_callBack is how the scheduler marks an
            // item as cancelled.
            if (callback == null)
                throw new ArgumentNullException(nameof(callback), MainResources.DeferredScheduler_Exception_CallbackNull);

            // Interlocked.Increment gives each call a distinct number even across threads. The int
            // wraps after int.MaxValue, and the uint cast keeps the values ordered past that
            // point: int.MinValue becomes 2147483648. The counter yields 0 again only after 2^32
            // calls; the WorkItem constructor handles that value.
            var workItem = new WorkItem(utcDateTime, (uint)Interlocked.Increment(ref m_sequence), callback);

            Enqueue(workItem);

            return workItem;
        }

        /// <summary>
        ///  Schedules a callback to be fired at <paramref name="utcDateTime" />.
        /// Fires callback asynchronously after passing <paramref name="utcDateTime"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="utcDateTime">The fire time.</param>
        /// <param name="callback">The WaitCallback to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// A handle to the scheduled work item.
        /// It can be used to cancel the work item.        
        /// </returns>

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IDeferredSchedulerWorkItem ScheduleAt(DateTime utcDateTime, WaitCallback callback, object arguments)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback), MainResources.DeferredScheduler_Exception_CallbackNull);

            // arguments is stored as m_args and is the state the callback receives when it runs.
            var workItem = new WorkItem(utcDateTime, (uint)Interlocked.Increment(ref m_sequence), callback, arguments);

            Enqueue(workItem);

            return workItem;
        }

        /// <summary>
        ///  Schedules a callback to be fired after <paramref name="timeSpan" />.
        /// Fires callback asynchronously after passing DateTime.UtcNow + <paramref name="timeSpan"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="timeSpan">The time after which the callback will be fired.</param>
        /// <param name="callback">The WaitCallback to execute.</param>
        /// <returns>
        /// A handle to the scheduled work item.
        /// It can be used to cancel the work item.        
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IDeferredSchedulerWorkItem ScheduleIn(TimeSpan timeSpan, WaitCallback callback)
        {
            // DateTime.UtcNow + timeSpan throws ArgumentOutOfRangeException if the sum passes
            // DateTime.MaxValue. A negative span gives a time in the past, which InvokeDueItems
            // treats as already due.
            return ScheduleAt(DateTime.UtcNow + timeSpan, callback);
        }

        /// <summary>
        /// Schedules a callback to be fired after <paramref name="timeSpan" />.
        /// Fires callback asynchronously after passing DateTime.UtcNow + <paramref name="timeSpan"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="timeSpan">The time after which the callback will be fired.</param>
        /// <param name="callback">The WaitCallback to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// A handle to the scheduled work item.
        /// It can be used to cancel the work item.        
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IDeferredSchedulerWorkItem ScheduleIn(TimeSpan timeSpan, WaitCallback callback, object arguments)
        {
            return ScheduleAt(DateTime.UtcNow + timeSpan, callback, arguments);
        }

        /// <summary>
        /// Attempts to cancel the scheduled work item.
        /// </summary>
        /// <param name="iWorkItem">
        /// The <see cref="IDeferredSchedulerWorkItem"/> to cancel.
        /// This parameter can be null.
        /// </param>
        /// <returns>
        /// true if the work item was successfully cancelled; otherwise, false. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryCancel(IDeferredSchedulerWorkItem iWorkItem)
        {
            if (iWorkItem == null)
                return false;

            // The handle must be a WorkItem created by a DeferredScheduler. Any other
            // IDeferredSchedulerWorkItem implementation fails this cast with InvalidCastException.
            return TryCancel((WorkItem)iWorkItem);
        }

        /// <summary>
        /// Schedules a <paramref name="action"/> to be executed at <paramref name="utcDateTime" />.
        /// Queues <paramref name="action"/> for execution asynchronously after passing <paramref name="utcDateTime"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="utcDateTime">The fire time.</param>
        /// <param name="action">The action to execute.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskAt(DateTime utcDateTime, Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action), MainResources.DeferredScheduler_Exception_ActionNull);

            // The callback and handler are set after construction because the handler needs the
            // completion source, and the completion source needs the item as its state.
            var workItem = new WorkItem(utcDateTime, (uint)Interlocked.Increment(ref m_sequence));
            // The work item becomes the task's AsyncState. TryCancel(Task) reads it back from
            // there to find the item to cancel.
            var tcs = new TaskCompletionSource<object>(workItem);

            // ExecuteTask is a cached static delegate, and the handler carries the user delegate
            // and the completion source as its state. No closure or delegate is allocated per
            // call.
            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandler(action, tcs);

            Enqueue(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Schedules a <paramref name="action"/> to be executed at <paramref name="utcDateTime" />.
        /// Queues <paramref name="action"/> for execution asynchronously after passing <paramref name="utcDateTime"/> ± 16 milliseconds.
        /// If cancellation is requested before executing the action then 
        /// the returned future will get canceled.
        /// </summary>
        /// <param name="utcDateTime">The fire time.</param>
        /// <param name="action">The action to execute.</param>
        /// <param name="cancellationToken">Signals if work item should be canceled.</param>
        /// <returns>
        /// An awaitable object.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskAt(DateTime utcDateTime, Action action, CancellationToken cancellationToken)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action), MainResources.DeferredScheduler_Exception_ActionNull);

            var workItem = new WorkItem(utcDateTime, (uint)Interlocked.Increment(ref m_sequence));
            var tcs = new TaskCompletionSource<object>(workItem);

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandler(action, tcs);

            // Registered before Enqueue. If the token is already cancelled, Register runs
            // CancelImpl synchronously, so the callback is cleared before the item is first queued
            // and the worker never adds it to the set. useSynchronizationContext is false, so the
            // callback runs on the thread that cancels the token.
            RegisterCancel(tcs.Task, workItem, cancellationToken);

            Enqueue(workItem);


            return tcs.Task;
        }

        /// <summary>
        /// Schedules a <paramref name="action"/> to be executed at <paramref name="utcDateTime" />.
        /// Queues <paramref name="action"/> for execution asynchronously after passing <paramref name="utcDateTime"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="utcDateTime">The fire time.</param>
        /// <param name="action">The action to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskAt(DateTime utcDateTime, Action<object> action, object arguments)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action), MainResources.DeferredScheduler_Exception_ActionNull);

            var workItem = new WorkItem(utcDateTime, (uint)Interlocked.Increment(ref m_sequence));
            var tcs = new TaskCompletionSource<object>(workItem);

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandlerWithArgs(action, arguments, tcs);

            Enqueue(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Schedules a <paramref name="action"/> to be executed at <paramref name="utcDateTime" />.
        /// Queues <paramref name="action"/> for execution asynchronously after passing <paramref name="utcDateTime"/> ± 16 milliseconds.
        /// If cancellation is requested before executing the action then the returned future will get canceled.
        /// </summary>
        /// <param name="utcDateTime">The fire time.</param>
        /// <param name="action">The action to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskAt(DateTime utcDateTime, Action<object> action, object arguments, CancellationToken cancellationToken)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action), MainResources.DeferredScheduler_Exception_ActionNull);

            var workItem = new WorkItem(utcDateTime, (uint)Interlocked.Increment(ref m_sequence));
            var tcs = new TaskCompletionSource<object>(workItem);

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandlerWithArgs(action, arguments, tcs);

            // Registered before Enqueue for the same reason as in the other overloads: an
            // already-cancelled token clears the callback before the item is first queued.
            RegisterCancel(tcs.Task, workItem, cancellationToken);

            Enqueue(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Schedules a <paramref name="action"/> to be executed in <paramref name="timeSpan" />.
        /// Queues <paramref name="action"/> for execution asynchronously after passing DateTime.UtcNow + <paramref name="timeSpan"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="timeSpan">The time after which the action will be executed.</param>
        /// <param name="action">The action to execute.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskIn(TimeSpan timeSpan, Action action)
        {
            return ScheduleTaskAt(DateTime.UtcNow + timeSpan, action);
        }

        /// <summary>
        /// Schedules a <paramref name="action"/> to be executed in <paramref name="timeSpan" />.
        /// Queues <paramref name="action"/> for execution asynchronously after passing DateTime.UtcNow + <paramref name="timeSpan"/> ± 16 milliseconds.
        /// If cancellation is requested before executing the action then 
        /// the returned future will get canceled.
        /// </summary>
        /// <param name="timeSpan">The time after which the action will be executed.</param>
        /// <param name="action">The action to execute.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskIn(TimeSpan timeSpan, Action action, CancellationToken cancellationToken)
        {
            return ScheduleTaskAt(DateTime.UtcNow + timeSpan, action, cancellationToken);
        }

        /// <summary>
        /// Schedules a <paramref name="action"/> to be executed in <paramref name="timeSpan" />.
        /// Queues <paramref name="action"/> for execution asynchronously after passing DateTime.UtcNow + <paramref name="timeSpan"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="timeSpan">The time after which the action will be executed.</param>
        /// <param name="action">The action to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskIn(TimeSpan timeSpan, Action<object> action, object arguments)
        {
            return ScheduleTaskAt(DateTime.UtcNow + timeSpan, action, arguments);
        }

        /// <summary>
        /// Schedules a <paramref name="action"/> to be executed in <paramref name="timeSpan" />.
        /// Queues <paramref name="action"/> for execution asynchronously after passing DateTime.UtcNow + <paramref name="timeSpan"/> ± 16 milliseconds.
        /// If cancellation is requested before executing the action then 
        /// the returned future will get canceled.
        /// </summary>
        /// <param name="timeSpan">The time after which the action will be executed.</param>
        /// <param name="action">The action to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskIn(TimeSpan timeSpan, Action<object> action, object arguments, CancellationToken cancellationToken)
        {
            return ScheduleTaskAt(DateTime.UtcNow + timeSpan, action, arguments, cancellationToken);
        }

        /// <summary>
        /// Schedules a <paramref name="function"/> to be executed at <paramref name="utcDateTime" />.
        /// Queues <paramref name="function"/> for execution asynchronously after passing <paramref name="utcDateTime"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="utcDateTime">The fire time.</param>
        /// <param name="function">The function to execute.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskAt<TResult>(DateTime utcDateTime, Func<TResult> function)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function), MainResources.DeferredScheduler_Exception_FunctionNull);

            var workItem = new WorkItem(utcDateTime, (uint)Interlocked.Increment(ref m_sequence));
            var tcs = new TaskCompletionSource<TResult>(workItem);

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandler<TResult>(function, tcs);

            Enqueue(workItem);

            // The value returned is the completion source's Task<TResult>, so callers can reach
            // the result by casting.
            return tcs.Task;
        }

        /// <summary>
        /// Schedules a <paramref name="function"/> to be executed at <paramref name="utcDateTime" />.
        /// Queues <paramref name="function"/> for execution asynchronously after passing <paramref name="utcDateTime"/> ± 16 milliseconds.
        /// If cancellation is requested before executing the function then 
        /// the returned future will get canceled.
        /// </summary>
        /// <param name="utcDateTime">The fire time.</param>
        /// <param name="function">The function to execute.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskAt<TResult>(DateTime utcDateTime, Func<TResult> function, CancellationToken cancellationToken)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function), MainResources.DeferredScheduler_Exception_FunctionNull);

            var workItem = new WorkItem(utcDateTime, (uint)Interlocked.Increment(ref m_sequence));
            var tcs = new TaskCompletionSource<TResult>(workItem);

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandler<TResult>(function, tcs);

            // Registered before Enqueue, so an already-cancelled token clears the callback before
            // the item is first queued.
            RegisterCancel(tcs.Task, workItem, cancellationToken);

            Enqueue(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Schedules a <paramref name="function"/> to be executed at <paramref name="utcDateTime" />.
        /// Queues <paramref name="function"/> for execution asynchronously after passing <paramref name="utcDateTime"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="utcDateTime">The fire time.</param>
        /// <param name="function">The function to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskAt<TResult>(DateTime utcDateTime, Func<object, TResult> function, object arguments)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function), MainResources.DeferredScheduler_Exception_FunctionNull);

            var workItem = new WorkItem(utcDateTime, (uint)Interlocked.Increment(ref m_sequence));
            var tcs = new TaskCompletionSource<TResult>(workItem);

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandlerWithArgs<TResult>(function, arguments, tcs);

            Enqueue(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Schedules a <paramref name="function"/> to be executed at <paramref name="utcDateTime" />.
        /// Queues <paramref name="function"/> for execution asynchronously after passing <paramref name="utcDateTime"/> ± 16 milliseconds.
        /// If cancellation is requested before executing the function then 
        /// the returned future will get canceled.
        /// </summary>
        /// <param name="utcDateTime">The fire time.</param>
        /// <param name="function">The function to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskAt<TResult>(DateTime utcDateTime, Func<object, TResult> function, object arguments,
            CancellationToken cancellationToken)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function), MainResources.DeferredScheduler_Exception_FunctionNull);

            var workItem = new WorkItem(utcDateTime, (uint)Interlocked.Increment(ref m_sequence));
            var tcs = new TaskCompletionSource<TResult>(workItem);

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandlerWithArgs<TResult>(function, arguments, tcs);

            // Registered before Enqueue, so an already-cancelled token clears the callback before
            // the item is first queued.
            RegisterCancel(tcs.Task, workItem, cancellationToken);

            Enqueue(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Schedules a <paramref name="function"/> to be executed at <paramref name="timeSpan" />.
        /// Queues <paramref name="function"/> for execution asynchronously after passing DateTime.UtcNow + <paramref name="timeSpan"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="timeSpan">The time after which the function will be executed.</param>
        /// <param name="function">The function to execute.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskIn<TResult>(TimeSpan timeSpan, Func<TResult> function)
        {
            return ScheduleTaskAt(DateTime.UtcNow + timeSpan, function);
        }

        /// <summary>
        /// Schedules a <paramref name="function"/> to be executed at <paramref name="timeSpan" />.
        /// Queues <paramref name="function"/> for execution asynchronously after passing DateTime.UtcNow + <paramref name="timeSpan"/> ± 16 milliseconds.
        /// If cancellation is requested before executing the function then 
        /// the returned future will get canceled.
        /// </summary>
        /// <param name="timeSpan">The time after which the function will be executed.</param>
        /// <param name="function">The function to execute.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskIn<TResult>(TimeSpan timeSpan, Func<TResult> function, CancellationToken cancellationToken)
        {
            return ScheduleTaskAt(DateTime.UtcNow + timeSpan, function, cancellationToken);
        }

        /// <summary>
        /// Schedules a <paramref name="function"/> to be executed at <paramref name="timeSpan" />.
        /// Queues <paramref name="function"/> for execution asynchronously after passing DateTime.UtcNow + <paramref name="timeSpan"/> ± 16 milliseconds.
        /// </summary>
        /// <param name="timeSpan">The time after which the function will be executed.</param>
        /// <param name="function">The function to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskIn<TResult>(TimeSpan timeSpan, Func<object, TResult> function, object arguments)
        {
            return ScheduleTaskAt(DateTime.UtcNow + timeSpan, function, arguments);
        }

        /// <summary>
        /// Schedules a <paramref name="function"/> to be executed at <paramref name="timeSpan" />.
        /// Queues <paramref name="function"/> for execution asynchronously after passing DateTime.UtcNow + <paramref name="timeSpan"/> ± 16 milliseconds.
        /// If cancellation is requested before executing the function then 
        /// the returned future will get canceled.
        /// </summary>
        /// <param name="timeSpan">The time after which the function will be executed.</param>
        /// <param name="function">The function to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task ScheduleTaskIn<TResult>(TimeSpan timeSpan, Func<object, TResult> function, object arguments, CancellationToken cancellationToken)
        {
            return ScheduleTaskAt(DateTime.UtcNow + timeSpan, function, arguments, cancellationToken);
        }

        /// <summary>
        /// Creates a task that will complete after the specified <paramref name="timeSpan"/>
        /// Resulting task will complete once the <paramref name="timeSpan"/> is passed.
        /// </summary>
        /// <param name="timeSpan">The time span.</param>
        /// <returns>
        /// An awaitable object.  On completion a null value would be returned.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task Delay(TimeSpan timeSpan)
        {
            // A zero or negative span gives a due time that is now or already past, so
            // InvokeDueItems treats the delay as due straight away.
            var workItem = new WorkItem(DateTime.UtcNow + timeSpan, (uint)Interlocked.Increment(ref m_sequence));
            var tcs = new TaskCompletionSource<object>(workItem);

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new DelayTaskHandler(tcs);

            Enqueue(workItem);

            return tcs.Task;
        }
        /// <summary>
        /// Creates a task that will complete after the specified <paramref name="timeSpan"/>
        /// Resulting task will complete once the <paramref name="timeSpan"/> is passed or the cancellation is requested.
        /// </summary>
        /// <param name="timeSpan">The time span.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. On completion a null value would be returned.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task Delay(TimeSpan timeSpan, CancellationToken cancellationToken)
        {
            var workItem = new WorkItem(DateTime.UtcNow + timeSpan, (uint)Interlocked.Increment(ref m_sequence));
            var tcs = new TaskCompletionSource<object>(workItem);

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new DelayTaskHandler(tcs);

            // Registered before Enqueue, so a token that is already cancelled keeps the delay out
            // of the sorted set.
            RegisterCancel(tcs.Task, workItem, cancellationToken);

            Enqueue(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Attempts to cancel the scheduled work item.
        /// </summary>
        /// <param name="task">
        /// A <see cref="Task"/> returned from the schedule task methods to cancel.
        /// This parameter can be null.
        /// </param>
        /// <remarks>
        /// Would successfully cancel only if the work item has not started.
        /// </remarks>
        /// <returns>
        /// true if the work item was successfully cancelled; otherwise, false. 
        /// </returns>
        public bool TryCancel(Task task)
        {
            if (task == null)
                return false;

            WorkItem workItem;
            try
            {
                // AsyncState holds the WorkItem for tasks from ScheduleTaskAt, ScheduleTaskIn and
                // Delay. Any other non-null state fails the cast and is reported as an
                // ArgumentException on task, with the cast exception as the inner exception.
                workItem = (WorkItem)task.AsyncState;
            }
            catch (InvalidCastException ex)
            {
                throw new ArgumentException(MainResources.DeferredScheduler_Exception_TaskIsNotCancelable, nameof(task), ex);
            }

            return TryCancel(workItem);
        }

        /// <summary>
        /// Starts a new task to be executed immediately.
        /// Queues <paramref name="action"/> for execution asynchronously.
        /// NOTE: Method doesn't guarantee IsCompleted flag for the dependent/returned task to be false when call returns.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task StartNewTask(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action), MainResources.DeferredScheduler_Exception_ActionNull);

            // This item bypasses m_requestsQueue and the sorted set and goes straight to
            // InvokeWorkItem, so its start time (DateTime.MinValue) and sequence (0) play no part.
            // The completion source is created without state, so the returned task's AsyncState is
            // null.
            var workItem = new WorkItem();
            var tcs = new TaskCompletionSource<object>();

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandler(action, tcs);

            InvokeWorkItem(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Starts a new task to be executed immediately.
        /// Queues <paramref name="action"/> for execution asynchronously.
        /// NOTE: Method doesn't guarantee IsCompleted flag for the dependent/returned task to be false when call returns.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task StartNewTask(Action action, CancellationToken cancellationToken)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action), MainResources.DeferredScheduler_Exception_ActionNull);

            // The token is registered before InvokeWorkItem, so a token that is already cancelled
            // clears the callback before the item is handed off.
            var workItem = new WorkItem();
            var tcs = new TaskCompletionSource<object>();

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandler(action, tcs);

            RegisterCancel(tcs.Task, workItem, cancellationToken);

            InvokeWorkItem(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Starts a new task to be executed immediately.
        /// Queues <paramref name="action"/> for execution asynchronously.
        /// NOTE: Method doesn't guarantee IsCompleted flag for the dependent/returned task to be false when call returns.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task StartNewTask(Action<object> action, object arguments)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action), MainResources.DeferredScheduler_Exception_ActionNull);

            var workItem = new WorkItem();
            var tcs = new TaskCompletionSource<object>();

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandlerWithArgs(action, arguments, tcs);

            InvokeWorkItem(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Starts a new task to be executed immediately.
        /// Queues <paramref name="action"/> for execution asynchronously.
        /// NOTE: Method doesn't guarantee IsCompleted flag for the dependent/returned task to be false when call returns.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task StartNewTask(Action<object> action, object arguments, CancellationToken cancellationToken)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action), MainResources.DeferredScheduler_Exception_ActionNull);

            var workItem = new WorkItem();
            var tcs = new TaskCompletionSource<object>();

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandlerWithArgs(action, arguments, tcs);

            RegisterCancel(tcs.Task, workItem, cancellationToken);

            InvokeWorkItem(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Starts a new task to be executed immediately.
        /// Queues <paramref name="function"/> for execution asynchronously.
        /// NOTE: Method doesn't guarantee IsCompleted flag for the dependent/returned task to be false when call returns.
        /// </summary>
        /// <param name="function">The function to execute.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<TReturn> StartNewTask<TReturn>(Func<TReturn> function)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function), MainResources.DeferredScheduler_Exception_FunctionNull);

            var workItem = new WorkItem();
            var tcs = new TaskCompletionSource<TReturn>();

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandler<TReturn>(function, tcs);

            InvokeWorkItem(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Starts a new task to be executed immediately.
        /// Queues <paramref name="function"/> for execution asynchronously.
        /// NOTE: Method doesn't guarantee IsCompleted flag for the dependent/returned task to be false when call returns.
        /// </summary>
        /// <param name="function">The function to execute.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<TReturn> StartNewTask<TReturn>(Func<TReturn> function, CancellationToken cancellationToken)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function), MainResources.DeferredScheduler_Exception_FunctionNull);

            var workItem = new WorkItem();
            var tcs = new TaskCompletionSource<TReturn>();

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandler<TReturn>(function, tcs);

            RegisterCancel(tcs.Task, workItem, cancellationToken);

            InvokeWorkItem(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Starts a new task to be executed immediately.
        /// Queues <paramref name="function"/> for execution asynchronously.
        /// NOTE: Method doesn't guarantee IsCompleted flag for the dependent/returned task to be false when call returns.
        /// </summary>
        /// <param name="function">The function to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<TReturn> StartNewTask<TReturn>(Func<object, TReturn> function, object arguments)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function), MainResources.DeferredScheduler_Exception_FunctionNull);

            var workItem = new WorkItem();
            var tcs = new TaskCompletionSource<TReturn>();

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandlerWithArgs<TReturn>(function, arguments, tcs);

            InvokeWorkItem(workItem);

            return tcs.Task;
        }

        /// <summary>
        /// Starts a new task to be executed immediately.
        /// Queues <paramref name="function"/> for execution asynchronously.
        /// NOTE: Method doesn't guarantee IsCompleted flag for the dependent/returned task to be false when call returns.
        /// </summary>
        /// <param name="function">The function to execute.</param>
        /// <param name="arguments">State passed to the waitCallback as for execution.</param>
        /// <param name="cancellationToken">State passed to the waitCallback as for execution.</param>
        /// <returns>
        /// An awaitable object. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<TReturn> StartNewTask<TReturn>(Func<object, TReturn> function, object arguments, CancellationToken cancellationToken)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function), MainResources.DeferredScheduler_Exception_FunctionNull);

            var workItem = new WorkItem();
            var tcs = new TaskCompletionSource<TReturn>();

            workItem.m_callBack = ExecuteTask;
            workItem.m_args = new TaskHandlerWithArgs<TReturn>(function, arguments, tcs);

            RegisterCancel(tcs.Task, workItem, cancellationToken);

            InvokeWorkItem(workItem);

            return tcs.Task;
        }


        /// <summary>
        /// Attempts to cancel the scheduled work item.
        /// </summary>
        /// <param name="workItem">The <see cref="WorkItem"/> to cancel.</param>
        /// <returns>
        /// true if the work item was successfully cancelled; otherwise, false. 
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool TryCancel(WorkItem workItem)
        {
            // The plain read skips the interlocked operation when the item is already cancelled.
            // The Exchange lets only one of TryCancel and the token callback win when they race,
            // so an item is re-enqueued as a cancel request at most once. The cleared callback is
            // the mark that PrioritizeNextRequest and InvokeDueItems treat as cancelled.
            if (workItem.m_callBack != null && Interlocked.Exchange(ref workItem.m_callBack, null) != null)
            {
                // Runs before the item is queued again, so whatever Cancel does happens before the
                // worker sees the cancel request. The base WorkItem.Cancel has an empty body.
                workItem.Cancel();
                // The same WorkItem object goes through the request queue a second time, now as a
                // cancel request. The worker either removes it from the set or marks it
                // CanceledAfterRequested.
                Enqueue(workItem);
                return true;
            }

            return false;
        }

        #region TaskScheduler

        /// <summary>
        /// Gets a System.Threading.Tasks.TaskScheduler that is associated with this DeferredScheduler
        /// </summary>
        public TaskScheduler TaskScheduler
        {
            // The fast path reads the field without a lock. The slow path runs only until the
            // first scheduler has been published.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_taskScheduler ?? InternalCreateTaskScheduler(); }
        }

        /// <summary>
        /// Create the instance lazily
        /// </summary>
        private TaskScheduler InternalCreateTaskScheduler()
        {
            if (m_taskScheduler == null)
            {
                // Locks m_requestsQueue rather than m_sync, so creating the scheduler does not
                // contend with the worker, which holds m_sync while it invokes due items. Because
                // the check is repeated inside the lock, CreateTaskScheduler runs at most once per
                // instance.
                lock (m_requestsQueue)
                {
                    if (m_taskScheduler == null)
                    {
                        var temp = CreateTaskScheduler();
                        // The barrier keeps the writes made while building the scheduler from
                        // being reordered after the assignment below. A thread on the lock-free
                        // fast path in TaskScheduler therefore never sees a partly built object.
                        Thread.MemoryBarrier();
                        m_taskScheduler = temp;
                    }
                }
            }
            return m_taskScheduler;
        }

        /// <summary>
        /// Creates a <see cref="TaskScheduler"/>
        /// </summary>
        /// <remarks>
        /// From http://msdn.microsoft.com/en-us/library/system.threading.tasks.taskscheduler.aspx
        /// 
        /// NOTE: The default System.Threading.Tasks.TaskScheduler uses the .NET Framework ThreadPool to
        /// execute tasks.  Any class derived from System.Threading.Tasks.TaskScheduler and wishing
        /// to schedule tasks for execution in a custom manner will need to use a custom
        /// System.Threading.Tasks.TaskScheduler object. The scheduler task queue must implement support
        /// for both the System.Threading.Tasks.TaskScheduler.QueueTask(System.Threading.Tasks.Task) method
        /// for queuing a task and System.Threading.Tasks.TaskScheduler.GetScheduledTasks() method for
        /// debugging. The default limit on the number of tasks that will be inlined is the
        /// task scheduler thread pool size multiplied by 2. This limit can be programmatically
        /// controlled by overriding System.Threading.Tasks.TaskScheduler.MaximumConcurrencyLevel.
        /// </remarks>
        protected virtual TaskScheduler CreateTaskScheduler()
        {
            // Overrides may return a scheduler bound to this instance. The base returns the shared
            // default scheduler, which runs tasks on the thread pool.
            return TaskScheduler.Default;
        }

        #endregion

        #region Async/Core

        /// <summary>
        /// Queues the item to the deferred scheduler
        /// </summary>
        /// <param name="workItem">work item to enqueue</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void InternalEnqueue(WorkItem workItem)
        {
            // Only adds to the lock-free queue. The item reaches the sorted set when
            // PrioritizeNextRequest dequeues it.
            m_requestsQueue.Enqueue(workItem);
        }

        /// <summary>
        /// WakeUp the invoker thread
        /// </summary>
        internal abstract void WakeUpInvoker();

        /// <summary>
        /// Queues the item to the deferred scheduler
        /// </summary>
        /// <param name="workItem">work item to enqueue</param>
        internal abstract void Enqueue(WorkItem workItem);

        /// <summary>
        /// Prioritize the next requested item.
        /// </summary>
        internal bool PrioritizeNextRequest()
        {
            // Returns false only when the request queue is empty, so calling until false drains
            // every pending request.
            WorkItem nextWorkItemToProcess;
            if (!m_requestsQueue.TryDequeue(out nextWorkItemToProcess))
                return false;

            // Changes to m_sortedWorkItems, m_earliestWorkItem and the status of queued items are
            // made under m_sync, the same lock InvokeDueItems expects its caller to hold.
            lock (m_sync)
            {
                // A non-null callback marks a scheduling request. A null one marks a cancel
                // request, or a scheduling request whose item was cancelled before it was
                // dequeued. A single WorkItem can therefore be dequeued here twice.
                if (nextWorkItemToProcess.m_callBack != null)
                {
                    nextWorkItemToProcess.m_status = DeferredSchedulerWorkItemStatus.Active;
                    m_sortedWorkItems.Add(nextWorkItemToProcess);

                    // Only start times are compared. An item with the same start time as the
                    // current earliest does not wake the invoker, because the earliest is due at
                    // that same moment anyway.
                    if (nextWorkItemToProcess.m_startTime < m_earliestWorkItem.m_startTime)
                    {
                        m_earliestWorkItem = nextWorkItemToProcess;
                        // The invoker may be sleeping until the old earliest item is due. Waking
                        // it lets it compute a shorter sleep for the new head.
                        WakeUpInvoker();
                    }
                }
                else
                {
                    // Active means the item is in the set, so it must be removed, and the cached
                    // head recomputed if this item was the head. Any other status means the cancel
                    // was seen before the item reached the set. The null callback then keeps it
                    // out of the Add branch on every later dequeue, so it never enters the set.
                    if (nextWorkItemToProcess.m_status == DeferredSchedulerWorkItemStatus.Active)
                    {
                        nextWorkItemToProcess.m_status = DeferredSchedulerWorkItemStatus.CanceledAfterActive;
                        m_sortedWorkItems.Remove(nextWorkItemToProcess);
                        // The head is recomputed only if the removed item was the head. Otherwise
                        // the current head is still the earliest.
                        if (ReferenceEquals(m_earliestWorkItem, nextWorkItemToProcess))
                        {
                            //Setting the earliestWorkItem to the next item or max, eventually PrioritizationAndInvocation thread would invoke the item.
                            m_earliestWorkItem = m_sortedWorkItems.Count == 0 ? s_maxWorkItem : m_sortedWorkItems.First();
                        }
                    }
                    else//Mark it as cancelled after request for later prioritization
                        nextWorkItemToProcess.m_status = DeferredSchedulerWorkItemStatus.CanceledAfterRequested;
                }
            }

            return true;
        }

        /// <summary>
        /// Invoke the item(s) that are due
        /// </summary>
        /// <returns>Time to sleep</returns>
        internal TimeSpan InvokeDueItems()
        {
            // The caller must already hold m_sync. The loop releases and re-takes it with
            // Monitor.Exit and Monitor.Enter, and Monitor.Exit throws SynchronizationLockException
            // if the lock is not owned. The loop starts from the cached earliest item rather than
            // the set, so an empty set needs no special case. The sentinel's start time is far
            // enough ahead to end the loop.
            var dueWorkItem = m_earliestWorkItem;
            var timeToSleep = dueWorkItem.m_startTime - DateTime.UtcNow;
            // Items due within Threshold (1 ms) run now instead of the worker sleeping a
            // sub-millisecond amount. Example: a start time 0.6 ms ahead gives 0.6 ≤ 1, so it
            // runs; 5 ms ahead ends the loop and returns 5 ms. A start time in the past gives a
            // negative span and also runs.
            while (timeToSleep <= Threshold)
            {
                // A null callback means the item was cancelled after it entered the set. It is not
                // invoked, but it is still removed from the set below.
                if (dueWorkItem.m_callBack != null)
                {
                    // The status is set before the item is handed off. Anyone reading it through
                    // IDeferredSchedulerWorkItem therefore sees Invoked even if the invocation
                    // starts at once on another thread.
                    dueWorkItem.m_status = DeferredSchedulerWorkItemStatus.Invoked;
                    InvokeWorkItem(dueWorkItem);
                }
                try
                {
                    // Releases m_sync between items so PrioritizeNextRequest and
                    // GetActiveWorkItems are not held off while a long run of due items is
                    // drained. The set can change during this gap, so the next item is read from
                    // the set again afterwards rather than remembered from before.
                    Monitor.Exit(m_sync);
                }
                finally
                {
                    // Re-entered in finally so the caller still owns m_sync when this method
                    // returns, as it did on entry.
                    Monitor.Enter(m_sync);
                }

                // When one element is left, the set is cleared rather than removed from by key,
                // and the sentinel becomes the next candidate. Its DateTime.MaxValue start time
                // ends the loop.
                if (m_sortedWorkItems.Count == 1)//if events are cancelled once added to the queue.
                {
                    m_sortedWorkItems.Clear();
                    //Setting the earliestWorkItem to max for now, eventually PrioritizationAndInvocation thread would invoke the item.
                    dueWorkItem = s_maxWorkItem;
                }
                else
                {
                    m_sortedWorkItems.Remove(dueWorkItem);
                    // First() is the minimum under WorkItem.Comparer: the earliest start time, and
                    // the lowest sequence on ties.
                    dueWorkItem = m_sortedWorkItems.First();
                }

                timeToSleep = dueWorkItem.m_startTime - DateTime.UtcNow;
                // Kept in step with the loop so PrioritizeNextRequest compares new arrivals
                // against the item actually due next, and wakes the invoker only when an arrival
                // is earlier.
                m_earliestWorkItem = dueWorkItem;
            }

            // For the sentinel, DateTime.MaxValue minus now is thousands of years. Capping at
            // MaxSleep keeps the result within the Int32 millisecond range that thread waits
            // accept. Example: an empty set returns int.MaxValue ms, about 24 days 20 hours.
            if (timeToSleep > MaxSleep)
                timeToSleep = MaxSleep;

            return timeToSleep;
        }

        /// <summary>
        /// Invokes the work item
        /// </summary>
        /// <param name="workItem"></param>
        internal abstract void InvokeWorkItem(WorkItem workItem);

        /// <summary>
        /// Handles the cancellation token callback for a work item.
        /// </summary>
        /// <param name="state">The work item to cancel</param>
        private void CancelImpl(object state)
        {
            var workItem = (WorkItem)state;

            // Same race guard as TryCancel(WorkItem): only the caller that actually clears the
            // callback enqueues the cancel request, so a token firing after TryCancel adds
            // nothing.
            if (workItem.m_callBack != null && Interlocked.Exchange(ref workItem.m_callBack, null) != null)
            {
                CancelWorkItem(workItem);
                Enqueue(workItem);
            }
        }

        /// <summary>
        /// Cancels the task behind a work item, if it has one.
        /// </summary>
        private static void CancelWorkItem(WorkItem workItem)
        {
            var handler = workItem.m_args as ITaskHandler;
            if (handler != null)
                handler.Cancel();
            else
                workItem.Cancel();
        }

        /// <summary>
        /// Registers the token callback and releases the registration once the task completes.
        /// </summary>
        private void RegisterCancel(Task task, WorkItem workItem, CancellationToken cancellationToken)
        {
            var registration = cancellationToken.Register(Cancel, workItem, false);
            task.ContinueWith(t => registration.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        #endregion

        #region classes

        /// <summary>
        /// Holds Task related properties.
        /// This is to avoid allocating closure/delegate on each task creation call.
        /// </summary>
        private interface ITaskHandler
        {
            void Execute();

            void Cancel();
        }

        /// <summary>
        /// Task handler.
        /// Can schedule callback with no return value and no parameter.
        /// </summary>
        private sealed class TaskHandler : ITaskHandler
        {
            public readonly Action Action;
            public readonly TaskCompletionSource<object> Tcs;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public TaskHandler(Action action, TaskCompletionSource<object> tcs)
            {
                Action = action;
                Tcs = tcs;
            }

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Task handler")]
            public void Execute()
            {
                try
                {
                    // The task completes only after the action returns. An exception from the
                    // action faults the task instead of escaping to the thread running the item.
                    Action();
                    Tcs.TrySetResult(null);
                }
                catch (Exception e)
                {
                    Tcs.TrySetException(e);
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Cancel()
            {
                Tcs.TrySetCanceled();
            }
        }

        /// <summary>
        /// Task handler.
        /// Can schedule callback with no return value and takes parameter.
        /// </summary>
        private sealed class TaskHandlerWithArgs : ITaskHandler
        {
            public readonly Action<object> Action;
            public readonly object Arguments;
            public readonly TaskCompletionSource<object> Tcs;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public TaskHandlerWithArgs(Action<object> action, object arguments, TaskCompletionSource<object> tcs)
            {
                Action = action;
                Arguments = arguments;
                Tcs = tcs;
            }

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Task handler")]
            public void Execute()
            {
                try
                {
                    // The stored arguments are passed through unchanged. As with the plain
                    // handler, an exception faults the task instead of escaping.
                    Action(Arguments);
                    Tcs.TrySetResult(null);
                }
                catch (Exception e)
                {
                    Tcs.TrySetException(e);
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Cancel()
            {
                Tcs.TrySetCanceled();
            }
        }

        /// <summary>
        /// Task handler.
        /// Can schedule callback with return value and no parameter.
        /// </summary>
        private sealed class TaskHandler<TResult> : ITaskHandler
        {
            public readonly Func<TResult> Function;
            public readonly TaskCompletionSource<TResult> Tcs;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public TaskHandler(Func<TResult> function, TaskCompletionSource<TResult> tcs)
            {
                Function = function;
                Tcs = tcs;
            }

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Task handler")]
            public void Execute()
            {
                try
                {
                    // The task's result is the function's return value. An exception from the
                    // function faults the task instead of escaping.
                    Tcs.TrySetResult(Function());
                }
                catch (Exception e)
                {
                    Tcs.TrySetException(e);
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Cancel()
            {
                Tcs.TrySetCanceled();
            }
        }

        /// <summary>
        /// Task handler.
        /// Can schedule callback with return value and takes parameter.
        /// </summary>
        private sealed class TaskHandlerWithArgs<TResult> : ITaskHandler
        {
            public readonly Func<object, TResult> Function;
            public readonly object Arguments;
            public readonly TaskCompletionSource<TResult> Tcs;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public TaskHandlerWithArgs(Func<object, TResult> function, object arguments, TaskCompletionSource<TResult> tcs)
            {
                Function = function;
                Arguments = arguments;
                Tcs = tcs;
            }

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Task handler")]
            public void Execute()
            {
                try
                {
                    // The stored arguments go to the function, and its return value becomes the
                    // task's result.
                    Tcs.TrySetResult(Function(Arguments));
                }
                catch (Exception e)
                {
                    Tcs.TrySetException(e);
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Cancel()
            {
                Tcs.TrySetCanceled();
            }
        }

        /// <summary>
        /// Task handler.
        /// Handler for delay tasks with no parameters.
        /// </summary>
        private sealed class DelayTaskHandler : ITaskHandler
        {
            public readonly TaskCompletionSource<object> Tcs;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public DelayTaskHandler(TaskCompletionSource<object> tcs)
            {
                Tcs = tcs;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Execute()
            {
                // A delay runs no user code, so reaching its due time just completes the task with
                // null.
                Tcs.TrySetResult(null);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Cancel()
            {
                Tcs.TrySetCanceled();
            }
        }

        /// <summary>
        /// Task WorkItem.
        /// Overridden class for task work items to keep the work item class smaller.  Operations are only virtual functions on task WorkItems.
        /// This class is only used for internal rare cancellation cases.
        /// </summary>
        internal class TaskWorkItem : WorkItem
        {
            /// <summary>
            /// Cancel the task handler.
            /// </summary>
            public override void Cancel()
            {
                ((ITaskHandler)m_args).Cancel();
            }

        }

        /// <summary>
        /// Work item class which holds all the details related to the deferred work item.
        /// </summary>
        [DebuggerDisplay("StartTime={m_startTime}, Sequence={m_sequence}, Status={m_status}, Args={m_args}")]
        internal class WorkItem : IDeferredSchedulerWorkItem, IEquatable<WorkItem>, IComparable<WorkItem>
        {
            /// <summary>
            /// Comparer for sorting WorkItems
            /// </summary>
            public static readonly IComparer<WorkItem> Comparer = new WorkItemComparer();

            /// <summary>
            /// Helper comparer
            /// </summary>
            private sealed class WorkItemComparer : IComparer<WorkItem>
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                public int Compare(WorkItem x, WorkItem y)
                {
                    // Null operands are rejected here, so the <, >, <= and >= operators and
                    // CompareTo all throw ArgumentNullException for null.
                    if (ReferenceEquals(x, null))
                        throw new ArgumentNullException(nameof(x));
                    if (ReferenceEquals(y, null))
                        throw new ArgumentNullException(nameof(y));

                    // Ordering by start time, then sequence, makes items with the same time run in
                    // scheduling order. Two items compare as 0 only when both fields match, and
                    // SortedSet treats a 0 result as a duplicate that Add ignores. Example: two
                    // items at 10:00 with sequences 7 and 8 sort 7 first.
                    var result = DateTime.Compare(x.m_startTime, y.m_startTime);

                    if (result != 0)
                        return result;
                    if (x.m_sequence > y.m_sequence)
                        return 1;
                    if (x.m_sequence < y.m_sequence)
                        return -1;
                    return 0;
                }
            }

            #region < operators >

            /// <summary>
            /// Determines whether the specified left is less.
            /// </summary>
            /// <param name="left">The left.</param>
            /// <param name="right">The right.</param>
            /// <returns>
            /// <c>true</c> if the specified left is less; otherwise, <c>false</c>.
            /// </returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool operator <(WorkItem left, WorkItem right)
            {
                return Comparer.Compare(left, right) < 0;
            }

            /// <summary>
            /// Determines whether the specified left is greater.
            /// </summary>
            /// <param name="left">The left.</param>
            /// <param name="right">The right.</param>
            /// <returns>
            /// <c>true</c> if the specified left is greater; otherwise, <c>false</c>.
            /// </returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool operator >(WorkItem left, WorkItem right)
            {
                return Comparer.Compare(left, right) > 0;
            }

            /// <summary>
            /// Determines whether the specified left is less or equal.
            /// </summary>
            /// <param name="left">The left.</param>
            /// <param name="right">The right.</param>
            /// <returns>
            /// <c>true</c> if the specified left is less or equal; otherwise, <c>false</c>.
            /// </returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool operator <=(WorkItem left, WorkItem right)
            {
                return Comparer.Compare(left, right) <= 0;
            }

            /// <summary>
            /// Determines whether the specified left is greater or equal.
            /// </summary>
            /// <param name="left">The left.</param>
            /// <param name="right">The right.</param>
            /// <returns>
            /// <c>true</c> if the specified left is greater or equal; otherwise, <c>false</c>.
            /// </returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool operator >=(WorkItem left, WorkItem right)
            {
                return Comparer.Compare(left, right) >= 0;
            }

            #endregion

            #region < IComparable<WorkItem> members >

            /// <summary>
            /// CompareTo implementation
            /// </summary>
            /// <param name="other">The other workItem</param>
            /// <returns>comparison result</returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public int CompareTo(WorkItem other)
            {
                return Comparer.Compare(this, other);
            }

            #endregion

            #region < WorkItem >

            /// <summary>
            /// Instantiates a <see cref="WorkItem"/> class.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public WorkItem()
            {
            }

            /// <summary>
            /// Instantiates a <see cref="WorkItem"/> class.
            /// </summary>
            /// <param name="utcDateTime">The utc fire time as <see cref="DateTime"/>.</param>
            /// <param name="sequence">The sequence for the WorkItem.</param>
            /// <remarks>
            /// If startDateTime is less than or equal to DateTime.UtcNow the callback will be invoked immediately.
            /// </remarks>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public WorkItem(DateTime utcDateTime, uint sequence)
            {
                //to keep the sort order in both SortedSet and thread. 
                m_startTime = sequence == 0 ? utcDateTime.AddTicks(1) : utcDateTime;
                // The line above moves a sequence-0 item one tick later. Example: a start time of
                // 12:00:00.0000000 with sequence 0 is stored as 12:00:00.0000001. The
                // parameterless constructor also leaves sequence 0 but does not apply this shift.
                m_sequence = sequence;
            }

            /// <summary>
            /// Instantiates a <see cref="WorkItem"/> class.
            /// </summary>
            /// <param name="utcDateTime">The start time as <see cref="DateTime"/>.</param>
            /// <param name="sequence">The sequence for the WorkItem.</param>
            /// <param name="callback">The callback to execute.</param>
            /// <remarks>
            /// If startDateTime is less than or equal to DateTime.UtcNow the callback will be invoked immediately.
            /// </remarks>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public WorkItem(DateTime utcDateTime, uint sequence, WaitCallback callback)
            {
                //to keep the sort order in both SortedSet and thread. 
                m_startTime = sequence == 0 ? utcDateTime.AddTicks(1) : utcDateTime;
                m_sequence = sequence;
                m_callBack = callback;
            }

            /// <summary>
            /// Instantiates a <see cref="WorkItem"/> class.
            /// </summary>
            /// <param name="utcDateTime">The utc fire time as <see cref="DateTime"/>.</param>
            /// <param name="sequence">The sequence for the WorkItem.</param>
            /// <param name="callback">The callback to execute.</param>
            /// <param name="arguments">The state to passed as argument when the callback gets executed.</param>
            /// <remarks>
            /// If startDateTime is less than or equal to DateTime.UtcNow the callback will be invoked immediately.
            /// </remarks>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public WorkItem(DateTime utcDateTime, uint sequence, WaitCallback callback, object arguments)
            {
                //to keep the sort order in both SortedSet and thread. 
                m_startTime = sequence == 0 ? utcDateTime.AddTicks(1) : utcDateTime;
                m_sequence = sequence;
                m_callBack = callback;
                m_args = arguments;
            }
            #endregion

            /// <summary>
            /// StartTime for the work item
            /// </summary>
            internal readonly DateTime m_startTime;

            /// <summary>
            /// sequence to sort the items
            /// </summary>
            private readonly uint m_sequence;

            /// <summary>
            /// status of the work item
            /// </summary>
            internal DeferredSchedulerWorkItemStatus m_status;

            /// <summary>
            /// Callback to be invoked
            /// </summary>
            internal WaitCallback m_callBack;

            /// <summary>
            /// Argument which should be passed
            /// </summary>
            internal object m_args;

            #region < IDeferredSchedulerWorkItem Members >

            /// <summary>
            /// StartTime of the work item
            /// </summary>
            DateTime IDeferredSchedulerWorkItem.StartTime
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return m_startTime; }
            }

            /// <summary>
            /// Callback
            /// </summary>
            WaitCallback IDeferredSchedulerWorkItem.CallBack
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return m_callBack; }
            }

            /// <summary>
            /// Args to be passed
            /// </summary>
            object IDeferredSchedulerWorkItem.Args
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return m_args; }
            }

            /// <summary>
            /// Status of the work item
            /// </summary>
            DeferredSchedulerWorkItemStatus IDeferredSchedulerWorkItem.Status
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return m_status; }
            }

            #endregion

            #region < Equality and Comparison >

            /// <summary>
            /// equality operator
            /// </summary>
            /// <param name="left">The left.</param>
            /// <param name="right">The right.</param>
            /// <returns>
            /// <c>true</c> if the specified left is equal; otherwise, <c>false</c>.
            /// </returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool operator ==(WorkItem left, WorkItem right)
            {
                return Equals(left, right);
            }

            /// <summary>
            /// Determines whether the specified left is not equal.
            /// </summary>
            /// <param name="left">The left.</param>
            /// <param name="right">The right.</param>
            /// <returns>
            /// <c>true</c> if the specified left is not eqaul; otherwise, <c>false</c>.
            /// </returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool operator !=(WorkItem left, WorkItem right)
            {
                return !Equals(left, right);
            }

            /// <summary>
            /// Indicates whether the current object is equal to another object of the same type.
            /// </summary>
            /// <value>
            /// true if the current object is equal to the other parameter; otherwise, false.
            /// </value>
            /// <param name="other">An object to compare with this object.</param>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool Equals(WorkItem other)
            {
                return Equals(this, other);
            }

            /// <summary>
            /// Indicator whether the specified objects are equal.
            /// </summary>
            /// <param name="left">The left.</param>
            /// <param name="right">The right.</param>
            /// <returns>
            /// A value indicating whether the specified objects are equal.
            /// </returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool Equals(WorkItem left, WorkItem right)
            {
                // Equality uses the same two fields as the comparer, so Equals agrees with Compare
                // returning 0 and with GetHashCode. References are not compared: two distinct
                // objects with the same start time and sequence are equal.
                return left.m_startTime == right.m_startTime && left.m_sequence == right.m_sequence;
            }

            /// <summary>
            /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
            /// Would be called only if object is not null
            /// </summary>
            /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
            /// <returns>
            /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
            /// </returns>
            public sealed override bool Equals(object obj)
            {
                var workItem = obj as WorkItem;

                if (ReferenceEquals(null, workItem))
                    return false;

                return Equals(this, workItem);
            }

            /// <summary>
            /// Serves as a hash function for a particular type.
            /// </summary>
            /// <returns>
            /// A hash code for the current <see cref="T:System.Object"/>.
            /// </returns>
            public sealed override int GetHashCode()
            {
                // Combines exactly the fields that Equals uses, so equal items hash alike.
                return m_startTime.GetHashCode() ^ (int)m_sequence;
            }

            #endregion

            /// <summary>
            /// Cancel the work item
            /// 
            /// </summary>
            public virtual void Cancel()
            {
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Disposes all the instances associated with the DeferredScheduler.
        /// Implements <see cref="IDisposable"/> interface.
        /// </summary>
        /// <param name="disposing">indicator indicating whether disposing is required for managed memory</param>
        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// Disposes all the instances associated with the DeferredScheduler.
        /// Implements <see cref="IDisposable"/> interface.
        /// </summary>
        public void Dispose()
        {
            // The finally makes GC.SuppressFinalize run even if Dispose(true) throws, so the
            // finalizer does not call Dispose(false) later on an object already being disposed.
            try
            {
                Dispose(true);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~DeferredScheduler()
        {
            // Runs only when Dispose was not called. Subclasses receive disposing = false here and
            // should not touch other managed objects, which may already have been finalized.
            Dispose(false);
        }

        #endregion

        #region counters and enumerators

        /// <summary>
        /// Requested count
        /// </summary>
        public int RequestedCount
        {
            // Counts queue entries, not distinct items. A cancelled item waiting in the queue a
            // second time is counted twice.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_requestsQueue.Count; }
        }

        /// <summary>
        /// Retrieves the requested workItems .
        /// </summary>
        /// <returns>array of requested workItems</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Expensive")]
        public ReadOnlyCollection<IDeferredSchedulerWorkItem> GetRequestedWorkItems()
        {
            // ConcurrentQueue.ToArray takes a moment-in-time copy, so no lock is needed. The same
            // item can appear twice if a cancel request follows its scheduling request.
            return new ReadOnlyCollection<IDeferredSchedulerWorkItem>(m_requestsQueue.ToArray());
        }

        /// <summary>
        /// Active count
        /// </summary>
        public int ActiveCount
        {
            // Read without taking m_sync, so the value can change as soon as it has been read.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_sortedWorkItems.Count; }
        }

        /// <summary>
        /// Retrieves the activeWorkItems .
        /// </summary>
        /// <returns>array of activeWorkItems</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Expensive")]
        public ReadOnlyCollection<IDeferredSchedulerWorkItem> GetActiveWorkItems()
        {
            lock (m_sync)
            {
                // Copied under m_sync because a SortedSet cannot be enumerated while the worker
                // adds or removes items. The returned list does not change afterwards.
                return new ReadOnlyCollection<IDeferredSchedulerWorkItem>(m_sortedWorkItems.Cast<IDeferredSchedulerWorkItem>().ToList());
            }
        }

        #endregion

        /// <summary>
        /// Is the scheduler disposed
        /// </summary>
        public abstract bool IsDisposed { get; }
    }
}
