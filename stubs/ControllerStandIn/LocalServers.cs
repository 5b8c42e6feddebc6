// Stand-ins for the VDA's local servers, written from the agent's clients:
//  - /var/xdl/.ldapserver   (014 Pal/LdapSearch/LdapProxy.cs): "baseDN;filter;attr" in, the attribute's
//    values joined by ';' out, searched in the directory file <state>/directory.ldif;
//  - /var/xdl/.policyserver (002 Pal/PolicyTrigger/PolicyTrigger.cs): evaluation requests;
//  - /var/xdl/.ctxetserver  (002 CasEvents/EtClient.cs): CTXET_IPC_V1 frames; sends every event queued
//    in <state>/events (by "cas-event") to the listener that asked with CollectEvent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Obrotro.Stubs
{
    /// <summary>
    /// Each server binds its socket through Net.Listen and serves each connection on its own
    /// thread. The LDAP handler rereads the directory file on each query, so edits apply at once.
    /// The policy handler answers one status byte unless the target is -1. The event handler checks
    /// the events folder every half second, deletes each file after reading it, and returns once
    /// the peer has closed.
    /// </summary>
    public static class LocalServers
    {
        // ---------------------------------------------------------------- LDAP
        public static void Ldap(Options o)
        {
            string directory = o.Get("directory", Path.Combine(o.State, "directory.ldif"));
            Net.Listen(o.Get("ldap-socket", "/var/xdl/.ldapserver"), s =>
            {
                var buffer = new byte[64 * 1024];
                string query = Encoding.ASCII.GetString(buffer, 0, s.Receive(buffer));
                string[] parts = query.Split(';');
                if (parts.Length != 3)
                {
                    Net.Record($"ldap bad-request '{query}'");
                    return;
                }
                var values = Search(ReadDirectory(directory), parts[0], parts[1], parts[2]);
                Net.Record($"ldap base={parts[0]} filter={parts[1]} attr={parts[2]} -> {values.Count} value(s)");
                s.Send(Encoding.ASCII.GetBytes(string.Join(";", values)));
            });
        }

        /// <summary>LDIF-like: entries separated by blank lines, "name: value" lines, the first being "dn".</summary>
        private static List<List<KeyValuePair<string, string>>> ReadDirectory(string file)
        {
            var entries = new List<List<KeyValuePair<string, string>>>();
            var current = new List<KeyValuePair<string, string>>();
            foreach (string line in File.Exists(file) ? File.ReadAllLines(file).Append("") : new[] { "" })
            {
                int colon = line.IndexOf(':');
                if (line.Trim().Length == 0)
                {
                    if (current.Count > 0) entries.Add(current);
                    current = new List<KeyValuePair<string, string>>();
                }
                else if (!line.StartsWith("#") && colon > 0)
                {
                    // Unlike RFC 2849 LDIF, a "name:: base64" value is kept as ": base64" and not
                    // decoded, and a folded continuation line is not joined to the line above.
                    current.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
                }
            }
            return entries;
        }

        /// <summary>A base that is not a DN ("NONE", "computerSid") searches the whole directory.</summary>
        public static List<string> Search(List<List<KeyValuePair<string, string>>> entries, string baseDN, string filter, string attr)
        {
            return entries
                .Where(e => !baseDN.Contains('=') || Values(e, "dn").Any(dn => dn.EndsWith(baseDN, StringComparison.OrdinalIgnoreCase)))
                .Where(e => { int pos = 0; return Matches(e, filter.Trim(), ref pos); })
                .SelectMany(e => Values(e, attr))
                .ToList();
        }

        private static IEnumerable<string> Values(List<KeyValuePair<string, string>> entry, string attr) =>
            entry.Where(kv => kv.Key.Equals(attr, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value);

        /// <summary>RFC 4515 subset: (&amp;...), (|...), (!...), (attr=value) with * wildcards and \XX escapes.</summary>
        private static bool Matches(List<KeyValuePair<string, string>> entry, string f, ref int pos)
        {
            if (pos >= f.Length || f[pos] != '(') throw new FormatException("bad filter " + f);
            pos++;
            bool result;
            char op = f[pos];
            if (op == '&' || op == '|' || op == '!')
            {
                pos++;
                var results = new List<bool>();
                while (f[pos] == '(') results.Add(Matches(entry, f, ref pos));
                result = op == '&' ? results.All(r => r) : op == '|' ? results.Any(r => r) : !results[0];
            }
            else
            {
                int end = f.IndexOf(')', pos);
                string item = f.Substring(pos, end - pos);
                pos = end;
                // Unlike RFC 4515, ">=", "<=" and "~=" are not operators here: "(age>=5)" looks
                // for an attribute named "age>" equal to 5.
                int eq = item.IndexOf('=');
                string attr = item.Substring(0, eq), pattern = item.Substring(eq + 1);
                var regex = "^" + string.Join(".*", pattern.Split('*').Select(p => System.Text.RegularExpressions.Regex.Escape(Unescape(p)))) + "$";
                result = Values(entry, attr).Any(v => System.Text.RegularExpressions.Regex.IsMatch(v, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
            }
            pos++; // ')'
            return result;
        }

        /// <summary>
        /// Each \XX becomes one char of that code, so a non-ASCII character that RFC 4515 writes as
        /// several UTF-8 escapes matches nothing.
        /// </summary>
        private static string Unescape(string s) =>
            System.Text.RegularExpressions.Regex.Replace(s, @"\\([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

        // ---------------------------------------------------------------- policy
        private const string PolicyPrefix = "obrotro_policy_service_security_check_string:";

        /// <summary>":-1" asks for machine policy (no reply); ":&lt;session id&gt;" for that session's user policy (reply 0).</summary>
        public static void Policy(Options o)
        {
            Net.Listen(o.Get("policy-socket", "/var/xdl/.policyserver"), s =>
            {
                var buffer = new byte[1024];
                string request = Encoding.ASCII.GetString(buffer, 0, s.Receive(buffer));
                bool valid = request.StartsWith(PolicyPrefix, StringComparison.Ordinal) && int.TryParse(request.Substring(PolicyPrefix.Length), out _);
                string target = valid ? request.Substring(PolicyPrefix.Length) : "";
                Net.Record(valid ? $"policy evaluate {(target == "-1" ? "machine" : "session=" + target)}" : $"policy rejected '{request}'");
                if (target != "-1")
                    s.Send(new[] { (byte)(valid ? 0 : 1) });
            });
        }

        // ---------------------------------------------------------------- event trace (CTXET_IPC_V1)
        // IpcCommand values as the agent's CasEvents/IpcCommand enum numbers them.
        private const byte CollectEvent = 1, CollectEventReply = 2;
        private const string Magic = "CTXET_IPC_V1";
        private const int HeaderSize = 17;

        public static void Ctxet(Options o)
        {
            string spool = Path.Combine(o.State, "events");
            Net.Listen(o.Get("ctxet-socket", "/var/xdl/.ctxetserver"), s =>
            {
                byte[] header = Net.ReadExactly(s, HeaderSize);
                string magic = Encoding.ASCII.GetString(header, 0, Magic.Length);
                if (magic != Magic || header[Magic.Length] != 0 || header[15] != CollectEvent)
                {
                    Net.Record($"ctxet bad header magic='{magic}' command={header[15]}");
                    return;
                }
                Net.ReadExactly(s, BitConverter.ToUInt16(header, 13) - HeaderSize);
                Net.Record("ctxet listener collecting events");
                // Sends each queued event once, oldest first, until the listener goes away.
                while (true)
                {
                    Directory.CreateDirectory(spool);
                    foreach (string file in Directory.GetFiles(spool, "*.json").OrderBy(f => f))
                    {
                        string json;
                        try { json = File.ReadAllText(file); File.Delete(file); }
                        catch (FileNotFoundException) { continue; } // another listener took it
                        s.Send(Frame(json));
                        Net.Record($"ctxet sent {Path.GetFileName(file)} {json}");
                    }
                    if (s.Poll(500_000, SelectMode.SelectRead) && s.Available == 0)
                        return;
                }
            });
        }

        /// <summary>Header (magic, NUL, u16 total size, command, reserved) and body (u16 length, UTF-8, NUL) in one write.</summary>
        private static byte[] Frame(string json)
        {
            byte[] text = Encoding.UTF8.GetBytes(json);
            var frame = new List<byte>(Encoding.ASCII.GetBytes(Magic)) { 0 };
            frame.AddRange(BitConverter.GetBytes((ushort)(HeaderSize + 2 + text.Length + 1)));
            frame.Add(CollectEventReply);
            frame.Add(0);
            frame.AddRange(BitConverter.GetBytes((ushort)(text.Length + 1)));
            frame.AddRange(text);
            frame.Add(0);
            return frame.ToArray();
        }

        /// <summary>"cas-event JSON": checks the event is a flat JSON object and queues it for the ctxet server.</summary>
        public static int SpoolEvent(Options o)
        {
            string json = string.Join(" ", o.Positional);
            System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            string spool = Path.Combine(o.State, "events");
            Directory.CreateDirectory(spool);
            string file = Path.Combine(spool, $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}.json");
            File.WriteAllText(file + ".tmp", json);
            File.Move(file + ".tmp", file);
            Console.WriteLine(file);
            return 0;
        }
    }
}
