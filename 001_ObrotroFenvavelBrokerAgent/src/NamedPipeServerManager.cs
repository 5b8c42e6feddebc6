/*
 * Serves one-line text requests over a Windows named pipe. StartServer waits for a client and
 * finds the client's Windows session from its process id. It splits the line into a request key
 * and optional JSON, passes them with a session key to the injected handler, and writes the reply
 * back. Afterwards the stream is disconnected and either handed to a fresh StartServer task or
 * removed and disposed by CleanUp. The Lock object guards the server list and the disposing flag,
 * which Dispose sets before disposing every listed stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public sealed class NamedPipeServerManager : IDisposable
    {
        private string PipeName;
        /// <summary>
        /// Takes the session key, the request key and the JSON argument (null when the client sent
        /// only a key), and returns the text written back to the client as one line.
        /// </summary>
        private Func<Guid, string, string, string> RequestHandler;
        /// <summary>
        /// Seconds slept after a failed connection before the stream is recycled; 5 gives
        /// Thread.Sleep(5000).
        /// </summary>
        private int RetryInSeconds;
        /// <summary>
        /// Shared by every connection thread, so it is only read or changed inside lock (Lock).
        /// </summary>
        private List<NamedPipeServerStream> ListOfPipedServers = new List<NamedPipeServerStream>();
        /// <summary>
        /// Set by Dispose and read under Lock, so that a failing or finishing StartServer stops
        /// recycling its stream.
        /// </summary>
        private bool NamedPipeServerDisposing = false;
        private int MaxNumberOfInstances { get; set; }
        /// <summary>
        /// Initialize schedules this many tasks, and IsServerRequired turns false once the list
        /// holds more streams than this.
        /// </summary>
        private int MinNumberOfInstances { get; set; }

        private Object Lock = new object();
        public NamedPipeServerManager(string pipeName, int minNumberOfInstances, int maxNumberOfInstances, int retryInSeconds, Func<Guid, string, string, string> requestHandler)
        {
            Log.BrokerAgent.TraceEntry("NamedPipeServerManager Starting server pipeName {0}, minServerInstances {1}, maxServerInstances {2}", pipeName, minNumberOfInstances, maxNumberOfInstances);
            PipeName = pipeName;
            MinNumberOfInstances = minNumberOfInstances;
            MaxNumberOfInstances = maxNumberOfInstances;
            RequestHandler = requestHandler;
            RetryInSeconds = retryInSeconds;
        }

        public void Initialize()
        {
            Log.BrokerAgent.TraceEntry("NamedPipeServerManager.Initialize Enter Creating {0} servers ...", MinNumberOfInstances);
            NamedPipeServerDisposing = false;
            for (int count = 0; count < MinNumberOfInstances; count++)
            {               
                // Fire-and-forget: Initialize returns without waiting for these pool tasks.
                Task.Factory.StartNew(() => StartNewPipeServerInstance(false));
            }           
        }

        /// <summary>
        /// With disposeAfterConnection true the stream serves one connection and is then disposed
        /// instead of reused.
        /// </summary>
        private void StartServer(NamedPipeServerStream pipeServer, bool disposeAfterConnection = false)
        {
            try
            {
                Log.BrokerAgent.TraceInformation("NamedPipeServerManager.StartServer Waiting for connection ...");
                // Blocks this thread until a client connects.
                pipeServer.WaitForConnection();
                // Scheduled before the request is handled, so another instance call runs while
                // this client is being served.
                Task.Factory.StartNew(() => StartNewPipeServerInstance(true));
                StreamReader sr = new StreamReader(pipeServer);
                StreamWriter sw = new StreamWriter(pipeServer);
                // The session comes from the client's process id, which is 0 if the native lookup
                // fails.
                var sessionId = GetSessionIdOfClient(pipeServer);
                // Split on single spaces, so "key {\"a\":1}" gives two parts, but JSON containing
                // spaces gives more parts and is rejected below.
                string[] requestList = sr.ReadLine()?.Split(' ');
                var result = "";

                if ((requestList != null && requestList.Length < 1) || (requestList != null && requestList.Length > 2))
                {
                    Log.BrokerAgent.TraceError("NamedPipeServerManager.StartServer Invalid parameter length in request");
                }
                else
                {
                    // One part passes a null JSON argument; two parts pass the second part as
                    // JSON.
                    result = requestList != null && requestList.Length == 1
                        ? GetResponseData(sessionId, requestList[0])
                        : GetResponseData(sessionId, requestList[0], requestList[1]);
                }

                // Runs for rejected requests too, so the client always gets a line back, empty in
                // that case.
                sw.WriteLine(result);
                sw.Flush();
                // Waits until the client has read the reply before the finally block disconnects.
                pipeServer.WaitForPipeDrain();
            }
            catch(Exception e)
            {
                // An exception seen while Dispose has run ends this thread without the retry
                // sleep.
                lock (Lock)
                {
                    if (NamedPipeServerDisposing)
                    {
                        Log.BrokerAgent.TraceInformation("NamedPipeServerManager.StartServer NampedPipe server disposing ...");
                        return;
                    }
                }
                Log.BrokerAgent.TraceError("NamedPipeServerManager.StartServer Exception thrown {0}, sleeping for {1} seconds before retry", e.Message, RetryInSeconds);
                // Blocks this pool thread for the full retry delay before the finally block
                // recycles the stream.
                Thread.Sleep(RetryInSeconds * 1000);
            }
            finally
            {
                Log.BrokerAgent.TraceInformation("NamedPipeServerManager.StartServer Disconnecting pipe server ...");
                // The stream must be disconnected before WaitForConnection can be called on it
                // again.
                if (pipeServer.IsConnected)
                {
                    pipeServer.Disconnect();
                }
                if (!disposeAfterConnection && IsServerRequired())
                {
                    Task.Run(() => StartServer(pipeServer, false));
                }
                else
                {
                    CleanUp(pipeServer);
                }
            }
        }

        private string GetResponseData(int sessionId, string requestKey, string requestJson = null)
        {
            // Converts the Windows session id into the Guid session key the handler expects.
            Guid sessionKey = InformationManager.g_SessionIdKeyConversion.SessionIdToSessionKey(sessionId);
            Log.BrokerAgent.TraceInformation("NamedPipeServerManager.GetResponseData namedPipe: {0} sessionKey: {1} winsessionId: {2} requestKey: {3} requestJson: {4}", PipeName, sessionKey, sessionId, requestKey, requestJson);
            return RequestHandler.Invoke(sessionKey, requestKey, requestJson);
        }

        private static int GetSessionIdOfClient(NamedPipeServerStream pipeServer)
        {
            var clientId = Convert.ToInt32(GetNamedPipeClientProcessId(pipeServer));
            // Process.GetProcessById throws if the client process has already exited;
            // StartServer's catch then sleeps and retries.
            var sessionId = Process.GetProcessById(clientId).SessionId;
            Log.BrokerAgent.TraceInformation("NamedPipeServerManager.GetSessionIdOfClient Client connected from pid {0} sessionId {1}", clientId, sessionId);
            return sessionId;            
        }

        private bool IsServerRequired()
        {
            lock (Lock)
            {
                // Only logged; the decision below depends on the total count, not on connections.
                var connectedServer = ListOfPipedServers.Where(s => s.IsConnected.Equals(true)).Count();
                Log.BrokerAgent.TraceInformation("NamedPipeServerManager.IsServerRequired Total: {0} IsConnected: {1} IsDisposing: {2}", ListOfPipedServers.Count(), connectedServer, NamedPipeServerDisposing);
                // With MinNumberOfInstances 2, a list of 3 returns false and the caller disposes
                // its stream.
                if (ListOfPipedServers.Count() > MinNumberOfInstances || NamedPipeServerDisposing)
                {
                    return false;
                }
                return true;
            }
        }

        private void StartNewPipeServerInstance(bool disposeAfterConnection)
        {         
            lock (Lock)
            {
                // Returns at once while the list is below the maximum and only logs once it is at
                // or above it.
                if (ListOfPipedServers.Count < MaxNumberOfInstances)
                {
                    return;
                }
                Log.BrokerAgent.TraceInformation("Max limit of number of PipeServer instances reached!");
            }
        }

        /// <summary>
        /// The current process owner gets full control; any authenticated user may read and write.
        /// </summary>
        private static PipeSecurity GetNamedPipeSecurityConfig()
        {
            PipeSecurity pipeSecurity = new PipeSecurity();
            SecurityIdentifier si = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

            pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(si, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return pipeSecurity;
        }

        private void CleanUp(NamedPipeServerStream pipeServer)
        {
            lock (Lock)
            {
                Log.BrokerAgent.TraceInformation("NamedPipeServerManager.CleanUp Disposing unrequired instance of pipeServer ...");
                ListOfPipedServers.Remove(pipeServer);
                pipeServer.Dispose();
            }
        }

        public static uint GetNamedPipeClientProcessId(PipeStream pipeServer)
        {
            uint ClientProcessId;
            // Passes the raw handle, so the stream must not be disposed while this call runs.
            bool pidFound = NativeMethods.GetNamedPipeClientProcessId(pipeServer.SafePipeHandle.DangerousGetHandle(), out ClientProcessId);
            if (pidFound)
            {
                return ClientProcessId;
            }
            // 0 signals failure to the caller, which still looks up that process id.
            return 0;
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern bool GetNamedPipeClientProcessId(System.IntPtr Pipe, out UInt32 ClientProcessId);

        }

        public void Dispose()
        {
            lock (Lock)
            {
                Log.BrokerAgent.TraceInformation("NamedPipeServerManager.Dispose Disposing {0} NamedPipeServer instances", ListOfPipedServers.Count);
                // The flag is set first, under the same lock, so threads whose waits fail on the
                // disposed streams see it and stop.
                NamedPipeServerDisposing = true;
                foreach (var pipeServer in ListOfPipedServers)
                {
                    pipeServer.Dispose();
                }
                ListOfPipedServers.Clear();
                GC.SuppressFinalize(this);
            }
        }
    }
}
