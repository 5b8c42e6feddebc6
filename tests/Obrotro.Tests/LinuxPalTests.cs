/*
 * Tests the Linux platform layer against real local resources. For the two socket clients, the
 * test binds the Unix socket path the client dials and plays the server on a background task. The
 * other tests read /proc, point the XDG data directory or an OS-info script at temporary files, or
 * round-trip a secret through the data protector. Process-wide changes (an environment variable, a
 * static script path) are undone in finally blocks, and the shared collection keeps these tests
 * from running alongside the others that touch agent statics.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Obrotro.Fenvavel.BrokerAgent.Pal.DataProtection;
using Obrotro.Fenvavel.BrokerAgent.Pal.LdapSearch;
using Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter;
using Obrotro.Fenvavel.CasEvents;
using Obrotro.Fenvavel.ShortcutDiscovery;
using Xunit;

namespace Obrotro.Tests
{
    /// <summary>
    /// The Linux PAL jobs that talk to local servers over Unix sockets (served here in their role),
    /// read /proc, or scan the desktop entries.
    /// </summary>
    [Collection("AgentStatics")]
    public class LinuxPalTests
    {
        /// <summary>
        /// Binds a stream listener at a fixed Unix socket path, creating its directory first; a
        /// backlog of one is enough because each test accepts a single client.
        /// </summary>
        private static Socket Listen(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A socket file left at the path would make Bind fail, so it is removed first;
            // File.Delete does nothing when the file is missing.
            File.Delete(path);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(1);
            return listener;
        }

        [Fact]
        public void LdapProxySendsTheJoinedQueryAndSplitsTheReply()
        {
            string request = null;
            using (var listener = Listen("/var/xdl/.ldapserver"))
            {
                var server = Task.Run(() =>
                {
                    using (var s = listener.Accept())
                    {
                        var buffer = new byte[1024];
                        // One Receive is taken as the whole request; the 1024-byte buffer is far
                        // larger than the query sent here.
                        request = Encoding.ASCII.GetString(buffer, 0, s.Receive(buffer));
                        // The reply has an empty field between the two values and a trailing
                        // separator. The expected result of two values means the proxy drops empty
                        // pieces when splitting on semicolons.
                        s.Send(Encoding.ASCII.GetBytes("host1$;;HOST/host1.example;"));
                    }
                });

                var values = new LdapProxy().Search("NONE", "(objectSid=S-1-5-21-1)", "servicePrincipalName");
                // Waiting after Search lets the server task finish writing request, and the
                // ten-second bound keeps a stuck server from hanging the test.
                server.Wait(TimeSpan.FromSeconds(10));

                Assert.Equal("NONE;(objectSid=S-1-5-21-1);servicePrincipalName", request);
                Assert.Equal(new[] { "host1$", "HOST/host1.example" }, values);
            }
        }

        [Fact]
        public void EventTraceClientAsksForEventsAndHandsOnEachReplyBody()
        {
            byte[] header = null;
            using (var listener = Listen("/var/xdl/.ctxetserver"))
            {
                var server = Task.Run(() =>
                {
                    using (var s = listener.Accept())
                    {
                        header = new byte[IpcHeader.HEADER_SIZE];
                        // Exactly one header is read from the client; the asserts below expect a
                        // CollectEvent command with no body.
                        s.Receive(header);
                        // A reply frame: magic, total size, CollectEventReply, reserved; body: length-prefixed string.
                        var json = Encoding.UTF8.GetBytes("{\"EventName\":\"Launch\"}\0");
                        var frame = new MemoryStream();
                        frame.Write(Encoding.ASCII.GetBytes(IpcHeader.MAGIC + "\0"));
                        // The total counts the header, the two-byte body length and the body:
                        // HEADER_SIZE + 2 + 23. BitConverter writes in host byte order.
                        frame.Write(BitConverter.GetBytes((ushort)(IpcHeader.HEADER_SIZE + 2 + json.Length)));
                        frame.WriteByte((byte)IpcCommand.CollectEventReply);
                        frame.WriteByte(0);
                        frame.Write(BitConverter.GetBytes((ushort)json.Length));
                        frame.Write(json);
                        s.Send(frame.ToArray());
                    }
                });

                var client = new EtClient();
                client.Connect();
                string received = null;
                // The body is captured through the callback; the assertion after Stop relies on
                // Process having delivered it by then.
                client.Process(json => received = json);
                client.Stop();
                server.Wait(TimeSpan.FromSeconds(10));

                var sent = IpcHeader.FromBytes(header);
                Assert.Equal(IpcHeader.MAGIC, sent.Magic);
                Assert.Equal(IpcCommand.CollectEvent, sent.IpcCommand);
                Assert.Equal(0, sent.GetBodySize());
                Assert.Equal("{\"EventName\":\"Launch\"}", received);
            }
        }

        [Fact]
        public void MemoryUsageIsTheMemTotalOfProcMeminfoInMegabytes()
        {
            var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            // A line such as "MemTotal:   16384000 kB" splits into "MemTotal:", "16384000" and
            // "kB". The second piece, divided by 1024 with integer division, gives 16000, which
            // GetTotalMemoryInMb must match.
            ulong kilobytes = ulong.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
            Assert.Equal(kilobytes / 1024, new MemoryUsage().GetTotalMemoryInMb());
        }

        [Fact]
        public void ShortcutsListTheApplicationEntriesOfTheDataDirsButNotHiddenOnes()
        {
            // A fresh directory per run serves as XDG_DATA_HOME; the scan may also list system
            // entries, so the asserts pick entries by display name.
            string home = Path.Combine(Path.GetTempPath(), "obrotro-apps-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "applications"));
            File.WriteAllText(Path.Combine(home, "applications", "obrotro-calc.desktop"),
                "[Desktop Entry]\nType=Application\nName=ObrotroCalc\nComment=Adds numbers\nExec=/usr/bin/obrotro-calc --fast\nPath=/tmp\n");
            // NoDisplay=true marks an entry the enumerator must leave out.
            File.WriteAllText(Path.Combine(home, "applications", "obrotro-hidden.desktop"),
                "[Desktop Entry]\nType=Application\nName=ObrotroHidden\nExec=/usr/bin/obrotro-hidden\nNoDisplay=true\n");
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
                var shortcuts = new LinuxShortcutEnumerator().Execute();

                var calc = Assert.Single(shortcuts, s => s.DisplayName == "ObrotroCalc");
                Assert.Equal("Adds numbers", calc.Description);
                // The Exec value must come back split into the executable and the remaining
                // arguments.
                Assert.Equal("/usr/bin/obrotro-calc", calc.CommandLineExecutable);
                Assert.Equal("--fast", calc.CommandLineArguments);
                Assert.DoesNotContain(shortcuts, s => s.DisplayName == "ObrotroHidden");
            }
            finally
            {
                // Setting null removes the variable when it was unset before, so later tests see
                // the original environment.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
                Directory.Delete(home, true);
            }
        }

        /// <summary>
        /// The second case puts a comment with non-ASCII text ahead of the section header.
        /// File.WriteAllText writes UTF-8 without a byte-order mark, and the name must still read
        /// back intact.
        /// </summary>
        [Theory]
        [InlineData("[Desktop Entry]\nName=Éditeur\nExec=/usr/bin/editeur\n")]
        [InlineData("# Entrée localisée\n[Desktop Entry]\nName=Éditeur\nExec=/usr/bin/editeur\n")]
        public void DesktopEntryKeepsUtf8NamesAndGivesTheDefaultForAMissingKey(string content)
        {
            string file = Path.Combine(Path.GetTempPath(), "obrotro-entry-" + Guid.NewGuid().ToString("N") + ".desktop");
            File.WriteAllText(file, content);
            try
            {
                var ini = new CtxIniConfigurationUtil(file);
                ini.SetConfSection("Desktop Entry");
                Assert.Equal("Éditeur", ini.GetConfStringValueFromCurrentSection("Name", ""));
                // Path and Icon are absent from both inputs, so each lookup must return the
                // supplied default, once through the current section and once by naming the
                // section.
                Assert.Equal("", ini.GetConfStringValueFromCurrentSection("Path", ""));
                Assert.Equal("", ini.GetConfStringValue("Desktop Entry", "Icon", ""));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void RedHatReleaseEightPointFiveCountsAsEightOrAbove()
        {
            string script = Path.Combine(Path.GetTempPath(), "obrotro-osinfo-" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(script, "#!/bin/sh\necho \"Red Hat Enterprise Linux 8.5\"\n");
            // Owner read, write and execute (mode 0700) let the utility run the script.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            try
            {
                // The script path is a static override; resetting it to null in finally undoes it
                // for later tests.
                PubAppUtils.SetOsInfoScript(script);
                // The script prints a release string ending in 8.5, which must count as version 8
                // or above.
                Assert.True(PubAppUtils.IsRHEL8orAbove());
            }
            finally
            {
                PubAppUtils.SetOsInfoScript(null);
                File.Delete(script);
            }
        }

        [Fact]
        public void ProtectedDataComesBackOnlyWithTheSameEntropy()
        {
            var protector = new DataProtector();
            byte[] secret = Encoding.Unicode.GetBytes("p@ssw0rd");
            // Protect clears the arrays it is given, so each call gets its own copies.
            byte[] cipher = protector.Protect((byte[])secret.Clone(), Encoding.UTF8.GetBytes("entropy-1"), DataProtectionScope.LocalMachine);

            Assert.NotEqual(secret, cipher);
            Assert.Equal(secret, protector.Unprotect(cipher, Encoding.UTF8.GetBytes("entropy-1"), DataProtectionScope.LocalMachine));
            byte[] other = null;
            // With the wrong entropy, Unprotect may throw or return other bytes; either way other
            // is not the secret, and it stays null when the exception is caught.
            try { other = protector.Unprotect(cipher, Encoding.UTF8.GetBytes("entropy-2"), DataProtectionScope.LocalMachine); }
            catch (CryptographicException) { }
            Assert.NotEqual(secret, other);
        }
    }
}
