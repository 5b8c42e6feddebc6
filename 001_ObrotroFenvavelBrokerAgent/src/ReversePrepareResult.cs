using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO.Pipes;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Holds the result of a reverse prepare call
    /// </summary>
    public class ReversePrepareResult
    {
        /// <summary>
        /// The status of the call to ReversePrepare
        /// </summary>
        public ReversePrepareStatus Status { get; set; }
    }
}
