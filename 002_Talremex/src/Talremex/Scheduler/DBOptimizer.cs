/*
 * Runs maintenance over one user's local database and starts cloud sync. optimizeUserData is the
 * main pass. It restores a database file from its .old copy if needed, deletes transactions whose
 * account is gone, and refreshes balances. It then walks all transactions in a sort order that
 * puts repeats next to each other, deleting adjacent repeats and correcting dorder and the accas
 * flag. After that it runs the account, label and setting duplicate removers and
 * ApplyFixesPerVersion. syncUserData picks a cloud backend from the "cloud" setting, updates the
 * server's sync permission when needed and starts a delta sync unless one is already running;
 * exportLabels and importLabels round-trip the moneylabels table through a JSON blob saved under
 * "lbls".
 */
using Talremex.Database;
using Talremex.DataExtraction.Integration;
using Talremex.DataExtraction.Web;
using Talremex.GUI;
using Talremex.MoneyManager;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Talremex.Cloud;

namespace Talremex.Scheduler
{
    public partial class DBOptimizer
    {
        /// <summary>
        /// Each stage sits in its own try block, so a failure in one stage does not stop the later
        /// ones. Only an exception thrown outside those blocks reaches the outer handler, which
        /// logs its message and stack trace.
        /// </summary>
        public static void optimizeUserData(FFUser.signInInfo sii)
        {
            try
            {
                string useremail = sii.encemail;
                try
                {
                    // If userdata.cb is missing but userdata.cb.old exists, the old file is
                    // renamed back into place before getDBCommands is called below. Any file error
                    // here is ignored.
                    string LocalDBFileName = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
                    if (!File.Exists(LocalDBFileName))
                    {
                        if (File.Exists(LocalDBFileName + ".old"))
                        {
                            File.Move(LocalDBFileName + ".old", LocalDBFileName);
                        }
                    }
                }
                catch { }

                DataBaseCommands dbc = UsersData.getDBCommands(useremail);
                GUICommandHandler.GetUserSettings(dbc);

                //remove transactions of deleted accounts
                try
                {
                    // The correlated subquery finds a row only when some moneyaccounts docid
                    // equals the transaction's accountID, so every transaction that points at a
                    // missing account is removed.
                    dbc.db.ExecuteNonQuery(@"DELETE FROM transactions WHERE transactions.accountID NOT IN (select docid from moneyaccounts where docid=transactions.accountID)");
                }
                catch (Exception) { };

                DataIntegrator.refresh_accounts_balance(useremail);

                try
                {
                    dbc.db.restoreTempTable("", "");
                }
                catch { }

                try
                {
                    int nUpdatedTrans = 0;
                    Dictionary<string, object> criteria_0 = new Dictionary<string, object>();
                    // Accounts are mapped by docid. A transaction whose accountID has no entry is
                    // skipped entirely: it is neither corrected nor used as the previous row.
                    DataTable dtAccounts = dbc.db.SelectAll("moneyaccounts", ref criteria_0);
                    Dictionary<string, MoneyAccount> moneyAccounts = new Dictionary<string, MoneyAccount>();
                    if (dtAccounts != null && dtAccounts.Rows != null && dtAccounts.Rows.Count > 0)
                    {
                        foreach (DataRow r in dtAccounts.Rows)
                        {
                            MoneyAccount a = new MoneyAccount(r);
                            moneyAccounts[a.docid] = a;
                        }
                    }
                    criteria_0 = new Dictionary<string, object>();
                    // Sorting by date, description, amount and account puts candidate repeats on
                    // consecutive rows, so each row is compared only with the last kept row. A
                    // deleted row never becomes prevTrans, so in a run of three identical rows the
                    // second and third are each compared with the first and both are deleted.
                    criteria_0.Add("order", "transactionDate,description,ammount,accountID,dorder DESC");
                    DataTable dtTrans = dbc.db.SelectWhere("transactions", criteria_0);
                    MoneyTransaction prevTrans = null;
                    DataRow prevRow = null;
                    int dups = 0;
                    if (dtTrans != null && dtTrans.Rows != null && dtTrans.Rows.Count > 0)
                    {
                        foreach (DataRow r in dtTrans.Rows)
                        {
                            MoneyTransaction t = new MoneyTransaction(r);
                            if (moneyAccounts.ContainsKey(t.accountID))
                            {
                                // criteria_1 collects column changes for this row. It stays null
                                // when nothing needs correcting, and then no update is issued.
                                Dictionary<string, object> criteria_1 = null;
                                MoneyAccount ma = moneyAccounts[t.accountID];
                                // For "ca" accounts, a transaction is a repeat when it has the
                                // same date and amount as the previous row, a dorder that differs
                                // from its date, a missing or equal balance, and the same
                                // description. The previous row must belong to the same account.
                                if (prevTrans != null && ma.accountType == "ca" && t.accountID == prevTrans.accountID && t.dorder != t.transactionDate && t.transactionDate == prevTrans.transactionDate && t.ammount == prevTrans.ammount)
                                {
                                    // A NaN balance means no balance was recorded, and such a row
                                    // counts as matching whatever the previous balance was.
                                    if (double.IsNaN(t.balance) || t.balance == prevTrans.balance)
                                    {
                                        if (r["description"].ToString() == prevRow["description"].ToString())
                                        {
                                            Dictionary<string, object> criteria_2 = new Dictionary<string, object>();
                                            criteria_2.Add("docid", t.docid);
                                            dbc.db.Delete("transactions", ref criteria_2);
                                            dups++;
                                            continue;
                                        }
                                    }
                                }
                                // For "cc" accounts of one specific domain, a repeat needs dorder
                                // equal to its date, which is the opposite of the "ca" rule. It
                                // also needs the same date, amount and description as the previous
                                // kept row; balance is not checked.
                                if (prevTrans != null && ma.accountType == "cc" && t.dorder == t.transactionDate && ma.domain == "www.leumi-card.co.il" && t.transactionDate == prevTrans.transactionDate && t.ammount == prevTrans.ammount)
                                {
                                    if (r["description"].ToString() == prevRow["description"].ToString())
                                    {
                                        Dictionary<string, object> criteria_2 = new Dictionary<string, object>();
                                        criteria_2.Add("docid", t.docid);
                                        dbc.db.Delete("transactions", ref criteria_2);
                                        dups++;
                                        continue;
                                    }
                                }
                                // A row that has a date but an empty dorder gets its dorder filled
                                // from the transaction date.
                                if (t.transactionDate.Length > 0 && t.dorder.Length == 0)
                                {
                                    if (criteria_1 == null)
                                    {
                                        criteria_1 = new Dictionary<string, object>();
                                    }
                                    criteria_1.Add("dorder", t.transactionDate);
                                }
                                // accas is realigned with the sign of the amount: a negative
                                // amount marked "i" becomes "e", and a positive amount marked "e"
                                // becomes "i". A zero amount keeps its flag. At most one of these
                                // two branches can match, so criteria_1 never gets "accas" added
                                // twice.
                                if (t.accas == "i" && t.ammount < 0)
                                {
                                    if (criteria_1 == null)
                                    {
                                        criteria_1 = new Dictionary<string, object>();
                                    }
                                    criteria_1.Add("accas", "e");
                                }
                                if (t.accas == "e" && t.ammount > 0)
                                {
                                    if (criteria_1 == null)
                                    {
                                        criteria_1 = new Dictionary<string, object>();
                                    }
                                    criteria_1.Add("accas", "i");
                                }
                                if (criteria_1 != null && criteria_1.Count > 0)
                                {
                                    // docid is added last to identify the row. nUpdatedTrans
                                    // counts issued updates, not the value returned in ok.
                                    criteria_1.Add("docid", t.docid);
                                    bool ok = dbc.update("transactions", ref criteria_1);
                                    nUpdatedTrans++;
                                }
                                // Only kept rows become the baseline for the next comparison.
                                prevTrans = t;
                                prevRow = r;
                            }

                        }

                        // The summary is written only when some row was updated, so a pass that
                        // deleted repeats but updated nothing writes no log line.
                        if (nUpdatedTrans > 0)
                        {
                            GUICommandHandler.getInstance().clickLog(@"DBOptimizer: " + nUpdatedTrans.ToString() + @" ca trans. corrected. " +
                                dups.ToString() + @" repeated trans. deleted");
                        }
                    }


                    // These further duplicate passes run only if the transaction loop above did
                    // not throw.
                    DataIntegrator.recognizeAndRemoveDuplicatetransaction(useremail);
                    RemoveDuplicates(sii);
                }
                catch (Exception) { }
                // Runs even when the transaction pass failed, because that pass's exceptions are
                // caught just above.
                ApplyFixesPerVersion(sii);
            }
            catch (Exception ex_81)
            {
                GUICommandHandler.getInstance().clickLog("Error at optimizeUserData. " + ex_81.Message + ". " + ex_81.StackTrace);
            }
        }

