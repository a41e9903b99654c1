/*
 * Backs up and restores a user's local database file "userdata.cb", and keeps timed auto-recovery
 * copies of it. backup compresses the live database to a chosen path and copies the files of a
 * "tat" folder beside it. restore first takes an emergency copy and keeps the current file as
 * ".old". It then tries the given file as a compressed database and after that as three JSON text
 * forms, and finally deletes ".old" or moves it back. emergency_backup writes a "_bk" file into
 * the "udbk" folder only when enough time has passed, and prunes older "_bk" files first.
 */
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
    public partial class ScheduleManager
    {
        static bool test_done = false;
        /// <summary>
        /// Joins GlobalData.AppDataDir with the current process id, so a process with id 4120 gets
        /// a prefix ending in "4120".
        /// </summary>
        static string messagefileName_prfix = Path.Combine(GlobalData.AppDataDir, Program.curr_process.Id.ToString());
    }

    /// <summary>
    /// Static helpers around one user's database, sharing only the lastEmergencyBackupTime field
    /// between calls.
    /// </summary>
    public class UserBackup
    {
        /// <summary>
        /// Returns the path of the live database, not of the backup, when the written copy holds a
        /// "moneylabels_compressed" table, and "invalid" otherwise. Any exception from the database
        /// calls is logged and leads to "invalid". emergency_backup depends on that string.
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
                // The "tat" folder is only looked up directly beside userdata.cb. The copy runs
                // only when exactly one match is found, and its failure never stops the database
                // backup below.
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
                            // With overwrite false, CopyTo throws when the target exists. The
                            // per-file catch lets the remaining files still be copied.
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
                // The compressed copy is reopened from backupPath and checked, so a compress call
                // that reports success but writes an unexpected file still yields "invalid".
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

        /// <summary>
        /// Returns "ok" when one of the four import attempts filled the database, and "invalid"
        /// otherwise. The steps must keep this order: emergency copy, ".old" copy, delete, import,
        /// then keep or roll back.
        /// </summary>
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
                    // A period of 0 lets both time checks in emergency_backup pass. The live
                    // database is therefore copied to "udbk" before it is deleted below, unless a
                    // file with the same second-resolution name already exists.
                    emergency_backup(sii, 0); //this should be before backup... emergency backup has priority.
                }
                catch (Exception e)
                {
                    GUICommandHandler.getInstance().clickLog("restore error - emergency backup: " + e.Message);
                }

                try
                {
                    // A stale ".old" from an earlier run is removed, so the copy below reflects
                    // the current database.
                    if (File.Exists(p + ".old"))
                        File.Delete(p + ".old");
                }
                catch (Exception e)
                {
                    GUICommandHandler.getInstance().clickLog("restore error - delete old: " + e.Message);

                }

                // The current database is kept as ".old" until a restore path succeeds. It is then
                // deleted, or moved back on failure. Without that copy the restore stops here and
                // the current database stays.
                try
                {
                    File.Copy(p, p + ".old", true);
                }
                catch (Exception e)
                {
                    GUICommandHandler.getInstance().clickLog("restore error - copy to old: " + e.Message);
                    // When there is no current database, nothing is lost, so the restore goes on
                    // without a ".old" copy.
                    if (File.Exists(p))
                        return "invalid";
                }

                try
                {
                    // The live file is removed so the first attempt can copy the restore file into
                    // its place. A failure here is only logged.
                    File.Delete(p);
                }
                catch (Exception e)
                {
                    GUICommandHandler.getInstance().clickLog("restore error - delete current: " + e.Message);

                }

                try
                {
                    try
                    {
                        // goAhead is still false here. The restore file is treated as a compressed
                        // database: it is copied over p, uncompressed in place, and accepted if a
                        // "moneylabels" table appears.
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
                    }
                    catch (Exception)
                    { }

                    // the copied file is no database: the JSON formats go into a new one
                    if (!goAhead)
                        File.Delete(p);

                    // First JSON form: the restore file read as plain UTF-8 text. Each top-level
                    // key names a table, and its array of objects becomes the rows inserted
                    // through getDBCommands.
                    if (!goAhead)
                    {
                        try
                        {
                            int count = 0;
                            string s = File.ReadAllText(oldDbPath, System.Text.Encoding.UTF8);
                            // Repairs a leading comma: "{,\"a\":[]}" becomes "{\"a\":[]}". Replace
                            // changes every "{," in the text, not only the first.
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
                            // An empty object "{}" inserts nothing and leaves count at 0, so the
                            // next form is tried.
                            if (count > 0)
                                goAhead = true;
                        }
                        catch (Exception)
                        { }
                    }
                    // Second form: text loaded through UsersData.loadData and then decompressed
                    // with StringCompressor before parsing.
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
                    // Third form: the same loadData text parsed without decompression.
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
                    // Any error outside the per-attempt catches marks the restore as failed, which
                    // triggers the rollback below.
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
                        // The partly filled file is deleted first because File.Move throws when
                        // the destination already exists.
                        File.Delete(p);
                        File.Move(p + ".old", p);
                    }
                    catch
                    { }
                }

                try
                {
                    // Mirrors the "tat" copy in backup. Files come from "Renvavik Backup Files"
                    // beside the restore path into "tat" beside the live database. Local files
                    // with the same name are kept, and a missing backup folder skips the step.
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

                // Runs after both success and rollback, before the result is chosen.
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

        /// <summary>
        /// Replaced on each emergency_backup call from the newest file in "udbk", since
        /// getEmergencyBackupsPath creates that folder.
        /// </summary>
        static DateTime lastEmergencyBackupTime = DateTime.Now;

        /// <summary>
        /// Returns without doing anything when there is no user or no database file yet.
        /// </summary>
        public static void emergency_backup(FFUser.signInInfo sii, int period_minutes = 10)
        {
            if (sii == null)
                return;
            string p = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
            if (!File.Exists(p))
                return;

            // This is the database's last write time. The check below waits until the database has
            // stayed unchanged for the whole period.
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
                    // An empty folder sets both times a month back. With a period of 10, both
                    // differences are about 43,000 minutes, so a first backup is written at once.
                    lastEmergencyBackupTime = DateTime.Now.AddMonths(-1);
                    lastDbBackupTime = lastEmergencyBackupTime; 
                }

            }

            //keep only the 10 latest backups
            try
            {
                var workingDirInfo = new DirectoryInfo(UsersData.getUserLocalDir(sii.encemail, true));
                // Searches the whole user directory tree for names ending in "_bk". Within "udbk"
                // the timestamped names sort oldest first, so the loop deletes from the front
                // until ten remain. For example, 13 files give i = 3 and three deletions. Pruning
                // runs before a new file is written, so up to eleven can exist afterwards.
                FileInfo[] FilesInfo = workingDirInfo.GetFiles("*_bk", SearchOption.AllDirectories);
                List<string> fs = new List<string>();
                foreach (FileInfo FileInfo in FilesInfo)
                {
                    fs.Add(FileInfo.FullName);
                }
                fs.Sort();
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
            // Both gaps must reach the period. With a period of 10, a newest backup 15 minutes old
            // and a database written 3 minutes ago, nothing is written.
            if ((nt - lastEmergencyBackupTime).TotalMinutes >= period_minutes)
            {
                if ((nt - lastDbBackupTime).TotalMinutes >= period_minutes)
                {
                    // The letters D and T are not custom format specifiers, so they appear
                    // literally. The name resolves to the second, and an existing file of that
                    // name is skipped.
                    string fn = nt.ToString("Dyyyy-MM-dd - THH-mm-ss");
                    string eb = Path.Combine(dd, "Auto Recovery - " + fn + "_bk");

                    if (!File.Exists(eb))
                    {
                        if (backup(eb, sii) == "invalid")
                        {
                            // The time stays unchanged on failure, so a later call tries again.
                            return;
                        }
                        lastEmergencyBackupTime = nt;
                    }
                }
            }
        }

        /// <summary>
        /// Returns "" for a null user. Otherwise it creates "udbk" under the user's local directory
        /// when it is missing.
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

        /// <summary>
        /// Passes the file to restore and turns any exception escaping it into "invalid" with a log
        /// entry.
        /// </summary>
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
