/*
 * Reads the agent's proxy setting from the local machine registry and turns it into a WebProxy
 * only when the value reduces to a plain host and port. A missing value, a value ending in .pac, a
 * socks5 prefix, a value that does not split into exactly two colon-separated parts, or a parse
 * failure each yields null after a trace message. Callers must therefore treat null as "no proxy".
 * The PAC entry point always returns null.
 */
using System;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using System.Net;

#region Public API
namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    public static class ProxyConfig
    {
        /// <summary>
        /// Looks for a value in the proxy registry setting, and uses it if it is in the form of host:port
        /// </summary>
        public static WebProxy ReadProxyConfigAsHostPort()
        {
            string proxyRegistryValue;
            // The null-conditional on key below lets a missing subkey fall through as a null value
            // instead of throwing.
            using (var key = InformationManager.g_Registry.LocalMachine.OpenSubkey("Software\\Obrotro\\VirtualDesktopAgent"))
            {
                // This cast sits outside the try block, so a non-string registry value throws to
                // the caller rather than being logged.
                proxyRegistryValue = (string)key?.GetValue("ProxySettings");
            }

            if (proxyRegistryValue == null || proxyRegistryValue.EndsWith(".pac", StringComparison.InvariantCultureIgnoreCase))
            {
                Log.BrokerAgent.TraceError("ProxyConfig.ReadProxyConfigAsHostPort: " + (proxyRegistryValue == null ? "Failed to read registry 'ProxySettings'" : "PAC not supported"));
                return null;
            }

            try
            {
                const string protocolSeparator = "://";

                if (proxyRegistryValue.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) || proxyRegistryValue.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                {
                    proxyRegistryValue = proxyRegistryValue.Substring(proxyRegistryValue.IndexOf(protocolSeparator, StringComparison.InvariantCultureIgnoreCase) + protocolSeparator.Length);
                    Log.BrokerAgent.TraceInformation("ProxyConfig.ReadProxyConfigAsHostPort: Detected http/https protocol prefix in proxy settings, truncated to {0}", proxyRegistryValue);
                }
                else if (proxyRegistryValue.StartsWith("socks5://", StringComparison.InvariantCultureIgnoreCase))
                {
                    // SOCKS5 is not supported; the prefix is detected and this proxy line is ignored
                    Log.BrokerAgent.TraceInformation("ProxyConfig.ReadProxyConfigAsHostPort: Detected unsupported socks5 protocol prefix in proxy settings, ignoring");
                    return null;
                }

                // host:port
                var splits = proxyRegistryValue.Split(':');
                // An IPv6 literal gives more than two parts and is rejected, while a bare "proxy"
                // gives one part.
                if (splits.Length != 2)
                {
                    Log.BrokerAgent.TraceInformation("ProxyConfig.ReadProxyConfigAsHostPort: Registry key not in host:port format, ignoring");
                    return null;
                }

                // A non-numeric port such as "8080/x" makes int.Parse throw, and the catch below
                // turns that into null.
                return new WebProxy(splits[0], int.Parse(splits[1], System.Globalization.NumberFormatInfo.InvariantInfo));
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("ProxyConfig.ReadProxyConfigAsHostPort: Exception occurred while trying to read proxy setting from registry - {0}", ex);
            }

            return null;
        }

        public static WebProxy ReadProxyConfigViaPac(string url)
        {
            // The url argument is never read, so no PAC script is fetched or evaluated.
            Log.BrokerAgent.TraceError("ProxyConfig.ReadProxyConfigViaPac: PAC not supported");
            return null;
        }
    }
}
#endregion
