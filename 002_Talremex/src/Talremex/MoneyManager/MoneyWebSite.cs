/*
 * Keeps one money website record per user in two tables. The moneywebsites row holds labels,
 * domains, statuses, the password-free login list and the encrypted credentials. The sequences row
 * holds the full web macro sequences. Both are keyed by docid in the database returned by
 * UsersData.getDBCommands(encemail). Constructors and init read a row, decode the JSON status
 * fields and then call loadSequences; save recomputes account IDs, statuses and login users from
 * the sequence and writes both tables. The domain helpers load the other saved sites that share a
 * domain and login names, then push credentials to them, remove accounts from them or align their
 * domains, saving each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Talremex.Database;
using Talremex.DataExtraction.Web;
using static FFUser;
using System.Data;
using static Talremex.Tools.Images;
using System.Drawing;
using Talremex.DataExtraction.Wrapper;
using Talremex.Scheduler;

namespace Talremex.MoneyManager
{
    /// <summary>
    /// Most string fields default to "", while label, url, domain and icon start null until init or
    /// the caller sets them.
    /// </summary>
    public class MoneyWebSite : MoneyData
    {
        public string docid = "";
        public string label { get; set; }
        public string url { get; set; }
        public string domain { get; set; }
        public string domain2 = "";
        public string loginuser = "";
        /// <summary>
        /// Kept as text; setPublicSequences treats it as a login count only when it parses to a
        /// positive integer, so "", "0" or non-numeric text mean no extra logins.
        /// </summary>
        public string loginNum = "0";

        /// <summary>
        /// Stored as the text "True" or "False"; init recognizes only the exact text "True", so any
        /// other stored value loads as false.
        /// </summary>
        public bool isPublic = false;
        public string srvsetseq = "False";
        string _dwnstatus = "";
        /// <summary>
        /// The getter reserializes wm_dwnstatus whenever it is non-null, so a value given to the
        /// setter is returned only while wm_dwnstatus is null.
        /// </summary>
        public string dwnstatus { get { if (wm_dwnstatus != null) _dwnstatus = new CBJSONSerializer().Serialize(wm_dwnstatus); return _dwnstatus; } set { _dwnstatus = value; } }
        public string dwnmode = "";
        public string seqid = "";
        public string srvsetfail = "";
        public string accs = "";
        public string accsStts = "";
        public string freq = "";
        public string lstStatts = "";
        public string playLog = "";
        public string excludeAccs = "";
        public string icon { get; set; }

        /// <summary>
        /// True only when a public sequence exists and its Lenght is above zero; save uses this to
        /// decide whether a new site may be merged into an existing public one.
        /// </summary>
        public bool hasPublicSequence { get { return (publicSequence != null) && (publicSequence.Lenght > 0); } }
        public bool hasUserSequence { get { return (sequence != null) && (sequence.Lenght > 0); } }
        /// <summary>
        /// Encrypted JSON credentials written by setCredentialsAndLoginuser and read by
        /// getJsonCredentials with the same user-derived key; the ScriptIgnore attributes here and
        /// below leave these members out of serializers that honor that attribute.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string encCred = "";

        [System.Web.Script.Serialization.ScriptIgnore]
        public WebMacroSequence publicSequence = null;
        [System.Web.Script.Serialization.ScriptIgnore]
        public WebMacroSequence sequence = null;
        [System.Web.Script.Serialization.ScriptIgnore]
        public List<WebMacroSequence> subsequences = new List<WebMacroSequence>();
        [System.Web.Script.Serialization.ScriptIgnore]
        public WebMacroStatus wm_dwnstatus = new WebMacroStatus();
        [System.Web.Script.Serialization.ScriptIgnore]
        public List<Dictionary<string, string>> accsSttsList = new List<Dictionary<string, string>>();
        [System.Web.Script.Serialization.ScriptIgnore]
        public List<MoneyAccount> accounts = new List<MoneyAccount>();
        /// <summary>
        /// Read by getCurrentSequence: -1 means the main sequence, 0 upward an index into
        /// subsequences.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public int subSequenceNumber = 0;

        public MoneyWebSite() { }
        /// <summary>
        /// Loads the row with this docid; with no row the instance keeps its defaults, including an
        /// empty docid, so a later save inserts a new record.
        /// </summary>
        public MoneyWebSite(string docid, signInInfo sii)
        {
            var db = UsersData.getDBCommands(sii.encemail);
            var wh = new Dictionary<string, object>(); wh.Add("docid", docid);
            var dt = db.db.SelectWhere("moneywebsites", wh);
            if (dt == null || dt.Rows.Count == 0) return;
            init(dt.Rows[0], sii);
        }
        public MoneyWebSite(DataRow dr, signInInfo sii)
        {
            init(dr, sii);
        }
        /// <summary>
        /// Copies the row's columns into fields, then loads the play log, decodes accsStts and
        /// dwnstatus, and last loads the sequences, which can trigger a save when the stored
        /// account list no longer matches.
        /// </summary>
        public void init(DataRow dr, signInInfo sii)
        {
            docid = Convert.ToString(DataBase.getDataRowValue(dr, "docid"));
            label = Convert.ToString(DataBase.getDataRowValue(dr, "label"));
            url = Convert.ToString(DataBase.getDataRowValue(dr, "url"));
            domain = Convert.ToString(DataBase.getDataRowValue(dr, "domain"));
            domain2 = Convert.ToString(DataBase.getDataRowValue(dr, "domain2"));
            icon = Convert.ToString(DataBase.getDataRowValue(dr, "icon"));
            loginuser = Convert.ToString(DataBase.getDataRowValue(dr, "loginuser"));
            srvsetseq = Convert.ToString(DataBase.getDataRowValue(dr, "srvsetseq"));
            lstStatts = Convert.ToString(DataBase.getDataRowValue(dr, "lstStatts"));
            // Only the raw text is kept here; it is parsed into wm_dwnstatus near the end of init.
            _dwnstatus = Convert.ToString(DataBase.getDataRowValue(dr, "dwnstatus"));
            dwnmode = Convert.ToString(DataBase.getDataRowValue(dr, "dwnmode"));
            seqid = Convert.ToString(DataBase.getDataRowValue(dr, "seqid"));
            srvsetfail = Convert.ToString(DataBase.getDataRowValue(dr, "srvsetfail"));
            accs = Convert.ToString(DataBase.getDataRowValue(dr, "accs"));
            isPublic = Convert.ToString(DataBase.getDataRowValue(dr, "isPublic")) == "True";
            freq = Convert.ToString(DataBase.getDataRowValue(dr, "freq"));
            loginNum = Convert.ToString(DataBase.getDataRowValue(dr, "loginNum"));
            encCred = Convert.ToString(DataBase.getDataRowValue(dr, "encCred"));
            excludeAccs = Convert.ToString(DataBase.getDataRowValue(dr, "excludeAccs"));

            playLog = getPlayLog(this.docid, sii);

            accsStts = Convert.ToString(DataBase.getDataRowValue(dr, "accsStts"));
            if (accsStts != null && accsStts != "")
            {
                // A malformed accsStts leaves accsSttsList as it was, which is the empty
                // initializer list on a new instance.
                try { accsSttsList = CBJSONSerializer.instance.Deserialize<List<Dictionary<string, string>>>(accsStts); } catch { }
            }

            // A failed parse keeps the WebMacroStatus from the field initializer and a null result
            // is replaced below, so wm_dwnstatus is non-null once init finishes.
            try { wm_dwnstatus = new CBJSONSerializer().Deserialize<WebMacroStatus>(_dwnstatus); } catch { }
            if (wm_dwnstatus == null) wm_dwnstatus = new WebMacroStatus();
            
            loadSequences(sii);
        }

        /// <summary>
        /// Reads the user data entry named "plogs." plus docid; a null sii gives "" without
        /// reading.
        /// </summary>
        public static string getPlayLog(string docid, signInInfo sii)
        {
            if (sii == null) return "";
            string data = "";
            UsersData.loadData("plogs." + docid, out data, sii.encemail);
            return data;
        }
        /// <summary>
        /// Asks the server for the user's remote (aggregation) connections. The accounts in each
        /// connection's results are stored like imported ones (VerifyOrCreateAccount, then
        /// integrateData with their transactions). onDone runs once the reply is handled, also when
        /// there is no reply or no connection.
        /// </summary>
        public static void SyncRemoteConnections(signInInfo sii, Action onDone)
        {
            // The command carries the user's email and the serialized sign-in info; the callback
            // gets the response text in _resp.
            Talremex.GUI.ServerConection server = new Talremex.GUI.ServerConection(null);
            server.sendCommand("SyncRemoteConnections", sii.email, (_cmd, _arg, _resp, _respNum) =>
            {
                try
                {
                    // A null list is treated as empty; any parse or integration exception is
                    // swallowed so onDone still runs, but accounts after the failing one are not
                    // processed.
                    List<RemoteConnection> conns = CBJSONSerializer.instance.Deserialize<List<RemoteConnection>>(_resp);
                    foreach (RemoteConnection rc in conns ?? new List<RemoteConnection>())
                    {
                        if (rc.results == null) continue;
                        foreach (var res in rc.results)
                        {
                            if (res.accounts == null) continue;
                            foreach (var aacc in res.accounts)
                            {
                                MoneyAccount account = aacc.ToMoneyAccount();
                                // The domain comes from the result, else from the connection, else
                                // "".
                                account.domain = res.domain ?? rc.domain ?? "";
                                // Transactions are attached before VerifyOrCreateAccount so
                                // integrateData receives them; integration runs only when that
                                // call returns a non-empty docid.
                                if (aacc.transactions != null)
                                    aacc.transactions.ForEach(t => account.addTransaction(t.ToMoneyTransaction()));
                                account.docid = Talremex.DataExtraction.Integration.DataIntegrator.VerifyOrCreateAccount(account, null, sii.encemail, true);
                                if (!string.IsNullOrEmpty(account.docid))
                                    Talremex.DataExtraction.Integration.DataIntegrator.integrateData(account, sii.encemail, false);
                            }
                        }
                    }
                }
                catch (Exception) { }
                onDone?.Invoke();
            }, -1, CBJSONSerializer.instance.Serialize(sii));
        }
        /// <summary>
        /// Stores "" under the same key getPlayLog reads, so the next getPlayLog returns "".
        /// </summary>
        public static void clearPlayLog(string docid, signInInfo sii)
        {
            UsersData.saveData("plogs." + docid, "", sii.encemail);
        }
        /// <summary>
        /// Expects jsonCred to be a JSON array of objects with "type" and "value" keys. The full
        /// text is encrypted into encCred with a key made of a fixed prefix plus sii.encemail, so
        /// decrypting needs the same encemail.
        /// </summary>
        public void setCredentialsAndLoginuser(string jsonCred, signInInfo sii)
        {
            encCred = Crypto.EncryptStringAES(jsonCred, "CREDENTIALS_KEY_PLACEHOLDER" + sii.encemail);
            var list = CBJSONSerializer.instance.Deserialize<List<Dictionary<string, string>>>(jsonCred);
            var users = new List<Dictionary<string, string>>();
            // Builds loginuser: each password entry loses "value" and gains "valueLength".
            // Example: [{"type":"text","value":"bob"},{"type":"password","value":"secret"}] gives
            // a second entry with type "password" and valueLength "6". The item is added before
            // the edit, but it is the same dictionary object, so the edit still shows in users.
            foreach (var item in list)
            {
                users.Add(item);
                if (item.ContainsKey("type") && item["type"] == "password" && item.ContainsKey("value"))
                {
                    var passLenght = item["value"].Length;
                    // Only the deserialized copy loses the password; jsonCred is still the full
                    // text passed to the sequences below.
                    item.Remove("value");
                    item["valueLength"] = passLenght.ToString();
                }
            }
            loginuser = new CBJSONSerializer().Serialize(users);
            // The plaintext credentials go to the main sequence and to every subsequence, so all
            // of them log in with the same data.
            if (sequence != null) sequence.setLoginCredentialsJSON(jsonCred);
            if (subsequences != null)
                foreach (var sq in subsequences) sq.setLoginCredentialsJSON(jsonCred);
        }

        /// <summary>
        /// Does nothing without a loaded sequence; otherwise it re-encrypts the credentials
        /// currently held by the sequence and refreshes loginuser from them.
        /// </summary>
        public void setCredentialsAndLoginuserFromSequence(signInInfo sii)
        {
            if (sequence != null)
            {
                var loginSeq = sequence.getLoginCredentialsJSON(false, false);
                setCredentialsAndLoginuser(loginSeq, sii);
            }
        }
        /// <summary>
        /// Uses the same prefix-plus-encemail key as setCredentialsAndLoginuser; a different sii
        /// cannot read the stored credentials back.
        /// </summary>
        public string getJsonCredentials(signInInfo sii)
        {
            return Crypto.DecryptStringAES(encCred, "CREDENTIALS_KEY_PLACEHOLDER" + sii.encemail);
        }
        /// <summary>
        /// Returns a sorted JSON array of the values of entries whose type exists and is not
        /// "password". Example: "bob" and "acct1" give ["acct1","bob"]. Sorting makes the string
        /// comparison in save independent of field order.
        /// </summary>
        public string getUsernames(signInInfo sii)
        {
            var cJsonCred = getJsonCredentials(sii);
            var list = CBJSONSerializer.instance.Deserialize<List<Dictionary<string, string>>>(cJsonCred);
            var users = new List<string>();
            string users_str = "";
            if (list != null)
                foreach (var d in list)
                {
                    if (d.ContainsKey("type") && d["type"] != "password")
                    {
                        users.Add(d["value"]);
                    }
                }
            users = users.OrderBy(q => q).ToList();
            users_str = new CBJSONSerializer().Serialize(users);
            return users_str;
        }

        /// <summary>
        /// With no sequences row for this docid the sequence fields keep their current values.
        /// </summary>
        public void loadSequences(signInInfo sii)
        {
            var db = UsersData.getDBCommands(sii.encemail);
            var wh = new Dictionary<string, object>(); wh.Add("docid", docid);
            var dt = db.db.SelectWhere("sequences", wh);
            if (dt == null || dt.Rows.Count == 0) return;

            // When the main sequence has steps and at least one wrapper, its comma-joined account
            // IDs are compared with accs. A difference triggers save, so the moneywebsites row
            // follows the sequence.
            sequence = new WebMacroSequence(Convert.ToString(DataBase.getDataRowValue(dt.Rows[0], "sequence")), true);
            if (sequence != null && (sequence.Lenght > 0) && (sequence.getWrappersNumber() > 0))
            {
                var newAccs = sequence.getAccountsIDs();
                //if sequences doesn't have the current accs - they probably changed in the server seqs - need to save it
                if ((accs.Length == 0 && newAccs.Length > 0) || accs.CompareTo(newAccs) != 0)
                    save(sii);
            }
            publicSequence = new WebMacroSequence(Convert.ToString(DataBase.getDataRowValue(dt.Rows[0], "publicSequence")), true);

            subsequences = new List<WebMacroSequence>();
            // save joins subsequences with ',' and this splits on ','. The round trip holds only
            // while no saved sequence string contains a comma.
            var subseqsStr = Convert.ToString(DataBase.getDataRowValue(dt.Rows[0], "subsequences"));
            if (subseqsStr != null && subseqsStr != "")
            {
                var seqStrs = subseqsStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var seqStr in seqStrs)
                {
                    if (seqStr == "") continue;
                    var sq = new WebMacroSequence(seqStr, true);
                    subsequences.Add(sq);
                }
            }
        }

        /// <summary>
        /// A null or zero-size image clears the icon; otherwise the base64 PNG text is stored as a
        /// data URI wrapped in literal double quotes.
        /// </summary>
        public void setIcon(Image iconImage)
        {
            if (iconImage == null || iconImage.Size.IsEmpty) { icon = ""; return; }
            var strIcon = ImageToString.GetStringFromImage(iconImage);
            icon = "\"data:image/png;base64," + strIcon + "\"";
        }

        /// <summary>
        /// Returns the docid written, or "" without touching the database when sii is null. Order:
        /// the moneywebsites row, then the sequences row under the same docid, then the play log.
        /// </summary>
        public string save(signInInfo sii)
        {
            if (sii == null) return "";

            var db = UsersData.getDBCommands(sii.encemail);
            var _values = new Dictionary<string, object>();
            _values.Add("label", label);
            _values.Add("url", url);
            _values.Add("domain2", domain2);
            _values.Add("domain", domain);
            _values.Add("loginNum", loginNum);
            _values.Add("encCred", encCred);
            _values.Add("icon", icon);
            _values.Add("srvsetseq", srvsetseq);
            _values.Add("lstStatts", lstStatts);
            _values.Add("excludeAccs", excludeAccs);
            _values.Add("dwnmode", dwnmode);
            _values.Add("seqid", seqid);
            _values.Add("srvsetfail", srvsetfail);
            _values.Add("isPublic", isPublic ? "True" : "False");
            // These two columns are always written empty in moneywebsites; the full sequences are
            // written to the sequences table at the end.
            _values.Add("publicSequence", "");
            _values.Add("sequence", "");
            if (wm_dwnstatus == null) wm_dwnstatus = new WebMacroStatus();
            _dwnstatus = new CBJSONSerializer().Serialize(wm_dwnstatus);
            _values.Add("dwnstatus", _dwnstatus);

            // accs is rebuilt on every save. With a user sequence, statuses and loginuser are
            // refreshed from it. With only a public sequence, a copy becomes the user sequence and
            // accsStts and loginuser keep their old values. With neither, accs is saved as "".
            accs = "";
            if (sequence != null)
            {
                sequence.optimize_sequences();
                accs = sequence.getAccountsIDs();
                accsSttsList = getAccounsStatusList();
                accsStts = CBJSONSerializer.instance.Serialize(accsSttsList);
                loginuser = sequence.getLoginCredentialsJSON(false, true);
            }
            else if (publicSequence != null)
            {
                sequence = publicSequence.getCopy();
                sequence.optimize_sequences();
                accs = sequence.getAccountsIDs();
            }

            _values.Add("accs", accs);
            _values.Add("accsStts", accsStts);
            _values.Add("loginuser", loginuser);

            //insert or update
            if (docid == "")
            {
                // Only new sites that are public or carry a public sequence are merged. An
                // existing public site with a public sequence, a shared domain in any
                // domain/domain2 pairing and an equal sorted user list lends its docid. The write
                // below then updates that site instead of inserting a duplicate.
                if (isPublic || hasPublicSequence)
                {
                    //check if there is already a website with the same user - keeping only one required
                    var wh = new Dictionary<string, object>(); wh.Add("domain", "\"" + domain + "\"");
                    var dt = db.db.SelectWhere("moneywebsites", wh);
                    var users = getUsernames(sii);
                    if (dt != null)
                        foreach (DataRow row in dt.Rows)
                        {
                            var site = new MoneyWebSite(row, sii);
                            if (!(site.isPublic && site.hasPublicSequence) || (site.docid == docid)) continue;
                            if (((site.domain == domain) || (site.domain2 == domain) || (site.domain == domain2) || (site.domain2 == domain2)))
                            {
                                var site_users = site.getUsernames(sii);
                                // Compares serialized JSON strings, so the lists match only when
                                // they hold the same names; sorting in getUsernames makes order
                                // irrelevant.
                                if (users == site_users)
                                {
                                    docid = site.docid;
                                    break;
                                }
                            }
                        }
                }
            }
            _values.Add("freq", freq);
            // A null docid is handled like an empty one: insert runs and its returned id becomes
            // docid.
            if (docid != "" && docid != null)
            {
                _values.Add("docid", docid);
                db.update("moneywebsites", ref _values);
            }
            else
                docid = db.insert("moneywebsites", ref _values);

            // Clearing sequenceChanged after the row is written marks both sequences as matching
            // what is stored.
            if (publicSequence != null)
                publicSequence.sequenceChanged = false;
            if (sequence != null)
                sequence.sequenceChanged = false;

            //saving play log
            var playLogs = new Dictionary<string, List<string>>();
            if (sequence != null && wm_dwnstatus.status != "ok")
            {
                var plog = sequence.getPlayLog();
                if (plog.Count > 0) playLogs.Add(playLogs.Count.ToString(), plog);
            }

            //moneywebsites table contains account without password, sequences table the complete one
            var vals = new Dictionary<string, object>();
            vals.Add("docid", docid);
            if (sequence != null) vals.Add("sequence", sequence.getSaveString(false, false));
            else vals.Add("sequence", "");
            if (publicSequence != null)
                vals.Add("publicSequence", publicSequence.getCopy().getSaveString(true, true));
            else vals.Add("publicSequence", "");
            if (subsequences != null)
            {
                // Null subsequences are skipped while joining, so the stored list can be shorter
                // than the in-memory one.
                var subsequences_str = "";
                foreach (var sq in subsequences)
                {
                    if (sq != null)
                    {
                        if (subsequences_str.Length > 0) subsequences_str += ",";
                        subsequences_str += sq.getCopy().getSaveString(false, false);
                    }
                }
                vals.Add("subsequences", subsequences_str);
            }

            // Only the play log loaded by init is written back; an empty one leaves the stored
            // entry unchanged.
            if (playLog.Length > 0) UsersData.saveData("plogs." + docid, playLog, sii.encemail);

            db.db.Hit("sequences", vals);

            return docid;
        }
        /// <summary>
        /// Removes the record from both tables by docid; a null sii makes it a no-op.
        /// </summary>
        public static void delete(string docid, signInInfo sii)
        {
            if (sii == null) return;
            var db = UsersData.getDBCommands(sii.encemail);
            var vals = new Dictionary<string, object>(); vals.Add("docid", docid);
            db.delete("moneywebsites", ref vals);
            var wh = new Dictionary<string, object>(); wh.Add("docid", docid);
            db.delete("sequences", ref wh);
        }

        public string getPretyName()
        {
            return getDomainPretyName(domain, domain2);
        }
        public static string getDomainPretyName(string domain, string domain2 = "")
        {
            var retName = domain;
            if (string.IsNullOrEmpty(retName)) retName = domain2;
            if (retName == null) return "";
            var dsArr = retName.Split(new char[] { '.' });
            if ((dsArr.Length == 3) || (dsArr.Length == 4))
            {
                retName = dsArr[1];
                if (retName.Length > 1) retName = retName[0].ToString().ToUpper() + retName.Substring(1);
            }
            return retName;
        }

        public int replaceAllWebsitesCredentialsByDomain(signInInfo sii, string dwnstatus = "pswchnged", string original_loginuser = "")
        {
            int ret = 0;
            //find websites with same user domain
            var wh = new Dictionary<string, object>();
            // Each non-empty domain becomes a quoted filter and both together add "action" "OR";
            // with no domain at all nothing is queried and 0 is returned.
            if (!string.IsNullOrEmpty(this.domain)) wh.Add("domain", "\"" + this.domain + "\"");
            if (!string.IsNullOrEmpty(this.domain2)) wh.Add("domain2", "\"" + this.domain2 + "\"");
            if (wh.Count == 0) return 0;
            if (wh.Count > 1) wh.Add("action", "OR");
            var db = UsersData.getDBCommands(sii.encemail);
            var dt = db.db.SelectWhere("moneywebsites", wh);
            // Requires a loaded sequence. Other sites are matched by login user names:
            // original_loginuser when given, else the names from this sequence, so callers can
            // match sites that still hold a different name list.
            var loginName = original_loginuser == "" ? sequence.getLoginUserNamesJSON() : original_loginuser;
            // This site's encrypted credentials are first refreshed from its own sequence, then
            // decrypted once so the same plaintext is copied to each match.
            setCredentialsAndLoginuserFromSequence(sii);
            var cred = getJsonCredentials(sii);

            if (dt != null)
            {
                sequence.optimize_sequences();
                foreach (DataRow row in dt.Rows)
                {
                    try
                    {
                        var site = new MoneyWebSite(row, sii);
                        // A row qualifies when it is another site, shares a domain in any pairing
                        // and has the same login names. It then takes this sequence's credentials,
                        // the re-encrypted credentials and, unless dwnstatus is "", that status,
                        // and is saved.
                        if (site.docid == this.docid) continue;
                        if ((site.domain != this.domain) && (site.domain2 != this.domain) && (site.domain != this.domain2) && (site.domain2 != this.domain2))
                            continue;
                        var otherLoginName = site.sequence.getLoginUserNamesJSON();
                        if (loginName != otherLoginName) continue;
                        var changed = site.sequence.replaceCredentials(this.sequence);
                        site.setCredentialsAndLoginuser(cred, sii);
                        if (dwnstatus != "")
                            site.wm_dwnstatus.setStatus(dwnstatus);
                        site.save(sii);
                    }
                    catch (Exception e) { ErrorLogger.logError("exception at replaceAllWebsitesCredentialsByDomain", e.Message, e); }
                    // Rows skipped by continue are not counted; a row whose processing throws is
                    // logged and still counted.
                    ret++;
                }
            }
            return ret;
        }
        /// <summary>
        /// Requires a loaded sequence. Removes each of this site's account IDs from other sites
        /// that share a domain and login names, and returns the total number of removals.
        /// </summary>
        public int removeAllRepeatedAccountsByDomain(signInInfo sii)
        {
            var accounts = sequence.getAccountsIDs().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            int ret = 0;
            var wh = new Dictionary<string, object>(); wh.Add("domain", "\"" + this.domain + "\"");
            wh.Add("domain2", "\"" + this.domain2 + "\""); wh.Add("action", "OR");
            var db = UsersData.getDBCommands(sii.encemail);
            var dt = db.db.SelectWhere("moneywebsites", wh);
            var loginName = sequence.getLoginUserNamesJSON();
            if (dt != null)
            {
                sequence.optimize_sequences();
                foreach (DataRow row in dt.Rows)
                {
                    var site = new MoneyWebSite(row, sii);
                    if (site.docid == this.docid) continue;
                    if ((site.domain != this.domain) && (site.domain2 != this.domain) && (site.domain != this.domain2) && (site.domain2 != this.domain2))
                        continue;
                    var otherLoginName = site.sequence.getLoginUserNamesJSON();
                    if (loginName != otherLoginName) continue;

                    bool changed = false;
                    foreach (var accid in accounts)
                    {
                        // removeAccountFromSequence saves the site on each call. After the extra
                        // save below, save has reset accs from what remains in the sequence, so a
                        // blank accs means no accounts are left and the site is deleted.
                        var ch = site.removeAccountFromSequence(accid, sii);
                        if (ch) ret++;
                        changed |= ch;
                    }
                    if (changed)
                    {
                        site.save(sii);
                        if ((site.accs == null) || (site.accs.Trim() == ""))
                            delete(site.docid, sii);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Rebuilds statuses and saves even when nothing was removed; returns true only when
        /// removeAccount reports at least one removal.
        /// </summary>
        public bool removeAccountFromSequence(string accountID, signInInfo sii)
        {
            if (sequence == null) return false;
            var removed = sequence.removeAccount(accountID);
            updateAccountsStatuses();
            save(sii);
            return removed > 0;
        }
        /// <summary>
        /// Rows whose domain and domain2 differ hand their pair to this site, the last such row
        /// winning. Rows where the two are equal are collected, and after the loop each one gets
        /// this site's final pair and freq and is saved. Example: rows (a.com,a.com) and
        /// (a.com,b.com) leave this site with (a.com,b.com) and rewrite the first row to match.
        /// </summary>
        public int normalizeAllWebsitesDomains(signInInfo sii)
        {
            int ret = 0;
            //find websites with equal domain
            var wh = new Dictionary<string, object>();
            wh.Add("domain", "\"" + this.domain + "\"");
            wh.Add("domain2", "\"" + this.domain2 + "\""); wh.Add("action", "OR");
            var db = UsersData.getDBCommands(sii.encemail);
            var dt = db.db.SelectWhere("moneywebsites", wh);
            var loginName = sequence.getLoginUserNamesJSON();
            var websitesToUpdate = new List<MoneyWebSite>();

            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    var site = new MoneyWebSite(row, sii);
                    if (site.domain != site.domain2)
                    {
                        this.domain = site.domain;
                        this.domain2 = site.domain2;
                        continue;
                    }
                    websitesToUpdate.Add(site);
                }
                foreach (var site in websitesToUpdate)
                {
                    site.domain = this.domain;
                    site.domain2 = this.domain2;
                    site.freq = freq;
                    site.save(sii);
                }
            }
            return ret;
        }
        public void clearAccountsStatus()
        {
            accsSttsList.Clear();
        }
        public void addAccountsStatus(string accid, string status, string newtrans, string acty, string acsty)
        {
            accsSttsList.Add(getAccountsStatusDic(accid, status, newtrans, acty, acsty));
        }
        /// <summary>
        /// Builds one status entry with keys docid, acty, acsty, stts, nt and dt, where dt is the
        /// current UTC time in WrapperDate's sortable text form.
        /// </summary>
        Dictionary<string, string> getAccountsStatusDic(string accid, string status, string newtrans, string acty, string acsty)
        {
            var dic = new Dictionary<string, string>();
            dic.Add("docid", accid);
            dic.Add("acty", acty);
            dic.Add("acsty", acsty);
            dic.Add("stts", status);
            dic.Add("nt", newtrans);
            var dt = WrapperDate.toStringSortableDateTime(DateTime.UtcNow);
            dic.Add("dt", dt);
            return dic;
        }
        public List<Dictionary<string, string>> getAccounsStatusList()
        {
            return accsSttsList;
        }
        /// <summary>
        /// Runs only with a loaded sequence; otherwise it returns an empty list and leaves
        /// accsSttsList unchanged.
        /// </summary>
        public List<Dictionary<string, string>> resetAccounsStatusList(string status)
        {
            var newStatus = new List<Dictionary<string, string>>();
            if (sequence != null)
            {
                sequence.optimize_sequences();
                var accounts = sequence.getAccountsIDs();
                // Walks the stored accs list and matches entries by position: an existing entry is
                // reused only when the next unused one has the same docid. Example: accs "a,b,c"
                // with entries [a,c] gives a (reused), b (new), c (reused), all with the new
                // status and time.
                var accs_list = accs.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                int i = 0;
                foreach (var acc in accs_list)
                {
                    if ((i < accsSttsList.Count) && (accsSttsList[i]["docid"] == acc))
                    {
                        accsSttsList[i]["stts"] = status;
                        accsSttsList[i]["dt"] = WrapperDate.toStringSortableDateTime(DateTime.UtcNow);
                        newStatus.Add(accsSttsList[i]);
                        i++;
                    }
                    else
                    {
                        // Unmatched accounts get a new entry with empty new-transaction count and
                        // types.
                        newStatus.Add(getAccountsStatusDic(acc, status, "", "", ""));
                    }
                }
                accsSttsList = newStatus;
            }
            return newStatus;
        }
        /// <summary>
        /// Rebuilds accsSttsList from the wrap actions' schemas and returns how many entries were
        /// added. accs is emptied here and refilled by the next save. An exception is logged and
        /// gives 0, keeping the entries added before it.
        /// </summary>
        public int updateAccountsStatuses()
        {
            try
            {
                if (sequence == null) return 0;
                int ret = 0;
                clearAccountsStatus();
                accs = "";
                foreach (var act in sequence.getWrapActions())
                {
                    if (act.actionType == WebMacroAction.ActionTypes.Wrap && act.webWrapper != null)
                    {
                        string accountIds = "";
                        var idIndex = new Dictionary<string, int>();
                        var accountStatus = new Dictionary<string, string>();
                        var transactionsnumber = new Dictionary<string, int>();
                        int index = -1;
                        // Schemas are grouped by accountID. The first schema of an account records
                        // its index and status, newtrans counts are summed, and an "ok" status or
                        // a positive count makes the account "ok" for the rest of this action.
                        foreach (var sc in act.webWrapper.wrapperSchemas)
                        {
                            index++;
                            if (!idIndex.ContainsKey(sc.accountID))
                            {
                                accountIds += sc.accountID + ",";
                                idIndex[sc.accountID] = index;
                                accountStatus[sc.accountID] = sc.status;
                                transactionsnumber[sc.accountID] = 0;
                            }
                            //new transactions need to be updated in all accounts - table and list of statuses
                            int ntn = 0;
                            // Empty or non-numeric newtrans is ignored. Example: account A with
                            // schemas (notfound, "2") then (ok, "3") ends with total 5, status
                            // "ok" and index 1.
                            if (sc.newtrans != null && sc.newtrans != "" && int.TryParse(sc.newtrans, out ntn))
                            {
                                transactionsnumber[sc.accountID] += ntn;
                                if (ntn > 0) accountStatus[sc.accountID] = "ok";
                            }
                            //account not found in the current wrapper table doesn't mean the account table wasn't created by a previous wrapper in the sequence - it just didn't try to create the account new
                            if (sc.status == "ok")
                            {
                                // An "ok" schema also becomes the one whose accountType and
                                // subType are reported. "notfound" applies only while the account
                                // is not yet "ok", and any other status counts only when it comes
                                // from the account's first schema.
                                idIndex[sc.accountID] = index;
                                accountStatus[sc.accountID] = "ok";
                            }
                            else if (sc.status == "notfound" && (accountStatus[sc.accountID] != "ok"))
                            {
                                accountStatus[sc.accountID] = "notfound";
                            }
                        }
                        // One entry per distinct account within this action; an account found in
                        // two wrap actions gets two entries.
                        foreach (var idx in idIndex)
                        {
                            var sc = act.webWrapper.wrapperSchemas[idx.Value];
                            addAccountsStatus(sc.accountID, accountStatus[sc.accountID], transactionsnumber[sc.accountID].ToString(), sc.accountType, sc.subType);
                            ret++;
                        }
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                ErrorLogger.logError("updateAccountsStatuses Exception", e.Message, e);
            }
            return 0;
        }
        /// <summary>
        /// Splits csSequences on ','. The first string is taken as the login sequence, and the
        /// first string with wrapper account types becomes publicSequence and, as a copy linked to
        /// that login, the main sequence. Later strings with wrapper types become subsequences that
        /// log in through the main sequence. Nothing is saved here.
        /// </summary>
        public void setPublicSequences(string csSequences, signInInfo sii)
        {
            var w = this; w.isPublic = true;
            w.dwnmode = "auto";
            var parsedSequences = csSequences.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            int seqNum = -1;
            int wrapSeqNum = -1;
            var logLoginNum = 0;
            w.subsequences = new List<WebMacroSequence>();
            WebMacroSequence firstLoginSequence = null;
            // Credentials are decrypted once and applied to the main sequence and to each
            // subsequence; errors while applying them to the main sequence are ignored.
            var credentials = w.getJsonCredentials(sii);
            foreach (string str in parsedSequences)
            {
                seqNum++;
                var csSeq = new WebMacroSequence(str, true);
                if (seqNum == 0) firstLoginSequence = csSeq;
                if (csSeq.getWrapperAccountTypes().Count > 0)
                {
                    wrapSeqNum++;
                    if (wrapSeqNum == 0)
                    {
                        w.publicSequence = csSeq;
                        w.sequence = csSeq.getCopy();
                        w.sequence.setLoginSequence(firstLoginSequence);
                        // With a positive loginNum, the first inner sequence of the first string
                        // and of every string without wrapper types is added as a login before
                        // setLoginSequenceNum receives the count.
                        if ((w.loginNum != "") && (w.loginNum != null) && (w.loginNum != "0") && int.TryParse(w.loginNum, out logLoginNum) && (logLoginNum > 0))
                        {
                            // the site's logins: the first sequence's and those of the sequences that only log in
                            foreach (string lstr in parsedSequences)
                            {
                                var lseq = new WebMacroSequence(lstr, true);
                                if ((lstr == parsedSequences[0] || lseq.getWrapperAccountTypes().Count == 0) && lseq.getSequences().Count > 0)
                                    w.sequence.addLoginSequence(lseq.getSequences()[0]);
                            }
                            w.sequence.setLoginSequenceNum(logLoginNum);
                        }
                        if (credentials.Length > 0)
                        {
                            try { w.sequence.setLoginCredentialsJSON(credentials); }
                            catch { }
                        }
                    }
                    else
                    {
                        var copySeq = new WebMacroSequence(str, true);
                        copySeq.setLoginSequence(w.sequence);
                        copySeq.setLoginCredentialsJSON(credentials);
                        w.subsequences.Add(copySeq);
                    }
                }
            }

        }
        /// <summary>
        /// -1 picks the main sequence and an in-range index picks that subsequence; an index past
        /// the end or an empty subsequence list falls back to the main sequence.
        /// </summary>
        public WebMacroSequence getCurrentSequence()
        {
            if (subSequenceNumber == -1) return sequence;
            if ((subsequences.Count > 0) && (subSequenceNumber < subsequences.Count))
                return subsequences[subSequenceNumber];
            return sequence;
        }
    }
}
