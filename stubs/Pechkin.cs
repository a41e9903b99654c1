// Stand-in for Pechkin / Pechkin.Synchronized (wkhtmltopdf HTML-to-PDF wrapper, not served here): only the members the code calls.
// No HTML renderer is rebuilt: Convert hands the HTML to Debian's wkhtmltopdf program (the renderer Pechkin wraps) and returns
// the PDF it writes; where that program is not installed or fails, Convert throws and callers (PDFTools.HTML2PDF) report the failure.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Pechkin
{
    public class GlobalConfig
    {
    }

    public class ObjectConfig
    {
        public bool CreateExternalLinks;
        public bool CreateInternalLinks;

        public void SetCreateExternalLinks(bool value)
        {
            CreateExternalLinks = value;
        }

        public void SetCreateInternalLinks(bool value)
        {
            CreateInternalLinks = value;
        }
    }

    public interface IPechkin
    {
        byte[] Convert(string html);
        byte[] Convert(ObjectConfig doc, string html);
    }
}

namespace Pechkin.Synchronized
{
    public class SynchronizedPechkin : IPechkin
    {
        private readonly GlobalConfig config;

        public SynchronizedPechkin(GlobalConfig config)
        {
            this.config = config;
        }

        public byte[] Convert(string html)
        {
            return Convert(new ObjectConfig(), html);
        }

        public byte[] Convert(ObjectConfig doc, string html)
        {
            string htmlFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".htm");
            string pdfFile = Path.ChangeExtension(htmlFile, ".pdf");
            try
            {
                File.WriteAllText(htmlFile, html, Encoding.UTF8);
                var info = new ProcessStartInfo("wkhtmltopdf", "-q --encoding utf-8 " + (doc.CreateInternalLinks ? "--enable-internal-links " : "--disable-internal-links ")
                    + (doc.CreateExternalLinks ? "--enable-external-links " : "--disable-external-links ") + "\"" + htmlFile + "\" \"" + pdfFile + "\"");
                info.UseShellExecute = false;
                info.RedirectStandardError = true;
                using (Process p = Process.Start(info))
                {
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (!File.Exists(pdfFile) || new FileInfo(pdfFile).Length == 0)
                        throw new InvalidOperationException("wkhtmltopdf wrote no PDF: " + err);
                }
                return File.ReadAllBytes(pdfFile);
            }
            finally
            {
                File.Delete(htmlFile);
                File.Delete(pdfFile);
            }
        }
    }
}
