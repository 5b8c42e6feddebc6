using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// An implementation of a WebSocket listener.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>Instances of this class are thread-safe with lock-free multiplexing/demultiplexing of events.</item>
    /// <item>This class targets .NET Core, URI scheme = <b>ws</b>.</item>
    /// </list>
    /// </remarks>
    internal sealed class WebSocketListener : IDisposable
    {
        // These member variables store objects that are created by our class and are therefore owned by our class.
        // Nobody else has references to these objects and expects them to be valid, and hence if one of these contains
        //  an invalid/corrupt/out-of-sync/etc-alized state we don't have to be concerned because they're inaccessible.
        //  Simply trace a warning and replace(create) them as needed.
        private HttpListener? m_httpListener = null;

        // This member variable stores a reference to arbitrary user-provided code,
        //  ...which is prone to failing, and/or may have a different opinion regarding the state
        //  ...thread-safety vs. our volatile variables, or race conditions, etc.
        // Don't trust this reference blindly, and always trace warnings or errors if it's unexpectedly null.
        private IWebSocketListenerHandler? m_webSocketListenerHandler = null;

        // This member variables stores an array of start/stop'able async tasks, where the "pump" member established precedence.
        private Task?[] m_listenerPumpTasks = Array.Empty<Task?>();

        // This member variable stores a volatile value to encode the quantity of worker/pump tasks the Listener should use.
        // If we're running, i.e. Start has been called and we haven't been Disposed(), then this value can't be set.
        public static int LowestListenerThreads { get { return 1; } }
        public static int HighestListenerThreads { get { return 10_000; } }
        /// <summary>
        /// On an 8-core machine this is 32 pumps.
        /// </summary>
        public static int DefaultListenerThreads { get { return Environment.ProcessorCount * 4; } }
        public int ListenerThreads
        {
            get { return m_listenerPumpTasks.Length; }
            set
            {
                // Assigning the current count is a no-op, so it never throws even while running.
                if (value == m_listenerPumpTasks.Length) { return; } // Expected/common/return
                // The array length is the pump count, so it cannot change once the listener
                // exists; this also blocks a change after Start until Dispose clears the field.
                if (m_httpListener is not null)
                {
                    throw new InvalidOperationException("ListenerThreads can only be set before starting the listener.");
                }
                // Out-of-range values are clamped, never rejected; for example -5 becomes 1 and
                // 20_000 becomes 10_000.
                if (value < LowestListenerThreads) { value = LowestListenerThreads; }
                if (value > HighestListenerThreads) { value = HighestListenerThreads; }
                m_listenerPumpTasks = new Task?[value];
            }
        }

        // This member variable stores the HttpListener Prefixes in a read-only manner.
        // The caller should not hold onto this reference indefinitely, as the reference could become invalid when disposed.
        public ICollection<String> Prefixes
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_httpListener!.Prefixes; }
        }

        // This member variable represents the amount of time to allow for cleaning up the workers, ...or abort them.
        public static TimeSpan DefaultDisposeTimeout { get { return Constants.TimeSpanTenSeconds; } }
        private TimeSpan m_disposeTimeout = DefaultDisposeTimeout;
        public TimeSpan DisposeTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_disposeTimeout; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_disposeTimeout = value; }
        }

        // This member variable stores the tracing component messages header.
        private String m_tcms = String.Empty;


        /// <param name="webSocketListenerHandler">A valid reference to an object that implements IWebSocketListenerHandler.</param>
        /// <param name="listenerThreads">Configures the maximum amount of simultaneous listen calls, 0 means default, negative or beyond bounds clamps bounds.</param>
        public WebSocketListener(IWebSocketListenerHandler webSocketListenerHandler, int listenerThreads = 0)
        {
            // Apply our ListenerThreads setter
            if (listenerThreads == 0) { listenerThreads = DefaultListenerThreads; }
            ListenerThreads = listenerThreads;

            SetHandler(webSocketListenerHandler);
        }

        /// <summary>
        /// This method is used to establish a callback handler for the WebSocketListener, or null to clear it.
        /// </summary>
        /// <remarks>
        /// This method is not guaranteed to take effect immediately upon invocation, and it may take effect at a later time,
        ///  or not at all, such as if the WebSocketListener has been disposed.
        /// Callers are recommended to provide a valid reference to this method.
        /// </remarks>
        /// <param name="webSocketListenerHandler">A valid reference to an object that implements IWebSocketListenerHandler, or null.</param>
        /// <returns>Void</returns>
        public void SetHandler(IWebSocketListenerHandler? webSocketListenerHandler)
        {
            m_webSocketListenerHandler = webSocketListenerHandler;
            // Clearing the handler keeps the last trace header, so later traces still carry the
            // previous handler's header.
            if (webSocketListenerHandler is not null)
            {
                // A null Tcms from the handler is stored as an empty string so trace headers are
                // never null.
                m_tcms = webSocketListenerHandler.Tcms ?? String.Empty;
            }
        }

        /// <summary>
        /// This method is used to start or resume operation of the WebSocketListener for the given URI prefixes.
        /// </summary>
        /// <param name="prefixes">Valid http:// or ws:// owning URIs/URLs.</param>
        /// <returns>Void</returns>
        public void Start(params String[] prefixes)
        {
            // Requires a handler; if SetHandler(null) was called before Start, this throws
            // NullReferenceException before the listener is assigned.
            m_httpListener = m_webSocketListenerHandler!.CreateHttpListener();

            // Sanitization of arguments - defer to the code and not the type system
            foreach (var prefix in prefixes)
            {
                // Prefixes must be added before HttpListener.Start; invalid ones throw here,
                // leaving m_httpListener set but not started.
                m_httpListener.Prefixes.Add(prefix);
            }

            // Core logic
            m_httpListener.Start();

            // Start each of our values member ListenerPump async tasks.
            for (int listenerIdx = (m_listenerPumpTasks.Length - 1); listenerIdx >= 0; --listenerIdx)
            {
                // Each slot gets its own pump, so up to ListenerThreads GetContextAsync calls wait
                // at once; filling from the top index down has no effect on behaviour.
                m_listenerPumpTasks[listenerIdx] = Task.Run(ListenerPumpAsync);
            }
        }

        // Implementation helper method
        private static void FormatRequestHeaders(StringBuilder sb, NameValueCollection wsHeaders, int indent = 3)
        {
            // Assumes at least one header: with an empty collection, index 0 still appends a
            // prefix and a null name before the count check ends the loop.
            for (int idx = 0; true;)
            {
                sb.Append(' ', indent);
                sb.Append('[');
                sb.Append(idx.ToString(CultureInfo.InvariantCulture));
                sb.Append("] ");
                var headerName = wsHeaders.GetKey(idx);
                sb.Append(headerName);
                sb.Append(": \"");
                // Credential-bearing headers are masked with "***" so secrets never reach the
                // trace output; names are compared ignoring case.
                var headerValue = (String.Equals(headerName, "Authorization", StringComparison.OrdinalIgnoreCase)
                    || String.Equals(headerName, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
                    || String.Equals(headerName, "Cookie", StringComparison.OrdinalIgnoreCase)) ? "***" : wsHeaders.Get(idx);
                sb.Append(headerValue);
                // The last header ends with a quote but no newline, so the caller's closing brace
                // follows on the same line.
                if ((++idx) >= wsHeaders.Count)
                {
                    sb.Append('"');
                    break;
                }
                sb.AppendLine("\"");
            }
        }

        // Implementation helper method
        private static void FormatField(StringBuilder sb, String fieldName, Func<String?> fieldValue)
        {
            try
            {
                // The value is read before the name is written, so a disposed request writes
                // "name: null" instead of leaving a half-written line.
                var targetObject = fieldValue();
                sb.Append(fieldName);
                sb.Append(": ");
                sb.AppendLine(targetObject);
            }
            catch (ObjectDisposedException)
            {
                sb.Append(fieldName);
                sb.AppendLine(": null");
            }
        }

        // Implementation helper method
        private static void FormatQuotedField(StringBuilder sb, String fieldName, Func<String?> fieldValue)
        {
            try
            {
                var targetObject = fieldValue();
                sb.Append(fieldName);
                sb.Append(": \"");
                sb.Append(targetObject);
                sb.AppendLine("\"");
            }
            catch (ObjectDisposedException)
            {
                sb.Append(fieldName);
                sb.AppendLine(": null");
            }
        }

        // Implementation helper method
        private String FormatRequest(HttpListenerRequest request, int indent = 3)
        {
            var sb = ThreadStaticStringBuilder.Acquire(512);
            try
            {
                sb.Append(' ', indent);
                FormatQuotedField(sb, "ProtocolVersion", () => request.ProtocolVersion.ToString());

                sb.Append(' ', indent);
                FormatQuotedField(sb, "HttpMethod", () => request.HttpMethod.ToString(CultureInfo.InvariantCulture));

                sb.Append(' ', indent);
                FormatField(sb, "IsLocal", () => request.IsLocal.ToString(CultureInfo.InvariantCulture));

                sb.Append(' ', indent);
                FormatField(sb, "IsSecureConnection", () => request.IsSecureConnection.ToString(CultureInfo.InvariantCulture));

                sb.Append(' ', indent);
                FormatField(sb, "IsWebSocketRequest", () => request.IsWebSocketRequest.ToString(CultureInfo.InvariantCulture));

                sb.Append(' ', indent);
                FormatField(sb, "KeepAlive", () => request.KeepAlive.ToString(CultureInfo.InvariantCulture));

                sb.Append(' ', indent);
                FormatQuotedField(sb, "LocalEndPoint", () => request.LocalEndPoint.ToString());

                sb.Append(' ', indent);
                FormatQuotedField(sb, "RemoteEndPoint", () => request.RemoteEndPoint.ToString());

                sb.Append(' ', indent);
                FormatQuotedField(sb, "Url", () => request.Url.ToString());

                sb.Append(' ', indent);
                FormatField(sb, "ContentLength64", () => request.ContentLength64.ToString(CultureInfo.InvariantCulture));

                sb.Append(' ', indent);
                try
                {
                    sb.AppendLine("Headers:");
                    FormatRequestHeaders(sb, request.Headers, indent * 2);
                }
                catch (ObjectDisposedException)
                {
                    sb.AppendLine("Headers: null");
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Core.TraceError(new TC(m_tcms), "WebSocketListener.FormatRequest - Error: {0}", ex);
                }
                catch
                {
                    // Do nothing/abort quietly
                }
            }
            // Release returns the thread-static builder for reuse on this thread; it must run on
            // every path, which is why it sits after the catch.
            return ThreadStaticStringBuilder.ReleaseToString(sb);
        }

        // Implementation helper method
        private async Task ListenerPumpAsync()
        {
            // The loop runs until Dispose nulls the field, so setting it to null is the only way a
            // pump task ends; errors inside an iteration are traced and the loop continues.
            while (m_httpListener is not null)
            {
                HttpListenerRequest? request = null;
                WebSocketContext webSocketContext;
                try
                {
                    HttpListenerContext httpListenerContext = await m_httpListener.GetContextAsync().ConfigureAwait(false);
                    request = httpListenerContext.Request;
                    // FormatRequest runs even when verbose tracing is off, so every request pays
                    // for building this text.
                    Log.Core.TraceVerbose(new TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Received request:\n{{\n{0}\n}}", FormatRequest(request, 3));

                    // Ensure we received a WebSocket request
                    if (!request.IsWebSocketRequest)
                    {
                        // Plain HTTP requests get 400 and are closed at once; they never reach the
                        // handler.
                        httpListenerContext.Response.StatusCode = 400;
                        Log.Core.TraceWarning(new TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Rejected because IsWebSocketRequest is false. Returning: {0}", httpListenerContext.Response.StatusCode);
                        httpListenerContext.Response.Close();
                        continue;
                    }

                    // Alleviate racing against SetHandler
                    var handler = m_webSocketListenerHandler;

                    // Ensure user handler object isn't null
                    if (handler is null)
                    {
                        httpListenerContext.Response.StatusCode = 403;
                        Log.Core.TraceWarning(new TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Rejected because listener is disposed. Returning: {0}", httpListenerContext.Response.StatusCode);
                        httpListenerContext.Response.Close();
                        continue;
                    }

                    // Gather the remaining data needed for accepting a connection, and delegate the decision, make sure to async.
                    var acceptConnectionEventArgs = new RpcServerAcceptConnectionEventArgs(httpListenerContext);
                    try
                    {
                        // This async method is responsible for calling Trace* and either setting IsAccepted or SetRejected.
                        await handler.ServerAcceptConnectionAsync(acceptConnectionEventArgs).ConfigureAwait(false);
                        // On rejection the handler has already traced and closed the response, so
                        // this only adds a warning and does not touch the response again.
                        if (!acceptConnectionEventArgs.IsAccepted)
                        {
                            // This async method is responsible for calling Trace* and calling Response.Close.
                            Log.Core.TraceWarning(new TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Rejected by ServerAcceptConnectionAsync: {0}", acceptConnectionEventArgs);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A null listener means Dispose is in progress, so the failure is expected
                        // and is not traced as an error.
                        if (m_httpListener is not null)
                        {
                            Log.Core.TraceError(new TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Error: {0}", ex);
                        }
                        // A handler that throws gets a 500 response, so the client is never left
                        // without an answer.
                        httpListenerContext.Response.StatusCode = 500;
                        httpListenerContext.Response.Close();
                        continue;
                    }
                    Log.Core.TraceInformation(new TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Accepting: {0}", acceptConnectionEventArgs);

                    // Accept the WebSocket connection immediately (windows can abort the endpoint after some time)
                    try
                    {
                        // Accept right after the handler approves; a failure answers 400 and moves
                        // on to the next request.
                        webSocketContext = (await httpListenerContext.AcceptWebSocketAsync(acceptConnectionEventArgs.SelectedSubProtocol).ConfigureAwait(false));
                    }
                    catch (Exception ex)
                    {
                        if (m_httpListener is not null)
                        {
                            Log.Core.TraceError(new TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Error: {0}", ex);
                        }
                        httpListenerContext.Response.StatusCode = 400;
                        httpListenerContext.Response.Close();
                        continue;
                    }

                    // Encapsulate the entire connection lifespan on a separate thread
                    var mustBeAwaited = Task.Run(() => handler.HandleNewConnectionAsync(acceptConnectionEventArgs, webSocketContext));
                }
                catch (Exception ex)
                {
                    if (m_httpListener is not null)
                    {
                        try
                        {
                            Log.Core.TraceError(new TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Error: {0}", ex);
                        }
                        catch { /* Do nothing/abort quietly */ }
                    }
                }
            }
        }


        public void Dispose()
        {
            // A cheap early exit; the Interlocked.Exchange below is what actually decides which
            // caller disposes.
            if (m_httpListener is null)   // Assert "disposing, or finished disposing (complete)"
            {
                return;
            }

            // Only the caller that swaps out a non-null listener goes on to stop it, so concurrent
            // or repeated Dispose calls stop it at most once.
            var httpListener = Interlocked.Exchange(ref m_httpListener, null);
            if (httpListener is null)
            {
                return;
            }

            try
            {
                // Stopping the listener makes pending GetContextAsync calls fail; with
                // m_httpListener already null, each pump skips the error trace and its while
                // condition ends the loop.
                httpListener.Stop();
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Core.TraceError(new TC(m_tcms), "WebSocketListener.Dispose - Error: {0}", ex);
                }
                catch
                {
                    // Do nothing/abort quietly
                }
            }

            // Wait up-to some configured duration, then give up
            var listenerPumpTasks = m_listenerPumpTasks;
            if (listenerPumpTasks is not null)
            {
                try
                {
                    // Blocks the caller until every pump task finishes or the timeout elapses,
                    // whichever comes first; an exception from a pump task is not rethrown here
                    // because WhenAny completes with the inner task rather than faulting.
                    Task.WhenAny(Task.WhenAll(listenerPumpTasks), StaticThreadPoolDeferredScheduler.Instance.Delay(m_disposeTimeout)).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    try
                    {
                        Log.Core.TraceError(new TC(m_tcms), "WebSocketListener.Dispose - Error: {0}", ex);
                    }
                    catch
                    {
                        // Do nothing/abort quietly
                    }
                }
            }
        }
    }
}
