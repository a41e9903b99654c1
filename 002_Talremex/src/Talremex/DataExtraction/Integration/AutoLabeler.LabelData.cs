/*
 * Labels newly imported money transactions by finding earlier stored transactions with the same
 * description and adopting the label combination most of them share. It then falls back to fixed
 * keyword lists, and it returns the descriptions it still could not label. The user's database
 * commands are fetched once at the start of each method and reused for every query. labelData
 * hands transactions that end up as "cc" to labelCCPayment. labelCCPaymentFromCCBalance works from
 * the other side: it takes a card balance transaction, finds the stored "cc" transaction with the
 * same amount and currency, and marks both.
 */
using Talremex.DataExtraction;
using Talremex.DataExtraction.Wrapper;
using Talremex.Database;
using Talremex.MoneyManager;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Talremex.DataExtraction.Integration
{
    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public partial class AutoLabeler
    {
        /// <summary>
        /// Changes each labelable transaction in place (accas, categories, accasID, seclbl, flags).
        /// The returned list holds cleaned descriptions of "e" transactions that are left without a
        /// category and match no keyword list. An empty result can also mean the moneyaccounts
        /// table was empty.
        /// </summary>
        public static List<string> labelData(List<MoneyTransaction> newTransactions, string userName)
        {
            // Both counters are reset for each transaction that has matches. all counts the rows
            // that take part in the vote, and orglblNum counts those among them that carry an
            // accasID.
            int all = 0;
            int orglblNum = 0;
            List<string> unlabeledDescriptions = new List<string>();

            DataTable transResult = null;
            DataBaseCommands DBCmd = UsersData.getDBCommands(userName);

            // The filter is empty, so the first query reads all of moneyaccounts, and its result
            // is used only to check that rows exist.
            Dictionary<string, object> whereQuery = new Dictionary<string, object>();
            // Ensures moneyaccounts is queried at most once per call, and only when some
            // transaction actually needs labeling.
            bool gotFilled = false;

            foreach (MoneyTransaction origTrans in newTransactions)//go over the new transactions
            {
                // An "e" or "i" transaction counts as labeled when it has categories; any other
                // accas value counts as labeled when it has an accasID. An empty accas takes the
                // second branch, so it is processed only if accasID is empty too.
                if (origTrans.accas == "e" || origTrans.accas == "i")
                {
                    if (origTrans.categories.Length > 0)
                        continue;
                }
                else if (origTrans.accasID.Length > 0)
                {
                    continue;
                }

                if (!gotFilled)//first time - fill transResult we don't know if the next will be needed
                {
                    transResult = DBCmd.db.SelectWhere("moneyaccounts", whereQuery);
                    // An empty or missing moneyaccounts table makes the method return with
                    // nothing labeled.
                    if (transResult == null || transResult.Rows == null || transResult.Rows.Count == 0)
                    {
                        return unlabeledDescriptions;
                    }
                    gotFilled = true;
                }

                string toRemove = "\"";
                string toput = "\"\"";
                // Doubles each double quote first, then turns dashes, commas, apostrophes and all
                // quotes into spaces. For example, AB-"C" becomes AB""C"" with the dash as a
                // space, then "AB   C" after the quotes become spaces and the text is trimmed.
                string desStr = System.Text.RegularExpressions.Regex.Replace(origTrans.description, toRemove, toput).Replace("-", " ").Replace(",", " ").Replace("'", " ").Replace("\"", " ").Trim();
                // Caps the search text at 20 characters and trims again in case the cut ends on a
                // space.
                if (desStr.Length > 20)
                    desStr = desStr.Substring(0, 20).Trim();

                if (desStr.Length > 0)//can't match all the lines with no description
                {
                    // The text is wrapped in quotes and followed by "*", making a prefix search.
                    // The row loop then filters the results back down to exact matches.
                    string searchParm = "\"" + desStr + "*\"";
                    // Words come from the cleaned, truncated text, so a cheque word beyond the
                    // 20th character is not detected.
                    var descWords = desStr.ToLower().Split(' ');
                    // When any listed cheque word appears, a stored row also needs the same amount
                    // to count as a match in the row loop below.
                    var isCheque = descWords.Contains("שיק") || descWords.Contains("צ’ק") || descWords.Contains("check") || descWords.Contains("cheque") || descWords.Contains("paycheck");
                    // These collect the matched rows flagged cntnextmonth, with the count of
                    // parsable days and their sum, for an average day of the month.
                    bool cntnextmonth = false;
                    double totalCntDayInMonth = 0;
                    int cntCntnextmonth = 0;

                    var whereParms = new Dictionary<string, object>();
                    whereParms.Add("description", searchParm);
                    // accassPartaken keeps the last row seen per key, so this order decides which
                    // row represents a label combination: the one that sorts last.
                    whereParms.Add("order", "dorder desc,sdo desc, docid desc");
                    transResult = DBCmd.db.SelectWhere("transactions", whereParms);
                    if (transResult != null && transResult.Rows != null && transResult.Rows.Count > 0)
                    {
                        string cat = null, sublbl = null, accas = null, accasID = null, accass = null;
                        // Empty values get a key but never an increment, so they cannot pass the
                        // majority tests below.
                        Dictionary<string, int> accasFreq = new Dictionary<string, int>();
                        Dictionary<string, int> subsubFreq = new Dictionary<string, int>();
                        Dictionary<string, int> catFreq = new Dictionary<string, int>();
                        Dictionary<string, int> accasIDFreq = new Dictionary<string, int>();

                        // Maps each combination of accas, category, accasID and sub label to a row
                        // having it, so a voted combination can be checked against one that really
                        // occurred.
                        Dictionary<string, DataRow> accassPartaken = new Dictionary<string, DataRow>();

                        all = 0;
                        orglblNum = 0;
                        // Without a seclbl column, every row's sub label is empty.
                        bool seclblInTrans = transResult.Columns.Contains("seclbl");
                        foreach (System.Data.DataRow row in transResult.Rows)
                        {
                            // Rows with a parent_docid are skipped, so only top-level transactions
                            // vote.
                            if (row.Table.Columns.Contains("parent_docid") && row["parent_docid"] != null && row["parent_docid"].ToString() != "")
                                continue;

                            if (row["description"].ToString().ToUpper() != origTrans.description.ToUpper())//the command returns slightly more lines - some sql implementation escape characters sorted rows where they are not needed.
                                continue;

                            // The amounts are compared as strings, so a cheque matches only when
                            // both values format identically.
                            if (isCheque && row["ammount"] != null && row["ammount"].ToString() != origTrans.ammount.ToString())
                                continue;

                            accass = row["accas"] == null ? "" : row["accas"].ToString();

                            // "sp" rows are dropped completely and count neither in all nor in any
                            // table.
                            if (accass == "sp")
                                continue;

                            if (!accasFreq.ContainsKey(accass)) accasFreq[accass] = 0;
                            if (accass.Length > 0) accasFreq[accass]++;

                            cat = row["categories"] == null ? "" : row["categories"].ToString();

                            if (!catFreq.ContainsKey(cat)) catFreq[cat] = 0;
                            if (cat.Length > 0) catFreq[cat]++;

                            // An error while reading the sub label is swallowed, and the row still
                            // counts toward the other tables and all.
                            try
                            {
                                sublbl = (!seclblInTrans || row["seclbl"] == null) ? "" : row["seclbl"].ToString().Trim();

                                if (!subsubFreq.ContainsKey(sublbl)) subsubFreq[sublbl] = 0;
                                if (sublbl.Length > 0) subsubFreq[sublbl]++;
                            }
                            catch { }

                            accasID = row["accasID"] == null ? "" : row["accasID"].ToString();
                            // Only rows with an accasID feed accasIDFreq and orglblNum, so the
                            // accasID threshold is a share of labeled rows, not of all matches.
                            if (accasID.Length > 0)
                            {
                                if (!accasIDFreq.ContainsKey(accasID)) accasIDFreq[accasID] = 0;
                                accasIDFreq[accasID]++;
                                orglblNum++;
                            }

                            if (row["flags"] != null && row["flags"].ToString().Contains("cntnextmonth"))
                            {
                                cntnextmonth = true;
                                int tempint;
                                // Characters 6–7 of transactionDate are parsed as the day of the
                                // month. A row where this fails still sets cntnextmonth but adds
                                // nothing to the average.
                                if (int.TryParse(row["transactionDate"].ToString().Substring(6, 2), out tempint))
                                {
                                    cntCntnextmonth++;
                                    totalCntDayInMonth += tempint;
                                }
                            }

                            all++;
                            // The key is rebuilt in the same format after voting to look up a
                            // representative row.
                            string key = accass + "-" + cat + "-" + accasID + "-" + sublbl;
                            accassPartaken[key] = row;
                        }
                        // Cleared so that any label that loses its vote stays empty in the rebuilt
                        // key.
                        cat = "";
                        sublbl = "";
                        accas = "";
                        accasID = "";

                        // A label needs strictly more than half of the voting rows. With all = 5,
                        // freqMin is 2, so 3 votes are needed. With all = 1, freqMin is raised to
                        // 1, and a single row can never win because 1 > 1 is false.
                        int freqMin = (int)((0.5) * all);
                        if (freqMin <= 0)
                            freqMin = 1;


                        if (accasFreq.Values.Count > 0 && accasFreq.Values.Max() > freqMin)
                        {
                            // On ties Aggregate keeps the left entry, so the earliest inserted of
                            // equally frequent values wins.
                            accas = accasFreq.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                            // Categories are voted only for "e" and "i". Other types vote on
                            // accasID instead, against a stricter threshold.
                            if (accas == "e" || accas == "i")
                            {
                                if (catFreq.Count > 0 && catFreq.Values.Max() > freqMin)
                                {
                                    cat = catFreq.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                                }
                            }
                            else
                            {
                                // Needs more than 80% of the labeled rows. With orglblNum = 10,
                                // freqMin2 is 8, so 9 rows must share the accasID.
                                int freqMin2 = (int)((0.8) * orglblNum);
                                if (freqMin2 <= 0)
                                    freqMin2 = 1;
                                if (accasIDFreq.Count > 0 && accasIDFreq.Values.Max() > freqMin2)
                                {
                                    accasID = accasIDFreq.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                                }
                            }
                            // The sub label is voted for every type, using the same half-of-all
                            // threshold.
                            if (subsubFreq.Count > 0 && subsubFreq.Values.Max() > freqMin)
                            {
                                sublbl = subsubFreq.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                            }


                            // Each label is voted separately, so the winners may never have
                            // appeared together. In that case the lookup fails and nothing is
                            // applied to the transaction.
                            string key = accas + "-" + cat + "-" + accasID + "-" + sublbl;
                            if (accassPartaken.ContainsKey(key))//should not be false
                            {
                                DataRow chosenRow = accassPartaken[key];
                                if (chosenRow != null)
                                {
                                    // For types other than "e" and "i", cat is empty here, so any
                                    // existing categories are cleared.
                                    origTrans.categories = cat;
                                    // For "e" and "i" the stored type is not copied. A zero or
                                    // positive amount gives "i", and a negative amount gives "e".
                                    if (accas == "e" || accas == "i" || accas.Length == 0)
                                        origTrans.accas = origTrans.ammount >= 0 ? "i" : "e";
                                    else
                                    {
                                        origTrans.accas = accas;
                                    }
                                    if (accasID != null && accasID.ToString() != "")
                                    {
                                        origTrans.accasID = accasID.ToString();
                                    }
                                    if (sublbl != null && sublbl.ToString() != "")
                                    {
                                        origTrans.seclbl = sublbl.ToString();
                                    }
                                    if (origTrans.accas == "inv" || origTrans.accas == "lo" || origTrans.accas == "pr")//copy the flags of the investment,it will help us with recurrent lables
                                    {
                                        Dictionary<string, string> flagsDict = new Dictionary<string, string>();
                                        if (chosenRow.Table.Columns.Contains("flags") && chosenRow["flags"] != null && chosenRow["flags"].ToString() != "")
                                        {
                                            // The flags column holds a JSON object of string
                                            // values, and only the presence of its "recur" key is
                                            // carried over.
                                            flagsDict = jsonSerializer.Deserialize<Dictionary<string, string>>(chosenRow["flags"].ToString());
                                            if (flagsDict.ContainsKey("recur"))
                                            {
                                                origTrans.addFlag("recur", "");
                                            }
                                        }

                                    }

                                    // Compares this day with the average day of the flagged
                                    // matches. For flagged days 10 and 14 the average is 12: day
                                    // 19 is 7 away and gets the flag, but day 21 is 9 away and
                                    // does not.
                                    if (cntnextmonth && cntCntnextmonth > 0)//it's a check that appears regularly, check the day now and check it day and do the same next month
                                    {
                                        int tempint = 0;
                                        if (int.TryParse(origTrans.transactionDate.Substring(6, 2), out tempint))
                                        {
                                            totalCntDayInMonth /= cntCntnextmonth;
                                            if (Math.Abs(tempint - totalCntDayInMonth) <= 8)
                                            {
                                                origTrans.addFlag("cntnextmonth", "");
                                            }
                                        }
                                    }

                                }

                            }
                        }


                        // Runs whenever matches were found and the transaction is now "cc",
                        // whether the vote set it or it already was.
                        if (origTrans.accas == "cc")
                        {

                            labelCCPayment(origTrans, userName);
                        }
                    }
                    // Only accas exactly "e" reaches the keyword lists. A transaction that entered
                    // with an empty accas and won no vote is neither labeled nor reported.
                    if (origTrans.accas == "e" && origTrans.categories == "")
                    {
                        bool predefinedFound = false;
                        // The lists are checked with case-sensitive Contains against the full
                        // original description. The first hit wins, and the card list is checked
                        // before the loan list.
                        foreach (string cc in predefinedCC)
                        {
                            if (origTrans.description.Contains(cc))
                            {
                                origTrans.accas = "cc";
                                labelCCPayment(origTrans, userName);
                                predefinedFound = true;
                                break;
                            }
                        }
                        if (!predefinedFound)
                        {
                            foreach (string loanType in predefinedLOAN)
                            {
                                if (origTrans.description.Contains(loanType))
                                {
                                    origTrans.accas = "lo";
                                    origTrans.addFlag("recur", "");
                                    predefinedFound = true;
                                    break;
                                }
                            }
                        }
                        if (!predefinedFound)
                        {
                            // Removing digits makes descriptions that differ only in numbers give
                            // the same entry, for example "PAY 123" gives "PAY". Duplicates are
                            // not removed from the list.
                            string descNoNums = System.Text.RegularExpressions.Regex.Replace(desStr, @"[\d-]", string.Empty).Trim();
                            if (descNoNums != "")
                                unlabeledDescriptions.Add(descNoNums);
                        }
                    }
                }
            }
            return unlabeledDescriptions;
        }

        /// <summary>
        /// Returns true only after updating both the matched "cc" row and the balance transaction.
        /// If no candidate qualifies, nothing is written.
        /// </summary>
        static public bool labelCCPaymentFromCCBalance(MoneyTransaction CCbalanceTrans, string userName)
        {

            DataBaseCommands DBCmd = UsersData.getDBCommands(userName);
            Dictionary<string, object> whereParts;
            whereParts = new Dictionary<string, object>();
            // Text values are wrapped in double quotes, in the same way labelData passes values to
            // SelectWhere.
            whereParts.Add("accas", "\"cc\"");
            // Amounts are compared as text with the balance rounded to 2 places; the row loop
            // re-checks the value numerically.
            whereParts.Add("ammount", "\"" + Math.Round(CCbalanceTrans.balance, 2) + "\"");
            whereParts.Add("currencyCode", "\"" + CCbalanceTrans.currencyCode + "\"");
            DataTable transResult = DBCmd.db.SelectWhere("transactions", whereParts);

            if (transResult != null && transResult.Rows != null && transResult.Rows.Count > 0)
            {
                DataRow closestResult = null;
                // dorder and transactionDate are both parsed as sortable date strings so they can
                // be compared in days.
                DateTime payementDate = WrapperDate.fromStringSortableDate(CCbalanceTrans.dorder.ToString());

                // An unlabeled candidate must be strictly under 10 days from the payment, and the
                // nearest one wins; on equal distance the earlier row stays.
                double minDateDelta = 10;
                foreach (System.Data.DataRow row in transResult.Rows)
                {
                    var cctrans = new MoneyTransaction(row, false);
                    if (Math.Abs(cctrans.ammount - CCbalanceTrans.balance) > 0.001)
                        continue;//should not happen

                    string accasID = row["accasID"] != null ? row["accasID"].ToString() : "";
                    // Choosing an already-labeled row leaves minDateDelta unchanged. A later
                    // unlabeled row nearer than the current minimum can therefore still replace
                    // it, so the outcome depends on row order.
                    if (accasID != null && accasID != "")
                    {
                        closestResult = row;//used to be labeled
                    }
                    else//still unlabeled
                    {
                        DateTime trsDate = WrapperDate.fromStringSortableDate(row["transactionDate"].ToString());
                        TimeSpan diff = payementDate - trsDate;
                        var dateDelata = Math.Abs(diff.TotalDays);
                        if (dateDelata < minDateDelta)
                        {
                            minDateDelta = dateDelata;
                            closestResult = row;
                        }
                    }
                }
                if (closestResult == null)
                    return false;


                Dictionary<string, object> jsonCCpayment = new Dictionary<string, object>();

                // Passes the chosen row's docid together with the card's account ID as accasID and
                // "ccpayed" as details.
                jsonCCpayment.Add("docid", closestResult["docid"]);
                jsonCCpayment.Add("accasID", CCbalanceTrans.accountID);
                jsonCCpayment.Add("details", "ccpayed");
                DBCmd.update("transactions", ref jsonCCpayment);



                // The balance transaction is located by its dorder and accountID, not by a docid,
                // and its details are set to "tpayed".
                Dictionary<string, object> transID = new Dictionary<string, object>();
                transID.Add("dorder", "\"" + CCbalanceTrans.dorder + "\"");
                transID.Add("accountID", CCbalanceTrans.accountID);
                Dictionary<string, object> update = new Dictionary<string, object>();
                update.Add("details", "tpayed");
                DBCmd.db.Update("transactions", ref update, transID);
                return true;
            }
            return false;
        }
    }

}
