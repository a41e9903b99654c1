using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace CompressString
{
    /// <summary>
    /// GZip-compresses a string into base64 text and back. The first 4 bytes of the data hold the
    /// length of the uncompressed UTF-8 bytes.
    /// </summary>
    public static class StringCompressor
    {
        public static string CompressString(string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            var memoryStream = new MemoryStream();
            using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
            {
                gZipStream.Write(buffer, 0, buffer.Length);
            }

            memoryStream.Position = 0;

            var compressedData = new byte[memoryStream.Length];
            memoryStream.Read(compressedData, 0, compressedData.Length);

            var gZipBuffer = new byte[compressedData.Length + 4];
            Buffer.BlockCopy(compressedData, 0, gZipBuffer, 4, compressedData.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gZipBuffer, 0, 4);
            return Convert.ToBase64String(gZipBuffer);
        }

        /// <summary>
        /// Throws when the text is not base64 or not GZip data (Crypto.CryptoString_Decrypt relies on
        /// that to fall back to AES).
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] gZipBuffer = Convert.FromBase64String(compressedText);
            using (var memoryStream = new MemoryStream(gZipBuffer, 4, gZipBuffer.Length - 4))
            using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gZipStream.CopyTo(output);
                byte[] buffer = output.ToArray();
                if (buffer.Length != BitConverter.ToInt32(gZipBuffer, 0))
                    throw new InvalidDataException("The compressed data does not match its length.");

                return Encoding.UTF8.GetString(buffer);
            }
        }
    }
}
