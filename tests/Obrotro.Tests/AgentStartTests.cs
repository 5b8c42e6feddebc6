using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Xunit;

namespace Obrotro.Tests
{
    /// <summary>
    /// The agent as it runs (Program.Main -> AgentService.Start, stopped by SIGTERM) against the real
    /// registry store and the controller stand-in that stubs/setup-hosts.sh installs as obrotro-standin.
    /// </summary>
    public class AgentStartTests
    {
        private static Process StartStandIn(string log, params string[] options)
        {
            return StartStandIn("serve-all", "/var/xdl/.cbpcontroller", log, options);
        }

        /// <summary>Starts "obrotro-standin command" and waits for ready in its log.</summary>
        private static Process StartStandIn(string command, string ready, string log, string[] options)
        {
            var psi = new ProcessStartInfo("obrotro-standin") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { command, "--heartbeat", "1000", "--log", log }.Concat(options))
            {
                psi.ArgumentList.Add(argument);
            }
            var process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(ready), 30);
            return process;
        }

        private static Process StartAgent()
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "BrokerAgent")) { RedirectStandardOutput = true });
        }

        private static void StopAgent(Process agent)
        {
            Process.Start("kill", "-TERM " + agent.Id).WaitForExit();
            Assert.True(agent.WaitForExit(60000), "the agent did not stop");
        }

        /// <summary>One obrotro-standin command (a worker call, a session-stack command); its output and messages.</summary>
        private static string StandIn(string arguments)
        {
            var run = Process.Start(new ProcessStartInfo("obrotro-standin", arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            string reply = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            return reply;
        }

        private static string Send(string call) => StandIn("send " + call);

        /// <summary>JSON without spaces as one word of a command line: each ' becomes an escaped quote.</summary>
        private static string Json(string json) => json.Replace("'", "\\\"");

        private static string[] Calls(string log, string call)
        {
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Split('\n').Where(l => l.Contains(" " + call + " ")).ToArray();
        }

        private static void WaitFor(Func<bool> condition, int seconds)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(250);
            }
        }

        [Fact]
        public void AgentRegistersHeartbeatsRunsABrokeredSessionAndDeregisters()
        {
            string log = Path.GetTempFileName();
            // A key kept from an earlier start would not be registered again.
            File.Delete("/var/xdl/vda/keydata.json");
            string[] kept = Directory.GetFiles("/var/xdl/vda");
            IRegistryKey classes = new Registry().LocalMachine.OpenSubkey(@"Software\Classes", true);
            using var standIn = StartStandIn(log);
            var agent = StartAgent();
            string key = null, key2 = null, instance = null;
            try
            {
                WaitFor(() => Calls(log, "IRegistrar.Register accepted").Length == 1, 60);

                // A launch right after registering: the controller's session query a moment after the
                // Register makes the agent hard registered while the launch waits for it.
                string prepare = Send("ILaunch.PrepareSession --user alice --domain CORP --password secret");
                Assert.Contains("\"result\": \"Success_PrepareResult\"", prepare);
                Assert.Single(Calls(log, "IQueryAgent.QueryAllSessions sent result=Success"));

                // The client connects with the ticket: the controller validates the launch by its token,
                // the stack gets the launched user from the prepared launch.
                key = Regex.Match(prepare, "sessionKey=(\\S+)").Groups[1].Value;
                string ticketHash = Regex.Match(prepare, "ticketHash=(\\S+)").Groups[1].Value;
                Assert.StartsWith("result=1 user=alice domain=CORP ", StandIn($"isac connect key={key} ticket={ticketHash}"));
                Assert.Contains("ticket=known", Assert.Single(Calls(log, "ITicketing.Validate accepted")));
                Assert.Contains($"{key} connected user=CORP\\alice", StandIn("isac sessions"));

                StandIn($"isac event {key} LOGON");
                StandIn($"isac event {key} LOGONCOMPLETE");
                WaitFor(() => Calls(log, "INotifyBroker.LogonComplete accepted").Length == 1, 30);
                // The stack records the session's user and its state (logged on: Active) where the agent reads them.
                Assert.Matches("\"ConnectionState\": \"Active\".*\"DisplayUserName\": \"alice\", \"DisplayDomain\": \"CORP\"", Send("IQueryAgent.QueryAllSessions"));
                // An app started and ended in the session reaches the controller (the stack keeps the session's AppNames).
                StandIn($"isac app {key} launch vim");
                WaitFor(() => Calls(log, "INotifyBroker.AppChange accepted").Any(l => l.Contains("\"AppState\": \"Active\", \"Applications\": { \"VIM\": { \"Instances\": 1 } }")), 30);
                StandIn($"isac app {key} kill vim");
                WaitFor(() => Calls(log, "INotifyBroker.AppChange accepted").Any(l => l.Contains("\"AppState\": \"NoApps\"")), 30);
                // The stack records the session in the registry store, so SendMessage finds its number and
                // reaches the stack; the logoff removes the record.
                Assert.Contains("\"failedSessionKeys\": [ ]", Send("ISessionManager.SendMessage " + Json("{'sessionList':{'sessionKeys':[{'value':'" + key + "'}]},'message':{'text':'hi','title':'t','style':'Information'}}")));
                Assert.Contains($"MsgToSession key={key} shown", File.ReadAllText("/var/xdl/stand-in/isacs.log"));
                Send($"ISessionManager.LogOff --session {key}");
                WaitFor(() => Calls(log, "INotifyBroker.Terminated accepted").Any(l => l.Contains(key)), 30);
                using (var sessions = new Registry().LocalMachine.OpenSubkey(@"Software\Obrotro\Ica\Session\CtxSessions"))
                {
                    Assert.Null(sessions.GetValue("{" + key.ToUpperInvariant() + "}"));
                }

                // A password launch without user and domain gets its user from LDAP (directory.ldif).
                string sid = Regex.Match(File.ReadAllText("/var/xdl/stand-in/directory.ldif"), "sAMAccountName: alice\\s+objectSid: (\\S+)").Groups[1].Value;
                string noUser = Send("ILaunch.PrepareSession " + Json("{'brokeringToken':'" + sid + "'}") + " --user \"\" --domain \"\" --password secret");
                key2 = Regex.Match(noUser, "sessionKey=(\\S+)").Groups[1].Value;
                Assert.Matches("^result=1 user=alice@\\S+ domain= ", StandIn($"isac connect key={key2} ticket={Regex.Match(noUser, "ticketHash=(\\S+)").Groups[1].Value}"));
                // This launch carries her SID (the brokering token): QueryUsers answers the controller with it.
                Send("IQueryAgent.QueryUsers " + Json("{'SessionKeys':[{'value':'" + key2 + "'}]}"));
                WaitFor(() => Calls(log, $"INotifyBroker.UserNotify accepted sessionKey={key2} user={sid}").Length == 1, 30);
                Send($"ISessionManager.LogOff --session {key2}");

                // Wake-on-LAN goes to the endpoint that stubs/setup-db.sh writes, checked before anything is
                // sent: no broadcast.
                using (var agentKey = new Registry().LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent"))
                {
                    Assert.Equal("127.0.0.1:9", agentKey.GetValue("WakeOnLanEndPoint"));
                }
                using (var discard = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9)) { Client = { ReceiveTimeout = 10000 } })
                {
                    string mac = Convert.ToBase64String(AgentSupportMethods.ZipBytePayloadToByte(new byte[] { 0x02, 0x00, 0x5e, 0x10, 0x20, 0x30 }));
                    Assert.Contains("\"Status\": \"Ok\"", Send("ISessionManager.ExecuteCommands " + Json("{'serviceName':'WakeOnLanPlugin','messages':{'MessageList':[{'CommandName':'WakeOnLan','GZippedMessage':'" + mac + "'}]}}")));
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.Equal(102, discard.Receive(ref from).Length);
                }

                WaitFor(() => Calls(log, "IRegistrar.Ping2 accepted").Length >= 2, 90);
                var loads = Calls(log, "IRegistrar.Ping2 accepted")
                    .SelectMany(l => Regex.Matches(Regex.Match(l, "load=(\\S*)").Groups[1].Value, ":(-?\\d+)").Select(m => int.Parse(m.Groups[1].Value)))
                    .ToList();
                Assert.NotEmpty(loads);
                Assert.All(loads, load => Assert.InRange(load, 0, 10000));

                // Hard registered, the agent registers its key; later Ping2s carry it for validation.
                string registerKey = Assert.Single(Calls(log, "IRegistrar.RegisterKey accepted"));
                instance = Regex.Match(registerKey, "instance=(\\S+)").Groups[1].Value;
                string hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Regex.Match(registerKey, "\"PublicKey\": \"([^\"]+)\"").Groups[1].Value)));
                WaitFor(() => Calls(log, "IRegistrar.Ping2 accepted").Any(l => l.Contains("\"InstanceId\": \"" + instance + "\", \"PublicKeyHash\": \"" + hash + "\"")), 30);

                // A registered file type is answered with its open command.
                using (var type = classes.CreateSubkey(".txt")) type.SetValue("", "txtfile");
                using (var type = classes.CreateSubkey(@"txtfile\Shell\Open\Command")) type.SetValue("", "\"/usr/bin/gedit\" %1");
                Assert.Matches("\"ExtensionName\": \"\\.txt\".*\"Name\": \"txtfile\".*\"OpenExecutable\": \"gedit\"", Send("IQueryAgent.QueryAllFtas"));
            }
            finally
            {
                StopAgent(agent);
                standIn.Kill();
                classes.DeleteSubkeyTree(".txt", false);
                classes.DeleteSubkeyTree("txtfile", false);
                classes.Close();
                // What the agent keeps of this start: key, controllers, policies.
                foreach (string file in Directory.GetFiles("/var/xdl/vda").Except(kept)) File.Delete(file);
                if (instance != null) File.Delete(Path.Combine("/var/xdl/stand-in/keys", instance));
                // What the agent keeps of the ended session.
                using IRegistryKey agentKey = new Registry().LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent", true);
                foreach (string ended in new[] { key, key2 }.Where(k => !string.IsNullOrEmpty(k)))
                {
                    agentKey.DeleteSubkeyTree(@"Policy\Session\PolicyInputValues\" + ended, false);
                    agentKey.DeleteSubkeyTree(@"SessionData\{" + ended + "}", false);
                }
            }
            Assert.Single(Calls(log, "IRegistrar.Deregister accepted"));
        }

        /// <summary>
        /// Websocket mode as stubs/setup-hosts.sh --websocket sets it up: the WebSocket values in the store
        /// (a fresh key pair, the public half to the gateway stand-in), the gateway behind TLS with this
        /// machine's certificate; the store goes back to relay mode afterwards.
        /// </summary>
        [Fact]
        public void AgentInWebsocketModeRegistersThroughTheGatewayAnswersItsQueryAndDeregisters()
        {
            string log = Path.GetTempFileName(), gatewayLog = Path.GetTempFileName(), publicKey = Path.GetTempFileName();
            var keyPair = Process.Start(new ProcessStartInfo("obrotro-standin", "keypair " + publicKey) { RedirectStandardOutput = true });
            string privateKey = keyPair.StandardOutput.ReadToEnd().Trim();
            keyPair.WaitForExit();
            string[] names = { "VdaHostId", "SiteAddress", "CustomerId", "VirtualSiteId", "PrivateKey", "PrivateKeyTimeStamp", "Enabled", "Connected" };
            IRegistryKey key = new Registry().LocalMachine.CreateSubkey(@"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket");
            using var standIn = StartStandIn(log);
            try
            {
                key.SetValue("VdaHostId", Guid.NewGuid().ToString());
                key.SetValue("SiteAddress", "https://" + Dns.GetHostName() + ":18443/");
                key.SetValue("CustomerId", "tests");
                key.SetValue("VirtualSiteId", Guid.NewGuid().ToString());
                key.SetValue("PrivateKey", privateKey);
                key.SetValue("PrivateKeyTimeStamp", DateTime.Now.ToString("s"));
                key.SetValue("Enabled", 1);
                using var gateway = StartStandIn("gateway", "listening on https", gatewayLog, new[] { "--port", "18443", "--public-key", publicKey });
                var agent = StartAgent();
                try
                {
                    WaitFor(() => Calls(gatewayLog, "IRegistrar.Register accepted").Length == 1, 60);
                    // Signed with the store's key, and naming this computer as the directory has it.
                    Assert.Matches("sid=S-1-5-\\S+ dns=\\S+", Assert.Single(Calls(gatewayLog, "Gateway.Connect accepted")));
                    WaitFor(() => Calls(gatewayLog, "IQueryAgent.QueryAllSessions answered").Length == 1, 30);
                    Assert.Contains("result=Success", Calls(gatewayLog, "IQueryAgent.QueryAllSessions answered")[0]);
                    WaitFor(() => Calls(gatewayLog, "IRegistrar.Ping2 accepted").Length >= 2, 90);
                    Assert.Empty(Calls(log, "IRegistrar.Register"));
                }
                finally
                {
                    StopAgent(agent);
                    gateway.Kill();
                }
                Assert.Single(Calls(gatewayLog, "IRegistrar.Deregister accepted"));
            }
            finally
            {
                foreach (string name in names.Where(n => key.GetValue(n) != null))
                {
                    key.DeleteValue(name);
                }
                key.Close();
                standIn.Kill();
            }
        }

        [Fact]
        public void AgentRetriesWhenTheControllerRefusesRegistration()
        {
            string log = Path.GetTempFileName();
            IRegistryKey key = new Registry().LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent", true);
            key.SetValue("StartUpRetryDelaySec", 1);
            key.SetValue("MaxRegistrationRetryPeriodSec", 2);
            using var standIn = StartStandIn(log, "--refuse-register");
            var agent = StartAgent();
            try
            {
                WaitFor(() => Calls(log, "IRegistrar.Register refused").Length >= 3, 90);
                Assert.Empty(Calls(log, "IRegistrar.Ping2"));
            }
            finally
            {
                StopAgent(agent);
                standIn.Kill();
                key.DeleteValue("StartUpRetryDelaySec");
                key.DeleteValue("MaxRegistrationRetryPeriodSec");
                key.Close();
            }
        }
    }
}
