/*
 * Maps a Linux icon file to a .ico file in the shared icon directory and manages that file. It
 * derives the target path, converts the source with an external tool, deletes the target, or
 * creates numbered symlinks to it. GetICOPath computes and caches the target path on first use,
 * and the other methods go through it or IsICOExisted, so they can be called in any order. Whether
 * a conversion worked is judged only by whether the target file exists afterwards.
 */
using System;
using System.IO;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.Util;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public class AppIconManager
    {
        /// <summary>
        /// Source icon path given to the constructor. ListAllAppsInfo passes an already converted
        /// .ico path here.
        /// </summary>
        private string iconPath = null;
        /// <summary>
        /// Cached target path, null until GetICOPath first runs.
        /// </summary>
        private string windowsIconPath = null;
 
        public AppIconManager(string iconPath)
        {
            this.iconPath = iconPath;
            
            // CreateDirectory returns the existing directory when it is already there, so every
            // instance can call it.
            DirectoryInfo di = Directory.CreateDirectory(PubAppConst.APP_WINDOWS_TYPE_ICON_DIR);
            if (!di.Exists)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceError("AppIconManager.AppIconManager: Create icon temp directory failed."); 
            }
        }


        /// <summary>
        /// Takes the last segment after OPERATOR_FILE_SEPARATOR, drops its final extension, and
        /// joins the result to the icon directory with the ico suffix. For example, with '/' and
        /// '.' as the operators and 'ico' as the suffix, /usr/share/pixmaps/firefox.png yields
        /// &lt;icon dir&gt;/firefox.ico. The result is stored in windowsIconPath and returned
        /// directly on later calls.
        /// </summary>
        public string GetICOPath()
        {
            string[] temp = iconPath.Split(
                PubAppConst.OPERATOR_FILE_SEPARATOR,
                StringSplitOptions.None);
            string iconFileName = null;
            string iconFileFullName = null;

            if (!string.IsNullOrEmpty(windowsIconPath))
            {
                return windowsIconPath;
            }

            int idxAppName = temp.Length - 1;
            if (idxAppName >= 0)
            {
                iconFileName = temp[idxAppName];
            }
            else
            {
                iconFileName = iconPath;
            }

            //remove .png of app name.
            int idxDot = iconFileName.LastIndexOf(PubAppConst.OPERATOR_DOT, StringComparison.Ordinal);
            // A dot at index 0 is kept, so a name like .hidden is not reduced to an empty string.
            if (idxDot > 0)
            {
                iconFileFullName = iconFileName.Substring(0, idxDot);
            }
            else
            {
                iconFileFullName = iconFileName;
            }

            windowsIconPath = PubAppConst.APP_WINDOWS_TYPE_ICON_DIR + Path.DirectorySeparatorChar + iconFileFullName +
                              PubAppConst.OPERATOR_DOT + PubAppConst.APP_ICON_SUFFIX_ICO;
            BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                string.Format("AppIconManager.getICOPath: Get .ico file full path: {0}", windowsIconPath));
            return windowsIconPath;
        }

        public Boolean IsICOExisted()
        {
            if (string.IsNullOrEmpty(windowsIconPath))
            {
                GetICOPath();
            }
            return File.Exists(windowsIconPath);
        }

        /// <summary>
        /// Covert to ICO file format unless the converted file already exists.
        /// </summary>
        public string CovertToICOFormat()
        {
            if (IsICOExisted())
            {
                return windowsIconPath;
            }

            // RHEL 8 and later use COMMAND_ICOTOOL. Other systems use COMMAND_CONVERT, and SVG
            // sources are resized to 128x128 first.
            if (PubAppUtils.IsRHEL8orAbove())
            {
                AgentUtils.ExecScript(PubAppConst.COMMAND_ICOTOOL,
                    new[] {"-c -o ", windowsIconPath, iconPath});
            }
            else
            {
                if (iconPath.EndsWith("svg", StringComparison.OrdinalIgnoreCase))
                {
                    AgentUtils.ExecScript(PubAppConst.COMMAND_CONVERT,
                        new[] {iconPath, "-resize 128x128", windowsIconPath});
                }
                else
                {
                    AgentUtils.ExecScript(PubAppConst.COMMAND_CONVERT,
                        new[] {iconPath, windowsIconPath});
                }
            }

            // The tool's exit status is not read; success means only that the target file now
            // exists, and otherwise the empty operator string is returned.
            if (IsICOExisted())
            {
                return windowsIconPath;
            }

            return PubAppConst.OPERATOR_EMPTY;
        }

        /// <summary>
        /// Returns true when the file is gone afterwards or never existed, and false when it still
        /// exists after the delete.
        /// </summary>
        public Boolean DeleteICO()
        {
            if (IsICOExisted())
            {
                File.Delete(windowsIconPath);
                return !File.Exists(windowsIconPath);
            }

            BrokerAgent.Log.ShortcutEnumerator.TraceInformation("IsICOExisted() == false, no ico impact.");
            return true;
        }

        /// <summary>
        /// Cuts at the last dot of the target path, normally the dot GetICOPath placed before the
        /// suffix. When there is no dot past index 0, it returns the empty operator string.
        /// </summary>
        public string GetWinICOPathWithoutSuffix()
        {
            string path = GetICOPath();
            int idxDot = path.LastIndexOf(PubAppConst.OPERATOR_DOT, StringComparison.Ordinal);
            if (idxDot > 0)
                path = path.Substring(0, idxDot);
            else
                path = PubAppConst.OPERATOR_EMPTY;

            BrokerAgent.Log.ShortcutEnumerator.TraceInformation(
                string.Format("AppIconManager.getWinICOPathWithoutSuffix: Get windows .ico file path without .ico suffix.{0}",
                    path));
            return path;
        }

        /// <summary>
        /// Builds &lt;target without suffix&gt;&lt;suffix&gt;.&lt;ico suffix&gt;, so firefox.ico
        /// with suffix 1 gives firefox1.ico. It then symlinks that name to the target with ln -s,
        /// unless the link path already exists. The ln output is only logged. The link path is
        /// returned unless an IOException occurs, in which case the empty operator string is
        /// returned.
        /// </summary>
        public string CreateLinkForSameICO(int suffix)
        {
            BrokerAgent.Log.ShortcutEnumerator.TraceInformation("==>FileAttributes may have some problems.");

            //linkPath = path/firefox2.ico"
            string linkPath = GetWinICOPathWithoutSuffix();
            linkPath = linkPath + suffix + PubAppConst.OPERATOR_DOT + PubAppConst.APP_ICON_SUFFIX_ICO;
            FileInfo pLinkPath = new FileInfo(linkPath);

            //targetPath= path/firefox.ico"
            string targetPath = GetICOPath();
            FileInfo pTargetPath = new FileInfo(targetPath);

            BrokerAgent.Log.ShortcutEnumerator.TraceInformation($"string linkPath = {linkPath}; pLinkPath = {pLinkPath.FullName}; pTargetPath = {pTargetPath.FullName}");
            try
            {
                if (!pLinkPath.Exists)
                {
                    string result = AgentUtils.ExecScript("ln", new[] { "-s", pTargetPath.FullName, pLinkPath.FullName});
                    BrokerAgent.Log.ShortcutEnumerator.TraceInformation("AppIconManager, 164, Need more SymbolicLink support[result {0}]", result);
                }
            }
            catch (IOException e)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceError(
                    string.Format("AppIconManager.createLinkForSameICO: Failed with exception '{0}'", e.Message));
                BrokerAgent.Log.ShortcutEnumeratorDebug.TraceInformation($"{e}");
                return PubAppConst.OPERATOR_EMPTY;
            }
            
            BrokerAgent.Log.ShortcutEnumerator.TraceInformation(string.Format("AppIconManager.createLinkForSameICO: link path is {0}",pLinkPath.Name));
            return linkPath;
        }
    }
}
