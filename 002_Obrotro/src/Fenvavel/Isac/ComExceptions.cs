using System;

namespace Obrotro.Fenvavel.Isac
{
    /// <summary>
    /// A stack call made before ConnectToStackControlServer, or after a failure dropped the
    /// connection. The message names the missing object.
    /// </summary>
    public class ComNotInitializedException : Exception
    {
        public ComNotInitializedException(string objectName)
            : base("Stack control object not initialized: " + objectName)
        {
        }
    }

    /// <summary>
    /// A stack call failed other than with a stack error; the connection was dropped, so the next
    /// call must connect again.
    /// </summary>
    public class ComCommunicationsFailureException : Exception
    {
        public ComCommunicationsFailureException(string message)
            : base(message)
        {
        }
    }
}
