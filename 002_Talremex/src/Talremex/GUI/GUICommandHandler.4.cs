namespace Talremex.GUI
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Windows.Forms;
    using System.Web;
    using System.Web.Script.Serialization;
    using System.Runtime.InteropServices;
    using System.Diagnostics;
    using System.Security.Cryptography;
    using System.Web.UI;
    using System.Linq;

    using Talremex.Database.HTTP;
    using Talremex.MoneyManager;
    using Talremex.Database;
    using Talremex.Scheduler;
    using Talremex.DataExtraction;
    using Talremex.DataExtraction.Web;
    using Talremex.DataExtraction.Wrapper;
    using Talremex.DataExtraction.WebFinancialTransactionRecognizer;

    using Tesseract;
    using Google.Apis.Auth.OAuth2;
    using Google.Apis.Services;
    using Google.Apis.Util.Store;

    using Firebase.Storage;

    using System.CodeDom.Compiler;

    using PdfSharp.Drawing.Layout;
    using PdfSharp.Pdf;
    using PdfSharp.Drawing;

    public partial class GUICommandHandler
    {
        public void handleServerResponse(string Command, string Argument, string response, int resp_num)
        {
            try
            {
                switch (Command)
                {
                    case "signIn":
                        // Sign-in is processed only when the server actually answered and a
                        // sign-in attempt is pending in sii_temp; timeouts, errors and empty
                        // replies leave the current user untouched.
                        if (response != "timeout" && response != "error" && response != "" && sii_temp != null)
                        {
                            bool bvalid = false;
                            FFUser.Token token = new FFUser.Token("");
                            try
                            {
                                // A reply that is not a valid token leaves the empty token built
                                // above, which then fails isValid and signs the user out below.
                                token = jsonSerializer.Deserialize<FFUser.Token>(response);
                            }
                            catch (Exception ex) { }
                            // An expired token signs the user out and opens the expiry page, and
                            // processing continues, so sii also ends up null further down because
                            // the token is not valid.
                            if (token.token == "expired")
                            {
                                guimanager.callGUIFunction("signout");
                                string error;
                                handleCommand("browseTo", "https://www.appsite.example/expired", out error);
                            }
                            bvalid = token.isValid();
                            // When the server returns new data for the password, it replaces the
                            // stored one before the user is accepted, so the saved credentials
                            // match what the server now holds.
                            if (sii_temp != null && token.data != null && token.data != "" && bvalid)
                            {
                                FFUser.signInInfo sii1 = new FFUser.signInInfo();
                                sii1.email = sii_temp.email;
                                sii1.encpass = token.data;
                                FFUser.initSII(sii1);
                                this.changePassword(sii1);
                                sii_temp = sii1;
                            }
                            // Only replies tied to a real request slot change the signed-in user;
                            // a negative resp_num still refreshes the password and sync settings
                            // but never signs anyone in or out.
                            if (resp_num >= 0)
                            {
                                if (bvalid)
                                {
                                    sii = sii_temp;
                                    initUser();
                                    clickLog("SignIn as " + sii_temp.email + " (server validated)");
                                }
                                else sii = null;
                                setTitle();
                            }
                            if (bvalid && sii != null)
                            {//sync Downloads between login procedences
                                string ssync = "";
                                if (token.sync != null)
                                {
                                    ssync = token.sync;
                                    sii.cld = ssync;
                                }
                                DataBaseCommands _db = UsersData.getDBCommands(sii.encemail);
                                //token.sync has precedence over shared syncService cloud GetUserSetting

                                bool bsync = (ssync.StartsWith("syncAllowed") || GetUserSetting("syncchk").ToLower() == "true") &&
                                             ssync != "syncStopped";

                                if (bsync)
                                {
                                    string email_sync = GetUserSetting("cloud");
                                    // The sync value is a comma list such as
                                    // "syncAllowed,name@host"; when a second item is present it
                                    // replaces the locally stored cloud account.
                                    string[] arrsync = ssync.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (arrsync.Length > 1)
                                    {
                                        email_sync = arrsync[1];
                                    }
                                    // With no cloud account from either the server or the
                                    // settings, sync is not started, but the token is still marked
                                    // as allowed.
                                    if (email_sync != "")
                                    {
                                        UpdateUserSetting(_db, "cloud", email_sync, false, true);
                                        UpdateUserSetting(_db, "syncchk", "True", false, true);
                                        Talremex.Scheduler.DBOptimizer.syncUserData(sii);
                                    }
                                    // The token is rewritten so the response stored in the slot
                                    // below reports sync as allowed by this sign-in, not the raw
                                    // server value.
                                    token.sync = "syncAllowed,serverSignIn";
                                    response = CBJSONSerializer.instance.Serialize(token);
                                }
                                if (ssync == "syncStopped")
                                {
                                    UpdateUserSetting(_db, "syncchk", "False", false, true);
                                }
                            }
                        }
                        break;
                    case "signUp":
                        FFUser.Token stoken = new FFUser.Token("");
                        try
                        {
                            stoken = jsonSerializer.Deserialize<FFUser.Token>(response);
                        }
                        catch (Exception ex) { }
                        // Sign-up is committed only with a valid token; any other reply clears
                        // sii, so a failed sign-up leaves no user signed in.
                        if (stoken.isValid() && sii_temp != null)
                        {
                            sii = sii_temp;
                            FFUser.signUp(sii);
                            initUser();
                            DataBaseCommands _db = UsersData.getDBCommands(sii.encemail);
                            Dictionary<string, object> record_plan = new Dictionary<string, object>();
                            record_plan.Add("label", "plan");
                            record_plan.Add("value", stoken.data);
                            // The plan from the sign-up token is inserted without checking for an
                            // existing row, which suits a freshly created user database.
                            _db.db.Insert("userPlan", ref record_plan);
                            // The token timestamp is stored as a sortable date string so sign-up
                            // dates compare correctly as text.
                            UpdateUserSetting(_db, "signupdate", WrapperDate.toStringSortableDate(DataBase.DateTimeFromTimeStamp(stoken.ts)));
                            if (!String.IsNullOrEmpty(sii.cld))
                            {
                                UpdateUserSetting(_db, "cloud", sii.cld, false, true);
                                UpdateUserSetting(_db, "syncchk", "True", false, true);
                            }
                            clickLog("SignUp as " + sii.email);
                        }
                        else sii = null;
                        setTitle();
                        break;
                    case "setNewSignInPass":
                        {
                            FFUser.signInInfo sii1 = jsonSerializer.Deserialize<FFUser.signInInfo>(Argument);
                            FFUser.initSII(sii1);
                            changePassword(sii1);
                        }
                        break;
                    case "getPlan":
                        // Only a JSON object reply is taken as a plan; anything else leaves the
                        // cached and stored plan as it was.
                        if (response != "timeout" && response != "error" && response != ""
                         && sii != null && response.StartsWith("{"))
                        {
                            sii.plan = response;
                            string value = sii.plan;
                            Dictionary<string, object> record_plan = new Dictionary<string, object>();
                            record_plan.Add("label", "plan");
                            DataBaseCommands _db = UsersData.getDBCommands(sii.encemail);
                            DataTable dt = _db.db.SelectWhere("userPlan", record_plan);
                            // "value" is added after the lookup so the select matches on the label
                            // alone and finds the existing plan row whatever its old value.
                            record_plan.Add("value", value);
                            if (dt == null || dt.Rows.Count == 0)
                            {
                                _db.db.Insert("userPlan", ref record_plan);
                            }
                            else
                            {
                                // Updating by the existing docid keeps a single "plan" row in
                                // userPlan instead of adding one per refresh.
                                record_plan.Add("docid", dt.Rows[0]["docid"]);
                                _db.update("userPlan", ref record_plan);
                            }
                            guimanager.callGUIFunction("setPlanrsp", value);
                            setTitle();
                        }
                        break;
                    case "getTagLabels":
                        bool bok = true;
                        string error_report = "";
                        Dictionary<string, string> rsp_dic = null;
                        Dictionary<string, object> _dic = new Dictionary<string, object>();
                        // An "error" reply is not caught here; it fails to deserialize, leaves
                        // rsp_dic null and is marked as not ok below.
                        if (response == "timeout" || response.Length == 0) bok = false;
                        else
                        {
                            try
                            {
                                // The reply maps a transaction description to either an account
                                // kind or a label name.
                                rsp_dic = ser.Deserialize<Dictionary<string, string>>(response);
                            }
                            catch { }
                            if (rsp_dic != null)
                            {
                                DataBaseCommands _db = UsersData.getDBCommands(sii.encemail);
                                Dictionary<string, object> record_plan = new Dictionary<string, object>();
                                DataTable dt = _db.db.SelectAll("moneylabels", ref record_plan);
                                // The current label count picks the next color, so new labels
                                // cycle through the palette; with 11 colors the 12th label reuses
                                // the first.
                                int count = dt != null ? dt.Rows.Count : 0;
                                bool addddlabels = false;
                                bool addaccas = false;
                                string[] label_colors = { "#FBB735", "#E98931", "#EB403B", "#B32E37", "#6C2A6A",
                                                                            "#5C4399", "#274389", "#1F5EA8", "#227FB0", "#2AB0C5",
                                                                            "#39C0B3"};
                                //                              yellow    orange    red        crimson    magenta   purple    blurple    blue       azure      cyan       eco
                                foreach (KeyValuePair<string, string> pair in rsp_dic)
                                {
                                    string labeltype = pair.Value;
                                    string acc_as = "";
                                    string label = "";
                                    string moneylabelid = "";
                                    // "chk" entries carry no label or account kind and are
                                    // skipped.
                                    if (labeltype == "chk")
                                    {
                                        continue;
                                    }
                                    // These codes set the account kind of matching transactions
                                    // instead of creating a label.
                                    if (labeltype == "ca" || labeltype == "cc" || labeltype == "inv" ||
                                        labeltype == "pr" || labeltype == "lo" || labeltype == "e" ||
                                        labeltype == "i")
                                    {
                                        acc_as = labeltype;
                                    }
                                    else
                                    {
                                        label = labeltype;
                                    }
                                    if (label != "")
                                    {
                                        Dictionary<string, object> rec_label = new Dictionary<string, object>();
                                        rec_label.Add("label", label);
                                        DataTable dt1 = _db.db.SelectWhere("moneylabels", rec_label);
                                        // A label is created only when no label of that name
                                        // exists; otherwise its docid is reused, so repeated
                                        // replies never duplicate labels.
                                        if (dt1 == null || dt1.Rows.Count == 0)
                                        {
                                            rec_label.Add("color", label_colors[count % label_colors.Length]);
                                            rec_label.Add("text_color", "black");
                                            _db.db.Insert("moneylabels", ref rec_label);
                                            // The insert fills in "docid" on the passed
                                            // dictionary, which is why the record is passed by ref
                                            // and read back here.
                                            moneylabelid = rec_label["docid"].ToString();
                                            count++;
                                            addddlabels = true;
                                        }
                                        else
                                        {
                                            moneylabelid = dt1.Rows[0]["docid"].ToString();
                                        }
                                    }
                                    Dictionary<string, object> rec_tran = new Dictionary<string, object>();
                                    rec_tran.Add("description", pair.Key);
                                    // Every transaction whose description matches exactly is
                                    // updated, not only the first one.
                                    DataTable dt_tran = _db.db.SelectWhere("transactions", rec_tran);
                                    if (dt_tran != null && dt_tran.Rows != null && dt_tran.Rows.Count > 0)
                                    {
                                        foreach (DataRow row_tran in dt_tran.Rows)
                                        {
                                            Dictionary<string, object> update_tran = new Dictionary<string, object>();
                                            update_tran.Add("docid", row_tran["docid"]);
                                            object cats = row_tran["categories"];
                                            // The label is only applied to transactions with no
                                            // categories, so labels the user already set are kept;
                                            // categories are stored as a comma-terminated list of
                                            // label ids.
                                            if (cats == null || cats.ToString() == "")
                                            {
                                                if (moneylabelid != null && moneylabelid != "")
                                                {
                                                    update_tran.Add("categories", moneylabelid + ",");
                                                }
                                            }
                                            if (acc_as != "")
                                            {
                                                update_tran.Add("accas", acc_as);
                                            }
                                            bool cnt = _db.update("transactions", ref update_tran);
                                            if (cnt) addaccas = true;
                                        }
                                    }
                                }
                                if (addddlabels)
                                {
                                    guimanager.callGUIFunction("loadUserData");
                                }
                                if (addaccas)
                                {
                                    // The unlabeled count drops by the number of entries in the
                                    // reply, including skipped "chk" entries and descriptions that
                                    // matched no transaction.
                                    numUnlabeled -= rsp_dic.Count;
                                }
                            }
                            else bok = false;
                        }
                        // Card payments are recomputed and the waiting flag cleared whether or not
                        // the reply was usable, so an auto-download waiting on this step always
                        // finishes.
                        string r1;
                        sharedHandleCommand("CCPayments", "", out r1);
                        this.getTagLabelsWaiting = false;
                        // An auto-download that ended while labels were still pending is completed
                        // here, reporting the number of new transactions.
                        if (finish_autodownload_after_getTagLabelsWaiting)
                        {
                            finish_autodownload_after_getTagLabelsWaiting = false;
                            WebMacroStatus info = new WebMacroStatus();
                            info.status = "ok";
                            info.info = downloadedNewTransactions.ToString();
                            Program.finish_autodownload(info);
                        }
                        break;
                    case "shareweb":
                        if (response == "ok")
                        {
                            List<Dictionary<string, object>> duplicatesi =
                                    new List<Dictionary<string, object>>();
                            // The argument holds the websites that were shared; after the server
                            // accepts them, each is marked so that its sequence is set by the
                            // server.
                            duplicatesi = CBJSONSerializer.instance.Deserialize<List<Dictionary<string, object>>>(Argument);
                            FFUser.signInInfo lu_sii = getLastUserSii();
                            if (lu_sii != null)
                            {
                                foreach (Dictionary<string, object> dv in duplicatesi)
                                {
                                    // Entries without a docid are skipped, as no website can be
                                    // loaded for them.
                                    string docidv = dv.ContainsKey("docid") && dv["docid"] != null ? dv["docid"].ToString() : null;
                                    if (docidv != null && docidv != "")
                                    {
                                        Talremex.MoneyManager.MoneyWebSite d_website = new Talremex.MoneyManager.MoneyWebSite(
                                                                                            docidv, lu_sii);
                                        d_website.srvsetseq = "True";
                                        d_website.save(lu_sii);
                                    }

                                }
                            }
                        }

                        break;
                    case "websites_stats":
                        if (response == "ok")
                        {
                            string swsi;
                            // The last signed-in user is read from stored data, so statistics are
                            // updated even when nobody is signed in now.
                            UsersData.loadData("lu", out swsi);
                            if (swsi != "")
                            {
                                FFUser.signInInfo wsii = ser.Deserialize<FFUser.signInInfo>(swsi);
                                DataBaseCommands _db = UsersData.getDBCommands(wsii.encemail);
                                Dictionary<string, object> _everyT = new Dictionary<string, object>();
                                string tableName = "moneywebsites";
                                _everyT.Clear();
                                DataTable dt = _db.db.SelectAll(tableName, ref _everyT);
                                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                                {
                                    foreach (DataRow row in dt.Rows)
                                    {
                                        string statts = "";
                                        if (dt.Columns.Contains("lstStatts") && row["lstStatts"] != null)
                                        {
                                            statts = row["lstStatts"].ToString();
                                        }
                                        string stattsDw = "";
                                        try
                                        {
                                            // A website without readable download status keeps an
                                            // empty date and is never updated below.
                                            Dictionary<string, string> dwn_status = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(row["dwnstatus"].ToString()); ;
                                            stattsDw = dwn_status["dt"];
                                        }
                                        catch { }
                                        // Dates are compared as strings, which works because they
                                        // are stored in sortable form; only a newer download date
                                        // replaces lstStatts.
                                        if (stattsDw.CompareTo(statts) > 0)
                                        {
                                            Dictionary<string, object> _updateD = new Dictionary<string, object>();
                                            _updateD.Add("lstStatts", stattsDw);
                                            Dictionary<string, object> _everyD = new Dictionary<string, object>();
                                            _everyD.Add("docid", row["docid"]);
                                            _db.update(tableName, ref _updateD, _everyD);
                                        }
                                        // The play log is cleared for every website once the
                                        // statistics were sent, whether or not its date changed.
                                        MoneyWebSite.clearPlayLog(row["docid"].ToString(), sii);
                                    }
                                }
                            }
                        }
                        break;
                    case "getPublicSeqs":
                        {//Website mode
                            string dseqs = "";
                            string dseqloadid = "";
                            Dictionary<string, string> cd = ser.Deserialize<Dictionary<string, string>>(Argument);
                            // Without a domain nothing can be matched, so the reply is dropped.
                            if (cd == null || !cd.ContainsKey("domain") || cd["domain"] == "") break;
                            bool saveAndRun = cd["saveandrun"] == "1";
                            bool uptodate = false;
                            if (response != null && response != "error" && response != "timeout" && response.Length > 0)
                            {
                                uptodate = true;
                                // "uptodate" means the local copy of the sequences is current, so
                                // they are read from the file stored under the seqid.
                                if (response == "uptodate")
                                {
                                    string sid = cd["seqid"];
                                    Talremex.Database.UsersData.loadData("sq.sqs" + sid, out dseqs);
                                    dseqloadid = cd["seqid"];
                                }
                                else
                                {
                                    // A new set comes as "id:sequences"; a reply with more than
                                    // one colon or an empty body is ignored.
                                    string[] _array = response.Split(new string[] { ":" }, StringSplitOptions.None);
                                    if (_array.Length == 2 && _array[1] != "")
                                    {
                                        dseqloadid = _array[0];
                                        // Dots, commas and spaces are removed from the id so it
                                        // can be used in the stored file name; for example "2.1,
                                        // a" becomes "2_1_a".
                                        string sid = dseqloadid.Replace(".", "_").Replace(",", "_").Replace(" ", "");
                                        dseqs = _array[1];
                                        Talremex.Database.UsersData.saveData("sq.sqs" + sid, _array[1]);
                                        DataBaseCommands dbseqs = UsersData.getGlobalDBCommands("api.gbseq");
                                        Dictionary<string, object> seq = new Dictionary<string, object>();
                                        seq.Add("domain", cd["domain"]);
                                        seq.Add("seqid", sid);
                                        if (cd.ContainsKey("seqtbldocid") && cd["seqtbldocid"] != "")
                                        {
                                            seq.Add("docid", cd["seqtbldocid"]);
                                        }
                                        dbseqs.db.UpdateOrInsert("seqs", ref seq);
                                    }
                                }
                            }
                            // When the server gave nothing usable, the previously stored sequences
                            // for this seqid are used as a fallback.
                            if (dseqs.Length == 0 && cd.ContainsKey("seqid"))
                            {
                                string sid = cd["seqid"];
                                Talremex.Database.UsersData.loadData("sq.sqs" + sid, out dseqs);
                            }
                            if (robot_autodownloading)
                            {//Launch autodownloading
                                string _rsp = "";
                                hcmd("playRobotAutoDownload", dseqs, out _rsp);
                            }
                            else if (saveAndRun)
                            {
                                if (dseqs != "")
                                {
                                    website = new Talremex.MoneyManager.MoneyWebSite(cd["docid"], sii);
                                    // The website is rewritten only when new sequences arrived or
                                    // it has none yet, so an up-to-date reply does not reset its
                                    // status.
                                    if (response != "uptodate" || website.seqid == "")
                                    {
                                        website.domain = cd["domain"].ToString();
                                        website.setPublicSequences(dseqs, sii);
                                        website.seqid = dseqloadid;
                                        if (website.wm_dwnstatus.status == "")
                                            website.wm_dwnstatus.setStatus("new", "");
                                        if (response != "uptodate")
                                            website.wm_dwnstatus.setStatus("sequpd", "");
                                        // The website being played gets the new object but keeps
                                        // its current position in the sequence.
                                        if (website_play != null && website_play.docid == website.docid)
                                        {
                                            website.subSequenceNumber = website_play.subSequenceNumber;
                                            website_play = website;
                                        }
                                        website.save(sii);
                                        guimanager.callGUIFunction("publicWebSaved");
                                    }
                                }
                                // A background download starts only in the main process, and only
                                // when new sequences arrived or the website is new or just
                                // updated.
                                if (Program.mainprocess && ((uptodate && response != "uptodate") || (website != null && dseqs.Length > 0
                                && (website.wm_dwnstatus.status == "new" || website.wm_dwnstatus.status == "sequpd")))
                                && response != "timeout")
                                {
                                    string rep_err = "";
                                    guimanager.callGUIFunction("playStarted", website.docid);
                                    hcmd("BackgroundAutoDownload", website.docid, out rep_err);
                                }
                            }
                        }
                        break;
                    case "uninstall":
                        // Other processes with this executable name are ended before this one
                        // quits.
                        Program.killAllProcesses(Process.GetCurrentProcess().ProcessName);
                        Program.form1.Quit();
                        break;
                    case "get_forexRates":
                        if (response != null && response != "error" && response != "timeout")
                        {
                            Talremex.Database.UsersData.saveData("fxrates", response);
                            guimanager.callGUIFunction("refreshRates", response);
                        }
                        break;
                    case "send_ustats":
                        if (response != null && response != "error" && response != "timeout")
                        {
                            // Usage log is deleted only after the server accepted it, so a failed
                            // send keeps it for the next attempt.
                            Talremex.Database.UsersData.DeleteFile("ulog.log");
                        }
                        break;
                    case "destroyallsync":
                        DataBaseCommands _dbd = UsersData.getDBCommands(sii.encemail);
                        ClientServerDBSync dbsync = new ClientServerDBSync(_dbd, false);
                        string mailsync = GetUserSetting(_dbd, "cloud");
                        dbsync.DestroySyncData(mailsync, sii);
                        break;
                }
            }
            catch (Exception err)
            {
                ErrorLogger.logError("handleServerResponse Error", "Command=" + Command, err);
            }

            try
            {
                // The index is checked against resps because the reply can arrive for a slot that
                // no longer exists; a negative resp_num marks a reply nobody is waiting for, and
                // it is neither stored nor counted.
                if (resp_num >= 0 && resp_num < resps.Count)
                {
                    // A slot still holding "wait" is being answered for the first time, so only
                    // then is the outstanding count lowered; a repeated reply for the same slot
                    // overwrites it without lowering the count again.
                    if (resps[resp_num] == "wait")
                    {
                        resp_in_waiting--;
                    }
                    resps[resp_num] = response;
                    set_responses(out response);
                }
            }
            catch (Exception e)
            {
                response = "error";
                ErrorLogger.logError("Exception at handleServerResponse", "cmd=" + Command, e);
            }
        }//handleServerResponse

        public void set_responses(out string rsp)
        {
            rsp = ser.Serialize(resps);
            // The GUI gets the serialized list only once every slot has been answered, so a batch
            // of parallel requests is delivered together rather than one reply at a time.
            if (resp_in_waiting == 0)
            {
                guimanager.setResponse(rsp);
            }
        }

        private string addFinancialData(string Argument, bool isthread)
        {
            string _rsp = "";
            int count = 0;
            try
            {
                List<string> tableArgs = CBJSONSerializer.instance.Deserialize<List<string>>(Argument);
                GUIManager.ProgressReport parentProgress = new GUIManager.ProgressReport();
                parentProgress.splitProgressToParts(tableArgs.Count);
                foreach (string tableArg in tableArgs)
                {//foreach tableArg
                    getInstance().clickLog("addFinancialData 2");
                    GUIManager.ProgressReport progress = parentProgress.getNextPart();
                    // Each argument is "tableIndex*@!*accountId" with an optional third part
                    // holding the table schema JSON from the user.
                    string[] strs = tableArg.Split(new string[] { "*@!*" }, StringSplitOptions.None);
                    WebWrapper wrapper = Talremex.Program.form1.contoBrowser1.webMacroInteraction.wrapper;
                    // When no account was imported yet in this session the account is taken as
                    // online.
                    bool onlineaccount = (account_last == null);
                    Program.form1.contoBrowser1.webMacroInteraction.wrapper.clearHighLightFinancialData();
                    if (wrapper != null)
                    {
                        int i;
                        if (int.TryParse(strs[0], out i))
                        {
                            // An index outside the tables found on the page skips the entry, which
                            // still reports done to the GUI.
                            if (i >= 0 && i < wrapper.dataTables.Count)
                            {
                                WrapperFinancialTable wft = (WrapperFinancialTable)(wrapper.dataTables[i]);
                                if (wft != null)
                                {
                                    WrapperFinancialTable schema = null;
                                    if (strs.Length >= 3)
                                    {
                                        try
                                        {//Backend wrapperSchema update
                                            schema = jsonSerializer.Deserialize<WrapperFinancialTable>(strs[2]);
                                            if (schema != null && schema.accountType == "cc")
                                            {//Update the date elemnt from front-end
                                                int num;
                                                if (wft.billingDates != null &&
                                                    int.TryParse(schema.billingDateNum, out num) &&
                                                    num >= 0 && num < wft.billingDates.Count)
                                                {
                                                    // The billing date element may be an HTML element
                                                    // wrapper, a table row, or a raw DOM element that is
                                                    // wrapped here.
                                                    if (wft.billingDates[num].obj.GetType()
                                                        == new WebMacroHTMLElement().GetType())
                                                    {
                                                        schema.billingdate_wmHtmlElem = (WebMacroHTMLElement)wft.billingDates[num].obj;
                                                    }
                                                    else if (wft.billingDates[num].obj.GetType()
                                                        == new WrapperTableRow().GetType())
                                                    {
                                                        schema.billingdate_row = (WrapperTableRow)wft.billingDates[num].obj;
                                                    }
                                                    else
                                                    {
                                                        schema.billingdate_wmHtmlElem = new WebMacroHTMLElement((mshtml.IHTMLElement)wft.billingDates[num].obj);
                                                    }
                                                }
                                            }
                                            int colsnum = wft.columns == null ? 0 : wft.columns.Count;
                                            if (schema != null && schema.sf != null && schema.sf.balance >= colsnum)
                                            {
                                                if (((WrapperFinancialTable)wrapper.dataTables[0]).billingAmounts != null)
                                                {
                                                    schema.billingAmounts = ((WrapperFinancialTable)wrapper.dataTables[0]).billingAmounts;
                                                }
                                                // Balance column numbers past the table columns
                                                // point into billingAmounts; with 5 columns, a
                                                // balance of 7 selects billing amount 2.
                                                int balanceNum = schema.sf.balance - colsnum;
                                                if (balanceNum >= 0 && balanceNum < schema.billingAmounts.Count)
                                                {
                                                    if (schema.billingAmounts[balanceNum].obj.GetType() == new WrapperTableRow().GetType())
                                                    {
                                                        schema.billingAmount_row = (WrapperTableRow)schema.billingAmounts[balanceNum].obj;
                                                    }
                                                    else
                                                    {
                                                        if (schema.billingAmounts[balanceNum].obj.GetType() == new WrapperTableRow().GetType())
                                                        {
                                                            schema.billingAmount_row = (WrapperTableRow)schema.billingAmounts[balanceNum].obj;
                                                        }
                                                        else
                                                        {
                                                            schema.billingAmount_wmHtmlElem = new WebMacroHTMLElement((mshtml.IHTMLElement)schema.billingAmounts[balanceNum].obj);
                                                        }
                                                        if (schema.accountType == "inv" || schema.accountType == "lo")
                                                        {//No cols header in invocing
                                                            schema.headerRow = null;
                                                            schema.columns = null;
                                                        }
                                                    }

                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            ErrorLogger.logError("addFinancialData", "Add schema data provided by the user. Exception", e);
                                        }
                                    }//if schema info from the user and the user is sure about the type
                                    // With no usable schema from the user an empty one is used, so
                                    // the account id and HTML element are always set.
                                    if (schema == null) schema = new WrapperFinancialTable();
                                    schema.accountID = strs[1];
                                    wft.accountID = strs[1];
                                    Talremex.Program.form1.contoBrowser1.webMacroInteraction.wrapper.wrapperSchemas.Add(schema);
                                    wft.schema = schema;
                                    schema.wmHtmlElem = wft.wmHtmlElem;

                                    int nt = 0;
                                    // Accounts are read when the page finishes loading, so before
                                    // that import is skipped for this table.
                                    if (accounts != null && accounts.Count > i)
                                    {//it is undefined because accountInformation is read at the last loadingFinished of web page.
                                        importObject = new ImportObject();
                                        //Write to back-end
                                        if (schema.accountType != "multiacc")
                                        {
                                            getInstance().clickLog("addFinancialData 3");
                                            MoneyAccount account = accounts[i];
                                            account_last = account;
                                            try
                                            {
                                                // The transactions are read from the page DOM, which
                                                // must be done on the UI thread, so the read runs
                                                // through Invoke.
                                                Program.form1.Invoke(
                                                    (MethodInvoker)delegate
                                                    {
                                                        //No waiting the loading of the DomDocument==null
                                                        //Because we are in the C# thread only due to the Invoke call
                                                        try
                                                        {
                                                            account.transactions = wft.getTransactions(
                                                                                (mshtml.HTMLDocument)
                                                                                Talremex.Program.form1.contoBrowser1
                                                                                .currentBrowser.Document.DomDocument,
                                                                                false, null, null
                                                                                );
                                                        }
                                                        catch (Exception er11)
                                                        {
                                                            _rsp = "error";
                                                            clickLog("error1 at table.getTransactions in addFinancialData:" +
                                                                             er11.Message);
                                                        }
                                                    }
                                                );
                                            }
                                            catch (Exception err)
                                            {
                                                _rsp = "error";
                                                clickLog("error11 at table.getTransactions in addFinancialData:" +
                                                                 err.Message);
                                                return _rsp;
                                            }

                                            // A table that yields no transactions ends the whole
                                            // call as "invalid"; any tables after it in the list
                                            // are not processed.
                                            if (account.transactions == null ||
                                                account.transactions.objlist.Count == 0)
                                            {
                                                _rsp = "invalid";
                                                clickLog("error111 at table.getTransactions in addFinancialData");
                                                guimanager.callGUIFunction("addFinancialDataDone", _rsp);
                                                return _rsp;
                                            }
                                            getInstance().clickLog("addFinancialData 4" +
                                                                   " - tras#=" + account.transactions.objlist.Count);
                                            account.schema = wft.schema;
                                            account.accountType = wft.accountType;
                                            account.subType = wft.subType;
                                            if (wft.dateFormat != null)
                                            {
                                                account.dateFormat = wft.dateFormat.format;
                                                account.dateFormatDefined = wft.dateFormat.formatDefined;
                                            }
                                            account.docid = strs[1];
                                            // Tables sharing an account id with an earlier one are
                                            // imported as repeats of the same account.
                                            bool repetitiveAccount =
                                                (wrapper.getSameAccountIDTableNumber(wft) > 0);
                                            importObject.Accounts.Add(account);
                                            nt = importObject.DoImport(sii.encemail, repetitiveAccount, progress);
                                            getInstance().clickLog("addFinancialData 5" +
                                                                   " - newtras#=" + nt);

                                            // Investment, loan and property accounts are imported
                                            // but not counted as new transactions for the download
                                            // total.
                                            if (account.accountType != "inv" && account.accountType != "lo" && account.accountType != "pr")
                                            {
                                                wrapper.downloadedNewTransactions += nt;
                                            }
                                            _rsp = nt.ToString();
                                        }
                                        else //multiacc giant page
                                        {
                                            getInstance().clickLog("addFinancialData 6");
                                            WrapperFinancialTable mult_accounts = new WrapperFinancialTable();
                                            mult_accounts.accountType = wft.accountType;
                                            schema.rows = wft.rows;
                                            mult_accounts.subTables.Add(schema);
                                            // A page holding many accounts is split into
                                            // sub-tables and imported as one set, returning a
                                            // summary in JSON instead of a count.
                                            Import.getImportObjectFromOtherPFSFiles(mult_accounts, out importObject, progress);
                                            if (importObject.isValid())
                                            {
                                                _rsp = importObject.getImpotInfoJSON();
                                                if (_rsp == "")
                                                {
                                                    _rsp = "No data found";
                                                    getInstance().clickLog("addFinancialData 7:" + _rsp);
                                                }
                                            }
                                            //Finish the progress gui end the progress thread. Done in the above gui => set the value to finish even if not done
                                            // fails at the detailed progress.Even if was the last one finish.
                                            progress.setFinished();

                                        }
                                        // The page content is cleared from the schema before it is
                                        // saved, so only its structure is stored.
                                        wft.schema.status = "ok";
                                        wft.schema.newtrans = nt.ToString();
                                        if (wft.schema.wmHtmlElem != null)
                                        {
                                            wft.schema.wmHtmlElem.innerHTML = "";
                                            wft.schema.wmHtmlElem.innerText = "";
                                            wft.schema.wmHtmlElem.outterText = "";
                                            wft.schema.wmHtmlElem.label = "";
                                        }
                                        saveImportSchema(wft);
                                    }
                                }
                            }
                            guimanager.callGUIFunction("addFinancialDataDone", _rsp);
                            count++;
                        }//if int.TryParse(strs[0], out i)
                    }//if wrapper!=null
                }//foreach tableArg
            }
            catch (Exception e)
            {
                // An error in any table stops the rest of the list and reports "error" to the GUI.
                ErrorLogger.logError("error1 at table.getTransactions in addFinancialData", "", e);
                guimanager.callGUIFunction("addFinancialDataDone", "error");
            }
            return _rsp;
        }

    }
}
