using Obrotro.Fenvavel.Util;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.WebsocketKey
{
    /// <summary>
    /// Websocket key template file and private key file operations.
    /// </summary>
    public class WebsocketKey: IWebsocketKey
    {
        /// <summary>
        /// Trigger publickey zip package update.
        /// </summary>
        public void TriggerWebsocketKeyUpdate()
        {
            Log.BrokerAgent.TraceEntryExit("WebsocketKey:TriggerWebsocketKeyUpdate - Enter");

            // At present: only trigger the publickey zip file pacakge.
            string[] arguments = { "--update-key" };
            // The exit code is only logged; a failing script is not reported to the caller.
            var exitValue = AgentUtils.ExecScriptWithExitValue("/var/xdl/mcs/ad_join.sh", arguments);
            Log.BrokerAgent.TraceInformation(
                "WebsocketKey:TriggerWebsocketKeyUpdate - Update result: {0}", exitValue);

            Log.BrokerAgent.TraceEntryExit("WebsocketKey:TriggerWebsocketKeyUpdate - Exit");
        }

        /// <summary>
        /// Trigger ad_join.sh to backup KEYDATATMP_FILE to KEYDATA_FILE.
        /// </summary>
        public void TriggerKeyDataBackup() 
        {
            Log.BrokerAgent.TraceEntryExit("WebsocketKey:TriggerKeyDataBackup - Enter");
            
            string[] arguments = { "--backup-keydata" };
            // Same script as the key update, with a different flag; the result is only traced.
            int exitValue = AgentUtils.ExecScriptWithExitValue("/var/xdl/mcs/ad_join.sh", arguments);
            Log.BrokerAgent.TraceInformation(
                "WebsocketKey:TriggerWebsocketKeyUpdate - Backup result: {0}", exitValue);
            
            Log.BrokerAgent.TraceEntryExit("WebsocketKey:TriggerKeyDataBackup - Exit");
        }
    }
}
