/*
 * Packs a file into a string and writes it back out. Files whose extension marks them as text are
 * read and AES-encrypted through Crypto, and other files are read as raw bytes and Base64-encoded.
 * The packed string lives in _encodedString, which is filled from disk or given directly to the
 * constructor, and contentString turns it back into plain text or Base64. DecodeFile places the
 * target under a destination folder, refuses paths outside it, and writes Unicode text or decoded
 * bytes.
 */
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
			get
			{
				return _encodedString;
			}
		}
		public string contentString
		{
			get
			{
				// The string is filled from disk only when it is still empty.
				if (_encodedString.Length == 0)
				{ _encodedString = EncodeFile(fileName); }  //so we don't have to encode each time it runs

				if (isText)
				{ return Crypto.DecryptStringAES(_encodedString, Crypto.CryptoString_Decrypt("")); }
				else
				{ return _encodedString; }       //texts and images only for things i use it for
			}
			set
			{
				// The value is stored as given, so callers pass already encrypted text or Base64.
				_encodedString = value;
			}
		}
		public string EncodeFile(string filename)
		{
			isText = IsText(filename);
			if (isText)
			{
				StreamReader r = new StreamReader(filename);
				string contentString = Crypto.EncryptStringAES(r.ReadToEnd(), Crypto.CryptoString_Decrypt(""));
				r.Close();
				return contentString;
			}
			else
			{
				FileStream fs =  new FileStream(filename, FileMode.Open, FileAccess.Read);
				byte[] ImageData = new byte[fs.Length];
				fs.Read(ImageData, 0, System.Convert.ToInt32(fs.Length));
				fs.Close();
				return Convert.ToBase64String(ImageData);
			}
		}

		public void DecodeFile(string dstPath, string newfilename = null)
		{
			string fp = fileName;
			if (newfilename != null)
				fp = newfilename;

			//insert dst folder
			if (!Path.IsPathRooted(fp))
			{ fp = Path.Combine(dstPath, fp); }

			// Relative names are joined to dstPath first, so a name like "..\x.txt" resolves
			// outside it and is rejected here.
			if (!IsUnderFolder(fp, dstPath))
			{ throw new UnauthorizedAccessException("The file path lies outside the destination folder: " + fp); }


			FileInfo fi = new FileInfo(fp);

			if (!fi.Directory.Exists)
			{ fi.Directory.Create(); }

			if (isText)
			{
				StreamWriter sw = new StreamWriter(fp, false, Encoding.Unicode);
				sw.Write(contentString);
				sw.Close();
			}
			else
			{
				byte[] data = System.Convert.FromBase64String(contentString);
				FileStream fs = new FileStream(fp, FileMode.Create, FileAccess.Write);
				fs.Write(data, 0, data.Length);
				fs.Close();
			}
		}
		private static bool IsUnderFolder(string path, string folder)
		{
			string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
			// The trailing separator keeps "C:\out" from matching "C:\outdir\a.txt".
			if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
			{ baseFull += Path.DirectorySeparatorChar; }
			string full = Path.GetFullPath(path);
			return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}
		private static bool IsText(string fileName)
		{
			FileInfo fi = new FileInfo(fileName);
			string ext = fi.Extension.ToLower();

			// The extension is lowercased first, so ".TXT" counts as text and ".csv" does not.
			switch (ext)
			{
				case ".txt":
				case ".css":
				case ".js":
				case ".htm":
				case ".xml":
				case ".json":
				case ".html":
					return true;
				default:
					return false;
			}
		}

		public string getParentDirectory()
		{
			FileInfo fi = new FileInfo(fileName);
			// The last segment is dropped and the rest is joined with backslashes, so "a/b/c.txt"
			// gives "a\b" and a bare name gives "".
			string[] arr = this.fileName.Split(new string[] { "/", "\\" }, StringSplitOptions.RemoveEmptyEntries);
			string newPath = "";
			for (int i = 0; i < arr.Length - 1; i++)
			{
				if (i > 0)
				{
					newPath += "\\";
				}
				newPath += arr[i];
			}
			return newPath;
		}
	}
}
