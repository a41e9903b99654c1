/*
 * Handles the server's reply to each client command and then hands the collected replies back to
 * the browser GUI. handleServerResponse picks a branch by command name. Each branch updates the
 * signed-in user info (sii, or sii_temp while a sign-in or sign-up is pending), per-user settings
 * and tables, locally saved data or GUI state. After the switch, the reply is written into the
 * shared resps list at slot resp_num. set_responses serializes that list and passes it to
 * guimanager only once resp_in_waiting reaches zero. Any exception inside a branch is logged, and
 * the reply is still recorded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using System.Management;
using System.Data;


using Microsoft.Win32;
using System.Diagnostics;
using Talremex.DataExtraction;

using Talremex.DataExtraction.Wrapper;
using Talremex.DataExtraction.Web;
using Talremex.MoneyManager;
using Talremex.Scheduler;
using System.Web.UI.WebControls;
using sql = Talremex.Database.UsersData;
using quasania.api2;
using Talremex.Agg;
using System.Security.Policy;
using System.Reflection.Emit;

namespace Talremex.GUI
{
    public partial class GUICommandHandler
    {
        // called when command is done to Renvavik with response 
        public void handleServerResponse(string Command, string Argument, string response, int resp_num)
        {
            // The whole switch sits in one try so that a failure in any branch is logged and the
            // recording step after it still runs.
            try
            {
                // Commands with no case do nothing here, but their reply is still stored in resps
                // below.
                switch (Command)
                {
                    case "signIn":
                        {
                            // Transport failures and an empty reply are ignored, as is a reply
                            // that arrives with no pending sign-in info; the reply is still
                            // recorded.
                            if (response == "timeout" || response == "error" || response == "" || sii_temp == null)
                                break;
                            bool ok = false;
                            // Starting from an empty token keeps token non-null when the reply is
                            // not valid JSON and the catch swallows the error.
                            FFUser.Token token = new FFUser.Token("");
                            try
                            {
                                token = jsonSerializer.Deserialize<FFUser.Token>(response);
                            }
                            catch (Exception ex) { }

                            // An "expired" token signs the user out in the GUI and opens the
                            // expired page in the browser; processing then continues and isValid
                            // decides the rest.
                            if (token.token == "expired")// trial expired
                            {
                                guimanager.callGUIFunction("signout");
                                string s = "";
                                handleCommand("browseTo", "https://www.renvavik.example/expired", out s);
                            }
 
                            ok = token.isValid("", true);// contains time and token and service(otherwise it's error or invalid)
                           
                            // The server's token.data becomes the stored encpass of the pending
                            // info before initSII and changePassword run. This also happens for
                            // background checks, where resp_num is negative.
                            if (sii_temp != null && token.data != null && token.data != "" && ok)
                            {
                                sii_temp.encpass = token.data;
                                FFUser.initSII(sii_temp);
                                changePassword(sii_temp);

                                // set owner if not set, it would allways be set
                                DataBaseCommands db = sql.getDBCommands(sii_temp.encemail, "", "");
                                // The owner setting is keyed by the encrypted email's database and
                                // holds the plain email.
                                UpdateUserSetting(db, "owner", sii_temp.email, false, false);
                            }
                            if (resp_num >= 0) // not from background
                            {
                                // Only a foreground, validated reply promotes sii_temp to the
                                // current user and re-initializes it.
                                if (ok)
                                {
                                    sii = sii_temp;
                                    initUser(null, true);
                                    clickLog("SignIn as " + sii_temp.email + " (server validated)");
                                }
                                // The title is refreshed for every foreground reply, valid or not.
                                setTitle();
                            }

                            //// start sync process
                            if (ok && sii != null)
                            {
                                // From here on sii is used. For a background reply this is the
                                // user already signed in, not sii_temp.
                                DataBaseCommands db = sql.getDBCommands(sii.encemail, "", "");
                                string sync = "";
                                // The server's sync string may carry a ",syncWebapp" marker. For
                                // example, "syncAllowed,abc,syncWebapp" stores syncWebapp=True and
                                // leaves "syncAllowed,abc" in sii.cld.
                                if (token.sync != null)
                                {
                                    sync = token.sync;
                                    bool isWebappSync = sync.Contains(",syncWebapp");
                                    UpdateUserSetting(db, "syncWebapp", isWebappSync.ToString(), false, true);
                                    if (isWebappSync)
                                        sync = sync.Replace(",syncWebapp", "");
                                    sii.cld = sync;
                                }
                                // Sync proceeds when the server allows it or the local syncchk
                                // setting is true, unless the server says exactly "syncStopped".
                                // With no sync field, only syncchk counts.
                                bool b = (sync.StartsWith("syncAllowed") || GetUserSetting("syncchk").ToLower() == "true") && sync != "syncStopped";
                                if (b)
                                {
                                    string cld = GetUserSetting("cloud");
                                    // The second comma-separated item overrides the stored cloud
                                    // setting. With "syncAllowed,abc", cld becomes "abc"; with
                                    // just "syncAllowed", the stored value is kept.
                                    string[] aux = sync.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (aux.Length > 1)
                                        cld = aux[1];
                                    if (cld != "")
                                    {
                                        UpdateUserSetting(db, "cloud", cld, false, true);
                                        UpdateUserSetting(db, "syncchk", "True", false, true);
                                        // A new sync job is queued only when no sync is already
                                        // running.
                                        if (!ClientServerDBSync.IsSyncing)
                                            DBOptimizer.EnqueSyncUserData(sii, "");
                                    }
                                    // The reply is re-serialized with a fixed sync value. This
                                    // rewritten text is what lands in resps, not the server's
                                    // original reply.
                                    token.sync = "syncAllowed,serverSignIn";
                                    response = CBJSONSerializer.instance.Serialize(token);
                                }
                                // The server stopping sync switches local syncchk off, so the
                                // local setting cannot restart it on the next sign-in.
                                if (sync == "syncStopped")
                                    UpdateUserSetting(db, "syncchk", "False", false, true);
                            }
                            break;
                        }
                    case "signUp":
                        {
                            FFUser.Token token = new FFUser.Token("");
                            try
                            {
                                // This branch does not pre-check for timeout or error strings. A
                                // reply that fails to parse leaves the empty token, and isValid
                                // decides.
                                token = jsonSerializer.Deserialize<FFUser.Token>(response);
                            }
                            catch (Exception ex) { }

                            // On success the pending info becomes the current user. On failure sii
                            // is cleared, which leaves no signed-in user.
                            if (token.isValid("", true) && sii_temp != null)
                            {
                                sii = sii_temp;
                                FFUser.signUp(sii);
                                initUser(null, true);
                                DataBaseCommands db = sql.getDBCommands(sii.encemail, "", "");
                                Dictionary<String, Object> p = new Dictionary<string, object>();
                                p.Add("label", "plan");
                                p.Add("value", token.data);
                                // The plan from token.data is inserted as a new "plan" row.
                                // getPlan, by contrast, updates an existing row.
                                db.db.Insert("userPlan", ref p);
                                // token.ts is a timestamp converted to a sortable date string and
                                // stored as signupdate.
                                UpdateUserSetting(db, "signupdate", Talremex.DataExtraction.Wrapper.WrapperDate.toStringSortableDate(DataBase.DateTimeFromTimeStamp(token.ts)), false, false);

                                //// check it's sync .. if so, allow cloud sync
                                if (sii.cld != null && !string.IsNullOrEmpty(sii.cld))
                                {
                                    UpdateUserSetting(db, "cloud", sii.cld, false, true);
                                    UpdateUserSetting(db, "syncchk", "True", false, true);
                                }
                                clickLog("SignUp as " + sii.email);
                            }
                            else
                                sii = null;
                            setTitle();
                            break;
                        }
                    case "setNewSignInPass":
                        {
                            // This branch reads only Argument, so it applies the new password
                            // whatever the server replied, including timeouts.
                            FFUser.signInInfo sii_tmp = jsonSerializer.Deserialize<FFUser.signInInfo>(Argument); ;
                            FFUser.initSII(sii_tmp);
                            changePassword(sii_tmp);
                            break;
                        }
                    case "getPlan":
                        {
                            // Only replies that look like a JSON object are accepted, and a
                            // current user is required.
                            if (response == "timeout" || response == "error" || response == "" || sii == null || !response.StartsWith("{"))
                                break;
                            // save plan received from server
                            sii.plan = response;
                            string r = sii.plan;
                            // where first holds only the label for the lookup. value is added
                            // after the select, so the same dictionary then serves as the row to
                            // write.
                            Dictionary<String, Object> where = new Dictionary<string, object>();
                            where.Add("label", "plan");
                            DataBaseCommands db = sql.getDBCommands(sii.encemail, "", "");
                            DataTable dt = db.db.SelectWhere("userPlan", where);
                            where.Add("value", r);
                            // Upsert: insert when no plan row exists, otherwise add the first
                            // row's docid and update that row.
                            if (dt == null || dt.Rows.Count == 0)
                            {
                                db.db.Insert("userPlan", ref where);
                            }
                            else
                            {
                                where.Add("docid", dt.Rows[0]["docid"]);
                                db.update("userPlan", ref where);
                            }
                            // The GUI receives the raw plan text exactly as the server sent it.
                            guimanager.callGUIFunction("setPlanrsp", r);
                            setTitle();
                            break;
                        }
                    case "shareweb":
                        {
                            if (response != "ok")
                                break;
                            // Argument is the list of website dictionaries that was sent. Every
                            // one with a non-empty docid is marked srvsetseq="True" and saved.
                            List<Dictionary<String, Object>> websites = new List<Dictionary<String, Object>>();
                            websites = CBJSONSerializer.instance.Deserialize< List<Dictionary<String, Object>>>(Argument);
                            // The sites are loaded and saved for getLastUserSii's user rather than
                            // for sii.
                            FFUser.signInInfo sii_last = getLastUserSii();
                            if (sii_last == null)// it should not happen
                                break;
                            foreach (Dictionary<String, Object> w in websites)
                            {
                                // An entry with no docid key or a null docid is skipped.
                                string docid = w.ContainsKey("docid") ? (w["docid"] == null ? null :w["docid"].ToString()) : null;
                                if (docid != null && docid != "")
                                {
                                    MoneyWebSite website = new MoneyWebSite(docid, sii_last);
                                    // A site whose loaded docid is empty is not saved.
                                    if (website != null && !String.IsNullOrEmpty(website.docid))
                                    {
                                        website.srvsetseq = "True";
                                        website.save(sii_last);
                                    }
                                }
                            }
                            break;
                        }
                    case "websites_stats":
                        {
                            if (response != "ok")
                                break;
                            string lu;
                            // The last user's sign-in info is read from saved data "lu"; when
                            // nothing is saved, the branch stops.
                            Talremex.Database.UsersData.loadData("lu", out lu);
                            if (lu == "")
                                break;
                            FFUser.signInInfo sii_last = ser.Deserialize<FFUser.signInInfo>(lu);
                            DataBaseCommands db = sql.getDBCommands(sii_last.encemail);
                            Dictionary<String, Object> where = new Dictionary<string, object>();
                            String tableName = "moneywebsites";
                            where.Clear();
                            // An empty where selects every row of moneywebsites.
                            DataTable dt = db.db.SelectAll(tableName, ref where);
                            if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                                break;
                            foreach (DataRow dr in dt.Rows)
                            {
                                string lastSrvDate = "";
                                // The lstStatts column may be absent; then lastSrvDate stays ""
                                // and any non-empty date counts as newer.
                                if (dt.Columns.Contains("lstStatts") && dr["lstStatts"] != null)
                                    lastSrvDate = dr["lstStatts"].ToString();

                                string date = "";
                                // parse date to string sortable from date in dr["dwnstatus"].ToString()
                                try
                                {
                                    // The status date is the "dt" key of the JSON in dwnstatus. If
                                    // parsing fails, date stays "", never compares greater, and
                                    // the row is left alone.
                                    Dictionary<String, string> json = CBJSONSerializer.instance.Deserialize<Dictionary<String, string>>(dr["dwnstatus"].ToString());
                                    date = json["dt"];
                                }
                                catch
                                {
                                }

                                // Both values are sortable date strings, so string order follows
                                // time order. A dt later than the stored lstStatts gets copied
                                // into lstStatts.
                                if (date.CompareTo(lastSrvDate) > 0)// update only with recent data
                                {
                                    Dictionary<String, Object> fields = new Dictionary<string, object>();
                                    fields.Add("lstStatts", date);
                                    Dictionary<String, Object> wedoc = new Dictionary<string, object>();
                                    wedoc.Add("docid", dr["docid"]);
                                    db.update(tableName, ref fields, wedoc);
                                }
                                // The play log is cleared for every row whenever a user is signed
                                // in, whether or not the date was updated. It uses sii, not
                                // sii_last.
                                if (sii != null)
                                    MoneyWebSite.clearPlayLog(dr["docid"].ToString(), sii);
                            }
                            break;
                        }
                    case "getPublicSeqs":
                        {
                            string seqs = "";
                            string key = "";
                            // Argument carries domain, saveandrun and optionally seqid, docid and
                            // seqtbldocid. A missing saveandrun key throws, and the outer catch
                            // logs it.
                            Dictionary<string, string> args = ser.Deserialize<Dictionary<string, string>>(Argument);

                            if (args == null || !args.ContainsKey("domain") || args["domain"] == "")
                                break;
                            bool saveandRun = (args["saveandrun"] == "1");
                            bool success = false;
                            // Any non-empty reply other than "error" or "timeout" counts as
                            // success.
                            if (response != null && response != "error" && response != "timeout" && response.Length > 0)
                            {
                                success = true;
                                // "uptodate" means the cached sequences are current. They are
                                // loaded from "sq.sqs"+seqid, and that seqid becomes the key.
                                if (response == "uptodate")
                                {
                                    string seqid = args["seqid"];
                                    //loading seqs
                                    Talremex.Database.UsersData.loadData("sq.sqs" + seqid, out seqs);

                                    key = args["seqid"];
                                }
                                else
                                {
                                    // A new reply has the form "key:sequences". If the text holds
                                    // more than one ':' or nothing after it, the split is rejected
                                    // and nothing is saved.
                                    string[] v = response.Split(new char[] { ':' });
                                    if (v.Length == 2 && v[1] != "") // If we got a valid response, otherwise: stick with default
                                    {
                                        key = v[0];
                                        // The key is made storage-safe. For example, "a.b c"
                                        // becomes "a_bc", and the sequences are saved under
                                        // "sq.sqsa_bc".
                                        string str = key.Replace(".", "_").Replace(",", "_").Replace(" ", "");
                                        seqs = v[1];
                                        Talremex.Database.UsersData.saveData("sq.sqs" + str, v[1]);

                                        // The global seqs table records which seqid belongs to the
                                        // domain. seqtbldocid, when given, targets an existing
                                        // row.
                                        DataBaseCommands db = Talremex.Database.UsersData.getGlobalDBCommands("api.gbseq");
                                        Dictionary<String, Object> where = new Dictionary<string, object>();
                                        where.Add("domain", args["domain"]);
                                        where.Add("seqid", str);

                                        if (args.ContainsKey("seqtbldocid") && args["seqtbldocid"] != "")
                                            where.Add("docid", args["seqtbldocid"]);
                                        db.db.UpdateOrInsert("seqs", ref where);
                                    }
                                }
                            }
                            // After a failure or a rejected reply, the sequences fall back to the
                            // copy cached under the given seqid.
                            if (seqs.Length == 0 && args.ContainsKey("seqid"))
                            {
                                string seqid = args["seqid"];
                                Talremex.Database.UsersData.loadData("sq.sqs" + seqid, out seqs);
                            }

                            if (saveandRun)
                            {
                                // During robot auto-download the sequences go straight to
                                // playRobotAutoDownload, and the rest of the branch is skipped.
                                if (robot_autodownloading)
                                {
                                    Robot.Log("seqid = " + key + "  job=" + Robot.job?.ToString());
                                    hcmd("playRobotAutoDownload", seqs, out string aux);
                                    break;
                                }
                                else
                                if (seqs != "")
                                {
                                    // The class-level website field is replaced with the site
                                    // named by docid, loaded for the current user.
                                    website = new MoneyWebSite(args["docid"], sii);
                                    // An up-to-date reply for a site that already has a seqid
                                    // needs no re-apply. Otherwise the sequences, domain and seqid
                                    // are written to the site.
                                    if (response != "uptodate" || website.seqid == "")
                                    {
                                        website.domain = args["domain"].ToString();
                                        website.setPublicSequences(seqs, sii);

                                        website.seqid = key;

                                        // set as playable
                                        if (success)
                                        {
                                            // An empty download status becomes "new". A changed
                                            // set of sequences marks an existing site "sequpd".
                                            if (website.wm_dwnstatus.status == "")
                                                website.wm_dwnstatus.setStatus("new");
                                            else if (response != "uptodate")
                                                website.wm_dwnstatus.setStatus("sequpd");
                                        }

                                        // If this site is the one playing, its sub-sequence
                                        // position is kept and the play reference is swapped to
                                        // the updated object.
                                        if (website_play != null && website_play.docid == website.docid)
                                        {
                                            website.subSequenceNumber = website_play.subSequenceNumber;
                                            website_play = website;
                                        }

                                        website.save(sii);
                                        guimanager.callGUIFunction("publicWebSaved");
                                    }
                                }
                                // In the main process, a background download starts when fresh
                                // sequences arrived, or when the site is marked new or sequpd. It
                                // never starts after a timeout.
                                if (Program.mainprocess && ((success && response != "uptodate") ||
                                (website != null && seqs.Length > 0 && (website.wm_dwnstatus.status == "new" || website.wm_dwnstatus.status == "sequpd")))
                                && (response != "timeout"))
                                {
                                    string aux = "";
                                    guimanager.callGUIFunction("playStarted", website.docid);
                                    hcmd("BackgroundAutoDownload", website.docid, out aux);
                                }
                            }

                            break;
                        }
                    case "uninstall":
                        // Every process sharing this process's name is killed, then the main form
                        // quits.
                        Program.killAllProcesses(Process.GetCurrentProcess().ProcessName);
                        Program.form1.Quit();
                        break;
                    case "get_forexRates":
                        // The raw rates reply is cached under "fxrates" and forwarded to the GUI
                        // unchanged.
                        if (response != null && response != "error" && response != "timeout")
                        {
                            Talremex.Database.UsersData.saveData("fxrates", response);
                            guimanager.callGUIFunction("refreshRates", response);
                        }
                        break;
                    case "send_ustats":
                        // The local usage log is deleted only after a reply that is not an error
                        // or timeout.
                        if (response != null && response != "error" && response != "timeout")
                            Talremex.Database.UsersData.DeleteFile("ulog.log");
                        break;

                    case "destroyallsync":
                        {
                            // A signed-in user is needed; the stored cloud setting tells
                            // DestroySyncData which sync data to remove.
                            DataBaseCommands db1 = sql.getDBCommands(sii.encemail, "", "");
                            ClientServerDBSync ds = new ClientServerDBSync(db1, false);
                            string cld = GetUserSetting(db1, "cloud");
                            ds.DestroySyncData(cld, sii);

                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // The command name is logged so the failing branch can be identified.
                ErrorLogger.logError("handleServerResponse Error", "Command="+Command, ex);
            }
            // Let browser know the response, probably optional
            try
            {
                // A negative resp_num marks a background call, which is never recorded;
                // out-of-range numbers are ignored too.
                if (resp_num >= 0 && resp_num < resps.Count)
                {
                    // A slot holding "wait" is still pending, so filling it lowers the outstanding
                    // count once.
                    if (resps[resp_num] == "wait")
                        resp_in_waiting--;
                    resps[resp_num] = response;
                    // response is replaced by the serialized list, and reqId is passed along.
                    set_responses(out response, reqId);
                }
            }
            catch (Exception ex)
            {
                // If recording fails, response is set to "error" and the failure is logged.
                response = "error";
                ErrorLogger.logError("Exception at handleServerResponse", "cmd="+ Command, ex);
            }
        }

        // return de the values of responses in order and it's status
        public void set_responses(out string rsp, string requestId = null)
        {
            // When nothing is pending, requestId is appended to resps itself, so it stays in the
            // shared list, and the result is pushed to the GUI.
            if (resp_in_waiting == 0)
            {
                if (requestId != null)
                    resps.Add(requestId);
                rsp = ser.Serialize(resps);
                guimanager.setResponse(rsp);
            }
            else
            {
                // While replies are pending, the list is copied so requestId does not enter resps,
                // and nothing is sent to the GUI.
                List<String> resps_aux = new List<string>();
                resps_aux.AddRange(resps);
                if (requestId != null)
                    resps_aux.Add(requestId);
                rsp = ser.Serialize(resps_aux);
            }
        }

    }
}
