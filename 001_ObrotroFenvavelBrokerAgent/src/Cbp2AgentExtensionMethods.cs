/*
 * Writes each listed field of a SessionData to the broker agent trace at information level, one
 * line per field under a line holding the session key.
 */
using Obrotro.Fenvavel.Protocol.Cbp;
using System;
using System.Globalization;
using System.Linq;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class Cbp2AgentExtensionMethods
    {
        /// <summary>
        /// This is an extension method, called as sessionData.Trace(). Each field is written by a
        /// separate trace call, so lines from other threads may appear between them.
        /// </summary>
        public static void Trace(this SessionData sessionData)
        {
            Log.BrokerAgent.TraceInformation("    SessionKey {0}", sessionData.SessionKey);
            Log.BrokerAgent.TraceInformation("             Protocol                    {0}", sessionData.Protocol);
            Log.BrokerAgent.TraceInformation("             ConnectionState             {0}", sessionData.ConnectionState);
            Log.BrokerAgent.TraceInformation("             ConnectionMode              {0}", sessionData.ConnectionMode);
            Log.BrokerAgent.TraceInformation("             LogonTime                   {0}", sessionData.LogonTime);
            Log.BrokerAgent.TraceInformation("             UserSid                     {0}", sessionData.UserSid);
            Log.BrokerAgent.TraceInformation("             IsBrokered                  {0}", sessionData.IsBrokered);
            Log.BrokerAgent.TraceInformation("             IsAnonymous                 {0}", sessionData.IsAnonymous);
            Log.BrokerAgent.TraceInformation("             PreLogoff                   {0}", sessionData.PreLogoff);
            Log.BrokerAgent.TraceInformation("             AppState                    {0}", sessionData.AppState);
            Log.BrokerAgent.TraceInformation("             AppStateDuration            {0}", sessionData.AppStateDuration);
            // Appends each Applications key followed by ", ", then trims trailing spaces and
            // commas. For example, keys Mail and Web give "Mail, Web, " and then "Mail, Web". A
            // space or comma at the end of the last key is trimmed too, and no keys give an empty
            // string.
            Log.BrokerAgent.TraceInformation("             Applications                {0}", sessionData.Applications.Aggregate(string.Empty, (current, appname) => current + appname.Key + ", ").TrimEnd(" ,".ToCharArray()));
            Log.BrokerAgent.TraceInformation("             EncryptionLevel             {0}", sessionData.EncryptionLevel);
            Log.BrokerAgent.TraceInformation("             ClientIP                    {0}", sessionData.ClientIp);
            Log.BrokerAgent.TraceInformation("             ClientName                  {0}", sessionData.ClientName);
            Log.BrokerAgent.TraceInformation("             ClientVersion               {0}", sessionData.ClientVersion);
            // X8 writes the value as eight uppercase hex digits with leading zeros, so 255 becomes
            // 000000FF. The invariant culture makes the output the same under every machine
            // locale.
            Log.BrokerAgent.TraceInformation("             ClientHardwareId            {0}", sessionData.ClientHardwareId.ToString("X8", CultureInfo.InvariantCulture));
            Log.BrokerAgent.TraceInformation("             ClientProductId             {0}", sessionData.ClientProductId.ToString("X8", CultureInfo.InvariantCulture));
            Log.BrokerAgent.TraceInformation("             ClientBuildNumber           {0}", sessionData.ClientBuildNumber);
            Log.BrokerAgent.TraceInformation("             ConnectedViaIp              {0}", sessionData.ConnectedViaIp);
            Log.BrokerAgent.TraceInformation("             DisplayHorizontalResolution {0}", sessionData.DisplayHorizontalResolution);
            Log.BrokerAgent.TraceInformation("             DisplayVerticalResolution   {0}", sessionData.DisplayVerticalResolution);
        }
    }
}
