/*
 * Reads one desktop entry file through CtxIniConfigurationUtil and answers questions about it:
 * display name, comment, visibility, alias, executable, arguments, working directory and icon.
 * Every key is read from the section named by DESKTOP_FILE_KEY_DEFAULT_ACTION, which the
 * constructor sets once. The Exec value is split on spaces: the first token is the program, and
 * the rest are filtered for field codes. Icon lookup turns a bare icon name into a file path by
 * searching resolution folders, a pixmaps folder and finally a recursive find. GetIconPath then
 * hands that path to AppIconManager for .ico conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.Util;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public class AppInfoProviderImpl : IAppInfoProvider
    {
        /// <summary>
        /// Set once in the constructor, and every getter reads through it.
        /// </summary>
        private CtxIniConfigurationUtil iniConfUtil = null;

        public AppInfoProviderImpl(string conFilePath)
        {
            iniConfUtil = new CtxIniConfigurationUtil(conFilePath);
            // Fixes the section used by every later GetConfStringValueFromCurrentSection call.
            iniConfUtil.SetConfSection(PubAppConst.DESKTOP_FILE_KEY_DEFAULT_ACTION);
        }

        /// <summary>
        /// Skips the first Exec token, which is the program, and rebuilds the rest joined by single
        /// spaces, leaving out whole tokens that are desktop-entry field codes. For example, eog
        /// --new-window %U gives --new-window. A code glued to other text, such as --file=%f, forms
        /// a different token and is kept. With no arguments or only field codes, the empty operator
        /// string is returned.
        /// </summary>
        public string GetCommandLineArgs()
        {
            string exec = GetExecValue();
            StringBuilder sb = new StringBuilder();

            string[] temp = exec.Split(PubAppConst.OPERATOR_BLANK_SPACE, 
                StringSplitOptions.None);
            if (temp.Length >= 2)
            {
                for (int i = 1; i < temp.Length; i++)
                {
                    // Each listed case drops the token by breaking without appending; only the
                    // default branch writes to the builder.
                    switch (temp[i])
                    {
                        case "%f":
                        {
                            break;
                        }
                        case "%F":
                        {
                            break;
                        }
                        case "%u":
                        {
                            break;
                        }
                        case "%U":
                        {
                            break;
                        }
                        case "%d":
                        {
                            break;
                        }
                        case "%D":
                        {
                            break;
                        }
                        case "%n":
                        {
                            break;
                        }
                        case "%N":
                        {
                            break;
                        }
                        case "%i":
                        {
                            break;
                        }
                        case "%c":
                        {
                            break;
                        }
                        case "%k":
                        {
                            break;
                        }
                        case "%v":
                        {
                            break;
                        }
                        case "%m":
                        {
                            break;
                        }
                        default:
                        {
                                sb.Append(PubAppConst.OPERATOR_BLANK_SPACE);
                                sb.Append(temp[i]);
                                break;
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                // Trim removes the leading space added before the first kept token.
                return sb.ToString().Trim();
            }

            return PubAppConst.OPERATOR_EMPTY;
        }

        /**
         * Exec desktop file can be like format:
         * eog [file-argv] OR
         * /usr/bin/evince [file-argv].
         */
        public string GetCommandLineExec()
        {
            string exec = GetExecValue();
            if (string.IsNullOrEmpty(exec))
            {
                return PubAppConst.OPERATOR_EMPTY;
            }

            // Split with a space.
            string[] temp = exec.Split(
                PubAppConst.OPERATOR_BLANK_SPACE,
                StringSplitOptions.None);

            // Only the first space-separated token is returned, so /usr/bin/evince %U gives
            // /usr/bin/evince.
            string execFile = temp[0];
            BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                string.Format("AppInfoProviderImpl.getCommandLineExec: get exec {0} from executable program",
                    execFile));
            return execFile;
        }

        /// <summary>
        /// Comment value of the section, with the empty operator string passed as the fallback.
        /// </summary>
        public string GetDescription()
        {
            //Get comment string value.
            string comment = iniConfUtil.GetConfStringValueFromCurrentSection(
                PubAppConst.DESKTOP_FILE_KEY_COMMENT,
                PubAppConst.OPERATOR_EMPTY);

            return comment;
        }

        /// <summary>
        /// An empty name is returned as is, and ListAllAppsInfo treats it like any other name in
        /// its duplicate check.
        /// </summary>
        public string GetDisplayName()
        {
            //Get app name string value.
            string name = iniConfUtil.GetConfStringValueFromCurrentSection(
                PubAppConst.DESKTOP_FILE_KEY_NAME,
                PubAppConst.OPERATOR_EMPTY);

            return name;
        }

        /// <summary>
        /// Returns the converted .ico path, or the empty operator string when no source icon is
        /// resolved or conversion leaves no file. Each call may run the external converter when the
        /// .ico file does not exist yet.
        /// </summary>
        public string GetIconPath()
        {
            // icon may be relative path which needs to compute full path.
            string iconPath = GetLinuxIconPath();
            if (!string.IsNullOrEmpty(iconPath))
            {
                AppIconManager iconMgr = new AppIconManager(iconPath);
                return iconMgr.CovertToICOFormat();
            }

            return PubAppConst.OPERATOR_EMPTY;
        }

        /// <summary>
        /// A value containing a slash is used as given. Otherwise the name is looked up under each
        /// existing icon root built from XDG_DATA_DIRS entries, APP_FILE_DIR_DEFAULT and
        /// APP_FILE_DIR_LOCAL, and the HashSet merges duplicate roots. Per root it tries the
        /// resolution folders, then the pixmaps folder, then a recursive find, and returns the
        /// first hit. If no root yields a file, or no root exists, the result is the empty operator
        /// string.
        /// </summary>
        public string GetLinuxIconPath()
        {
            string iconPath = iniConfUtil.GetConfStringValueFromCurrentSection(
                PubAppConst.DESKTOP_FILE_KEY_ICON,
                PubAppConst.OPERATOR_EMPTY);

            if (string.IsNullOrEmpty(iconPath))
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceError(
                    "AppInfoProviderImpl.getLinuxIconPath: Invalid icon value defined in desktopfile.");
                return PubAppConst.OPERATOR_EMPTY;
            }

            //is a full path.
            if (iconPath.Contains(PubAppConst.OPERATOR_SLASH))
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                    string.Format(
                        "AppInfoProviderImpl.getLinuxIconPath: {0} is a full path. return it.",
                        iconPath));
                return iconPath;
            }

            string iconDir = null;
            HashSet<string> dirList = new HashSet<string>();

            // From XDG_DATA_DIRS environment variable get dirs.
            string envDataDirs = PubAppUtils.GetEnvValue(PubAppConst.ENV_XDG_DATA_DIRS);
            if (!string.IsNullOrEmpty(envDataDirs))
            {
                string[] dataDirs = envDataDirs.Split(PubAppConst.OPERATOR_SEPARATOR_COLON, StringSplitOptions.None);
                foreach (string dataDir in dataDirs)
                {
                    BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                        string.Format(
                            "AppInfoProviderImpl.getLinuxIconPath: search {0} under {1}.",
                            PubAppConst.APP_ICON_DIR_BASE, dataDir));

                    iconDir = dataDir + PubAppConst.APP_ICON_DIR_BASE;
                    if (Directory.Exists(iconDir))
                    {
                        dirList.Add(iconDir);
                    }
                }
            }

            iconDir = PubAppConst.APP_FILE_DIR_DEFAULT + PubAppConst.APP_ICON_DIR_BASE;
            if (Directory.Exists(iconDir))
            {
                dirList.Add(iconDir);
            }

            iconDir = PubAppConst.APP_FILE_DIR_LOCAL + PubAppConst.APP_ICON_DIR_BASE;
            if (Directory.Exists(iconDir))
            {
                dirList.Add(iconDir);
            }

            string returnPath = PubAppConst.OPERATOR_EMPTY;

            // Compute the full path.
            foreach (string dir in dirList)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                    string.Format("AppInfoProviderImpl.getLinuxIconPath: search icon under {0}",
                        dir));

                returnPath = GetIconResolutionPath(dir, iconPath);
                // The pixmaps check runs when no resolution icon was found. It also runs for an
                // icon named firefox in any letter case, where a pixmaps file is preferred over a
                // resolution match already found. It does not depend on dir, so it repeats for
                // every root.
                if (string.IsNullOrEmpty(returnPath) || iconPath.Equals("firefox",StringComparison.OrdinalIgnoreCase))
                {
                    //Quite complicated logic to match firefox.ico as result.
                    string iconUsrDir = PubAppConst.APP_FILE_DIR_DEFAULT + PubAppConst.APP_ICON_DIR_PIXMAPS;
                    // Suffixes are tried in APP_ICON_SUFFIX_TYPES order, and the first existing
                    // file wins.
                    foreach (string suffix in PubAppConst.APP_ICON_SUFFIX_TYPES)
                    {
                        string candidate = iconUsrDir + Path.DirectorySeparatorChar + iconPath +
                                           PubAppConst.OPERATOR_DOT + suffix;

                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                }

                //Search in 'hicolor' resoution directory.
                if (string.IsNullOrEmpty(returnPath))
                {
                    // find lists every file under dir named <icon>.png, <icon>.svg or <icon>.xpm;
                    // only the first output line is used, and only if it is non-empty.
                    string[] foundFiles = AgentUtils.ExecScriptMultiline(PubAppConst.COMMAND_FIND
                        , new[]
                        {
                            dir, "-name", iconPath + PubAppConst.OPERATOR_DOT + PubAppConst.APP_ICON_SUFFIX_PNG,
                            "-o", "-name", iconPath + PubAppConst.OPERATOR_DOT + PubAppConst.APP_ICON_SUFFIX_SVG,
                            "-o", "-name", iconPath + PubAppConst.OPERATOR_DOT + PubAppConst.APP_ICON_SUFFIX_XPM
                        });
                    if (foundFiles != null && foundFiles.Length > 0 && !string.IsNullOrEmpty(foundFiles[0]))
                    {
                        returnPath = foundFiles[0];
                        BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                            "Finally, return path " + returnPath + ".");
                        return returnPath;
                    }
                }

                // Reached with a resolution match, including a firefox one when no pixmaps file
                // existed.
                if (!string.IsNullOrEmpty(returnPath))
                {
                    return returnPath;
                }
            }

            // Empty here, because every root failed or dirList held no roots.
            return returnPath;
        }

        /// <summary>
        /// Uses the Path key when it is set. Otherwise it takes the directory part of the first
        /// Exec token, so /opt/app/run.sh %u gives /opt/app. A token with no slash, as in eog %U,
        /// or with a slash only at index 0, as in /run.sh, leaves the empty value read from the
        /// Path key.
        /// </summary>
        public string GetWorkingDirectory()
        {
            //
            // Working directory, optional
            // If specified, this is the working directory to run the program in.
            //
            string path = iniConfUtil.GetConfStringValueFromCurrentSection(
                PubAppConst.DESKTOP_FILE_KEY_PATH,
                PubAppConst.OPERATOR_EMPTY);

            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }

            //If it's empty.Then try to get working directory from executable file.
            //Exec can be /path/to/applicationtest.sh or /path/to/applicationtest.sh uri
            string exec = GetExecValue();
            if (string.IsNullOrEmpty(exec))
            {
                return PubAppConst.OPERATOR_EMPTY;
            }

            // Split with a space.
            string[] temp = exec.Split(
                PubAppConst.OPERATOR_BLANK_SPACE,
                StringSplitOptions.None);

            string execFile = temp[0];

            //execFile can be /path/to/applicationtest.sh
            int index = execFile.LastIndexOf(PubAppConst.OPERATOR_SLASH, StringComparison.Ordinal);
            if (index > 0)
            {
                path = execFile.Substring(0, index);
                BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                    string.Format(
                        "AppInfoProviderImpl.getWorkingDirectory: get working path {0} from executable program", path));
            }

            BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                string.Format("AppInfoProviderImpl.getWorkingDirectory: get working path {0}", path));
            return path;
        }

        /// <summary>
        /// Any non-empty value under the alias key counts as an alias, whatever it says.
        /// </summary>
        public bool IsAliasOf()
        {
            bool isAliasOf = false;

            //Get alias string value.
            string alias = iniConfUtil.GetConfStringValueFromCurrentSection(
                PubAppConst.DESKTOP_FILE_KEY_ALIAS,
                PubAppConst.OPERATOR_EMPTY);

            if (string.IsNullOrEmpty(alias))
            {
                isAliasOf = false;
            }
            else
            {
                isAliasOf = true;
            }

            BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                string.Format(
                    "Check {0} field return {1}",
                    PubAppConst.DESKTOP_FILE_KEY_ALIAS, isAliasOf));
            return isAliasOf;
        }

        /// <summary>
        /// Only the text true, in any letter case, hides the entry; an empty value or any other
        /// text returns false.
        /// </summary>
        public bool IsNoDisplay()
        {
            string value = iniConfUtil.GetConfStringValueFromCurrentSection(
                PubAppConst.DESKTOP_FILE_KEY_NODISPLAY,
                PubAppConst.OPERATOR_EMPTY);

            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            if (value.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exec value of the current section, with the empty operator string as fallback. Shared by
        /// GetCommandLineArgs, GetCommandLineExec and GetWorkingDirectory.
        /// </summary>
        private string GetExecValue()
        {
            string exec = iniConfUtil.GetConfStringValueFromCurrentSection(
                PubAppConst.DESKTOP_FILE_KEY_EXEC,
                PubAppConst.OPERATOR_EMPTY);

            return exec;
        }

        /// <summary>
        /// Looks in each immediate subdirectory of rootDir whose full path contains
        /// APP_ICON_DIR_RESOLUTION. For each one it appends APP_ICON_DIR_APPS and tries iconPrefix
        /// with each suffix, returning the first existing file in the order GetDirectories lists
        /// the folders. The contains test runs on the whole path, which includes rootDir itself. An
        /// error inside one folder is logged and the next folder is tried, but an exception from
        /// GetDirectories itself passes to the caller. Returns the empty operator string for a null
        /// root, an empty prefix or no match.
        /// </summary>
        private string GetIconResolutionPath(string rootDir, string iconPrefix)
        {
            if (rootDir == null || string.IsNullOrEmpty(iconPrefix))
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceError("AppInfoProviderImpl.getIconResolutionPath: Invalid parameter!");
                return PubAppConst.OPERATOR_EMPTY;
            }

            string[] names = Directory.GetDirectories(rootDir);
            foreach (string name in names)
            {
                string searchPath = PubAppConst.OPERATOR_EMPTY;
                if (name.Contains(PubAppConst.APP_ICON_DIR_RESOLUTION))
                {
                    try
                    {
                        searchPath = Path.GetFullPath(name);
                        searchPath = searchPath + PubAppConst.APP_ICON_DIR_APPS;

                        //match 48.png/48.xpm/48.svg
                        foreach (string suffix in PubAppConst.APP_ICON_SUFFIX_TYPES)
                        {
                            string candidate = searchPath + Path.DirectorySeparatorChar + iconPrefix +
                                               PubAppConst.OPERATOR_DOT + suffix;
                            if (File.Exists(candidate))
                            {
                                BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                                    string.Format(
                                        "AppInfoProviderImpl.getIconResolutionPath: The file {0} is found and returned",
                                        candidate));

                                return candidate;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        BrokerAgent.Log.ShortcutEnumerator.TraceError(string.Format("AppInfoProviderImpl.getIconResolutionPath: Failed with exception: {0}",e.Message));
                        BrokerAgent.Log.ShortcutEnumeratorDebug.TraceInformation("Exception: {0}", e);
                    }
                }
            }

            return PubAppConst.OPERATOR_EMPTY;
        }
    }
}
