/*
 * Builds the list of launchable applications from Linux desktop entry files. It collects candidate
 * applications directories from XDG_DATA_HOME, each XDG_DATA_DIRS entry and two fixed locations,
 * then greps them recursively for files with an application Type line and caches the matches per
 * directory. ListAllAppsInfo reads each file through AppInfoProviderImpl and drops hidden, alias
 * and repeated-name entries. It converts each icon and gives every application its own icon path,
 * linking numbered copies when icons collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.Util;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public class AppInfoManagerImpl: IAppInfoManager
    {
        /// <summary>
        /// Pattern for grep -i: a line starting with type, optional spaces, '=', optional spaces
        /// and application, so both Type=Application and type = application match.
        /// </summary>
        private readonly string PUB_APP_REG_TYPE = "^type *= *application";
        /// <summary>
        /// Key is the directory's index in the search list and value is its matching files.
        /// GetPubAppDesktopFiles fills it once and reuses it while it is non-empty.
        /// </summary>
        private Dictionary<int, List<string>> desktopFileMap = new Dictionary<int, List<string>>();

        // Max count of different same ico files.
        private readonly int MAX_DUPLICATED_ICO_CNT = 10;

        /// <summary>
        /// Trims the parent, appends APP_FILE_DIR_BASE and collapses doubled slashes, then adds the
        /// result if it exists and is not already listed. Returns the new entry's index, or -1 for
        /// an empty parent, a directory that does not exist or a duplicate, which keeps every list
        /// entry unique.
        /// </summary>
        private int AddDesktopFileDirs(string desktopFileParentDir, List<string> desktopFileDirList)
        {
            if (string.IsNullOrEmpty(desktopFileParentDir))
            {
                BrokerAgent.Log.BrokerAgent.TraceError("AddDesktopFileDirs, {0}, string is NULL or empty.", desktopFileParentDir);
                return -1;
            }

            desktopFileParentDir = desktopFileParentDir.Trim();
            string subDir = desktopFileParentDir + PubAppConst.APP_FILE_DIR_BASE;
            subDir = subDir.Replace(PubAppConst.OPERATOR_DOUBLE_SLASH, PubAppConst.OPERATOR_SLASH);
            if (!Directory.Exists(subDir))
            {
                BrokerAgent.Log.BrokerAgent.TraceError("AddDesktopFileDirs, Directory not exists. {0}", subDir);
                return -1;
            }

            if (!desktopFileDirList.Contains(subDir))
            {
                desktopFileDirList.Add(subDir);
                BrokerAgent.Log.BrokerAgent.TraceInformation("AddDesktopFileDirs, Add(fullPath). {0}. indexof {1}", subDir,
                    desktopFileDirList.IndexOf(subDir));

                return desktopFileDirList.IndexOf(subDir);
            }

            return -1;
        }

        /// <summary>
        /// Search order is XDG_DATA_HOME, then each XDG_DATA_DIRS entry in turn, then
        /// APP_FILE_DIR_LOCAL and APP_FILE_DIR_DEFAULT. Empty pieces from a list such as a::b are
        /// refused by AddDesktopFileDirs.
        /// </summary>
        private List<string> GetDesktopFileDirs()
        {
            BrokerAgent.Log.ShortcutEnumerator.TraceEntry("GetDesktopFileDirs");
            List<string> desktopFileDirList = new List<string>();

            string path = PubAppUtils.GetEnvValue(PubAppConst.ENV_XDG_DATA_HOME);
            BrokerAgent.Log.BrokerAgent.TraceInformation("[" + path + "] is path of ENV_XDG_DATA_HOME");
            AddDesktopFileDirs(path, desktopFileDirList);

            string envDataDirs = PubAppUtils.GetEnvValue(PubAppConst.ENV_XDG_DATA_DIRS);
            BrokerAgent.Log.BrokerAgent.TraceInformation("[" + envDataDirs + "] is path of ENV_XDG_DATA_DIRS");

            if (!string.IsNullOrEmpty(envDataDirs))
            {
                if (envDataDirs.Contains(PubAppConst.OPERATOR_SEPARATOR_COLON.ToString()))
                {
                    string[] temp = envDataDirs.Split(PubAppConst.OPERATOR_SEPARATOR_COLON, StringSplitOptions.None);
                    foreach (string base2 in temp)
                    {
                        AddDesktopFileDirs(base2, desktopFileDirList);
                    }
                }
                else
                {
                    AddDesktopFileDirs(envDataDirs, desktopFileDirList);
                }
            }

            AddDesktopFileDirs(PubAppConst.APP_FILE_DIR_LOCAL, desktopFileDirList);
            AddDesktopFileDirs(PubAppConst.APP_FILE_DIR_DEFAULT, desktopFileDirList);
            BrokerAgent.Log.ShortcutEnumerator.TraceExit("GetDesktopFileDirs");
            return desktopFileDirList;
        }

        /// <summary>
        /// Returns the cached map when it holds entries; an empty result is rebuilt on the next
        /// call. A directory where grep finds nothing gets no map entry.
        /// </summary>
        private Dictionary<int, List<string>> GetPubAppDesktopFiles()
        {
            if (desktopFileMap.Count != 0)
            {
                return desktopFileMap;
            }

            List<string> desktopFileDirList = GetDesktopFileDirs();
            foreach (var dir in desktopFileDirList)
            {
                var greped = AgentUtils.ExecScriptMultiline(PubAppConst.COMMAND_GREP
                        , new[] { "-i", "-e", PUB_APP_REG_TYPE, "-R", dir });

                if (greped == null || (greped.Length == 0))
                {
                    continue;
                }

                List<string> temp = new List<string>();
                foreach (var r in greped)
                {
                    // grep -R prints path:matched-line, so the text before the first colon is the
                    // file path. A file with several matching lines appears once per line, and the
                    // name check in ListAllAppsInfo drops the repeats.
                    var res = r.Split(PubAppConst.OPERATOR_SEPARATOR_COLON, StringSplitOptions.None);

                    if (res != null && !string.IsNullOrEmpty(res[0]))
                    {
                        temp.Add(res[0]);
                    }
                }

                // Keys cannot repeat because GetDesktopFileDirs returns each directory once, so
                // Add never meets a duplicate key.
                desktopFileMap.Add(desktopFileDirList.IndexOf(dir), temp);
            }

            return desktopFileMap;
        }

        /// <summary>
        /// Each file is checked in turn. NoDisplay and alias entries are skipped, and a display
        /// name seen before, including an empty one, skips the file, so the first file read for a
        /// name wins. Any exception while handling a file is logged and drops only that file.
        /// </summary>
        public List<StartMenuShortcutL> ListAllAppsInfo()
        {
            List<StartMenuShortcutL> apps = new List<StartMenuShortcutL>();
            List<string> foundNames = new List<string>();
            List<string> foundIconPaths = new List<string>();
            Dictionary<int, List<string>> desktopFileMap = GetPubAppDesktopFiles();
            foreach (List<string> fileList in desktopFileMap.Values)
            {
                foreach (var fileName in fileList)
                {
                    try
                    {
                        IAppInfoProvider providerImpl = new AppInfoProviderImpl(fileName);
                        if (providerImpl.IsNoDisplay())
                        {
                            BrokerAgent.Log.BrokerAgent.TraceInformation(
                                string.Format(
                                    "AppInfoManagerImpl.listAllAppsInfo: The desktop file {0} defines NoDisplay=true which means not show this in desktop menu",
                                    fileName));
                            continue;
                        }

                        if (providerImpl.IsAliasOf())
                        {
                            BrokerAgent.Log.BrokerAgent.TraceInformation(
                                string.Format(
                                    "AppInfoManagerImpl.listAllAppsInfo: The desktop file {0} is an alias of other desktop file.",
                                    fileName));
                            continue;
                        }

                        // The name is recorded before the icon step, so even if this entry is
                        // later dropped for too many icon duplicates, its name still blocks later
                        // files.
                        string name = providerImpl.GetDisplayName();
                        if (foundNames.Contains(name))
                        {
                            BrokerAgent.Log.BrokerAgent.TraceInformation(
                                string.Format(
                                    "AppInfoManagerImpl.listAllAppsInfo: The application {0} has existed. Bypass it.",
                                    name));
                            continue;
                        }

                        foundNames.Add(name);

                        string description = providerImpl.GetDescription();
                        // GetIconPath converts the icon on disk as a side effect. It returns the
                        // .ico path, or an empty string when resolution or conversion fails. An
                        // empty path is still kept and takes part in the duplicate check below.
                        string iconPath = providerImpl.GetIconPath();
                        if (string.IsNullOrEmpty(iconPath))
                        {
                            BrokerAgent.Log.BrokerAgentDebug.TraceInformation("Empty item: " + name);
                            BrokerAgent.Log.BrokerAgentDebug.TraceInformation("Empty description: " + description);
                            BrokerAgent.Log.BrokerAgent.TraceInformation("find icon path is empty temporary continue.");
                        }

                        int index = 1;
                        bool ret = true;
                        // While the icon path is already taken, a numbered symlink is made from
                        // the current path. Trace: if firefox.ico is taken, index 1 gives
                        // firefox1.ico. If that is taken too, index 2 links from firefox1.ico and
                        // gives firefox12.ico, because each round starts from the previous result.
                        while (foundIconPaths.Contains(iconPath))
                        {
                            BrokerAgent.Log.BrokerAgent.TraceInformation(string.Format(
                                "AppInfoManagerImpl.listAllAppsInfo: Should not have the same icon [{0}] for different application.",
                                iconPath));

                            // If it needs more than 10 duplication, the existed one is what we expect.
                            if (index >= MAX_DUPLICATED_ICO_CNT)
                            {
                                BrokerAgent.Log.BrokerAgent.TraceError(
                                    string.Format("AppInfoManagerImpl.listAllAppsInfo: more than [{0}] same ico files.",
                                        index));
                                // With index starting at 1, at most nine links are tried; if the
                                // path is still taken when index reaches 10, the application is
                                // left out of the result.
                                ret = false;
                                break;
                            }

                            AppIconManager iconMgr = new AppIconManager(iconPath);
                            // If linking throws an IOException this becomes the empty string,
                            // which may itself be taken already and so loops again.
                            iconPath = iconMgr.CreateLinkForSameICO(index);
                            index++;
                        }

                        if (ret)
                        {
                            // Recorded so that later applications with the same icon are given a
                            // link instead.
                            foundIconPaths.Add(iconPath);
                        }
                        else
                        {
                            continue;
                        }

                        string pathWorkingDirectory = providerImpl.GetWorkingDirectory();
                        string commandLine = providerImpl.GetCommandLineExec();
                        string commandLineArgs = providerImpl.GetCommandLineArgs();
                        StartMenuShortcutL app = new StartMenuShortcutL();
                        app.SetDisplayName(name);
                        app.SetDescription(description);
                        // The shortcut path field carries the unique .ico path chosen above, not
                        // the desktop file path.
                        app.SetShortcutPath(iconPath);
                        app.SetWorkingDirectory(pathWorkingDirectory);
                        app.SetCommandLineExecutable(commandLine);
                        app.SetCommandLineArguments(commandLineArgs);
                        apps.Add(app);
                    }
                    catch (Exception e)
                    {
                        BrokerAgent.Log.BrokerAgent.TraceError(string.Format("AppInfoManagerImpl.listAllAppsInfo: Failed with exception: {0}", e.Message));
                        BrokerAgent.Log.BrokerAgentDebug.TraceInformation("Exception: {0}", e);
                    }
                }
            }

            BrokerAgent.Log.BrokerAgent.TraceInformation(
                string.Format("AppInfoManagerImpl.listAllAppsInfo: Finally return {0} application entries.",
                    apps.Count));
            // Dump the all info.
            for (int i = 0; i < apps.Count; i++)
            {
                // Debug-only dump of every returned entry, one block per index.
                StartMenuShortcutL app = apps[i];
                BrokerAgent.Log.BrokerAgentDebug.TraceInformation(string.Format("-------------------------{0}--------------------------",i));
                BrokerAgent.Log.BrokerAgentDebug.TraceInformation(string.Format("AppInfoManagerImpl.listAllAppsInfo: displayName={0}, description={1}, iconPath={2}, workingDir={3}, commandLine={4}, commandLineArgs={5}.",
                    app.GetDisplayName(), app.GetDescription(),
                    app.GetShortcutPath(), app.GetWorkingDirectory(), app.GetCommandLineExecutable(), app.GetCommandLineArguments()));
            }

            return apps;
        }
    }
}
