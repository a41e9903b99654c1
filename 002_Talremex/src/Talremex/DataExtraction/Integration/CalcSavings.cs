/*
 * Works out how far a user's savings goal has progressed, returning either a serialized Allinfo or
 * the text "no sv". CalcSavings reads the goal settings, writes defaults for any that are missing,
 * turns start date and period into a goal window and hands that window to GetAccountsSummary. That
 * method loads every money account and finds the part of each account's history that overlaps the
 * window. Deposit accounts ("ca") sum transaction amounts through calc_delta, while investment,
 * loan and property accounts subtract a start balance from an end balance read from the "graphs"
 * table. Each overlapping account becomes a SavDelta keyed by its docid, converted to the main
 * currency and rounded, and it is added to the running sum unless the account opts out.
 * fill_miss_balance is a separate helper that fills in running balances for transaction rows.
 */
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
    /// Result object that GetAccountsSummary serializes. savedelta holds one SavDelta per
    /// contributing account, and sum holds the running total as a decimal string. A fresh instance
    /// serializes as an empty dictionary and "0", which is what callers get when no account
    /// overlaps the goal.
    /// </summary>
    public class Allinfo
    {
        /// <summary>
        /// Keyed by account docid, so each account appears at most once; GetAccountsSummary points
        /// this field at its own dictionary whenever it records an entry.
        /// </summary>
        public Dictionary<string, SavDelta> savedelta = new Dictionary<string, SavDelta>();
        public string sum = "0";
    }

    public class SavingHandler
    {
        /// <summary>
        /// Resolves the goal window for userName and returns GetAccountsSummary's JSON, or "no sv"
        /// when the user has no settings or anything throws. Missing settings are written back with
        /// defaults, so the first call also initialises the stored goal.
        /// </summary>
        public static string CalcSavings(string userName)
        {
            try
            {
                CBJSONSerializer serializer = new CBJSONSerializer();
                DateTime today = DateTime.Today;
                // Database access for this user; GetAccountsSummary opens its own handle the same
                // way.
                DataBaseCommands dbcmds = UsersData.getDBCommands(userName, "", "");

                Dictionary<string, object> crit = new Dictionary<string, object>();

                Dictionary<string, object> userSettings = GUICommandHandler.GetUserSettingsO(dbcmds);

                // An empty settings dictionary means no goal can be computed, and nothing is
                // written in that case.
                if (userSettings.Count > 0)
                {
                    // Default goal amount, which is also stored when goalammt is absent, null or
                    // fails invariant parsing.
                    double amount = 1500;

                    if (userSettings.ContainsKey("goalammt") && userSettings["goalammt"] != null
                        && WrapperNumber.TryParseDoubleInvariant(userSettings["goalammt"].ToString(), out double result))
                    {
                        amount = result;
                    }
                    else
                    {
                        GUICommandHandler.UpdateUserSetting(dbcmds, "goalammt", amount);
                    }

                    DateTime startdate;
                    if (userSettings.ContainsKey("goalstartdt"))
                    {
                        string dt = userSettings["goalstartdt"].ToString();
                        // Read back with the same sortable-date helper; when missing, this method
                        // stores the value in yyyy-MM-dd form.
                        startdate = WrapperDate.fromStringSortableDate(dt);
                    }
                    else
                    {
                        startdate = new DateTime(today.Year, today.Month, today.Day);
                        // Defaults the goal to start today and stores that as an invariant
                        // yyyy-MM-dd string, so later calls keep the same start.
                        GUICommandHandler.UpdateUserSetting(dbcmds, "goalstartdt", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", startdate), false, false);
                    }

                    // Period keyword that selects the goal length in the switch below; defaults to
                    // one year.
                    string period = "oneyr";
                    if (userSettings.ContainsKey("goalperiod"))
                    {
                        period = userSettings["goalperiod"].ToString();
                    }
                    else
                    {
                        GUICommandHandler.UpdateUserSetting(dbcmds, "goalperiod", period, false, false);
                    }

                    string method = "chnginbal";
                    if (userSettings.ContainsKey("goalmethod"))
                    {
                        method = userSettings["goalmethod"].ToString();
                    }
                    else
                    {
                        GUICommandHandler.UpdateUserSetting(dbcmds, "goalmethod", method, false, false);
                    }

                    // The switch has no default. A period other than the three keywords leaves
                    // enddate at DateTime.MinValue, so no account can satisfy the overlap test and
                    // the result is an empty Allinfo with sum "0". AddMonths clamps to month
                    // length, so a start on the 31st plus three months lands on the 30th when that
                    // month is shorter.
                    DateTime enddate = new DateTime();
                    switch (period)
                    {
                        case "threemnth":
                            enddate = startdate.AddMonths(3);
                            break;
                        case "sixmnth":
                            enddate = startdate.AddMonths(6);
                            break;
                        case "oneyr":
                            enddate = startdate.AddYears(1);
                            break;

                    }

                    return GetAccountsSummary(userName, startdate, enddate);


                }
                else
                {
                    return "no sv";
                }

            }
            catch (Exception e)
            {
                // Any failure is reported to support with the user name and stack trace, and the
                // caller gets the same "no sv" as for a user without settings.
                Email.sendMailToSupport("Error at CalcSavings", "user: " + userName + "Error: " + e.Message + "  at " + e.StackTrace);
                return "no sv";
            }
        }

        /// <summary>
        /// Builds the per-account savings breakdown for the goal window and returns it serialized.
        /// Accounts with no data, unparseable first or last dates, or no overlap with the window
        /// are left out. Each account type has its own slicing walk, explained at its branch.
        /// </summary>
        public static string GetAccountsSummary(string userName, DateTime goal_start_dt, DateTime goal_end_dt)
        {
            try
            {
                CBJSONSerializer serializer = new CBJSONSerializer();
                Allinfo all = new Allinfo();

                Dictionary<string, SavDelta> savdeltasdict = new Dictionary<string, SavDelta>();
                DataBaseCommands dbcmds = UsersData.getDBCommands(userName, "", "");

                Dictionary<string, object> crit = new Dictionary<string, object>();
                // Running total in main-currency units; each account's delta is rounded to an
                // Int32 before it is added, so fractions never accumulate.
                Int32 sum = 0;
                DateTime nowdt = DateTime.Now;
                // Current time as a sortable date string, compared as text against each
                // transaction date to drop future-dated deposit transactions.
                string nowdtf = WrapperDate.toStringSortableDate(nowdt);
                // Reset for each account from its svgoal flag; an opted-out account is still
                // listed in savedelta but is left out of sum.
                bool addsaving = true;

                

                //select all accounts
                crit.Clear();
                // An empty criteria dictionary selects every row of moneyaccounts.
                DataTable tblmoneyaccounts = dbcmds.db.SelectWhere("moneyaccounts", crit);
                if (tblmoneyaccounts == null || tblmoneyaccounts.Rows == null || tblmoneyaccounts.Rows.Count == 0)
                {//no accounts found
                    return serializer.Serialize(all);
                }

                foreach (DataRow accrow in tblmoneyaccounts.Rows)
                {// for each account..


                    MoneyAccount acc = new MoneyAccount(accrow);

                    if (acc.accountType == "ca")
                    {//deposit account

                        // Only the text "false", in any letter case, opts out; any other svgoal
                        // value counts the account.
                        addsaving = (acc.svgoal.ToLower() == "false") ? false : true;

                        string startDate = "";
                        string endDate = "";
                        // 0 until the walk reaches the first transaction inside the window, 1 once
                        // the slice has started; it chooses which half of the loop below runs.
                        int savFlag = 0;

                        crit.Clear();
                        crit["accountID"] = acc.docid;//all transactions of this account
                        crit["order"] = "dorder,sdo";//sorted from oldest to newest
                        DataTable trans_table = dbcmds.db.SelectWhere("transactions", crit);

                        List<MoneyTransaction> tmpmoneytransacs = new List<MoneyTransaction>();
                        if (trans_table == null || trans_table.Rows == null || trans_table.Rows.Count == 0)
                        {//no transactions found
                            continue;
                        }

                        foreach (DataRow tnrow in trans_table.Rows)
                        {//for each row of transactions..

                            MoneyTransaction mt = new MoneyTransaction(tnrow, false);
                            // Transactions dated after now are dropped, so a future-dated entry
                            // affects neither the window test nor the delta. The string comparison
                            // relies on both sides using the sortable format.
                            if (mt.transactionDate.CompareTo(nowdtf) > 0)
                            {//skip the transaction if it is in a wrong date
                                continue;
                            }
                            tmpmoneytransacs.Add(mt);
                        }

                        if (tmpmoneytransacs.Count == 0)
                        {//no transactions found
                            continue;
                        }

                        // Rows come sorted oldest first, so the first and last kept transactions
                        // give the account's date span.
                        string tranDate = tmpmoneytransacs[0].transactionDate;
                        if (tranDate == "" || tranDate == null)
                        {//transaction has no date - maybe never happens, but we check anyway
                            continue;
                        }

                        DateTime trdatedt;
                        try
                        {
                            trdatedt = WrapperDate.fromStringSortableDate(tranDate);
                        }
                        catch (Exception e)
                        {
                            // An account whose first or last date cannot be parsed is skipped
                            // entirely.
                            continue;
                        }

                        string trDateEnd = tmpmoneytransacs[tmpmoneytransacs.Count - 1].transactionDate;

                        DateTime trdateEnddt;
                        try
                        {
                            trdateEnddt = WrapperDate.fromStringSortableDate(trDateEnd);
                        }
                        catch (Exception e)
                        {
                            continue;
                        }

                        // Both bounds are inclusive, as for the balance-history accounts below.
                        if (goal_end_dt.CompareTo(trdatedt) >= 0 && trdateEnddt.CompareTo(goal_start_dt) >= 0)
                        {//execute when the dates of the transactions  belong to the dates of the saving goal

                            //goalstartdate is either in this moneyaccount or in an earlier one
                            if (goal_start_dt.CompareTo(trdatedt) <= 0)
                            {
                                // The account starts inside the window, so its slice starts at the
                                // first transaction and the loop below begins already in the
                                // in-window state.
                                savFlag = 1;
                                startDate = tranDate;

                                if (trdateEnddt.CompareTo(goal_end_dt) <= 0)
                                {//goalenddate is after this account end transaction date 
                                    // The whole history lies inside the window, so calc_delta over
                                    // every kept transaction, converted to the main currency and
                                    // rounded, is the saving and the loop is skipped.
                                    Int32 deltaTmp = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(calc_delta(tmpmoneytransacs), acc.currencyCode, dbcmds));
                                    if (addsaving)
                                        sum += deltaTmp;

                                    SavDelta savd = new SavDelta();
                                    savd.name = acc.label;
                                    savd.startdate = tranDate;
                                    savd.enddate = trDateEnd;
                                    savd.delta = deltaTmp;
                                    savd.docid = acc.docid;
                                    // Because entries are indexed by docid, a later write for the
                                    // same account replaces this one.
                                    savdeltasdict[acc.docid] = savd;
                                    all.savedelta = savdeltasdict;
                                    all.sum = sum.ToString();
                                    // Moves on to the next account without running the slicing
                                    // loop.
                                    continue;
                                }
                            }

                            // savTrans is trimmed down to the slice that calc_delta sums. r counts
                            // the items removed ahead of index i, so i - r stays the matching
                            // index in savTrans.
                            List<MoneyTransaction> savTrans = new List<MoneyTransaction>(tmpmoneytransacs);
                            int r = 0;
                            // Holds the latest transaction before the goal start. Each older one
                            // is removed from savTrans when a newer pre-start transaction arrives,
                            // so one pre-start transaction stays in the slice unless a transaction
                            // falls exactly on the start date.
                            MoneyTransaction removeTrans = new MoneyTransaction();
                            bool removeFlag = false;
                            for (int i = 0; i < tmpmoneytransacs.Count; i++)
                            {//for all transactions..
                                MoneyTransaction trans = tmpmoneytransacs[i];
                                tranDate = trans.transactionDate.ToString();

                                try
                                {
                                    trdatedt = WrapperDate.fromStringSortableDate(tranDate);
                                }
                                catch (Exception e)
                                {
                                    continue;
                                }

                                // Pre-window state. Example with t0 and t1 before the start and
                                // t2..t4 after it: t0 is remembered, t1 removes t0 (r = 1) and is
                                // remembered, and t2 keeps t1 because t2's date is not equal to
                                // the start, so savTrans holds t1..t4 from here on.
                                if (savFlag == 0)
                                {//not belonging to the goal dates so far..
                                    if (trdatedt.CompareTo(goal_start_dt) < 0)
                                    {// zoom to the goal start date
                                        if (removeFlag)
                                        {
                                            savTrans.Remove(removeTrans);
                                            r++;
                                        }
                                        removeTrans = trans;
                                        removeFlag = true;
                                        startDate = tranDate;
                                        continue;
                                    }


                                    // The first transaction at or after the start already lies
                                    // past the end, meaning the window falls between two
                                    // transactions, so the account gets no entry.
                                    if (trdatedt.CompareTo(goal_end_dt) > 0)
                                    {//if the date of the transaction is greater than the end date , break. 
                                        break;
                                    }

                                    // A transaction exactly on the start date makes the pending
                                    // pre-start transaction unnecessary, so that transaction is
                                    // removed too.
                                    if (trdatedt.CompareTo(goal_start_dt) == 0)
                                    {
                                        if (removeFlag)
                                        {
                                            savTrans.Remove(removeTrans);
                                            r++;
                                        }
                                        startDate = tranDate;
                                    }
                                    endDate = tranDate;// the end date of the slice is always the date of the last transaction

                                    // From here on the walk is in the in-window state.
                                    savFlag = 1;
                                    // If the account's last transaction is inside the window, the
                                    // rest of savTrans already forms the slice and is summed now.
                                    // The recorded end date is the current transaction's date, not
                                    // the last one's.
                                    if (trdateEnddt.CompareTo(goal_end_dt) <= 0)
                                    {//goalenddate is after this account end transaction date 
                                        Int32 deltaTmp = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(calc_delta(savTrans), acc.currencyCode, dbcmds));
                                        if (addsaving)
                                            sum += deltaTmp;

                                        SavDelta savd = new SavDelta();
                                        savd.name = acc.label;
                                        savd.startdate = startDate;
                                        savd.enddate = tranDate;
                                        savd.delta = deltaTmp;
                                        savd.docid = acc.docid;
                                        savdeltasdict[acc.docid] = savd;
                                        all.savedelta = savdeltasdict;
                                        all.sum = sum.ToString();

                                        break;
                                    }
                                    continue;
                                }

                                if (savFlag != 1)
                                {// for security against other conditions 
                                    break;
                                }

                                // A transaction dated exactly on the goal end is not part of the
                                // slice; it goes to the else branch and is cut off with the rest.
                                if (trdatedt.CompareTo(goal_end_dt) < 0)
                                {//goalenddate still not passed
                                    endDate = tranDate;
                                }
                                else
                                {//goalenddate ahead of time
                                    // Cuts savTrans from the current transaction to its end.
                                    // Continuing the example, if t4 is past the end then i = 4, r
                                    // = 1 and savTrans = [t1, t2, t3, t4], so RemoveRange(3, 1)
                                    // drops t4 and t1..t3 are summed.
                                    savTrans.RemoveRange(i - r, (savTrans.Count) - (i - r));
                                    Int32 deltaTmp = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(calc_delta(savTrans), acc.currencyCode, dbcmds));
                                    if (addsaving)
                                        sum += deltaTmp;

                                    SavDelta savd = new SavDelta();
                                    savd.name = acc.label;
                                    savd.startdate = startDate;
                                    savd.enddate = endDate;
                                    savd.delta = deltaTmp;
                                    savd.docid = acc.docid;
                                    savdeltasdict[acc.docid] = savd;
                                    all.savedelta = savdeltasdict;
                                    all.sum = sum.ToString();

                                    break;

                                }


                            }
                        }
                    }
                    else if (acc.accountType == "inv" || acc.accountType == "lo" || acc.accountType == "pr")
                    {//investment account or loan or property

                        addsaving = (acc.svgoal.ToLower() == "false") ? false : true;

                        // balanceCorrectionStart tracks the latest balance on or before the goal
                        // start, and balanceCorrectionEnd tracks the latest balance on or before
                        // the goal end. For these account types the delta is end balance minus
                        // start balance rather than a sum of transactions.
                        Double balanceCorrectionStart = 0;
                        Double balanceCorrectionEnd = 0;

                        Double startbalance = 0;
                        Double endbalance = 0;

                        string startDate = "";
                        string endDate = "";
                        int savFlag = 0;

                        crit.Clear();
                        crit["parentID"] = acc.docid;//all graphs of this account
                        crit["order"] = "dt";//sorted from oldest to newest
                        // Balance snapshots for this account, one row per date with its total,
                        // read oldest first by dt.
                        DataTable trans_table = dbcmds.db.SelectWhere("graphs", crit);

                        if (trans_table == null || trans_table.Rows == null || trans_table.Rows.Count == 0)
                        {//no graphs found
                            continue;
                        }
                        string tranDate = trans_table.Rows[0]["dt"].ToString();

                        if (tranDate == "")
                        {//transaction has no date - maybe never happens, but we check anyway
                            continue;
                        }

                        DateTime trdatedt = WrapperDate.fromStringSortableDate(tranDate);

                        // If even the first snapshot is dated after now, the whole account is
                        // skipped.
                        if (trdatedt.CompareTo(nowdt) > 0)
                        {//skip the transaction if it is in a wrong date
                            continue;
                        }


                        string trDateEnd = trans_table.Rows[(trans_table.Rows.Count) - 1]["dt"].ToString();
                        if (trDateEnd == "")
                        {//transaction has no date - maybe never happens, but we check anyway
                            continue;
                        }

                        DateTime trdateEnddt = WrapperDate.fromStringSortableDate(trDateEnd);


                        if (goal_end_dt.CompareTo(trdatedt) >= 0 && trdateEnddt.CompareTo(goal_start_dt) >= 0)
                        {//execute when the dates of the transactions  belong to the dates of the saving goal

                            //goalstartdate is either in this moneyaccount or in an earlier one
                            if (goal_start_dt.CompareTo(trdatedt) <= 0)
                            {
                                // The window starts at or before the first snapshot, so that
                                // snapshot's total, rounded to a whole number, is the start
                                // balance. A comma in the stored total is turned into a dot before
                                // it is parsed with WrapperNumber.nfi.
                                startbalance = Convert.ToInt32(Convert.ToDouble(trans_table.Rows[0]["total"].ToString().Replace(",", "."), WrapperNumber.nfi));
                                startDate = tranDate;
                                savFlag = 1;

                                if (trdateEnddt.CompareTo(goal_end_dt) <= 0)
                                {//goalenddate is after this account end transaction date 
                                    // The whole history lies inside the window, so the delta is
                                    // last total minus first total. Example: totals of 10000 at
                                    // the first snapshot and 12500 at the last give 2500 before
                                    // currency conversion.
                                    endbalance = Convert.ToDouble(trans_table.Rows[(trans_table.Rows.Count) - 1]["total"].ToString().Replace(",", "."), WrapperNumber.nfi);
                                    Int32 deltaTmp = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(endbalance - startbalance, acc.currencyCode, dbcmds));
                                    if (addsaving)
                                        sum += deltaTmp;

                                    SavDelta savd = new SavDelta();
                                    savd.name = acc.label;
                                    savd.startdate = tranDate;
                                    savd.enddate = trDateEnd;
                                    savd.delta = deltaTmp;
                                    savd.docid = acc.docid;
                                    savdeltasdict[acc.docid] = savd;
                                    all.savedelta = savdeltasdict;
                                    all.sum = sum.ToString();
                                    continue;
                                }
                            }


                            // Rows whose total fails invariant parsing are passed over without
                            // changing any state.
                            foreach (DataRow trans in trans_table.Rows)
                            {//for all transactions..
                                double balanceD = 0;
                                String dbalance = trans["total"].ToString();
                                if (WrapperNumber.TryParseDoubleInvariant(dbalance, out balanceD))
                                {
                                    tranDate = trans["dt"].ToString();

                                    trdatedt = WrapperDate.fromStringSortableDate(tranDate);

                                    if (savFlag == 0)
                                    {//not belonging to the goal dates so far..
                                        // Snapshots on or before the start only move the start
                                        // point, and the last of them supplies the start balance.
                                        if (trdatedt.CompareTo(goal_start_dt) <= 0)
                                        {
                                            startDate = tranDate;
                                            balanceCorrectionStart = Convert.ToDouble(trans["total"].ToString().Replace(",", "."), WrapperNumber.nfi);
                                            continue;
                                        }

                                        // The first snapshot after the start lies past the end, so
                                        // the window sits between two snapshots and the account
                                        // gets no entry.
                                        if (trdatedt.CompareTo(goal_end_dt) > 0)
                                        {//if the date of the transaction is greater than the end date , break. 
                                            break;
                                        }

                                        // The first snapshot after the start opens the slice, with
                                        // the last pre-start balance as its start.
                                        startbalance = balanceCorrectionStart;
                                        endDate = tranDate;
                                        balanceCorrectionEnd = Convert.ToDouble(trans["total"].ToString().Replace(",", "."), WrapperNumber.nfi);
                                        savFlag = 1;

                                        // When later snapshots pass the goal end, the loop carries
                                        // on in the in-window half to find the last balance on or
                                        // before the end.
                                        if (trdateEnddt.CompareTo(goal_end_dt) > 0)
                                        {//goalenddate ahead of time
                                            continue;
                                        }
                                        //the goalperiod has ended
                                        endbalance = Convert.ToDouble(trans_table.Rows[(trans_table.Rows.Count) - 1]["total"].ToString().Replace(",", "."), WrapperNumber.nfi);
                                        // Otherwise the account's final total is the end balance,
                                        // and the recorded end date is this snapshot's date.
                                        Int32 deltaTmp = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(endbalance - startbalance, acc.currencyCode, dbcmds));
                                        if (addsaving)
                                            sum += deltaTmp;

                                        SavDelta savd = new SavDelta();
                                        savd.name = acc.label;
                                        savd.startdate = startDate;
                                        savd.enddate = tranDate;
                                        savd.delta = deltaTmp;
                                        savd.docid = acc.docid;
                                        savdeltasdict[acc.docid] = savd;
                                        all.savedelta = savdeltasdict;
                                        all.sum = sum.ToString();

                                        break;
                                    }

                                    if (savFlag != 1)
                                    {// for security against other conditions 
                                        break;
                                    }

                                    // Unlike the deposit branch, a snapshot dated exactly on the
                                    // goal end still belongs to the slice.
                                    if (trdatedt.CompareTo(goal_end_dt) <= 0)
                                    {//goalenddate still not passed
                                        endDate = tranDate;
                                        balanceCorrectionEnd = Convert.ToDouble(trans["total"].ToString().Replace(",", "."), WrapperNumber.nfi);
                                    }
                                    else
                                    {//goalenddate ahead of time
                                        // At the first snapshot beyond the end, the last balance
                                        // on or before the end closes the slice. Example: a start
                                        // balance of 4000 and a last in-window total of 4600 give
                                        // 600.
                                        endbalance = balanceCorrectionEnd;
                                        Int32 deltaTmp = Convert.ToInt32(CurrencyHandler.ConvertToMainCurrency(endbalance - startbalance, acc.currencyCode, dbcmds));
                                        if (addsaving)
                                            sum += deltaTmp;

                                        SavDelta savd = new SavDelta();
                                        savd.name = acc.label;
                                        savd.startdate = startDate;
                                        savd.enddate = endDate;
                                        savd.delta = deltaTmp;
                                        savd.docid = acc.docid;
                                        savdeltasdict[acc.docid] = savd;
                                        all.savedelta = savdeltasdict;
                                        all.sum = sum.ToString();

                                        break;

                                    }
                                }

                            }
                        }
                    }

                }


                return serializer.Serialize(all);
            }
            catch (Exception e)
            {
                Email.sendMailToSupport("Error at CalcSavings", "user: " + userName + "Error: " + e.Message + "  at " + e.StackTrace);
                return "no sv";
            }

        }

        /// <summary>
        /// Net flow of a transaction list: sums ammount over every transaction whose accas is not
        /// "sp", and amounts that fail invariant parsing add nothing. Example: 200, -75 and an "sp"
        /// transfer of 1000 give 125. An empty list gives 0.
        /// </summary>
        public static double calc_delta(List<MoneyTransaction> trans_table)
        {
            double sum = 0.0;
            foreach (MoneyTransaction tran in trans_table)
            {
                if (tran.accas != "sp")
                {//do not count transfer transactions as income or expense           
                    double balanceD = double.NaN;
                    if (WrapperNumber.TryParseDoubleInvariant(tran.ammount.ToString(), out balanceD))
                    {
                        sum += balanceD;
                    }
                }
            }
            return sum;
        }
        /// <summary>
        /// Appends to trans a MoneyTransaction for each usable row of trans_table, filling in a
        /// balance where the row lacks one. Rows are taken in table order, and a missing balance is
        /// derived from the latest kept transaction of the same account. The rows therefore need to
        /// be ordered oldest first within each account for the result to be a running balance.
        /// </summary>
        public static void fill_miss_balance(DataTable trans_table, List<MoneyTransaction> trans)
        {
            // Latest kept transaction for each accountID, used as the base for the next derived
            // balance. It stores derived values too, so consecutive rows without a balance chain
            // from one another.
            Dictionary<string, MoneyTransaction> transactionPerAccount = new Dictionary<string, MoneyTransaction>();
            foreach (DataRow row in trans_table.Rows)
            {          
                string accountID = row["accountID"].ToString();
                // Rows without an account id are ignored, because no balance chain can be kept for
                // them.
                if (accountID.Length == 0)
                    continue;

                double balance_d = double.NaN; 
                bool balance_conv = WrapperNumber.TryParseDoubleInvariant(row["balance"].ToString(), out balance_d);
                // A parsed NaN is treated the same as a missing balance.
                balance_conv &= !double.IsNaN(balance_d);
                if (!balance_conv)
                { 
                    if (transactionPerAccount.ContainsKey(accountID))
                    {
                        //balance not found - calc balance after last transaction
                        double ammount_d = double.NaN;
                        bool conv = WrapperNumber.TryParseDoubleInvariant(row["ammount"].ToString(), out ammount_d);
                        // A row without a balance whose amount does not parse is dropped.
                        if (!conv)
                            continue;

                        // Example: the previous kept row of this account has balance 1000 and this
                        // row's ammount is -250, so this row's balance becomes 750.
                        balance_d = transactionPerAccount[accountID].balance + ammount_d;
                    }
                }


                MoneyTransaction tmt = new MoneyTransaction(row, false);

                // Rows with no dorder, or whose balance_d is still NaN, are not added and do not
                // update the chain.
                if (tmt.dorder == null || tmt.dorder.Length == 0 || double.IsNaN(balance_d))
                {//wrong date of transaction -> cant be used in spending page. Skip this transaction.
                    continue;
                }
                else
                {                             
                    // The account id and balance worked out above replace whatever the constructor
                    // set.
                    tmt.accountID = accountID;
                    tmt.balance = balance_d;
                    trans.Add(tmt);

                    transactionPerAccount[accountID] = tmt;//update the transaction for an account                  
                }
            }
        }
    }


}
