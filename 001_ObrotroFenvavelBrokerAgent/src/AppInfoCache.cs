using System;
using System.Collections.Generic;
using System.Linq;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using System.Security.Cryptography.X509Certificates;


namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// A cached entry for an app: the app's launch info together with
    /// the time at which that launch info expires.
    /// </summary>
    public class CachedAppLaunchInfo
    {
        /// <summary>
        /// The real application launch info.
        /// </summary>
        public AgentValidateAppReply ActualAppLaunchInfo { get; private set; }

        /// <summary>
        /// When does this app launch info expire
        /// </summary>
        public DateTime AppLaunchInfoExpirationTime { get; set; }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="actualAppLaunchInfo"></param>
        /// <param name="appLaunchInfoExpirationTime"></param>
        public CachedAppLaunchInfo(AgentValidateAppReply actualAppLaunchInfo, DateTime appLaunchInfoExpirationTime)
        {
            ActualAppLaunchInfo = actualAppLaunchInfo;
            AppLaunchInfoExpirationTime = appLaunchInfoExpirationTime;
        }

        /// <summary>
        /// whether this app launch info has expired
        /// </summary>
        public bool IsExpired
        {
            get
            {
                // The expiry time must be in UTC because it is compared with DateTime.UtcNow. The
                // test is strictly less-than, so an entry is still valid at the exact instant it
                // expires.
                return AppLaunchInfoExpirationTime < DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// Extension methods over a caller-owned dictionary of cached launch info, keyed by browser
    /// name.
    /// </summary>
    public static class CachedAppInfoRetriever
    {
        /// <summary>
        /// Retrieve the CachedAppLaunchInfo from cache if for an app with certain name exists.
        /// An expired entry is removed from the cache dictionary.
        /// </summary>
        /// <param name="appLaunchInfos">a dictionary of CachedAppLaunchInfo objects keyed by browser name.</param>
        /// <param name="browserName"></param>
        /// <returns>App Launch info for the given app name</returns>
        public static CachedAppLaunchInfo GetCachedAppInfo(this IDictionary<string, CachedAppLaunchInfo> appLaunchInfos, string browserName)
        {
            CachedAppLaunchInfo cachedApp;
            // browserName must be non-null, since dictionary lookups reject a null key.
            bool found = appLaunchInfos.TryGetValue(browserName, out cachedApp);

            if (found)
            {
                // An expired entry is treated as a miss, so the caller receives null.
                if (cachedApp.IsExpired)
                {
                    // the app info has expired
                    cachedApp = null;

                    // An expired entry is removed from the caller's dictionary during the lookup.
                    // A later lookup for the same name finds nothing and is logged only as a miss,
                    // not as a removal.
                    appLaunchInfos.Remove(browserName);

                    if (BrokerAgentLogging.IsEnabled)
                    {
                        // trace cache removal
                        BrokerAgentLogging.LogAppCacheRemoval(browserName);

                        // trace cache miss
                        BrokerAgentLogging.LogAppCacheMiss(browserName);
                    }
                }
                else
                {
                    // trace cache hit
                    if (BrokerAgentLogging.IsEnabled)
                    {
                        // A hit requires ActualAppLaunchInfo and its AppLaunchInfo to be non-null;
                        // otherwise building this log line throws.
                        BrokerAgentLogging.LogAppCacheHit(browserName, cachedApp.ActualAppLaunchInfo.AppLaunchInfo.ResourceType.ToString());
                    }
                }
            }
            else
            {
                // trace cache miss
                if (BrokerAgentLogging.IsEnabled)
                {
                    BrokerAgentLogging.LogAppCacheMiss(browserName);
                };
            }

            // The result is null when the name is absent or its entry has expired.
            return cachedApp;
        }
    }
}
