/*
 * Works out a user's progress toward a savings goal and returns it as JSON, one entry per account
 * plus a running total. CalcSavings reads the goal settings, writes defaults for any that are
 * missing, and turns the start date and period into a goal window. It then passes that window to
 * GetAccountsSummary, which measures each account in one of two ways: "ca" accounts by summing
 * transaction amounts through calc_delta, and "inv", "lo" and "pr" accounts by the difference
 * between stored balance totals. Each change is converted to the main currency, rounded to a whole
 * number and stored in an Allinfo keyed by account docid. Failures are mailed to support and
 * turned into the string "no sv". fill_miss_balance is a separate helper that rebuilds missing
 * running balances from the previous balance plus the row's amount.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Talremex.DataExtraction.Wrapper;
using Talremex.DataExtraction.Integration;
using Talremex.MoneyManager;
using Talremex.GUI;
using Talremex.Database;

namespace Talremex.DataExtraction.Integration
{
    /// <summary>
    /// One account's entry in the result: delta is the change converted to the main currency and
    /// rounded to a whole number by Convert.ToInt32, and startdate and enddate hold date strings
    /// taken from the rows that bounded the measured span.
    /// </summary>
    public class SavDelta
    {
        public string name = "";
        public string startdate = "";
        public string enddate = "";
        public int delta = 0;
        public string docid = "";
        public double startbal = 0;
        public double endbal = 0;
    }
    /// <summary>
    /// The object serialized as the result: savedelta maps account docid to its SavDelta, so a
    /// later account with the same docid replaces an earlier one, and sum is the running total as
    /// text, staying "0" when nothing is recorded.
    /// </summary>
    public class Allinfo
    {
        public Dictionary<string, SavDelta> savedelta = new Dictionary<string, SavDelta>();
        public string sum = "0";
    }

    public class SavingHandler
    {
        /// <summary>
        /// Returns "no sv" when the user has no settings at all or when anything throws (after
        /// mailing support); otherwise returns GetAccountsSummary's JSON for the derived goal
        /// window.
        /// </summary>
        public static string CalcSavings(string userName)
        {
            try {
                CBJSONSerializer jss = new CBJSONSerializer();
                DateTime td = DateTime.Today;

                DataBaseCommands dbCommands = UsersData.getDBCommands(userName, "", "");
                Dictionary<string, object> dbWhere = new Dictionary<string, object>();
                Dictionary<string, object> sett_element = GUICommandHandler.GetUserSettingsO(dbCommands);
                // An empty settings dictionary means nothing has been set up for this user, so no
                // defaults are written and the result is "no sv".
                if (sett_element.Count > 0)
                {
                    // goalammt defaults to 1500 and is written back when it is absent, null or
                    // unparseable; the window calculation below does not read it.
                    double goalammt = 1500;
                    double parsed_goalammt;
                    if (sett_element.ContainsKey("goalammt") && sett_element["goalammt"] != null && WrapperNumber.TryParseDoubleInvariant(sett_element["goalammt"].ToString(), out parsed_goalammt))
                    {
                        goalammt = parsed_goalammt;
                    }
                    else 
                    {
                        GUICommandHandler.UpdateUserSetting(dbCommands, "goalammt", goalammt);
                    }
                    DateTime goalstartdt;
                    // When no start date is stored, today's date is stored as yyyy-MM-dd with
                    // invariant culture so later calls reuse the same start instead of moving it
                    // each day.
                    if (sett_element.ContainsKey("goalstartdt")) {
                        String goalstart_dt_str = sett_element["goalstartdt"].ToString();
                        goalstartdt = WrapperDate.fromStringSortableDate(goalstart_dt_str);
                    } else {
                        /*goal start dt not setup yet - set it up */
                        goalstartdt = new DateTime(td.Year, td.Month, td.Day);
                        GUICommandHandler.UpdateUserSetting(dbCommands, "goalstartdt", String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", goalstartdt),false,false);
                    }
                    string goalperiod = "oneyr";
                    if (sett_element.ContainsKey("goalperiod")) {
                        goalperiod = sett_element["goalperiod"].ToString();
                    } else {
                        GUICommandHandler.UpdateUserSetting(dbCommands, "goalperiod", goalperiod,false,false);
                    }
                    string goalmethod = "chnginbal";
                    if (sett_element.ContainsKey("goalmethod")) {
                        goalmethod = sett_element["goalmethod"].ToString();
                    } else {
                        GUICommandHandler.UpdateUserSetting(dbCommands, "goalmethod", goalmethod,false,false);
                    }

                    // AddMonths clamps to the month's last day, so a start of 2023-08-31 with
                    // "sixmnth" ends on 2024-02-29. Any period other than the three handled values
                    // leaves goal_end_dt at DateTime's minimum, so every account starting after
                    // that minimum fails the overlap test and the result has no accounts and sum
                    // "0".
                    DateTime goal_end_dt = new DateTime();
                    //calc end datetime - goalstartdt + goalperiod
                    switch(goalperiod) {
                        case "threemnth": goal_end_dt = goalstartdt.AddMonths(3); break;
                        case "sixmnth": goal_end_dt = goalstartdt.AddMonths(6); break;
                        case "oneyr": goal_end_dt = goalstartdt.AddYears(1); break;
                    }

                    return GetAccountsSummary(userName, goalstartdt, goal_end_dt);
                    
                }
                return "no sv";
            }
            catch (Exception e) {
                Email.sendMailToSupport("Error at CalcSavings", "user: " + userName + "Error: " + e.Message + "  at " + e.StackTrace);
                return "no sv";
            }
        }

        /// <summary>
        /// Builds the Allinfo JSON for the window from goal_start_dt to goal_end_dt over every row
        /// of moneyaccounts. Accounts with no overlap with the window, no usable data or unreadable
        /// edge dates are left out. On an exception, support is mailed under the CalcSavings
        /// subject and "no sv" is returned, discarding accounts already processed.
        /// </summary>
        public static string GetAccountsSummary(string userName, DateTime goal_start_dt, DateTime goal_end_dt)
        {
            try {
                CBJSONSerializer jss = new CBJSONSerializer();
                Allinfo all_info = new Allinfo();
                Dictionary<string, SavDelta> savdelta = new Dictionary<string, SavDelta>();

                DataBaseCommands dbCommands = UsersData.getDBCommands(userName, "", "");
                Dictionary<string, object> dbWhere = new Dictionary<string, object>();

                // Integer running total copied into all_info.sum each time an account is recorded;
                // it grows only for accounts whose svgoal is not "false".
                int goal_set = 0;
                DateTime tdt = DateTime.Now;
                // now_str caps cash transactions at the current moment, while tdt plays that role
                // for balance snapshots.
                String now_str = WrapperDate.toStringSortableDate(tdt);
                bool inc_cash_acct = true;

                //Create Accounts
                dbWhere.Clear();
                DataTable dtaccounts = dbCommands.db.SelectWhere("moneyaccounts", dbWhere);
                // No accounts gives an Allinfo with an empty dictionary and sum "0", not "no sv".
                if (dtaccounts == null || dtaccounts.Rows == null || dtaccounts.Rows.Count == 0)
                {
                    return jss.Serialize(all_info);
                }
                else
                {
                    foreach (DataRow dr in dtaccounts.Rows)
                    {
                        MoneyAccount moneyaccount = new MoneyAccount(dr);
                        // Only type "ca" (summed transactions) and types "inv", "lo" and "pr"
                        // (balance differences) are measured; accounts of any other type are
                        // skipped.
                        if (moneyaccount.accountType == "ca")
                        {
                            // The flag only decides whether this account's delta enters the total;
                            // its SavDelta is recorded either way. The comparison ignores case, so
                            // "False" also excludes the account.
                            inc_cash_acct = !(moneyaccount.svgoal.ToLower() == "false");                            

                            // iterate balances
                            string start_date = "";
                            string end_date = "";
                            int start_date_set = 0;
                            dbWhere.Clear();
                            dbWhere["accountID"] = moneyaccount.docid;
                            // Index 0 and the last index of the kept list are treated as the
                            // account's first and last dates, so this ordering is what the edge
                            // checks below rely on.
                            dbWhere["order"] = "dorder,sdo";
                            DataTable dttrs = dbCommands.db.SelectWhere("transactions", dbWhere);
                            List<MoneyTransaction> trans = new List<MoneyTransaction>();

                            if (dttrs != null && dttrs.Rows != null && dttrs.Rows.Count != 0)
                            {
                                //only those which first date is smaller or equal to
                                foreach (DataRow dri in dttrs.Rows)
                                {
                                    MoneyTransaction mt = new MoneyTransaction(dri, false);
                                    // Dates are compared as strings. This only works because both
                                    // sides use the same sortable date format, where text order
                                    // equals date order. Split parts count in their parent.
                                    if (mt.transactionDate.CompareTo(now_str) <= 0 && !mt.isChildTransaction())
                                    {
                                        trans.Add(mt);
                                    }
                                }

                                if (trans.Count > 0)
                                {
                                    var tmpdt = trans[0].transactionDate;
                                    // An empty or unparseable first date skips the whole account:
                                    // continue moves to the next account, and the same holds for
                                    // an unparseable last date below.
                                    if (tmpdt == "" || tmpdt == null) { continue; }
                                    DateTime acct_start_dt = new DateTime();
                                    try
                                    {
                                        acct_start_dt = WrapperDate.fromStringSortableDate(tmpdt);
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }
                                   
                                    // First and last kept dates form the account's span, which
                                    // must overlap the goal window; for example, an account
                                    // running from 2022-05-01 to 2022-12-31 is skipped for a
                                    // window starting 2023-01-01.
                                    var tmpedt = trans[trans.Count - 1].transactionDate;
                                    DateTime acct_end_dt;
                                    try
                                    {
                                        acct_end_dt = WrapperDate.fromStringSortableDate(tmpedt);
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }
                                    //checkif account dates is valid for calculation - acct_end_dt >= goal_start_dt_sav) && (acct_start_dt <= goal_end_dt)

                                    if ((goal_end_dt.CompareTo(acct_start_dt) >= 0) && (acct_end_dt.CompareTo(goal_start_dt) >= 0))
                                    {
                                        //all below cases go forward						

                                        if (goal_start_dt.CompareTo(acct_start_dt) <= 0)
                                        { // case: goal <= in array 1st
                                            // The account starts inside the window, so its first
                                            // transaction marks the start, and the loop below only
                                            // has to find where to cut the end.
                                            start_date_set = 1;
                                            start_date = tmpdt;

                                            // The account also ends by goal end, so every kept
                                            // transaction counts and the account is finished
                                            // without iterating.
                                            if (acct_end_dt.CompareTo(goal_end_dt) <= 0)
                                            { // first item, no 2nd index
                                                int add;
                                                // Convert.ToInt32 rounds to the nearest integer with
                                                // halves going to even, so a converted 12.5 becomes
                                                // 12 and 13.5 becomes 14.
                                                add = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(calc_delta(trans), moneyaccount.currencyCode,dbCommands));
                                                if (inc_cash_acct) { goal_set += add; }

                                                SavDelta sd = new SavDelta();
                                                sd.name = moneyaccount.label;
                                                sd.startdate = tmpdt;
                                                sd.enddate = tmpedt;
                                                sd.delta = add;
                                                sd.docid = moneyaccount.docid;
                                                savdelta[moneyaccount.docid] = sd;
                                                all_info.savedelta = savdelta;
                                                all_info.sum = goal_set.ToString();
                                                continue;
                                            } // otherwise go to iteration, but to the end if start start set
                                        }

                                        //iterate through
                                        int lastindexrem = 0;
                                        // trans_new is the working list. Transactions before the
                                        // goal start are dropped from its front except the latest
                                        // one, and the tail from goal end onward is cut off.
                                        // lastindexrem counts front removals, so n - lastindexrem
                                        // is the position in trans_new of trans[n].
                                        List<MoneyTransaction> trans_new = new List<MoneyTransaction>(trans);
                                        MoneyTransaction mitem_end = new Talremex.MoneyManager.MoneyTransaction();
                                        bool mitem_end_set = false;
                                        // Example with window 2023-01-01 to 2024-01-01 and
                                        // transactions on 2022-11-05, 2022-12-10, 2023-02-01,
                                        // 2023-06-01 and 2024-03-01. The first is remembered, then
                                        // removed when 2022-12-10 replaces it (lastindexrem 1).
                                        // 2023-02-01 sets start_date_set, 2023-06-01 becomes
                                        // end_date, and 2024-03-01 triggers the cut.
                                        for (int n = 0; n < trans.Count; n++)
                                        {
                                            MoneyTransaction mi = trans[n];
                                            tmpdt = mi.transactionDate.ToString();
                                            try
                                            {
                                                acct_start_dt = WrapperDate.fromStringSortableDate(tmpdt);
                                            }
                                            catch (Exception)
                                            {
                                                continue;
                                            }

                                            if (start_date_set == 0)
                                            {
                                                // Goal starts after this transaction: the previously
                                                // remembered one is removed from trans_new and this
                                                // one is remembered instead, so only the last
                                                // transaction before the goal start stays and
                                                // start_date is its date.
                                                if (acct_start_dt.CompareTo(goal_start_dt) < 0)
                                                {
                                                    if (mitem_end_set)
                                                    {
                                                        trans_new.Remove(mitem_end);
                                                        lastindexrem++;
                                                    }
                                                    mitem_end = mi;
                                                    mitem_end_set = true;
                                                    start_date = tmpdt;
                                                    continue;
                                                }
                                                else if (acct_start_dt.CompareTo(goal_end_dt) > 0)
                                                {
                                                    break;
                                                }
                                                else if (acct_start_dt.CompareTo(goal_start_dt) == 0)
                                                {
                                                    // A transaction dated exactly on the goal start also
                                                    // removes the remembered earlier one, so the span
                                                    // begins on the goal start itself.
                                                    if (mitem_end_set)
                                                    {
                                                        trans_new.Remove(mitem_end);
                                                        lastindexrem++;
                                                    }
                                                    start_date = tmpdt;
                                                }
                                                // First transaction on or after the goal start. If
                                                // the account runs past goal end, later iterations
                                                // take the start_date_set == 1 branch to find the
                                                // cut. Otherwise the rest of trans_new is summed
                                                // right away and enddate is this transaction's date.
                                                end_date = tmpdt;
                                                start_date_set = 1;
                                                if (acct_end_dt.CompareTo(goal_end_dt) > 0)
                                                {
                                                    continue;
                                                }

                                                int add;
                                                add = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(calc_delta(trans_new), moneyaccount.currencyCode, dbCommands));
                                                if (inc_cash_acct) { goal_set += add; }

                                                SavDelta sd = new SavDelta();
                                                sd.name = moneyaccount.label;
                                                sd.startdate = start_date;
                                                sd.enddate = tmpdt;
                                                sd.delta = add;
                                                sd.docid = moneyaccount.docid;
                                                savdelta[moneyaccount.docid] = sd;
                                                all_info.savedelta = savdelta;
                                                all_info.sum = goal_set.ToString();

                                                break;
                                            }
                                            else if (start_date_set == 1)
                                            {
                                                // Transactions strictly before goal end extend
                                                // end_date; the first one on or after goal end marks
                                                // where trans_new is cut.
                                                if (acct_start_dt.CompareTo(goal_end_dt) < 0)
                                                {
                                                    end_date = tmpdt;
                                                    continue;
                                                }
                                                else
                                                {
                                                    // Removes trans[n] and everything after it from
                                                    // trans_new. In the example, n = 4 and lastindexrem
                                                    // = 1 give RemoveRange(3, 1), leaving the
                                                    // transactions from 2022-12-10 to 2023-06-01 to be
                                                    // summed.
                                                    trans_new.RemoveRange((n - lastindexrem), trans_new.Count - (n - lastindexrem));
                                                    int add;
                                                    add = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(calc_delta(trans_new), moneyaccount.currencyCode, dbCommands));
                                                    if (inc_cash_acct) { goal_set += add; }

                                                    SavDelta sd = new SavDelta();
                                                    sd.name = moneyaccount.label;
                                                    sd.startdate = start_date;
                                                    sd.enddate = end_date;
                                                    sd.delta = add;
                                                    sd.docid = moneyaccount.docid;
                                                    savdelta[moneyaccount.docid] = sd;
                                                    all_info.savedelta = savdelta;
                                                    all_info.sum = goal_set.ToString();
                                                    break;
                                                }
                                            }
                                        } // end for n < trans.Count
                                    }
                                }
                            }
                        }
                        else if (moneyaccount.accountType == "inv" || moneyaccount.accountType == "lo" || moneyaccount.accountType == "pr")
                        {
                            // These types are measured from balance snapshots in graphs (one total
                            // per dt, ordered by dt): the change is the closing total minus the
                            // opening total, not a sum of transactions.
                            inc_cash_acct = !(moneyaccount.svgoal.ToLower() == "false");
                            // iterate balances
                            double start_bal = 0;
                            double end_bal = 0;
                            double last_bal = 0;
                            double prelast_bal = 0;
                            string start_date = "";
                            string end_date = "";
                            int start_date_set = 0;
                            // grab balances
                            dbWhere.Clear();
                            dbWhere["parentID"] = moneyaccount.docid;
                            dbWhere["order"] = "dt";
                            DataTable dttrs = dbCommands.db.SelectWhere("graphs", dbWhere);

                            if (dttrs != null && dttrs.Rows != null && dttrs.Rows.Count != 0)
                            {
                                var tmpdt = dttrs.Rows[0]["dt"].ToString();
                                if (tmpdt == "")
                                {
                                    continue;
                                }

                                // This parse is not wrapped as in the cash branch, so if it
                                // throws, the outer catch ends the whole call with "no sv".
                                DateTime acct_start_dt = WrapperDate.fromStringSortableDate(tmpdt);
                                //only those which first date is smaller or equal to
                                if (acct_start_dt.CompareTo(tdt) <= 0)
                                {
                                    // Only accounts whose first snapshot is not after now reach
                                    // here; the last row supplies the account's end date.
                                    var tmpedt = dttrs.Rows[dttrs.Rows.Count - 1]["dt"].ToString();
                                    if (tmpedt == "")
                                    {
                                        continue;
                                    }
                                    DateTime acct_end_dt = WrapperDate.fromStringSortableDate(tmpedt);

                                    //checkif account dates is valid for calculation - acct_end_dt >= goal_start_dt_sav) && (acct_start_dt <= goal_end_dt)
                                    if ((goal_end_dt.CompareTo(acct_start_dt) >= 0) && (acct_end_dt.CompareTo(goal_start_dt) >= 0))
                                    {
                                        //all below cases go forward						

                                        if (goal_start_dt.CompareTo(acct_start_dt) <= 0)
                                        { // case: goal <= in array 1st
                                            // The opening total is rounded to a whole number by
                                            // Convert.ToInt32, while closing totals keep their
                                            // fractions. Commas become dots before parsing with
                                            // WrapperNumber.nfi.
                                            start_bal = Convert.ToInt32(Convert.ToDouble((dttrs.Rows[0]["total"].ToString()).Replace(",", "."), Wrapper.WrapperNumber.nfi));
                                            start_date = tmpdt;
                                            start_date_set = 1;

                                            if (acct_end_dt.CompareTo(goal_end_dt) <= 0)
                                            { // first item, no 2nd index
                                                end_bal = Convert.ToDouble((dttrs.Rows[dttrs.Rows.Count - 1]["total"].ToString()).Replace(",", "."), Wrapper.WrapperNumber.nfi);
                                                int add;
                                                add = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(end_bal - start_bal, moneyaccount.currencyCode,dbCommands));
                                                if (inc_cash_acct) { goal_set += add; }

                                                SavDelta sd = new SavDelta();
                                                sd.name = moneyaccount.label;
                                                sd.startdate = tmpdt;
                                                sd.enddate = tmpedt;
                                                sd.delta = add;
                                                sd.docid = moneyaccount.docid;
                                                savdelta[moneyaccount.docid] = sd;
                                                all_info.savedelta = savdelta;
                                                all_info.sum = goal_set.ToString();
                                                continue;
                                            } // otherwise go to iteration, but to the end if start start set
                                        }

                                        //iterate through
                                        foreach (DataRow dri in dttrs.Rows)
                                        {
                                            double test_int = 0;
                                            // Rows whose total does not parse are ignored during
                                            // the walk.
                                            if (WrapperNumber.TryParseDoubleInvariant(dri["total"].ToString(), out test_int))
                                            {
                                                tmpdt = dri["dt"].ToString();
                                                acct_start_dt = WrapperDate.fromStringSortableDate(tmpdt);
                                                if (start_date_set == 0)
                                                {
                                                    // Rows on or before the goal start only remember
                                                    // their total, so the last of them becomes the
                                                    // opening balance; this branch uses <= where the
                                                    // cash branch uses <.
                                                    if (acct_start_dt.CompareTo(goal_start_dt) <= 0)
                                                    {
                                                        start_date = tmpdt;
                                                        prelast_bal = Convert.ToDouble((dri["total"].ToString()).Replace(",", "."), Wrapper.WrapperNumber.nfi);
                                                        continue;
                                                    }
                                                    else if (acct_start_dt.CompareTo(goal_end_dt) > 0)
                                                    {
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // First row after the goal start: the opening
                                                        // balance is the last total on or before the start,
                                                        // or 0 if no earlier row parsed.
                                                        start_bal = prelast_bal;
                                                        end_date = tmpdt;
                                                        last_bal = Convert.ToDouble((dri["total"].ToString()).Replace(",", "."), Wrapper.WrapperNumber.nfi);
                                                        start_date_set = 1;
                                                        // When the account ends by goal end, the change runs
                                                        // to the very last snapshot, while enddate records
                                                        // this row's date.
                                                        if (acct_end_dt.CompareTo(goal_end_dt) > 0)
                                                        {
                                                            continue;
                                                        }

                                                        end_bal = Convert.ToDouble((dttrs.Rows[dttrs.Rows.Count - 1]["total"].ToString()).Replace(",", "."), Wrapper.WrapperNumber.nfi);
                                                        int add;
                                                        add = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(end_bal - start_bal, moneyaccount.currencyCode,dbCommands));
                                                        if (inc_cash_acct) { goal_set += add; }

                                                        SavDelta sd = new SavDelta();
                                                        sd.name = moneyaccount.label;
                                                        sd.startdate = start_date;
                                                        sd.enddate = tmpdt;
                                                        sd.delta = add;
                                                        sd.docid = moneyaccount.docid;
                                                        savdelta[moneyaccount.docid] = sd;
                                                        all_info.savedelta = savdelta;
                                                        all_info.sum = goal_set.ToString();

                                                        break;
                                                    }
                                                }
                                                else if (start_date_set == 1)
                                                {
                                                    // Example with window 2023-01-01 to 2024-01-01 and
                                                    // totals 1000 on 2022-12-01, 1200 on 2023-03-01,
                                                    // 1500 on 2023-10-01 and 1600 on 2024-02-01: the
                                                    // opening balance is 1000, the 2024 row closes the
                                                    // span with 1500, and the delta before conversion is
                                                    // 500.
                                                    if (acct_start_dt.CompareTo(goal_end_dt) <= 0)
                                                    {
                                                        end_date = tmpdt;
                                                        last_bal = Convert.ToDouble((dri["total"].ToString()).Replace(",", "."), Wrapper.WrapperNumber.nfi);
                                                    }
                                                    else
                                                    {
                                                        // The first row after goal end is not counted; the
                                                        // closing balance is the last total seen on or
                                                        // before goal end.
                                                        end_bal = last_bal;
                                                        int add;
                                                        add = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(end_bal - start_bal, moneyaccount.currencyCode,dbCommands));
                                                        if (inc_cash_acct) { goal_set += add; }

                                                        SavDelta sd = new SavDelta();
                                                        sd.name = moneyaccount.label;
                                                        sd.startdate = start_date;
                                                        sd.enddate = end_date;
                                                        sd.delta = add;
                                                        sd.docid = moneyaccount.docid;
                                                        savdelta[moneyaccount.docid] = sd;
                                                        all_info.savedelta = savdelta;
                                                        all_info.sum = goal_set.ToString();
                                                        break;
                                                    }
                                                }
                                            } //end test_int
                                        }
                                    }
                                }
                            }
                        }
                    } //end foreach dr accounts
                    // sum holds the total as of the last recorded account, which covers only
                    // accounts not excluded by svgoal.
                    return jss.Serialize(all_info);
                }
            }
            catch (Exception e) {
                Email.sendMailToSupport("Error at CalcSavings", "user: " + userName + "Error: " + e.Message + "  at " + e.StackTrace);
                return "no sv";
            }
        }
        /// <summary>
        /// Sums the parsed ammount of every transaction whose accas is not "sp"; unparseable
        /// amounts are skipped and an empty list gives 0. The result is in the account's own
        /// currency, and callers convert it.
        /// </summary>
        public static double calc_delta(List<MoneyTransaction> trans_table)
        {
            double delta_cash = 0;
            foreach (MoneyTransaction dr in trans_table)
            {
                if (dr.accas != "sp")
                {
                    double val = double.NaN;
                    bool ok = WrapperNumber.TryParseDoubleInvariant(dr.ammount.ToString(), out val);
                    if (ok)
                    {
                        delta_cash += val;
                    }
                }
            }
            return delta_cash;
        }
        /// <summary>
        /// Fills missing balances from the last known balance of the same account plus the amount.
        /// </summary>
        /// <param name="trans_table"></param>
        /// <param name="trans"></param>
        public static void fill_miss_balance(DataTable trans_table, List<MoneyTransaction> trans)
        {
            // Holds, per accountID, the most recent row added to trans. Rows are read in table
            // order, so the table must list each account's rows in the order their balances should
            // chain.
            Dictionary<string, MoneyTransaction> lastWithBalances = new Dictionary<string, MoneyTransaction>();
            foreach (DataRow dri in trans_table.Rows)
            {
                //whenever a trans.balance is NaN, we need to find the last with real number,
                //then calculate it having the this.ammount + item.prev(as MoneyTransaction).balance and we save it here


                string accid = dri["accountID"].ToString();
                if (accid.Length == 0) continue;

                double testnum = Double.NaN;
                bool ok_test = WrapperNumber.TryParseDoubleInvariant(dri["balance"].ToString(), out testnum);
                // A balance that parses to NaN is treated the same as one that does not parse.
                ok_test &= (!Double.IsNaN(testnum));
                if (!ok_test) testnum = Double.NaN;
               
                //when balance is Nan
                if (!ok_test && lastWithBalances.ContainsKey(accid))
                {//test amount if its there and works
                    double testam = Double.NaN;
                    bool ok_testam = WrapperNumber.TryParseDoubleInvariant(dri["ammount"].ToString(), out testam);
                    if (!ok_testam) continue;
                    // Example: rows for one account with balance 100, then no balance and ammount
                    // -30, then no balance and ammount 20 yield 100, 70 and 90, because each
                    // filled row becomes the new last row.
                    testnum = lastWithBalances[accid].balance + testam;

                }

                // Rows are dropped when dorder is missing or no balance could be found, such as an
                // account's first row without a balance, since nothing earlier exists to build on.
                MoneyTransaction mt_new = new MoneyTransaction(dri, false);

                //test mt props they should exist
                if (mt_new.dorder == null || mt_new.dorder.Length == 0 || Double.IsNaN(testnum)) continue;
                mt_new.accountID = accid;
                mt_new.balance = testnum;
                trans.Add(mt_new);
                lastWithBalances[accid] = mt_new;

            }
        }
    }
}
