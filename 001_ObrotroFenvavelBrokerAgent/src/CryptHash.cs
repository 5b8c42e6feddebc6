// Stand-in for the Windows credential-encryption library (CryptHash) that LaunchManager calls to
// encrypt a password for the session stack. That library is not available here; the password is
// encrypted in the agent's own ticket format (CredentialSecurity: AES-128-CBC keyed by a 15-byte
// ticket), which the stack side decrypts with CredentialSecurity.DecryptPassword.
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;

    public static class CryptHash
    {
        public enum EncryptionAlgorithm
        {
            Legacy
        }

        public static class CryptHashMethods
        {
            /// <summary>
            /// Encrypts the password with the key, the ticket hash as UTF-16 text (as LaunchManager passes it):
            /// its first 15 bytes are the ticket.
            /// </summary>
            public static byte[] EncryptPassword(EncryptionAlgorithm algorithm, string password, string key)
            {
                if (algorithm != EncryptionAlgorithm.Legacy)
                {
                    throw new ArgumentOutOfRangeException(nameof(algorithm));
                }
                string ticket = Convert.ToHexString(System.Text.Encoding.Unicode.GetBytes(key), 0, CredentialSecurity.TICKET_HEX_LENGTH);
                return CredentialSecurity.EncryptPassword(CredentialSecurity.VERSION_CURRENT, ticket, password);
            }
        }
    }
}
