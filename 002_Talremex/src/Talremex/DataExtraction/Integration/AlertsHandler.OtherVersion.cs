/*
 * Scans one user's accounts, transactions, labels and website download states, stores the
 * resulting alerts as rows of userAlerts, and reports the row count and any domain with a failed
 * login. CreateAlertsList loads the settings into the thread-static user_settings, may clear old
 * alerts, then runs each enabled check, and each check inserts its rows through UpdateAlertsTable.
 * The balance-gap checks write "hf", "mf" and "del" flags into transactions. DiscardAllAlerts,
 * DiscardOneAlert and GetUpdNextTrans add "hfd", "mfd" and "del" marks that those checks read on
 * the next scan. ReadUserSettings must run first, since several checks read user_settings
 * directly.
 */
using Talremex.Core;
using Talremex.Database;
using Talremex.DataExtraction.Processor;
using Talremex.DataExtraction.Wrapper;
using Talremex.GUI;
using Talremex.MoneyManager;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Talremex.DataExtraction.Integration
{
    /// <summary>
    /// Every member is static; user_settings is the one piece of state that changes between calls,
    /// and the serializer below is shared by every method.
    /// </summary>
    public class AlertsHandler
    {
        /// <summary>
        /// Handles every JSON string the class reads or writes: alert values, transaction flags,
        /// website download status and the summary returned by CreateAlertsList.
        /// </summary>
        private static CBJSONSerializer jsonSerializer = new CBJSONSerializer();
        // per thread, so concurrent scans of two users don't read each other's settings
        [ThreadStatic]
        private static Dictionary<string, string> user_settings = new Dictionary<string, string>();

        /// <summary>
        /// Takes one of two paths: a short update of the unlabeled count when numUnlabeled holds a
        /// number (any value but null, "" or "none"), or a full scan. Either way it
        /// returns JSON with numOfAlerts and loginFailed. It returns "" for an empty user name, and
        /// also when any check throws, after mailing support; a failing check stops every check
        /// after it.
        /// </summary>
        public static string CreateAlertsList(string userName, string numUnlabeled)
        {
            try
            {
                if (string.IsNullOrEmpty(userName))
                {
                    return "";
                }

                // This command object for the user's database is passed to every check;
                // DeleteAllAlerts and the discard methods look one up by user name instead.
                DataBaseCommands dbc = UsersData.getDBCommands(userName);
                int AlertsCounter = 0;
                // Must come before the switches below and before any check. CheckSpendingIncrease,
                // CheckMissedIncome and PossibleDuplicateTransactions read the static
                // user_settings directly instead of taking it as a parameter, so without this call
                // they would see whatever the previous call on this thread left there.
                ReadUserSettings(dbc);
                // Each switch defaults to on when there are no settings or the key is missing. A
                // present value goes through Convert.ToBoolean, which accepts only "True" or
                // "False" in any letter case. A value such as "1" or "yes" throws FormatException,
                // the catch mails support and the caller gets "".
                bool Overdraft = user_settings == null || !user_settings.ContainsKey("ovrdrft") || Convert.ToBoolean(user_settings["ovrdrft"]);
                // Always false rather than read from the settings, so CheckSpendingIncrease does
                // not run from this method whatever the user chose.
                bool HighSpend = false;
                bool Overspend = user_settings == null || !user_settings.ContainsKey("bdgt") || Convert.ToBoolean(user_settings["bdgt"]);
                bool Minincome = user_settings == null || !user_settings.ContainsKey("minc") || Convert.ToBoolean(user_settings["minc"]);
                bool Foloowup = user_settings == null || !user_settings.ContainsKey("flwup") || Convert.ToBoolean(user_settings["flwup"]);
                // Also always false, so the full scan never calls MissingTrans and produces no
                // Missing Transaction alert.
                bool MissTransIssue = false;
                bool DownldIssue = user_settings == null || !user_settings.ContainsKey("dwnp") || Convert.ToBoolean(user_settings["dwnp"]);
                bool UnlabeledIssue = user_settings == null || !user_settings.ContainsKey("unlbl") || Convert.ToBoolean(user_settings["unlbl"]);
                // With "deltall" on, both paths empty userAlerts before writing. With it off, old
                // rows stay, and because UpdateAlertsTable always inserts, a check that fires on
                // two scans leaves two rows with the same label.
                bool delete_all = user_settings == null || !user_settings.ContainsKey("deltall") || Convert.ToBoolean(user_settings["deltall"]);

                // Any string other than null, "" and "none" selects the short path, and it must
                // then parse as an Int32 in UnlabeledProblem. Text such as "abc" throws
                // FormatException and ends the call through the catch below. No other check runs
                // on this path.
                if (!string.IsNullOrEmpty(numUnlabeled) && numUnlabeled != "none")
                {
                    // Clearing first changes what UnlabeledProblem does. With the table empty it
                    // inserts a new row holding just the passed count; without clearing it adds
                    // the passed count to the stored one. Example: stored 4 and passed 3 give 3
                    // after clearing and 7 without.
                    if (delete_all)
                    {
                        DeleteAllAlerts(userName);
                    }

                    if (UnlabeledIssue)
                    {
                        UnlabeledProblem(dbc, numUnlabeled);
                    }

                    // Both branches store the scan time. The stored "deltall" is the opposite of
                    // the value just read. When the key is absent it was read as true, so false is
                    // written and the next call keeps the old alerts; on the call after that it is
                    // read as false and true is written.
                    if (!delete_all)
                    {
                        UpdateAlertHandlerUserSettings(dbc, true);
                    }
                    else
                    {
                        UpdateAlertHandlerUserSettings(dbc, false);
                    }
                }
                else
                {
                    // Clearing must happen before the checks, because each one only inserts new
                    // rows and CalcNumAlerts below counts every row in the table.
                    if (delete_all)
                    {
                        DeleteAllAlerts(userName);
                    }

                    // Counts afresh from the transactions table, whereas the short path adds a
                    // caller-supplied number to the stored count.
                    if (UnlabeledIssue)
                    {
                        CheckUnlabeled(dbc);
                    }

                    if (Overdraft)
                    {
                        CheckOverdraft(dbc);
                    }

                    if (MissTransIssue)
                    {
                        MissingTrans(dbc);
                    }

                    if (HighSpend)
                    {
                        CheckSpendingIncrease(dbc);
                    }

                    if (Overspend)
                    {
                        CheckBudgetCompliance(dbc);
                    }

                    if (Minincome)
                    {
                        CheckMissedIncome(dbc);
                    }

                    if (Foloowup)
                    {
                        CheckFollowUp(dbc);
                    }

                    if (DownldIssue)
                    {
                        CheckDownloadProblems(dbc);
                    }

                    // Not gated by any setting: it runs on every full scan, calls the duplicate
                    // remover for this user and may insert a PossibleDuplicate alert.
                    PossibleDuplicateTransactions(dbc, userName);
                }

                Dictionary<string, object> retValue = new Dictionary<string, object>();
                string loginFalert = "";
                // Counted after the checks, so it includes every row in userAlerts, also rows kept
                // from earlier scans when "deltall" is off. An alert holding several entries still
                // counts once.
                AlertsCounter = CalcNumAlerts(dbc);
                // Reads only the first Download problem row SelectWhere returns; with "deltall"
                // off there may be several from different scans.
                loginFalert = loginFailedAlert(dbc);
                retValue.Add("numOfAlerts", AlertsCounter);
                retValue.Add("loginFailed", loginFalert);
                return jsonSerializer.Serialize(retValue);
            }
            catch (System.Exception ex)
            {
                Email.sendMailToSupport("Error at CreateAlertsList", "user: " + userName + "Error: " + ex.Message + "  at " + ex.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// Replaces the current thread's user_settings with the user's stored settings and turns an
        /// empty result into null, which every reader treats as "all defaults". Because the field
        /// is [ThreadStatic], its initializer only runs for the thread that first touches the
        /// class, so on any other thread the field is null until this method runs.
        /// </summary>
        public static void ReadUserSettings(Database.DataBaseCommands dbc)
        {
            user_settings = GUICommandHandler.GetUserSettings(dbc);
            if (user_settings.Count == 0) { user_settings = null; }
        }

        /// <summary>
        /// Decides whether an account's last download ("ld") is recent enough. It returns true when
        /// "ld" is empty or at most three days old, and false when it is older or when no account
        /// row has this docid. Example: an "ld" 80 hours ago gives TotalDays of about 3.33 &gt; 3,
        /// so false; 70 hours ago gives 2.92, so true. Convert.ToDateTime parses with the current
        /// culture and throws FormatException on text it cannot read.
        /// </summary>
        public static bool DownloadSucc(Database.DataBaseCommands dbc, long docid)
        {
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("docid", docid);
            DataTable downl = dbc.db.SelectWhere("moneyaccounts", Parameters);
            if (downl != null && downl.Rows.Count != 0)
            {
                string ld = downl.Rows[0]["ld"].ToString();
                if (ld == "")
                {
                    return true;
                }
                System.DateTime t = System.Convert.ToDateTime(ld);
                System.TimeSpan subtraction = System.DateTime.Now.Subtract(t);
                double days = subtraction.TotalDays;
                if (days > 3)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts every row of userAlerts whatever its label; a null or empty table gives 0.
        /// </summary>
        public static int CalcNumAlerts(Database.DataBaseCommands dbc)
        {
            int AlertsCounter = 0;
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            DataTable Alerts = dbc.db.SelectAll("userAlerts", ref Parameters);
            if (Alerts != null && Alerts.Rows.Count != 0)
            {
                AlertsCounter = Alerts.Rows.Count;
            }
            return AlertsCounter;
        }

        /// <summary>
        /// Returns the first domain of the first Download problem alert whose problem is a failed
        /// login, or "" when there is none.
        /// </summary>
        public static string loginFailedAlert(Database.DataBaseCommands dbc)
        {
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("label", "Download problem");
            DataTable FailDownLoadProblems = dbc.db.SelectWhere("userAlerts", Parameters);
            if (FailDownLoadProblems != null && FailDownLoadProblems.Rows.Count != 0)
            {
                // The value was written by CheckDownloadProblems, whose "problem" and "domain"
                // lists are parallel, so the index of the first "Login failed." entry also picks
                // its domain. A value missing either key throws KeyNotFoundException.
                Dictionary<string, ArrayList> DeserializeJsonAlertFailed = jsonSerializer.Deserialize<Dictionary<string, ArrayList>>(FailDownLoadProblems.Rows[0]["value"].ToString());
                int i = DeserializeJsonAlertFailed["problem"].IndexOf("Login failed.");
                return i >= 0 ? DeserializeJsonAlertFailed["domain"][i].ToString() : "";
            }
            return "";
        }

        /// <summary>
        /// Updates the Unlabeled Transactions alert with a count supplied by the caller. An
        /// existing row gets the count added to its stored "num"; without a row, a new one is
        /// inserted holding just the count. Example: stored "3" and passed "2" rewrite the row with
        /// "5". The update is filtered by label, not by docid.
        /// </summary>
        public static void UnlabeledProblem(Database.DataBaseCommands dbc, string numUnlabeled)
        {
            int numOfUnLab = 0;
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Alert UnlabeledTransactions = new Alert();
            // Convert.ToInt32 throws FormatException on non-numeric text and OverflowException
            // beyond the Int32 range; either ends the scan in CreateAlertsList's catch. A negative
            // count is accepted and lowers the stored number.
            numOfUnLab = System.Convert.ToInt32(numUnlabeled);
            UnlabeledTransactions.AlertName = "Unlabeled Transactions";
            Parameters.Add("label", UnlabeledTransactions.AlertName);
            DataTable UnlabeledAlert = dbc.db.SelectWhere("userAlerts", Parameters);
            if (UnlabeledAlert != null && UnlabeledAlert.Rows.Count != 0)
            {
                Dictionary<string, string> DeserializeJsonUnlabeledAlert = jsonSerializer.Deserialize<Dictionary<string, string>>(UnlabeledAlert.Rows[0]["value"].ToString());
                Dictionary<string, object> updateParameters = new Dictionary<string, object>();
                // A stored value without "num" counts as zero and gets the key added.
                if (DeserializeJsonUnlabeledAlert.ContainsKey("num"))
                {
                    numOfUnLab += System.Convert.ToInt32(DeserializeJsonUnlabeledAlert["num"]);
                }
                DeserializeJsonUnlabeledAlert["num"] = numOfUnLab.ToString();
                updateParameters.Add("value", jsonSerializer.Serialize(DeserializeJsonUnlabeledAlert));
                dbc.update("userAlerts", ref updateParameters, Parameters);
            }
            else
            {
                UnlabeledTransactions.AlertDesc.Add("num", numOfUnLab.ToString());
                UpdateAlertsTable(UnlabeledTransactions, dbc, UnlabeledTransactions.AlertName);
            }
        }

        /// <summary>
        /// Records the scan. "lastscan" gets the current UTC time in the invariant culture's full
        /// date/time pattern ("F"), and "deltall" gets delete_all, which the next CreateAlertsList
        /// call reads to decide whether to clear old alerts.
        /// </summary>
        public static void UpdateAlertHandlerUserSettings(Database.DataBaseCommands dbc, bool delete_all)
        {
            GUICommandHandler.UpdateUserSetting(dbc, "lastscan", string.Format(CultureInfo.InvariantCulture, "{0:F}", System.DateTime.UtcNow));
            GUICommandHandler.UpdateUserSetting(dbc, "deltall", (object)delete_all);
        }

        /// <summary>
        /// Empties userAlerts for the named user through a newly looked-up command object.
        /// Transaction flags are not touched, so gaps flagged earlier are still judged by their
        /// flags on the next scan.
        /// </summary>
        public static void DeleteAllAlerts(string userName)
        {
            Database.DataBaseCommands dbc = UsersData.getDBCommands(userName);
            dbc.db.ClearTable("userAlerts");
        }

        /// <summary>
        /// Clears every alert, then marks each transaction returned for the "mf OR hf" flag filter
        /// as dismissed, so the balance-gap checks skip that gap on later scans while its amount
        /// stays the same.
        /// </summary>
        public static void DiscardAllAlerts(string userName)
        {
            Database.DataBaseCommands dbc = UsersData.getDBCommands(userName);
            dbc.db.ClearTable("userAlerts");
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("flags", "mf OR hf");
            DataTable FlaggedRows = dbc.db.SelectWhere("transactions", Parameters);
            if (FlaggedRows != null && FlaggedRows.Rows.Count != 0)
            {
                foreach (DataRow FlagedRow in FlaggedRows.Rows)
                {
                    Dictionary<string, string> DeserializeFlags = jsonSerializer.Deserialize<Dictionary<string, string>>(FlagedRow["flags"].ToString());
                    // A row with "hf" but no "hfd" gets "hfd". Every other row gets "mfd" unless
                    // it has it already; that includes a row holding "hf" and "hfd" together,
                    // which then gets "mfd" as well. The row is written back even when nothing was
                    // added.
                    if (DeserializeFlags.ContainsKey("hf") && !DeserializeFlags.ContainsKey("hfd"))
                    {
                        DeserializeFlags.Add("hfd", "");
                    }
                    else if (!DeserializeFlags.ContainsKey("mfd"))
                    {
                        DeserializeFlags.Add("mfd", "");
                    }
                    string Json = jsonSerializer.Serialize(DeserializeFlags);
                    Dictionary<string, object> updateParameters = new Dictionary<string, object>();
                    updateParameters.Add("flags", Json);
                    updateParameters.Add("docid", FlagedRow["docid"]);
                    dbc.update("transactions", ref updateParameters);
                }
            }
        }

        /// <summary>
        /// Deletes one alert row by docid. A Hidden Transaction, Hidden Credit or Missing
        /// Transaction alert first marks the transactions it names as dismissed, so the next scan
        /// skips the same gap. A docid with no alert row does nothing, and non-numeric text throws
        /// FormatException from Convert.ToInt64.
        /// </summary>
        public static void DiscardOneAlert(string userName, string alrt_docid_s)
        {
            long alrt_docid = System.Convert.ToInt64(alrt_docid_s);
            Database.DataBaseCommands dbc = UsersData.getDBCommands(userName);
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("docid", alrt_docid);
            DataTable OneAlert = dbc.db.SelectWhere("userAlerts", Parameters);
            if (OneAlert != null && OneAlert.Rows.Count != 0)
            {
                if (OneAlert.Rows[0]["label"].ToString() == "Hidden Transaction" || OneAlert.Rows[0]["label"].ToString() == "Hidden Credit")
                {
                    // A Hidden alert's value holds a single transaction docid under "dtrrowdocid",
                    // as written by CheckHiddenFees.
                    Dictionary<string, object> DeserializeFlags = jsonSerializer.Deserialize<Dictionary<string, object>>(OneAlert.Rows[0]["value"].ToString());
                    Parameters.Clear();
                    Parameters.Add("docid", DeserializeFlags["dtrrowdocid"]);
                    DataTable FlaggedRow = dbc.db.SelectWhere("transactions", Parameters);
                    if (FlaggedRow != null && FlaggedRow.Rows.Count != 0)
                    {
                        Dictionary<string, string> DeserializeFlag = jsonSerializer.Deserialize<Dictionary<string, string>>(FlaggedRow.Rows[0]["flags"].ToString());

                        // Only "hfd" is added; a row flagged "mf" keeps its flags as they were,
                        // though it is still written back.
                        if (DeserializeFlag.ContainsKey("hf") && !DeserializeFlag.ContainsKey("hfd"))
                        {
                            DeserializeFlag.Add("hfd", "");
                        }

                        string Json = jsonSerializer.Serialize(DeserializeFlag);
                        Dictionary<string, object> updateParameters = new Dictionary<string, object>();
                        updateParameters.Add("flags", Json);
                        updateParameters.Add("docid", FlaggedRow.Rows[0]["docid"]);
                        dbc.update("transactions", ref updateParameters);
                    }
                }
                else if (OneAlert.Rows[0]["label"].ToString() == "Missing Transaction")
                {
                    Dictionary<string, object> DeserializeFlags = jsonSerializer.Deserialize<Dictionary<string, object>>(OneAlert.Rows[0]["value"].ToString());
                    // A Missing Transaction alert holds a list of docids under "dtrrowdocid". Each
                    // listed transaction that has "mf" and no "mfd" gets "mfd"; docids with no
                    // transaction row are skipped.
                    object[] mf = ((ArrayList)DeserializeFlags["dtrrowdocid"]).ToArray();
                    string mfInReallyString = "";

                    for (int i = 0; i < ((ArrayList)DeserializeFlags["dtrrowdocid"]).Count; i++)
                    {
                        Parameters.Clear();
                        mfInReallyString = mf[i].ToString();
                        Parameters.Add("docid", mfInReallyString);
                        DataTable FlaggedRow = dbc.db.SelectWhere("transactions", Parameters);
                        if (FlaggedRow != null && FlaggedRow.Rows.Count != 0)
                        {
                            Dictionary<string, string> DeserializeFlag = jsonSerializer.Deserialize<Dictionary<string, string>>(FlaggedRow.Rows[0]["flags"].ToString());

                            if (DeserializeFlag.ContainsKey("mf") && !DeserializeFlag.ContainsKey("mfd"))
                            {
                                DeserializeFlag.Add("mfd", "");
                            }

                            string Json = jsonSerializer.Serialize(DeserializeFlag);
                            Dictionary<string, object> updateParameters = new Dictionary<string, object>();
                            updateParameters.Add("flags", Json);
                            updateParameters.Add("docid", FlaggedRow.Rows[0]["docid"]);
                            dbc.update("transactions", ref updateParameters);
                        }
                    }
                }
                // A fresh dictionary is used because Parameters was reused for the transaction
                // lookups. The delete runs only when the alert row was found, after any flag
                // updates.
                Parameters = new Dictionary<string, object>();
                Parameters.Add("docid", alrt_docid);
                dbc.db.Delete("userAlerts", ref Parameters);
            }
        }

        /// <summary>
        /// dltrns is a JSON object mapping a transaction docid to its account id. For each pair,
        /// the account's transactions are read newest first, and the row just after the named one,
        /// its next older neighbour, gets a "del" flag that the balance-gap checks read on the next
        /// scan. Nothing is written when the named row is the last one or is not in the list.
        /// </summary>
        public static void GetUpdNextTrans(string userName, string dltrns)
        {
            Database.DataBaseCommands dbc = UsersData.getDBCommands(userName);
            Dictionary<string, string> keyValues = jsonSerializer.Deserialize<Dictionary<string, string>>(dltrns);
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            foreach (string key in keyValues.Keys)
            {
                Parameters.Clear();
                Parameters.Add("accountID", keyValues[key]);
                Parameters.Add("order", "dorder desc,sdo desc");
                DataTable OneAlert = dbc.db.SelectWhere("transactions", Parameters);
                if (OneAlert != null && OneAlert.Rows != null && OneAlert.Rows.Count != 0)
                {
                    for (int i = 0; i < OneAlert.Rows.Count; i++)
                    {
                        if (OneAlert.Rows[i]["docid"].ToString() == key)
                        {
                            // Tests whether the table has a flags column, not whether this row has
                            // a value; without the column the neighbour's flags become {"del":""}
                            // alone.
                            bool hasFlrgs = OneAlert.Rows[i].Table.Columns.Contains("flags");
                            Dictionary<string, object> upParams = new Dictionary<string, object>();
                            Dictionary<string, string> DeserializeFlag = new Dictionary<string, string>();
                            if (!hasFlrgs && i + 1 < OneAlert.Rows.Count)
                            {
                                DeserializeFlag.Add("del", "");
                                string Json = jsonSerializer.Serialize(DeserializeFlag);
                                upParams.Add("flags", Json);
                                upParams.Add("docid", OneAlert.Rows[i + 1]["docid"]);
                                dbc.update("transactions", ref upParams);
                            }
                            else if (i + 1 < OneAlert.Rows.Count)
                            {
                                // Existing flags are kept and "del" is set on top of them; a
                                // neighbour with empty flags starts from an empty dictionary.
                                if (OneAlert.Rows[i + 1]["flags"].ToString() != "")
                                {
                                    DeserializeFlag = jsonSerializer.Deserialize<Dictionary<string, string>>(OneAlert.Rows[i + 1]["flags"].ToString());
                                }
                                upParams = new Dictionary<string, object>();
                                DeserializeFlag["del"] = "";
                                string Json = jsonSerializer.Serialize(DeserializeFlag);
                                upParams.Add("flags", Json);
                                upParams.Add("docid", OneAlert.Rows[i + 1]["docid"]);
                                dbc.update("transactions", ref upParams);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a new userAlerts row holding the label, the alert's cr and its AlertDesc
        /// serialized to JSON as value. It never looks for an existing row with that label, which
        /// is why CreateAlertsList clears the table first when "deltall" is on.
        /// </summary>
        public static void UpdateAlertsTable(Alert T, Database.DataBaseCommands dbc, string label)
        {
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("label", label);
            Parameters.Add("cr", T.cr);
            Parameters.Add("value", jsonSerializer.Serialize(T.AlertDesc));
            dbc.insert("userAlerts", ref Parameters);
        }

        /// <summary>
        /// Inserts an Unlabeled Transactions alert whose "num" is the number of transactions
        /// returned for an empty "categories" and the "e OR i" accas filter; with no rows there is
        /// no alert. The count is stored as a number here, while UnlabeledProblem writes it back as
        /// a string.
        /// </summary>
        public static void CheckUnlabeled(Database.DataBaseCommands dbc)
        {
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("categories", "");
            Parameters.Add("accas", "e OR i");
            Parameters.Add("order", "dorder desc,sdo desc, docid desc");
            DataTable UnlabeledRows = dbc.db.SelectWhere("transactions", Parameters);
            if (UnlabeledRows != null && UnlabeledRows.Rows.Count != 0)
            {
                Alert UnlabeledTransactions = new Alert();
                UnlabeledTransactions.AlertName = "Unlabeled Transactions";
                UnlabeledTransactions.AlertDesc.Add("num", UnlabeledRows.Rows.Count);
                UpdateAlertsTable(UnlabeledTransactions, dbc, UnlabeledTransactions.AlertName);
            }
        }

        /// <summary>
        /// Inserts one Overdraft alert per current account ("ca") whose balance parses as a
        /// negative number and whose last download passes DownloadSucc. A balance that fails to
        /// parse is skipped. cr holds the account docid, and the icon comes from the first website
        /// row returned for that docid in "accs", or is "" when there is none.
        /// </summary>
        public static void CheckOverdraft(Database.DataBaseCommands dbc)
        {
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("accountType", "ca");
            DataTable accounts = dbc.db.SelectWhere("moneyaccounts", Parameters);
            if (accounts != null && accounts.Rows.Count != 0)
            {
                foreach (DataRow account in accounts.Rows)
                {
                    double balance = 0;
                    if (account["balance"] != null)
                    {
                        bool blnceParsed = WrapperNumber.TryParseDoubleInvariant(account["balance"].ToString(), out balance);
                        if (blnceParsed && balance < 0 && DownloadSucc(dbc, System.Convert.ToInt64(account["docid"])))
                        {
                            // Parameters can be reused here because the account rows have already
                            // been read into accounts.
                            Parameters.Clear();
                            Parameters.Add("accs", account["docid"]);
                            DataTable website = dbc.db.SelectWhere("moneywebsites", Parameters);
                            Alert oneAlert = new Alert();
                            oneAlert.AlertName = "Overdraft";
                            oneAlert.cr = account["docid"];
                            oneAlert.AlertDesc.Add("labelacc", account["label"]);
                            oneAlert.AlertDesc.Add("balance", account["balance"]);
                            oneAlert.AlertDesc.Add("currencyCode", account["currencyCode"]);
                            oneAlert.AlertDesc.Add("docid", account["docid"]);
                            if (website != null && website.Rows != null && website.Rows.Count != 0)
                            {
                                oneAlert.AlertDesc.Add("accicon", website.Rows[0]["icon"]);
                            }
                            else
                            {
                                oneAlert.AlertDesc.Add("accicon", "");
                            }
                            UpdateAlertsTable(oneAlert, dbc, oneAlert.AlertName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares this month's spending so far with last month's spending up to the same day of
        /// the month. The sums cover all current accounts in the main currency. A High Spending or
        /// Less Spending alert is inserted when the percentage change beats the threshold. Several
        /// conditions end the method early with no alert at all.
        /// </summary>
        public static void CheckSpendingIncrease(Database.DataBaseCommands dbc)
        {
            Alert HighSpendingAlert = null;
            double LastMonthSpending = 0;
            double tempCurrentMonthSpending = 0;
            double CurrentMonthSpending = 0;
            string currencyCode = "";
            double difference;
            double chngpercentage = 0;
            double ammount;
            bool hasParent = true;
            int tdate = 0;
            // pperiod, period and tperiod are the "yyyy-MM" strings of two months ago, last month
            // and this month; lastMnth is the first day of last month.
            System.DateTime end = System.DateTime.Today;
            string pperiod = end.AddMonths(-2).ToString("yyyy-MM", CultureInfo.InvariantCulture);
            string period = end.AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture);
            string tperiod = end.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            System.DateTime lastMnth = new System.DateTime(end.AddMonths(-1).Year, end.AddMonths(-1).Month, 1);

            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("accountType", "ca");
            DataTable accounts = dbc.db.SelectWhere("moneyaccounts", Parameters);
            if (accounts == null || accounts.Rows.Count == 0)
            {
                return;
            }
            foreach (DataRow account in accounts.Rows)
            {
                // Every account must have been downloaded today, or have no "ld" at all. The
                // return leaves the whole method, so one account downloaded on another day means
                // no alert for any account.
                string ld = account["ld"].ToString();
                if (ld != "")
                {
                    if (System.DateTime.Compare(System.Convert.ToDateTime(ld).Date, System.DateTime.Now.Date) != 0)
                    {
                        return;
                    }
                }
                Parameters.Clear();
                Parameters.Add("accountID", account["docid"].ToString());
                // The three months are passed as quoted strings joined by OR. If any transaction
                // of this account in that window carries an "mf" flag, the method returns and
                // nothing is compared.
                Parameters.Add("transactionDate", "\"" + period + "\" OR \"" + tperiod + "\" OR \"" + pperiod + "\"");
                Parameters.Add("flags", "mf");
                DataTable dates = dbc.db.SelectWhere("transactions", Parameters);
                if (dates != null && dates.Rows != null && dates.Rows.Count != 0)
                {
                    return;
                }

                if (ld != "")
                {
                    Parameters.Clear();
                    Parameters.Add("accountID", account["docid"].ToString());
                    Parameters.Add("order", "dorder,sdo");
                    // Sorted ascending, row 0 is the account's oldest transaction. If it is later
                    // than the first day of last month, the account has no full previous month and
                    // the method returns. The date must be "yyyy-MM-dd"; a shorter string throws
                    // ArgumentOutOfRangeException from Substring.
                    dates = dbc.db.SelectWhere("transactions", Parameters);
                    if (dates != null && dates.Rows != null && dates.Rows.Count != 0)
                    {
                        string fdate = dates.Rows[0]["transactionDate"].ToString();
                        if (fdate == "")
                        {
                            return;
                        }
                        System.DateTime Ffdate = new System.DateTime(System.Convert.ToInt32(fdate.Substring(0, 4)), System.Convert.ToInt32(fdate.Substring(5, 2)), System.Convert.ToInt32(fdate.Substring(8, 2)));
                        if (Ffdate.CompareTo(lastMnth) > 0)
                        {
                            return;
                        }

                    }
                }
                // tempCurrentMonthSpending holds one account's sum. It is reset before each sum,
                // so every account is converted from its own currency before joining the overall
                // total.
                tempCurrentMonthSpending = 0;
                currencyCode = account["currencyCode"].ToString();
                Parameters.Clear();
                Parameters.Add("accountID", account["docid"].ToString());
                // Last-month sum: the query returns last month and two months ago, and rows from
                // two months ago count only when flagged "cntnextmonth".
                Parameters.Add("transactionDate", "\"" + period + "\" OR \"" + pperiod + "\"");
                Parameters.Add("accas", "e OR i OR cc OR sp");
                dates = dbc.db.SelectWhere("transactions", Parameters);
                if (dates != null && dates.Rows != null && dates.Rows.Count != 0)
                {

                    foreach (DataRow date in dates.Rows)
                    {
                        Dictionary<string, string> DeserializeFlag = jsonSerializer.Deserialize<Dictionary<string, string>>(date["flags"].ToString());
                        if (date["transactionDate"].ToString().Contains(pperiod) && (DeserializeFlag == null || !DeserializeFlag.ContainsKey("cntnextmonth")))
                        {
                            continue;
                        }
                        // A comma is turned into a dot before parsing with WrapperNumber.nfi; an
                        // empty or non-numeric amount throws FormatException.
                        ammount = System.Convert.ToDouble(date["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi);
                        // The day of month comes from character 8 on of "yyyy-MM-dd". Only debits
                        // (negative amounts) up to today's day count, so both months cover the
                        // same days. Example: on the 10th, a last-month debit on the 8th counts
                        // and one on the 25th does not.
                        tdate = System.Convert.ToInt32(date["transactionDate"].ToString().Substring(8));
                        // True when the table has no parent_docid column or this row's
                        // parent_docid is empty; rows with a parent are left out of the sum.
                        hasParent = (!date.Table.Columns.Contains("parent_docid")) || !(date["parent_docid"].ToString() != "") || date["parent_docid"] == null;
                        if (ammount < 0 && !(tdate > end.Day) && hasParent)
                        {
                            tempCurrentMonthSpending += ammount;
                        }
                    }
                }
                // Converted per account with that account's currency code.
                LastMonthSpending += CurrencyHandler.ConvertToMainCurrency(tempCurrentMonthSpending, currencyCode, dbc);
                tempCurrentMonthSpending = 0;
                Parameters.Clear();
                Parameters.Add("accountID", account["docid"].ToString());
                // Current-month sum: this month plus last-month rows flagged "cntnextmonth".
                // Debits without a parent count, with no day limit.
                Parameters.Add("transactionDate", "\"" + tperiod + "\" OR \"" + period + "\"");
                Parameters.Add("accas", "e OR i OR cc OR sp");
                dates = dbc.db.SelectWhere("transactions", Parameters);
                if (dates != null && dates.Rows != null && dates.Rows.Count != 0)
                {
                    foreach (DataRow date in dates.Rows)
                    {
                        Dictionary<string, string> DeserializeFlag = jsonSerializer.Deserialize<Dictionary<string, string>>(date["flags"].ToString());
                        if (date["transactionDate"].ToString().Contains(period) && (DeserializeFlag == null || !DeserializeFlag.ContainsKey("cntnextmonth")))
                        {
                            continue;
                        }
                        ammount = System.Convert.ToDouble(date["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi);
                        hasParent = (!date.Table.Columns.Contains("parent_docid")) || !(date["parent_docid"].ToString() != "") || date["parent_docid"] == null;
                        if (ammount < 0 && hasParent)
                        {
                            tempCurrentMonthSpending += ammount;
                        }
                    }
                }
                CurrentMonthSpending += CurrencyHandler.ConvertToMainCurrency(tempCurrentMonthSpending, currencyCode, dbc);
            }
            // Sums of debits are negative, so both are negated to positive spending and rounded to
            // cents. Example: last 200.00 and current 250.00 give difference 50.00 and percentage
            // 25.00. With last month at 0 the percentage stays 0.
            LastMonthSpending = LastMonthSpending * -1;
            CurrentMonthSpending = CurrentMonthSpending * -1;
            LastMonthSpending = System.Math.Round(LastMonthSpending, 2);
            CurrentMonthSpending = System.Math.Round(CurrentMonthSpending, 2);
            difference = System.Math.Round(CurrentMonthSpending - LastMonthSpending, 2);
            if (LastMonthSpending != 0) { chngpercentage = System.Math.Round((System.Math.Abs(difference) / LastMonthSpending) * 100, 2); }
            // The threshold stays 0 unless "chngpercentage" is set; then Convert.ToInt32 reads it,
            // and non-numeric text throws. The percentage must be strictly greater: 25.00 against
            // 25 gives no alert.
            int chng = 0;
            if (user_settings != null && user_settings.ContainsKey("chngpercentage"))
            {
                chng = user_settings.ContainsKey("chngpercentage") ? System.Convert.ToInt32(user_settings["chngpercentage"]) : 10;
            }

            // A High Spending alert is built for any rise but only inserted when last month was
            // non-zero and the percentage beats the threshold.
            if (difference > 0) /// last month spend is less than current
            {
                HighSpendingAlert = new Alert();
                HighSpendingAlert.AlertName = "High Spending";
                HighSpendingAlert.cr = "";
                HighSpendingAlert.AlertDesc.Add("LastMonthSpending", LastMonthSpending);
                HighSpendingAlert.AlertDesc.Add("CurrentMonthSpending", CurrentMonthSpending);
                HighSpendingAlert.AlertDesc.Add("currencyCode", CurrencyHandler.MainCurrencyCode);
                HighSpendingAlert.AlertDesc.Add("difference", difference);
                HighSpendingAlert.AlertDesc.Add("period", System.DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                if (LastMonthSpending != 0 && chngpercentage > chng)
                {
                    HighSpendingAlert.AlertDesc.Add("percentage", chngpercentage);
                    UpdateAlertsTable(HighSpendingAlert, dbc, HighSpendingAlert.AlertName);
                }
            }
            else if (difference < 0 && chngpercentage > chng) //current month spend is less than last month
            {
                // A drop is inserted as Less Spending under the same threshold, and the stored
                // difference stays negative.
                HighSpendingAlert = new Alert();
                HighSpendingAlert.AlertName = "Less Spending";
                HighSpendingAlert.cr = "";
                HighSpendingAlert.AlertDesc.Add("LastMonthSpending", LastMonthSpending);
                HighSpendingAlert.AlertDesc.Add("CurrentMonthSpending", CurrentMonthSpending);
                HighSpendingAlert.AlertDesc.Add("currencyCode", CurrencyHandler.MainCurrencyCode);
                HighSpendingAlert.AlertDesc.Add("difference", difference);
                HighSpendingAlert.AlertDesc.Add("percentage", chngpercentage);
                HighSpendingAlert.AlertDesc.Add("period", System.DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                UpdateAlertsTable(HighSpendingAlert, dbc, HighSpendingAlert.AlertName);
            }
            return;
        }

        /// <summary>
        /// Sums income received this month before the due day, plus last-month income flagged
        /// "cntnextmonth", over all current accounts in the main currency. A Missing Income alert
        /// is inserted when the total is below the "minincome" setting. Several conditions end the
        /// method early with no alert.
        /// </summary>
        public static void CheckMissedIncome(Database.DataBaseCommands dbc)
        {
            Alert HighSpendingAlert = null;
            System.DateTime end = System.DateTime.Today;
            System.DateTime pmnth_end_date = new System.DateTime(end.Year, end.Month, 15);
            System.DateTime smnth_start_date = new System.DateTime(end.Year, end.AddMonths(-1).Month, 1);
            double TotalIncomeLM = 0;
            double tempTotalIncomeLM = 0;
            string currencyCode = "";
            bool hasParent = true;
            end = System.DateTime.Today;
            pmnth_end_date = new System.DateTime(end.Year, end.Month, 15);

            // The due day defaults to 15. A "dueday" that parses is cut to the month's length: 31
            // becomes 30 in a 30-day month, and anything over 28 becomes 28 in February, leap year
            // or not. Zero or a negative value is not corrected and makes the DateTime constructor
            // throw. Text that fails to parse keeps the 15th.
            int v_day = 15;
            if (user_settings != null && user_settings.ContainsKey("dueday") && int.TryParse(user_settings["dueday"], out v_day))
            {
                if (end.Month == 2 && v_day > 28) { v_day = 28; }
                else if (v_day > System.DateTime.DaysInMonth(end.Year, end.Month)) { v_day = System.DateTime.DaysInMonth(end.Year, end.Month); }
                pmnth_end_date = new System.DateTime(end.Year, end.Month, v_day);
            }

            // Uses the year of the month before the due date, so in January this is December of
            // the previous year.
            smnth_start_date = new System.DateTime(end.AddMonths(-1).Year, end.AddMonths(-1).Month, 1);
            // A comma in "minincome" is turned into a dot before parsing. With no setting the
            // minimum is 0, and then only a total below zero raises the alert.
            double minincome = user_settings != null && user_settings.ContainsKey("minincome") ? System.Convert.ToDouble(((object)user_settings["minincome"]).ToString().Replace(",", "."), WrapperNumber.nfi) : 0;
            string tperiod = pmnth_end_date.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            string period = smnth_start_date.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("accountType", "ca");

            DataTable accounts = dbc.db.SelectWhere("moneyaccounts", Parameters);
            if (accounts == null || accounts.Rows.Count == 0)
            {
                return;
            }

            foreach (DataRow account in accounts.Rows)
            {
                // Each account must have been downloaded on or after the due date, or have no
                // "ld". An earlier download returns from the method, ending the check for all
                // accounts.
                string ld = account["ld"].ToString();
                if (ld != "")
                {
                    System.DateTime sday;
                    sday = System.Convert.ToDateTime(ld);
                    if (System.DateTime.Compare(sday.Date, pmnth_end_date) < 0)
                    {
                        return;
                    }
                }
                Parameters.Clear();
                Parameters.Add("accountID", account["docid"].ToString());
                Parameters.Add("transactionDate", "\"" + tperiod + "\" OR \"" + period + "\"");
                // An "mf" flag on any transaction of this month or last month also ends the whole
                // check.
                Parameters.Add("flags", "mf");
                DataTable dates = dbc.db.SelectWhere("transactions", Parameters);
                if (dates != null && dates.Rows != null && dates.Rows.Count != 0)
                {
                    return;
                }

                Parameters.Clear();
                Parameters.Add("accountID", account["docid"].ToString());
                Parameters.Add("order", "dorder,sdo");
                dates = dbc.db.SelectWhere("transactions", Parameters);

                // check if accounts first transaction was made before last month
                if (dates != null && dates.Rows != null && dates.Rows.Count != 0)
                {
                    // The account's oldest transaction must be on or before the first day of last
                    // month, or the method returns. A parse error here is mailed to support, and
                    // the account is then summed anyway.
                    try
                    {
                        if (dates.Rows[0]["transactionDate"] == null) { return; }
                        string fdate = dates.Rows[0]["transactionDate"].ToString();
                        if (fdate == "")
                        {
                            return;
                        }
                        System.DateTime Ffdate = new System.DateTime(System.Convert.ToInt32(fdate.Substring(0, 4)), System.Convert.ToInt32(fdate.Substring(5, 2)), System.Convert.ToInt32(fdate.Substring(8, 2)));
                        if (Ffdate.CompareTo(smnth_start_date) > 0)
                        {
                            return;
                        }

                    }
                    catch (System.Exception ex)
                    {
                        Email.sendMailToSupport("Error at CheckMissedIncome", ex.Message + "  at " + ex.StackTrace);
                    }
                }

                currencyCode = account["currencyCode"].ToString();
                Parameters.Clear();
                Parameters.Add("accountID", account["docid"].ToString());
                Parameters.Add("accas", "e OR i OR cc OR sp");
                Parameters.Add("transactionDate", "\"" + tperiod + "\" OR \"" + period + "\"");
                dates = dbc.db.SelectWhere("transactions", Parameters);
                if (dates != null && dates.Rows.Count != 0)
                {

                    foreach (DataRow date in dates.Rows)
                    {
                        // Only positive amounts on rows without a parent_docid value count; an
                        // empty amount is skipped before parsing.
                        hasParent = date["parent_docid"] == null || !(date["parent_docid"].ToString() != "");
                        if (date["ammount"] != null && date["ammount"].ToString() != "" && System.Convert.ToDouble(date["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi) > 0 && hasParent)
                        {
                            Dictionary<string, string> DeserializeFlag = jsonSerializer.Deserialize<Dictionary<string, string>>(date["flags"].ToString());
                            System.DateTime tdate = System.DateTime.ParseExact(date["transactionDate"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                            // && binds tighter than ||. A row counts when it is in the due month
                            // and strictly before the due date, or when it is in last month and
                            // flagged "cntnextmonth". Example with due day 15: income on the 14th
                            // counts and income on the 15th does not. Only month numbers are
                            // compared, which is enough because the query returns just these two
                            // months.
                            if (((tdate.Month == pmnth_end_date.Month) && (pmnth_end_date.CompareTo(tdate) > 0)) || (tdate.Month == smnth_start_date.Month) && (DeserializeFlag != null && DeserializeFlag.ContainsKey("cntnextmonth")))
                            {
                                tempTotalIncomeLM += System.Convert.ToDouble(date["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi);
                            }
                        }
                    }
                    // Each account's income is converted from its own currency before joining the
                    // total.
                    TotalIncomeLM += CurrencyHandler.ConvertToMainCurrency(tempTotalIncomeLM, currencyCode, dbc);
                    tempTotalIncomeLM = 0;
                }
            }
            TotalIncomeLM = System.Math.Round(TotalIncomeLM, 2);
            minincome = System.Math.Round(minincome, 2);
            // Example: a minimum of 1000 with 600 and 300 counted gives 900 < 1000, so the alert
            // stores the first day of last month, the due date, the minimum and the income.
            if (TotalIncomeLM < minincome)
            {
                HighSpendingAlert = new Alert();
                HighSpendingAlert.AlertName = "Missing Income";
                HighSpendingAlert.cr = "";
                HighSpendingAlert.AlertDesc.Add("frst_last_m", smnth_start_date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                HighSpendingAlert.AlertDesc.Add("due_day", pmnth_end_date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                HighSpendingAlert.AlertDesc.Add("min_income", minincome);
                HighSpendingAlert.AlertDesc.Add("income", TotalIncomeLM);
                HighSpendingAlert.AlertDesc.Add("currencyCode", CurrencyHandler.MainCurrencyCode);
                UpdateAlertsTable(HighSpendingAlert, dbc, HighSpendingAlert.AlertName);
            }
            return;
        }

        /// <summary>
        /// Counts transactions with user_flag "fup" and an empty parent_docid; the loop only counts
        /// rows, so the result equals the row count. One Follow Up alert is inserted with that
        /// count in "funum", none when nothing matches.
        /// </summary>
        public static void CheckFollowUp(Database.DataBaseCommands dbc)
        {
            Alert FollowUp = null;
            int NumFollowUp = 0;
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("user_flag", "fup");
            Parameters.Add("parent_docid", "");
            DataTable Transactions = dbc.db.SelectWhere("transactions", Parameters);
            if (Transactions != null && Transactions.Rows.Count != 0)
            {
                FollowUp = new Alert();
                foreach (DataRow Trans in Transactions.Rows)
                {
                    NumFollowUp++;
                }
                if (NumFollowUp != 0)
                {
                    FollowUp.AlertName = "Follow Up";
                    FollowUp.cr = "";
                    FollowUp.AlertDesc.Add("funum", NumFollowUp);
                    UpdateAlertsTable(FollowUp, dbc, FollowUp.AlertName);
                }
            }
        }

        /// <summary>
        /// Walks each current account's transactions newest first and checks that every balance
        /// equals the older row's balance plus the newer row's amount. A gap is written as an "hf"
        /// or "mf" flag on the older row. It is reported either as its own Hidden Transaction or
        /// Hidden Credit alert, or as one entry in a shared Missing Transaction alert. Flags left
        /// by earlier scans and by the discard methods decide whether the gap is reported again.
        /// </summary>
        public static void CheckHiddenFees(Database.DataBaseCommands dbc)
        {
            Alert MissedTransaction = new Alert();
            List<object> mTr = new List<object>();
            List<object> pmTr = new List<object>();
            List<object> accLabel = new List<object>();
            List<object> currencyCode = new List<object>();
            List<object> accIcon = new List<object>();
            List<object> accId = new List<object>();
            List<object> Diffrns = new List<object>();
            List<object> pmTrdesc = new List<object>();
            List<object> mTrdesc = new List<object>();
            List<object> pmTr_amm = new List<object>();
            List<object> mTr_amm = new List<object>();
            List<object> mTr_blnc = new List<object>();
            List<object> pmTr_blnc = new List<object>();
            List<object> mTr_balance = new List<object>();
            List<object> pmTr_date = new List<object>();
            List<object> mTr_date = new List<object>();
            // True leads to a Hidden alert of its own for the gap, false to an entry in the shared
            // Missing Transaction lists; both are set per gap below.
            bool rightDir = true;
            bool badDir = true;
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            object icon = new object();
            double difference = 0;
            double tMissingAmount = 0;
            double thirdTrans = 0;
            Parameters.Add("accountType", "ca");
            DataTable accounts = dbc.db.SelectWhere("moneyaccounts", Parameters);
            // FirstTrans is the newer neighbour of the current row, since the rows arrive newest
            // first.
            DataRow FirstTrans = null;
            MissedTransaction.AlertName = "Missing Transaction";
            if (accounts != null && accounts.Rows.Count != 0)
            {
                foreach (DataRow account in accounts.Rows)
                {
                    Parameters.Clear();
                    Parameters.Add("accs", account["docid"]);
                    DataTable website = dbc.db.SelectWhere("moneywebsites", Parameters);
                    if (website != null && website.Rows != null && website.Rows.Count != 0)
                    {
                        icon = website.Rows[0]["icon"];
                    }
                    else
                    {
                        icon = "";
                    }
                    Parameters.Clear();
                    Parameters.Add("accountID", account["docid"].ToString());
                    Parameters.Add("order", "dorder desc,sdo desc");
                    DataTable transactions = dbc.db.SelectWhere("transactions", Parameters);
                    if (transactions != null && transactions.Rows != null && transactions.Rows.Count != 0)
                    {
                        // Reset per account so that no gap is computed across two accounts.
                        FirstTrans = null;
                        thirdTrans = 0;
                        foreach (DataRow transaction in transactions.Rows)
                        {
                            if (FirstTrans != null && FirstTrans["balance"].ToString() != "" && !double.IsNaN(System.Convert.ToDouble(FirstTrans["balance"].ToString().Replace(",", "."), WrapperNumber.nfi)))
                            {
                                // A row with no usable balance is bridged: its amount joins
                                // thirdTrans and FirstTrans stays, so the next row with a balance
                                // is compared across it.
                                if (transaction["balance"].ToString() == "" || double.IsNaN(System.Convert.ToDouble(transaction["balance"].ToString().Replace(",", "."), WrapperNumber.nfi)))
                                {
                                    thirdTrans += System.Convert.ToDouble(transaction["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi);
                                    continue;
                                }
                                // Expected newer balance = older balance + newer amount + bridged
                                // amounts. Example: older balance 100.00, newer amount -20.00 and
                                // nothing bridged give 80.00; a newer balance of 75.00 then leaves
                                // a gap.
                                tMissingAmount = System.Math.Round(System.Convert.ToDouble(transaction["balance"].ToString().Replace(",", "."), WrapperNumber.nfi) + System.Convert.ToDouble(FirstTrans["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi) + thirdTrans, 2);
                                thirdTrans = 0;
                                // Differences up to 0.001 are treated as rounding and count as no
                                // gap.
                                if (System.Math.Abs(tMissingAmount - System.Convert.ToDouble(FirstTrans["balance"].ToString().Replace(",", "."), WrapperNumber.nfi)) > 0.001)
                                {
                                    // difference is the newer balance minus the expected one,
                                    // -5.00 in the example. A negative value names the Hidden
                                    // alert "Hidden Transaction"; any other value names it "Hidden
                                    // Credit".
                                    difference = System.Math.Round(System.Convert.ToDouble(FirstTrans["balance"].ToString().Replace(",", "."), WrapperNumber.nfi) - tMissingAmount, 2);
                                    long docid_diff = System.Convert.ToInt64(FirstTrans["docid"]) - System.Convert.ToInt64(transaction["docid"]);
                                    // A docid distance of at most 10000 in either direction sets
                                    // rightDir; a wider one sends the gap to the Missing
                                    // Transaction list.
                                    rightDir = System.Math.Abs(docid_diff) <= 10000;
                                    badDir = rightDir;
                                    // Tests whether the table has a flags column, not whether this
                                    // row has flags. Without the column, the row gets a fresh "hf"
                                    // or "mf" flag chosen by rightDir.
                                    bool hasFlrgs = transaction.Table.Columns.Contains("flags");
                                    if (!hasFlrgs)
                                    {
                                        Dictionary<string, object> upParams = new Dictionary<string, object>();
                                        Dictionary<string, string> DeserializeFlag = new Dictionary<string, string>();
                                        if (rightDir)
                                        {
                                            badDir = true;
                                            DeserializeFlag.Add("hf", difference.ToString());
                                        }
                                        else
                                        {
                                            badDir = false;
                                            DeserializeFlag.Add("mf", difference.ToString());
                                        }
                                        string Json = jsonSerializer.Serialize(DeserializeFlag);
                                        upParams.Add("flags", Json);
                                        upParams.Add("docid", transaction["docid"]);
                                        dbc.update("transactions", ref upParams);
                                    }
                                    else
                                    {
                                        Dictionary<string, string> DeserializeFlag = jsonSerializer.Deserialize<Dictionary<string, string>>(transaction["flags"].ToString());
                                        // Flags that deserialize to null are replaced in the same
                                        // way.
                                        if (DeserializeFlag == null)
                                        {
                                            Dictionary<string, object> upParams = new Dictionary<string, object>();
                                            Dictionary<string, string> dsrlFlag = new Dictionary<string, string>();
                                            if (rightDir)
                                            {
                                                dsrlFlag.Add("hf", difference.ToString());
                                                badDir = true;
                                            }
                                            else
                                            {
                                                dsrlFlag.Add("mf", difference.ToString());
                                                badDir = false;
                                            }
                                            string Json = jsonSerializer.Serialize(dsrlFlag);
                                            upParams.Add("flags", Json);
                                            upParams.Add("docid", transaction["docid"]);
                                            dbc.update("transactions", ref upParams);
                                        }
                                        else if (DeserializeFlag.ContainsKey("del") && !DeserializeFlag.ContainsKey("hf") && !DeserializeFlag.ContainsKey("mf"))
                                        {
                                            Dictionary<string, object> upParams = new Dictionary<string, object>();
                                            if (rightDir)
                                            {
                                                DeserializeFlag.Add("mf", difference.ToString());
                                                badDir = false;
                                            }
                                            else
                                            {
                                                DeserializeFlag.Add("mf", difference.ToString());
                                                badDir = false;
                                            }
                                            string Json = jsonSerializer.Serialize(DeserializeFlag);
                                            upParams.Add("flags", Json);
                                            upParams.Add("docid", transaction["docid"]);
                                            dbc.update("transactions", ref upParams);
                                        }
                                        else
                                        {
                                            // A gap already dismissed with "hfd" at the same
                                            // amount and not marked "del" is skipped, with no
                                            // write and no alert. FirstTrans is set here because
                                            // continue bypasses the assignment at the end of the
                                            // loop.
                                            if (!DeserializeFlag.ContainsKey("del") && DeserializeFlag.ContainsKey("hfd") && System.Convert.ToDouble(((object)DeserializeFlag["hf"]).ToString().Replace(",", "."), WrapperNumber.nfi) == difference)
                                            {
                                                FirstTrans = transaction;
                                                continue;
                                            }
                                            // A "del" row with "hf" loses "hfd". If rightDir is
                                            // true, "hf" becomes "mf"; otherwise an unchanged
                                            // amount only clears "del", and a changed one becomes
                                            // "mf". badDir ends false in every case, so the gap
                                            // joins the Missing Transaction list.
                                            if (DeserializeFlag.ContainsKey("del") && DeserializeFlag.ContainsKey("hf"))
                                            {
                                                Dictionary<string, object> upParams = new Dictionary<string, object>();
                                                if (DeserializeFlag.ContainsKey("hfd"))
                                                {
                                                    DeserializeFlag.Remove("hfd");
                                                }
                                                if (rightDir)
                                                {
                                                    DeserializeFlag.Remove("hf");
                                                    DeserializeFlag.Add("mf", difference.ToString());
                                                    badDir = false;
                                                }
                                                else
                                                {
                                                    if (System.Convert.ToDouble(((object)DeserializeFlag["hf"]).ToString().Replace(",", "."), WrapperNumber.nfi) == difference)
                                                    {
                                                        DeserializeFlag.Remove("del");
                                                    }
                                                    else
                                                    {
                                                        DeserializeFlag.Remove("hf");
                                                        DeserializeFlag.Add("mf", difference.ToString());
                                                    }
                                                }
                                                string Json = jsonSerializer.Serialize(DeserializeFlag);
                                                upParams.Add("flags", Json);
                                                upParams.Add("docid", transaction["docid"]);
                                                dbc.update("transactions", ref upParams);
                                            }
                                            else
                                            {
                                                // The same skip rule applies to a gap dismissed with
                                                // "mfd" at the same amount.
                                                if (!DeserializeFlag.ContainsKey("del") && DeserializeFlag.ContainsKey("mfd") && System.Convert.ToDouble(((object)DeserializeFlag["mf"]).ToString().Replace(",", "."), WrapperNumber.nfi) == difference)
                                                {
                                                    FirstTrans = transaction;
                                                    continue;
                                                }
                                                // A "del" row with "mf" loses "mfd" and takes the
                                                // new amount, so it is reported again. Flag sets
                                                // matching none of these branches, such as "hf"
                                                // alone, are not written and keep badDir from
                                                // rightDir, so the same gap is reported on every
                                                // scan.
                                                if (DeserializeFlag.ContainsKey("del") && DeserializeFlag.ContainsKey("mf"))
                                                {
                                                    Dictionary<string, object> upParams = new Dictionary<string, object>();
                                                    if (DeserializeFlag.ContainsKey("mfd"))
                                                    {
                                                        DeserializeFlag.Remove("mfd");
                                                    }
                                                    DeserializeFlag["mf"] = difference.ToString();
                                                    badDir = false;
                                                    string Json = jsonSerializer.Serialize(DeserializeFlag);
                                                    upParams.Add("flags", Json);
                                                    upParams.Add("docid", transaction["docid"]);
                                                    dbc.update("transactions", ref upParams);
                                                }
                                            }
                                        }
                                    }

                                    if (!badDir)
                                    {
                                        mTr.Add(transaction["docid"]);
                                        pmTr.Add(FirstTrans["docid"]);
                                        accLabel.Add(account["label"]);
                                        currencyCode.Add(account["currencyCode"]);
                                        accIcon.Add(icon);
                                        accId.Add(account["docid"]);
                                        Diffrns.Add(difference);
                                        pmTrdesc.Add(FirstTrans["description"]);
                                        mTrdesc.Add(transaction["description"]);
                                        pmTr_amm.Add(FirstTrans["ammount"]);
                                        mTr_amm.Add(transaction["ammount"]);
                                        // missamt is the newer balance plus the gap: 75.00 +
                                        // (-5.00) = 70.00 in the example.
                                        mTr_blnc.Add(System.Math.Round(System.Convert.ToDouble(FirstTrans["balance"].ToString().Replace(",", "."), WrapperNumber.nfi) + difference, 2));
                                        pmTr_blnc.Add(FirstTrans["balance"]);
                                        mTr_balance.Add(transaction["balance"]);
                                        pmTr_date.Add(FirstTrans["transactionDate"]);
                                        mTr_date.Add(transaction["transactionDate"]);
                                    }
                                    else
                                    {
                                        Alert oneAlert = new Alert();
                                        oneAlert.AlertName = difference < 0 ? "Hidden Transaction" : "Hidden Credit";
                                        oneAlert.cr = account["docid"];
                                        oneAlert.AlertDesc.Add("dtrrowdocid", transaction["docid"]);
                                        oneAlert.AlertDesc.Add("prevdocid", FirstTrans["docid"]);
                                        oneAlert.AlertDesc.Add("labelacc", account["label"]);
                                        oneAlert.AlertDesc.Add("currencyCode", account["currencyCode"]);
                                        oneAlert.AlertDesc.Add("accicon", icon);
                                        oneAlert.AlertDesc.Add("docid", account["docid"]);
                                        oneAlert.AlertDesc.Add("difference", difference);
                                        oneAlert.AlertDesc.Add("prv_dscr", FirstTrans["description"]);
                                        oneAlert.AlertDesc.Add("dscr", transaction["description"]);
                                        oneAlert.AlertDesc.Add("prv_amount", FirstTrans["ammount"]);
                                        oneAlert.AlertDesc.Add("amount", transaction["ammount"]);
                                        oneAlert.AlertDesc.Add("missamt", System.Math.Round(System.Convert.ToDouble(FirstTrans["balance"].ToString().Replace(",", "."), WrapperNumber.nfi) + difference, 2));
                                        oneAlert.AlertDesc.Add("prv_blnc", FirstTrans["balance"]);
                                        oneAlert.AlertDesc.Add("blnc", transaction["balance"]);
                                        oneAlert.AlertDesc.Add("prv_date", FirstTrans["transactionDate"]);
                                        oneAlert.AlertDesc.Add("date", transaction["transactionDate"]);

                                        UpdateAlertsTable(oneAlert, dbc, oneAlert.AlertName);
                                    }
                                }
                                else if (transaction.Table.Columns.Contains("flags"))
                                {
                                    // No gap: the row's "hf", "hfd", "mf", "mfd" and "del" keys
                                    // are removed so that marks from an earlier gap do not stay.
                                    // Other keys such as "cntnextmonth" are kept, and the row is
                                    // only written when one of those keys was there.
                                    Dictionary<string, string> DeserializeFlag = jsonSerializer.Deserialize<Dictionary<string, string>>(transaction["flags"].ToString());
                                    bool hf = DeserializeFlag != null && DeserializeFlag.ContainsKey("hf");
                                    bool hfd = DeserializeFlag != null && DeserializeFlag.ContainsKey("hfd");
                                    bool mf = DeserializeFlag != null && DeserializeFlag.ContainsKey("mf");
                                    bool mfd = DeserializeFlag != null && DeserializeFlag.ContainsKey("mfd");
                                    bool del = DeserializeFlag != null && DeserializeFlag.ContainsKey("del");
                                    if (DeserializeFlag != null && (hf || hfd || mf || mfd || del))
                                    {
                                        if (hf) { DeserializeFlag.Remove("hf"); }
                                        if (hfd) { DeserializeFlag.Remove("hfd"); }
                                        if (mf) { DeserializeFlag.Remove("mf"); }
                                        if (mfd) { DeserializeFlag.Remove("mfd"); }
                                        if (del) { DeserializeFlag.Remove("del"); }
                                        Dictionary<string, object> upParams = new Dictionary<string, object>();
                                        string Json = jsonSerializer.Serialize(DeserializeFlag);
                                        upParams.Add("flags", Json);
                                        upParams.Add("docid", transaction["docid"]);
                                        dbc.update("transactions", ref upParams);
                                    }
                                }
                            }
                            // Skipped by every continue above: a bridged row must not become the
                            // newer neighbour, while the skip branches set FirstTrans themselves.
                            FirstTrans = transaction;
                        }
                    }
                }
                // One Missing Transaction alert holds parallel lists for all accounts, where index
                // k of each list describes the same gap; DiscardOneAlert reads "dtrrowdocid" back
                // from it.
                if (mTr.Count > 0)
                {
                    MissedTransaction.AlertDesc.Add("dtrrowdocid", mTr);
                    MissedTransaction.AlertDesc.Add("prevdocid", pmTr);
                    MissedTransaction.AlertDesc.Add("labelacc", accLabel);
                    MissedTransaction.AlertDesc.Add("currencyCode", currencyCode);
                    MissedTransaction.AlertDesc.Add("accicon", accIcon);
                    MissedTransaction.AlertDesc.Add("docid", accId);
                    MissedTransaction.AlertDesc.Add("difference", Diffrns);
                    MissedTransaction.AlertDesc.Add("prv_dscr", pmTrdesc);
                    MissedTransaction.AlertDesc.Add("dscr", mTrdesc);
                    MissedTransaction.AlertDesc.Add("prv_amount", pmTr_amm);
                    MissedTransaction.AlertDesc.Add("amount", mTr_amm);
                    MissedTransaction.AlertDesc.Add("missamt", mTr_blnc);
                    MissedTransaction.AlertDesc.Add("prv_blnc", pmTr_blnc);
                    MissedTransaction.AlertDesc.Add("blnc", mTr_balance);
                    MissedTransaction.AlertDesc.Add("prv_date", pmTr_date);
                    MissedTransaction.AlertDesc.Add("date", mTr_date);
                    UpdateAlertsTable(MissedTransaction, dbc, MissedTransaction.AlertName);
                }
            }
        }

        /// <summary>
        /// Runs the same balance walk as CheckHiddenFees but treats every gap as missing. The older
        /// row gets an "mf" flag holding the gap, and the gap becomes an entry in one shared
        /// Missing Transaction alert. "hf" and "hfd" marks from earlier scans are turned into "mf"
        /// and "mfd". A gap dismissed with "mfd" at an unchanged amount is skipped.
        /// </summary>
        public static void MissingTrans(Database.DataBaseCommands dbc)
        {
            Alert MissedTransaction = new Alert();
            List<object> mTr = new List<object>();
            List<object> pmTr = new List<object>();
            List<object> accLabel = new List<object>();
            List<object> currencyCode = new List<object>();
            List<object> accIcon = new List<object>();
            List<object> accId = new List<object>();
            List<object> Diffrns = new List<object>();
            List<object> pmTrdesc = new List<object>();
            List<object> mTrdesc = new List<object>();
            List<object> pmTr_amm = new List<object>();
            List<object> mTr_amm = new List<object>();
            List<object> mTr_blnc = new List<object>();
            List<object> pmTr_blnc = new List<object>();
            List<object> mTr_balance = new List<object>();
            List<object> pmTr_date = new List<object>();
            List<object> mTr_date = new List<object>();
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            object icon = new object();
            double difference = 0;
            double tMissingAmount = 0;
            double thirdTrans = 0;
            Parameters.Add("accountType", "ca");
            DataTable accounts = dbc.db.SelectWhere("moneyaccounts", Parameters);
            DataRow FirstTrans = null;
            MissedTransaction.AlertName = "Missing Transaction";
            if (accounts != null && accounts.Rows.Count != 0)
            {
                foreach (DataRow account in accounts.Rows)
                {
                    Parameters.Clear();
                    Parameters.Add("accs", account["docid"]);
                    DataTable website = dbc.db.SelectWhere("moneywebsites", Parameters);
                    if (website != null && website.Rows != null && website.Rows.Count != 0)
                    {
                        icon = website.Rows[0]["icon"];
                    }
                    else
                    {
                        icon = "";
                    }
                    Parameters.Clear();
                    Parameters.Add("accountID", account["docid"].ToString());
                    Parameters.Add("order", "dorder desc,sdo desc");
                    DataTable transactions = dbc.db.SelectWhere("transactions", Parameters);
                    if (transactions != null && transactions.Rows != null && transactions.Rows.Count != 0)
                    {
                        FirstTrans = null;
                        thirdTrans = 0;
                        foreach (DataRow transaction in transactions.Rows)
                        {
                            // Stops at the first row with an empty dorder; the rest of that
                            // account's rows are not compared.
                            if (transaction["dorder"].ToString() == "")
                            {
                                break;
                            }
                            double ffftrans, blnce, secondtrans;
                            // Balances and amounts go through
                            // WrapperNumber.TryParseDoubleInvariant. A newer row whose balance
                            // does not parse, or is NaN, only becomes FirstTrans.
                            if (FirstTrans != null && WrapperNumber.TryParseDoubleInvariant(FirstTrans["balance"].ToString(), out ffftrans) && !double.IsNaN(ffftrans))
                            {
                                bool blnceParsed = WrapperNumber.TryParseDoubleInvariant(transaction["balance"].ToString(), out blnce);
                                // An older row without a usable balance is bridged: its amount
                                // joins thirdTrans and FirstTrans stays. The return value of the
                                // amount parse is not checked.
                                if (!blnceParsed || double.IsNaN(blnce))
                                {
                                    WrapperNumber.TryParseDoubleInvariant(transaction["ammount"].ToString(), out secondtrans);
                                    thirdTrans += secondtrans;
                                    continue;
                                }
                                WrapperNumber.TryParseDoubleInvariant(FirstTrans["ammount"].ToString(), out secondtrans);
                                // Expected newer balance = older balance + newer amount + bridged
                                // amounts, rounded to cents. Example: 100.00 + (-20.00) = 80.00
                                // against a newer balance of 75.00 gives a difference of -5.00.
                                tMissingAmount = System.Math.Round(blnce + secondtrans + thirdTrans, 2);
                                thirdTrans = 0;

                                if (System.Math.Abs(tMissingAmount - ffftrans) > 0.001)
                                {
                                    difference = System.Math.Round(ffftrans - tMissingAmount, 2);
                                    bool hasFlrgs = transaction.Table.Columns.Contains("flags");
                                    if (!hasFlrgs)
                                    {
                                        Dictionary<string, object> upParams = new Dictionary<string, object>();
                                        Dictionary<string, string> DeserializeFlag = new Dictionary<string, string>();
                                        DeserializeFlag.Add("mf", difference.ToString());
                                        string Json = jsonSerializer.Serialize(DeserializeFlag);
                                        upParams.Add("flags", Json);
                                        upParams.Add("docid", transaction["docid"]);
                                        dbc.update("transactions", ref upParams);
                                    }
                                    else
                                    {
                                        Dictionary<string, string> DeserializeFlag = jsonSerializer.Deserialize<Dictionary<string, string>>(transaction["flags"].ToString());
                                        if (DeserializeFlag == null)
                                        {
                                            Dictionary<string, object> upParams = new Dictionary<string, object>();
                                            Dictionary<string, string> dsrlFlag = new Dictionary<string, string>();
                                            dsrlFlag.Add("mf", difference.ToString());
                                            string Json = jsonSerializer.Serialize(dsrlFlag);
                                            upParams.Add("flags", Json);
                                            upParams.Add("docid", transaction["docid"]);
                                            dbc.update("transactions", ref upParams);
                                        }
                                        else
                                        {
                                            // Hidden-fee marks from earlier scans are converted:
                                            // "hf" is dropped and an empty "mf" added when absent,
                                            // and "hfd" becomes "mfd". A dismissed hidden fee is
                                            // then judged by the missing-fee rule below.
                                            if (DeserializeFlag.ContainsKey("hf"))
                                            {
                                                DeserializeFlag.Remove("hf");
                                                if (!DeserializeFlag.ContainsKey("mf")) { DeserializeFlag.Add("mf", ""); }
                                            }
                                            if (DeserializeFlag.ContainsKey("hfd"))
                                            {
                                                DeserializeFlag.Remove("hfd");
                                                if (!DeserializeFlag.ContainsKey("mfd")) { DeserializeFlag.Add("mfd", ""); }
                                            }
                                            double existingMissingAmount;
                                            // A gap dismissed with "mfd" at the same amount is
                                            // skipped, with no write and no alert. Example: mf
                                            // "-5" with mfd and a gap of -5.00 is skipped. A gap
                                            // of -7.00 removes mfd, stores "-7" and is reported
                                            // again.
                                            if (DeserializeFlag.ContainsKey("mfd") && WrapperNumber.TryParseDoubleInvariant(((object)DeserializeFlag["mf"]).ToString(), out existingMissingAmount) && !double.IsNaN(existingMissingAmount) && existingMissingAmount == difference)
                                            {
                                                FirstTrans = transaction;
                                                continue;
                                            }
                                            else
                                            {
                                                Dictionary<string, object> upParams = new Dictionary<string, object>();
                                                if (DeserializeFlag.ContainsKey("mfd"))
                                                {
                                                    DeserializeFlag.Remove("mfd");
                                                }
                                                DeserializeFlag["mf"] = difference.ToString();
                                                string Json = jsonSerializer.Serialize(DeserializeFlag);
                                                upParams.Add("flags", Json);
                                                upParams.Add("docid", transaction["docid"]);
                                                dbc.update("transactions", ref upParams);
                                            }
                                        }
                                    }

                                    // Every gap that was not skipped joins the Missing Transaction
                                    // lists; this method never inserts a Hidden alert.
                                    mTr.Add(transaction["docid"]);
                                    pmTr.Add(FirstTrans["docid"]);
                                    accLabel.Add(account["label"]);
                                    currencyCode.Add(account["currencyCode"]);
                                    accIcon.Add(icon);
                                    accId.Add(account["docid"]);
                                    Diffrns.Add(difference);
                                    pmTrdesc.Add(FirstTrans["description"]);
                                    mTrdesc.Add(transaction["description"]);
                                    pmTr_amm.Add(FirstTrans["ammount"]);
                                    mTr_amm.Add(transaction["ammount"]);
                                    // missamt is the newer balance plus the gap, 70.00 in the
                                    // example.
                                    mTr_blnc.Add(System.Math.Round(System.Convert.ToDouble(FirstTrans["balance"].ToString().Replace(",", "."), WrapperNumber.nfi) + difference, 2));
                                    pmTr_blnc.Add(FirstTrans["balance"]);
                                    mTr_balance.Add(transaction["balance"]);
                                    pmTr_date.Add(FirstTrans["transactionDate"]);
                                    mTr_date.Add(transaction["transactionDate"]);
                                }
                                else if (transaction.Table.Columns.Contains("flags"))
                                {
                                    // No gap: leftover "hf", "hfd", "mf", "mfd" and "del" keys are
                                    // stripped and other keys kept. The row is written only if one
                                    // of those keys was present.
                                    Dictionary<string, string> DeserializeFlag = jsonSerializer.Deserialize<Dictionary<string, string>>(transaction["flags"].ToString());
                                    bool hf = DeserializeFlag != null && DeserializeFlag.ContainsKey("hf");
                                    bool hfd = DeserializeFlag != null && DeserializeFlag.ContainsKey("hfd");
                                    bool mf = DeserializeFlag != null && DeserializeFlag.ContainsKey("mf");
                                    bool mfd = DeserializeFlag != null && DeserializeFlag.ContainsKey("mfd");
                                    bool del = DeserializeFlag != null && DeserializeFlag.ContainsKey("del");
                                    if (DeserializeFlag != null && (hf || hfd || mf || mfd || del))
                                    {
                                        if (hf) { DeserializeFlag.Remove("hf"); }
                                        if (hfd) { DeserializeFlag.Remove("hfd"); }
                                        if (mf) { DeserializeFlag.Remove("mf"); }
                                        if (mfd) { DeserializeFlag.Remove("mfd"); }
                                        if (del) { DeserializeFlag.Remove("del"); }
                                        Dictionary<string, object> upParams = new Dictionary<string, object>();
                                        string Json = jsonSerializer.Serialize(DeserializeFlag);
                                        upParams.Add("flags", Json);
                                        upParams.Add("docid", transaction["docid"]);
                                        dbc.update("transactions", ref upParams);
                                    }
                                }
                            }
                            // Bridged rows skip this assignment through continue, so they never
                            // become the newer neighbour.
                            FirstTrans = transaction;
                        }
                    }
                }
                // One alert covers all accounts; index k of every list describes the same gap.
                if (mTr.Count > 0)
                {
                    MissedTransaction.AlertDesc.Add("dtrrowdocid", mTr);
                    MissedTransaction.AlertDesc.Add("prevdocid", pmTr);
                    MissedTransaction.AlertDesc.Add("labelacc", accLabel);
                    MissedTransaction.AlertDesc.Add("currencyCode", currencyCode);
                    MissedTransaction.AlertDesc.Add("accicon", accIcon);
                    MissedTransaction.AlertDesc.Add("docid", accId);
                    MissedTransaction.AlertDesc.Add("difference", Diffrns);
                    MissedTransaction.AlertDesc.Add("prv_dscr", pmTrdesc);
                    MissedTransaction.AlertDesc.Add("dscr", mTrdesc);
                    MissedTransaction.AlertDesc.Add("prv_amount", pmTr_amm);
                    MissedTransaction.AlertDesc.Add("amount", mTr_amm);
                    MissedTransaction.AlertDesc.Add("missamt", mTr_blnc);
                    MissedTransaction.AlertDesc.Add("prv_blnc", pmTr_blnc);
                    MissedTransaction.AlertDesc.Add("blnc", mTr_balance);
                    MissedTransaction.AlertDesc.Add("prv_date", pmTr_date);
                    MissedTransaction.AlertDesc.Add("date", mTr_date);
                    UpdateAlertsTable(MissedTransaction, dbc, MissedTransaction.AlertName);
                }
            }
        }
        /// <summary>
        /// Builds one Download problem alert from each website's "dwnstatus" JSON. "loginfailed"
        /// adds one entry, while "failed", "partiallysucceded" and "navigationfailed" add one entry
        /// per listed account that DownloadSucc rejects. The entries are parallel lists, and
        /// loginFailedAlert looks up the domain of the first "Login failed." entry.
        /// </summary>
        public static void CheckDownloadProblems(Database.DataBaseCommands dbc)
        {
            Alert NavPronProblem = new Alert();
            NavPronProblem.AlertName = "Download problem";
            List<object> domain = new List<object>();
            List<object> icon = new List<object>();
            List<object> problem = new List<object>();

            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            DataTable websites = dbc.db.SelectAll("moneywebsites", ref Parameters);
            if (websites != null && websites.Rows.Count != 0)
            {
                foreach (DataRow website in websites.Rows)
                {
                    if (website["dwnstatus"] != null)
                    {
                        string dwnstatus = website["dwnstatus"].ToString();
                        if (dwnstatus.Length != 0)
                        {
                            // dwnstatus must be a JSON object with a "status" key; without it the
                            // indexer throws KeyNotFoundException. Other status values add
                            // nothing.
                            Dictionary<string, string> keyValues = jsonSerializer.Deserialize<Dictionary<string, string>>(((object)dwnstatus).ToString());
                            string status = keyValues["status"];
                            switch (status)
                            {
                                case "succeded":
                                    break;
                                case "loginfailed":
                                    domain.Add(website["domain"]);
                                    icon.Add(website["icon"]);
                                    problem.Add("Login failed.");
                                    break;
                                case "failed":
                                case "partiallysucceded":
                                case "navigationfailed":
                                    Parameters.Clear();
                                    if (website["accs"] != null)
                                    {
                                        // accs is a comma-separated list of account docids; empty
                                        // pieces are skipped, and a non-numeric piece throws from
                                        // Convert.ToInt64. An account without a moneyaccounts row
                                        // fails DownloadSucc and adds an entry. A website with
                                        // three failing accounts adds three entries with the same
                                        // domain.
                                        string[] accs = website["accs"].ToString().Split(',');
                                        foreach (string acc in accs)
                                        {
                                            if (acc != "" && !DownloadSucc(dbc, System.Convert.ToInt64(acc)))
                                            {
                                                // The message depends on the status, with
                                                // "navigationfailed" as the remaining case.
                                                string NavProblem = keyValues["status"] == "failed" ?
                                                    "Download failed." :
                                                    keyValues["status"] == "partiallysucceded" ?
                                                    "Some accounts failed to download or there was no data available." :
                                                    "Connection attempt failed.";
                                                domain.Add(website["domain"]);
                                                icon.Add(website["icon"]);
                                                problem.Add(NavProblem);
                                            }
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
                // Inserted only when at least one entry was collected.
                if (domain.Count > 0)
                {
                    NavPronProblem.AlertDesc.Add("domain", domain);
                    NavPronProblem.AlertDesc.Add("accicon", icon);
                    NavPronProblem.AlertDesc.Add("problem", problem);
                    UpdateAlertsTable(NavPronProblem, dbc, NavPronProblem.AlertName);
                }
            }
        }

        /// <summary>
        /// For this month and next month, compares each label's converted spending with its budget
        /// and lists every label over budget in one Overspending alert. A label whose budget is
        /// missing, zero or unparseable is skipped.
        /// </summary>
        public static void CheckBudgetCompliance(DataBaseCommands dbc)
        {
            Alert NavPronProblem = new Alert();
            NavPronProblem.AlertName = "Overspending";
            List<object> Label = new List<object>();
            List<object> NewSpend = new List<object>();
            List<object> Color = new List<object>();
            List<object> Budget = new List<object>();
            List<object> wich_mnth = new List<object>();
            List<object> spnd_amnt = new List<object>();
            double prevMonthSpend = 0;
            double newMonthSpend = 0;
            System.DateTime today = System.DateTime.Today;
            string thisMonth = today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            string nextMonth = today.AddMonths(1).ToString("yyyy-MM", CultureInfo.InvariantCulture);
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            DataTable labels = dbc.db.SelectAll("moneylabels", ref Parameters);
            if (labels != null && labels.Rows.Count != 0)
            {
                for (int i = 0; i < 2; i++)
                {
                    foreach (DataRow label in labels.Rows)
                    {
                        prevMonthSpend = 0;
                        // A budget that fails to parse counts as 0, so the label is skipped.
                        if ((label["budget"] != null) && !WrapperNumber.TryParseDoubleInvariant(label["budget"].ToString(), out prevMonthSpend))
                            prevMonthSpend = 0;
                        prevMonthSpend = System.Math.Round(prevMonthSpend, 2);
                        if (prevMonthSpend != 0)
                        {
                            double trnAmount = 0;
                            newMonthSpend = 0;
                            string smonth = (i == 0) ? thisMonth : nextMonth;
                            Parameters.Clear();
                            // Transactions are picked by the label docid in "categories" and by
                            // dorder equal to the quoted month string. Each debit is converted
                            // from the transaction's own currency.
                            Parameters.Add("categories", label["docid"]);
                            Parameters.Add("dorder", "\"" + smonth + "\"");
                            DataTable transactions = dbc.db.SelectWhere("transactions", Parameters);
                            if (transactions != null && transactions.Rows.Count != 0)
                            {
                                foreach (DataRow transaction in transactions.Rows)
                                {
                                    trnAmount = System.Convert.ToDouble(transaction["ammount"].ToString().Replace(",", "."), WrapperNumber.nfi);
                                    if (trnAmount < 0)
                                    {
                                        newMonthSpend += CurrencyHandler.ConvertToMainCurrency(trnAmount, transaction["currencyCode"].ToString(), dbc);
                                    }
                                }
                                // Compared by absolute value. Example: budget 300 and converted
                                // spending -350 record spend -350 and exceed 50. A label over
                                // budget in both months appears twice, once per month.
                                if (System.Math.Abs(newMonthSpend) > System.Math.Abs(prevMonthSpend))
                                {
                                    Label.Add(label["label"]);
                                    NewSpend.Add(System.Math.Round(newMonthSpend, 2));
                                    Color.Add(label["color"]);
                                    Budget.Add(label["budget"]);
                                    wich_mnth.Add((i == 0) ? "this month" : "next month");
                                    spnd_amnt.Add(System.Math.Abs(newMonthSpend) - System.Math.Abs(prevMonthSpend));
                                }
                            }
                        }
                    }
                }
                if (Label.Count > 0)
                {
                    NavPronProblem.AlertDesc.Add("label", Label);
                    NavPronProblem.AlertDesc.Add("spend", NewSpend);
                    NavPronProblem.AlertDesc.Add("color", Color);
                    NavPronProblem.AlertDesc.Add("budget", Budget);
                    NavPronProblem.AlertDesc.Add("month", wich_mnth);
                    NavPronProblem.AlertDesc.Add("exceed", spnd_amnt);
                    UpdateAlertsTable(NavPronProblem, dbc, NavPronProblem.AlertName);
                }
            }
        }

        /// <summary>
        /// Inserts a PossibleDuplicate alert with no content when "alert_dblsread" is "unread" or
        /// when the duplicate remover returns more than zero. In the second case the setting is set
        /// to "unread", so the alert comes back on every full scan until the setting changes.
        /// </summary>
        public static void PossibleDuplicateTransactions(Database.DataBaseCommands dbc, string userName)
        {
            bool flag = false;
            if (user_settings != null && user_settings.ContainsKey("alert_dblsread") && user_settings["alert_dblsread"] == "unread")
            {
                flag = true;
            }
            if (DataIntegrator.recognizeAndRemoveDuplicatetransaction(userName) > 0)
            {
                flag = true;
                GUICommandHandler.UpdateUserSetting(dbc, "alert_dblsread", "unread");
            }
            if (flag)
            {
                Alert dupl = new Alert();
                dupl.AlertName = "PossibleDuplicate";
                UpdateAlertsTable(dupl, dbc, dupl.AlertName);
            }
        }
    }
}
