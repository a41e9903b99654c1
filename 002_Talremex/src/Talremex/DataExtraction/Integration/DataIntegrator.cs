using Talremex.Database;
using Talremex.DataExtraction.Wrapper;
using Talremex.GUI;
using Talremex.MoneyManager;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Talremex.DataExtraction.Integration
{
    /// <summary>
    /// Puts downloaded and imported data into the user's database: finds or creates the account,
    /// adds the transactions it does not hold yet, keeps account balances current, and maintains
    /// split transactions, merged accounts, duplicates and recurring charges.
    /// </summary>
    public class DataIntegrator
    {
        static CBJSONSerializer jsonSerializer = new CBJSONSerializer();

        /// <summary>
        /// Returns the docid of the stored account the downloaded account belongs to, creating the
        /// account when none matches, or "" when it could not be stored. The docid the recorded
        /// sequence carries is trusted for private sites; otherwise, and when that account is gone,
        /// the account is matched by domain, type, currency, login names and external id (or name
        /// and table position when there is no external id). website may be null (file import).
        /// </summary>
        public static string VerifyOrCreateAccount(MoneyAccount account, MoneyWebSite website, string userName, bool isPrivate)
        {
            DataBaseCommands db = UsersData.getDBCommands(userName, "", "");

            string domain = account.domain;
            if (string.IsNullOrEmpty(domain) && website != null)
                domain = website.domain ?? "";
            string label = string.IsNullOrEmpty(account.label) ? domain : account.label;

            string usernames = "";
            FFUser.signInInfo sii = GUICommandHandler.getInstance()?.sii;
            if (website != null && sii != null && sii.encemail == userName)
            {
                try
                {
                    usernames = website.getUsernames(sii);
                }
                catch { }
            }

            Dictionary<string, object> where = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(account.docid))
            {
                where.Add("docid", account.docid);
                DataTable byId = db.db.SelectWhere("moneyaccounts", where);
                if (byId != null && byId.Rows.Count > 0)
                {
                    MoneyAccount stored = new MoneyAccount(byId.Rows[0]);
                    if (isPrivate || stored.usernames == "" || stored.usernames == usernames)
                    {
                        // fill in what the stored account still lacks, so later matches find it
                        Dictionary<string, object> missing = new Dictionary<string, object>();
                        if (stored.externalID == "" && !string.IsNullOrEmpty(account.externalID))
                            missing.Add("externalID", account.externalID);
                        if (stored.usernames == "" && usernames != "")
                            missing.Add("usernames", usernames);
                        if (stored.currencyCode == "" && !string.IsNullOrEmpty(account.currencyCode))
                            missing.Add("currencyCode", account.currencyCode);
                        if (missing.Count > 0)
                        {
                            missing.Add("docid", stored.docid);
                            db.update("moneyaccounts", ref missing);
                        }
                        return stored.docid;
                    }
                }
            }

            where = new Dictionary<string, object>();
            where.Add("domain", "\"" + domain + "\"");
            DataTable byDomain = db.db.SelectWhere("moneyaccounts", where);
            if (byDomain != null)
            {
                foreach (DataRow dr in byDomain.Rows)
                {
                    MoneyAccount ma = new MoneyAccount(dr);
                    if (ma.domain != domain || ma.accountType != account.accountType)
                        continue;
                    if (ma.currencyCode != "" && ma.currencyCode != (account.currencyCode ?? ""))
                        continue;
                    if (ma.usernames != "" && ma.usernames != usernames)
                        continue;
                    if (!string.IsNullOrEmpty(account.externalID))
                    {
                        if (ma.externalID != account.externalID)
                            continue;
                    }
                    else if (ma.externalID != "" || ma.accIndex != (account.accIndex ?? "") || ma.label != label)
                        continue;
                    return ma.docid;
                }
            }

            Dictionary<string, object> vals = new Dictionary<string, object>();
            vals.Add("label", label);
            vals.Add("accountType", account.accountType ?? "");
            vals.Add("subType", account.subType ?? "");
            vals.Add("currencyCode", account.currencyCode ?? "");
            vals.Add("domain", domain);
            vals.Add("usernames", usernames);
            vals.Add("accIndex", account.accIndex ?? "");
            vals.Add("externalID", account.externalID ?? "");
            vals.Add("parentID", account.parentID);
            vals.Add("active", "True");
            vals.Add("comments", account.comments);
            vals.Add("exitDate", "");
            vals.Add("balance", "");
            vals.Add("balanceStart", account.balanceStart.ToString(CultureInfo.InvariantCulture));
            vals.Add("balanceDate", "");
            vals.Add("dateFormat", account.dateFormat ?? "");
            vals.Add("dateFormatDefined", account.dateFormatDefined ? "True" : "False");
            vals.Add("prt", account.prt);
            vals.Add("NWinc", "True");
            vals.Add("svgoal", "");
            vals.Add("ld", "");
            return db.insert("moneyaccounts", ref vals);
        }

        /// <summary>
        /// Stores the downloaded transactions of an account (account.docid must be stored already)
        /// and returns how many were new. A transaction already held (same date, amount and
        /// original description, counted one for one) is skipped. New ones are labelled from the
        /// user's history and imported label names before they are stored, the rest are sent to
        /// the labelling service, and the month/year totals are updated. Investment, loan and
        /// property accounts hold values instead: their total is kept as a balance point in graphs.
        /// A table holding only a "balance" row sets the account balance. A later table of the
        /// same account (sameAccIdDifferentTable) does not replace the balance the first one gave.
        /// </summary>
        public static int integrateData(MoneyAccount account, string userName, bool sameAccIdDifferentTable)
        {
            if (account == null || string.IsNullOrEmpty(account.docid) || account.transactions == null)
                return 0;

            DataBaseCommands db = UsersData.getDBCommands(userName, "", "");
            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("docid", account.docid);
            DataTable accTable = db.db.SelectWhere("moneyaccounts", where);
            if (accTable == null || accTable.Rows.Count == 0)
                return 0;
            MoneyAccount stored = new MoneyAccount(accTable.Rows[0]);

            List<MoneyTransaction> downloaded = account.transactions.objlist;
            string today = WrapperDate.toStringSortableDate(DateTime.Now);

            Dictionary<string, object> accVals = new Dictionary<string, object>();
            accVals.Add("docid", stored.docid);
            accVals.Add("ld", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now));

            if (account.getTransType() == MoneyAccount.TransactionsType.Values)
            {
                double total = 0;
                foreach (MoneyTransaction t in downloaded)
                    total += double.IsNaN(t.balance) ? t.ammount : t.balance;
                string totalStr = total.ToString(CultureInfo.InvariantCulture);

                Dictionary<string, object> point = new Dictionary<string, object>();
                point.Add("parentID", stored.docid);
                point.Add("dt", "\"" + today + "\"");
                DataTable points = db.db.SelectWhere("graphs", point);
                if (points != null && points.Rows.Count > 0)
                {
                    Dictionary<string, object> upd = new Dictionary<string, object>();
                    upd.Add("docid", points.Rows[0]["docid"]);
                    upd.Add("total", totalStr);
                    db.update("graphs", ref upd);
                }
                else
                {
                    // same column order as DataGraph's totals (dt, source, pd, total): "loadGraph"
                    // reads the columns by position
                    point = new Dictionary<string, object>();
                    point.Add("dt", today);
                    point.Add("source", "");
                    point.Add("pd", "");
                    point.Add("total", totalStr);
                    point.Add("parentID", stored.docid);
                    db.insert("graphs", ref point);
                }
                accVals.Add("balance", totalStr);
                accVals.Add("balanceDate", today);
                db.update("moneyaccounts", ref accVals);
                return 0;
            }

            if (downloaded.Count == 1 && downloaded[0].description == "balance")
            {
                MoneyTransaction b = downloaded[0];
                accVals.Add("balance", (double.IsNaN(b.balance) ? b.ammount : b.balance).ToString(CultureInfo.InvariantCulture));
                accVals.Add("balanceDate", string.IsNullOrEmpty(b.transactionDate) ? today : b.transactionDate);
                db.update("moneyaccounts", ref accVals);
                refreshAccountBalance(db, stored.docid);
                return 0;
            }

            if (!sameAccIdDifferentTable && !string.IsNullOrEmpty(account.balanceDate) && !double.IsNaN(account.balance))
            {
                accVals.Add("balance", account.balance.ToString(CultureInfo.InvariantCulture));
                accVals.Add("balanceDate", account.balanceDate);
            }
            db.update("moneyaccounts", ref accVals);

            // what the account holds already, counted per key
            Dictionary<string, int> held = new Dictionary<string, int>();
            where = new Dictionary<string, object>();
            where.Add("accountID", stored.docid);
            DataTable heldTable = db.db.SelectWhere("transactions", where);
            if (heldTable != null)
            {
                foreach (DataRow dr in heldTable.Rows)
                {
                    if (DataBase.getDataRowValue(dr, "parent_docid").ToString() != "")
                        continue;
                    string orgdesc = DataBase.getDataRowValue(dr, "orgdesc").ToString();
                    double amount;
                    WrapperNumber.TryParseDoubleInvariant(dr["ammount"].ToString(), out amount);
                    string key = transactionKey(dr["transactionDate"].ToString(), amount, orgdesc != "" ? orgdesc : dr["description"].ToString());
                    held[key] = held.ContainsKey(key) ? held[key] + 1 : 1;
                }
            }

            List<MoneyTransaction> newTransactions = new List<MoneyTransaction>();
            foreach (MoneyTransaction t in downloaded)
            {
                string key = transactionKey(t.transactionDate, t.ammount, string.IsNullOrEmpty(t.orgdesc) ? t.description : t.orgdesc);
                if (held.ContainsKey(key) && held[key] > 0)
                {
                    held[key]--;
                    continue;
                }
                // income or expense by the sign, unless the source said otherwise
                if (string.IsNullOrEmpty(t.accas))
                    t.accas = t.ammount >= 0d ? "i" : "e";
                newTransactions.Add(t);
            }
            if (newTransactions.Count == 0)
            {
                refreshAccountBalance(db, stored.docid);
                return 0;
            }

            // labelling reads the history before the new rows are in it
            stored.schema = account.schema;
            List<string> missingLabelsDesc = new List<string>();
            try
            {
                missingLabelsDesc = AutoLabeler.labelTransactionsBasedOnExistingLabels(stored, newTransactions, userName);
                missingLabelsDesc = AutoLabeler.labelUnlabeledTransactionsWithImportedLabels(stored, newTransactions, missingLabelsDesc, userName);
            }
            catch (Exception e)
            {
                GUICommandHandler.getInstance()?.clickLog("integrateData labeling error: " + e.Message);
            }

            int added = 0;
            foreach (MoneyTransaction t in newTransactions)
            {
                Dictionary<string, object> vals = new Dictionary<string, object>();
                vals.Add("accountID", stored.docid);
                vals.Add("transactionDate", t.transactionDate);
                vals.Add("bookingDate", t.bookingDate);
                vals.Add("stts", t.stts);
                vals.Add("details", t.details);
                vals.Add("dorder", string.IsNullOrEmpty(t.dorder) ? t.transactionDate : t.dorder);
                vals.Add("sdo", t.sdo);
                vals.Add("children_l", "");
                vals.Add("description", t.description);
                vals.Add("orgdesc", string.IsNullOrEmpty(t.orgdesc) ? t.description : t.orgdesc);
                vals.Add("comments", t.comments);
                vals.Add("user_comments", t.user_comments);
                vals.Add("rnum", t.rnum);
                vals.Add("balance", double.IsNaN(t.balance) ? "" : t.balance.ToString(CultureInfo.InvariantCulture));
                vals.Add("originalCurrency", t.originalCurrency);
                vals.Add("currencyCode", string.IsNullOrEmpty(t.currencyCode) ? stored.currencyCode : t.currencyCode);
                vals.Add("ammount", t.ammount.ToString(CultureInfo.InvariantCulture));
                vals.Add("originalAmount", double.IsNaN(t.originalAmount) ? "" : t.originalAmount.ToString(CultureInfo.InvariantCulture));
                vals.Add("categories", t.categories);
                vals.Add("seclbl", t.seclbl);
                vals.Add("parent_docid", "");
                vals.Add("flags", t.flags);
                vals.Add("custom", t.custom);
                vals.Add("accas", t.accas);
                vals.Add("accasID", t.accasID);
                vals.Add("att", t.att);
                vals.Add("src", t.src);
                vals.Add("treconids", t.treconids);
                string docid = db.insert("transactions", ref vals);
                if (docid == "")
                    continue;
                t.docid = docid;
                t.accountID = stored.docid;
                added++;
            }

            refreshAccountBalance(db, stored.docid);

            try
            {
                DataGraph.AddTransaction(newTransactions, userName);
            }
            catch (Exception e)
            {
                GUICommandHandler.getInstance()?.clickLog("integrateData graphs error: " + e.Message);
            }

            // the server's answer labels the stored rows later, by description
            _ = AutoLabeler.labelDataML(stored, newTransactions, missingLabelsDesc, userName);

            return added;
        }

        /// <summary>
        /// Recomputes the balance of every account from its stored balance point and its
        /// transactions (see refreshAccountBalance).
        /// </summary>
        public static void refresh_accounts_balance(string userName)
        {
            DataBaseCommands db = UsersData.getDBCommands(userName, "", "");
            Dictionary<string, object> all = new Dictionary<string, object>();
            DataTable accounts = db.db.SelectAll("moneyaccounts", ref all);
            if (accounts == null)
                return;
            foreach (DataRow dr in accounts.Rows)
                refreshAccountBalance(db, new MoneyAccount(dr));
        }

        static void refreshAccountBalance(DataBaseCommands db, string accDocid)
        {
            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("docid", accDocid);
            DataTable accTable = db.db.SelectWhere("moneyaccounts", where);
            if (accTable != null && accTable.Rows.Count > 0)
                refreshAccountBalance(db, new MoneyAccount(accTable.Rows[0]));
        }

        /// <summary>
        /// Value accounts take the newest point of their graphs history. Transaction accounts start
        /// from the stored balance at balanceDate (or from balanceStart when there is none), move
        /// to every later transaction that carries a balance, and add the amounts of later
        /// transactions that carry none. Split children and reconciled manual entries do not
        /// count. An account with no balance information at all is left as it is.
        /// </summary>
        static void refreshAccountBalance(DataBaseCommands db, MoneyAccount acc)
        {
            Dictionary<string, object> where = new Dictionary<string, object>();
            double bal;
            string balDate;

            if (acc.getTransType() == MoneyAccount.TransactionsType.Values)
            {
                where.Add("parentID", acc.docid);
                where.Add("order", "dt");
                DataTable points = db.db.SelectWhere("graphs", where);
                if (points == null || points.Rows.Count == 0)
                    return;
                DataRow last = points.Rows[points.Rows.Count - 1];
                if (!WrapperNumber.TryParseDoubleInvariant(last["total"].ToString(), out bal))
                    return;
                balDate = last["dt"].ToString();
            }
            else
            {
                bool known = acc.balanceDate != "";
                bal = known ? acc.balance : acc.balanceStart;
                balDate = known ? acc.balanceDate : "";
                string anchorDate = balDate;

                where.Add("accountID", acc.docid);
                where.Add("order", "dorder,sdo");
                DataTable trans = db.db.SelectWhere("transactions", where);
                if (trans != null)
                {
                    foreach (DataRow dr in trans.Rows)
                    {
                        MoneyTransaction t = new MoneyTransaction(dr, false);
                        if (t.isChildTransaction() || (t.src == "manual" && t.treconids != ""))
                            continue;
                        string d = t.dorder != "" ? t.dorder : t.transactionDate;
                        double tbal;
                        if (WrapperNumber.TryParseDoubleInvariant(dr["balance"].ToString(), out tbal) && !double.IsNaN(tbal))
                        {
                            if (string.CompareOrdinal(d, anchorDate) >= 0)
                            {
                                bal = tbal;
                                anchorDate = d;
                                balDate = d;
                                known = true;
                            }
                        }
                        else if (string.CompareOrdinal(d, anchorDate) > 0 && !double.IsNaN(t.ammount))
                        {
                            bal += t.ammount;
                            if (string.CompareOrdinal(d, balDate) > 0)
                                balDate = d;
                        }
                    }
                }
                if (!known && acc.balanceStart == 0)
                    return;
            }

            bal = Math.Round(bal, 2);
            if (bal == Math.Round(acc.balance, 2) && balDate == acc.balanceDate)
                return;
            Dictionary<string, object> vals = new Dictionary<string, object>();
            vals.Add("docid", acc.docid);
            vals.Add("balance", bal.ToString(CultureInfo.InvariantCulture));
            vals.Add("balanceDate", balDate);
            db.update("moneyaccounts", ref vals);
        }

        /// <summary>
        /// Deletes repeated copies of a transaction and returns how many were deleted. Two rows of
        /// one account are copies when date, amount and description are the same and either both
        /// carry the same balance or, without a balance, both sit at the same place (dorder, sdo).
        /// Of the copies, a row the user labelled or split is kept, otherwise the oldest. Split
        /// children and manual entries are never touched. Deleted rows go to the trash table.
        /// </summary>
        public static int recognizeAndRemoveDuplicatetransaction(string userName)
        {
            DataBaseCommands db = UsersData.getDBCommands(userName, "", "");
            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("order", "accountID,transactionDate,docid");
            DataTable trans = db.db.SelectWhere("transactions", where);
            if (trans == null)
                return 0;

            int removed = 0;
            Dictionary<string, DataRow> kept = new Dictionary<string, DataRow>();
            foreach (DataRow dr in trans.Rows)
            {
                MoneyTransaction t = new MoneyTransaction(dr, true);
                if (t.isChildTransaction() || t.src == "manual")
                    continue;
                string key = t.accountID + "|" + transactionKey(t.transactionDate, t.ammount, t.description);
                double tbal;
                if (WrapperNumber.TryParseDoubleInvariant(dr["balance"].ToString(), out tbal) && !double.IsNaN(tbal))
                    key += "|b" + Math.Round(tbal, 2).ToString("0.00", CultureInfo.InvariantCulture);
                else
                    key += "|" + t.dorder + "|" + t.sdo;

                if (!kept.ContainsKey(key))
                {
                    kept[key] = dr;
                    continue;
                }
                DataRow drop = dr;
                if (!userChanged(kept[key]) && userChanged(dr))
                {
                    drop = kept[key];
                    kept[key] = dr;
                }
                Dictionary<string, object> del = new Dictionary<string, object>();
                del.Add("docid", drop["docid"].ToString());
                if (db.delete("transactions", ref del))
                    removed++;
            }
            return removed;
        }

        static bool userChanged(DataRow dr)
        {
            return DataBase.getDataRowValue(dr, "categories").ToString() != "" || DataBase.getDataRowValue(dr, "children_l").ToString() != "";
        }

        static string transactionKey(string date, double amount, string description)
        {
            return date + "|" + Math.Round(amount, 2).ToString("0.00", CultureInfo.InvariantCulture) + "|" + (description ?? "").Trim();
        }

        /// <summary>
        /// Moves every transaction of account fromAccDocid to toAccDocid and deletes
        /// fromAccDocid. A transaction toAccDocid already holds (same date, amount and
        /// description) is deleted instead of moved; split rows always move. Links to the merged
        /// account (accasID) follow it. Returns the number of transactions handled, 0 when
        /// nothing was merged.
        /// </summary>
        public static int mergeAccounts(string fromAccDocid, string toAccDocid, string userName)
        {
            if (string.IsNullOrEmpty(fromAccDocid) || string.IsNullOrEmpty(toAccDocid) || fromAccDocid == toAccDocid)
                return 0;
            DataBaseCommands db = UsersData.getDBCommands(userName, "", "");
            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("docid", fromAccDocid + " OR " + toAccDocid);
            DataTable accs = db.db.SelectWhere("moneyaccounts", where);
            if (accs == null || accs.Rows.Count != 2)
                return 0;

            Dictionary<string, int> held = new Dictionary<string, int>();
            where = new Dictionary<string, object>();
            where.Add("accountID", toAccDocid);
            DataTable toTrans = db.db.SelectWhere("transactions", where);
            if (toTrans != null)
            {
                foreach (DataRow dr in toTrans.Rows)
                {
                    MoneyTransaction t = new MoneyTransaction(dr, true);
                    string key = transactionKey(t.transactionDate, t.ammount, t.description);
                    held[key] = held.ContainsKey(key) ? held[key] + 1 : 1;
                }
            }

            int merged = 0;
            where = new Dictionary<string, object>();
            where.Add("accountID", fromAccDocid);
            DataTable fromTrans = db.db.SelectWhere("transactions", where);
            if (fromTrans != null)
            {
                foreach (DataRow dr in fromTrans.Rows)
                {
                    MoneyTransaction t = new MoneyTransaction(dr, true);
                    string key = transactionKey(t.transactionDate, t.ammount, t.description);
                    Dictionary<string, object> vals = new Dictionary<string, object>();
                    vals.Add("docid", t.docid);
                    if (!t.isChildTransaction() && t.children_l == "" && held.ContainsKey(key) && held[key] > 0)
                    {
                        held[key]--;
                        db.delete("transactions", ref vals);
                    }
                    else
                    {
                        vals.Add("accountID", toAccDocid);
                        db.update("transactions", ref vals);
                    }
                    merged++;
                }
            }

            Dictionary<string, object> links = new Dictionary<string, object>();
            links.Add("accasID", fromAccDocid);
            Dictionary<string, object> relink = new Dictionary<string, object>();
            relink.Add("accasID", toAccDocid);
            db.db.Update("transactions", ref relink, links);

            Dictionary<string, object> acc = new Dictionary<string, object>();
            acc.Add("docid", fromAccDocid);
            db.delete("moneyaccounts", ref acc);

            refreshAccountBalance(db, toAccDocid);
            return merged;
        }

        /// <summary>
        /// Marks recurring charges: per account, transactions with the same comparable description
        /// (digits left out) and the same sign that follow each other at 25-35 day intervals
        /// (AutoLabeler.checkRecurrency) get the "recur" flag. Returns how many were newly marked.
        /// </summary>
        public static int findRecurrencies(string userName)
        {
            DataBaseCommands db = UsersData.getDBCommands(userName, "", "");
            Dictionary<string, object> all = new Dictionary<string, object>();
            DataTable accounts = db.db.SelectAll("moneyaccounts", ref all);
            if (accounts == null)
                return 0;

            int marked = 0;
            foreach (DataRow acc in accounts.Rows)
            {
                Dictionary<string, object> where = new Dictionary<string, object>();
                where.Add("accountID", acc["docid"].ToString());
                where.Add("order", "dorder desc,sdo desc");
                DataTable trans = db.db.SelectWhere("transactions", where);
                if (trans == null)
                    continue;

                Dictionary<string, DataTable> groups = new Dictionary<string, DataTable>();
                foreach (DataRow dr in trans.Rows)
                {
                    MoneyTransaction t = new MoneyTransaction(dr, true);
                    if (t.isChildTransaction() || t.dorder == "")
                        continue;
                    string key = (t.ammount < 0 ? "-" : "+") + t.getComparableDescription(true);
                    if (!groups.ContainsKey(key))
                        groups[key] = trans.Clone();
                    groups[key].ImportRow(dr);
                }

                foreach (DataTable group in groups.Values)
                {
                    if (group.Rows.Count < 2)
                        continue;
                    bool recurring;
                    try
                    {
                        recurring = AutoLabeler.checkRecurrency(group.Rows);
                    }
                    catch (FormatException)
                    {
                        recurring = false;
                    }
                    if (!recurring)
                        continue;
                    foreach (DataRow dr in group.Rows)
                    {
                        MoneyTransaction t = new MoneyTransaction(dr, false);
                        if (t.hasFlag("recur"))
                            continue;
                        t.addFlag("recur", "");
                        Dictionary<string, object> vals = new Dictionary<string, object>();
                        vals.Add("docid", t.docid);
                        vals.Add("flags", t.flags);
                        if (db.update("transactions", ref vals))
                            marked++;
                    }
                }
            }
            return marked;
        }

        /// <summary>
        /// Adds one part of a split transaction. split_json holds the part's transactions columns
        /// and "parent_docid"; what it does not give (account, dates, order, currency, description,
        /// type) is taken from the parent. The part's docid is added to the parent's children_l.
        /// </summary>
        public static void splitTransAdd(string userName, string split_json)
        {
            Dictionary<string, object> part = jsonSerializer.Deserialize<Dictionary<string, object>>(split_json);
            if (part == null || !part.ContainsKey("parent_docid") || part["parent_docid"] == null)
                return;
            DataBaseCommands db = UsersData.getDBCommands(userName, "", "");
            DataRow parent = getTransactionRow(db, part["parent_docid"].ToString());
            if (parent == null)
                return;

            foreach (string col in new string[] { "accountID", "transactionDate", "dorder", "sdo", "currencyCode", "description", "accas" })
            {
                if (!part.ContainsKey(col) && parent.Table.Columns.Contains(col))
                    part[col] = parent[col].ToString();
            }
            part.Remove("docid");
            part["parent_docid"] = parent["docid"].ToString();
            string partDocid = db.insert("transactions", ref part);
            if (partDocid == "")
                return;

            List<string> children = splitChildren(parent);
            children.Add(partDocid);
            setSplitChildren(db, parent, children);
        }

        /// <summary>
        /// Changes one part of a split transaction: split_json holds its docid and the columns to
        /// set.
        /// </summary>
        public static void splitTransUpdate(string userName, string split_json)
        {
            Dictionary<string, object> part = jsonSerializer.Deserialize<Dictionary<string, object>>(split_json);
            if (part == null || !part.ContainsKey("docid"))
                return;
            DataBaseCommands db = UsersData.getDBCommands(userName, "", "");
            db.update("transactions", ref part);
        }

        /// <summary>
        /// Deletes one part of a split transaction (split_json: {"docid": ...} or the bare docid)
        /// and takes it out of the parent's children_l. Returns the parent's remaining children_l,
        /// "" once the transaction is no longer split (or the part was not found).
        /// </summary>
        public static string splitTransDelete(string userName, string split_json)
        {
            string partDocid = split_json.Trim();
            if (partDocid.StartsWith("{"))
            {
                Dictionary<string, object> part = jsonSerializer.Deserialize<Dictionary<string, object>>(partDocid);
                partDocid = part != null && part.ContainsKey("docid") ? part["docid"].ToString() : "";
            }
            if (partDocid == "")
                return "";
            DataBaseCommands db = UsersData.getDBCommands(userName, "", "");
            DataRow row = getTransactionRow(db, partDocid);
            if (row == null)
                return "";
            string parentDocid = DataBase.getDataRowValue(row, "parent_docid").ToString();

            Dictionary<string, object> del = new Dictionary<string, object>();
            del.Add("docid", partDocid);
            db.delete("transactions", ref del);

            DataRow parent = parentDocid != "" ? getTransactionRow(db, parentDocid) : null;
            if (parent == null)
                return "";
            List<string> children = splitChildren(parent);
            children.Remove(partDocid);
            return setSplitChildren(db, parent, children);
        }

        static DataRow getTransactionRow(DataBaseCommands db, string docid)
        {
            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("docid", docid);
            DataTable dt = db.db.SelectWhere("transactions", where);
            return (dt != null && dt.Rows.Count > 0) ? dt.Rows[0] : null;
        }

        static List<string> splitChildren(DataRow parent)
        {
            return new List<string>(DataBase.getDataRowValue(parent, "children_l").ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }

        static string setSplitChildren(DataBaseCommands db, DataRow parent, List<string> children)
        {
            Dictionary<string, object> vals = new Dictionary<string, object>();
            vals.Add("docid", parent["docid"].ToString());
            vals.Add("children_l", string.Join(",", children));
            db.update("transactions", ref vals);
            return string.Join(",", children);
        }
    }
}
