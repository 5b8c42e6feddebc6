/*
 * Completes a pending RPC call once with a result, a cancellation or an exception, and wakes the
 * thread waiting on it. Each of the three Try methods takes the lock on the handler and treats a
 * non-null Target as the mark that a completion has already happened. It then stores what the
 * outcome carried. When the connection or the handler has a reply inspector, the handler publishes
 * itself through RpcContext._current and calls the connection's inspector before its own. It logs
 * and swallows their failures, then clears the context. Inspectors read the outcome through the
 * explicitly implemented IRpcReplyInfo members.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Define a handler for a normal result
    /// </summary>
    internal sealed class ResultHandler : ResultHandlerBase, IRpcReplyInfo
    {
        /// <summary>
        /// Gets the result
        /// </summary>
        public object Result;

        /// <summary>
        /// Gets the header from the reply item (IRpcReplyInfo.ReplyHeaders)
        /// </summary>
        IDictionary<string, string> IRpcReplyInfo.ReplyHeaders
        {
            // Reads the headers of the stored reply. Reply is assigned by TrySetResult and
            // TrySetException but not by TrySetCanceled.
            get { return Reply.Headers; }
        }

        /// <summary>
        /// Gets the result (IRpcReplyInfo.Result)
        /// </summary>
        object IRpcReplyInfo.Result
        {
            get { return Result; }
        }

        /// <summary>
        /// Gets the exception (IRpcReplyInfo.Exception)
        /// </summary>
        Exception IRpcReplyInfo.Exception
        {
            // Holds a TaskCanceledException after TrySetCanceled and the given exception after
            // TrySetException. TrySetResult does not assign it.
            get { return m_exception; }
        }

        /// <summary>
        /// Ctor, define the handler for a normal result
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ResultHandler(RpcItem request, RpcConnection rpcConnection) : base(request, rpcConnection)
        {
        }

        /// <summary>
        /// Gets the completion type for this handler
        /// </summary>
        public override RpcSemantics Semantic
        {
            // Reports Synchronows semantics, matching the Monitor.Pulse each Try method issues to
            // release a thread blocked in Monitor.Wait on this object.
            get { return RpcSemantics.Synchronows; }
        }

        /// <summary>
        /// Set result if result are not sent yets
        /// </summary>
        /// <returns>true on success, false on fail</returns>
        public override bool TrySetResult(RpcItem reply)
        {
            // The lock serializes completion with the other Try methods. The Monitor.Pulse below
            // also needs it, since Pulse throws SynchronizationLockException when the caller does
            // not own the lock.
            lock (this)
            {
                // A non-null Target means a result, cancellation or exception was already set. A
                // second completion, for example a late reply after a cancel, returns false and
                // changes nothing.
                if (Target != null)
                    return false;
                // Setting Target to an empty string closes the handler before the inspectors run.
                // Because the monitor is re-entrant, a completion attempted from inside an
                // inspector on the same thread gets past the lock but returns false here.
                Target = string.Empty;
                Reply = reply;
                // Result is copied out of the reply so IRpcReplyInfo.Result returns it without
                // going through Reply.
                Result = reply.Result;
                if (Connection.m_replyInInspector != null)
                {
                    // m_replyType is assigned only when an inspector is about to run, and tells
                    // the inspectors which of the three outcomes they are seeing.
                    m_replyType = RpcReplyTypes.Result;
                    // The handler is the current context only while the inspectors are called, and
                    // it is reset to null afterwards.
                    RpcContext._current.Value = this;
                    // Each inspector call is wrapped on its own. A throwing connection inspector
                    // still lets the handler's inspector run, and neither failure stops the
                    // completion or the pulse.
                    try
                    {
                        Connection.m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Rpc.TraceError(new TC(), "ResultHandler.TrySetResult - Connection's OnReplyIn failed. Error: {0}", ex);
                    }
                    // The handler's own inspector runs after the connection's inspector, inside
                    // the same published context.
                    if (m_replyInInspector != null)
                    {
                        try
                        {
                            m_replyInInspector.OnReplyIn(this);
                        }
                        catch (Exception ex)
                        {
                            Log.Rpc.TraceError(new TC(), "ResultHandler.TrySetResult - RpcContext's OnReplyIn failed. Error: {0}", ex);
                        }
                    }
                    RpcContext._current.Value = null;
                }
                else if (m_replyInInspector != null)
                {
                    // Without a connection inspector, only the handler's inspector runs, with the
                    // same context set and reset.
                    m_replyType = RpcReplyTypes.Result;
                    RpcContext._current.Value = this;
                    try
                    {
                        m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Rpc.TraceError(new TC(), "ResultHandler.TrySetResult - RpcContext's OnReplyIn failed. Error: {0}", ex);
                    }
                    RpcContext._current.Value = null;
                }
                // Wakes one thread waiting on this handler. That thread gets the lock back only
                // after this method releases it, so it sees every field set above.
                Monitor.Pulse(this);
                return true;
            }
        }

        /// <summary>
        /// Set the handler as cancelled
        /// </summary>
        /// <returns>true on success, false on fail</returns>
        public override bool TrySetCanceled()
        {
            lock (this)
            {
                if (Target != null)
                    return false;
                Target = string.Empty;
                // A cancellation carries no reply, so Reply and Result are left as they were and
                // only the exception is set.
                m_exception = new TaskCanceledException();
                if (Connection.m_replyInInspector != null)
                {
                    // Inspectors see the Cancelled reply type here. Otherwise the notification
                    // order matches TrySetResult.
                    m_replyType = RpcReplyTypes.Cancelled;
                    RpcContext._current.Value = this;
                    try
                    {
                        Connection.m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Rpc.TraceError(new TC(), "ResultHandler.TrySetCanceled - Connection's OnReplyIn failed. Error: {0}", ex);
                    }
                    if (m_replyInInspector != null)
                    {
                        try
                        {
                            m_replyInInspector.OnReplyIn(this);
                        }
                        catch (Exception ex)
                        {
                            Log.Rpc.TraceError(new TC(), "ResultHandler.TrySetCanceled - RpcContext's OnReplyIn failed. Error: {0}", ex);
                        }
                    }
                    RpcContext._current.Value = null;
                }
                else if (m_replyInInspector != null)
                {
                    m_replyType = RpcReplyTypes.Cancelled;
                    RpcContext._current.Value = this;
                    try
                    {
                        m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Rpc.TraceError(new TC(), "ResultHandler.TrySetCanceled - RpcContext's OnReplyIn failed. Error: {0}", ex);
                    }
                    RpcContext._current.Value = null;
                }
                // Releases the waiter even though no reply arrived.
                Monitor.Pulse(this);
                return true;
            }
        }

        /// <summary>
        /// Set result as exception if result are not sent yets
        /// </summary>
        /// <returns>true on success, false on fail</returns>
        public override bool TrySetException(RpcItem reply, Exception exception)
        {
            lock (this)
            {
                if (Target != null)
                    return false;
                Target = string.Empty;
                // Both the exception and the reply are kept, so an inspector can read the error
                // and the failing reply's headers. Result is not assigned.
                m_exception = exception;
                Reply = reply;
                if (Connection.m_replyInInspector != null)
                {
                    m_replyType = RpcReplyTypes.Exception;
                    RpcContext._current.Value = this;
                    try
                    {
                        Connection.m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Rpc.TraceError(new TC(), "ResultHandler.TrySetException - Connection's OnReplyIn failed. Error: {0}", ex);
                    }
                    if (m_replyInInspector != null)
                    {
                        try
                        {
                            m_replyInInspector.OnReplyIn(this);
                        }
                        catch (Exception ex)
                        {
                            Log.Rpc.TraceError(new TC(), "ResultHandler.TrySetException - RpcContext's OnReplyIn failed. Error: {0}", ex);
                        }
                    }
                    RpcContext._current.Value = null;
                }
                else if (m_replyInInspector != null)
                {
                    m_replyType = RpcReplyTypes.Exception;
                    RpcContext._current.Value = this;
                    try
                    {
                        m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Rpc.TraceError(new TC(), "ResultHandler.TrySetException - RpcContext's OnReplyIn failed. Error: {0}", ex);
                    }
                    RpcContext._current.Value = null;
                }
                // As in the other Try methods, the pulse comes last, after the inspectors have
                // returned.
                Monitor.Pulse(this);
                return true;
            }
        }
    }
}
