/*
 * Round-trips two wire formats: CAS command queue payloads through their serializer, with and
 * without gzip, and a Ping2Request through DataContractSerializer, checking the XML element names
 * and namespace it is written under.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Linq;
using Obrotro.Broker.CasCommandQueuePayload;
using Obrotro.Fenvavel.Protocol.Cbp;
using Xunit;

namespace Obrotro.Tests
{
    public class ProtocolTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CasPayloadsRoundTrip(bool compressed)
        {
            // The second payload has no ProductHeader and a 5000-character body, so both a missing
            // field and a long value must survive the trip.
            var payloads = new[]
            {
                new CasCommandQueuePayload { EventType = "CasLaunchEvent", ProductHeader = "hdr", JsonPayload = "{\"a\":1}" },
                new CasCommandQueuePayload { EventType = "Other", JsonPayload = new string('x', 5000) },
            };

            byte[] bytes = CasCommandQueuePayloadSerializer.Serialize(payloads, compressed);
            var back = CasCommandQueuePayloadSerializer.Deserialize(bytes, compressed);

            // Compared as tuples of the three fields, in the original order.
            Assert.Equal(payloads.Select(p => (p.EventType, p.ProductHeader, p.JsonPayload)),
                         back.Select(p => (p.EventType, p.ProductHeader, p.JsonPayload)));
            // gzip starts with 1f 8b; the plain form does not.
            Assert.Equal(compressed, bytes[0] == 0x1f && bytes[1] == 0x8b);
        }

        [Fact]
        public void Ping2RequestGoesOnTheWireUnderItsContractNames()
        {
            var request = new Ping2Request
            {
                WorkerId = "W1",
                Load = new List<LoadRuleIndex> { new LoadRuleIndex { RuleName = "CpuUsage", Load = 2500 } },
                WorkerState = "Available",
            };
            var serializer = new DataContractSerializer(typeof(Ping2Request));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, request);

            // The contract namespace every element of the request is written in.
            XNamespace ns = "http://schemas.obrotro.com/CBP";
            var xml = XDocument.Parse(Encoding.UTF8.GetString(stream.ToArray()));
            Assert.Equal(ns + "Ping2Request", xml.Root.Name);
            Assert.Equal("W1", (string)xml.Root.Element(ns + "WorkerId"));
            // Messages was never set, and no element is written for it.
            Assert.Null(xml.Root.Element(ns + "Messages"));
            // The load list nests one LoadRuleIndex element per entry, with Load written as its
            // plain number.
            Assert.Equal("2500", (string)xml.Root.Element(ns + "Load").Element(ns + "LoadRuleIndex").Element(ns + "Load"));

            // Rewound so the same bytes are read back into an object.
            stream.Position = 0;
            var back = (Ping2Request)serializer.ReadObject(stream);
            Assert.Equal("CpuUsage", back.Load.Single().RuleName);
            Assert.Equal(2500, back.Load.Single().Load);
        }
    }
}
