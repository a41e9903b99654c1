using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Talremex.Database;
using Talremex.DataExtraction.Integration;
using Talremex.DataExtraction.Web;
using Talremex.GUI;
using Talremex.MoneyManager;



namespace Talremex.Scheduler
{
    class DBOptimizer
    {


        /// <summary>
        /// Runs the cleanup steps for one user in a fixed order. Each step has its own try block,
        /// so one failing step does not stop the later ones.
        /// </summary>
        public static void optimizeUserData(FFUser.signInInfo sii)
        {
            string username=sii.encemail;
            try
            {
                // If userdata.cb is missing but the backup copy exists, the backup is moved back
                // into place before the database is opened.
                string udfile = Path.Combine(UsersData.getUserLocalDir(sii.encemail,true), "userdata.cb");
                if (!File.Exists(udfile) && File.Exists(udfile + ".old"))
                    File.Move(udfile + ".old", udfile);
            }
            catch { }
            DataBaseCommands dbcm = UsersData.getDBCommands(username);
            GUICommandHandler.GetUserSettings(dbcm);
            try
            {
                // Removes transactions whose accountID has no row in moneyaccounts. This runs
                // before the balance refresh, so those rows are not counted in any balance.
                int rsp = dbcm.db.ExecuteNonQuery("DELETE FROM transactions WHERE transactions.accountID NOT IN (select docid from moneyaccounts where docid=transactions.accountID)");
            }
            catch (Exception ex)
            {

            }
            DataIntegrator.refresh_accounts_balance(username);
            try
            {
                // Empty arguments are passed as they stand. The trailing note says this restores
                // transactions.
                dbcm.db.restoreTempTable("", ""); //restore transactions
            }
            catch { }
            try
            {
                //optimize transactions
                int optimized = 0;
                int deleted = 0;
                int patterns= 0;
                Dictionary<string, object> fltr = new Dictionary<string, object>();
                Dictionary<string, MoneyAccount> accounts = new Dictionary<string, MoneyAccount>();
                DataTable dt = dbcm.db.SelectAll("moneyaccounts", ref fltr);
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        MoneyAccount act = new MoneyAccount(dr);
                        accounts[act.docid] = act;
                    }
                }
                fltr = new Dictionary<string, object>();
                // Sorting by date, description and amount puts candidate duplicates next to each
                // other, so each row only needs comparing with the previous kept row. docid is the
                // last sort key, which makes the order repeatable between runs.
                fltr.Add("order", "transactionDate,description,ammount,docid");
                dt = dbcm.db.SelectWhere("transactions", fltr);
                MoneyTransaction lasttran = null;
                DataRow lastdatarow = null;
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        MoneyTransaction tran = new MoneyTransaction(dr,false);
                        // Transactions whose account is not in the loaded accounts are neither
                        // changed nor used as the comparison row.
                        if (accounts.ContainsKey(tran.accountID))
                        {
                            Dictionary<string, object> setfltr = null;
                            // A row counts as a repeat only on a "ca" account, when its dorder
                            // differs from its transactionDate, and when date, amount and
                            // description match the previous kept row. Its balance must also
                            // match, or be NaN. Example: two rows dated the same day, both -20.00
                            // with the same text, where the second has a dorder that differs from
                            // its date; the second row is deleted.
                            if (lasttran != null && 
                                accounts[tran.accountID].accountType == "ca"
                                && tran.dorder != tran.transactionDate
                                && tran.transactionDate == lasttran.transactionDate
                                && tran.ammount == lasttran.ammount
                                && (double.IsNaN(tran.balance) || tran.balance == lasttran.balance)
                                && dr["description"].ToString() == lastdatarow["description"].ToString())
                            {
                                Dictionary<string, object> delfltr = new Dictionary<string, object>();
                                delfltr.Add("docid", tran.docid);
                                dbcm.db.Delete("transactions", ref delfltr, false);
                                deleted++;
                                // lasttran is not advanced after a deletion, so a third identical
                                // row is still compared against the first kept row and is also
                                // removed.
                                continue;
                            }
                            // An empty dorder is filled with the transaction date so every row has
                            // an ordering value.
                            if (tran.transactionDate.Length > 0 && tran.dorder.Length == 0)
                            {
                                setfltr = new Dictionary<string, object>();
                                setfltr.Add("dorder", tran.transactionDate);
                            }
                            // Flips the income/expense flag to match the sign of the amount: "i"
                            // with -5 becomes "e", and "e" with +5 becomes "i". A zero amount
                            // keeps its flag.
                            if (tran.accas == "i" && tran.ammount < 0.0) 
                            {
                                if (setfltr == null) 
                                    setfltr = new Dictionary<string, object>();
                                setfltr.Add("accas", "e");
                            }
                            else if (tran.accas == "e" && tran.ammount > 0.0)
                            {
                                if (setfltr == null)
                                    setfltr = new Dictionary<string, object>();
                                setfltr.Add("accas", "i");
                            }
                            if (setfltr != null && setfltr.Count > 0)
                            {
                                // docid is added last and identifies the row that update changes.
                                setfltr.Add("docid", tran.docid);
                                bool rsp = dbcm.update("transactions", ref setfltr);
                                optimized++;
                            }
                            lasttran = tran;
                            lastdatarow = dr;
                        }
                        
                    }
                    // Only a run with corrections writes to the log. A run that only deleted
                    // repeats writes nothing.
                    if (optimized > 0)
                    {
                        GUICommandHandler.getInstance().clickLog("DBOptimizer: " + optimized + " ca trans. corrected. " + deleted + " repeated trans. deleted");
                    }
                }
                // A second duplicate pass runs after the one above, whether or not any rows were
                // deleted here.
                DataIntegrator.recognizeAndRemoveDuplicatetransaction(username);

            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Startup cleanup for the user last stored under "lu". It returns quietly when no user is
        /// stored.
        /// </summary>
        public static void onAppStart()
        {
            try
            {
                string local = null;
                UsersData.loadData("lu", out local);
                if (local == "") return;
                FFUser.signInInfo sii = CBJSONSerializer.instance.Deserialize<FFUser.signInInfo>(local);
                // The crypto keys are set from the stored sign-in before any database or web-site
                // records are touched.
                WebMacroHTMLElement.crpkey = sii.encpass;
                WebMacroSequence.crpkey = sii.encemail;
                DataBaseCommands dc = UsersData.getDBCommands(sii.encemail);
                Dictionary<string, object> fltr = new Dictionary<string, object>();
                DataTable dt = dc.db.SelectWhere("moneywebsites", fltr);
                if (dt != null)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Bank sites with a null or empty domain are deleted.
                        if (dr["domain"] == null || dr["domain"].ToString() == "")
                        {
                            MoneyWebSite.delete(dr["docid"].ToString(), sii);
                        }
                    }
                }
                removeDoubleEmptyLabels(sii.encemail);

            }
            catch { }
        }

        public static void repairDBFromTempTable(FFUser.signInInfo sii)
        {



        }
        /// <summary>
        /// Saves every label as JSON under "lbls" and returns how many were saved. With no labels,
        /// an empty list is still saved, which replaces any earlier export.
        /// </summary>
        public static int exportLabels(string userName)
        {
            int r = 0;
            DataBaseCommands dcx = UsersData.getDBCommands(userName);
            Dictionary<string, object> fltr = new Dictionary<string, object>();
            List<MoneyLabel> alllabels = new List<MoneyLabel>();
            DataTable dt = dcx.db.SelectAll("moneylabels", ref fltr);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    MoneyLabel lb = new MoneyLabel(dr);
                    alllabels.Add(lb);
                    r++;
                }
            }
            string serializedLabels = CBJSONSerializer.instance.Serialize(alllabels);
            UsersData.saveData("lbls", serializedLabels, userName);
            return r;
        }

        public static int removeDoubleEmptyLabels(string userName)
        {
            int r = 0;
            return r;
        }


        /// <summary>
        /// Reads the labels saved by exportLabels and writes each one back. Labels already present
        /// are updated and missing ones are inserted.
        /// </summary>
        public static void importLabels(string userName)
        {
            string dummyStr = "";
            UsersData.loadData("lbls", out dummyStr, userName);
            List<MoneyLabel> alllabels = CBJSONSerializer.instance.Deserialize<List<MoneyLabel>>(dummyStr);
            DataBaseCommands dcx = UsersData.getDBCommands(userName);
            Dictionary<string, object> newFilter = new Dictionary<string, object>();
            foreach (MoneyLabel lb in alllabels)
            {
                // The serialize/deserialize round trip turns a label into a name-to-value map that
                // UpdateOrInsert can use as columns.
                Dictionary<string, object> fltr = CBJSONSerializer.instance.Deserialize<Dictionary<string, object>>(CBJSONSerializer.instance.Serialize(lb));
                dcx.db.UpdateOrInsert("moneylabels", ref fltr);
            }
        }
        
        

        /// <summary>
        /// With no sii given, the last signed-in user is used. "stopSync" only notifies the server
        /// and returns before any sync state is checked.
        /// </summary>
        public static void syncUserData(FFUser.signInInfo sii = null, string synccmd = "")
        {

            try
            {
                if (sii == null)
                {
                    sii = GUICommandHandler.getLastUserSii();
                    if (sii == null) return;
                }
                if (synccmd == "stopSync")
                {
                    ServerConection server = new ServerConection(null);
                    sii.cld = synccmd;
                    server.sendCommand("setSyncMethod", synccmd, null, -1, CBJSONSerializer.instance.Serialize(sii));
                    return;
                }
                // No new sync starts while a server response is being applied.
                if (ClientServerDBSync.applyingSyncResponse) return;
                if (!ClientServerDBSync.applyingSyncResponse)
                {
                    // A sync flag older than 240 seconds is treated as stale and cleared. For
                    // example, a sync started 5 minutes ago (300 s) no longer blocks a new one.
                    if ((DateTime.Now - ClientServerDBSync.syncingStartTime).TotalSeconds > 240) ClientServerDBSync.IsSyncing = false;
                }
                ClientServerDBSync syncobj = null;

                DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
                syncobj = new ClientServerDBSync(dbc);
                string syncmethod = GUICommandHandler.GetUserSetting(dbc, "cloud");

                // The server is told the sync method when sii.cld lacks "syncAllowed", or when its
                // provider differs from the "cloud" setting. sii.cld is then updated to match.
                if (!sii.cld.StartsWith("syncAllowed") ||
                    (sii.cld.StartsWith("syncAllowed,ggldrive") && !syncmethod.StartsWith("ggldrive") ||
                     sii.cld.StartsWith("syncAllowed,gglcloud") && !syncmethod.StartsWith("gglcloud")))
                {
                    ServerConection server = new ServerConection(null);
                    sii.cld = "syncAllowed," + syncmethod;
                    server.sendCommand("setSyncMethod", syncmethod, null, -1, CBJSONSerializer.instance.Serialize(sii));
                }
          
                // The method update above is still sent while a sync is running. Only the sync
                // itself is skipped.
                if (ClientServerDBSync.IsSyncing) return;
                // Any "cloud" setting other than the two known prefixes maps to CloudType.None.
                Cloud.CloudService.CloudType syncfor = syncmethod.StartsWith("ggldrive") ? Cloud.CloudService.CloudType.GoogleDrive : (syncmethod.StartsWith("gglcloud") ? Cloud.CloudService.CloudType.GoogleCloud : Cloud.CloudService.CloudType.None);
                syncobj.DoSyncDeltaUD(syncfor, sii, synccmd);
                

            }
            catch { }
        }
    }
}
