/*
 * Turns contract objects into DataContract XML bytes and back, building a fresh
 * DataContractSerializer for T on each call; bytes must be read back as the same T they were
 * written as.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Obrotro.Dmc.Vda.Command
{
    /// <summary>
    /// Request and reply payloads travel as DataContract XML.
    /// </summary>
    public static class SerializerUtil
    {
        public static byte[] SerializePayload<T>(T payload)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The serializer is built for typeof(T), not the runtime type, so passing a
                // derived instance as its base T raises a SerializationException unless that type
                // is known to the contract.
                new DataContractSerializer(typeof(T)).WriteObject(stream, payload);
                return stream.ToArray();
            }
        }

        public static T DeserializePayload<T>(byte[] payload)
        {
            using (MemoryStream stream = new MemoryStream(payload))
            {
                // A null array makes the MemoryStream constructor throw ArgumentNullException; XML
                // that is malformed or has another root element makes ReadObject throw.
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
