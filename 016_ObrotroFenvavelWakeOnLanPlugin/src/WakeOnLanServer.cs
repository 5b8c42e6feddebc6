/*
 * Builds Wake-on-LAN magic packets and sends them over UDP. The constructor fixes the destination
 * once: the broadcast address on port 9, unless the registry value read by ReadConfiguredEndPoint
 * parses as an endpoint. WakeMachine checks the MAC address, builds the packet and sends it
 * through a single broadcast-enabled UdpClient, which Dispose closes.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.WakeOnLanPlugin
{
    internal class WakeOnLanServer : IDisposable
    {
        private const int UDP_PORT = 9;
        /// <summary>
        /// Registry value (HKLM) that replaces the broadcast target, as "address[:port]".
        /// </summary>
        private const string ENDPOINT_KEY = @"Software\Obrotro\VirtualDesktopAgent";
        private const string ENDPOINT_VALUE = "WakeOnLanEndPoint";
        private const int MAC_ADDRESS_LENGTH = 6;
        /// <summary>
        /// The length is 6 + 16 * 6 = 102 bytes.
        /// </summary>
        private const int MAGIC_PACKET_LENGTH = 102;

        private readonly IPEndPoint m_ipEndPoint;
        private readonly UdpClient m_udpClient;
        private bool m_disposed;

        public WakeOnLanServer()
        {
            m_ipEndPoint = new IPEndPoint(IPAddress.Broadcast, UDP_PORT);
            // The registry value WakeOnLanEndPoint, when set, sends the packet elsewhere instead;
            // a port left out stays 9.
            string configuredEndPoint = ReadConfiguredEndPoint();
            if (!string.IsNullOrEmpty(configuredEndPoint))
            {
                IPEndPoint endPoint;
                if (IPEndPoint.TryParse(configuredEndPoint, out endPoint))
                {
                    m_ipEndPoint = endPoint.Port == 0 ? new IPEndPoint(endPoint.Address, UDP_PORT) : endPoint;
                }
                else
                {
                    Log.Plugin.TraceError("Invalid {0} [{1}], using the broadcast address", ENDPOINT_VALUE, configuredEndPoint);
                }
            }
            
            // Without EnableBroadcast, sending to IPAddress.Broadcast fails; the client stays
            // unbound until its first Send.
            m_udpClient = new UdpClient
            {
                EnableBroadcast = true
            };
        }

        private static string ReadConfiguredEndPoint()
        {
            IRegistry registry = new Registry();
            IRegistryKey key = registry.LocalMachine.OpenSubkey(ENDPOINT_KEY);
            if (key == null)
            {
                // Null, or a value that is not a string, leaves the constructor on the broadcast
                // default.
                return null;
            }
            try
            {
                return key.GetValue(ENDPOINT_VALUE) as string;
            }
            finally
            {
                // The close is in finally so the key is released even if GetValue throws.
                key.Close();
            }
        }

        public void WakeMachine(byte[] macAddress)
        {
            if (macAddress == null || macAddress.Length != MAC_ADDRESS_LENGTH)
            {
                // For null the length formats as empty text, giving "Invalid MAC Address [].",
                // while a 4-byte array gives "[4]".
                throw new ArgumentException(
                    string.Format(CultureInfo.InvariantCulture, "Invalid MAC Address [{0}].", macAddress?.Length));
            }

            byte[] magicPacket = new byte[MAGIC_PACKET_LENGTH];
            
            // Magic packet is to 6 0xFF bytes, followed by 16 copies of the datacenter NIC's MAC address.
	        for (int i = 0; i < MAC_ADDRESS_LENGTH; ++i)
	        {
		        magicPacket[i] = 0xFF;
	        }

	        // The copies start at offsets 6, 12, ..., 96, which makes sixteen copies ending at
	        // byte 101.
	        for (int i = MAC_ADDRESS_LENGTH; i < MAGIC_PACKET_LENGTH; i += MAC_ADDRESS_LENGTH)
	        {
		        Array.Copy(macAddress, 0, magicPacket, i, MAC_ADDRESS_LENGTH);
	        }

            // This gives uppercase hex with no separators, e.g. 001A2B3C4D5E.
            string macAddressAsString = new PhysicalAddress(macAddress).ToString();
            Log.Plugin.TraceInformation("Sending Wake-On-LAN packet for [{0}]", macAddressAsString);
            // A SocketException from Send propagates to the caller.
            m_udpClient.Send(magicPacket, MAGIC_PACKET_LENGTH, m_ipEndPoint);
        }

        protected virtual void Dispose(bool disposing)
        {
            // After the first call closes the client, later calls do nothing.
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_udpClient.Close();
                }

                m_disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
