/*
 * Runs an external program directly, without a shell, passing the given arguments joined by single
 * spaces and capturing its standard output. Each method reads the output to its end before waiting
 * for the process to exit. The result is the output with newlines removed, the output split into
 * lines, or the exit code. Any exception is swallowed, giving an empty string, a one-element array
 * holding an empty string, or ERROR_EXIT_CODE.
 */
using System;

namespace Obrotro.Fenvavel.Util
{
    public class AgentUtils
    {

        private static String PARAM_SEPARATOR = " ";
        private static char LINE_SEPARATOR = '\n';

        /// <summary>
        /// Execute a shell script
        /// </summary>
        /// <param name="script">Path to script file</param>
        /// <param name="arguments">Script arguments</param>
        /// <returns>Script output with line breaks removed</returns>
        public static string ExecScript(string script, params string[] arguments)
        {
            String result = string.Empty;

            // Arguments are not quoted, so ("a b", "c") becomes "a b c" and the program sees three
            // arguments.
            String args = String.Join(PARAM_SEPARATOR, arguments);
            try
            {
                var procInfo = new System.Diagnostics.ProcessStartInfo() { FileName = script, Arguments = args, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                var proc = new System.Diagnostics.Process() { StartInfo = procInfo };
                proc.Start();
                // Only '\n' is removed, so output "x\r\ny\n" becomes "x\ry".
                result = proc.StandardOutput.ReadToEnd().Replace("\n", string.Empty);
                // Reading before waiting keeps the child from blocking on a full output pipe while
                // this thread waits for it.
                proc.WaitForExit();
            }
            catch(Exception)
            {
                //ignore
            }
            
            return result;
        }

        /// <summary>
        /// Execute a shell script
        /// </summary>
        /// <param name="script">Path to script file</param>
        /// <param name="arguments">Script arguments</param> 
        /// <returns>Output lines of script</returns>
        public static String[] ExecScriptMultiline(string script, params string[] arguments)
        {
            String output = string.Empty;

            String args = String.Join(PARAM_SEPARATOR, arguments); 
            try
            {
                System.Diagnostics.ProcessStartInfo procInfo = new System.Diagnostics.ProcessStartInfo() { FileName = script, Arguments = args, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                System.Diagnostics.Process proc = new System.Diagnostics.Process() { StartInfo = procInfo };
                proc.Start();
                // Trimming '\n' at both ends keeps empty first and last lines out of the split, so
                // "a\nb\n" gives ["a", "b"].
                output = proc.StandardOutput.ReadToEnd().Trim(LINE_SEPARATOR);
                proc.WaitForExit();
            }
            catch(Exception)
            {
                //ignore
            }

            // If the start or read failed, output is still empty and this yields [""].
            return output.Split(LINE_SEPARATOR, StringSplitOptions.None);
        }

        public static int ExecScriptWithExitValue(string script, string[] arguments)
        {
            int exitValue = -1;

            String args = String.Join(PARAM_SEPARATOR, arguments);
            try
            {
                System.Diagnostics.ProcessStartInfo procInfo = new System.Diagnostics.ProcessStartInfo() { FileName = script, Arguments = args, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                System.Diagnostics.Process proc = new System.Diagnostics.Process() { StartInfo = procInfo };
                proc.Start();
                // The output is read and discarded only so the child cannot block on a full pipe.
                proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                exitValue = proc.ExitCode;
            }
            catch(Exception)
            {
                exitValue = ERROR_EXIT_CODE;
            }

            return exitValue;
        }

        public static int ERROR_EXIT_CODE = -12345;
    }
}