        /// <summary>
        /// Runs the three duplicate passes in a fixed order: accounts, then labels, then settings.
        /// Each pass opens its own DataBaseCommands for the user.
        /// </summary>
        public static void RemoveDuplicates(FFUser.signInInfo sii)
        {
            RemoveDuplicateAccounts(sii);
            RemoveDuplicateLabels(sii);
            RemoveDuplicateSettings(sii);
        }
        public static void RemoveDuplicateAccounts(FFUser.signInInfo sii)
        {
            Dictionary<string, MoneyAccount> dic = new Dictionary<string, MoneyAccount>();
            DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
            List<MoneyAccount> accounts = MoneyAccount.loadAccounts(dbc);
            int total = 0;
            int merged = 0;
            int deleted = 0;
            // Ordering by docid decides which copy survives: the first account in docid order with
            // a given key is kept, and later ones are merged into it or deleted. The key uses
            // externalID when it is set and label otherwise, plus domain, currency and usernames.
            // For example, two accounts on the same domain with no externalID and the same label,
            // currency and usernames share a key.
            accounts = accounts.OrderBy(a => a.docid).ToList();
            accounts.ForEach(a =>
            {
                var key = string.IsNullOrEmpty(a.externalID) ? $"{a.domain}-{a.label}-{a.currencyCode}-{a.usernames}" : $"{a.domain}-{a.externalID}-{a.currencyCode}-{a.usernames}";
                if (!dic.ContainsKey(key))
                {
                    dic[key] = a;
                    return;
                }
                total++;
                // A duplicate that has transactions is merged, with its own docid first and the
                // kept account's docid second. It counts as merged only when the call returns a
                // positive value. A duplicate with no transactions is deleted outright.
                if (a.hasTransactions(dbc))
                {
                    if (DataIntegrator.mergeAccounts(a.docid, dic[key].docid, sii.encemail) > 0)
                    {
                        merged++;
                    }
                }
                else
                {
                    deleted++;
                    a.Delete(dbc);
                }
            });
            if (deleted + merged > 0)
            {
                // The "deleted" figure in this log line is the sum of deleted and merged.
                GUICommandHandler.getInstance().clickLog($"DUPLICATE ACCOUNTS: total:{total}, deleted: {deleted + merged} merged: {merged}");
            }
        }

