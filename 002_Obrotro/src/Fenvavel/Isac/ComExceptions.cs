using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.Isac
{
    /// <summary>
    /// A stack call made before ConnectToStackControlServer, or after a failure dropped the
    /// connection. The message names the missing object.
    /// </summary>
    public class ComNotInitializedException : COMException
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
    public class ComCommunicationsFailureException : COMException
    {
        public ComCommunicationsFailureException(string message)
            : base(message)
        {
        }
    }
}
