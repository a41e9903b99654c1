/*
 * Bank connection record that extends the request model with client, status and credential fields.
 * A connection can hold credentials as a plain list or as an encrypted copy in encCred. The
 * helpers check the plain list first and then decrypt encCred with a key built around clientId, so
 * both forms answer the same questions. The status string is mapped to LoginStatus, and domain,
 * user and first credential can be combined into a key for matching connections.
 */
using Talremex.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static quasania.api2.models.AggStatusEnums;

namespace quasania.api2.models
{
    public class BankConnection : BankConnectionRequest
    {
        /// <summary>
        /// Cache of BankConnection properties by name, filled once on first use by the copying
        /// constructor.
        /// </summary>
        private static Dictionary<string, PropertyInfo> properties;

        public int? clientId { get; set; }
        public string hashKey { get; set; }
        public string encCred { get; set; }
        public string okDate { get; set; }
        public string loginFailedDate { get; set; }
        public string credDate { get; set; }
        public int? statusCounter { get; set; }
        public string status { get; set; }
        public bool? deleteOnFinish { get; set; } = false;
        public bool? isSuggestion { get; set; } = false;

        #region constructors

        public BankConnection() { }
        /// <summary>
        /// Copies every BankConnectionRequest property value from request onto this instance. The
        /// fields added by this class keep their defaults, so deleteOnFinish and isSuggestion stay
        /// false.
        /// </summary>
        public BankConnection(BankConnectionRequest request)
        {
            var props = typeof(BankConnectionRequest).GetProperties();
            if (properties == null)
            {
                properties = typeof(BankConnection).GetProperties().ToDictionary(p => p.Name, p => p);
            }
            foreach (var prop in props)
            {
                if (properties.ContainsKey(prop.Name))
                {
                    prop.SetValue(this, prop.GetValue(request));
                }
            }
        }
        #endregion

        #region helper methods

        public bool isLoginFailed()
        {
            return status == "loginfailed";
        }

        /// <summary>
        /// Returns null for an empty status and LoginFailed for the exact text "loginfailed". Any
        /// other status is parsed as an enum name: "Paused" gives Paused, while text that does not
        /// parse, or that parses to LoginFailed, gives OK.
        /// </summary>
        public LoginStatus? getLoginStatus()
        {
            if (string.IsNullOrEmpty(status)) return null;
            if (isLoginFailed()) return LoginStatus.LoginFailed;
            return Enum.TryParse<LoginStatus>(status, out var value) && value != LoginStatus.LoginFailed ? value : LoginStatus.OK;
        }

        /// <summary>
        /// Checks the plain credentials first and the decrypted list only after that. Either list
        /// counts only when its first entry is not blank.
        /// </summary>
        public bool hasCredentials()
        {
            if (credentials != null && credentials.Count() > 0 && !string.IsNullOrWhiteSpace(credentials.First())) return true;
            var credlist = GetDecryptedCredentias();
            if (credlist != null && credlist.Count() > 0 && !string.IsNullOrWhiteSpace(credlist.First())) return true;
            return false;
        }

        public bool EqualCredentials(BankConnection existingConn)
        {
            if (existingConn == null) return false;
            // Compares the two decrypted lists entry by entry, in order.
            return existingConn.GetDecryptedCredentias().SequenceEqual(GetDecryptedCredentias());
        }

        public string GetConnectionHashKey()
        {
            var conn = this;
            if (string.IsNullOrWhiteSpace(conn.domain) || string.IsNullOrWhiteSpace(conn.userId)) return null; //abandone hash, no login credentials

            var credlist = credentials;
            // Uses the decrypted list when the plain first entry is missing or blank. The
            // decrypted list is used even if its own first entry is blank.
            if (credentials == null || credentials.FirstOrDefault() == null || string.IsNullOrWhiteSpace(credentials.First()))
            {
                credlist = this.GetDecryptedCredentias();
                if (credlist.Count() == 0) return null;
            }

            // Encrypts the text "domain,userId,firstCredential" with a fixed key string, so only
            // the first credential affects the result.
            return Crypto.EncryptStringAES(conn.domain + "," + conn.userId + "," + credlist[0], "CREDENTIAL_HASH_KEY_PLACEHOLDER");
        }        
        
        public string GetEncryptedCredentias()
        {
            if (credentials == null || credentials.FirstOrDefault() == null || string.IsNullOrWhiteSpace(credentials.First())) return null;

            // Serializes the whole list to JSON before encrypting it. The key places clientId on
            // both sides of a fixed string, and a null clientId adds empty text in both places.
            return Crypto.EncryptStringAES(CBJSONSerializer.instance.Serialize(credentials), clientId + "CREDENTIAL_ENCRYPTION_KEY_PLACEHOLDER" + clientId);
        }

        public List<string> GetDecryptedCredentias()
        {
            // When there is no encCred, the plain list is returned, or a new empty list if that is
            // null.
            if (String.IsNullOrEmpty(this.encCred)) return this.credentials ?? new List<string>();
            try
            {
                var result = Crypto.DecryptStringAES(encCred, clientId + "CREDENTIAL_ENCRYPTION_KEY_PLACEHOLDER" + clientId);
                return CBJSONSerializer.instance.Deserialize<List<string>>(result);
            }
            catch (Exception) { }

            // Reached when decryption or parsing throws, so callers get an empty list instead of
            // an exception.
            return new List<string>();
        }
        #endregion
    }
}
