/*
 * Exercises the agent's registry store through IRegistryKey: each value kind, missing keys and
 * values, the current-user hive, case-insensitive names, read-only handles and tree deletes, and
 * the content present before the agent runs. xUnit builds a new instance for each test, so each
 * test gets its own randomly named key under Software, which Dispose deletes as a tree.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Xunit;

namespace Obrotro.Tests
{
    /// <summary>
    /// The agent's registry store on the local PostgreSQL (stubs/setup-db.sh), through
    /// Registry/RegistryKey/PgSql. Each test works below its own key, removed afterwards.
    /// </summary>
    public class RegistryTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so the name is a single path segment.
        /// </summary>
        private readonly string m_Name = "ObrotroTests" + Guid.NewGuid().ToString("N");
        private string m_Path => @"Software\" + m_Name;
        private readonly IRegistryKey m_LocalMachine = new RegistryFactory().NewInstance().LocalMachine;

        public void Dispose()
        {
            using (var software = m_LocalMachine.OpenSubkey("Software", true))
            {
                software.DeleteSubkeyTree(m_Name);
            }
        }

        [Fact]
        public void ValuesOfEachKindAreWrittenReadListedAndDeleted()
        {
            using (var key = m_LocalMachine.CreateSubkey(m_Path))
            {
                // An int, a string, a string array and a byte array are written, and each is
                // expected back with the same .NET type.
                key.SetValue("Dword", 42);
                key.SetValue("Sz", "localhost");
                key.SetValue("MultiSz", new[] { "a", "bc" });
                key.SetValue("Binary", new byte[] { 0, 1, 255 });
            }

            using (var key = m_LocalMachine.OpenSubkey(m_Path, true))
            {
                Assert.Equal(42, key.GetValue("Dword"));
                Assert.Equal("localhost", key.GetValue("Sz"));
                Assert.Equal(new[] { "a", "bc" }, key.GetValue("MultiSz"));
                Assert.Equal(new byte[] { 0, 1, 255 }, key.GetValue("Binary"));
                // A string array is stored with kind MultiString.
                Assert.Equal(RegistryValueKind.MultiString, key.GetValueKind("MultiSz"));
                Assert.Equal(new[] { "Binary", "Dword", "MultiSz", "Sz" }, key.GetValueNames().OrderBy(n => n));

                key.SetValue("Dword", 43);
                Assert.Equal(43, key.GetValue("Dword"));

                // Once every name is deleted no values remain, and reading a missing value returns
                // the caller's default.
                foreach (var name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
                Assert.Empty(key.GetValueNames());
                Assert.Equal("default", key.GetValue("Sz", "default"));
            }
        }

        [Fact]
        public void MissingKeyOpensAsNullAndMissingValueGivesTheDefault()
        {
            // A missing key opens as null rather than being created.
            Assert.Null(m_LocalMachine.OpenSubkey(m_Path + @"\Missing"));
            // Through the registry-wide GetValue with an "HKLM/" path, a missing key gives null
            // even though a default is passed.
            Assert.Null(new RegistryFactory().NewInstance().GetValue("HKLM/" + m_Path + @"\Missing", "Value", "default"));
            using (var key = m_LocalMachine.CreateSubkey(m_Path))
            {
                Assert.Null(key.GetValue("Missing"));
                // A missing value in an existing key gives null and kind Unknown.
                Assert.Equal(RegistryValueKind.Unknown, key.GetValueKind("Missing"));
            }
        }

        [Fact]
        public void CurrentUserKeysAreWrittenAndReadLikeLocalMachineOnes()
        {
            var registry = new RegistryFactory().NewInstance();
            try
            {
                using (var key = registry.CurrentUser.CreateSubkey(m_Name))
                {
                    key.SetValue("Sz", "user");
                }
                // The value is found again by an "HKCU/" path, while LocalMachine has no key of
                // that name.
                Assert.Equal("user", registry.GetValue("HKCU/" + m_Name, "Sz", null));
                Assert.Null(m_LocalMachine.OpenSubkey(m_Name));
            }
            finally
            {
                registry.CurrentUser.DeleteSubkeyTree(m_Name);
            }
        }

        [Fact]
        public void NameInOtherCaseFindsTheSameKeyValueAndSubkeys()
        {
            using (var key = m_LocalMachine.CreateSubkey(m_Path + @"\Plugins\MixedCase"))
            {
                key.SetValue("AssemblyName", "Obrotro.Monitor.dll");
            }

            // The path is upper-cased here, yet subkey names come back as written, and lookups of
            // keys and values ignore case.
            using (var key = m_LocalMachine.OpenSubkey(m_Path.ToUpperInvariant() + @"\PLUGINS"))
            {
                Assert.Equal(new[] { "MixedCase" }, key.GetSubkeyNames());
                using (var sub = key.OpenSubkey("mixedcase"))
                {
                    Assert.Equal("Obrotro.Monitor.dll", sub.GetValue("assemblyname"));
                }
            }
        }

        [Fact]
        public void ReadOnlyKeyRefusesWritesAndKeyWithSubkeysIsOnlyDeletedAsTree()
        {
            m_LocalMachine.CreateSubkey(m_Path + @"\Parent\Child").Close();

            using (var key = m_LocalMachine.OpenSubkey(m_Path))
            {
                // Without the writable flag, OpenSubkey returns a key that throws on SetValue.
                Assert.Throws<InvalidOperationException>(() => key.SetValue("Value", 1));
            }

            using (var key = m_LocalMachine.OpenSubkey(m_Path, true))
            {
                // DeleteSubkey refuses a key that has children and leaves it in place.
                Assert.Throws<InvalidOperationException>(() => key.DeleteSubkey("Parent"));
                Assert.Equal(new[] { "Parent" }, key.GetSubkeyNames());

                // The tree delete removes Parent together with Child.
                key.DeleteSubkeyTree("Parent");
                Assert.Empty(key.GetSubkeyNames());
                Assert.Null(m_LocalMachine.OpenSubkey(m_Path + @"\Parent\Child"));
            }
        }

        [Fact]
        public void DeletingAKeyTreeWithAnUnderscoreLeavesTheSiblingItCouldMatch()
        {
            // AxB differs from A_B only at the underscore, which a SQL LIKE pattern treats as any
            // one character. Deleting the A_B tree must leave AxB and its child.
            m_LocalMachine.CreateSubkey(m_Path + @"\A_B\Child").Close();
            m_LocalMachine.CreateSubkey(m_Path + @"\AxB\Child").Close();

            using (var key = m_LocalMachine.OpenSubkey(m_Path, true))
            {
                key.DeleteSubkeyTree("A_B");
                Assert.Equal(new[] { "AxB" }, key.GetSubkeyNames());
                Assert.NotNull(m_LocalMachine.OpenSubkey(m_Path + @"\AxB\Child"));
            }
        }

        [Fact]
        public void FirstContentHoldsWhatTheAgentReadsAtStart()
        {
            // Opened read-only: these are values and keys that exist before any test writes.
            using (var vda = m_LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent"))
            {
                Assert.False(string.IsNullOrEmpty(vda.GetValue("ListOfDDCs") as string));
                // The port is stored as an integer, not as text.
                Assert.Equal(80, vda.GetValue("ControllerRegistrarPort"));
                Assert.NotNull(vda.OpenSubkey("State2"));
                Assert.NotNull(vda.OpenSubkey("Policy"));

                using (var plugins = vda.OpenSubkey("Plugins"))
                {
                    var names = plugins.GetSubkeyNames();
                    // Exactly four plug-in keys, each with a .dll assembly name, a class name, an
                    // active flag and two integer flags.
                    Assert.Equal(4, names.Length);
                    foreach (var name in names)
                    {
                        using (var plugin = plugins.OpenSubkey(name))
                        {
                            Assert.EndsWith(".dll", (string)plugin.GetValue("AssemblyName"));
                            Assert.NotNull(plugin.GetValue("ClassName") as string);
                            Assert.True(Convert.ToBoolean(plugin.GetValue("Active")));
                            Assert.IsType<int>(plugin.GetValue("NeedCommandQueues"));
                            Assert.IsType<int>(plugin.GetValue("ReceivesNotifications"));
                        }
                    }
                }
            }
        }
    }
}
