/*
 * Builds user reports from stored account data and moves finished reports between formats.
 * GetAccountsSummary reads accounts, their transactions and their balance snapshots from the
 * user's database and returns one start and end balance per account for a date window. The CSV and
 * XLSX writers take a nested report dictionary whose "ss" entry holds sheets of rows of cells.
 * saveGMReport packs a rendered report and any chosen attachment files into a password-protected
 * zip, and loadGMReport opens that zip again, checks the reader's email and opens the content.
 * sendReportViaEmail renders a PDF, may package it with saveGMReport, and mails it on a background
 * task, with results sent to the GUI as "mailsendDone" calls.
 */
using Talremex.Database;
using Talremex.DataExtraction.Wrapper;
using Talremex.GUI;
using Talremex.MoneyManager;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Threading.Tasks;

namespace Talremex.Reports
{
    /// <summary>
    /// Contains only static members. No state is shared between calls, apart from the database, the
    /// temp files and the GUI handler that the methods reach.
    /// </summary>
    public class Reports
    {

        /// <summary>
        /// One account's balance at the start and end of a reporting window, filled by
        /// GetAccountsSummary. The dates are sortable-date strings, and endbal minus startbal is
        /// the change over the window.
        /// </summary>
        public class AccDelta
        {
            public string accType = "";
            public string curr = "";
            /// <summary>
            /// The account's docid, which also matches entries in the accsfilter argument.
            /// </summary>
            public string accdocid;
            public string name;
            /// <summary>
            /// The dates of the balances actually used. They can differ from the requested window,
            /// for example when the last data comes before the window start.
            /// </summary>
            public string startdate;
            public string enddate;
            public double startbal = 0;
            public double endbal = 0;
        }

