using System.IO;

namespace Talremex.Tools.Unicode
{
    /// <summary>
    /// Tells whether a file's bytes form valid UTF-8. Plain ASCII is valid UTF-8 too.
    /// </summary>
    public static class Utf8Checker
    {
        public static bool IsUtf8(string filename)
        {
            byte[] bytes;
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                bytes = new byte[fs.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int n = fs.Read(bytes, read, bytes.Length - read);
                    if (n <= 0)
                        break;
                    read += n;
                }
            }
            return IsUtf8(bytes);
        }

        static bool IsUtf8(byte[] bytes)
        {
            int i = 0;
            // A UTF-8 byte order mark is skipped; it is valid UTF-8 in itself.
            if (bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
                i = 3;
            while (i < bytes.Length)
            {
                byte b = bytes[i];
                if (b < 0x80)
                {
                    i++;
                    continue;
                }
                int follow;
                int min;
                if (b >= 0xC2 && b <= 0xDF) { follow = 1; min = 0x80; }
                else if (b >= 0xE0 && b <= 0xEF) { follow = 2; min = 0x800; }
                else if (b >= 0xF0 && b <= 0xF4) { follow = 3; min = 0x10000; }
                else return false;
                int cp = b & (0x3F >> follow);
                for (int k = 1; k <= follow; k++)
                {
                    if (i + k >= bytes.Length)
                        return false;
                    byte c = bytes[i + k];
                    if ((c & 0xC0) != 0x80)
                        return false;
                    cp = (cp << 6) | (c & 0x3F);
                }
                // Overlong forms, UTF-16 surrogates and values past U+10FFFF are not UTF-8.
                if (cp < min || (cp >= 0xD800 && cp <= 0xDFFF) || cp > 0x10FFFF)
                    return false;
                i += follow + 1;
            }
            return true;
        }
    }
}
