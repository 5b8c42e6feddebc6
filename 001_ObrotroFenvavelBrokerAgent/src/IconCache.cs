/*
 * Manages the on-disk icon cache under the common application data folder, where each site has a
 * subfolder named by its GUID holding one .ico file per icon id. CacheIcons asks the ticketing
 * service for a list of ids and writes each returned icon into the site's folder, while
 * CleanupIconCache removes every other site's folder. Both methods catch and log exceptions
 * instead of throwing, and report an outcome to BrokerAgentLogging in a finally block when that
 * logging is enabled.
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
    public static class IconCache
    {
       public static void CleanupIconCache(string siteGuid)
       {
            string appDatafilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string cachePath = Path.Combine(appDatafilePath, "Obrotro\\IconCache");

            if (!Directory.Exists(cachePath))
            {
                // No cache folder means nothing to clean; this early return also skips the
                // finally-block report.
                return;
            }

            bool success = false;
            int numNotDeletedFiles = default(int);

            try
            {

            // Compares only the last path segment with siteGuid, ignoring case, so the current
            // site's folder is kept and all other subfolders are selected.
            var siteCachesToBeDeleted = Directory.EnumerateDirectories(cachePath)
                                                .Select(dir => dir)
                                                .Where(dir => string.Compare(Path.GetFileName(dir), siteGuid, StringComparison.OrdinalIgnoreCase) != 0);

                foreach (string dir in siteCachesToBeDeleted)
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (IOException ex)
                    {
                        // Counts folders, not single files, that failed with IOException; any
                        // other exception type leaves the loop and reaches the outer catch.
                        numNotDeletedFiles++;
                        Log.BrokerAgent.TraceError("IconCache:CleanupIconCache - IO Exception thrown when deleting {0} - {1}", dir, ex.ToString());
                    }
                }

                // Reached even when some folders could not be deleted, so success means the
                // enumeration finished.
                success = true;
            }
            catch (Exception ex2)
            {
                Log.BrokerAgent.TraceError("IconCache:CleanupIconCache - Exception thrown - " + ex2);
            }
            finally
            {
                if (BrokerAgentLogging.IsEnabled)
                {
                    BrokerAgentLogging.LogIconsCacheCleanup(siteGuid, appDatafilePath, cachePath, numNotDeletedFiles, success);
                }
            }
        }


        public static void CacheIcons(IList<int> iconList, string appDatafilePath, controller.ITicketing ticketingService, Guid siteGuid)
        {
            bool success = false;
            int numIconsFetched = default(int);

            try
            {
                var rq = new cgip.GetIconsRequest() { IconsToFetch = iconList };
                cgip.GetIconsReply zdssIconsReply = ticketingService.GetIcons(rq);

                // A partial reply is logged as information, an empty one as an error.
                if (zdssIconsReply.Icons.Count > 0 && zdssIconsReply.Icons.Count != iconList.Count)
                {
                    Log.BrokerAgent.TraceInformation("IconCache:CacheIcons - Failed to fetch some icons");
                }
                else if (zdssIconsReply.Icons.Count == 0)
                {
                    Log.BrokerAgent.TraceError("IconCache:CacheIcons - No icons were fecthed when {0} were requested", iconList.Count);
                }

                if (zdssIconsReply.Icons.Count <= 0)
                {
                    // An empty reply writes nothing, and success stays false for the report.
                    return;
                }

                foreach (var keyValuePair in zdssIconsReply.Icons)
                {
                    string iconPath = string.Format(CultureInfo.CurrentCulture, "Obrotro\\IconCache\\{0}\\{1}.ico", siteGuid, keyValuePair.Key);
                    // CreateNew throws if the file already exists; the outer catch then skips the
                    // remaining icons and success stays false, so callers pass only ids not yet on
                    // disk.
                    using (var br = new BinaryWriter(new FileStream(Path.Combine(appDatafilePath, iconPath), FileMode.CreateNew, FileAccess.Write, FileShare.Write)))
                    {
                        br.Write(keyValuePair.Value);
                        br.Close();
                    }
                }

                success = true;
                // Counts icons in the reply, which can be fewer than requested.
                numIconsFetched = zdssIconsReply.Icons.Count;
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("IconCache:CacheIcons - Exception thrown - " + ex);
            }
            finally
            {
                if (BrokerAgentLogging.IsEnabled)
                {
                    BrokerAgentLogging.LogIconsCacheAdd(siteGuid, appDatafilePath, numIconsFetched, success);
                }
            }
        }
    }  // class
} // namespace
