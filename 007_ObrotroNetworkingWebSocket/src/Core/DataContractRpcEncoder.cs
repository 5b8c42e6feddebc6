/*
 * Turns RPC packets into bytes and back with data contract serialization: binary XML by default,
 * or the serializer's own format when it is a DataContractJsonSerializer. Encode, Decode, ToText
 * and Recover each first let the stream hook, when one is set, wrap the caller's stream, then read
 * or write through that wrapper, such as the deflate hook at the end. RpcEncodersFactory gathers
 * the known types from the contract interfaces' operations for subclasses that create the encoder
 * and decoder pair. IPAddress values cross the binary encoding as text through a surrogate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Encodes with a DataContractSerializer as binary XML (DataContractJsonRpcEncoder: as JSON),
    /// through the stream hook when one is set.
    /// </summary>
    public class DataContractRpcEncoder : IRpcEncoder, IRpcDecoder, IRpcDecoderRecovery
    {
        protected readonly XmlObjectSerializer m_serializer;
        protected readonly IRpcEncoderStreamHook m_streamHook;

        public DataContractRpcEncoder(Type type, DataContractSerializerSettings settings = null, IRpcEncoderStreamHook streamHook = null)
            : this(new DataContractSerializer(type, settings ?? new DataContractSerializerSettings()), streamHook)
        {
        }

        /// <summary>
        /// The IPAddress surrogate is installed only on a DataContractSerializer; a JSON serializer
        /// passed by a subclass gets none.
        /// </summary>
        protected DataContractRpcEncoder(XmlObjectSerializer serializer, IRpcEncoderStreamHook streamHook)
        {
            m_serializer = serializer;
            m_streamHook = streamHook;
            if (serializer is DataContractSerializer dataContract) dataContract.SetSerializationSurrogateProvider(IPAddressSurrogate.Instance);
        }

        /// <summary>
        /// IPAddress members of the contracts (LogonRequest, ReconnectRequest, SessionData) travel as their
        /// text in the binary encoding (the agent's): this platform's IPAddress is not a serializable type.
        /// </summary>
        private sealed class IPAddressSurrogate : ISerializationSurrogateProvider
        {
            public static readonly IPAddressSurrogate Instance = new IPAddressSurrogate();

            /// <summary>
            /// Only IPAddress is swapped for IPAddressText; every other type passes through
            /// unchanged in all three callbacks.
            /// </summary>
            public Type GetSurrogateType(Type type) => type == typeof(IPAddress) ? typeof(IPAddressText) : type;

            public object GetObjectToSerialize(object obj, Type targetType) => obj is IPAddress address ? new IPAddressText { Text = address.ToString() } : obj;

            public object GetDeserializedObject(object obj, Type targetType) => obj is IPAddressText address ? IPAddress.Parse(address.Text) : obj;
        }

        [DataContract(Name = "IPAddress")]
        internal sealed class IPAddressText
        {
            [DataMember]
            public string Text { get; set; }
        }

        /// <summary>
        /// Any serializer other than DataContractJsonSerializer counts as binary, so a
        /// DataContractSerializer writes binary XML rather than text XML.
        /// </summary>
        private bool IsBinary => !(m_serializer is DataContractJsonSerializer);

        public virtual void Encode(Stream stream, object graph)
        {
            var target = m_streamHook == null ? stream : m_streamHook.InsertWriterStream(stream);
            try
            {
                if (IsBinary)
                {
                    // The last argument is ownsStream = false, so disposing the writer flushes the
                    // binary XML without closing target; a hook stream is closed separately in
                    // finally.
                    using (var writer = XmlDictionaryWriter.CreateBinaryWriter(target, null, null, false))
                    {
                        m_serializer.WriteObject(writer, graph);
                    }
                }
                else
                {
                    m_serializer.WriteObject(target, graph);
                }
            }
            finally
            {
                // Only a stream the hook created is disposed here; for a DeflateStream this writes
                // the final compressed block, so the packet is incomplete until this runs.
                if (target != stream) target.Dispose();
            }
        }

        public virtual T Decode<T>(Stream stream)
        {
            var source = m_streamHook == null ? stream : m_streamHook.InsertReaderStream(stream);
            try
            {
                if (IsBinary)
                {
                    // Maximum quotas lift the reader's default limits on depth, string length and
                    // array size.
                    using (var reader = XmlDictionaryReader.CreateBinaryReader(source, XmlDictionaryReaderQuotas.Max))
                    {
                        return (T)m_serializer.ReadObject(reader);
                    }
                }
                return (T)m_serializer.ReadObject(source);
            }
            finally
            {
                if (source != stream) source.Dispose();
            }
        }

        /// <summary>
        /// Produces a readable copy of one packet for tracing: binary XML is rewritten as UTF-8
        /// text XML, other formats are copied as is, and the formatted result also goes to the
        /// verbose RPC trace. It reads the stream to its end like Decode, so the caller must rewind
        /// it before decoding the same packet.
        /// </summary>
        public virtual string ToText<T>(Stream stream)
        {
            var source = m_streamHook == null ? stream : m_streamHook.InsertReaderStream(stream);
            try
            {
                var text = new MemoryStream();
                if (IsBinary)
                {
                    using (var reader = XmlDictionaryReader.CreateBinaryReader(source, XmlDictionaryReaderQuotas.Max))
                    using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false }))
                    {
                        // WriteNode copies the whole node tree from the binary reader; CloseOutput
                        // = false keeps text open for rewinding and reading after the writer is
                        // disposed, and the encoding without a preamble keeps a byte order mark
                        // out of the text.
                        writer.WriteNode(reader, true);
                    }
                }
                else
                {
                    source.CopyTo(text);
                }
                text.Position = 0;
                var result = FormatText(text);
                Log.Rpc.TraceVerbose("{0}: {1}", typeof(T).Name, result);
                return result;
            }
            finally
            {
                if (source != stream) source.Dispose();
            }
        }

        /// <summary>Makes the UTF-8 text of a packet readable (indented XML here).</summary>
        protected virtual string FormatText(Stream utf8Stream)
        {
            // The base version expects XML: XElement.Parse throws on anything else, and ToString
            // returns the elements indented.
            using (var reader = new StreamReader(utf8Stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false))
            {
                return XElement.Parse(reader.ReadToEnd()).ToString();
            }
        }

        /// <summary>
        /// Reads the identifying fields of each RPC item without deserializing to contract types:
        /// the whole document is loaded, every element named RpcItem at any depth becomes one item,
        /// and each field is the text of its first child with that local name, ignoring namespaces,
        /// or null when there is none. The using disposes source, which is the caller's own stream
        /// when no hook is set.
        /// </summary>
        public virtual IEnumerable<RpcDecoderRecoveryItem> Recover(Stream stream)
        {
            var source = m_streamHook == null ? stream : m_streamHook.InsertReaderStream(stream);
            using (source)
            using (var reader = XmlDictionaryReader.CreateBinaryReader(source, XmlDictionaryReaderQuotas.Max))
            {
                var document = XElement.Load(reader);
                Func<XElement, string, string> value = (item, name) => item.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
                return document.Descendants().Where(e => e.Name.LocalName == "RpcItem").Select(
                    item => new RpcDecoderRecoveryItem
                    {
                        ItemType = value(item, "ItemType"),
                        MessageId = value(item, "MessageId"),
                        ServiceId = value(item, "ServiceId"),
                        OperationId = value(item, "OperationId"),
                    }).ToList();
            }
        }
    }

    /// <summary>
    /// Builds the encoder and the decoder of a client. The known types are those of the contracts'
    /// operations, plus the additional ones.
    /// </summary>
    public abstract class RpcEncodersFactory
    {
        /// <summary>
        /// Both lists start from the same contract types plus RpcHubAcceptData, which is always
        /// included; each side then adds its own extras, null counting as none, and Distinct drops
        /// a type listed twice.
        /// </summary>
        protected RpcEncodersFactory(IEnumerable<Type> inboundContracts, IEnumerable<Type> outboundContracts, IEnumerable<Type> additionalEncoderKnownTypes, IEnumerable<Type> additionalDecoderKnownTypes)
        {
            var contractTypes = GetKnownTypes(inboundContracts).Concat(GetKnownTypes(outboundContracts))
                .Concat(new[] { typeof(Hub.RpcHubAcceptData) }).ToList();
            EncoderKnownTypes = contractTypes.Concat(additionalEncoderKnownTypes ?? Enumerable.Empty<Type>()).Distinct().ToList();
            DecoderKnownTypes = contractTypes.Concat(additionalDecoderKnownTypes ?? Enumerable.Empty<Type>()).Distinct().ToList();
        }

        public IEnumerable<Type> EncoderKnownTypes { get; }

        public IEnumerable<Type> DecoderKnownTypes { get; }

        public IRpcEncoderStreamHook StreamHook { get; set; }

        public abstract RpcEncoders Create(RpcEncodersCreationParamters parameters);

        /// <summary>The parameter, result and fault detail types of the contracts' operations.</summary>
        internal static IEnumerable<Type> GetKnownTypes(IEnumerable<Type> contracts)
        {
            var types = new HashSet<Type>();
            if (contracts == null) return types;
            foreach (var method in contracts.SelectMany(Rpc.MethodKeyHelper.GetContractMethods))
            {
                foreach (var parameter in method.GetParameters()) Add(types, parameter.ParameterType);
                Add(types, method.ReturnType);
                foreach (var fault in method.GetCustomAttributes<FaultContractAttribute>()) Add(types, fault.DetailType);
            }
            return types;
        }

        private static void Add(HashSet<Type> types, Type type)
        {
            // Task<T> is unwrapped before the by-ref check: an async operation returning
            // Task<Order> contributes Order, while a ref or out int parameter becomes int and is
            // then dropped as a primitive.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>)) type = type.GetGenericArguments()[0];
            if (type.IsByRef) type = type.GetElementType();
            // Left out: void, object, string, primitives, interfaces, generic parameters, Task and
            // the types derived from it, and delegates. Arrays and generic collections are kept as
            // they are, e.g. a parameter of type Order[] adds Order[], not Order.
            if (type == typeof(void) || type == typeof(object) || type == typeof(string) || type.IsPrimitive || type.IsInterface || type.IsGenericParameter
                || typeof(Task).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type))
            {
                return;
            }
            types.Add(type);
        }
    }

    /// <summary>Deflate-compresses what the encoders write and inflates what they read.</summary>
    public sealed class DeflateRpcEncoderStreamHook : IRpcEncoderStreamHook
    {
        private readonly CompressionLevel m_compressionLevel;

        public DeflateRpcEncoderStreamHook(CompressionLevel compressionLevel)
        {
            m_compressionLevel = compressionLevel;
        }

        /// <summary>
        /// leaveOpen: true lets Encode dispose the deflate stream to finish the compressed data
        /// without closing the caller's stream.
        /// </summary>
        public Stream InsertWriterStream(Stream stream) => new DeflateStream(stream, m_compressionLevel, leaveOpen: true);

        public Stream InsertReaderStream(Stream stream) => new DeflateStream(stream, CompressionMode.Decompress, leaveOpen: true);
    }
}
