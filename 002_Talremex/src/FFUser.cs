/*
 * Manages local user accounts (sign-up, sign-in and session tokens) backed by one small XML file
 * per user. initSII fills in the encrypted email, which names the user's folder, and the password
 * hash; signUp, signIn, load_sii and authenticate all go through it before they touch that file.
 * signUp validates, refuses an existing file, writes through save_sii and then signs in. signIn
 * checks the stored hash and issues a Token whose text is an AES-encrypted timestamp, email and
 * IP. authenticate can also match a second file, at the path getUserFileNameOld builds from the
 * plain email, and on a match it rewrites the account under the current path and copies that
 * folder's files across.
 */
using Talremex.Database;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;



public class FFUser
{
    /// <summary>
    /// pass holds the plain password; initSII fills encemail from email and encpass from pass.
    /// </summary>
    public class signInInfo
    {
        [System.Web.Script.Serialization.ScriptIgnore]
        public string pass;
        public string email { get; set; }
        public string encemail { get; set; }
        public string encpass { get; set; }
        public string os { get; set; }
        public string ver { get; set; }
        public string plan { get; set; }
        public string lng { get; set; }
        public string country { get; set; }
        public string user { get; set; }
        public string ts { get; set; }
        public string inv { get; set; } = "";
        public string clientID { get; set; }

        public bool fsu { get; set; } = true;

        public string cld { get; set; } = "";

        //machine ID
        public string mid { get; set; } = "";

        public bool rmb { get; set; }
        public bool emailsub { get; set; }
        public bool emailalrt { get; set; }
        public string shareSourceEmail { get; set; }

        /// <summary>
        /// Serializes the whole object to JSON and AES-encrypts it. Decrypt must use the same key
        /// string, and CryptoString returns its argument unchanged.
        /// </summary>
        public string Encrypted()
        {
            var json = CBJSONSerializer.instance.Serialize(this);
            return Crypto.EncryptStringAES(json, Crypto.CryptoString("SIGNIN_INFO_KEY_PLACEHOLDER"));
        }
        public static FFUser.signInInfo Decrypt(string crpt)
        {
            var data = Crypto.DecryptStringAES(crpt, Crypto.CryptoString("SIGNIN_INFO_KEY_PLACEHOLDER"));
            return CBJSONSerializer.instance.Deserialize<signInInfo>(data);
        }
    }
    public class Token
    {

        public string token
        {
            get
            {
                return _token;
            }
            set
            {
                _token = value;
            }
        }

        public string ts { get; set; } = "";
        public string data { get; set; } = "";
        public string sync { get; set; } = "";

        private string _token = "";
        /// <summary>
        /// Read only when sii.ts is empty, and then its Ticks become the token timestamp.
        /// </summary>
        private DateTime timestamp = DateTime.Now;
        private string uid = "";

