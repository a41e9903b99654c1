using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Updater
{
    /// <summary>
    /// RenvavikUpdater.exe "&lt;Renvavik.exe&gt;" "&lt;RenvavikUpdate.gz&gt;" startup|show, started by
    /// SoftwareUpdater.launchUpdater right before the program ends itself: puts the update (the new
    /// Renvavik.exe, gzip-compressed) in the program's place once its file can be replaced, and starts
    /// the program with the last argument. A download that isn't a valid gzip leaves the program as it is.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            byte[] program = new byte[0];
            try
            {
                using (var gz = new GZipStream(File.OpenRead(args[1]), CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                {
                    gz.CopyTo(ms);
                    program = ms.ToArray();
                }
            }
            catch (Exception)
            {
                // not a gzip (InvalidDataException on .NET, IOException under Mono)
            }

            // On Windows the file of a running program can't be written: wait until the program has ended.
            while (program.Length > 0)
            {
                try
                {
                    File.WriteAllBytes(args[0], program);
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(200);
                }
            }

            Process.Start(new ProcessStartInfo(args[0], args[2]) { UseShellExecute = false });
        }
    }
}
