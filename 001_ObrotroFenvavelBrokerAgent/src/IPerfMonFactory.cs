/*
 * Creates performance counter handles by category and counter, with an optional instance name, and
 * reads a handle's next value as a float.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface IPerfMonFactory
    {
        IPerfMon Create(
            string categoryName,
            string counterName,
            string instanceName);

        IPerfMon Create(
            string categoryName,
            string counterName);

        float NextValue(
            IPerfMon perf);
    }
}
