/*
 * Samples CPU load from a text file in the /proc/stat layout by keeping two snapshots of
 * cumulative busy and idle tick totals. Each read of PercentCPU calls ReadCpuStat, which parses
 * the file's first line, shifts the current snapshot into the previous one and stores the new
 * totals. The percentage comes from the difference between the two snapshots. A failed read leaves
 * both snapshots untouched.
 */
using Obrotro.Fenvavel.BrokerAgent;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Holds the totals from one read: busy ticks in system, and idle plus iowait ticks in idle.
    /// </summary>
    public class CpuStat
    {
        public long system;
        public long idle;

        public CpuStat()
        {
            system = 0;
            idle = 0;
        }
        /// <summary>
        /// Copies the values field by field, so the previous snapshot stays a separate instance
        /// from the current one.
        /// </summary>
        public void assign(CpuStat value)
        {
            system = value.system;
            idle = value.idle;
        }
    }

    public class CpuWorker
    {
        /// <summary>
        /// Both snapshots start at zero, so the first PercentCPU covers the full totals read rather
        /// than an interval.
        /// </summary>
        private CpuStat lastCpuStat;
        private CpuStat currCpuStat;

        public CpuWorker() : this("/proc/stat")
        {
        }

        public CpuWorker(string cpuFile)
        {
            lastCpuStat = new CpuStat();
            currCpuStat = new CpuStat();
            CpuFile = cpuFile;
        }

        /// <summary>
        /// Each get rereads the file, so two quick reads measure a very short interval. Example:
        /// previous 1000 busy and 3000 idle, current 1200 and 3600 give 200 * 100 / (200 + 600) =
        /// 25. When the read fails, the snapshots are unchanged and the previous result comes back
        /// again. A busy difference of zero or less gives 0.
        /// </summary>
        public float PercentCPU
        {
            get
            {
                ReadCpuStat();

                float percentageCpuUsage = 0;
                long diffSystem = (currCpuStat.system - lastCpuStat.system);
                long diffIdle = (currCpuStat.idle - lastCpuStat.idle);
				if (diffSystem > 0) // Preventing Divide By Zero
					percentageCpuUsage = ((diffSystem) * 100f) / (diffSystem + diffIdle);

                return percentageCpuUsage;
            }
        }

        public string CpuFile { get; set; }

        private void ReadCpuStat()
        {
            string firstLine;
            string[] tokens;

            try
            {
                using (var reader = new StreamReader(CpuFile))
                {
                    firstLine = reader.ReadLine();
                    if (firstLine == null)
                    {
                        Log.Plugin.TraceError($"ReadCpuStat: Attempt to read first line from file '{CpuFile}' returned null.");
                        return;
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                Log.Plugin.TraceError($"ReadCpuStat: Failed to get path for {CpuFile}. Error: {ex.Message}");
                Log.Plugin.TraceInformation($"Exception: ", ex);
                return;
            }
            catch (IOException ex)
            {
                Log.Plugin.TraceError($"ReadCpuStat: Could not read first line from file '{CpuFile}'. Error: {ex.Message}");
                Log.Plugin.TraceInformation($"Exception: ", ex);
                return;
            }
            // Splitting on runs of whitespace lets counters be separated by any number of spaces.
            tokens = Regex.Split(firstLine, @"\s+");
            if (tokens.Length < 5)
            {
                Log.Plugin.TraceError($"ReadCpuStat: Entry '{firstLine}' within file '{CpuFile}' has unexpected number of elements. Expected minimum of 5 but found {tokens.Length}.");
                return;
            }
            if (!tokens[0].ToLower().Equals("cpu"))
            {
                Log.Plugin.TraceError($"ReadCpuStat: Unexpected first element within first entry '{firstLine}' of file '{CpuFile}'. Expected 'cpu', but found '{tokens[0]}': ");
                return;
            }

            long runTime = 0;  
            long idleTime = 0;

            // Tokens 4 and 5 go to the idle total, and every other counter, including any past the
            // fifth, goes to the busy total. A token that fails to parse ends the read before any
            // snapshot changes.
            for (int i = 1; i < tokens.Length; ++i)
            {
                try
                {
                    // Is the token 'idle' or 'iowait'?
                    if (i < 4 || i > 5)
                    {
                        runTime += long.Parse(tokens[i], CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        idleTime += long.Parse(tokens[i], CultureInfo.InvariantCulture);
                    }
                }
                catch (FormatException ex)
                {
                    // Conversion error - quit:
                    Log.Plugin.TraceError($"ReadCpuStat: Converting element #'{i+1}' of stat entry resulted in a NumberFormatException. Original value: {tokens[i]}, error: {ex.Message} ");
                    Log.Plugin.TraceInformation($"Exception: ", ex);
                    return;
                }
            }
            // The shift happens only after every token has parsed, so a partial line never
            // replaces the current snapshot.
            lastCpuStat.assign(currCpuStat);
            currCpuStat.idle = idleTime;
            currCpuStat.system = runTime;
        }
    }
}
