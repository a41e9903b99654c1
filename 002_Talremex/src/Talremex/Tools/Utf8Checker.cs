using System.IO;
using System.Text;

namespace Talremex.Tools.Unicode
{
    public static class Utf8Checker
    {
        /// <summary>
        /// True when every byte of the file belongs to a valid UTF-8 sequence (plain ASCII included).
        /// </summary>
        public static bool IsUtf8(string filePath)
        {
            byte[] bytes;
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                bytes = new byte[fs.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int n = fs.Read(bytes, read, bytes.Length - read);
                    if (n == 0)
                        break;
                    read += n;
                }
            }
            try
            {
                new UTF8Encoding(false, true).GetCharCount(bytes);
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }
    }
}
