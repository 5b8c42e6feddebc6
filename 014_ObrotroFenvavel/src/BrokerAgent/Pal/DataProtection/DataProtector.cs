#region Using
using System;
using System.Security.Cryptography;
using System.IO;
using Obrotro.Fenvavel.BrokerAgent.Log;
#endregion

namespace Obrotro.Fenvavel.BrokerAgent.Pal.DataProtection
{
  ///<summary>
  ///DataProtector is helper class of .net wrapper for DataProtectionClient Proxy class.
  ///</summary>
  public class DataProtector : IProtector
  {
    /// <summary>
    /// Key size in bytes for AES-256; every key passes through DeriveBytesFromKey with this length,
    /// so any entropy length becomes exactly 32 bytes.
    /// </summary>
    private const int KeyBytes = 32;
    /// <summary>
    /// IV size in bytes, equal to the 128-bit AES block.
    /// </summary>
    private const int IvBytes = 16;

    /// <summary>
    ///   Derive a key of inputted lenth using SHA256 hash.
    /// </summary>
    /// <param name="key">Inputted key of variable length</param>
    /// <param name="length">Length of the key to be derived</param>
    /// <returns>a byte array of derived key</returns>
    private static byte[] DeriveBytesFromKey(byte[] key,int length)
    {
      //Validate the key length, since it should have already been validated by caller
      if (key == null || key.Length == 0 || length > KeyBytes)
        throw new ArgumentNullException("Key");

      // SHA-256 always yields 32 bytes, which is why a length above KeyBytes is rejected.
      HashAlgorithm provider = new SHA256CryptoServiceProvider();

      byte[] hashBytes = provider.ComputeHash(key);
      byte[] bytes = new byte[length];

      // Takes the middle of the hash. Length 32 gives start 0 (the whole hash); length 16 gives
      // start (32-16)/2 = 8, so bytes 8..23.
      int StartIndex = ((hashBytes.Length - length) / 2);

      Array.Copy(hashBytes, StartIndex, bytes, 0, bytes.Length);
      return bytes;
    }

    /// <summary>
    /// Encrypt the string to bytes
    /// </summary>
    /// <param name="plainText">source string</param>
    /// <param name="Key">crytography key</param>
    /// <returns>byte array of the encrypted text</returns>
    private static byte[] EncryptStringToBytes (string plainText, byte[] Key)
    {
      // Empty text is rejected, so Protect with an empty userData array throws here.
      if (plainText == null || plainText.Length <= 0)
        throw new ArgumentNullException(nameof(plainText));

      if (Key == null || Key.Length == 0)
          throw new ArgumentNullException(nameof(Key));

      byte[] encrypted;
      using (Aes aes = Aes.Create())
      {
        aes.KeySize = 256;
        aes.Key = Key;
        // The IV is not stored in the output. Decryption recomputes it from the same key, so every
        // encrypt and decrypt path must derive it the same way.
        aes.IV = DeriveBytesFromKey(Key, IvBytes); //derive IV from the key itself
        aes.Mode = CipherMode.CBC;
        ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        using (MemoryStream msEncrypt = new MemoryStream())
        {
          using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
          {
            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
            {
              // StreamWriter encodes as UTF-8 by default, so the ciphertext holds UTF-8 text even
              // though Protect received UTF-16 bytes.
              swEncrypt.Write(plainText);
            }
            // This must come after the writer is disposed. Disposing it flushes and closes the
            // CryptoStream, which writes the final padded block; reading earlier would drop that
            // block.
            encrypted = msEncrypt.ToArray();
          }
        }
      }
      return encrypted;
    }

