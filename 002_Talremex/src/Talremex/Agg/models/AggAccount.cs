/*
 * Converts between the money-manager account model and an aggregation account, copying the flat
 * fields and wrapping each transaction as an AggTransaction. While building from a MoneyAccount,
 * it also splits the external ID into bank, branch, account and sub-account parts. ToMoneyAccount
 * copies back only the flat fields, not details or transactions.
 */
using Talremex.MoneyManager;

using System.Collections.Generic;
using System.Linq;

namespace Talremex.Agg.models {
    public class AggAccount {
        public string id { get; set; } = "";
        public string label { get; set; }
        public double balance { get; set; }
        public string balanceDate = "";
        public string curr { get; set; } = "";
        public string accountType { get; set; }
        public string subType { get; set; }
        public string externalID { get; set; } = "";

        public AggAccountDetails details { get; set; }

        public List<AggTransaction> transactions { get; set; } = new List<AggTransaction>();

        public AggAccount() { }

        public AggAccount(MoneyAccount macc) {
            id = macc.docid;
            label = macc.label;
            balance = macc.balance;
            balanceDate = macc.balanceDate;
            curr = macc.currencyCode;
            accountType = macc.accountType;
            subType = macc.subType;
            externalID = macc.externalID;
            // Must come after the externalID assignment above, because the parse reads that field;
            // an empty or whitespace ID leaves details null.
            details = GetAccountDetails();

            // Source transactions are appended in their original order to the list created at the
            // field declaration.
            foreach(MoneyTransaction mtx in macc.transactions.objlist) {
                transactions.Add(new AggTransaction(mtx));
            }
        }

        public MoneyAccount ToMoneyAccount() {
            MoneyAccount macc = new MoneyAccount();
            macc.docid = id;
            macc.label = label;
            macc.balance = balance;
            macc.balanceDate = balanceDate;
            macc.currencyCode = curr;
            macc.accountType = accountType;
            macc.subType = subType;
            macc.externalID = externalID;

            return macc;
        }

        /// <summary>
        /// Splits on dash, slash, backslash or space, dropping empty pieces, then reads the pieces
        /// from the end. For example, "12-345-678901-00" gives sub-account "00", account "678901",
        /// branch "345" and bank "12".
        /// </summary>
        public AggAccountDetails GetAccountDetails() {
            if(string.IsNullOrWhiteSpace(externalID)) {
                return null;
            }

            AggAccountDetails details = new AggAccountDetails();

            string[] parts = externalID.Split(new string[] { "-", "/", "\\", " " }, System.StringSplitOptions.RemoveEmptyEntries);
            List<string> partsList = parts.Reverse().ToList();

            switch (partsList.Count) {
                case 1:
                    details.accNumber = partsList[0];
                    break;
                case 2:
                    // With two pieces, a two-character last piece is read as a sub-account, so
                    // "123456/01" gives account "123456" and sub-account "01", while "345 678901"
                    // gives branch "345" and account "678901".
                    if (partsList[0].Count() == 2) {
                        details.accSubNumber = partsList[0];
                        details.accNumber = partsList[1];
                    }
                    else {
                        details.accNumber = partsList[0];
                        details.branch = partsList[1];
                    }
                    break;
                case 3:
                    details.accSubNumber = partsList[0];
                    details.accNumber = partsList[1];
                    details.branch = partsList[2];
                    break;
                case 4:
                    details.accSubNumber = partsList[0];
                    details.accNumber = partsList[1];
                    details.branch = partsList[2];
                    details.bank = partsList[3];
                    break;
                // Zero pieces, as from an ID of only separators, or more than four pieces yield
                // null rather than partial details.
                default:
                    return null;
            }

            return details;
        }
    }
}
