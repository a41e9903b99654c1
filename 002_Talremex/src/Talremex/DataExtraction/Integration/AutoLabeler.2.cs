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
    public class AutoLabeler
    {
        static CBJSONSerializer jsonSerializer = new CBJSONSerializer();
        static string[] predefinedCC = { "ישראכרט", "כ.א.ל", "כא\"ל", "לאומי ויזה", "דיינרס" };
        static string[] predefinedLOAN = { "משכנת", "הלוואה" };

        public static List<string> labelData(List<MoneyTransaction> newTransactions, string userName)
        {
            int all = 0;
            int orglblNum = 0;
            List<string> unlabeledDescriptions = new List<string>();

            DataTable transResult = null;
            DataBaseCommands DBCmd = UsersData.getDBCommands(userName);

            Dictionary<string, object> whereQuery = new Dictionary<string, object>();
            bool gotFilled = false;

            foreach (MoneyTransaction origTrans in newTransactions)//go over the new transactions
            {
                // Expense and income rows are skipped once they have a category; every other type
                // is skipped once it has an accasID. Already-labeled transactions are never
                // relabeled.
                if (origTrans.accas == "e" || origTrans.accas == "i")
                {
                    if (origTrans.categories.Length > 0)
                        continue;
                }
                else if (origTrans.accasID.Length > 0)
                {
                    continue;
                }

                // The accounts table is read lazily, only once a transaction that actually needs
                // labeling is found, and at most once per call.
                if (!gotFilled)//first time - fill transResult we don't know if the next will be needed
                {
                    transResult = DBCmd.db.SelectWhere("moneyaccounts", whereQuery);
                    // A moneyaccounts result with exactly one row makes the method return with
                    // nothing labeled; an empty or missing table does the same.
                    if (transResult == null || transResult.Rows == null || transResult.Rows.Count == 1)
                    {
                        return unlabeledDescriptions;
                    }
                    gotFilled = true;
                }

                string toRemove = "\"";
                string toput = "\"\"";
                // Each double quote is first doubled by the regex and then replaced with a space,
                // so no quote survives. Dashes, commas and apostrophes also become spaces before
                // the text is used in the quoted search pattern.
                string desStr = System.Text.RegularExpressions.Regex.Replace(origTrans.description, toRemove, toput).Replace("-", " ").Replace(",", " ").Replace("'", " ").Replace("\"", " ").Trim();
                // The prefix is capped at 20 characters and trailing spaces are trimmed again. For
                // example, a 35-character description searches on its first 20 characters followed
                // by the wildcard.
                if (desStr.Length > 20)
                    desStr = desStr.Substring(0, 20).Trim();

                if (desStr.Length > 0)//can't match all the lines with no description
                {
                    // The text is wrapped in quotes and followed by "*", making a prefix search.
                    // Line 94 then filters the results back down to exact matches.
                    string searchParm = "\"" + desStr + "*\"";
                    var zchut = desStr.ToLower().Split(' ');
                    // Matching is on whole words after splitting on spaces, so "check" inside a
                    // longer token does not trigger the amount filter.
                    var contZchut = zchut.Contains("שיק") || zchut.Contains("צ’ק") || zchut.Contains("check") || zchut.Contains("cheque") || zchut.Contains("paycheck");
                    bool cntnextmonth = false;
                    double totalCntDayInMonth = 0;
                    int cntCntnextmonth = 0;

                    var whereParms = new Dictionary<string, object>();
                    whereParms.Add("description", searchParm);
                    // Rows come newest first. This matters only for which row is remembered per
                    // key, because accassPartaken keeps the last row seen for each key.
                    whereParms.Add("order", "dorder desc,sdo desc, docid desc");
                    transResult = DBCmd.db.SelectWhere("transactions", whereParms);
                    if (transResult != null && transResult.Rows != null && transResult.Rows.Count > 0)
                    {
                        string cat = null, sublbl = null, accas = null, accasID = null, accass = null;
                        Dictionary<string, int> catFreq = new Dictionary<string, int>();
                        Dictionary<string, int> subsubFreq = new Dictionary<string, int>();
                        Dictionary<string, int> accassFreq = new Dictionary<string, int>();
                        Dictionary<string, int> accassFreq2 = new Dictionary<string, int>();

                        Dictionary<string, DataRow> accassPartaken = new Dictionary<string, DataRow>();

                        all = 0;
                        orglblNum = 0;
                        bool seclblInTrans = transResult.Columns.Contains("seclbl");
                        foreach (System.Data.DataRow row in transResult.Rows)
                        {
                            // Split child rows (those with a parent_docid) are skipped so a split
                            // transaction is not counted twice alongside its parts.
                            if (row.Table.Columns.Contains("parent_docid") && row["parent_docid"] != null && row["parent_docid"].ToString() != "")
                                continue;

                            // The LIKE-style prefix query can return rows whose full description
                            // differs, so only exact case-insensitive matches are counted.
                            if (row["description"].ToString().ToUpper() != origTrans.description.ToUpper())//the command returns slightly more lines - some sql implementation escape characters sorted rows where they are not needed.
                                continue;

                            // For cheque-like descriptions the text alone does not identify the
                            // payee, so only rows with the same amount count as similar.
                            if (contZchut && row["ammount"] != null && row["ammount"].ToString() != origTrans.ammount.ToString())
                                continue;

                            accass = row["accas"] == null ? "" : row["accas"].ToString();

                            // Rows with type "sp" are left out of both the frequencies and the
                            // total `all`.
                            if (accass == "sp")
                                continue;

                            // Empty values still get a key with count 0 so that the key exists.
                            // Only non-empty values are ever counted.
                            if (!catFreq.ContainsKey(accass)) catFreq[accass] = 0;
                            if (accass.Length > 0) catFreq[accass]++;

                            cat = row["categories"] == null ? "" : row["categories"].ToString();

                            if (!accassFreq.ContainsKey(cat)) accassFreq[cat] = 0;
                            if (cat.Length > 0) accassFreq[cat]++;

                            try
                            {
                                sublbl = (!seclblInTrans || row["seclbl"] == null) ? "" : row["seclbl"].ToString().Trim();

                                if (!subsubFreq.ContainsKey(sublbl)) subsubFreq[sublbl] = 0;
                                if (sublbl.Length > 0) subsubFreq[sublbl]++;
                            }
                            catch { }

                            accasID = row["accasID"] == null ? "" : row["accasID"].ToString();
                            if (accasID.Length > 0)
                            {
                                if (!accassFreq2.ContainsKey(accasID)) accassFreq2[accasID] = 0;
                                accassFreq2[accasID]++;
                                orglblNum++;
                            }

                            if (row["flags"] != null && row["flags"].ToString().Contains("cntnextmonth"))
                            {
                                cntnextmonth = true;
                                int tempint;
                                // The day of the month is read from characters 6–7 of
                                // transactionDate; a date string shorter than 8 characters would
                                // throw here.
                                if (int.TryParse(row["transactionDate"].ToString().Substring(6, 2), out tempint))
                                {
                                    cntCntnextmonth++;
                                    totalCntDayInMonth += tempint;
                                }
                            }

                            all++;
                            // This remembers a representative row for each combination of type,
                            // category, account and secondary label, so the combination chosen
                            // below can be looked up.
                            string key = accass + "-" + cat + "-" + accasID + "-" + sublbl;
                            accassPartaken[key] = row;
                        }
                        cat = "";
                        sublbl = "";
                        accas = "";
                        accasID = "";

                        // A majority threshold: with 7 matching rows, freqMin is 3, so a value
                        // must occur at least 4 times. A single row gives freqMin 1, which needs a
                        // count of 2 and so can never be reached.
                        int freqMin = (int)((0.5) * all);
                        if (freqMin <= 0)
                            freqMin = 1;


                        if (catFreq.Values.Count > 0 && catFreq.Values.Max() > freqMin)
                        {
                            // Ties in Aggregate keep the later entry, because only a strictly
                            // greater count replaces the current one.
                            accas = catFreq.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                            if (accas == "e" || accas == "i")
                            {
                                if (accassFreq.Count > 0 && accassFreq.Values.Max() > freqMin)
                                {
                                    cat = accassFreq.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                                }
                            }
                            else
                            {
                                // The account threshold is relative to the rows that have an
                                // accasID, not to `all`. For example, 10 such rows give freqMin2 =
                                // 8, so 9 of them must agree.
                                int freqMin2 = (int)((0.8) * orglblNum);
                                if (freqMin2 <= 0)
                                    freqMin2 = 1;
                                if (accassFreq2.Count > 0 && accassFreq2.Values.Max() > freqMin2)
                                {
                                    accasID = accassFreq2.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                                }
                            }
                            if (subsubFreq.Count > 0 && subsubFreq.Values.Max() > freqMin)
                            {
                                sublbl = subsubFreq.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                            }


                            string key = accas + "-" + cat + "-" + accasID + "-" + sublbl;
                            // Because `accas`, `cat`, `accasID` and `sublbl` are chosen
                            // independently, their combination may never have occurred together in
                            // any row. In that case nothing is applied.
                            if (accassPartaken.ContainsKey(key))//should not be false
                            {
                                DataRow hueRow = accassPartaken[key];
                                if (hueRow != null)
                                {
                                    origTrans.categories = cat;
                                    // For expense and income, and when no type was chosen, the
                                    // sign of the amount decides: an amount of 0 or more is
                                    // income.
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
                                        if (hueRow.Table.Columns.Contains("flags") && hueRow["flags"] != null && hueRow["flags"].ToString() != "")
                                        {
                                            flagsDict = jsonSerializer.Deserialize<Dictionary<string, string>>(hueRow["flags"].ToString());
                                            if (flagsDict.ContainsKey("recur"))
                                            {
                                                origTrans.addFlag("recur", "");
                                            }
                                        }

                                    }

                                    // The flag is copied only if today's day of the month is
                                    // within 8 days of the average day of earlier flagged rows.
                                    // For example, with an average of 10.5, days 3 through 18
                                    // qualify.
                                    if (cntnextmonth && cntCntnextmonth > 0)//it's a check that appears regularly, check the day now and check it day and do the same next month
                                    {
                                        int tempint = 0;
                                        if (int.TryParse(origTrans.transactionDate.Substring(6, 2), out tempint))
                                        {
                                            // The average is computed only here, once per
                                            // transaction, after the row loop has finished.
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


                        if (origTrans.accas == "cc")
                        {

                            labelCCPayment(origTrans, userName);
                        }
                    }
                    // A transaction still unlabeled as an expense falls back to the fixed lists of
                    // card-issuer and loan words. Card names are checked first.
                    if (origTrans.accas == "e" && origTrans.categories == "")
                    {
                        bool predefinedFound = false;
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
                            // Digits and dashes are stripped so that descriptions differing only
                            // in reference numbers group together in the returned list.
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
        /// Returns true when each row is 25–35 days before the previous one, so rows must be
        /// ordered newest first. Zero or one row returns true.
        /// </summary>
        static public bool checkRecurrency(DataRowCollection rows)
        {
            DateTime now = DateTime.Now;


            int cnt = -1;
            foreach (DataRow row in rows)
            {
                cnt++;
                string dorder = row["dorder"].ToString();
                DateTime loopDate = WrapperDate.fromStringSortableDate(dorder);
                if (cnt > 0)
                {
                    // The first row only sets the reference date. Later rows are compared with the
                    // previous row, not with today.
                    int diff = (int)(now - loopDate).TotalDays;
                    if (diff >= 25 && diff <= 35)
                        continue;
                    return false;
                }
                now = loopDate;
            }



            return true;
        }

        /// <summary>
        /// Counts stored rows with the same description whose label differs from the given one. It
        /// reports how many are unlabeled and how many carry the original label.
        /// </summary>
        static public string getSimilarTransNum(string trans_s, string userName)
        {
            Dictionary<string, object> jsonTrans = jsonSerializer.Deserialize<Dictionary<string, object>>(trans_s);


            DataTable transResult = null;
            DataBaseCommands DBCmd = UsersData.getDBCommands(userName);
            var whereParts = new Dictionary<string, object>();
            whereParts.Add("description", "\"" + jsonTrans["description"].ToString() + "\"");

            int all = 0;
            int unlabeledNum = 0;
            int orglblNum = 0;

            char[] charsToTrim = { ',', ' ' };

            // When the JSON has no categories, accasID is compared instead. jsonTrans must contain
            // whichever of the two is chosen, and also orgdesc.
            string checkAgainstCatergY = jsonTrans.ContainsKey("categories") ? "categories" : "accasID";//for accas "ccPay check account, it does not have categories, use accasID"
            string subaccsid = jsonTrans.ContainsKey("subaccsids") ? jsonTrans["subaccsids"].ToString() : "";//this is to confirm only transactions that have this subaccsid registered to this bank...

            string orglbl = jsonTrans.ContainsKey("orglbl") ? jsonTrans["orglbl"].ToString().Trim(charsToTrim) : "";
            string orgsubaccsids = jsonTrans.ContainsKey("orgsubaccsids") ? jsonTrans["orgsubaccsids"].ToString().Trim(charsToTrim) : "";

            string thisCatergY = jsonTrans[checkAgainstCatergY].ToString();

            transResult = DBCmd.db.SelectWhere("transactions", whereParts);
            if (transResult != null && transResult.Rows != null && transResult.Rows.Count > 0)
            {
                bool subaccsidExists = transResult.Columns.Contains("subaccsids");
                string transDesc = jsonTrans["orgdesc"].ToString().ToUpper();
                foreach (System.Data.DataRow row in transResult.Rows)
                {
                    if (row.Table.Columns.Contains("parent_docid") && row["parent_docid"] != null && row["parent_docid"].ToString() != "")
                        continue;
                    if (row["description"].ToString().ToUpper() != transDesc)//the command returns slightly more lines...some sql implementation escape characters sorted rows where they are not needed.
                        continue;

                    string Labl = row[checkAgainstCatergY].ToString();
                    // Rows already holding this label for the same subaccsid are left out of every
                    // count.
                    if (!Labl.Contains(thisCatergY) || (subaccsid.Length > 0 && (!subaccsidExists || row["subaccsids"].ToString() != subaccsid)))
                    {
                        all++;
                        // A label made only of commas and spaces counts as unlabeled, as does a
                        // missing subaccsid when one is required.
                        if (Labl.Trim(charsToTrim) == "" || (subaccsid.Length > 0 && (!subaccsidExists || row["subaccsids"].ToString() == "")))
                        {
                            unlabeledNum++;
                            continue;
                        }
                        if (orglbl.Length > 0 && Labl.Contains(orglbl))
                        {
                            if (!subaccsidExists || (orgsubaccsids.Length > 0 && row["subaccsids"].ToString().Contains(orgsubaccsids)))
                                orglblNum++;
                        }

                    }
                }
            }
            var jsonRes = new Dictionary<string, int>();
            jsonRes["all"] = all;
            jsonRes["unlabeledNum"] = unlabeledNum;
            jsonRes["orglblNum"] = orglblNum;
            return CBJSONSerializer.instance.Serialize(jsonRes);
        }

        /// <summary>
        /// Applies the given label to stored rows with the same description, as filtered by
        /// lblsimradioValue. Each row is written to the database and collected in the result.
        /// Returns null when nothing was updated.
        /// </summary>
        static public List<Dictionary<string, object>> labelExistingData(string trans_s, string userName)
        {
            Dictionary<string, object> jsonTrans = jsonSerializer.Deserialize<Dictionary<string, object>>(trans_s);


            DataTable transResult = null;
            DataBaseCommands DBCmd = UsersData.getDBCommands(userName);
            var whereParts = new Dictionary<string, object>();
            whereParts.Add("description", "\"" + jsonTrans["description"].ToString() + "*\"");
            transResult = DBCmd.db.SelectWhere("transactions", whereParts);
            if (transResult != null && transResult.Rows != null && transResult.Rows.Count > 0)
            {
                bool subaccsidExists = transResult.Columns.Contains("subaccsids");
                List<Dictionary<string, object>> jsonResults = new List<Dictionary<string, object>>(transResult.Rows.Count);
                string cat = null, accass = null, accassID = null, thisSubaccsid = null;

                string thisAccas = jsonTrans.ContainsKey("accas") && jsonTrans["accas"] != null ? jsonTrans["accas"].ToString() : "";
                string thisAccasID = jsonTrans.ContainsKey("accasID") && jsonTrans["accasID"] != null ? jsonTrans["accasID"].ToString() : "";
                string jsonSubaccsid = jsonTrans.ContainsKey("subaccsids") && jsonTrans["subaccsids"] != null ? jsonTrans["subaccsids"].ToString() : "";
                string thisOrgaccsids = jsonTrans.ContainsKey("orgsubaccsids") && jsonTrans["orgsubaccsids"] != null ? jsonTrans["orgsubaccsids"].ToString() : "";

                string thisCat = jsonTrans.ContainsKey("categories") && jsonTrans["categories"] != null ? jsonTrans["categories"].ToString() : "";

                bool recur = (jsonTrans.ContainsKey("recur") && jsonTrans["recur"] != null ? jsonTrans["recur"].ToString() : "") == "True";

                int similarTransCnt = 0;


                foreach (System.Data.DataRow row in transResult.Rows)
                {
                    if (row.Table.Columns.Contains("parent_docid") && row["parent_docid"] != null && row["parent_docid"].ToString() != "")
                        continue;

                    if (row["description"].ToString().ToUpper() != jsonTrans["orgdesc"].ToString().ToUpper())//the command returns slightly more lines - some sql implementation escape characters sorted rows where they are not needed.
                        continue;

                    // The source transaction itself is not relabeled here; it is only checked for
                    // a card-payment link.
                    if (jsonTrans["docid"] != null && jsonTrans["docid"].ToString() == row["docid"].ToString())
                    {
                        MoneyTransaction trManager = new MoneyTransaction(row, false);
                        labelCCPayment(trManager, userName);

                        continue;
                    }

                    cat = row["categories"] != null ? row["categories"].ToString() : "";
                    accass = row["accas"] != null ? row["accas"].ToString() : "";
                    accassID = row["accasID"] != null ? row["accasID"].ToString() : "";
                    thisSubaccsid = subaccsidExists && row["subaccsids"] != null ? row["subaccsids"].ToString() : "";

                    if (jsonTrans.ContainsKey("lblsimradioValue"))
                    {
                        switch (jsonTrans["lblsimradioValue"].ToString())
                        {
                            case "unlabeledOnly":
                                // A category of just "," is treated as empty, so such rows still
                                // count as unlabeled.
                                if (thisCat.Length > 0 && cat.Length > 0 && cat != ",")
                                    continue;
                                if (thisAccasID.Length > 0 && accassID.Length > 0)
                                {
                                    if (jsonSubaccsid.Length > 0 && thisSubaccsid.Length > 0 && thisSubaccsid != ",")
                                        continue;
                                    if (jsonSubaccsid.Length == 0 && accassID != ",")
                                        continue;
                                }
                                break;
                            case "samelabelOnly":
                                if (thisCat.Length > 0 && !cat.Contains(thisCat))
                                    continue;
                                if (thisAccasID.Length > 0 && !accassID.Contains(thisAccasID))
                                    continue;
                                // In this mode subaccsids must match exactly, even when no
                                // category or account was given.
                                if (thisSubaccsid != thisOrgaccsids)
                                    continue;
                                break;
                            default: //all                                
                                break;
                        }
                    }

                    Dictionary<string, object> jsonResult = new Dictionary<string, object>();
                    jsonResult["accasID"] = "";

                    if (thisAccas == "e" || thisAccas == "i")
                    {
                        jsonResult.Add("categories", thisCat);
                        // Income or expense is set from each row's own amount sign rather than
                        // copied from the source.
                        jsonResult.Add("accas", Convert.ToDouble(row["ammount"]) >= 0 ? "i" : "e");
                    }
                    else
                    {
                        jsonResult.Add("categories", "");
                        jsonResult.Add("accas", thisAccas);
                    }

                    // A card payment that is already linked keeps its existing subaccsids. Only
                    // the accasID is overwritten, and only when one was given.
                    if (thisAccas == "cc" && (accass != "cc" || (accass == "cc" && accassID == "")))
                    {
                        if (thisAccasID != "")
                        {
                            jsonResult["accasID"] = thisAccasID;
                        }
                    }
                    else
                    {
                        jsonResult["accasID"] = thisAccasID;
                        jsonResult["subaccsids"] = jsonSubaccsid;
                    }


                    Dictionary<string, string> flagsDict = new Dictionary<string, string>();
                    if (row["flags"] != null && row["flags"].ToString() != "")
                    {
                        flagsDict = jsonSerializer.Deserialize<Dictionary<string, string>>(row["flags"].ToString());
                    }
                    // The recur flag is brought in line with the request. A flags dictionary left
                    // empty is stored as an empty string rather than "{}".
                    if (!flagsDict.ContainsKey("recur") & recur)
                    {
                        flagsDict.Add("recur", "");
                    }
                    else if (flagsDict.ContainsKey("recur") && !recur)
                    {
                        flagsDict.Remove("recur");
                    }
                    string returnFlags = "";
                    if (flagsDict.Count > 0)
                    {
                        returnFlags = jsonSerializer.Serialize(flagsDict);
                    }

                    jsonResult.Add("flags", returnFlags);
                    if (jsonResult.Count > 0)
                    {
                        string docid = row["docid"].ToString();
                        jsonResult.Add("docid", docid);
                        jsonResults.Add(jsonResult);


                        // A copy is passed because update takes the dictionary by reference and
                        // may change it, while the original goes into the returned list.
                        Dictionary<string, object> jsonCopy = new Dictionary<string, object>(jsonResult);
                        DBCmd.update("transactions", ref jsonCopy);




                        similarTransCnt++;
                    }
                }
                if (similarTransCnt > 0)
                {
                    return jsonResults;
                }

            }
            return null;
        }

        /// <summary>
        /// Finds the statement balance equal to this payment's amount and currency within 10 days
        /// and links the payment to that card account. Returns the account id, or an empty string
        /// when no match is found.
        /// </summary>
        static public string labelCCPayment(MoneyTransaction CA_ccpaymentTrans, string userName)
        {
            DataBaseCommands DBCmd = UsersData.getDBCommands(userName);
            Dictionary<string, object> whereParts = new Dictionary<string, object>();

            whereParts.Add("balance", "\"" + CA_ccpaymentTrans.ammount + "\"");
            whereParts.Add("currencyCode", "\"" + CA_ccpaymentTrans.currencyCode + "\"");

            DataTable transResult = DBCmd.db.SelectWhere("transactions", whereParts);
            if (transResult != null && transResult.Rows != null && transResult.Rows.Count > 0)
            {
                DataRow closestResult = null;
                DateTime paymentDate = new DateTime();
                try
                {
                    paymentDate = WrapperDate.fromStringSortableDate(CA_ccpaymentTrans.transactionDate.ToString());
                }
                catch (Exception e)
                {
                    Email.logAndsendMailToSupport("labelCCPayment Error", "at fromStringSortableDate 1, ex:" + e.Message + "   CA_ccpaymentTrans.transactionDate=" + CA_ccpaymentTrans.transactionDate);
                    return "";
                }


                // Only balances less than 10 days from the payment are accepted. For example, a
                // balance 9.5 days away matches but one exactly 10 days away does not.
                double minDateDelta = 10;
                string accountID = "";
                string dorder = "";
                foreach (System.Data.DataRow row in transResult.Rows)
                {
                    string loopDorder = row["dorder"].ToString();
                    if (String.IsNullOrWhiteSpace(loopDorder))
                        continue;
                    DateTime loopDate;
                    try
                    {
                        loopDate = WrapperDate.fromStringSortableDate(loopDorder);

                    }
                    catch (Exception e)
                    {
                        Email.logAndsendMailToSupport("labelCCPayment Error", "at fromStringSortableDate 2, ex:" + e.Message + "   dorder=" + loopDorder);
                        continue;
                    }
                    TimeSpan diff = paymentDate - loopDate;
                    var dateDelata = Math.Abs(diff.TotalDays);
                    if (dateDelata < minDateDelta)
                    {
                        minDateDelta = dateDelata;
                        closestResult = row;
                        accountID = closestResult["accountID"] == null ? "" : closestResult["accountID"].ToString();
                        dorder = closestResult["dorder"].ToString();
                    }
                }
                if (closestResult == null)
                    return "";

                CA_ccpaymentTrans.accasID = accountID;//mark credit cards payment with the ccpayment account id

                // Without a docid the payment is not yet stored, so only the in-memory accasID is
                // set.
                if (CA_ccpaymentTrans.docid.Length != 0)// trying to handle on imnport/addnew
                {
                    Dictionary<string, object> jsonCCpayment = new Dictionary<string, object>();

                    jsonCCpayment.Add("docid", CA_ccpaymentTrans.docid);
                    jsonCCpayment.Add("accasID", CA_ccpaymentTrans.accasID);
                    jsonCCpayment.Add("details", "ccpayed");
                    DBCmd.update("transactions", ref jsonCCpayment);
                }


                // The matched balance row is marked as paid using its date and account, not its
                // docid.
                Dictionary<string, object> whereParms = new Dictionary<string, object>();
                whereParms.Add("dorder", "\"" + dorder + "\"");
                whereParms.Add("accountID", accountID);
                Dictionary<string, object> update = new Dictionary<string, object>();
                update.Add("details", "tpayed");
                DBCmd.db.Update("transactions", ref update, whereParms);

                return accountID;
            }
            return "";
        }

        /// <summary>
        /// This is the reverse of labelCCPayment: starting from a card balance, it finds the
        /// payment of equal amount. A payment that is already linked takes precedence over date
        /// closeness.
        /// </summary>
        static public bool labelCCPaymentFromCCBalance(MoneyTransaction CCbalanceTrans, string userName)
        {

            DataBaseCommands DBCmd = UsersData.getDBCommands(userName);
            Dictionary<string, object> whereParts;
            whereParts = new Dictionary<string, object>();
            whereParts.Add("accas", "\"cc\"");
            // Amounts are compared as text with the balance rounded to 2 places; line 617
            // re-checks the value numerically.
            whereParts.Add("ammount", "\"" + Math.Round(CCbalanceTrans.balance, 2) + "\"");
            whereParts.Add("currencyCode", "\"" + CCbalanceTrans.currencyCode + "\"");
            DataTable transResult = DBCmd.db.SelectWhere("transactions", whereParts);

            if (transResult != null && transResult.Rows != null && transResult.Rows.Count > 0)
            {
                DataRow closestResult = null;
                DateTime payementDate = WrapperDate.fromStringSortableDate(CCbalanceTrans.dorder.ToString());

                double minDateDelta = 10;
                foreach (System.Data.DataRow row in transResult.Rows)
                {
                    var cctrans = new MoneyTransaction(row, false);
                    if (Math.Abs(cctrans.ammount - CCbalanceTrans.balance) > 0.001)
                        continue;//should not happen

                    string accasID = row["accasID"] != null ? row["accasID"].ToString() : "";
                    if (accasID != null && accasID != "")
                    {
                        // Any linked row wins regardless of date, and a later linked row replaces
                        // an earlier one.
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

                jsonCCpayment.Add("docid", closestResult["docid"]);
                jsonCCpayment.Add("accasID", CCbalanceTrans.accountID);
                jsonCCpayment.Add("details", "ccpayed");
                DBCmd.update("transactions", ref jsonCCpayment);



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

        /// <summary>
        /// Rechecks every card payment. A link to an account that no longer exists is cleared, and
        /// all unlinked payments are then matched again. Returns true if any were linked.
        /// </summary>
        static public bool labelUnlabeledCCPayments(string userName)
        {
            int all = 0;
            DataBaseCommands DBCmd = UsersData.getDBCommands(userName);
            var whereParts = new Dictionary<string, object>();
            whereParts.Add("accas", "\"cc\"");
            DataTable transResult = DBCmd.db.SelectWhere("transactions", whereParts);
            if (transResult != null && transResult.Rows != null && transResult.Rows.Count > 0)
            {

                foreach (System.Data.DataRow row in transResult.Rows)
                {
                    var transMan = new MoneyTransaction(row, false);
                    string accasID = row["accasID"].ToString();
                    if (accasID != "")
                    {
                        var whq1 = new Dictionary<string, object>();
                        whq1.Add("docid", accasID);
                        // The stored accasID must be the docid of an existing moneyaccounts row.
                        // Otherwise the link is treated as stale.
                        var test = DBCmd.db.SelectWhere("moneyaccounts", whq1);
                        if (test != null && test.Rows != null && test.Rows.Count > 0)
                            continue;//all good

                        Dictionary<string, object> update = new Dictionary<string, object>();
                        update.Add("docid", transMan.docid);
                        update.Add("accasID", "");//erase wrong aain
                        DBCmd.update("transactions", ref update);

                    }

                    accasID = labelCCPayment(transMan, userName);
                    if (accasID != "")
                        all++;
                }
            }
            return all > 0;
        }

        public static bool testAutoLabel()
        {
            return true;
        }
    }

}
