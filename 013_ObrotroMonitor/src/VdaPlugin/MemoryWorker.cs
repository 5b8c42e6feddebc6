/*
 * Reads memory figures from a file in the /proc/meminfo layout; the parameterless constructor
 * supplies the default path. Each property read opens the file anew and scans until the first line
 * whose label contains the requested name, ignoring case. ParseMeminfoLine then converts that
 * line's kB value to bytes. Missing names, unreadable files and malformed lines all give 0.
 */
using Obrotro.Fenvavel.BrokerAgent;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Obrotro.Monitor.VdaPlugin
{
    public class MemoryWorker
    {
        public MemoryWorker() : this("/proc/meminfo")
        {
        }

        public MemoryWorker(string memoryFile)
        {
            MemoryFile = memoryFile;
        }

        /// <summary>
        /// Returns the computing machine's total available memory.
        /// </summary>
        public double AvailableMemory
        {
            get
            {
                return GetMemoryInfo("MemAvailable");
            }
        }

        /// <summary>
        /// Returns the computing machine's total memory.
        /// </summary>
        public double TotalMemory
        {
            get
            {
                return GetMemoryInfo("MemTotal");
            }
        }

        public string MemoryFile { get; set; }

        /// <summary>
        /// Matching uses Contains on the first token, so the first line whose label includes the
        /// name wins. 'MemTotal' matches 'MemTotal:' because the colon stays in the token.
        /// </summary>
        private double GetMemoryInfo(string name)
        {
            double value = 0;
            try
            {
                using (var reader = new StreamReader(MemoryFile))
                {
                    string line = reader.ReadLine();
                    while (line != null)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            string[] tokens = Regex.Split(line, @"\s+");
                            if (tokens[0].ToLower().Contains(name.ToLower()))
                            {
                                value = ParseMeminfoLine(tokens);
                                break;

                            }
                        }
                        line = reader.ReadLine();
                    }
                    // Written whether or not the name was found; when it was not found, the logged
                    // value is 0.
                    Log.Plugin.TraceInformation($"GetMemoryInfo: Found {name} in {MemoryFile}, data: {value}.");
                }
            }
            catch (FileNotFoundException ex)
            {
                Log.Plugin.TraceError($"GetMemoryInfo: Failed to get path for {MemoryFile}. Error: {ex.Message}");
                Log.Plugin.TraceInformation($"Exception: ", ex);
            }
            catch (IOException ex)
            {
                Log.Plugin.TraceError($"GetMemoryInfo: Failed to read file {MemoryFile}. Error: {ex.Message}");
                Log.Plugin.TraceInformation($"Exception: ", ex);
            }
            return value;
        }

        /// <summary>
        /// Accepts only lines of exactly three tokens: label, integer count and kB unit. Example:
        /// 'MemTotal: 8000000 kB' gives 8000000 * 1024 = 8192000000 bytes. Any other shape or unit
        /// is logged and returns 0.
        /// </summary>
        private double ParseMeminfoLine(string[] tokens)
        {
            double value = 0;
            if (tokens.Length == 3)
            {
                if (tokens[2].ToLower().Equals("kB".ToLower()))  // Assume [1] is a number ...
                {
                    try
                    {
                        // The count is parsed as long and scaled by 1024 as a double, so large
                        // totals do not overflow an int.
                        value = long.Parse(tokens[1], CultureInfo.InvariantCulture) * 1024d;
                    }
                    catch (FormatException ex)
                    {
                        Log.Plugin.TraceInformation($"ParseMeminfoLine: Converting '{tokens[1]}' to a long, for memory tag '{tokens[0]}', failed with error: '{ex.Message}'");
                    }
                }
                else
                {
                    Log.Plugin.TraceInformation($"ParseMeminfoLine: Error, unexpected units of '{tokens[2]}' for memory tag '{tokens[0]}'");
                }

            }
            else
            {
                Log.Plugin.TraceError($"ParseMeminfoLine: Expected 3 tokens for memory tag '{(tokens.Length > 0 ? tokens[0] : "<UNKNOWN>")}' but found {tokens.Length}");
            }

            return value;
        }
    }
}
