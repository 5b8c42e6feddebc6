namespace Obrotro.Fenvavel.ADSupport
{
    using System.Security.Principal;

    /// <summary>
    /// Factory for security identifiers.
    /// </summary>
    public interface ISecurityIdentifierFactory
    {
        /// <summary>
        /// Creates a new security identifier.
        /// </summary>
        /// <returns>Security identifier.</returns>
        ISecurityIdentifier NewInstance();

        /// <summary>
        /// Creates a security identifier from its string form.
        /// </summary>
        /// <param name="sid">Security identifier string.</param>
        /// <returns>Security identifier.</returns>
        ISecurityIdentifier NewInstance(string sid);

        /// <summary>
        /// Creates a security identifier from a security identifier.
        /// </summary>
        /// <param name="sid">Security identifier.</param>
        /// <returns>Security identifier.</returns>
        ISecurityIdentifier NewInstance(SecurityIdentifier sid);
    }
}
