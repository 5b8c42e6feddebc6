using System.Diagnostics;

namespace Obrotro.Xaxd.DistributedTracing
{
    /// <summary>
    /// Without a listener, ActivitySource.StartActivity returns null. EnableActivityPropagation
    /// makes the agent's sources ("Obrotro." names) create activities, so trace context and
    /// transaction ids flow on; recordAll also marks them as recorded.
    /// </summary>
    public static class ObrotroActivityListener
    {
        private static ActivityListener s_Listener;

        public static void EnableActivityPropagation(bool recordAll)
        {
            lock (typeof(ObrotroActivityListener))
            {
                s_Listener?.Dispose();
                ActivitySamplingResult sampling = recordAll ? ActivitySamplingResult.AllDataAndRecorded : ActivitySamplingResult.AllData;
                s_Listener = new ActivityListener
                {
                    ShouldListenTo = source => source.Name.StartsWith("Obrotro.", System.StringComparison.Ordinal),
                    Sample = (ref ActivityCreationOptions<ActivityContext> options) => sampling,
                    ActivityStopped = Exporter.Cas.CasExporter.OnActivityStopped
                };
                ActivitySource.AddActivityListener(s_Listener);
            }
        }
    }
}
