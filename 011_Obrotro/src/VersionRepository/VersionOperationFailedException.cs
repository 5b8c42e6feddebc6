/*
 * Exception the repository methods throw when a registry key they need cannot be opened or
 * created, or an MSI package cannot be opened.
 */
using System;

namespace Obrotro.VersionRepository
{
    [Serializable]
    public class VersionOperationFailedException : Exception
    {
        public VersionOperationFailedException(string message) : base(message)
        {
        }

        public VersionOperationFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
