using System;
using System.Linq;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.Isac;
using Xunit;

namespace Obrotro.Tests
{
    /// <summary>
    /// The session stack control over libisacs (the stand-in of stubs/native, installed by
    /// stubs/setup-hosts.sh): the interop declarations carry the calls and the structs both ways.
    /// </summary>
    public class IsacTests
    {
        [Fact]
        public void PrepareForConnectionReturnsTheStacksPortsInTheAgentsOrder()
        {
            var stack = new IcaStackControl();
            stack.ConnectToStackControlServer();
            var key = Guid.NewGuid();

            var reply = stack.PrepareForConnection(AgentProtocol.ProtocolTypeIca, key, TimeSpan.FromSeconds(30), false, null, null, "app");
            stack.CancelPrepareForConnection(key);

            Assert.Equal(0, reply.ConnectionResults);
            // ICA, SSL, CGP, HTML5, then the UDP ICA, DTLS, CGP and HTML5 ports.
            Assert.Equal(new[] { 1494, 443, 2598, 8008, 1494, 443, 2598, 443 }, reply.ProtocolIPPortDetails.Select(p => p.Ports.Single()));
            Assert.All(reply.ProtocolIPPortDetails, p => Assert.False(string.IsNullOrEmpty(p.IpAddress)));
            Assert.Equal(HdxOverUdp.UseTcp, reply.HdxOverUdp);
            // The stack supports rendezvous but has not enabled it.
            Assert.Equal(Obrotro.Fenvavel.Protocol.Cbp.RendezvousSupport.Disabled, reply.RendezvousVdaSupport);
        }

        [Fact]
        public void StackCapabilitiesComeBackWithTheVersionString()
        {
            var stack = new IcaStackControl();
            stack.ConnectToStackControlServer();
            var capabilities = stack.QueryStackCapabilities();

            Assert.Equal("7.0.0.0-standin", capabilities.StackVersion);
            Assert.Equal((1u << 1) | (1u << 2), capabilities.SupportedProtocols);
        }
    }
}