        public static void RemoveDuplicateLabels(FFUser.signInInfo sii)
        {
            Dictionary<string, MoneyLabel> dic = new Dictionary<string, MoneyLabel>();
            DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
            // Labels arrive grouped by label, and only groups with more than one entry are
            // examined. Within a group the key also includes prt and parentID, so labels with the
            // same name but different parents are not treated as duplicates. The first label seen
            // for each key is kept.
            var labelsDic = MoneyLabel.LoadMoneyLabelsByLabels(dbc);
            int total = 0;
            int merged = 0;
            int deleted = 0;
            labelsDic.Keys.ToList().ForEach(lbl =>
            {
                var _dup = labelsDic[lbl];
                if (_dup.Count > 1)
                {
                    for (int i = 0; i < _dup.Count; i++)
                    {
                        MoneyLabel ml = _dup[i];
                        var key = $"{ml.label}-{ml.prt}-{ml.parentID}";
                        if (!dic.ContainsKey(key))
                        {
                            dic[key] = ml;
                            continue;
                        }
                        total++;
                        // Only duplicates without transactions are removed; duplicates with
                        // transactions are counted in total and left in place. deleted counts
                        // delete attempts and merged counts deletes that returned true, and the
                        // log reports them as "merged out of deleted".
                        if (!ml.hasTransactions(dbc))
                        {
                            deleted++;
                            if (ml.Delete(dbc))
                            {
                                merged++;
                            }
                        }
                    }
                }

            });
            if (deleted + merged > 0)
            {
                GUICommandHandler.getInstance().clickLog($"DUPLICATE LABELS: total:{total}, deleted: {merged} out of {deleted}");
            }
        }
        public static void RemoveDuplicateSettings(FFUser.signInInfo sii)
        {
            try
            {
                Dictionary<string, UserSetting> dic = new Dictionary<string, UserSetting>();
                DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
                // Settings are grouped by label. In any group with more than one entry, the first
                // setting is kept and every later one with the same label (null treated as empty)
                // is deleted. The log reports the number of attempted deletions.
                var dic_ = UserSetting.LoadByLabels(dbc);
                int total = 0;
                int merged = 0;
                int deleted = 0;
                dic_.Keys.ToList().ForEach(lbl =>
                {
                    var _dup = dic_[lbl];
                    if (_dup.Count > 1)
                    {
                        for (int i = 0; i < _dup.Count; i++)
                        {
                            UserSetting ml = _dup[i];
                            var key = $"{ml.label ?? ""}";
                            if (!dic.ContainsKey(key))
                            {
                                dic[key] = ml;
                                continue;
                            }
                            deleted++;
                            if (ml.Delete(dbc))
                            {
                                merged++;
                            }
                        }
                    }

                });
                if (deleted + merged > 0)
                {
                    GUICommandHandler.getInstance().clickLog($"DUPLICATE USER SETTING: deleted {deleted}");
                }
            }
            catch (Exception e)
            {
                GUICommandHandler.getInstance().clickLog("Error at RemoveDuplicateSettings. " + e.Message + ". " + e.StackTrace);
            }
        }

