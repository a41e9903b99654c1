using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;

public class Crypto
{
    private static byte[] _salt = System.Text.Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
	private static Dictionary<string, string> scrambledKeysDictionary = new Dictionary<string, string>(20);
	private static string __salt = "SALT_PLACEHOLDER"; // this is used to mess with the dynamic salt passed in
	//(prepended and appended around the original key).
	private static Dictionary<string, string> hashDictionary = new Dictionary<string, string>(20);

	/// <summary>
	/// Encrypt a string with AES. Return a Base64 cipher text
	/// </summary>
	/// <param name="plainText">string to be encrypted</param>
	/// <param name="sharedSecret">shared secret.  Uses a default secret if none provided.</param>
	/// <returns></returns>
	public static string EncryptStringAES(string plainText, string sharedSecret)
	{
		if (string.IsNullOrEmpty(plainText))
			return "";
		if (string.IsNullOrEmpty(sharedSecret))
			sharedSecret = "DEFAULT_SECRET_PLACEHOLDER";
		
		string outStr = null;                       
		RijndaelManaged aesAlg = null;              

		try
		{

			//generate the key from the shared secret and the salt

			Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);

			// Create a RijndaelManaged object	     
			aesAlg = new RijndaelManaged();
			aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8); //KeySize=256, BlockSize=128 ==> pass in 32, 16
			aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

			ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

		
			// Create the streams used for encryption. 
			using (MemoryStream msEncrypt = new MemoryStream())
			{
				using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
				{

					//Write all data to the stream.
					using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
					{
						swEncrypt.Write(plainText);
					}

					outStr = Convert.ToBase64String(msEncrypt.ToArray());

				}
			}
		}
		finally
		{
			// Clear the RijndaelManaged object.
			if (aesAlg != null)
				aesAlg.Clear();
		}

		// Return the encrypted bytes from the memory stream.
		return outStr;
	}

	/// <summary>
	/// Decrypt an encrypted string from EncryptStringAES
	/// </summary>
	/// <param name="cipherText">string to be decrypted</param>
	/// <param name="sharedSecret">key to uncrypt, used same key used in Encrypt</param>
    public static string DecryptStringAES(string cipherText, string sharedSecret) {
        if (string.IsNullOrEmpty(cipherText))
            return "";

        if (string.IsNullOrEmpty(sharedSecret))
            sharedSecret = "DEFAULT_SECRET_PLACEHOLDER";

        //Declare the RijndaelManaged object
        //used to decrypt the data.

        RijndaelManaged aesAlg = null;
        //Declare the string used to hold
        //the decrypted text.

        string outStr = null;

        try
        {

            //generate the key from the shared secret and the salt
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);

            //Create the streams used for decryption.
            // Create a RijndaelManaged object
            // with the specified key and IV.
            aesAlg = new RijndaelManaged();
            aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
            aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

            // Get a decrytor to perform the stream transform.
            ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
            byte[] toDecrypt = Convert.FromBase64String(cipherText);

            // Create the streams used for decryption.                
            using (MemoryStream msDecrypt = new MemoryStream(toDecrypt))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {

                        // Read the decrypted bytes from the decrypting stream
                        // and place them in a string.
                        outStr = srDecrypt.ReadToEnd();

                    }
                }
            }

        }
        finally
        {
            // Clear the RijndaelManaged object.
            if (aesAlg != null)
                aesAlg.Clear();
        }

        return outStr;

    }

    public static string getScrambledKey(string original_key = "", string dynamicSalt = "", int iterations = 10)
    {
		string cacheKey = original_key + "_" + dynamicSalt + "_" + iterations;

		if (Crypto.scrambledKeysDictionary.ContainsKey(cacheKey))
		{
			return Crypto.scrambledKeysDictionary[cacheKey];
		}

        string scrambledKey = dynamicSalt + Crypto.__salt+ original_key + Crypto.__salt + dynamicSalt;
        scrambledKey = Crypto.GetHash(scrambledKey, iterations);

		Crypto.scrambledKeysDictionary[cacheKey] = scrambledKey;
 
        return scrambledKey;
    }

	// ====================================================================================================
	// SHA256
	// ====================================================================================================

	public static string GetHash(string text, int iterations = 1)
	{
        if (Crypto.hashDictionary.ContainsKey(text))
			return Crypto.hashDictionary[text];

		string s_out = text;
		System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
		int ii = 0;

		while (ii++ < iterations)
		{

			byte[] hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s_out));
			System.Text.StringBuilder hashString = new System.Text.StringBuilder();

			for (int i = 0; i < hashBytes.Length; i++)
			{
				hashString.Append(hashBytes[i].ToString("x2"));
			}

			s_out = hashString.ToString() + s_out.Length;
		}
        Crypto.hashDictionary[text] = s_out;

		return s_out;
	}
	//verify a hash
	private static bool VerifyHash(string input, string hash)
	{

		//hash input text and save it string variable
		string hashOfInput = (GetHash(input, 1));

		//Create StringComparer to compare hashes
		StringComparer comparer = StringComparer.OrdinalIgnoreCase;
		
		//IF MATCH
		if (0 == comparer.Compare(hashOfInput, hash))
			return true;
		else
			return false;
    }

    public static string CryptoString(string normal_str)
    {
        return normal_str;
    }
    public static string CryptoString_Decrypt(string crypt_str)
    {
        if (crypt_str.Length <= 1)
            return "";

		try
		{
			return CompressString.StringCompressor.DecompressString(crypt_str.Substring(0));
		}
		catch
		{
			string first = crypt_str[0].ToString();
			string str = Crypto.DecryptStringAES(crypt_str.Substring(1), Crypto.getScrambledKey(first));

			return str;
		}
    }

    public static int CryptoString_CSharpLineEncrypt(string line, out string newline)
    {
        newline = "";
        string[] all_segments = line.Split(new string[] { "CryptoString(\"" }, System.StringSplitOptions.None);

        List<string> all_crypt_converted = new List<string>();
        bool encrypted_val = false;
        for (int i = 0; i < all_segments.Length; i++)
        {
            encrypted_val = (i > 0);
            if (!encrypted_val)
            {
                newline += all_segments[i];
            }
            else
            {
                //find until last "
                int end = 0;
                do
                {
                    end = all_segments[i].IndexOf("\")", end);
                    if (end == 0 || (end > 0 && all_segments[i][end - 1] != '\\') || end < 0)
                        break;
                    end += 2;
                } while (end < all_segments[i].Length);
                if (end < 0)
                {
                    newline += "CryptoString(\"" + all_segments[i]; // no closing ") on the line: left as written
                    continue;
                }
                if (end >= all_segments[i].Length)
                    end -= 2;
                newline += "CryptoString_Decrypt(";

                string this_encrypted_val = all_segments[i].Substring(0, end);
                string this_unencrypted_val = new Jint.Engine().Invoke("unescape", this_encrypted_val).ToString();
                this_unencrypted_val = this_unencrypted_val.Replace("\\t", "\t").Replace("\\\"", "\"").Replace("\\\\", "\\");

                string first = "";
                string this_enc_val = first + CompressString.StringCompressor.CompressString(this_unencrypted_val);
                newline += "\"" + this_enc_val + all_segments[i].Substring(end);

                all_crypt_converted.Add(this_unencrypted_val);
            }
        }
        if (all_crypt_converted.Count > 0)
        {
            newline += "//";
            int t = 0;
            foreach (string st2 in all_crypt_converted)
            {
                if (t > 0)
                    newline += " , ";
                newline += "\"" + st2 + "\"";
                t++;
            }
        }
        return all_crypt_converted.Count;
    }

    public static string EncryptPublicQuery(string queryString,string queryKey)
    {

        if (string.IsNullOrEmpty(queryString))
            return "";
        if (string.IsNullOrEmpty(queryKey))
            queryKey = "DEFAULT_SECRET_PLACEHOLDER";
        //Declare the RijndaelManaged object
        //used to encrypt the data.
        RijndaelManaged aesAlg = null;
        string outStrAES = null;
        byte[] saltq = System.Text.Encoding.ASCII.GetBytes("QUERY_SALT_PLACEHOLDER");
        try
        {

            //generate the key from the shared secret and the salt
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(queryKey, saltq);

            //Create a RijndaelManaged object
            //with the specified key and IV.
            aesAlg = new RijndaelManaged();
            aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
            aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

            // Create an encryptor to perform the stream transform.
            ICryptoTransform encryptorAES = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            //Create the streams used for encryption.
            using (MemoryStream msEncryptAES = new MemoryStream())
            {
                using (CryptoStream csEncryptAES = new CryptoStream(msEncryptAES, encryptorAES, CryptoStreamMode.Write))
                {

                    using (StreamWriter swEncrypt = new StreamWriter(csEncryptAES))
                    {
                        swEncrypt.Write(queryString);
                    }
                    outStrAES = Convert.ToBase64String(msEncryptAES.ToArray());
                    if (queryKey.Length>8)
                    {
                        outStrAES = Guid.NewGuid().ToString("N").Substring(0, 8) + outStrAES; //eight random characters in the place DecryptPublicQuery strips, so no part of the key is sent
                    }
                }
            }
        }
        finally
        {
            // Clear the RijndaelManaged object.
            if (aesAlg != null)
                aesAlg.Clear();
        }
        return outStrAES;
    }

    //
    // Decrypt an encrypted string from EncryptPublicQuery
    //

    public static string DecryptPublicQuery(string queryString, string queryKey)
    {

        if (string.IsNullOrEmpty(queryString))
            return "";
        if (string.IsNullOrEmpty(queryKey))
            queryKey = "DEFAULT_SECRET_PLACEHOLDER";
        byte[] saltq = System.Text.Encoding.ASCII.GetBytes("QUERY_SALT_PLACEHOLDER");

        //Declare the RijndaelManaged object
        //used to decrypt the data.

        RijndaelManaged aesAlg = null;
        //Declare the string used to hold
        //the decrypted text.

        string outStr = null;

        try
        {
            if (queryKey.Length > 8 && queryString.Length > 8) {
                queryString = queryString.Substring(8); //strip the eight characters EncryptPublicQuery puts in front
            }

            //generate the key from the shared secret and the salt
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(queryKey, saltq);

            //Create the streams used for decryption.
            // Create a RijndaelManaged object
            // with the specified key and IV.
            aesAlg = new RijndaelManaged();
            aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
            aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

            // Get a decrytor to perform the stream transform.
            ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
            byte[] toDecrypt = Convert.FromBase64String(queryString);

            // Create the streams used for decryption.                
            using (MemoryStream msDecrypt = new MemoryStream(toDecrypt))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {

                        // Read the decrypted bytes from the decrypting stream
                        // and place them in a string.
                        outStr = srDecrypt.ReadToEnd();

                    }
                }
            }

        }
        finally
        {
            // Clear the RijndaelManaged object.
            if (aesAlg != null)
                aesAlg.Clear();
        }

        return outStr;
    }
}
