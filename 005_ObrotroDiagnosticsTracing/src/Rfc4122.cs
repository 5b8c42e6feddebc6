using System;
using System.Diagnostics.Contracts;
using System.Security.Cryptography;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Derives deterministic, name-based GUIDs, so equal names always give equal GUIDs.
    /// </summary>
    public static class Rfc4122
    {
        public static Guid GenerateGuidFromName(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // A SHA-1 hash is 160 bits, which is 20 bytes. Only the first 16 bytes go into the
            // GUID.
            int shaLength = 5 * sizeof(UInt32);

            // Allocate all necessary buffer space.
            byte[] bytes = new byte[name.Length * 2 + 16];

            // Create array of desired name-space
            UInt32 value1 = 0x482C2DB2;
            UInt32 value2 = 0xC39047C8;
            UInt32 value3 = 0x87F81A15;
            UInt32 value4 = 0xBFC130FB;

            // Writes each namespace word big-endian by filling from index 3 down, so the most
            // significant byte lands first in each 4-byte group.
            for (int i = 3; 0 <= i; i--)
            {
                bytes[i] = (byte)value1;
                value1 >>= 8;

                bytes[i + 4] = (byte)value2;
                value2 >>= 8;

                bytes[i + 8] = (byte)value3;
                value3 >>= 8;

                bytes[i + 12] = (byte)value4;
                value4 >>= 8;
            }

            // Copy name to byte array as big-endian UTF-16
            for (int i = 0; i < name.Length; i++)
            {
                // Only characters are copied, so a name made of surrogate pairs is hashed unit by
                // unit. An empty name hashes the 16 namespace bytes alone.
                bytes[(2 * i) + 16 + 1] = (byte)name[i];
                bytes[(2 * i) + 16] = (byte)(name[i] >> 8);
            }

            using (SHA1 sha = SHA1.Create())
            {
                Contract.Assert(sha.HashSize / 8 == shaLength);

                byte[] hash = sha.ComputeHash(bytes);

                // Calculated time UInt32 for Big Endian
                int timeLow = ((((hash[3] << 8) + hash[2]) << 8) + hash[1] << 8) + hash[0];

                // Calculated time UInt16 as combination of high byte (invert) and low byte (straight)
                Int16 timeMid = (Int16)((hash[5] << 8) + hash[4]);

                // Set version 5 in the high nibble (bit masking)
                Int16 timeHAMV = (Int16)((hash[7] << 8) + hash[6]);
                // Keeps the low 12 bits and sets the high nibble to 5. For example, 0xABCD becomes
                // 0x5BCD.
                timeHAMV = (Int16)((int)timeHAMV & 0x0FFF | 0x5000);

                // Create GUID from its components
                return new Guid(
                    timeLow, timeMid, timeHAMV,
                    hash[8], hash[9], hash[10], hash[11],
                    hash[12], hash[13], hash[14], hash[15]);
            }
        }
    }
}
