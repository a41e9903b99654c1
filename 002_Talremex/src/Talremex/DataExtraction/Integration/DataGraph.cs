/*
 * Builds chart data for account balances and keeps running totals in a "graphs" table of each
 * user's database. getAllAccChart reads the accounts and transactions tables. It rebuilds every
 * current account's balance history backwards from the stored balances, then replays it oldest
 * first into a cumulative total in the main currency, one point per day, month or year.
 * AddTransaction and DelTransaction add or subtract a transaction's amount in monthly and yearly
 * rows keyed by date prefix and source. They cover the transaction's account, the fixed source "p"
 * and, for months only, each category. The methods that use data get their database commands from
 * UsersData.getDBCommands by user name and share one static serializer.
 */
using Talremex.DataExtraction.Wrapper;
using Talremex.Database;
using Talremex.MoneyManager;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Talremex.DataExtraction.Integration
{
    public class DataGraph
    {
        /// <summary>
        /// One serializer instance, shared by every call, parses the incoming JSON and writes the
        /// chart result.
        /// </summary>
        static CBJSONSerializer ser = new CBJSONSerializer();

        enum GraphMode { Day, Month, Year };

        /// <summary>
        /// Expects a JSON object of string values with optional "mode" and "portfolio" keys.
        /// Returns "" when there are no transactions, when the accounts query gives null, or when a
        /// portfolio is requested but accounts have no prt column. Otherwise it returns JSON
        /// holding "total" and "x" lists of equal length.
        /// </summary>
        public static string getAllAccChart(string graph_settings_json, string userName)
        {
            int numiter = 0;
            Dictionary<string, string> graph_settings = ser.Deserialize<Dictionary<string, string>>(graph_settings_json);

            Dictionary<string, double> date2balance = new Dictionary<string, double>();
            Dictionary<string, object> res = new Dictionary<string, object>(2);
            Dictionary<string, string> accountTypes = new Dictionary<string, string>();
            Dictionary<string, string> accountCurrencyCodes = new Dictionary<string, string>();
            Dictionary<string, string> accountPortfolioIds = new Dictionary<string, string>();

            Dictionary<string, MoneyTransaction> lastTransactions = new Dictionary<string, MoneyTransaction>();
            List<MoneyTransaction> trans = new List<MoneyTransaction>();

            Dictionary<string, string> transactionToAccountMap = new Dictionary<string, string>(40);

            // Only "day" and "year" select those modes; any other value, or no "mode" key at all,
            // gives Month.
            DataGraph.GraphMode mode = graph_settings.ContainsKey("mode")
                ? (graph_settings["mode"] == "day" ? GraphMode.Day :
                   (graph_settings["mode"] == "year" ? GraphMode.Year : GraphMode.Month))
                : GraphMode.Month;

            string portfolio_id = (graph_settings.ContainsKey("portfolio") ? graph_settings["portfolio"] : "");

            bool all = portfolio_id == "all";

            // Formatted as yyyy-MM-dd so a string comparison orders it against stored balance
            // dates, as long as those use the same format.
            string today = String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", DateTime.Now);

            DataBaseCommands dbCommands = UsersData.getDBCommands(userName, "", "");

            Dictionary<string, object> getTransactionParams = new Dictionary<string, object>();
            // Newest first by dorder, ties by sdo descending. The backward balance derivation in
            // the next loop relies on this order.
            getTransactionParams.Add("order", "dorder desc,sdo desc");
            DataTable transTable = dbCommands.db.SelectWhere("transactions", getTransactionParams);

            if (transTable == null || transTable.Rows.Count == 0)
            {
                return "";
            }

            bool portfolios_enabled = transTable.Columns.Contains("prt");

            getTransactionParams.Clear();
            getTransactionParams.Add("order", "balanceDate desc");
            DataTable table = dbCommands.db.SelectWhere("moneyaccounts", getTransactionParams);
            if (table == null)
            {
                return "";
            }

            bool portfolios_enabled_acc = table.Columns.Contains("prt");

            // Filtering by portfolio needs the prt column on accounts, so without it nothing is
            // charted.
            if (portfolio_id != "" && !portfolios_enabled_acc)
            {
                return "";
            }

            // Seeds lastTransactions with one entry per account carrying its stored balance. The
            // first (newest) transaction of an account that lacks a balance is derived from this
            // entry.
            foreach (DataRow r in table.Rows)
            {
                string r_id = r["docid"].ToString();
                accountTypes[r_id] = r["accountType"].ToString();
                accountCurrencyCodes[r_id] = r["currencyCode"].ToString();

                if (portfolios_enabled_acc)
                {
                    accountPortfolioIds[r_id] = r["prt"] == null ? "" : r["prt"].ToString();
                }

                double balance = 0;
                bool parsed = WrapperNumber.TryParseDoubleInvariant(r["balance"].ToString(), out balance);

                date2balance[r_id] = balance;
                string transactionDate = r["balanceDate"].ToString();

                // Keeps the later of today and balanceDate, so the seed entry is never dated
                // before today.
                transactionDate = string.Compare(today, transactionDate) >= 0 ? today : transactionDate;
                MoneyTransaction t = new MoneyTransaction(0, "", transactionDate, transactionDate, balance, "");
                t.accountID = r_id;
                t.currencyCode = accountCurrencyCodes[r_id];
                lastTransactions[r_id] = t;
            }

            res.Add("total", new System.Collections.Generic.List<double>(transTable.Rows.Count));
            res.Add("x", new System.Collections.Generic.List<string>(transTable.Rows.Count));

            foreach (DataRow r in transTable.Rows)
            {
                string transactionAccountId = r["accountID"].ToString();
                // Only accounts typed "ca" are charted. An accountID that is not in moneyaccounts
                // throws KeyNotFoundException from the dictionary indexer.
                if (transactionAccountId.Length == 0 || accountTypes[transactionAccountId] != "ca")
                {
                    continue;
                }

                // The match is exact. With no "portfolio" setting, portfolio_id is "", so only
                // accounts whose prt is empty are kept.
                if (portfolios_enabled_acc && !all)
                {
                    if (accountPortfolioIds[transactionAccountId] != portfolio_id)
                    {
                        continue;
                    }
                }

                double currentBalance = double.NaN;
                bool parsed = WrapperNumber.TryParseDoubleInvariant(r["balance"].ToString(), out currentBalance);
                // A stored balance is used as it is; a NaN balance counts as missing and is
                // derived below.
                parsed = parsed && !double.IsNaN(currentBalance);

				if (!parsed)
				{
					if (lastTransactions.ContainsKey(transactionAccountId))
					{
						double ammount = double.NaN;
						bool ammountParsed = WrapperNumber.TryParseDoubleInvariant(r["ammount"].ToString(), out ammount);
						// An unparseable amount drops the row without touching lastTransactions,
						// so the next older row is derived from the same later entry.
						if (!ammountParsed)
						{
							continue;
						}
						// The list is newest first, so the previous entry for this account is the
						// later one; its balance minus its own amount gives the balance just after
						// this one (the account's own entry has amount 0). Example: later balance
						// 500 after an amount of 120, so 380.
						currentBalance = lastTransactions[transactionAccountId].balance - lastTransactions[transactionAccountId].ammount;
					}
				}

                MoneyTransaction t = new MoneyTransaction(r, false);

                // Rows with no dorder, no usable balance, or that are child transactions are
                // dropped. Because they never reach lastTransactions, the backward chain steps
                // over them.
                if (t.dorder == null || t.dorder.Length == 0 || double.IsNaN(currentBalance) || t.isChildTransaction())
                {
                    continue;
                }

                t.accountID = transactionAccountId;
                t.balance = currentBalance;

                trans.Add(t);
                lastTransactions[transactionAccountId] = t;
            }

            // Resets each account's previous balance to zero. The forward pass then counts an
            // account's first balance in full.
            double total = 0;
            foreach (DataRow r in table.Rows)
            {
                string currentAccount = r["docid"].ToString();
                lastTransactions[currentAccount] = new MoneyTransaction();
                lastTransactions[currentAccount].balance = 0;
            }

            string prevDate = "";
            // Walks trans oldest first. total always equals the sum, over accounts, of each
            // account's latest balance seen so far.
            for (int i = trans.Count - 1; i >= 0; i--)
            {
                MoneyTransaction t = trans[i];

                string transactionAccountId = t.accountID;

                if (transactionAccountId.Length == 0 || accountTypes[transactionAccountId] != "ca")
                {
                    continue;
                }

                string transactionDate = t.dorder;

                if (transactionDate == "")
                {
                    continue;
                }

                // Cuts the date to the bucket key, a yyyy or yyyy-MM prefix of a yyyy-MM-dd
                // dorder. Strings shorter than the prefix are kept whole.
                switch (mode)
                {
                    case GraphMode.Year: transactionDate = transactionDate.Length < 4 ? transactionDate : transactionDate.Substring(0, 4); break;
                    case GraphMode.Month: transactionDate = transactionDate.Length < 7 ? transactionDate : transactionDate.Substring(0, 7); break;
                    case GraphMode.Day: break;
                }

                // Adding the change from the account's previous entry swaps its old contribution
                // for the new one. Example: account A at 100 then 150 and account B at 50, in the
                // order A, B, A, give totals 100, 150 and 200.
                double balanceDifference = t.balance - lastTransactions[transactionAccountId].balance;
                if (double.IsNaN(balanceDifference))
                {
                    continue;
                }

                // Each difference is converted on its own, using the transaction's own
                // currencyCode.
                double balanceDifferenceInMainCurrency = CurrencyHandler.ConvertToMainCurrency(balanceDifference, t.currencyCode, dbCommands);
                total += balanceDifferenceInMainCurrency;
                // A new bucket adds a point with the total so far. Each later transaction in the
                // same bucket overwrites that point, so it ends on the bucket's last total.
                if (transactionDate != prevDate)
                {
                    ((System.Collections.Generic.List<double>)res["total"]).Add(Math.Round(total, 2));
                    ((System.Collections.Generic.List<string>)res["x"]).Add(t.dorder);
                    // numiter counts the points and indexes the last one for overwriting. x stores
                    // the full dorder, not the bucket key, so a month point is labelled with the
                    // date of its latest transaction.
                    numiter++;
                }
                else
                {
                    ((System.Collections.Generic.List<double>)res["total"])[numiter - 1] = Math.Round(total, 2);
                    ((System.Collections.Generic.List<string>)res["x"])[numiter - 1] = t.dorder;
                }

                lastTransactions[transactionAccountId] = t;

                prevDate = transactionDate;
            }
            // When transactions exist but none pass the filters, both lists are empty and the JSON
            // is still returned rather than "".
            return ser.Serialize(res);
        }

        /// <summary>
        /// For each transaction, adds its amount to four rows: monthly and yearly for its account,
        /// and monthly and yearly for source "p". It also adds to a monthly row for each category.
        /// A missing row is inserted with the amount as its total. Returns true once every
        /// transaction is processed.
        /// </summary>
        public static bool AddTransaction(List<MoneyTransaction> newTransactions, string userName)
        {
            string[] cats;
            DataTable dt;
            DataBaseCommands dbCommands = UsersData.getDBCommands(userName, "", "");

            foreach (MoneyTransaction t in newTransactions)
            {
                // transactionDate must start with a yyyy-MM prefix; Substring throws if the string
                // is shorter than 7 characters.
                string forMonth = t.transactionDate.Substring(0, 7);
                string forYear = t.transactionDate.Substring(0, 4);

                Dictionary<string, object> cond = new Dictionary<string, object>();
                Dictionary<string, object> vals = new Dictionary<string, object>();
                // vals is reused for every update and carries only the new total.
                vals.Add("total", 0);

                // Lookups wrap dt in double quotes, while inserts store the bare prefix. pd "m"
                // marks monthly rows and "y" marks yearly ones.
                cond.Add("dt", "\"" + forMonth + "\"");
                cond.Add("source", t.accas);
                cond.Add("pd", "m");
                dt = dbCommands.db.SelectWhere("graphs", cond);
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    // Only the first matching row is read. double.Parse uses the current culture,
                    // unlike the invariant parsing in getAllAccChart.
                    double v = double.Parse(dt.Rows[0]["total"].ToString());
                    vals["total"] = v + t.ammount;
                    dbCommands.update("graphs", ref vals, cond);
                }
                else
                {
                    cond["dt"] = forMonth;
                    cond.Add("total", t.ammount);
                    // cond is passed by ref to the insert, which is why it is cleared before the
                    // next lookup.
                    dbCommands.insert("graphs", ref cond);
                }
                cond.Clear();
                cond.Add("dt", "\"" + forYear + "\"");
                cond.Add("source", t.accas);
                cond.Add("pd", "y");
                dt = dbCommands.db.SelectWhere("graphs", cond);
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    double v = double.Parse(dt.Rows[0]["total"].ToString());
                    vals["total"] = v + t.ammount;
                    dbCommands.update("graphs", ref vals, cond);
                }
                else
                {
                    cond["dt"] = forYear;
                    cond.Add("total", t.ammount);
                    dbCommands.insert("graphs", ref cond);
                }

                // The same monthly and yearly pair is kept for the fixed source "p", whatever the
                // transaction's account.
                cond.Clear();
                cond.Add("dt", "\"" + forMonth + "\"");
                cond.Add("source", "p");
                cond.Add("pd", "m");
                dt = dbCommands.db.SelectWhere("graphs", cond);
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    double v = double.Parse(dt.Rows[0]["total"].ToString());
                    vals["total"] = v + t.ammount;
                    dbCommands.update("graphs", ref vals, cond);
                }
                else
                {
                    cond["dt"] = forMonth;
                    cond.Add("total", t.ammount);
                    dbCommands.insert("graphs", ref cond);
                }
                cond.Clear();
                cond.Add("dt", "\"" + forYear + "\"");
                cond.Add("source", "p");
                cond.Add("pd", "y");
                dt = dbCommands.db.SelectWhere("graphs", cond);
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    double v = double.Parse(dt.Rows[0]["total"].ToString());
                    vals["total"] = v + t.ammount;
                    dbCommands.update("graphs", ref vals, cond);
                }
                else
                {
                    cond["dt"] = forYear;
                    cond.Add("total", t.ammount);
                    dbCommands.insert("graphs", ref cond);
                }
                cond.Remove("total");

                cond["pd"] = "m";

                // categories is comma separated. Empty pieces are skipped, and a category listed
                // twice gets the amount added twice. Categories get monthly rows only.
                cats = t.categories.Split(',');
                foreach (string c in cats)
                {
                    if (c != "")
                    {
                        // An insert leaves only the new docid in cond; the lookup starts afresh.
                        cond.Clear();
                        cond["pd"] = "m";
                        cond["source"] = c;
                        cond["dt"] = "\"" + forMonth + "\"";
                        dt = dbCommands.db.SelectWhere("graphs", cond);
                        if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                        {
                            double v = double.Parse(dt.Rows[0]["total"].ToString());
                            vals["total"] = v + t.ammount;
                            dbCommands.update("graphs", ref vals, cond);
                        }
                        else
                        {
                            cond["dt"] = forMonth;
                            cond.Add("total", t.ammount);
                            dbCommands.insert("graphs", ref cond);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Deserializes one transaction from JSON and subtracts its amount from the same rows
        /// AddTransaction adds to. Rows that do not exist are not created, so removing an amount
        /// that was never added changes nothing. Returns true.
        /// </summary>
        public static bool DelTransaction(string del_trans_s, string userName)
        {
            MoneyTransaction t = ser.Deserialize<MoneyTransaction>(del_trans_s);

            // Needs a transactionDate of at least 7 characters, as in AddTransaction.
            string forMonth = t.transactionDate.Substring(0, 7);
            string forYear = t.transactionDate.Substring(0, 4);

            DataTable dt;
            DataBaseCommands dbCommands = UsersData.getDBCommands(userName, "", "");

            Dictionary<string, object> cond = new Dictionary<string, object>();
            Dictionary<string, object> vals = new Dictionary<string, object>();
            vals.Add("total", 0);

            cond.Add("dt", "\"" + forMonth + "\"");
            cond.Add("source", t.accas);
            cond.Add("pd", "m");
            dt = dbCommands.db.SelectWhere("graphs", cond);
            if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
            {
                double v = double.Parse(dt.Rows[0]["total"].ToString());
                vals["total"] = v - t.ammount;
                dbCommands.update("graphs", ref vals, cond);
            }

            cond.Clear();
            cond.Add("dt", "\"" + forYear + "\"");
            cond.Add("source", t.accas);
            cond.Add("pd", "y");
            dt = dbCommands.db.SelectWhere("graphs", cond);
            if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
            {
                double v = double.Parse(dt.Rows[0]["total"].ToString());
                vals["total"] = v - t.ammount;
                dbCommands.update("graphs", ref vals, cond);
            }

            cond.Clear();
            cond.Add("dt", "\"" + forMonth + "\"");
            cond.Add("source", "p");
            cond.Add("pd", "m");
            dt = dbCommands.db.SelectWhere("graphs", cond);
            if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
            {
                double v = double.Parse(dt.Rows[0]["total"].ToString());
                vals["total"] = v - t.ammount;
                dbCommands.update("graphs", ref vals, cond);
            }

            cond.Clear();
            cond.Add("dt", "\"" + forYear + "\"");
            cond.Add("source", "p");
            cond.Add("pd", "y");
            dt = dbCommands.db.SelectWhere("graphs", cond);
            if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
            {
                double v = double.Parse(dt.Rows[0]["total"].ToString());
                vals["total"] = v - t.ammount;
                dbCommands.update("graphs", ref vals, cond);
            }

            // cond still holds dt, source and pd from the last yearly lookup. Overwriting pd,
            // source and dt lets it serve the category lookups, since no insert here replaces its
            // contents.
            cond.Remove("total");
            cond["pd"] = "m";
            string[] cats = t.categories.Split(',');
            foreach (string c in cats)
            {
                if (c != "")
                {
                    cond["source"] = c;
                    // Category rows are matched on the month only, mirroring AddTransaction.
                    cond["dt"] = "\"" + forMonth + "\"";
                    dt = dbCommands.db.SelectWhere("graphs", cond);
                    if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                    {
                        double v = double.Parse(dt.Rows[0]["total"].ToString());
                        vals["total"] = v - t.ammount;
                        dbCommands.update("graphs", ref vals, cond);
                    }
                }
            }
            return true;
        }

        public static bool DelAccTransaction(string acc_id, string userName)
        {
            DataTable dt;
            DataBaseCommands dbCommands = UsersData.getDBCommands(userName, "", "");

            Dictionary<string, object> cond = new Dictionary<string, object>();
            cond.Add("accountID", acc_id);

            dt = dbCommands.db.SelectWhere("transactions", cond);
            int num = 0;
            if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
            {
                foreach (DataRow r in dt.Rows)
                {
                    num++;
                }
            }
            return true;
        }

        public static bool ChangeTransaction(Dictionary<string,object> new_trans, Dictionary<string, object> old_trans, string userName) 
        {
            return true;
        }
    }
}
