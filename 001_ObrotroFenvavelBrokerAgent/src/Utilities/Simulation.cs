/*
 * Logs a user on through the native LogonUser call and returns the raw token handle, throwing
 * Win32Exception when the call fails.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    using System;
    using System.ComponentModel;
    using System.Security.Principal;

    public static class Simulation
    {  
        
        public static IntPtr LogonUser(string username, string password, string domain)
        {
            // Takes password before domain, but passes them to the full overload in domain,
            // password order, using a network-cleartext logon and the default provider.
            return LogonUser(username, domain, password, LogonType.Logon32LogonNetworkCleartext, LogonProvider.Logon32ProviderDefault);
        }

        public static IntPtr LogonUser(string username, string domain, string password, 
            LogonType logonType, LogonProvider provider)
        {
            Log.BrokerAgent.TraceEntry("Simulation::LogonUser - Entered - user={0}, domain={1}, logonType={2}, provider={3}", username, domain, logonType, provider);
            IntPtr token;
            if (!NativeMethods.LogonUser(username, domain, password, (int)logonType, (int)provider, out token))
            {
                throw new Win32Exception();
            }
            return token;
        }
    } 
}
