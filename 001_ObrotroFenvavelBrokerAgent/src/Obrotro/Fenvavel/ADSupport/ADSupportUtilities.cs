/*
 * Holds a shared, settable IAgentADSupport instance in a static field.
 */
namespace Obrotro.Fenvavel.ADSupport
{
    public static class ADSupportUtilities
    {
        public static IAgentADSupport AgentADSupport;
    }
}
