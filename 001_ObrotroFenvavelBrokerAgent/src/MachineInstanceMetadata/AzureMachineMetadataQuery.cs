/*
 * Fetches this VM's Azure instance metadata over HTTP and turns the JSON reply into an
 * AzureMachineMetadata. StartMachineMetadataQuery runs QueryMetadataAsync on the thread pool. That
 * method builds the URI from the constants, sends a GET with the Metadata header under the stored
 * timeout, and passes the body to GetAzureMachineMetadataFromResponse, which copies four fields
 * from the compute object. Failures come back through the returned task, not as a null result.
 */
using Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Interface;
using Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata
{
    internal class AzureMachineMetadataQuery : AbstractMachineMetadataQuery
    {
        // URL to query Azure machine metadata
        private const string Protocol = "http";
        private const string IPAddress = "169.254.169.254";
        private const string Path = "metadata/instance";
        private const string Query = "api-version=" + "2019-03-11";

        /// <summary>
        /// Set once by the constructor and applied to each HttpClient this query creates.
        /// </summary>
        private TimeSpan m_Timeout;

        public override string Name => "Azure";

        public AzureMachineMetadataQuery(TimeSpan timeout)
        {
            m_Timeout = timeout;
        }

        public override Task<IMachineMetadata> StartMachineMetadataQuery(CancellationToken ct)
        {
            // Task.Run keeps URI building and client setup off the caller's thread; ct reaches
            // only GetAsync, so it does not stop the work from being scheduled.
            return Task.Run<IMachineMetadata>(async () => await QueryMetadataAsync(ct));
        }

        private async Task<IMachineMetadata> QueryMetadataAsync(CancellationToken ct)
        {
            // UriBuilder puts the '?' before Query itself, so the Query constant carries none.
            UriBuilder uriBuilder = new UriBuilder();
            uriBuilder.Scheme = Protocol;
            uriBuilder.Host = IPAddress;
            uriBuilder.Path = Path;
            uriBuilder.Query = Query;

            Log.BrokerAgent.TraceInformation("QueryMetadataAsync: Sending metadata query to {0}", uriBuilder.Uri);

            using (var client = AbstractMachineMetadataQuery.CreateHttpClient(m_Timeout))
            {
                // Azure's instance metadata service requires this header on every request.
                client.DefaultRequestHeaders.Add("Metadata", "true");

                var response = await client.GetAsync(uriBuilder.Uri, ct);
                // A non-2xx status throws HttpRequestException here; a timeout or cancellation in
                // GetAsync surfaces as TaskCanceledException.
                response.EnsureSuccessStatusCode();
                var responseString = await response.Content.ReadAsStringAsync();

                Log.BrokerAgent.TraceInformation("QueryMetadataAsync: ResponseString:{0}", responseString);

                return GetAzureMachineMetadataFromResponse(responseString);
            }
        }

        private static AzureMachineMetadata GetAzureMachineMetadataFromResponse(string jsonString)
        {
            // Timestamp records the parse time in UTC; any field missing from the reply is left
            // unset.
            AzureMachineMetadata azureMachineMetadata = new AzureMachineMetadata {Timestamp = DateTime.UtcNow };
            JObject json = JObject.Parse(jsonString);
            JToken computeValue;
            // Lookups ignore case, so "Compute" also matches; with no compute entry, only
            // Timestamp is filled.
            if (json.TryGetValue("compute", StringComparison.OrdinalIgnoreCase, out computeValue))
            {
                // A compute value that is not a JSON object makes this cast throw
                // InvalidCastException, which faults the task.
                JObject computeJObject = (JObject)computeValue;
                JToken subscriptionIdValue;
                if (computeJObject.TryGetValue("subscriptionId", StringComparison.OrdinalIgnoreCase, out subscriptionIdValue))
                {
                    // ToString on a string token returns its text without JSON quotes.
                    azureMachineMetadata.SubscriptionId = subscriptionIdValue.ToString();
                }

                JToken resourceGroupValue;
                if (computeJObject.TryGetValue("resourceGroupName", StringComparison.OrdinalIgnoreCase, out resourceGroupValue))
                {
                    azureMachineMetadata.ResourceGroupName = resourceGroupValue.ToString();
                }

                JToken vmIdValue;
                if (computeJObject.TryGetValue("vmId", StringComparison.OrdinalIgnoreCase, out vmIdValue))
                {
                    azureMachineMetadata.VmId = vmIdValue.ToString();
                }

                JToken resourceIdValue;
                if (computeJObject.TryGetValue("resourceId", StringComparison.OrdinalIgnoreCase, out resourceIdValue))
                {
                    azureMachineMetadata.ResourceId = resourceIdValue.ToString();
                }
            }

            Log.BrokerAgent.TraceInformation("GetAzureMachineMetadataFromResponse: {0}", azureMachineMetadata);
            return azureMachineMetadata;
        }
    }
}
