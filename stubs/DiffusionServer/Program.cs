// Stand-in for the message server, for tests and the example.
// Program.cs: the command line. It reads the settings from the arguments, starts the server on
// loopback and runs until Ctrl+C or a "stop" line on standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DiffusionServerStandIn
{
    public static class Program
    {
        private const string Usage =
@"Stand-in for the message server (tests and the example). Listens on 127.0.0.1 only.
Each port takes the binary, HTTP duplex and WebSocket handshakes; the TLS ports use TLS first.

  --dpt PORT            plain port (default 8080)      --dpts PORT   TLS port (default 8081)
  --http PORT           plain port (default 8082)      --https PORT  TLS port (default 8083)
  --ws PORT             plain port (default 8084)      --wss PORT    TLS port (default 8085)
                        0 picks a free port, -1 turns the port off
  --user NAME:PASSWORD  a user allowed to connect (repeatable; none = anyone may connect)
  --ping-interval MS    send server pings (25) to clients every MS milliseconds (default 0 = off)
  --fragment-size N     send topic message bodies longer than N bytes in fragments (default 0 = off)
  --no-aliases          never give topic aliases (default: aliases on TCP, TLS TCP, HTTP)
  --settle MS           pause after the handshake reply (default 50)
  --service NAME[:T1,T2]  a service topic answering request types T1,T2 (all types if none given)
  --paged NAME:FILE[:PR]  a paged topic with the lines of FILE (PS string lines; PR records, fields split at ',')
  --notify NAME         a topic-notify topic
  --cert FILE.pfx       certificate for the TLS ports (default: the built-in self-signed one)
  --cert-password PW    its password (default standin)
  --quiet               no log
";

        public static int Main(string[] args)
        {
            StandInSettings settings;
            try
            {
                settings = ParseArguments(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.Write(Usage);
                return 2;
            }
            if (settings == null)
            {
                Console.Write(Usage);
                return 0;
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim() == "stop" || line.Trim() == "quit")
                    {
                        stop.Set();
                        return;
                    }
                }
            }) { IsBackground = true }.Start();

            var server = new StandInServer(settings);
            server.Start();
            Console.WriteLine("Stand-in server running; Ctrl+C or 'stop' to end.");
            stop.WaitOne();
            server.Stop();
            return 0;
        }

        /// <summary>The settings from the command line; null when help was asked for.</summary>
        public static StandInSettings ParseArguments(string[] args)
        {
            var settings = new StandInSettings();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                Func<string> value = () =>
                {
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException("Missing value after " + name);
                    }
                    return args[++i];
                };
                switch (name)
                {
                    case "--help": case "-h": return null;
                    case "--dpt": settings.DptPort = int.Parse(value()); break;
                    case "--dpts": settings.DptsPort = int.Parse(value()); break;
                    case "--http": settings.HttpPort = int.Parse(value()); break;
                    case "--https": settings.HttpsPort = int.Parse(value()); break;
                    case "--ws": settings.WsPort = int.Parse(value()); break;
                    case "--wss": settings.WssPort = int.Parse(value()); break;
                    case "--ping-interval": settings.PingIntervalMs = int.Parse(value()); break;
                    case "--fragment-size": settings.FragmentSize = int.Parse(value()); break;
                    case "--settle": settings.HandshakeSettleMs = int.Parse(value()); break;
                    case "--no-aliases": settings.UseAliases = false; break;
                    case "--quiet": settings.Log = null; break;
                    case "--cert": settings.CertificateFile = value(); break;
                    case "--cert-password": settings.CertificatePassword = value(); break;
                    case "--notify": settings.NotifyTopics.Add(value()); break;
                    case "--user":
                        string[] user = Split(value(), name);
                        settings.Users[user[0]] = user[1];
                        break;
                    case "--service":
                        string service = value();
                        int colon = service.IndexOf(':');
                        settings.ServiceTopics.Add(new ServiceTopicSettings
                        {
                            Name = colon < 0 ? service : service.Substring(0, colon),
                            RequestTypes = colon < 0 ? new List<string>()
                                : service.Substring(colon + 1).Split(',').Where(t => t.Length > 0).ToList(),
                        });
                        break;
                    case "--paged":
                        string[] paged = Split(value(), name);
                        bool records = paged[1].EndsWith(":PR");
                        string file = paged[1].EndsWith(":PR") || paged[1].EndsWith(":PS")
                            ? paged[1].Substring(0, paged[1].Length - 3) : paged[1];
                        settings.PagedTopics.Add(new PagedTopicSettings { Name = paged[0], File = file, Records = records });
                        break;
                    default:
                        throw new ArgumentException("Unknown argument " + name);
                }
            }
            return settings;
        }

        private static string[] Split(string text, string option)
        {
            int colon = text.IndexOf(':');
            if (colon <= 0)
            {
                throw new ArgumentException(option + " needs NAME:VALUE, got " + text);
            }
            return new[] { text.Substring(0, colon), text.Substring(colon + 1) };
        }
    }
}
