using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Talremex.GUI;
using Talremex.Database;
using Talremex.DataExtraction;
using Talremex.DataExtraction.Web;
using Talremex.DataExtraction.Integration;
using Talremex.Resources;
using System.Data;
using System.Threading.Tasks;

namespace Talremex.Scheduler
{
    public class ScheduleManager
    {
        static Timer timer0 = null;

        static Timer timer1 = null, timer2 = null, timer3_syncUserData = null;

        public static NotificationsManager notificationManger = null;
        static bool test_done = false;
        static string autodownload_user = "";

        static bool appstarted = false;

        static string messagefileName_prfix = Path.Combine(GlobalData.AppDataDir, Program.curr_process.Id.ToString());
        
        /// <summary>
        /// Init the timer ends with a choice between "minutes" and "daily" ticker.
        /// </summary>
        public static void init()
        {
            notificationManger = new NotificationsManager();

            timer1 = new Timer();
            timer1.Interval = (5 * 1000);
            timer1.Tick += new EventHandler(timer_Tick_Minutes);
            timer1.Start();

            timer2 = new Timer();
            timer2.Tick += new EventHandler(timer_Tick_Daily);
            if (HTMLForm.startup)
                timer2.Interval = (10 * 60 * 1000); //run always at app start
            else
                timer2.Interval = (5 * 60 * 1000); //run always at app start

            timer2.Start();

            timer3_syncUserData = new Timer();
            timer3_syncUserData.Interval = (2 * 60 * 1000);
            timer3_syncUserData.Tick += new EventHandler(timer_Tick_SyncUserData);
            timer3_syncUserData.Start();
        }

        private static void timer_Tick_Minutes(object sender, EventArgs e)
        {
            if (appstarted && !ErrorLogger.reportingErrors)
                ErrorLogger.reportErrors();

            // The first tick only triggers error reporting after the start-up optimizer has run.
            // The flag is set after onAppStart, so a throw there leaves it false and the optimizer
            // runs again on the next tick.
            if (!appstarted)
            {
                DBOptimizer.onAppStart();
                appstarted = true;
            }

            FFUser.signInInfo lstsii = null;

            try
            {
                int period_minutes = 20;
                // The first tick comes 5 seconds after init. From then on the timer runs every 20
                // minutes.
                timer1.Interval = (period_minutes * 60 * 1000);

                //Check to see if anything should be shown to user...
                string res = "";
                UsersData.loadData("lu", out res);
                if (res != "")
                {
                    lstsii = CBJSONSerializer.instance.Deserialize<FFUser.signInInfo>(res);
                    if (lstsii != null)
                    {
                        remainder_trigger(lstsii);
                    }
                }

                // Half the 20 minute tick period, so a recovery copy can be made on each tick once
                // both the database and the newest copy are at least 10 minutes old.
                UserBackup.emergency_backup(lstsii, period_minutes/2);

                GUICommandHandler gch = GUICommandHandler.getInstance();
                

                autodownload_user = "";
                if (lstsii != null)
                {
                    autodownload_user = lstsii.encemail;
                    WebMacroHTMLElement.crpkey = lstsii.encpass;
                    WebMacroSequence.crpkey = lstsii.encemail;
                }

                string res1 = "";
                string lad = ""; //last autodownload dateTime
                DateTime lt = DateTime.Now;
                // If the stored date can't be parsed, lt stays at Now and the check below doesn't
                // fire. An empty value still fires through the lad == "" test.
                if (UsersData.loadData("lad", out lad, autodownload_user))
                {
                    DateTime.TryParse(lad, out lt);
                }
                // Auto-download runs when the last finished download is at least 30 minutes old.
                // Because the tick is 20 minutes, that works out to about every 40 minutes.
                if ((DateTime.Now - lt).TotalHours >= 0.5 || lad == "")
                    gch.handleCommand("BackgroundAutoDownload", "scheduled", out res1);

                // Runs off the UI thread so that sending stats never delays the timer tick.
                Task.Run(() => { send_ustats(lstsii); });
            }
            catch (Exception exc)
            {
                ErrorLogger.logError("exception at timer_Tick_Minutes", "", exc);
            }
        }

