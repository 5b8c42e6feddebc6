/*
 * Renders bytes as a dash-separated string of three-digit decimal values, so { 7, 200 } becomes
 * "007-200".
 */
using System;

namespace Obrotro.Networking.WebSocket.Core
{
    internal static class BitConverter2
    {
        public static string ToString(byte[] value)
        {
            return ToString(value, 0, value.Length);
        }

        public static string ToString(byte[] value, int startIndex)
        {
            return ToString(value, startIndex, value.Length - startIndex);
        }

        public static string ToString(byte[] value, int startIndex, int length)
        {
            const int Delimiter = 1;
            // Each byte takes three digits plus a dash, and the trailing dash is cut off at the
            // end. Math.Max keeps a zero length from producing a negative count, so empty input
            // gives an empty string.
            var capacity = length * (3 + Delimiter);
            var buffer = new char[capacity];
            var valueIndex = startIndex;

            for (var stringIndex = 0; stringIndex < capacity; stringIndex += 3 + Delimiter)
            {
                var byteValue = value[valueIndex++];
                var lastTwoDigits = byteValue % 100;

                buffer[stringIndex + 0] = (char)('0' + (byteValue / 100));
                buffer[stringIndex + 1] = (char)('0' + (lastTwoDigits / 10));
                buffer[stringIndex + 2] = (char)('0' + (lastTwoDigits % 10));
                buffer[stringIndex + 3] = '-';
            }

            return new string(buffer, 0, Math.Max(capacity - 1, 0));
        }
    }
}
