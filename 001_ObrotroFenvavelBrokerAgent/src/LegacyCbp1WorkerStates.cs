/*
 * Worker state strings for legacy Cbp V1: Available, FullCapacity and Ignore.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class LegacyCbp1WorkerStates
    {
        public const string Available = "Available";

        public const string FullCapacity = "FullCapacity";

        public const string Ignore = "Ignore";
    }
}
