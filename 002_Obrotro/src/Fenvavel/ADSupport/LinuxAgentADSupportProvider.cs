/*
 * Looks up this machine's computer object over LDAP through LdapProxy searches. FindThisComputerDN
 * runs hostname -f, and FindThisComputerSid puts that output into a dNSHostName filter to read
 * objectSid. FindAttributesForComputerSid takes a SID and runs three separate objectSid searches
 * for servicePrincipalName, sAMAccountName and dNSHostName. Every value spliced into a filter
 * first passes through EscapeLdapFilterValue. The farm lookups here return null; subclasses
 * override them and set m_farm, which this class owns and releases in Dispose(true).
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Principal;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.Pal.LdapSearch;
using Obrotro.Fenvavel.Util;

namespace Obrotro.Fenvavel.ADSupport
{
    public class LinuxAgentADSupportProvider : IAgentADSupportProvider
    {
        /// <summary>
        /// This class never assigns the farm itself; subclasses set it, and Dispose(true) disposes
        /// it and clears it.
        /// </summary>
        protected IAgentADFarm m_farm;

        public IAgentADFarm Farm => m_farm;

        ~LinuxAgentADSupportProvider()
        {
            // Passes false so the finalizer leaves m_farm alone, since that object may already
            // have been finalized.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose managed resources
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clearing the field after disposal makes a second Dispose call do nothing.
                if (m_farm != null)
                {
                    m_farm.Dispose();
                    m_farm = null;
                }
            }
        }

        public string FindThisComputerSid()
        {
            string sid = null;

            ILdapSearch ldapSearch = new LdapProxy();
            IList<string> result =
                ldapSearch.Search("computerSid",
                    "(&(objectclass=computer)(dNSHostName=" + EscapeLdapFilterValue(FindThisComputerDN()) + "))",
                    "objectSid");

            // Only the first returned value is used; a null or empty result leaves sid null, which
            // is logged and returned.
            if (result != null && result.Count > 0)
            {
                sid = result[0];
            }

            Log.BrokerAgent.TraceInformation("FindThisComputerSid: found as {0}", sid);
            return sid;
        }
        public string FindThisComputerDN()
        {
            // Runs hostname with -f and returns the script output unchanged.
            string binary = @"/bin/hostname";
            string[] args = new string[] { "-f" };
            string output = AgentUtils.ExecScript(binary, args);
            return output;
        }

        public AgentComputerAttributes FindAttributesForComputerSid(string computerSid)
        {
            Log.BrokerAgent.TraceEntry("FindAttributesForComputerSid - Entry");

            // Spns starts as an empty array so the string.Join in the log below, and callers, get
            // an array even when no SPN is found; SamAccountName and Dns stay unset if their
            // searches return nothing.
            AgentComputerAttributes result = new AgentComputerAttributes
            {
                Spns = new string[0]
            };

            Log.BrokerAgent.TraceInformation("Using SID : {0}", computerSid);

            try
            {
                ILdapSearch ldapSearch = new LdapProxy();
                IList<string> spnsResult = ldapSearch.Search("NONE",
                    "(objectSid=" + EscapeLdapFilterValue(computerSid) + ")",
                    "servicePrincipalName");
                if (spnsResult != null && spnsResult.Count > 0)
                {
                    // Copies into a new array sized to the result, replacing the empty default.
                    result.Spns = new string[spnsResult.Count];
                    spnsResult.CopyTo(result.Spns, 0);
                }

                IList<string> samResult = ldapSearch.Search("NONE",
                    "(objectSid=" + EscapeLdapFilterValue(computerSid) + ")",
                    "sAMAccountName");
                if (samResult != null && samResult.Count > 0)
                {
                    result.SamAccountName = samResult[0];
                }

                IList<string> dnsResult =
                    ldapSearch.Search("NONE", "(objectSid=" + EscapeLdapFilterValue(computerSid) + ")",
                        "dNSHostName");
                if (dnsResult != null && dnsResult.Count > 0)
                {
                    result.Dns = dnsResult[0];
                }

                Log.BrokerAgent.TraceInformation(
                    "FindAttributesForComputerSid - Get sAMAccountName: {0}, dNSHostName: {1}, servicePrincipalName: {2}",
                    result.SamAccountName,
                    result.Dns,
                    string.Join(", ", result.Spns)
                );
            }
            catch (Exception e)
            {
                // Any failure, including one from creating the proxy, is logged and rethrown as
                // FailedToGetAttributes, so callers never receive a partially filled result.
                Log.BrokerAgent.TraceError("FindAttributesForComputerSid:Error getting attributes from SID Error {0}\n{1}",
                    computerSid, e);
                throw new ADSupportException(ADSupportError.FailedToGetAttributes, e);
            }

            Log.BrokerAgent.TraceExit("FindAttributesForComputerSid - Exit");
            return result;
        }

        public virtual IAgentADFarm FindFarmByGuid(string farmGuid)
        {
            return null;
        }

        public virtual IAgentADFarm FindFarmByDN(string distinguishedName)
        {
            return null;
        }

        public virtual string FindObjectDN(string objectGuid)
        {
            return null;
        }

        public Guid? FindThisComputerParentOU()
        {
            // Returns Guid.Empty, not null, even though the return type allows null.
            return Guid.Empty;
        }

        /// <summary>
        /// Escapes the LDAP filter special characters backslash, asterisk, parentheses and NUL as a
        /// backslash plus two hex digits, following RFC 4515. For example "a*b(c)" becomes
        /// "a\2ab\28c\29". The backslash is escaped too, so existing backslashes in the input
        /// cannot start escape sequences. Null or empty input comes back unchanged, so a null SID
        /// produces the filter "(objectSid=)".
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append(@"\5c");
                        break;
                    case '*':
                        escaped.Append(@"\2a");
                        break;
                    case '(':
                        escaped.Append(@"\28");
                        break;
                    case ')':
                        escaped.Append(@"\29");
                        break;
                    case '\0':
                        escaped.Append(@"\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }

            return escaped.ToString();
        }
    }
}
