/*
 * Builds JSON encoder/decoder pairs for RPC messages. The base constructor gathers known types
 * from the inbound and outbound contracts, and this constructor turns the encoder and decoder
 * lists into two separate serializer settings objects. Create then pairs an encoder for the
 * outgoing root type with a decoder for the incoming root type, and gives both the same stream
 * hook.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Obrotro.Networking.WebSocket.Core
{
    public class DataContractJsonRpcEncodersFactory : RpcEncodersFactory
    {
        public DataContractJsonRpcEncodersFactory(
            IEnumerable<Type> inboundContracts,
            IEnumerable<Type> outboundContracts,
            IEnumerable<Type> additionalEncoderKnownTypes = null,
            IEnumerable<Type> additionalDecoderKnownTypes = null)
            : base(inboundContracts, outboundContracts, additionalEncoderKnownTypes, additionalDecoderKnownTypes)
        {
            EncoderSerializerSettings = CreateDataContractJsonSerializerSettings(EncoderKnownTypes);
            DecoderSerializerSettings = CreateDataContractJsonSerializerSettings(DecoderKnownTypes);
        }

        /// <summary>
        /// Read on every Create call, so replacing either settings object changes only the encoders
        /// created afterwards.
        /// </summary>
        public DataContractJsonSerializerSettings EncoderSerializerSettings { get; set; }

        public DataContractJsonSerializerSettings DecoderSerializerSettings { get; set; }

        public override RpcEncoders Create(RpcEncodersCreationParamters parameters)
        {
            return new RpcEncoders
            {
                Encoder = NewEncoder(parameters.EncoderRootType, EncoderSerializerSettings, StreamHook),
                Decoder = NewEncoder(parameters.DecoderRootType, DecoderSerializerSettings, StreamHook)
            };
        }

        /// <summary>
        /// Override to supply a derived encoder; both halves of each pair come from this one
        /// method.
        /// </summary>
        protected virtual DataContractJsonRpcEncoder NewEncoder(Type type, DataContractJsonSerializerSettings settings, IRpcEncoderStreamHook streamHook)
        {
            return new DataContractJsonRpcEncoder(type, settings, streamHook);
        }

        private static DataContractJsonSerializerSettings CreateDataContractJsonSerializerSettings(IEnumerable<Type> knownTypes)
        {
            // Dictionaries are written as plain JSON objects, and type hints are emitted only when
            // the runtime type differs from the declared one. Unknown members are kept as
            // extension data rather than dropped, and the object-count limit is lifted.
            return new DataContractJsonSerializerSettings
            {
                KnownTypes = knownTypes,
                EmitTypeInformation = EmitTypeInformation.AsNeeded,
                IgnoreExtensionDataObject = false,
                MaxItemsInObjectGraph = Int32.MaxValue,
                UseSimpleDictionaryFormat = true,
            };
        }
    }
}
