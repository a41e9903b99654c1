/*
 * Assigns labels to money transactions: categories, account-type codes in accas, account links in
 * accasID, secondary labels and flags. labelTransactionsBasedOnExistingLabels matches each new
 * transaction against stored transactions that have the same comparable description and adopts the
 * majority label. It returns the descriptions it could not label.
 * labelUnlabeledTransactionsWithImportedLabels can narrow that list by turning label names carried
 * in categories into stored label ids. labelDataML then sends the list to a server command and
 * writes the reply back into stored transactions. Credit-card payments are linked through
 * labelCCPayment, which several methods call; the only shared state is the static serializer and
 * the two title lists.
 */
using Talremex.MoneyManager;
using Talremex.Database;
using Talremex.DataExtraction.Wrapper;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Talremex.DataExtraction.Integration
{
    [ObfuscationAttribute(Exclude = false, ApplyToMembers = true)]
    public partial class AutoLabeler
    {
        /// <summary>
        /// Shared by the static methods to parse the flags JSON stored on transactions and the
        /// transaction JSON strings passed in by getSimilarTransNum and labelExistingData.
        /// </summary>
        static CBJSONSerializer jsonSerializer = new CBJSONSerializer();

        /// <summary>
        /// If the raw description of an expense contains any of these substrings and its categories
        /// do not start with a digit, the expense is reclassified as "cc" and passed to
        /// labelCCPayment.
        /// </summary>
        static string[] predefinedCC = new string[] { "ישראכרט", "כ.א.ל", "כא\"ל", "לאומי ויזה", "דיינרס" };
        /// <summary>
        /// The same kind of substring test, tried only when no predefinedCC title matched; a hit
        /// sets accas to "lo" and adds the recur flag.
        /// </summary>
        static string[] predefinedLOAN = new string[] { "משכנת", "הלוואה" };

        // optimized for no internet. look in the label data directly, for a previous transaction, with the same description (or various methods of approximation).
        // returns the descriptions of the transactions supplied to this function (newTransactions) which have not been labeled,
        //  to send them to the Machine Learning algorithm for labeling
        public static List<string> labelTransactionsBasedOnExistingLabels(MoneyAccount moneyAccount, List<MoneyTransaction> newTransactions, string userName)
        {
            // Reset for each transaction but not between the two matching passes, so the second
            // pass's counts and thresholds include the rows already accepted in the first.
            int found;
            // Counts the accepted rows that carry a non-empty accasID; it sets the 80% threshold
            // for the investment branch.
            int foundWLabels;
            List<string> missingLabelsDesc = new List<string>();
            Dictionary<string, string> missingDescMisList = new Dictionary<string, string>();
            // Deduplicates the digit-stripped descriptions of expenses left without a category; it
            // becomes the returned list.
            HashSet<string> missingLabelsSet = new HashSet<string>();
            var db = UsersData.getDBCommands(userName, "", "");

            DataTable data;

            Dictionary<string, object> where = new Dictionary<string, object>();

            // load autocat labels
            Dictionary<string, object> justSelectAllLabels = new Dictionary<string, object>();
            // All labels are loaded once, keyed by docid, so that the autocat check on matched
            // expense and income rows does not query per row; a duplicate docid would make Add
            // throw.
            DataTable labelData = db.db.SelectAll("moneylabels", ref justSelectAllLabels);
            Dictionary<string, MoneyLabel> labelDatDic = new Dictionary<string, MoneyLabel>();

            if (labelData != null && labelData.Rows.Count > 0)
            {
                foreach (DataRow drlabel in labelData.Rows)
                {
                    MoneyLabel ntl = new MoneyLabel(drlabel);
                    labelDatDic.Add(ntl.docid, ntl);
                }
            }

            // Only the "cc" and "ca" account types switch on special rules: cash withdrawals on
            // credit accounts and cheque matching on cheque accounts.
            bool isCreditAccount = moneyAccount?.accountType == "cc";  // as oppose to chq account
            bool isChqAccount = moneyAccount?.accountType == "ca";
            bool hasExistingTrans = false;
            foreach (MoneyTransaction trans in newTransactions)
            {
                // For accounts whose transaction type is not Transactions, a transaction that
                // already links to another account through accasID is left as it is.
                if (moneyAccount.getTransType() != MoneyAccount.TransactionsType.Transactions && trans.accasID.Length > 0)
                    continue;

                // Runs at the first transaction that reaches this point. If the account query
                // gives nothing, or exactly one account that has no transactions, every raw
                // description is returned unfiltered and no transaction is labelled.
                if (!hasExistingTrans)
                {
                    data = db.db.SelectWhere("moneyaccounts", where);
                    if (data == null || data.Rows == null
                        || (data.Rows.Count == 1 && !new MoneyAccount(data.Rows[0]).hasTransactions(db)))  // fisrt upload means we need to read all transactions and approach ML for all labels
                        return newTransactions.Select((t) => { return t.description; }).ToList();
                    hasExistingTrans = true;
                }

                const string _APP_QUOTE = "\"";
                const string DoubleQuote = "\"\"";
                // Double quotes are doubled and then every quote becomes a space, so quotes end up
                // as spaces along with hyphens, commas and apostrophes. Example: A-B,"C" becomes
                // "A B   C" after the final Trim.
                string description = Regex.Replace(trans.description, _APP_QUOTE, DoubleQuote).Replace("-", " ").Replace(",", " ").Replace("'", " ").Replace("\"", " ").Trim();
                // The description is capped at 20 characters and trimmed again so that a cut made
                // just after a space leaves no trailing blank.
                if (description.Length > 20)
                    description = description.Substring(0, 20).Trim();

                // A transaction with neither description nor comments has nothing to match on, so
                // it is neither labelled nor reported as missing.
                if (description.Length == 0 && trans.comments.Trim().Length == 0)
                    continue;

                // Cash withdrawals on a credit account get accas "dont" and bypass matching. Since
                // accas is not "e", they never reach the missing-label list.
                if (isCreditAccount && description.Contains("משיכת מזומנים"))
                {
                    trans.accas = "dont";
                    continue;
                }

                bool isCheckPayment = false;
                if (isChqAccount)
                {
                    // Whole words of the lowercased description are compared, so a cheque word
                    // inside a longer word does not count. A cheque payment later only matches
                    // stored rows with the same amount text.
                    string[] splitdesc = description.ToLower().Split(' ');
                    isCheckPayment = splitdesc.Contains("שיק") || splitdesc.Contains("צ’ק") || splitdesc.Contains("check") || splitdesc.Contains("cheque") || splitdesc.Contains("paycheck");
                }
                // These accumulate the day of month of matched rows flagged cntnextmonth, so their
                // average day can be compared with this transaction's day once a label is chosen.
                bool countInLastDayOfMonth = false;
                double totalContDayOfMonth = 0;
                int countContDayOfMonth = 0;

                Dictionary<string, object> tempFilters = new Dictionary<string, object>();

                // The quoted value with a trailing asterisk widens the database match. The rows
                // are then narrowed in code by exact comparison of comparable descriptions.
                string qDescription = "\"" + description + "*\"";  // find similar label name in the database
                if (description.Length > 0)
                {
                    tempFilters.Add("description", qDescription);
                }
                else if (trans.comments.Length > 0)
                {
                    // When the description is empty, the normalised comments (not capped at 20
                    // characters) become the filter and also the text reported as missing.
                    description = Regex.Replace(trans.comments, _APP_QUOTE, DoubleQuote).Replace("-", " ").Replace(",", " ").Replace("'", " ").Replace("\"", " ").Trim();
                    tempFilters.Add("comments", "\"" + description + "*\"");
                }

                // Newest rows first: each list in matchedTrans keeps this order, so the
                // FirstOrDefault that supplies the flags for the winning combination takes its
                // newest row.
                tempFilters.Add("order", "dorder desc,sdo desc, docid desc");

                data = db.db.SelectWhere("transactions", tempFilters);
                if (data != null && data.Rows != null && data.Rows.Count > 0)
                {
                    string lastMatchedTrandsLabel = null, lastMatchedTrandsAccAsId = null, lastMatchedTrandsSecLbl = null, lastMatchedTrandsAccas = null;
                    Dictionary<string, int> accasCount = new Dictionary<string, int>();
                    Dictionary<string, int> labelCount = new Dictionary<string, int>();
                    Dictionary<string, int> captitalCount = new Dictionary<string, int>();
                    Dictionary<string, int> investCount = new Dictionary<string, int>();
                    Dictionary<string, int> referNameCount = new Dictionary<string, int>();
                    Dictionary<string, List<DataRow>> matchedTrans = new Dictionary<string, List<DataRow>>();

                    found = 0;
                    foundWLabels = 0;
                    // The seclbl column may be absent from the result; then every row counts as
                    // having no secondary label.
                    bool dataHasSecLbl = data.Columns.Contains("seclbl");
                    var transDescription = trans.getComparableDescription(false);
                    var comments = "";
                    // Pass 0 requires the comparable comments to be equal as well. Pass 1 compares
                    // descriptions only and is reached only when pass 0 assigned nothing.
                    for (int i = 0; i <= 1; i++)
                    {
                        if (i == 0)
                            comments = trans.getComparableComments(true);
                        else comments = "";
                        foreach (DataRow dr in data.Rows)
                        {

                            // Rows with a parent_docid are skipped, so only top-level transactions
                            // vote.
                            if (dr.Table.Columns.Contains("parent_docid") && dr["parent_docid"] != null && dr["parent_docid"].ToString() != "") continue;

                            MoneyTransaction ntl = new MoneyTransaction(dr, true);
                            string transCompDescription = ntl.getComparableDescription(false);
                            string transComments = i == 0 ? ntl.getComparableComments(true) : "";
                            if (transCompDescription != transDescription)
                                continue;
                            if (comments != transComments)
                                continue;
                            // Amounts are compared as text, so a cheque matches only a stored row
                            // whose amount prints identically.
                            if (isCheckPayment && dr["ammount"] != null && dr["ammount"].ToString() != trans.ammount.ToString())
                                continue;

                            string accas = dr["accas"] == null ? "" : dr["accas"].ToString();
                            // Rows of type "sp" are excluded from voting.
                            if (accas == "sp") // dont use specil type labels
                                continue;
                            lastMatchedTrandsLabel = dr["categories"] == null ? "" : dr["categories"].ToString();
                            // An expense or income row votes only if it has a category. If
                            // categories holds one id, for example "12,", TrimEnd gives "12" and a
                            // label whose autocat is false stops the vote; with several ids the
                            // trimmed text is not a key and the row is kept.
                            if (accas == "e" || accas == "i")
                            {
                                if (lastMatchedTrandsLabel.Length == 0) continue; // if first labelm then annother similar labels must have the label

                                string justFirstLabelId = lastMatchedTrandsLabel.TrimEnd(',');
                                if (labelDatDic.ContainsKey(justFirstLabelId) && !labelDatDic[justFirstLabelId].autocat) continue;
                            }

                            lastMatchedTrandsAccAsId = dr["accasID"] == null ? "" : dr["accasID"].ToString();
                            lastMatchedTrandsSecLbl = dataHasSecLbl && dr["seclbl"] != null ? dr["seclbl"].ToString().Trim() : "";
                            // The accas, categories and accasID of a row joined with hyphens, for
                            // example "e-12,-". It is checked later to confirm that the winning
                            // values occurred together in at least one row.
                            var comaredLabel = accas + "-" + lastMatchedTrandsLabel + "-" + lastMatchedTrandsAccAsId;
                            if (!matchedTrans.ContainsKey(comaredLabel))
                                matchedTrans[comaredLabel] = new List<DataRow>();
                            matchedTrans[comaredLabel].Add(dr);
                            // Every row accepted so far counts toward found, whether or not it has
                            // a label.
                            ++found;
                            if (accas.Length > 0)
                            {
                                if (!accasCount.ContainsKey(accas))
                                    accasCount[accas] = 0;
                                ++accasCount[accas];
                            }

                            if (lastMatchedTrandsAccAsId.Length > 0)
                            {
                                if (!investCount.ContainsKey(lastMatchedTrandsAccAsId))
                                    investCount[lastMatchedTrandsAccAsId] = 0;
                                ++investCount[lastMatchedTrandsAccAsId];
                                ++foundWLabels;
                            }

                            if (lastMatchedTrandsLabel.Length > 0)
                            {
                                if (!labelCount.ContainsKey(lastMatchedTrandsLabel))
                                    labelCount[lastMatchedTrandsLabel] = 0;
                                ++labelCount[lastMatchedTrandsLabel];
                            }

                            if (lastMatchedTrandsSecLbl.Length > 0)
                            {
                                if (!captitalCount.ContainsKey(lastMatchedTrandsSecLbl))
                                    captitalCount[lastMatchedTrandsSecLbl] = 0;
                                if (lastMatchedTrandsSecLbl.Length > 0)
                                    ++captitalCount[lastMatchedTrandsSecLbl];
                            }

                            // A substring test on the raw flags text; only such rows feed the
                            // day-of-month average.
                            if (dr["flags"] != null && dr["flags"].ToString().Contains("cntnextmonth"))
                            {
                                countInLastDayOfMonth = true;
                                int transLastDayInMonth = 0;
                                // Characters 8 and 9 of transactionDate (yyyy-MM-dd) are read as
                                // the day of month. A date shorter than 10 characters makes
                                // Substring throw; TryParse does not catch that.
                                if (int.TryParse(dr["transactionDate"].ToString().Substring(8, 2), out transLastDayInMonth))
                                {
                                    ++countContDayOfMonth;
                                    totalContDayOfMonth += transLastDayInMonth;
                                }
                            }
                        }
                        // The per-row values are cleared so that each field below is set only when
                        // its own count passes its threshold; otherwise it stays empty.
                        lastMatchedTrandsLabel = "";
                        lastMatchedTrandsSecLbl = "";
                        lastMatchedTrandsAccas = "";
                        lastMatchedTrandsAccAsId = "";
                        comments = "";

                        // A category or secondary label must appear in at least half of the
                        // accepted rows, rounded down, with a minimum of 1. Example: found 5 gives
                        // 2; found 1 gives 0, raised to 1.
                        const double PER_ERR = 0.5;
                        int mostSimilarLabelCount = (int)(PER_ERR * found);
                        if (mostSimilarLabelCount <= 0)
                            mostSimilarLabelCount = 1;
                        bool foundLabel = false;
                        if (accasCount.Count > 0)
                        {
                            // Aggregate keeps the left entry only when its count is strictly
                            // larger, so on a tie the later-enumerated entry wins.
                            lastMatchedTrandsAccas = accasCount.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                            if (lastMatchedTrandsAccas == "i" || lastMatchedTrandsAccas == "e")
                            {
                                if (labelCount.Count > 0 && labelCount.Values.Max() >= mostSimilarLabelCount)
                                    lastMatchedTrandsLabel = labelCount.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                            }
                            else // is invest label
                            {
                                // An account link must appear in at least 80% of the rows that
                                // have one, rounded down, with a minimum of 1. Example:
                                // foundWLabels 4 gives 3.2, so 3 rows are needed.
                                const double PrcOfAccasUnlabeled = 0.8;
                                int mostSimilarInvestCountCount = (int)(PrcOfAccasUnlabeled * foundWLabels);
                                if (mostSimilarInvestCountCount <= 0)
                                    mostSimilarInvestCountCount = 1;
                                if (investCount.Count > 0 && investCount.Values.Max() >= mostSimilarInvestCountCount)
                                    lastMatchedTrandsAccAsId = investCount.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                            }
                            if (captitalCount.Count > 0 && captitalCount.Values.Max() >= mostSimilarLabelCount)
                                lastMatchedTrandsSecLbl = captitalCount.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                            if (referNameCount.Count > 0 && referNameCount.Values.Max() >= mostSimilarLabelCount)
                                comments = referNameCount.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;

                            // If the chosen values never appeared together in one row, or a
                            // threshold was missed so that a field stayed empty, the key is not
                            // found, nothing is assigned and the next pass is tried.
                            string compareLabel = lastMatchedTrandsAccas + "-" + lastMatchedTrandsLabel + "-" + lastMatchedTrandsAccAsId;
                            if (matchedTrans.ContainsKey(compareLabel))
                            {
                                var drRow = matchedTrans[compareLabel].FirstOrDefault();
                                if (drRow != null)
                                {
                                    foundLabel = true;
                                    trans.categories = lastMatchedTrandsLabel;
                                    // For expense, income or unknown types, accas is recomputed
                                    // from the sign of the amount: zero or positive gives "i",
                                    // negative gives "e".
                                    if (lastMatchedTrandsAccas == "e" || lastMatchedTrandsAccas == "i" || lastMatchedTrandsAccas.Length == 0)
                                        trans.accas = trans.ammount >= 0d ? "i" : "e";
                                    else trans.accas = lastMatchedTrandsAccas;
                                    if (lastMatchedTrandsAccAsId != null && lastMatchedTrandsAccAsId.ToString() != "")
                                        trans.accasID = lastMatchedTrandsAccAsId.ToString();
                                    if (lastMatchedTrandsSecLbl != null && lastMatchedTrandsSecLbl.ToString() != "")
                                        trans.seclbl = lastMatchedTrandsSecLbl.ToString();

                                    // For investment, loan and "pr" types, the recur flag is
                                    // copied from the newest matching row's flags JSON.
                                    if (trans.accas == "inv" || trans.accas == "lo" || trans.accas == "pr")
                                    {
                                        Dictionary<string, string> flagsDic = new Dictionary<string, string>();
                                        if (drRow.Table.Columns.Contains("flags") && drRow["flags"] != null && drRow["flags"].ToString() != "")
                                        {
                                            flagsDic = jsonSerializer.Deserialize<Dictionary<string, string>>(drRow["flags"].ToString());
                                            if (flagsDic.ContainsKey("recur")) trans.addFlag("recur", "");
                                        }
                                    }
                                    // The average day of the flagged matches is compared with this
                                    // transaction's day. Example: matches on days 28 and 30
                                    // average 29, so a transaction on day 25 (4 apart) gets
                                    // cntnextmonth.
                                    if (countInLastDayOfMonth && countContDayOfMonth > 0)
                                    {
                                        int transDayInMonth = 0;
                                        if (int.TryParse(trans.transactionDate.Substring(8, 2), out transDayInMonth))
                                        {
                                            totalContDayOfMonth = totalContDayOfMonth / countContDayOfMonth;
                                            if (Math.Abs(transDayInMonth - totalContDayOfMonth) <= 8) // difference of up to 8 days...
                                                trans.addFlag("cntnextmonth", ""); // so it is considered at the end of most recent months...
                                        }
                                    }
                                }
                            }
                        }
                        if (foundLabel)
                            break;
                    }
                    // A transaction labelled as a credit-card payment is linked to the matching
                    // card account right away.
                    if (trans.accas == "cc")  // is labeled as credit card payment
                    {
                        labelCCPayment(trans, userName);
                    }
                }

                // Expenses whose categories do not start with a digit id are tested against the
                // predefined titles, using the raw, not the normalised, description.
                if (trans.accas == "e")
                {
                    if (string.IsNullOrWhiteSpace(trans.categories) || !char.IsDigit(trans.categories[0]))
                    {
                        bool foundGoodLabel = false;
                        foreach (string title in predefinedCC)
                        {
                            if (trans.description.Contains(title))
                            {
                                trans.accas = "cc";
                                labelCCPayment(trans, userName);
                                foundGoodLabel = true;
                                break;
                            }
                        }
                        if (!foundGoodLabel)
                        {
                            foreach (string title in predefinedLOAN)
                            {
                                if (trans.description.Contains(title))
                                {
                                    trans.accas = "lo";
                                    trans.addFlag("recur", "");
                                    break;
                                }
                            }
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(trans.categories) && trans.accas == "e")
                {
                    // Digits and hyphens are removed so that descriptions differing only in
                    // numbers collapse into one entry. Example: "SHOP 123" and "SHOP 45" both
                    // become "SHOP".
                    string descForNoLabel = Regex.Replace(description, @"[\d-]", string.Empty).Trim(); // get desc without digits.
                    if (descForNoLabel != "" && !missingLabelsSet.Contains(descForNoLabel))
                    {
                        missingLabelsSet.Add(descForNoLabel);
                    }
                }
            }

            // The returned order is whatever order the HashSet enumerates in.
            missingLabelsDesc = missingLabelsSet.ToList();
            
            return missingLabelsDesc;
        }

        /// <summary>
        /// Handles transactions whose categories hold a label name rather than an id: more than 2
        /// characters, not starting with a digit or "[". Each name is resolved to a label of the
        /// account's prt, created and saved if needed, and categories becomes that docid plus a
        /// comma. The description of a transaction whose label was created is dropped from the
        /// missing list, which is returned.
        /// </summary>
        public static List<string> labelUnlabeledTransactionsWithImportedLabels(MoneyAccount moneyAccount, List<MoneyTransaction> newTransactions, List<string> missingLabelsDesc, string userName)
        {
            var dbc = UsersData.getDBCommands(userName, "", "");
            var labels = MoneyLabel.LoadMoneyLabelsByLabels(dbc);
            Dictionary<string, string> missingDic = null;
            newTransactions.ForEach(tr =>
            {
                if (tr.categories?.Length > 2 && !char.IsDigit(tr.categories[0]) && !tr.categories.StartsWith("["))
                {
                    // then this transaction has a label description. find a MoneyLabel with that description, create a new MoneyLabel if still not found.
                    MoneyLabel lb = null;
                    var categname = tr.categories;
                    if (labels.ContainsKey(categname))
                    {
                        // labels maps a name to several labels; only one with the same prt as the
                        // account is reused.
                        lb = labels[categname]?.Where((l) => { return l.prt == moneyAccount.prt; })?.FirstOrDefault();
                    }
                    if (lb == null)
                    {
                        lb = new MoneyLabel(categname, 0);
                        lb.prt = moneyAccount.prt;
                        // A label is reused for later transactions with the same name only if Save
                        // gave it a docid; otherwise the name goes into the comments and
                        // categories is cleared.
                        lb.Save(dbc);
                        if (!string.IsNullOrEmpty(lb.docid))
                        {
                            if (!labels.ContainsKey(categname))
                                labels[categname] = new List<MoneyLabel>();
                            labels[categname].Add(lb);

                            if (missingDic == null)
                                missingDic = missingLabelsDesc.ToDictionary((m) => { return m; });

                            // The key is the raw description with digits and hyphens removed.
                            var description = Regex.Replace(tr.description, @"[\d-]", string.Empty).Trim();  // removed transaction description is removed from missing
                            if (missingDic.ContainsKey(description))
                            {
                                missingDic.Remove(description);
                            }
                        }
                        else
                        {
                            lb = null;
                            tr.comments = tr.comments + " " + categname; // just put the label in comment field
                        }
                    }
                    if (lb != null)
                        tr.categories = lb.docid + ",";
                    else tr.categories = "";
                }
            });

            // Only rebuilt when some entry may have been removed; the order then follows the
            // dictionary.
            if (missingDic != null)
            {
                missingLabelsDesc = missingDic.Select((kv) => { return kv.Key; }).ToList();
            }
            return missingLabelsDesc;
        }

        /// <summary>
        /// Sends the missing descriptions as a JSON array with the getTagLabels command. The
        /// callback reads the reply as a map from description to either an account-type code or a
        /// label name. It then sets categories and accas on stored transactions with that
        /// description. Finally it always runs the CCPayments command and clears
        /// getTagLabelsWaiting, even after a timeout or unreadable reply.
        /// </summary>
        public static async Task labelDataML(MoneyAccount moneyAccount, List<MoneyTransaction> newTransactions, List<string> missingLabelsDesc, string userName)
        {
            // Nothing is sent for an empty list, so the CCPayments command and the waiting flag in
            // the callback are not touched then.
            if (missingLabelsDesc.Count > 0)
            {
                var cmd = "getTagLabels";
                var arg = new CBJSONSerializer().Serialize(missingLabelsDesc);
                await GUI.GUICommandHandler.getInstance()?.server.sendCommandAsync(cmd, arg, (Command, Argument, response, resp_num) =>
                {
                    string err = "";
                    Dictionary<string, string> jsonDic = null;
                    var filtersD = new Dictionary<string, object>();
                    // A "timeout" or empty response skips all updates, but the two calls at the
                    // end of the callback still run.
                    if (response != "timeout" && response.Length > 0)
                    {
                        try
                        {
                            // A reply that fails to deserialize leaves jsonDic null, which skips
                            // the updates.
                            jsonDic = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(response);
                        }
                        catch { }

                        if (jsonDic != null)
                        {
                            var db = UsersData.getDBCommands(userName, "", "");

                            var justSelectAll = new Dictionary<string, object>();
                            DataTable lablesRows = db.db.SelectAll("moneylabels", ref justSelectAll);
                            // count drives the colour rotation for new labels. Example: with 13
                            // labels stored, the next new one takes colors[13 % 11], the third
                            // colour, and count then becomes 14.
                            var count = lablesRows != null ? lablesRows.Rows.Count : 0;
                            bool newLabels = false;
                            bool refreshData = false;
                            // default colors
                            var colors = new string[] {
                    "#FBB735",
                    "#E98931",
                    "#EB403B",
                    "#B32E37",
                    "#6C2A6A",
                    "#5C4399",
                    "#274389",
                    "#1F5EA8",
                    "#227FB0",
                    "#2AB0C5",
                    "#39C0B3"
                     };

                            foreach (var label in jsonDic)
                            {

                                var valueString = label.Value;

                                var labelid = "";
                                var setCA = "";
                                switch (valueString)
                                {
                                    // A "chk" value causes no update for that description.
                                    case "chk":
                                        continue;
                                    case "ca":
                                    case "cc":
                                    case "inv":
                                    case "pr":
                                    case "lo":
                                    case "e":
                                    case "i":
                                        setCA = valueString;
                                        break;
                                    default:
                                        {
                                            // Any other value is a label name: an existing label
                                            // with that name is reused, otherwise one is inserted
                                            // with the next palette colour and black text.
                                            labelid = valueString;
                                            if (labelid != "")
                                            {
                                                var whereL = new Dictionary<string, object>();
                                                whereL.Add("label", labelid);
                                                var foundLabels = db.db.SelectWhere("moneylabels", whereL);
                                                if (foundLabels == null || foundLabels.Rows.Count == 0)
                                                {
                                                    whereL.Add("color", colors[count % colors.Length]);
                                                    whereL.Add("text_color", "black");
                                                    db.db.Insert("moneylabels", ref whereL, false);
                                                    // The new id is read from whereL after Insert, which
                                                    // receives the dictionary by ref.
                                                    labelid = (whereL["docid"].ToString());
                                                    ++count;
                                                    newLabels = true;
                                                }
                                                else
                                                {
                                                    labelid = foundLabels.Rows[0]["docid"].ToString();
                                                }
                                            }
                                            break;
                                        }
                                }

                                var wheretmp = new Dictionary<string, object>();
                                var descriptionSql = "'\"" + label.Key + "\"";  // notice apostrophe and fixed (not optional) quote (as oppose to the v suffic filters symbol)
                                // Each word of the key matches as a prefix, because the key was
                                // cut to 20 characters and stripped of digits.
                                wheretmp.Add("description", string.Join(" ", label.Key.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w + "*")));
                                var data = db.db.SelectWhere("transactions", wheretmp);
                                if (data != null && data.Rows != null && data.Rows.Count > 0)
                                {
                                    foreach (DataRow dr in data.Rows)
                                    {
                                        var update = new Dictionary<string, object>();
                                        update.Add("docid", dr["docid"]);
                                        var origLabelid = dr["categories"];
                                        // An existing category is never overwritten, but accas is
                                        // replaced whenever the reply gave a type code.
                                        if (origLabelid == null || origLabelid.ToString() == "")
                                        {
                                            if (labelid != null && labelid != "")
                                                update.Add("categories", labelid + ",");
                                        }
                                        if (setCA != "")
                                            update.Add("accas", setCA);

                                        // When there is neither a category to add nor a type code,
                                        // the update holds only docid.
                                        var up = db.update("transactions", ref update);
                                        if (up)
                                        {
                                            refreshData = true;
                                        }
                                    }
                                }
                            }
                            // The GUI reloads user data only when a label was inserted, so new
                            // labels show up.
                            if (newLabels && GUI.GUIManager.guiCommandHandler.guimanager != null)
                            {
                                GUI.GUIManager.guiCommandHandler.guimanager.callGUIFunction("loadUserData");
                            }
                        }
                    }
                    GUI.GUIManager.guiCommandHandler.sharedHandleCommand("CCPayments", "", out err);
                    GUI.GUIManager.guiCommandHandler.getTagLabelsWaiting = false;
                }, -1, "");
            }
        }

        // check for reocurring charges. if charge occur in a 25-35 days difference, trans are added with isrecur marker.
        public static bool checkRecurrency(DataRowCollection rows)
        {
            // The rows must come newest first: each row is compared with the one before it, so the
            // gap is positive only for descending dates. Every gap must be between 25 and 35 days.
            // Zero or one row returns true. Example: rows 30 and 32 days apart give true; a gap of
            // 40 gives false.
            DateTime dtemp = DateTime.Now;
            int i = -1;
            foreach (DataRow dr in rows)
            {
                ++i;
                string dorder = dr["dorder"].ToString();
                DateTime date = WrapperDate.fromStringSortableDate(dorder);
                if (i > 0)
                {
                    int diff = (int)(dtemp - date).TotalDays;
                    if (diff < 25 || diff > 35)
                        return false;
                }
                dtemp = date;
            }
            return true;
        }

        /// <summary>
        /// trans_s must hold description and orgdesc, plus categories or accasID, and may hold
        /// subaccsids, orglbl and orgsubaccsids. Stored rows with exactly the same upper-cased
        /// description and of the same label group are counted, except those that already carry the
        /// selected label. The result is JSON with all, unlabeledNum and orglblNum.
        /// </summary>
        public static string getSimilarTransNum(string trans_s, string userName)
        {
            var jsonReader = jsonSerializer.Deserialize<Dictionary<string, object>>(trans_s);

            DataTable data;
            var db = UsersData.getDBCommands(userName, "", "");
            Dictionary<string, object> filtersDic = new Dictionary<string, object>();
            // No asterisk here, unlike the other description filters; exactness is then enforced
            // by the upper-case comparison with orgdesc.
            filtersDic.Add("description", "\"" + jsonReader["description"].ToString() + "\"");
            int all = 0;
            int unlabeled = 0;
            int silbl = 0;
            char[] trimChars = new char[] { ',', ' ' };
            // When categories is present, the selected label is a category and only expense and
            // income rows count; otherwise it is an account link and only the other types count.
            string labelKey = jsonReader.ContainsKey("categories") ? "categories" : "accasID";
            bool labelIsCategories = labelKey == "categories";
            string subaccs = jsonReader.ContainsKey("subaccsids") ? jsonReader["subaccsids"].ToString() : "";
            string orglbl = jsonReader.ContainsKey("orglbl") ? jsonReader["orglbl"].ToString().Trim(trimChars) : "";
            string orgsubaccs = jsonReader.ContainsKey("orgsubaccsids") ? jsonReader["orgsubaccsids"].ToString().Trim(trimChars) : "";
            string globlb = jsonReader[labelKey].ToString();
            data = db.db.SelectWhere("transactions", filtersDic);
            if (data != null && data.Rows != null && data.Rows.Count > 0)
            {
                bool hasSubAccs = data.Columns.Contains("subaccsids");
                string description = jsonReader["orgdesc"].ToString().ToUpper();
                foreach (DataRow dr in data.Rows)
                {
                    if (dr.Table.Columns.Contains("parent_docid") && dr["parent_docid"] != null && dr["parent_docid"].ToString() != "") continue;

                    string accas = dr["accas"].ToString();
                    bool grpIsLabels = accas == "e" || accas == "i";
                    if (accas == "dont") continue;
                    // && binds tighter than ||, so this skips a row whose group differs from the
                    // selected label's group in either direction.
                    if (labelIsCategories && !grpIsLabels || !labelIsCategories && grpIsLabels) continue;

                    if (dr["description"].ToString().ToUpper() != description)
                        continue;
                    string lbl = dr[labelKey].ToString();
                    // A row that already contains the selected label, with the same sub-accounts
                    // when those were given, is not counted at all.
                    if (lbl.Contains(globlb) && (subaccs.Length == 0 || (hasSubAccs && dr["subaccsids"].ToString() == subaccs)))
                        continue;

                    ++all;
                    var lblFilled = lbl.Trim(trimChars) != "";
                    // A row with an empty label (commas and spaces only), or without sub-accounts
                    // when sub-accounts were selected, counts as unlabeled.
                    if (!lblFilled || (subaccs.Length > 0 && (!hasSubAccs || dr["subaccsids"].ToString() == "")))
                    {
                        ++unlabeled;
                        continue;
                    }

                    // orglblNum counts rows still holding the original label. If the sub-account
                    // column exists, the row's sub-accounts must also contain orgsubaccsids.
                    if (orglbl.Length > 0 && lbl.Contains(orglbl))
                    {
                        if (!hasSubAccs || (orgsubaccs.Length > 0 && dr["subaccsids"].ToString().Contains(orgsubaccs)))
                            ++silbl;
                        continue;
                    }
                }
            }
            var resDic = new Dictionary<string, int>();
            resDic["all"] = all;
            resDic["unlabeledNum"] = unlabeled;
            resDic["orglblNum"] = silbl;
                return CBJSONSerializer.instance.Serialize(resDic);
        }


        /// <summary>
        /// Applies the label selected in the JSON to stored transactions whose upper-cased
        /// description equals orgdesc, subject to the lblsimradioValue option. Each update is saved
        /// and returned. The row whose docid equals the JSON docid is not relabelled here; it only
        /// goes through labelCCPayment. The method returns null when nothing was found or saved.
        /// </summary>
        public static List<Dictionary<string, object>> labelExistingData(string trans_s, string userName)
        {
            var jsonReader = jsonSerializer.Deserialize<Dictionary<string, object>>(trans_s);

            DataTable data;
            var db = UsersData.getDBCommands(userName, "", "");
            Dictionary<string, object> filtersDic = new Dictionary<string, object>();
            filtersDic.Add("description", "\"" + jsonReader["description"].ToString() + "*\"");
            data = db.db.SelectWhere("transactions", filtersDic);
            if (data != null && data.Rows != null && data.Rows.Count > 0)
            {
                bool hasSubAccs = data.Columns.Contains("subaccsids");
                List<Dictionary<string, object>> result = new List<Dictionary<string, object>>(data.Rows.Count);
                string categories = null;
                string accas = null;
                string accasid = null;
                string subAcc = null;
                string transAccas = jsonReader.ContainsKey("accas") && jsonReader["accas"] != null ? jsonReader["accas"].ToString() : "";
                string accasid_sel = jsonReader.ContainsKey("accasID") && jsonReader["accasID"] != null ? jsonReader["accasID"].ToString() : "";
                string subAccs = jsonReader.ContainsKey("subaccsids") && jsonReader["subaccsids"] != null ? jsonReader["subaccsids"].ToString() : "";
                string subAccs_sel = jsonReader.ContainsKey("orgsubaccsids") && jsonReader["orgsubaccsids"] != null ? jsonReader["orgsubaccsids"].ToString() : "";
                string categories_sel = jsonReader.ContainsKey("categories") && jsonReader["categories"] != null ? jsonReader["categories"].ToString() : "";
                string transactionDate = jsonReader.ContainsKey("transactionDate") && jsonReader["transactionDate"] != null ? jsonReader["transactionDate"].ToString() : "";
                bool recur_sel = (jsonReader.ContainsKey("recur") && jsonReader["recur"] != null ? jsonReader["recur"].ToString() : "") == "True";
                if (transactionDate.Length > 8)
                    transactionDate = transactionDate.Substring(8);
                bool isInvest = transAccas != "e" && transAccas != "i";
                int saved = 0;
                foreach (DataRow dr in data.Rows)
                {
                    if (dr.Table.Columns.Contains("parent_docid") && dr["parent_docid"] != null && dr["parent_docid"].ToString() != "") continue;

                    if (dr["description"].ToString().ToUpper() != jsonReader["orgdesc"].ToString().ToUpper())
                        continue;

                    if (jsonReader["docid"] != null && jsonReader["docid"].ToString() == dr["docid"].ToString())
                    {
                        var ntl = new MoneyTransaction(dr, false);
                        labelCCPayment(ntl, userName);
                        continue;
                    }

                    categories = dr["categories"] != null ? dr["categories"].ToString() : "";
                    accas = dr["accas"] != null ? dr["accas"].ToString() : "";
                    accasid = dr["accasID"] != null ? dr["accasID"].ToString() : "";
                    subAcc = hasSubAccs && dr["subaccsids"] != null ? dr["subaccsids"].ToString() : "";

                    // "unlabeledOnly" skips rows that already carry a label in the selected group,
                    // and "samelabelOnly" keeps only rows sharing the selected label. Without the
                    // option, or with another value, every row with the same description is
                    // updated.
                    if (jsonReader.ContainsKey("lblsimradioValue"))
                    {
                        var radioV = jsonReader["lblsimradioValue"].ToString();
                        if (radioV == "unlabeledOnly")
                        {

                            // A categories value of just "," counts as empty, so such an expense
                            // or income row is still relabelled.
                            if (categories_sel.Length > 0 && categories.Length > 0 && categories != "," && (accas == "e" || accas == "i"))
                                continue;
                            // When an account link is selected, a row that already has one is
                            // skipped if its sub-accounts are filled (when sub-accounts are given)
                            // or its accasID is not a bare ",".
                            if (accasid_sel.Length > 0 && accasid.Length > 0)
                            {
                                if (subAccs.Length > 0 && subAcc.Length > 0 && subAcc != ",")
                                    continue;
                                if (subAccs.Length == 0 && accasid != ",")
                    continue;
                            }
                            else
                            {
                                // When no account link is selected, rows marked "dont" are
                                // skipped.
                                if (accas == "dont")
                                    continue;
                            }
                        }
                        else if (radioV == "samelabelOnly")
                        {
                            // A substring test, so a row whose categories contain the selected id
                            // among others still qualifies.
                            if (categories_sel.Length > 0 && !categories.Contains(categories_sel))
                                continue;
                            if (accasid_sel.Length > 0 && !accasid.Contains(accasid_sel))
                                continue;
                            if (subAcc != subAccs_sel)
                                continue;
                        }
                    }

                    Dictionary<string, object> updated = new Dictionary<string, object>();
                    // accasID is cleared unless one of the branches below supplies a value.
                    updated["accasID"] = "";
                    if (transAccas == "e" || transAccas == "i")
                    {
                        updated.Add("categories", categories_sel);
                        // For a category label, accas follows the sign of each row's own amount,
                        // so one selection can give "i" to some rows and "e" to others.
                        updated.Add("accas", Convert.ToDouble(dr["ammount"]) >= 0d ? "i" : "e");
                    }
                    else
                    {
                        updated.Add("categories", "");
                        updated.Add("accas", transAccas);
                    }

                    // A row becomes a credit-card payment with a link only when the selection has
                    // an account id; otherwise it stays "cc" with an empty accasID. The cc branch
                    // also leaves subaccsids unchanged.
                    if (transAccas == "cc" && (accas != "cc" || (accas == "cc" && accasid == "")))// the trans is of type cc, so that accas will be cc rather then the bank-
                    {
                        if (accasid_sel != "")
                            updated["accasID"] = accasid_sel; // pay id remains cc only ifit hs valid id
                    }
                    else
                    {
                        updated["accasID"] = accasid_sel;
                        updated["subaccsids"] = subAccs;
                    }

                    // The recur flag is added or removed to match the selection, keeping other
                    // flags. An empty flag set is stored as an empty string.
                    Dictionary<string, string> flagsDic = new Dictionary<string, string>();
                    if (dr["flags"] != null && dr["flags"].ToString() != "")
                    {
                        flagsDic = jsonSerializer.Deserialize<Dictionary<string, string>>(dr["flags"].ToString());
                    }
                    if (!flagsDic.ContainsKey("recur") && recur_sel)
                        flagsDic.Add("recur", "");
                    else if (flagsDic.ContainsKey("recur") && !recur_sel)
                        flagsDic.Remove("recur");
                    string flags = "";
                    if (flagsDic.Count > 0)
                        flags = jsonSerializer.Serialize(flagsDic);

                    updated.Add("flags", flags);

                    // updated always holds accasID, categories, accas and flags, so every row that
                    // gets here is saved and returned.
                    if (updated.Count > 0)
                    {
                        string docid = dr["docid"].ToString();
                        updated.Add("docid", docid);
                        result.Add(updated);
                        // The update gets its own copy, so anything written into it by reference
                        // does not change the entry already placed in result.
                        var updatedSave = new Dictionary<string, object>(updated);
                        db.update("transactions", ref updatedSave);
                        ++saved;
                    }
                }

                if (saved > 0)
                    return result;
            }
            return null;
        }

        // find the transaction whose balance equals the credit card payment amount and whose date is closest to it,
        // link the payment to that account and mark both transactions as payed
        public static string labelCCPayment(MoneyTransaction CA_ccpaymentTrans, string userName)
        {
            var db = UsersData.getDBCommands(userName, "", "");
            Dictionary<string, object> filtersDic = new Dictionary<string, object>();
            filtersDic.Add("balance", "\"" + CA_ccpaymentTrans.ammount.ToString() + "\"");
            filtersDic.Add("currencyCode", "\"" + CA_ccpaymentTrans.currencyCode + "\"");
            DataTable data = db.db.SelectWhere("transactions", filtersDic);
            if (data != null && data.Rows != null && data.Rows.Count > 0)
            {
                DataRow closestDataRow = null;

                DateTime ccpaymentTransDate;
                try
                {
                    // An unparsable payment date is reported to support and ends the search with
                    // "".
                    ccpaymentTransDate = WrapperDate.fromStringSortableDate(CA_ccpaymentTrans.transactionDate.ToString());
                }
                catch (Exception ex)
                {
                    Email.logAndsendMailToSupport("labelCCPayment Error", "at fromStringSortableDate 1, ex:" + ex.Message + "   CA_ccpaymentTrans.transactionDate=" + CA_ccpaymentTrans.transactionDate);
                    return "";
                }

                // The comparison is strict, so only rows under 10 days away qualify, and on equal
                // distance the earlier row in the result is kept.
                double minDif = 10;
                // if a CC payment occur once a month we should expect similar dates. more then 10 days wont count.
                string accasid_sel = "";
                string dorder_sel = "";
                foreach (DataRow dr in data.Rows)
                {
                    string dorder_ = dr["dorder"].ToString();
                    if (string.IsNullOrWhiteSpace(dorder_))
                        continue;
                    DateTime transDate;
                    try
                    {
                        transDate = WrapperDate.fromStringSortableDate(dorder_);
                    }
                    catch (Exception ex)
                    { Email.logAndsendMailToSupport("labelCCPayment Error", "at fromStringSortableDate 2, ex:" + ex.Message + "   dorder=" + dorder_); continue; }
                    TimeSpan diff = ccpaymentTransDate - transDate;
                    double dif = Math.Abs(diff.TotalDays);
                    if (dif < minDif)
                    {
                        minDif = dif;
                        closestDataRow = dr;
                        accasid_sel = closestDataRow["accountID"] == null ? "" : closestDataRow["accountID"].ToString();
                        dorder_sel = closestDataRow["dorder"].ToString();
                    }
                }
                if (closestDataRow == null)
                    return "";
                // The link is set on the passed object even when it has no docid, so a caller
                // still holding it sees the chosen account.
                CA_ccpaymentTrans.accasID = accasid_sel;
                // A payment without a docid is not stored yet, so only the in-memory object is
                // changed.
                if (CA_ccpaymentTrans.docid.Length > 0)
                {  // not for invst form

                    Dictionary<string, object> updateCCTrans = new Dictionary<string, object>();
                    updateCCTrans.Add("docid", CA_ccpaymentTrans.docid);
                    updateCCTrans.Add("accasID", CA_ccpaymentTrans.accasID);
                    updateCCTrans.Add("details", "ccpayed");

                    db.update("transactions", ref updateCCTrans);
                }

                Dictionary<string, object> filtersCCActual = new Dictionary<string, object>();
                Dictionary<string, object> values = new Dictionary<string, object>();
                // The filter matches by date and account, so every row of that account on that
                // date is marked, not only the closest row.
                filtersCCActual.Add("dorder", "\"" + dorder_sel + "\"");
                filtersCCActual.Add("accountID", accasid_sel);

                values.Add("details", "tpayed");
                db.db.Update("transactions", ref values, filtersCCActual);

                return accasid_sel;
            }
            return "";
        }

        /// <summary>
        /// Goes through every stored transaction typed "cc". A row whose accasID already names one
        /// of the user's money accounts is left alone. A row linked to anything else is cleared and
        /// relinked, and so is a row with no link. The result is true when labelCCPayment found a
        /// link for at least one row.
        /// </summary>
        public static bool labelUnlabeledCCPayments(string userName)
        {
            int labled = 0;
            var db = UsersData.getDBCommands(userName, "", "");
            Dictionary<string, object> filtersDic = new Dictionary<string, object>();
            filtersDic.Add("accas", "\"cc\""); // not sure if should allow also preparation (cc is more specific)

            Dictionary<string, object> filtersMyAcc = new Dictionary<string, object>();
            // merge all accid from accas and my accas - who knows what accas someone is using as cc companies? find all mytrans with no preexising accasId
            DataTable myAccsData = db.db.SelectAll("moneyaccounts", ref filtersMyAcc);
            Dictionary<string, MoneyAccount> myAccsIDDic = new Dictionary<string, MoneyAccount>();
            if (myAccsData != null && myAccsData.Rows.Count > 0)
            {
                foreach (DataRow accRow in myAccsData.Rows)
                {
                    // Only the keys are used, as a set of the user's account ids; a duplicate
                    // docid would make Add throw.
                    myAccsIDDic.Add(accRow["docid"].ToString(), null);
                }
            }

            DataTable data = db.db.SelectWhere("transactions", filtersDic);
            if (data != null && data.Rows != null && data.Rows.Count > 0)
            {
                foreach (DataRow dr in data.Rows)
                {
                    MoneyTransaction tr = new MoneyTransaction(dr, false);
                    string accasID_Exists =  dr["accasID"].ToString();
                    if (accasID_Exists != "") // found the trans to update
                    {
                        if (myAccsIDDic.ContainsKey(accasID_Exists))
                            continue;
                        accasID_Exists = "";
                        // lets reset this pointless accas so we can match as cc payment
                        Dictionary<string, object> updateTrans = new Dictionary<string, object>();
                        updateTrans.Add("docid", tr.docid);
                        updateTrans.Add("accasID", "");
                        // The cleared link is saved before matching, so a row for which
                        // labelCCPayment then finds nothing stays without a link.
                        db.update("transactions", ref updateTrans);
                    }

                    accasID_Exists = labelCCPayment(tr, userName);
                    if (accasID_Exists != "")
                    {
                        ++labled;
                    }
                }
            }
            return labled > 0;
        }

        public static bool testAutoLabel()
        {
            // Always returns true and exercises no labelling code.
            return true;
        }
    }
}
