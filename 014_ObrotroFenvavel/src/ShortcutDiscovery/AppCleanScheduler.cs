/*
 * Keeps one shared scheduler that queues a delayed cleanup of the converted icon directory on the
 * thread pool. Each call to RunCleanupSchedule cancels the token handed to the previously queued
 * AppCleanTask and gives a fresh token to a new one. Repeated calls within the task's wait
 * therefore leave only the newest task to delete files. A registry-backed cache expiry lookup
 * falls back to the PubAppConst default when the key or value cannot be read.
 */
using System;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    /// <summary>
    /// Schedules a background cleanup of the converted icon files.
    /// </summary>
    public class AppCleanScheduler
    {
        /// <summary>
        /// Created lazily by GetAppCleanSchedulerInstance and shared by every caller of that
        /// method.
        /// </summary>
        private static AppCleanScheduler appCleanScheduler;
        /// <summary>
        /// Replaced on each RunCleanupSchedule call, so only the newest source's token is still
        /// uncancelled.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource(); 
        private long cacheExpiredTime = PubAppConst.TIME_CLEAN_PUB_APP_CACHE;

        /// <summary>
        /// Starts from the default and overwrites it only if the LocalMachine key opens and its
        /// value converts to Int64. A key that does not open returns the default. Any exception is
        /// logged, and whatever value time then holds is returned.
        /// </summary>
        private long GetPubAppCacheExpiredTime()
        {
            long time = PubAppConst.TIME_CLEAN_PUB_APP_CACHE;
            try
            {
                using(IRegistryKey k = new Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry().LocalMachine.OpenSubkey(PubAppConst.REG_KEY_PUBAPP)) 
                {
                    if (k == null)
                    {
                        return time;
                    }

                    try
                    {
                        time = Convert.ToInt64(
                            k.GetValue(PubAppConst.REG_VALUE_NAME_CACHE_EXPIRED_TIME));
                    }
                    finally
                    {
                        k.Close();
                    }
                }
            }
            catch (Exception e)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceError(String.Format("AppCleanScheduler.getPubAppCacheExpiredTime: Failed with exception: {0}", e.GetBaseException()));
                BrokerAgent.Log.ShortcutEnumeratorDebug.TraceInformation("Exception: {0}", e);
            }
            finally
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceExit(string.Format("AppCleanScheduler.getPubAppCacheExpiredTime: get cache expired time [{0}] from database.", time));
            }
            return time;
        }

        public static AppCleanScheduler GetAppCleanSchedulerInstance()
        {
            if (appCleanScheduler == null)
            {
                appCleanScheduler = new AppCleanScheduler();
            }

            return appCleanScheduler;
        }

        public void RunCleanupSchedule()
        {
            try
            {
                // The queued task checks its token after its delay, so an earlier task that was
                // cancelled here deletes nothing.
                cts.Cancel();
            }
            catch(Exception ex)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceInformation("cancel error {0}", ex);
            }
            finally
            {
                // The old source is disposed and replaced after cancelling, so the token queued
                // below always comes from a source that has not been cancelled.
                cts.Dispose();
                cts = new CancellationTokenSource();
            }
            AppCleanTask cleanTask = new AppCleanTask();
            // The token is passed boxed as the work item's object state, and AppCleanTask.run
            // casts it back to CancellationToken.
            ThreadPool.QueueUserWorkItem(new WaitCallback(cleanTask.run), cts.Token);
        }
    }
}
