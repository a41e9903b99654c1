/*
 * Runs the application's background schedule on timers: a 15-second process timer, a minutes
 * timer, a daily timer and a threading timer for user-data sync. The minutes tick does one-time
 * startup work first. Later ticks use the last signed-in user to sync remote connections, check
 * the reminder schedule, make an emergency backup, start a background auto-download when the last
 * one is half an hour old, send usage stats and push sharing settings. The daily tick refreshes
 * the plan, balances, exchange rates and pending tag labels. download_financial_data_finished
 * stores the download time under the user key that StartDirectAutoDownloader last set, then builds
 * a localized notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;
using Talremex.GUI;
using System.Windows.Forms;
using Google.Apis.Drive.v3;
using System.IO;
using System.Data;
using Talremex.Database;
using Talremex.MoneyManager;
using Talremex.DataExtraction.Web;
using Talremex.DataExtraction.Integration;
using System.Reflection;
using Google.Apis.Plus.v1;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;



namespace Talremex.Scheduler
{
    public partial class ScheduleManager
    {
        /// <summary>
        /// Created by init_main_process_timer, which does not start it itself.
        /// </summary>
        private static FFTimer timer0 = null;
        private static FFTimer timer1 = null;
        private static FFTimer timer2 = null;
        private static System.Threading.Timer timer3 = null;
        /// <summary>
        /// Reschedules itself on every tick through Change, so the 2-minute period from init lasts
        /// only until a tick finds a command handler.
        /// </summary>
        private static System.Threading.Timer timer3_syncUserData = null;
        public static NotificationsManager notificationManger = null;
        /// <summary>
        /// Encrypted email of the user whose auto-download was last requested, or empty when there
        /// was none; download_financial_data_finished keys the "lad" timestamp with it.
        /// </summary>
        private static string autodownload_user = "";

        [SuppressMessage("Microsoft.Security", "CA2102:CatchNonClsCompliantExceptionsInGeneralHandlers")]
        public static void init()
        {
            notificationManger = new NotificationsManager();

            // The first tick comes 10 minutes after init; that tick does the startup work and then
            // lengthens the period to 20 minutes.
            timer1 = new FFTimer(new EventHandler(timer_Tick_Minutes), 10 * 60 * 1000, FFTimer.TimerType.WindowsFormsTimer); //every 10 minutes
            timer1.Start();

            int interval = 10 * 1000;
            // The 10-second value above is always overwritten: the first daily tick comes after 10
            // minutes when HTMLForm.startup is set, otherwise after 1 minute, and the tick itself
            // switches to 6 hours.
            interval = HTMLForm.startup ? 10 * 60 * 1000 : 1 * 60 * 1000;
            timer2 = new FFTimer(new EventHandler(timer_Tick_Daily), interval, FFTimer.TimerType.WindowsFormsTimer);
            timer2.Start();

            // First callback after 10 seconds; timer_Tick_SyncUserData then picks a 30-minute or
            // 5-minute period depending on the user and the "syncchk" setting.
            timer3_syncUserData = new System.Threading.Timer(timer_Tick_SyncUserData, null, 10 * 1000, 2 * 60 * 1000);//every 2 minutes until the sync setting is checked
        }

        /// <summary>
        /// False until the first minutes tick has run DBOptimizer.onAppStart, so error reporting
        /// starts on the second tick, 20 minutes later.
        /// </summary>
        private static bool appstarted = false;
        private static void timer_Tick_Minutes(object sender, EventArgs e)
        {
            FFUser.signInInfo lstsii = null;
            try
            {
                lstsii = GUICommandHandler.getLastUserSii();
                // Skipped while an earlier report is still running, so reports do not overlap.
                if (appstarted && !ErrorLogger.reportingErrors)
                {
                    ErrorLogger.reportErrors(null);
                }
                if (appstarted == false)
                {
                    DBOptimizer.onAppStart();
                    appstarted = true;
                    timer1.SetInterval(20 * 60 * 1000); //every 20 minutes
                }
                // With no remembered user, only the startup and error-report steps run.
                if (lstsii != null)
                {
                    // The callback tells the GUI, when one exists, that the connection sync
                    // finished.
                    MoneyWebSite.SyncRemoteConnections(lstsii, () => { GUICommandHandler.getInstance()?.guimanager?.callGUIFunction("SyncRemoteConnectionsDone"); });
                    remainder_trigger(lstsii);
                    UserBackup.emergency_backup(lstsii, 10);
                    StartDirectAutoDownloader(lstsii);
                    
                    // Usage stats go out on a thread-pool task so the server call does not hold
                    // this Windows Forms timer tick; sync_sharings runs inline right after.
                    Task.Run(() =>
                    {
                        send_ustats(lstsii);
                    });
                    sync_sharings(lstsii);
                }
            }
            catch (Exception ex)
            {
                // An exception in any step skips the remaining steps of this tick; the next tick
                // retries all of them.
                ErrorLogger.logError("exception at timer_Tick_Minutes", "", ex, "", null, "");
            }
        }
        /// <summary>
        /// Stores the user for the download, sets the crpkey statics used by web macros, and issues
        /// BackgroundAutoDownload only when the saved "lad" time is at least half an hour old or
        /// empty. Example: lad 10:00, now 10:20 gives 0.33 hours and nothing runs; at 10:30 it
        /// gives 0.5 and the download starts.
        /// </summary>
        static void StartDirectAutoDownloader(FFUser.signInInfo lstsii)
        {
            GUICommandHandler gch = GUICommandHandler.getInstance();
            autodownload_user = "";
            if (lstsii != null)
            {
                autodownload_user = lstsii.encemail;
                DataExtraction.Web.WebMacroHTMLElement.crpkey = lstsii.encpass;
                DataExtraction.Web.WebMacroSequence.crpkey = lstsii.encemail;
            }
            string response = "";
            string lad_str = "";
            // If the stored text does not parse, TryParse sets lad to DateTime.MinValue, so the
            // elapsed hours are huge and the download runs.
            DateTime lad = DateTime.Now;
            if (UsersData.loadData("lad", out lad_str, autodownload_user))
                DateTime.TryParse(lad_str, out lad);
            if ((DateTime.Now - lad).TotalHours >= 0.5 || lad_str == "")
            {
                gch.handleCommand("BackgroundAutoDownload", "scheduled", out response);
            }
        }

        /// <summary>
        /// Only creates the 15-second timer; starting it is left to the caller.
        /// </summary>
        public static void init_main_process_timer()
        {
            timer0 = new FFTimer(new EventHandler(timer0_Tick), 15 * 1000, FFTimer.TimerType.WindowsFormsTimer); //every 15 seconds
        }

        private static void timer0_Tick(object sender, EventArgs e)
        {
            anti_debugger_check();
        }
        /// <summary>
        /// Kills the current process when a debugger is attached; any exception, including a failed
        /// Kill, is swallowed.
        /// </summary>
        static void anti_debugger_check()
        {
            try
            {
                if (Program.curr_process != null && Debugger.IsAttached)
                {
                    Program.curr_process.Kill();
                }
            } catch {
            }
        }
        public static void check_messages()
        {
            // Program.curr_process must be set, since its Id picks the file-name prefix.
            DirectoryInfo hdDirectoryInWhichToSearch = new DirectoryInfo(GlobalData.AppDataDir);
            FileInfo[] filesInDir = hdDirectoryInWhichToSearch.GetFiles(Program.curr_process.Id.ToString() + "*");
            // Every app-data file whose name starts with the current process id is read to the end
            // and then deleted; a failure on one file is ignored and the loop moves on.
            foreach(var file in filesInDir)
            {
                try
                {
                    using (StreamReader reader = file.OpenText())
                    {
                        string lines = reader.ReadToEnd();
                    }
                    file.Delete();
                } catch
                {
                    
                }
            }
            
        }

        /// <summary>
        /// Delegates to the command handler's "send_ustats" command; the response is not examined.
        /// </summary>
        public static void send_ustats(FFUser.signInInfo sii)
        {
            GUICommandHandler guich = GUICommandHandler.getInstance();
            string resp = "";
            guich.handleCommand("send_ustats", "", out resp);
        }

        [SuppressMessage("Microsoft.Security", "CA2102:CatchNonClsCompliantExceptionsInGeneralHandlers")]
        public static void timer_Tick_Daily(object sender, EventArgs e)
        {
            Task.Run(async () => {
                GUICommandHandler guich = GUICommandHandler.getInstance();
                // Runs first so that all ticks after the short startup delay come every 6 hours.
                timer2.SetInterval(6 * 60 * 60 * 1000);//every 6 hours
                SoftwareUpdater.deleteUpdater();
                string response = "";
                guich.handleCommand("getPlan", "", out response);

                FFUser.signInInfo sii = GUICommandHandler.getLastUserSii();
                if (sii != null)
                {
                    // Balances are refreshed only when a last user is known; rates and tag labels
                    // are still processed without one.
                    DataIntegrator.refresh_accounts_balance(sii.encemail);
                }
                check_forexRates();
                await send_labelCategories();
            });
        }

        /// <summary>
        /// Reads every row of "ttags" from the global tags database, serializes only the label and
        /// tdsc columns, and sends them as "tagLabel". On an "ok" reply it deletes with the same
        /// filter dictionary passed to SelectAll; any other reply leaves the rows to be sent again
        /// on the next daily tick.
        /// </summary>
        public static async Task send_labelCategories()
        {
            ServerConection sc = new ServerConection(null);
            DataBaseCommands db = UsersData.getGlobalDBCommands("ttagsdb");
            Dictionary<string, object> dic = new Dictionary<string, object>();
            DataTable tags = db.db.SelectAll("ttags", ref dic);
            if (tags != null && tags.Rows.Count > 0)
            {
                string tags_json = CBJSONSerializer.instance.Serialize(CBJSONSerializer.instance.DataTableToList(tags, "label,tdsc"));
                await sc.sendCommandAsync("tagLabel", tags_json, (Command, Argument, response, resp_num) =>
                {
                    if (response == "ok")
                    {
                        db.delete("ttags", ref dic);
                    }
                });
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Example: no signed-in user or "syncchk" off gives a
        /// 30-minute period; with sync on, the data is queued and the period becomes 5 minutes.
        /// </summary>
        public static void timer_Tick_SyncUserData(Object sender)
        {
            var gch = GUICommandHandler.getInstance();
            if (gch == null)
            {
                // With no command handler yet, the period is left unchanged, so the next try
                // follows the current schedule.
                return;
            }
            FFUser.signInInfo sii = gch.sii;
            if (sii == null)
            {
                timer3_syncUserData.Change(30 * 60 * 1000, 30 * 60 * 1000);
                return;
            }
            var db = UsersData.getDBCommands(sii.encemail);
            // Compared in lower case, so only "true" in any casing turns sync on.
            bool chk = GUICommandHandler.GetUserSetting(db, "syncchk").ToLower() == "true";
            if (chk == false)
            {
                timer3_syncUserData.Change(30 * 60 * 1000, 30 * 60 * 1000);
                return;
            }
            DBOptimizer.EnqueSyncUserData(sii);
            timer3_syncUserData.Change(5 * 60 * 1000, 5 * 60 * 1000);
        }
        /// <summary>
        /// Records the download time, clears the background-download flag, counts new transactions
        /// for the stored last user, adds the alert count when arg is non-empty, shows one
        /// notification, then requests website stats and usage stats.
        /// </summary>
        public static void download_financial_data_finished(string arg = "")
        {
            CBJSONSerializer cbjs = new CBJSONSerializer();
            if (notificationManger == null)
            {
                notificationManger = new NotificationsManager();
            }
            // Done before anything can fail, so the 30-minute check in StartDirectAutoDownloader
            // starts from now even if the rest of this method throws.
            UsersData.saveData("lad", DateTime.Now.ToString(), autodownload_user);
            string msg = "";
            GUICommandHandler gch = GUICommandHandler.getInstance();
            gch._autodownloading_inbackground = false;
            string response = "";
            string defaultUILanguage = "en";
            // English is used until a stored user supplies a language in lng.
            CultureInfo ci = new CultureInfo(defaultUILanguage);
            System.Resources.ResourceManager reslngs = new System.Resources.ResourceManager("Talremex.Resources.applng", Assembly.GetExecutingAssembly());

            FFUser.signInInfo sii = null; 
            int newTransCnt = 0;
            {
                try
                {
                    string sii_str;
                    UsersData.loadData("lu", out sii_str);
                    if (sii_str != "")
                    {
                        // "lu" holds the last user's sign-in info as JSON.
                        sii = cbjs.Deserialize<FFUser.signInInfo>(sii_str);
                        defaultUILanguage = sii.lng ?? defaultUILanguage;
                        ci = new CultureInfo(defaultUILanguage);

                        { //Check remainder preferences
                            DataBaseCommands db = UsersData.getDBCommands(sii.encemail);
                            string rcntTime = GUICommandHandler.GetUserSetting(db, "rcntTime");
                            Dictionary<string, object> dic2 = new Dictionary<string, object>();
                            DataTable dt2 = db.db.SelectAll("transactions", ref dic2);
                            if (dt2 != null && dt2.Rows.Count > 0)
                            {
                                foreach (DataRow dr in dt2.Rows)
                                {
                                    // Uses culture-sensitive string CompareTo, not a date
                                    // comparison; rows whose docid sorts after rcntTime count as
                                    // new. If rcntTime is empty, every non-empty docid counts.
                                    if (dr["docid"].ToString().CompareTo(rcntTime) > 0)
                                        newTransCnt++;

                                }
                            }
                        }
                    }
                    // Example: 3 new rows give the "newtrans" text with # replaced by 3; exactly 1
                    // uses "newtransone"; 0 adds nothing.
                    if (newTransCnt > 1)
                    {
                        
                        msg += reslngs.GetString("newtrans", ci).Replace("#", newTransCnt.ToString());
                    }
                    else if(newTransCnt == 1)
                        msg += reslngs.GetString("newtransone", ci);
                    if (arg != "")
                    {
                        //Show refresh shield:
                        gch.sharedHandleCommand("Alerts", "none", out response);
                        try
                        {
                            Dictionary<string, object> dic = new Dictionary<string, object>();
                            dic = cbjs.Deserialize<Dictionary<string, object>>(response);
                            // At least one alert refreshes the GUI shield and appends the alert
                            // text, separated by ". " when transaction text is already present.
                            if (dic.ContainsKey("numOfAlerts") && Convert.ToInt32(dic["numOfAlerts"]) >= 1)
                            {
                                int numOfAlerts = Convert.ToInt32(dic["numOfAlerts"]);
                                Program.form1.guimanager.callGUIFunction("refresh_shield", dic["numOfAlerts"].ToString());
                                if (msg.Length > 0)
                                    msg += ". ";
                                msg += reslngs.GetString("newalerts", ci).Replace("#", numOfAlerts.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        
                    }
                    // No notification is shown when there is neither new-transaction nor alert
                    // text.
                    if (msg.Length > 0)
                        notificationManger.notify(new Notification(msg, "", "", "", reslngs.GetString("open", ci)));
                    gch.handleCommand("websites_stats", "", out response);
                    send_ustats(sii);
                }
                catch (Exception ex)
                {

                }
            }
        }
        [SuppressMessage("Microsoft.Security", "CA2102:CatchNonClsCompliantExceptionsInGeneralHandlers")]
        public static void digestUserEmails()
        {
            {
                try
                {
                    string sii_str;
                    bool sendEmail = true;
                    if (UsersData.loadData("lmm", out sii_str))
                    {
                        DateTime lmm;
                        DateTime.TryParse(sii_str, out lmm);
                        sendEmail = (lmm.Month != DateTime.Now.Month) && lmm.Day < 10 ;
                    }
                    sii_str = "";
                    UsersData.loadData("lu", out sii_str);
                    if (sendEmail && sii_str != "" && sii_str != null)
                    {
                        FFUser.signInInfo lstsii = CBJSONSerializer.instance.Deserialize<FFUser.signInInfo>(sii_str);
                        // The month name is always English, whatever the user's language.
                        string monthname = DateTime.Now.ToString("MMMM", CultureInfo.GetCultureInfo("en-us"));
                        FFMailMessage mm = new FFMailMessage();
                        mm.subject = "Renvavik Reminder - " + monthname + " is here...";
                        mm.body = FileEmbedder.lib_emails_Monthly_html.contentString.Replace("[month]", monthname).Replace("[year]", DateTime.Now.Year.ToString());
                        mm.toAddress = lstsii.email;
                        GUICommandHandler.getInstance().sendMail(mm);
                        // Saved under the empty user key as a current-culture short date and read
                        // back above with TryParse in the current culture.
                        UsersData.saveData("lmm", DateTime.Now.ToShortDateString(), "");//Date Last Monthly MAiling
                    }
                }
                catch (Exception ex) {
                    ErrorLogger.logError("winclient exception", "digestUserEmails Exception", ex, "", null, "");
                }
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2102:CatchNonClsCompliantExceptionsInGeneralHandlers")]
        public static void remainder_trigger(FFUser.signInInfo lstsii)
        {
            DataBaseCommands db = UsersData.getDBCommands(lstsii.encemail);
            string defaultUILanguage = GUICommandHandler.GetUserSetting(db, "language");
            CultureInfo ci = new CultureInfo(defaultUILanguage);
            // Changes the UI culture of the calling thread, which stays changed after this method
            // returns.
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;

            CBJSONSerializer cbjs = new CBJSONSerializer();
            Dictionary<string, string> userSettings = GUICommandHandler.GetUserSettings(db);
            Dictionary<string, object> dic = new Dictionary<string, object>();
            if (!userSettings.ContainsKey("remfreq"))
            {
                GUICommandHandler.UpdateUserSetting(db, "remfreq", "once_wk", false);
            }
            if (!userSettings.ContainsKey("remday"))
            {
                GUICommandHandler.UpdateUserSetting(db, "remday", 4); //Thurday
            }
            if (!userSettings.ContainsKey("remtime"))
            {
                GUICommandHandler.UpdateUserSetting(db, "remtime", 20); //8pm
            }
            if (!userSettings.ContainsKey("remshwn"))
            {
                GUICommandHandler.UpdateUserSetting(db, "remshwn", true); //show remainder
            }

            // Reread so the defaults just written are included.
            userSettings = GUICommandHandler.GetUserSettings(db);
            // Kept when "lastrg" is missing, since the indexer then throws; an unparseable value
            // makes TryParse set DateTime.MinValue. Either way the elapsed days are far past every
            // catch-up window, so only the hour and day trigger can fire.
            DateTime lastLog = new DateTime(1976, 1, 1);
            try
            {
                DateTime.TryParse(userSettings["lastrg"].ToString(), out lastLog);
            }
            catch (Exception) { } //Keep the default value
            DateTime now = DateTime.Now;
            string remfreq = userSettings.ContainsKey("remfreq") ? userSettings["remfreq"].ToString() : "once_wk";
            int remday = remfreq == "once_mnth" ? 15 : 4; //if monthly set to 15th, else default to thursday
            // A missing key keeps the frequency-based default, and an unparseable value is reset
            // to it; a parsed value overrides it.
            if (userSettings.ContainsKey("remday") && !int.TryParse(userSettings["remday"].ToString(), out remday))
                remday = remfreq == "once_mnth" ? 15 : 4; //if monthly set to 15th, else default to thursday
            int remtime = 20; //8pm
            if (userSettings.ContainsKey("remtime") && !int.TryParse(userSettings["remtime"].ToString(), out remtime))
                remtime = 20;
            
            bool remind = false;
            TimeSpan ts = now - lastLog;
            // Each frequency has two triggers: a catch-up window of elapsed days, or the
            // configured hour (and weekday or day of month) after a minimum gap. Weekly example: 8
            // days since lastrg falls in 7–14 and reminds at any hour; 20 days reminds only on
            // weekday 4 during hour 20. Once a reminder fires, lastrg is reset, so the elapsed
            // time drops below 1 day and later ticks in the same hour do not repeat it.
            switch (remfreq)
            {
                // "norem" never reminds.
                case "norem":
                    break;
                case "everyday":
                    if ((ts.TotalDays >= 1 && ts.TotalDays < 10) 
                        || (ts.TotalDays >= 1 && now.Hour == remtime))
                        remind = true;
                    break;
                case "once_twk":
                    if ((ts.TotalDays >= 14 && ts.TotalDays < 28) 
                        || (ts.TotalDays >= 8 && now.Hour == remtime && (int)now.DayOfWeek == remday)) 
                        remind = true;
                    break;
                case "once_mnth":
                    if ((ts.TotalDays >= 32 && ts.TotalDays < 60)
                        || (ts.TotalDays >= 1 && now.Day == remday && now.Hour == remtime))
                        remind = true;
                    break;
                case "once_wk":
                default:
                    if ((ts.TotalDays >= 7 && ts.TotalDays < 14) 
                        || (ts.TotalDays >= 1 && now.Hour == remtime && (int)now.DayOfWeek == remday)) 
                        remind = true;
                    break;
            }
            if (remind)
            {

                // Stored with the "F" full date-time pattern of the thread culture set above and
                // parsed back on later ticks.
                GUICommandHandler.UpdateUserSetting(db, "lastrg", String.Format("{0:F}", DateTime.Now));
                System.Resources.ResourceManager reslngs = Talremex.Resources.applng.ResourceManager;
                // notificationManger must have been created by init; this method does not create
                // it.
                notificationManger.notify(new Notification(
                    reslngs.GetString("reminder", ci)
                    , reslngs.GetString("itstime", ci), 
                    "", "", reslngs.GetString("open", ci)));
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2102:CatchNonClsCompliantExceptionsInGeneralHandlers")]
        public static void check_forexRates()
        {
            FFUser.signInInfo lstsii = GUICommandHandler.getLastUserSii();
            if (lstsii == null)
            {
                return;
            }
            DataBaseCommands db = UsersData.getDBCommands(lstsii.encemail);
            Dictionary<string, object> dicacc = new Dictionary<string, object>();
            DataTable tacc = db.db.SelectAll("moneyaccounts", ref dicacc);
            if (tacc == null) return;
            List<string> currcodes = new List<string>();
            foreach (DataRow dr in tacc.Rows)
            {
                string currcode = dr["currencyCode"].ToString();
                if (currcodes.Contains(currcode) == false)
                    currcodes.Add(currcode);
            }
            string rates_str = "";
            UsersData.loadData("fxrates", out rates_str);
            if (currcodes.Count > 1 || String.IsNullOrEmpty(rates_str))
            {
                ServerConection sc = new ServerConection(null);
                sc.sendCommand("get_forexRates", "all", (Command, Argument, response, resp_num) =>
                {
                    // Only a non-null reply other than "error" or "timeout" replaces the cache and
                    // is pushed to the GUI on the main process.
                    if (response != null && response != "error" && response != "timeout")
                    {
                        UsersData.saveData("fxrates", response);
                        var gch = GUICommandHandler.getInstance();
                        if (gch != null && gch.guimanager != null)
                            gch.guimanager.callGUIFunctionOnMainProcess("refreshRates", response);
                    }
                });
            }
        }
        public static void sync_sharings(FFUser.signInInfo sii, string sharings_json = "")
        {
            var db = UsersData.getDBCommands(sii.encemail);
            bool toSync = GUICommandHandler.GetUserSetting(db, "sharingsSent").ToLower() == "true";
            if (!toSync)
            {
                if (String.IsNullOrEmpty(sharings_json))
                    sharings_json = GUICommandHandler.GetUserSetting(db, "sharings");
                ServerConection sc = new ServerConection(null);
                sc.sendCommand("sharingsChanged", sharings_json, (_cmd, _arg, _resp, _respNum) =>
                {
                    if (_resp == "ok")
                        GUICommandHandler.UpdateUserSetting(db, "sharingsSent", true);
                }, -1, CBJSONSerializer.instance.Serialize(sii));
            }
        }
    }
}