        public Token() { }
        public Token(string msg)
        {
            _token = msg;
        }
        public Token(signInInfo sii, string ip)
        {
            if (!(string.IsNullOrEmpty(sii.ts)))
            {
                ts = sii.ts;
            }
            else
            {
                ts = this.timestamp.Ticks.ToString();
            }

            uid = sii.email;
            _token = "12" + Crypto.EncryptStringAES(ts + "****" + uid + "****" + ip, "TOKEN_KEY_PLACEHOLDER");
        }
        /// <summary>
        /// Returns false instead of throwing on a null token, a missing prefix, text that won't
        /// decrypt, or a decrypted string that does not split into exactly three parts. With
        /// checkTimestam set, the decrypted timestamp must equal this instance's ts, so a Token
        /// rebuilt from received text needs ts set too. The IP check is skipped when either IP is
        /// empty. Only on success is uid replaced by the decrypted email, which getUid returns.
        /// </summary>
        public bool isValid(string ip = "", bool checkTimestam = true)
        {

            if (_token == null)
            {
                return false;
            }
            //"12" can be changed to different verions if needed.
            if (!_token.StartsWith("12"))
            {
                return false;
            }
            //decrypt token
            try
            {
                string decrypted = Crypto.DecryptStringAES(_token.Substring(2), "TOKEN_KEY_PLACEHOLDER");
                var contents = decrypted.Split(new string[] { "****" }, StringSplitOptions.None);
                if (contents.Length != 3)
                {
                    return false;
                }
                //check timestamp
                if (checkTimestam)
                {
                    if (this.ts != contents[0])
                    {
                        return false;
                    }
                }
                //check client address
                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(contents[2]) && contents[2] != ip)
                {
                    return false;
                }
                uid = contents[1];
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
    /// Fills only empty fields, so a caller-supplied encpass is kept and pass is then not hashed.
    /// </summary>
    public static void initSII(signInInfo sii)
    {
        if (sii.encemail == null || sii.encemail == "")
        {
            string encemail = getEncEmail(sii.email);
            sii.encemail = encemail;
        }

        // No password gives no encpass, so a sign-up or sign-in without one fails validation.
        if ((sii.encpass == null || sii.encpass == "") && !string.IsNullOrEmpty(sii.pass))
        {
            sii.encpass = passEncrypt(sii);
        }
    }

    /// <summary>
    /// Base64 output may contain '+', '/' and '=', which encodeFileName turns into "_2B", "_2F" and
    /// "_3D". Because key and IV come from a fixed secret and salt, the same email always yields
    /// the same text, which is what lets it locate the user's folder.
    /// </summary>
    public static string getEncEmail(string email)
    {
        return encodeFileName(Crypto.EncryptStringAES(email, "EMAIL_KEY_PLACEHOLDER"));
    }



    /// <summary>
    /// remberme stays true only when the caller gave no encpass. When one was given and the user
    /// file exists, token.data receives that encpass whether or not authentication passed. A failed
    /// sign-in returns the Token "incorrect", which isValid rejects for lacking the "12" prefix.
    /// </summary>
    public static Token signIn(signInInfo sii, string ip = "")
    {
        bool remberme = true;
        if (sii.encpass != null && sii.encpass != "")
        {
            remberme = false;
        }
        initSII(sii);

        Token token = new Token("incorrect");
        bool False = false;
        if (authenticate(sii) || False)
        {
            token = new Token(sii, ip);
        }

        if (!remberme)
        {
            var file = getUserFileName(sii.encemail, false);
            var fusii = new FileInfo(file);
            if (fusii.Exists)
            {
                token.data = sii.encpass;
            }
        }

        return token;



    }
    /// <summary>
    /// initSII runs before validate so that an encpass-only request still passes. The empty ip
    /// passed to signIn makes the token's stored IP empty, so isValid never checks IP for it.
    /// </summary>
    public static Token signUp(signInInfo sii)
    {
        initSII(sii);
        if (!validate(sii))
        {
            return new Token("incorrect");
        }
        string file = getUserFileName(sii.encemail, false);
        FileInfo fusii = new FileInfo(file);

        if (fusii.Exists)
        {
            return new Token("inuse");
        }
        save_sii(sii);

        return signIn(sii, "");

    }
    /// <summary>
    /// encpass and encemail must be non-null here, since XAttribute rejects a null value. Each
    /// attempt writes the file, creating the folder, and reads it back through load_sii, which
    /// derives the path again from sii.email. That email must therefore produce the same encemail.
    /// After three unsuccessful attempts the method returns without error.
    /// </summary>
    public static void save_sii(signInInfo sii)
    {
        var e = new XElement("signInInfo");
        e.Add(new XAttribute("pass", sii.encpass));
        e.Add(new XAttribute("email", sii.encemail));
        bool saved = false;
        //Try saved up to 3 times.
        for (int a = 3; a > 0 && !saved; a--)
        {
            // save this user's sign in information in the user folder.
            XDocument doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement[] { e });

            doc.Save(getUserFileName(sii.encemail, true));

            signInInfo sii2 = load_sii(sii.email);
            if (sii2.encpass != "")
            {
                saved = true;
            }
        }

    }
    /// <summary>
    /// Returns the email, its encemail and the last non-empty pass attribute in the file; pass
    /// itself stays null. A missing file leaves encpass null, and any read error sets it to "".
    /// </summary>
    public static signInInfo load_sii(string email)
    {
        signInInfo sii = new signInInfo();
        sii.email = email;
        initSII(sii);
        try
        {
            string passFile = getUserFileName(sii.encemail);
            FileInfo fusii = new FileInfo(passFile);
            if (fusii.Exists)
            {
                XDocument doc = XDocument.Load(passFile);



                var items = (
                    from u in doc.Descendants("signInInfo")
                    select new signInInfo
                    {
                        encpass = u.Attribute("pass").Value

                    });
                foreach (var item in items)
                {
                    if (item.encpass != "" && item.encpass != null)
                    {
                        sii.encpass = item.encpass;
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
    /// <summary>
    /// The hashes are compared as exact strings. Only the first branch catches errors; loading or
    /// copying on the second path can throw to the caller.
    /// </summary>
    public static bool authenticate(signInInfo sii)
    {
        if (sii == null) return false;
        if (string.IsNullOrEmpty(sii.encemail) || string.IsNullOrEmpty(sii.encpass))
        {
            initSII(sii);
        }
        string passFile = getUserFileName(sii.encemail, false);
        FileInfo fusii = new FileInfo(passFile);
        if (fusii.Exists)
        {
            try
            {
                XDocument doc = XDocument.Load(passFile);
                var items = (
                    from u in doc.Descendants("signInInfo")
                    select new signInInfo
                    {
                        encpass = u.Attribute("pass").Value

                    });
                foreach (var item in items)
                {
                    if (item.encpass == sii.encpass)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        else
        {
            //check old fusii..
            string passFileOld = getUserFileNameOld(sii);
            FileInfo fusii_old = new FileInfo(passFileOld);
            if (!fusii_old.Exists) return false;
            XDocument doc_old = XDocument.Load(passFileOld);
            string encpass = passEncryptOld(sii);
            var items = (
                from u in doc_old.Descendants("signInInfo")
                select new signInInfo
                {
                    encpass = u.Attribute("pass").Value

                });
            foreach (var item in items)
            {
                if (item.encpass == encpass)
                {
                    save_sii(sii); //save as new fusii.
                    //copy folder contents into new folder.
                    var directory = fusii_old.Directory;
                    // Copies each file from the old folder into the folder of the file save_sii
                    // just wrote, without overwriting.
                    foreach (var dirCopy in directory.GetFiles())
                        dirCopy.CopyTo(Path.Combine(fusii.DirectoryName, dirCopy.Name));
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Derives the path as signUp does but never creates the folder.
    /// </summary>
    public static bool userExistsLocally(string email)
    {
        var file = getUserFileName(getEncEmail(email), false);
        return File.Exists(file);
    }

    /// <summary>
    /// Needs a matching email and either a plain password or an already computed encpass.
    /// </summary>
    public static bool validate(signInInfo sii)
    {
        if (!isEmail(sii.email)) return false;
        if (sii.pass == null || sii.pass.Length == 0)
        {
            if (sii.encpass == null || sii.encpass.Length == 0)
            {
                return false;
            }
        }
        return true;
    }
    public static bool isEmail(string inputEmail)
    {

        if (inputEmail == null) return false;
        string strRegex = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}" +
              @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))" +
              @"([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
        Regex re = new Regex(strRegex);
        if (re.IsMatch(inputEmail))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    public static string getUserFileName(string userUniqueIdentifier, bool createFolder = false)
    {
        // Text that is already encoded uses only letters, digits and '_', so encoding it again
        // leaves it unchanged, and the file is always named "sii".
        string filename = encodeFileName(userUniqueIdentifier);
        return Path.Combine(UsersData.getUserLocalDir(filename, createFolder), "sii");
    }
    public static string getUserDir(string userUniqueIdentifier, bool createFolder = false) // email or emailEncrypted
    {

        FileInfo fusii = new FileInfo(getUserFileName(userUniqueIdentifier, createFolder));
        return fusii.Directory.FullName;

    }

    /// <summary>
    /// Keeps ASCII letters, digits and '_'; every other character becomes "_" plus the unpadded hex
    /// of each UTF-8 byte. Example: "a+b" gives "a_2Bb", 'é' gives "_C3_A9", and a tab gives "_9".
    /// </summary>
    public static string encodeFileName(string fname)
    {
        string rtn = "";

        System.Text.Encoding enc8 = new System.Text.UTF8Encoding(true, false);
        foreach (char b in fname)
        {
            if ((b >= 'a' && b <= 'z') || (b >= 'A' && b <= 'Z') || (b >= '0' && b <= '9') || b == '_')
            {
                rtn += b;
            }
            else
            {
                Byte[] encodedBytes = enc8.GetBytes(b.ToString());
                foreach (Byte bb in encodedBytes)
                {
                    rtn += "_" + String.Format("{0:X}", Convert.ToInt32(bb));
                }
            }
        }

        return rtn;
    }
    //----------------------------------OLD
    public static string getUserFileNameOld(signInInfo sii)
    {
        string rtn = "";
        string fname = sii.email;
        System.Text.Encoding enc8 = new System.Text.UTF8Encoding(true, false);
        foreach (char b in fname)
        {
            if ((b >= 'a' && b <= 'z') || (b >= 'A' && b <= 'Z') || (b >= '0' && b <= '9'))
            {
                rtn += b;
            }
            else
            {
                Byte[] encodedBytes = enc8.GetBytes(b.ToString());
                foreach (Byte bb in encodedBytes)
                {
                    rtn += "_" + String.Format("{0:X}", Convert.ToInt32(bb));
                }
            }
        }
        return Path.Combine(UsersData.getUserLocalDir(sii.email, false), rtn);
    }

    public static string passEncrypt(signInInfo sii)
    {
        // 1024 SHA-256 rounds over pass + email. Each round yields 64 hex characters followed by
        // the previous string's length. GetHash caches by input, so a given pair is computed once
        // per process.
        return Crypto.GetHash(sii.pass + sii.email, 1024);
    }
    public static string passEncryptOld(signInInfo sii)
    {
        // Encrypts the password with itself as the secret. Key and IV derive from it and a fixed
        // salt, so the output repeats and can be compared with the stored value.
        return Crypto.EncryptStringAES(sii.pass, sii.pass);
    }
}
