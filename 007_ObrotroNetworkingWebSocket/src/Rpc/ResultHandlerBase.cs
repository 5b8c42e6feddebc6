/*
 * Holds the state of one sent request until its reply, cancellation or failure arrives, and
 * completes whoever is waiting for it. RpcWorkItem is a plain bag of public fields shared by the
 * send queue and the dispatch path. ResultHandlerBase records the request, starts a stopwatch and
 * captures the per-call reply inspector at construction. AsyncResultHandler finishes a
 * TaskCompletionSource, and only the call that wins the race runs Completed once. Completed
 * removes the handler from the owner's table, cancels the timeout and runs the inspectors.
 * ApmResultHandler then hands the finished task to a callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// An entry of a connection's send queue: a request, a reply (with the request it answers), or
    /// a bytes stream; also the work item that dispatches a request to its service.
    /// </summary>
    internal class RpcWorkItem
    {
        public RpcConnection Connection;
        public RpcItem Request;
        public RpcItem Reply;
        public Stopwatch ReplyStopwatch;
        public Stopwatch SendStopwatch;
        public TimeSpan SendTime;
        public OperationInvoker Invoker;
        /// <summary>The service target of a dispatch; a result handler's "completed" flag.</summary>
        public object Target;
        public SegmentedStream BytesStream;
    }

    /// <summary>
    /// A sent request. This base serves one-way requests, which never complete; the derived
    /// handlers complete a waiting caller, a task or an APM callback.
    /// </summary>
    internal class ResultHandlerBase : RpcWorkItem
    {
        /// <summary>
        /// Set only by the cancel and exception paths, after they win the race; a handler that
        /// completes with a result leaves it null.
        /// </summary>
        protected Exception m_exception;
        /// <summary>
        /// Assigned only when at least one inspector exists, just before the inspectors read this
        /// handler.
        /// </summary>
        protected RpcReplyTypes m_replyType;
        /// <summary>The per-call reply inspector (RpcRequestContext.ReplyInInspector at send time).</summary>
        protected readonly IRpcReplyInInspector m_replyInInspector;

        public ResultHandlerBase(RpcItem request)
        {
            Request = request;
            SendStopwatch = Stopwatch.StartNew();
            // Captured on the thread that builds the handler, so the inspector of the call in
            // progress there is kept; with no current context this is null.
            m_replyInInspector = RpcRequestContext.Get()?.ReplyInInspector;
        }

        public ResultHandlerBase(RpcItem request, RpcConnection rpcConnection) : this(request)
        {
            Connection = rpcConnection;
        }

        public Exception Exception => m_exception;

        /// <summary>
        /// The base answers OneWay and every TrySet method returns false, so a one-way handler
        /// never completes or runs inspectors.
        /// </summary>
        public virtual RpcSemantics Semantic => RpcSemantics.OneWay;

        public virtual bool TrySetResult(RpcItem reply) => false;

        public virtual bool TrySetCanceled() => false;

        public virtual bool TrySetException(RpcItem reply, Exception exception) => false;
    }

    /// <summary>Completes a Task (SendAsync) and cancels the call's timeout.</summary>
    internal class AsyncResultHandler<TResult> : ResultHandlerBase, IRpcReplyInfo
    {
        public readonly TaskCompletionSource<TResult> Tcs;
        /// <summary>The call's timeout (RpcConnection.TimeoutAsyncCall).</summary>
        public IDeferredSchedulerWorkItem WorkItem;

        public AsyncResultHandler(RpcItem request, RpcConnection rpcConnection) : this(request, rpcConnection, null) { }

        public AsyncResultHandler(RpcItem request, RpcConnection rpcConnection, object state) : base(request, rpcConnection)
        {
            Tcs = new TaskCompletionSource<TResult>(state, TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public override RpcSemantics Semantic => RpcSemantics.Async;

        IDictionary<string, string> IRpcReplyInfo.ReplyHeaders => Reply?.Headers;
        /// <summary>
        /// Reads Task.Result only after a successful completion; faulted, cancelled or pending
        /// tasks give null instead of throwing.
        /// </summary>
        object IRpcReplyInfo.Result => Tcs.Task.Status == TaskStatus.RanToCompletion ? (object)Tcs.Task.Result : null;
        Exception IRpcReplyInfo.Exception => m_exception;

        public override bool TrySetResult(RpcItem reply)
        {
            Reply = reply;
            TResult result;
            try
            {
                // A null result gives default(TResult), for example 0 for int. A failed cast
                // becomes a faulted task through TrySetException with the same reply, rather than
                // an exception on the receive path.
                result = reply.Result == null ? default(TResult) : (TResult)reply.Result;
            }
            catch (Exception exception)
            {
                return TrySetException(reply, exception);
            }
            // Loses when the task already finished, for example when the timeout cancelled it
            // first. Completed then does not run a second time, though Reply has already been
            // replaced.
            if (!Tcs.TrySetResult(result)) return false;
            Completed(RpcReplyTypes.Result);
            return true;
        }

        public override bool TrySetCanceled()
        {
            if (!Tcs.TrySetCanceled()) return false;
            m_exception = new TaskCanceledException();
            Completed(RpcReplyTypes.Cancelled);
            return true;
        }

        public override bool TrySetException(RpcItem reply, Exception exception)
        {
            // Reply and the exception are recorded only after winning, so a late failure does not
            // overwrite the state of a finished call.
            if (!Tcs.TrySetException(exception)) return false;
            Reply = reply;
            m_exception = exception;
            Completed(RpcReplyTypes.Exception);
            return true;
        }

        protected virtual void Completed(RpcReplyTypes replyType)
        {
            // The handler may still be in the table (cancel, timeout, disconnect).
            Connection?.Owner.m_resultHandlers?.TryRemove(Request.MessageId, out _);
            // Read once into a local so the null check and the cancel use the same value.
            var workItem = WorkItem;
            if (workItem != null) StaticThreadPoolDeferredScheduler.Instance.TryCancel(workItem);
            var connectionInspector = Connection?.m_replyInInspector;
            // With no inspector, the reply type and RpcContext are left untouched.
            if (connectionInspector == null && m_replyInInspector == null) return;
            m_replyType = replyType;
            // Exposes this handler as the current reply info while the inspectors run. Each
            // inspector's exception is caught and traced, so one failure neither skips the next
            // nor the reset below.
            RpcContext._current.Value = this;
            // The connection-wide inspector runs before the per-call one.
            foreach (var inspector in new[] { connectionInspector, m_replyInInspector })
            {
                if (inspector == null) continue;
                try
                {
                    inspector.OnReplyIn(this);
                }
                catch (Exception ex)
                {
                    Log.Rpc.TraceError(new TC(), "AsyncResultHandler.Completed - OnReplyIn failed. Error: {0}", ex);
                }
            }
            RpcContext._current.Value = null;
        }
    }

    /// <summary>Completes a Task and then calls the APM callback with it (BeginSend).</summary>
    internal sealed class ApmResultHandler<TResult> : AsyncResultHandler<TResult>
    {
        private readonly AsyncCallback m_callback;

        public ApmResultHandler(RpcItem request, RpcConnection rpcConnection, AsyncCallback callback, object state) : base(request, rpcConnection, state)
        {
            m_callback = callback;
        }

        public override RpcSemantics Semantic => RpcSemantics.Apm;

        protected override void Completed(RpcReplyTypes replyType)
        {
            // The base runs first, so removal, timeout cancellation and inspectors come before the
            // callback. The continuation runs on the default scheduler and passes the finished
            // task itself to the callback.
            base.Completed(replyType);
            Tcs.Task.ContinueWith(task =>
            {
                try
                {
                    m_callback(task);
                }
                catch (Exception ex)
                {
                    // Callback exceptions are traced and not rethrown, so they never reach the
                    // completing thread.
                    Log.Rpc.TraceError("ApmResultHandler - Callback failed. Error: {0}", ex);
                }
            }, TaskScheduler.Default);
        }
    }
}
