/*
 * Asks a local policy service, over a Unix domain socket, to evaluate machine policy and then user
 * policy for each active session. TriggerMachinePolicyEvaluation starts one background thread that
 * sends the machine request, waits one second on the caller's thread, then starts a second thread.
 * That thread reads session ids from the registry, keeps the active ones and sends one request per
 * session. The machine request expects no answer, while each user request waits for a one-byte
 * reply. Both paths sleep RequestIntervalInMillisecond between failed attempts and stop after
 * MaxRetryToPolicyServer attempts.
 */
using Obrotro.Fenvavel.BrokerAgent.Log;
using static Obrotro.Fenvavel.BrokerAgent.PolicyUtilities;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PolicyTrigger
{
    public class PolicyTrigger : IPolicyTrigger
    {
        private static string PolicyServiceAddress = "/var/xdl/.policyserver";

        /// <summary>
        /// Sent unchanged as the whole machine request; no reply is read for it.
        /// </summary>
        private static string MachinePolicySecurityString = "obrotro_policy_service_security_check_string:-1";

        private const int MaxRetryToPolicyServer = 10;

        private const int RequestIntervalInMillisecond = 1000;

        /// <summary>
        /// Prefix of each user request; the session id is appended in decimal.
        /// </summary>
        private const string ObrotroPolicySecurityString = "obrotro_policy_service_security_check_string:";

        /// <summary>
        /// The threads are not joined, so the user thread is held back only by the one-second sleep
        /// and machine evaluation may still be running when user requests start; this method itself
        /// returns after about one second.
        /// </summary>
        public void TriggerMachinePolicyEvaluation()
        {
            // We cannot do user policy evaluation until machine policy evaluation is done.
            // So trigger machine policy evaluation in new thread first, then do user
            // one.
            (new Thread(TriggerMachinePolicyEvaluation_Internal)).Start();

            Thread.Sleep(RequestIntervalInMillisecond);
            (new Thread(TriggerUserPolicyEvaluation)).Start();
        }

        #region machine policy evaluation trigger

        private static void TriggerMachinePolicyEvaluation_Internal()
        {
            // A socket whose Connect failed is replaced with a new one before the next retry.
            Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            UnixDomainSocketEndPoint policyServer = new UnixDomainSocketEndPoint(PolicyServiceAddress);

            byte[] sendbuff = System.Text.Encoding.ASCII.GetBytes(MachinePolicySecurityString);

            bool succeed = false;
            int retry = 0;
            // At most ten attempts; an attempt succeeds when Connect and Send both return without
            // throwing.
            while (!succeed && retry < MaxRetryToPolicyServer)
            {
                retry++;

                try
                {
                    socket.Connect(policyServer);
                    Log.BrokerAgent.TraceInformation("PolicyTrigger: Send machine policy evaluation request to policy service.");
                    socket.Send(sendbuff);

                    succeed = true;
                }
                catch (Exception exception)
                {
                    Log.BrokerAgent.TraceInformation("PolicyTrigger: Error performing machine policy evaluation, retry count {0}", retry);
                    socket.Close();
                    socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    Log.BrokerAgent.TraceError(exception.Message);
                    BrokerAgentDebug.TraceInformation(exception.StackTrace);
                    Thread.Sleep(RequestIntervalInMillisecond);
                    continue;
                }
            }

            // On success this closes the connected socket; after ten failures it closes the last
            // fresh, unconnected one.
            socket.Close();
        }

        #endregion machine policy evaluation trigger


        #region user policy evaluation trigger

        private static void TriggerUserPolicyEvaluation()
        {
            // An empty list covers both the case of no active sessions and a failed registry
            // query, so both log the same message.
            List<int> sessionIds = GetUserSessions();
            if (sessionIds.Count > 0)
            {
                TriggerUserPolicyEvaluation_Iter(sessionIds);
            }
            else
            {
                Log.BrokerAgent.TraceInformation("PolicyTrigger: No user session found");
            }
        }

        private static List<int> GetUserSessions()
        {
            var sessionIds = new List<int>();
            // Each value under this key holds a session id; the value names serve only to look the
            // values up.
            var ctxSessionListKey = new Registry.Registry().LocalMachine.OpenSubkey(@"Software\Obrotro\Ica\Session\CtxSessions");

            // A missing key returns the empty list created above.
            if (ctxSessionListKey != null)
            {
                try
                {
                    // The list doesn't contain information of session status
                    sessionIds = ctxSessionListKey.GetValueNames().Select(valueName => Convert.ToInt32(ctxSessionListKey.GetValue(valueName)))
                        .Where(sessionId => PolicySettingsFactory.CreateSessionParametersAccessor(sessionId).SessionState.Equals(Accessors.Session_State.Active))
                        .ToList();
                }
                catch (Exception exception)
                {
                    // Reached if a value cannot be converted to int or a state lookup throws;
                    // sessionIds then keeps its empty initial list, so no session is returned,
                    // including any that were already checked.
                    Log.BrokerAgent.TraceInformation("PolicyTrigger: Exception thrown when query user session(s)");
                    Log.BrokerAgent.TraceError(exception.Message);
                    BrokerAgentDebug.TraceInformation(exception.StackTrace);
                }
            }

            return sessionIds;
        }

        // Try to evaluate user policy one by one
        private static void TriggerUserPolicyEvaluation_Iter(List<int> sessionIds)
        {
            UnixDomainSocketEndPoint policyServer = new UnixDomainSocketEndPoint(PolicyServiceAddress);

            byte[] recvbuff = new byte[1];

            // Declared outside the foreach, so the ten-attempt budget is shared by all sessions;
            // once it is spent, later sessions are logged but no request is sent for them.
            int retry = 0;

            foreach (var sessionId in sessionIds)
            {
                Log.BrokerAgent.TraceInformation("PolicyTrigger: Send user policy evaluation request to policy service. SessionId: {0}", sessionId);

                while (retry < MaxRetryToPolicyServer)
                {
                    try
                    {
                        Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);

                        socket.Connect(policyServer);

                        // For session 5 this sends the prefix followed by "5".
                        socket.Send(System.Text.Encoding.ASCII.GetBytes(ObrotroPolicySecurityString + sessionId.ToString()));

                        // Waits for a single status byte; 0 bytes received means the service
                        // closed without replying.
                        int bytes = socket.Receive(recvbuff, 1, SocketFlags.None);

                        socket.Shutdown(SocketShutdown.Both);

                        socket.Close();

                        // Only a single byte of value 0 counts as success.
                        if (bytes == 1 && recvbuff[0] == 0)
                        {
                            Log.BrokerAgent.TraceInformation("PolicyTrigger: user policy evaluation succceed");
                        }
                        else
                        {
                            Log.BrokerAgent.TraceError("PolicyTrigger: Policy server response unexpected. Received bytes: {0}, buff[0]: {1}", bytes, recvbuff[0]);
                        }

                        // Leaves the retry loop whether the reply was good or not, so an
                        // unexpected reply is logged but not retried.
                        break;
                    }
                    // We don't need to differentiate exceptions here: retry for all exceptions thrown (SocketException)
                    catch (SocketException exception)
                    {
                        // Only SocketException is caught here; any other exception propagates out
                        // of this method.
                        Log.BrokerAgent.TraceInformation("PolicyTrigger: Error triggering user policy evaluation, retry count {0}", retry);
                        Log.BrokerAgent.TraceError(exception.Message);
                        BrokerAgentDebug.TraceInformation(exception.StackTrace);
                        ++retry;

                        Thread.Sleep(RequestIntervalInMillisecond);
                    }
                }
            }
        }

        #endregion  user policy evaluation trigger
    }
}
