namespace Obrotro.Fenvavel.BrokerAgent.Pal.LocalMappedAccount
{
    /// <summary>
    /// API for creating local mapped accounts.
    /// </summary>
    public interface ILocalMappedAccount
    {
        /// <summary>
        /// Add local user.
        /// </summary>
        /// <param name="pUserName">User name.</param>
        /// <param name="pPassword">User password.</param>
        /// <param name="pComment">Comment for the user.</param>
        /// <param name="pResult">Result.</param>
        /// <returns>True on success. False on failure.</returns>
        bool AddObrotroLocalUser(
            string pUserName,
            string pPassword,
            string pComment,
            ref int pResult);

        /// <summary>
        /// Add ctxuser user to Group.
        /// </summary>
        /// <param name="pUserName">User name.</param>
        /// <param name="pResult">Result.</param>
        /// <returns>True on success. False on failure.</returns>
        bool AddCtxUserToGroups(
            string pUserName,
            ref int pResult);

        /// <summary>
        /// Remove user name.
        /// </summary>
        /// <param name="pUserName">User name.</param>
        /// <param name="pResult">Result.</param>
        /// <returns>True on success. False on failure.</returns>
        bool RemoveLocalUser(
            string pUserName,
            ref int pResult);
    }
}
