/*
 * Stores per-user and global data as files under the application data folder, and encrypts content
 * with AES using a key partly built from the object name. Dotted object names become nested paths
 * through getObjectFilePath, which checks containment with isInsideDir and creates the parent
 * folder before returning. The static constructor or init must set the two roots from
 * GlobalData.AppDataDir before paths resolve. syncData and syncIn turn a JSON payload into table
 * operations on DataBaseCommands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Web.Security;
using System.Globalization;
using System.Text;
using System.Net.Mail;

using System.Reflection;

namespace Talremex.Database
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    public class UsersData
    {
        /// <summary>
        /// Shared by syncData to parse the incoming JSON and to serialize the result back.
        /// </summary>
        static CBJSONSerializer jsonSerializer = null;

        /// <summary>
        /// The per-user and global roots, set by the static constructor and reset by init; every
        /// path in this class is built under one of them.
        /// </summary>
        static string uddirpath = "";
        static string gddirpath = "";

        public static String UsersLocalDataDir
        {
            get 
            {
                return (uddirpath);
            }
        }

        public static String GlobalDataDir
        {
            get
            {
                return (gddirpath);
            }
        }

        /// <summary>
        /// Runs before first use of the class and reads AppDataDir once, so a later change to
        /// AppDataDir needs a call to init.
        /// </summary>
        static UsersData()
        {
            jsonSerializer = new CBJSONSerializer();

            uddirpath = Path.Combine(GlobalData.AppDataDir, "ud");
            gddirpath = Path.Combine(GlobalData.AppDataDir, "gd");

            DirectoryInfo di = new DirectoryInfo(uddirpath);
            if(!di.Exists) di.Create();

            di = new DirectoryInfo(gddirpath);
            if (!di.Exists) di.Create();
        }

        /// <summary>
        /// Recomputes the users and global data folders from GlobalData.AppDataDir (after it changed) and creates them.
        /// </summary>
        public static void init()
        {
            uddirpath = Path.Combine(GlobalData.AppDataDir, "ud");
            gddirpath = Path.Combine(GlobalData.AppDataDir, "gd");

            DirectoryInfo di = new DirectoryInfo(uddirpath);
            if (!di.Exists) di.Create();

            di = new DirectoryInfo(gddirpath);
            if (!di.Exists) di.Create();
        }

        /// <summary>
        /// Buckets users by their first two characters: "john" resolves to ud\jo\john. Both levels
        /// are checked with isInsideDir before anything is created, so a name that leaves the
        /// folder raises ArgumentException, and a name shorter than two characters makes Substring
        /// throw. With create false, the path is returned without creating any folders.
        /// </summary>
        public static string getUserLocalDir(string userName,bool create=true)
        {
            string z = userName.Substring(0, 2);
            string zpath = Path.Combine(UsersLocalDataDir, z);
            if (!isInsideDir(zpath, UsersLocalDataDir) || !isInsideDir(Path.Combine(zpath, userName), zpath))
            {
                throw new ArgumentException("Invalid user name", "userName");
            }
            DirectoryInfo zdi = new DirectoryInfo(zpath);
            if (create && !zdi.Exists) zdi.Create();

            DirectoryInfo udi = new DirectoryInfo(Path.Combine(zdi.FullName, userName));
            if (create && !udi.Exists) udi.Create();

            return udi.FullName;
        }

        /// <summary>
        /// Writes a new file named AN plus the current UTC tick count inside the object's folder.
        /// The backslash in the name passed to saveData survives getObjectFilePath as a folder
        /// separator. Path resolution runs before the try, so an invalid name throws instead of
        /// returning false.
        /// </summary>
        public static bool saveAutoNumberedData(string objectName, string data,string userName)
        {
            string dirpath = getObjectFilePath(objectName, userName);
            try
            {
                DirectoryInfo di = new DirectoryInfo(dirpath);
                if (!di.Exists) di.Create();

                String s = "AN" + DateTime.UtcNow.Ticks.ToString();
                return UsersData.saveData(objectName + "\\" + s, data,userName);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Lists every file in the folder, not only the auto-numbered ones, with the oldest write
        /// first. Returns null when the folder is missing or listing fails.
        /// </summary>
        public static List<FileInfo> getAutoNumberedFiles(string objectName, string userName)
        {
            string dirpath = getObjectFilePath(objectName, userName);
            try
            {
                DirectoryInfo di = new DirectoryInfo(dirpath);
                if (!di.Exists)
                {
                    return (null);
                }

                return di.GetFiles().OrderBy(f => f.LastWriteTime).ToList();
            }
            catch (Exception e)
            {
            }
            return (null);
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so a name with no file still returns
        /// true. An invalid name throws from getObjectFilePath, which runs outside the try.
        /// </summary>
        public static bool deleteData(string objectName, string userName)
        {
            string absolutePath = getObjectFilePath(objectName, userName);
            try
            {
                File.Delete(absolutePath);
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike deleteData, fileName is used as given, with no mapping of dots to folders. It is
        /// taken relative to the user's folder, created if absent, or to the global folder when
        /// userName is null or empty. A path that leaves that folder returns false.
        /// </summary>
        public static bool DeleteFile(string fileName, string userName = "")
        {
            string basedirpath = "";
            if (userName != null && userName.Length > 0)
            {
                basedirpath = UsersData.getUserLocalDir(userName, true);
            }
            else
            {
                basedirpath = GlobalDataDir;
            }

            string absolutePath = Path.Combine(basedirpath, fileName);

            try
            {
                if (!isInsideDir(absolutePath, basedirpath)) return false;
                File.Delete(absolutePath);
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        public static bool saveData(string objectName,string data,string userName = "")
        {
            try
            {
                string absolutePath = "";
                string keyval = "";

                bool oispath = Path.IsPathRooted(objectName);

                if (oispath)
                {
                    absolutePath = objectName;
                    keyval = Crypto.CryptoString_Decrypt("");
                }
                else
                {
                    absolutePath = getObjectFilePath(objectName, userName);
                    keyval = objectName + Crypto.CryptoString_Decrypt("");
                }

                using (StreamWriter outputFile = new StreamWriter(absolutePath,false, System.Text.Encoding.Unicode))
                {
                    if (data != null && data.Length > 0)
                    {
                        data = Crypto.EncryptStringAES(data, keyval);
                    }
                    outputFile.Write(data);
                    outputFile.Flush();
                }
            }
            catch (Exception wwe)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Chooses the path and key in this order. A non-empty objectNamekey uses objectName as the
        /// path and the key as its prefix. Otherwise a rooted name uses the bare key, and any other
        /// name is mapped and used as the prefix. StreamReader detects the UTF-16 byte order mark
        /// that saveData writes. On failure, data is empty and the result is false.
        /// </summary>
        public static bool loadData(string objectName, out string data, string userName = "", string objectNamekey="")
        {
            string absolutePath = "";
            string keyval = "";

            bool oispath = Path.IsPathRooted(objectName);

            try
            {
                if (objectNamekey.Length > 0)
                {
                    absolutePath = objectName;
                    keyval = objectNamekey + Crypto.CryptoString_Decrypt("");
                }
                else if (oispath)
                {
                    absolutePath = objectName;
                    keyval = Crypto.CryptoString_Decrypt("");
                }
                else
                {
                    absolutePath = getObjectFilePath(objectName, userName);
                    keyval = objectName + Crypto.CryptoString_Decrypt("");
                }

                using (StreamReader inputFile = new StreamReader(absolutePath))
                {
                    data = inputFile.ReadToEnd();
                    if (data != null && data.Length > 0)
                    {
                        data = Crypto.DecryptStringAES(data, keyval);
                    }
                }
                return true;
            }
            catch (Exception js)
            {
                if (oispath)
                {
                    try
                    {
                        absolutePath = objectName;
                        // An empty name resolves to the root itself, because Path.Combine returns
                        // the base and isInsideDir accepts an exact match.
                        string user_root_path = UsersData.getObjectFilePath("", userName);
                        string ff = objectName.Replace(user_root_path, "").Replace("\\", ".").TrimStart(new Char[] { '.' });
                        keyval = ff + Crypto.CryptoString_Decrypt("");

                        using (StreamReader inputFile = new StreamReader(absolutePath))
                        {
                            data = inputFile.ReadToEnd();
                            if (data != null && data.Length > 0)
                            {
                                data = Crypto.DecryptStringAES(data, keyval);
                            }
                        }
                        return true;
                    }
                    catch (Exception f)
                    {
                    }
                }
            }
            data = "";
            return false;
        }

        /// <summary>
        /// A non-empty user name goes through FFUser.getEncEmail, so this finds the file
        /// debugLogger writes for the same arguments. Returns null if the log does not exist,
        /// although resolving the path still creates its parent folder.
        /// </summary>
        public static FileInfo getLoggerFile(string logName, string username = "")
        {
            string absolutePath = "";
            if (username == "")
            {
                absolutePath = UsersData.getObjectFilePath(logName, "") + ".log";
            }
            else
            {
                absolutePath = UsersData.getObjectFilePath(logName, FFUser.getEncEmail(username)) + ".log";
            }
            FileInfo fi = new FileInfo(absolutePath);
            if (!fi.Exists) return (null);
            return (fi);
        }

        /// <summary>
        /// Appends one HTML div line stamped with UTC time. The millisecond part is not
        /// zero-padded, so 7 ms ends the stamp in ".7". A new file gets a header line naming its
        /// path, and in that case append is ignored. For an existing file, append false replaces
        /// its contents. Errors are swallowed, and the returned path stays empty if resolution
        /// failed.
        /// </summary>
        public static String debugLogger(String logName,String logdata, string username = "", bool append = true)
        {
            String absolutePath = "";
            try
            {
                DateTime now = DateTime.UtcNow;

                if (username == "")
                {
                    absolutePath = UsersData.getObjectFilePath(logName, "") + ".log";
                }
                else
                {
                    absolutePath = UsersData.getObjectFilePath(logName, FFUser.getEncEmail(username)) + ".log";
                }

                StreamWriter outputFile = null;

                if (!File.Exists(absolutePath))
                {
                    outputFile = File.CreateText(absolutePath);
                    outputFile.WriteLine("<div>Log file: " + absolutePath + "\n\r</div>");
                }

                if (outputFile == null)
                {
                    outputFile = new StreamWriter(absolutePath, append, System.Text.Encoding.UTF8);
                }

                string logLine = "[" + string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}", now) + "." + now.Millisecond.ToString() + "] ";
                outputFile.WriteLine("<div>" + logLine + logdata + "</div>");
                outputFile.Flush();
                outputFile.Close();
            }
            catch (Exception e)
            {
            }
            return (absolutePath);
        }

        /// <summary>
        /// Resolves the path the same way debugLogger does and returns the whole text, or an empty
        /// string when the file is missing or anything fails.
        /// </summary>
        public static String getDebugLoggerFile(String logName,  string username = "")
        {
            String val = "";
            String absolutePath = "";
            
            try
            {
                if (username == "")
                {
                    absolutePath = UsersData.getObjectFilePath(logName, "") + ".log";
                }
                else
                {
                    absolutePath = UsersData.getObjectFilePath(logName, FFUser.getEncEmail(username)) + ".log";
                }

                if (File.Exists(absolutePath))
                {
                    val = File.ReadAllText(absolutePath);
                }
            }
            catch { }
            return val;
        }

        /// <summary>
        /// Outer dots are trimmed and inner dots become folder separators, so ".a.b." becomes a\b
        /// under the user's folder, or under the global folder when userName is null or empty.
        /// Throws ArgumentException when the result leaves that folder.
        /// </summary>
        public static string getObjectFilePath(string objectName, string userName = "")
        {
            string basedirpath = "";
            if (userName != null && userName.Length > 0)
            {
                basedirpath = UsersData.getUserLocalDir(userName);
            }
            else
            {
                basedirpath = GlobalDataDir;
            }

            objectName = objectName.Trim(new Char[] { '.' });
            objectName = objectName.Replace('.', '\\');

            string absolutePath = Path.Combine(basedirpath, objectName);

            if (!isInsideDir(absolutePath, basedirpath))
            {
                throw new ArgumentException("Invalid object name", "objectName");
            }

            DirectoryInfo fileDir = new FileInfo(absolutePath).Directory;
            if (!fileDir.Exists) fileDir.Create();

            return absolutePath;
        }

        private static bool isInsideDir(string path, string basedir)
        {
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = Path.GetFullPath(basedir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The output is the same parsed object serialized again after syncIn, so row changes such
        /// as the removal of ts from updates appear in dataout. Any exception, including a
        /// top-level array failing syncIn's dictionary cast, yields false and an empty string.
        /// </summary>
        public static bool syncData(string datain,out string dataout,string userName)
        {
            try
            {
                Object sobj = UsersData.jsonSerializer.DeserializeObject(datain);

                if (sobj.GetType().GetInterface("IEnumerable") != null)
                {
                    UsersData.syncIn(sobj, ref userName, null, "");
                    dataout = UsersData.jsonSerializer.Serialize(sobj);
                    return (true);
                }
            }
            catch (Exception e)
            {

            }

            dataout = "";
            return (false);
        }

        /// <summary>
        /// Walks nested dictionaries recursively. With no database open, each non-reserved key
        /// opens one: userdata in the user's folder, and any other key as a global database. Inside
        /// a database, nested keys extend a dotted table name, so shop then orders gives
        /// shop.orders. The keys inserts, updates, deletes and selects hold lists of rows for the
        /// current table.
        /// </summary>
        public static void syncIn(Object obj, ref string userName, DataBaseCommands db, String tableName)
        {
            if (obj.GetType().GetInterface("IEnumerable")==null) return;

            Dictionary<string, Object>.Enumerator entries = ((Dictionary<string, Object>)obj).GetEnumerator();

            while (entries.MoveNext())
            {
                KeyValuePair<string, Object> entry = entries.Current;

                switch (entry.Key)
                {
                    // These keys are skipped at every level and never become table or database
                    // names.
                    case "ups":
                    case "del":
                    case "sync":
                    case "text":
                    case "append":
                        {
                            break;
                        }
                    case "inserts":
                    case "updates":
                    case "deletes":
                    case "selects":
                        {
                            if (entry.Value.GetType().GetInterface("IEnumerable") == null) break;

                            // Tracked separately for each list, so CreateTable is retried with
                            // each row until it returns true and is not called again after that.
                            bool tcreated = false;
                            foreach (Object item in (System.Collections.IEnumerable)(entry.Value))
                            {
                                Dictionary<string, Object> dt = (Dictionary<string, Object>)item;

                                switch (entry.Key)
                                {
                                    case "inserts":
                                        {
                                            if (!tcreated)
                                            {
                                                tcreated = db.CreateTable(tableName, dt);
                                            }

                                            String lrinsert = db.insert(tableName, ref dt);
                                            break;
                                        }
                                    case "updates":
                                        {
                                            if (!tcreated)
                                            {
                                                tcreated = db.CreateTable(tableName, dt);
                                            }

                                            // The removal changes the dictionary inside the parsed
                                            // object, so ts is also missing from syncData's
                                            // output.
                                            if (dt.ContainsKey("ts")) dt.Remove("ts");
                                            bool lrupdate = db.update(tableName, ref dt);
                                            break;
                                        }
                                    case "deletes":
                                        {
                                            bool lrdelete = db.delete(tableName, ref dt, true);
                                            break;
                                        }
                                    case "selects":
                                        {
                                            bool lrselect = db.select(tableName, ref dt);
                                            break;
                                        }
                                    default:
                                        {
                                            break;
                                        };
                                }
                            }
                            break;
                        }
                    default:
                        {
                            if (db == null)
                            {
                                if (entry.Key == "userdata")
                                {
                                    string password = "";
                                    db = new DataBaseCommands(UsersData.getObjectFilePath(entry.Key, userName), password, "", false);
                                }
                                else
                                {
                                    db = new DataBaseCommands(UsersData.getObjectFilePath(entry.Key, ""), "", "", false);
                                }
                                tableName = "";
                                UsersData.syncIn(entry.Value, ref userName, db, tableName);
                                db = null;
                            }
                            else
                            {
                                // The loop reuses tableName for sibling keys, so restoring it
                                // after the recursive call stops a second sibling from being
                                // nested under the first.
                                string parentTable = tableName;
                                if (tableName.Length > 0) tableName += ".";
                                tableName += entry.Key;
                                UsersData.syncIn(entry.Value, ref userName, db, tableName);
                                tableName = parentTable;
                            }
                            break;
                        }
                };
            }
        }

        public static DataBaseCommands getDBCommands(string userName, string psw = "", string dbtype = "")
        {
            String hashpass = psw;

            return (new DataBaseCommands(UsersData.getObjectFilePath("userdata", userName), hashpass, dbtype, false));
        }

        /// <summary>
        /// Uses path as given, with no mapping or containment check, and passes true as the last
        /// argument where the other factories pass false.
        /// </summary>
        public static DataBaseCommands getDBCommandsFromPath(string path, string psw = "", string dbtype = "")
        {
            String hashpass = psw;

            return (new DataBaseCommands(path, hashpass, dbtype, true));
        }

        /// <summary>
        /// dbname is treated as a dotted global object name, so it gets the same mapping and
        /// containment check.
        /// </summary>
        public static DataBaseCommands getGlobalDBCommands(string dbname, string psw = "", string dbtype = "")
        {
            return (new DataBaseCommands(UsersData.getObjectFilePath(dbname, ""), psw, dbtype, false));
        }
    }
}
