using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Text.RegularExpressions;
using System.Text;

using System.IO.Compression;
using Talremex.Tools.Unicode;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Security;
using System.Windows.Forms;

namespace Talremex.Tools
{
    public class FFFiles
    {
        /// <summary>
        /// The text is written with StreamWriter's default UTF-8 encoding, which has no byte order
        /// mark, and the stream is rewound to 0 for reading. The writer is not disposed, because
        /// that would also close the MemoryStream being returned.
        /// </summary>
        public static Stream getStringStream(string s)
        {
            MemoryStream mstr = new System.IO.MemoryStream();
            StreamWriter sw = new System.IO.StreamWriter(mstr);
            sw.Write(s);
            sw.Flush();
            mstr.Position = 0;
            return mstr;
        }

        /// <summary>
        /// FileShare.ReadWrite allows reading a file that another process still has open for
        /// writing. With no encoding given, StreamReader assumes UTF-8 but still switches when it
        /// finds a byte order mark.
        /// </summary>
        public static string ReadAllText(string filepath, Encoding enc=null)
        {
            string rz = "";

            using (FileStream fs = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (enc == null)
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        rz = sr.ReadToEnd();
                    }

                } else
                using (StreamReader sr = new StreamReader(fs,enc))
                { 
                    rz = sr.ReadToEnd();
                }
            }


