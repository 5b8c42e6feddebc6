/*
 * Keeps a username in the clear and the password only as bytes from DpApiProtect; Json.NET
 * serializes both, including the private field, through JsonProperty.
 */
using Obrotro.Diagnostics.Tracing;
using System;
using Newtonsoft.Json;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class LocalAccount
    {
        [JsonProperty]
        public string Username { get; set; }

        [JsonProperty]
        private byte[] Password;

        /// <summary>
        /// Pass the same entropy used in SetPassword; the unprotected bytes are decoded as UTF-16.
        /// </summary>
        public string GetPassword(Byte[] entropy) => System.Text.Encoding.Unicode.GetString(AgentSupportMethods.DpApiUnprotect(this.Password, entropy));

        /// <summary>
        /// The password is encoded as UTF-16 before it is protected, matching the decoding in
        /// GetPassword.
        /// </summary>
        public void SetPassword(string password, byte[] entropy) => this.Password = AgentSupportMethods.DpApiProtect(System.Text.Encoding.Unicode.GetBytes(password), entropy);

    }
}