        /// <summary>
        /// Works on the last signed-in user. It sets the crpkey fields of the two web macro classes
        /// from that user's encpass and encemail, then deletes every moneywebsites row whose domain
        /// is null or empty. Any exception, including one caused by a null user, is swallowed.
        /// </summary>
        public static void onAppStart()
        {
            try
            {
                FFUser.signInInfo sii = GUICommandHandler.getLastUserSii();
                DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
                WebMacroHTMLElement.crpkey = sii.encpass;
                WebMacroSequence.crpkey = sii.encemail;
                Dictionary<string, object> criteria_0 = new Dictionary<string, object>();
                DataTable dtMws = dbc.db.SelectWhere("moneywebsites", criteria_0);
                if (dtMws != null)
                {
                    foreach (DataRow r in dtMws.Rows)
                    {
                        if (r["domain"] == null || r["domain"].ToString() == "")
                        {
                            MoneyWebSite.delete(r["docid"].ToString(), sii);
                        }
                    }
                }

            }
            catch { }
        }

        /// <summary>
        /// Reads every moneylabels row into a MoneyLabel, serializes the list to JSON and saves it
        /// under "lbls" for userName. Returns the row count. When the table is empty or null, an
        /// empty list is still saved and 0 is returned.
        /// </summary>
        public static int exportLabels(string userName)
        {
            int nRows = 0;
            DataBaseCommands dbc = UsersData.getDBCommands(userName);
            Dictionary<string, object> criteria_0 = new Dictionary<string, object>();
            List<MoneyLabel> labels = new List<MoneyLabel>();
            DataTable dtLabels = dbc.db.SelectAll("moneylabels", ref criteria_0);
            if (dtLabels != null && dtLabels.Rows.Count > 0)
            {
                foreach (DataRow r in dtLabels.Rows)
                {
                    MoneyLabel t = new MoneyLabel(r);
                    labels.Add(t);
                    nRows++;
                }
            }
            string jsonLabels = CBJSONSerializer.instance.Serialize(labels);
            UsersData.saveData("lbls", jsonLabels, userName);
            return nRows;
        }

