// Stand-in for the SMTP server the program mails through (smtp.1and1.com): takes mail on 127.0.0.1 and keeps each message as a .eml file.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpStandIn
{
    public class SmtpServer : IDisposable
    {
        readonly TcpListener listener;
        readonly string folder;
        int count;

        public SmtpServer(int port, string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 127.0.0.1 SMTP stand-in");
                string from = "", line;
                var to = new StringBuilder();
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                    if (verb == "EHLO") { writer.WriteLine("250-127.0.0.1"); writer.WriteLine("250 8BITMIME"); }
                    else if (verb == "HELO") writer.WriteLine("250 127.0.0.1");
                    else if (verb == "MAIL") { from = line.Substring(line.IndexOf(':') + 1).Trim(); to.Clear(); writer.WriteLine("250 OK"); }
                    else if (verb == "RCPT") { to.Append(line.Substring(line.IndexOf(':') + 1).Trim()).Append(' '); writer.WriteLine("250 OK"); }
                    else if (verb == "DATA")
                    {
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        var data = new StringBuilder();
                        data.Append("X-Envelope-From: ").Append(from).Append("\r\n");
                        data.Append("X-Envelope-To: ").Append(to.ToString().Trim()).Append("\r\n");
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                        }
                        string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Interlocked.Increment(ref count) + ".eml";
                        File.WriteAllText(Path.Combine(folder, name), data.ToString(), Encoding.ASCII);
                        writer.WriteLine("250 OK queued as " + name);
                    }
                    else if (verb == "RSET") { from = ""; to.Clear(); writer.WriteLine("250 OK"); }
                    else if (verb == "NOOP") writer.WriteLine("250 OK");
                    else if (verb == "QUIT") { writer.WriteLine("221 Bye"); break; }
                    else writer.WriteLine("502 Command not implemented");
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: SmtpStandIn.exe <folder for .eml files> [port, default 2525]");
                return;
            }
            var server = new SmtpServer(args.Length > 1 ? int.Parse(args[1]) : 2525, args[0]);
            Console.WriteLine("SMTP stand-in on 127.0.0.1:" + server.Port + ", messages in " + Path.GetFullPath(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
