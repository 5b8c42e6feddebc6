/*
 * Runs the client side of a datagram channel over WebSockets. ConnectAsync opens a
 * ClientWebSocket, wraps it in a DatagramWebSocketTransport and a DatagramConnection, and tracks
 * the connection in a shared dictionary. It also raises async events when a connection opens, when
 * one closes and when the client stops. The client starts on the first connect: starting freezes
 * the options and picks the datagram service and encoding. StopAsync disconnects every tracked
 * connection and unfreezes the options. The run state lives only in m_internalStopAsyncTask: null
 * means started, a completed task means stopped, and an unfinished task means a stop is running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Resources;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Datagram
{
    public class DatagramClient : IDatagramReceiver, IDisposable
    {
        /// <summary>
        /// Set when the client starts and cleared to null by ResetNonDisposables when it stops.
        /// </summary>
        internal DatagramService m_datagramService;
        internal Encoding m_encoding;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        protected DatagramOptions m_options;
        /// <summary>
        /// Copied onto each new ClientWebSocket at connect time, so changes are refused while
        /// started.
        /// </summary>
        private TimeSpan? m_keepAliveInterval;

        /// <summary>
        /// Length of time to wait for a
        /// graceful disconnect during a stop
        /// operation.  If this timeout elapses,
        /// the connection is hard closed.
        /// </summary>
        public static TimeSpan DefaultStopTimeout
        {
            get { return TimeSpan.FromSeconds(10); }
        }

        public DatagramOptions Options
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_options; }
            set
            {
                // The options are also flagged IsReadOnly for the whole started period; this check
                // guards replacing the object itself.
                if (IsStarted)
                {
                    throw new InvalidOperationException("Options cannot be changed while started.");
                }
                m_options = value;
            }
        }

        /// <summary>
        /// True only while m_internalStopAsyncTask is null. A stop in progress already reads as not
        /// started, because StopAsync assigns the task before it does any work.
        /// </summary>
        public bool IsStarted
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return (m_internalStopAsyncTask == null); }
        }

        /// <summary>
        /// Used as a set, since the values are always null. InternalStopAsync sets it to null, and
        /// MarkAsStarted recreates it on the next start. The event paths copy it to a local and
        /// return when it is null.
        /// </summary>
        private ConcurrentDictionary<DatagramConnection, object> m_connections = new ConcurrentDictionary<DatagramConnection, object>();
        public IEnumerable<DatagramConnection> Connections
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_connections.Select(item => item.Key); }
        }

        private object m_tag;
        public object Tag
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_tag; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_tag = value; }
        }
        
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<DatagramConnectedEventArgs> ConnectedAsync;
        public event EventHandler<DatagramConnectionEventArgs> DatagramReceived;
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<DatagramDisconnectedEventArgs> DisconnectedAsync;
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<EventArgs> StoppedAsync;

        internal long m_transportBytesReceived;
        public long TransportBytesReceived
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_transportBytesReceived; }
        }

        internal long m_transportBytesSent;
        public long TransportBytesSent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_transportBytesSent; }
        }

        public static TimeSpan DefaultConnectTimeout
        {
            get { return TimeSpan.FromSeconds(60); }
        }

        /// <summary>
        /// Read on each ConnectAsync(uri, options) call. It is not locked while started.
        /// </summary>
        internal TimeSpan m_connectTimeout = DefaultConnectTimeout;
        public TimeSpan ConnectTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_connectTimeout; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_connectTimeout = value; }
        }

        public TimeSpan? KeepAliveInterval
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_keepAliveInterval; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                if (IsStarted)
                {
                    throw new InvalidOperationException("KeepAliveInterval cannot be changed after started.");
                }
                m_keepAliveInterval = value;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public DatagramClient(DatagramOptions datagramOptions = null)
        {
            // A null argument gets a fresh DatagramOptions, so m_options is never null after
            // construction.
            m_options = datagramOptions ?? new DatagramOptions();
        }

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        protected readonly object ThisLock = new object();

        /// <summary>
        /// Starts as a completed task, so a new client reads as stopped and MarkAsStarted accepts
        /// it.
        /// </summary>
        private Task<bool> m_internalStopAsyncTask = Task.FromResult(false);

        /// <summary>
        /// Connect, bounded by ConnectTimeout.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<DatagramConnection> ConnectAsync(Uri remoteUri)
        {
            return ConnectAsync(remoteUri, null);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async Task<DatagramConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions)
        {
            // The timer runs from here, so time spent in EnsureStartedAsync counts against it. The
            // token itself is only observed by the WebSocket handshake.
            using (var cancellationTokenSource = new CancellationTokenSource(ConnectTimeout))
            {
                return await ConnectAsync(remoteUri, connectOptions, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Connect, bounded by cancellationToken.
        /// </summary>
        public async Task<DatagramConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken cancellationToken)
        {
            // The first connect starts the client; later calls return at once.
            await EnsureStartedAsync().ConfigureAwait(false);

            var webSocket = new ClientWebSocket();
            if (m_keepAliveInterval.HasValue)
            {
                webSocket.Options.KeepAliveInterval = m_keepAliveInterval.Value;
            }
            if (connectOptions != null)
            {
                connectOptions.Apply(webSocket);
            }
            try
            {
                await webSocket.ConnectAsync(remoteUri, cancellationToken).ConfigureAwait(false);
            }
            catch (WebSocketException ex)
            {
                Log.Datagram.TraceError("DatagramClient.ConnectExAsync - Error: {0}", ex);
                // An HTTP response behind the failure becomes ConnectionRejectedException with the
                // server's status description. Any other WebSocketException is rethrown unchanged.
                if (ex.InnerException is WebException iex)
                {
                    if (iex.Response is HttpWebResponse hwrex)
                    {
                        throw new ConnectionRejectedException(hwrex.StatusDescription, ex);
                    }
                }
                throw;
            }
            var webSocketTransport = new DatagramWebSocketTransport(webSocket, StaticClrDispatchThreadPool.Instance);
            try
            {
                var datagramConnection = new DatagramConnection(this, true, webSocketTransport);
                // The handler is set before Start, so the transport has a target for the very
                // first datagram it receives.
                webSocketTransport.DatagramHandler = datagramConnection;
                webSocketTransport.Start();
                // Adds the connection to m_connections and runs ConnectedAsync. Handler exceptions
                // there are logged, not thrown, so they do not undo the connect.
                await OnConnectedAsync(datagramConnection).ConfigureAwait(false);
                return datagramConnection;
            }
            catch (Exception ex)
            {
                Log.Datagram.TraceError("DatagramClient.ConnectExAsync - Error: {0}", ex);
                try
                {
                    // The transport is closed with ErrorConnecting before the original exception
                    // is rethrown.
                    await webSocketTransport.CloseAsync(DisconnectedReason.ErrorConnecting, null).ConfigureAwait(false);
                }
                catch
                {
                    // close could fail, but we are propagating a bigger exception so we'll ignore any close failures
                }
                throw;
            }
        }

        /// <summary>
        /// Double-checked start: the cheap locked test returns when already started, and the check
        /// is repeated inside the worker because another caller may have started the client in
        /// between.
        /// </summary>
        protected virtual Task EnsureStartedAsync()
        {
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                    return Task.CompletedTask;
            }
            return Task.Run(() =>
            {
                try
                {
                    lock (ThisLock)
                    {
                        if (m_internalStopAsyncTask == null)
                            return Task.CompletedTask;
                        // A user DatagramReceived handler and a datagram service in the options
                        // cannot both be set. Having both fails the start.
                        if ((DatagramReceived != null) && (DatagramReceived.GetInvocationList().Length > 0) && (m_options.m_datagramService != null))
                        {
                            throw new InvalidOperationException("DatagramReceived event and Options.Inbound are mutually exclusive");
                        }
                        m_options.IsReadOnly = true;
                        // Must run before the service and encoding are chosen. It throws if a stop
                        // is still in progress.
                        MarkAsStarted();
                        // Without a configured service, a default one is built whose factory
                        // yields this client.
                        m_datagramService = m_options.m_datagramService ?? new DatagramService<DatagramClient>((c) => { return this; });
                        m_encoding = m_options.m_encoding ?? DatagramOptions.DefaultEncoding;
                    }
                    return Task.CompletedTask;
                }
                catch
                {
                    // A failed start disposes the client, which also stops it if MarkAsStarted had
                    // already succeeded.
                    Dispose();
                    throw;
                }
            });
        }

        /// <summary>
        /// Moves the client from stopped to started. It throws if the client is already started or
        /// a stop task has not run to completion.
        /// </summary>
        protected void MarkAsStarted()
        {
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_AlreadyStarted);
                else if (m_internalStopAsyncTask.Status != TaskStatus.RanToCompletion)
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_StopAsyncInProgress);
                // A disposed client can be started again. The flag is cleared and finalization
                // re-registered, because Dispose suppressed it.
                if (m_isDisposed)
                {
                    m_isDisposed = false;
                    GC.ReRegisterForFinalize(this);
                }
                // Recreates the set that InternalStopAsync nulled out.
                m_connections = m_connections ?? new ConcurrentDictionary<DatagramConnection, object>();
                m_internalStopAsyncTask = null;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IDatagramReceiver.DatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText)
        {
            OnDatagramReceived(datagramConnection, stream, isText);
        }

        /// <summary>
        /// Returns without raising ConnectedAsync when the set is null, that is, while a stop is
        /// running.
        /// </summary>
        protected virtual async Task OnConnectedAsync(DatagramConnection datagramConnection)
        {
            using (Log.Datagram.TraceEntryExit("DatagramClient.OnConnectedAsync"))
            {
                var connections = m_connections;
                if (connections == null)
                {
                    return; // if disposed
                }
                connections.TryAdd(datagramConnection, null);

                var connectedAsync = ConnectedAsync;
                if (connectedAsync != null)
                {
                    var args = new DatagramConnectedEventArgs(datagramConnection);
                    try
                    {
                        await connectedAsync.InvokeAsync(args).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Datagram.TraceError("DatagramClient.OnConnectedAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raised synchronously on the receiving path. A throwing handler is logged and the
        /// exception is swallowed, so one bad handler cannot break delivery.
        /// </summary>
        protected virtual void OnDatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText)
        {
            var text = DatagramReceived;
            if (text != null)
            {
                try
                {
                    text(this, new DatagramConnectionEventArgs(datagramConnection, stream, isText));
                }
                catch (Exception ex)
                {
                    Log.Datagram.TraceError("DatagramClient.OnDatagramReceived - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Removes the connection from the tracked set and raises DisconnectedAsync. It is skipped
        /// while a stop has the set nulled, because InternalStopAsync has already taken the
        /// connections.
        /// </summary>
        protected internal virtual async Task OnDisconnectedAsync(DatagramConnection datagramConnection, Exception exceptionCaught)
        {
            var connections = m_connections;
            if (connections == null)
            {
                return; // if disposed
            }
            connections.TryRemove(datagramConnection, out _);

            var disconnectedAsync = DisconnectedAsync;
            if (disconnectedAsync != null)
            {
                var args = new DatagramDisconnectedEventArgs(datagramConnection, exceptionCaught);
                try
                {
                    await disconnectedAsync.InvokeAsync(args).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Shouldn't really happen, but don't need to propagate if it does.
                    if (!IsDisposed)
                    {
                        Log.Datagram.TraceError("DatagramClient.OnDisconnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        private bool m_isDisposed;
        protected bool IsDisposed { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return m_isDisposed; } }

        /// <summary>
        /// StoppedAsync failures are logged here and never reach InternalStopAsync's exception
        /// list.
        /// </summary>
        protected virtual async Task OnStoppedAsync()
        {
            var stoppedAsync = StoppedAsync;
            if (stoppedAsync != null)
            {
                try
                {
                    await stoppedAsync.InvokeAsync(EventArgs.Empty).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Datagram.TraceError("DatagramClient.OnStopped - Error: {0}", ex);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> StopAsync()
        {
            return StopAsync(DefaultStopTimeout);
        }
        /// <summary>
        /// Returns true to the call that actually stops the client. Any other call gets false once
        /// the current or last stop has finished.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public Task<bool> StopAsync(TimeSpan timeout)
        {
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    // The task is built cold and started only after m_internalStopAsyncTask is
                    // assigned. That way IsStarted already reads false and concurrent callers see
                    // the stop in progress.
                    var newTask = new Task<Task>(() => { return InternalStopAsync(timeout); });
                    m_internalStopAsyncTask = newTask.Unwrap().ContinueWith((task2) =>
                    {
                        // Wait rethrows any stop failure, wrapped in AggregateException, to
                        // whoever awaits the stop task.
                        task2.Wait();
                        return true;
                    }, TaskScheduler.Default);
                    newTask.Start();
                    return m_internalStopAsyncTask;
                }
                // Callers here wait for the existing stop. A client that was never started gets
                // false at once from the initial completed task.
                return m_internalStopAsyncTask.ContinueWith((task) =>
                {
                    task.Wait();
                    return false;
                }, TaskScheduler.Default);
            }
        }
        protected virtual async Task InternalStopAsync(TimeSpan timeout)
        {
            // One tracker is shared by all disconnects; each gets t.TimeLeft when WhenAll
            // enumerates the connections.
            var t = new TimeoutTracker(timeout) { MinTimeLeft = TimeSpan.FromSeconds(1) };
            // wait for websockets to gracefully shutdown...
            ICollection<DatagramConnection> connections = m_connections.Keys; // save the collection
            m_connections = null; // "OnDisconnectedAsync(...)" hasn't run, so we funnel in here for now...
            List<Exception> deferredExceptions = null;
            try
            {
                // All connections disconnect concurrently. Awaiting WhenAll surfaces only its
                // first exception.
                await Task.WhenAll(connections.Select(connection => connection.DisconnectAsync(t.TimeLeft, null))).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                (deferredExceptions = deferredExceptions ?? new List<Exception>()).Add(ex);
            }
            // cleanup our members
            try
            {
                // Runs even if the disconnects failed, so the options always become writable
                // again.
                ResetNonDisposables();
            }
            catch (Exception ex)
            {
                (deferredExceptions = deferredExceptions ?? new List<Exception>()).Add(ex);
            }

            // notify user that we're stopped
            try
            {
                await OnStoppedAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                (deferredExceptions = deferredExceptions ?? new List<Exception>()).Add(ex);
            }

            // One failure is rethrown as is; several are combined. For example, a disconnect
            // failure plus a ResetNonDisposables failure give an AggregateException with two
            // entries.
            if (deferredExceptions != null)
            {
                throw (deferredExceptions.Count == 1) ? deferredExceptions[0] : new AggregateException(deferredExceptions);
            }
            deferredExceptions = null;
        }

        /// <summary>
        /// Undoes what EnsureStartedAsync set, so the next start chooses the service and encoding
        /// again from the options. Errors are only logged.
        /// </summary>
        private void ResetNonDisposables()
        {
            try
            {
                m_datagramService = null;
                m_encoding = null;
                m_options.IsReadOnly = false;
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Datagram.TraceError("DatagramClient.ResetNonDisposables - Error: {0}", ex);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// GC.SuppressFinalize runs even if Dispose(true) throws.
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
        /// Finalization only marks the client disposed. It does not stop it or touch managed
        /// connections.
        /// </summary>
        ~DatagramClient()
        {
            Dispose(false);
        }

        /// <summary>
        /// The disposed flag is set once under the lock, and repeated calls return early. Explicit
        /// disposal then stops the client and resets it to a restartable stopped state.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                lock (ThisLock)
                {
                    if (m_isDisposed)
                    {
                        return;
                    }
                    m_isDisposed = true;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Datagram.TraceError("DatagramClient.Dispose - Error: {0}", ex);
                }
                catch
                {
                }
            }
            if (disposing)
            {
                try
                {
                    Task<bool> stopAsync = null;
                    lock (ThisLock)
                    {
                        // Statuses below RanToCompletion are unfinished. So a stop is run when the
                        // client is started or a stop is still running (in that case StopAsync
                        // only waits and returns false). A faulted or canceled stop task is not
                        // rerun.
                        if ((m_internalStopAsyncTask == null) || (m_internalStopAsyncTask.Status < TaskStatus.RanToCompletion))
                        {
                            // Runs StopAsync on the thread pool, then blocks outside the lock
                            // until it ends.
                            stopAsync = Task.Run(new Func<Task<bool>>(StopAsync));
                        }
                    }
                    stopAsync?.Wait();
                }
                catch (Exception ex)
                {
                    try
                    {
                        Log.Datagram.TraceError("DatagramClient.Dispose - Error: {0}", ex);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    lock (ThisLock)
                    {
                        // Forces the stopped state, so IsStarted reads false and a later connect
                        // can pass MarkAsStarted.
                        m_internalStopAsyncTask = Task.FromResult(false);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        Log.Datagram.TraceError("DatagramClient.Dispose - Error: {0}", ex);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
