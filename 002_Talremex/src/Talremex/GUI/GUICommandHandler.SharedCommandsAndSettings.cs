/*
 * Routes string commands from the GUI layer to report, alert, labeling, transaction, data-file and
 * settings handlers, and keeps a per-user plan and settings store. handleCommands takes either one
 * command or a JSON array of commands paired by position with a JSON array of arguments. For an
 * array it calls handleCommand for each element, collects each reply in resps and counts "wait"
 * replies before set_responses builds the final reply. sharedHandleCommand splits a
 * "***"-separated command, dispatches on its first part and returns false for names it does not
 * know. Most branches key the database on sii.encemail, so setSii must succeed before user
 * commands run. The static helpers read and write label/value rows in the userSettings table and
 * move a legacy single "settings" row into separate rows.
 */
namespace Talremex.GUI
{
    using Google.Apis.Services;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using Talremex.Cloud;
    using Talremex.DataExtraction;
    using Talremex.DataExtraction.Integration;
    using Talremex.DataExtraction.Web;
    using Talremex.Database;
    using Talremex.MoneyManager;
    using Talremex.Reports;

    [System.Runtime.InteropServices.ComVisible(true)]
    public partial class GUICommandHandler
    {
        /// <summary>
        /// Signed-in user info. It is null until setSii succeeds, or after setSii fails; branches
        /// that need a user either test it or read sii.encemail through it.
        /// </summary>
        public FFUser.signInInfo sii;
        public int numUnlabeled;
        /// <summary>
        /// Zero-based position of the command being handled in the current batch; every
        /// handleCommands call resets it.
        /// </summary>
        protected int resp_num;
        /// <summary>
        /// Number of commands in the current batch that replied "wait"; it is reset on each
        /// handleCommands call.
        /// </summary>
        protected int resp_in_waiting;
        public GUIManager guimanager;
        public ServerConection server;

        private BackgroundWorker openfileImport_backgroundWorker1;
        private BackgroundWorker fileImport_backgroundWorker1;

        public WebMacroAction wa;
        private WebMacroSequence sequence;
        private WebMacroSequence go_sequence;
        private WebMacroSequence server_sequence;
        private MoneyWebSite webpage_last;
        private MoneyWebSite website;
        private MoneyWebSite website_play;
        private Dictionary<string, object> robot_connection;
        private DataTable websTable;
        private FFUser.signInInfo sii_temp;

        public bool _autodownloading_inbackground;
        public bool robot_autodownloading;
        private int downloadedNewTransactions;

        public bool getTagLabelsWaiting;
        public bool finish_autodownload_after_getTagLabelsWaiting;
        Process keyboardProc;
        private Encoding importEncoding;
        private ImportObject importObject;
        private List<MoneyAccount> accounts;
        private MoneyAccount account_last;
        private bool favicon_found;

