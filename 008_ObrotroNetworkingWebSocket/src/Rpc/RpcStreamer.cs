/*
 * Pairs an inbound RPC service with an outbound RPC proxy, both typed on IRpcStreamer, and raises
 * hooks around getting sources and sending streams. The service's factory builds a
 * RpcStreamerService from this instance and the argument it receives, so that object can reach the
 * hook methods here. Synchronous hooks let a handler's exception reach the caller. Asynchronous
 * hooks log the exception and return normally. Disposal follows the standard Dispose/finalizer
 * pattern, with Dispose(bool) as the override point.
 */
using System;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Core = Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public class RpcStreamer : IDisposable
    {
        /// <summary>
        /// Set once in the constructor. The setter is protected, so a derived class may replace it.
        /// </summary>
        public RpcService Inbound { get; protected set; }
        public RpcProxy Outbound { get; protected set; }

        public event EventHandler<GetSourcesEventArgs> BeforeGetSources;
        public event EventHandler<GetSourcesEventArgs> AfterGetSources;

        public event AsyncEventHandler<GetSourcesEventArgs> BeforeGetSourcesAsync;
        public event AsyncEventHandler<GetSourcesEventArgs> AfterGetSourcesAsync;

        public event AsyncEventHandler<SendStreamsEventArgs> BeforeSendStreamsAsync;
        public event AsyncEventHandler<SendStreamsEventArgs> AfterSendStreamsAsync;

        public event EventHandler<BytesReadEventArgs> BytesRead;
        public event EventHandler<BytesWrittenEventArgs> BytesWritten;

        /// <summary>
        /// When serviceId is null, both Inbound and Outbound keep whatever ServiceId their own
        /// constructors give them.
        /// </summary>
        public RpcStreamer(string serviceId = null)
        {
            using (Log.RpcDebug.TraceEntryExit("RpcStreamer.Ctor"))
            {
                // The lambda captures this, so each RpcStreamerService it creates refers back to
                // this streamer and can call its internal protected hooks.
                Inbound = new RpcService<IRpcStreamer, RpcStreamerService>(
                    c => new RpcStreamerService(this, c));

                Outbound = new RpcProxy<IRpcStreamer>();

                if (serviceId != null)
                {
                    // Inbound and Outbound always get the same id. For example, passing "files"
                    // sets both ServiceId values to "files".
                    Inbound.ServiceId = Outbound.ServiceId = serviceId;
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously in subscription order. An exception from a handler is not
        /// caught here and reaches whoever called the hook.
        /// </summary>
        internal protected virtual void OnBeforeGetSources(GetSourcesEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcStreamer.OnBeforeGetSources"))
            {
                BeforeGetSources?.Invoke(this, eventArgs);
            }
        }
        internal protected virtual void OnAfterGetSources(GetSourcesEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcStreamer.OnAfterGetSources"))
            {
                AfterGetSources?.Invoke(this, eventArgs);
            }
        }

        /// <summary>
        /// The handler list is checked for null before InvokeAsync, so with no subscribers the
        /// method completes without invoking anything. Any exception from a handler is logged and
        /// swallowed, so the awaiting caller sees success either way.
        /// </summary>
        internal protected virtual async Task OnBeforeGetSourcesAsync(GetSourcesEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcStreamer.OnBeforeGetSourcesAsync"))
            {
                try
                {
                    if (BeforeGetSourcesAsync != null)
                    {
                        await BeforeGetSourcesAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                }
                catch (Exception error)
                {
                    Log.Hub.TraceError("RpcStreamer.OnBeforeGetSourcesAsync - Error: {0}", error);
                }
            }
        }
        internal protected virtual async Task OnAfterGetSourcesAsync(GetSourcesEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcStreamer.OnAfterGetSourcesAsync"))
            {
                try
                {
                    if (AfterGetSourcesAsync != null)
                    {
                        await AfterGetSourcesAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                }
                catch (Exception error)
                {
                    Log.Hub.TraceError("RpcStreamer.OnAfterGetSourcesAsync - Error: {0}", error);
                }
            }
        }

        /// <summary>
        /// Uses the same catch-and-log rule as the get-sources async hooks. A failing handler
        /// therefore does not stop the caller from going on to send streams.
        /// </summary>
        internal protected virtual async Task OnBeforeSendStreamsAsync(SendStreamsEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcStreamer.OnBeforeSendStreamsAsync"))
            {
                try
                {
                    if (BeforeSendStreamsAsync != null)
                    {
                        await BeforeSendStreamsAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                }
                catch (Exception error)
                {
                    Log.Hub.TraceError("RpcStreamer.OnBeforeSendStreamsAsync - Error: {0}", error);
                }
            }
        }
        internal protected virtual async Task OnAfterSendStreamsAsync(SendStreamsEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcStreamer.OnAfterSendStreamsAsync"))
            {
                try
                {
                    if (AfterSendStreamsAsync != null)
                    {
                        await AfterSendStreamsAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                }
                catch (Exception error)
                {
                    Log.Hub.TraceError("RpcStreamer.OnAfterSendStreamsAsync - Error: {0}", error);
                }
            }
        }

        /// <summary>
        /// A new BytesReadEventArgs is allocated on each call, even when nobody is subscribed. The
        /// arguments are only built when the event is raised.
        /// </summary>
        protected virtual void OnBytesRead(IRpcBytesSourceStream rpcBytesSourceStream, int byteCount)
        {
            BytesRead?.Invoke(this, new BytesReadEventArgs(rpcBytesSourceStream, byteCount));
        }

        protected virtual void OnBytesWritten(IRpcBytesTargetStream rpcBytesTargetStream, int byteCount)
        {
            BytesWritten?.Invoke(this, new BytesWrittenEventArgs(rpcBytesTargetStream, byteCount));
        }

        /// <summary>
        /// GC.SuppressFinalize sits in finally, so the finalizer is suppressed even if an override
        /// of Dispose(bool) throws.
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

        /// <summary>
        /// Runs only if Dispose() was never called. It passes false, so overrides must not touch
        /// other managed objects on this path.
        /// </summary>
        ~RpcStreamer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only traces entry and exit. A derived class overrides this to release resources,
        /// branching on disposing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            using (Log.RpcDebug.TraceEntryExit("RpcStreamer.Dispose({0})", disposing))
            {
            }
        }
    }
}
