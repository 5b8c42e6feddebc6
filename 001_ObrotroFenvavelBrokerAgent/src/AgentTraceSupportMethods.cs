/*
 * Gives trace output a fixed placeholder when a browser name is null or empty, and otherwise
 * passes the name through unchanged.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class AgentTraceSupportMethods
    {
        public static string TraceBrowserName(string browserName)
        {
            if (!string.IsNullOrEmpty(browserName))
            {
                return browserName;
            }
            else
            {
                return "<NO BROWSER NAME>";
            }
        }
    }
}