        /// <summary>
        /// Keeps accounts in the requested portfolio (or every portfolio for "all"), skips "cc"
        /// accounts and accounts with NWinc off, and finds balances at both ends of the window. For
        /// "ca" accounts it walks the transaction list, and for other types it walks date-ordered
        /// snapshot rows from the "graphs" table. The default empty portfolio keeps only accounts
        /// whose prt is empty. The result is empty when the user has no accounts.
        /// </summary>
        public static List<AccDelta> GetAccountsSummary(string userName, DateTime goal_start_dt, DateTime goal_end_dt, string portfolio = "", string accsfilter = "")
        {
            List<AccDelta> rep = new List<AccDelta>();
            // An empty parameter set selects every account row. The same dictionary is later
            // cleared and reused for the snapshot query.
            Dictionary<string, object> DBParameters = new Dictionary<string, object>();

            DataBaseCommands dbCommands = UsersData.getDBCommands(userName, "", "");
            System.Data.DataTable accountsDT = dbCommands.db.SelectWhere("moneyaccounts", DBParameters);

            if (accountsDT == null || accountsDT.Rows == null || accountsDT.Rows.Count == 0)
            {
                return rep;
            }

            // The window bounds are also kept as sortable strings so they can be compared as
            // strings with balanceDate and with the transaction dates further down.
            string goal_start_dt_str = WrapperDate.toStringSortableDate(goal_start_dt);
            string goal_end_dt_str = WrapperDate.toStringSortableDate(goal_end_dt);
            bool pf_all = (portfolio == "all");

            foreach (System.Data.DataRow account_data in accountsDT.Rows)
            {
                MoneyAccount account = new MoneyAccount(account_data);

                // select account
                if (!pf_all && account.prt != portfolio) continue;

                if (account.accountType == "cc") continue;
                if (!account.NWinc) continue;

                // The filter is a plain substring test on the whole filter string, so any docid
                // that appears anywhere inside it passes.
                if ((accsfilter != string.Empty) && !accsfilter.Contains(account.docid))
                {
                    continue;
                }

                // These are the balances picked for the window start and end. Each branch below
                // fills them in its own way.
                MoneyTransaction tstart = null, tend = null;

                if (account.accountType == "ca")
                {
                    // Called before balanceStart and the per-transaction balances are read below.
                    account.completeMissingBalances(userName);

                    // The fallback start is the account's starting balance dated at the window
                    // start. It is used when no transaction comes before the window.
                    tstart = new MoneyTransaction();
                    tstart.balance = account.balanceStart;
                    tstart.transactionDate = goal_start_dt_str;

                    bool fnd = false;

                    // The loop stops at the first date after the window end, so it relies on the
                    // transactions being in ascending date order. Example with a window from day
                    // 10 to day 20 and transactions on days 5, 12, 18 and 25: day 5 becomes the
                    // start, day 12 sets tend and fnd, day 18 replaces tend, and day 25 stops the
                    // loop.
                    foreach (MoneyTransaction trans in account.transactions.objlist)
                    {
                        if (trans.isChildTransaction()) continue;
                        // Skips child transactions, and also manual transactions that carry
                        // treconids, so neither adds to the walk.
                        if (trans.src == "manual" && trans.treconids != "") continue;

                        DateTime dt;
                        // A transaction whose date cannot be parsed is skipped instead of ending
                        // the summary.
                        try
                        {
                            dt = WrapperDate.fromStringSortableDate(trans.transactionDate);
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        if (!fnd)
                        {
                            // A transaction on the end date is taken as the end right away, before
                            // any in-window one is found. The start stays at the last pre-window
                            // balance or at balanceStart.
                            if (dt.CompareTo(goal_end_dt) == 0)
                            {
                                tend = new MoneyTransaction();
                                tend = trans;
                                break;
                            }
                            else if (dt.CompareTo(goal_end_dt) > 0)
                            {
                                break;
                            }
                            else if (dt.CompareTo(goal_start_dt) < 0)
                            {
                                // A transaction before the window gives a new candidate start,
                                // copied into a fresh object. Later pre-window rows overwrite it,
                                // so the last one before the window wins.
                                tstart = new MoneyTransaction();
                                tstart.balance = trans.balance;
                                tstart.transactionDate = trans.transactionDate;
                            }
                            else if (dt.CompareTo(goal_start_dt) == 0)
                            {
                                // On the start date, subtracting the amount gives the balance
                                // before that transaction. For example, a balance of 150 after an
                                // amount of 50 gives a start of 100. Later transactions on the
                                // same day then go to the found branch as end candidates.
                                tstart = trans;
                                tstart.balance = tstart.balance - tstart.ammount;
                                fnd = true;
                            }
                            else
                            {
                                // The first transaction strictly inside the window becomes the end
                                // candidate, and the start stays at the last earlier balance.
                                tend = trans;
                                fnd = true;
                            }
                        }
                        else
                        {
                            // Once inside the window, each later transaction up to the end date
                            // replaces the end candidate.
                            if (dt.CompareTo(goal_end_dt) > 0)
                            {
                                break;
                            }

                            tend = trans;
                        }
                    }
                }
                else
                {
                    // other accounts types (not ca)
                    DBParameters.Clear();
                    // Asks for this account's snapshot rows sorted by "dt". Each row's "total" is
                    // read as the balance on that date.
                    DBParameters["parentID"] = account.docid;
                    DBParameters["order"] = "dt";

                    var graphDatasDT = dbCommands.db.SelectWhere("graphs", DBParameters);

                    bool fnd = false;

                    if (graphDatasDT != null && graphDatasDT.Rows != null && graphDatasDT.Rows.Count > 0)
                    {
                        int cnt = -1;
                        foreach (System.Data.DataRow gr in graphDatasDT.Rows)
                        {
                            cnt++;
                            MoneyTransaction g = new MoneyTransaction();
                            g.transactionDate = gr["dt"].ToString();
                            // Rows whose total is not a number are skipped. The parsed value goes
                            // straight into g.balance through the out parameter.
                            if (WrapperNumber.TryParseDoubleInvariant(gr["total"].ToString(), out g.balance) == false) continue;

                            DateTime dt;
                            try
                            {
                                dt = WrapperDate.fromStringSortableDate(g.transactionDate);
                            }
                            catch (Exception)
                            {
                                continue;
                            }

                            // This end-date check runs before the start logic. So a snapshot on
                            // the end date ends the scan even when no start has been set, and the
                            // start is then filled with 0 below.
                            if (dt.CompareTo(goal_end_dt) == 0)
                            {
                                tend = g;
                                break;
                            }
                            else if (dt.CompareTo(goal_end_dt) > 0)
                            {
                                break;
                            }

                            // Snapshots before the start date set both ends. An account with no
                            // later snapshot therefore keeps its last known total as both start
                            // and end.
                            if (!fnd)
                            {
                                // The first snapshot after the start date becomes the end, and the
                                // start stays at the last earlier snapshot or null.
                                if (dt.CompareTo(goal_start_dt) > 0)
                                {
                                    tend = g;
                                    fnd = true;
                                }
                                else if (dt.CompareTo(goal_start_dt) == 0)
                                {
                                    tstart = g;
                                    tend = g;
                                    fnd = true;
                                }
                                else
                                {
                                    tstart = g;
                                    tend = g;
                                }
                            }
                            else
                            {
                                tend = g;
                            }
                        }

                        // With no snapshot on or before the start date the start balance is 0.
                        // Example: the only snapshot is on day 15 with total 500, in a window from
                        // day 10 to day 20, so the start is 0 and the end is 500.
                        if (tstart == null)
                        {
                            tstart = new MoneyTransaction();
                            tstart.balance = 0;
                            tstart.transactionDate = goal_start_dt_str;
                        }
                    }
                    else
                    {
                        // With no snapshots at all, the account's current balance is used for both
                        // ends, and both are dated at the window start.
                        tstart = new MoneyTransaction();
                        tstart.balance = account.balance;
                        tstart.transactionDate = goal_start_dt_str;

                        tend = new MoneyTransaction();
                        tend.balance = account.balance;
                        tend.transactionDate = goal_start_dt_str;
                    }
                }

                if (tstart == null)
                {
                    tstart = new MoneyTransaction();
                    tend = new MoneyTransaction();
                    tstart.balance = 0;
                    tstart.transactionDate = goal_start_dt_str;
                    tend.balance = 0;
                    tend.transactionDate = goal_end_dt_str;
                }

                if (tstart != null)
                {
                    if (tend == null)
                    {
                        tend = tstart;
                    }

                    AccDelta ad = new AccDelta();

                    ad.accType = account.accountType;
                    ad.curr = account.currencyCode;
                    ad.accdocid = account.docid;
                    ad.name = account.label;

                    ad.startdate = tstart.transactionDate;
                    ad.startbal = tstart.balance;


                    // The account's own recorded balance replaces the end when its date falls on
                    // or before the window end and after the chosen end's date. The comparison is
                    // done on the sortable strings.
                    if (tend != null &&
                        account.balanceDate.Length > 0 &&
                        account.balanceDate.CompareTo(goal_end_dt_str) <= 0 &&
                        account.balanceDate.CompareTo(tend.transactionDate) > 0)
                    {
                        tend.balance = account.balance;
                        tend.transactionDate = account.balanceDate;
                    }

                    ad.enddate = tend.transactionDate;
                    ad.endbal = tend.balance;

                    // When the end date is on or before the window start, meaning there is no data
                    // inside the window, the start is set equal to the end so the change is zero.
                    // Example: the last data is on day 5 for a window from day 10 to day 20, so
                    // both balances are the day-5 balance.
                    if (ad.enddate.CompareTo(goal_start_dt_str) <= 0)
                    {
                        ad.startdate = ad.enddate;
                        ad.startbal = ad.endbal;
                    }

                    rep.Add(ad);
                }
                else
                {
                    // it should not happen
                    AccDelta ad = new AccDelta();

                    ad.accType = account.accountType;
                    ad.curr = account.currencyCode;
                    ad.accdocid = account.docid;
                    ad.name = account.label;

                    ad.startdate = tstart.transactionDate;
                    ad.startbal = tstart.balance;
                    ad.enddate = tend.transactionDate;
                    ad.endbal = tend.balance;
                    rep.Add(ad);
                }
            }

            return rep;
        }

        /// <summary>
        /// Writes every sheet in ReportObj["ss"]["sheets"] into one CSV file, one after another
        /// with nothing between them. Each sheet is an ArrayList of rows, each row is an ArrayList
        /// of cells, and a cell is either a dictionary (only its "txt" value is used) or any object
        /// written with ToString. A different structure makes the casts throw. It returns true
        /// whenever it finishes.
        /// </summary>
        public static bool saveCSVReport(string filepath, Dictionary<string, object> ReportObj)
        {
            string separator = ",";
            string quote = "\"";

            string cfilepath = filepath;

            // An existing file is not overwritten at first. " (n)" is added after the full path,
            // extension included, so "r.csv" becomes "r.csv (1)". After 1000 tries, the " (1000)"
            // name is used and overwritten.
            for (int i = 0; File.Exists(cfilepath) && i < 1000; i++)
            {
                cfilepath = filepath + " (" + (i + 1).ToString() + ")";
            }


            // Encoding.UTF8 makes the StreamWriter write a byte-order mark at the start of the
            // file.
            using (StreamWriter sw = new StreamWriter(cfilepath, false, Encoding.UTF8))
            {
                var sheets_list = ((ArrayList)((Dictionary<string, object>)ReportObj["ss"])["sheets"]).Cast<object>().ToList();

                for (int z = 0; z < sheets_list.Count; z++)
                {
                    var rows_list = ((ArrayList)sheets_list[z]).Cast<object>().ToList();

                    // The widest row in each sheet sets the column count, so shorter rows can be
                    // padded to the same number of fields.
                    int maxcol = 0;

                    foreach (var row in rows_list)
                    {
                        var columns_list = ((ArrayList)row).Cast<object>().ToList();

                        if (columns_list.Count > maxcol)
                        {
                            maxcol = columns_list.Count;
                        }
                    }

                    foreach (var row in rows_list)
                    {
                        var columns_list = ((ArrayList)row).Cast<object>().ToList();

                        int col_cnt = -1;
                        string rowtxt = "";

                        foreach (var cell in columns_list)
                        {
                            col_cnt++;
                            string celltxt = "";
                            if (cell is Dictionary<string, object> chtml)
                            {
                                celltxt = chtml.ContainsKey("txt") ? chtml["txt"].ToString() : "";
                            }
                            else if (cell != null)
                            {
                                celltxt = cell.ToString();
                            }

                            // Embedded quotes are doubled as CSV quoting requires, so a"b is
                            // written as "a""b". Line breaks become spaces so that each row stays
                            // on one line.
                            celltxt = celltxt.Replace(quote, quote + quote);
                            //remove cr and lf
                            celltxt = celltxt.Replace("\n", " ").Replace("\r", " ");

                            if (rowtxt.Length > 0) rowtxt += separator;
                            rowtxt += quote + celltxt + quote;
                        }

                        // col_cnt is the index of the last written cell, or -1 for an empty row.
                        // Example: two cells in a sheet whose widest row has four gives
                        // "a","b","","". An empty row becomes four empty quoted fields with no
                        // leading comma.
                        for (int cc = col_cnt+1; cc < maxcol; cc++)
                        {
                            if (rowtxt.Length > 0) rowtxt += separator;
                            rowtxt += quote + quote;
                        }

                        sw.WriteLine(rowtxt);
                    }
                }

                sw.Flush();
                sw.Close();
            }

            return true;
        }

        /// <summary>
        /// Builds a dictionary with type, owner, allowed readers, the source file's extension and
        /// its bytes in base64, and saves it as "rptdata" in a fresh temp folder. When asked, it
        /// copies matching files from the user's "tat" folder into an "attachments" subfolder, then
        /// zips the folder with a password to dstfilepath. The finally block removes the temp
        /// folder on every path. It returns false only when the source file gives empty content.
        /// </summary>
        public static bool saveGMReport(string srcfilepath, string dstfilepath, Dictionary<string, object> ReportObj, FFUser.signInInfo sii)
        {
            DirectoryInfo newdir = null;

            try
            {
                // GetTempFileName gives a unique path, and adding "Dir" turns it into a directory
                // name that no other call will share.
                newdir = Directory.CreateDirectory(Path.GetTempFileName() + "Dir");

                Dictionary<string, string> rptdata = new Dictionary<string, string>();
                rptdata["type"] = "gm_report";
                // Without an explicit owner, the signed-in user's email in lowercase becomes the
                // owner that loadGMReport lets in.
                if (!ReportObj.ContainsKey("owner"))
                {
                    rptdata["owner"] = sii.email.ToLower();
                }
                else
                {
                    rptdata["owner"] = ReportObj["owner"].ToString();
                }
                // An empty allowed list means loadGMReport lets any reader open the report.
                rptdata["allowed"] = "";

                if (ReportObj.ContainsKey("allowed"))
                {
                    rptdata["allowed"] = ReportObj["allowed"].ToString();
                }

                // The extension includes its dot, for example ".pdf". loadGMReport switches on
                // this exact text.
                var ext = new FileInfo(srcfilepath).Extension;
                rptdata["innerformat"] = ext;
                rptdata["content"] = Tools.FFFiles.getFileBytesInBase64(srcfilepath);

                // Returning here still runs the finally block, so the temp folder is removed.
                if (rptdata["content"] == "")
                {
                    return false;
                }

                // The entry name "rptdata" must match the name loadGMReport extracts from the zip.
                UsersData.saveData(Path.Combine(newdir.FullName, "rptdata"), CBJSONSerializer.instance.Serialize(rptdata), "");

                //attachments

                string newpath = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
                // The userdata.cb path only locates the user's local folder, whose "tat" subfolder
                // holds the attachment files.
                DirectoryInfo dirI = new FileInfo(newpath).Directory;
                DirectoryInfo[] dirs = dirI.GetDirectories("tat");

                // Attachments are added only when exactly one "tat" folder exists and incAtt is
                // the text "True", which is how a boolean's ToString writes true.
                bool addatt = (dirs.Length == 1 && ReportObj.ContainsKey("att") && ReportObj.ContainsKey("incAtt") && ReportObj["incAtt"].ToString() == "True");
                int errcnt = 0;

                if (addatt)
                {
                    // Each comma-separated entry works as a file-name prefix. GetFiles(fl + "*")
                    // copies every file that starts with it, so "a1" matches both "a1.pdf" and
                    // "a12.png".
                    string[] files = ReportObj["att"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    var attdir = newdir.CreateSubdirectory("attachments");

                    foreach (string fl in files)
                    {

                        FileInfo[] f = dirs[0].GetFiles(fl + "*");
                        foreach (var fi in f)
                        {
                            try
                            {
                                // Overwrites a same-named copy. A file that fails to copy is
                                // counted and skipped, so one bad file does not stop the archive.
                                System.IO.File.Copy(fi.FullName, Path.Combine(attdir.FullName, fi.Name), true);
                            }
                            catch
                            {
                                errcnt++;
                            }
                        }
                    }
                }

                // Uses the same password string that loadGMReport passes when extracting.
                Tools.FFFiles.CompressFolderToZipFile(newdir.FullName, dstfilepath, "REPORT_ARCHIVE_PASSWORD");
            }
            finally
            {
                if (newdir != null)
                {
                    newdir.Delete(true);
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the "rptdata" entry from a report zip, or reads the file itself when extraction
        /// fails, and deserializes it to a string dictionary. If the reader is not allowed it
        /// returns "notallowed". Otherwise it writes ".htm" or ".pdf" content to a temp file and
        /// opens it with the shell's default program. It returns "ok", or the error text from
        /// writing the PDF. Any other format returns "ok" and opens nothing.
        /// </summary>
        public static string loadGMReport(string filepath, FFUser.signInInfo sii)
        {
            string temppath = Path.GetTempFileName();

            try
            {
                if (!Tools.FFFiles.ExtractSingleFileFromZip(filepath, "rptdata", temppath, "REPORT_ARCHIVE_PASSWORD"))
                {
                    temppath = filepath; // backward compatiblity
                }
            }
            catch(Exception ex)
            {
                temppath = filepath; // backward compatiblity
            }

            string data = "";

            // The text is read through UsersData.loadData with the reader's encemail. Both the
            // extracted entry and the plain-file fallback go through this same call.
            UsersData.loadData(temppath, out data, sii.encemail, "");

            Dictionary<string, string> rptdata = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(data);

            // Access is refused only when the allowed list is non-empty, the reader's email is not
            // in it, and the reader is not the owner. The list is split on commas, spaces,
            // semicolons, slashes, tabs and line breaks, and every match ignores case.
            if (rptdata.ContainsKey("allowed") && rptdata["allowed"] != "" && !rptdata["allowed"].Split(new char[] { ',', ' ', ';', '\\', '/', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Any(a => a.ToLower() == sii.email.ToLower()) && rptdata["owner"].ToLower() != sii.email.ToLower())
            {
                return "notallowed";
            }

            string innerformat = rptdata["innerformat"];
            switch (innerformat)
            {
                case ".htm":
                    // For HTML the whole archive is extracted to a temp folder, so the
                    // attachments/ folder sits next to the written page and relative links into it
                    // resolve.
                    string tempdir = Path.GetTempFileName() + "Dir";
                    Tools.FFFiles.ExtractZipFile(filepath, tempdir, "REPORT_ARCHIVE_PASSWORD");
                    string htmlpath = Path.Combine(tempdir, "RenvavikReport.htm");
                    string res = Tools.FFFiles.saveFileBytesInBase64ToFile(htmlpath, rptdata["content"]);
                    // Process.Start with a file path opens the file with its associated program.
                    System.Diagnostics.Process.Start(htmlpath);
                    break;
                case ".pdf":
                    // The .tmp suffix is swapped for .pdf so that the shell opens the file with a
                    // PDF viewer.
                    temppath = Path.GetTempFileName().Replace(".tmp", ".pdf");
                    string fileres = Tools.FFFiles.saveFileBytesInBase64ToFile(temppath, rptdata["content"]);
                    if (fileres != "ok")
                    {
                        return fileres;
                    }
                    System.Diagnostics.Process.Start(temppath);
                    break;
            }

            return "ok";
        }

        /// <summary>
        /// Writes every transaction whose account still exists into one "transactions" sheet of a
        /// new .xlsx file in the user's documents folder and returns its full path. Labels and
        /// accounts are loaded first into dictionaries keyed by docid, so each row can show
        /// readable label, parent label, account and portfolio names.
        /// </summary>
        public static string exportAllToXLS(FFUser.signInInfo sii)
        {
            IWorkbook workbook = new XSSFWorkbook();
            ICreationHelper cH = workbook.GetCreationHelper();
            DataBaseCommands dbCommands = UsersData.getDBCommands(sii.encemail, "", "");

            // Find next free file name
            string filename = "RenvavikExport";
            string ext = "xlsx";
            string filenamefull = "";
            int z = 1;

            string PATH = GlobalData.MyDocumentsRenvavik;

            filenamefull = filename + "." + ext;
            string exportname = filename;
            // Finds a name where neither the file nor a folder of the same base name exists.
            // Example: if "base.xlsx" exists, it tries "base (1).xlsx", then "base (2).xlsx", and
            // so on.
            while ((System.IO.File.Exists(System.IO.Path.Combine(PATH, filenamefull)) || System.IO.Directory.Exists(System.IO.Path.Combine(PATH, exportname))) && z < Int32.MaxValue)
            {
                exportname = filename + " (" + z++ + ")";
                filenamefull = exportname + "." + ext;
            }

            ISheet sheet = workbook.CreateSheet("transactions");

            // addRow increments before creating the row, so the header goes to row 0 and the first
            // transaction to row 1.
            var rownum = -1;

            ICellStyle dateCellStyle = workbook.CreateCellStyle();
            var createHelper = workbook.GetCreationHelper();
            string dtformat = GUICommandHandler.GetUserSetting("dateFormat");
            // Date cells use the format from the user's dateFormat setting, so they show in that
            // format in the spreadsheet.
            dateCellStyle.DataFormat = createHelper.CreateDataFormat().GetFormat(dtformat);

            // labels
            Dictionary<string, object> DBParameters = new Dictionary<string, object>();
            var labelsDT = dbCommands.db.SelectAll("moneylabels", ref DBParameters);
            Dictionary<string, MoneyLabel> labels = new Dictionary<string, MoneyLabel>();
            if (labelsDT != null && labelsDT.Rows.Count > 0)
            {
                foreach (System.Data.DataRow lb in labelsDT.Rows)
                {
                    var label = new MoneyLabel(lb);
                    // Dictionary.Add throws an ArgumentException if two label rows share a docid.
                    labels.Add(label.docid, label);
                }
            }

            // children labels are added here
            foreach (var lb in labels)
            {
                // Children are linked to their parents before any rows are built, because
                // getChildrenCount below depends on these links.
                if (!String.IsNullOrEmpty(lb.Value.parentID) && labels.ContainsKey(lb.Value.parentID))
                {
                    labels[lb.Value.parentID].addChild(lb.Value);
                }
            }

            // accounts
            DBParameters.Clear();
            var accountsDT = dbCommands.db.SelectAll("moneyaccounts", ref DBParameters);
            Dictionary<string, MoneyAccount> accounts = new Dictionary<string, MoneyAccount>();
            if (accountsDT != null && accountsDT.Rows.Count > 0)
            {
                foreach (System.Data.DataRow acc in accountsDT.Rows)
                {
                    var account = new MoneyAccount(acc);
                    accounts.Add(account.docid, account);
                }
            }

            // Sixteen column titles. They must stay in the same order and count as rowTypes and as
            // the values each transaction row adds below.
            var maintitles = new List<object>() {
                "bdate", "tdate", "desc", "curr", "amount", "orgcurr", "orgamount",
                "balance", "comments", "ucomments", "accas",
                "label", "parent_label", "account", "portfolio", "secondary_label"
            };

            // The type of each column: "d" is written as a date, "n" as a number and "t" as text.
            var rowTypes = new List<object>() {
                "d", "d", "t", "t", "n", "t", "n",
                "n", "t", "t", "t",
                "t", "t", "t", "t", "t"
            };

            // Writes one list as the next sheet row, picking the cell type from rowTypes by column
            // index. A list longer than rowTypes would index past its end. Numbers that do not
            // parse and dates that do not parse fall back to text. The rownum > 0 check keeps the
            // header's "bdate" and "tdate" titles as text.
            void addRow(List<object> mrow)
            {
                var row = sheet.CreateRow(++rownum);
                var colnum = -1;
                foreach (var ct in mrow)
                {
                    colnum++;
                    var cell = row.CreateCell(colnum);

                    var celltype = rowTypes[colnum];
                    string cellval = ct != null ? ct.ToString() : "";
                    double ccell;

                    if (celltype == "n" && WrapperNumber.TryParseDoubleInvariant(cellval, out ccell))
                    {
                        cell.SetCellType(CellType.Numeric);
                        cell.SetCellValue(ccell);
                    }
                    else if (celltype == "d" && cellval.Length > 0 && rownum > 0)
                    {
                        try
                        {
                            var cdate = WrapperDate.fromStringSortableDate(cellval);
                            cell.SetCellValue(cdate);
                            cell.CellStyle = dateCellStyle;
                        }
                        catch
                        {
                            cell.SetCellValue(cH.CreateRichTextString(cellval));
                        }
                    }
                    else
                    {
                        cell.SetCellValue(cH.CreateRichTextString(cellval));
                    }

                }
            }

            addRow(maintitles);

            // transactions
            DBParameters.Clear();
            var DBTable = "transactions";
            var DT2 = dbCommands.db.SelectAll(DBTable, ref DBParameters);

            if (DT2 != null && DT2.Rows.Count > 0)
            {
                foreach (System.Data.DataRow row in DT2.Rows)
                {
                    var accountID = row["accountID"].ToString();
                    // Transactions with no account, or with an account that is not in the loaded
                    // accounts, are left out of the export.
                    if (accountID.Length == 0 || !accounts.ContainsKey(accountID))
                    {
                        continue;
                    }

                    var mrow = new List<object>();

                    // The "dorder" value fills the "bdate" column.
                    mrow.Add(row["dorder"]);
                    mrow.Add(row["transactionDate"]);
                    mrow.Add(row["description"]);
                    mrow.Add(row["currencyCode"]);
                    mrow.Add(row["ammount"]);
                    mrow.Add(row["originalCurrency"]);
                    mrow.Add(row["originalAmount"]);
                    mrow.Add(row["balance"]);
                    mrow.Add(row["comments"]);
                    mrow.Add(row["user_comments"]);

                    string accasId = row["accas"].ToString();
                    mrow.Add(accasId);
                    // Only one category id is expected. A trailing comma is removed, so "x12,"
                    // becomes "x12", while a list such as "a,b" matches no label.
                    string catId = row["categories"].ToString().TrimEnd(',');
                    string accasIdsep = row["accasID"].ToString();
                    string lb = "";
                    string plb = "";
                    MoneyLabel clabel = null;

                    // For accas "e" or "i" the label comes from the category. For other values it
                    // is the label of the account named in accasID.
                    if (accasId == "e" || accasId == "i")
                    {
                        if (catId.Length > 0 && labels.ContainsKey(catId))
                        {
                            clabel = labels[catId];
                            lb = clabel.label;
                            // A label with a parent shows the parent in parent_label. A top-level
                            // label that has children is shown as its own parent with " - Other"
                            // added. Example: a transaction placed directly on "Food", which has
                            // children, gets the parent "Food" and the label "Food - Other".
                            if (!String.IsNullOrEmpty(labels[catId].parentID) && labels.ContainsKey(labels[catId].parentID))
                            {
                                var plabel = labels[labels[catId].parentID];
                                plb = plabel.label;
                            }
                            else if (labels[catId].getChildrenCount() > 0)
                            {
                                plb = lb;
                                lb += " - Other";
                            }
                        }
                    }
                    else
                    {
                        if (accasIdsep.Length > 0 && accounts.ContainsKey(accasIdsep))
                        {
                            lb = accounts[accasIdsep].label;
                        }
                    }
                    mrow.Add(lb);
                    mrow.Add(plb);

                    var clacc = accounts[accountID];
                    accountID = clacc.label;
                    mrow.Add(accountID);

                    var portfolio = "";
                    // The portfolio comes from the category label when one was found, and
                    // otherwise from the transaction's account.
                    if (clabel != null)
                    {
                        portfolio = clabel.prt;
                    }
                    else
                    {
                        portfolio = clacc.prt;
                    }
                    mrow.Add(portfolio);


                    var slb = "";
                    // Secondary label ids are comma-separated. Known ids are joined with ", " and
                    // unknown ids are dropped.
                    var sbl = (row["seclbl"] == null ? "" : row["seclbl"].ToString().Trim(',')).Split(',');

                    foreach (var cl in sbl)
                    {
                        if (cl.Length > 0 && labels.ContainsKey(cl))
                        {
                            clabel = labels[cl];
                            lb = clabel.label;
                            if (slb.Length > 0)
                            {
                                slb += ", ";
                            }
                            slb += lb;
                        }
                    }
                    mrow.Add(slb);

                    addRow(mrow);
                }
            }

            string outputPath = Path.Combine(PATH, filenamefull);

            // FileMode.Create would overwrite, but the name chosen above is not yet in use.
            using (Stream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fs);
                workbook.Close();
            }

            return outputPath;
        }


        /// <summary>
        /// Writes each entry of ReportObj["ss"]["sheets"] as its own sheet, named from the "names"
        /// list at the same index. The names list needs at least as many entries as there are
        /// sheets. A sheet whose name is already used is skipped entirely, and an empty name
        /// becomes "Sheet" plus its 1-based position. It overwrites filepath and returns true when
        /// it finishes.
        /// </summary>
        public static bool saveXLSXReport(string filepath, Dictionary<string, object> ReportObj)
        {

            using (Stream fs = new FileStream(filepath, FileMode.Create, FileAccess.Write))
            {
                IWorkbook workbook = new XSSFWorkbook();

                //Sheets

                var sheets_list = ((ArrayList)((Dictionary<string, object>)ReportObj["ss"])["sheets"]).Cast<object>().ToList();
                var names_list = ((ArrayList)((Dictionary<string, object>)ReportObj["ss"])["names"]).Cast<object>().ToList();

                for (int z = 0; z < sheets_list.Count; z++)
                {
                    var rows_list = ((ArrayList)sheets_list[z]).Cast<object>().ToList();
                    string sheet_name = names_list[z].ToString();
                    if (sheet_name == "")
                    {
                        sheet_name = "Sheet" + (z + 1).ToString();
                    }

                    if (workbook.GetSheet(sheet_name) == null)
                    {
                        ISheet sheet = workbook.CreateSheet(sheet_name);
                        // The sheet is laid out right to left only when ReportObj has "direction"
                        // set to "rtl".
                        sheet.IsRightToLeft = (ReportObj.ContainsKey("direction") && ReportObj["direction"].ToString() == "rtl");

                        ICreationHelper cH = workbook.GetCreationHelper();
                        int rownum = -1;
                        // Starting at 1 means at least columns 0 and 1 are auto-sized, even for a
                        // one-column sheet.
                        int maxcolnum = 1;

                        foreach (var row in rows_list)
                        {
                            rownum++;
                            var rw = sheet.CreateRow(rownum);
                            var columns_list = ((ArrayList)row).Cast<object>().ToList();

                            var colnum = -1;
                            foreach (var ct in columns_list)
                            {
                                colnum++;
                                if (colnum > maxcolnum)
                                {
                                    maxcolnum = colnum;
                                }

                                string celltxt = "";

                                // A null cell creates no spreadsheet cell, which leaves a gap in
                                // the row.
                                if (ct != null)
                                {
                                    var cl = rw.CreateCell(colnum);
                                    double cc;
                                    if (ct.GetType() == typeof(Dictionary<string, object>))
                                    {
                                        Dictionary<string, object> chtml = (Dictionary<string, object>)ct;
                                        if (chtml.ContainsKey("txt"))
                                        {
                                            celltxt = chtml["txt"].ToString();
                                            celltxt = chtml["txt"].ToString();
                                        }
                                        // A cell with "flnk" gets a file hyperlink relative to the
                                        // workbook, pointing into an "attachments" folder. If the
                                        // link cannot be built, the cell keeps its text without a
                                        // link.
                                        if (chtml.ContainsKey("flnk"))
                                        {
                                            try
                                            {
                                                var link = new XSSFHyperlink(HyperlinkType.File);
                                                link.Address = "attachments/" + chtml["flnk"].ToString();
                                                cl.Hyperlink = link;
                                            }
                                            catch (Exception ex)
                                            {

                                            }
                                        }
                                    }
                                    else
                                    {
                                        celltxt = ct.ToString();
                                    }

                                    // Any text that the invariant-culture parse accepts, such as
                                    // "12.5", becomes a numeric cell. Everything else is stored as
                                    // rich text.
                                    if (WrapperNumber.TryParseDoubleInvariant(celltxt, out cc))
                                    {
                                        cl.SetCellType(CellType.Numeric);
                                        cl.SetCellValue(cc);
                                    }
                                    else
                                    {
                                        cl.SetCellValue(cH.CreateRichTextString(celltxt));
                                    }
                                }
                            }
                        }

                        // Auto-sizing failures are ignored, so a sizing problem never stops the
                        // workbook from being written.
                        try
                        {
                            for (int col = 0; col <= maxcolnum; col++)
                            {
                                sheet.AutoSizeColumn(col);
                                GC.Collect();
                            }
                        }
                        catch
                        {
                        }
                    }
                }


                //write content

                workbook.Write(fs);
                workbook.Close();
            }

            return true;
        }

        /// <summary>
        /// Starts the whole send on a background task and returns "sending" right away, so the
        /// caller never sees the task's result. The outcome reaches the GUI as "mailsendDone"
        /// calls. The report is rendered to PDF, packed as a .glt file when fileformat is "glt",
        /// and attached if it is within the size cap. Otherwise the HTML and the selected files are
        /// attached, spread over several messages if needed.
        /// </summary>
        public static string sendReportViaEmail(FFUser.signInInfo sii, string Argument)
        {
            int mcount = 0;
            int filecount = 0;
            int errcount = 0;

            var res = Task<string>.Run(() =>
            {
                string resulttxt = "";

                Dictionary<string, string> ret = new Dictionary<string, string>();
                Dictionary<string, object> argument = CBJSONSerializer.instance.Deserialize<Dictionary<string, object>>(Argument);
                try
                {

                    // Host and port come from AppSettings, with fallbacks. A port value that is
                    // not a number makes int.Parse throw, and the outer catch reports that as a
                    // failure.
                    System.Net.Mail.SmtpClient SmtpServer = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"] ?? "smtp.1and1.com", int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"] ?? "587"));
                    SmtpServer.SendCompleted += new System.Net.Mail.SendCompletedEventHandler(SmtpClient_SendCompleted);

                    NetworkCredential SMTPUserInfo = new System.Net.NetworkCredential("reports@mailer.example", "SMTP_PASSWORD_PLACEHOLDER");

                    MailMessage message = new MailMessage();

                    // The cap in bytes for a report attachment, and for the running total of
                    // attachments on a message.
                    long maximattsize = 20000000;
                    long curattsize = 0;

                    SmtpServer.UseDefaultCredentials = false;
                    SmtpServer.Credentials = SMTPUserInfo;
                    // The 300000 ms (five minute) timeout applies to the synchronous Send calls
                    // used when splitting messages.
                    SmtpServer.Timeout = 300000;

                    var replyto = sii.email;
                    var senderName = "Renvavik";
                    string subject = argument["emailsubj"].ToString();
                    string emailcont = argument["emailcont"].ToString();
                    string recipient = argument["emailto"].ToString();
                    // Recipients are split on common separators, and only tokens containing '@'
                    // are kept. They are joined with commas because MailAddressCollection.Add
                    // accepts a comma-separated list.
                    string[] recparts = recipient.Split(new char[] { ',', ' ', ';', '\\', '/', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    recipient = "";
                    foreach (string rp in recparts)
                    {
                        if (rp.Contains('@'))
                        {
                            if (recipient.Length > 0)
                            {
                                recipient += ",";
                            }
                            recipient += rp;
                        }
                    }

                    string resfp = Path.GetTempFileName() + ".pdf";

                    bool useAttachment = false;

                    bool createdGMFile = false;

                    System.Net.Mail.Attachment datt = null;
                    ContentDisposition disposition = null;

                    // The PDF is rendered before the format is checked, because both branches use
                    // it as their source.
                    Tools.PDF.PDFTools.HTMLReport2PDF(argument, resfp, sii);

                    var ext = argument["fileformat"].ToString();
                    // For "glt", the PDF is packed by saveGMReport together with any chosen
                    // attachments. If packing fails or the package is over the cap, nothing is
                    // sent, the GUI is told "failed", and the task returns "toobig".
                    if (ext == "glt")
                    {
                        //gm with attachments

                        var tempgm = Path.GetTempFileName() + ".glt";

                        createdGMFile = Reports.saveGMReport(resfp, tempgm, argument, sii);

                        if (createdGMFile)
                        {
                            datt = new System.Net.Mail.Attachment(tempgm, "application/octet-stream");

                            disposition = datt.ContentDisposition;
                            disposition.DispositionType = "attachment";
                            disposition.FileName = "RenvavikReport.glt";
                            disposition.Size = new FileInfo(tempgm).Length;
                        }

                        if (!createdGMFile || disposition == null || disposition.Size > maximattsize)
                        {
                            GUICommandHandler.getInstance()?.guimanager.callGUIFunction("mailsendDone", "failed");
                            return "toobig";
                        }
                    }
                    else
                    {
                        datt = new System.Net.Mail.Attachment(resfp, "application/octet-stream");
                        disposition = datt.ContentDisposition;
                        disposition.DispositionType = "attachment";
                        disposition.Size = new FileInfo(resfp).Length;
                        disposition.FileName = "RenvavikReport.pdf";
                    }

                    // When the report fits, it is the only content, and useAttachment switches off
                    // the HTML and separate-file steps below.
                    if (disposition.Size <= maximattsize)
                    {
                        message.Attachments.Add(datt);
                        useAttachment = true;
                        curattsize += disposition.Size;
                    }
                    //add html
                    if (!useAttachment)
                    {
                        // The page is sent as an attachment, with links into attachments/
                        // rewritten to bare file names so they point at the files attached beside
                        // it. Example: href = "attachments/x.png" becomes href="x.png".
                        string htmlcont = argument["html"].ToString().Replace("href = \"attachments/", "href=\"");
                        var stream = new MemoryStream();
                        var writer = new StreamWriter(stream);
                        writer.Write(htmlcont);
                        writer.Flush();
                        stream.Position = 0;
                        var datt1 = new System.Net.Mail.Attachment(stream, "application/octet-stream");
                        ContentDisposition disposition2 = datt1.ContentDisposition;
                        disposition2.FileName = "RenvavikReport.htm";
                        disposition2.Size = stream.Length;
                        disposition2.DispositionType = "attachment";
                        message.Attachments.Add(datt1);
                        curattsize += disposition2.Size;
                    }

                    // Separate files are attached only when the report itself was not, that is,
                    // for a PDF over the cap.
                    if (!useAttachment && argument.ContainsKey("att") && argument.ContainsKey("incAtt") && argument["incAtt"].ToString() == "True")
                    {

                        //insert attachments
                        try
                        {
                            string[] fls = argument["att"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            string newpath = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
                            DirectoryInfo dirI = new FileInfo(newpath).Directory;
                            DirectoryInfo[] dirs = dirI.GetDirectories("tat");

                            if (dirs.Length == 1)
                            {

                                foreach (string fl in fls)
                                {

                                    FileInfo[] f = dirs[0].GetFiles(fl + "*");
                                    foreach (var fi in f)
                                    {
                                        filecount++;
                                        // A single file over the cap can never fit, so it is
                                        // counted as an error and skipped.
                                        if (fi.Length > maximattsize)
                                        {
                                            errcount++;
                                            continue;
                                        }

                                        // When this file would push the running total past the
                                        // cap, the current message is sent synchronously and a new
                                        // message is started, with " - n" added to its subject.
                                        if (fi.Length + curattsize > maximattsize)
                                        {
                                            //send what we have until now
                                            if (message.To.Count == 0)
                                            {
                                                message.From = new MailAddress("reports@mailer.example", senderName);
                                                message.ReplyTo = new MailAddress(replyto);
                                                message.Subject = subject;
                                                message.IsBodyHtml = true;
                                                message.To.Add(recipient);
                                            }
                                            SmtpServer.Send(message);
                                            mcount++;
                                            message = new MailMessage();
                                            message.From = new MailAddress("reports@mailer.example", senderName);
                                            message.ReplyTo = new MailAddress(replyto);
                                            message.Subject = subject + " - " + mcount.ToString();
                                            message.IsBodyHtml = true;
                                            message.To.Add(recipient);
                                        }


                                        Attachment data = new System.Net.Mail.Attachment(fi.FullName, "application/octet-stream");
                                        ContentDisposition fileDisposition = data.ContentDisposition;
                                        fileDisposition.CreationDate = fi.CreationTime;
                                        fileDisposition.ModificationDate = fi.LastWriteTime;
                                        fileDisposition.ReadDate = fi.LastAccessTime;
                                        fileDisposition.FileName = fi.Name;
                                        fileDisposition.Size = fi.Length;
                                        fileDisposition.DispositionType = "attachment";

                                        message.Attachments.Add(data);
                                        curattsize += fi.Length;
                                    }
                                }
                            }
                        }
                        catch (SmtpException) { throw; }
                        catch (Exception ex) { }
                    }

                    try
                    {
                        if (File.Exists(resfp))
                        {
                            File.Delete(resfp);
                        }
                    }
                    catch { }

                    message.From = new System.Net.Mail.MailAddress("reports@mailer.example", senderName);
                    message.ReplyTo = new System.Net.Mail.MailAddress(replyto);
                    message.Subject = subject;
                    message.IsBodyHtml = true;
                    message.To.Add(recipient);

                    // The extra paragraph about opening .glt files is added only when a .glt
                    // package was attached.
                    var gmtxt = (createdGMFile ? "<br/><br/>To open .glt files please <a href=\"https://www.app.example/intl/en/download\">use Renvavik Money</a>.<br/><br/>" : "");
                    // A blank custom text gives a stock greeting. Otherwise the user's text is
                    // inserted as HTML, followed by a footer naming the sender.
                    if (emailcont.Trim() == "")
                    {
                        message.Body = "<div>Hi,</div><br/>" +
                                        "<div>Please find attached a Renvavik report sent to you by " + replyto + " .</div>" + gmtxt + "<br/><br/>" +
                                        "<div>Have a nice day,</div><br/><br/>" +
                                        "<a href=\"https://www.app.example\">app.example</a>";
                    }
                    else
                    {
                        message.Body = "<div>" + emailcont + "</div><br/><br/><br/><br/><br/>" +
                                        "____________________________________<br/><br/>" +
                                        "<div>This Renvavik report was sent to you by " + replyto + " .</div>" + gmtxt;
                    }

                    // The final message is sent asynchronously, and SmtpClient_SendCompleted
                    // reports its real outcome. mcount is counted when the send is queued, so the
                    // "ok" below means queued, and the GUI gets a second "mailsendDone" from the
                    // handler.
                    SmtpServer.SendAsync(message, null);
                    mcount++;
                }
                catch (Exception ex)
                {
                    // Any failure in building or sending ends the task here. The GUI is told
                    // "failed", and the message is returned from the task only.
                    ret["error"] = ex.Message;
                    GUICommandHandler.getInstance()?.guimanager?.callGUIFunction("mailsendDone", "failed");
                    return ex.Message;
                }

                if (mcount > 0)
                {
                    resulttxt = "ok";
                }
                else
                {
                    resulttxt = "Error sending mail. Please report it to Renvavik.";
                }

                GUICommandHandler.getInstance().guimanager?.callGUIFunction("mailsendDone", resulttxt);
                return resulttxt;
            });
            // Returned before any mail work is done, and the task's own return value is not read
            // by this method.
            return "sending";
        }

        /// <summary>
        /// Runs when SendAsync finishes. An error reports "failed" and anything else reports "ok".
        /// A cancelled send first reports "cancelled" and then still goes through the error check.
        /// </summary>
        static void SmtpClient_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            string token = (string)e.UserState;

            GUICommandHandler guicom = GUICommandHandler.getInstance();

            if (e.Cancelled)
            {
                guicom?.guimanager?.callGUIFunction("mailsendDone", "cancelled");
            }
            if (e.Error != null)
            {
                guicom?.guimanager?.callGUIFunction("mailsendDone", "failed");

            }
            else
            {
                guicom?.guimanager?.callGUIFunction("mailsendDone", "ok");
            }
        }
    }
}
