/*
 * Tests the broker agent's core classes against CoreFake proxies and an in-memory registry instead
 * of real services: load-rule sampling, the launch store, registration, registry key monitoring,
 * session disconnects and query callbacks. Each test first puts its fakes into the agent's static
 * hooks (InformationManager.g_*, LoadRule.PerformanceFactory, PolicyUtilities,
 * SessionManager.Initialize, QueryManagerCBPv1.Initialize) and then builds the class under test,
 * which reads them. Classes that work on background threads are checked by polling with a deadline
 * or by waiting with a timeout. The hooks are shared statics, so each test sets every hook it
 * relies on itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.GroupPolicy.Accessors;
using Xunit;

namespace Obrotro.Tests
{
    /// <summary>
    /// Interface stand-in: every call goes to a handler (name, arguments) -> result; value types
    /// default when the handler returns null.
    /// </summary>
    public class CoreFake<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Receives the member name and the call's arguments, and whatever it returns becomes the
        /// call's result. Property accessors arrive as "get_X" and "set_X", which is why handlers
        /// match those names.
        /// </summary>
        private Func<string, object[], object> m_Handler;

        /// <summary>
        /// Create&lt;T, CoreFake&lt;T&gt;&gt; builds an object of this class that implements T. The
        /// cast back to CoreFake&lt;T&gt; is the only way to reach the handler field, so the
        /// handler is set before the proxy is returned.
        /// </summary>
        public static T Create(Func<string, object[], object> handler)
        {
            T proxy = Create<T, CoreFake<T>>();
            ((CoreFake<T>)(object)proxy).m_Handler = handler;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            object result = m_Handler(targetMethod.Name, args);
            // System.Void counts as a value type, so the void check keeps Activator.CreateInstance
            // from being asked for a void instance. For other value types a null result becomes
            // the type's default (0 for int, false for bool) instead of a null that cannot be
            // unboxed.
            if (result == null && targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void))
            {
                return Activator.CreateInstance(targetMethod.ReturnType);
            }
            return result;
        }
    }

    /// <summary>
    /// In-memory registry (LocalMachine only): keys by path, values by name.
    /// </summary>
    public class CoreMemoryRegistry
    {
        /// <summary>
        /// Maps a key path such as "Software\\Policies\\Obrotro\\LoadManagement" to its values,
        /// with the root key as the empty path. Both levels ignore case, as registry key and value
        /// names do.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> m_Keys =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Creates the key on first use and overwrites any value of the same name. Parent paths are
        /// not created, so after Set("A\\B", ...) the key "A" still cannot be opened.
        /// </summary>
        public void Set(string path, string name, object value)
        {
            m_Keys.GetOrAdd(path, _ => new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase))[name] = value;
        }

        /// <summary>
        /// Returns a registry whose LocalMachine is the root key; any other member returns null or
        /// its default. GetValue on the registry itself never looks at stored data and hands back
        /// its third argument.
        /// </summary>
        public IRegistry Registry()
        {
            return CoreFake<IRegistry>.Create((name, args) =>
                name == "get_LocalMachine" ? Key("") :
                name == "GetValue" ? args[2] : null);
        }

        /// <summary>
        /// Every factory call builds a new registry proxy, but all of them share m_Keys, so values
        /// stored with Set are seen through any of them.
        /// </summary>
        public IRegistryFactory Factory()
        {
            return CoreFake<IRegistryFactory>.Create((name, args) => Registry());
        }

        /// <summary>
        /// Returns a proxy for one path that holds no values itself. It looks the path up in m_Keys
        /// on every call, so data written after the key was opened is still visible.
        /// </summary>
        private IRegistryKey Key(string path)
        {
            // At the root the subkey name is used as is, so OpenSubkey with a full path from
            // LocalMachine finds the entry that Set stored under that same string.
            Func<string, string> child = sub => path.Length == 0 ? sub : path + "\\" + sub;
            return CoreFake<IRegistryKey>.Create((name, args) =>
            {
                ConcurrentDictionary<string, object> values;
                m_Keys.TryGetValue(path, out values);
                switch (name)
                {
                    case "OpenSubkey":
                        // Only paths present in m_Keys open; a missing key gives null rather than
                        // an exception.
                        return m_Keys.ContainsKey(child((string)args[0])) ? Key(child((string)args[0])) : null;
                    case "CreateSubkey":
                        m_Keys.GetOrAdd(child((string)args[0]), _ => new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase));
                        return Key(child((string)args[0]));
                    case "GetValue":
                        object value;
                        // Falls back to the caller's default (the second argument) when the key or
                        // value is absent, or to null when no default was passed.
                        return values != null && values.TryGetValue((string)args[0], out value) ? value : (args.Length > 1 ? args[1] : null);
                    case "GetValueKind":
                        object kind;
                        // A stored int reports DWord and anything else reports String; for
                        // example, the int 50 set for "CPUUsage" reads as DWord. A missing key or
                        // value reports None.
                        return values == null || !values.TryGetValue((string)args[0], out kind) ? RegistryValueKind.None
                             : kind is int ? RegistryValueKind.DWord : RegistryValueKind.String;
                    case "SetValue":
                        Set(path, (string)args[0], args[1]);
                        return null;
                    case "GetValueNames":
                        return values != null ? values.Keys.ToArray() : new string[0];
                    case "GetSubkeyNames":
                        // Lists the first path segment below this key across all stored paths. For
                        // example, at "Software" the stored path "Software\\Policies\\Obrotro"
                        // yields "Policies", and Distinct removes the repeats that deeper paths
                        // produce.
                        return m_Keys.Keys.Where(k => k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).Select(k => k.Substring(path.Length + 1).Split('\\')[0]).Distinct().ToArray();
                    case "get_Name":
                        return path;
                    default:
                        return null;
                }
            });
        }
    }

    /// <summary>
    /// These tests share static hooks and run one after another, so each test sets the hooks it
    /// relies on at its start.
    /// </summary>
    public class CoreClassesTests
    {
        /// <summary>
        /// Serves counter readings from Values, keyed only by counter name; the category and
        /// instance are stored but never used for lookup.
        /// </summary>
        private class CounterFactory : IPerfMonFactory
        {
            public readonly ConcurrentDictionary<string, float> Values = new ConcurrentDictionary<string, float>();

            private class Counter : IPerfMon
            {
                public string CategoryName { get; set; }
                public string CounterName { get; set; }
                public string InstanceName { get; set; }
                public void Dispose() { }
            }

            public IPerfMon Create(string categoryName, string counterName, string instanceName)
            {
                return new Counter { CategoryName = categoryName, CounterName = counterName, InstanceName = instanceName };
            }

            public IPerfMon Create(string categoryName, string counterName)
            {
                return Create(categoryName, counterName, null);
            }

            /// <summary>
            /// The indexer throws KeyNotFoundException for a counter name that is not in Values,
            /// which lets a test make a sample fail by leaving a counter out.
            /// </summary>
            public float NextValue(IPerfMon perf)
            {
                return Values[perf.CounterName];
            }
        }

        /// <summary>
        /// Returns -2 when there is no payload yet or the rule is missing from it. No test expects
        /// -2, so the polling loops keep waiting.
        /// </summary>
        private static short IndexOf(IList<LoadRuleIndex> payload, string rule)
        {
            var entry = payload == null ? null : payload.FirstOrDefault(p => p.RuleName == rule);
            return entry == null ? (short)-2 : (short)entry.Load;
        }

        /// <summary>
        /// CPU: average / policy value (50%) scaled to 10000; memory: used MB between the no-load
        /// floor (768) and 90% of installed (8192) capped at 10000; disk: the queue-length curve
        /// against its default (8); the session limit comes from policy.
        /// </summary>
        [Fact]
        public void LoadBalancingMultiSessionReportsEachRulesIndexFromItsCounterAndPolicy()
        {
            // The policy values live under LoadManagement in the in-memory registry and are read
            // through the g_Registry and g_RegistryFactory hooks set below.
            var registry = new CoreMemoryRegistry();
            registry.Set("Software\\Policies\\Obrotro\\LoadManagement", "CPUUsage", 50);
            registry.Set("Software\\Policies\\Obrotro\\LoadManagement", "MaximumNumberOfSessions", 120);
            // -1 switches off the low-priority CPU exclusion, so the CPU counter value is used as is.
            registry.Set("Software\\Policies\\Obrotro\\LoadManagement", "CpuUsageExcludedProcessPriority", -1);
            // These statics are read by the load rules and the policy code; assigning them
            // replaces whatever an earlier test left there.
            InformationManager.g_Registry = registry.Registry();
            InformationManager.g_RegistryFactory = registry.Factory();
            InformationManager.g_BrokerAgentOS = BrokerAgentOS.Linux;
            Obrotro.Fenvavel.BrokerAgent.Cde.Events.CdeEvents.BrokerAgentEvents = CoreFake<Obrotro.Fenvavel.BrokerAgent.Cde.Events.IBrokerAgentCdeEvents>.Create((name, args) => null);
            // Reports 8192 MB of total memory; every other IMemoryUsage call returns null or its
            // default.
            InformationManager.g_MemoryUsage = CoreFake<IMemoryUsage>.Create((name, args) => name == "GetTotalMemoryInMb" ? (object)8192UL : null);
            InformationManager.g_PerformanceCounterFactory = CoreFake<IPerformanceCounterFactory>.Create((name, args) => null);
            var agentParameters = CoreFake<Obrotro.Fenvavel.BrokerAgent.Accessors.IAgentParametersAccessors>.Create((name, args) => null);
            PolicyUtilities.PolicySettingsFactory = CoreFake<IPolicySettingsFactory>.Create((name, args) => name == "CreateAgentParametersAccessors" ? agentParameters : null);

            // With 25% CPU, 100 MB available and a queue length of 4, CPU gives 25 / 50 × 10000 =
            // 5000. Memory used is 8192 − 100 = 8092 MB, which is above 90% of 8192 (7372.8), so
            // its index is capped at 10000.
            var counters = new CounterFactory();
            counters.Values["% Processor Time"] = 25;
            counters.Values["Available MBytes"] = 100;
            counters.Values["Avg. Disk Queue Length"] = 4;
            // LoadRule reads its counters through this static factory, which is set before
            // LoadBalancingMultiSession is built and starts its background sampling.
            LoadRule.PerformanceFactory = counters;

            // The event log fake swallows every call; the using block disposes the load balancer
            // when the test ends.
            using (var loadBalancing = new LoadBalancingMultiSession(null, CoreFake<Obrotro.Fenvavel.BrokerAgent.EventLogManagement.IAgentEventLogManager>.Create((name, args) => null)))
            {
                IList<LoadRuleIndex> payload = null;
                int maxSessions = 0, tolerance;
                Obrotro.Fenvavel.Protocol.Constants.RdsMaintenanceMode mode;
                bool initialized, sendNow;
                // Sampling runs on its own schedule, so the test polls every 250 ms for up to 15
                // seconds until the CPU index reads 5000, then asserts whether or not the deadline
                // passed.
                DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                do
                {
                    Thread.Sleep(250);
                    // IndexOf treats a null payload as -2, so queries made before any sample only
                    // keep the loop going.
                    loadBalancing.QueryLoadBalancingPayload(out payload, out maxSessions, out tolerance, out mode, out initialized, out sendNow);
                }
                while (IndexOf(payload, "CPUUsage") != 5000 && DateTime.UtcNow < deadline);

                // The loop waits only for the CPU index; the memory, disk and session values are
                // then checked from that same payload.
                Assert.Equal(5000, IndexOf(payload, "CPUUsage"));
                Assert.Equal(10000, IndexOf(payload, "MemoryUsage"));
                Assert.Equal(2929, IndexOf(payload, "Disk"));
                Assert.Equal(120, maxSessions);
            }
        }

        /// <summary>
        /// The ticket hash is {ticket, 2, 3}, so Prepare(1) matches an exchange with {1, 2, 3}. A
        /// hash that differs only in its first byte, such as {7, 2, 3}, does not match.
        /// </summary>
        private static PrepareRequest Prepare(byte ticket)
        {
            return new PrepareRequest { TicketHash = new byte[] { ticket, 2, 3 }, LaunchRefHash = new byte[] { ticket, 9 }, Timeout = 60000 };
        }

        [Fact]
        public void LaunchStoreRefusesAReplayedBrokeringToken()
        {
            // Every LaunchStore test calls InitializeLaunchStore with a protocol version and a
            // brokering mode before any other store call.
            using (var store = new LaunchStore(null))
            {
                store.InitializeLaunchStore(CbpVersion.CBPv1_5, SessionBrokeringMode.MultiSession);
                Guid key = Guid.NewGuid();
                string reason;
                // The first use of a token is accepted and a repeat of "token-1" is refused, while
                // a new token still passes. Refusal is therefore per token, not a lock on the
                // whole store.
                Assert.True(store.CanAcceptLaunch("token-1", ref key, out reason));
                Assert.False(store.CanAcceptLaunch("token-1", ref key, out reason));
                Assert.True(store.CanAcceptLaunch("token-2", ref key, out reason));
            }
        }

        [Fact]
        public void LaunchStoreExchangesAMatchingTicketOnceAndRefusesOthers()
        {
            using (var store = new LaunchStore(null))
            {
                store.InitializeLaunchStore(CbpVersion.CBPv1_5, SessionBrokeringMode.MultiSession);
                Guid key = Guid.NewGuid();
                // AddLaunchEntry hands back the key it was given; the entry gets a one-minute
                // lifetime.
                Assert.Equal(key, store.AddLaunchEntry(key, Prepare(1), TimeSpan.FromMinutes(1), AgentProtocol.ProtocolTypeIca, AgentConnectionMode.Brokered));

                // A mismatched hash fails without using up the entry, since the correct hash still
                // succeeds next.
                Assert.False(store.ExchangeHash(new byte[] { 7, 2, 3 }, null, Guid.Empty, TimeSpan.FromMinutes(20)).ExchangeSuccess);

                ExchangeResult exchanged = store.ExchangeHash(new byte[] { 1, 2, 3 }, null, Guid.Empty, TimeSpan.FromMinutes(20));
                Assert.True(exchanged.ExchangeSuccess);
                Assert.True(exchanged.Brokered);
                Assert.Equal(key, exchanged.SessionKey);
                Assert.Equal(AgentConnectionMode.Brokered, exchanged.ConnectionMode);
                // After a successful exchange the entry stays in the store, marked Exchanged
                // rather than removed. A second exchange with the same hash then fails.
                Assert.Equal(LaunchEntryState.Exchanged, store.AuditLaunchStore().Single().State);

                Assert.False(store.ExchangeHash(new byte[] { 1, 2, 3 }, null, Guid.Empty, TimeSpan.FromMinutes(20)).ExchangeSuccess);
            }
        }

        [Fact]
        public void LaunchStoreDoesNotExchangeAnExpiredLaunch()
        {
            using (var store = new LaunchStore(null))
            {
                store.InitializeLaunchStore(CbpVersion.CBPv1_5, SessionBrokeringMode.MultiSession);
                // A one-millisecond lifetime followed by a 50 ms sleep leaves the entry expired by
                // the time the matching hash is offered.
                store.AddLaunchEntry(Guid.NewGuid(), Prepare(1), TimeSpan.FromMilliseconds(1), AgentProtocol.ProtocolTypeIca, AgentConnectionMode.Brokered);
                Thread.Sleep(50);
                Assert.False(store.ExchangeHash(new byte[] { 1, 2, 3 }, null, Guid.Empty, TimeSpan.FromMinutes(20)).ExchangeSuccess);
            }
        }

        [Fact]
        public void LaunchStoreArbitrationReconnectsToALoggedOnSessionElseStartsAnUnbrokeredOne()
        {
            using (var store = new LaunchStore(null))
            {
                store.InitializeLaunchStore(CbpVersion.CBPv1_5, SessionBrokeringMode.MultiSession);
                Guid key = Guid.NewGuid();
                // The entry goes through add, exchange and logged-on marking before arbitration
                // looks at it.
                store.AddLaunchEntry(key, Prepare(1), TimeSpan.FromMinutes(1), AgentProtocol.ProtocolTypeIca, AgentConnectionMode.Brokered);
                store.ExchangeHash(new byte[] { 1, 2, 3 }, null, Guid.Empty, TimeSpan.FromMinutes(20));
                store.MarkLaunchEntryAsLoggedOnOrReconnected(key);

                // The candidate list puts an unknown key first, yet the known, logged-on key is
                // chosen, so arbitration does not simply take the first entry.
                ExchangeResult reconnect = store.PerformSessionArbitration(new[] { Guid.NewGuid().ToString(), key.ToString() }, AgentProtocol.ProtocolTypeIca);
                Assert.Equal(key, reconnect.SessionKey);
                Assert.True(reconnect.IsReconnect);
                Assert.True(reconnect.Brokered);

                // With only an unknown key the store starts an unbrokered session under a new key.
                // It takes the protocol from this call (RDP), not from the earlier ICA entry.
                ExchangeResult fresh = store.PerformSessionArbitration(new[] { Guid.NewGuid().ToString() }, AgentProtocol.ProtocolTypeRdp);
                Assert.NotEqual(key, fresh.SessionKey);
                Assert.False(fresh.Brokered);
                Assert.Equal(AgentConnectionMode.Unbrokered, fresh.ConnectionMode);
                Assert.Equal(AgentProtocol.ProtocolTypeRdp, fresh.PrepareProtocol);
            }
        }

        /// <summary>
        /// A controller stand-in (IRegistrar) that accepts or rejects Register and records calls.
        /// </summary>
        private sealed class Controller
        {
            /// <summary>
            /// Marked volatile because the test flips it while the registration manager may be
            /// reading it on another thread.
            /// </summary>
            public volatile bool Accept;
            /// <summary>
            /// These counters are raised with Interlocked from whichever thread calls the fake and
            /// are read by the test thread.
            /// </summary>
            public int Registers;
            public int Deregisters;
            public int HeartbeatsStarted;

            public IInformationManager InformationManager()
            {
                IRegistrar registrar = CoreFake<IRegistrar>.Create((name, args) =>
                {
                    switch (name)
                    {
                        case "Register":
                            Interlocked.Increment(ref Registers);
                            // Advertises CBPv1_5, which the manager then reports as its
                            // CbpVersion. A rejection code is set only when Accept is false.
                            return new Reply { Result = Accept, HeartbeatPeriod = 60000, ControllerCapabilities = new List<string> { "CBPv1_5" }, RejectionCode = Accept ? null : "NotAuthorized" };
                        case "Deregister":
                            Interlocked.Increment(ref Deregisters);
                            return null;
                        default:
                            return null;
                    }
                });
                // The registrar is reached only through this factory, whose
                // CreateControllerChannel returns it for any endpoint.
                IControllerConnectionFactory factory = CoreFake<IControllerConnectionFactory>.Create((name, args) => name == "CreateControllerChannel" ? registrar : null);
                return CoreFake<IInformationManager>.Create((name, args) =>
                {
                    switch (name)
                    {
                        // The hard-coded controller "ddc1.test" is what RegisteredDdcFqdn reports
                        // after a soft registration.
                        case "get_HardCodedControllers": return "ddc1.test";
                        case "get_HardCodedControllerPort": return 80;
                        case "get_ControllerChannelFactory": return factory;
                        case "get_ComputerSID": return "S-1-5-21-1-2-3";
                        case "get_Services": return new List<ServiceReference>();
                        // Retry settings of 1 second keep any retry after a rejection well inside
                        // the 10-second wait in Next.
                        case "get_StartupRetryDelayInSeconds": return 1;
                        case "get_MaxRegistrationRetryPeriodInSeconds": return 1;
                        default: return null;
                    }
                });
            }

            /// <summary>
            /// Handed to RegistrationManager as a delegate, so every heartbeat object it builds
            /// counts its StartHeartbeat calls on this controller.
            /// </summary>
            public IAgentHeartBeat HeartBeat()
            {
                return CoreFake<IAgentHeartBeat>.Create((name, args) =>
                {
                    if (name == "StartHeartbeat")
                    {
                        Interlocked.Increment(ref HeartbeatsStarted);
                    }
                    return null;
                });
            }
        }

        private static RegistrationEvent Next(BlockingCollection<RegistrationEvent> events)
        {
            RegistrationEvent registrationEvent;
            // Takes events in the order they were raised. Fails the test with "no registration
            // event" if nothing arrives within 10 seconds.
            Assert.True(events.TryTake(out registrationEvent, TimeSpan.FromSeconds(10)), "no registration event");
            return registrationEvent;
        }

        [Fact]
        public void RegistrationManagerGoesSoftThenHardOnAcceptAndDeregistersOnStop()
        {
            var controller = new Controller { Accept = true };
            var events = new BlockingCollection<RegistrationEvent>();
            // HeartBeat is passed as a method group, not called.
            using (var manager = new RegistrationManager(controller.InformationManager(), controller.HeartBeat))
            {
                // Only the event kind is recorded; mode, version, services and id are ignored.
                manager.SubscribeForRegistrationNotifications((e, mode, version, services, id) => events.Add(e));
                manager.StartRegistrationManager();

                // An accepted Register yields only a soft registration: IsRegistered stays false
                // and one heartbeat starts.
                Assert.Equal(RegistrationEvent.RegisteredSoft, Next(events));
                Assert.Equal(RegisteredModeValue.Soft, manager.RegisteredMode);
                Assert.False(manager.IsRegistered);
                Assert.Equal(CbpVersion.CBPv1_5, manager.CbpVersion);
                Assert.Equal("ddc1.test", manager.RegisteredDdcFqdn);
                Assert.Equal(1, controller.HeartbeatsStarted);

                // The test requests the move to hard registration itself; the controller reply
                // alone does not cause it.
                manager.TransitionToHardRegistered();
                Assert.Equal(RegistrationEvent.RegisteredHard, Next(events));
                Assert.True(manager.IsRegistered);

                // Stopping deregisters exactly once and ends in NotRegistered.
                manager.StopRegistrationManager();
                Assert.Equal(RegistrationEvent.NotRegistered, Next(events));
                Assert.Equal(RegisteredModeValue.NotRegistered, manager.RegisteredMode);
                Assert.Equal(1, controller.Deregisters);
            }
        }

        [Fact]
        public void RegistrationManagerStaysUnregisteredWhenRejectedAndRetries()
        {
            var controller = new Controller { Accept = false };
            var events = new BlockingCollection<RegistrationEvent>();
            using (var manager = new RegistrationManager(controller.InformationManager(), controller.HeartBeat))
            {
                manager.SubscribeForRegistrationNotifications((e, mode, version, services, id) => events.Add(e));
                manager.StartRegistrationManager();

                // A rejected Register raises FailedRegistration and starts no heartbeat.
                Assert.Equal(RegistrationEvent.FailedRegistration, Next(events));
                Assert.Equal(RegisteredModeValue.NotRegistered, manager.RegisteredMode);
                Assert.Equal(0, controller.HeartbeatsStarted);

                // Accepting later lets a retry succeed without restarting the manager. By then at
                // least two Register calls were made (the rejected one and the accepted one), and
                // more if retries came before the flip.
                controller.Accept = true;
                Assert.Equal(RegistrationEvent.RegisteredSoft, Next(events));
                Assert.True(controller.Registers >= 2);
                manager.StopRegistrationManager();
            }
        }

        /// <summary>
        /// A sample that throws (the disk counter cannot be read at first) does not end sampling:
        /// a later sample, 30 seconds on, reports the disk index.
        /// </summary>
        [Fact]
        public void LoadBalancingMultiSessionKeepsSamplingAfterASampleThrows()
        {
            var registry = new CoreMemoryRegistry();
            // No CPUUsage or session policy is set; only the low-priority CPU exclusion is
            // switched off, as in the other load test.
            registry.Set("Software\\Policies\\Obrotro\\LoadManagement", "CpuUsageExcludedProcessPriority", -1);
            InformationManager.g_Registry = registry.Registry();
            InformationManager.g_RegistryFactory = registry.Factory();
            InformationManager.g_BrokerAgentOS = BrokerAgentOS.Linux;
            Obrotro.Fenvavel.BrokerAgent.Cde.Events.CdeEvents.BrokerAgentEvents = CoreFake<Obrotro.Fenvavel.BrokerAgent.Cde.Events.IBrokerAgentCdeEvents>.Create((name, args) => null);
            InformationManager.g_MemoryUsage = CoreFake<IMemoryUsage>.Create((name, args) => name == "GetTotalMemoryInMb" ? (object)8192UL : null);
            InformationManager.g_PerformanceCounterFactory = CoreFake<IPerformanceCounterFactory>.Create((name, args) => null);
            var agentParameters = CoreFake<Obrotro.Fenvavel.BrokerAgent.Accessors.IAgentParametersAccessors>.Create((name, args) => null);
            PolicyUtilities.PolicySettingsFactory = CoreFake<IPolicySettingsFactory>.Create((name, args) => name == "CreateAgentParametersAccessors" ? agentParameters : null);

            // "Avg. Disk Queue Length" is left out, so the disk counter's NextValue throws
            // KeyNotFoundException until the value is added.
            var counters = new CounterFactory();
            counters.Values["% Processor Time"] = 25;
            counters.Values["Available MBytes"] = 100;
            LoadRule.PerformanceFactory = counters;

            using (var loadBalancing = new LoadBalancingMultiSession(null, CoreFake<Obrotro.Fenvavel.BrokerAgent.EventLogManagement.IAgentEventLogManager>.Create((name, args) => null)))
            {
                // The first sample runs after about a second and throws on the disk counter.
                Thread.Sleep(4000);
                // The value is added after the failing sample. The expected disk index, 2929,
                // matches the first load test, which used the same queue length of 4.
                counters.Values["Avg. Disk Queue Length"] = 4;

                IList<LoadRuleIndex> payload;
                int maxSessions, tolerance;
                Obrotro.Fenvavel.Protocol.Constants.RdsMaintenanceMode mode;
                bool initialized, sendNow;
                // 45 seconds covers the 30-second gap to the next sample with room to spare,
                // polled every 500 ms.
                DateTime deadline = DateTime.UtcNow.AddSeconds(45);
                do
                {
                    Thread.Sleep(500);
                    loadBalancing.QueryLoadBalancingPayload(out payload, out maxSessions, out tolerance, out mode, out initialized, out sendNow);
                }
                while (IndexOf(payload, "Disk") != 2929 && DateTime.UtcNow < deadline);

                Assert.Equal(2929, IndexOf(payload, "Disk"));
            }
        }

        /// <summary>
        /// The owner that waits on ChangeEvent is woken when the watched key, missing at first,
        /// appears; the key's own background task does not take the signal from it.
        /// </summary>
        [Fact]
        public void MonitoredRegistryKeySignalsItsOwnerWhenTheKeyAppears()
        {
            var registry = new CoreMemoryRegistry();
            const string keyName = "Software\\Obrotro\\VirtualDesktopAgent\\PvdStatus";
            var eventLog = CoreFake<Obrotro.Fenvavel.BrokerAgent.EventLogManagement.IAgentEventLogManager>.Create((name, args) => null);
            // The in-memory registry is empty, so the watched key does not exist yet and
            // OpenSubkey returns null for it until Set creates it.
            using (var monitoredKey = new MonitoredRegistryKey(eventLog, registry.Registry().LocalMachine, keyName))
            {
                // Lets the background task reach its wait.
                Thread.Sleep(500);
                // Set creates the key path and its value in one step, which is what makes the key
                // appear to the monitor.
                registry.Set(keyName, "PvdStatus", 1);

                // Monitor is called after the key appears, and the signal is then awaited for up
                // to 5 seconds.
                monitoredKey.Monitor();

                Assert.True(monitoredKey.ChangeEvent.WaitOne(TimeSpan.FromSeconds(5)), "owner not signalled");
            }
        }

        /// <summary>
        /// SessionManager on a stack whose Disconnect runs the given action for each key.
        /// </summary>
        private static SessionManager SessionManagerOnStack(Action<Guid> disconnect)
        {
            // Only Disconnect does anything; every other stack call returns null or its default.
            IStackManager stack = CoreFake<IStackManager>.Create((name, args) =>
            {
                if (name == "Disconnect")
                {
                    disconnect((Guid)args[0]);
                }
                return null;
            });
            // SessionManager reads its stack through a static InformationManager, so each test
            // re-initializes it with its own stack before building a manager.
            SessionManager.Initialize(CoreFake<IInformationManager>.Create((name, args) => name == "get_StackManager" ? stack : null));
            Obrotro.Fenvavel.BrokerAgent.Cde.Events.CdeEvents.BrokerAgentEvents = CoreFake<Obrotro.Fenvavel.BrokerAgent.Cde.Events.IBrokerAgentCdeEvents>.Create((name, args) => null);
            return new SessionManager();
        }

        [Fact]
        public void SessionManagerReportsASessionListedTwiceThatFailsOnce()
        {
            Guid key = Guid.NewGuid();
            // Every Disconnect throws SessionNotFoundException at once.
            var manager = SessionManagerOnStack(sessionKey => { throw new SessionNotFoundException(sessionKey); });

            var reply = manager.Disconnect(new SessionList { SessionKeys = new List<Guid> { key, key }, MaximumWaitTime = -1 });

            // FailedSessionKeys keeps one entry per listed key, duplicates included.
            // FailedSessionKeysWithReason holds one reason per distinct key, here NoSuchSession.
            Assert.Equal(new[] { key, key }, reply.FailedSessionKeys);
            Assert.Equal(Obrotro.Fenvavel.Protocol.Constants.SessionOpFailure.NoSuchSession.ToString(), reply.FailedSessionKeysWithReason[key]);
        }

        [Fact]
        public void SessionManagerReportsASessionListedTwiceThatFailedAndThenTimedOut()
        {
            Guid key = Guid.NewGuid();
            int calls = 0;
            var release = new ManualResetEventSlim();
            var manager = SessionManagerOnStack(sessionKey =>
            {
                // The second Disconnect of the key outlasts the request's wait.
                if (Interlocked.Increment(ref calls) > 1)
                {
                    // Blocks up to 10 seconds unless released, far longer than the request's wait
                    // of 500, while the first call throws at once.
                    release.Wait(TimeSpan.FromSeconds(10));
                }
                throw new SessionNotFoundException(sessionKey);
            });

            // The key's first listing fails with NoSuchSession and its second outlasts the wait.
            // The reason recorded for the key is Timeout, the outcome of its second listing.
            var reply = manager.Disconnect(new SessionList { SessionKeys = new List<Guid> { key, key }, MaximumWaitTime = 500 });
            // Releases the blocked Disconnect so its thread does not sit out the full 10 seconds
            // after the test.
            release.Set();

            Assert.Equal(Obrotro.Fenvavel.Protocol.Constants.SessionOpFailure.Timeout.ToString(), reply.FailedSessionKeysWithReason[key]);
        }

        [Fact]
        public void QueryManagerTakesTheControllersCallbackAfterAQueryWithAnEmptySinkList()
        {
            IList<ServiceReference> callback = null;
            // The fake stores whatever is set as NotificationManagerWcfServices in callback and
            // returns it from the getter, so callback acts as the property's backing field.
            QueryManagerCBPv1.Initialize(CoreFake<IInformationManager>.Create((name, args) =>
            {
                if (name == "set_NotificationManagerWcfServices")
                {
                    callback = (IList<ServiceReference>)args[0];
                }
                return name == "get_NotificationManagerWcfServices" ? callback : null;
            }));
            var sinkServices = new List<ServiceReference>
            {
                new ServiceReference { Endpoints = new List<EndpointReference> { new EndpointReference { Address = "http://ddc1.test/sink", Binding = "http", Contract = "IDynamicDataSink" } } }
            };
            var queryManager = new QueryManagerCBPv1();

            // The first request carries an empty sink list; it must not stop the second request's
            // list from being taken.
            queryManager.Get(new GetRequest { QueryId = "test", SinkServices = new List<ServiceReference>() });
            queryManager.Get(new GetRequest { QueryId = "test", SinkServices = sinkServices });

            // Assert.Same checks that the very list from the second request was stored, not a
            // copy.
            Assert.Same(sinkServices, callback);
        }
    }
}
