/*
 * Sends an LDAP search to a local service as one ASCII message over a Unix domain socket and
 * splits the reply on semicolons into a list of values. The base DN, filter and attribute name are
 * joined with semicolons into the request. Each attempt connects, sends and reads once. Failures
 * are retried up to ten times, one second apart. If every attempt fails, the method returns null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.IO;

using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.LdapSearch
{
    public class LdapProxy : ILdapSearch
    {
        /// <summary>
        /// The caller gets null after ten failed attempts, and an empty array when the reply holds
        /// only separators.
        /// </summary>
        public IList<string> Search(string baseDN, string filter, string attrName)
        {
            IList<string> ret = null;
            Socket ldapRequestSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            UnixDomainSocketEndPoint ldapRequestEndPoint = new UnixDomainSocketEndPoint(LdapServiceAddress);
            // For example, baseDN "dc=x", filter "(uid=a)" and attrName "mail" become
            // "dc=x;(uid=a);mail". The parts are joined without any escaping.
            string queryRequest = baseDN + LDAP_SEPARATOR + filter + LDAP_SEPARATOR + attrName;
            // Only the bytes returned by one Receive call are used, at most 1 MiB.
            byte[] queryResult = new byte[MAX_MSG_LEN];
            byte[] queryRequestBuff = Encoding.ASCII.GetBytes(queryRequest);

            bool done = false;
            int retry = 0;
            while (!done && retry < 10)
            {
                retry++;
                try
                {
                    ldapRequestSocket.Connect(ldapRequestEndPoint);

                    Log.BrokerAgent.TraceInformation("LdapProxy: Send Ldap search request to Ldap proxy service.");

                    ldapRequestSocket.Send(queryRequestBuff);

                    int recvLen = ldapRequestSocket.Receive(queryResult);
                    byte[] recvResult = new byte[recvLen];
                    Array.Copy(queryResult, 0, recvResult, 0, recvLen);

                    // RemoveEmptyEntries drops blanks, so a reply of "a;;b;" yields ["a", "b"].
                    ret = Encoding.ASCII.GetString(recvResult).Split(new char[] { LDAP_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
                    done = true;
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceInformation("LdapProxy: Error performing ldap search, retry count {0}", retry);
                    Log.BrokerAgent.TraceError(ex.Message);
                    BrokerAgentDebug.TraceInformation(ex.StackTrace);

                    // A failure at any step, including decoding, retries the whole exchange on a
                    // new socket after one second.
                    ldapRequestSocket.Close();
                    ldapRequestSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    Thread.Sleep(1000);
                }
            }

            // This closes the last socket, whether the loop ended in success or ran out of
            // retries.
            ldapRequestSocket.Close();

            return ret;
        }

        private static string LdapServiceAddress = "/var/xdl/.ldapserver";
        private static char LDAP_SEPARATOR = ';';
        private static int MAX_MSG_LEN = 1024 * 1024;
    }
}
