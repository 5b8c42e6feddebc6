/*
 * Wraps environment lookups and an OS release check behind static methods with logging.
 * IsRHEL8orAbove runs an external script chosen through the static osInfoScript field, which
 * SetOsInfoScript replaces for every later caller in the process.
 */
using System;
using System.IO;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.Util;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public class PubAppUtils
    {
        /// <summary>
        /// Empty means no override, and IsRHEL8orAbove then uses its default script path.
        /// </summary>
        private static string osInfoScript = string.Empty;

        /// <summary>
        /// Returns null when the variable is not set, and logs both outcomes, including the value
        /// itself.
        /// </summary>
        public static string GetEnvValue(string envName)
        {
            string value = Environment.GetEnvironmentVariable(envName);

            if (value != null)
            {
                BrokerAgent.Log.BrokerAgent.TraceInformation(string.Format("GetEnvValue function {0}={1}", envName, value));
            }
            else
            {
                BrokerAgent.Log.BrokerAgent.TraceInformation(string.Format("GetEnvValue function {0} is not assigned.", envName));
            }

            return value;
        }

        /// <summary>
        /// Runs the OS info script with -r and looks for Red Hat Enterprise Linux or CentOS in its
        /// output. The part before the first dot in the last whitespace-separated word must parse as
        /// an integer of at least 8, otherwise the result is false.
        /// </summary>
        public static bool IsRHEL8orAbove()
        {
            // The override is used only when it is non-empty and a file exists there; otherwise
            // the default script path is run.
            string script = null;
            if (string.IsNullOrEmpty(osInfoScript))
            {
                script = "/var/xdl/getosinfo.sh";
            }
            else
            {
                if (File.Exists(osInfoScript))
                {
                    script = osInfoScript;
                }
                else
                {
                    script = "/var/xdl/getosinfo.sh";
                }
            }
            
            string result = AgentUtils.ExecScript(script, new string[] { "-r" });
            if (result.IndexOf("Red Hat Enterprise Linux") >=0 || result.IndexOf("CentOS") >= 0)
            {
                // Split() with no arguments splits on any whitespace: for output ending in "CentOS
                // Linux release 8.4" the last word is "8.4", giving parts 8 and 4 and a result of
                // true, while a last word of "7" has one part and yields false.
                string[] words = result.Split();
                string version = words[words.Length - 1];
                string[] versionParts = version.Split('.');
                if (versionParts.Length > 1)
                {
                    int majorVersion = 0;

                    if (int.TryParse(versionParts[0], out majorVersion))
                    {
                        if (majorVersion >= 8)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Affects all later IsRHEL8orAbove calls; passing null or an empty string brings back the
        /// default script.
        /// </summary>
        public static void SetOsInfoScript(string scriptPath)
        {
            osInfoScript = scriptPath;
        }
    }
}
