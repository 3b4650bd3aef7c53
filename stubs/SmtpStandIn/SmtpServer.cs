// Stands in for the mail (SMTP) server the notifications are sent to. It listens on 127.0.0.1 and
// keeps each message it receives as an .eml file in a folder (the envelope sender and recipients
// go into X-Envelope headers at the top). Start: SmtpStandIn.exe [port] [folder].
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpStandIn
{
    public sealed class SmtpServer : IDisposable
    {
        private readonly TcpListener mListener;
        private readonly string mDir;
        private readonly Thread mThread;
        private volatile bool mStop;
        private int mCount;

        /// <summary>Starts listening on 127.0.0.1 at the port (0 picks a free one).</summary>
        public SmtpServer(int port, string folder)
        {
            mDir = folder;
            Directory.CreateDirectory(folder);
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            mThread = new Thread(Run) { IsBackground = true, Name = "SMTP" };
            mThread.Start();
        }

        public int Port { get; }

        /// <summary>Raised with the file of each message received.</summary>
        public event Action<string> MessageReceived;

        private void Run()
        {
            while (!mStop)
            {
                TcpClient client;
                try { client = mListener.AcceptTcpClient(); }
                catch (SocketException) { break; }
                catch (ObjectDisposedException) { break; }
                var t = new Thread(() => Serve(client)) { IsBackground = true };
                t.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                stream.ReadTimeout = 30000;
                var reader = new StreamReader(stream, Encoding.UTF8);
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 localhost SMTP ready");
                string from = null;
                var to = new List<string>();
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var cmd = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                        if (cmd == "EHLO")
                        {
                            writer.WriteLine("250-localhost");
                            writer.WriteLine("250-AUTH LOGIN PLAIN");
                            writer.WriteLine("250 OK");
                        }
                        else if (cmd == "HELO") writer.WriteLine("250 localhost");
                        else if (cmd == "AUTH")
                        {
                            var parts = line.Split(' ');
                            if (parts.Length >= 2 && parts[1].Equals("LOGIN", StringComparison.OrdinalIgnoreCase))
                            {
                                // user and password prompts (base64 "Username:" / "Password:")
                                if (parts.Length < 3)
                                {
                                    writer.WriteLine("334 VXNlcm5hbWU6");
                                    reader.ReadLine();
                                }
                                writer.WriteLine("334 UGFzc3dvcmQ6");
                                reader.ReadLine();
                            }
                            else if (parts.Length < 3)
                            {
                                writer.WriteLine("334 ");
                                reader.ReadLine();
                            }
                            writer.WriteLine("235 Authentication succeeded");
                        }
                        else if (cmd == "MAIL") { from = Address(line); to.Clear(); writer.WriteLine("250 OK"); }
                        else if (cmd == "RCPT") { to.Add(Address(line)); writer.WriteLine("250 OK"); }
                        else if (cmd == "DATA")
                        {
                            if (from == null || to.Count == 0) { writer.WriteLine("503 Bad sequence of commands"); continue; }
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            var sb = new StringBuilder();
                            sb.Append("X-Envelope-From: ").Append(from).Append("\r\n");
                            sb.Append("X-Envelope-To: ").Append(string.Join(", ", to)).Append("\r\n");
                            while ((line = reader.ReadLine()) != null && line != ".")
                                sb.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            var file = Path.Combine(mDir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref mCount)}.eml");
                            File.WriteAllText(file, sb.ToString());
                            writer.WriteLine("250 OK queued");
                            MessageReceived?.Invoke(file);
                            from = null;
                            to.Clear();
                        }
                        else if (cmd == "RSET") { from = null; to.Clear(); writer.WriteLine("250 OK"); }
                        else if (cmd == "NOOP") writer.WriteLine("250 OK");
                        else if (cmd == "QUIT") { writer.WriteLine("221 Bye"); break; }
                        else writer.WriteLine("502 Command not implemented");
                    }
                }
                catch (IOException) { }
            }
        }

        private static string Address(string line)
        {
            int a = line.IndexOf('<'), b = line.IndexOf('>');
            if (a >= 0 && b > a) return line.Substring(a + 1, b - a - 1);
            int c = line.IndexOf(':');
            return c >= 0 ? line.Substring(c + 1).Trim() : "";
        }

        public void Dispose()
        {
            mStop = true;
            mListener.Stop();
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 25;
            var dir = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "smtp-mail");
            using (var server = new SmtpServer(port, dir))
            {
                server.MessageReceived += f => Console.WriteLine("received " + f);
                Console.WriteLine($"SMTP on 127.0.0.1:{server.Port}, mail goes to {dir}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