    /// <summary>
    /// Decrypt the bytes back to string
    /// </summary>
    /// <param name="cipherText">source ciphertext</param>
    /// <param name="Key">crytography key</param>
    /// <returns>string after the decryption</returns>
    private static byte[] DecryptStringFromBytes(byte[] cipherText, byte[] Key)
    {
      // Check arguments.
      if (cipherText == null || cipherText.Length == 0)
        throw new ArgumentNullException(nameof(cipherText));

      if (Key == null || Key.Length == 0)
        throw new ArgumentNullException(nameof(Key));
        
      // Declare the string used to hold
      // the decrypted text.
      string plaintext = null;
      // Create an Aes object
      // with the specified key and IV.
      using (Aes aes = Aes.Create())
      {
        aes.KeySize = 256;
        aes.Key = Key;
        aes.IV = DeriveBytesFromKey(Key, IvBytes); //derive IV from the key itself
        aes.Mode = CipherMode.CBC;
        // Create a decryptor to perform the stream transform.
        ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

        // Create the streams used for decryption.
        using (MemoryStream msDecrypt = new MemoryStream(cipherText))
        {
          using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
          {
            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
            {
              // Read the decrypted bytes from the decrypting stream
              // and place them in a string.
              plaintext = srDecrypt.ReadToEnd();
            }
          }
        }
      }
      // Re-encodes as UTF-16, so Unprotect returns the same byte layout Protect took in rather
      // than the UTF-8 that was encrypted.
      return System.Text.Encoding.Unicode.GetBytes(plaintext);
    }

    /// <summary>
    /// Protects/Encrypt the data passed in.
    /// </summary>
    /// <param name="userData">user data to be protected/encrypted</param>
    /// <param name="optionalEntropy">key for protecting the user data</param>
    /// <param name="scope">not used in linux but here for compatibility purpose only</param>
    /// <returns>byte array of protected data</returns>
    public byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
    {
      Log.BrokerAgent.TraceEntry("DataProtector:Protect ");
      // userData must be UTF-16 and non-null; null makes GetString throw before any encryption.
      string plainText = System.Text.Encoding.Unicode.GetString(userData); 
      //retreive text from utf16 encoded input which in turn is the result of conversion from SecureString

      byte[] resultBytes = EncryptStringToBytes(plainText, DeriveBytesFromKey(optionalEntropy, KeyBytes));

      //clearing the memory holding the plain text
      plainText = null;
      // Zeroes the caller's arrays, so neither userData nor the entropy can be reused after this
      // call. Unprotect, ProtectEx and UnprotectEx leave their inputs intact.
      Array.Clear(userData,0,userData.Length);
      Array.Clear(optionalEntropy,0,optionalEntropy.Length);

      Log.BrokerAgent.TraceExit("DataProtector:Protect");
      return resultBytes;
    }

    /// <summary>
    /// Unprotect/decrypt the data passed in.
    /// </summary>
    /// <param name="encryptedData">protected data</param>
    /// <param name="optionalEntropy">key to decrypt the data</param>
    /// <param name="scope">not used in linux but here for compatibility purpose only</param>
    /// <returns>decrypted byte data</returns>
    public byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
    {
      Log.BrokerAgent.TraceEntry("DataProtector:Unprotect ");

      // The entropy must be the same bytes given to Protect, because both the key and the IV are
      // derived from it.
      byte[] resultBytes = DecryptStringFromBytes(encryptedData, DeriveBytesFromKey(optionalEntropy, KeyBytes));
      Log.BrokerAgent.TraceExit("DataProtector:Unprotect");

      return resultBytes;
    }

