using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// The Win32 calls the agent makes. GetPrivateProfileString and GetUserDomainNameFromUserSid are
    /// managed so they also work on Linux; the others are the native Windows functions and are
    /// only called on the Windows path.
    /// </summary>
    internal static class WinApi32
    {
        public const uint ERROR_KEY_DELETED = 1018;

        [Flags]
        public enum RegistryNotifyFilters : uint
        {
            SubKey = 0x1,
            Attributes = 0x2,
            ValueChange = 0x4,
            Security = 0x8
        }

        public enum PlatformId : uint
        {
            VER_PLATFORM_WIN32s = 0,
            VER_PLATFORM_WIN32_WINDOWS = 1,
            VER_PLATFORM_WIN32_NT = 2
        }

        public enum MajorVersion : uint
        {
            Windows2000andxp = 5,
            WindowsvistaandWin2008 = 6,
            Windows10andWin2016 = 10
        }

        public enum MinorVersion : uint
        {
            Version2000 = 0,
            VersionXp = 1,
            Version2003R2 = 2,
            VersionVistaandWinServer2008 = 0,
            Version7andWin2008R2 = 1,
            WinversionEightWin2012 = 2,
            WinVersionEight1Win2012R2 = 3,
            WindowsVersionTen = 0
        }

        /// <summary>
        /// VER_NT_POINT is the workstation product type.
        /// </summary>
        public enum ProductType : byte
        {
            VER_NT_POINT = 1,
            VER_NT_DOMAIN_CONTROLLER = 2,
            VER_NT_SERVER = 3
        }

        public enum SystemMetric
        {
            SERVERR2 = 89
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct RTL_OSVERSIONINFOEXW
        {
            public int dwOSVersionInfoSize;
            public MajorVersion dwMajorVersion;
            public MinorVersion dwMinorVersion;
            public uint dwBuildNumber;
            public PlatformId dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public ProductType wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// True on failure: the native status 0 (success) maps to false.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RtlGetVersion(ref RTL_OSVERSIONINFOEXW versionInformation);

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(SystemMetric metric);

        [DllImport("advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue")]
        public static extern uint RegNotifyChangeKeyValue(SafeRegistryHandle hKey, bool watchSubtree, RegistryNotifyFilters notifyFilter, SafeWaitHandle hEvent, bool asynchronous);

        /// <summary>
        /// Reads key from [section] of an INI file into returnedString (at most size - 1
        /// characters) and returns the number of characters copied. A missing file, section or key
        /// gives the default.
        /// </summary>
        public static int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnedString, int size, string fileName)
        {
            string value = defaultValue ?? string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    string currentSection = null;
                    foreach (string rawLine in File.ReadAllLines(fileName))
                    {
                        string line = rawLine.Trim();
                        if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                        {
                            continue;
                        }
                        if (line[0] == '[' && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            currentSection = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int equals = line.IndexOf('=');
                        if (equals > 0 && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        {
                            value = line.Substring(equals + 1).Trim().Trim('"');
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("WinApi32.GetPrivateProfileString: {0}: {1}", fileName, ex.Message);
            }

            if (size <= 0)
            {
                return 0;
            }
            if (value.Length > size - 1)
            {
                value = value.Substring(0, size - 1);
            }
            returnedString.Clear();
            returnedString.Append(value);
            return value.Length;
        }

        /// <summary>
        /// Splits the account name of a SID into domain and user; both are empty when the SID
        /// cannot be resolved.
        /// </summary>
        public static void GetUserDomainNameFromUserSid(string userSid, out string domainName, out string accountName)
        {
            domainName = string.Empty;
            accountName = string.Empty;
            try
            {
                string name = ((NTAccount)new SecurityIdentifier(userSid).Translate(typeof(NTAccount))).Value;
                int slash = name.IndexOf('\\');
                if (slash >= 0)
                {
                    domainName = name.Substring(0, slash);
                    accountName = name.Substring(slash + 1);
                }
                else
                {
                    accountName = name;
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceInformation("WinApi32.GetUserDomainNameFromUserSid: {0} not resolved: {1}", userSid, ex.Message);
            }
        }
    }

    /// <summary>
    /// Win32 base priority classes (the values of the process priority API).
    /// </summary>
    public enum Win32PriorityClass
    {
        IDLE_PRIORITY_CLASS = 0x00000040,
        BELOW_NORMAL_PRIORITY_CLASS = 0x00004000,
        NORMAL_PRIORITY_CLASS = 0x00000020,
        ABOVE_NORMAL_PRIORITY_CLASS = 0x00008000,
        HIGH_PRIORITY_CLASS = 0x00000080,
        REALTIME_PRIORITY_CLASS = 0x00000100
    }

    /// <summary>
    /// Processor time of the running processes, used to leave low-priority work out of the CPU
    /// load.
    /// </summary>
    internal static class SystemProcessInformationHelper
    {
        public class ProcessTimes
        {
            /// <summary>
            /// Process id and start time, so a reused id is not taken for the same process.
            /// </summary>
            public string UniqueId { get; set; }

            /// <summary>
            /// Total processor time in ticks.
            /// </summary>
            public long ProcessorTime { get; set; }
        }

        /// <summary>
        /// Processes whose priority class is below priorityThreshold.
        /// </summary>
        public static IEnumerable<ProcessTimes> GetProcessTimes(ProcessPriorityClass priorityThreshold)
        {
            int threshold = Rank(priorityThreshold);
            var result = new List<ProcessTimes>();
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (Rank(process.PriorityClass) < threshold)
                        {
                            result.Add(new ProcessTimes
                            {
                                UniqueId = process.Id + "@" + process.StartTime.Ticks,
                                ProcessorTime = process.TotalProcessorTime.Ticks
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // The process ended or cannot be read; it is left out.
                    }
                }
            }
            return result;
        }

        private static int Rank(ProcessPriorityClass priorityClass)
        {
            switch (priorityClass)
            {
                case ProcessPriorityClass.Idle: return 0;
                case ProcessPriorityClass.BelowNormal: return 1;
                case ProcessPriorityClass.Normal: return 2;
                case ProcessPriorityClass.AboveNormal: return 3;
                case ProcessPriorityClass.High: return 4;
                default: return 5;
            }
        }
    }
}