        public static void init_main_process_timer()
        {
            timer0 = new Timer();
            timer0.Interval = (15 * 1000);
            timer0.Tick += new EventHandler(timer0_Tick);
        }

        private static void timer0_Tick(object sender, EventArgs e)
        {
            anti_debugger_check();
        }

        private static void anti_debugger_check()
        {
            try
            {
                if (Program.curr_process != null && System.Diagnostics.Debugger.IsAttached)
                {
                    Program.curr_process.Kill();
                }
            }
            catch
            {
            }
        }

        public static void check_messages()
        {
            DirectoryInfo d = new DirectoryInfo(GlobalData.AppDataDir);
            var Files = d.GetFiles(Program.curr_process.Id.ToString() + "*");
            foreach (FileInfo file in Files)
            {
                try
                {
                    string s1 = file.OpenText().ReadToEnd();
                    file.Delete();
                }
                catch
                {
                }
            }
        }

        public static void send_ustats(FFUser.signInInfo sii)
        {
            GUICommandHandler gch = GUICommandHandler.getInstance();
            string res1 = "";
            gch.handleCommand("send_ustats", "", out res1);
        }


        public static void timer_Tick_Daily(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                GUICommandHandler gch = GUICommandHandler.getInstance();
                // The first run comes 5 or 10 minutes after start-up, then the interval becomes 24
                // hours. Interval is set from the worker task, not the UI thread.
                timer2.Interval = (86400 * 1000); //now it runs daily
                SoftwareUpdater.deleteUpdater();
                string getPlanResult = "";
                gch.handleCommand("getPlan", "", out getPlanResult);

                FFUser.signInInfo sii = GUICommandHandler.getLastUserSii();
                if (sii != null)
                {
                    DataIntegrator.refresh_accounts_balance(sii.encemail);
                }
                check_forexRates();
            }
            );
        }

        public static void timer_Tick_SyncUserData(object sender, EventArgs e)
        {
            FFUser.signInInfo sii = GUICommandHandler.getInstance().sii;

            if (sii == null)
            {
                // With nobody signed in, or with sync turned off, the check backs off to 30
                // minutes. After a sync it runs every 10 minutes.
                timer3_syncUserData.Interval = (30 * 60 * 1000);
                return;
            }

            DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);

            // The setting must read "true", in any case, for sync to run. Any other value counts
            // as off.
            bool allowed = GUICommandHandler.GetUserSetting("syncchk").ToLower() == "true";

            if (!allowed)
            {
                timer3_syncUserData.Interval = (30 * 60 * 1000);
                return;
            }

            DBOptimizer.syncUserData(sii);

            timer3_syncUserData.Interval = (10 * 60 * 1000);
        }


        public static void download_financial_data_finished(string arg = "")
        {
            CBJSONSerializer serializer = new CBJSONSerializer();
            if (notificationManger == null)
                notificationManger = new NotificationsManager();
            // The time of the last finished download is saved under the same user key that the
            // minutes tick reads, which limits how often auto-download runs.
            UsersData.saveData("lad", DateTime.Now.ToString(), autodownload_user);
            string s1 = "";
            GUICommandHandler gch = GUICommandHandler.getInstance();
            gch._autodownloading_inbackground = false;
            string res1 = "";
            string lng = "en";
            var cinfo = new System.Globalization.CultureInfo(lng);
            System.Resources.ResourceManager resxManager = new System.Resources.ResourceManager("Talremex.Resources.applng", System.Reflection.Assembly.GetExecutingAssembly());
            FFUser.signInInfo sii = null;
            int nwtrcnts = 0;
            try
            {
                string s7 = "";
                UsersData.loadData("lu", out s7);
                if (s7 != "")
                {
                    sii = serializer.Deserialize<FFUser.signInInfo>(s7);
                    lng = sii.lng;
                    cinfo = new System.Globalization.CultureInfo(lng);
                    DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
                    string rcntTime = GUICommandHandler.GetUserSetting(dbc, "rcntTime");

                    Dictionary<string, object> firstFilter = new Dictionary<string, object>();
                    DataTable dt = dbc.db.SelectAll("transactions", ref firstFilter);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            // Compares as ordinal-culture strings, so docid and rcntTime must
                            // share a format that sorts in order. Only rows after rcntTime count
                            // as new.
                            if (row["docid"].ToString().CompareTo(rcntTime) > 0)
                                ++nwtrcnts;
                        }
                    }
                }
                // The "#" in the resource text is replaced by the count, e.g. 3 gives "3 new ..."
                // in the user's language.
                if (nwtrcnts > 1)
                {
                    s1 += resxManager.GetString("newtrans", cinfo).Replace("#", nwtrcnts.ToString());
                }
                else if (nwtrcnts == 1)
                {
                    s1 += resxManager.GetString("newtransone", cinfo);
                }

                // Alerts are only checked and shown when a caller passes a non-empty arg.
                if (arg != "")
                {
                    gch.sharedHandleCommand("Alerts", "none", out res1);
                    try
                    {
                        Dictionary<string, object> dorder = new Dictionary<string, object>();
                        dorder = serializer.Deserialize<Dictionary<string, object>>(res1);
                        if (dorder.ContainsKey("numOfAlerts") && Convert.ToInt32(dorder["numOfAlerts"]) >= 1)
                        {
                            int numOfAlerts = Convert.ToInt32(dorder["numOfAlerts"]);
                            Program.form1.guimanager.callGUIFunction("refresh_shield", dorder["numOfAlerts"].ToString());
                            // A separator is added only when the new transaction text is already
                            // present.
                            if (s1.Length > 0)
                                s1 += ". ";
                            s1 += resxManager.GetString("newalerts", cinfo).Replace("#", numOfAlerts.ToString());
                        }
                    }
                    catch (Exception)
                    { }
                }

                gch.handleCommand("websites_stats", "", out res1);

                send_ustats(sii);

            }
            catch (Exception)
            {
                //nothing to do, it shouldn't be an issue.
                return;
            }
        }

        public static void digestUserEmails()
        {
            try
            {
                string lmm = ""; //Last Month monthly email digest
                bool shouldSendMonthlyReminder = true;
                if (UsersData.loadData("lmm", out lmm))
                {
                    DateTime dt_lmm;
                    DateTime.TryParse(lmm, out dt_lmm);
                    // The monthly mail is sent only when the stored date is in a different month
                    // and fell before day 10. If there is no stored value, the mail is always due.
                    // An unparsable value becomes DateTime.MinValue, whose month is January and
                    // whose day is 1.
                    shouldSendMonthlyReminder = dt_lmm.Month != DateTime.Now.Month && dt_lmm.Day < 10;
                }

                lmm = "";
                UsersData.loadData("lu", out lmm);
                if (shouldSendMonthlyReminder == true && lmm != "" && lmm != null)
                {
                    FFUser.signInInfo sii = CBJSONSerializer.instance.Deserialize<FFUser.signInInfo>(lmm);
                    string month = DateTime.Now.ToString("MMMM", System.Globalization.CultureInfo.GetCultureInfo("en-us"));
                    FFMailMessage eml = new FFMailMessage();
                    eml.subject = "Renvavik Reminder - " + month + " is here...";
                    eml.body = Resources.FileEmbedder.lib_emails_Monthly_html.contentString.Replace("[month]", month).Replace("[year]", DateTime.Now.Year.ToString());
                    eml.toAddress = sii.email;
                    GUICommandHandler.getInstance().sendMail(eml);
                    UsersData.saveData("lmm", DateTime.Now.ToShortDateString());

                }
            }
            catch (Exception e)
            {
                ErrorLogger.logError("winclient exception", "digestUserEmails Exception", e);
            }
        }

        /// <summary>
        /// Checks current days exchange rates...
        /// </summary>
        public static void check_forexRates()
        {
            GUICommandHandler gch = GUICommandHandler.getInstance();
            string res = "";
            gch.handleCommand("check_forexRates", "", out res);
        }

        /// <summary>
        /// Alerts the user if it is time to download the remaining financial data.
        /// </summary>
        public static void remainder_trigger(FFUser.signInInfo lstsii)
        {
            System.Resources.ResourceManager resxManager = applng.ResourceManager;
            DataBaseCommands dbc = UsersData.getDBCommands(lstsii.encemail);
            string lng1 = GUICommandHandler.GetUserSetting(dbc, "language");
            var cinfo = new System.Globalization.CultureInfo(lng1);
            System.Threading.Thread.CurrentThread.CurrentUICulture = cinfo;



            CBJSONSerializer serializer = new CBJSONSerializer();

            Dictionary<string, string> dus = GUICommandHandler.GetUserSettings(dbc);
            Dictionary<string, object> dbdata = new Dictionary<string, object>();

            // Missing reminder settings get defaults: weekly, day 4, hour 20, shown. They are
            // re-read so the values below come from storage.
            if (!dus.ContainsKey("remfreq"))
                GUICommandHandler.UpdateUserSetting(dbc, "remfreq", "once_wk", false);
            if (!dus.ContainsKey("remday"))
                GUICommandHandler.UpdateUserSetting(dbc, "remday", 4);
            if (!dus.ContainsKey("remtime"))
                GUICommandHandler.UpdateUserSetting(dbc, "remtime", 20);
            if (!dus.ContainsKey("remshwn"))
                GUICommandHandler.UpdateUserSetting(dbc, "remshwn", (bool)(true));
            dus = GUICommandHandler.GetUserSettings(dbc);
            // If "lastrg" is missing, the indexer throws and this early date stays, so the
            // reminder counts as long overdue.
            DateTime lastTime = new DateTime(1976, 1, 1);
            try
            {
                DateTime.TryParse((string)dus["lastrg"], out lastTime);
            }
            catch (Exception)
            {
            }

            DateTime nowTime = DateTime.Now;
            string freq = dus.ContainsKey("remfreq") ? (string)dus["remfreq"] : "once_wk";
            // day is compared with DayOfWeek for the weekly modes (0 is Sunday, so 4 is Thursday)
            // and with the day of the month for "once_mnth".
            int day = freq == "once_mnth" ? 15 : 4;

            if (dus.ContainsKey("remday") && !Int32.TryParse((string)dus["remday"], out day))
            {
                day = freq == "once_mnth" ? 15 : 4;
            }

            int hour = 20;
            if (dus.ContainsKey("remtime") && !Int32.TryParse((string)dus["remtime"], out hour))
            { 
                hour = 20;
            }

            bool show = false;

            // Each mode fires in a catch-up window, e.g. 7 to 14 days late for weekly, or at the
            // set hour and weekday once at least a day has passed. Past the upper bound, only the
            // hour match fires.
            var diff = nowTime - lastTime;
            switch (freq)
            {
                case "norem":
                    return;
                case "everyday":
                    if ((diff.TotalDays >= 1 && diff.TotalDays < 10) || (diff.TotalDays >= 1 && nowTime.Hour == hour))
                    {
                        show = true;
                    }
                    break;
                case "once_twk":
                    if ((diff.TotalDays >= 14 && diff.TotalDays < 28) || (diff.TotalDays >= 8 && nowTime.Hour == hour && (int)nowTime.DayOfWeek == day))
                    {
                        show = true;
                    }
                    break;
                case "once_mnth":
                    if ((diff.TotalDays >= 32 && diff.TotalDays < 60) || (diff.TotalDays >= 1 && nowTime.Day == day && nowTime.Hour == hour))
                    {
                        show = true;
                    }
                    break;
                default:
                    if ((diff.TotalDays >= 7 && diff.TotalDays < 14) || (diff.TotalDays >= 1 && nowTime.Hour == hour && (int)nowTime.DayOfWeek == day))
                    {
                        show = true;
                    }
                    break;
            }

            if (show)
            {
                // The last shown time is stored first, so later 20 minute ticks inside the same
                // hour see diff under a day and do not show it again.
                GUICommandHandler.UpdateUserSetting(dbc, "lastrg", string.Format("{0:F}", DateTime.Now), false, false);
                // A notice only appears when the main window is hidden or minimized. lastrg is
                // still updated when it doesn't appear.
                if (!Program.form1.Visible || Program.form1.WindowState == FormWindowState.Minimized)
                {
                    notificationManger.notify(new Notification(resxManager.GetString("reminder", cinfo), resxManager.GetString("itstime", cinfo), "", "", resxManager.GetString("open", cinfo)));
                }
            }
        }
    }

    public class UserBackup
    {
        /// <summary>
        /// Returns the database path on success or "invalid". Success requires that the compressed
        /// copy opens and contains the "moneylabels_compressed" table.
        /// </summary>
        public static string backup(string path, FFUser.signInInfo sii)
        {
            string result = "";
            string p = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
            string backupPath = path;
            bool goAhead = false;

            //Backup tat folder if exists, if not create one
            try
            {
                FFUser.signInInfo fsi = sii;
                FileInfo fif = new FileInfo(p);
                DirectoryInfo localDataDir = fif.Directory;
                DirectoryInfo[] tatDataDir = localDataDir.GetDirectories("tat");
                if (tatDataDir.Length == 1)
                {
                    // The "tat" files are copied beside the backup file into a "Renvavik Backup
                    // Files" folder. Files already there are kept, not overwritten.
                    DirectoryInfo bkFilesDirInfo = new DirectoryInfo(Path.Combine((new FileInfo(backupPath)).Directory.FullName, "Renvavik Backup Files"));
                    if (!bkFilesDirInfo.Exists)
                        bkFilesDirInfo.Create();
                    FileInfo[] fileXs = tatDataDir[0].GetFiles();
                    foreach (FileInfo fileX in fileXs)
                    {
                        try
                        {
                            string x = Path.Combine(bkFilesDirInfo.FullName, fileX.Name);
                            fileX.CopyTo(x, false);
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            catch (Exception)
            {

            }

            try
            {
                DataBaseCommands DBC = UsersData.getDBCommandsFromPath(p);
                if (DBC.db.compressDatabase(backupPath))
                {
                    DataBaseCommands dbc2 = UsersData.getDBCommandsFromPath(backupPath);
                    List<string> dt = dbc2.db.getTables();

                    if (dt.Contains("moneylabels_compressed"))
                    {
                        goAhead = true;
                        result = p;
                    }
                }
            }
            catch (Exception e)
            {
                GUICommandHandler.getInstance().clickLog("compressed backup exception: " + e.Message);
            }

            if (goAhead)
            {
                result = p;
            }
            else
            {
                result = "invalid";
            }

            return result;
        }

        public static string restore(string path, FFUser.signInInfo sii)
        {
            string result = "ok";
            try
            {
                bool goAhead = false;
                string oldDbPath = path;
                string p = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");

                try
                {
                    // The recovery copy is taken before the current database is moved aside, so
                    // the state before the restore can still be recovered.
                    emergency_backup(sii, 0); //this should be before backup... emergency backup has priority.
                }
                catch (Exception e)
                {
                    GUICommandHandler.getInstance().clickLog("restore error - emergency backup: " + e.Message);
                }

                try
                {
                    if (File.Exists(p + ".old"))
                        File.Delete(p + ".old");
                }
                catch (Exception e)
                {
                    GUICommandHandler.getInstance().clickLog("restore error - delete old: " + e.Message);

                }

                // The current database is kept as ".old" until a restore path succeeds. It is then
                // deleted, or moved back on failure.
                try
                {
                    File.Copy(p, p + ".old", true);
                }
                catch (Exception e)
                {
                    GUICommandHandler.getInstance().clickLog("restore error - copy to old: " + e.Message);

                }

                try
                {
                    File.Delete(p);
                }
                catch (Exception e)
                {
                    GUICommandHandler.getInstance().clickLog("restore error - delete current: " + e.Message);

                }

                // Restore tries these formats in order, each only if the one before failed: a
                // compressed database file, then plain JSON, then compressed JSON read through
                // UsersData, then raw JSON through UsersData. JSON must map table names to arrays
                // of row objects.
                try
                {
                    if (!goAhead)
                    {
                        File.Copy(oldDbPath, p, true);
                        DataBaseCommands dbc2 = UsersData.getDBCommands(sii.encemail);
                        dbc2.db.uncompressDatabase();
                        List<string> dt = dbc2.db.getTables();
                        if (dt.Contains("moneylabels"))
                        {
                            goAhead = true;
                        }
                    }

                    if (!goAhead)
                    {
                        try
                        {
                            int count = 0;
                            string s = File.ReadAllText(oldDbPath, System.Text.Encoding.UTF8);
                            // A leading "{," is rewritten to "{" so the JSON parses.
                            if (s.StartsWith("{,"))
                                s = s.Replace("{,", "{");
                            Dictionary<string, object> oldData = CBJSONSerializer.instance.Deserialize<Dictionary<string, object>>(s);
                            DataBaseCommands dbc2 = UsersData.getDBCommands(sii.encemail);
                            foreach (KeyValuePair<string, object> pair in oldData)
                            {
                                ++count;
                                List<Dictionary<string, object>> l = ((ArrayList)pair.Value).Cast<Dictionary<string, object>>().ToList();

                                dbc2.db.Insert(pair.Key, l);
                            }
                            // An empty JSON object counts as failure, so the next format gets
                            // tried.
                            if (count > 0)
                                goAhead = true;
                        }
                        catch (Exception)
                        { }
                    }
                    if (!goAhead)
                    {
                        try
                        {
                            int count = 0;
                            string s = "";
                            UsersData.loadData(oldDbPath, out s);
                            s = CompressString.StringCompressor.DecompressString(s);
                            if (s.StartsWith("{,"))
                                s = s.Replace("{,", "{");
                            Dictionary<string, object> oldData = CBJSONSerializer.instance.Deserialize<Dictionary<string, object>>(s);
                            DataBaseCommands dbc2 = UsersData.getDBCommands(sii.encemail);
                            foreach (KeyValuePair<string, object> pair in oldData)
                            {
                                ++count;
                                List<Dictionary<string, object>> l = ((ArrayList)pair.Value).Cast<Dictionary<string, object>>().ToList();

                                dbc2.db.Insert(pair.Key, l);
                            }
                            if (count > 0)
                                goAhead = true;
                        }
                        catch (Exception)
                        { }
                    }
                    if (!goAhead)
                    {
                        try
                        {
                            int count = 0;
                            string s = "";
                            UsersData.loadData(oldDbPath, out s);
                            if (s.StartsWith("{,"))
                                s = s.Replace("{,", "{");

                            Dictionary<string, object> oldData = CBJSONSerializer.instance.Deserialize<Dictionary<string, object>>(s);
                            DataBaseCommands dbc2 = UsersData.getDBCommands(sii.encemail);
                            foreach (KeyValuePair<string, object> pair in oldData)
                            {
                                ++count;
                                List<Dictionary<string, object>> l = ((ArrayList)pair.Value).Cast<Dictionary<string, object>>().ToList();

                                dbc2.db.Insert(pair.Key, l);
                            }
                            if (count > 0)
                                goAhead = true;
                        }
                        catch (Exception)
                        { }
                    }
                }
                catch (Exception e)
                {
                    goAhead = false;
                    GUICommandHandler.getInstance().clickLog("restore error: " + e.Message);
                }

                if (goAhead)
                {
                    try
                    {
                        File.Delete(p + ".old");
                    }
                    catch
                    { }
                }
                else
                {
                    try
                    {
                        File.Delete(p);
                        File.Move(p + ".old", p);
                    }
                    catch
                    { }
                }

                try
                {
                    // The "tat" files come back from the folder next to the backup file. Existing
                    // local files are not overwritten.
                    DirectoryInfo bkFilesDirInfo = new DirectoryInfo(Path.Combine((new FileInfo(path)).Directory.FullName, "Renvavik Backup Files"));
                    if (bkFilesDirInfo.Exists)
                    {
                        DirectoryInfo localDataDir = new DirectoryInfo(Path.Combine((new FileInfo(p)).Directory.FullName, "tat"));
                        if (!localDataDir.Exists)
                            localDataDir.Create();
                        FileInfo[] fileXs = bkFilesDirInfo.GetFiles();
                        foreach (FileInfo fileX in fileXs)
                        {
                            string x = Path.Combine(localDataDir.FullName, fileX.Name);
                            try
                            {
                                fileX.CopyTo(x, false);
                            }
                            catch (Exception)
                            { }
                        }
                    }
                }
                catch (Exception)
                {

                }

                // Runs on both success and failure, after the database file is final.
                DBOptimizer.optimizeUserData(sii);

                if (goAhead)
                    result = "ok";
                else
                    result = "invalid";
            }
            catch (Exception e)
            {
                result = "invalid";
                GUICommandHandler.getInstance().clickLog("restore error: " + e.Message);
            }

            return result;
        }

        static DateTime lastEmergencyBackupTime = DateTime.Now;

        /// <summary>
        /// Pass 0 to force a copy whenever nothing exists yet or the last copy is older. Restore
        /// does this.
        /// </summary>
        public static void emergency_backup(FFUser.signInInfo sii, int period_minutes = 10)
        {
            if (sii == null)
                return;
            string p = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
            if (!File.Exists(p))
                return;

            DateTime lastDbBackupTime = File.GetLastWriteTime(p);

            string dd = getEmergencyBackupsPath(sii);
            DirectoryInfo dif = new DirectoryInfo(dd);
            if (dif.Exists)
            {
                var Files = dif.GetFiles(".");

                if (Files.Length != 0)
                {
                    FileInfo lastModified = Files.OrderByDescending(f => f.LastWriteTime).First();
                    lastEmergencyBackupTime = File.GetLastWriteTime(lastModified.FullName);
                }
                else
                {
                    // With an empty backup folder, both times are set to a month ago so the age
                    // checks below pass at once and the first recovery copy is made on this tick.
                    lastEmergencyBackupTime = DateTime.Now.AddMonths(-1);
                    lastDbBackupTime = lastEmergencyBackupTime; 
                }

            }

            //keep only the 10 latest backups
            try
            {
                var workingDirInfo = new DirectoryInfo(UsersData.getUserLocalDir(sii.encemail, true));
                // AllDirectories makes the search include the udbk folder that holds the recovery
                // copies.
                FileInfo[] FilesInfo = workingDirInfo.GetFiles("*_bk", SearchOption.AllDirectories);
                List<string> fs = new List<string>();
                foreach (FileInfo FileInfo in FilesInfo)
                {
                    fs.Add(FileInfo.FullName);
                }
                fs.Sort();
                // Paths sort by name, and the "Auto Recovery - D<date> - T<time>" pattern sorts
                // oldest first, so the first Count - 10 entries get deleted. With 13 files, i is 3
                // and the three oldest go. Any other "*_bk" file under the user folder is counted
                // and sorted with them.
                int i = fs.Count - 10;
                foreach(string fx in fs)
                {
                    if (i <= 0)
                        break;
                    File.Delete(fx);
                    --i;
                }
            }
            catch(Exception)
            { }

            DateTime nt = DateTime.Now;
            if ((nt - lastEmergencyBackupTime).TotalMinutes >= period_minutes)
            {
                // Both gaps must reach period_minutes. With the default of 10 minutes, a database
                // written 4 minutes ago waits for a later tick even when the newest recovery copy
                // is an hour old.
                if ((nt - lastDbBackupTime).TotalMinutes >= period_minutes)
                {
                    // D and T are not format specifiers here, so they come out as literal letters,
                    // e.g. "D2024-03-05 - T14-07-09". Hyphens keep colons out of the file name.
                    string fn = nt.ToString("Dyyyy-MM-dd - TH-mm-ss");
                    string eb = Path.Combine(dd, "Auto Recovery - " + fn + "_bk");

                    if (!File.Exists(eb))
                    {
                        if (backup(eb, sii) != "ok")
                        {
                            return;
                        }
                        lastEmergencyBackupTime = nt;
                    }
                }
            }
        }

        /// <summary>
        /// Returns "" for a null user, otherwise the "udbk" folder under the user's local folder,
        /// which is created if missing.
        /// </summary>
        public static string getEmergencyBackupsPath(FFUser.signInInfo sii)
        {
            if (sii == null)
                return "";
            string sd = UsersData.getUserLocalDir(sii.encemail, true);
            string udbk = Path.Combine(sd, "udbk");
            if (!Directory.Exists(udbk))
                Directory.CreateDirectory(udbk);

            return udbk;
        }

        public static string restore_emergency_backup(string path, FFUser.signInInfo sii)
        {
            string result = "";
            try
            {
                string oldDbPath = path;
                result = restore(oldDbPath, sii);
            }
            catch (Exception e)
            {
                result = "invalid";
                GUICommandHandler.getInstance().clickLog("emergency restore error: " + e.Message);
            }

            return result;
        }
    }
}
