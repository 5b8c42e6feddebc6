namespace Obrotro.Fenvavel.ADSupport
{
    using System.Security.Principal;

    /// <summary>
    /// Security identifier abstraction.
    /// </summary>
    public interface ISecurityIdentifier
    {
        /// <summary>
        /// Gets the string form of the security identifier.
        /// </summary>
        /// <returns>Security identifier string.</returns>
        string AsString();

        /// <summary>
        /// Gets the security identifier.
        /// </summary>
        /// <returns>Security identifier.</returns>
        SecurityIdentifier AsSid();

        /// <summary>
        /// Gets the length of the binary form.
        /// </summary>
        /// <returns>Binary length.</returns>
        int BinaryLength();

        /// <summary>
        /// Copies the binary form into the given array.
        /// </summary>
        /// <param name="binaryForm">Destination array.</param>
        /// <param name="offset">Offset in the destination array.</param>
        void GetBinaryForm(byte[] binaryForm, int offset);
    }
}
