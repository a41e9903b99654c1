/*
 * Turns a file chosen for import into an HTML preview string and an ImportObject holding either
 * raw rows (cells keyed by column index) or parsed accounts and transactions. getHtml picks a
 * converter by extension: delimited text goes through CsvParser, OpenDocument through ODSParser,
 * and OFX/QFX through a tag-scanning reader. Excel files go through a chain of readers (NPOI
 * binary, NPOI Open XML, the file as HTML, then OleDb drivers) that stops at the first one
 * producing output. Static helpers build file-dialog filter strings and test extensions against
 * the importable and openable lists. WrapperDate.resetOptimizations runs at the start of every
 * getHtml call, before any converter.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using System.IO;
using Talremex.GUI;
using System.Data;
using System.Text;
using System.Linq;
using System.Data.OleDb;
using Microsoft.Win32;
using Talremex.DataExtraction.Web;
using Talremex.MoneyManager;
using Talremex.Database;
using Talremex.Tools;
using OFXSharp;
using HtmlAgilityPack;
using Talremex.Tools.PDF;
using Talremex.Tools.ODSParser;
using Talremex.DataExtraction.Wrapper;

namespace Talremex.DataExtraction
{
    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public partial class Import
    {
        /// <summary>
        /// Used in two places: as the initial capacity of the row list in XLS2HTML, and as the
        /// starting value of the per-date sort counter (sdo) in the relaxed OFX reader, so those
        /// counters read 1000, 1001, and so on.
        /// </summary>
        public const int max_html_rows = 1000;

        /// <summary>
        /// Entries are lowercase and dot-prefixed; isExtImportable lowercases its argument before
        /// matching against this list, so new entries must stay lowercase to be found.
        /// </summary>
        public static string[] importableExtensions = { ".xls", ".xlsx", ".xlsm", ".txt", ".csv", ".tsv", ".qif", ".qfx", ".ofx", ".gseq", ".ods", ".htm", ".html", ".pdf" };
        /// <summary>
        /// Can be turned into a dialog filter by getExtensionsString; every entry here has a
        /// description in the dictionary below.
        /// </summary>
        public static string[] reportExportExtensions = { ".glt", ".pdf", ".htm", ".csv", ".xlsx" };
        /// <summary>
        /// Keys must match the extension exactly as passed to getExtensionsString, dot and case
        /// included; an extension missing here is shown by its uppercased name instead.
        /// </summary>
        public static Dictionary<string, string> extensionsDescriptionsDictionary = new Dictionary<string, string>()
        {
                {".xls","Excel"},
                {".xlsx","Excel"},
                {".xlsm","Excel"},
                {".txt","Text File"},
                {".csv","Comma Separated Values"},
                {".tsv","Tab-separated values"},
                {".qif","QIF File"},
                {".qfx","QFX File"},
                {".ofx","OFX File"},
                {".gseq","Renvavik Financial Web Sequence" },
                {".ods","Open Document Spreadsheet" },
                {".htm","HTML File" },
                {".html","HTML File" },
                {".glt","Renvavik Report" },
                {".pdf","PDF File" },
        };

        /// <summary>
        /// Builds a file-dialog filter of description|pattern pairs joined by '|'. For { ".xls",
        /// ".abc" } the result is "Excel|*.xls|ABC|*.abc". An empty array gives an empty string,
        /// and two extensions sharing a description still produce two separate pairs.
        /// </summary>
        public static string getExtensionsString(string[] extensions)
        {
            string returnValue = "";
            foreach (string ext in extensions)
            {
                string desc = "";
                if (extensionsDescriptionsDictionary.ContainsKey(ext))
                {
                    desc = extensionsDescriptionsDictionary[ext];
                }
                else
                {
                    // Fallback label: ".abc" becomes "ABC".
                    desc = ext.ToUpper().Replace(".", "");
                }
                // The separator goes only between pairs, so the result has no leading or trailing
                // '|'.
                if (returnValue.Length > 0)
                {
                    returnValue += "|";                    
                }
                returnValue += desc + "|*" + ext;
            }
            return returnValue;
        }


        #region file2html
        /// <summary>
        /// Extensions that are opened as documents rather than imported; only isExtOpenable reads
        /// this list.
        /// </summary>
        public static string[] openableExtensions = { ".glt" };

        /// <summary>
        /// True when the extension is in either list; the argument's case does not matter, so
        /// ".XLSX" and ".xlsx" both pass.
        /// </summary>
        public static bool isExtImportableOrOpenable(string ext)
        {
            if (isExtImportable(ext) || isExtOpenable(ext))
            {
                return true;
            }
            return false;
        }
        public static bool isExtImportable(string ext)
        {
            string ext2 = ext.ToLower();
            // Array.Find on a string array returns null when nothing matches, which serves as the
            // not-found signal here.
            if (Array.Find(importableExtensions,e=>e==ext2)!=null)
            {
                return true;
            }
            return false;
        }
        public static bool isExtOpenable(string ext)
        {
            string ext2 = ext.ToLower();
            if (Array.Find(openableExtensions, e => e == ext2) != null)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Chooses a converter by the lowercased extension and returns its preview (HTML, or plain
        /// text for PDF), handing parsed rows or accounts back through importObject. Extensions
        /// that are not previewed end in exceptions whose message names the case, so callers tell
        /// them apart by message.
        /// </summary>
        public static string getHtml(string file_name, out ImportObject importObject,string lng="", IProgress<double> progress = null, Encoding encoding = null)
        {
            string returnValue = "";
            // Created before the switch so CSV2HTML and ODS2HTML have an object to fill in place;
            // the XLS, QIF and OFX converters replace it through their own out parameter.
            importObject = new ImportObject();
            WrapperDate.resetOptimizations();
            FileInfo fi = new FileInfo(file_name);
            switch (fi.Extension.ToLower())
            {
                case ".xls":
                case ".xlsx":
                case ".xlsm":
                    // Spreadsheet extensions are read as workbooks first. If XLS2HTML throws, the
                    // same file is read as delimited text. If that also throws or returns an empty
                    // string, the first exception is rethrown, so the caller sees the workbook
                    // error rather than the CSV one.
                    try
                    {
                        returnValue = XLS2HTML(fi, out importObject,lng, progress, encoding);
                    }catch(Exception ex)
                    {
                        try
                        {
                            // XLS2HTML assigns its out parameter only at its end, so after a throw
                            // importObject is still the object from above and CSV2HTML fills its
                            // raw rows.
                            returnValue = CSV2HTML(fi, progress, encoding, importObject);
                            if (returnValue == "")
                            {
                                throw ex;
                            }
                        }
                        catch
                        {
                            throw ex;
                        }
                        
                    }
                    break;
                    
                // .dat is read as text here although it is not in importableExtensions, so
                // isExtImportable returns false for it.
                case ".dat":
                case ".tsv":
                case ".txt":
                case ".csv":
                    returnValue = CSV2HTML(fi,progress,encoding, importObject);
                    break;
                // .qdf is recognised only to throw "qdf", which separates it from the generic
                // unsupported-extension error.
                case ".qdf":
                    throw new Exception("qdf");
                    
                case ".qif":
                    returnValue = QIF2HTML_MultiAccount(fi, out importObject, "", progress, encoding);
                    break;
                case ".qfx":
                case ".ofx":
                    returnValue = OFX2HTML_MultiAccount_Relaxed(fi, out importObject,progress, encoding);
                    break;
                case ".ods":
                    returnValue = ODS2HTML(fi,progress, importObject);
                    break;
                case ".pdf":
                    returnValue = PDF2HTML(fi, progress, encoding);
                    break;
                // A .gseq file is stored by importSequence and then reported through an
                // "importseq" exception instead of a preview, so the caller must catch that
                // message to learn the sequence was handled.
                case ".gseq":
                    importSequence(fi);
                    throw new Exception("importseq");
                // Every other extension lands here, including .htm and .html from
                // importableExtensions; the message carries the extension in its original case.
                default:
                    throw new Exception("extnotsupported "+fi.Extension);
            }
            return returnValue;
        }

        /// <summary>
        /// Reads a JSON sequence file that must hold a "sequence" key, otherwise "is_json" is
        /// thrown, and a "docid" key. The pair is recorded through db.Hit on "sequences", after
        /// which "sequence" is removed and the remaining fields are upserted into "moneywebsites".
        /// The Hit call must come before the removal, because data["sequence"] would throw
        /// afterwards. Any exception is swallowed by the catch, including a missing docid or an
        /// unreadable file, and the method still returns true.
        /// </summary>
        public static bool importSequence(FileInfo fi)
        {
            try
            {
                CBJSONSerializer serializer = new CBJSONSerializer();
                Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(fi.FullName));
                if (!data.ContainsKey("sequence"))
                {
                    throw new Exception("is_json");
                }
                // The command set is looked up through UsersData using the sii.encemail value held
                // by the GUICommandHandler instance.
                DataBaseCommands dbC = UsersData.getDBCommands(GUICommandHandler.getInstance().sii.encemail);
                Dictionary<string, object> whereStatement = new Dictionary<string, object>();
                whereStatement.Add("docid", data["docid"]);
                whereStatement.Add("sequence", data["sequence"]);
                dbC.db.Hit("sequences", whereStatement);
                data.Remove("sequence");
                dbC.db.UpdateOrInsert("moneywebsites", ref data);
            }
            catch (Exception ex)
            {
                string json = "";
                try
                {
                    json = CBJSONSerializer.instance.Serialize(CBJSONSerializer.instance.Deserialize<Object>(File.ReadAllText(fi.FullName)));
                }
                catch (Exception ex2) { }
                string user = "";
                string data = Crypto.EncryptStringAES(json, "ENCRYPTION_KEY_PLACEHOLDER");

            }


            return true;
        }



        public static string Split_OneColumn2HTML(ImportObject importObject, IProgress<double> progress = null, Encoding encoding = null)
        {
            string returnValue = "";
            foreach (Dictionary<string, string> row in importObject.rawRows)
            {
                if (row.ContainsKey("0"))
                {
                    string cell = row["0"];
                    List<string> details = new List<string>();

                    string rest = cell;
                    WrapperDate wdate = null;
                    // Each pass takes the first date found in rest, adds any text before it and
                    // the date's original text to details, and continues after the date. If
                    // extractDate recognises the date in "Pay 01/02/2020 shop", the pieces are
                    // "Pay ", "01/02/2020", then " shop" when no further date is found. A date at
                    // the very start adds no empty prefix because of the index > 0 test.
                    do {
                        wdate = WrapperDate.extractDate(rest);
                        if (wdate != null && wdate.isDate) {
                            string date = wdate.getOriginalString();
                            int index = rest.IndexOf(date);
                            if (index > 0)
                            {
                                details.Add(rest.Substring(0, index));
                            }
                            details.Add(date);
                            rest = rest.Substring(index + date.Length);
                        }
                        else
                        {
                            details.Add(rest);
                        }
                    } while (rest != null && rest.Length > 0 && wdate!=null && wdate.isDate);
                }
            }
            return returnValue;
        }


        /// <summary>
        /// Renders the rows of a delimited text file as a single HTML table with escaped,
        /// top-aligned cells. When importObject is given, it also receives the same rows as raw
        /// rows keyed by column index.
        /// </summary>
        public static string CSV2HTML(FileInfo fi, IProgress<double> progress = null, Encoding encoding = null, ImportObject importObject = null)
        {
            int columnNumber = 0;
            List<List<string>> rows = CsvParser.getCSVLinesBestGuess(fi.FullName, out columnNumber, encoding);
            // Rejects an empty file, and also a file whose last row has at most one cell, with
            // "excelerror"; a single-column file therefore fails however many rows it has. Only
            // the last row is checked.
            if (rows.Count == 0 || rows[rows.Count - 1].Count <= 1)
            {
                throw new Exception("excelerror");
            }
            if (importObject != null) importObject.rawRows = toRawRows(rows);
            // The StringBuilder is pre-sized at 2048 characters per row; this is only a capacity
            // estimate and does not limit the output.
            StringWriter sh_html = new StringWriter(new System.Text.StringBuilder(rows.Count * 256 * 8));
            sh_html.WriteLine("<table>");
            foreach (List<string> row in rows)
            {
                sh_html.WriteLine("<tr>");
                foreach (string cell in row)
                {
                    sh_html.WriteLine("<td style=\"vertical-align:top;\">" + FFHTML.XMLEscape(cell) + "</td>");
                }
                sh_html.WriteLine("</tr>");
            }
            sh_html.WriteLine("</table>");
            return sh_html.ToString();
        }


        /// <summary>
        /// The rows of a text or spreadsheet file as findFinancialData takes them: cells keyed by column index.
        /// </summary>
        private static List<Dictionary<string, string>> toRawRows(List<List<string>> rows)
        {
            // Each cell's key is its zero-based position as a string, so ["12.03", "Rent", "-500"]
            // becomes {"0":"12.03","1":"Rent","2":"-500"}. Each row keeps its own length, so
            // ragged input produces dictionaries of different sizes.
            return rows.Select(row => row.Select((cell, i) => new { cell, i }).ToDictionary(c => c.i.ToString(), c => c.cell)).ToList();
        }

        /// <summary>
        /// The rows of every table of an HTML file (td and th cells), as findFinancialData takes them.
        /// </summary>
        public static List<Dictionary<string, string>> HTML2RawRows(FileInfo fi, Encoding encoding = null)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(FFFiles.ReadAllText(fi.FullName, encoding));
            // Rows of every table are merged into one list in document order, and rows of nested
            // tables are included because Descendants searches the whole tree. A row's cells are
            // only its direct td/th children, with entities decoded and whitespace trimmed.
            return toRawRows(doc.DocumentNode.Descendants("tr").Select(tr => tr.ChildNodes.Where(c => c.Name == "td" || c.Name == "th").Select(c => HtmlEntity.DeEntitize(c.InnerText).Trim()).ToList()).ToList());
        }

        /// <summary>
        /// Produces the same table markup as CSV2HTML for an OpenDocument spreadsheet read by
        /// ODSParser.getLines, but without the empty-file check, so a sheet with no rows yields an
        /// empty table rather than an exception.
        /// </summary>
        public static string ODS2HTML(FileInfo fi, IProgress<double> progress = null, ImportObject importObject = null)
        {
            int columnNumber = 0;
            List<List<string>> rows = ODSParser.getLines(fi.FullName);
            if (importObject != null) importObject.rawRows = toRawRows(rows);
            StringWriter sh_html = new StringWriter(new System.Text.StringBuilder(rows.Count * 256 * 8));
            sh_html.WriteLine("<table>");
            foreach (List<string> row in rows)
            {
                sh_html.WriteLine("<tr>");
                foreach (string cell in row)
                {
                    sh_html.WriteLine("<td style=\"vertical-align:top;\">" + FFHTML.XMLEscape(cell) + "</td>");
                }
                sh_html.WriteLine("</tr>");
            }
            sh_html.WriteLine("</table>");
            return sh_html.ToString();
        }





        //https://stackoverflow.com/questions/4796800/npoi-extract-data-from-excel-file
        //https://stackoverflow.com/questions/5500103/asp-net-export-datatable-to-excel
        public static string XLS2HTML(FileInfo fi, out ImportObject importObject, string lng="", IProgress<double> progress = null, Encoding encoding = null)
        {
            // Tries four readers in turn: NPOI's HSSF for binary .xls, NPOI's XSSF for Open XML
            // workbooks, the raw file as HTML, and OleDb drivers. Each NPOI sheet becomes a
            // WrapperFinancialTable under wtable, and every row dictionary goes into All_Rows,
            // which ends up as importObject.rawRows. The "excelerror" exception is reached only
            // after HSSF has thrown and every later reader has left the result empty.
            string path_in = fi.FullName;
            string returnValue = "";

            //Creating a HTML file 
            StringWriter sh_html = new StringWriter();
            WrapperFinancialTable wtable = new WrapperFinancialTable();
            // Shared across all sheets and readers. In the OleDb path it is switched off after a
            // sheet's second row unless getOtherPFSFilesType reports MultiAccount, and it then
            // stays off for later sheets. The NPOI paths pass it unchanged to genarateTableHTML.
            bool GenerateWrapperRows = true;
            WrapperTableRow wrow = null;
            
            CultureInfo ci;
            
                // An empty lng, the default, gives the invariant culture. If the constructor
                // throws for an unrecognised name, it does so before any reader is tried, and
                // getHtml's CSV fallback takes over.
                ci = new CultureInfo(lng);

            

            // NPOI's DataFormatter renders each cell as Excel displays it, with number and date
            // formats applied in this culture, so the row text depends on lng.
            DataFormatter formatter = new DataFormatter(ci);

            // Collects rows from every sheet and from every reader that got as far as adding rows
            // before failing. It is pre-sized to max_html_rows but not limited by it.
            List<Dictionary<string, string>> All_Rows = new List<Dictionary<string, string>>(max_html_rows);
            WrapperFinancialTable wtable2 = new WrapperFinancialTable();
            wtable2.rows = new List<WrapperTableRow>();
            try
            {
                //Get the stream from excel file 
                using (var stream = new FileStream(path_in, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    HSSFWorkbook hssfworkbook = new HSSFWorkbook(stream);

                    for (int book_sheet_id = 0; book_sheet_id < hssfworkbook.Count; book_sheet_id++)
                    {
                        HSSFSheet hssfsheet = (HSSFSheet)hssfworkbook.GetSheetAt(book_sheet_id);
                        wtable2 = new WrapperFinancialTable();
                        wtable2.rows = new List<WrapperTableRow>();
                        List<Dictionary<string, string>> sheetRows = new List<Dictionary<string, string>>();
                        // The sheet name is stored as the table's accExtId.
                        wtable2.accExtId = hssfsheet.SheetName;
                        int max_col = 0;
                        wtable2.columns = new List<WrapperTableColumn>();
                        // The column list starts with one entry and gains one each time a cell
                        // lies further right than any seen so far. With cells only in columns 0
                        // and 3, it ends with two entries while max_col is 3.
                        wtable2.columns.Add(new WrapperTableColumn());
                        // row_id_cursor walks sheet row indices including gaps, while
                        // row_id_correct counts rows that exist; the loop ends once
                        // PhysicalNumberOfRows existing rows have been read. With rows at indices
                        // 0, 1 and 5, the cursor visits 0 through 5, and empty dictionaries are
                        // still added for 2, 3 and 4, so positions stay aligned with the sheet. A
                        // sheet without rows still runs once and adds one empty dictionary.
                        int row_id_cursor = 0;
                        int row_id_correct = 0;
                        do {                            
                            Dictionary<string, string> rowDict = new Dictionary<string, string>();
                            All_Rows.Add(rowDict);
                            sheetRows.Add(rowDict);
                            HSSFRow hssfrow = (HSSFRow)hssfsheet.GetRow(row_id_cursor++);
                            if (hssfrow != null && hssfrow.Cells != null)
                            {
                                // Progress is reported on every tenth row index as a percentage of
                                // the whole workbook. For the second sheet (index 1) of 2, at
                                // cursor 20 of 40 rows, the value is 100 × (1 + 21/40) / 2 =
                                // 76.25.
                                if (progress != null && row_id_cursor % 10 == 0)
                                {
                                    progress.Report(100 * (book_sheet_id + (row_id_cursor + 1.0) / hssfsheet.PhysicalNumberOfRows) / hssfworkbook.Count);
                                }

                                for (int j = 0; j < hssfrow.Cells.Count; j++)
                                {
                                    // A cell that fails anywhere in this block is dropped without
                                    // stopping the rest of the row.
                                    try
                                    {
                                        //Storing the formatted text in a String variable
                                        string cellvalue = "";
                                        // When a column's default style is hidden, the cell is
                                        // skipped and its key is absent from rowDict.
                                        HSSFCellStyle style = (HSSFCellStyle)hssfsheet.GetColumnStyle(j);
                                        if (style != null && style.IsHidden)
                                        {

                                            continue;
                                        }
                                        HSSFCell hssfcell = (HSSFCell)hssfrow.Cells[j];
                                        
                                        if (hssfcell != null)
                                        {
                                            cellvalue = formatter.FormatCellValue(hssfcell);
                                        }
                                        int colIndex = hssfcell.ColumnIndex;
                                        // Keys are the cell's real column index, so a row with
                                        // cells only in columns A and D has the keys "0" and "3".
                                        rowDict[colIndex.ToString()] = cellvalue;
                                        if (colIndex > max_col)
                                        {
                                            max_col= colIndex;
                                            wtable2.columns.Add(new WrapperTableColumn());

                                        }
                                    }
                                    catch {
                                    }
                                }
                                
                                // Counted only for rows that exist; this count, not the cursor,
                                // ends the loop.
                                row_id_correct++;
                            }
                        } while (row_id_correct < hssfsheet.PhysicalNumberOfRows);
                        // A sheet with at least one existing row is rendered into sh_html by
                        // genarateTableHTML, which also receives its right-to-left flag and the
                        // rows, and its table is attached to wtable.
                        if (row_id_correct > 0)
                        {
                            genarateTableHTML(hssfsheet.SheetName,hssfsheet.IsRightToLeft, GenerateWrapperRows,max_col,sheetRows,sh_html,wtable2);
                            wtable.subTables.Add(wtable2);
                        }
                    }

                    // All sheets write to one writer, so the result holds every sheet in workbook
                    // order.
                    returnValue = sh_html.ToString();
                }

            }
            catch (Exception hssf_x)
            {
                // Reached when HSSF cannot read the file, for instance an Open XML workbook; the
                // same per-sheet loop then runs with the XSSF types.
                try
                {
                    int max_col = 0;
                    //Get the stream from excel file 
                    using (var stream = new FileStream(path_in, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        XSSFWorkbook hssfworkbook = new XSSFWorkbook(stream);

                        for (int book_sheet_id = 0; book_sheet_id < hssfworkbook.Count; book_sheet_id++)
                        {
                            XSSFSheet hssfsheet = (XSSFSheet)hssfworkbook.GetSheetAt(book_sheet_id);
                            wtable2 = new WrapperFinancialTable();
                            wtable2.rows = new List<WrapperTableRow>();
                            List<Dictionary<string, string>> sheetRows = new List<Dictionary<string, string>>();
                            // Reset here for each sheet because in this branch max_col is declared
                            // outside the sheet loop.
                            max_col = 0;
                            wtable2.accExtId = hssfsheet.SheetName;
                            wtable2.columns = new List<WrapperTableColumn>();
                            wtable2.columns.Add(new WrapperTableColumn());
                            int row_id_cursor = 0;
                            int row_id_correct = 0;
                            do {
                                Dictionary<string, string> rowDict = new Dictionary<string, string>();
                                All_Rows.Add(rowDict);
                                sheetRows.Add(rowDict);
                                XSSFRow hssfrow = (XSSFRow)hssfsheet.GetRow(row_id_cursor++);
                                if (hssfrow != null && hssfrow.Cells != null)
                                {
                                    if (progress != null && row_id_cursor % 10 == 0)
                                    {
                                        progress.Report(100 * (book_sheet_id + (row_id_cursor + 1.0) / hssfsheet.PhysicalNumberOfRows) / hssfworkbook.Count);
                                    }

                                    for (int j = 0; j < hssfrow.Cells.Count; j++)
                                    {
                                        try
                                        {
                                            //Storing the formatted text in a String variable
                                            string cellvalue = "";
                                            XSSFCellStyle style = (XSSFCellStyle)hssfsheet.GetColumnStyle(j);
                                            if (style != null && style.IsHidden)
                                            {

                                                continue;
                                            }
                                            XSSFCell hssfcell = (XSSFCell)hssfrow.Cells[j];

                                            if (hssfcell != null)
                                            {
                                                cellvalue = formatter.FormatCellValue(hssfcell);
                                            }
                                            int colIndex = hssfcell.ColumnIndex;
                                            rowDict[colIndex.ToString()] = cellvalue;
                                            if (colIndex > max_col)
                                            {
                                                max_col = colIndex;
                                                wtable2.columns.Add(new WrapperTableColumn());
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    row_id_correct++;
                                }
                            } while (row_id_correct < hssfsheet.PhysicalNumberOfRows);
                            if (row_id_correct > 0)
                            {
                                genarateTableHTML(hssfsheet.SheetName, hssfsheet.IsRightToLeft, GenerateWrapperRows, max_col, sheetRows, sh_html, wtable2);
                                wtable.subTables.Add(wtable2);
                            }
                        }

                        returnValue = sh_html.ToString();
                    }
                }
                catch (Exception npoiex)
                {
                    try {
                        // Both NPOI readers have failed, so the raw text is searched for HTML
                        // markers in lower or upper case; a file holding an HTML table under an
                        // Excel extension is previewed as that HTML.
                        string xhtml = FFFiles.ReadAllText(path_in, null);
                        if (xhtml.Contains("html") || xhtml.Contains("HTML") || xhtml.Contains("<table") || xhtml.Contains("<body") || xhtml.Contains("<TABLE") || xhtml.Contains("<BODY"))
                        {
                            //HTML TABLE
                            Encoding fileEnc = encoding;
                            // With no encoding from the caller, the declared charset is read from
                            // the text: scanning starts one character after "charset" and stops at
                            // '>', then quotes, '=' and spaces are removed. For charset="utf-8">
                            // the scan collects "utf-8" with its quotes and ends with utf-8. Names
                            // of 50 or more characters are skipped, and a name GetEncoding rejects
                            // is caught and leaves no guess.
                            if (fileEnc == null)
                            {
                                try
                                {
                                    string charSearch = "charset";
                                    // Only an all-lowercase or all-uppercase spelling is found,
                                    // and a match at position 0 is ignored by the i > 0 test.
                                    int i = xhtml.IndexOf(charSearch);
                                    if (i < 0)
                                    {
                                        charSearch = "CHARSET";
                                        i = xhtml.IndexOf(charSearch);
                                    }
                                    if (i > 0)
                                    {
                                        i += charSearch.Length;
                                        string enc_name = "";
                                        for (int j = i + 1; j < xhtml.Length; j++)
                                        {
                                            char c = xhtml[j];
                                            if (c == '>') { break; }
                                            enc_name += c;
                                        }
                                        enc_name = enc_name.Replace("\"", "").Replace("=", "").Replace(" ", "");
                                        if (enc_name != "" && enc_name.Length < 50)
                                        {
                                            fileEnc = Encoding.GetEncoding(enc_name);
                                        }

                                    }
                                }
                                catch
                                {
                                    //ignore - no more encoding guesses
                                }
                            }
                            // The file is read again only when an encoding was found; otherwise
                            // the text from the first read stands.
                            if (fileEnc != null)
                            {
                                xhtml = FFFiles.ReadAllText(path_in, fileEnc);
                            }

                            // The whole HTML file becomes the preview as it is, not a rebuilt
                            // table.
                            returnValue = xhtml;

                            HtmlDocument doc = new HtmlDocument();
                            doc.LoadHtml(returnValue);
                            // Only tables whose class is exactly "xlTable" contribute raw rows.
                            // Their td cells are numbered by position within the row, so a cell
                            // spanning several columns still takes a single key.
                            var tables = doc.DocumentNode.Descendants("table").Where(x => x.Attributes["class"]?.Value == "xlTable");
                            foreach (HtmlNode table in tables)
                            {
                                wtable2.accExtId = "";
                                int max_col = 0;
                                wtable2.columns = new List<WrapperTableColumn>();
                                wtable2.columns.Add(new WrapperTableColumn());
                                foreach (HtmlNode row in table.Descendants("tr"))
                                {
                                    Dictionary<string, string> rowDict = new Dictionary<string, string>();
                                    All_Rows.Add(rowDict);
                                    int col_num = -1;
                                    foreach (HtmlNode cell in row.Descendants("td"))
                                    {
                                        col_num++;
                                        rowDict[col_num.ToString()] = cell.InnerText;
                                        if (col_num > max_col)
                                        {
                                            max_col = col_num;
                                            wtable2.columns.Add(new WrapperTableColumn());
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Neither workbook reader worked and no HTML markers were found, so
                            // both NPOI messages are logged and the result stays empty for the
                            // OleDb attempt.
                            GUICommandHandler.getInstance().clickLog("excelerror - No Html Tag - npoi_ex1:  " + hssf_x.Message + "-------------> npoi_ex_office2007: " + npoiex.Message);
                        }
                    } catch (Exception excelhtmlerror)
                    {
                        GUICommandHandler.getInstance().clickLog("excelerror Html Tag Exception - npoi_ex1:  " + hssf_x.Message + "-------------> exhtml: " + npoiex.Message+ "------------> excelhtmlerror: "+excelhtmlerror.Message);
                    }
                }

                // Mono has no OleDb: its OleDbConnection throws, and the half-built object's finalizer ends the process
                if (returnValue == "" && Type.GetType("Mono.Runtime") == null)
                {

                    //http://www.connectionstrings.com/excel#p22

                    OleDbConnection objConn1 = null;

                    List<string> tableNames = new List<string>();

                    // Tried in list order, and the first string that opens is used: ACE 12.0
                    // variants first, then Jet 4.0, which reads only the older binary format, then
                    // ACE 14.0 and 15.0. HDR=NO makes the first row data rather than headers, and
                    // IMEX=1 asks the driver to read mixed-type columns as text.
                    List<string> Jet_ACE_Drivers = new List<string>();

                    Jet_ACE_Drivers.Add("Provider=Microsoft.ACE.OLEDB.12.0; Data Source=\"" + path_in + "\"; Extended Properties=\"Excel 12.0; HDR=NO;IMEX=1;\"; Driver={Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)};DBQ=path to xls/xlsx/xlsm/xlsb file ");
                    Jet_ACE_Drivers.Add("Provider=Microsoft.ACE.OLEDB.12.0; Data Source=\"" + path_in + "\"; Extended Properties=\"Excel 12.0; HDR=NO;IMEX=1;\"");
                    Jet_ACE_Drivers.Add("Provider=Microsoft.ACE.OLEDB.12.0; Data Source=\"" + path_in + "\"; Extended Properties=\"Excel 8.0; HDR=NO;\"");
                    Jet_ACE_Drivers.Add("Provider=Microsoft.ACE.OLEDB.12.0; Data Source=\"" + path_in + "\"; Extended Properties=\"Excel 8.0; HDR=YES;\"");
                    Jet_ACE_Drivers.Add("Provider=Microsoft.Jet.OLEDB.4.0; Data Source=\"" + path_in + "\"; Extended Properties=\"Excel 8.0; HDR=NO;IMEX=1\"");
                    Jet_ACE_Drivers.Add("Provider=Microsoft.Jet.OLEDB.4.0; Data Source=\"" + path_in + "\"; Extended Properties=\"Excel 8.0; HDR=NO;IMEX=1\"");
                    Jet_ACE_Drivers.Add("Provider=Microsoft.ACE.OLEDB.12.0; Data Source=\"" + path_in + "\"; Extended Properties=Excel 12.0;");
                    Jet_ACE_Drivers.Add("Provider=Microsoft.ACE.OLEDB.12.0; Data Source=\"" + path_in + "\"; Extended Properties=\"Excel 12.0; HDR=NO;\"");
                    Jet_ACE_Drivers.Add("Provider=Microsoft.ACE.OLEDB.12.0; Data Source=\"" + path_in + "\"; Extended Properties=Excel 12.0 Xml; IMEX=1");
                    Jet_ACE_Drivers.Add("Provider=Microsoft.ACE.OLEDB.14.0; Data Source=\"" + path_in + "\"; Extended Properties=Excel 14.0 Xml");
                    Jet_ACE_Drivers.Add("Provider=Microsoft.ACE.OLEDB.15.0; Data Source=\"" + path_in + "\"; Extended Properties=Excel 15.0 Xml");

                    bool connection_ok = false;

                    // Open failures are ignored. If no string opens, connection_ok stays false and
                    // the method goes on to the final empty check.
                    foreach (string jstr in Jet_ACE_Drivers)
                    {
                        try
                        {

                            objConn1 = new OleDbConnection(jstr);
                            objConn1.Open();
                            connection_ok = true;
                            break;
                        }
                        catch (Exception connex)
                        {

                        }
                    }

                    if (connection_ok)
                    {
                        try
                        {

                            // The user's locale name is read from the registry, and a WrapperDate
                            // is built from 31 December 2017 formatted in that culture; because
                            // day, month and year differ (31, 12, 2017), the format it derives
                            // reflects this locale's order. If the key or value is missing, the
                            // exception lands in the catch below and no OleDb output is kept.
                            CultureInfo Uci = CultureInfo.CurrentCulture;
        
                                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Control Panel\International", false))
                                {
                                    string strCulture = rk.GetValue("LocaleName").ToString();
                                    Uci = new CultureInfo(strCulture, false);
                                }
                            

                            WrapperDate wdate = new WrapperDate(Convert.ToString(new DateTime(2017, 12, 31), Uci));
                            // Any partial NPOI output is dropped here, and the writer is recreated
                            // at the first non-empty sheet; tables_num decides later whether its
                            // text is used.
                            sh_html = null;
                            int tables_num = 0;
                            //Get the data table containg the schema
                            DataTable dtSheet = objConn1.GetSchema("Tables");

                            //Looping the sheets to store all the sheets onto the List
                            for (int i = 0; i < dtSheet.Rows.Count; i++)
                            {
                                // Column 2 of the OleDb Tables schema is TABLE_NAME; for a
                                // workbook these are sheet names ending in '$' and named ranges.
                                string name = dtSheet.Rows[i][2].ToString();
                                tableNames.Add(name);
                            }

                            //Looping the sheets to store all of the sheets data into the HTML String format
                            int sheet_num = -1;
                            foreach (string sSheet in tableNames)
                            {
                                sheet_num++;
                                // A ']' in the name is doubled so the bracketed identifier stays
                                // valid.
                                OleDbDataAdapter objCmdSelect1 = new OleDbDataAdapter("SELECT * FROM [" + sSheet.Replace("]", "]]") + "]", objConn1);

                                OleDbCommandBuilder objCB = new OleDbCommandBuilder(objCmdSelect1);

                                dtSheet = new DataTable();
                                // solving bug  https://www.codeproject.com/Questions/471128/Illegal-Decimal-Use-Of-OLEDB-Excel-File
                                dtSheet.Locale = CultureInfo.InvariantCulture;
                                objCmdSelect1.Fill(dtSheet);
                                if (dtSheet != null && dtSheet.Rows.Count != 0)
                                {

                                    if (sh_html == null)
                                    {
                                        // The capacity estimate is one plus the first non-empty
                                        // sheet's row count times the number of tables, times 2048
                                        // characters.
                                        sh_html = new StringWriter(new System.Text.StringBuilder((1 + dtSheet.Rows.Count * tableNames.Count) * 256 * 8));
                                    }

                                    wtable2 = new WrapperFinancialTable();
                                    wtable2.rows = new List<WrapperTableRow>();
                                    wtable2.dateFormat = wdate;
                                    int rows_num = 0;
                                    // The heading uses the text before the first '$'. A table name
                                    // without '$' makes Substring throw, and the catch below then
                                    // ends the whole OleDb attempt with no output.
                                    string ExcelSheetName = sSheet.Substring(0, sSheet.IndexOf("$"));
                                    sh_html.WriteLine("<div style=\"direction:ltr;\">");
                                    sh_html.WriteLine("<h2>" + FFHTML.XMLEscape(ExcelSheetName) + "</h2>");
                                    wtable2.accExtId = ExcelSheetName;
                                    sh_html.WriteLine("<table nosplit=\"true\">");
                                    rows_num = 0;
                                    for (int j = 0; j < dtSheet.Rows.Count; j++)
                                    {
                                        if (progress != null && j % 10 == 0)
                                        {
                                            progress.Report(100 * (sheet_num + (j + 1.0) / dtSheet.Rows.Count) / tableNames.Count);
                                        }
                                        if (GenerateWrapperRows)
                                        {
                                            wrow = new WrapperTableRow();
                                            wtable2.rows.Add(wrow);
                                            // Once the sheet has two rows, getOtherPFSFilesType
                                            // decides whether to keep building wrapper rows. It
                                            // reports MultiAccount only for a table or sub-table
                                            // marked "multiacc", so for any other sheet row
                                            // building stops after two rows and stays off for all
                                            // later sheets.
                                            if (wtable2.rows.Count == 2)
                                            {
                                                GenerateWrapperRows = getOtherPFSFilesType(wtable2)!=OtherPFSFilesType.NotDefined;
                                            }
                                        }
                                        sh_html.WriteLine("<tr>");
                                        for (int k = 0; k < dtSheet.Columns.Count; k++)
                                        {
                                            string cell_value = dtSheet.Rows[j][k].ToString();
                                            // A five-character value may be an Excel serial day
                                            // number; 43100, for example, is 31 December 2017.
                                            // GetExcelDateIfDate replaces the value only when it
                                            // returns true, and every other value passes through
                                            // unchanged.
                                            if (cell_value.Length == 5)
                                            {
                                                string date_value = "";
                                                if (WrapperDate.GetExcelDateIfDate(cell_value, out date_value))
                                                {
                                                    cell_value = date_value;
                                                }
                                            }
                                            if (GenerateWrapperRows)
                                            {
                                                WrapperTableCell cell = new WrapperTableCell(cell_value);
                                                wrow.addCell(cell);
                                                // A date cell whose own format could not be fixed
                                                // takes the locale's format derived from the
                                                // reference date above.
                                                if (cell.wdate != null && !cell.wdate.formatDefined)
                                                {
                                                    cell.wdate.format = wdate.format;
                                                }
                                            }
                                            sh_html.WriteLine("<td>" + FFHTML.XMLEscape(cell_value) + "</td>");
                                        }
                                        for (int k = 0; k < dtSheet.Columns.Count; k++)
                                        {
                                            wtable2.columns.Add(new WrapperTableColumn());
                                        }
                                        sh_html.WriteLine("</tr>");
                                        // tables_num grows once per row across all sheets, so a
                                        // single row anywhere is enough for the HTML to become the
                                        // result.
                                        tables_num++;
                                        rows_num++;
                                    }
                                    sh_html.WriteLine("</table><br/><br/>");
                                    if (rows_num > 0)
                                    {
                                        wtable.subTables.Add(wtable2);
                                    }
                                }

                            }
                            //If rows are there in datatable then insert rows to the html lists data
                            if (tables_num > 0)
                            {
                                returnValue = sh_html.ToString();
                            }
                        }
                        catch (Exception ex2)
                        {
                        }
                    }
                }

                // Reached only on the fallback path: when no reader produced text, the HSSF
                // message is logged and "excelerror" is thrown, which getHtml answers with a CSV
                // attempt.
                if (returnValue == ""){
                    GUICommandHandler.getInstance().clickLog("npoiex: " + hssf_x.Message);
                    throw new Exception("excelerror");
                }
                
            }

            // A fresh ImportObject is built here. When any sheet table exists,
            // getImportObjectFromOtherPFSFiles replaces it through its out parameter, and the raw
            // rows from All_Rows are set afterwards on whichever object results.
            importObject = new ImportObject();

            if (wtable.subTables.Count > 0)
            {
                getImportObjectFromOtherPFSFiles(wtable, out importObject, null);
            }
            importObject.rawRows = All_Rows;
            // colnum is raised to a sub-table's columnsCount whenever that table's column list is
            // longer than the current colnum, so the table with the most column entries sets it.
            foreach (WrapperFinancialTable wtable3 in wtable.subTables)
            {
                if (wtable3.columns != null && wtable3.columns.Count > importObject.colnum)
                {
                    importObject.colnum = wtable3.columnsCount;
                }
            }
            return returnValue;
        }



        /// <summary>
        /// Only NotDefined and MultiAccount are produced by getOtherPFSFilesType, and XLS2HTML only
        /// compares the result with NotDefined.
        /// </summary>
        enum OtherPFSFilesType
        {
            NotDefined, FinandaLegacyCA, FinandaLegacyCC, MultiAccount
        }

        /// <summary>
        /// Returns MultiAccount when the table or any direct sub-table has accountType "multiacc";
        /// deeper levels of sub-tables are not searched.
        /// </summary>
        private static OtherPFSFilesType getOtherPFSFilesType(WrapperFinancialTable wtable)
        {
            if (wtable.accountType == "multiacc")
            {
                return OtherPFSFilesType.MultiAccount;
            }
            foreach (WrapperFinancialTable subTable in wtable.subTables)
            {
                if (subTable.accountType == "multiacc")
                {
                    return OtherPFSFilesType.MultiAccount;
                }
            }
            return OtherPFSFilesType.NotDefined;
        }

        //https://github.com/victory/ofx-sharp
        public static string OFX2HTML_MultiAccount(FileInfo fi, out ImportObject importObject)
        {

            // On this path OFXDocumentParser fills the accounts. Each account becomes a heading
            // with its label, its balance to two decimals and its balance date, followed by a
            // table of date, description, comments and amount. Text fields are escaped, while
            // amounts are written with ToString in the current culture.
            importObject = new ImportObject();
            List<MoneyAccount> accounts = new List<MoneyAccount>();
            using (FileStream fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                OFXDocumentParser ofxDocumentParser = new OFXDocumentParser();
                ofxDocumentParser.Import(fs, out accounts);
                importObject.Accounts = accounts;
            }

            string table = "";
            foreach (MoneyAccount account in importObject.Accounts)
            {
                table += "<h2>" + FFHTML.XMLEscape(account.label) + " -   <span>Balance: " + account.balance.ToString("0.00")+" Date: "+FFHTML.XMLEscape(account.balanceDate)+" </span></h2>";
                table += "<table nosplit=\"true\">";
                foreach (MoneyTransaction trans in account.transactions.objlist)
                {
                    table += "<tr>";
                    table += "<td>" + FFHTML.XMLEscape(trans.transactionDate) + "</td>";
                    table += "<td>" + FFHTML.XMLEscape(trans.description) + "</td>";
                    table += "<td>" + FFHTML.XMLEscape(trans.comments) + "</td>";
                    table += "<td>" + trans.ammount.ToString() + "</td>";
                    table += "</tr>";
                }
                table += "</table>";
            }
            return table;
        }



        /// <summary>
        /// Reads OFX/QFX without needing well-formed markup: the text is split on '&lt;', and each
        /// piece on '&gt;' into a tag name and the text after it. A state machine tracks the
        /// current account m, the current transaction mod, the message-set type, the currency and
        /// the last balance date, and acts on each tag in turn. The accounts then go into
        /// importObject and are rendered like OFX2HTML_MultiAccount, with fixed column widths and
        /// borders.
        /// </summary>
        public static string OFX2HTML_MultiAccount_Relaxed(FileInfo fi, out ImportObject importObject, IProgress<double> progress = null, Encoding encoding = null)
        {

            importObject = new ImportObject();
            List<MoneyAccount> accounts = new List<MoneyAccount>();



            // UTF-8 is used when no encoding is given, and the whole file is read into memory
            // before parsing.
            StreamReader sreader = new StreamReader(fi.FullName, encoding ?? Encoding.UTF8);
            string text = sreader.ReadToEnd();
            sreader.Close();
            
            // m starts as a placeholder that is not in accounts, so anything set on it before the
            // first account-from tag is lost when that tag replaces it.
            MoneyAccount m = new MoneyAccount();
            MoneyTransaction mod = null;
            
            string transactionType = "";

            string currency = "";

            string current_balance_date = "";

            string lastDorder = "";

            int max_allowed_rows = max_html_rows;
            int moneyfactor = 1;

            // The text "<TRNAMT>-12.50\n</STMTTRN>" gives the pieces "TRNAMT>-12.50\n" and
            // "/STMTTRN>", that is, tag TRNAMT with value "-12.50", then tag /STMTTRN with no
            // value. Text before the first '<', such as a header block, also becomes a piece and
            // falls to the default case.
            var tags_split = text.Split('<');

            // Holds the most recent opening tag that had no text after it, an aggregate such as
            // LEDGERBAL; leaf tags with values never change it. BALAMT and DTASOF use it to tell
            // which balance block they are in.
            string lastOpenTag = "";

            foreach (string tag_text in tags_split)
            {
                //trim each text already by ">" Delimiter

                var tags = tag_text.Trim().Split(new string[] { ">" }, StringSplitOptions.RemoveEmptyEntries);

                if (tags.Length > 0)
                {
                    // Tag names are compared in upper case. Values keep their case, lose line
                    // breaks and are trimmed.
                    string tag = tags[0].ToUpper();
                    string value = "";
                    if (tags.Length > 1)
                    {
                        value = tags[1].Replace("\n", "").Replace("\r", "").Trim();
                    }

                    switch (tag)
                    {
                        // Message-set tags set the type for accounts created after them, and clear
                        // the currency and balance date so values from an earlier message set do
                        // not carry over.
                        case "BANKMSGSRSV1":
                            {
                                transactionType = "ca";
                                currency = "";
                                current_balance_date = "";
                                break;
                            }
                        case "CREDITCARDMSGSRSV1":
                            {
                                transactionType = "cc";
                                currency = "";
                                current_balance_date = "";
                                break;
                            }
                        case "INVSTMTMSGSRSV1":
                            {
                                transactionType = "inv";
                                currency = "";
                                current_balance_date = "";
                                break;
                            }

                        case "CURDEF":
                            {
                                currency = value;
                                break;
                            }
                        // The broker id is appended with no separator; an ACCTID read afterwards
                        // adds a space before its own value.
                        case "BROKERID":
                            {
                                m.label += value;
                                break;
                            }
                        // Each account-from aggregate starts a new account and adds it to the list
                        // at once. Its type comes from the current message set, with subType
                        // mapped ca→ch, cc→occ, inv→inv and otherwise empty. It inherits the
                        // current currency and any balance date already seen.
                        case "INVACCTFROM":
                        case "CCACCTFROM":
                        case "BANKACCTFROM":
                            {
                                m = new MoneyAccount();
                                m.accountType = transactionType;
                                m.subType = transactionType=="ca"?"ch":transactionType=="cc"?"occ": transactionType == "inv"  ?"inv":"";
                                
                                m.currencyCode = currency;
                                accounts.Add(m);
                                m.setTransType(MoneyAccount.TransactionsType.Transactions);
                                m.balanceDate = current_balance_date;
                                break;
                            }
                        case "BANKTRANLIST":
                            {
                                // Once any account exists, m is always the last one added, so this
                                // creates an account only when no account-from tag has been seen
                                // yet; otherwise the transaction list belongs to m.
                                if (accounts.Count > 0 && accounts[accounts.Count - 1] == m)
                                {
                                    break;
                                }
                                m = new MoneyAccount();
                                m.accountType = transactionType;
                                m.subType = transactionType == "ca" ? "ch" : transactionType == "cc" ? "occ" : transactionType == "inv" ? "inv" : "";
                                
                                m.currencyCode = currency;
                                accounts.Add(m);
                                m.balanceDate = current_balance_date;
                                break;
                            }

                        // Only CHECKING and SAVINGS change the type and prefix the label; SAVINGS
                        // is stored with accountType "inv" and subType "sa". Any other value
                        // leaves the account as its message set made it.
                        case "ACCTTYPE":
                            {
                                switch (value)
                                {
                                    case "CHECKING":
                                        {
                                            m.accountType ="ca";
                                            m.subType = "ch";
                                            m.label = "Checking " + m.label;
                                            break;
                                        }
                                    case "SAVINGS":
                                        {
                                            m.accountType = "inv";
                                            m.subType = "sa";
                                            m.label = "Savings " + m.label;
                                            break;
                                        }
                                }
                                break;
                            }
                        // BANKID, BRANCHID and ACCTID are appended in file order to both the label
                        // and externalID, separated by spaces. Starting from an empty label and
                        // externalID, BANKID 123 then ACCTID 456 gives "123 456" in both.
                        case "BANKID":
                        case "BRANCHID":
                        case "ACCTID":
                            {
                                if (m.label.Length>0)
                                {
                                    m.label += " ";
                                }
                                m.label += value;
                                if (m.externalID != "")
                                {
                                    m.externalID += " ";
                                }
                                m.externalID += value;
                                break;
                            }


                        case "BALAMT":
                            {
                                // Only a BALAMT inside LEDGERBAL or AVAILBAL sets the balance, and
                                // when both blocks appear, the later one wins.
                                if (lastOpenTag == "LEDGERBAL" || lastOpenTag == "AVAILBAL")
                                {
                                    WrapperNumber.TryParseDoubleInvariant(value, out m.balance);
                                } 
                                break;
                            }
                        // AVAILCASH sets the balance whatever block encloses it.
                        case "AVAILCASH":
                            {
                                WrapperNumber.TryParseDoubleInvariant(value, out m.balance);
                                break;
                            }

                        case "DTASOF":
                            {
                                // Balance dates count only inside LEDGERBAL or AVAILBAL, or
                                // directly after INVSTMTRS. An empty result from OFXtoDBDate is
                                // ignored, and a valid date is also kept for accounts created
                                // later in the same message set.
                                if (lastOpenTag == "LEDGERBAL" || lastOpenTag == "AVAILBAL" || lastOpenTag == "INVSTMTRS")
                                {
                                    string d = WrapperDate.OFXtoDBDate(value);
                                    if (d == "") { break; }
                                    m.balanceDate = d;
                                    current_balance_date = d;
                                    // For credit-card accounts, transactions already read take the
                                    // balance date as their order date and get fresh sdo numbers
                                    // from 1000 in list order, so three transactions become 1000,
                                    // 1001 and 1002.
                                    if (m.accountType == "cc")
                                    {
                                        max_allowed_rows = max_html_rows;
                                        foreach (MoneyTransaction t in m.transactions.objlist){
                                            t.dorder = d;
                                            t.sdo = max_allowed_rows.ToString();
                                            max_allowed_rows++;
                                        }
                                    }
                                }
                                break;
                            }

                        // Buy and reinvest records start a transaction whose next amount is
                        // negated, so TOTAL 500 inside BUYSTOCK is stored as -500.
                        case "BUYSTOCK":
                        case "BUYMF":
                        case "REINVEST":
                            {
                                mod = new MoneyTransaction();
                                mod.currencyCode = m.currencyCode;
                                moneyfactor = -1;
                                break;
                            }
                        


                        // Other transaction records keep the sign of the amount as written in the
                        // file.
                        case "INCOME":
                        case "SELLSTOCK":
                        case "SELLMF":
                        case "STMTTRN":
                            {
                                mod = new MoneyTransaction();
                                mod.currencyCode = m.currencyCode;
                                moneyfactor = 1;
                                break;
                            }

                        // Any closing transaction tag hands mod to the current account and clears
                        // it, so the cases that check mod for null ignore tags until the next
                        // record opens. The multiplier is reset here as well.
                        case "/INCOME":
                        case "/BUYSTOCK":
                        case "/BUYMF":
                        case "/SELLSTOCK":
                        case "/SELLMF":
                        case "/STMTTRN":
                        case "/REINVEST":
                            {
                                m.addTransaction(mod);
                                mod= null;
                                moneyfactor=1;
                                break;
                            }
                        case "TOTAL":
                        case "TRNAMT":
                            {
                                // Both TOTAL and TRNAMT write the amount, so in a record holding
                                // both, the later one wins and only the first is affected by a
                                // negative moneyfactor.
                                WrapperNumber.TryParseDoubleInvariant(value, out mod.ammount);
                                mod.ammount *= moneyfactor;
                                moneyfactor = 1;
                                break;
                            }

                        // Repeated NAME tags are concatenated without a separator.
                        case "NAME":
                            {
                                if (mod == null) { break; }
                                mod.description += value;
                                break;
                            }

                        // Units and price are kept as comment text, for example "units: 10
                        // unitprice: 25.5".
                        case "UNITS":
                        case "UNITPRICE":
                            {
                                
                                if (mod == null) { break; }
                                if (mod.comments.Length > 0)
                                {
                                    mod.comments += " ";
                                }
                                mod.comments += tag.ToLower() + ": " + value;
                                break;
                            }

                        case "TRNTYPE":
                        case "MEMO":
                            {
                                if (mod == null) { break; }
                                // In investment accounts, TRNTYPE and MEMO extend the description
                                // with a space between parts; in other accounts they are appended
                                // to the comments with no separator.
                                if (m.accountType == "inv")
                                {
                                    if (mod.description.Length > 0)
                                    {
                                        mod.description += " ";
                                    }
                                    mod.description += value;
                                }
                                else
                                {
                                    mod.comments += value;
                                }

                                break;
                            }
                        // The identifier is appended to the comments without a separator.
                        case "UNIQUEID":
                            {
                                if (mod == null) { break; }
                                mod.comments += value;
                                break;
                            }

                        case "INCOMETYPE":
                        case "BUYTYPE":
                        case "SELLTYPE":
                            {
                                if (mod == null) { break; }
                                // Income, buy and sell subtypes go in front of the description:
                                // INCOMETYPE DIV after NAME ABC gives "DIV ABC".
                                mod.description = value.Trim() + (mod.description.Length > 0 ? " " + mod.description : "");
                                break;
                            }
                        case "CHECKNUM":
                            {
                                if (mod == null) { break; }
                                // The check number goes in front of any existing comments,
                                // separated by a space.
                                mod.comments = value.Trim() + (mod.comments.Length > 0 ? " " + mod.comments : "");
                                break;
                            }

                        case "DTTRADE":
                        case "DTPOSTED":
                            {

                                // A parsed trade or posting date becomes the transaction, booking
                                // and order date. sdo numbers transactions within a run of the
                                // same order date and restarts at 1000 whenever the date differs
                                // from the previous transaction's, so dates A, A, B, A give 1000,
                                // 1001, 1000, 1000. An unparseable date leaves the transaction's
                                // dates unchanged but still takes a number.
                                if (mod != null)
                                {
                                    string d = WrapperDate.OFXtoDBDate(value);
                                    if (d != "")
                                    {
                                        mod.transactionDate = d;
                                        mod.bookingDate = d;
                                        mod.dorder = d;
                                    }
                                    if (mod.dorder != lastDorder){
                                        max_allowed_rows = max_html_rows;
                                    }
                                    mod.sdo = max_allowed_rows.ToString();
                                    max_allowed_rows++;
                                    lastDorder = mod.dorder;
                                }

                                break;
                            }


                        default:
                            {
                                
                                break;
                            }
                    }

                    // Updated after the switch, so each tag's own case still sees the previous
                    // aggregate; in <LEDGERBAL><BALAMT>100, BALAMT sees LEDGERBAL.
                    if (value == "" && !tag.StartsWith("/"))
                    {
                        lastOpenTag = tag;
                    }
                }
            }

            importObject.Accounts = accounts;

            // The same fixed dateFormat string is set for every file read by this method.
            importObject.dateFormat = "yyyymmdd";

            string table = "";

            // Each account produces a heading and a table, even an account with no transactions,
            // and the markup is built by repeated string concatenation.
            foreach (MoneyAccount account in importObject.Accounts)
            {
                table += "<h2>" + FFHTML.XMLEscape(account.label) + " -   <span>Balance: " + account.balance.ToString("0.00") + " Date: " + FFHTML.XMLEscape(account.balanceDate) + " </span></h2>";
                table += "<table nosplit=\"true\" style=\"width:90%\">";
                foreach (MoneyTransaction trans in account.transactions.objlist)
                {
                    table += "<tr>";
                    table += "<td style=\"width:20%;border:1px solid black\">" + FFHTML.XMLEscape(trans.transactionDate) + "</td>";
                    table += "<td style=\"width:35%;border:1px solid black\">" + FFHTML.XMLEscape(trans.description) + "</td>";
                    table += "<td style=\"width:30%;border:1px solid black\">" + FFHTML.XMLEscape(trans.comments) + "</td>";
                    table += "<td style=\"width:10%;border:1px solid black\">" + trans.ammount.ToString() + "</td>";
                    table += "</tr>";
                }
                table += "</table>";
            }
            return table;
        }

        /// <summary>
        /// Returns the text extracted from the PDF as it is, without table markup; the progress and
        /// encoding parameters are not used.
        /// </summary>
        public static string PDF2HTML(FileInfo fi, IProgress<double> progress = null, Encoding encoding = null)
        {
            return PdfTextExtractor.GetText(fi.FullName);
        }
        #endregion
    }
}
