using System;
using System.Diagnostics;

namespace Obrotro.Xaxd.DistributedTracing
{
    public static class ActivityExtensions
    {
        public const string CasTransactionTag = "cas.transactionId";

        /// <summary>
        /// The transaction id set on this activity or an ancestor, else the trace id in Guid form.
        /// </summary>
        public static string TransactionId(this Activity activity)
        {
            return activity.GetBaggageItem(ObrotroActivitySource.TransactionIdName) ?? TransactionGuid(activity).ToString();
        }

        public static Guid TransactionGuid(this Activity activity)
        {
            Guid result;
            string id = activity.GetBaggageItem(ObrotroActivitySource.TransactionIdName);
            if (id != null && Guid.TryParse(id, out result))
            {
                return result;
            }
            return Guid.ParseExact(activity.TraceId.ToHexString(), "N");
        }

        /// <summary>
        /// Marks the activity as one that CasExporter reports when it stops.
        /// </summary>
        public static Activity SetCasActivity(this Activity activity, Guid transactionId)
        {
            return activity?.SetTag(CasTransactionTag, transactionId.ToString());
        }
    }
}
