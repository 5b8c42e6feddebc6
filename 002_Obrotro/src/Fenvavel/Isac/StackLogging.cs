using System;
using System.Globalization;
using System.Text;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Fenvavel.BrokerAgent;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.Isac
{
    /// <summary>
    /// The record of every call between the agent and the session stack, one trace line per call
    /// ("STACK [prefix] Method: name=value, ..."), kept while the agent trace shows verbose
    /// output. Byte arrays are written as their length; the encrypted password never appears.
    /// </summary>
    public static class StackLogging
    {
        /// <summary>
        /// True only while the Verbose bit is set in the agent trace's category filter; other
        /// category bits make no difference. The Log* methods below never read it, so any gating on
        /// it has to happen before they are called.
        /// </summary>
        public static bool IsEnabled
        {
            get { return (Log.BrokerAgent.CategoryFilter & TraceCategoryIds.Verbose) != 0; }
        }

        /// <summary>
        /// Calls that take no TracePrefix pass a null prefix, so their lines carry no bracketed
        /// tag. In every Log* method the names and values arrays must list the same fields in the
        /// same order, because Write pairs them by index.
        /// </summary>
        public static void LogQueryStackCapabilities(object supportedProtocols, object stackVersion, object stackCapabilities, object stackMaxCredentialSecurityAlgorithm, object connected, object success)
        {
            Write(null, "QueryStackCapabilities", new[] { "supportedProtocols", "stackVersion", "stackCapabilities", "stackMaxCredentialSecurityAlgorithm", "connected", "success" }, new object[] { supportedProtocols, stackVersion, stackCapabilities, stackMaxCredentialSecurityAlgorithm, connected, success });
        }

        public static void LogSetStackCapabilities(object stackFeatures, object selectedCredentialSecurityAlgorithm, object connected, object success)
        {
            Write(null, "SetStackCapabilities", new[] { "stackFeatures", "selectedCredentialSecurityAlgorithm", "connected", "success" }, new object[] { stackFeatures, selectedCredentialSecurityAlgorithm, connected, success });
        }

        public static void LogPrepareForConnection(object protocol, object sessionKey, object timeout, object isReconnect, object ports, object launchRefHash, object ticketHash, object browserName, object connectionResults, object connected, object success)
        {
            Write(null, "PrepareForConnection", new[] { "protocol", "sessionKey", "timeout", "isReconnect", "ports", "launchRefHash", "ticketHash", "browserName", "connectionResults", "connected", "success" }, new object[] { protocol, sessionKey, timeout, isReconnect, ports, launchRefHash, ticketHash, browserName, connectionResults, connected, success });
        }

        public static void LogCancelPrepareForConnection(object sessionKey, object connected, object success)
        {
            Write(null, "CancelPrepareForConnection", new[] { "sessionKey", "connected", "success" }, new object[] { sessionKey, connected, success });
        }

        public static void LogDisconnect(object sessionKey, object connected, object success)
        {
            Write(null, "Disconnect", new[] { "sessionKey", "connected", "success" }, new object[] { sessionKey, connected, success });
        }

        public static void LogLogoff(object sessionKey, object connected, object success)
        {
            Write(null, "off", new[] { "sessionKey", "connected", "success" }, new object[] { sessionKey, connected, success });
        }

        public static void LogSendMessage(object sessionKey, object title, object message, object messageBoxStyle, object timeout, object connected, object success)
        {
            Write(null, "SendMessage", new[] { "sessionKey", "title", "message", "messageBoxStyle", "timeout", "connected", "success" }, new object[] { sessionKey, title, message, messageBoxStyle, timeout, connected, success });
        }

        public static void LogReboot(object connected, object success)
        {
            Write(null, "Reboot", new[] { "connected", "success" }, new object[] { connected, success });
        }

        public static void LogEnumerateSessionKeys(object sessionKeys, object connected, object success)
        {
            Write(null, "EnumerateSessionKeys", new[] { "sessionKeys", "connected", "success" }, new object[] { sessionKeys, connected, success });
        }

        /// <summary>
        /// All three ValidateConnection variants route encryptedPassword through Hidden. A new
        /// variant has to do the same, or Write would print the value itself or its byte length.
        /// </summary>
        public static void LogStackValidateConnection(TracePrefix prefix, object sessionKeys, object ticketHash, object launchRefHash, object protocol, object clientAddress, object clientName, object clientHardwareId, object clientAddressType, object rdsCalId, object userSid, object browserName, object rdsCal, object encryptedPassword, object resultSessionKey, object userName, object domain, object licenseMessageTitle, object licenseMessage, object brokeredUserSid, object isReconnect, object licenseResult, object encryptionLevel)
        {
            Write(prefix.ToString(), "ValidateConnection", new[] { "sessionKeys", "ticketHash", "launchRefHash", "protocol", "clientAddress", "clientName", "clientHardwareId", "clientAddressType", "rdsCalId", "userSid", "browserName", "rdsCal", "encryptedPassword", "resultSessionKey", "userName", "domain", "licenseMessageTitle", "licenseMessage", "brokeredUserSid", "isReconnect", "licenseResult", "encryptionLevel" }, new object[] { sessionKeys, ticketHash, launchRefHash, protocol, clientAddress, clientName, clientHardwareId, clientAddressType, rdsCalId, userSid, browserName, rdsCal, Hidden(encryptedPassword), resultSessionKey, userName, domain, licenseMessageTitle, licenseMessage, brokeredUserSid, isReconnect, licenseResult, encryptionLevel });
        }

        public static void LogStackValidateConnection2(TracePrefix prefix, object sessionKeys, object ticketHash, object launchRefHash, object protocol, object clientAddress, object clientName, object clientHardwareId, object clientAddressType, object rdsCalId, object userSid, object browserName, object rdsCal, object encryptedPassword, object resultSessionKey, object userName, object domain, object licenseMessageTitle, object licenseMessage, object brokeredUserSid, object isReconnect, object validateResult, object encryptionLevel, object isSessionToLinger, object connectionMode)
        {
            Write(prefix.ToString(), "ValidateConnection2", new[] { "sessionKeys", "ticketHash", "launchRefHash", "protocol", "clientAddress", "clientName", "clientHardwareId", "clientAddressType", "rdsCalId", "userSid", "browserName", "rdsCal", "encryptedPassword", "resultSessionKey", "userName", "domain", "licenseMessageTitle", "licenseMessage", "brokeredUserSid", "isReconnect", "validateResult", "encryptionLevel", "isSessionToLinger", "connectionMode" }, new object[] { sessionKeys, ticketHash, launchRefHash, protocol, clientAddress, clientName, clientHardwareId, clientAddressType, rdsCalId, userSid, browserName, rdsCal, Hidden(encryptedPassword), resultSessionKey, userName, domain, licenseMessageTitle, licenseMessage, brokeredUserSid, isReconnect, validateResult, encryptionLevel, isSessionToLinger, connectionMode });
        }

        /// <summary>
        /// Variant 3 adds credentialsType after domain, and the slot sits at the same position in
        /// both arrays so the names still line up with their values.
        /// </summary>
        public static void LogStackValidateConnection3(TracePrefix prefix, object sessionKeys, object ticketHash, object launchRefHash, object protocol, object clientAddress, object clientName, object clientHardwareId, object clientAddressType, object rdsCalId, object userSid, object browserName, object rdsCal, object encryptedPassword, object resultSessionKey, object userName, object domain, object credentialsType, object licenseMessageTitle, object licenseMessage, object brokeredUserSid, object isReconnect, object validateResult, object encryptionLevel, object isSessionToLinger, object connectionMode)
        {
            Write(prefix.ToString(), "ValidateConnection3", new[] { "sessionKeys", "ticketHash", "launchRefHash", "protocol", "clientAddress", "clientName", "clientHardwareId", "clientAddressType", "rdsCalId", "userSid", "browserName", "rdsCal", "encryptedPassword", "resultSessionKey", "userName", "domain", "credentialsType", "licenseMessageTitle", "licenseMessage", "brokeredUserSid", "isReconnect", "validateResult", "encryptionLevel", "isSessionToLinger", "connectionMode" }, new object[] { sessionKeys, ticketHash, launchRefHash, protocol, clientAddress, clientName, clientHardwareId, clientAddressType, rdsCalId, userSid, browserName, rdsCal, Hidden(encryptedPassword), resultSessionKey, userName, domain, credentialsType, licenseMessageTitle, licenseMessage, brokeredUserSid, isReconnect, validateResult, encryptionLevel, isSessionToLinger, connectionMode });
        }

        public static void LogStackIsPublishedApp(TracePrefix prefix, object browserName, object initialProgram)
        {
            Write(prefix.ToString(), "IsPublishedApp", new[] { "browserName", "initialProgram" }, new object[] { browserName, initialProgram });
        }

        public static void LogStackNotifySessionEvent(TracePrefix prefix, object sessionKey, object sessionEvent, object reasonCode, object rdsCalId)
        {
            Write(prefix.ToString(), "NotifySessionEvent", new[] { "sessionKey", "sessionEvent", "reasonCode", "rdsCalId" }, new object[] { sessionKey, sessionEvent, reasonCode, rdsCalId });
        }

        public static void LogStackGetAppLaunchInfo(TracePrefix prefix, object browserName, object configuredFtas, object displayName, object commandLineExecutable, object commandLineArguments, object workingDirectory, object cpuPriorityLevel, object audioRequired, object waitForPrinterCreation)
        {
            Write(prefix.ToString(), "GetAppLaunchInfo", new[] { "browserName", "configuredFtas", "displayName", "commandLineExecutable", "commandLineArguments", "workingDirectory", "cpuPriorityLevel", "audioRequired", "waitForPrinterCreation" }, new object[] { browserName, configuredFtas, displayName, commandLineExecutable, commandLineArguments, workingDirectory, cpuPriorityLevel, audioRequired, waitForPrinterCreation });
        }

        public static void LogStackGetAppLaunchInfo2(TracePrefix prefix, object browserName, object configuredFtas, object displayName, object commandLineExecutable, object commandLineArguments, object workingDirectory, object cpuPriorityLevel, object audioRequired, object waitForPrinterCreation, object allowedUsers)
        {
            Write(prefix.ToString(), "GetAppLaunchInfo2", new[] { "browserName", "configuredFtas", "displayName", "commandLineExecutable", "commandLineArguments", "workingDirectory", "cpuPriorityLevel", "audioRequired", "waitForPrinterCreation", "allowedUsers" }, new object[] { browserName, configuredFtas, displayName, commandLineExecutable, commandLineArguments, workingDirectory, cpuPriorityLevel, audioRequired, waitForPrinterCreation, allowedUsers });
        }

        public static void LogStackNotifyApp(TracePrefix prefix, object sessionKey, object appEvent, object browserName)
        {
            Write(prefix.ToString(), "NotifyApp", new[] { "sessionKey", "appEvent", "browserName" }, new object[] { sessionKey, appEvent, browserName });
        }

        public static void LogStackNotifyListenerStateChange(TracePrefix prefix, object listenerState, object protocol)
        {
            Write(prefix.ToString(), "NotifyListenerStateChange", new[] { "listenerState", "protocol" }, new object[] { listenerState, protocol });
        }

        public static void LogStackNotifyConnectEvent(TracePrefix prefix, object protocol)
        {
            Write(prefix.ToString(), "NotifyConnectEvent", new[] { "protocol" }, new object[] { protocol });
        }

        /// <summary>
        /// A null stays null, so the line still shows whether a password was supplied. Any other
        /// value, an empty string or a byte array included, becomes three asterisks. That also
        /// keeps the byte-length rule in Write from applying to it.
        /// </summary>
        private static object Hidden(object secret)
        {
            return secret == null ? null : "***";
        }

        private static void Write(string prefix, string call, string[] names, object[] values)
        {
            var line = new StringBuilder("STACK ");
            // A null prefix drops the brackets entirely rather than printing an empty pair.
            if (prefix != null)
            {
                line.Append('[').Append(prefix).Append("] ");
            }
            line.Append(call).Append(':');
            // The loop runs over names, so values must be at least as long. A shorter array throws
            // IndexOutOfRangeException, and a longer one has its extra entries silently dropped.
            for (int i = 0; i < names.Length; i++)
            {
                object value = values[i];
                // Byte arrays show only their length, so a 32-element array prints "32 bytes".
                // Everything else is formatted with the invariant culture, so numbers read the
                // same on every machine. A null value prints as an empty string, giving "name=".
                string text = value is byte[] bytes ? bytes.Length + " bytes" : Convert.ToString(value, CultureInfo.InvariantCulture);
                // The first pair follows the colon after one space, and the rest follow a comma.
                // For example, LogReboot(true, false) yields "STACK Reboot: connected=True,
                // success=False".
                line.Append(i == 0 ? " " : ", ").Append(names[i]).Append('=').Append(text);
            }
            // The built line goes in as the argument to "{0}", so braces inside logged values are
            // never taken as format items.
            Log.BrokerAgent.TraceInformation("{0}", line.ToString());
        }
    }
}
