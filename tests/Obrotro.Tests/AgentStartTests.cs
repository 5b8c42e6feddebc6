using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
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
            var psi = new ProcessStartInfo("obrotro-standin") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "serve-all", "--heartbeat", "1000", "--log", log }.Concat(options))
            {
                psi.ArgumentList.Add(argument);
            }
            var process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("/var/xdl/.cbpcontroller"), 30);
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
            return StandIn("send " + call, out _);
        }

        private static string StandIn(string arguments, out string info)
        {
            var standIn = Process.Start(new ProcessStartInfo("obrotro-standin", arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            string reply = standIn.StandardOutput.ReadToEnd();
            info = standIn.StandardError.ReadToEnd();
            standIn.WaitForExit();
            Assert.Equal(0, standIn.ExitCode);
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
            const string keyData = "/var/xdl/vda/keydata.json";
            File.Delete(keyData);
            IRegistryKey classes = new Registry().LocalMachine.OpenSubkey(@"Software\Classes", true);
            using var standIn = StartStandIn(log);
            var agent = StartAgent();
            string instance = null;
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

                // Hard registered, the agent registers its key; later Ping2s carry it for validation.
                WaitFor(() => Calls(log, "IRegistrar.RegisterKey accepted").Length == 1, 60);
                string registerKey = Calls(log, "IRegistrar.RegisterKey accepted")[0];
                instance = Regex.Match(registerKey, "instance=(\\S+)").Groups[1].Value;
                string hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Regex.Match(registerKey, "\"PublicKey\": \"([^\"]+)\"").Groups[1].Value)));
                WaitFor(() => Calls(log, "IRegistrar.Ping2 accepted").Any(l => l.Contains("\"InstanceId\": \"" + instance + "\", \"PublicKeyHash\": \"" + hash + "\"")), 30);

                // A registered file type is answered with its open command.
                using (var key = classes.CreateSubkey(".txt")) key.SetValue("", "txtfile");
                using (var key = classes.CreateSubkey(@"txtfile\Shell\Open\Command")) key.SetValue("", "\"/usr/bin/gedit\" %1");
                Assert.Matches("\"ExtensionName\": \"\\.txt\".*\"Name\": \"txtfile\".*\"OpenExecutable\": \"gedit\"", Send("IQueryAgent.QueryAllFtas"));

                // A client connects with the launch: the controller validates it and the connection is allowed.
                Assert.Contains("\"result\": \"Success_PrepareResult\"", StandIn("send ILaunch.PrepareSession --user tester --domain LOCAL --password secret", out string issued));
                string connect = StandIn($"isac connect key={Regex.Match(issued, "sessionKey=(\\S+)").Groups[1].Value} ticket={Regex.Match(issued, "ticketHash=(\\S+)").Groups[1].Value}", out _);
                Assert.StartsWith("result=1 ", connect);
                Assert.Single(Calls(log, "ITicketing.Validate accepted"));
            }
            finally
            {
                StopAgent(agent);
                standIn.Kill();
                classes.DeleteSubkeyTree(".txt", false);
                classes.DeleteSubkeyTree("txtfile", false);
                classes.Close();
                File.Delete(keyData);
                File.Delete("/var/xdl/vda/ListOfDDCs.json");
                if (instance != null) File.Delete(Path.Combine("/var/xdl/stand-in/keys", instance));
            }
            Assert.Single(Calls(log, "IRegistrar.Deregister accepted"));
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
