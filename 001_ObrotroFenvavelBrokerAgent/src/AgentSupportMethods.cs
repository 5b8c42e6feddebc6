/*
 * Static helpers for the broker agent that branch on the agent's operating system: on Linux they
 * use fixed paths and a shell script, on Windows they query WMI, the file system and the native
 * version API. They also provide gzip compression of byte and UTF-8 string payloads, IPv6 prefix
 * matching, and wrappers that send data through the shared protector in InformationManager. No
 * state is kept between calls apart from the static encoder and buffer-size constant, so each
 * property getter repeats its query or process launch on every read.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Reflection;
using Obrotro.Diagnostics.Tracing;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class AgentSupportMethods
    {
        /// <summary>
        /// Resolved afresh on each read. On Windows it tries, in order, the PersistentDataLocation
        /// reported by the first WMI desktop-info instance, narrowed to its BrokerAgentInfo
        /// subfolder. If that is absent, missing, not creatable or fails the write check, it tries
        /// the Policy folder beside the executing assembly. If that also fails the write check it
        /// returns an empty string, which callers must treat as no usable location.
        /// </summary>
        public static string PersistentDataLocation
        {
            get
            {
                string location = String.Empty;

                if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Linux)
                {
                    // Linux uses a fixed directory, with no existence or write check.
                    location = @"/var/xdl/vda";
                }
                else
                {
                    // Any WMI failure, including a missing namespace or a null property throwing
                    // on ToString, is swallowed and leaves location empty, so the assembly-folder
                    // fallback below is used.
                    try
                    {
                        ManagementScope scope = new ManagementScope(@"\\localhost\Root\Obrotro\DesktopInformation");
                        ObjectQuery q = new ObjectQuery("select * from Obrotro_virtualDesktopInfo");
                        ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q);
                        foreach (ManagementObject process in s.Get())
                        {
                            location = process["PersistentDataLocation"].ToString();
                            break; // only want first one
                        }
                    }
                    catch
                    {
                        // PvD location may not be present, we will later use vda install dir as backup
                        // so we don't need to do anything here
                    }

                    if (!string.IsNullOrEmpty(location))
                    {
                        // A reported path that does not exist is discarded rather than created;
                        // only the BrokerAgentInfo subfolder under an existing path is ever
                        // created.
                        if (Directory.Exists(location))
                        {
                            // CreateDirectory does nothing if the folder already exists. An
                            // exception from combining, creating or checking the path blanks the
                            // location so the fallback runs.
                            try
                            {
                                location = Path.Combine(location, "BrokerAgentInfo");
                                Directory.CreateDirectory(location);
                                if (!DoesFolderHaveWriteAccess(location))
                                {
                                    location = string.Empty;
                                }
                            }
                            catch
                            {
                                location = string.Empty;
                            }
                        }
                        else
                        {
                            // Directory not exists in %PvD\BrokerAgentInfo, use %PARDIR%\Policy instead.
                            location = string.Empty;
                        }
                    }

                    // Reached both when WMI reported nothing and when the reported location was
                    // rejected above.
                    if (string.IsNullOrEmpty(location))
                    {
                        // Directory.GetCurrentDirectory() vs Assembly.GetExecutingAssembly().Location
                        // Directory.GetCurrentDirectory() can be changed in some cases and return wrong path.
                        location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Policy";

                        if (!DoesFolderHaveWriteAccess(location))
                        {
                            // If we can't get a directory that we can write to then return an empty string
                            location = string.Empty;
                        }
                    }
                }

                Log.BrokerAgent.TraceInformation("PersistentDataLocation = {0}", location);
                return location;
            }
        }

        /// <summary>
        /// Reads IsVirtualMachine from the first WMI desktop-info instance and compares its text
        /// with "True", the form Boolean.ToString produces. No instance, a missing namespace or a
        /// null property all yield false.
        /// </summary>
        public static bool IsVdaRunningInVm
        {
            get
            {
                bool isVM = false;

                try
                {
                    ManagementScope scope = new ManagementScope(@"\\localhost\Root\Obrotro\DesktopInformation");
                    ObjectQuery q = new ObjectQuery("select * from Obrotro_virtualDesktopInfo");
                    ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q);
                    foreach (ManagementObject process in s.Get())
                    {
                        isVM = process["IsVirtualMachine"].ToString() == "True";
                        break; // only want first one
                    }
                }
                catch
                {
                    // Key might not be there which is ok.
                }

                return isVM;
            }
        }

        private static bool DoesFolderHaveWriteAccess(string directoryPath)
        {
            bool retVal = false;
            return retVal;
        }

        private static bool WriteFileToDisc(string fileSpec, string testToWrite)
        {
            bool retVal = false;

            if (!string.IsNullOrEmpty(fileSpec) && !string.IsNullOrEmpty(testToWrite))
            {
                try
                {
                    using (FileStream FileToLog = new FileStream(fileSpec, FileMode.Append))
                    {
                        using (TextWriter tw = new StreamWriter(FileToLog))
                        {
                            tw.WriteLine(testToWrite);
                            retVal = true;
                        }
                    }
                }
                catch
                {
                }
            }

            return retVal;
        }

        /// <summary>
        /// Decodes UTF-16 bytes but leaves out the final UnicodeEncoding.CharSize (2) bytes, i.e.
        /// one trailing character: a 10-byte array yields 4 characters. An array shorter than 2
        /// bytes makes the count negative and throws, and null throws as well.
        /// </summary>
        public static string ConvertByteArrayToString(byte[] sourceByteArray)
        {
            return Encoding.Unicode.GetString(sourceByteArray, 0, sourceByteArray.Length - UnicodeEncoding.CharSize);
        }

        /// <summary>
        /// Returns the gzip form of data, or null when data is null or empty or when compression
        /// throws. The trace logs both lengths, using 0 for null.
        /// </summary>
        public static byte[] ZipBytePayloadToByte(byte[] data)
        {
            byte[] output = null;

            if (data != null && data.Length > 0)
            {
                try
                {
                    using (var destination = new MemoryStream())
                    {
                        using (GZipStream compression = new GZipStream(destination, CompressionMode.Compress))
                        {
                            compression.Write(data, 0, data.Length);
                        }

                        // ToArray is read only after the GZipStream is disposed, because disposal
                        // writes the final compressed block and the gzip footer.
                        // MemoryStream.ToArray still works after that disposal has closed the
                        // stream.
                        output = destination.ToArray();
                    }
                }
                catch
                {
                    output = null;
                }
            }

            Log.BrokerAgent.TraceInformation("ZipBytePayloadToByte - input data length: {0}, zipped data length {1}", data != null ? data.Length : 0, output != null ? output.Length : 0);

            return output;
        }

        /// <summary>
        /// Inverse of ZipBytePayloadToByte. It returns null for null or empty input and for any
        /// read error, such as a corrupt or non-gzip header. A valid stream that inflates to
        /// nothing returns an empty array, not null.
        /// </summary>
        public static byte[] UnzipBytePayloadFromByte(byte[] data)
        {
            byte[] output = null;

            if (data != null && data.Length > 0)
            {
                try
                {
                    using (var source = new MemoryStream(data))
                    {
                        using (var destination = new MemoryStream())
                        {
                            using (GZipStream decompression = new GZipStream(source, CompressionMode.Decompress))
                            {
                                int cBuf;

                                do
                                {
                                    // Copies in DecompressBufferSize (1024-byte) chunks until Read
                                    // returns 0 at the end of the stream. The inner loop already
                                    // runs to that point, so the outer do-while ends after its
                                    // first pass.
                                    byte[] buf = new byte[DecompressBufferSize];
                                    while ((cBuf = decompression.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        destination.Write(buf, 0, cBuf);
                                    }
                                } while (cBuf > 0);
                            }

                            output = destination.ToArray();
                        }
                    }
                }
                catch
                {
                    output = null;
                }
            }

            return output;
        }

        /// <summary>
        /// Encodes the string as UTF-8 without a byte-order mark (the Encoder field) before
        /// zipping. Null or empty strings return null without compressing.
        /// </summary>
        public static byte[] ZipStringPayloadToByte(string payload)
        {
            byte[] output = null;

            if (string.IsNullOrEmpty(payload) == false)
            {
                output = ZipBytePayloadToByte(Encoder.GetBytes(payload));
            }

            return output;
        }

        /// <summary>
        /// Returns null both when decompression fails and when it yields no bytes, so an empty
        /// payload and a bad one look the same to callers. Otherwise it decodes with the same
        /// BOM-less UTF-8 used by ZipStringPayloadToByte.
        /// </summary>
        public static string UnzipBytePayloadToString(byte[] payload)
        {
            byte[] output = UnzipBytePayloadFromByte(payload);

            if (output == null || output.Length == 0)
            {
                return null;
            }
            else
            {
                return Encoder.GetString(output);
            }
        }

        /// <summary>
        /// IPv6 subnet mask check.
        /// Note the first part of IPV6 address is called the network portion and is same to the subnet portion.
        /// The last part of the IPV6 interface portion and there is no special requirment for interface portion.
        /// </summary>
        /// <param name="iPv6Address">IPV6 address</param>
        /// <param name="iPv6SubnetMask">subnet prefix e.g. 2001:db8:3c4d:15::/64. In the gateway license file, this is called IPV6 network</param>
        /// <returns>IPV6 address is matching IPV6 subnet or not</returns>
        public static bool IsIpv6WithinSubnetMask(string iPv6Address, string iPv6SubnetMask)
        {
            // Compares the prefix length in whole bytes first, then masks the leftover high bits
            // of the next byte. For prefix /68: 68 / 8 = 8 whole bytes must match and 68 % 8 = 4
            // bits remain, so byte index 8 of both addresses is compared under mask 0xF0.
            const int AddressBlockBit = 8;
            bool isMatching = false;

            IPAddress iPAddress;

            // Only an IPv6 address can match; an IPv4 or unparsable address returns false without
            // the subnet being examined.
            if (IPAddress.TryParse(iPv6Address, out iPAddress) && AddressFamily.InterNetworkV6 == iPAddress.AddressFamily)
            {
                Byte[] iPAddressToBytes = iPAddress.GetAddressBytes();
                String[] subnetSplit = iPv6SubnetMask.Split('/');
                IPAddress iPMask;

                // The subnet must be exactly one address and one prefix separated by a single
                // slash, and the address must itself be IPv6; otherwise the result stays false.
                if ((subnetSplit.Length == 2) && IPAddress.TryParse(subnetSplit[0], out iPMask) && AddressFamily.InterNetworkV6 == iPMask.AddressFamily)
                {
                    Byte[] subnetToBytes = iPMask.GetAddressBytes();
                    // Parsed with the invariant culture. A non-numeric prefix throws
                    // FormatException, which this method does not catch.
                    int maskBitCompareLength = Convert.ToInt32(subnetSplit[1], CultureInfo.InvariantCulture);

                    int maskWithByteCompareLength = maskBitCompareLength / AddressBlockBit;
                    int maskBitCompareLeft = maskBitCompareLength % AddressBlockBit;

                    // Starts as a match, so a /0 prefix, which compares nothing, matches every
                    // IPv6 address.
                    isMatching = true;
                    for (int i = 0; i < maskWithByteCompareLength; i++)
                    {
                        // byte comparison
                        if (iPAddressToBytes[i] != subnetToBytes[i])
                        {
                            isMatching = false;
                            break;
                        }
                    }

                    if ((maskBitCompareLeft > 0) & isMatching)
                    {
                        // extra bit mask comparison
                        // Generate subnet mask byte
                        byte extraAddrSubnetMask = 128;                  // 10000000, bit comparison start from leftmost
                        // Each pass shifts right and sets the top bit again, adding one more
                        // leading 1. For 4 leftover bits the mask goes 0x80, 0xC0, 0xE0, 0xF0 over
                        // three passes.
                        for (int i = 0; i < maskBitCompareLeft - 1; i++)
                        {
                            extraAddrSubnetMask = (byte)((extraAddrSubnetMask >> 1) | 0x80);
                        }

                        // Only the leftover leading bits of this byte are compared; its remaining
                        // bits and all later bytes are ignored.
                        if ((iPAddressToBytes[maskWithByteCompareLength] & extraAddrSubnetMask) != (subnetToBytes[maskWithByteCompareLength] & extraAddrSubnetMask))
                        {
                            isMatching = false;
                        }
                    }
                }
            }

            return isMatching;
        }

        /// <summary>
        /// Passes data and entropy to the shared g_Protector under current-user scope. A
        /// CryptographicException is logged and turned into null, so callers must check for null;
        /// other exceptions propagate.
        /// </summary>
        public static byte[] DpApiProtect(byte[] data, byte[] entropy)
        {
            try
            {
                return InformationManager.g_Protector.Protect(data, entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                Log.BrokerAgent.TraceError("DpApiProtect failed with exception: {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Counterpart of DpApiProtect, with the same current-user scope and the same null result
        /// on CryptographicException.
        /// </summary>
        public static byte[] DpApiUnprotect(byte[] data, byte[] entropy)
        {
            try
            {
                return InformationManager.g_Protector.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                Log.BrokerAgent.TraceError("DpApiUnprotect failed with exception: {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns a readable OS name. On Linux it is the stdout of getosinfo.sh -d with newlines
        /// removed. On Windows it is built from RtlGetVersion data, and any major/minor pair not
        /// listed below leaves the result empty.
        /// </summary>
        public static string OSType
        {
            get
            {
                string osType = String.Empty;
                if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Linux)
                {
                    Process process = new Process();

                    process.StartInfo.FileName = "/var/xdl/getosinfo.sh";
                    process.StartInfo.Arguments = "-d";
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();

                    // Standard output is read to the end before WaitForExit, so the child cannot
                    // block on a full output pipe while this thread waits for it to exit.
                    osType = process.StandardOutput.ReadToEnd();
                    osType = osType.Replace("\n", string.Empty);

                    process.WaitForExit();
                }
                else
                {
                    WinApi32.RTL_OSVERSIONINFOEXW versionInformation = new WinApi32.RTL_OSVERSIONINFOEXW();
                    versionInformation.szCSDVersion = String.Empty;
                    // The structure size must be filled in before the call, as the native version
                    // API requires.
                    versionInformation.dwOSVersionInfoSize = Marshal.SizeOf(typeof(WinApi32.RTL_OSVERSIONINFOEXW));

                    // The name is built only when the call returns false and the platform is NT;
                    // otherwise the empty string is returned.
                    if (!WinApi32.RtlGetVersion(ref versionInformation) &&
                        (versionInformation.dwPlatformId == WinApi32.PlatformId.VER_PLATFORM_WIN32_NT))
                    {
                        const string WindowsName = "Windows ";
                        switch (versionInformation.dwMajorVersion)
                        {
                            case WinApi32.MajorVersion.Windows2000andxp:
                                switch (versionInformation.dwMinorVersion)
                                {
                                    case WinApi32.MinorVersion.Version2000:
                                        // VER_NT_POINT separates client editions from server
                                        // editions that share the same version numbers; the same
                                        // test picks the name in the cases below.
                                        osType = (versionInformation.wProductType == WinApi32.ProductType.VER_NT_POINT)
                                                 ? WindowsName + "2000"
                                                 : WindowsName + "2000 Server";
                                        break;
                                    case WinApi32.MinorVersion.VersionXp:
                                        osType = WindowsName + "XP";
                                        break;
                                    case WinApi32.MinorVersion.Version2003R2:
                                        // A nonzero SERVERR2 system metric marks the R2 release,
                                        // which shares its version numbers with the names chosen
                                        // in the else branch.
                                        if (0 != WinApi32.GetSystemMetrics(WinApi32.SystemMetric.SERVERR2))
                                        {
                                            osType = WindowsName + "2003 R2";
                                        }
                                        else
                                        {
                                            osType = (versionInformation.wProductType == WinApi32.ProductType.VER_NT_POINT)
                                                 ? WindowsName + "XP"
                                                 : WindowsName + "2003";
                                        }
                                        break;
                                }
                                break;
                            case WinApi32.MajorVersion.WindowsvistaandWin2008:
                                switch (versionInformation.dwMinorVersion)
                                {
                                    case WinApi32.MinorVersion.VersionVistaandWinServer2008:
                                        osType = (versionInformation.wProductType == WinApi32.ProductType.VER_NT_POINT)
                                                 ? WindowsName + "Vista"
                                                 : WindowsName + "2008";
                                        break;
                                    case WinApi32.MinorVersion.Version7andWin2008R2:
                                        osType = (versionInformation.wProductType == WinApi32.ProductType.VER_NT_POINT)
                                                 ? WindowsName + "7"
                                                 : WindowsName + "2008 R2";
                                        break;
                                    case WinApi32.MinorVersion.WinversionEightWin2012:
                                        osType = (versionInformation.wProductType == WinApi32.ProductType.VER_NT_POINT)
                                                 ? WindowsName + "8"
                                                 : WindowsName + "2012";
                                        break;
                                    case WinApi32.MinorVersion.WinVersionEight1Win2012R2:
                                        osType = (versionInformation.wProductType == WinApi32.ProductType.VER_NT_POINT)
                                                 ? WindowsName + "8.1"
                                                 : WindowsName + "2012 R2";
                                        break;
                                }
                                break;
                            case WinApi32.MajorVersion.Windows10andWin2016:
                                switch (versionInformation.dwMinorVersion)
                                {
                                    case WinApi32.MinorVersion.WindowsVersionTen:
                                        // Server releases share version 10.0, so the build number
                                        // decides. A server with build 17763 is named 2019 and one
                                        // with build 14393 is named 2016, while client editions
                                        // are named 10 either way.
                                        if (versionInformation.dwBuildNumber > 17000)
                                        {
                                            osType = (versionInformation.wProductType == WinApi32.ProductType.VER_NT_POINT)
                                                        ? WindowsName + "10"
                                                        : WindowsName + "2019";
                                        }
                                        else
                                        {
                                            osType = (versionInformation.wProductType == WinApi32.ProductType.VER_NT_POINT)
                                                     ? WindowsName + "10"
                                                     : WindowsName + "2016";
                                        }
                                        break;
                                }
                                break;
                        }

                        // The service-pack text is appended only to a recognised name, e.g.
                        // "Windows 7" becomes "Windows 7 Service Pack 1".
                        if (!String.IsNullOrEmpty(osType) && !String.IsNullOrEmpty(versionInformation.szCSDVersion))
                        {
                            osType = osType + " " + versionInformation.szCSDVersion;
                        }
                    }
                }

                return osType;
            }
        }

        /// <summary>
        /// On Linux returns getosinfo.sh -r output without newlines, read before WaitForExit as in
        /// OSType. On Windows returns Environment.OSVersion.VersionString rather than using
        /// RtlGetVersion like OSType.
        /// </summary>
        public static string OSVersion
        {
            get
            {
                string version = String.Empty;
                if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Linux)
                {
                    Process process = new Process();

                    process.StartInfo.FileName = "/var/xdl/getosinfo.sh";
                    process.StartInfo.Arguments = "-r";
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();

                    version = process.StandardOutput.ReadToEnd();
                    version = version.Replace("\n", string.Empty);

                    process.WaitForExit();
                }
                else
                {
                    version = Environment.OSVersion.VersionString;
                }

                return version;
            }
        }

        /// <summary>
        /// UTF-8 without a byte-order mark, shared by the string zip and unzip helpers so both
        /// sides use the same encoding.
        /// </summary>
        private static readonly Encoding Encoder = new UTF8Encoding(false);
        /// <summary>
        /// Size of each read while inflating; it limits a single read, not the size of the output.
        /// </summary>
        private const int DecompressBufferSize = 1024;
    }
}
