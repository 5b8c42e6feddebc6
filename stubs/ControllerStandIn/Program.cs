// Stand-in for the hosts the agent talks to over Unix sockets on a real VDA: the controller's local
// relay (/var/xdl/.cbpcontroller, and the worker calls it sends to /var/xdl/.cbpworker) or, in
// websocket mode, its cloud gateway (Gateway.cs), the local
// LDAP, policy and event-trace servers, and a client for the control socket of the libisacs.so
// stand-in. Written from the agent's own client code; not the product's programs. See stubs/README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Obrotro.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var o = new Options(args);
            Net.LogFile = o.Get("log", null);
            try
            {
                switch (o.Command)
                {
                    case "serve": Controller.Serve(o); return 0;
                    case "gateway": Gateway.Serve(o); return 0;
                    case "keypair": return Gateway.KeyPair(o);
                    case "ldap": LocalServers.Ldap(o); return 0;
                    case "policy": LocalServers.Policy(o); return 0;
                    case "ctxet": LocalServers.Ctxet(o); return 0;
                    case "serve-all":
                        foreach (Action<Options> server in new Action<Options>[] { LocalServers.Ldap, LocalServers.Policy, LocalServers.Ctxet })
                            new Thread(() => server(o)) { IsBackground = true }.Start();
                        Controller.Serve(o);
                        return 0;
                    case "send": return WorkerSender.Send(o);
                    case "cas-event": return LocalServers.SpoolEvent(o);
                    case "isac": return IsacControl(o);
                }
            }
            catch (Exception e) when (e is SocketException || e is IOException || e is ArgumentException || e is FormatException
                                       || e is Google.Protobuf.InvalidProtocolBufferException || e is Google.Protobuf.InvalidJsonException || e is System.Text.Json.JsonException)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 2;
            }
            Console.Error.WriteLine(
@"usage: ControllerStandIn <command> [options]
  serve [--refuse M1,M2|all] [--refuse-register] [--log FILE] [--state DIR] [--heartbeat MS]
        controller relay on /var/xdl/.cbpcontroller; also refuses the methods listed in <socket>.refuse
  gateway [serve options] [--host NAME] [--port N] [--public-key FILE]
        the cloud gateway: wss://NAME:N/Obrotro/XaXdProxy/ (TLS by stunnel4 with <state>/gateway/cert.pem),
        checks the CCAuth signature against FILE (default <state>/gateway/public.key)
  keypair FILE                                         a key pair: public half to FILE, private half to stdout
  ldap | policy | ctxet [--log FILE] [--state DIR]      one local server
  serve-all [serve options]                            the controller and the three local servers
  send <Interface>.<Method> [JSON request] [--user U --domain D --password P --app NAME]
        one worker call to /var/xdl/.cbpworker; prints the decoded reply as JSON
  cas-event <JSON>                                     queue an event for the ctxet server
  isac <command...>                                    one line to the libisacs.so stand-in's control socket");
            return 1;
        }

        /// <summary>Sends one text line to the libisacs.so stand-in and prints its one reply.</summary>
        private static int IsacControl(Options o)
        {
            using var s = Net.Connect(o.Get("socket", "/var/xdl/.isacs-control"));
            s.Send(System.Text.Encoding.UTF8.GetBytes(string.Join(" ", o.Positional) + "\n"));
            var reply = new StreamReader(new NetworkStream(s)).ReadToEnd();
            Console.Write(reply);
            return reply.StartsWith("error", StringComparison.Ordinal) ? 1 : 0;
        }
    }

    /// <summary>args[0] is the command; "--name value" or "--flag" options; the rest positional.</summary>
    public class Options
    {
        private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();
        public readonly List<string> Positional = new List<string>();
        public readonly string Command;

        public Options(string[] args)
        {
            Command = args.Length > 0 ? args[0] : "";
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("--", StringComparison.Ordinal))
                {
                    bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal);
                    m_Values[args[i].Substring(2)] = hasValue ? args[++i] : "true";
                }
                else
                {
                    Positional.Add(args[i]);
                }
            }
        }

        public string Get(string name, string fallback) => m_Values.TryGetValue(name, out var v) ? v : fallback;
        public bool Has(string name) => m_Values.ContainsKey(name);
        public string State => Get("state", "/var/xdl/stand-in");
    }

    /// <summary>Socket helpers and the call record shared by all servers.</summary>
    public static class Net
    {
        private static readonly object LogLock = new object();
        public static string LogFile;

        public static Socket Connect(string path)
        {
            var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            s.Connect(new UnixDomainSocketEndPoint(path));
            return s;
        }

        /// <summary>Binds path (removing a stale file) and handles each connection on its own thread.</summary>
        public static void Listen(string path, Action<Socket> handle)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Delete(path);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(16);
            Record("listening on " + path);
            while (true)
            {
                Socket s = listener.Accept();
                new Thread(() =>
                {
                    try { handle(s); }
                    catch (Exception e) { Record(path + " error: " + e.Message); }
                    finally { s.Close(); }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>Reads exactly n bytes; throws if the peer closes first.</summary>
        public static byte[] ReadExactly(Socket s, int n)
        {
            var buffer = new byte[n];
            int read = 0;
            while (read < n)
            {
                int r = s.Receive(buffer, read, n - read, SocketFlags.None);
                if (r <= 0) throw new IOException($"peer closed after {read} of {n} bytes");
                read += r;
            }
            return buffer;
        }

        /// <summary>The CBP framing: a 4-byte host-order length, then the payload (one write).</summary>
        public static void WriteFrame(Socket s, byte[] payload)
        {
            var frame = new byte[4 + payload.Length];
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
            payload.CopyTo(frame, 4);
            s.Send(frame);
        }

        public static byte[] ReadFrame(Socket s) => ReadExactly(s, BitConverter.ToInt32(ReadExactly(s, 4), 0));

        /// <summary>One line per call, to stdout and to --log FILE.</summary>
        public static void Record(string line)
        {
            line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + " " + line;
            lock (LogLock)
            {
                Console.WriteLine(line);
                if (LogFile != null) File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