    ///<summary>
    /// Encrypts user data using AES.
    ///</summary>
    ///<param name="userData">User data byte array.</param>
    ///<param name="optionalEntropy">Key byte array.</param>
    ///<param name="scope">Scope of data protection</param>
    ///<returns>Encrypted user data.</returns>
    ///<exception cref="System.ArgumentNullException">Exception is thrown when input is null</exception>
    public byte[] ProtectEx(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
    {
      Log.BrokerAgent.TraceEntry("DataProtector:ProtectEx ");
      // This encrypts the bytes as given, with no text conversion. Output from Protect and from
      // ProtectEx is therefore decoded differently: UnprotectEx on Protect output yields UTF-8,
      // not UTF-16.
      byte[] encryptedData = EncryptBytesToBytes_Aes(userData, DeriveBytesFromKey(optionalEntropy, KeyBytes));
      Log.BrokerAgent.TraceExit("DataProtector:ProtectEx");
      return encryptedData;
    }

    ///<summary>
    /// Decrypts user data using AES.
    ///</summary>
    ///<param name="encryptedData">Encrypted user data.</param>
    ///<param name="optionalEntropy">Key byte array.</param>
    ///<param name="scope">Scope of data protection</param>
    ///<returns>User data.</returns>
    ///<exception cref="System.ArgumentNullException">Exception is thrown when input is null.</exception>
    public byte[] UnprotectEx(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
    {
      Log.BrokerAgent.TraceEntry("DataProtector:UnprotectEx ");
      byte[] unencryptedData = DecryptBytesFromBytes_Aes(encryptedData, DeriveBytesFromKey(optionalEntropy, KeyBytes));
      Log.BrokerAgent.TraceExit("DataProtector:UnprotectEx");
      return unencryptedData;
    }

    /// <summary>
    /// Encrypts bytes using AES algo.
    /// </summary>
    /// <param name="userData">User data byte array.</param>
    /// <param name="key">Key byte array.</param>
    /// <returns>Encrypted user data as byte array.</returns>
    /// <exception cref="System.ArgumentNullException">Exception is thrown when input is null.</exception>
    private static byte[] EncryptBytesToBytes_Aes(byte[] userData, byte[] key)
    {
      if (userData == null || userData.Length <= 0)
        throw new ArgumentNullException(nameof(userData));
      if (key == null || key.Length <= 0)
        throw new ArgumentNullException(nameof(key));

      // Create a new AES object with the specified key and IV.
      using (Aes aesObj = Aes.Create())
      {
        aesObj.Mode = CipherMode.CBC;
        aesObj.KeySize = 256;
        aesObj.BlockSize = 128;
        aesObj.Key = key;
        aesObj.IV = DeriveBytesFromKey(key, IvBytes); //derive IV from the key itself

        ICryptoTransform encryptor = aesObj.CreateEncryptor(aesObj.Key, aesObj.IV);
        // With the default PKCS7 padding, output is rounded up to the next 16-byte multiple: 20
        // bytes become 32, and 16 bytes also become 32.
        return encryptor.TransformFinalBlock(userData, 0, userData.Length);
      }
    }

    /// <summary>
    /// Decrypts encrypted Data as byte array previously encrypted using AES and returns required decrypted bytes.
    /// </summary>
    /// <param name="encryptedData">Encrypted user data byte array.</param>
    /// <param name="key">Key byte array.</param>
    /// <returns>Decrypted user data as byte array.</returns>
    /// <exception cref="System.ArgumentNullException">Exception is thrown when input is null.</exception>
    private static byte[] DecryptBytesFromBytes_Aes(byte[] encryptedData, byte[] key)
    {
      if (encryptedData == null || encryptedData.Length <= 0)
        throw new ArgumentNullException(nameof(encryptedData));
      if (key == null || key.Length <= 0)
        throw new ArgumentNullException(nameof(key));

      // Create an AesObj object with the specified key and IV.
      using (Aes aesObj = Aes.Create())
      {
        aesObj.Mode = CipherMode.CBC;
        aesObj.KeySize = 256;
        aesObj.BlockSize = 128;
        aesObj.Key = key;
        aesObj.IV = DeriveBytesFromKey(key, IvBytes); //derive IV from the key itself

        ICryptoTransform decryptor = aesObj.CreateDecryptor(aesObj.Key, aesObj.IV);
        // Padding is checked here, so a wrong key or altered data usually throws a
        // CryptographicException instead of returning bytes.
        return decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
      }
    }
  }
}
