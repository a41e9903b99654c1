/*
 * Turns the state of one user's financial database into rows of the userAlerts table and answers
 * with a small JSON summary. CreateAlertsList reads the user's settings, decides which checks are
 * enabled, may empty the table, and calls each check, which inserts its alert through
 * UpdateAlertsTable. Afterwards CalcNumAlerts and loginFailedAlert read the table back for the
 * summary. DiscardAllAlerts, DiscardOneAlert and GetUpdNextTrans are called on their own and leave
 * "hfd", "mfd" and "del" marks on transactions that the balance-gap checks read on the next scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Talremex.Database;
using Talremex.GUI;
using Talremex.MoneyManager;
using Talremex.DataExtraction.Wrapper;
using Talremex.DataExtraction;
using System.Collections;
using Talremex.DataExtraction.Integration;
using System.Globalization;

namespace Talremex.DataExtraction.Integration
{
    /// <summary>
    /// Builds the alert rows in the userAlerts table from the accounts, transactions, labels and
    /// website data of one user's database. It also updates the transaction flags ("hf", "mf",
    /// "hfd", "mfd", "del") that the balance-gap checks read back on the next scan. All state is
    /// static; the settings read by one call are seen by every method on that thread until the
    /// next read.
    /// </summary>
    public class AlertsHandler
    {
        /// <summary>
        /// Every JSON value in the class goes through this one instance: alert values, transaction
        /// flags, website status and the summary string.
        /// </summary>
        private static CBJSONSerializer jsonSerializer = new CBJSONSerializer();
        /// <summary>
        /// Kept per thread, so concurrent scans of two users don't read each other's settings.
        /// ReadUserSettings replaces it, and it is null when the user has no settings at all or on
        /// a thread that has not read them yet. Every reader must therefore handle null, and the
        /// "Enabled" checks treat null as "all alerts on".
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, string> user_settings = new Dictionary<string, string>();

        /// <summary>
        /// Returns {"numOfAlerts", "loginFailed"} as JSON, or "" for an empty user name and for any
        /// exception, which is mailed to support first. A numeric numUnlabeled only refreshes the
        /// Unlabeled Transactions alert; anything else, including "none", runs the full scan. The
        /// checks share one try, so the first one that throws stops those after it.
        /// </summary>
        public static string CreateAlertsList(string userName, string numUnlabeled)
        {
            try
            {
                if (string.IsNullOrEmpty(userName))
                {
                    return "";
                }

                // This command object is handed to every check; DeleteAllAlerts looks up its own
                // by user name.
                DataBaseCommands dbc = UsersData.getDBCommands(userName, "", "");

                int num_alerts = 0;

                // Has to run before the switches and before any check, because
                // CheckSpendingIncrease, CheckMissedIncome and PossibleDuplicateTransactions read
                // the static field themselves. Skipping it would leave them with the thread's
                // previous settings or null.
                ReadUserSettings(dbc);

                // if the user's settings do not contain the alert types, all of them are active (default option)
                bool overDrftEnabled = (user_settings == null || !user_settings.ContainsKey("ovrdrft") || Convert.ToBoolean(user_settings["ovrdrft"]));
                // Not read from the settings: the spending comparison is off in every case.
                bool spndEnabled = false;
                // A present key goes through Convert.ToBoolean, which only accepts "True" or
                // "False" in any letter case. "1" or "on" throws FormatException, and the call
                // returns "" after mailing support.
                bool bdgtExEnabled = (user_settings == null || !user_settings.ContainsKey("bdgt") || Convert.ToBoolean(user_settings["bdgt"]));
                bool minIncEnabled = (user_settings == null || !user_settings.ContainsKey("minc") || Convert.ToBoolean(user_settings["minc"]));
                bool followupEnabled = (user_settings == null || !user_settings.ContainsKey("flwup") || Convert.ToBoolean(user_settings["flwup"]));
                // Also always false, so MissingTrans never runs from here.
                bool hdnfeesEnabled = false;
                bool loginProblemEnabled = (user_settings == null || !user_settings.ContainsKey("dwnp") || Convert.ToBoolean(user_settings["dwnp"]));
                bool unlabeldEnabled = (user_settings == null || !user_settings.ContainsKey("unlbl") || Convert.ToBoolean(user_settings["unlbl"]));
                // When on, and by default, every path empties userAlerts before writing. When off,
                // old rows stay and a repeated alert is inserted a second time.
                bool delete_all = (user_settings == null || !user_settings.ContainsKey("deltall") || Convert.ToBoolean(user_settings["deltall"]));

                // a number of unlabeled transactions was passed: only update the unlabeled alert and the user settings
                if (!string.IsNullOrEmpty(numUnlabeled) && numUnlabeled != "none")
                {
                    // delete all previous alerts
                    if (delete_all)
                    {
                        // After clearing, UnlabeledProblem finds no row and stores the passed
                        // count alone; without clearing it adds to the stored count. Example:
                        // stored 4 and passed 3 give 3 or 7.
                        DeleteAllAlerts(userName);
                    }
                    // handle unlabeled alert
                    if (unlabeldEnabled)
                    {
                        // The count must parse as Int32; other text throws and ends the call
                        // through the catch.
                        UnlabeledProblem(dbc, numUnlabeled);
                    }

                    // update the delete all flag in the user settings
                    if (!delete_all)
                    {
                        // Both branches store the value just read, with an absent key stored as
                        // true, and record the scan time in "lastscan".
                        UpdateAlertHandlerUserSettings(dbc, false);
                    }
                    else
                    {
                        UpdateAlertHandlerUserSettings(dbc, true);
                    }
                }
                else
                {
                    // delete old alerts from the database
                    if (delete_all)
                    {
                        // Has to come before the checks, since they only insert and CalcNumAlerts
                        // counts every row left.
                        DeleteAllAlerts(userName);
                    }

                    if (unlabeldEnabled)
                    {
                        // Counts afresh from transactions, whereas the short path adds to a stored
                        // count.
                        CheckUnlabeled(dbc);
                    }
                    if (overDrftEnabled)
                    {
                        CheckOverdraft(dbc);
                    }
                    if (hdnfeesEnabled)
                    {
                        MissingTrans(dbc);
                    }
                    if (spndEnabled)
                    {
                        CheckSpendingIncrease(dbc);
                    }
                    if (bdgtExEnabled)
                    {
                        CheckBudgetCompliance(dbc);
                    }
                    if (minIncEnabled)
                    {
                        CheckMissedIncome(dbc);
                    }
                    if (followupEnabled)
                    {
                        CheckFollowUp(dbc);
                    }
                    if (loginProblemEnabled)
                    {
                        CheckDownloadProblems(dbc);
                    }

                    // Runs on every full scan and has no setting of its own.
                    PossibleDuplicateTransactions(dbc, userName);
                }

                Dictionary<string, object> ret_dict = new Dictionary<string, object>();

                string loginFailed = "";
                // Counted after the checks, so rows kept from earlier scans with "deltall" off are
                // included; an alert with many entries counts once.
                num_alerts = CalcNumAlerts(dbc);
                // Only the first Download problem row is read; with old rows kept there can be
                // more than one.
                loginFailed = loginFailedAlert(dbc);

                ret_dict.Add("numOfAlerts", num_alerts);
                ret_dict.Add("loginFailed", loginFailed);

                return jsonSerializer.Serialize(ret_dict);
            }
            catch (Exception ex)
            {
                Email.sendMailToSupport("Error at CreateAlertsList", "user: "+ userName + "Error: " + ex.Message + "  at " + ex.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// The function reads from User Settings Table the flags that tell us which alerts to calculate
        /// </summary>
        /// <param name="dbc"></param>
        public static void ReadUserSettings(DataBaseCommands dbc)
        {
            // Replaces the value for the current thread only, dropping whatever an earlier call on
            // this thread loaded. A [ThreadStatic] initializer runs only for the first thread that
            // touches the class, which is why other threads start with null.
            user_settings = GUICommandHandler.GetUserSettings(dbc);
            if (user_settings.Count == 0)
            {
                user_settings = null;
            }
        }

        /// <summary>
        /// Check if the account was downloaded within the last three days
        /// </summary>
        /// <param name="dbc"></param>
        /// <param name="docid"></param>
        /// <returns></returns>
        public static bool DownloadSucc(DataBaseCommands dbc, long docid)
        {
            Dictionary<string, object> filters = new Dictionary<string, object>();
            DataTable dtr, accs;

            filters.Add("docid", docid);
            accs = dbc.db.SelectWhere("moneyaccounts", filters);

            if (accs != null && accs.Rows.Count != 0)
            {
                string ld = accs.Rows[0]["ld"].ToString();

                // An account never downloaded, with an empty "ld", counts as recent.
                if (ld == "")
                {
                    return true;
                }
                else
                {
                    // Convert.ToDateTime uses the current culture and throws FormatException on
                    // text it cannot read.
                    DateTime ld_dt = Convert.ToDateTime(ld);
                    DateTime now = DateTime.Now;

                    TimeSpan ts = now.Subtract(ld_dt);
                    double differenceInDays = ts.TotalDays;

                    // Only more than three days fails. Example: 80 hours ago is about 3.33 days,
                    // so false; 70 hours ago is 2.92 days, so true.
                    if (differenceInDays > 3)
                    {
                        return false;
                    }

                    return true;
                }

                
            }
            // No account row with this docid also counts as not recent.
            return false;
        }

        //  Function that calculates the current number of alerts
        public static int CalcNumAlerts(DataBaseCommands dbc)
        {
            // Counts every userAlerts row whatever its label; a null or empty table gives 0.
            int num_alerts = 0;

            Dictionary<string, object> filters = new Dictionary<string, object>();
            DataTable tbl = dbc.db.SelectAll("userAlerts", ref filters);

            if (tbl != null && tbl.Rows.Count != 0)
            {
                num_alerts = tbl.Rows.Count;
            }

            return num_alerts;
        }

        //  Function that calculates the login Problem alert
        public static string loginFailedAlert(DataBaseCommands dbc)
        {
            Dictionary<string, object> filters = new Dictionary<string, object>();
            filters.Add("label", "Download problem");
            DataTable dwn_alert = dbc.db.SelectWhere("userAlerts", filters);
            if (dwn_alert != null && dwn_alert.Rows.Count != 0)
            {
                // The value comes from CheckDownloadProblems, where "problem" and "domain" are
                // parallel lists, so the index of the first "Login failed." entry picks its
                // domain. A missing key throws KeyNotFoundException.
                Dictionary<string, ArrayList> content = jsonSerializer.Deserialize<Dictionary<string, ArrayList>>(dwn_alert.Rows[0]["value"].ToString());
                int i = content["problem"].IndexOf("Login failed.");
                return i >= 0 ? content["domain"][i].ToString() : "";
            }
            return "";
        }

        // Function that creates the Unlabled Transaction 
        public static void UnlabeledProblem(DataBaseCommands dbc, string numUnlabeled)
        {
            // Refreshes the Unlabeled Transactions alert from a caller-supplied count. An existing
            // row gets the count added to its stored "num"; otherwise a new row holds the count
            // alone.
            int num_unlabeled = 0;
            Dictionary<string, object> filters = new Dictionary<string, object>();
            Alert T = new Alert();
            // Throws FormatException on non-numeric text and OverflowException beyond Int32; a
            // negative count lowers the stored number.
            num_unlabeled = Convert.ToInt32(numUnlabeled);
            T.AlertName = "Unlabeled Transactions";
            filters.Add("label", T.AlertName);
            DataTable dwn_alert = dbc.db.SelectWhere("userAlerts", filters);

            // Have dwn alert in db 
            if (dwn_alert != null && dwn_alert.Rows.Count != 0)
            {
                Dictionary<string, string> num_trans = jsonSerializer.Deserialize<Dictionary<string, string>>(dwn_alert.Rows[0]["value"].ToString());
                Dictionary<string, object> alert_content = new Dictionary<string, object>();
                // Update the number
                if (num_trans.ContainsKey("num"))
                {
                    // Example: stored "3" and passed "2" store "5". A value without "num" counts
                    // as zero. The update is filtered by label, not by docid.
                    num_unlabeled += Convert.ToInt32(num_trans["num"]);
                }
                num_trans["num"] = num_unlabeled.ToString();
                alert_content.Add("value", jsonSerializer.Serialize(num_trans));

                dbc.update("userAlerts", ref alert_content, filters);
            }
            else
            {
                // Create alert in database
                T.AlertDesc.Add("num", num_unlabeled.ToString());
                UpdateAlertsTable(T, dbc, T.AlertName);
            }
        }

        // Update the user setting with delete all = true or false
        public static void UpdateAlertHandlerUserSettings(DataBaseCommands dbc, bool delete_all)
        {
            // The time is written with the invariant culture's full date/time pattern "F".
            // "deltall" tells the next CreateAlertsList call whether to clear old alerts.
            GUICommandHandler.UpdateUserSetting(dbc, "lastscan", string.Format(CultureInfo.InvariantCulture, "{0:F}", DateTime.UtcNow));
            GUICommandHandler.UpdateUserSetting(dbc, "deltall", delete_all);
            
        }

        // delete all  alerts from the database
        public static void DeleteAllAlerts(string userName)
        {
            // Only alerts go; transaction flags stay, so gaps flagged earlier are still judged by
            // them on the next scan.
            DataBaseCommands dbc = UsersData.getDBCommands(userName, "", "");
            dbc.db.ClearTable("userAlerts");
                
        }
        /// <summary>
        /// This function discards all alerts
        /// </summary>
        /// <param name="userName"></param>
        public static void DiscardAllAlerts(string userName)
        {
            // Unlike DeleteAllAlerts, this also marks every returned flagged transaction as
            // dismissed, so the balance-gap checks skip those gaps while their amounts stay the
            // same.
            DataBaseCommands dbc = UsersData.getDBCommands(userName, "", "");
            dbc.db.ClearTable("userAlerts");

            // change the flag of hidden and missing fees in transactions table
            Dictionary<string, object> filters = new Dictionary<string, object>();
            filters.Add("flags", "mf OR hf"); // mf : missing fees , hf: hidden fees
            DataTable dwn_alert = dbc.db.SelectWhere("transactions", filters);
            if (dwn_alert != null && dwn_alert.Rows.Count != 0)
            {
                foreach (DataRow dtr in dwn_alert.Rows)
                {
                    Dictionary<string, string> content = jsonSerializer.Deserialize<Dictionary<string, string>>(dtr["flags"].ToString());
                    // Rows with "hf" but no "hfd" get "hfd". All others get "mfd" unless it is
                    // present, including rows that already hold "hf" and "hfd". Each row is
                    // written back even when nothing changed.
                    if (content.ContainsKey("hf") && !content.ContainsKey("hfd"))
                    {
                        content.Add("hfd", ""); // hidden fees dissmised
                    }
                    else if (!content.ContainsKey("mfd"))
                    {
                        content.Add("mfd", ""); // missing fees dissmised
                    }
                    string flag = jsonSerializer.Serialize(content);
                    Dictionary<string, object> dtr_alert_contnet = new Dictionary<string, object>();
                    dtr_alert_contnet.Add("flags", flag);
                    dtr_alert_contnet.Add("docid", dtr["docid"]);
                    dbc.update("transactions", ref dtr_alert_contnet);
                }
                
            }


        }

        /// <summary>
        /// This function discards one alert
        /// </summary>
        /// <param name="userName"></param>
        public static void DiscardOneAlert(string userName, string alrt_docid_s)
        {
            // Non-numeric text throws FormatException; an id with no alert row does nothing.
            long alrt_docid = Convert.ToInt64(alrt_docid_s);
            DataBaseCommands dbc = UsersData.getDBCommands(userName, "", "");

            Dictionary<string, object> tar = new Dictionary<string, object>();

            // delete the alert
            tar.Add("docid", alrt_docid);
            DataTable dtr_alert = dbc.db.SelectWhere("userAlerts", tar);

            if (dtr_alert != null && dtr_alert.Rows.Count != 0)
            {
                // The two Hidden labels name a single transaction in "dtrrowdocid". Only "hfd" is
                // added there, so an "mf" row is left as it was.
                if (dtr_alert.Rows[0]["label"].ToString() == "Hidden Transaction" ||
                    dtr_alert.Rows[0]["label"].ToString() == "Hidden Credit")
                {
                    Dictionary<string, object> content = jsonSerializer.Deserialize<Dictionary<string, object>>(dtr_alert.Rows[0]["value"].ToString());

                    // change the flag of hidden transaction in transactions
                    tar.Clear();
                    tar.Add("docid", content["dtrrowdocid"]);
                    DataTable dwn_alert = dbc.db.SelectWhere("transactions", tar);
                    if (dwn_alert != null && dwn_alert.Rows.Count != 0)
                    {
                        Dictionary<string, string> cnt_alert = jsonSerializer.Deserialize<Dictionary<string, string>>(dwn_alert.Rows[0]["flags"].ToString());

                        if (cnt_alert.ContainsKey("hf") && !cnt_alert.ContainsKey("hfd"))
                        {
                            cnt_alert.Add("hfd", ""); // hidden fees dissmised
                        }

                        string flag = jsonSerializer.Serialize(cnt_alert);
                        Dictionary<string, object> dtr_alert_contnet = new Dictionary<string, object>();
                        dtr_alert_contnet.Add("flags", flag);
                        dtr_alert_contnet.Add("docid", dwn_alert.Rows[0]["docid"]);
                        dbc.update("transactions", ref dtr_alert_contnet);
                    }
                }
                else if (dtr_alert.Rows[0]["label"].ToString() == "Missing Transaction")
                {
                    // collect the document ids of the rows where we have the missing transactions
                    Dictionary<string, object> message = jsonSerializer.Deserialize<Dictionary<string, object>>(dtr_alert.Rows[0]["value"].ToString());
                    // Missing Transaction values carry a list under "dtrrowdocid". Each listed row
                    // holding "mf" without "mfd" gets "mfd", and ids with no transaction row are
                    // skipped.
                    object[] docids = ((ArrayList)message["dtrrowdocid"]).ToArray();
                    string docid_s = "";
                    for (int i = 0; i < ((ArrayList)message["dtrrowdocid"]).Count; ++i)
                    {
                        tar.Clear();
                        docid_s = docids[i].ToString();
                        tar.Add("docid", docid_s);
                        DataTable dwn_alert = dbc.db.SelectWhere("transactions", tar);
                        if (dwn_alert != null && dwn_alert.Rows.Count != 0)
                        {
                            Dictionary<string, string> cnt_alert = jsonSerializer.Deserialize<Dictionary<string, string>>(dwn_alert.Rows[0]["flags"].ToString());
                            if (cnt_alert.ContainsKey("mf") && !cnt_alert.ContainsKey("mfd"))
                            {
                                cnt_alert.Add("mfd", ""); // missing fees dissmised
                            }

                            string flag = jsonSerializer.Serialize(cnt_alert);
                            Dictionary<string, object> dtr_alert_contnet = new Dictionary<string, object>();
                            dtr_alert_contnet.Add("flags", flag);
                            dtr_alert_contnet.Add("docid", dwn_alert.Rows[0]["docid"]);
                            dbc.update("transactions", ref dtr_alert_contnet);
                        }
                    }
                }
                Dictionary<string, object> alert_content = new Dictionary<string, object>();

                alert_content.Add("docid", alrt_docid);
                // Runs after any flag updates and only when the alert row was found; other labels
                // only have their row removed.
                dbc.db.Delete("userAlerts", ref alert_content, false);
            }    

        }

        public static void GetUpdNextTrans(string userName, string dltrns)
        {
            // dltrns maps transaction docids to account ids as a JSON object. For each pair, the
            // account's transactions are read newest first. The row just after the named one, its
            // next older neighbour, gets "del", which the balance-gap checks read on the next
            // scan. A named row that is last or not found writes nothing.
            DataBaseCommands dbc = UsersData.getDBCommands(userName, "", "");

            Dictionary<string, string> nextDltTrns = jsonSerializer.Deserialize<Dictionary<string, string>>(dltrns);
            Dictionary<string, object> filters = new Dictionary<string, object>();

            foreach (string trnsid in nextDltTrns.Keys)
            {
                filters.Clear();
                filters.Add("accountID", nextDltTrns[trnsid]);
                filters.Add("order", "dorder desc,sdo desc");
                DataTable dtr = dbc.db.SelectWhere("transactions", filters);
                if (dtr != null && dtr.Rows != null && dtr.Rows.Count != 0)
                {
                    for(int i = 0; i < dtr.Rows.Count; ++i)
                    {
                        if (dtr.Rows[i]["docid"].ToString() == trnsid)
                        {
                            // Tests for a flags column in the table, not a value in this row;
                            // without the column the neighbour's flags are replaced by {"del":""}.
                            bool found_flags = dtr.Rows[i].Table.Columns.Contains("flags");
                            Dictionary<string, object> alert_content = new Dictionary<string, object>();
                            Dictionary<string, string> flgs = new Dictionary<string, string>();

                            if (!found_flags && i + 1 < dtr.Rows.Count)
                            {
                                flgs.Add("del", "");
                                string flag = jsonSerializer.Serialize(flgs);
                                alert_content.Add("flags", flag);
                                alert_content.Add("docid", dtr.Rows[i + 1]["docid"]);
                                dbc.update("transactions", ref alert_content);
                            }
                            else if (i + 1 < dtr.Rows.Count)
                            {
                                // Empty flags start from an empty dictionary. Existing flags are
                                // kept and "del" is added to them, or kept when already there.
                                if (dtr.Rows[i + 1]["flags"].ToString() != "")
                                {
                                    flgs = jsonSerializer.Deserialize<Dictionary<string, string>>(dtr.Rows[i + 1]["flags"].ToString());
                                }

                                alert_content = new Dictionary<string, object>();
                                flgs["del"] = "";
                                string flag = jsonSerializer.Serialize(flgs);
                                alert_content.Add("flags", flag);
                                alert_content.Add("docid", dtr.Rows[i + 1]["docid"]);
                                dbc.update("transactions", ref alert_content);
                            }
                        }
                    }
                }
            }
        }

        //  Fuction that inserts alert to the database
        public static void UpdateAlertsTable(Alert T, DataBaseCommands dbc, string label)
        {
            #region updateGUIData
            // Always inserts a new row with the label, the alert's cr and AlertDesc as JSON. It
            // never looks for an existing row with the same label, so clearing beforehand is what
            // keeps one row per alert.
            Dictionary<string, object> message_container = new Dictionary<string, object>();
            message_container.Add("label", label);
            message_container.Add("cr", T.cr);
            message_container.Add("value", jsonSerializer.Serialize(T.AlertDesc));

            dbc.insert("userAlerts", ref message_container);
            #endregion
        }

        //  function that creates the unlabeled transactions alert
        public static void CheckUnlabeled(DataBaseCommands dbc)
        {
            // Inserts an Unlabeled Transactions alert with "num" set to the number of transactions
            // returned for an empty "categories" and the "e OR i" accas filter; with no rows there
            // is no alert.
            Alert T = new Alert();

            Dictionary<string, object> filters = new Dictionary<string, object>();
            filters.Add("categories", ""); // and
            filters.Add("accas", "e OR i"); // or
            filters.Add("order", "dorder desc,sdo desc, docid desc");
            DataTable dtr = dbc.db.SelectWhere("transactions", filters);
            if (dtr != null && dtr.Rows.Count != 0)
            {
                T.AlertName = "Unlabeled Transactions";
                // The count is stored as a number here, while UnlabeledProblem writes it back as a
                // string.
                T.AlertDesc.Add("num", dtr.Rows.Count);
                UpdateAlertsTable(T, dbc, T.AlertName);
            }
        }

        //  function that creates the overdraft alerts
        public static void CheckOverdraft(DataBaseCommands dbc)
        {
            // Inserts one Overdraft alert per current account ("ca") whose balance parses as
            // negative and whose last download passes DownloadSucc; unparseable balances are
            // skipped.
            Dictionary<string, object> filters = new Dictionary<string, object>();
            filters.Add("accountType", "ca");
            DataTable dtr = dbc.db.SelectWhere("moneyaccounts", filters);

            if (dtr != null && dtr.Rows.Count != 0)
            {
                foreach (DataRow dd in dtr.Rows)
                {
                    double bal = 0;
                    if (dd["balance"] != null)
                    {
                        bool correct_format = WrapperNumber.TryParseDoubleInvariant(dd["balance"].ToString(), out bal);

                        if (correct_format && bal < 0d && DownloadSucc(dbc, Convert.ToInt64(dd["docid"])))
                        {
                            filters.Clear();
                            // Reusing filters is fine because the account rows are already in dtr.
                            // The icon is taken from the first website returned for this docid in
                            // "accs", or is "" when there is none; cr carries the account docid.
                            filters.Add("accs", dd["docid"]);

                            DataTable acc_icons = dbc.db.SelectWhere("moneywebsites", filters);
                            Alert T = new Alert();
                            T.AlertName = "Overdraft";
                            T.cr = dd["docid"];
                            T.AlertDesc.Add("labelacc", dd["label"]);
                            T.AlertDesc.Add("balance", dd["balance"]);
                            T.AlertDesc.Add("currencyCode", dd["currencyCode"]);
                            T.AlertDesc.Add("docid", dd["docid"]);
                            if (acc_icons != null && acc_icons.Rows != null && acc_icons.Rows.Count != 0)
                            {
                                T.AlertDesc.Add("accicon", acc_icons.Rows[0]["icon"]);
                            }
                            else
                            {
                                T.AlertDesc.Add("accicon", "");
                            }

                            UpdateAlertsTable(T, dbc, T.AlertName);

                        }
                    }
                }
            }
        }

        public static void CheckSpendingIncrease(DataBaseCommands dbc)
        {
            // Compares spending this month so far with last month up to the same day, over all
            // current accounts in the main currency. A High Spending or Less Spending alert is
            // inserted when the percentage change beats the threshold. Several gates below return
            // with no alert at all.
            Alert T = null;
            double lastMonthSpendStackRep = 0d;
            double carySpendAmntTrI = 0;
            double curtMonthSpendStackRep = 0d;
            string date_format = "";
            double diff = 0;
            double percentageDiff = 0;
            double carySpendAmnt = 0;
            bool transaction_out_of_range = true;
            int today_next_m = 0;
            DateTime curt_dt = DateTime.Today;

            // latest_month, prev_mnth and current_mnth are "yyyy-MM" for two months ago, last
            // month and this month.
            string latest_month = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM}", curt_dt.AddMonths(-2));
            string prev_mnth = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM}", curt_dt.AddMonths(-1));
            string current_mnth = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM}", curt_dt);

            // get first day of last month
            DateTime date_frst_last = new DateTime(curt_dt.AddMonths(-1).Year, curt_dt.AddMonths(-1).Month, 1);

            // Take into consideration only current accounts
            Dictionary<string, object> filters = new Dictionary<string, object>();
            filters.Add("accountType", "ca");

            DataTable dtr_accs = dbc.db.SelectWhere("moneyaccounts", filters);

            if (dtr_accs == null || dtr_accs.Rows.Count == 0)
            {
                return;
            }

            foreach (DataRow acc_row in dtr_accs.Rows)
            {
                // Means that it already is downloaded / changed today
                string ld = acc_row["ld"].ToString();
                // Every account needs an "ld" of today or none. The return ends the method, so one
                // account downloaded on another day cancels the alert for all accounts.
                if (ld != "")
                {
                    DateTime ld_dt = Convert.ToDateTime(ld);

                    if (DateTime.Compare(ld_dt.Date, DateTime.Now.Date) != 0)
                    {
                        // Means that the account is not up to date
                        return;
                    }
                }

                // check if there is a missing fee flag in the period
                filters.Clear();
                filters.Add("accountID", acc_row["docid"].ToString());
                // The three months go in as quoted strings joined by OR; an "mf" flag on any of
                // this account's transactions there also ends the method.
                filters.Add("transactionDate", "\"" + prev_mnth + "\" OR \"" + current_mnth + "\" OR \"" + latest_month + "\"");
                filters.Add("flags", "mf");

                DataTable mf_trans = dbc.db.SelectWhere("transactions", filters);
                if (mf_trans != null && mf_trans.Rows != null && mf_trans.Rows.Count != 0)
                {
                    return;
                }

                // check that the last transaction is at that date at least
                if (ld != "")
                {
                    filters.Clear();
                    filters.Add("accountID", acc_row["docid"].ToString());
                    // Ascending order makes row 0 the oldest transaction. One later than the first
                    // day of last month means there is no full previous month, and the method
                    // returns. A date shorter than "yyyy-MM-dd" throws from Substring.
                    filters.Add("order", "dorder,sdo");
                    mf_trans = dbc.db.SelectWhere("transactions", filters);
                    if (mf_trans != null && mf_trans.Rows != null && mf_trans.Rows.Count != 0)
                    {
                        string latest_acc_trs_date = mf_trans.Rows[0]["transactionDate"].ToString();
                        if (latest_acc_trs_date == "")
                        {
                            return;
                        }
                        DateTime latest_trs_dt = new DateTime(Convert.ToInt32(latest_acc_trs_date.Substring(0, 4)), Convert.ToInt32(latest_acc_trs_date.Substring(5, 2)), Convert.ToInt32(latest_acc_trs_date.Substring(8, 2)));
                        if (latest_trs_dt.CompareTo(date_frst_last) > 0)
                        {
                            return;
                        }
                    }

                }

                carySpendAmnt = 0;
                // date_format holds the account's currency code, used to convert this account's
                // sums.
                date_format = acc_row["currencyCode"].ToString();

                // last month
                filters.Clear();
                filters.Add("accountID", acc_row["docid"].ToString());
                // Last-month sum: last month plus two months ago, where rows from two months ago
                // count only if flagged "cntnextmonth".
                filters.Add("transactionDate", "\"" + prev_mnth + "\" OR \"" + latest_month + "\"");
                filters.Add("accas", "e OR i OR cc OR sp");

                DataTable dtr_trps = dbc.db.SelectWhere("transactions", filters);
                if (dtr_trps != null && dtr_trps.Rows != null && dtr_trps.Rows.Count != 0)
                {

                    foreach (DataRow dtrrow in dtr_trps.Rows)
                    {
                        Dictionary<string, string> flags = jsonSerializer.Deserialize<Dictionary<string, string>>(dtrrow["flags"].ToString());
                        if (dtrrow["transactionDate"].ToString().Contains(latest_month))
                        {
                            bool cntnextmonth = (flags != null && flags.ContainsKey("cntnextmonth"));
                            if (!cntnextmonth)
                                continue;
                        }

                        // Commas become dots before parsing with WrapperNumber.nfi; an empty or
                        // non-numeric amount throws FormatException.
                        carySpendAmntTrI = Convert.ToDouble(dtrrow["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi);
                        // The day of month comes from "yyyy-MM-dd". Only debits up to today's day
                        // count, so both periods span the same days. Example: on the 10th, a
                        // last-month debit on the 8th counts and one on the 25th does not.
                        today_next_m = Convert.ToInt32(dtrrow["transactionDate"].ToString().Substring(8));
                        // True when the table lacks parent_docid or the value is empty; rows with
                        // a parent are not summed.
                        transaction_out_of_range = (!dtrrow.Table.Columns.Contains("parent_docid") || dtrrow["parent_docid"].ToString() == "" || dtrrow["parent_docid"] == null);

                        if (carySpendAmntTrI < 0 && !(today_next_m > curt_dt.Day) && transaction_out_of_range)
                        {
                            carySpendAmnt += carySpendAmntTrI;
                        }
                    }
                }
                lastMonthSpendStackRep += CurrencyHandler.ConvertToMainCurrency(carySpendAmnt, date_format, dbc);

                /**** Current Month ***/
                carySpendAmnt = 0;

                // current month
                filters.Clear();
                filters.Add("accountID", acc_row["docid"].ToString());
                // Current-month sum: this month plus last-month rows flagged "cntnextmonth".
                // Debits without a parent count, with no day limit.
                filters.Add("transactionDate", "\"" + current_mnth + "\" OR \"" + prev_mnth + "\"");
                filters.Add("accas", "e OR i OR cc OR sp");

                dtr_trps = dbc.db.SelectWhere("transactions", filters);
                if (dtr_trps != null && dtr_trps.Rows != null && dtr_trps.Rows.Count != 0)
                {

                    foreach (DataRow dtrrow in dtr_trps.Rows)
                    {
                        Dictionary<string, string> flags = jsonSerializer.Deserialize<Dictionary<string, string>>(dtrrow["flags"].ToString());
                        if (dtrrow["transactionDate"].ToString().Contains(prev_mnth))
                        {
                            bool cntnextmonth = (flags != null && flags.ContainsKey("cntnextmonth"));
                            if (!cntnextmonth)
                                continue;
                        }

                        carySpendAmntTrI = Convert.ToDouble(dtrrow["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi);
                        transaction_out_of_range = (!dtrrow.Table.Columns.Contains("parent_docid") || dtrrow["parent_docid"].ToString() == "" || dtrrow["parent_docid"] == null);

                        if (carySpendAmntTrI < 0 && transaction_out_of_range)
                        {
                            carySpendAmnt += carySpendAmntTrI;
                        }
                    }
                }
                curtMonthSpendStackRep += CurrencyHandler.ConvertToMainCurrency(carySpendAmnt, date_format, dbc);
            }

            // Debit sums are negative, so both become positive spending, rounded to cents.
            // Example: last 200.00 and current 250.00 give diff 50.00 and percentageDiff 25.00.
            // With last month at 0 the percentage stays 0.
            lastMonthSpendStackRep *= -1;
            curtMonthSpendStackRep *= -1;

            lastMonthSpendStackRep = Math.Round(lastMonthSpendStackRep, 2);
            curtMonthSpendStackRep = Math.Round(curtMonthSpendStackRep, 2);

            diff = Math.Round(curtMonthSpendStackRep - lastMonthSpendStackRep, 2);

            if (lastMonthSpendStackRep != 0)
            {
                percentageDiff = Math.Round((Math.Abs(diff) / lastMonthSpendStackRep * 100), 2);
            }
            int value = 0;
            // value stays 0 unless "chngpercentage" is set; then Convert.ToInt32 reads it, and
            // non-numeric text throws. The percentage must be strictly greater: 25.00 against 25
            // gives no alert.
            if (user_settings != null && user_settings.ContainsKey("chngpercentage"))
            {
                value = (user_settings.ContainsKey("chngpercentage")) ? Convert.ToInt32(user_settings["chngpercentage"]) : 10;
            }
            // Any rise builds the alert, but it is only inserted with a non-zero last month and a
            // percentage over the threshold.
            if (diff > 0)
            {
                T = new Alert();
                T.AlertName = "High Spending";
                T.cr = "";
                T.AlertDesc.Add("LastMonthSpending", lastMonthSpendStackRep);
                T.AlertDesc.Add("CurrentMonthSpending", curtMonthSpendStackRep);
                T.AlertDesc.Add("currencyCode", CurrencyHandler.MainCurrencyCode);
                T.AlertDesc.Add("difference", diff);
                T.AlertDesc.Add("period", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", curt_dt));

                if (lastMonthSpendStackRep != 0 && percentageDiff > value)
                {
                    T.AlertDesc.Add("percentage", percentageDiff);
                    UpdateAlertsTable(T, dbc, T.AlertName);
                }
            }
            else if(diff < 0 && percentageDiff > value)
            {
                // A drop past the threshold is stored as Less Spending with a negative difference.
                T = new Alert();
                T.AlertName = "Less Spending";
                T.cr = "";
                T.AlertDesc.Add("LastMonthSpending", lastMonthSpendStackRep);
                T.AlertDesc.Add("CurrentMonthSpending", curtMonthSpendStackRep);
                T.AlertDesc.Add("currencyCode", CurrencyHandler.MainCurrencyCode);
                T.AlertDesc.Add("difference", diff);
                T.AlertDesc.Add("percentage", percentageDiff);
                T.AlertDesc.Add("period", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", curt_dt));
                UpdateAlertsTable(T, dbc, T.AlertName);
            }
        }

        public static void CheckMissedIncome(DataBaseCommands dbc)
        {
            // Sums income received this month before the due date, plus last-month income flagged
            // "cntnextmonth", over all current accounts in the main currency. Missing Income is
            // inserted when the total is under "minincome". Several gates below return with no
            // alert.
            Alert T = null;

            DateTime date_due = DateTime.Today;
            date_due = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15);
            DateTime date_frst_last = new DateTime(DateTime.Today.Year, date_due.AddMonths(-1).Month, 1); // get first day of last month
            double carySpendAmnt = 0;
            double monthlyIncomeStackRepo = 0;
            double minIncome = 0;
            string date_format = "";
            double monthlyIncomeTrI = 0;
            bool transaction_out_of_range = true;

            // This local copy hides the static field inside the method and swaps null for an empty
            // dictionary, so the lookups below need no null checks.
            Dictionary<string, string> user_settings = AlertsHandler.user_settings ?? new Dictionary<string, string>();

            date_due = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15);
            // The default due day is 15. A parsed "dueday" is cut to the month: 31 becomes 30 in a
            // 30-day month, and anything over 28 becomes 28 in February, leap year or not. Zero or
            // a negative value is not corrected and makes the DateTime constructor throw. A failed
            // parse keeps the 15th.
            int due_day = 15;
            if (user_settings.ContainsKey("dueday"))
            {
                if (int.TryParse(user_settings["dueday"], out due_day))
                {
                    if (DateTime.Today.Month == 2 && due_day > 28)
                    {
                        due_day = 28;
                    }
                    due_day = Math.Min(due_day, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month));
                    date_due = new DateTime(DateTime.Today.Year, DateTime.Today.Month, due_day);
                }
            }
            // Uses the year of the month before the due date, so in January this is December of
            // the previous year.
            date_frst_last = new DateTime(date_due.AddMonths(-1).Year, date_due.AddMonths(-1).Month, 1); // get first day of last month
            // Without "minincome" the minimum is 0, and then only a total below zero raises the
            // alert.
            minIncome = (user_settings.ContainsKey("minincome")) ? Convert.ToDouble(user_settings["minincome"].ToString().Replace(",", "."), WrapperNumber.nfi) : 0;
            String need_format = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM}", date_due);
            String prev_format = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM}", date_frst_last);

            // Take into consideration only current accounts
            Dictionary<string, object> filters = new Dictionary<string, object>();
            filters.Add("accountType", "ca");

            DataTable dtr_accs = dbc.db.SelectWhere("moneyaccounts", filters);

            if (dtr_accs == null || dtr_accs.Rows.Count == 0)
            {
                return;
            }
            

            foreach (DataRow acc_row in dtr_accs.Rows)
            {
                // Means that it already is downloaded ( not yet downloaded)
                string ld = acc_row["ld"].ToString();
                if (ld != "")
                {
                    DateTime ld_dt = Convert.ToDateTime(ld);

                    // A download before the due date returns from the method, ending the check for
                    // every account.
                    if (DateTime.Compare(ld_dt.Date, date_due) < 0)
                    {
                        // Means that the account is not up to date
                        return;
                    }
                }

                // check if there is a missing fee flag in the period
                filters.Clear();
                filters.Add("accountID", acc_row["docid"].ToString());
                filters.Add("transactionDate", "\"" + need_format + "\" OR \"" + prev_format + "\"");
                filters.Add("flags", "mf");

                // An "mf" flag on any transaction of this month or last month also ends the check.
                DataTable mf_trans = dbc.db.SelectWhere("transactions", filters);
                if (mf_trans != null && mf_trans.Rows != null && mf_trans.Rows.Count != 0)
                {
                    return;
                }

                // check that the last transaction is at that date at least
                filters.Clear();
                filters.Add("accountID", acc_row["docid"].ToString());
                filters.Add("order", "dorder,sdo");
                // The oldest transaction has to be on or before the first day of last month, or
                // the method returns.
                mf_trans = dbc.db.SelectWhere("transactions", filters);
                if (mf_trans != null && mf_trans.Rows != null && mf_trans.Rows.Count != 0)
                {
                    try
                    {
                        if (mf_trans.Rows[0]["transactionDate"] == null)
                        {
                            return;
                        }
                        string latest_acc_trs_date = mf_trans.Rows[0]["transactionDate"].ToString();
                        if (latest_acc_trs_date == "")
                        {
                            return;
                        }
                        DateTime latest_trs_dt = new DateTime(Convert.ToInt32(latest_acc_trs_date.Substring(0, 4)), Convert.ToInt32(latest_acc_trs_date.Substring(5, 2)), Convert.ToInt32(latest_acc_trs_date.Substring(8, 2)));
                        if (latest_trs_dt.CompareTo(date_frst_last) > 0)
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse error is mailed to support, and the account is then summed
                        // anyway, unlike the returns above.
                        Email.sendMailToSupport("Error at CheckMissedIncome", ex.Message + "  at " + ex.StackTrace);
                    }
                }


                date_format = acc_row["currencyCode"].ToString();

                // check for paychecks
                filters.Clear();
                filters.Add("accountID", acc_row["docid"].ToString());
                filters.Add("accas", "e OR i OR cc OR sp");
                filters.Add("transactionDate", "\"" + need_format + "\" OR \"" + prev_format + "\"");


                DataTable dtr_trps = dbc.db.SelectWhere("transactions", filters);
                if (dtr_trps != null && dtr_trps.Rows.Count != 0)
                {
                    foreach (DataRow trn in dtr_trps.Rows)
                    {
                        // only transactions without a parent are counted
                        transaction_out_of_range = (trn["parent_docid"] == null || !(trn["parent_docid"].ToString() != ""));
                        // Only positive amounts count; an empty amount is skipped before parsing.
                        if (trn["ammount"] != null && trn["ammount"].ToString() != "" && (Convert.ToDouble(trn["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi) > 0) && (transaction_out_of_range))
                        {

                            Dictionary<string, string> flags = jsonSerializer.Deserialize<Dictionary<string, string>>(trn["flags"].ToString());
                            DateTime trnDt = DateTime.ParseExact(trn["transactionDate"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
                            // A row counts when it is in the due month and strictly before the due
                            // date, or when it is in last month with "cntnextmonth". Example with
                            // due day 15: income on the 14th counts and income on the 15th does
                            // not. Month numbers alone suffice because the query only returns
                            // these two months.
                            if ((trnDt.Month == date_due.Month && date_due.CompareTo(trnDt) > 0) || (trnDt.Month == date_frst_last.Month && flags != null && flags.ContainsKey("cntnextmonth")))
                            {
                                monthlyIncomeTrI = Convert.ToDouble(trn["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi);
                                carySpendAmnt += monthlyIncomeTrI;
                            }
                        }
                    }
                    // Each account's income is converted from its own currency before joining the
                    // total.
                    monthlyIncomeStackRepo += CurrencyHandler.ConvertToMainCurrency(carySpendAmnt, date_format, dbc);
                    carySpendAmnt = 0;
                }
            }

            monthlyIncomeStackRepo = Math.Round(monthlyIncomeStackRepo, 2);
            minIncome = Math.Round(minIncome, 2);


            // Example: a minimum of 1000 with 600 and 300 counted gives 900, so the alert stores
            // both dates, the minimum and the income.
            if (monthlyIncomeStackRepo < minIncome)
            {

                T = new Alert();
                T.AlertName = "Missing Income";
                T.cr = "";
                T.AlertDesc.Add("frst_last_m", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", date_frst_last));
                T.AlertDesc.Add("due_day", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", date_due));
                T.AlertDesc.Add("min_income", minIncome);
                T.AlertDesc.Add("income", monthlyIncomeStackRepo);
                T.AlertDesc.Add("currencyCode", CurrencyHandler.MainCurrencyCode);
                UpdateAlertsTable(T, dbc, T.AlertName);
            }
        }

        //  function that creates the followup alert
        public static void CheckFollowUp(DataBaseCommands dbc)
        {
            // Counts transactions with user_flag "fup" and an empty parent_docid, which equals the
            // row count, and stores the number as "funum" in one Follow Up alert; with no rows
            // there is no alert.
            Alert T = null;
            int num_fup = 0;
            Dictionary<string, object> filters = new Dictionary<string, object>();
            filters.Add("user_flag", "fup");
            filters.Add("parent_docid", ""); // empty parent_docid
            DataTable dtr = dbc.db.SelectWhere("transactions", filters);
            if (dtr != null && dtr.Rows.Count != 0)
            {
                T = new Alert();
                foreach (DataRow trn in dtr.Rows)
                {
                    num_fup++;
                }

                // adding alerts to the database
                if (num_fup != 0)
                {
                    T.AlertName = "Follow Up";
                    T.cr = "";
                    T.AlertDesc.Add("funum", num_fup);
                    UpdateAlertsTable(T, dbc, T.AlertName);
                }
            }
        }

        public static void CheckHiddenFees(DataBaseCommands dbc)
        {
            // Walks each current account's transactions newest first and checks that every balance
            // equals the older row's balance plus the newer row's amount. Each gap is written as
            // "hf" or "mf" on the older row. It is reported as its own Hidden Transaction or
            // Hidden Credit alert, or as one entry of a shared Missing Transaction alert. Flags
            // from earlier scans and from the discard methods decide whether the gap is reported
            // again.
            Alert T = new Alert();
            List<object> dtrrowdocid = new List<object>();
            List<object> prevdocid = new List<object>();
            List<object> labelacc = new List<object>();
            List<object> currencyCode = new List<object>();
            List<object> accicon = new List<object>();
            List<object> docid = new List<object>();
            List<object> difference = new List<object>();
            List<object> prv_dscr = new List<object>();
            List<object> dscror = new List<object>();
            List<object> prv_amount = new List<object>();
            List<object> amount = new List<object>();
            List<object> missamt = new List<object>();
            List<object> prv_blnc = new List<object>();
            List<object> blnc = new List<object>();
            List<object> prv_date = new List<object>();
            List<object> date = new List<object>();

            // hiddenflag and succ are set per gap. succ true means a Hidden alert of its own;
            // false means an entry in the shared lists.
            bool hiddenflag = true;
            bool succ = true;
            Dictionary<string, object> filters = new Dictionary<string, object>();
            object icon = new object(); // oeprator_icon
            double hidden_fee = 0.0d;
            double diff_bal = 0.0d;
            double diff_ammount = 0; // the ammounts of all intermidiate transactions records to update with the missing ones
            
            // consider only current accounts
            filters.Add("accountType", "ca");
            DataTable dtr_accs = dbc.db.SelectWhere("moneyaccounts", filters);
            // prv_trns is the newer neighbour of the current row, as the rows come newest first.
            DataRow prv_trns = null;
            T.AlertName = "Missing Transaction";
            if (dtr_accs != null && dtr_accs.Rows.Count != 0)
            {
                foreach (DataRow acc_rows in dtr_accs.Rows)
                {
                    // Check website icon
                    filters.Clear();
                    filters.Add("accs", acc_rows["docid"]);
                    DataTable dtr_brand = dbc.db.SelectWhere("moneywebsites", filters);
                    if (dtr_brand != null && dtr_brand.Rows != null && dtr_brand.Rows.Count != 0)
                    {
                        icon = dtr_brand.Rows[0]["icon"];
                    }
                    else
                    {
                        icon = "";
                    }

                    filters.Clear();
                    filters.Add("accountID", acc_rows["docid"].ToString());
                    filters.Add("order", "dorder desc,sdo desc");

                    DataTable dtr = dbc.db.SelectWhere("transactions", filters);
                    if (dtr != null && dtr.Rows != null && dtr.Rows.Count != 0)
                    {
                        // Reset per account so that no gap spans two accounts.
                        prv_trns = null;
                        diff_ammount = 0;
                        foreach (DataRow dtrrow in dtr.Rows)
                        {
                            if (prv_trns != null && prv_trns["balance"].ToString() != "" && !Double.IsNaN(Convert.ToDouble(prv_trns["balance"].ToString().Replace(",", "."), WrapperNumber.nfi)))
                            {
                                // A row without a usable balance is bridged: its amount joins
                                // diff_ammount and prv_trns stays, so the next row with a balance
                                // is compared across it.
                                if (dtrrow["balance"].ToString() == "" || Double.IsNaN(Convert.ToDouble(dtrrow["balance"].ToString().Replace(",", "."), WrapperNumber.nfi)))
                                {
                                    diff_ammount += Convert.ToDouble(dtrrow["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi);
                                    continue;
                                }

                                // Expected newer balance = older balance + newer amount + bridged
                                // amounts. Example: 100.00 + (-20.00) = 80.00; a newer balance of
                                // 75.00 leaves a gap.
                                hidden_fee = Math.Round(((Convert.ToDouble(dtrrow["balance"].ToString().Replace(",", "."), WrapperNumber.nfi) + Convert.ToDouble(prv_trns["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi)) + diff_ammount), 2);
                                diff_ammount = 0; // reinitilize the diff counter
                                if (Math.Abs(hidden_fee - Convert.ToDouble(prv_trns["balance"].ToString().Replace(",", "."), WrapperNumber.nfi)) > 0.001) // rounding error
                                {
                                    // diff_bal is the newer balance minus the expected one, -5.00
                                    // in the example. A negative value names the Hidden alert
                                    // "Hidden Transaction"; otherwise it is "Hidden Credit".
                                    diff_bal = Math.Round((Convert.ToDouble(prv_trns["balance"].ToString().Replace(",", "."), WrapperNumber.nfi) - hidden_fee), 2);
                                    
                                    // check the docid distance
                                    // allow 10.000 transaction
                                    long docid_diff = Convert.ToInt64(prv_trns["docid"]) - Convert.ToInt64(dtrrow["docid"]);

                                    // A docid distance of at most 10000 in either direction sets
                                    // hiddenflag; a wider one sends the gap to the shared Missing
                                    // Transaction list.
                                    hiddenflag = (Math.Abs(docid_diff) <= 10000);
                                    succ = hiddenflag;

                                    // remove missing fee flgs or add missing ones
                                    bool found_flags = dtrrow.Table.Columns.Contains("flags");
                                    // Without a flags column in the table, the row gets a fresh
                                    // "hf" or "mf" chosen by hiddenflag. Flags that deserialize to
                                    // null are handled the same way.
                                    if (!found_flags)
                                    {
                                        Dictionary<string, object> alert_content = new Dictionary<string, object>();
                                        Dictionary<string, string> falses = new Dictionary<string, string>();

                                        if (hiddenflag)
                                        {
                                            succ = true;
                                            falses.Add("hf", diff_bal.ToString());
                                        }
                                        else
                                        {
                                            succ = false;
                                            falses.Add("mf", diff_bal.ToString());
                                        }
                                        string flag = jsonSerializer.Serialize(falses);
                                        alert_content.Add("flags", flag);
                                        alert_content.Add("docid", dtrrow["docid"]);
                                        dbc.update("transactions", ref alert_content);
                                    }
                                    else
                                    {
                                        Dictionary<string, string> flgs = jsonSerializer.Deserialize<Dictionary<string, string>>(dtrrow["flags"].ToString());
                                        if (flgs == null)
                                        {
                                            Dictionary<string, object> alert_content = new Dictionary<string, object>();
                                            Dictionary<string, string> falses = new Dictionary<string, string>();

                                            if (hiddenflag)
                                            {

                                                falses.Add("hf", diff_bal.ToString());
                                                succ = true;
                                            }
                                            else
                                            {
                                                falses.Add("mf", diff_bal.ToString());
                                                succ = false;
                                            }
                                            string flag = jsonSerializer.Serialize(falses);
                                            alert_content.Add("flags", flag);
                                            alert_content.Add("docid", dtrrow["docid"]);
                                            dbc.update("transactions", ref alert_content);
                                        }
                                        else if (flgs.ContainsKey("del") && !flgs.ContainsKey("hf") && !flgs.ContainsKey("mf"))
                                        {
                                            // A "del" mark from GetUpdNextTrans without "hf" or
                                            // "mf" always becomes "mf", whatever hiddenflag says,
                                            // so the gap goes to the shared list.
                                            Dictionary<string, object> alert_content = new Dictionary<string, object>();

                                            if (hiddenflag)
                                            {

                                                flgs.Add("mf", diff_bal.ToString());
                                                succ = false;
                                            }
                                            else
                                            {
                                                flgs.Add("mf", diff_bal.ToString());
                                                succ = false;
                                            }
                                            string flag = jsonSerializer.Serialize(flgs);
                                            alert_content.Add("flags", flag);
                                            alert_content.Add("docid", dtrrow["docid"]);
                                            dbc.update("transactions", ref alert_content);
                                        }
                                        else
                                        {
                                            // A gap dismissed with "hfd" at the same amount and
                                            // not marked "del" is skipped, without a write or an
                                            // alert. prv_trns is set here because continue skips
                                            // the assignment at the loop end.
                                            if (!flgs.ContainsKey("del") && flgs.ContainsKey("hfd") && Convert.ToDouble(flgs["hf"].ToString().Replace(",", "."), WrapperNumber.nfi) == diff_bal)
                                            {
                                                prv_trns = dtrrow;
                                                continue;
                                            }
                                            else if (flgs.ContainsKey("del") && flgs.ContainsKey("hf"))
                                            {
                                                // A "del" row with "hf" loses "hfd". With
                                                // hiddenflag, "hf" turns into "mf"; otherwise an
                                                // unchanged amount only clears "del", and a changed
                                                // one turns into "mf". succ is false in all three
                                                // cases.
                                                Dictionary<string, object> alert_content = new Dictionary<string, object>();

                                                if (flgs.ContainsKey("hfd"))
                                                {
                                                    flgs.Remove("hfd");
                                                }

                                                if (hiddenflag)
                                                {
                                                    flgs.Remove("hf");
                                                    flgs.Add("mf", diff_bal.ToString());
                                                    succ = false;
                                                }
                                                else if (Convert.ToDouble(flgs["hf"].ToString().Replace(",", "."), WrapperNumber.nfi) == diff_bal)
                                                {
                                                    flgs.Remove("del");
                                                }
                                                else
                                                {
                                                    flgs.Remove("hf");
                                                    flgs.Add("mf", diff_bal.ToString());
                                                }

                                                string flag = jsonSerializer.Serialize(flgs);
                                                alert_content.Add("flags", flag);
                                                alert_content.Add("docid", dtrrow["docid"]);
                                                dbc.update("transactions", ref alert_content);
                                            }
                                            else if (!flgs.ContainsKey("del") && flgs.ContainsKey("mfd") && Convert.ToDouble(flgs["mf"].ToString().Replace(",", "."), WrapperNumber.nfi) == diff_bal)
                                            {
                                                // The same skip applies to a gap dismissed with
                                                // "mfd" at an unchanged amount.
                                                prv_trns = dtrrow;
                                                continue;
                                            }
                                            else if (flgs.ContainsKey("del") && flgs.ContainsKey("mf"))
                                            {
                                                // update the fee
                                                Dictionary<string, object> alert_content = new Dictionary<string, object>();

                                                // A "del" row with "mf" loses "mfd" and takes the
                                                // new amount, so it is reported again. Flags
                                                // matching no branch, such as "hf" alone, are left
                                                // unwritten and succ keeps hiddenflag, so that gap
                                                // is reported on every scan.
                                                if (flgs.ContainsKey("mfd"))
                                                {
                                                    flgs.Remove("mfd");
                                                }
                                                flgs["mf"] = diff_bal.ToString();
                                                succ = false;
                                                string flag = jsonSerializer.Serialize(flgs);
                                                alert_content.Add("flags", flag);
                                                alert_content.Add("docid", dtrrow["docid"]);
                                                dbc.update("transactions", ref alert_content);
                                            }
                                        }
                                    }

                                    /**** Add to missing or hidden fee ****/
                                    if (!succ)
                                    {
                                        dtrrowdocid.Add(dtrrow["docid"]);
                                        prevdocid.Add(prv_trns["docid"]);
                                        labelacc.Add(acc_rows["label"]);
                                        currencyCode.Add(acc_rows["currencyCode"]);
                                        accicon.Add(icon);
                                        docid.Add(acc_rows["docid"]);
                                        difference.Add(diff_bal);
                                        prv_dscr.Add(prv_trns["description"]);
                                        dscror.Add(dtrrow["description"]);
                                        prv_amount.Add(prv_trns["ammount"]);
                                        amount.Add(dtrrow["ammount"]);
                                        // missamt is the newer balance plus the gap: 75.00 +
                                        // (-5.00) = 70.00 in the example.
                                        missamt.Add(Math.Round((Convert.ToDouble(prv_trns["balance"].ToString().Replace(",", "."), WrapperNumber.nfi) + diff_bal), 2));
                                        prv_blnc.Add(prv_trns["balance"]);
                                        blnc.Add(dtrrow["balance"]);
                                        prv_date.Add(prv_trns["transactionDate"]);
                                        date.Add(dtrrow["transactionDate"]);
                                    }
                                    else
                                    {
                                        Alert T_S = new Alert();

                                        T_S.AlertName = (diff_bal < 0) ? "Hidden Transaction" : "Hidden Credit";
                                        T_S.cr = acc_rows["docid"];

                                        T_S.AlertDesc.Add("dtrrowdocid", dtrrow["docid"]);
                                        T_S.AlertDesc.Add("prevdocid", prv_trns["docid"]);
                                        T_S.AlertDesc.Add("labelacc", acc_rows["label"]);
                                        T_S.AlertDesc.Add("currencyCode", acc_rows["currencyCode"]);
                                        T_S.AlertDesc.Add("accicon", icon);
                                        T_S.AlertDesc.Add("docid", acc_rows["docid"]);

                                        T_S.AlertDesc.Add("difference", diff_bal);
                                        T_S.AlertDesc.Add("prv_dscr", prv_trns["description"]);
                                        T_S.AlertDesc.Add("dscr", dtrrow["description"]);
                                        T_S.AlertDesc.Add("prv_amount", prv_trns["ammount"]);
                                        T_S.AlertDesc.Add("amount", dtrrow["ammount"]);
                                        T_S.AlertDesc.Add("missamt", Math.Round((Convert.ToDouble(prv_trns["balance"].ToString().Replace(",", "."), WrapperNumber.nfi) + diff_bal), 2));
                                        T_S.AlertDesc.Add("prv_blnc", prv_trns["balance"]);
                                        T_S.AlertDesc.Add("blnc", dtrrow["balance"]);
                                        T_S.AlertDesc.Add("prv_date", prv_trns["transactionDate"]);
                                        T_S.AlertDesc.Add("date", dtrrow["transactionDate"]);
                                        UpdateAlertsTable(T_S, dbc, T_S.AlertName);
                                        
                                    }

                                }
                                else if (dtrrow.Table.Columns.Contains("flags"))
                                {
                                    // remove flags because the transaction is problematic
                                    Dictionary<string, string> flgs = jsonSerializer.Deserialize<Dictionary<string, string>>(dtrrow["flags"].ToString());
                                    // No gap: leftover "hf", "hfd", "mf", "mfd" and "del" keys are
                                    // removed so that old marks do not linger. Other keys such as
                                    // "cntnextmonth" stay, and the row is written only if one of
                                    // those keys was there.
                                    bool remove_hfee = flgs != null && flgs.ContainsKey("hf");
                                    bool remove_hfeed = flgs != null && flgs.ContainsKey("hfd");
                                    bool remove_mfee = flgs != null && flgs.ContainsKey("mf");
                                    bool remove_mfeed = flgs != null && flgs.ContainsKey("mfd");
                                    bool remove_delall = flgs != null && flgs.ContainsKey("del");

                                    if (flgs != null && (remove_hfee || remove_hfeed || remove_mfee || remove_mfeed || remove_delall))
                                    {
                                        if (remove_hfee)
                                        {
                                            flgs.Remove("hf");
                                        }
                                        if (remove_hfeed)
                                        {
                                            flgs.Remove("hfd");
                                        }
                                        if (remove_mfee)
                                        {
                                            flgs.Remove("mf");
                                        }
                                        if (remove_mfeed)
                                        {
                                            flgs.Remove("mfd");
                                        }
                                        if (remove_delall)
                                        {
                                            flgs.Remove("del");
                                        }

                                        Dictionary<string, object> tar = new Dictionary<string, object>();
                                        string flag = jsonSerializer.Serialize(flgs);
                                        tar.Add("flags", flag);
                                        tar.Add("docid", dtrrow["docid"]);
                                        dbc.update("transactions", ref tar);
                                    }
                                }
                            }
                            // Skipped by every continue above: bridged rows must not become the
                            // newer neighbour, and the skip branches set prv_trns themselves.
                            prv_trns = dtrrow;
                        }
                    }
                }

                // One alert covers all accounts. It is built from parallel lists where index k of
                // each describes the same gap, and DiscardOneAlert reads "dtrrowdocid" back.
                if (dtrrowdocid.Count > 0)
                {
                    T.AlertDesc.Add("dtrrowdocid", dtrrowdocid);
                    T.AlertDesc.Add("prevdocid", prevdocid);
                    T.AlertDesc.Add("labelacc", labelacc);
                    T.AlertDesc.Add("currencyCode", currencyCode);
                    T.AlertDesc.Add("accicon", accicon);
                    T.AlertDesc.Add("docid", docid);

                    T.AlertDesc.Add("difference", difference);
                    T.AlertDesc.Add("prv_dscr", prv_dscr);
                    T.AlertDesc.Add("dscr", dscror);
                    T.AlertDesc.Add("prv_amount", prv_amount);
                    T.AlertDesc.Add("amount", amount);
                    T.AlertDesc.Add("missamt", missamt);
                    T.AlertDesc.Add("prv_blnc", prv_blnc);
                    T.AlertDesc.Add("blnc", blnc);
                    T.AlertDesc.Add("prv_date", prv_date);
                    T.AlertDesc.Add("date", date);

                    UpdateAlertsTable(T, dbc, T.AlertName);
                }
            }
        }

        public static void MissingTrans(DataBaseCommands dbc)
        {
            // Runs the same balance walk but treats every gap as missing. The older row's "mf"
            // flag stores the gap, and the gap joins one shared Missing Transaction alert. "hf"
            // and "hfd" from earlier scans become "mf" and "mfd". A gap dismissed with "mfd" at
            // the same amount is skipped.
            Alert T = new Alert();
            List<object> dtrrowdocid = new List<object>();
            List<object> prevdocid = new List<object>();
            List<object> labelacc = new List<object>();
            List<object> currencyCode = new List<object>();
            List<object> accicon = new List<object>();
            List<object> docid = new List<object>();
            List<object> difference = new List<object>();
            List<object> prv_dscr = new List<object>();
            List<object> dscror = new List<object>();
            List<object> prv_amount = new List<object>();
            List<object> amount = new List<object>();
            List<object> missamt = new List<object>();
            List<object> prv_blnc = new List<object>();
            List<object> blnc = new List<object>();
            List<object> prv_date = new List<object>();
            List<object> date = new List<object>();

            Dictionary<string, object> filters = new Dictionary<string, object>();
            object icon = new object(); // oeprator_icon
            double hidden_fee = 0.0d;
            double diff_bal = 0.0d;
            double diff_ammount = 0; // the ammounts of all intermidiate transactions records to update with the missing ones

            // consider only current accounts
            filters.Add("accountType", "ca");
            DataTable dtr_accs = dbc.db.SelectWhere("moneyaccounts", filters);
            DataRow prv_trns = null;
            T.AlertName = "Missing Transaction";



            if (dtr_accs != null && dtr_accs.Rows.Count != 0)
            {
                foreach (DataRow acc_rows in dtr_accs.Rows)
                {
                    // Check website icon
                    filters.Clear();
                    filters.Add("accs", acc_rows["docid"]);
                    DataTable dtr_brand = dbc.db.SelectWhere("moneywebsites", filters);
                    if (dtr_brand != null && dtr_brand.Rows != null && dtr_brand.Rows.Count != 0)
                    {
                        icon = dtr_brand.Rows[0]["icon"];
                    }
                    else
                    {
                        icon = "";
                    }

                    filters.Clear();
                    filters.Add("accountID", acc_rows["docid"].ToString());
                    filters.Add("order", "dorder desc,sdo desc");

                    DataTable dtr = dbc.db.SelectWhere("transactions", filters);
                    if (dtr != null && dtr.Rows != null && dtr.Rows.Count != 0)
                    {
                        prv_trns = null;
                        diff_ammount = 0;
                        foreach (DataRow dtrrow in dtr.Rows)
                        {
                            // Stops the account at the first row with an empty dorder; later rows
                            // are not compared.
                            if (dtrrow["dorder"].ToString() == "")
                                break;

                            double prv_balance;
                            // Balances and amounts are read with
                            // WrapperNumber.TryParseDoubleInvariant. A newer row whose balance
                            // does not parse, or is NaN, just becomes prv_trns.
                            if (prv_trns != null && WrapperNumber.TryParseDoubleInvariant(prv_trns["balance"].ToString(), out prv_balance) && !Double.IsNaN(prv_balance))
                            {

                                double tmp_1;
                                double tmp_2;
                                bool succeded = WrapperNumber.TryParseDoubleInvariant(dtrrow["balance"].ToString(), out tmp_1);
                                // Bridging: the row's amount joins diff_ammount and prv_trns
                                // stays. The result of the amount parse is not checked.
                                if (!succeded || Double.IsNaN(tmp_1))
                                {
                                    WrapperNumber.TryParseDoubleInvariant(dtrrow["ammount"].ToString(), out tmp_1);
                                    diff_ammount += tmp_1;
                                    continue;
                                }

                                WrapperNumber.TryParseDoubleInvariant(prv_trns["ammount"].ToString(), out tmp_2);

                                // Expected newer balance, rounded to cents. Example: 100.00 +
                                // (-20.00) = 80.00 against a newer balance of 75.00 gives a
                                // diff_bal of -5.00.
                                hidden_fee = Math.Round((tmp_1 + tmp_2 + diff_ammount), 2);
                                diff_ammount = 0; // reinitilize the diff counter
                                if (Math.Abs(hidden_fee - prv_balance) > 0.001) // rounding error
                                {
                                    diff_bal = Math.Round((prv_balance - hidden_fee), 2);

                                    // remove missing fee flgs or add missing ones
                                    bool found_flags = dtrrow.Table.Columns.Contains("flags");
                                    // Without a flags column, or with flags that deserialize to
                                    // null, the row gets a fresh {"mf": gap}.
                                    if (!found_flags)
                                    {
                                        Dictionary<string, object> alert_content = new Dictionary<string, object>();
                                        Dictionary<string, string> falses = new Dictionary<string, string>();

                                        falses.Add("mf", diff_bal.ToString());
                                        string flag = jsonSerializer.Serialize(falses);
                                        alert_content.Add("flags", flag);
                                        alert_content.Add("docid", dtrrow["docid"]);
                                        dbc.update("transactions", ref alert_content);
                                    }
                                    else
                                    {
                                        Dictionary<string, string> flgs = jsonSerializer.Deserialize<Dictionary<string, string>>(dtrrow["flags"].ToString());
                                        if (flgs == null)
                                        {
                                            Dictionary<string, object> alert_content = new Dictionary<string, object>();
                                            Dictionary<string, string> falses = new Dictionary<string, string>();

                                            falses.Add("mf", diff_bal.ToString());
                                            string flag = jsonSerializer.Serialize(falses);
                                            alert_content.Add("flags", flag);
                                            alert_content.Add("docid", dtrrow["docid"]);
                                            dbc.update("transactions", ref alert_content);
                                        }
                                        else
                                        {
                                            // remove fake label hidden fee missing fee 
                                            if (flgs.ContainsKey("hf"))
                                            {
                                                // Converting an old "hf" adds an empty "mf" when
                                                // absent, and "hfd" becomes "mfd", so a dismissed
                                                // hidden fee is judged by the rule below.
                                                flgs.Remove("hf");
                                                if (!flgs.ContainsKey("mf"))
                                                {
                                                    flgs.Add("mf", "");
                                                }
                                            }
                                            if (flgs.ContainsKey("hfd"))
                                            {
                                                flgs.Remove("hfd");
                                                if (!flgs.ContainsKey("mfd"))
                                                {
                                                    flgs.Add("mfd", "");
                                                }
                                            }

                                            double tmp;
                                            // A gap dismissed with "mfd" at the same amount is
                                            // skipped, with no write and no alert. Example: "mf"
                                            // "-5" with "mfd" and a gap of -5.00 is skipped. A gap
                                            // of -7.00 drops "mfd", stores "-7" and is reported
                                            // again.
                                            if (flgs.ContainsKey("mfd") && WrapperNumber.TryParseDoubleInvariant(flgs["mf"].ToString(), out tmp) && !double.IsNaN(tmp) && tmp == diff_bal)
                                            {
                                                    prv_trns = dtrrow;
                                                continue;
                                            }

                                            // update the fee
                                            Dictionary<string, object> alert_content = new Dictionary<string, object>();

                                            if (flgs.ContainsKey("mfd"))
                                            {
                                                flgs.Remove("mfd");
                                            }
                                            flgs["mf"] = diff_bal.ToString();
                                            string flag = jsonSerializer.Serialize(flgs);
                                            alert_content.Add("flags", flag);
                                            alert_content.Add("docid", dtrrow["docid"]);
                                            dbc.update("transactions", ref alert_content);
                                        }
                                    }

                                    /**** Add to missing or hidden fee ****/
                                    dtrrowdocid.Add(dtrrow["docid"]);
                                    // Every gap not skipped joins the shared lists; this method
                                    // inserts no Hidden alert.
                                    prevdocid.Add(prv_trns["docid"]);
                                    labelacc.Add(acc_rows["label"]);
                                    currencyCode.Add(acc_rows["currencyCode"]);
                                    accicon.Add(icon);
                                    docid.Add(acc_rows["docid"]);
                                    difference.Add(diff_bal);
                                    prv_dscr.Add(prv_trns["description"]);
                                    dscror.Add(dtrrow["description"]);
                                    prv_amount.Add(prv_trns["ammount"]);
                                    amount.Add(dtrrow["ammount"]);
                                    // missamt is the newer balance plus the gap, 70.00 in the
                                    // example.
                                    missamt.Add(Math.Round((Convert.ToDouble(prv_trns["balance"].ToString().Replace(",", "."), WrapperNumber.nfi) + diff_bal), 2));
                                    prv_blnc.Add(prv_trns["balance"]);
                                    blnc.Add(dtrrow["balance"]);
                                    prv_date.Add(prv_trns["transactionDate"]);
                                    date.Add(dtrrow["transactionDate"]);
                                }
                                else if (dtrrow.Table.Columns.Contains("flags"))
                                {
                                    // remove flags because the transaction is problematic
                                    Dictionary<string, string> flgs = jsonSerializer.Deserialize<Dictionary<string, string>>(dtrrow["flags"].ToString());
                                    // No gap: stale "hf", "hfd", "mf", "mfd" and "del" keys are
                                    // stripped and other keys kept. The row is written only if one
                                    // of those keys was present.
                                    bool remove_hfee = flgs != null && flgs.ContainsKey("hf");
                                    bool remove_hfeed = flgs != null && flgs.ContainsKey("hfd");
                                    bool remove_mfee = flgs != null && flgs.ContainsKey("mf");
                                    bool remove_mfeed = flgs != null && flgs.ContainsKey("mfd");
                                    bool remove_delall = flgs != null && flgs.ContainsKey("del");

                                    if (flgs != null && (remove_hfee || remove_hfeed || remove_mfee || remove_mfeed || remove_delall))
                                    {
                                        if (remove_hfee)
                                        {
                                            flgs.Remove("hf");
                                        }
                                        if (remove_hfeed)
                                        {
                                            flgs.Remove("hfd");
                                        }
                                        if (remove_mfee)
                                        {
                                            flgs.Remove("mf");
                                        }
                                        if (remove_mfeed)
                                        {
                                            flgs.Remove("mfd");
                                        }
                                        if (remove_delall)
                                        {
                                            flgs.Remove("del");
                                        }

                                        Dictionary<string, object> tar = new Dictionary<string, object>();
                                        string flag = jsonSerializer.Serialize(flgs);
                                        tar.Add("flags", flag);
                                        tar.Add("docid", dtrrow["docid"]);
                                        dbc.update("transactions", ref tar);
                                    }
                                }
                            }
                            // Bridged rows skip this assignment through continue, so they never
                            // become the newer neighbour.
                            prv_trns = dtrrow;
                        }
                    }
                }

                // Inserted once for all accounts; index k of every list describes the same gap.
                if (dtrrowdocid.Count > 0)
                {
                    T.AlertDesc.Add("dtrrowdocid", dtrrowdocid);
                    T.AlertDesc.Add("prevdocid", prevdocid);
                    T.AlertDesc.Add("labelacc", labelacc);
                    T.AlertDesc.Add("currencyCode", currencyCode);
                    T.AlertDesc.Add("accicon", accicon);
                    T.AlertDesc.Add("docid", docid);

                    T.AlertDesc.Add("difference", difference);
                    T.AlertDesc.Add("prv_dscr", prv_dscr);
                    T.AlertDesc.Add("dscr", dscror);
                    T.AlertDesc.Add("prv_amount", prv_amount);
                    T.AlertDesc.Add("amount", amount);
                    T.AlertDesc.Add("missamt", missamt);
                    T.AlertDesc.Add("prv_blnc", prv_blnc);
                    T.AlertDesc.Add("blnc", blnc);
                    T.AlertDesc.Add("prv_date", prv_date);
                    T.AlertDesc.Add("date", date);

                    UpdateAlertsTable(T, dbc, T.AlertName);
                }
            }
        }

        public static void CheckDownloadProblems(DataBaseCommands dbc)
        {
            // Builds one Download problem alert from every website's "dwnstatus" JSON.
            // "loginfailed" adds one entry, and "failed", "partiallysucceded" or
            // "navigationfailed" add one entry per listed account that DownloadSucc rejects. The
            // entries are parallel lists read back by loginFailedAlert.
            Alert T = new Alert();
            T.AlertName = "Download problem";

            List<object> domain = new List<object>();
            List<object> accicon = new List<object>();
            List<object> problem = new List<object> ();

            Dictionary<string, object> filters = new Dictionary<string, object>();
            DataTable dtr = dbc.db.SelectAll("moneywebsites", ref filters);

            //  Search the download status, detects if the last operation was sucessfull
            if (dtr != null && dtr.Rows.Count != 0)
            {
                foreach (DataRow dr_website in dtr.Rows)
                {
                    if (dr_website["dwnstatus"] != null)
                    {
                        String status = dr_website["dwnstatus"].ToString();

                        if (status.Length != 0)
                        {
                            // The status must be a JSON object with a "status" key, or the indexer
                            // throws KeyNotFoundException. Values not listed in the switch add
                            // nothing.
                            Dictionary<string, string> dtr_web_content = jsonSerializer.Deserialize<Dictionary<string, string>>(status.ToString());

                            switch (dtr_web_content["status"])
                            {
                                case "succeded":
                                    break;
                                case "loginfailed":
                                    domain.Add(dr_website["domain"]);
                                    accicon.Add(dr_website["icon"]);
                                    problem.Add("Login failed.");
                                    break;                                
                                case "failed":
                                case "partiallysucceded":
                                case "navigationfailed":
                                    filters.Clear();
                                    // Inside a switch, continue applies to the enclosing foreach,
                                    // so it moves on to the next website.
                                    if (dr_website["accs"] == null)
                                    {
                                        continue;
                                    }
                                    // accs lists account docids separated by commas; empty pieces
                                    // are skipped, and a non-numeric one throws from
                                    // Convert.ToInt64. An account with no moneyaccounts row also
                                    // fails DownloadSucc. Each failing account adds its own entry
                                    // with the website's domain.
                                    String[] accs = dr_website["accs"].ToString().Split(new char[] { ',' });
                                    
                                    foreach (String account in accs)
                                    {
                                        if (account != "" && !DownloadSucc(dbc, Convert.ToInt64(account)))
                                        {
                                            // The message follows the status, with
                                            // "navigationfailed" as the remaining case.
                                            string prob_msg = (dtr_web_content["status"] == "failed")? "Download failed." : (dtr_web_content["status"] == "partiallysucceded")? "Some accounts failed to download or there was no data available." : "Connection attempt failed.";
                                            domain.Add(dr_website["domain"]);
                                            accicon.Add(dr_website["icon"]);
                                            problem.Add(prob_msg);
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }

                // Inserted only when at least one entry was collected.
                if (domain.Count > 0)
                {
                    T.AlertDesc.Add("domain", domain);
                    T.AlertDesc.Add("accicon", accicon);
                    T.AlertDesc.Add("problem", problem);
                    UpdateAlertsTable(T, dbc, T.AlertName);
                }
            }
        }

        public static void CheckBudgetCompliance(DataBaseCommands dbc)
        {
            // For this month and next month, compares each label's converted spending with its
            // budget and puts every label over budget into one Overspending alert. Labels with a
            // missing, zero or unparseable budget are skipped.
            Alert T = new Alert();
            T.AlertName = "Overspending";
            List<object> label = new List<object>();
            List<object> spend = new List<object>();
            List<object> color = new List<object>();
            List<object> budget = new List<object>();
            List<object> month = new List<object>();
            List<object> exceed = new List<object>();

            double carySpendAmntTr = 0;
            double carySpendAmnt = 0;

            DateTime curt_dt = DateTime.Today;
            string current_month_format = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM}", curt_dt);
            string next_month_format = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM}", curt_dt.AddMonths(1));

            Dictionary<string, object> filters = new Dictionary<string, object>();
            DataTable dtr = dbc.db.SelectAll("moneylabels", ref filters);
            if (dtr != null && dtr.Rows.Count != 0)
            {
                // checks this month and next month

                for (int i = 0; i < 2; ++i)
                {
                    foreach (DataRow dd in dtr.Rows)
                    {
                        carySpendAmnt = 0;
                        // A budget that fails to parse is set to 0, and the label is skipped.
                        if (dd["budget"] != null && !WrapperNumber.TryParseDoubleInvariant(dd["budget"].ToString(), out carySpendAmnt))
                        {
                            carySpendAmnt = 0;
                        }
                        carySpendAmnt = Math.Round(carySpendAmnt, 2);

                        if (carySpendAmnt != 0)
                        {
                            double carySpendAmntTr2 = 0;
                            string month_filter = (i == 0) ? current_month_format : next_month_format;

                            filters.Clear();
                            // Picks transactions by the label docid in "categories" and by dorder
                            // equal to the quoted month. Each debit is converted from the
                            // transaction's own currency.
                            filters.Add("categories", dd["docid"]);
                            filters.Add("dorder", "\"" + month_filter + "\"");

                            DataTable dtrtrs = dbc.db.SelectWhere("transactions", filters);

                            if (dtrtrs != null && dtrtrs.Rows.Count != 0)
                            {
                                foreach (DataRow dd2 in dtrtrs.Rows)
                                {
                                    carySpendAmntTr = Convert.ToDouble(dd2["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi);
                                    if (carySpendAmntTr < 0)
                                    {
                                        carySpendAmntTr2 += CurrencyHandler.ConvertToMainCurrency(carySpendAmntTr, dd2["currencyCode"].ToString(), dbc);
                                    }

                                }

                                // Means that we are overspending
                                if (Math.Abs(carySpendAmntTr2) > Math.Abs(carySpendAmnt))
                                {
                                    // Compared by absolute value. Example: budget 300 and
                                    // converted spending -350 store spend -350 and exceed 50. A
                                    // label over budget in both months is listed twice.
                                    label.Add(dd["label"]);
                                    spend.Add(Math.Round(carySpendAmntTr2, 2));
                                    color.Add(dd["color"]);
                                    budget.Add(dd["budget"]);
                                    month.Add(i == 0 ? "this month" : "next month");
                                    exceed.Add(Math.Abs(carySpendAmntTr2) - Math.Abs(carySpendAmnt));
                                }

                            }
                        }
                    }
                }
            }

            // Inserted only when some label went over budget.
            if (label.Count > 0)
            {
                T.AlertDesc.Add("label", label);
                T.AlertDesc.Add("spend", spend);
                T.AlertDesc.Add("color", color);
                T.AlertDesc.Add("budget", budget);
                T.AlertDesc.Add("month", month);
                T.AlertDesc.Add("exceed", exceed);

                UpdateAlertsTable(T, dbc, T.AlertName);
            }
        }

        public static void PossibleDuplicateTransactions(DataBaseCommands dbc, string userName)
        {
            // Inserts an empty PossibleDuplicate alert when "alert_dblsread" is "unread" or when
            // the duplicate remover reports more than zero.
            bool alert = false;
            if (user_settings != null && user_settings.ContainsKey("alert_dblsread") && user_settings["alert_dblsread"] == "unread")
            {
                alert = true;
            }
            // A positive result sets "alert_dblsread" to "unread", so the alert reappears on every
            // full scan until that setting changes.
            if (DataIntegrator.recognizeAndRemoveDuplicatetransaction(userName) > 0)
            {
                alert = true;
                // update user settings
                GUICommandHandler.UpdateUserSetting(dbc, "alert_dblsread", "unread");
            }

            if(alert)
            {
                Alert T = new Alert();
                T.AlertName = "PossibleDuplicate";
                UpdateAlertsTable(T, dbc, T.AlertName);
            }
            
        }

    }

}
