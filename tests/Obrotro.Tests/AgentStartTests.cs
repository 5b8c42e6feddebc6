using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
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

        private static string Send(string call)
        {
            var send = Process.Start(new ProcessStartInfo("obrotro-standin", "send " + call) { RedirectStandardOutput = true, RedirectStandardError = true });
            string reply = send.StandardOutput.ReadToEnd();
            send.WaitForExit();
            Assert.Equal(0, send.ExitCode);
            return reply;
        }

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
        public void AgentRegistersHeartbeatsAnswersTheWorkerSocketAndDeregisters()
        {
            string log = Path.GetTempFileName();
            using var standIn = StartStandIn(log);
            var agent = StartAgent();
            try
            {
                WaitFor(() => Calls(log, "IRegistrar.Register accepted").Length == 1, 60);
                WaitFor(() => Calls(log, "IRegistrar.Ping2 accepted").Length >= 2, 90);
                var loads = Calls(log, "IRegistrar.Ping2 accepted")
                    .SelectMany(l => Regex.Matches(Regex.Match(l, "load=(\\S*)").Groups[1].Value, ":(-?\\d+)").Select(m => int.Parse(m.Groups[1].Value)))
                    .ToList();
                Assert.NotEmpty(loads);
                Assert.All(loads, load => Assert.InRange(load, 0, 10000));

                // The controller's session query makes the agent hard registered; then it takes launches.
                Assert.Contains("\"QueryResult\": \"Success\"", Send("IQueryAgent.QueryAllSessions"));
                Assert.Contains("\"result\": \"Success_PrepareResult\"", Send("ILaunch.PrepareSession --user tester --domain LOCAL --password secret"));
            }
            finally
            {
                StopAgent(agent);
                standIn.Kill();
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
