using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Talremex.DataExtraction.Integration;
using Talremex.DataExtraction.Wrapper;
using Talremex.GUI;
using Talremex.MoneyManager;

namespace Talremex.DataExtraction
{
    /// <summary>
    /// What a file import found: the accounts with their transactions (QIF, OFX, multi-account
    /// sheets), or the raw spreadsheet rows keyed by column index ("0", "1", ...) for the table
    /// finder. dateFormat is the day/month/year order read from the file ("ddmmyy", "mmddyy",
    /// "yyyymmdd"...), used for dates the reader could not settle.
    /// </summary>
    public class ImportObject
    {
        public List<MoneyAccount> Accounts { get; set; }
        public List<Dictionary<string, string>> rawRows;
        public int colnum;
        public string dateFormat = "";

        private static readonly Regex sortableDate = new Regex(@"^\d{4}-\d{2}-\d{2}$");

        public ImportObject()
        {
            Accounts = new List<MoneyAccount>();
        }

        /// <summary>
        /// True when the file gave accounts that can be imported directly.
        /// </summary>
        public bool isValid()
        {
            return Accounts != null && Accounts.Count > 0;
        }

        /// <summary>
        /// A JSON summary for the page: numAccounts (accounts found), newAccounts (those not yet
        /// tied to a stored account), newTrans (transactions found), dateFormat, and per account
        /// its label, type, currency, balance, balance date and transaction count. Returns "" when
        /// no account holds a transaction.
        /// </summary>
        public string getImpotInfoJSON()
        {
            if (!isValid())
                return "";
            int newAccounts = 0;
            int newTrans = 0;
            List<Dictionary<string, object>> accounts = new List<Dictionary<string, object>>(Accounts.Count);
            foreach (MoneyAccount account in Accounts)
            {
                int count = account.transactions == null ? 0 : account.transactions.objlist.Count;
                newTrans += count;
                if (string.IsNullOrEmpty(account.docid))
                    newAccounts++;
                Dictionary<string, object> info = new Dictionary<string, object>();
                info["label"] = account.label;
                info["accountType"] = account.accountType;
                info["subType"] = account.subType;
                info["currencyCode"] = account.currencyCode;
                info["balance"] = double.IsNaN(account.balance) ? "" : account.balance.ToString(WrapperNumber.nfi);
                info["balanceDate"] = account.balanceDate;
                info["transactions"] = count;
                accounts.Add(info);
            }
            if (newTrans == 0)
                return "";
            Dictionary<string, object> json = new Dictionary<string, object>();
            json["numAccounts"] = Accounts.Count;
            json["newAccounts"] = newAccounts;
            json["newTrans"] = newTrans;
            json["dateFormat"] = dateFormat;
            json["accounts"] = accounts;
            return CBJSONSerializer.instance.Serialize(json);
        }

        /// <summary>
        /// Imports after the user chose where each account goes. argument is a JSON array of
        /// stored account ids in the order of Accounts (the order getImpotInfoJSON lists them);
        /// an empty or missing entry stores the account as a new one.
        /// </summary>
        public int DoImport(string argument, string encemail, GUIManager.ProgressReport progress)
        {
            List<string> accountIds = null;
            if (!string.IsNullOrEmpty(argument))
            {
                accountIds = CBJSONSerializer.instance.Deserialize<List<string>>(argument);
            }
            for (int i = 0; i < Accounts.Count; i++)
            {
                if (accountIds != null && i < accountIds.Count && !string.IsNullOrEmpty(accountIds[i]))
                    Accounts[i].docid = accountIds[i];
            }
            return DoImport(encemail, false, progress);
        }

        /// <summary>
        /// Stores every account (an existing docid is checked, an unknown one creates the account)
        /// and integrates its transactions. repetitiveAccount tells the integrator that the same
        /// account was already imported from another table. Returns the number of new
        /// transactions.
        /// </summary>
        public int DoImport(string encemail, bool repetitiveAccount, GUIManager.ProgressReport progress)
        {
            int newTrans = 0;
            if (progress != null)
                progress.splitProgressToParts(Accounts.Count);
            foreach (MoneyAccount account in Accounts)
            {
                GUIManager.ProgressReport part = progress == null ? null : progress.getNextPart();
                if (string.IsNullOrEmpty(account.dateFormat))
                    account.dateFormat = dateFormat;
                if (account.transactions != null)
                {
                    foreach (MoneyTransaction trans in account.transactions.objlist)
                        setSortableDates(trans);
                }
                account.docid = DataIntegrator.VerifyOrCreateAccount(account, null, encemail, true);
                if (string.IsNullOrEmpty(account.docid))
                {
                    GUICommandHandler.getInstance().clickLog("import: account not stored " + account.label);
                    continue;
                }
                newTrans += DataIntegrator.integrateData(account, encemail, repetitiveAccount);
                if (part != null)
                    part.setFinished();
            }
            return newTrans;
        }

        /// <summary>
        /// Dates the reader left as written in the file are read again with dateFormat and stored
        /// as "yyyy-MM-dd"; dates already in that form and dates that still do not read are left
        /// as they are.
        /// </summary>
        private void setSortableDates(MoneyTransaction trans)
        {
            if (trans.transactionDate == "" || sortableDate.IsMatch(trans.transactionDate))
                return;
            string raw = trans.transactionDate;
            WrapperDate wdate = new WrapperDate(raw);
            if (wdate.isDate && !string.IsNullOrEmpty(dateFormat))
                wdate.format = dateFormat;
            if (!wdate.isDate)
                return;
            string date = WrapperDate.toStringSortableDate(wdate.date);
            trans.transactionDate = date;
            if (trans.bookingDate == raw || trans.bookingDate == "")
                trans.bookingDate = date;
            if (trans.dorder == raw || trans.dorder == "")
                trans.dorder = date;
        }
    }
}
