/*
 * Represents one money account: fields and properties filled from a moneyaccounts row, plus an
 * in-memory collection of its transactions. Transactions are either added one at a time with
 * addTransaction, which also sums their amounts in delta, or read by completeMissingBalances from
 * the transactions table, ordered by dorder and then sdo. completeMissingBalances then fills gaps
 * in each transaction's running balance. It counts forward from zero when the account balance is
 * NaN and backward from that balance otherwise. getTransType decides whether the account holds
 * transactions or values, unless setTransType has fixed the answer.
 */
namespace Talremex.MoneyManager
{
    using Talremex.DataExtraction.Wrapper;
    using Talremex.Database;
    using System;
    using System.Collections.Generic;
    using System.Data;

    public class MoneyAccount : MoneyData
    {
        /// <summary>
        /// Account balance read from the row. When it is NaN, completeMissingBalances rebuilds
        /// balances forward from zero instead of backward from this value.
        /// </summary>
        public double balance;
        public double balanceStart;
        /// <summary>
        /// Running sum of the amounts passed to addTransaction. It starts at 0, and transactions
        /// loaded by completeMissingBalances do not change it. A single NaN amount makes it NaN
        /// from then on.
        /// </summary>
        public double delta;
        public bool dateFormatDefined;
        /// <summary>
        /// These defaults apply only to accounts built with the parameterless constructor. The
        /// DataRow constructor overwrites each of the following text and flag fields from the row,
        /// except balanceType.
        /// </summary>
        public string docid = "";
        public string parentID = "";
        public string active = "True";
        public string comments = "";
        public string exitDate = "";
        /// <summary>
        /// setStartBalance changes this to "start", and nothing in this class sets it back to
        /// "current".
        /// </summary>
        public string balanceType = "current";
        public string balanceDate = "";
        public string currencyCode = "";
        public string domain = "";
        public string usernames = "";
        public string accIndex = "";
        public string externalID = "";
        public string prt = "";
        public string ld = "";
        public bool NWinc = true;
        public string svgoal = "";
        /// <summary>
        /// NotDefined means getTransType derives the kind on each call; any other value stored by
        /// setTransType is returned as is.
        /// </summary>
        private TransactionsType transType = TransactionsType.NotDefined;

        /// <summary>
        /// Gives a new account an empty transaction list and an empty label, so callers can add to
        /// it and display it without null checks.
        /// </summary>
        public MoneyAccount()
        {
            this.transactions = new MoneyCollection<MoneyTransaction>();
            this.label = "";
        }

        public MoneyAccount(DataRow dr)
        {
            this.transactions = new MoneyCollection<MoneyTransaction>();
            this.docid = Convert.ToString(DataBase.getDataRowValue(dr, "docid"));
            this.parentID = Convert.ToString(DataBase.getDataRowValue(dr, "parentID"));
            this.active = Convert.ToString(DataBase.getDataRowValue(dr, "active"));
            this.label = Convert.ToString(DataBase.getDataRowValue(dr, "label"));
            this.comments = Convert.ToString(DataBase.getDataRowValue(dr, "comments"));
            this.exitDate = Convert.ToString(DataBase.getDataRowValue(dr, "exitDate"));
            WrapperNumber.TryParseDoubleInvariant(DataBase.getDataRowValue(dr, "balance").ToString(), out this.balance);
            WrapperNumber.TryParseDoubleInvariant(DataBase.getDataRowValue(dr, "balanceStart").ToString(), out this.balanceStart);
            this.balanceDate = Convert.ToString(DataBase.getDataRowValue(dr, "balanceDate"));
            this.ld = Convert.ToString(DataBase.getDataRowValue(dr, "ld"));
            this.currencyCode = Convert.ToString(DataBase.getDataRowValue(dr, "currencyCode"));
            this.domain = Convert.ToString(DataBase.getDataRowValue(dr, "domain"));
            this.usernames = Convert.ToString(DataBase.getDataRowValue(dr, "usernames"));
            this.accIndex = Convert.ToString(DataBase.getDataRowValue(dr, "accIndex"));
            this.externalID = Convert.ToString(DataBase.getDataRowValue(dr, "externalID"));
            this.prt = Convert.ToString(DataBase.getDataRowValue(dr, "prt"));
            this.accountType = Convert.ToString(DataBase.getDataRowValue(dr, "accountType"));
            this.subType = Convert.ToString(DataBase.getDataRowValue(dr, "subType"));
            this.dateFormat = Convert.ToString(DataBase.getDataRowValue(dr, "dateFormat"));
            // Only the exact text "True" sets the flag; "true", "1" or an empty value leave it
            // false.
            this.dateFormatDefined = Convert.ToString(DataBase.getDataRowValue(dr, "dateFormatDefined")) == "True";
            string a = Convert.ToString(DataBase.getDataRowValue(dr, "NWinc"));
            // An empty value counts as true, as does "True". Any other text, such as "False" or
            // "true", gives false.
            this.NWinc = (a == "") || ((a == "True") || (a == null));
            this.svgoal = Convert.ToString(DataBase.getDataRowValue(dr, "svgoal"));
        }

