/*
 * Base for the machine metadata queries: each subclass supplies a Name and its query task, and can
 * call CreateHttpClient for a fresh HttpClient with its own timeout.
 */
using Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Interface;
using Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Models;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata
{
    public abstract class AbstractMachineMetadataQuery : IMachineMetadataQuery
    {
        public abstract string Name { get; }

        public abstract Task<IMachineMetadata> StartMachineMetadataQuery(CancellationToken ct);

        /// <summary>
        /// Each call returns a new client that the caller owns and must dispose.
        /// </summary>
        protected static HttpClient CreateHttpClient(System.TimeSpan timeout)
        {
            return new HttpClient { Timeout = timeout };
        }
    }
}
