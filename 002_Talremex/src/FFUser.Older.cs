/*
 * Handles account sign-up and sign-in against one XML file per user on disk. initSII fills a
 * signInInfo's encemail, which is the AES-encrypted email encoded for file names, and its encpass,
 * which is an iterated SHA-256 of password plus email. signUp validates, refuses an existing user
 * file, writes the file through save_sii, then calls signIn. signIn uses authenticate, which
 * compares encpass with the stored pass attribute. For users found only under the older path,
 * authenticate checks the older AES form instead, then rewrites the file and copies the old
 * folder's files across. A match yields a Token whose text encrypts ticks, email and IP, which
 * isValid later decrypts and compares.
 */
using System;
using System.Text;

using System.IO;
using System.Xml.Linq;
using System.Web.Script.Serialization;

using System.Text.RegularExpressions;

using Talremex.Database;

/// <summary>
/// The User is used for login and authentication, Sign in
/// </summary>
public class FFUser
{
	/// <summary>
	/// JavaScriptSerializer maps these properties to and from JSON, and ScriptIgnore keeps the
	/// plaintext pass field out of serialized output.
	/// </summary>
	public class signInInfo
	{
		public string email { get; set; }
		public string encemail { get; set; }
		public string encpass { get; set; }

		[ScriptIgnore]
		public string pass;
		

		public string os { get; set; }
		public string ver { get; set; }
		public string plan { get; set; }
		public string lng { get; set; }
		public bool rmb { get; set; }
		public string country { get; set; }
		public string user { get; set; }
		public bool emailsub { get; set; }
		public bool emailalrt { get; set; }
		public string inv { get; set; } = "";
		public string clientID { get; set; }
		public bool fsu { get; set; } = true;
		public string cld { get; set; } = "";

		public string mid { get; set; } = "";

	}

	/// <summary>
	/// Only empty values are filled, so values the caller sent are kept. A null or empty email
	/// gives an empty encemail, because EncryptStringAES returns "" for it and encodeFileName("")
	/// is "".
	/// </summary>
	public static void initSII(signInInfo sii)
	{
		if (sii.encemail == null || sii.encemail == "")
		{
			string encEmail = getEncEmail(sii.email);
			sii.encemail = encEmail;
		}
		// No password gives no encpass, so a sign-up or sign-in without one fails validation.
		if ((sii.encpass == null || sii.encpass == "") && !string.IsNullOrEmpty(sii.pass))
		{
			sii.encpass = FFUser.passEncrypt(sii);
		}
	}

	public static string getEncEmail(string email)
	{
		return encodeFileName(Crypto.EncryptStringAES(email, "EMAIL_KEY_PLACEHOLDER"));
	}

	public static Token signIn(signInInfo sii, string ip = "")
	{
		// This is recorded before initSII, because initSII fills encpass from pass, after which
		// the two cases look the same.
		bool isPlaintextPass = true;
		if (sii.encpass != null && sii.encpass != "")
		{
			isPlaintextPass = false;
		}

		initSII(sii);

		Token token = new Token("incorrect");
		if (authenticate(sii))
		{
			token = new Token(sii, ip);
			
		}
		// A caller that sent encpass gets it back in data whenever the user file exists.
		if (!isPlaintextPass)
		{
			string userFilePath = getUserFileName(sii.encemail, false);
			FileInfo fi = new FileInfo(userFilePath);
			if (fi.Exists)
			{
				token.data = sii.encpass;
			}
		}

		return token;
	}

	public static Token signUp(signInInfo sii)
	{
		initSII(sii);

		if (!validate(sii))
		{
			return new Token("incorrect");
		}

		string userFilePath = getUserFileName(sii.encemail, false);
		FileInfo fi = new FileInfo(userFilePath);

		if (fi.Exists)
		{
			return new Token("inuse");
		}

		save_sii(sii);
		// initSII has already filled encpass here, so signIn treats it as not plaintext and puts
		// encpass into the returned token's data.
		return FFUser.signIn(sii);
	}

