/*
 * Samples Linux kernel statistics every five seconds and turns them into CPU, memory and disk
 * performance counter values. Start hooks a timer whose callback first reads /proc/uptime,
 * /proc/stat, /proc/meminfo and /proc/diskstats into current snapshots, moving each earlier
 * snapshot into a last copy, and then runs the Update methods, which compute deltas or sums from
 * those snapshots. Each counter is given a RawValue and a RawBaseValue whose ratio is the figure
 * meant to be shown. The read and update methods share the instance's snapshot fields, and
 * CurrentMemoryStat also reads meminfo on demand into the same MemStat. Missing files, read errors
 * and malformed lines are logged inside each read method rather than thrown to the timer.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Timers;

using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    /// <summary>
    /// This class is responsible for getting the system statistics from /proc/stat, 
    /// and updating the performance counters accordingly
    /// </summary>
    public class SysStat
    {
        // Define the files we will read from
        private static String FILE_UPTIME = "/proc/uptime";
        /// <summary>
        /// Only the first line of this file is used; it holds the cpu totals across all processors,
        /// summed since boot.
        /// </summary>
        private static String FILE_STAT = "/proc/stat";
        /// <summary>
        /// Each line gives major, minor, device name and then cumulative I/O counters; ReadDiskStat
        /// keeps only whole sd or hd disks.
        /// </summary>
        private static String FILE_DISK = "/proc/diskstats";
        /// <summary>
        /// Values here are taken as kB, and only the MemTotal, MemFree, Buffers and Cached lines
        /// are used.
        /// </summary>
        private static String FILE_MEM = "/proc/meminfo";

        // Based upon the environment, we need to determine what HZ is set to. This is required in 
        // order to calculate clock ticks into millisecond value.
        private static int HZ = getHz();

        // Counters for calculating processor usage
        private ProcStat lastProcStat;
        /// <summary>
        /// currProcStat holds the newest busy and idle totals and lastProcStat the pair before; the
        /// CPU counter comes from their difference, and since both start at zero the first tick
        /// measures everything since boot.
        /// </summary>
        private ProcStat currProcStat;
        /// <summary>
        /// Overwritten in place by every ReadMemoryStat, whether from the timer or from
        /// CurrentMemoryStat; a tag missing from a read keeps its previous value.
        /// </summary>
        private MemStat memory;
        /// <summary>
        /// Previous and current readings per device, matched by name; entries are added on first
        /// sight and never removed, so a disk that disappears keeps its last values in both lists.
        /// </summary>
        private List<DiskStat> lastDiskStats;
        private List<DiskStat> currDiskStats;

        // timer used to read data at regular interval
        private System.Timers.Timer timer;

        // Define the performance counters based upon defined PerfCounter class
        private IPerformanceCounter cpuPercentPFC;
        /// <summary>
        /// A lookup may leave any of these null, and each Update method checks its counter for null
        /// before writing to it.
        /// </summary>
        private IPerformanceCounter memAvailablePFC;
        private IPerformanceCounter memPercentPFC;
        private IPerformanceCounter diskAvgQueueLengthPFC;
        private IPerformanceCounter diskAvgSecTfrPFC;
        private IPerformanceCounter diskTotalQueueLengthPFC;

        // This holds the system Jiffies as of boot
        private long lastUptime = 0;
        /// <summary>
        /// Uptime in clock ticks (seconds times HZ) from the latest and the previous read; their
        /// difference is the elapsed time used for the average disk queue length.
        /// </summary>
        private long currUptime = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        public SysStat() {
            // The constructor only prepares snapshots, the timer and counter lookups; nothing is
            // read until Start attaches the handler and enables the timer.
            this.lastProcStat = new ProcStat();
            this.currProcStat = new ProcStat();
            this.memory = new MemStat();
            this.lastDiskStats = new List<DiskStat>();
            this.currDiskStats = new List<DiskStat>();

            // update the perf counters every five seconds
            timer = new System.Timers.Timer(5000);

            // query for the perfcounters
            this.cpuPercentPFC = PerformanceCounters.GetInstance().FindPerformanceCounter("Processor", "% Processor Time", "_Total");
            this.memAvailablePFC = PerformanceCounters.GetInstance().FindPerformanceCounter("Memory", "Available MBytes");
            this.memPercentPFC = PerformanceCounters.GetInstance().FindPerformanceCounter("Memory", "% Memory Usage");
            // Processor time and average disk queue length are looked up for the _Total instance,
            // the other four through the overload without an instance name.
            this.diskAvgQueueLengthPFC = PerformanceCounters.GetInstance().FindPerformanceCounter("PhysicalDisk", "Avg. Disk Queue Length", "_Total");
            this.diskAvgSecTfrPFC = PerformanceCounters.GetInstance().FindPerformanceCounter("PhysicalDisk", "Avg. Disk sec/Transfer");
            this.diskTotalQueueLengthPFC = PerformanceCounters.GetInstance().FindPerformanceCounter("PhysicalDisk", "Total Disk Queue Length");
        }

        /// <summary>
        /// Start the PAL for sys stat to start read data and update counters.
        /// </summary>
        public void Start()
        {
            Log.PerfCounter.TraceEntry(String.Format("SysStat.Start"));

            // start the async timer
            timer.Elapsed += new ElapsedEventHandler(UpdateCounters);
            // AutoReset keeps the timer firing every 5000 ms, and Elapsed runs on a thread-pool
            // thread. The handler is added on each call, so calling Start twice would run
            // UpdateCounters twice per tick.
            timer.AutoReset = true;
            timer.Enabled = true;

            Log.PerfCounter.TraceExit(String.Format("SysStat.Start: Exit: Schedule rate: {0} Hz.", HZ));
        }

        /// <summary>
        /// Stop the PAL for sys stat process
        /// </summary>
        public void Stop()
        {
            Log.PerfCounter.TraceEntry(String.Format("SysStat.Stop"));
            // The timer is disposed after stopping, so setting Enabled on it again in a later
            // Start would throw ObjectDisposedException rather than resume sampling.
            timer.Stop();
            timer.Dispose();

            Log.PerfCounter.TraceExit(String.Format("SysStat.Stop"));
        }


        /// <summary>
        /// This is a data stor for memory stats
        /// </summary>
        public class MemStat
        {
            /// <summary>
            /// All four values are in kB as read from meminfo and stay zero until a read finds
            /// their tag.
            /// </summary>
            public long total;
            public long free;
            public long buffers;
            public long cached;

            public MemStat()
            {
                total = 0;
                free = 0;
                buffers = 0;
                cached = 0;
            }
        }

        /// <summary>
        /// Read and return the current memory stats
        /// </summary>
        public MemStat CurrentMemoryStat()
        {
            // Reads meminfo synchronously on the caller's thread and returns the shared MemStat
            // object itself, the same instance the timer callback writes into.
            ReadMemoryStat();
            return this.memory;
        }



        // private functions below
        private class ProcStat
        {
            /// <summary>
            /// system is the sum of every cpu column except idle and iowait, which together make up
            /// idle; both are cumulative ticks since boot.
            /// </summary>
            public long system;
            public long idle;

            public ProcStat()
            {
                this.system = 0;
                this.idle = 0;
            }

            /// <summary>
            /// Copies values so the last and current objects stay separate; ReadProcStat calls it
            /// to move current into last just before storing new totals.
            /// </summary>
            public void assign(ProcStat value)
            {
                this.system = value.system;
                this.idle = value.idle;
            }
        }

        private class DiskStat
        {
            /// <summary>
            /// Fields follow the eleven counters after the device name in a diskstats line, in the
            /// order of tokens 3 to 13.
            /// </summary>
            public String dev;
            public long numReadsCompleted;
            public long numReadsMerged;
            public long numSectorsRead;
            public long timeSpentReading;
            public long numWritesCompleted;
            public long numWritesMerged;
            public long numSectorsWritten;
            public long timeSpentWriting;
            public long numIosInProgress;
            public long timeSpentDoingIo;
            public long weightedTimeSpentDoingIo;

            public DiskStat(String dev)
            {
                this.dev = dev;
                this.numReadsCompleted = 0;
                this.numReadsMerged = 0;
                this.numSectorsRead = 0;
                this.timeSpentReading = 0;
                this.numWritesCompleted = 0;
                this.numWritesMerged = 0;
                this.numSectorsWritten = 0;
                this.timeSpentWriting = 0;
                this.numIosInProgress = 0;
                this.timeSpentDoingIo = 0;
                this.weightedTimeSpentDoingIo = 0;
            }

            /// <summary>
            /// Copies every field, used to move the current reading into the previous one before a
            /// new line is parsed over it.
            /// </summary>
            public void assign(DiskStat value)
            {
                this.dev = value.dev;
                this.numReadsCompleted = value.numReadsCompleted;
                this.numReadsMerged = value.numReadsMerged;
                this.numSectorsRead = value.numSectorsRead;
                this.timeSpentReading = value.timeSpentReading;
                this.numWritesCompleted = value.numWritesCompleted;
                this.numWritesMerged = value.numWritesMerged;
                this.numSectorsWritten = value.numSectorsWritten;
                this.timeSpentWriting = value.timeSpentWriting;
                this.numIosInProgress = value.numIosInProgress;
                this.timeSpentDoingIo = value.timeSpentDoingIo;
                this.weightedTimeSpentDoingIo = value.weightedTimeSpentDoingIo;
            }
        }

        /// <summary>
        /// Callback function for the timer to update counters
        /// </summary>
        private void UpdateCounters(Object source, ElapsedEventArgs e)
        {
            // All four files are read before any counter is updated, so every Update method works
            // from readings of the same tick. A failed read returns early inside its method, and
            // the updates still run on whatever snapshots are present.
            ReadUptime();
            ReadProcStat();
            ReadMemoryStat();
            ReadDiskStat();

            UpdatePercentageProcessorTime();
            UpdateAvailableMBytes();
            UpdateMemoryPercent();
            UpdateAvgDiskQueueLength();
            UpdateTotalQueueLength();
            UpdateAvgSecPerTransfer();
        }

        /// <summary>
        /// Obtain the system uptime during boot
        /// </summary>
        private void ReadUptime()
        {
            // Obtain current boot time from file stat
            try
            {
                // The file is a single line of two numbers, seconds since boot and idle seconds;
                // only the first is used.
                String[] lines = System.IO.File.ReadAllLines(FILE_UPTIME);
                if (lines.Length == 1)
                {
                    String[] tokens = Regex.Split(lines[0], @"\s+");
                    if (tokens.Length == 2)
                    {
                        try
                        {
                            // The previous value is moved before parsing, so if the parse fails
                            // both fields are equal and UpdateAvgDiskQueueLength sees no elapsed
                            // time and leaves its counter alone.
                            lastUptime = currUptime;
                            // Example: "12345.67 54321.00" with HZ 100 gives 1234567 ticks; the
                            // cast drops any fraction of a tick.
                            currUptime = (long)(Double.Parse(tokens[0], CultureInfo.InvariantCulture) * HZ);
                        }
                        catch (FormatException e)
                        {
                            Log.PerfCounter.TraceError(String.Format("SysStat.ReadUpTime: Converting element '{0}' resulted in a NumberFormatException. Error: {1} ", tokens[0], e.Message));
                            Log.PerfCounterDebug.TraceInformation("Exception: ", e);
                        }
                    }
                    else
                    {
                        Log.PerfCounter.TraceError(String.Format("SysStat.ReadUpTime: Line '{0}' from file '{1}' contains {2} tokens, expected 2.", lines[0], FILE_UPTIME, tokens.Length));
                    }
                }
                else
                {
                    Log.PerfCounter.TraceError(String.Format("SysStat.ReadUpTime: Attempt to read all lines from file '{0}' returned {1} lines, expected 1.", FILE_UPTIME, lines.Length));
                }
            }
            catch (System.IO.FileNotFoundException e)
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ReadUpTime: Failed to get path for {0}. Error: {1}", FILE_UPTIME, e.Message));
                Log.PerfCounterDebug.TraceInformation("Exception: ", e);
            }
            catch (System.IO.IOException e)
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ReadUpTime: Failed to read file {0}. Error: {1}", FILE_UPTIME, e.Message));
                Log.PerfCounterDebug.TraceInformation("Exception: ", e);
            }
        }


        /// <summary>
        /// Read from /proc/stat to obtain system utilization
        /// </summary>
        private void ReadProcStat()
        {
            // the first entry is for the system
            String line;
            try
            {
                using (System.IO.StreamReader stream = new System.IO.StreamReader(FILE_STAT))
                {
                    line = stream.ReadLine();
                    if (line == null)
                    {
                        Log.PerfCounter.TraceError(String.Format("SysStat.ReadProcStat: Attempt to read first line from file '{0}' returned null.", FILE_STAT));
                        // Every early return in this method leaves both ProcStat snapshots
                        // unchanged, so UpdatePercentageProcessorTime writes the same ratio as on
                        // the previous tick.
                        return;
                    }
                }
            } 
            catch (System.IO.FileNotFoundException e)
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ReadProcStat: Failed to get path for {0}. Error: {1}", FILE_STAT, e.Message));
                Log.PerfCounterDebug.TraceInformation("Exception: ", e);
                return;
            } 
            catch (System.IO.IOException e)
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ReadProcStat: Could not read first line from file '{0}'. Error: {1}", FILE_STAT, e.Message));
                Log.PerfCounterDebug.TraceInformation("Exception: ", e);
                return;
            }

            // Splitting on runs of whitespace absorbs the padding after the cpu label, so the
            // label stays token 0 and the numeric columns start at token 1.
            String[] tokens = Regex.Split(line, @"\s+");

            // At least five tokens means the label plus the user, nice, system and idle columns.
            if (tokens.Length < 5)
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ReadProcStat: Entry '{0}' within file '{1}' has unexpected number of elements. Expected minimum of 5 but found {2}.", line, FILE_STAT, tokens.Length));
                return;
            }

            // Compared case-insensitively; the per-processor lines such as cpu0 come after this
            // line and are never read.
            if (!tokens[0].ToLower().Equals("cpu"))
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ReadProcStat: Unexpected first element within first entry '{0}' of file '{1}'. Expected 'cpu', but found '{2}': ", line, FILE_STAT, tokens[0]));
                return;
            }

            long system = 0;
            long idle = 0;

            for (int i = 1; i < tokens.Length; i++)
            {
                try
                {
                    // Columns 1 to 3 (user, nice, system) and 6 onward (irq, softirq and later
                    // ones) count as busy, columns 4 and 5 (idle, iowait) as idle. Example: "cpu
                    // 10 2 5 80 3 1 0" gives system 10+2+5+1+0 = 18 and idle 80+3 = 83.
                    if (i < 4 || i > 5)
                    {
                        // add to system
                        system = system + Int64.Parse(tokens[i], CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // idle and iowait is idle time
                        idle = idle + Int64.Parse(tokens[i], CultureInfo.InvariantCulture);
                    }
                }
                catch (FormatException e)
                {
                    Log.PerfCounter.TraceError(String.Format("SysStat.ReadProcStat: Converting element #'{0}' of stat entry resulted in a NumberFormatException. Original value: {1}, error: {2} ", (i + 1), tokens[i], e.Message));
                    Log.PerfCounterDebug.TraceInformation("Exception: ", e);
                    // One bad column abandons the whole line, so neither snapshot moves and no
                    // partly summed total is stored.
                    return;
                }
            }
            
            // The shift happens only after the whole line parsed, so last and current always come
            // from two complete reads.
            this.lastProcStat.assign(this.currProcStat);
            this.currProcStat.system = system;
            this.currProcStat.idle = idle;
        }

        /// <summary>
        /// Read from /proc/meminfo to obtain system memory info
        /// </summary>
        private void ReadMemoryStat()
        {
            try
            {
                using (System.IO.StreamReader stream = new System.IO.StreamReader(FILE_MEM))
                {
                    // Each flag makes the first line for its tag win and lets the loop stop as
                    // soon as all four are found, without reading the rest of the file.
                    bool memTotalFound = false;
                    bool memFreeFound = false;
                    bool buffersFound = false;
                    bool cachedFound = false;

                    String line;
                    line = stream.ReadLine();
                    while (line != null)
                    {
                        if (!String.IsNullOrWhiteSpace(line))
                        {
                            // Meminfo pads values with spaces, so splitting on whitespace runs
                            // turns "Cached:   768000 kB" into exactly the three tokens
                            // ParseMeminfoLine expects.
                            String[] tokens = Regex.Split(line, @"\s+");

                            // Matching the whole first token, ignoring case, keeps a tag such as
                            // SwapCached: from being taken as Cached:.
                            if (!memTotalFound && tokens[0].ToLower().Equals("MemTotal:".ToLower()))
                            {
                                memTotalFound = true;
                                memory.total = ParseMeminfoLine(tokens);
                            }
                            else if (!memFreeFound && tokens[0].ToLower().Equals("MemFree:".ToLower()))
                            {
                                memFreeFound = true;
                                memory.free = ParseMeminfoLine(tokens);
                            }
                            else if (!buffersFound && tokens[0].ToLower().Equals("Buffers:".ToLower()))
                            {
                                buffersFound = true;
                                memory.buffers = ParseMeminfoLine(tokens);
                            }
                            else if (!cachedFound && tokens[0].ToLower().Equals("Cached:".ToLower()))
                            {
                                cachedFound = true;
                                memory.cached = ParseMeminfoLine(tokens);
                            }
                        }

                        if (memTotalFound && memFreeFound && buffersFound && cachedFound)
                            break;

                        line = stream.ReadLine();
                    }

                    // A tag that is not found leaves its field at the value from an earlier read,
                    // or zero if none found it.
                    if (!memTotalFound)
                        Log.PerfCounter.TraceInformation(String.Format("SysStat.ReadMemoryStat: Error, did not find MemTotal in file {0}.", FILE_MEM));

                    if (!memFreeFound)
                        Log.PerfCounter.TraceInformation(String.Format("SysStat.ReadMemoryStat: Error, did not find MemFree in file {0}.", FILE_MEM));

                    if (!buffersFound)
                        Log.PerfCounter.TraceInformation(String.Format("SysStat.ReadMemoryStat: Error, did not find Buffers in file {0}.", FILE_MEM));

                    if (!cachedFound)
                        Log.PerfCounter.TraceInformation(String.Format("SysStat.ReadMemoryStat: Error, did not find Cached in file {0}.", FILE_MEM));
                }
            }
            catch (System.IO.FileNotFoundException e)
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ReadMemoryStat: Failed to get path for {0}. Error: {1}", FILE_MEM, e.Message));
                Log.PerfCounterDebug.TraceInformation("Exception: ", e);
            }
            catch (System.IO.IOException e)
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ReadMemoryStat: Failed to read file {0}. Error: {1}", FILE_MEM, e.Message));
                Log.PerfCounterDebug.TraceInformation("Exception: ", e);
            }
        }

        // parse the meminfo entry, and return the value in kB
        private long ParseMeminfoLine(String[] tokens)
        {
            // Example: "MemTotal:   2048000 kB" splits into three tokens and returns 2048000.
            // Another unit, a different token count or a non-numeric value returns 0, and the
            // caller stores that 0 in place of the old value.
            long value = 0;
            if (tokens.Length == 3) // one of them should have length = 3
            {
                if (tokens[2].ToLower().Equals("kB".ToLower()))
                {
                    try
                    {
                        value = Int64.Parse(tokens[1], CultureInfo.InvariantCulture);
                    }
                    catch (FormatException e)
                    {
                        Log.PerfCounter.TraceInformation(String.Format("SysStat.ParseMeminfoLine: Converting '{0}' to a long, for memory tag '{1}', failed with error: '{2}'", tokens[1], tokens[0], e.Message));
                    }
                }
                else
                {
                    Log.PerfCounter.TraceInformation(String.Format("SysStat.ParseMeminfoLine: Error, unexpected units of '{0}' for memory tag '{1}'", tokens[2], tokens[0]));
                }
            }
            else
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ParseMeminfoLine: Expected 3 tokens for memory tag '{0}' but found {1}", (tokens.Length > 0 ? tokens[0] : "<UNKNOWN>"), tokens.Length));
            }

            return value;
        }

        // A helper function to find an item in the list
        private DiskStat FindDiskStat(String dev, List<DiskStat> list)
        {
            // Linear search ignoring case; the first match is returned, and null means the device
            // is not yet in that list.
            foreach (DiskStat stat in list)
            {
                if (stat.dev.ToLower().Equals(dev.ToLower()))
                    return stat;
            }

            return null;
        }

        // This is based upon the doc for proc diskstats: https://www.kernel.org/doc/Documentation/iostats.txt;
        // Only devices with name of sd and hd are logical disks in our environment

        /// <summary>
        /// Read from /proc/diskstats to obtain system disk stat
        /// </summary>
        private void ReadDiskStat()
        {
            try
            {
                using (System.IO.StreamReader stream = new System.IO.StreamReader(FILE_DISK))
                {
                    String line;
                    line = stream.ReadLine();
                    while (line != null)
                    {
                        // process the sd and hd device with possiblely multiple partitions only
                        if (!String.IsNullOrEmpty(line) || !String.IsNullOrWhiteSpace(line))
                        {
                            // diskstats right-aligns its major and minor numbers, so trimming
                            // first keeps the split from yielding an empty first token. Example: "
                            // 8       0 sda 1234 ..." gives 8, 0 and sda as tokens 0 to 2.
                            String[] tokens = Regex.Split(line.Trim(), @"\s+");

                            // must have at least 3 fields
                            if (tokens.Length > 2)
                            {
                                String dev = tokens[2];
                                // and either starting with sd or hd
                                if (dev.Length == 3 && (dev.StartsWith("sd") || dev.StartsWith("hd")))
                                {
                                    // this is a data disk and not a logical volume
                                    if (tokens.Length > 13)
                                    {
                                        // first copy the current one to previous
                                        // find it in the lastDiskStats list and if not found then create it
                                        DiskStat last = FindDiskStat(dev, lastDiskStats);
                                        // if it is not available, then add it to last list
                                        if (last == null)
                                        {
                                            // A device seen for the first time gets zeroed entries
                                            // in both lists, so its first delta equals its whole
                                            // count since boot.
                                            last = new DiskStat(dev);
                                            lastDiskStats.Add(last);
                                        }

                                        // find it in the current list
                                        DiskStat curr = FindDiskStat(dev, currDiskStats);
                                        // if it is not available, then add it to current list
                                        if (curr == null)
                                        {
                                            curr = new DiskStat(dev);
                                            currDiskStats.Add(curr);
                                        }

                                        // The previous reading is saved before the line is parsed;
                                        // this is what turns the kernel's cumulative counters into
                                        // per-tick deltas in the Update methods.
                                        last.assign(curr);

                                        try
                                        {
                                            // read in the data from the line
                                            curr.numReadsCompleted = Int64.Parse(tokens[3], CultureInfo.InvariantCulture);
                                            // Tokens 3 to 13 are the eleven counters after major,
                                            // minor and name; any further fields on the line are
                                            // ignored.
                                            curr.numReadsMerged = Int64.Parse(tokens[4], CultureInfo.InvariantCulture);
                                            curr.numSectorsRead = Int64.Parse(tokens[5], CultureInfo.InvariantCulture);
                                            curr.timeSpentReading = Int64.Parse(tokens[6], CultureInfo.InvariantCulture);
                                            curr.numWritesCompleted = Int64.Parse(tokens[7], CultureInfo.InvariantCulture);
                                            curr.numWritesMerged = Int64.Parse(tokens[8], CultureInfo.InvariantCulture);
                                            curr.numSectorsWritten = Int64.Parse(tokens[9], CultureInfo.InvariantCulture);
                                            curr.timeSpentWriting = Int64.Parse(tokens[10], CultureInfo.InvariantCulture);
                                            curr.numIosInProgress = Int64.Parse(tokens[11], CultureInfo.InvariantCulture);
                                            curr.timeSpentDoingIo = Int64.Parse(tokens[12], CultureInfo.InvariantCulture);
                                            curr.weightedTimeSpentDoingIo = Int64.Parse(tokens[13], CultureInfo.InvariantCulture);
                                        }
                                        catch (FormatException e)
                                        {
                                            // fill in the numbers with 0
                                            curr.numReadsCompleted = 0;
                                            // Zeroing the current reading while last keeps the
                                            // prior one makes this tick's deltas negative for this
                                            // device, and the next tick then measures from zero.
                                            curr.numReadsMerged = 0;
                                            curr.numSectorsRead = 0;
                                            curr.timeSpentReading = 0;
                                            curr.numWritesCompleted = 0;
                                            curr.numWritesMerged = 0;
                                            curr.numSectorsWritten = 0;
                                            curr.timeSpentWriting = 0;
                                            curr.numIosInProgress = 0;
                                            curr.timeSpentDoingIo = 0;
                                            curr.weightedTimeSpentDoingIo = 0;

                                            Log.PerfCounter.TraceError(String.Format("SysStat.ReadDiskStat: Converting stat entry '{0}' to longs resulted in a NumberFormatException. Error: {1} ", line, e.Message));
                                            Log.PerfCounterDebug.TraceInformation("Exception: ", e);
                                        }
                                    }
                                    else
                                    {
                                        Log.PerfCounter.TraceError(String.Format("SysStat.ReadDiskStat: Found {0} tokens in sd|hd line '{1}' of file '{2}'. Expected at least 14.", tokens.Length, line, FILE_DISK));
                                    }
                                }
                            }
                            else
                            {
                                // Lines with fewer than three fields carry no device name and are
                                // logged, then skipped.
                                Log.PerfCounter.TraceError(String.Format("SysStat.ReadDiskStat: Found {0} tokens in line '{1}' of file '{2}'. Expected at least 3.", tokens.Length, line, FILE_DISK));
                            }
                        }

                        line = stream.ReadLine();
                    }
                }
            }
            catch (System.IO.FileNotFoundException e)
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ReadDiskStat: Failed to get path for {0}. Error: {1}", FILE_DISK, e.Message));
                Log.PerfCounterDebug.TraceInformation("Exception: ", e);
            }
            catch (System.IO.IOException e)
            {
                Log.PerfCounter.TraceError(String.Format("SysStat.ReadDiskStat: Failed to read file {0}. Error: {1}", FILE_DISK, e.Message));
                Log.PerfCounterDebug.TraceInformation("Exception: ", e);
            }

            return;
        }


        /// <summary>
        /// Updates % Processor Time for this system.
        /// </summary>
        private void UpdatePercentageProcessorTime()
        {
            // Example: last system 1000 and idle 3000, current 1100 and 3300 give deltaSystem 100
            // and deltaIdle 300, so RawValue 10000 over RawBaseValue 400 is 25 percent busy.
            long deltaSystem = currProcStat.system - lastProcStat.system;
            long deltaIdle = currProcStat.idle - lastProcStat.idle;
            

            // Only a positive busy delta updates the counter, which also keeps RawBaseValue above
            // zero.
            if (deltaSystem > 0)
            {
                if (this.cpuPercentPFC != null)
                {
                    this.cpuPercentPFC.RawValue = deltaSystem * 100;
                    this.cpuPercentPFC.RawBaseValue = deltaSystem + deltaIdle;
                }
            }
        }

        /// <summary>
        /// Updates the Available MBytes memory for this system.
        /// </summary>
        private void UpdateAvailableMBytes()
        {
            //This offers close mapping to the Windows definition of available memory
            long memAvailable = memory.free + memory.buffers + memory.cached;

            // memAvailable is in kB, so a base of 1024 makes the ratio megabytes. Example: 204800
            // free + 51200 buffers + 768000 cached = 1024000 kB, which is 1000 MB.
            if (this.memAvailablePFC != null)
            {
                this.memAvailablePFC.RawValue = memAvailable;
                this.memAvailablePFC.RawBaseValue = 1024;
            }
        }

        /// <summary>
        /// Updates the Available Memory Percentage for this system.
        /// </summary>
        private void UpdateMemoryPercent()
        {
            //This offers close mapping to the Windows definition of available memory
            long memAvailable = memory.free + memory.buffers + memory.cached;

            // Example: total 2048000 kB with 1024000 available gives RawValue 102400000 over
            // 2048000, 50 percent in use. When available is not below total, as when MemTotal was
            // never read and is 0, the counter keeps its old values.
            if (memory.total > memAvailable && (memory.total - memAvailable) > 0)
            {
                if (this.memPercentPFC != null)
                {
                    this.memPercentPFC.RawValue = (memory.total - memAvailable) * 100;
                    this.memPercentPFC.RawBaseValue = memory.total;
                }
            }
        }


        private void UpdateAvgDiskQueueLength()
        {
            long diffSpent = 0;
            // At HZ 100 a five second tick gives about 500 ticks; a zero or negative difference,
            // as after a failed uptime read, skips the update.
            long deltaJiffies = currUptime - lastUptime;
            if (deltaJiffies > 0)
            {
                //Generate a total of disk queue lengths in jiffies
                foreach (DiskStat currStat in currDiskStats)
                {
                    // find it in the last list
                    DiskStat lastStat = FindDiskStat(currStat.dev, lastDiskStats);
                    // ReadDiskStat adds each device to both lists together, so this zeroed
                    // fallback only applies to a device absent from lastDiskStats.
                    if (lastStat == null)
                        lastStat = new DiskStat(currStat.dev);


                    // Weighted I/O time is in milliseconds, so multiplying by HZ and dividing by
                    // ticks times 1000 gives queued milliseconds per elapsed millisecond. Example:
                    // 2500 ms over 500 ticks gives 250000 over 500000, an average queue of 0.5.
                    long deltaWeightedTimeSpentDoing = (currStat.weightedTimeSpentDoingIo - lastStat.weightedTimeSpentDoingIo) * HZ;
                    // A negative delta for a disk, such as after a zeroed parse, adds nothing to
                    // the sum.
                    if (deltaWeightedTimeSpentDoing > 0)
                        diffSpent += deltaWeightedTimeSpentDoing;
                }

                if (this.diskAvgQueueLengthPFC != null)
                {
                    this.diskAvgQueueLengthPFC.RawValue = diffSpent;
                    this.diskAvgQueueLengthPFC.RawBaseValue = deltaJiffies * 1000;
                }
            }
        }

        private void UpdateTotalQueueLength()
        {
            long count = 0; 
            // numIosInProgress is a count at the moment of reading, not cumulative, so no previous
            // reading is used; with a base of 1 the counter carries the sum over disks directly.
            foreach (DiskStat currStat in currDiskStats)
            {
                count += currStat.numIosInProgress;
            }

            if (this.diskTotalQueueLengthPFC != null)
            {
                this.diskTotalQueueLengthPFC.RawValue = count;
                this.diskTotalQueueLengthPFC.RawBaseValue = 1;
            }
        }

        private void UpdateAvgSecPerTransfer()
        {
            long deltaCount = 0;
            double milliDeltaSpentDoingIo = 0;
            foreach (DiskStat currStat in currDiskStats)
            {
                DiskStat lastStat = FindDiskStat(currStat.dev, lastDiskStats);
                if (lastStat == null)
                {
                    lastStat = new DiskStat(currStat.dev);
                }
                // Example: 200 reads and 50 writes completed with 500 ms of I/O time gives
                // RawValue 500 over 250000, which is 0.002 seconds per transfer.
                deltaCount += currStat.numReadsCompleted - lastStat.numReadsCompleted + (currStat.numWritesCompleted - lastStat.numWritesCompleted);
                milliDeltaSpentDoingIo += (currStat.timeSpentDoingIo - lastStat.timeSpentDoingIo);

            }
            if (this.diskAvgSecTfrPFC != null)
            {
                this.diskAvgSecTfrPFC.RawValue = (long) Math.Round(milliDeltaSpentDoingIo);
                this.diskAvgSecTfrPFC.RawBaseValue = deltaCount * 1000;
            }
        }


        /// <summary>
        /// Based upon environment, we need to determine the HZ value
        /// </summary>
        private static int getHz() {
            // Returns a fixed 100 ticks per second; the uptime conversion and the disk queue
            // calculation both scale by this value.
            return 100;
        }
    }
}
