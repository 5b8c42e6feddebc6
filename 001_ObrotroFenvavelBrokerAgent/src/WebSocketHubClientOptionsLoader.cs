/*
 * Builds WebSocketHubClientOptions from appSettings entries whose names start with "WebSocket.".
 * LoadClientSettings starts from the defaults set by the options constructor, applies the shared
 * hub settings through LoadSettings, then applies the client-only ones. An entry overrides its
 * option only when it parses, so a missing or malformed entry leaves the existing value. Each
 * value is traced, and the trace shows the local parse result, which is false, 0 or a zero
 * TimeSpan when parsing failed.
 */
using System;
using System.Configuration;

using Obrotro.Networking.WebSocket.Hub;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Loads WebSocket Hub Client Options from file
    /// </summary>
    public sealed class WebSocketHubClientOptionsLoader
    {
        /// <summary>
        /// A private constructor to prevent default constructor call
        /// </summary>
        private WebSocketHubClientOptionsLoader() { }

        /// <summary>
        /// Loads settings for this assembly from the app config file
        /// </summary>
        /// <returns>A new instance primed with the desired settings</returns>
        public static WebSocketHubClientOptions LoadClientSettings()
        {
            // Constructor defaults apply first: bytes enabled, JSON encoding off and server
            // authentication on. Later entries can only override them.
            var settings = new WebSocketHubClientOptions();
            // LoadSettings takes the base RpcHubClientOptions, so it sets only options reachable
            // through that type, including UseJsonEncoding.
            LoadSettings(settings);

            bool useDefaultWebProxy;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["WebSocket.UseDefaultWebProxy"], out useDefaultWebProxy))
            {
                settings.UseDefaultWebProxy = useDefaultWebProxy;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - UseDefaultWebProxy={{0}}", useDefaultWebProxy);

            bool authenticateServer;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["WebSocket.AuthenticateServer"], out authenticateServer))
            {
                settings.AuthenticateServer = authenticateServer;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - AuthenticateServer={{0}}", authenticateServer);

            TimeSpan keepAlive;
            string keepAliveStr = ConfigurationManager.AppSettings["WebSocket.KeepAliveInterval"];
            // Unlike the other entries, this one is traced only when it is applied; otherwise
            // "(null)" is traced, even for a value that is present but malformed.
            if (keepAliveStr != null && TimeSpan.TryParse(keepAliveStr, out keepAlive))
            {
                settings.KeepAliveInterval = keepAlive;
                Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.KeepAliveInterval={{0}}", keepAlive);
            }
            else
            {
                Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.KeepAliveInterval = (null)");
            }

            bool shuffleBaseUris;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["WebSocket.ShuffleBaseUris"], out shuffleBaseUris))
            {
                settings.ShuffleBaseUris = shuffleBaseUris;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - ShuffleBaseUris={{0}}", shuffleBaseUris);

            return settings;
        }

        /// <summary>
        /// Loads settings from the app config file
        /// </summary>
        /// <param name="settings">An instance to be primed with the desired settings</param>
        public static void LoadSettings(RpcHubClientOptions settings)
        {
            TimeSpan sendTimeout;
            // TimeSpan entries use standard TimeSpan text, e.g. 00:00:30 for thirty seconds.
            if (TimeSpan.TryParse(ConfigurationManager.AppSettings["WebSocket.SendTimeout"], out sendTimeout))
            {
                settings.SendTimeout = sendTimeout;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.SendTimeout={{0}}", sendTimeout);

            int maxDispatchConcurrency;
            // Values outside the Int32 range fail to parse and are ignored. No range check is
            // made, so 0 or negative values are passed through.
            if (Int32.TryParse(ConfigurationManager.AppSettings["WebSocket.MaxDispatchConcurrency"], out maxDispatchConcurrency))
            {
                settings.MaxDispatchConcurrency = maxDispatchConcurrency;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.MaxDispatchConcurrency={{0}}", maxDispatchConcurrency);

            TimeSpan maxDispatchThreadIdleTime;
            if (TimeSpan.TryParse(ConfigurationManager.AppSettings["WebSocket.MaxDispatchThreadIdleTime"], out maxDispatchThreadIdleTime))
            {
                settings.MaxDispatchThreadIdleTime = maxDispatchThreadIdleTime;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.MaxDispatchThreadIdleTime={{0}}", maxDispatchThreadIdleTime);

            bool favorSynchronousOutbound;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["WebSocket.FavorSynchronousOutbound"], out favorSynchronousOutbound))
            {
                settings.FavorSynchronousOutbound = favorSynchronousOutbound;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.FavorSynchronousOutbound={{0}}", favorSynchronousOutbound);

            int maxBatchSize;
            if (Int32.TryParse(ConfigurationManager.AppSettings["WebSocket.MaxBatchSize"], out maxBatchSize))
            {
                settings.MaxBatchSize = maxBatchSize;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.MaxBatchSize={{0}}", maxBatchSize);

            short maxPendingAcks;
            // MaxPendingAcks parses as a 16-bit value, so e.g. 40000 fails and the current value
            // is kept.
            if (short.TryParse(ConfigurationManager.AppSettings["WebSocket.MaxPendingAcks"], out maxPendingAcks))
            {
                settings.MaxPendingAcks = maxPendingAcks;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.MaxPendingAcks={{0}}", maxPendingAcks);

            bool sendMultipleAcks;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["WebSocket.SendMultipleAcks"], out sendMultipleAcks))
            {
                settings.SendMultipleAcks = sendMultipleAcks;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.SendMultipleAcks={{0}}", sendMultipleAcks);

            bool useJsonEncoding;
            // A valid entry here overrides the false default set by the WebSocketHubClientOptions
            // constructor.
            if (Boolean.TryParse(ConfigurationManager.AppSettings["WebSocket.UseJsonEncoding"], out useJsonEncoding))
            {
                settings.UseJsonEncoding = useJsonEncoding;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.UseJsonEncoding={{0}}", useJsonEncoding);

            bool dumpSerialization;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["WebSocket.DumpSerialization"], out dumpSerialization))
            {
                settings.DumpSerialization = dumpSerialization;
            }

            Log.BrokerAgent.TraceInformation($"WebSocketHubSettingsLoader.{nameof(LoadSettings)} - WebSocket.DumpSerialization={{0}}", dumpSerialization);
        }
    }
}
