// Stand-in for the cloud services client library (Obrotro.CloudServices), which is not rebuilt:
// the key pair that the websocket key rotation uploads (public) and keeps (private).
using Obrotro.CloudServices.Security.CCAuth.Cryptography;

namespace Obrotro.CloudServices.Security.Cryptography
{
    public class KeyPair
    {
        public string PrivateKey { get; set; }

        public string PublicKey { get; set; }
    }

    public static class CryptoServiceProvider
    {
        /// <summary>A new RSA key pair, in the form that RSASigner reads.</summary>
        public static KeyPair GenerateKeyPair()
        {
            string privateKey, publicKey;
            RSASigner.GenerateKeyPair(out privateKey, out publicKey);
            return new KeyPair { PrivateKey = privateKey, PublicKey = publicKey };
        }
    }
}
