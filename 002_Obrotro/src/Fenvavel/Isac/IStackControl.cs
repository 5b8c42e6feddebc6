using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.BrokerAgent;
using PROTOCOL_TYPE = Obrotro.StackControlCallback.PROTOCOL_TYPE;
using IP_ADDRESS_TYPE = Obrotro.StackControlCallback.IP_ADDRESS_TYPE;

namespace Obrotro.Fenvavel.Isac
{
    /// <summary>
    /// The session stack's control calls (read off StackControl). Each later version adds the
    /// newer prepare calls: 2 the UDP ports, 3 rendezvous, 4 the transaction id.
    /// </summary>
    public interface IStackControl
    {
        void CancelPrepareForConnection(Guid SessionKey);
        void Disconnect(Guid SessionKey);
        /// <summary>
        /// Keys come back as strings, while the calls below take a Guid, so each key must be parsed
        /// first.
        /// </summary>
        string[] EnumerateSessionKeys();
        /// <summary>
        /// Idle times are keyed by string, in the same form that EnumerateSessionKeys returns.
        /// </summary>
        IDictionary<string, UInt64> EnumerateSessionsIdleTime();
        UserInfo GetUserInfo(Guid SessionKey);
        void LogoffUser(Guid SessionKey);
        ProtocolIPPortDetails PrepareForConnection(PROTOCOL_TYPE Protocol, Guid SessionKey, bool IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType);
        void QueryStackCapabilities(out uint supportedProtocols, out string stackVersion, out uint stackCapabilities, out uint stackMaxCredSecAlg);
        void SendMessageToSession(Guid SessionKey, string MessageTitle, string MessageText, uint Style, uint Timeout);
        void SetStackFeatures(uint StackFeatures, uint HashCrypMethod);
        void RestartVda();
        void ResetThreadNetworkResolverConf();
    }

    /// <summary>
    /// Each version extends the previous one, so an IStackControl4 also offers every older
    /// PrepareForConnection.
    /// </summary>
    public interface IStackControl2 : IStackControl
    {
        /// <summary>
        /// Same inputs as PrepareForConnection, with the UDP port details added as an out
        /// parameter.
        /// </summary>
        ProtocolIPPortDetails PrepareForConnection2(PROTOCOL_TYPE Protocol, Guid SessionKey, bool IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType, out ProtocolUdpPortDetails udpPortDetails);
    }

    public interface IStackControl3 : IStackControl2
    {
        /// <summary>
        /// Adds RendezvousEnabled as a uint out parameter, placed before the UDP details.
        /// </summary>
        ProtocolIPPortDetails PrepareForConnection3(PROTOCOL_TYPE Protocol, Guid SessionKey, bool IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType, out uint RendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails);
        /// <summary>
        /// protocol is a plain int here, not PROTOCOL_TYPE, and port is UInt16.
        /// </summary>
        uint PrepareRendezvousConnection(int protocol, string token, string fqdn, UInt16 port, out RendezvousDetails rendezvousDetails);
    }

    public interface IStackControl4 : IStackControl3
    {
        /// <summary>
        /// TransactionId comes after ClientIpAddressType and before both out parameters.
        /// </summary>
        ProtocolIPPortDetails PrepareForConnection4(PROTOCOL_TYPE Protocol, Guid SessionKey, bool IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType, string TransactionId, out uint RendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails);
        /// <summary>
        /// Same as PrepareRendezvousConnection, plus a transaction id and an int rendezvousVersion
        /// placed before the out parameter.
        /// </summary>
        uint PrepareRendezvousConnection2(int protocol, string token, string fqdn, UInt16 port, string transaction_id, int rendezvousVersion, out RendezvousDetails rendezvousDetails);
    }
}
