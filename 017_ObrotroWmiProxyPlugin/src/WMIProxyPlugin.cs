/*
 * Reads host facts on Linux and declares the message shapes for WMI-style select and call
 * requests. MemoryWorker scans /proc/meminfo for total memory, CpuWorker runs grep to count
 * processor entries in /proc/cpuinfo, and DiskWorker runs df to get the size of the root
 * filesystem. Each worker converts to bytes where needed, returns 0 when the source cannot be read
 * or parsed, and logs through Plugin trace calls. The workers are static, share no state and read
 * their source fresh on every call. The DataContract types are serializable request and reply
 * bodies; the other payload classes are plain holders, and the command names are fixed uppercase
 * strings.
 */
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Obrotro.WmiProxyPlugin
{
    public class MemoryWorker
    {
        /// <summary>
        /// Opened anew on each lookup; it is static but not readonly, so any code in the class
        /// could reassign it.
        /// </summary>
        private static string FILE_MEM = "/proc/meminfo";

        public static ulong GetTotalMemoryinBytes()
        {
            return GetMemoryInfo("MemTotal");
        }

        /// <summary>
        /// Returns the value from the first line whose first token contains the name, ignoring
        /// case. Contains lets a token with its trailing colon, such as "MemTotal:", match
        /// "MemTotal". It also means a shorter name would match the first line that contains it.
        /// </summary>
        private static ulong GetMemoryInfo(string name)
        {
            // Stays 0 when the file is missing, no line matches, or parsing fails. Only
            // FileNotFoundException and IOException are caught here; other exceptions reach the
            // caller.
            ulong MemoryValue = 0;
            try
            {
                using (StreamReader sr = new System.IO.StreamReader(FILE_MEM))
                {
                    string line = sr.ReadLine();
                    while (line != null)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            // A line with leading whitespace would split into an empty first
                            // token, which can only match an empty name.
                            string[] tokens = Regex.Split(line, @"\s+");
                            if (tokens[0].ToLower().Contains(name.ToLower()))
                            {
                                MemoryValue = ParseMeminfoLine(tokens);
                                break;
                            }
                        }

                        line = sr.ReadLine();
                    }

                    // Logged whether or not a match was found, so a logged value of 0 can mean the
                    // name was absent.
                    Plugin.TraceInformation(string.Format("GetMemoryInfo: Found {0} in {1}, data: {2} Bytes.", name, FILE_MEM, MemoryValue));
                }
            }
            catch (FileNotFoundException ex) 
            { 
                Plugin.TraceError(string.Format("GetMemoryInfo: Failed to get path for {0}. Error: {1}", FILE_MEM, ex.Message));
                Plugin.TraceInformation("Exception: ", ex);
            }
            catch (IOException ex)
            {
                Plugin.TraceError(string.Format("GetMemoryInfo: Failed to read file {0}. Error: {1}", FILE_MEM, ex.Message));
                Plugin.TraceInformation("Exception: ", ex);
            }

            return MemoryValue;
         }

        private static ulong ParseMeminfoLine(string[] tokens)
        {
            ulong MemoryInfoValue = 0;
            // A line such as "MemTotal:  16318412 kB" splits into exactly three tokens. Lines
            // without a unit, such as a bare count, give two tokens and take the error branch.
            if (tokens.Length == 3)
            {
                // The only unit used in the memory parameters in /proc/meminfo is kilobyte but that could change in the future
                // so check for kB and log an error if it's something else.
                if (tokens[2].ToLower().Equals("kB".ToLower()))
                {
                    // Example: "16318412" kB becomes 16318412 * 1024 = 16710053888 bytes. If the
                    // parse fails, the method returns 0.
                    try
                    {
                        // When we do the conversion ensure no locale issues and so use InvariantCulture.
                        MemoryInfoValue = UInt64.Parse(tokens[1], CultureInfo.InvariantCulture) * 1024;
                    }
                    catch (FormatException ex)
                    {
                        Plugin.TraceInformation(string.Format("ParseMeminfoLine: Converting '{0}' to a UInt64, for memory tag '{1}', failed with error: '{2}'",
                                                              tokens[1], tokens[0], ex.Message));
                    }
                }
                else
                {
                    Plugin.TraceInformation(string.Format("ParseMeminfoLine: Error, unexpected units of '{0}' for memory tag '{1}'", tokens[2], tokens[0]));
                }
            }
            else
            {
                Plugin.TraceError(string.Format("ParseMeminfoLine: Expected 3 tokens for memory tag '{0}' but found {1}", tokens.Length != 0 ? tokens[0] : "<UNKNOWN>",
                                                tokens.Length));
            }

            return MemoryInfoValue;
        }
    }

    public class CpuWorker
    {
        /// <summary>
        /// grep -c prints how many lines start with "processor", which gives one count per logical
        /// CPU listed.
        /// </summary>
        public static uint GetNumberOfCpus()
        {
            string cmdline = "grep";
            string[] args = {"-c", "^processor", "/proc/cpuinfo"};
            string output = AgentUtils.ExecScript(cmdline, args);

            uint cpu = 0;
            // NumberStyles.Integer allows surrounding whitespace, so a trailing newline in the
            // output still parses. On failure, TryParse leaves cpu at 0, and 0 is returned.
            if (UInt32.TryParse(output, NumberStyles.Integer, CultureInfo.InvariantCulture, out cpu))
            {
                Plugin.TraceInformation(string.Format("GetNumberOfCpus: Return {0}", cpu));
            }
            else
            {
                Plugin.TraceInformation(string.Format("GetNumberOfCpus: Command return invalid value, return default value: {0}", cpu));
            }

            return cpu;
        }
    }

    public class DiskWorker
    {
        /// <summary>
        /// df -k / prints a header line and one data line whose second field is the total size in
        /// 1K blocks. Example: "/dev/sda1 41152736 ..." returns 41152736 * 1024 = 42140401664
        /// bytes.
        /// </summary>
        public static ulong GetDiskSpaceInBytes()
        {
            string cmdline = "df";
            string[] args = { "-k", "/" };
            ulong diskSize = 0;
            string[] output = AgentUtils.ExecScriptMultiline(cmdline, args);
            // Exactly two output lines are required. Any other count, including a data row that df
            // splits across two lines, yields 0.
            if (output.Length == 2)
            {
                string[] diskInfos = output[1].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (diskInfos.Length < 2)
                {
                    // Returns early with 0; the multiply at the end would give 0 anyway.
                    return diskSize;
                }

                Plugin.TraceInformation(string.Format("GetDiskSpaceInBytes: Command execute returns {0}, value expected: {1}", output[1], diskInfos[1]));

                // A failed TryParse sets diskSize to 0, so the final multiply still returns 0.
                if (UInt64.TryParse(diskInfos[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out diskSize))
                {
                    Plugin.TraceInformation(string.Format("GetDiskSpaceInBytes: Return {0}", diskSize));
                }
                else
                {
                    Plugin.TraceInformation(string.Format("GetDiskSpaceInBytes: Command return invalid value, return default value: {0}", diskSize));
                }
            }
            else
            {
                Plugin.TraceInformation(string.Format("GetDiskSpaceInBytes: UNEXPECTED values return from command."));
            }

            // Size is returns in KB in pass from OS.
            return diskSize * 1024;
        }
    }

    /// <summary>
    /// Reply to a select: Result maps property names to values for one instance, and InstancePath
    /// identifies that instance.
    /// </summary>
    [DataContract]
    public class WmiProxySelectReply
    {
        public WmiProxySelectReply()
        {
            Result = new Dictionary<String, Object>();
        }

        [DataMember]
        public Dictionary<string, Object> Result { get; set; }
        [DataMember]
        public string InstancePath { get; set; }
    }

    [DataContract]
    public class WmiSelectPayload
    {
        /// <summary>
        /// Attributes starts as an empty list rather than null, so callers can add to it directly.
        /// A null WhereClause means no filter is set.
        /// </summary>
        public WmiSelectPayload()
        {
            // Set default values for the optional members.
            WhereClause = null;
            Attributes = new List<string>();
        }

        [DataMember]
        public List<string> Attributes { get; set; }

        [DataMember]
        public string WhereClause { get; set; }
    }

    [DataContract]
    public class WmiCallPayload
    {

        public WmiCallPayload()
        {
            // callData is a public field rather than a property. It is still serialized because it
            // carries DataMember.
            callData = new Dictionary<string, object>();
        }

        [DataMember]
        public Dictionary<string, Object> callData;
        [DataMember]
        public string InstancePath { get; set; }
    }

    [DataContract]
    public class WmiCallResultSet
    {
        public WmiCallResultSet() { }

        /// <summary>
        /// returnCode stays null until set. outVariables starts empty, so it is never null after
        /// construction.
        /// </summary>
        [DataMember]
        public object returnCode;
        [DataMember]
        public Dictionary<string, Object> outVariables = new Dictionary<string, object>();
    }

    /// <summary>
    /// Unlike the DataContract types above, this class and WmiProxyCallPayload carry no
    /// serialization attributes. They also add Namespace and ClassName to name the target.
    /// </summary>
    public class WmiProxySelectPayload
    {
        public WmiProxySelectPayload()
        {
            // Set default values for the optional members.
            WhereClause = null;
            Namespace = null;
            ClassName = null;
            Attributes = new List<string>();
        }

        public String Namespace { get; set; }
        public String ClassName { get; set; }
        public List<string> Attributes { get; set; }
        public string WhereClause { get; set; }
    }

    public class WmiProxyCallPayload
    {
        public String Namespace { get; set; }
        public String ClassName { get; set; }
        public String Method { get; set; }
        public String InstancePath { get; set; }
        public Dictionary<string, Object> callData;

        public WmiProxyCallPayload()
        {
            Method = null;
            Namespace = null;
            ClassName = null;
            callData = new Dictionary<string, object>();
        }
    }

    /// <summary>
    /// All command values are uppercase strings. Some constant names differ from their values, so
    /// code that matches on these must use the string values.
    /// </summary>
    public static class CommandNameConstants
    {
        public const string PluginName = "WMIProxyPlugin";

        public const string WMISelectUPMSession = "WMISELECTUPMSESSION";
        public const string WMISelectWin32ComputerSystem = "WMISELECTWIN32COMPUTERSYSTEM";
        public const string WMISelectWin32LogicalDisk = "WMISELECTWIN32LOGICALDISK";
        public const string WMICallObrotroRSOPGetRSOPRawDataForSession = "WMICALLCITRIXRSOPGETRSOPRAWDATAFORSESSION";
        public const string WMISelectPFDataObrotroICAICASession = "WMISELECTPFDATACITRIXICAICASESSION";
        public const string WMISelectWin32OperatingSystem = "WMISELECTWIN32OPERATINGSYSTEM";
        public const string WMISelectObrotroSessions = "WMISELECTCITRIXSESSIONS";
        public const string WMISelectObrotroXenApp = "WMISELECTCITRIXXENAPP";
        public const string WMISelectObrotroXenDesktop = "WMISELECTCITRIXXENDESKTOP";
        public const string WMISelectWin32VideoController = "WMISELECTWIN32VIDEOCONTROLLER";
        public const string WMISelectObrotroVersionInformation = "WMISELECTCITRIXVERSIONINFORMATION";
        public const string WMISelectObrotroRoundTripTime = "WMISELECTCITRIXROUNDTRIPTIME";
    }
}
