// Stand-in for Pechkin / Pechkin.Synchronized (wkhtmltopdf HTML-to-PDF wrapper, not served here): only the members the code calls.
// No HTML renderer is rebuilt: Convert throws, and callers (PDFTools.HTML2PDF) report the failure.
using System;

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
            throw new NotSupportedException("HTML to PDF conversion needs wkhtmltopdf (Pechkin), which is not available here.");
        }
    }
}
