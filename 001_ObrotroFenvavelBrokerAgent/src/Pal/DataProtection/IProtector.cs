namespace Obrotro.Fenvavel.BrokerAgent.Pal.DataProtection
{
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Cryptography;

    /// <summary>
    /// Protect and Unprotect data using DPAPI.
    /// </summary>
    public interface IProtector
    {
        /// <summary>
        /// Protects user data from key theft using DPAPI.
        /// </summary>
        /// <param name="userData">User data to be protected.</param>
        /// <param name="optionalEntrypy">Optional entropy.</param>
        /// <param name="scope">Data protection scope.</param>
        /// <returns>Protected data.</returns>
        byte[] Protect(byte[] userData, byte[] optionalEntrypy, DataProtectionScope scope);

        /// <summary>
        /// Unprotects encrypted data using DPAPI.
        /// </summary>
        /// <param name="encryptedData">Encrypted data to be unprotected.</param>
        /// <param name="optionalEntropy">Optional entropy.</param>
        /// <param name="scope">Data protection scope.</param>
        /// <returns>Unprotected data.</returns>
        byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope);
    }
}
