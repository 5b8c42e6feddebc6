/*
 * Gathers version, machine and feature values as name/value pairs, then writes them to the trace
 * or publishes them as one XML string through the WMI object factory and helper. The setters store
 * the information manager and the feature lists under one shared lock. Collect copies those
 * references under the lock and evaluates each value on its own, so a failing getter leaves a
 * marker instead of stopping the rest. Until a manager is set, only the assembly version, process
 * id and feature lists appear. A second class answers service-data requests with a JSON dictionary
 * of process details.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Newtonsoft.Json;
using Obrotro.Fenvavel.BrokerAgent.WMI;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Collects the agent's version and feature information once the agent has started, writes it
    /// to the trace and publishes it as the WMI version information object.
    /// </summary>
    public static class TraceAgentInfo
    {
        /// <summary>
        /// Guards the manager and both feature lists, so Collect reads a manager and feature pair
        /// that was set together.
        /// </summary>
        private static readonly object Lock = new object();
        private static IInformationManager s_InformationManager;
        private static IList<string> s_DefinedFeatures = new List<string>();
        private static IList<string> s_EnabledFeatures = new List<string>();

        public static void IntializeTraceAgentInfo(IInformationManager informationManager)
        {
            lock (Lock)
            {
                s_InformationManager = informationManager;
            }
        }

        /// <summary>
        /// The features the controller defined and enabled in its last settings.
        /// </summary>
        public static void SetFeatureInfo(IList<string> definedFeatures, IList<string> enabledFeatures)
        {
            lock (Lock)
            {
                // Copies the caller's list so later changes to it are not seen; null becomes an
                // empty list, which joins to an empty string.
                s_DefinedFeatures = definedFeatures != null ? new List<string>(definedFeatures) : new List<string>();
                s_EnabledFeatures = enabledFeatures != null ? new List<string>(enabledFeatures) : new List<string>();
            }
            Log.BrokerAgent.TraceInformation("TraceAgentInfo: defined features [{0}], enabled features [{1}]", string.Join(",", s_DefinedFeatures), string.Join(",", s_EnabledFeatures));
        }

        /// <summary>
        /// Name/value pairs: agent, VDA and OS versions, machine identity and features.
        /// </summary>
        private static IList<KeyValuePair<string, string>> Collect()
        {
            var info = new List<KeyValuePair<string, string>>();
            // Runs each value delegate inside try; for example, if OsVersion throws
            // InvalidOperationException, the pair becomes ("OsVersion",
            // "<InvalidOperationException>"), and a null result becomes an empty string.
            Action<string, Func<string>> add = (name, value) =>
            {
                string text;
                try
                {
                    text = value();
                }
                catch (Exception ex)
                {
                    text = "<" + ex.GetType().Name + ">";
                }
                info.Add(new KeyValuePair<string, string>(name, text ?? string.Empty));
            };
            IInformationManager im;
            IList<string> defined, enabled;
            // Only the references are taken under the lock; the getters run afterwards, so a slow
            // getter never holds the lock.
            lock (Lock)
            {
                im = s_InformationManager;
                defined = s_DefinedFeatures;
                enabled = s_EnabledFeatures;
            }
            add("AssemblyVersion", () => Assembly.GetExecutingAssembly().GetName().Version.ToString());
            add("ProcessId", () => Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
            // Without a manager, the seven manager values are left out rather than being added as
            // empty entries.
            if (im != null)
            {
                add("BrokerAgentVersion", () => im.BrokerAgentVersion);
                add("VdaVersion", () => im.VdaVersion);
                add("OsType", () => im.OsType);
                add("OsVersion", () => im.OsVersion);
                add("ComputerDnsName", () => im.ComputerDnsName);
                add("ComputerSid", () => im.ComputerSID);
                add("ExecutionMode", () => im.VdaExecutionModeValue.ToString());
            }
            add("DefinedFeatures", () => string.Join(",", defined));
            add("EnabledFeatures", () => string.Join(",", enabled));
            return info;
        }

        public static void BrokerAgentTraceInfo()
        {
            foreach (var item in Collect())
            {
                Log.BrokerAgent.TraceInformation("TraceAgentInfo: {0} = {1}", item.Key, item.Value);
            }
        }

        /// <summary>
        /// Publishes &lt;VdaVersionInformation&gt;&lt;Name&gt;value&lt;/Name&gt;...&lt;/VdaVersionInformation&gt;.
        /// </summary>
        public static void PublishWmiVdaVersionInformation()
        {
            try
            {
                // Both globals must be set; otherwise the call is traced and nothing is published.
                if (InformationManager.g_ObrotroWmiObjectFactory == null || InformationManager.g_WmiHelper == null)
                {
                    Log.BrokerAgent.TraceInformation("TraceAgentInfo.PublishWmiVdaVersionInformation: no WMI helper");
                    return;
                }
                var root = new XElement("VdaVersionInformation");
                foreach (var item in Collect())
                {
                    // Each key becomes an element name, so a key must stay a valid XML name;
                    // XElement escapes the value text.
                    root.Add(new XElement(item.Key, item.Value));
                }
                IObrotroVersionInformation versionInformation = InformationManager.g_ObrotroWmiObjectFactory.CreateObrotroVersionInformation();
                // DisableFormatting keeps the XML on one line, with no indentation whitespace
                // inside the published string.
                versionInformation.VdaVersionInformationXml = root.ToString(SaveOptions.DisableFormatting);
                InformationManager.g_WmiHelper.Publish(versionInformation);
            }
            catch (Exception ex)
            {
                // Every failure, including one from the factory or from Publish, is traced here,
                // so this method does not throw to its caller.
                Log.BrokerAgent.TraceError("TraceAgentInfo.PublishWmiVdaVersionInformation: {0}", ex);
            }
        }
    }

    /// <summary>
    /// Answers the service data pipe: the request key "ServiceDetails" gets the agent's service
    /// details as JSON; other keys get null.
    /// </summary>
    public static class ServiceDetailsManager
    {
        public const string ServiceDetailsKey = "ServiceDetails";

        public static string GetServiceData(Guid sessionKey, string requestKey, string requestJson)
        {
            // The key match ignores case, so "servicedetails" is also answered; any other key is
            // traced and gets null.
            if (!string.Equals(requestKey, ServiceDetailsKey, StringComparison.OrdinalIgnoreCase))
            {
                Log.BrokerAgent.TraceError("ServiceDetailsManager.GetServiceData: unknown request key '{0}'", requestKey);
                return null;
            }
            // The Process object is disposed once its id and start time have been read.
            using (Process process = Process.GetCurrentProcess())
            {
                // StartTime is converted to UTC and written in the "o" round-trip format, so the
                // JSON carries an ISO 8601 time that ends in Z.
                var details = new Dictionary<string, string>
                {
                    { "ServiceName", "BrokerAgent" },
                    { "Version", Assembly.GetExecutingAssembly().GetName().Version.ToString() },
                    { "ProcessId", process.Id.ToString(CultureInfo.InvariantCulture) },
                    { "StartTime", process.StartTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) },
                    { "OperatingSystem", InformationManager.g_BrokerAgentOS.ToString() }
                };
                return JsonConvert.SerializeObject(details);
            }
        }
    }
}
