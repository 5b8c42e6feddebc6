/*
 * Builds XML data-contract encoder/decoder pairs for RPC messages. Known types gathered by the
 * base class become separate encoder and decoder serializer settings at construction. Create pairs
 * an encoder for the outgoing root type with a decoder for the incoming one, and both get the same
 * stream hook.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Core
{
    public class DataContractRpcEncodersFactory : RpcEncodersFactory
    {
        public DataContractRpcEncodersFactory(
            IEnumerable<Type> inboundContracts,
            IEnumerable<Type> outboundContracts,
            IEnumerable<Type> additionalEncoderKnownTypes = null,
            IEnumerable<Type> additionalDecoderKnownTypes = null)
            : base(inboundContracts, outboundContracts, additionalEncoderKnownTypes, additionalDecoderKnownTypes)
        {
            EncoderSerializerSettings = CreateDataContractSerializerSettings(EncoderKnownTypes);
            DecoderSerializerSettings = CreateDataContractSerializerSettings(DecoderKnownTypes);
        }

        /// <summary>
        /// Read on every Create call, so replacing either settings object changes only the encoders
        /// created afterwards.
        /// </summary>
        public DataContractSerializerSettings EncoderSerializerSettings { get; set; }

        public DataContractSerializerSettings DecoderSerializerSettings { get; set; }

        public override RpcEncoders Create(RpcEncodersCreationParamters parameters)
        {
            return new RpcEncoders
            {
                Encoder = NewEncoder(parameters.EncoderRootType, EncoderSerializerSettings, StreamHook),
                Decoder = NewEncoder(parameters.DecoderRootType, DecoderSerializerSettings, StreamHook)
            };
        }

        /// <summary>
        /// Virtual so a subclass can return its own encoder type; Create calls it once per
        /// direction.
        /// </summary>
        protected virtual DataContractRpcEncoder NewEncoder(Type type, DataContractSerializerSettings settings, IRpcEncoderStreamHook streamHook)
        {
            return new DataContractRpcEncoder(type, settings, streamHook);
        }

        private static DataContractSerializerSettings CreateDataContractSerializerSettings(IEnumerable<Type> knownTypes)
        {
            // Extension data is preserved so that members the contracts don't know survive a round
            // trip, and the object graph size is not capped.
            return new DataContractSerializerSettings
            {
                KnownTypes = knownTypes,
                IgnoreExtensionDataObject = false,
                MaxItemsInObjectGraph = Int32.MaxValue,
            };
        }
    }
}
