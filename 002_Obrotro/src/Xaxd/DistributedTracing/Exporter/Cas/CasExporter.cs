/*
 * Turns each stopped activity that carries the CAS transaction tag into a CasEventPayload for a
 * dispatcher held in a static field, so all instances share it and the last one set wins. Untagged
 * activities, and stops before any dispatcher is set, send nothing.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.Xaxd.DistributedTracing.Exporter.Cas
{
    /// <summary>
    /// Turns every stopped activity marked by SetCasActivity into a CasEventPayload for the
    /// dispatcher set last (one per process).
    /// </summary>
    public class CasExporter
    {
        private static volatile ICasEventDispatcher s_Dispatcher;

        public ICasEventDispatcher EventDispatcher
        {
            get { return s_Dispatcher; }
            set { s_Dispatcher = value; }
        }

        internal static void OnActivityStopped(Activity activity)
        {
            ICasEventDispatcher dispatcher = s_Dispatcher;
            object transactionId = activity.GetTagItem(ActivityExtensions.CasTransactionTag);
            if (dispatcher == null || transactionId == null)
            {
                return;
            }
            // Timestamp is the stop time, start plus duration, in round-trip "o" format.
            dispatcher.DispatchEvent(new CasEventPayload
            {
                EventType = activity.DisplayName,
                TransactionId = transactionId.ToString(),
                Timestamp = (activity.StartTimeUtc + activity.Duration).ToString("o", CultureInfo.InvariantCulture)
            });
        }
    }
}
