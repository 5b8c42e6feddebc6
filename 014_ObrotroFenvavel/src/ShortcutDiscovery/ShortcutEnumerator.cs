/*
 * StartMenuShortcutL is a plain holder of six shortcut strings with get and set pairs.
 * ShortcutEnumerator returns a list of them, fetching it from AppInfoManagerImpl on the first
 * Execute and keeping it on the instance, then running the clean-up schedule of the scheduler from
 * AppCleanScheduler.GetAppCleanSchedulerInstance on every call. IsShortcutPathValid only tests
 * whether a file exists.
 */
using System.Collections.Generic;
using System.IO;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public class StartMenuShortcutL
    {
        protected string commandLineArguments;
        protected string commandLineExecutable;
        protected string description;
        protected string displayName;
        protected string shortcutPath;
        protected string workingDirectory;

        public string GetCommandLineArguments()
        {
            return commandLineArguments;
        }

        public void SetCommandLineArguments(string value)
        {
            commandLineArguments = value;
        }

        public string GetCommandLineExecutable()
        {
            return commandLineExecutable;
        }

        public void SetCommandLineExecutable(string value)
        {
            commandLineExecutable = value;
        }

        public string GetDescription()
        {
            return description;
        }

        public void SetDescription(string value)
        {
            description = value;
        }

        public string GetDisplayName()
        {
            return displayName;
        }

        public void SetDisplayName(string value)
        {
            displayName = value;
        }

        public string GetShortcutPath()
        {
            return shortcutPath;
        }

        public void SetShortcutPath(string value)
        {
            shortcutPath = value;
        }

        public string GetWorkingDirectory()
        {
            return workingDirectory;
        }

        public void SetWorkingDirectory(string value)
        {
            workingDirectory = value;
        }
    }

    public class ShortcutEnumerator
	{
		/// <summary>
		/// Null means not loaded yet; Execute fills it on first use, and a list set through
		/// SetListStartMenuShortcut is returned as-is instead of being fetched.
		/// </summary>
		private List<StartMenuShortcutL> listStartMenuShortcut = null;
		public List<StartMenuShortcutL> GetListStartMenuShortcut(){
			return listStartMenuShortcut;
		}
		public void SetListStartMenuShortcut(List<StartMenuShortcutL> _listStartMenuShortcut){
			listStartMenuShortcut = _listStartMenuShortcut;
		}

		public List<StartMenuShortcutL> Execute(){
            BrokerAgent.Log.ShortcutEnumerator.TraceEntry ("ShortcutEnumerator.Execute");

			IAppInfoManager manager = new AppInfoManagerImpl ();
			// The manager is built even when the cached list is used; ListAllAppsInfo is called
			// only while the list is null, so later calls on the same instance return the same
			// list object.
			var appList = GetListStartMenuShortcut ();
			if (appList == null) {
				appList = manager.ListAllAppsInfo ();
				SetListStartMenuShortcut (appList);
			}

			// Clean-up runs after the list is obtained, on both the fetch path and the cached
			// path.
			var cleaner  = AppCleanScheduler.GetAppCleanSchedulerInstance();
			cleaner.RunCleanupSchedule ();

			BrokerAgent.Log.ShortcutEnumerator.TraceExit ("ShortcutEnumerator.Execute");
            return appList;
        }

		public bool IsShortcutPathValid(string shortcutPath)
		{
			bool ret = false;
			// File.Exists gives false for null, empty or malformed paths and for directories, so
			// only an existing file counts.
			if (File.Exists(shortcutPath))
			{
				ret = true;
			}
			return ret;
		}

    }
}
