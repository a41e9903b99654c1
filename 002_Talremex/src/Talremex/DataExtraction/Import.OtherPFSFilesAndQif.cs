/*
 * Turns parsed spreadsheet tables and QIF text exports into ImportObject instances holding
 * MoneyAccount lists with their transactions, and renders tables as HTML previews. Spreadsheet
 * sub-tables are classified by getOtherPFSFilesType; known layouts get a fixed column schema, then
 * rows are grouped per account and each group is parsed by WrapperFinancialTable.getTransactions.
 * The QIF reader is a single-pass, line-driven state machine: header lines switch flags and start
 * accounts, field lines fill the current transaction and its splits, and "^" closes a record. Both
 * paths use the class-level max_html_rows limit, either to cap preview rows or as the starting
 * value of per-date ordering numbers.
 */
using Talremex.DataExtraction.Wrapper;
using Talremex.GUI;
using Talremex.MoneyManager;
using Talremex.Tools;
using Talremex.Tools.PDF;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using OFXSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Talremex.DataExtraction
{
    [System.Reflection.Obfuscation(ApplyToMembers = true, Exclude = false)]
    public partial class Import
    {
        #region excel
        /// <summary>
        /// Writes one table as an HTML block (heading plus table) into sh_html and, while
        /// generateWrapperRows is true, mirrors the rows into wtable as WrapperTableRow objects.
        /// Each row dictionary is keyed by the column index as a string ("0" to max_col); a missing
        /// key gives an empty cell, so every row has exactly max_col + 1 cells.
        /// </summary>
        private static void genarateTableHTML(string Name, bool rtl, bool generateWrapperRows, int max_col, List<Dictionary<string, string>> AllRows, StringWriter sh_html, WrapperFinancialTable wtable)
        {

            // The text direction of the whole block follows the rtl flag, so right-to-left sheets
            // show their columns in reading order.
            sh_html.WriteLine("<div style=\"direction:" + (rtl ? "rtl" : "ltr") + ";\">");
            // The sheet name and every cell value go through XMLEscape before being written, so
            // markup characters in the source cannot break the generated HTML.
            sh_html.WriteLine("<h2>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(Name) + "</h2>");
            sh_html.WriteLine("<table>");
            int nrow = -1;
            foreach (Dictionary<string, string> df in AllRows)
            {
                nrow++;
                sh_html.WriteLine("<tr>");

                WrapperTableRow wrowcrawler = null;
                if (generateWrapperRows)
                {
                    wrowcrawler = new WrapperTableRow();
                    wtable.rows.Add(wrowcrawler);
                    // Once the row index reaches max_html_rows, the flag is cleared so no further
                    // wrapper rows are built. The flag is a local copy of the parameter, so the
                    // caller's value is unchanged.
                    if (nrow >= max_html_rows)
                        generateWrapperRows = false;
                }
                for (int i = 0; i <= max_col; ++i)
                {
                    string s = "";
                    string si = i.ToString();
                    if (df.ContainsKey(si))
                    {
                        s = df[si];
                    }
                    sh_html.WriteLine("<td>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(s) + "</td>");

                    if (generateWrapperRows)
                    {
                        wrowcrawler.addCell(new WrapperTableCell(s));

                    }

                }
                sh_html.WriteLine("</tr>");

                // Rows are zero-based, so output stops after index max_html_rows, i.e.
                // max_html_rows + 1 data rows. Example: with a limit of 3, rows 0 to 3 are
                // written, then one row of "...." cells, then the loop ends.
                if (nrow >= max_html_rows)
                {
                    sh_html.WriteLine("<tr>");
                    for (int i = 0; i <= max_col; ++i)
                    {
                        sh_html.WriteLine("<td>....</td>");
                    }
                    sh_html.WriteLine("</tr>");
                    break;
                }

            }
            sh_html.WriteLine("</table><br/><br/></div>");
            // A "shown / total" footer is added only when the source has more rows than the limit;
            // for a limit of 3 and 10 rows it reads "3 / 10".
            if (AllRows.Count > max_html_rows)
            {
                sh_html.WriteLine("<div><br/><br/>" + max_html_rows + " / " + AllRows.Count + "</div>");
            }
        }

        /// <summary>
        /// Always sets importObject to a new ImportObject, so callers get an empty result rather
        /// than null when wtables is null or has no sub-tables. Each non-empty sub-table is handled
        /// independently, and importObject.dateFormat ends up holding the format of the last table
        /// that was imported.
        /// </summary>
        public static void getImportObjectFromOtherPFSFiles(WrapperFinancialTable wtables, out ImportObject importObject, GUIManager.ProgressReport progress = null)
        {
            importObject = new ImportObject();

            if (wtables == null || wtables.subTables.Count <= 0)
                return;
            GUIManager.ProgressReport progressBack = null;
            // Progress is split into one part per sub-table. A part is only taken for tables that
            // have rows, so skipped tables leave their part unused.
            if (progress != null)
                progress.splitProgressToParts(wtables.subTables.Count);
            int iwt = -1;
            foreach (WrapperFinancialTable wtable in wtables.subTables)
            {
                iwt++;

                if (wtable == null || wtable.rows.Count <= 0)
                    continue;

                if (progress != null)
                    progressBack = progress.getNextPart();

                string accountExtId = "";
                string accountExtIdPostfix = "";
                bool doreport = false;
                // The detected type decides the column schema; a type that matches none of the
                // cases below leaves doreport false and the table is skipped.
                OtherPFSFilesType fileType = getOtherPFSFilesType(wtable);
                switch (fileType)
                {
                    // Multi-account tables keep whatever schema was already detected on wtable;
                    // only a date format is filled in when none was set.
                    case OtherPFSFilesType.MultiAccount:
                        GUICommandHandler.getInstance().clickLog("Importing Multiaccount file");
                        // When no date format was detected, a WrapperDate built from a fixed
                        // sample date string is used as the default so that a format is always
                        // available.
                        if (wtable.dateFormat == null)
                            wtable.dateFormat = new WrapperDate("12/12/2017");

                        importObject.dateFormat = wtable.dateFormat.format;
                        doreport = true;
                        break;
                    case OtherPFSFilesType.FinandaLegacyCA:
                        GUICommandHandler.getInstance().clickLog("Importing Other PFS File - FinandaCA");
                        
                        // This layout has a fixed column order, so a new schema with hard-coded
                        // zero-based column indexes replaces any detected one, and currency and
                        // account type are fixed.
                        wtable.sf = new WrapperFinancialTable.WrapperSchemaFields();
                        wtable.sf.account = 0;
                        wtable.sf.transactionDate = 1;
                        wtable.sf.description = 2;
                        wtable.sf.debit = 5;
                        wtable.sf.credit = 6;
                        wtable.sf.balance = 7;
                        wtable.sf.comments = 8;
                        wtable.sf.category = 10;
                        wtable.sf.subcat = 9;
                        wtable.currencyCode = "ILS";
                        wtable.accountType = "ca";
                        wtable.subType = "ch";
                        if (wtable.dateFormat == null)
                            wtable.dateFormat = new WrapperDate("12/12/2017");

                        importObject.dateFormat = wtable.dateFormat.format;

                        doreport = true;
                        break;
                    case OtherPFSFilesType.FinandaLegacyCC:
                        GUICommandHandler.getInstance().clickLog("Importing Other PFS File - FinandaCC");
                        // Billing and transaction dates share the same column, so both dates of
                        // each transaction come out equal. No account column index is set here, so
                        // the account label comes from wtable.accExtId rather than from the rows.
                        wtable.sf = new WrapperFinancialTable.WrapperSchemaFields();
                        wtable.sf.billingDate = 9;
                        wtable.sf.transactionDate = 9;
                        wtable.sf.description = 7;
                        wtable.sf.debit = 3;
                        wtable.sf.credit = -1;
                        wtable.sf.comments = 6;
                        wtable.sf.category = 5;
                        wtable.currencyCode = "ILS";
                        wtable.accountType = "cc";
                        wtable.subType = "occ";
                        if (wtable.dateFormat == null)
                            wtable.dateFormat = new WrapperDate("12/12/2017");

                        importObject.dateFormat = wtable.dateFormat.format;

                        accountExtId = wtable.accExtId;
                        // The first candidate returned by get_possible_accontIds becomes the
                        // external ID of every account created from this table; with no candidates
                        // it stays empty.
                        List<string> posAccs = Talremex.DataExtraction.Web.WebMacroHTMLElement.get_possible_accontIds(wtable.accExtId);
                        if (posAccs.Count > 0)
                            accountExtIdPostfix = posAccs[0];
                        doreport = true;
                        break;
                }

                if (doreport)
                {
                    #region genrate Importobject Accounts
                    // mAccs maps an account label to its MoneyAccount and mrows maps the same
                    // label to that account's rows, so rows from one table can be split across
                    // several accounts in first-seen order.
                    Dictionary<string, MoneyAccount> mAccs = new Dictionary<string, MoneyAccount>();
                    MoneyAccount ma = null;
                    MoneyTransaction mt = null;

                    int len = wtable.rows.Count;
                    List<WrapperTableRow> trows = wtable.rows;
                    Dictionary<string, List<WrapperTableRow>> mrows = new Dictionary<string, List<WrapperTableRow>>();

                    for (int i = 0; i < len; ++i)
                    {
                        if (progressBack != null)
                            progressBack.setProgress(i, len);

                        WrapperTableRow wrow = wtable.rows[i];

                        // Rows without amounts, such as headers or totals, are not assigned to any
                        // account.
                        if (!wrow.hasAmounts())
                            continue;

                        try
                        {

                            // A non-negative account column means each row names its own account;
                            // otherwise accountExtId keeps the value set before the loop (empty,
                            // or the table's accExtId for this layout).
                            if (wtable.sf.account >= 0)
                                accountExtId = wrow.cells[wtable.sf.account].text;

                            // A new account is created the first time a label is seen; repeated
                            // labels reuse the existing entry, so each label yields one
                            // MoneyAccount.
                            if (ma == null || !mAccs.ContainsKey(accountExtId))
                            {
                                ma = new MoneyAccount();
                                ma.label = accountExtId;
                                ma.externalID = accountExtIdPostfix;
                                ma.currencyCode = wtable.currencyCode;
                                // For generic or multi-account tables the type is inferred from
                                // the label: an account with exactly four digits in its label is
                                // treated as a card (cc/occ), anything else as a checking account
                                // (ca/ch). Example: a label with digits 4580 gives cc; a label
                                // like 12-345-678 has eight digits and gives ca.
                                if (wtable.accountType == "" || wtable.accountType == "nd" || wtable.accountType == "multiacc")
                                {
                                    ma.accountType = "ca";
                                    ma.subType = "ch";
                                    if (accountExtId.Count(Char.IsDigit) == 4)
                                    {
                                        ma.accountType = "cc";
                                        ma.subType = "occ";
                                    }
                                }
                                else
                                {
                                    ma.accountType = wtable.accountType;
                                    ma.subType = wtable.subType;
                                }

                                importObject.Accounts.Add(ma);
                                mAccs[accountExtId] = ma;
                                mrows[accountExtId] = new List<WrapperTableRow>();
                            }
                            ma = mAccs[accountExtId];
                            mrows[accountExtId].Add(wrow);


                        }
                        catch (Exception)
                        { }
                    }

                    // getTransactions reads from wtable.rows, so the table's rows are swapped for
                    // each account's own group before parsing. After the loop wtable.rows holds
                    // only the last account's rows, not the original list.
                    foreach (KeyValuePair<string, MoneyAccount> mvp in mAccs)
                    {
                        ma = mvp.Value;
                        wtable.rows = mrows[mvp.Key];
                        ma.transactions = wtable.getTransactions(null, true);
                    }
                    if (progressBack != null)
                        progressBack.setFinished();
                    #endregion
                }

            }

        }
        #endregion excel
        #region QIF
        /// <summary>
        /// Parses a QIF file into one ImportObject with every account found and returns HTML
        /// holding one heading and an empty table per account. definedDateFormat is filled in as
        /// soon as a date with a known format is seen; when earlier dates had to be kept as raw
        /// text, the method calls itself with that format to reparse the file from the start.
        /// </summary>
        public static string QIF2HTML_MultiAccount(FileInfo fi, out ImportObject importObject, string definedDateFormat = "", IProgress<double> progress = null, Encoding encoding = null)
        {
            // The whole file is read at once with the given encoding, defaulting to UTF-8;
            // progress is reported as the line count, not as a fraction.
            string[] qfxfileAllLines = System.IO.File.ReadAllLines(fi.FullName, encoding ?? Encoding.UTF8);
            List<string> OutPut = new List<string>();
            if (qfxfileAllLines.Length == 0)
            {
                throw new Exception("QIF File appears to be Empty");
            }

            string html = "";
            Dictionary<string, string> MAPqif = new Dictionary<string, string>();
            int tagsNA = 0;
            List<MoneyAccount> Accounts = new List<MoneyAccount>();
            MoneyAccount ma = null;
            MoneyTransaction mt = null;
            MoneyTransaction subtrans = null;
            string subtrans_id = "";
            bool AutoSwitch = false;
            bool categoryList = false;
            bool accountHeader = false;
            bool securityList = false;
            bool classList = false;
            bool templateList = false;

            bool isInvest = false;
            bool isCash = false;

            bool isRowItem = false;
            // sdo numbers transactions that share the same dorder value, starting from
            // max_html_rows; prev_dorder holds the last date seen so the counter can restart when
            // the date changes.
            int sdo = max_html_rows;
            string prev_dorder = "";
            bool saveDateFormat = false;
            bool wrongdatefound = false;

            int lineNum = 0;
            foreach (string ofxline in qfxfileAllLines)
            {
                lineNum++;
                if (progress != null)
                    progress.Report(lineNum);

                // Each QIF line is one code character followed by a value: c is the code and l is
                // the trimmed remainder. Example: "T-45.10" gives c 'T' and l "-45.10".
                string line = ofxline.TrimEnd(' ').TrimStart(' ');
                if (line.Length == 0)
                    continue;
                char c = line[0];
                string l = (line.Length > 1 ? line.Substring(1) : "").Trim();




                // This header is skipped before the flag reset below, so it leaves the current
                // section and account type unchanged.
                if (line == "!InvstBnk")
                    continue;

                isRowItem = false;
                // Any header line ends the previous section, clearing the account-type and list
                // flags so the new header decides what the following lines mean. AutoSwitch is not
                // cleared here.
                if (c == '!')
                {
                    isInvest = false;
                    isCash = false;

                    categoryList = false;
                    accountHeader = false;
                    securityList = false;
                    classList = false;
                    isRowItem = true;
                    templateList = false;
                }

                // Every "!Type:" header, including "!Type:Tag", turns AutoSwitch off before the
                // switch below runs.
                if (line.StartsWith("!Type:"))
                    AutoSwitch = false;

                // These headers begin lists that hold no transactions; their flag makes every
                // following line be skipped until the next header resets it.
                switch (line)
                {
                    case "!Type:Tag": continue;
                    case "!Option:AutoSwitch": AutoSwitch = true; continue;
                    case "!Clear:AutoSwitch": AutoSwitch = false; continue;
                    case "!Type:Cat": categoryList = true; continue;
                    case "!Type:Security": securityList = true; continue;
                    case "!Type:Class": classList = true; continue;
                    case "!Type:Template": templateList = true; continue;
                }
                // While AutoSwitch is on, even "!Account" lines are skipped; only a "!Type:"
                // header or "!Clear:AutoSwitch" turns it off.
                if (AutoSwitch || categoryList || securityList || classList || templateList)
                    continue;


                // An account block starts a fresh MoneyAccount and restarts the ordering counter;
                // the account is added to the list only when its block ends.
                if (line == "!Account")
                {
                    accountHeader = true;
                    ma = new MoneyAccount();
                    sdo = max_html_rows;
                    prev_dorder = "";

                }
                else if (accountHeader)
                {
                    switch (c)
                    {
                        // "^" ends the account block and skips the line. A header line also ends
                        // it, but falls through so that a following "!Type:" header is still
                        // handled below.
                        case '^': Accounts.Add(ma); accountHeader = false; continue;
                        case '!': Accounts.Add(ma); accountHeader = false; break;
                        // The name becomes the label, and a name with exactly four digits marks
                        // the account as a card; a later T field can still override this.
                        case 'N':
                            ma.label = l;
                            if (ma.label.Count(Char.IsDigit) == 4)
                            {
                                ma.accountType = "cc";
                                ma.subType = "occ";
                            }
                            break;
                        case '$':
                        case 'B':
                            {
                                // Start balance values that WrapperNumber cannot parse are
                                // ignored, leaving the balance unchanged.
                                WrapperNumber wn = new WrapperNumber(l);
                                if (!wn.isNumber)
                                    break;
                                ma.setStartBalance(wn.number);
                            }
                            break;
                        case 'T':
                            switch (l)
                            {
                                case "Bank":
                                    ma.accountType = "ca";
                                    ma.subType = "ch";
                                    break;
                                case "Cash":
                                    ma.accountType = "ca";
                                    ma.subType = "ch";
                                    break;
                                case "CCard":
                                    ma.accountType = "cc";
                                    ma.subType = "occ";
                                    break;

                                case "401(k)":
                                case "Mutual":
                                case "Port":
                                case "Invst":
                                    ma.accountType = "inv";
                                    ma.subType = "inv";
                                    break;
                                case "Oth A":
                                    ma.accountType = "pr";
                                    ma.subType = "hs";
                                    break;
                                case "Oth L":
                                    ma.accountType = "lo";
                                    ma.subType = "lo";
                                    break;
                                default:
                                    if (ma.label.Count(Char.IsDigit) == 4)
                                    {
                                        ma.accountType = "cc";
                                        ma.subType = "occ";
                                    }
                                    else
                                    {
                                        ma.accountType = "ca";
                                        ma.subType = "ch";
                                    }
                                    break;
                            }
                            break;
                    }
                }

                // Matches both "!Type:Bank" and any other line whose value starts with "Type:". It
                // starts the transaction section of an account, creating one first if none exists
                // or the current one has no label.
                if (l.StartsWith("Type:"))
                {
                    isRowItem = true;
                    bool AddHeaderForNewAccount = false;
                    if (ma == null || ma.label == "")
                    {
                        ma = new MoneyAccount();
                        Accounts.Add(ma);
                        AddHeaderForNewAccount = true;
                        sdo = max_html_rows;
                        prev_dorder = "";
                    }
                    // A heading is written only for an account that has no transactions yet, so a
                    // second "!Type:" block for the same account adds no new heading.
                    if (ma.transactions.objlist.Count == 0)
                        AddHeaderForNewAccount = true;

                    // Each mapped type sets either isCash or isInvest; the investment flag changes
                    // how a "$" field is read further down. Unknown types default to checking.
                    string typeWebName = l.Replace("Type:", "");
                    switch (typeWebName)
                    {
                        case "Bank":
                            ma.accountType = "ca";
                            ma.subType = "ch";
                            isCash = true;
                            break;
                        case "Cash":
                            ma.accountType = "ca";
                            ma.subType = "ch";
                            isCash = true;
                            break;
                        case "CCard":
                            ma.accountType = "cc";
                            ma.subType = "occ";
                            isCash = true;
                            break;

                        case "401(k)":
                        case "Mutual":
                        case "Port":
                        case "Invst":
                            ma.accountType = "inv";
                            ma.subType = "inv";
                            isInvest = true;
                            break;
                        case "Oth A":
                            ma.accountType = "pr";
                            ma.subType = "hs";
                            isInvest = true;
                            break;
                        case "Oth L":
                            ma.accountType = "lo";
                            ma.subType = "lo";
                            isInvest = true;
                            break;
                        default:
                            ma.accountType = "ca";
                            ma.subType = "ch";
                            isCash = true;
                            break;

                    }
                    if (AddHeaderForNewAccount && (isInvest || isCash))
                    {
                        if (html != "")
                            html += "</table>";
                        // Closes the previous account's table before opening a new one. Only
                        // headings and table tags are written here, so the returned HTML has no
                        // transaction rows.
                        html += "<h2>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(typeWebName) + " - " + Talremex.DataExtraction.Web.FFHTML.XMLEscape(ma.label) + " -   <span>Start Balance: " + ma.balanceStart.ToString("0.00") + "</span></h2>" + "<table nosplit=\"true\">";

                    }

                    continue;
                }

                // Field lines are read only inside a transaction section; lines in other sections
                // that reach this point are ignored.
                if (isCash || isInvest)
                {
                    // A transaction is created on its first field line after a record ends, and
                    // the split state is reset with it.
                    if (mt == null)
                    {
                        mt = new MoneyTransaction();
                        subtrans = null;
                        subtrans_id = "";
                    }
                    switch (c)
                    {
                        case '!':
                        case '^':
                            // A record without a date is dropped instead of added to the account.
                            if (mt.transactionDate != "")
                                ma.addTransaction(mt);
                            mt = null;
                            isRowItem = true;
                            break;
                        case 'D':

                            WrapperDate wDate = WrapperDate.QIFtoWrapperDate(l);


                            // A date that cannot be parsed at all stops the whole import with an
                            // exception.
                            if (wDate == null)
                                throw new Exception("Error reading date '" + l + "'. Please report the issue.");

                            DateTime saveDate = wDate.date;
                            // Dates before 1950 are logged only once per parse but are still
                            // imported.
                            if (saveDate.Year < 1950)
                            { if (!wrongdatefound) { wrongdatefound = true; GUICommandHandler.getInstance().clickLog("Error reading date2  '" + l+"' at qif file."); } }

                            // A date with a known format fixes definedDateFormat the first time,
                            // and its sortable form becomes the transaction, booking and ordering
                            // date.
                            if (wDate.formatDefined)
                            {
                                if (definedDateFormat.Length == 0)
                                    definedDateFormat = wDate.format;
                                mt.transactionDate = WrapperDate.toStringSortableDate(wDate.date);
                                mt.bookingDate = mt.transactionDate;
                                mt.dorder = mt.transactionDate;
                            }
                            else if (definedDateFormat.Length == 0)
                            {
                                saveDateFormat = true;
                                mt.transactionDate = l;
                                mt.bookingDate = l;
                                mt.dorder = l;
                            }
                            else
                            {

                                // With a known file format, an ambiguous date is read using that
                                // format instead.
                                wDate.format = definedDateFormat;
                                mt.transactionDate = WrapperDate.toStringSortableDate(wDate.date);
                                mt.bookingDate = mt.transactionDate;
                                mt.dorder = mt.transactionDate;
                            }

                            // Once raw dates were stored and a format other than "mmddyy" is
                            // found, parsing restarts from the first line with that format so that
                            // the earlier dates are converted too. Progress is not passed to the
                            // restart. With "mmddyy", earlier raw dates stay as text.
                            if (saveDateFormat && definedDateFormat.Length > 0 && definedDateFormat != "mmddyy")
                            {
                                return QIF2HTML_MultiAccount(fi, out importObject, definedDateFormat, null, encoding);
                            }

                            // Ordering numbers restart at max_html_rows for each new date.
                            // Example: with a limit of 50, three transactions on one date get
                            // "50", "51" and "52", and the next date starts again at "50".
                            if (mt.dorder != prev_dorder)
                            {
                                sdo = max_html_rows;
                                prev_dorder = mt.dorder;
                            }
                            mt.sdo = "" + sdo;
                            sdo++;
                            break;
                        case 'T':
                            WrapperNumber wnTa = new WrapperNumber(l);
                            if (!wnTa.isNumber)
                                break;
                            // The amount sign decides the type: negative gives "e", zero or
                            // positive gives "i". Non-numeric text leaves the amount unchanged.
                            mt.ammount = wnTa.number;

                            mt.accas = (mt.ammount < 0 ? "e" : "i");

                            break;
                        case 'N':
                            //ckeck number
                            if (l != "")
                                mt.comments += " " + l;


                            break;
                        case 'P':

                            // The payee is placed before any existing description, separated by a
                            // space only when the description is not empty.
                            if (l != "")
                                mt.description = l + (mt.description.Length > 0 ? " " : "") + mt.description;
                            break;
                        case 'M':

                            if (l != "")
                                mt.user_comments = l + (mt.user_comments.Length > 0 ? " " : "") + mt.user_comments;

                            break;
                        case 'L':
                            // The category sets categories, overwriting any earlier value, and is
                            // also appended to the user comments.
                            if (l != "")
                            {
                                mt.user_comments += " " + l;
                                mt.categories = l;
                            }
                            break;
                        case '$':
                        case '%':
                        case 'E':
                        case 'S':
                            {
                                // In investment accounts "$" is the transaction amount, not a
                                // split amount, and is handled like the "T" field.
                                if (c == '$' && isInvest)
                                {
                                    WrapperNumber wnT = new WrapperNumber(l);
                                    if (!wnT.isNumber)
                                        break;
                                    mt.ammount = wnT.number;

                                    mt.accas = (mt.ammount < 0 ? "e" : "i");
                                    break;
                                }
                                // subtrans_id holds the codes already seen for the current split;
                                // seeing a code again starts a new split. Example: S, $, S creates
                                // a second split at the second S.
                                if (subtrans_id.Contains(c))
                                {
                                    subtrans = null;
                                    subtrans_id = "";
                                }
                                subtrans_id += c;
                                if (subtrans == null)
                                {
                                    subtrans = new MoneyTransaction();
                                    mt.addSubTrans(subtrans);
                                }
                                switch (c)
                                {
                                    case 'S':
                                        subtrans.description = l;
                                        break;
                                    case 'E':
                                        // An empty split memo leaves the description set by the
                                        // split category.
                                        if (l != "")
                                            subtrans.description = l;
                                        break;
                                    case '$':
                                        WrapperNumber wnSt = new WrapperNumber(l);
                                        if (!wnSt.isNumber)
                                            break;
                                        subtrans.ammount = wnSt.number;
                                        // A split takes its parent's type when that is set; only
                                        // if the parent has none does the split's own sign decide.
                                        subtrans.accas = mt.accas != "" ? mt.accas : (subtrans.ammount < 0 ? "e" : "i");
                                        break;
                                    case '%':
                                        WrapperNumber wnSt2 = new WrapperNumber(l);
                                        if (!wnSt2.isNumber)
                                            break;
                                        // A percentage split is taken from the parent amount read
                                        // so far. Example: 25 with a parent amount of -200 gives
                                        // -50; before the "T" field is read, the result is 0.
                                        subtrans.ammount = wnSt2.number * mt.ammount / 100.0;
                                        subtrans.accas = mt.accas != "" ? mt.accas : (subtrans.ammount < 0 ? "e" : "i");
                                        break;
                                }
                                break;
                            }
                        default:

                            break;
                    }

                }
            }

            if (html != "") html = html + "</table>";
            // Accounts from "!Account" blocks and ones created by type headers are returned in the
            // order they were added, with the date format found, or the one passed in.
            importObject = new ImportObject();
            importObject.dateFormat = definedDateFormat;
            importObject.Accounts = Accounts;

            

            return html;
        }

        #endregion qif

    }


}
