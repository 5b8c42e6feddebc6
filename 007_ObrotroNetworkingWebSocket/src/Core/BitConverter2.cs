using System;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Writes bytes as zero-padded three-digit decimals joined by dashes, e.g. {7, 255} gives
    /// "007-255".
    /// </summary>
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
            // Each byte takes three digits plus one dash, so 2 bytes need 8 chars.
            var drsCapacity = length * (3 + Delimiter);
            var drsBuffer = new char[drsCapacity];
            var drsValueIndex = startIndex;

            for (var drsStringIndex = 0; drsStringIndex < drsCapacity; drsStringIndex += 3 + Delimiter)
            {
                var drsValue = value[drsValueIndex++];
                var drsHundreds = drsValue % 100;

                drsBuffer[drsStringIndex + 0] = (char)('0' + (drsValue / 100));
                drsBuffer[drsStringIndex + 1] = (char)('0' + (drsHundreds / 10));
                drsBuffer[drsStringIndex + 2] = (char)('0' + (drsHundreds % 10));
                drsBuffer[drsStringIndex + 3] = '-';
            }

            // Drops the trailing dash; zero length yields an empty string instead of a negative
            // length.
            return new string(drsBuffer, 0, Math.Max(drsCapacity - 1, 0));
        }
    }
}
