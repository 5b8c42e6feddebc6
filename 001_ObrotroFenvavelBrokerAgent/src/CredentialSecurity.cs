namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Security.Cryptography;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Globalization;

    /// <summary>
    /// Builds and reads ticket-keyed AES payloads that carry a password and a FILETIME; every
    /// public entry point accepts only VERSION_CBP1_5.
    /// </summary>
    public class CredentialSecurity
    {
        public const int VERSION_CBP1_0 = 1;
        public const int VERSION_CBP1_5 = 2;
        public const int VERSION_CURRENT = VERSION_CBP1_5;

        /// <summary>
        /// A byte count: a ticket is 15 random bytes, which gives 30 hex characters, and
        /// CreateAesKey accepts exactly 30.
        /// </summary>
        public const int TICKET_HEX_LENGTH = 15;

        /// <summary>
        /// "X2" always emits two uppercase digits per byte (0x0A gives "0A"), so the result is
        /// always 30 characters; the invariant culture keeps the digits the same on every locale.
        /// </summary>
        public static String CreateTicket()
        {
            // Create the ticket
            System.Text.StringBuilder ticketStringBuilder = new System.Text.StringBuilder("");
            ticketStringBuilder.Length = 0;
            Byte[] rgbyticket = new Byte[TICKET_HEX_LENGTH];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(rgbyticket);
            }
            foreach (Byte b in rgbyticket)
            {
                ticketStringBuilder.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            return ticketStringBuilder.ToString();
        }

        // The algorithms involving the ticket work by converting the ticket into
        // its equivalent Unicode byte representation.  For SHA256 hashing, this
        // doesn't create clumps of 0's that the hash algorithm would have to work
        // really hard too deal with.  And for AES encryption, it provides for 
        // compatibility with previous client encrypted VPN password support.
        // DO NOT change this without serious consideration.
        public static byte[] HashTicket(int version, String ticket)
        {
            if (version != VERSION_CBP1_5)
            {
                throw new ArgumentException("version must be VERSION_CBP1_5");
            }

            using (var sha256 = new System.Security.Cryptography.SHA256CryptoServiceProvider())
            {
                // Encoding.Unicode is UTF-16 little-endian, so a 30-character ticket is hashed as
                // 60 bytes; the result is the 32-byte SHA-256 digest.
                return sha256.ComputeHash(System.Text.Encoding.Unicode.GetBytes(ticket));
            }
        }

        /// <summary>
        /// Returns a 128-bit CBC cipher keyed by the decoded ticket; the caller owns and disposes
        /// it.
        /// </summary>
        private static Aes CreateAesKey(String ticket)
        {
            if (ticket == null)
            {
                throw new ArgumentNullException("ticket");
            }
            if (ticket.Length != (TICKET_HEX_LENGTH * 2))
            {
                throw new ArgumentException("Ticket must have " + TICKET_HEX_LENGTH + " bytes");
            }

            // First create our encryption key
            // The key is ticket plus first byte of ticket to produce 128-bit key
            Byte[] key = new Byte[16];
            try
            {
                for (int i = 0; i < TICKET_HEX_LENGTH; i++)
                {
                    // Each pair of hex characters becomes one key byte; a non-hex pair raises
                    // FormatException, which is rethrown below as ArgumentException.
                    key[i] = Convert.ToByte(ticket.Substring(i * 2, 2), 16);
                }
                // Only 15 bytes come from the ticket, so the first byte is repeated to fill the
                // 16-byte key: ticket "0102…0F" gives key 01 02 … 0F 01.
                key[TICKET_HEX_LENGTH] = key[0];    // TICKET_HEX_LENGTH + 1 = 16, which is the key index after ticket
            }
            catch (FormatException e)
            {
                throw new ArgumentException("ticket must only contain HEX digits", e);
            }

            var aes = Aes.Create();
            if (aes != null)
            {
                // KeySize is set before Key so that assigning the 16-byte key stays valid.
                aes.KeySize = 128;
                aes.Key = key;
                // The IV length is the block size in bytes (128 >> 3 = 16); each payload carries
                // its own 16 random bytes at the front, and DecryptPassword skips them.
                aes.IV = new Byte[(aes.BlockSize >> 3)];
                // The default PKCS7 padding stays in force, and DecryptPassword checks those pad
                // bytes itself.
                aes.Mode = CipherMode.CBC;
            }

            return aes;
        }

        public static byte[] EncryptPassword(int version, String ticket, String password)
        {
            if (version != VERSION_CBP1_5)
            {
                throw new ArgumentException("version must be VERSION_CBP1_5");
            }
            if (ticket == null)
            {
                throw new ArgumentNullException("ticket");
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            // Initialization vector (iv)
            Byte[] iv = new Byte[16];
            // These random bytes go into the plaintext as its first 16 bytes; they are not the
            // cipher's IV.
            new RNGCryptoServiceProvider().GetBytes(iv);

            // Password is always formatted as UTF-16 Little Endian since this is what VPN does
            Byte[] rgbypassword = System.Text.Encoding.Unicode.GetBytes(password);

            // ********** BEGIN COMPLICATED HEADER FORMATTING **********
            // Length (2 bytes) - passwordLength + 2 byte terminator
            int iPasswordLength = rgbypassword.Length + 2;
            // The length counts the 2-byte terminator and is stored low byte first, keeping only
            // 16 bits; "abc" gives 6 + 2 = 8, stored as 08 00.
            Byte[] rgbyPasswordLength = { (Byte)(iPasswordLength & 0xFF), (Byte)((iPasswordLength >> 8) & 0xFF) };

            // XP/VPN times are Filetimes, which is a 64-bit integer.
            // However, because VPN Agent only supports 32-bit PowerBlades, the
            // time is represented in two 32-bit integers.

            long expirationTime = DateTime.Now.ToFileTime();

            // Write the time into the byte streams
            // Notice that when these Integers are converted to bytes, they appear
            // to be backwards.  However, it's really not as they are simply
            // written low order byte first.  This is my understanding of how it works:
            // When an Int is converted to bytes, the Integer is converted to "bytes",
            // which are really 8-bit ints.  But the ordering matters.  Since the Intel
            // architecture is Little Endian, the Integer bits are converted to bytes
            // from the least significant byte first.  That way, if you wanted to force
            // it to be a 16-bit Integer, you just clip off the top 8 bits and the value
            // is the same.  For example 0xDEADBEEF is 4 bytes.  Clip off the first 
            // two bytes and you can see that converting the 32-bit integer into bytes
            // is "backwards".

            using (MemoryStream temp = new MemoryStream())
            {
                // Plaintext layout, matching the offsets read in DecryptPassword: 0-15 random,
                // 16-19 version, 20-23 zero, 24-31 FILETIME (low then high DWORD), 32-33 length,
                // 34 onward the password and then 2 zero bytes.
                temp.Write(iv, 0, iv.Length);
                writeDWORD(temp, VERSION_CBP1_5);
                writeDWORD(temp, 0);
                writeDWORD(temp, (int)expirationTime);
                writeDWORD(temp, (int)(expirationTime >> 32));
                temp.Write(rgbyPasswordLength, 0, rgbyPasswordLength.Length);
                temp.Write(rgbypassword, 0, rgbypassword.Length);
                temp.Write(new Byte[2], 0, 2);
                // Encrypt the password and file time
                using (var aesKey = CreateAesKey(ticket))
                {
                    // TransformFinalBlock adds 1 to 16 PKCS7 pad bytes; "abc" makes a 42-byte
                    // plaintext, which becomes 48 bytes of ciphertext with 6 pad bytes.
                    var encryptor = aesKey.CreateEncryptor();
                    // If at some distant point this fails,
                    // evaluate using the technique below for reads
                    var encrypted = encryptor.TransformFinalBlock(temp.ToArray(), 0, temp.ToArray().Length);
                    return encrypted;
                }
            }
        }

        /// <summary>
        /// Returns the password and writes the embedded FILETIME to ticketIssueDate; any layout,
        /// padding or version mismatch throws CryptographicException.
        /// </summary>
        public static String DecryptPassword(int version, String ticket, Byte[] encrypted, out DateTime ticketIssueDate)
        {
            if (version != VERSION_CBP1_5)
            {
                throw new ArgumentException("version must be VERSION_CBP1_5");
            }
            if (ticket == null)
            {
                throw new ArgumentNullException("ticket");
            }
            if (encrypted == null)
            {
                throw new ArgumentNullException("encrypted");
            }

            // Convert our ticket into bytes
            // First create our decryption key from the ticket and 
            // matching values to our encryption process

            Byte[] decrypted = new Byte[encrypted.Length];
            using (var aesKey = CreateAesKey(ticket))
            {
                using (var decryptor = aesKey.CreateDecryptor())
                {
                    // Decrypted will be the exact same length as the encrypted
                    // array, even though is may not be filled.
                    Int32 iOffset = 0;
                    while (iOffset < encrypted.Length)
                    {
                        // Output is written at the same offset as its input; TransformBlock does
                        // not strip padding, so the pad bytes stay at the end and are checked
                        // below.
                        iOffset += decryptor.TransformBlock(encrypted, iOffset, (encrypted.Length - iOffset), decrypted, iOffset);
                    }
                }
            }

            // Now make sure the decrypted data is long enough to host the password
            // 16 byte random iv, 4 byte version, 4 byte reserved,
            // 8 byte issue time, 2 byte pwd length
            if (decrypted.Length <= 34)
            {
                throw new CryptographicException("Invalid ticket [decrypted.Length (" + decrypted.Length + ") <= 34]");
            }

            // Offsets follow the layout written in EncryptPassword; bytes 0-15 are the random
            // prefix and are never read.
            UInt32 version_ = readDWORD(decrypted, 16);
            readDWORD(decrypted, 20); // unused.

            // Get and decode the issue time...
            ticketIssueDate = readFileTime(decrypted, 24);

            // Collect the password length and validate.
            // 2 bytes, we'll ignore the upper two
            Int32 iLength = (decrypted[32] & 0xFF) | ((decrypted[33] & 0xFF) << 8);
            // PKCS7 always adds at least one byte, so a payload ending on a block boundary gets a
            // full 16; length 8 gives 34 + 8 = 42, so pad is 6 and the total must be 48.
            int pad = 16 - ((34 + iLength) % 16);
            if (decrypted.Length != 34 + iLength + pad)
            {
                throw new CryptographicException("Invalid ticket [decrypted.Length (" + decrypted.Length + 
                        ") != 34 + length (" + iLength + ") + pad]");
            }

            // Drops the 2-byte terminator; a stored length below 2 makes Take return an empty
            // array, so the password comes back empty.
            Byte[] rgbyPassword = subarray(decrypted, 34, (iLength - 2));

            // Every PKCS7 pad byte holds the pad count, for example six bytes of value 6.
            if (subarray(decrypted, 34 + iLength, pad).Any(t => t != pad))
            {
                throw new CryptographicException("Invalid ticket [padding]");
            }

            // The version is checked only after the layout checks, so a wrongly keyed payload
            // usually fails on length or padding first.
            if (version != version_)
            {
                throw new CryptographicException("Invalid ticket version: " + version_);
            }
            return System.Text.Encoding.Unicode.GetString(rgbyPassword);
        }

        /// <summary>
        /// Skip and Take clip at the end of the input instead of throwing.
        /// </summary>
        private static Byte[] subarray(IEnumerable<Byte> array, Int32 start, Int32 length)
        {
            IEnumerable<Byte> subarray = array.Skip(start);
            return subarray.Take(length).ToArray();
        }

        // Obviously, these methods make assumptions about endianness of the buffer...
        // Only suitable for presented use or on Intel.
        private static UInt32 readDWORD(Byte[] array, Int32 start)
        {
            // Little-endian: bytes 02 00 00 00 read as 2.
            return (UInt32)((array[start] & 0xff) |
                ((array[start + 1] & 0xff) << 8) |
                ((array[start + 2] & 0xff) << 16) |
                ((array[start + 3] & 0xff) << 24));
        }

        private static void writeDWORD(System.IO.Stream s, Int32 value)
        {
            // Writes the low byte first, the mirror of readDWORD.
            s.Write(new Byte[4] { (Byte)((value >> 0) & 0xFF), 
                    (Byte)((value >> 8) & 0xFF),
                    (Byte)((value >> 16) & 0xFF), 
                    (Byte)((value >> 24) & 0xFF) }, 0, 4);
        }

        private static System.DateTime readFileTime(Byte[] array, Int32 start)
        {
            UInt32 low = readDWORD(array, start);
            UInt32 high = readDWORD(array, start + 4);
            long fileTime = (((Int64)high) << 32) | ((Int64)low);
            // FromFileTime yields local time, matching DateTime.Now.ToFileTime in EncryptPassword;
            // a value with the top bit set is negative and throws ArgumentOutOfRangeException.
            return System.DateTime.FromFileTime(fileTime);
        }
    }
}
