/*
 * Turns arrays of payloads into protobuf bytes and back, optionally wrapped in GZip, and both
 * sides must pass the same compressed flag. Serialize measures the encoded size first so that a
 * buffer of that size can be allocated once.
 */
using ProtoBuf;
using System;
using System.IO;
using System.IO.Compression;


namespace Obrotro.Broker.CasCommandQueuePayload
{
    public static class CasCommandQueuePayloadSerializer
    {
        public static byte[] Serialize(CasCommandQueuePayload[] payloads, bool compressed = true)
        {
            // first work out how much memory we will require
            using (var measureState = Serializer.Measure(payloads, abortAfter: -1))
            {
                var bufferLength = measureState.Length;
                // Measure reports a long, and this check keeps the cast to int below from
                // overflowing.
                if (bufferLength > int.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(payloads), "payload is far too big to send");
                }
                using(var memStream = new MemoryStream((int)bufferLength))
                {
                    // The stream is left open, so disposing the GZip stream at the end of this
                    // block flushes its trailer into memStream without closing it.
                    using (var compStream = compressed ? new GZipStream(memStream, CompressionMode.Compress, true) : null)
                    {
                        measureState.Serialize(compStream ?? (Stream)memStream);
                    }

                    // Without compression, the written length equals the measured capacity, so the
                    // internal buffer is returned without a copy. Otherwise ToArray copies only
                    // the written bytes.
                    if (memStream.Length == memStream.Capacity)
                    {
                        // avoid duplicating the buffer, which is often expensive (in this use-case, definitely)
                        return memStream.GetBuffer();
                    }
                    return memStream.ToArray();
                }
            }
        }


        public static CasCommandQueuePayload[] Deserialize(byte[] encodedPayloads, bool compressed = true)
        {
            if (compressed)
            {
                using (var memStream = new MemoryStream(encodedPayloads))
                using (var compStream = new GZipStream(memStream, CompressionMode.Decompress))
                {
                    return Serializer.Deserialize<CasCommandQueuePayload[]>(compStream);
                }
            }
            else
            {
                // Uncompressed data is parsed directly from the array as a span.
                return Serializer.Deserialize<CasCommandQueuePayload[]>(encodedPayloads.AsSpan());
            }
        }
    }
}
