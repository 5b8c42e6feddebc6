/*
 * The sink CasExporter sends CAS payloads to, with start and stop calls and typed or raw-JSON
 * dispatch overloads.
 */
using System.Collections.Generic;

namespace Obrotro.Xaxd.DistributedTracing.Exporter.Cas
{
    public interface ICasEventDispatcher
    {
        bool StartDispatcher();
        void StopDispatcher();
        void DispatchEvent(CasEventPayload casPayload);
        void DispatchEvent(IReadOnlyCollection<CasEventPayload> casPayloads);
        /// <summary>
        /// Sends prebuilt JSON under the given event type; product may be left out and is then
        /// null.
        /// </summary>
        void DispatchEvent(string eventType, string jsonPayload, string product = null);
        void DispatchEvent(IReadOnlyCollection<(string eventType, string json, string product)> casPayloads);
    }
}
