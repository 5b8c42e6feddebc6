// Stand-in for the Windows credential-encryption library (CryptHash) that LaunchManager calls to
// encrypt a password for the session stack. That library is not available here; the password is
// encrypted in the agent's own ticket format (CredentialSecurity: AES-128-CBC keyed by the
// 30-hex-digit ticket), which the stack side decrypts with CredentialSecurity.DecryptPassword.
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
            /// Encrypts the password with the key (the launch ticket).
            /// </summary>
            public static byte[] EncryptPassword(EncryptionAlgorithm algorithm, string password, string key)
            {
                if (algorithm != EncryptionAlgorithm.Legacy)
                {
                    throw new ArgumentOutOfRangeException(nameof(algorithm));
                }
                return CredentialSecurity.EncryptPassword(CredentialSecurity.VERSION_CURRENT, key, password);
            }
        }
    }
}
