using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Talremex.Database;

namespace Talremex.Tools
{
    /// <summary>
    /// Downloads the messages of a user's mailbox over POP3 (SSL) into the user's local folder
    /// "emails", one .eml file per message, named by the message's unique id so a message is
    /// downloaded once.
    /// </summary>
    public static class EmailInbox
    {
        /// <summary>
        /// emailbox is the mailbox as a URI: pop3s://user:password@host[:port] (port 995 by
        /// default). With deleteFromServer the downloaded messages are removed from the server.
        /// Returns the number of messages downloaded.
        /// </summary>
        public static int downloadUserEmail(FFUser.signInInfo sii, string emailbox, bool deleteFromServer)
        {
            Uri box = new Uri(emailbox);
            string[] userInfo = box.UserInfo.Split(new char[] { ':' }, 2);
            string user = Uri.UnescapeDataString(userInfo[0]);
            string pass = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : "";
            int port = box.IsDefaultPort || box.Port < 0 ? 995 : box.Port;

            DirectoryInfo dir = new DirectoryInfo(Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "emails"));
            if (!dir.Exists)
                dir.Create();

            int downloaded = 0;
            using (TcpClient client = new TcpClient(box.Host, port))
            using (SslStream ssl = new SslStream(client.GetStream()))
            {
                ssl.AuthenticateAsClient(box.Host);
                StreamReader reader = new StreamReader(ssl, Encoding.GetEncoding(28591));
                StreamWriter writer = new StreamWriter(ssl, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };

                readStatus(reader);
                command(reader, writer, "USER " + user);
                command(reader, writer, "PASS " + pass);

                command(reader, writer, "UIDL");
                var ids = new System.Collections.Generic.List<string[]>();
                foreach (string line in readMultiline(reader))
                {
                    string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                        ids.Add(parts);
                }

                foreach (string[] id in ids)
                {
                    string file = Path.Combine(dir.FullName, FFUser.encodeFileName(id[1]) + ".eml");
                    if (!File.Exists(file))
                    {
                        command(reader, writer, "RETR " + id[0]);
                        File.WriteAllLines(file, readMultiline(reader), Encoding.GetEncoding(28591));
                        downloaded++;
                    }
                    if (deleteFromServer)
                        command(reader, writer, "DELE " + id[0]);
                }

                command(reader, writer, "QUIT");
            }
            return downloaded;
        }

        private static string command(StreamReader reader, StreamWriter writer, string cmd)
        {
            writer.WriteLine(cmd);
            return readStatus(reader);
        }

        /// <summary>
        /// Reads one status line and throws on "-ERR".
        /// </summary>
        private static string readStatus(StreamReader reader)
        {
            string line = reader.ReadLine();
            if (line == null || !line.StartsWith("+OK"))
                throw new IOException("POP3: " + line);
            return line;
        }

        /// <summary>
        /// Reads the lines of a multi-line answer up to the closing ".", undoing dot-stuffing.
        /// </summary>
        private static System.Collections.Generic.List<string> readMultiline(StreamReader reader)
        {
            var lines = new System.Collections.Generic.List<string>();
            string line;
            while ((line = reader.ReadLine()) != null && line != ".")
                lines.Add(line.StartsWith("..") ? line.Substring(1) : line);
            return lines;
        }
    }
}
