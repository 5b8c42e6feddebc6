// Stand-in for the cloud services client library (Obrotro.CloudServices), which is not rebuilt:
// RSA keys and signing with .NET's own crypto. Keys are Base64 of the RSAKeyValue XML, the form
// that the agent's RsaPrivateKey/RsaPublicKey.FromBase64 read.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Obrotro.CloudServices.Security.CCAuth.Cryptography
{
    public enum SigningAlgorithm
    {
        RSA_SHA_256
    }

    /// <summary>Signs data with an RSA private key (PKCS#1 v1.5, SHA-256).</summary>
    public sealed class RSASigner : IDisposable
    {
        private readonly RSA m_Rsa;

        /// <param name="privateKey">Base64 of the RSAKeyValue XML of the private key.</param>
        public RSASigner(string privateKey)
        {
            if (string.IsNullOrEmpty(privateKey))
            {
                throw new CCAuthException("The private key is missing.");
            }
            m_Rsa = RSA.Create();
            try
            {
                m_Rsa.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(privateKey)));
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                m_Rsa.Dispose();
                throw new CCAuthException("The private key cannot be read.", e);
            }
        }

        public byte[] Sign(byte[] data)
        {
            return m_Rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>Makes a new 2048-bit RSA key pair, each key as Base64 of its RSAKeyValue XML.</summary>
        public static void GenerateKeyPair(out string privateKey, out string publicKey)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                privateKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(rsa.ToXmlString(true)));
                publicKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(rsa.ToXmlString(false)));
            }
        }

        public void Dispose()
        {
            m_Rsa.Dispose();
        }
    }
}