        /// <summary>
        /// Checks in a fixed order: the explicit setting first, then the schema data format "tra",
        /// then accountType. An "inv" account with a "tra" schema therefore counts as Transactions,
        /// and with no schema it counts as Values. The derived result is not stored, so later
        /// changes to schema or accountType take effect on the next call.
        /// </summary>
        public TransactionsType getTransType()
        {
            if (this.transType == TransactionsType.NotDefined)
            {
                if ((this.schema != null) && (this.schema.dataformat == "tra"))
                {
                    return TransactionsType.Transactions;
                }
                if (((this.accountType == "inv") || (this.accountType == "lo")) || (this.accountType == "pr"))
                {
                    return TransactionsType.Values;
                }
                return TransactionsType.Transactions;
            }
            return this.transType;
        }

        /// <summary>
        /// Loads every row of moneyaccounts; no rows give an empty list.
        /// </summary>
        public static List<MoneyAccount> loadAccounts(DataBaseCommands dbc)
        {
            List<MoneyAccount> accounts = new List<MoneyAccount>();
            Dictionary<string, object> cond = new Dictionary<string, object>();
            DataTable result = dbc.db.SelectAll("moneyaccounts", ref cond);
            if (result != null)
            {
                foreach (DataRow dr in result.Rows)
                {
                    accounts.Add(new MoneyAccount(dr));
                }
            }
            return accounts;
        }

