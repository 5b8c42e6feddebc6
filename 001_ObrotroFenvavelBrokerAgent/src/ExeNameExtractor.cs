/*
 * Splits a shell command line, such as a registry open or edit command, into an executable file
 * name and its trailing arguments. GetExeName expands environment variables, matches the leading
 * path and returns its file name. The static GetArguments then finds that name in a command and
 * returns the text that follows it.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    internal class ExeNameExtractor
    {
        /// <summary>
        /// Matches either a quoted path, allowing a doubled opening quote, or an unquoted token
        /// that contains a dot and runs to the next whitespace. Both "C:\Tools\app.exe" /p and
        /// C:\Tools\app.exe /p capture C:\Tools\app.exe.
        /// </summary>
        private readonly Regex m_ExePatternRegex =
            new Regex(
                "^\\s*(?:\\\"\\\"?\\s*(?<exeName>[^\\\"]+)\\s*\\\"|(?<exeName>[^\\.]+\\.\\S+)(?:\\s|$))");
        /// <summary>
        /// Percent is added so that a name which still holds a variable after expansion is
        /// rejected.
        /// </summary>
        private readonly char[] m_InvalidPathChars = Path.GetInvalidPathChars().Concat(new char[] { '%' }).ToArray();

        public static string GetArguments(string command, string executable)
        {
            int start, end;
            start = command.IndexOf(executable, StringComparison.OrdinalIgnoreCase);
            end = start + executable.Length;
            if (end >= command.Length)
            {
                return null;
            }
            // Skips the closing quote of a quoted path. For "C:\a.exe" with nothing after it, this
            // yields an empty string rather than null.
            if (command[end] == '"')
            {
                start = end + 1;
            }
            else
            {
                start = end;
            }
            return command.Substring(start).Trim();
        }

        public string GetExeName(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return null;
            }
            string commandExpanded = Environment.ExpandEnvironmentVariables(command);
            Match m = m_ExePatternRegex.Match(commandExpanded);
            if (m.Success)
            {
                string exe = Path.GetFileName(m.Groups["exeName"].Value);

                if (exe != null && exe.IndexOfAny(m_InvalidPathChars) < 0)
                {
                    return exe;
                }
            }
            Log.BrokerAgent.TraceInformation("Unable to parse executable from: " + command);
            return null;
        }

    }
}
