namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    using System;
    using System.ComponentModel;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Wraps IP Helper calls to find the adapter that would carry traffic toward a host, and
    /// resolves host names to addresses.
    /// </summary>
    public static class IPHelperUtilities
    {
        #region native structures for using with P/Invoke natspec

        // SOCKADDR structure.
        [StructLayout(LayoutKind.Sequential)]
        private struct Sockaddr
        {
            #pragma warning disable 0169
            private readonly UInt16 sa_family;         // address family.
            #pragma warning restore 0169
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
            private readonly byte[] sa_data;     // up to 14 bytes of direct address.
            /// <summary>
            /// The address bytes are copied after the 2-byte port into a fixed 14-byte field, so the
            /// copy throws for any address longer than 12 bytes; an IPv6 address has 16.
            /// </summary>
            public Sockaddr(AddressFamily addressFamily, byte[] ipAddress)
            {
                this.sa_family = (UInt16)addressFamily;
                this.sa_data = new byte[14];
                Array.Copy(ipAddress, 0, this.sa_data, 2, ipAddress.Length);
            }
        }

        // MIB_IFROW structure.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MibIfrow
        {
            // Interface info.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NativeMethods.MaxInterfaceNameLen)]
            #pragma warning disable 0169
            private readonly string wszName;                // null terminated name of the interface.
            #pragma warning restore 0169
            /// <summary>
            /// The only field set before GetIfEntry is called; the native call selects the row by
            /// this index and fills in the rest.
            /// </summary>
            internal uint dwIndex;                     // index of interface.
            #pragma warning disable 0169
            private readonly uint dwType;                   // type of interface. see ifdef.h for IFTYPES.
            private readonly uint dwMtu;                    // max transmission unit associated with.
            private readonly uint dwSpeed;                  // interface speed.
            #pragma warning restore 0169

            // length of physical address.
            public readonly uint dwPhysAddrLen;
            // physical address of adapter.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NativeMethods.MaxlenPhysaddr)]
            public readonly byte[] bPhysAddr;

            #pragma warning disable 0169
            private readonly uint dwAdminStatus;            // administrative status.
            private readonly uint dwOperStatus;             // operational status.
            private readonly uint dwLastChange;

            // stats
            private readonly uint dwInOctets;               // octets received.
            private readonly uint dwInUcastPkts;            // unicast packets received.
            private readonly uint dwInNUcastPkts;           // non-unicast packets received.
            private readonly uint dwInDiscards;             // receive packets discarded.
            private readonly uint dwInErrors;               // receive packets with errors.
            private readonly uint dwInUnknownProtos;        // receive packets with unknown protocols.
            private readonly uint dwOutOctets;              // octets sent.
            private readonly uint dwOutUcastPkts;           // unicast packets sent.
            private readonly uint dwOutNUcastPkts;          // non-unicast packets sent.
            private readonly uint dwOutDiscards;            // transmit packets discarded.
            private readonly uint dwOutErrors;              // transmit packets with errors.
            private readonly uint dwOutQLen;                // output queue length.
            // more information about the entry
            private readonly uint dwDescrLen;               // length of bDescr member.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NativeMethods.MaxlenIfdescr)]
            private readonly byte[] bDescr;           // interface description.
            #pragma warning restore 0169
        }

        #endregion

        #region P-Invoke

        // Windows XP and higher.
        // http://msdn.microsoft.com/library/en-us/iphlp/iphlp/getifentry.asp
        // http://msdn.microsoft.com/library/en-us/iphlp/iphlp/dll_iphlpapi.asp
        // http://msdn.microsoft.com/library/en-us/iphlp/iphlp/best_interface_ex.asp
        private static class NativeMethods
        {
            public const int MaxInterfaceNameLen = 256;
            public const int MaxlenPhysaddr = 8;
            public const int MaxlenIfdescr = 256;

            /// <summary>
            /// No error when calling the function.
            /// </summary>
            public const int NoError = 0;

            [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterfaceEx", SetLastError = true)]
            #pragma warning disable 0168
            public static extern uint GetBestInterfaceEx(
                [In] ref Sockaddr destinationAddress,
                out uint bestInterfaceIndex);
            #pragma warning restore 0168

            [DllImport("iphlpapi.dll", EntryPoint = "GetIfEntry", SetLastError = true)]
            #pragma warning disable 0168
            public static extern uint GetIfEntry([In, Out] ref MibIfrow ifRow);
            #pragma warning restore 0168
        }
        #endregion

        /// <summary>
        /// Returns the hardware address of the adapter Windows would pick for reaching the
        /// destination, and throws Win32Exception if either native lookup fails.
        /// </summary>
        public static PhysicalAddress GetPhysicalAddressOfBestInterface(IPAddress destinationIPAddress)
        {
            Log.BrokerAgent.TraceEntry("IpHelperUtilites.GetPhysicalAddressOfBestInterface with Dest address:'{0}'", destinationIPAddress);
            if (destinationIPAddress == null)
            {
                throw new ArgumentNullException("destinationIPAddress");
            }

            PhysicalAddress hostMac;
            // Builds the native address from the family and raw bytes, so an IPv4 address fills
            // data bytes 2 to 5 of the 14, after the port.
            var sockaddr = new Sockaddr(destinationIPAddress.AddressFamily, destinationIPAddress.GetAddressBytes());

            uint bestIfIndex;
            var retval = NativeMethods.GetBestInterfaceEx(ref sockaddr, out bestIfIndex);

            if (retval == 0)
            {
                var ifRow = new MibIfrow
                {
                    dwIndex = bestIfIndex
                };

                // The struct is passed by reference, so the native call fills it in place,
                // including the physical address length and its bytes.
                retval = NativeMethods.GetIfEntry(ref ifRow);

                if (retval == 0)
                {
                    // Only the first dwPhysAddrLen bytes of the 8-byte field are used, so a 6-byte
                    // Ethernet address yields a 6-byte PhysicalAddress.
                    var macBytes = new byte[ifRow.dwPhysAddrLen];
                    Array.Copy(ifRow.bPhysAddr, macBytes, ifRow.dwPhysAddrLen);
                    hostMac = new PhysicalAddress(macBytes);
                }
                else
                {
                    var ex = new Win32Exception((int)retval);
                    Log.BrokerAgent.TraceError("GetIfEntry returned with error {0}, error code: {1}", ex.Message, retval);
                    throw ex;
                }
            }
            else
            {
                var ex = new Win32Exception((int)retval);
                Log.BrokerAgent.TraceError("GetBestInterfaceEx returned with error {0}, error code: {1}", ex.Message, retval);
                throw ex;
            }

            Log.BrokerAgent.TraceExit("IpHelperUtilites.GetPhysicalAddressOfBestInterface - exit with MAC Address ='{0}'", hostMac);
            return hostMac;
        }

        /// <summary>
        /// Returns the first resolved IPv4 address as text (the first address of any family when
        /// there is none), or an empty string when resolution fails or throws; errors are logged,
        /// not raised.
        /// </summary>
        public static string GetIPAddress(string hostName)
        {
            var ipAddress = string.Empty;

            try
            {
                var ipHost = Dns.GetHostEntry(hostName);

                // Prefers an IPv4 entry, since the Sockaddr that GetPhysicalAddressOfBestInterface
                // builds holds only an IPv4 address; a dual-stack host may list IPv6 first.
                ipAddress = (Array.Find(ipHost.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork) ?? ipHost.AddressList[0]).ToString();
                Log.BrokerAgent.TraceInformation("GetHostEntry for {0} returned {1}", hostName, ipAddress);
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceError("GetHostEntry({0}) threw exception: {1}.", hostName, e);
            }

            return ipAddress;
        }

        public static IPAddress GetHostIPAddressFromUri(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            string hostIPAddressString;
            // Literal IP hosts are parsed directly and every other host name goes through DNS.
            if ((uri.HostNameType == UriHostNameType.IPv4) || (uri.HostNameType == UriHostNameType.IPv6))
            {
                hostIPAddressString = uri.Host;
            }
            else
            {
                hostIPAddressString = GetIPAddress(uri.Host);
            }

            // When resolution fails, the empty string from GetIPAddress makes Parse throw
            // FormatException.
            return IPAddress.Parse(hostIPAddressString);
        }
    }
}