        /// <summary>
        /// True when at least one transaction belongs to this account.
        /// </summary>
        public bool hasTransactions(DataBaseCommands dbc)
        {
            Dictionary<string, object> where = new Dictionary<string, object>();
            where["accountID"] = this.docid;
            where["limit"] = "1";
            DataTable dt = dbc.db.SelectWhere("transactions", where);
            return dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// Moves the account's row to the trash table (del_moneyaccounts). Its transactions stay;
        /// DBOptimizer removes transactions of missing accounts.
        /// </summary>
        public bool Delete(DataBaseCommands dbc)
        {
            Dictionary<string, object> where = new Dictionary<string, object>();
            where["docid"] = this.docid;
            return dbc.delete("moneyaccounts", ref where, true);
        }

        public void setTransType(TransactionsType trans_type)
        {
            this.transType = trans_type;
        }

        /// <summary>
        /// Appends the transaction and adds its amount to delta; balance and balanceStart are left
        /// untouched.
        /// </summary>
        public void addTransaction(MoneyTransaction trans)
        {
            this.delta += trans.ammount;
            this.transactions.Add(trans);
        }

        /// <summary>
        /// Stores the start balance and marks balanceType "start"; balance itself is not recomputed
        /// here.
        /// </summary>
        public void setStartBalance(double bal)
        {
            this.balanceStart = bal;
            this.balanceType = "start";
        }

        /// <summary>
        /// Returns "" when the start balance does not parse. Otherwise it returns the parsed value
        /// plus the amounts of the account's non-child transactions, as text.
        /// </summary>
        public string recalcBalanceFromStartBalance(string startBalStr, string userName)
        {
            double num = double.NaN;
            if (!WrapperNumber.TryParseDoubleInvariant(startBalStr, out num))
            {
                return "";
            }
            // Reads the user's stored rows, looked up by user name, rather than the in-memory
            // transactions list.
            DataBaseCommands dBCommands = UsersData.getDBCommands(userName, "", "");
            Dictionary<string, object> whereValues = new Dictionary<string, object>();
            whereValues["accountID"] = this.docid;
            whereValues["order"] = "dorder,sdo";
            DataTable dT = dBCommands.db.SelectWhere("transactions", whereValues);
            // Example: a start of "100" with non-child amounts 20 and -5 and one child of 7 gives
            // "115".
            double num2 = num;
            if (dT != null)
            {
                foreach (DataRow row in dT.Rows)
                {
                    MoneyTransaction item = new MoneyTransaction(row, false);
                    if (!item.isChildTransaction() && !double.IsNaN(item.ammount))
                    {
                        num2 += item.ammount;
                    }
                }
            }
            return num2.ToString();
        }

        /// <summary>
        /// Only reads the database when no transactions are loaded yet; an already filled list is
        /// used as it stands. Balances are carried from one transaction to the next, so the list
        /// must be in the order the query gives (dorder, then sdo).
        /// </summary>
        public void completeMissingBalances(string userName)
        {
            if ((this.transactions == null) || (this.transactions.objlist.Count == 0))
            {
                this.transactions = new MoneyCollection<MoneyTransaction>();
                DataBaseCommands dBCommands = UsersData.getDBCommands(userName, "", "");
                Dictionary<string, object> whereValues = new Dictionary<string, object> {
                    ["accountID"] = this.docid,
                    ["order"] = "dorder,sdo"
                };
                DataTable dT = dBCommands.db.SelectWhere("transactions", whereValues);
                if (dT != null)
                {
                    foreach (DataRow row in dT.Rows)
                    {
                        MoneyTransaction item = new MoneyTransaction(row, false);
                        // Keeps every non-manual transaction, and manual ones whose treconids is
                        // empty. Manual transactions that have treconids are left out of the list
                        // and get no balance.
                        if ((item.src != "manual") || string.IsNullOrEmpty(item.treconids))
                        {
                            this.transactions.Add(item);
                        }
                    }
                }
            }
            // With no transactions there is nothing to fill, and the list may now be a new empty
            // collection.
            if (this.transactions.objlist.Count != 0)
            {
                // This local balanceStart is a running total, not the field of the same name.
                double balanceStart = this.balance;
                if (double.IsNaN(balanceStart))
                {
                    // Forward pass from 0: amounts 30 then -10 give balances 30 and 20. Only NaN
                    // balances are filled, and an existing balance does not reset the running
                    // total.
                    balanceStart = 0.0;
                    for (int i = 0; i < this.transactions.objlist.Count; i++)
                    {
                        MoneyTransaction trans = this.transactions.objlist[i];
                        if (!trans.isChildTransaction())
                        {
                            double amountNoError = 0;
                            bool flag = !double.IsNaN(trans.ammount);
                            if (flag)
                            {
                                amountNoError = trans.ammount;
                            }
                            balanceStart += amountNoError;
                            bool flag2 = !double.IsNaN(trans.balance);
                            if (!flag2)
                            {
                                trans.balance = balanceStart;
                            }
                        }
                    }
                }
                else
                {
                    // Backward pass from the account balance, taken as the balance after the last
                    // transaction. With balance 100 and amounts 30 then -10: the last transaction
                    // gets 100, the total becomes 110, the first gets 110, and 80 remains as the
                    // balance before the first.
                    for (int i = this.transactions.objlist.Count - 1; i >= 0; i--)
                    {
                        MoneyTransaction trans = this.transactions.objlist[i];
                        // Child transactions neither take off their amount nor get a balance, as in the forward pass.
                        if (trans.isChildTransaction())
                            continue;
                        // flag is true when the stored balance is NaN or exactly 0, so a zero
                        // balance is also overwritten here, unlike in the forward pass.
                        bool flag = ((!double.IsNaN(trans.balance) && (trans.balance != 0.0)) ? 1 : 0) == 0;
                        if (flag)
                        {
                            trans.balance = balanceStart;
                        }
                        double amountNoError = 0.0;
                        bool flag2 = !double.IsNaN(trans.ammount);
                        if (flag2)
                        {
                            amountNoError = trans.ammount;
                        }
                        balanceStart -= amountNoError;
                    }
                }
            }
        }

        public string label { get; set; }

        public string accountType { get; set; }

        public string subType { get; set; }

        public string dateFormat { get; set; }

        /// <summary>
        /// Table description whose dataformat getTransType compares with "tra"; it may be null.
        /// </summary>
        public WrapperFinancialTable schema { get; set; }

        public WrapperFinancialTable loadedSchema { get; set; }

        public MoneyCollection<MoneyTransaction> transactions { get; set; }

        /// <summary>
        /// Values is derived for "inv", "lo" and "pr" accounts. NotDefined only marks that no
        /// explicit choice has been made.
        /// </summary>
        public enum TransactionsType
        {
            NotDefined,
            Transactions,
            Values
        }
    }
}