        public static GUICommandHandler getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Returns the plan stored under label "plan" in the user's userPlan table, deserialized
        /// into a string dictionary. It returns an empty dictionary when nobody is signed in, no
        /// row matches, or the row has no "value" column or value.
        /// </summary>
        public Dictionary<string, string> getPlanDic()
        {
            var plan_dic = new Dictionary<string, string>();
            if (sii != null)
            {
                var udc = UsersData.getDBCommands(sii.encemail);
                var wher = new Dictionary<string, object>();
                wher.Add("label", "plan");
                var user_plans = udc.db.SelectWhere("userPlan", wher);
                // Each part of this check guards the next, so a missing table, row or column gives
                // the empty dictionary instead of an exception.
                if (user_plans != null && user_plans.Rows != null && user_plans.Rows.Count > 0 && user_plans.Columns != null && user_plans.Columns.Contains("value") && user_plans.Rows[0]["value"] != null)
                {
                    var plan_s = user_plans.Rows[0]["value"].ToString();
                    plan_dic = ser.Deserialize<Dictionary<string, string>>(plan_s);
                }
            }
            return plan_dic;
        }

        
        /// <summary>
        /// Normalizes a serialized plan and returns it re-serialized. A missing name becomes
        /// "trial" and a missing trialexp_type becomes "standard". For trials it also writes the
        /// days remaining into "dl". Example: with trialduration 62 and signupdate 10 days ago, dl
        /// is 52; with signupdate 70 days ago, 62 - 70 = -8, so name becomes "trialexp" and dl
        /// becomes "0".
        /// </summary>
        public string setPlan_daysleft(string upd_plan)
        {
            var plan_dic = new Dictionary<string, string>();
            plan_dic = ser.Deserialize<Dictionary<string, string>>(upd_plan);
            if (!plan_dic.ContainsKey("name"))
            {
                plan_dic["name"] = "trial";
            }
            if (!plan_dic.ContainsKey("trialexp_type"))
            {
                plan_dic["trialexp_type"] = "standard";
            }
            if (plan_dic["name"] == "trial") //---------check trial status---------------
            {
                int trial_duration = 62;
                if (plan_dic.ContainsKey("trialduration"))
                {
                    // When the stored value is not a number, TryParse sets trial_duration to 0, so
                    // the trial counts as already over unless signupdate lies in the future.
                    int.TryParse(plan_dic["trialduration"], out trial_duration);
                }
                // Writes the duration back so the returned plan always carries trialduration,
                // either the default 62 or the parsed value.
                plan_dic["trialduration"] = trial_duration.ToString(); //make sure it exits
                // With no signupdate, the signup counts as now, so the difference is zero and dl
                // equals the full duration.
                DateTime signup_date = DateTime.UtcNow;
                if (plan_dic.ContainsKey("signupdate"))
                {
                    // Convert.ToDateTime throws on a string it cannot parse, and the exception
                    // leaves this method.
                    signup_date = Convert.ToDateTime(plan_dic["signupdate"]);
                }
                DateTime upd = DateTime.UtcNow;
                TimeSpan diff_upd = upd - signup_date;
                // TimeSpan.Days counts only whole days and drops partial ones, so 2.9 elapsed days
                // subtract 2.
                int days_left = trial_duration - diff_upd.Days;
                plan_dic["dl"] = days_left.ToString();
                if (days_left <= 0)
                {
                    plan_dic["name"] = "trialexp";
                    plan_dic["dl"] = "0";
                }
            }
            var restr_plan = ser.Serialize(plan_dic);
            return restr_plan;
        }

        /// <summary>
        /// Runs one command, or a batch when cmd starts with "[". In a batch, cmd is a JSON array
        /// of command strings and arg is a JSON array of arguments in the same order. Each
        /// element's reply goes into resps, and set_responses produces the combined reply returned
        /// in rsp.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
        public void handleCommands (String cmd, String arg, out string rsp)  {
            // Batch state lives in fields, so it is cleared here before anything else runs,
            // letting each call start from an empty reply list.
            resp_num = 0;
            resp_in_waiting = 0;
            resps.Clear();
            rsp = "";
            if (cmd.StartsWith("[")) {
                object cmds = ser.DeserializeObject(cmd);
                object args = ser.DeserializeObject(arg);
                // Arguments are matched to commands by position. When the argument array is
                // shorter, the remaining commands get "", as do null arguments.
                var argEnum = ((IEnumerable)args).GetEnumerator();
                argEnum.Reset();
                if (cmds.GetType().GetInterface("IEnumerable") != null) {
                    int resp_num_ = -1;
                    foreach (object _cmd in (IEnumerable)cmds) {
                        // The index advances for every element, including null elements. A null
                        // element adds no entry to resps, so resp_num and the position in resps
                        // can differ after one.
                        resp_num = ++resp_num_;
                        if (_cmd != null) {
                            string cmdS = _cmd.ToString();
                            string _arg = "";
                            if (argEnum.MoveNext() && argEnum.Current != null) {
                                _arg = argEnum.Current.ToString();
                            }
                            rsp = "";
                            // A throwing command is recorded as "error", so the rest of the batch
                            // still runs and keeps its position.
                            try {
                                this.handleCommand(cmdS, _arg, out rsp);
                            } catch (Exception err) {
                                rsp = "error";
                            }
                            resps.Add(rsp);
                            // A "wait" reply is counted so the combined response can tell how many
                            // replies are still pending.
                            if (rsp == "wait") {
                                resp_in_waiting += 1;
                            }
                        }
                    }
                    // When building the combined reply throws, set_responses is called once more
                    // after rsp is set to "error"; an exception from that second call leaves this
                    // method.
                    try {
                        this.set_responses(out rsp);
                    } catch (Exception erro) {
                        rsp = "error";
                        this.set_responses(out rsp);
                    }
                }
            } else {
                // A single command runs without a try block, so its exceptions reach the caller.
                this.handleCommand(cmd, arg, out rsp);
            }
        }

