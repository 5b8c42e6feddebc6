/*
 * Asks a local policy service to evaluate machine policy by connecting to a Unix domain socket and
 * sending a fixed ASCII string. The work runs on a new thread, so the caller returns at once. The
 * thread makes up to ten attempts, one second apart, and opens a new socket after each failure. No
 * reply is read, so success means only that Send returned.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PolicyTrigger
{
    public class PolicyTrigger : IPolicyTrigger
    {
        /// <summary>
        /// Nothing about the outcome reaches the caller except through the logs. Each call starts
        /// its own thread, so calls can overlap.
        /// </summary>
        public void TriggerMachinePolicyEvaluation()
        {
            Thread thread = new Thread(TriggerMachinePolicyEvaluation_Internal);
            thread.Start();
        }

        private static void TriggerMachinePolicyEvaluation_Internal()
        {
            Socket policyRequestSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            UnixDomainSocketEndPoint policyRequestEndPoint = new UnixDomainSocketEndPoint(PolicyServiceAddress);
            byte[] securityString = Encoding.ASCII.GetBytes(MachinePolicySecurityString);

            bool triggerDone = false;
            int retry = 0;

            // If all ten attempts fail, the thread spends about ten seconds sleeping, plus the
            // time spent on connect attempts.
            while (!triggerDone && retry < 10)
            {
                retry++;
                try
                {
                    policyRequestSocket.Connect(policyRequestEndPoint);

                    Log.BrokerAgent.TraceInformation("PolicyTrigger: Send machine policy evaluation request to policy service.");

                    policyRequestSocket.Send(securityString);

                    // The attempt counts as done as soon as Send returns, with no answer from the
                    // service.
                    triggerDone = true;

                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceInformation("PolicyTrigger: Error performing machine policy evaluation, retry count {0}", retry);
                    Log.BrokerAgent.TraceError(ex.Message);
                    BrokerAgentDebug.TraceInformation(ex.StackTrace);

                    // A closed socket cannot be reconnected, so each retry starts on a fresh one.
                    policyRequestSocket.Close();
                    policyRequestSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);

                    Thread.Sleep(1000);
                }
            }

            // This closes the socket from the last attempt in both outcomes.
            policyRequestSocket.Close();
        }

        private static string PolicyServiceAddress = "/var/xdl/.policyserver";
        private static string MachinePolicySecurityString = "obrotro_policy_service_security_check_string:-1";
    }
}
