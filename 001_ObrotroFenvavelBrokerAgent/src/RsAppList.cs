/*
 * Builds the application list for one site: it first makes sure every icon the apps reference is
 * in the on-disk cache, fetching missing ones in batches through IconCache.CacheIcons, and then
 * creates an AgentRsApp for each app, which reads its icon from that cache. Failures while
 * preparing the cache are logged and do not stop the list from being built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using cgip = Obrotro.Fenvavel.Protocol.Cbp;
using controller = Obrotro.Fenvavel.Protocol.Controller;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class RsAppList : IRsAppList
    {
        private readonly AgentRsApp[] m_Apps;

        public RsAppList(IList<cgip.ReverseSeamlessApp> theApps, controller.ITicketing ticketingService, Guid siteGuid, int maxIconsToFetch)
        {
            string appDatafilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string cachePath = Path.Combine(appDatafilePath, "Obrotro\\IconCache");

            cachePath = Path.Combine(cachePath, siteGuid.ToString());

            try
            {
                if (!Directory.Exists(cachePath))
                {
                    Directory.CreateDirectory(cachePath);
                }
                // Keeps the IconUid of each app whose cached file under the site folder does not
                // exist yet.
                var iconsNotInCache = theApps.Select(reverseSeamlessApp => new { reverseSeamlessApp, iconUid = reverseSeamlessApp.IconUid })
                    .Where(a => a.iconUid.HasValue)
                    .Where(a => a.iconUid.HasValue)
                    .Select(a => new { a, fileName = string.Format(CultureInfo.CurrentCulture, "Obrotro\\IconCache\\{0}\\{1}.ico", siteGuid, a.iconUid) })
                    .Select(a => new { a, filePath = Path.Combine(appDatafilePath, a.fileName) })
                    .Where(a => !File.Exists(a.filePath))
                    .Select(a => a.a.a.iconUid.Value).ToList();

                // Several apps can share an icon, so each id is requested only once.
                iconsNotInCache = iconsNotInCache.Distinct().ToList();

                if (ticketingService != null && iconsNotInCache.Count > 0)
                {
                    // getting icons ftom fenvavel, 
                    //if number of icons asked are more than batch size supported by fenvavel then we will make multiple calls
                    int numIconsFetched = 0;
                    while (numIconsFetched < iconsNotInCache.Count)
                    {
                        // The batch is maxIconsToFetch, or whatever remains if fewer: with 12
                        // missing and a maximum of 5, batches are 5, 5 and then 5 - (5 + 10 - 12)
                        // = 2.
                        int numIconsInBatch = maxIconsToFetch + numIconsFetched > iconsNotInCache.Count ? maxIconsToFetch - (maxIconsToFetch + numIconsFetched - iconsNotInCache.Count) : maxIconsToFetch;
                        IconCache.CacheIcons(iconsNotInCache.GetRange(numIconsFetched, numIconsInBatch), appDatafilePath, ticketingService, siteGuid);
                        numIconsFetched = numIconsFetched + numIconsInBatch;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("RSAppList:RSAppList Exception - " + ex);
            }

            var appList = new List<AgentRsApp>();
            // Runs after the cache step even if it threw, so apps whose icons are still missing
            // get no icon.
            appList.AddRange(theApps.Select(app => new AgentRsApp(app, appDatafilePath, siteGuid)));
            m_Apps = appList.ToArray();
        }

        public int Count
        {
            get { return (m_Apps == null) ? 0 : m_Apps.Length; }
        }

        public System.Collections.IList Apps
        {
            // Returns the internal array as a non-generic IList.
            get { return m_Apps; }
        }
    }
}
