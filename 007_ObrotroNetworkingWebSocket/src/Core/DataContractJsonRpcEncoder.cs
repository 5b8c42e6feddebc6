/*
 * Specializes the data-contract RPC encoder for JSON by giving the base class a
 * DataContractJsonSerializer for the root type, with empty settings when none are passed.
 * FormatText turns encoded UTF-8 JSON into indented text through JsonTextFormatter. Recover scans
 * a JSON payload for per-item identifiers and honours the optional stream hook held by the base
 * class.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Obrotro.Networking.WebSocket.Core
{
    public class DataContractJsonRpcEncoder : DataContractRpcEncoder
    {
        public DataContractJsonRpcEncoder(Type type, DataContractJsonSerializerSettings settings = null, IRpcEncoderStreamHook streamHook = null)
            : base(new DataContractJsonSerializer(type, settings ?? new DataContractJsonSerializerSettings()), streamHook)
        {
        }

        protected override String FormatText(Stream utf8Stream)
        {
            using (var reader = new StreamReader(utf8Stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false))
            {
                return JsonTextFormatter.Format(reader.ReadToEnd());
            }
        }

        public override System.Collections.Generic.IEnumerable<RpcDecoderRecoveryItem> Recover(Stream stream)
        {
            // Disposes the hook's reader stream, or the caller's stream itself when no hook is
            // set.
            using (var jsonStream = m_streamHook == null ? stream : m_streamHook.InsertReaderStream(stream))
            {
                // The JSON reader maps JSON onto XML, where array entries become elements named
                // item, which is what the XPath below matches. XElement.Load reads the whole
                // document, so the lazy Select still works after the stream is disposed.
                var document = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(jsonStream, new XmlDictionaryReaderQuotas()));

                return document.XPathSelectElements("//Items//item").Select(
                    item => new RpcDecoderRecoveryItem
                    {
                        ItemType = item.Element("ItemType")?.Value,
                        MessageId = item.Element("MessageId")?.Value,
                        ServiceId = item.Element("ServiceId")?.Value,
                        OperationId = item.Element("OperationId")?.Value,
                    });
            }
        }
    }
}
