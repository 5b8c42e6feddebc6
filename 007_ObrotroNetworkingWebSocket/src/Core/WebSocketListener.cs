/*
 * Accepts WebSocket connections through an HttpListener and hands each accepted connection to a
 * handler. Start gets the listener from the handler, registers the prefixes and launches several
 * concurrent pump loops. Each loop waits for a request, turns away non-WebSocket requests, asks
 * the handler whether to accept, completes the handshake with the chosen subprotocol and gives the
 * connection to the handler on its own task. Dispose clears the shared listener field, which ends
 * the loops, then stops the listener and waits up to DisposeTimeout for the loops to finish.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    internal sealed class WebSocketListener : IDisposable
    {
        public WebSocketListener(IWebSocketListenerHandler webSocketListenerHandler)
        {
            SetHandler(webSocketListenerHandler);
        }

        /// <summary>
        /// Reads the live listener, so it works only between Start and Dispose; at other times the
        /// field is null.
        /// </summary>
        public IEnumerable<string> Prefixes
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_httpListener.Prefixes;
        }

        /// <summary>
        /// Default <see cref="DisposeTimeout"/>, 10 seconds.
        /// </summary>
        public static TimeSpan DefaultDisposeTimeout => TimeSpan.FromSeconds(10);

        /// <summary>
        /// Bounds how long Dispose blocks waiting for the pump loops; if they run longer, Dispose
        /// returns anyway.
        /// </summary>
        public TimeSpan DisposeTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_disposeTimeout;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_disposeTimeout = value;
        }

        /// <summary>
        /// May be called while running: each pump copies the field once per request, so a request
        /// in progress keeps its handler. Setting null makes later WebSocket requests get 403, but
        /// Start needs a non-null handler because it calls it to create the listener.
        /// </summary>
        public void SetHandler(IWebSocketListenerHandler webSocketListenerHandler)
        {
            m_webSocketListenerHandler = webSocketListenerHandler;
        }

        public void Start(params string[] prefixes)
        {
            m_httpListener = m_webSocketListenerHandler.CreateHttpListener();
            foreach (var prefix in prefixes)
            {
                m_httpListener.Prefixes.Add(prefix);
            }

            m_httpListener.Start();

            // Each loop has at most one pending GetContextAsync; with 8 processors, 32 loops can
            // be waiting, accepting or handshaking at once.
            var nbTasks = Environment.ProcessorCount * 4; // Arbitrary value
            m_listenerPumpTasks = new Task[nbTasks];
            for (var i = 0; i < nbTasks; i++)
            {
                m_listenerPumpTasks[i] = Task.Run(ListenerPumpAsync);
            }
        }

        private async Task ListenerPumpAsync()
        {
            // The field doubles as the running flag: Dispose sets it to null and each loop exits
            // at its next check.
            while (m_httpListener != null)
            {
                try
                {
                    var httpListenerContext = await m_httpListener.GetContextAsync()
                                                  .ConfigureAwait(continueOnCapturedContext: false);

                    // Plain HTTP requests get 400 and are closed without consulting the handler.
                    if (!httpListenerContext.Request.IsWebSocketRequest)
                    {
                        httpListenerContext.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        httpListenerContext.Response.Close();
                        continue;
                    }

                    // The local copy keeps one handler for the whole request even if SetHandler
                    // replaces the field mid-request.
                    var webSocketListenerHandler = m_webSocketListenerHandler;
                    if (webSocketListenerHandler == null)
                    {
                        httpListenerContext.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                        httpListenerContext.Response.Close();
                        continue;
                    }

                    #region Log Headers

                    var headers = httpListenerContext.Request.Headers;
                    for (var i = 0; i < headers.Count; i++)
                    {
                        var headerKey = headers.GetKey(i);
                        // The key comparison ignores case, so the Authorization value is masked
                        // whatever its casing.
                        var headerValue = "Authorization".Equals(headerKey, StringComparison.OrdinalIgnoreCase)
                                              ? "***"
                                              : headers.Get(i); // Avoid leaking passwords!

                        Log.Hub.TraceVerbose($"WebSocketListener.{nameof(ListenerPumpAsync)} - Headers[\"{headerKey}\"]=\"{headerValue}\"");
                    }

                    #endregion Log Headers

                    var acceptConnectionEventArgs = new RpcServerAcceptConnectionEventArgs(httpListenerContext);
                    try
                    {
                        // The handler decides through IsAccepted and may choose
                        // SelectedSubProtocol, which is read later for the handshake.
                        await webSocketListenerHandler.ServerAcceptConnectionAsync(acceptConnectionEventArgs)
                             .ConfigureAwait(continueOnCapturedContext: false);

                        if (!acceptConnectionEventArgs.IsAccepted)
                        {
                            Log.Core.TraceWarning($"WebSocketListener.{nameof(ListenerPumpAsync)} - Rejected: {acceptConnectionEventArgs}");
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors raised after Dispose has cleared the field come from shutdown, so
                        // they are not logged.
                        if (m_httpListener != null)
                        {
                            Log.Core.TraceError($"WebSocketListener.{nameof(ListenerPumpAsync)} - Error: {ex}");
                        }

                        httpListenerContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        httpListenerContext.Response.Close();
                        continue;
                    }

                    Log.Core.TraceInformation($"WebSocketListener.{nameof(ListenerPumpAsync)} - Accepting: {acceptConnectionEventArgs}");
                    WebSocketContext webSocketContext = null;
                    try
                    {
                        // The subprotocol chosen by the handler is passed to the handshake; a
                        // failed handshake gives 400.
                        webSocketContext = await httpListenerContext
                                               .AcceptWebSocketAsync(acceptConnectionEventArgs.SelectedSubProtocol) // returns a task because AcceptWebSocket could do a hand-shake
                                               .ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception ex)
                    {
                        if (m_httpListener != null)
                        {
                            Log.Core.TraceError($"WebSocketListener.{nameof(ListenerPumpAsync)} - Error: {ex}");
                        }

                        httpListenerContext.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        httpListenerContext.Response.Close();
                        continue;
                    }

                    // Not awaited, so this loop goes straight back to waiting for the next request
                    // while the connection runs on its own task.
                    Task.Run(() => webSocketListenerHandler.HandleNewConnectionAsync(
                                       acceptConnectionEventArgs, webSocketContext)); // Processing the server side of the connection in its own task
                }
                catch (Exception ex)
                {
                    // Also catches the failure of a pending GetContextAsync once Dispose stops the
                    // listener; the loop then sees the null field and ends.
                    if (m_httpListener != null)
                    {
                        try
                        {
                            Log.Core.TraceError($"WebSocketListener.{nameof(ListenerPumpAsync)} - Error: {ex}");
                        }
                        catch
                        {
                            // Ignore
                        }
                    }
                }
            }
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
            if (m_httpListener == null)
            {
                return;
            }

            // The null check above is only a shortcut; the exchange makes sure only one concurrent
            // caller stops the listener and waits.
            var httpListener = Interlocked.Exchange(ref m_httpListener, null);
            if (httpListener == null)
            {
                return;
            }

            // httpListener can close at any time beyond this point... from any thread... oh well...
            try
            {
                // Stopping makes the pumps' pending waits fail, which lets them leave their loops.
                httpListener.Stop();
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Core.TraceError($"WebSocketListener.{nameof(Dispose)} - Error: {ex}");
                }
                catch
                {
                    // Ignore
                }
            }

            // Wait for the listeners tasks to end
            var tasks = m_listenerPumpTasks;
            if (tasks != null)
            {
                try
                {
                    // WaitAll returns false on timeout, and that result is ignored; a faulted pump
                    // task surfaces here as an exception and is logged.
                    Task.WaitAll(tasks, m_disposeTimeout);
                }
                catch (Exception ex)
                {
                    try
                    {
                        Log.Core.TraceError($"WebSocketListener.{nameof(Dispose)} - Error: {ex}");
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }
        }

        #endregion Implementation of IDisposable

        private HttpListener m_httpListener;
        private IWebSocketListenerHandler m_webSocketListenerHandler;
        private Task[] m_listenerPumpTasks;

        /// <summary>
        /// Starts at the 10-second default until set through DisposeTimeout.
        /// </summary>
        private TimeSpan m_disposeTimeout = DefaultDisposeTimeout;
    }
}