        /// <summary>
        /// Deserializes the sign-in info sent by the GUI. On any failure it sets sii to null, so
        /// later commands behave as if nobody is signed in.
        /// </summary>
        public void setSii(String sii_str)
        {
            try
            {
                sii = ser.Deserialize<FFUser.signInInfo>(sii_str);
            }
            catch
            {
                sii = null;
            }
        }

        /// <summary>
        /// Writes a JSON click log through UsersData.debugLogger under the "ulog" name. clickLogS
        /// below does the same for callers that have no instance.
        /// </summary>
        public void clickLog(String json_log)
        {
            UsersData.debugLogger("ulog", json_log);
        }

        public static void clickLogS(String json_log)
        {
            UsersData.debugLogger("ulog", json_log);
        }

        /// <summary>
        /// Handles the commands shared by the GUI handlers. It returns true when the name is known,
        /// even if rsp stays "", and false from the default branch so the caller can try other
        /// handlers. The command is split on "***": command[0] selects the branch, and loadData and
        /// saveData read a data key from command[1] and an optional "cu" from command[2].
        /// </summary>
        public bool sharedHandleCommand(string Command, string Argument, out string rsp)
        {
            string[] command = Command.Split(new string[] { "***" }, StringSplitOptions.None);
            rsp = "";
            // uid stays null when nobody is signed in, and several branches pass that null on to
            // their handlers.
            string uid = null;
            if (sii != null)
            {
                    uid = sii.encemail;
            }

            switch (command[0])
            {
                case "clickLog":
                    clickLog(Argument);
                    break;

                 case "GetAccountsSummary":
                    {
                        // Argument holds "***"-separated parts: start month, start year, end
                        // month, end year, then two values passed on unchanged. Int32.Parse throws
                        // if a number is missing or malformed.
                        var idx = Argument.Split(new string[] { "***" }, StringSplitOptions.None);
                        var month_Ref = new DateTime(Int32.Parse(idx[1]), Int32.Parse(idx[0]), 1);
                        var month_end = new DateTime(Int32.Parse(idx[3]), Int32.Parse(idx[2]), 1);
                        // The end date becomes the last day of the end month: the first of the
                        // next month minus one day. For month 2 of a leap year that is the 29th;
                        // for month 12 it rolls into January of the next year and back to the
                        // 31st.
                        var nextMonth = month_end.AddMonths(1);
                        month_end = nextMonth.AddDays(-1);
                        rsp = ser.Serialize(Reports.GetAccountsSummary(uid, month_Ref, month_end, idx[4], idx[5]));                        

                    }
                    break;

                case "RecalcSavings":
                    rsp = SavingHandler.CalcSavings(uid);
                    break;

                case "Alerts":
                    rsp = AlertsHandler.CreateAlertsList(uid, Argument);
                    break;

                case "DiscardAllAlerts":
                    AlertsHandler.DiscardAllAlerts(uid);
                    break;

                case "DiscardOneAlert":
                    AlertsHandler.DiscardOneAlert(uid, Argument);
                    break;
                    //-----BEGINS: Alert helpers-------
                case "GetUpdNextTrans":
                    AlertsHandler.GetUpdNextTrans(uid, Argument);
                    break;
                    //-----ENDS: Alert helpers-------
                case "splitTransAdd":
                    DataIntegrator.splitTransAdd(uid, Argument);
                    break;

                case "splitTransDelete":
                    rsp = DataIntegrator.splitTransDelete(uid, Argument);
                    break;

                case "splitTransUpdate":
                    DataIntegrator.splitTransUpdate(uid, Argument);
                    break;

                case "CCPayments":
                    AutoLabeler.labelUnlabeledCCPayments(uid);
                    break;

                case "labelExisting":
                    rsp = ser.Serialize(AutoLabeler.labelExistingData(Argument, uid));
                break;

                case "similarTransNum":
                    rsp = AutoLabeler.getSimilarTransNum(Argument, uid).ToString();
                    break;

                case "getAllAccChart":
                    rsp = DataGraph.getAllAccChart(Argument, uid);
                    break;

               case "loadGraph":
                    // The reply starts with one space. Each graph row adds "|" followed by item 1,
                    // a comma and item 4, so two rows give " |a,b|c,d" and no rows give " ".
                    String gs = " ";
                    CBJSONSerializer cbjser = new CBJSONSerializer();
                    var dbcomm_3 = UsersData.getDBCommands(uid);
                    // The JSON object in Argument is used directly as the filter on the graphs
                    // table.
                    var wher = (Dictionary<string, object>)cbjser.DeserializeObject(Argument);
                    var gs_r = dbcomm_3.db.SelectWhere("graphs", wher);
                    if (gs_r != null && gs_r.Rows != null && gs_r.Rows.Count > 0)
                    {
                        for (int r=0; r < gs_r.Rows.Count; r++)
                        {
                            gs += "|" + (String)gs_r.Rows[r].ItemArray[1] + "," + (String)gs_r.Rows[r].ItemArray[4];
                        }
                    }
                    rsp = gs; 
                    break;

                case "loadData":
                    {
                        string ud = "";
                        String user = "";
                        // With "cu" as the third part, the key is loaded for the signed-in user.
                        // Otherwise user is "", and uid is not passed. On a failed load rsp stays
                        // "".
                        if (command.Length > 2 && command[2] == "cu") //Current User
                        {
                            user = uid;
                        }
                        if (UsersData.loadData(command[1], out ud, user))
                        {
                            rsp = ud;
                        }
                        break;
                    }

                case "saveData":
                    {
                        String user = "";
                        if (command.Length > 2 && command[2] == "cu") //Current User
                        {
                            user = uid;
                        }
                        // Like loadData, "cu" stores the data for the signed-in user. A failed
                        // save replies "error" and a successful one replies "".
                        if (UsersData.saveData(command[1], Argument, user) == false)
                        {
                            rsp = "error";
                        }
                        break;
                    }
                case "syncData":
                    // Without a signed-in user nothing is synced and rsp stays "".
                    if (sii != null)
                    {
                        string rspS;
                        if (UsersData.syncData(Argument, out rspS, uid))
                        {
                            rsp = rspS;
                        }
                        else
                        {
                            rsp = "error";
                        }
                    }
                    break;

                case "loadScript":
                    // Names that resolve outside the lib folder, such as "../x", are refused and
                    // rsp stays "".
                    if (!IsWithinLibFolder(Argument))
                    {
                        break;
                    }
                    rsp = GlobalData.ReadFile("lib/" + Argument);
                    break;

                case "loadUserSettings":
                    // Replies "error" both when nobody is signed in and when the user has no
                    // settings rows.
                    if (sii == null)
                    {
                        rsp = "error";
                        break;
                    }
                    var userSettings = new Dictionary<string, string>();
                    var dbc = UsersData.getDBCommands(sii.encemail);
                    userSettings = GetUserSettings(dbc);
                    if (userSettings.Count == 0)
                    {
                        rsp = "error";
                        break;
                    }
                    rsp = CBJSONSerializer.instance.Serialize(userSettings);
                    break;

                case "saveUserSettings":
                    if (sii == null)
                    {
                        break;
                    }
                    var dbcomm_4 = UsersData.getDBCommands(sii.encemail);
                    // Argument is a JSON object of label/value pairs. Only labels whose value
                    // differs, ignoring case, are written. A null value is stored as "", and
                    // labels not in Argument are left as they are.
                    Dictionary<string, string> newS = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(Argument);
                    var oldS = GetUserSettings(dbcomm_4);
                    foreach (KeyValuePair<string, string> set in newS)
                    {
                        var setValue = set.Value == null ? "" : set.Value;
                        if (oldS.ContainsKey(set.Key))
                        {
                            if ((oldS[set.Key] == null ? "" : oldS[set.Key].ToLower()) == setValue.ToLower())
                            {
                                continue;
                            }
                        }

                        UpdateUserSetting(dbcomm_4, set.Key, setValue);
                    }
                    // CurrencyHandler.init is called after all writes, so it runs against the
                    // settings just stored.
                    CurrencyHandler.init(dbcomm_4);
                    break;

                case "destroyall":
                    {
                        // Each table and its del_ counterpart get a delete call with the same
                        // empty condition dictionary. Afterwards the sync timestamps of every
                        // cloud for this user are reset.
                        var dbc_DAll = UsersData.getDBCommands(sii.encemail);
                       
                        var wher_DAll = new Dictionary<string, object>();

                        dbc_DAll.delete("del_transactions", ref wher_DAll);
                        dbc_DAll.delete("transactions", ref wher_DAll);

                        dbc_DAll.delete("del_graphs", ref wher_DAll);
                        dbc_DAll.delete("graphs", ref wher_DAll);

                        dbc_DAll.delete("del_moneywebsites", ref wher_DAll);
                        dbc_DAll.delete("moneywebsites", ref wher_DAll);

                        dbc_DAll.delete("del_sequences", ref wher_DAll);
                        dbc_DAll.delete("sequences", ref wher_DAll);

                        dbc_DAll.delete("del_moneyaccounts", ref wher_DAll);
                        dbc_DAll.delete("moneyaccounts", ref wher_DAll);

                        CloudService.resetAllClouds_SyncLastTimeStamp(sii);

                        break;
                    }
                case "get_forexRates":
                    string fx;
                    // Reads the "fxrates" data key; the second one reads "lng." plus Argument.
                    // Both return whatever loadData put in the out value.
                    UsersData.loadData("fxrates", out fx);
                    rsp = fx;
                    break;
                case "get_lng":
                    string lng_als;
                    UsersData.loadData("lng." + Argument, out lng_als);
                    rsp = lng_als;
                    break;
                case "updateAccCurr":
                    // Argument is JSON with currencyCode and accountID. Every transaction row with
                    // that accountID gets the new currencyCode, and the update result is returned
                    // as text.
                    var uATransPar = (Dictionary<string, object>)ser.DeserializeObject(Argument);
                    var uaTransDic = new Dictionary<string, object>();
                    uaTransDic.Add("currencyCode", uATransPar["currencyCode"]);
                    var wherUC = new Dictionary<string, object>();
                    wherUC.Add("accountID", uATransPar["accountID"]);
                    var dbc1 = UsersData.getDBCommands(sii.encemail);
                    var resUC = dbc1.update("transactions", ref uaTransDic, wherUC);
                    rsp = resUC.ToString();
                    break;
                case "setAccBalFromStartBal":
                    var uABFSB = (Dictionary<string, object>)ser.DeserializeObject(Argument);
                    var uABFSBW = new Dictionary<string, object>();
                    // The account is looked up by docid equal to the given accountID. If no row
                    // matches, rsp stays "".
                    uABFSBW["docid"] = uABFSB["accountID"];
                    var dbc2 = UsersData.getDBCommands(sii.encemail);
                    var acc_dtbl = dbc2.db.SelectWhere("moneyaccounts", uABFSBW);
                    if (acc_dtbl == null || acc_dtbl.Rows == null || acc_dtbl.Rows.Count == 0)
                    {
                        break;
                    }
                    var ac2 = new MoneyAccount(acc_dtbl.Rows[0]);
                    // The caller must send the start balance under the key "sartBalance", spelled
                    // exactly so.
                    rsp = ac2.recalcBalanceFromStartBalance(uABFSB["sartBalance"].ToString(), sii.encemail);
                    break;
                case "load_lng":
                    // The same lib-folder check as loadScript: only files that resolve inside lib
                    // are read.
                    if (!IsWithinLibFolder(Argument))
                    {
                        break;
                    }
                    rsp = GlobalData.ReadFile("lib/" + Argument);
                    break;
                case "getBanksList":
                    var ps_dbc = UsersData.getGlobalDBCommands("ps");
                    Dictionary<string, object> ps_where = new Dictionary<string, object>();
                    // The "seqid:<>" condition with an empty value is passed to SelectWhere. If
                    // that returns rows, they go back as JSON; otherwise the reply is the embedded
                    // lib_ps_js content.
                    ps_where.Add("seqid:<>", "");
                    var ps_table = ps_dbc.db.SelectWhere("publicsites", ps_where);
                    if (ps_table != null && ps_table.Rows.Count > 0)
                    {
                        rsp = CBJSONSerializer.instance.DataTableToJson(ps_table);
                        break;
                    }
                    rsp =  FileEmbedder.lib_ps_js.contentString;
                    break;


                case "getPublicWebsites":
                    var site_name = Argument.ToLower();
                    site_name = site_name.Trim();
                    if (site_name.StartsWith("http") || site_name.StartsWith("www"))
                    {
                        site_name = site_name.Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
                        var parts = site_name.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 0)
                        {
                            var nm = parts[0];
                            nm = nm.Trim();
                            if (nm.Length > 0)
                            {
                                site_name = nm;
                            }
                        }
                    }
                    // This test uses the raw Argument, not site_name. A whitespace-only argument
                    // therefore passes with an empty site_name, and Contains("") then matches
                    // every embedded site.
                    if (Argument == "")
                    {
                        break;
                    }
                    var dbc_pl = UsersData.getGlobalDBCommands("ps");
                    var cols = new List<List<string>>();
                    var col = new List<string>() { 
                      "domain",
                      "desc"
                    };
                    var where_pl = new Dictionary<string, object>();
                    // The filter asks for OR matching of the term as a wildcard pattern against
                    // domain, desc and desc_loc, with "order" set to "desc".
                    where_pl.Add("order", "desc");
                    where_pl.Add("action", "OR");
                    where_pl.Add("domain", "*" + site_name + "*");
                    where_pl.Add("desc", "*" + site_name + "*");
                    where_pl.Add("desc_loc", "*" + site_name + "*");

                    var table = dbc_pl.db.SelectWhere("publicsites", where_pl);
                    List<Dictionary<string, object>> found = new List<Dictionary<string, object>>();
                    // Matches from the embedded list come first in the reply and database rows
                    // follow. A site found in both places appears twice.
                    List<Dictionary<string, object>> sites = CBJSONSerializer.instance.Deserialize<List<Dictionary<string, object>>>(FileEmbedder.lib_ps_js.contentString);

                    foreach (Dictionary<string, object> site in sites)
                    {
                        if (site["domain"].ToString().Contains(site_name) ||
                          site["desc"].ToString().Contains(site_name)||
                          site["desc_loc"].ToString().Contains(site_name)
                          )
                        {
                          found.Add(site);
                        }
                    }
                    if (table != null)
                        foreach (DataRow row in table.Rows)
                            found.Add(System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.Cast<DataColumn>(table.Columns), c => c.ColumnName, c => row[c]));
                    // When nothing matches, rsp stays "".
                    if (found.Count <= 0)
                    {
                        break;
                    }
                    rsp = CBJSONSerializer.instance.Serialize(found);
                    break;

