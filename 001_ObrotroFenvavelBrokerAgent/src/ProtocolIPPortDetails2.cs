/*
 * Serializable holder that pairs one IP address string and its address type with an array of port
 * numbers.
 */
using System;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using System.Net.Sockets;
using Obrotro.StackControlCallback;

namespace Obrotro.Fenvavel.BrokerAgent
{
    [Serializable]
    public class ProtocolIPPortDetails2
    {
        public string IpAddress { get; set; }
        public IpAddressType IpAddressTypeValue { get; set; }
        public int[] Ports { get; set; }
    }
}
