using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    /// <summary>
    /// NGS parameters
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public class NgsParameters
    {
        /// <summary>
        /// VDA Public key certificate.
        /// </summary>
        public string VdaPublicKey { get; set; }

        /// <summary>
        /// VDA Private key.
        /// </summary>
        public string VdaPrivateKey { get; set; }

        /// <summary>
        /// Signed Thumbprint JWT.
        /// </summary>        
        public string Gct { get; set; }

        /// <summary>
        /// Platform Root of Trust Public key as jwk.
        /// </summary>
        public string RotPublicKey { get; set; }
    }

    /// <summary>
    /// Gct data from GCT Service
    /// </summary>
    public class GctData
    {
        /// <summary>
        /// Store the actual ticket as returned from the GCT Service
        /// </summary>
        public string GctResponse { get; set; }

        /// <summary>
        /// Cached decoded ticket, including the public key thumbprint
        /// </summary>
        public Gct TicketDecoded { get; set; }

        /// <summary>
        /// Time the ticket was received
        /// </summary>
        public System.DateTime TicketReceived { get; set; }

        /// <summary>
        /// Public key that was signed to generate the ticket
        /// </summary>
        public string SignedVdaPublicKey { get; set; }

        /// <summary>
        /// Decoded version of the public key that was signed to generate the ticket
        /// </summary>
        public SignedJwkPublicKey SignedVdaPublicKeyDecoded { get; set; }

        /// <summary>
        /// Root of Trust public keys
        /// </summary>
        public IList<SignedJwkPublicKey> RoTPublicKeys { get; set; }
    }

    /// <summary>
    /// Base64 Encoded Base64 encoded GCT Ticket typically passed to this client
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public class GctResponse
    {
        /// <summary>
        /// The actual GCT that is to be used to authenticate this VDA
        /// </summary>
        public string Ticket { get; set; }

        /// <summary>
        /// Public key that the Ticket is encrypted and signed with
        /// </summary>
        public string PublicKey { get; set; }

        /// <summary>
        /// Decoded version of the public key that was signed to generate the ticket
        /// </summary>
        [JsonIgnore]
        public SignedJwkPublicKey PublicKeyDecoded { get; set; }

        /// <summary>
        /// Deserializer stuff
        /// </summary>
        /// <param name="context"></param>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Decode and store the Public Key
            this.PublicKeyDecoded = JsonConvert.DeserializeObject<SignedJwkPublicKey>(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(this.PublicKey)));
        }
    }

    /// <summary>
    /// A decoded Gct Ticket
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public class Gct
    {
        /// <summary>
        /// Ticket Expiry Time
        /// </summary>
        public System.DateTime Exp { get; set; }

        /// <summary>
        /// Ngs Controller URL needed for NGS RENDEZVOUS (composite control chanel (CTRL_CHANNEL_FLAG_CTRL_CHANNEL))
        /// </summary>
        public string NgsControllerUrl { get; set; }

        /// <summary>
        /// Customer Id
        /// </summary>
        public string CustomerId { get; set; }

        /// <summary>
        /// VDA UUID
        /// </summary>
        public string VdaUuid { get; set; }

        /// <summary>
        /// Vda media (SHA256) public key thumbprint, base-64url encoded
        /// </summary>
        public string PublicKeyThumbprint { get; set; }

        /// <summary>
        /// TransactionId
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// Resource Location Id
        /// </summary>
        public string ResourceLocationId { get; set; }

        /// <summary>
        /// Version information
        /// </summary>
        public decimal Version { get; set; }
    }

    /// <summary>
    /// RSA Private Key (XML-representation)
    /// </summary>
    [XmlRoot("RSAKeyValue")]
    public class RsaPrivateKey
    {
        /// <summary>
        /// BigInteger value for modulus (Base64 encoded)
        /// </summary>
        [XmlElement]
        public string Modulus { get; set; }

        /// <summary>
        /// BigInteger value for exponent (Base64 encoded)
        /// </summary>
        [XmlElement]
        public string Exponent { get; set; }

        /// <summary>
        /// BigInteger value for p (Base64 encoded)
        /// </summary>
        [XmlElement]
        public string P { get; set; }

        /// <summary>
        /// BigInteger value for q (Base64 encoded)
        /// </summary>
        [XmlElement]
        public string Q { get; set; }

        /// <summary>
        /// BigInteger value for dp (Base64 encoded)
        /// </summary>
        [XmlElement]
        public string DP { get; set; }

        /// <summary>
        /// BigInteger value for dq (Base64 encoded)
        /// </summary>
        [XmlElement]
        public string DQ { get; set; }

        /// <summary>
        /// BigInteger value for inverse (Base64 encoded)
        /// </summary>
        [XmlElement]
        public string InverseQ { get; set; }

        /// <summary>
        /// BigInteger value for d (Base64 encoded)
        /// </summary>
        [XmlElement]
        public string D { get; set; }

        /// <summary>
        /// Deserializes the RSA private key XML passed in
        /// </summary>
        /// <param name="str">Base64 encoded XML string representing RSA private key</param>
        /// <returns>RSA private key instance</returns>
        static public RsaPrivateKey FromBase64(string str)
        {
            // Input is Base64 of UTF-8 XML; invalid Base64 throws FormatException and a null
            // string throws, with no catch here.
            var base64EncodedBytes = System.Convert.FromBase64String(str);
            var decodedRsaPrivateKey = System.Text.Encoding.UTF8.GetString(base64EncodedBytes);

            // The XML root must be RSAKeyValue, as set by XmlRoot, or Deserialize throws
            // InvalidOperationException.
            var xmlSerializer = new XmlSerializer(typeof(RsaPrivateKey));
            System.IO.StringReader stringReader = new System.IO.StringReader(decodedRsaPrivateKey);
            var xmlReaderSettings = new System.Xml.XmlReaderSettings();
            // No resolver is set, so external entities and DTD references in the key XML are never
            // fetched.
            xmlReaderSettings.XmlResolver = null;

            using (var xmlReader = System.Xml.XmlReader.Create(stringReader, xmlReaderSettings))
            {
                // The reader is disposed after deserializing; the StringReader is left to the
                // garbage collector.
                return (RsaPrivateKey)xmlSerializer.Deserialize(xmlReader);
            }
        }
    }

    /// <summary>
    /// RSA Public Key (XML-representation)
    /// </summary>
    [XmlRoot("RSAKeyValue")]
    public class RsaPublicKey
    {
        /// <summary>
        /// BigInteger value for Modulus (Base64 encoded)
        /// </summary>
        [XmlElement]
        public string Modulus { get; set; }

        /// <summary>
        /// BigInteger value for Exponent (Base64 encoded)
        /// </summary>
        [XmlElement]
        public string Exponent { get; set; }

        /// <summary>
        /// Deserializes the RSA public key XML passed in
        /// </summary>
        /// <param name="str">Base64 encoded XML string representing RSA public key</param>
        /// <returns>RSA Public key instance</returns>
        static public RsaPublicKey FromBase64(string str)
        {
            // Same decoding as RsaPrivateKey.FromBase64; bad Base64 or XML throws to the caller.
            var base64EncodedBytes = System.Convert.FromBase64String(str);
            var decodedRsaPublicKey = System.Text.Encoding.UTF8.GetString(base64EncodedBytes);

            var xmlSerializer = new XmlSerializer(typeof(RsaPublicKey));
            System.IO.StringReader stringReader = new System.IO.StringReader(decodedRsaPublicKey);
            var xmlReaderSettings = new System.Xml.XmlReaderSettings();
            // External resources named in the XML are not resolved.
            xmlReaderSettings.XmlResolver = null;

            using (var xmlReader = System.Xml.XmlReader.Create(stringReader, xmlReaderSettings))
            {
                // Elements other than Modulus and Exponent, such as private key parts, are ignored
                // by the serializer.
                return (RsaPublicKey)xmlSerializer.Deserialize(xmlReader);
            }
        }
    }

    /// <summary>
    /// Json Web Key RSA Private Key
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public class JwkPrivateKey
    {
        /// <summary>
        /// Key type
        /// </summary>
        public string Kty { get; set; }

        /// <summary>
        /// BigInteger value for n (Base64 encoded)
        /// </summary>
        public string N { get; set; }

        /// <summary>
        /// BigInteger value for e (Base64 encoded)
        /// </summary>
        public string E { get; set; }

        /// <summary>
        /// BigInteger value for d (Base64 encoded)
        /// </summary>
        public string D { get; set; }

        /// <summary>
        /// BigInteger value for p (Base64 encoded)
        /// </summary>
        public string P { get; set; }

        /// <summary>
        /// BigInteger value for q (Base64 encoded)
        /// </summary>
        public string Q { get; set; }

        /// <summary>
        /// BigInteger value for dp (Base64 encoded)
        /// </summary>
        public string Dp { get; set; }

        /// <summary>
        /// BigInteger value for dq (Base64 encoded)
        /// </summary>
        public string Dq { get; set; }

        /// <summary>
        /// BigInteger value for qi (Base64 encoded)
        /// </summary>
        public string Qi { get; set; }
    }
}
