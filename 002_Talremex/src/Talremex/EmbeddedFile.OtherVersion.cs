using System;
using System.Text;
using System.IO;

namespace Talremex
{
    public class EmbeddedFile
    {
        public string fileName;
        public bool isText;
        private string _encodedString = "";
        public EmbeddedFile(string FileName)
        {
            fileName = FileName;
            _encodedString = EncodeFile(fileName);
        }
        public EmbeddedFile(string FileName, bool IsText, string ContentString)
        {
            fileName = FileName;
            isText = IsText;
            contentString = ContentString;
        }
        public string encodedString
        {
            get { return _encodedString; }
        }
        public string contentString
        {
            get
            {
                if (_encodedString.Length == 0)
                {
                    _encodedString = EncodeFile(fileName);
                }
                if (isText)
                {
                    return Crypto.DecryptStringAES(
                       _encodedString,
                       Crypto.CryptoString_Decrypt(""));
                }
                return _encodedString;
            }
            set
            {
                _encodedString = value;
            }
        }
        public string EncodeFile(string filename)
        {
            isText = IsText(filename);
            StreamReader sr;
            string enc;
            if (isText)
            {
                sr = new StreamReader(filename);
                enc = Crypto.EncryptStringAES(
                    sr.ReadToEnd(),
                    Crypto.CryptoString_Decrypt(""));
                sr.Close();
            }
            else
            {
                FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
                
                byte[] filenameBytes = new byte[fs.Length];

                fs.Read(filenameBytes, 0, Convert.ToInt32(fs.Length));
                fs.Close();
                enc = Convert.ToBase64String(filenameBytes, Base64FormattingOptions.None);
            }
            return enc;
        }
        public void DecodeFile(string dstPath, string newfilename = null)
        {
            string filename = fileName;
            if (newfilename != null)
            {
                filename = newfilename;
            }
            if (!Path.IsPathRooted(filename))
            {
                filename = Path.Combine(dstPath, filename);
            }
            FileInfo fi = new FileInfo(filename);
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }
            if (isText)
            {
                StreamWriter sw = new StreamWriter(filename, false, System.Text.Encoding.Unicode);
                sw.Write(contentString);
                sw.Close();
            }
            else
            {
                byte[] filenameBytes = Convert.FromBase64String(contentString);
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                fs.Write(filenameBytes, 0, filenameBytes.Length);
                fs.Close();
            }
        }
        private static bool IsText(string fileName)
        {
            FileInfo fi = new FileInfo(fileName);
            string ext = fi.Extension.ToLower();
            switch (ext)
            {
                case ".txt":
                case ".htm":
                case ".html":
                case ".js":
                case ".json":
                case ".css":
                case ".xml":
                    return true;
            }
            return false;
        }
        public string getParentDirectory()
        {
            FileInfo fi = new FileInfo(fileName);
            string[] nodes = fileName.Split(new string[] { "/", "\\" }, StringSplitOptions.RemoveEmptyEntries);
            string rtn = "";
            for(int i=0;i<nodes.Length-1;i++)
            {
                if(i>0)
                {
                    rtn += "\\";
                }
                rtn += nodes[i];
            }
            return rtn;
        }
    }
}
