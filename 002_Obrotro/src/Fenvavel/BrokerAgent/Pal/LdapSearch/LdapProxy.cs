/*
 * Performs an LDAP attribute lookup through a local service over a Unix domain socket. The query
 * goes out as one ASCII string and the reply comes back as a separator-delimited list of values.
 * Search retries on any exception and returns null if every attempt fails.
 */
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.PolicyUtilities;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.LdapSearch
{
    public class LdapProxy : ILdapSearch
    {
        private static string LdapServiceAddress = "/var/xdl/.ldapserver";

        private static char   LDAP_SEPARATOR = ';';

        private static int MAX_MSG_LEN = 1024 * 1024;

        public IList<string> Search(string baseDN, string filter, string attrName)
        {
            IList<string> attrValues = null;
            Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            UnixDomainSocketEndPoint ldapserver = new UnixDomainSocketEndPoint(LdapServiceAddress);
            // The three parts are joined by ';': for example "dc=x", "(cn=y)" and "mail" give
            // "dc=x;(cn=y);mail".
            var ldapQueryStr = baseDN + LDAP_SEPARATOR
                + filter + LDAP_SEPARATOR
                + attrName;

            // A single Receive fills at most MAX_MSG_LEN (1 MiB) bytes, and only the first
            // recvBytes of them are decoded.
            byte[] recvBuffer = new byte[MAX_MSG_LEN];

            byte[] sendBuffer = System.Text.Encoding.ASCII.GetBytes(ldapQueryStr);

            bool succeed = false;
            int retry = 0;
            // Retries up to 10 times on a fresh socket, one second apart.
            while (!succeed && retry < 10)
            {
                retry++;

                try
                {
                    socket.Connect(ldapserver);
                    Log.BrokerAgent.TraceInformation("LdapProxy: Send Ldap search request to Ldap proxy service.");
                    socket.Send(sendBuffer);

                    // recvBytes is 0 if the peer closes without replying, which yields an empty
                    // list rather than a retry.
                    int recvBytes = socket.Receive(recvBuffer);
                    byte[] attrValuesInByte = new byte[recvBytes];
                    Array.Copy(recvBuffer, 0, attrValuesInByte, 0, recvBytes);
                    string attrValuesInStr = System.Text.Encoding.ASCII.GetString(attrValuesInByte);

                    // Empty entries are dropped, so "a;;b;" yields [a, b].
                    attrValues = attrValuesInStr.Split(LDAP_SEPARATOR ,StringSplitOptions.RemoveEmptyEntries);

                    succeed = true;
                }
                catch (Exception exception)
                {
                    Log.BrokerAgent.TraceInformation("LdapProxy: Error performing ldap search, retry count {0}", retry);
                    Log.BrokerAgent.TraceError(exception.Message);
                    BrokerAgentDebug.TraceInformation(exception.StackTrace);
                    // A socket whose Connect failed is not reused; it is closed and replaced
                    // before the sleep.
                    socket.Close();
                    socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    Thread.Sleep(1000); // 1s

                    continue;
                }
            }

            socket.Close();

            // Null after ten failed attempts, which take about ten seconds of sleeping in total.
            return attrValues;
        }
    }
}