            return rz;
        }

        /// <summary>
        /// Returns "" on any error, the same result as for an empty file. The whole file goes into
        /// one array, so files of 2 GB or more also give "".
        /// </summary>
        public static string getFileBytesInBase64(string filepath)
        {
            FileStream fs = null;

            try
            {
                fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                Byte[] bytes = new Byte[fs.Length];
                fs.Read(bytes, 0, Convert.ToInt32(fs.Length));
                return System.Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }

            return "";
        }

        /// <summary>
        /// Builds a data URI using the file extension as the image subtype; only a lowercase "svg"
        /// gets "+xml". Example: "a.png" gives "data:image/png;base64,...". A failed read leaves
        /// the payload empty.
        /// </summary>
        public static string getImageSrcHtmlBase64(string filepath)
        {
                var b64 = FFFiles.getFileBytesInBase64(filepath);
                string moids = "";
                var ex = System.IO.Path.GetExtension(filepath).Replace(".", "");
                if (ex == "svg") moids = "+xml";
                return @"data:image/" + ex + moids + ";base64," + b64;
        }

        /// <summary>
        /// FileMode.CreateNew never overwrites. An existing target returns "error", as invalid
        /// Base64 does; "ok" is returned after the bytes are written.
        /// </summary>
        public static string saveFileBytesInBase64ToFile(string filepath, string filebytesInBase64)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(filepath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                Byte[] bytesf = Convert.FromBase64String(filebytesInBase64);
                fs.Write(bytesf, 0, Convert.ToInt32(bytesf.Length));

            }
            catch (Exception ex)
            {
                return "error";
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }

            return "ok";

        }

        /// <summary>
        /// Only .htm and .html are returned as read; the match is case-sensitive, so ".HTML" is
        /// escaped. Every other extension, including the listed ones, becomes XML-escaped text. If
        /// reading as text fails, the raw bytes are returned Base64-encoded instead. An empty file
        /// gives " " from XMLEscape.
        /// </summary>
        public static string ConvertFileToHtml(string filepath)
        {
            string rz = "";

            try
            {
                var fi = new FileInfo(filepath);
                var ext = fi.Extension.TrimStart('.');
                switch(ext)
                {
                    case ("htm"):
                    case ("html"):
                        rz = ReadAllText(filepath);
                        break;
                    case ("csv"):
                    case ("qif"):
                    case ("txt"):
                    case ("xlms"):
                    default:
                        rz = FFFiles.XMLEscape(FFFiles.ReadAllText(filepath));
                        break;
                }

            }
            catch (Exception ex)
            {
                try
                {
                    rz = FFFiles.XMLEscape(Convert.ToBase64String(System.IO.File.ReadAllBytes(filepath)));
                } catch(Exception ex2)
                {
                    rz = "error converting file: " + ex2.Message;
                }

            }
            return rz;
        }

        /// <summary>
        /// Detection order: byte order mark, then a UTF-8 validity check, then candidates from
        /// getBestPossibleEncodings. A candidate qualifies if its decoded text has a letter,
        /// contains include when one is given, and has no U+FFFD or U+0080; the first one wins.
        /// Without a match it returns Encoding.Default, the system ANSI code page.
        /// </summary>
        public static System.Text.Encoding GetEncoding(string filename, string include = "", string lng="")
        {
            // Read the BOM
            var bom = new byte[4];
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read,FileShare.ReadWrite))
            {
                // Bytes past the end of a short file stay 0, so an empty file matches no mark.
                file.Read(bom, 0, 4);
            }

            // Analyze the BOM
            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) return Encoding.UTF7;
            if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) return Encoding.UTF8;
            if (bom[0] == 0xff && bom[1] == 0xfe) return Encoding.Unicode; //UTF-16LE
            if (bom[0] == 0xfe && bom[1] == 0xff) return Encoding.BigEndianUnicode; //UTF-16BE
            if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return Encoding.UTF32;

            if (Utf8Checker.IsUtf8(filename))
                return Encoding.UTF8;

            Encoding res = null;
            char[] tmpre = new char[] { '\ufffd', '\u0080' };
            
            // Each candidate reopens and decodes the whole file, so cost grows with file size
            // times the number of candidates.
            var bestencodings = getBestPossibleEncodings();
            
            var rzenc = new List<System.Text.Encoding>();
            foreach( var enc in bestencodings)
            {
                using (var reader = System.IO.File.Open(filename, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var chkinclude = include != null && include != "";

                    using (var sreader = new System.IO.StreamReader(reader, enc))
                    {
                        string content = sreader.ReadToEnd();
                        if (content != null)
                        {
                            if ((enc.EncodingName.Contains("Hebrew"))){
                                // Hebrew encodings must decode at least one Hebrew letter. All
                                // other encodings need at least one ASCII letter.
                                if (!Regex.IsMatch(content, @".*[א-ת]+.*")) continue;
                            }
                            else
                            if (!(Regex.IsMatch(content, ".*[a-zA-Z]+.*"))) continue;

                            if (chkinclude)
                            {
                                if (!(content.Contains(include))) continue;
                            }
                            {
                                var accnt = false;
                                foreach (var hc in tmpre)
                                {
                                    if (content.Contains(hc))
                                    {
                                        accnt = true;
                                        break;
                                    }
                                }

                                if (accnt) continue;

                                rzenc.Add(enc);
                            }
                        }
                    }
                }
            
            }

            if (rzenc.Count > 0)
                return rzenc[0];

            if (res != null) return res;
            
            return Encoding.Default;
        }

        /// <summary>
        /// For each installed input language except the "US" layout, the part of the layout name
        /// before "(" is matched against encoding display names, and every match is added. Example:
        /// a layout "Hebrew (Standard)" adds each encoding whose display name contains "Hebrew".
        /// The order follows the installed languages and decides which candidate GetEncoding tries
        /// first. The same encoding may appear more than once, and with only "US" installed the
        /// list is empty.
        /// </summary>
        public static List<System.Text.Encoding> getBestPossibleEncodings()
        {
            List<System.Text.Encoding> rz = new List<System.Text.Encoding>();
            foreach (InputLanguage lng in InputLanguage.InstalledInputLanguages)
            {
                string lngname = lng.LayoutName;
                if (lngname != "US")
                {
                    int n = lng.LayoutName.IndexOf("(");
                    if ( n >=0){
                        lngname = lngname.Substring(0, n).Trim();
                    }

                    var encs = System.Text.Encoding.GetEncodings();
                    foreach (var enc_info in encs.Where(enc => enc.DisplayName.Contains(lngname)))
                        rz.Add(enc_info.GetEncoding());
                }
            }
            return rz;
        }

        /// <summary>
        /// Null or empty input gives a single space, not "". Otherwise &amp;, &lt;, &gt;, " and '
        /// become XML entities.
        /// </summary>
        public static string XMLEscape(string str)
        {
            if (str == null) return " ";
            if (str.Length == 0) return " ";
            return System.Security.SecurityElement.Escape(str);
        }

        /// <summary>
        /// Null or empty input gives a single space. Otherwise the entities XMLEscape writes are
        /// turned back, &amp; last.
        /// </summary>
        public static string XMLUnEscape(string str)
        {
            if (str == null) return " ";
            if (str.Length == 0) return " ";
            return str.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        /// <summary>
        /// Replaces "0x" and "0X" with marker text, and URLParameterCustomUnEscape reverses it.
        /// Input that already contains a marker such as "__Zerox__" comes back from the round trip
        /// as "0x". Null or empty input gives "".
        /// </summary>
        public static string URLParameterCustomEscape(string str)
        {
            if (str == null ) return "";
            if (str.Length == 0) return "";

            return str.Replace("0x", "__Zerox__").Replace("0X", "__ZeroX__");
        }

        public static string URLParameterCustomUnEscape(string str)
        {
            if (str == null) return "";
            if (str.Length == 0) return "";
            return str.Replace("__Zerox__", "0x").Replace("__ZeroX__", "0X");
        }

        // Compresses an entire directory (srcFolderPath) and puts the output to a zip file (dstZipFilePath)
        public static void CompressFolderToZipFile(string srcFolderPath, string dstZipFilePath, string password = null)
        {
            FileStream fsOut = File.Create(dstZipFilePath);
            ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream = new ZipOutputStream(fsOut);

            zipStream.SetLevel(3); // 0-9, 9 being the highest level of compression
            zipStream.Password = password;  // optional. Null is the same as not setting.

            // This setting will strip the leading part of the folder path in the entries, to
            // make the entries relative to the starting folder.
            // To include the full path for each entry up to the drive root, assign folderOffset = 0.
            int folderOffset = srcFolderPath.Length + (srcFolderPath.EndsWith("\\") ? 0 : 1);

            // Example: source "C:\data" gives offset 8, so "C:\data\a\b.txt" becomes entry
            // "a/b.txt" after CleanName.
            CompressFolder(srcFolderPath, zipStream, folderOffset);

            // Set just before Close so that closing the zip stream also closes fsOut.
            zipStream.IsStreamOwner = true;
            zipStream.Close();
        }

        /// <summary>
        /// Adds the files in path, then recurses into subfolders with the same offset, so entry
        /// names stay relative to the top folder. Empty folders produce no entries.
        /// </summary>
        private static void CompressFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {
            string[] files = Directory.GetFiles(path);

            foreach (string filename in files)
            {
                FileInfo fi = new FileInfo(filename);

                string entryName = filename.Substring(folderOffset); // Makes the name in zip based on the folder
                entryName = ZipEntry.CleanName(entryName); // Removes drive from name and fixes slash direction
                ZipEntry newEntry = new ZipEntry(entryName);
                newEntry.DateTime = fi.LastWriteTime; // Note: zip has an accuracy of 2 seconds

                // To permit the zip to be unpacked by built-in extractor in WinXP and Server2003, WinZip 8, Java, and other older code,
                // you need to do one of the following: Specify UseZip64.Off, or set the Size.
                // If the file may be bigger than 4GB, or you do not need WinXP built-in compatibility, you do not need either,
                // but the zip will be in Zip64 format which not all utilities can understand.
                newEntry.Size = fi.Length;

                zipStream.PutNextEntry(newEntry);

                // Zip the file in buffered chunks
                // the "using" will close the stream even if an exception occurs
                byte[] buffer = new byte[4096];
                using (FileStream streamReader = File.OpenRead(filename))
                {
                    StreamUtils.Copy(streamReader, zipStream, buffer);
                }
                zipStream.CloseEntry();
            }

            // Recursively compress subfolders
            string[] folders = Directory.GetDirectories(path);
            foreach (string folder in folders)
            {
                CompressFolder(folder, zipStream, folderOffset);
            }
        }

        /// <summary>
        /// Extracts file entries only and overwrites existing files. Entries whose full path falls
        /// outside outFolder are skipped silently. An exception stops extraction and leaves files
        /// already written in place.
        /// </summary>
        public static void ExtractZipFile(string archiveFilenameIn, string outFolder, string password = null)
        {
            ZipFile zf = null;
            try
            {
                FileStream fs = File.OpenRead(archiveFilenameIn);
                zf = new ZipFile(fs);
                if (!String.IsNullOrEmpty(password))
                {
                    zf.Password = password;     // AES encrypted entries are handled automatically
                }
                // The trailing separator makes the prefix test exact. Without it, "C:\out" would
                // also accept "C:\outer\x.txt".
                string baseFolder = Path.GetFullPath(String.IsNullOrEmpty(outFolder) ? "." : outFolder);
                if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFolder += Path.DirectorySeparatorChar;
                }
                foreach (ZipEntry zipEntry in zf)
                {
                    if (!zipEntry.IsFile)
                    {
                        continue;           // Ignore directories
                    }
                    String entryFileName = zipEntry.Name;
                    // Optionally match entrynames against a selection list here
                    // to skip as desired.
                    // The unpacked length is available in the zipEntry.Size property.

                    // Manipulate the output filename here as desired.
                    String fullZipToPath = Path.GetFullPath(Path.Combine(outFolder, entryFileName));
                    if (!fullZipToPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;           // Skip entries that resolve outside the output folder
                    }

                    byte[] buffer = new byte[4096];     // 4K is optimum
                    Stream zipStream = zf.GetInputStream(zipEntry);
                    string directoryName = Path.GetDirectoryName(fullZipToPath);
                    if (directoryName.Length > 0)
                        Directory.CreateDirectory(directoryName);

                    // Unzip file in buffered chunks. This is just as fast as unpacking
                    // to a buffer the full size of the file, but does not waste memory.
                    // The "using" will close the stream even if an exception occurs.
                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            }
            finally
            {
                if (zf != null)
                {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }
        }

        /// <summary>
        /// Returns false when fileName names no entry; any other failure is thrown to the caller.
        /// dstpath is overwritten.
        /// </summary>
        public static bool ExtractSingleFileFromZip(string zipfilepath, string fileName, string dstpath, string password = null)
        {


            ZipFile zf = null;
            try
            {
                using (FileStream fs = new FileStream(zipfilepath, FileMode.Open, FileAccess.Read))
                {
                    using (zf = new ZipFile(fs))
                    {
                        if (!String.IsNullOrEmpty(password))
                        {
                            zf.Password = password;     // AES encrypted entries are handled automatically
                        }
                        ZipEntry ze = zf.GetEntry(fileName);
                        if (ze == null)
                        {
                            return false;
                        }
                        using (Stream zipStream = zf.GetInputStream(ze))
                        {
                            byte[] buffer = new byte[4096];     // 4K is optimum

                            using (FileStream streamWriter = File.Create(dstpath))
                            {
                                StreamUtils.Copy(zipStream, streamWriter, buffer);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (zf != null)
                {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }
            return true;


        }



    }



}
