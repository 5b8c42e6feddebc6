/*
 * One PluginManager serves all plug-in tests through the PluginAgent fixture. The fixture writes
 * its own registry values and fakes the agent's information and registration managers by member
 * name. It then reports a hard registration and loads the plug-ins listed in the registry; its
 * Dispose undoes each registry change. Tests drive plug-ins two ways: synchronous commands go
 * through Execute, which retries while a plug-in is not yet listening, and asynchronous results
 * are found by polling the agent's command queue. MonitorTests and VersionRepositoryTests call the
 * monitor helpers and version serialization directly, without the fixture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Obrotro.Dmc.Vda.Command;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Pal.Plugin;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.VdaPlugin;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Obrotro.VersionRepository;
using Obrotro.WmiProxyPlugin;
using Xunit;
using AgentCommandQueue = Obrotro.Fenvavel.BrokerAgent.CommandQueue;
using PluginCommandQueue = Obrotro.Fenvavel.CommandQueueInterface.CommandQueue;
using Registry = Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry;

namespace Obrotro.Tests
{
    /// <summary>
    /// The agent's PluginManager loading the four plug-ins named in the real registry (PostgreSQL,
    /// stubs/setup-db.sh), registered on CBP 1.5. Wake-on-LAN is pointed at a UDP listener on
    /// 127.0.0.1, and a logged-on session with logon timings is put in the registry for the
    /// Monitor plug-in to report.
    /// </summary>
    public class PluginAgent : IDisposable
    {
        private const string SessionsKey = @"Software\Obrotro\Ica\Session\CtxSessions";

        /// <summary>
        /// Port 0 lets the OS pick a free loopback port; its address is written to the registry
        /// below so the wake-on-LAN plug-in sends here.
        /// </summary>
        public readonly UdpClient WakeOnLanListener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly Guid SessionKey = Guid.NewGuid();
        /// <summary>
        /// A random id in 70000–79999 keeps these registry entries apart from the 80000–89999 range
        /// used by MonitorTests.
        /// </summary>
        public readonly int SessionId = 70000 + new Random().Next(10000);
        public readonly AgentCommandQueue CommandQueue;
        public readonly PluginManager PluginManager;

        private readonly IRegistryKey m_LocalMachine;
        /// <summary>
        /// Holds the value found before the test endpoint was written, or null; Dispose writes it
        /// back or deletes the value.
        /// </summary>
        private readonly object m_WakeOnLanEndPoint;
        private readonly ReaperThread m_Reaper = new ReaperThread(TimeSpan.FromHours(1));
        private readonly List<Delegate> m_RegistrationSubscribers = new List<Delegate>();

        public PluginAgent()
        {
            // The static registry and plug-in activator are set before anything below reads the
            // InformationManager statics, which are shared with the other tests in the
            // AgentStatics collection.
            InformationManager.g_Registry = new Registry();
            InformationManager.g_ActivatePlugin = new ActivatePlugin();
            m_LocalMachine = InformationManager.g_Registry.LocalMachine;

            using (var agentKey = m_LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent", true))
            {
                m_WakeOnLanEndPoint = agentKey.GetValue("WakeOnLanEndPoint");
                agentKey.SetValue("WakeOnLanEndPoint", WakeOnLanListener.Client.LocalEndPoint.ToString());
            }
            using (var sessions = m_LocalMachine.CreateSubkey(SessionsKey))
            {
                // The session is a value named by the upper-case GUID in braces, holding the
                // numeric id that also names its Connection subkey.
                sessions.SetValue("{" + SessionKey.ToString().ToUpperInvariant() + "}", SessionId);
            }
            using (var connection = m_LocalMachine.CreateSubkey(ConnectionKey))
            {
                // Two logon timestamps thirty seconds apart give the Monitor plug-in a logon
                // duration to report.
                connection.SetValue("SessionValidate", "2026-01-02 03:04:05");
                connection.SetValue("DesktopReady", "2026-01-02 03:04:35");
            }

            // The fake answers calls by member name. Only the subscription call has an effect: it
            // keeps each handler, so registration can be announced once both managers exist.
            var registrationManager = CoreFake<IRegistrationManager>.Create((name, args) =>
            {
                if (name == "SubscribeForRegistrationNotifications")
                {
                    m_RegistrationSubscribers.Add((Delegate)args[0]);
                }
                return null;
            });
            IInformationManager informationManager = null;
            // Property reads arrive as get_ names, and anything not listed returns null.
            // CommandQueue is read when the call happens, so it is null until assigned below.
            informationManager = CoreFake<IInformationManager>.Create((name, args) =>
            {
                switch (name)
                {
                    case "get_RegistrationManager": return registrationManager;
                    case "get_ReaperThreadForCleanup": return m_Reaper;
                    case "get_CommandQueueCleanupTimePeriod": return TimeSpan.FromHours(1);
                    case "get_PluginCommandQueue": return CommandQueue;
                    case "get_ComputerIPAddressList": return "127.0.0.1";
                    default: return null;
                }
            });
            CommandQueue = new AgentCommandQueue(informationManager);
            PluginManager = new PluginManager(informationManager);
            // Each handler collected during construction is told of a hard registration on CBP
            // 1.5, with the remaining arguments fixed, before LoadPlugins runs.
            foreach (var subscriber in m_RegistrationSubscribers)
            {
                subscriber.DynamicInvoke(RegistrationEvent.RegisteredHard, default(SessionBrokeringMode), CbpVersion.CBPv1_5, null, 1);
            }
            PluginManager.LoadPlugins();
        }

        /// <summary>
        /// Built from SessionId, so it names the same subkey tree that Dispose removes.
        /// </summary>
        private string ConnectionKey => @"Software\Obrotro\Ica\Session\" + SessionId + @"\Connection";

        /// <summary>
        /// ExecuteCommands to one plug-in (by registry key name), with one command; waits while
        /// the plug-in, started on its own thread, has not registered its handler yet.
        /// </summary>
        public SynchronousMessageResponse Execute(string plugin, string command, byte[] payload)
        {
            // The payload is gzipped into a single message, so exactly one response is expected
            // back.
            var messages = new SynchronousMessageList
            {
                MessageList = new List<SynchronousMessage>
                {
                    new SynchronousMessage { CommandName = command, GZippedMessage = AgentSupportMethods.ZipBytePayloadToByte(payload) }
                }
            };
            SynchronousMessageResponse response = null;
            // Tries up to 100 times, 100 ms apart (about ten seconds). After that the last
            // response is returned, and it may still be a CommunicationFailure.
            for (int i = 0; i < 100; i++)
            {
                response = PluginManager.CallPluginSynchronousMethod(plugin, messages).ResponseList.Single();
                if (response.Status != SuccessStatus.CommunicationFailure)
                {
                    break;
                }
                Thread.Sleep(100);
            }
            return response;
        }

        /// <summary>
        /// Waits for a message in the agent's urgent or regular command queue.
        /// </summary>
        public CommandQueueMessage WaitForQueuedMessage(Func<CommandQueueMessage, bool> match, int seconds)
        {
            // Polls seconds*10 times, 100 ms apart. Urgent messages are gathered before regular
            // ones and the first match wins; null means nothing matched in time.
            for (int i = 0; i < seconds * 10; i++)
            {
                var messages = new List<CommandQueueMessage>();
                CommandQueue.GetUrgentMessages(messages, int.MaxValue);
                CommandQueue.GetRegularMessages(messages, int.MaxValue);
                var found = messages.FirstOrDefault(match);
                if (found != null)
                {
                    return found;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        public void Dispose()
        {
            // Plug-ins stop before the reaper and the UDP listener they use are disposed, and only
            // then are the registry values put back.
            PluginManager.Dispose();
            m_Reaper.Dispose();
            WakeOnLanListener.Dispose();
            using (var agentKey = m_LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent", true))
            {
                // The store's own endpoint (stubs/setup-db.sh) comes back, so that no later run broadcasts.
                if (m_WakeOnLanEndPoint == null) agentKey.DeleteValue("WakeOnLanEndPoint"); else agentKey.SetValue("WakeOnLanEndPoint", m_WakeOnLanEndPoint);
            }
            // Removes only what the constructor added: the session value here and the session's
            // subkey tree below.
            using (var sessions = m_LocalMachine.OpenSubkey(SessionsKey, true))
            {
                sessions.DeleteValue("{" + SessionKey.ToString().ToUpperInvariant() + "}");
            }
            using (var session = m_LocalMachine.OpenSubkey(@"Software\Obrotro\Ica\Session", true))
            {
                session.DeleteSubkeyTree(SessionId.ToString());
            }
        }
    }

    /// <summary>
    /// The fixture is built once for this class and shared by its tests, so all of them see the
    /// same loaded plug-ins and session.
    /// </summary>
    [Collection("AgentStatics")]
    public class PluginTests : IClassFixture<PluginAgent>
    {
        private readonly PluginAgent m_Agent;

        public PluginTests(PluginAgent agent)
        {
            m_Agent = agent;
        }

        [Fact]
        public void WakeOnLanCommandSendsTheMagicPacketToTheConfiguredEndPoint()
        {
            byte[] mac = { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };

            var response = m_Agent.Execute("WakeOnLanPlugin", "WakeOnLan", mac);

            Assert.Equal(SuccessStatus.Ok, response.Status);
            // The five-second timeout makes Receive throw rather than block if no packet arrives.
            m_Agent.WakeOnLanListener.Client.ReceiveTimeout = 5000;
            IPEndPoint from = null;
            byte[] packet = m_Agent.WakeOnLanListener.Receive(ref from);
            // A wake-on-LAN magic packet is six 0xFF bytes followed by the MAC sixteen times: 6 +
            // 16 × 6 = 102.
            Assert.Equal(102, packet.Length);
            Assert.All(packet.Take(6), b => Assert.Equal(0xFF, b));
            // Offsets 6, 12, …, 96 cover the sixteen copies.
            for (int i = 6; i < 102; i += 6)
            {
                Assert.Equal(mac, packet.Skip(i).Take(6));
            }
        }

        [Fact]
        public void WmiSelectOfTheComputerSystemCarriesThisMachinesProcessorCount()
        {
            var request = new MemoryStream();
            new DataContractSerializer(typeof(WmiSelectPayload)).WriteObject(request, new WmiSelectPayload());

            var response = m_Agent.Execute("WmiProxyPlugin", "WMISELECTWIN32COMPUTERSYSTEM", request.ToArray());

            Assert.Equal(SuccessStatus.Ok, response.Status);
            // The reply is gzipped XML written by DataContractSerializer.
            var reply = XDocument.Parse(Encoding.UTF8.GetString(AgentSupportMethods.UnzipBytePayloadFromByte(response.GZippedMessage)));
            // Dictionary entries serialize as KeyValueOfstringanyType elements whose first child
            // is the key and last the value; exactly one entry must be NumberOfLogicalProcessors.
            string processors = reply.Descendants().Where(e => e.Name.LocalName == "KeyValueOfstringanyType")
                .Single(e => e.Elements().First().Value == "NumberOfLogicalProcessors").Elements().Last().Value;
            // /proc/cpuinfo has one "processor" line per logical CPU, so the count, as text, must
            // equal the reported value.
            Assert.Equal(File.ReadLines("/proc/cpuinfo").Count(l => l.StartsWith("processor")).ToString(), processors);
        }

        [Fact]
        public void DirectorAnswersMachineMetricsFromProc()
        {
            MachineMetrics metrics = null;
            // Early samples may report zero memory usage, so the command is repeated up to 30
            // times, 500 ms apart after the first, until a non-zero value arrives.
            for (int i = 0; i < 30 && (metrics == null || metrics.PercentageMemoryUsage == 0); i++)
            {
                Thread.Sleep(i == 0 ? 0 : 500);
                var response = m_Agent.Execute("DirectorVdaPlugin", "GetMachineMetricValues", new byte[0]);
                Assert.Equal(SuccessStatus.Ok, response.Status);
                metrics = SerializerUtil.DeserializePayload<MachineMetrics>(AgentSupportMethods.UnzipBytePayloadFromByte(response.GZippedMessage));
            }

            // Maps each /proc/meminfo name to its first number in kB. For MemTotal 16000000 and
            // MemAvailable 4000000, the used share is 100 × 12000000 / 16000000 = 75.
            var memInfo = File.ReadLines("/proc/meminfo").ToDictionary(l => l.Split(':')[0], l => double.Parse(l.Split(':')[1].Trim().Split(' ')[0]));
            double usedPercent = 100 * (memInfo["MemTotal"] - memInfo["MemAvailable"]) / memInfo["MemTotal"];
            // The plug-in samples at another moment, so ±10 points are allowed; the floor of 1
            // still fails a zero reading on a nearly idle machine.
            Assert.InRange(metrics.PercentageMemoryUsage, Math.Max(1, usedPercent - 10), usedPercent + 10);
            Assert.InRange(metrics.PercentageProcessorUsage, 0, 100);
        }

        [Fact]
        public void MonitorReportsTheSessionLogonThroughTheAgentCommandQueue()
        {
            // Guid.ToString gives lower-case text, so the payload must carry the key in that form;
            // 30 seconds allows for the Monitor plug-in's own reporting interval.
            var message = m_Agent.WaitForQueuedMessage(m => m.ComponentName == "Obrotro.Monitor" &&
                AgentSupportMethods.UnzipBytePayloadToString(m.Payload).Contains(m_Agent.SessionKey.ToString()), 30);

            Assert.NotNull(message);
            Assert.Equal("Monitor", message.CommandName);
            Assert.Contains("VdaLogonDuration", AgentSupportMethods.UnzipBytePayloadToString(message.Payload));
        }

        [Fact]
        public void BrokerMessageReachesOnlyTheDirectorWhichAnswersThroughTheCommandQueue()
        {
            // The message is queued asynchronously, so the answer can only be seen in the agent's
            // command queue, under the command name with a REPLY_ prefix.
            m_Agent.PluginManager.QueueMessageToPlugin("DirectorVdaPlugin", "Ping", AgentSupportMethods.ZipStringPayloadToByte("hello"));

            var reply = m_Agent.WaitForQueuedMessage(m => m.CommandName == "REPLY_Ping", 10);

            Assert.NotNull(reply);
            Assert.Equal("Obrotro.Dmc.Vda.Plugin", reply.ComponentName);
            Assert.Equal("ECHO: hello", AgentSupportMethods.UnzipBytePayloadToString(reply.Payload));
        }

        [Fact]
        public void UnknownWmiCommandIsNotRecognizedAndReportedAsFailed()
        {
            // This list is used only by the direct call below, which runs the WMI assembly's
            // handlers without the agent.
            var messages = new PluginSynchronousMessageList();
            messages.MessageList.Add(new PluginSynchronousMessage("UNKNOWNCOMMAND", new byte[0]));
            var pluginResponse = m_Agent.Execute("WmiProxyPlugin", "UNKNOWNCOMMAND", new byte[0]);

            var response = PluginCommandQueue.CallPluginSynchronousMethod(typeof(WmiProxy).Assembly, messages).ResponseList.Single();

            // Called directly, the command is CommandNotRecognized; through the agent, the same
            // command comes back as Fail with the message below.
            Assert.Equal(PluginSynchronousMessageSuccessStatus.CommandNotRecognized, response.Status);
            Assert.Equal(SuccessStatus.Fail, pluginResponse.Status);
            Assert.Equal("Invalid Command : UNKNOWNCOMMAND", pluginResponse.ErrorMessage);
        }
    }

    [Collection("AgentStatics")]
    public class MonitorTests
    {
        /// <summary>
        /// A minimal IFilterData; only ComparisonType and Value are set here.
        /// </summary>
        private class Filter : IFilterData
        {
            public string ComparisonType { get; set; }
            public string Field { get; set; }
            public string FieldType { get; set; }
            public string Value { get; set; }
        }

        [Theory]
        [InlineData("TimeGreaterThan", " > ")]
        [InlineData("TimeGreaterThanOrEqualTo", " >= ")]
        [InlineData("TimeLesserThan", " < ")]
        [InlineData("TimeLesserThanOrEqualTo", " <= ")]
        public void TimeFilterComparesTheRecordsTimeToTheGivenTimeAsNamed(string comparison, string op)
        {
            var filter = new Filter { ComparisonType = comparison, Value = "2026-01-02T03:04:05Z" };

            // The operator comes from the map, keyed by the parsed enum, and the right-hand side
            // from GetComparisonString.
            string expression = "StartTime" + CommonDynamicLinqHelper.FieldComparisonMap[Enum.Parse<FieldComparisonType>(comparison)]
                + CommonDynamicLinqHelper.GetComparisonString(filter);

            // The input ends in Z, yet the expected ticks are those of the same clock time, so the
            // value must not be shifted to local time; ticks do not depend on DateTimeKind.
            Assert.Equal("StartTime" + op + "DateTime(" + new DateTime(2026, 1, 2, 3, 4, 5).Ticks + ")", expression);
        }

        [Fact]
        public void LogOnDurationReadsTheStoredTimestampsInAnyCurrentCulture()
        {
            var localMachine = new Registry().LocalMachine;
            var sessionKey = Guid.NewGuid();
            // The 80000–89999 range keeps this session apart from the fixture's sessions.
            int sessionId = 80000 + new Random().Next(10000);
            var culture = CultureInfo.CurrentCulture;
            VdaLogonDuration duration;
            try
            {
                using (var sessions = localMachine.CreateSubkey(@"Software\Obrotro\Ica\Session\CtxSessions"))
                {
                    sessions.SetValue("{" + sessionKey.ToString().ToUpperInvariant() + "}", sessionId);
                }
                using (var connection = localMachine.CreateSubkey(@"Software\Obrotro\Ica\Session\" + sessionId + @"\Connection"))
                {
                    connection.SetValue("SessionValidate", "2026-01-02 03:04:05");
                    connection.SetValue("DesktopReady", "2026-01-02 03:04:35");
                }
                // ar-SA defaults to a non-Gregorian calendar, so culture-dependent parsing would
                // misread the stored timestamps; the asserts expect the Gregorian values.
                CultureInfo.CurrentCulture = new CultureInfo("ar-SA");

                duration = new LogOnDurationWorker().GetLogOnDuration(sessionKey);
            }
            finally
            {
                // Culture is restored first, then the registry entries written above are removed
                // whether or not the read succeeded.
                CultureInfo.CurrentCulture = culture;
                using (var sessions = localMachine.OpenSubkey(@"Software\Obrotro\Ica\Session\CtxSessions", true))
                {
                    sessions.DeleteValue("{" + sessionKey.ToString().ToUpperInvariant() + "}");
                }
                using (var session = localMachine.OpenSubkey(@"Software\Obrotro\Ica\Session", true))
                {
                    session.DeleteSubkeyTree(sessionId.ToString());
                }
            }

            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), duration.SessionValidate);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 35), duration.DesktopReady);
        }

        [Fact]
        public void DiskOperationAndLogonMetricsPayloadsSerializeThroughTheBaseTypeAndBack()
        {
            // The value is serialized to text and read back through the base type's
            // StringToVdaPayload, which must return the derived type with its fields.
            string xml = new VdaDiskOperationData { DiskOperationsPerSecond = 42, AverageDiskSecsPerTransfer = 0.5 }.VdaPayloadToString();

            var read = Assert.IsType<VdaDiskOperationData>(VdaEventPayload.StringToVdaPayload(xml));
            Assert.Equal(42u, read.DiskOperationsPerSecond);
            Assert.Equal(0.5, read.AverageDiskSecsPerTransfer);

            xml = new LogonMetricsData { UserName = "alice" }.VdaPayloadToString();

            Assert.Equal("alice", Assert.IsType<LogonMetricsData>(VdaEventPayload.StringToVdaPayload(xml)).UserName);
        }
    }

    public class VersionRepositoryTests
    {
        [Fact]
        public void ProductListKeepsNonAsciiNamesThroughSerializeAndBack()
        {
            // The ü checks that the XML round trip keeps non-ASCII characters.
            var products = new List<Product> { new Product("Bürodienst", "7.15") };

            var read = VersionRepositoryQuery.ProductXmlInfoToClass(VersionRepositoryQuery.Serialize(products));

            Assert.Equal("Bürodienst", read.Single().Name);
            Assert.Equal("7.15", read.Single().VersionNumber);
        }
    }
}