        /// <summary>
        /// Reverses exportLabels. Each label is serialized and deserialized again into a dictionary
        /// keyed by its serialized property names, which UpdateOrInsert then writes to moneylabels.
        /// </summary>
        public static void importLabels(string userName)
        {
            string jsonLabels = "";
            UsersData.loadData("lbls", out jsonLabels, userName);
            List<MoneyLabel> Labels = CBJSONSerializer.instance.Deserialize<List<MoneyLabel>>(jsonLabels);
            DataBaseCommands dbc = UsersData.getDBCommands(userName);
            Dictionary<string, object> criteria_0 = new Dictionary<string, object>();
            foreach (MoneyLabel t_0 in Labels)
            {
                Dictionary<string, object> criteria_1 = CBJSONSerializer.instance.Deserialize<Dictionary<string, object>>(CBJSONSerializer.instance.Serialize(t_0));
                dbc.db.UpdateOrInsert("moneylabels", ref criteria_1);
            }
        }

        /// <summary>
        /// Starts syncUserData on the thread pool and returns at once without waiting. Exceptions
        /// inside are swallowed by syncUserData itself.
        /// </summary>
        public static void EnqueSyncUserData(FFUser.signInInfo sii = null, string synccmd = "")
        {
            var cts = new CancellationToken();
            Task.Run(() => syncUserData(sii, synccmd), cts);
            cts.Register(() => GUICommandHandler.getInstance().clickLog("syncUserData Task was cancelled"));
        }

