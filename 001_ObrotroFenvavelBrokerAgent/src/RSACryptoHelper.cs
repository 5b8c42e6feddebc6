/*
 * Converts an RSA key into a Base64 string of its UTF-8 encoded XML form. It logs and returns null
 * instead of throwing when the key is null or serialization fails.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class RSACryptoHelper
    {
        private static readonly Encoding Encoding;

        static RSACryptoHelper()
        {
            Encoding = Encoding.UTF8;
        }

        /// <summary>
        /// Passing true puts the private parameters into the result, so the returned string then
        /// holds secret key material.
        /// </summary>
        public static string EncodeKey(RSA key, bool includePrivateParams = false)
        {
            if (key == null)
            {
                Log.BrokerAgent.TraceError("key is null");
                return null;
            }

            try
            {
                string publicKeyXmlString = key.ToXmlString(includePrivateParams);
                // The XML is UTF-8 encoded and then Base64 encoded, so the result is a single
                // ASCII token.
                return Convert.ToBase64String(Encoding.GetBytes(publicKeyXmlString));
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceError(e.Message);
                Log.BrokerAgent.TraceError(e.StackTrace);
                return null;
            }
        }
    }
}
