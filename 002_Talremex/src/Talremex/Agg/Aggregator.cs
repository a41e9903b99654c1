/*
 * Runs the program in command-line aggregation mode. It parses arguments into the shared
 * robot_connection dictionary and requires a client id that exists locally. It then either writes
 * demo data, lists the supported sites, reports quota usage or starts a download for a url.
 * Results go as JSON to the file chosen by getOutputFilePath. The demo, listurls, quota and
 * failed-start paths finish through exit, which may relaunch the main program hidden before ending
 * the process. handleCommand must run first because it creates ConsoleWriter and fills
 * robot_connection, which the other methods read; AggAccount and AggTransaction flatten money
 * objects into the output shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Talremex.GUI;
using Talremex.Tools;
using System.Runtime.InteropServices;
using Talremex.DataExtraction;
using Talremex.DataExtraction.Wrapper;
using System.Xml.Linq;
using Talremex.Scheduler;
using Talremex.Database;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Talremex.MoneyManager;
using static Talremex.Agg.Aggregator;

namespace Talremex.Agg
{
    /// <summary>
    /// Command-line aggregation mode. handleCommand parses the arguments into robot_connection,
    /// checks the developer id and picks a mode. Every mode ends by writing a JSON file and calling
    /// exit, which ends Program.curr_process with Program.return_value.
    /// </summary>
    public class Aggregator
    {
        /// <summary>
        /// Shared state for one run, holding src, docid, uid, outpath and, when given, domain,
        /// login, clientID, logintest and quota. Every other method reads it after handleCommand
        /// has filled it.
        /// </summary>
        static Dictionary<string,object> robot_connection = new Dictionary<string, object>();

        /// <summary>
        /// Wraps the standard output stream so text written by this Windows Forms program can reach
        /// the console it was started from.
        /// </summary>
        public class GUIConsoleWriter
        {
            private const int ATTACH_PARENT_PROCESS = -1;
            private StreamWriter _stdOutWriter;

            [DllImport("kernel32.dll")]
            static extern bool AttachConsole(int dwProcessId);

            public GUIConsoleWriter()
            {
                Stream stdout = Console.OpenStandardOutput();
                _stdOutWriter = new StreamWriter(stdout);
                _stdOutWriter.AutoFlush = true;
                // AttachConsole with -1 attaches to the parent process's console, and is only
                // tried on Windows NT platforms; its result is ignored.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    AttachConsole(ATTACH_PARENT_PROCESS);
            }

            public void WriteLine(string line)
            {
                _stdOutWriter.WriteLine(line);
                _stdOutWriter.Flush();
            }
        }

        /// <summary>
        /// Stays null until handleCommand creates it, and every method that writes to the console
        /// assumes it has been set.
        /// </summary>
        private static GUIConsoleWriter ConsoleWriter = null;
        

        /// <summary>
        /// Does nothing unless gba.exe already exists in the startup folder. When it does, it
        /// overwrites that file with the embedded copy and creates a default gba.config.xml if none
        /// exists.
        /// </summary>
        public static void init()
        {
            var file = System.IO.Path.Combine(Application.StartupPath, "gba.exe");
            if (File.Exists(file))
            {
                extractExec();
                var cfilePath = System.IO.Path.Combine(Application.StartupPath, "gba.config.xml");
                if (!File.Exists(cfilePath))
                {
                    XElement gba = new XElement("gba");
                    {
                        gba.Add(new XAttribute("devID", "your@devid.example"));
                        gba.Add(new XAttribute("dataMode", "persistent"));
                        gba.Add(new XAttribute("timeout", "300"));
                        bool wrote = false;
                        int attemptsLeft = 3;
                        // Tries the save up to three times and swallows each exception, so after
                        // three failures no config exists and nothing is reported.
                        while (attemptsLeft > 0 && !wrote)
                        {
                            try
                            {
                                XDocument config = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), gba);
                                config.Save(cfilePath);
                                wrote = true;
                            }
                            catch { }
                            attemptsLeft--;
                        }
                    }
                }
                else
                {
                    FileInfo fi = new FileInfo(cfilePath);
                    if (fi.Exists)
                    {
                        XDocument config = XDocument.Load(cfilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the embedded resource Talremex.Resources.gba.exe over gba.exe in the startup
        /// folder. Any error is swallowed and nothing is reported.
        /// </summary>
        public static void extractExec()
        {
            string resource_name = "gba.exe";
            string resource_path = "Talremex.Resources." + resource_name;
            string filepath = Path.Combine(Application.StartupPath, resource_name);
            try
            {
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource_path);
                using (var fileStream = File.Create(filepath))
                {
                    // Rewinds the resource stream so CopyTo starts from its first byte.
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    stream.CopyTo(fileStream);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// args[0] is never read as a parameter: parameters start at args[1], and at least three
        /// elements are required. The mode comes from parameters in any position (demo, listurls,
        /// quota, url). Returns false for too few arguments, a missing
        /// devID or a failed start.
        /// </summary>
        public static bool handleCommand(string[] args)
        {
            // Created once and reused by later calls.
            if (ConsoleWriter == null)
            {
                ConsoleWriter = new GUIConsoleWriter();
            }
            ConsoleWriter.WriteLine("Aggregator version 3.1.2.2 ");
            // Stays as Program.return_value when no mode matches or an exception is swallowed
            // below.
            int cmdret = -10;// "started";
            try
            {
                // For example, ["x", "-devid:d"] is rejected even though it names a client id,
                // because its length is 2.
                if (args.Length < 3)
                {
                    ConsoleWriter.WriteLine("Not enought parameters.");
                    return false;
                }

                // Replaced on every call so keys from an earlier call cannot leak into this one.
                robot_connection = new Dictionary<string, object>();

                robot_connection["src"] = "agg";
                // docid must be set before the loop, because a cred parameter uses it as the
                // encryption argument and uid defaults to it.
                robot_connection["docid"] = DataBase.getTimeStamp();
                robot_connection["uid"] = robot_connection["docid"];
                // The default is the Documents folder itself; getOutputFilePath cannot write it as
                // a file, so it falls back to a timestamped file.
                robot_connection["outpath"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                bool demo = false;
                for (int i=1 ; i< args.Length ; i++)
                {
                    var param = args[i];

                    // Words that do not start with '-' are joined to the previous parameter with
                    // spaces. For example, "-url:[bank", "site]", "-devid:d" gives "-url:[bank
                    // site]" and then "-devid:d".
                    int nexti = i + 1;
                    while (nexti < args.Length)
                    {
                        // An empty argument makes [0] throw; the outer catch swallows it and
                        // handleCommand returns true with return_value -10.
                        if (args[nexti][0] == '-') break;
                        param += " " + args[nexti];
                        i = nexti;
                        nexti = i + 1;
                    }

                    // The name is the text after the leading dashes and before the first ':'. A
                    // bare "-" leaves nothing to split, so [0] throws and the outer catch takes
                    // over.
                    string paramname = param.TrimStart(new char[] { '-' }).Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[0];

                    string paramvalue = "";
                    if (param.Contains(':'))
                    {
                        // Only the first ':' separates name from value, so "-out:C:\r\a.json"
                        // keeps "C:\r\a.json". Leading '[' and spaces and trailing ']' and spaces
                        // are then trimmed.
                        paramvalue = param.Substring(param.IndexOf(':') + 1).TrimStart(new char[] { '[', ' ' }).TrimEnd(new char[] { ']', ' ' });
                    }

                    // Names are compared in lower case.
                    switch (paramname.ToLower())
                    {
                        case ("url"):
                            robot_connection["domain"] = paramvalue;
                            break;
                        case ("out"):
                        case ("output"):
                        case ("outpath"):
                            // Double quotes are stripped from output paths.
                            robot_connection["outpath"] = paramvalue.Replace("\"", "");
                            break;
                        case ("uid"):
                        case ("uID"):
                            robot_connection["uid"] = paramvalue;
                            break;
                        case ("cred"):
                            {
                                // "-cred:[user, pass]" splits on commas and trims each part,
                                // giving [[{"value":"user"},{"value":"pass"}]] before
                                // serialisation.
                                var jo = new List<List<Dictionary<string, object>>>();
                                jo.Add(new List<Dictionary<string, object>>());
                                var ss = paramvalue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var s in ss)
                                {
                                    Dictionary<string, object> wm = new Dictionary<string, object>();
                                    jo[0].Add(wm);
                                    wm.Add("value", (s.Trim()));
                                }

                            // The JSON is passed to Crypto.EncryptStringAES with this run's docid
                            // as the second argument, and the result is stored as login.
                            string logininfo = Crypto.EncryptStringAES(CBJSONSerializer.instance.Serialize(jo), robot_connection["docid"].ToString());
                            robot_connection["login"] = logininfo;
                            }
                            break;
                        case ("cid"):
                        case ("devid"):
                        case ("devID"):
                        case ("clientid"):
                        case ("clientID"):
                            // All these names fill the same key, so when several are given the
                            // last one wins.
                            robot_connection["clientID"] = paramvalue;
                            break;
                        case ("demo"):
                            demo = true;
                            break;
                        case ("testlogin"):
                        case ("logintest"):
                            robot_connection["logintest"] = true;
                            break;
                        case ("quota"):
                            //report quota status
                            robot_connection["quota"] = true;
                            break;
                        default:
                            break;
                    }
                }
                // A client id is required even in demo mode.
                if (!robot_connection.ContainsKey("clientID"))
                {
                    ConsoleWriter.WriteLine("devID was not specified.");
                    return false;
                }

                // Demo is handled before the local-user check, so it only needs some client id to
                // be present.
                if (demo)
                {
                    ConsoleWriter.WriteLine("devID was not specified.");
                    // finish_autodownload ends in exit, which calls Environment.Exit, so the
                    // return below is not reached in normal flow.
                    finish_autodownload(null, "demo");
                    return true;
                }



                // exit writes the message as the JSON status and then ends Program.curr_process with 77.
                if (!FFUser.userExistsLocally(robot_connection["clientID"].ToString()))
                {
                    // Set before exit because exit uses Program.return_value as the process exit
                    // code.
                    Program.return_value = 77;
                    exit("invalid developer id. Signup or signin into Renvavik Money.");
                }
                // Only args[1] is logged, not the whole command line.
                Log(args[1], robot_connection["clientID"].ToString());

                // listurls and url are recognised in any position, as gba accepts them.
                if (args.Skip(1).Any(a => a.StartsWith("-listurls")))
                {
                    // The test uses the raw argument and is case-sensitive, so "-ListUrls" falls
                    // through to the later modes. listurls wins over quota and url.
                    cmdret = get_listurls();
                    exit();
                    return true;
                }

                if (robot_connection.ContainsKey("quota"))
                {
                    // The path is fixed before save runs, so the callback writes to the same file;
                    // a fallback name gets a new timestamp on every call.
                    var outpath = getOutputFilePath();
                    AggLicense.AggLicenseUsage usage = AggLicense.AggLicenseUsage.load(robot_connection["clientID"].ToString());
                    // The process only ends when save invokes this callback, while handleCommand
                    // returns true straight away.
                    usage.save(true, () =>
                    {
                        var ret = AggLicense.AggLicenseUsage.getUsageAndStatsJson(robot_connection["clientID"].ToString());
                        WriteTextToFile(outpath, ret);
                        exit();
                        return true;
                    });
                    return true;
                }

                if (robot_connection.ContainsKey("domain"))
                {
                    // A -1 result has already exited inside start_autodownload through the
                    // quotaexcess path, so in practice only -2 reaches finish_autodownload here,
                    // which writes status "failed".
                    if (start_autodownload() < 0)
                    {
                        finish_autodownload();
                        return false;
                    };
                    // A successful start returns without calling exit, so the process keeps
                    // running.
                    return true;
                }
            }
            catch (Exception ex)
            {
            }

            // Reached when no mode matched or an exception was swallowed.
            Program.return_value = cmdret;

            return true;
        }

        public static int get_listurls()
        {
            string outpath = "";
            try
            {
                outpath = getOutputFilePath();
                string rz = "";
                // The text returned for "getBanksList" is written to the output file unchanged.
                GUICommandHandler.getInstance().handleCommand("getBanksList", "", out rz);
                WriteTextToFile(outpath, rz);
            }
            catch (Exception ex)
            {
                ConsoleWriter.WriteLine("Exception at get_listurls: " + ex.Message);
                Log("Exception at get_listurls: " + ex.Message + (ex.StackTrace !=null ? " stack: " + ex.StackTrace:""), robot_connection["clientID"].ToString());
                // handleCommand calls exit whatever this returns, so -2 only affects the console
                // and log messages.
                return -2;
            }
            ConsoleWriter.WriteLine("listurls Done.");
            return 0;
        }

        public static int start_autodownload()
        {
            //check quota
            try {
                // With no quota left, finish_autodownload writes status quotaexcess and ends the
                // process, so the -1 below is not returned in normal flow.
                if (!AggLicense.HasQuota(robot_connection["clientID"].ToString()))
                {
                    finish_autodownload(null, "quotaexcess");
                    return -1;
                }

                // Counts one connection and reports usage before the download starts. Failures in
                // this block are only logged, and the download is still started.
                AggLicense.updateUsage(robot_connection["clientID"].ToString(), AggLicense.AggLicenseUsageParameters.connections, "");
                AggLicense.AggLicenseUsage usage = AggLicense.AggLicenseUsage.load(robot_connection["clientID"].ToString());
                usage.reportToServer(null);

            } catch(Exception ex) 
            {
                ConsoleWriter.WriteLine("Exception at start_autodownload 1: " + ex.Message);
                Log("Exception at start_autodownload 1: " + ex.Message + (ex.StackTrace != null ? " stack: " + ex.StackTrace:""), robot_connection["clientID"].ToString());
            }


            try
            {

                // The whole dictionary, including the encrypted login, is serialised and passed to
                // Crypto.EncryptStringAES with a fixed literal as the second argument.
                var serializedrc = Crypto.EncryptStringAES(CBJSONSerializer.instance.Serialize(robot_connection), "ROBOT_CONNECTION_KEY");
                string cmdret = "";
                //command started state

                GUICommandHandler.getInstance().handleCommand("startRobotAutoDownload", serializedrc, out cmdret);
                // The send_ustats reply replaces the start command's reply in cmdret.
                GUICommandHandler.getInstance().handleCommand("send_ustats", "", out cmdret);

                
            }
            catch (Exception ex)
            {
                ConsoleWriter.WriteLine("Exception at start_autodownload 2: " + ex.Message);
                Log("Exception at start_autodownload 2: " + ex.Message + (ex.StackTrace != null ? " stack: " + ex.StackTrace:""), robot_connection["clientID"].ToString());
                return -2;
            }

            ConsoleWriter.WriteLine("autodownload url started.");
            // 0 means both commands were issued without throwing, not that the download has
            // finished.
            return 0;
        }

        /// <summary>
        /// Builds the result JSON from domain, uid and status, writes it to the output file, logs
        /// the status and calls exit. An empty status becomes "failed". Program.return_value is set
        /// to 77 (no licence) for quotaexcess and to 0 for any other status; it is -1 only when
        /// something throws outside the inner handlers.
        /// </summary>
        public static void finish_autodownload(MoneyWebSite website_play = null, string status = "")
        {
            // Declared outside the try so the outer catch can still read the status it holds.
            Dictionary<string,object> resultJson = new Dictionary<string, object>();
            try
            {
                var outpath = getOutputFilePath();

                // "uid" must be present in robot_connection; a missing "domain" is written as "".
                resultJson["domain"] = robot_connection.ContainsKey("domain") ? robot_connection["domain"] : "";
                resultJson["uid"] = robot_connection["uid"];
                resultJson["status"] = status.Length > 0 ? status : "failed";

                try
                {
                    // Demo builds one fixed EUR account with two transactions dated now.
                    if (status == "demo")
                    {
                        resultJson["status"] = "ok";

                        MoneyAccount ma = new MoneyAccount();
                        ma.label = "Demo Account";
                        ma.balance = 345.67;
                        ma.externalID = "987654-3";
                        ma.docid = DataBase.getTimeStamp();
                        ma.balanceDate = WrapperDate.toStringSortableDate(DateTime.Now);
                        ma.currencyCode = "EUR";
                        ma.accountType = "ca";
                        ma.subType = "ch";

                        // t1 records a balance of 345.67, and t2 records ma.balance + 1000 =
                        // 1345.67.
                        MoneyTransaction t1 = new MoneyTransaction(-1000, "Demo payment", WrapperDate.toStringSortableDate(DateTime.Now), "", ma.balance, ma.currencyCode);
                        t1.docid = DataBase.getTimeStamp();
                        ma.transactions.Add(t1);
                        MoneyTransaction t2 = new MoneyTransaction(2000, "Demo payment", WrapperDate.toStringSortableDate(DateTime.Now), "", ma.balance + 1000, ma.currencyCode);
                        t2.docid = DataBase.getTimeStamp();
                        ma.transactions.Add(t2);
                        List<AggAccount> accounts = new List<AggAccount>();
                        AggAccount aa = new AggAccount(ma);
                        accounts.Add(aa);
                        resultJson["accounts"] = accounts;
                    }
                    else
                    if (status == "quotaexcess")
                    {
                        // The usage and statistics are embedded in the result next to the
                        // quotaexcess status.
                        resultJson["quota"] = AggLicense.AggLicenseUsage.getUsageAndStats(robot_connection["clientID"].ToString());
                    }
                    else
                    if (website_play != null)
                    {
                        // The site's status replaces the passed one in the JSON, but the exit code
                        // below still comes from the status parameter.
                        resultJson["status"] = website_play.wm_dwnstatus.status;

                        if (website_play.wm_dwnstatus.status == "ok") {
                            AggLicense.updateUsage(robot_connection["clientID"].ToString(), AggLicense.AggLicenseUsageParameters.connections_ok, "");
                        }
                        try
                        {
                            // The key is the domain, an underscore and the first login value, for
                            // example "domain_user". Any failure building it is only logged.
                            var webaccountKey = website_play.domain;
                            var logindata = CBJSONSerializer.instance.Deserialize<List<Dictionary<string, string>>>(website_play.loginuser);
                            webaccountKey += "_" + logindata[0]["value"];
                            AggLicense.updateUsage(robot_connection["clientID"].ToString(), AggLicense.AggLicenseUsageParameters.webaccounts, webaccountKey);
                        }
                        catch (Exception ex1)
                        {
                            Log("Exception while building webaccountKey: " + ex1.Message, robot_connection["clientID"].ToString());
                        }

                        // In a login test the accounts are left out and only domain, uid and
                        // status are written.
                        if (!(robot_connection.ContainsKey("logintest") && (bool)robot_connection["logintest"])) {
                            List<AggAccount> accounts = new List<AggAccount>();
                            foreach (var acc in website_play.accounts)
                            {
                                accounts.Add(new AggAccount(acc));
                            }
                            resultJson["accounts"] = accounts;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error while building the data does not stop the write, which goes ahead
                    // with this status.
                    resultJson["status"] = "agg_error_001: " + ex.Message;
                }

                try
                {
                    var serializedOutput = CBJSONSerializer.instance.Serialize(resultJson);

                    WriteTextToFile(outpath, serializedOutput);
                }
                catch (Exception ex)
                {
                    // The second attempt drops accounts, which is the largest part, and writes the
                    // status alone.
                    resultJson["status"] = "agg_error_002: " + ex.Message;
                    try
                    {
                        resultJson.Remove("accounts");
                        var serializedOutput = CBJSONSerializer.instance.Serialize(resultJson);
                        WriteTextToFile(outpath, serializedOutput);
                    }
                    catch (Exception ex1)
                    {
                        resultJson["status"] = "agg_error_003: " + ex1.Message;
                    }
                }

                // Only statuses set by the handlers above start with agg_error and are sent to
                // ErrorLogger, whose failures are swallowed.
                if (resultJson["status"].ToString().StartsWith("agg_error"))
                {
                    try
                    {
                        ErrorLogger.logError("agg_error", resultJson["status"].ToString());
                    }
                    catch (Exception ex)
                    {

                    }
                }

                ConsoleWriter.WriteLine("Autodownload finished. Status: " + resultJson["status"].ToString());
            }
            catch
            {
                // Because exit ends the process, the lines after this catch do not run when it is
                // taken.
                Log(resultJson["status"].ToString(), (string)robot_connection["clientID"]);
                Program.return_value = -1;
                exit();
            }
            Log(resultJson["status"].ToString(), (string)robot_connection["clientID"]);
            // 77 for quotaexcess and 0 for any other status parameter, including "failed".
            Program.return_value = status == "quotaexcess" ? 77 : 0;
            exit();
        }

        /// <summary>
        /// Writes a non-blank msg as {"status": msg} to the output file. Starts this executable
        /// hidden with "startup" when Program.isMainProcessRunning() is false, then ends
        /// Program.curr_process with Program.return_value as its exit code (77: no licence).
        /// </summary>
        private static void exit(string msg = "")
        {
            // A blank msg writes nothing, so a result file written earlier is kept.
            if (!string.IsNullOrWhiteSpace(msg))
            {
                ConsoleWriter.WriteLine(msg);
                // With no usable outpath this builds a new timestamped file name, separate from
                // any file written earlier.
                var outpath = getOutputFilePath();
                Dictionary<string,object> tmpstatmap = new Dictionary<string, object>();
                tmpstatmap["status"] = msg;
                var content = CBJSONSerializer.instance.Serialize(tmpstatmap);
                WriteTextToFile(outpath, content);
            }

            // When the main program is not running, it is started hidden with the argument
            // "startup" before this process ends.
            if (!Program.isMainProcessRunning())
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = System.Windows.Forms.Application.ExecutablePath;
                startInfo.Arguments = "startup";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(startInfo);
            }
            // Environment.Exit does not return, so no code after a call to exit runs.
            Environment.Exit(Program.return_value);
        }

        /// <summary>
        /// Chooses where results are written: the requested outpath if a file can be created there,
        /// otherwise Documents\GBAgg\results_&lt;timestamp&gt;.json. It returns "" if both fail,
        /// and writing to "" then throws.
        /// </summary>
        private static string getOutputFilePath()
        {
            string outpath = "";
            string ext = ".json";
            if (robot_connection.ContainsKey("outpath"))
            {
                try
                {
                    var requestedpath = robot_connection["outpath"].ToString();
                    var fi = new FileInfo(requestedpath);
                    ext = fi.Extension;
                    // Writes an empty file and deletes it again, proving the path is writable
                    // without leaving the file behind.
                    WriteTextToFile(requestedpath, "");
                    outpath = requestedpath;
                    File.Delete(outpath);
                }
                catch (Exception ex)
                {
                    ConsoleWriter.WriteLine("Exception at getOutputFilePath: " + ex.Message);
                }
            }

            // ext only matters for the fallback name, where it always ends as ".json"; an accepted
            // requested path keeps its own extension.
            if (ext != ".json")
            {
                ext = ".json";
            }

            if (outpath == "")
            {
                try
                {
                    // For example, Documents\GBAgg\results_<timestamp>.json, with the timestamp
                    // from DataBase.getTimeStamp.
                    outpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GBAgg\\results_" + DataBase.getTimeStamp() + ext);

                    var fi = new FileInfo(outpath);
                    if (!fi.Directory.Exists)
                    {
                        // Creates the GBAgg folder when it is missing.
                        fi.Directory.Parent.Create();
                        fi.Directory.Create();
                    }
                    ConsoleWriter.WriteLine("Output set to: " + fi.FullName);
                }
                catch (Exception ex)
                {
                    ConsoleWriter.WriteLine("Again Exception at getOutputFilePath: " + ex.Message);
                }
            }

            return outpath;
        }

        private static void check_license()
        {

        }

        /// <summary>
        /// Sends str to UsersData.debugLogger under "ulog".
        /// </summary>
        private static void Log(string str, string clientID)
        {
            Talremex.Database.UsersData.debugLogger("ulog", str, "", true);
        }

        /// <summary>
        /// Replaces any existing file content and writes with UTF-8.
        /// </summary>
        private static void WriteTextToFile(string outpath, string json)
        {
            System.IO.File.WriteAllText(outpath, json, System.Text.Encoding.UTF8);
        }
        /// <summary>
        /// The account shape written to the result JSON, with short field names.
        /// </summary>
        public class AggAccount
        {
            public string label
            {
                get; set;
            }
            public string id = "";
            public double balance = 0;
            public string balanceDate = "";
            public string curr = "";
            public string externalID = "";
            public string accountType { get; set; }
            public string subType { get; set; }
            public List<AggTransaction> transactions = new List<AggTransaction>();

            /// <summary>
            /// Copies the MoneyAccount fields, taking id from docid and curr from currencyCode.
            /// </summary>
            public AggAccount(MoneyAccount macc)
            {
                id = macc.docid;
                label = macc.label;
                balance = macc.balance;
                balanceDate = macc.balanceDate;
                curr = macc.currencyCode;
                accountType = macc.accountType;
                subType = macc.subType;
                externalID = macc.externalID;
                // Each transaction in transactions.objlist becomes one AggTransaction, in the same
                // order.
                foreach (var t in macc.transactions.objlist)
                {
                    transactions.Add(new AggTransaction(t));
                }
            }
        }

        /// <summary>
        /// The transaction shape written inside each AggAccount.
        /// </summary>
        public class AggTransaction
        {
            public string id = "";
            public string status = "";
            public string tdate = "";
            public string bdate = "";
            public string sdo = "";
            public string desc = "";
            public string comments = "";
            public double amount = 0;
            /// <summary>
            /// NaN is only a field default, because the constructor always copies t.balance.
            /// </summary>
            public double balance = double.NaN;
            public string curr = "";
            public string orgcurr = "";
            public double orgamount = 0;

            public AggTransaction(MoneyTransaction t)
            {
                id = t.docid;
                status = t.stts;
                tdate = t.transactionDate;
                // bdate is copied from dorder, not from a field named after a booking date.
                bdate = t.dorder;
                sdo = t.sdo;
                desc = t.description;
                comments = t.comments;
                amount = t.ammount;
                balance = t.balance;
                curr = t.currencyCode;
                orgamount = t.originalAmount;
                orgcurr = t.originalCurrency;
            }
        }
    }
}
