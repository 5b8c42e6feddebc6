/*
 * Runs one delayed cleanup pass on a thread-pool thread. It waits five minutes, gives up if a
 * newer schedule cancelled it, and then deletes every file directly inside the converted icon
 * directory.
 */
using System;
using System.IO;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    internal class AppCleanTask 
    {
        public void run(object state)
        {
            /* 
             * Wait the enumeration procedure ending.
             * Start clean.
             */
            BrokerAgent.Log.ShortcutEnumerator.TraceInformation("AppCleanThread.run: run clean up thread to delete the application cache."
                    + $"{DateTime.Now}");
            // Blocks this pool thread for the whole wait, and the token is checked only once the
            // wait ends.
            Thread.Sleep(TimeSpan.FromSeconds(300));
            // A newer schedule cancelled this run; its own task cleans later.
            if (((CancellationToken)state).IsCancellationRequested) return;
            BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                string.Format("AppCleanThread.run: run clean up thread to delete the converted .ico file under {0}.",
                    PubAppConst.APP_WINDOWS_TYPE_ICON_DIR));

            try
            {
                // GetFiles lists only the top level and returns a snapshot, so the Exists check
                // skips entries removed since. A directory that does not exist raises
                // DirectoryNotFoundException, which is an IOException and is logged by the catch
                // below. The first failing delete also ends the loop there.
                foreach (string filePath in Directory.GetFiles(PubAppConst.APP_WINDOWS_TYPE_ICON_DIR))
                {
                    if(File.Exists(filePath))  File.Delete(filePath);
                    BrokerAgent.Log.ShortcutEnumerator.TraceInformation(string.Format("AppCleanScheduler.run:  clean icon file {0} ",
                        filePath));
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceError(string.Format("AppCleanScheduler.run:  Failed with exception: {0}", e.GetBaseException()));
                BrokerAgent.Log.ShortcutEnumeratorDebug.TraceInformation("Exception: {0}", e);
            }
        }
    }
}