                case "moveAllTrans":
                    var idx1 = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(Argument);
                    var acc_id_from = idx1["fromacc"];
                    var acc_id_to = idx1["toacc"];
                    // Argument gives the source and target account ids as "fromacc" and "toacc".
                    // The result of mergeAccounts is not used, and the reply is "ok" whenever the
                    // call returns.
                    var ma_rt = DataIntegrator.mergeAccounts(acc_id_from, acc_id_to, sii.encemail);
                    rsp = "ok";
                    break;
                case "getTransAutoComplete":
                    if (sii == null)
                    {
                        break;
                    }
                    var dbc3 = UsersData.getDBCommands(sii.encemail);
                    var wher3 = new Dictionary<string, object>();
                    // Looks for the newest transaction whose description starts with Argument: a
                    // prefix wildcard, highest docid first, one row at most.
                    wher3.Add("description", Argument + "*");
                    wher3.Add("order", "docid desc");
                    wher3.Add("limit", "1");
                    var autoComplRes = dbc3.db.SelectWhere("transactions", wher3);
                    var mtr = new MoneyTransaction();
                    if (autoComplRes != null && autoComplRes.Rows.Count != 0)
                    {
                        mtr = new MoneyTransaction(autoComplRes.Rows[0], false); 
                        // The description is copied from the row after the transaction is built
                        // from it, so the reply always carries the stored text.
                        mtr.description = autoComplRes.Rows[0]["description"].ToString();
                        rsp = CBJSONSerializer.instance.Serialize(mtr);
                         break;
                    }
                    rsp = "";
                    break;
                
