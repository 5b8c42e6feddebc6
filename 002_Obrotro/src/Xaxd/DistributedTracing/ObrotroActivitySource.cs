using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Obrotro.Xaxd.DistributedTracing
{
    /// <summary>
    /// One ActivitySource per type, named after it. StartActivity returns null while nothing
    /// listens (see ObrotroActivityListener). The transaction id travels as the baggage item
    /// "Obrotro-TransactionId", so child activities inherit it.
    /// </summary>
    public class ObrotroActivitySource
    {
        public const string TransactionIdName = "Obrotro-TransactionId";

        /// <summary>Reads one header of a request carrier; false when the carrier lacks it.</summary>
        public delegate bool TryGetValuesCallback<TCarrier>(TCarrier carrier, string headerName, out IEnumerable<string> headerValues);

        private readonly ActivitySource m_Source;

        public ObrotroActivitySource(Type type)
        {
            m_Source = new ActivitySource(type.FullName);
        }

        public Activity StartActivity(string name, ActivityKind kind)
        {
            return m_Source.StartActivity(name, kind);
        }

        /// <summary>
        /// Guid.Empty starts the activity without a transaction id of its own.
        /// </summary>
        public Activity StartActivity(string name, ActivityKind kind, Guid transactionId)
        {
            Activity activity = m_Source.StartActivity(name, kind);
            if (activity != null && transactionId != Guid.Empty)
            {
                activity.SetBaggage(TransactionIdName, transactionId.ToString());
            }
            return activity;
        }

        /// <summary>
        /// Joins the trace named by the carrier's traceparent/tracestate headers, or starts a new
        /// root when it has none or they do not parse.
        /// </summary>
        public Activity StartActivity<TCarrier>(string name, ActivityKind kind, TCarrier carrier, TryGetValuesCallback<TCarrier> getter)
        {
            string traceParent = First(carrier, getter, "traceparent");
            ActivityContext parent;
            Activity activity = (traceParent != null && ActivityContext.TryParse(traceParent, First(carrier, getter, "tracestate"), true, out parent))
                ? m_Source.StartActivity(name, kind, parent)
                : m_Source.StartActivity(name, kind);

            string transactionId = First(carrier, getter, TransactionIdName);
            if (activity != null && transactionId != null)
            {
                activity.SetBaggage(TransactionIdName, transactionId);
            }
            return activity;
        }

        private static string First<TCarrier>(TCarrier carrier, TryGetValuesCallback<TCarrier> getter, string headerName)
        {
            IEnumerable<string> values;
            if (carrier == null || !getter(carrier, headerName, out values) || values == null)
            {
                return null;
            }
            foreach (string value in values)
            {
                return value;
            }
            return null;
        }
    }
}