	public static void save_sii(signInInfo sii)
	{
		XElement FFClient_sii = new XElement("signInInfo");
		FFClient_sii.Add(new XAttribute("pass", sii.encpass));
		FFClient_sii.Add(new XAttribute("email", sii.encemail));

		bool isSaved = false;

		// The loop runs with i = 3, 2, 1, so there are at most three writes, and it stops at the
		// first read-back whose encpass is not "". encpass and encemail must be non-null, or
		// XAttribute throws ArgumentNullException.
		for (int i = 3; i > 0 && !isSaved; i--)
		{

			XDocument save = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement[] { FFClient_sii });
			save.Save(getUserFileName(sii.encemail, true));
			
			FFUser.signInInfo siiCheck = load_sii(sii.email);
			if(siiCheck.encpass != "")
			{
				isSaved = true;
			}

		}

	}

	/// <summary>
	/// If the file is absent, encpass stays null because no pass was given. On any read error, such
	/// as a missing pass attribute, encpass becomes "".
	/// </summary>
	public static signInInfo load_sii(string email)
	{
		signInInfo sii = new signInInfo();
		sii.email = email;
		initSII(sii);

		try
		{
			string userFilePath = getUserFileName(sii.encemail, false); // is the actual file we are going to check for

			FileInfo fi = new FileInfo(userFilePath);
			if (fi.Exists)
			{
				XDocument xd = XDocument.Load(userFilePath);

				foreach (XElement cfn in xd.Descendants("signInInfo"))
				{
					// When several signInInfo elements have a non-empty pass, the last one wins.
					if (cfn.Attribute("pass").Value != "" && cfn.Attribute("pass").Value != null)
					{
						sii.encpass = cfn.Attribute("pass").Value;
					}
				}
			}
		}
		catch
		{
			sii.encpass = "";
		}

		return sii;


	}

	public static bool authenticate(signInInfo sii)
	{
		if (sii == null)
			return false;
		string userFilePath = getUserFileName(sii.encemail, false); // is the actual file we are going to check for

		FileInfo fi = new FileInfo(userFilePath);
		if (fi.Exists)
		{

			try
			{
				XDocument xd = XDocument.Load(userFilePath);

				foreach (XElement cfn in xd.Descendants("signInInfo"))
				{
					// This is an exact ordinal comparison against the stored hash string.
					if (cfn.Attribute("pass").Value == sii.encpass)
					{
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				return false;
			}
		}
		else        // users still stored in the old file layout
		{
			// The older layout names the file from the raw email and keeps it in a folder derived
			// from the raw email.
			string userFilePathOld = getUserFileNameOld(sii);
			FileInfo fio = new FileInfo(userFilePathOld);
			if (!fio.Exists)
			{
				return false;
			}
			XDocument xdo = XDocument.Load(userFilePathOld);
			string searchpassOld = FFUser.passEncryptOld(sii);
			foreach (XElement cfno in xdo.Descendants("signInInfo"))
			{
				if (cfno.Attribute("pass").Value == searchpassOld)
				{

					// This writes the file in the new layout and creates its folder. CopyTo is
					// called without overwrite, so a same-named file already in the new folder
					// throws, and nothing here catches it.
					FFUser.save_sii(sii);

					#region COPY EXISTING USER FILES TO NEW FOLDER
					foreach (System.IO.FileInfo fi2 in fio.Directory.GetFiles())
					{
						fi2.CopyTo(Path.Combine(fi.DirectoryName, fi2.Name));
					}
					#endregion

					return true;
				}
			}

		}

		return false;
	}

	public static bool userExistsLocally(string email)
	{
		string userFilePath = getUserFileName(getEncEmail(email));
		return System.IO.File.Exists(userFilePath);
	}
	
	
	/// <summary>
	/// The email must pass isEmail, and a password must be present in either plain or encrypted
	/// form.
	/// </summary>
	public static bool validate(FFUser.signInInfo sii)
	{
		if (!isEmail(sii.email))
		{
			return false;
		}

		if (sii.pass == null || sii.pass.Length == 0)
		{
			if (sii.encpass == null || sii.encpass.Length == 0) {
				return false;
			}
		}
		return true;
	}

	public static bool isEmail(string inputEmail)
	{
		if (inputEmail == null)
			return false;

		// The local part allows letters, digits, _, - and '.'. The domain is either a bracketed
		// dotted-number form or dot-ended labels followed by 2–4 letters or 1–3 digits, so a
		// six-letter ending such as museum fails.
		string strRegex = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}" +
			   @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\." +
			   @")+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
		Regex re = new Regex(strRegex);
		if (re.IsMatch(inputEmail))
			return (true);
		else
			return (false);
	}

	/// <summary>
	/// The token text is "12" followed by the Base64 AES of ticks, email and ip joined by ****. ts
	/// carries the same ticks in the clear so that isValid can compare them.
	/// </summary>
	public class Token
	{
		private string _token = "";
		public string token {
			get
			{
				return _token;
			}
			set
			{
				_token = value;
			}
		}

		private DateTime timestamp = DateTime.Now;
		private string uid = "";
		public string ts { get; set; } = "";
		public string data { get; set; } = "";
		public string sync { get; set; } = "";



		public Token() { }

		public Token(string msg)
		{
			_token = msg;
		}

		public Token(signInInfo sii, string ip)
		{
			uid = sii.email;
			_token = "12" + Crypto.EncryptStringAES(timestamp.Ticks + "****" + uid + "****" + ip, "TOKEN_KEY_PLACEHOLDER");
			ts = timestamp.Ticks + "";
		}

		/// <summary>
		/// The token must start with "12", decrypt into exactly three parts and have its first part
		/// equal ts. The ip check applies only when both the argument and the stored ip are
		/// non-empty, so passing "" skips it. Any decrypt or format exception returns false.
		/// </summary>
		public bool isValid(string ip = "")
		{
			if (_token == null)
			{
				return false;
			}
			if (!_token.StartsWith("12"))
			{
				return false;
			}

			try
			{
				string plain = Crypto.DecryptStringAES(_token.Substring(2), "TOKEN_KEY_PLACEHOLDER");
				string[] plainSplit = plain.Split(new string[] { "****" }, StringSplitOptions.None);
				if (plainSplit.Length != 3)
				{
					return false;
				}

				if (this.ts != plainSplit[0])
				{
					return false;
				}
				//check client address
				if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(plainSplit[2]) && plainSplit[2] != ip)
				{
					return false;
				}

				// uid is set only after every check passes. Otherwise getUid keeps its earlier
				// value, which is "" for a Token built from a message.
				uid = plainSplit[1];
			}
			catch
			{
				return false;
			}

			return true;
		}
		public string getUid()
		{
			return uid;
		}
	}


	/// <summary>
	/// encodeFileName output contains only letters, digits and underscores, so applying it again to
	/// an encemail leaves it unchanged.
	/// </summary>
	public static string getUserFileName(string userUniqueIdentifier, bool createFolder = false)
	{
		string encodedUserEmail = encodeFileName(userUniqueIdentifier);
		
		string userLocalDir = Path.Combine(UsersData.getUserLocalDir(encodedUserEmail, createFolder));
		string userFilePath = Path.Combine(userLocalDir, "sii");

		return userFilePath;
	}
	public static string getUserDir(string userUniqueIdentifier, bool createFolder = false)
	{
		FileInfo fi = new FileInfo(getUserFileName(userUniqueIdentifier, createFolder));
		return fi.Directory.FullName;
	}


	/// <summary>
	/// Example: "a.b" gives "a_2Eb", and "é" gives "_C3_A9". {0:X} does not pad, so byte 0x0A is
	/// written "_A". A null fname throws when the loop starts.
	/// </summary>
	public static string encodeFileName(string fname)
	{
		string ret = "";
		System.Text.Encoding utfhex = new UTF8Encoding(true, false);

		foreach (char ch in fname)
		{
			// Letters, digits and underscores are kept as they are;
			// every other character is written as its UTF-8 bytes in hex.
			if (
					(ch >= 'a' && ch <= 'z') ||
					(ch >= 'A' && ch <= 'Z') ||
					(ch >= '0' && ch <= '9') ||
					ch == '_'
				)
			{
				ret += ch;
			}
			else
			{
				byte[] barry = utfhex.GetBytes("" + ch);
				foreach (byte bah in barry)
				{
					ret += "_" + String.Format("{0:X}", Convert.ToInt32(bah));
				}
			}
		}

		return ret;
	}


	/// <summary>
	/// Unlike encodeFileName, this also escapes '_', which becomes "_5F".
	/// </summary>
	public static string getUserFileNameOld(signInInfo sii)
	{
		string uniqName = "";
		string str = sii.email;
		System.Text.Encoding utfhex = new UTF8Encoding(true, false);

		foreach (char ch in str)
		{
			// Letters and digits are kept as they are;
			// every other character is written as its UTF-8 bytes in hex.
			if (
					(ch >= 'a' && ch <= 'z') ||
					(ch >= 'A' && ch <= 'Z') ||
					(ch >= '0' && ch <= '9')
				)
			{
				uniqName += ch;
			}
			else
			{
				byte[] barry = utfhex.GetBytes("" + ch);
				foreach (byte bah in barry)
				{
					uniqName += "_" + String.Format("{0:X}", Convert.ToInt32(bah));
				}
			}
		}

		return Path.Combine(UsersData.getUserLocalDir(sii.email, false), uniqName);

	}

	/// <summary>
	/// It applies 1024 rounds of GetHash to pass followed by email, so one password hashes
	/// differently for each account.
	/// </summary>
	public static string passEncrypt(signInInfo sii)
	{
		return Crypto.GetHash(sii.pass+sii.email, 1024);
	}
	/// <summary>
	/// The password is both the text and the key. Key and IV derive from it and a fixed salt, so
	/// the same password always gives the same ciphertext, which authenticate compares.
	/// </summary>
	public static string passEncryptOld(signInInfo sii)
	{
		return Crypto.EncryptStringAES(sii.pass, sii.pass);
	}
}