                case "delDblTrans":
                     if (sii == null)
                    {
                        break;
                    }
                    // Both this branch and findRecurrencies return their DataIntegrator result as
                    // text, and both leave rsp "" when nobody is signed in.
                    rsp =DataIntegrator.recognizeAndRemoveDuplicatetransaction(sii.encemail).ToString();
                    break;
                case "findRecurrencies":
                    if (sii == null)
                    {
                        break;
                    }
                    rsp = DataIntegrator.findRecurrencies(sii.encemail).ToString();
                    break;
                case "verifyGltPass":
                    {
                        if (sii == null)
                        {
                            break;
                        }
                        // This local sii_temp hides the field of the same name, so the check
                        // leaves both the field and sii unchanged. The reply is "ok" only when the
                        // current email together with the password in Argument authenticates;
                        // otherwise it is "".
                        FFUser.signInInfo sii_temp = new FFUser.signInInfo();
                        sii_temp.email = sii.email;
                        sii_temp.pass = Argument;
                        FFUser.initSII(sii_temp);
                        if (FFUser.authenticate(sii_temp) == false)
                        {
                            break;
                        }
                        rsp = "ok";
                        break;
                    }
                // A known name with no action: the method returns true with an empty reply.
                case "is_debugmode":
                    break;

                default:
                    {
                        return false;
                    }

            }
            return true;
        }

        /// <summary>
        /// Finds the user without an instance. It reads the sign-in info saved under the "lu" data
        /// key, opens that user's database and looks up the setting. It returns "" when nothing is
        /// saved.
        /// </summary>
        public static String GetUserSetting(string key)
        {
            string confS;
            UsersData.loadData("lu", out confS);
            if (confS != "")
            {
                var sii = ser.Deserialize<FFUser.signInInfo>(confS);
                DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
                return GetUserSetting(dbc, key);
            }
            return "";
        }

        public static String GetUserSetting(DataBaseCommands dbc, string key)
        {
            bool fakeIt = false;
            return GetUserSetting(dbc, key, out fakeIt);
        }

        /// <summary>
        /// Returns the value of the first userSettings row with the given label. When no row
        /// matches it returns "" and sets exits to false, so callers can tell a missing setting
        /// from an empty value.
        /// </summary>
        public static String GetUserSetting(DataBaseCommands dbc, string key, out bool exits)
        {
            exits = true;
            var where = new Dictionary<string, object>();
            where.Add("label", key);
            DataTable setting = dbc.db.SelectWhere("userSettings", where);
            if (setting != null && setting.Rows.Count != 0)
            {
                    return setting.Rows[0]["value"].ToString(); 
            }
            exits = false;
            return "";
        }

        /// <summary>
        /// Builds a label-to-value map. Rows come newest docid first, and only the first row seen
        /// for each label is kept. Example: rows (5, theme, dark) and (3, theme, light) give theme
        /// = dark.
        /// </summary>
        public static Dictionary<string, string> GetUserSettings(DataBaseCommands dbc)
        {
            var userSettings = new Dictionary<string, string>();
            var where = new Dictionary<string, object>();
            where.Add("order", "docid desc");
            var setting_table = dbc.db.SelectAll("userSettings", ref where);
            if (setting_table != null && setting_table.Rows.Count != 0)
            {
                foreach (DataRow row in setting_table.Rows)
                {
                    var label = row["label"].ToString();
                    var val = row["value"].ToString();
                    if (!userSettings.ContainsKey(label))
                    {
                        userSettings[label] = val;
                    }
                }
                // A "settings" row holds a legacy JSON object of all settings. Its entries are
                // written as separate rows, the table is read again to pick up labels not yet in
                // the map, and the "settings" key is then dropped from the result.
                if (userSettings.ContainsKey("settings"))
                {
                    var set1liner = CBJSONSerializer.instance.Deserialize<Dictionary<string, object>>(userSettings["settings"]);
                    convertSettingsTableToNew(dbc, set1liner);
                    setting_table = dbc.db.SelectAll("userSettings", ref where);
                    if (setting_table != null && setting_table.Rows.Count != 0)
                    {
                        foreach (DataRow row in setting_table.Rows)
                        {
                            var label = row["label"].ToString();                            
                            if (!userSettings.ContainsKey(label))
                            {
                                userSettings[label] = row["value"].ToString();
                            }
                        }
                    }
                    userSettings.Remove("settings");
                } 
            }
            return userSettings;
        }
        
        /// <summary>
        /// Returns raw row values, not strings. There is no ordering, so when a label repeats, the
        /// last row read wins. If fewer than 10 labels exist and one is "settings", the whole
        /// result is replaced by that row's legacy JSON object.
        /// </summary>
        public static Dictionary<string, object> GetUserSettingsO(DataBaseCommands dbc)
        {
            var userSettings = new Dictionary<string, object>();
            var where = new Dictionary<string, object>();
            var setting_table = dbc.db.SelectAll("userSettings", ref where);
            if (setting_table != null && setting_table.Rows.Count != 0)
            {
                foreach (DataRow row in setting_table.Rows)
                {
                    userSettings[row["label"].ToString()] = row["value"];
                }
                if ((userSettings.Count<10)&&userSettings.ContainsKey("settings"))
                {
                    userSettings = CBJSONSerializer.instance.Deserialize<Dictionary<string, object>>(userSettings["settings"].ToString());
                }
            }
            return userSettings;
        }

        /// <summary>
        /// Writes each legacy entry as its own row with forceUpdate set, storing null as "". It
        /// then deletes the "settings" row so the conversion is not repeated.
        /// </summary>
        private static void convertSettingsTableToNew(DataBaseCommands dbc, Dictionary<string, object> value_dic_old)
        {

            foreach (var s_val in value_dic_old)
            {
                UpdateUserSetting(dbc, s_val.Key, s_val.Value == null ? "" : s_val.Value.ToString(), true);
            }
            var wher = new Dictionary<string, object>(); ;
            wher.Clear();
            wher["label"] = "settings";
            dbc.delete("userSettings", ref wher, true);
        }

        /// <summary>
        /// Converts value with ToString and uses the default flags: no forced update, timestamp
        /// changes allowed.
        /// </summary>
        public static void UpdateUserSetting(DataBaseCommands dbc, string key, object value)
        {
            UpdateUserSetting(dbc, key, value.ToString());
        }

        /// <summary>
        /// Inserts the label when no row exists; on that path forceUpdate and dontChangeTimeStamp
        /// are ignored. Otherwise it updates only when forced or when the value changed ignoring
        /// case, so "Dark" to "dark" is skipped unless forced.
        /// </summary>
        public static void UpdateUserSetting(DataBaseCommands dbc, string key, string value,bool forceUpdate = false, bool dontChangeTimeStamp=false)
        {
            bool exits = false;
            
            var saved_value = GetUserSetting(dbc, key,out exits);
            if (!exits)
            {
                //- add it instead of update it
                var wher2 = new Dictionary<string, object>();
                wher2.Add("label", key);
                wher2.Add("value", value);
                dbc.insert("userSettings", ref wher2);
                return;
            }
            if (forceUpdate||(saved_value.ToLower() != value.ToLower()))
            {
                var wher = new Dictionary<string, object>();
                wher.Add("label", key);
                wher.Add("value", value);
                // With dontChangeTimeStamp, the update also sets ts to "0" and tss to "clr"
                // alongside label and value.
                if (dontChangeTimeStamp)
                {
                    wher.Add("ts", "0");
                    wher.Add("tss", "clr");
                }
                var where = new Dictionary<string, object>();
                where.Add("label", key);
                dbc.update("userSettings", ref wher, where);
            }
        }

        /// <summary>
        /// Checks that "lib/" plus the name resolves to a path inside the lib folder under the
        /// current directory. For example "sub/a.js" passes and "../a.js" fails; an empty name
        /// fails too.
        /// </summary>
        private static bool IsWithinLibFolder(string relativeName)
        {
            if (string.IsNullOrEmpty(relativeName))
            {
                return false;
            }
            try
            {
                // The trailing separator keeps a sibling folder such as "libX" from passing the
                // prefix test.
                string libRoot = System.IO.Path.GetFullPath("lib").TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                string target = System.IO.Path.GetFullPath("lib/" + relativeName);
                return target.StartsWith(libRoot, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any error while resolving the path, for example from invalid characters, counts
                // as outside the folder.
                return false;
            }
        }

    }


}