        public static void syncUserData(FFUser.signInInfo sii = null, string synccmd = "")
        {
            try
            {
                // When no sii is given, the last signed-in user is used; if there is none, nothing
                // happens.
                if (sii == null)
                {
                    sii = GUICommandHandler.getLastUserSii();
                    if (sii == null)
                    {
                        return;
                    }
                }
                DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
                ClientServerDBSync css = new ClientServerDBSync(dbc);
                string cloud = GUICommandHandler.GetUserSetting(dbc, "cloud");
                // Any cloud setting that does not start with one of the four prefixes falls back
                // to GoogleDriveV2.
                var ctype = cloud.StartsWith("gltcloud") ? CloudService.CloudType.RenvavikCloud :
                            cloud.StartsWith("ggldrive") ? CloudService.CloudType.GoogleDrive :
                            cloud.StartsWith("gglcloud") ? CloudService.CloudType.GoogleCloud :
                            cloud.StartsWith("syncfolder") ? CloudService.CloudType.SyncFolder : CloudService.CloudType.GoogleDriveV2;

                CloudService cs = CloudService.getNewServiceInstance(ctype, GUICommandHandler.GetUserSetting(dbc, "syncfolder"));
                // stopSync sends setSyncMethod with "stopSync" to the server, marks sii.cld to
                // match, stops local sync and returns without running a delta sync.
                if (synccmd == "stopSync")
                {
                    ServerConection server = new ServerConection(null);
                    sii.cld = "stopSync";
                    server.sendCommand("setSyncMethod", synccmd, null, -1, CBJSONSerializer.instance.Serialize(sii));
                    css.StopSync(cs.cloudTypeName, sii);
                    return;
                }
                else if (synccmd == "allowSync" || !sii.cld.StartsWith("syncAllowed") ||
                    (sii.cld.StartsWith("syncAllowed,ggldrive") && !cloud.StartsWith("ggldrive")) ||
                    (sii.cld.StartsWith("syncAllowed,gglcloud") && !cloud.StartsWith("gglcloud")) ||
                    (sii.cld.StartsWith("syncAllowed,syncfolder") && !cloud.StartsWith("syncfolder")))
                {
                    // Reached when sync is explicitly allowed, when sii.cld does not yet start
                    // with "syncAllowed", or when the cloud recorded in sii.cld differs from the
                    // current setting. For example, cld "syncAllowed,ggldrive" with a cloud
                    // setting starting "gglcloud" takes this branch. The command then becomes
                    // "sync" unless it asks for a resync.
                    ServerConection server = new ServerConection(null);
                    sii.cld = $"syncAllowed,{cloud}";
                    server.sendCommand("setSyncMethod", cloud, null, -1, CBJSONSerializer.instance.Serialize(sii));
                    css.AllowSync(cs.cloudTypeName, sii);
                    if (synccmd != "resync" && synccmd != "resyncRequest")
                    {
                        synccmd = "sync";
                    }

                }
                // No delta sync starts while a sync response is being applied or another sync is
                // running. These static flags are checked only after the permission steps above
                // have already run.
                if (ClientServerDBSync.applyingSyncResponse)
                {
                    return;
                }
                if (ClientServerDBSync.IsSyncing)
                {
                    return;
                }
                css.DoSyncDeltaUD(ctype, sii, synccmd);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Compares the stored "verfix" string with the trimmed Program.version using string
        /// comparison. When no value is stored, or it sorts before the current version, the method
        /// logs the version, makes an emergency backup and runs each fix whose threshold the stored
        /// value falls below. An empty stored value sorts before both thresholds, so a first run
        /// queues a resync and recalculates balances. The current version is saved even when a fix
        /// throws, so the fixes are not retried on the next call.
        /// </summary>
        public static void ApplyFixesPerVersion(FFUser.signInInfo sii)
        {
            string CurVer = Program.version.Trim();
            try
            {
                string verFix = "";
                UsersData.loadData("verfix", out verFix);
                if (string.IsNullOrEmpty(verFix) || verFix.CompareTo(CurVer) < 0)
                {
                    GUICommandHandler.getInstance().clickLog("Version " + CurVer);
                    UserBackup.emergency_backup(sii, 10);
                    if (verFix.CompareTo("4.0.6.2") < 0)
                    {
                        // The resync is queued on a background task and not awaited, so it can
                        // still be running while balances are recalculated below.
                        EnqueSyncUserData(sii, "resync");
                    }
                    if (verFix.CompareTo("4.1.0.2") <= 0)
                    {
                        recalcBalanceFromStartBalance(sii);
                    }
                }
            }
            catch (Exception e)
            {
                GUICommandHandler.getInstance().clickLog("ApplyFixesPerVersion Error. " + e.Message);
            }
            UsersData.saveData("verfix", CurVer);
        }

        /// <summary>
        /// Recalculates each account from its own start balance. The start balance is formatted
        /// with the invariant culture, so the text does not depend on the machine's culture.
        /// </summary>
        private static void recalcBalanceFromStartBalance(FFUser.signInInfo sii)
        {
            DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
            var accounts = MoneyAccount.loadAccounts(dbc);
            accounts.ForEach(acc => acc.recalcBalanceFromStartBalance(acc.balanceStart.ToString(System.Globalization.CultureInfo.InvariantCulture), sii.encemail));
        }
    }
}
