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
    public class Import
    {
        public static string[] importableExtensions = {
                                                        ".xls",
                                                        ".xlsx",
                                                        ".xlsm",
                                                        ".txt",
                                                        ".csv",
                                                        ".tsv",
                                                        ".qif",
                                                        ".qfx",
                                                        ".ofx",
                                                        ".gseq",
                                                        ".ods",
                                                        ".htm",
                                                        ".html",
                                                        ".pdf"
                                                        };
        public static string[] reportExportExtensions = {
                                                        ".glt",
                                                        ".pdf",
                                                        ".htm",
                                                        ".csv",
                                                        ".xlsx"
                                                        };

        public   const int max_html_rows = 1000;
        public static Dictionary<string, string> extensionsDescriptionsDictionary = new Dictionary<string, string>() {
			{ ".xls",     "Excel" },
			{ ".xlsx",    "Excel" },
			{ ".xlsm",    "Excel" },
			{ ".txt",     "Text File" },
			{ ".csv",     "Comma Separated Values" },
			{ ".tsv",     "Tab-separated values" },
			{ ".qif",     "QIF File" },
			{ ".qfx",     "QFX File" },
			{ ".ofx",     "OFX File" },
			{ ".gseq",    "Renvavik Financial Web Sequence" },
			{ ".ods",     "Open Document Spreadsheet" },
			{ ".htm",     "HTML File" },
			{ ".html",    "HTML File" },
			{ ".glt",     "Renvavik Report" },
			{ ".pdf",     "PDF File" }};


        public static string[] openableExtensions = {".glt"};

        public static string getExtensionsString(string[] extensions)
        {
            string extString = "";

            foreach (string ext in extensions)
            {
                string e = "";
                if (extensionsDescriptionsDictionary.ContainsKey(ext))
                    e = extensionsDescriptionsDictionary[ext];
                else
                    e = ext.ToUpper().Replace(".", "");
                if (extString.Length > 0)
                    extString += "|";
                extString += e + "|*" + ext;

            }
            return extString;
        }

        public static bool isExtImportableOrOpenable(string ext)
        {
            if (isExtImportable(ext) || isExtOpenable(ext))
                return true;
            return false;
        }
        public static bool isExtImportable(string ext)
        {
            string e = ext.ToLower();
            if (importableExtensions.Contains(e))
                return true;
            return false;
        }
        public static bool isExtOpenable(string ext)
        {
            string e = ext.ToLower();
            if (openableExtensions.Contains(e))
                return true;
            return false;
        }

        public static string getHtml(string file_name, out ImportObject importObject, string lng = "", IProgress<double> progress = null, System.Text.Encoding encoding = null)
        {
            string html = "";
            importObject = new ImportObject();

            System.IO.FileInfo infile = new System.IO.FileInfo(file_name);

            switch (infile.Extension.ToLower())
            {
                case ".xls":
                case ".xlsx":
                case ".xlsm":
                    {
                        try
                        {
                            html = XLS2HTML(infile, out importObject, lng, progress, encoding);
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                html = CSV2HTML(infile, progress, encoding);
                                if (html == "")
                                    throw ex;
                            }
                            catch
                            {
                                throw ex;
                            }
                        }
                    }
                    break;
                case ".tsv":
                case ".txt":
                case ".csv":
                    {
                        html = CSV2HTML(infile, progress, encoding);
                    }
                    break;
                case ".qdf":
                    {
                        throw new Exception("qdf");

                    }

                case ".qif":
                    {
                        html = QIF2HTML_MultiAccount(infile, out importObject, "", progress);
                    }
                    break;
                case ".qfx":
                case ".ofx":
                    {
                        html = OFX2HTML_MultiAccount_Relaxed(infile, out importObject, progress);
                    }
                    break;
                case ".ods":
                    html = ODS2HTML(infile, progress);
                    break;
                case ".gseq":
                    importSequence(infile);
                    throw new Exception("importseq");

                default:
                    throw new Exception("extnotsupported " + infile.Extension);

            }

            return html;
        }
        public static bool importSequence(FileInfo fi){

            try
            {
                CBJSONSerializer js = new CBJSONSerializer();

                Dictionary<string, object> obj = js.Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(fi.FullName));
                if(!obj.ContainsKey("sequence"))
                {
                    throw new Exception("is_json");
                }
                DataBaseCommands dbCmd =  Talremex.Database.UsersData.getDBCommands(GUI.GUICommandHandler.getInstance().sii.encemail, "", "");
                Dictionary<string, object> cond = new Dictionary<string, object>();
                cond.Add("docid", obj["docid"]);
                cond.Add("sequence", obj["sequence"]);
                dbCmd.db.Hit("sequences", cond);

                obj.Remove("sequences");
                dbCmd.db.UpdateOrInsert("moneywebsites",ref obj);
            }
            catch (Exception ex)
            {
                string d = "";
                string etxt = "";

                try
                {
                    d = CBJSONSerializer.instance.Serialize(CBJSONSerializer.instance.Deserialize<Object>(System.IO.File.ReadAllText(fi.FullName)));
                }
                catch (Exception ex2)
                {
                }

                string hash = "";
                string encd = Crypto.EncryptStringAES(d, "AES_KEY_PLACEHOLDER");

            }
            return true;
        }
        
        #region split one column
        
        public static string Split_OneColumn2HTML(ImportObject importObject, IProgress<double> progress = null, Encoding encoding = null)
        {
            string html = "";

            
            foreach (Dictionary<string, string> df in importObject.rawRows)
            {
                if(!df.ContainsKey("0"))
                    continue;

                string s=df["0"];

                List<string> dfd = new List<string>();

                string cs = s;
                WrapperDate wd = null;
                do
                {
                     wd = WrapperDate.extractDate(cs);
                    if (wd != null && wd.isDate)
                    {
                        string ds = wd.getOriginalString();
                        int id = cs.IndexOf(ds);

                        if (id > 0)
                        {
                            dfd.Add(cs.Substring(0, id));
                        }
                        dfd.Add(ds);
                        cs = cs.Substring(id + ds.Length);

                    }
                    else
                    {
                        dfd.Add(cs);
                    }
                } while (cs != null && cs.Length > 0 && wd != null && wd.isDate);


            }

            return html;
        }
        #endregion 
        #region csv
        public static string CSV2HTML(FileInfo fi, IProgress<double> progress = null, System.Text.Encoding encoding = null)
        {

            int csvcols = 0;
            List<List<string>> ll= CsvParser.getCSVLinesBestGuess(fi.FullName, out csvcols, encoding);
            if (ll.Count == 0 || ll[ll.Count - 1].Count <= 1)
            { throw new Exception("excelerror"); }

            StringWriter writer1 = new StringWriter(new StringBuilder(ll.Count * 256 * 8));

            writer1.WriteLine("<table>");
            foreach (List<string> lj in ll)
            {
                writer1.WriteLine("<tr>");

                foreach (string value in lj)
                {
                    writer1.WriteLine("<td style=\"vertical-align:top;\">" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(value) + "</td>");
                }
                writer1.WriteLine("</tr>");

            }
            writer1.WriteLine("</table>");

            return writer1.ToString();
        }
        #endregion csv
        #region ODS
        public static string ODS2HTML(FileInfo fi, IProgress<double> progress = null)
        {

            int odscols = 0;            
            List<List<string>> ll= Tools.ODSParser.ODSParser.getLines(fi.FullName);

            StringWriter writer1 = new StringWriter(new StringBuilder(ll.Count * 256 * 8));

            writer1.WriteLine("<table>");
            foreach (List<string> lj in ll)
            {
                writer1.WriteLine("<tr>");

                foreach (string value in lj)
                {
                    writer1.WriteLine("<td style=\"vertical-align:top;\">" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(value) + "</td>");
                }
                writer1.WriteLine("</tr>");

            }
            writer1.WriteLine("</table>");

            return writer1.ToString();
            

        }
        #endregion ODS
        #region excel


        public static string XLS2HTML(FileInfo fi, out ImportObject importObject, string lng = "", IProgress<double> progress = null, System.Text.Encoding encoding = null)
        {
            string filepath = fi.FullName;
            string html = "";

            StringWriter writer1 = new StringWriter();
            WrapperFinancialTable wtables = new WrapperFinancialTable();
            bool generateWrapperRows = true;
            WrapperTableRow wrow = null;
            CultureInfo ci = new CultureInfo(lng);
            DataFormatter df = new DataFormatter(ci);
                        
            List<Dictionary<string, string>> AllRows = new List<Dictionary<string, string>>(max_html_rows);
            WrapperFinancialTable wftable = new WrapperFinancialTable();
            wftable.rows = new List<WrapperTableRow>();

            // check if xls
            try
            {
                using (FileStream xr = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {

                    HSSFWorkbook hssfworkbook = new HSSFWorkbook(xr);
                    for (int i = 0; i < hssfworkbook.Count; i++)
                    {

                        HSSFSheet hssfSheet = (HSSFSheet)hssfworkbook.GetSheetAt(i);
                        wftable.accExtId = hssfSheet.SheetName;


                        int maxColumnIndex = 0;
                        wftable.columns = new List<WrapperTableColumn>();
                        wftable.columns.Add(new WrapperTableColumn());
                        int row_num = 0;
                        int acrows = 0;
                        do
                        {
                            Dictionary<string, string> row = new Dictionary<string, string>();
                            AllRows.Add(row);

                            HSSFRow row1 = (HSSFRow)hssfSheet.GetRow(row_num++);


                            if (row1 == null || row1.Cells == null)
                            {
                                continue;
                            }

                            if (progress != null)
                                if (row_num % 10 == 0)
                                    progress.Report(100 * ((i + (row_num + 1.0) / hssfSheet.PhysicalNumberOfRows) / hssfworkbook.Count));


                            for (int j = 0; j < row1.Cells.Count; j++)
                            {
                                try
                                {
                                    HSSFCellStyle style = (HSSFCellStyle)hssfSheet.GetColumnStyle(j);
                                    if (style != null && style.IsHidden)
                                        continue;
                                    string tableColText = "";

                                    HSSFCell hcell = (HSSFCell)row1.Cells[j];
                                    if (hcell != null)
                                        tableColText = df.FormatCellValue(hcell);

                                    int cellcolIndex = hcell.ColumnIndex;
                                    row[cellcolIndex + ""] = tableColText;


                                    if (cellcolIndex > maxColumnIndex)
                                    {
                                        maxColumnIndex = cellcolIndex;
                                        wftable.columns.Add(new WrapperTableColumn());
                                    }
                                }
                                catch (Exception)
                                {
                                }


                            }
                            acrows++;
                        } while (acrows < hssfSheet.PhysicalNumberOfRows);

                        if (acrows > 0)
                        {
                            writer1 = new StringWriter(new StringBuilder((1 + hssfSheet.PhysicalNumberOfRows) * 256 * 8));
                            genarateTableHTML(hssfSheet.SheetName, hssfSheet.IsRightToLeft, generateWrapperRows, maxColumnIndex, AllRows, writer1, wftable);
                            wtables.subTables.Add(wftable);
                        }
                        hssfSheet = null;
                    }


                    html = writer1.ToString();

                }

            }
            catch (Exception ex1)
            {
                // not xls  - checking xlsx
                try
                {
                    using (FileStream xr = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {

                        XSSFWorkbook hssfworkbook = new XSSFWorkbook(xr);
                        for (int i = 0; i < hssfworkbook.Count; i++)
                        {


                            XSSFSheet hssfSheet = (XSSFSheet)hssfworkbook.GetSheetAt(i);

                            wftable.accExtId = hssfSheet.SheetName;


                            int maxColumnIndex = 0;
                            wftable.columns = new List<WrapperTableColumn>();
                            wftable.columns.Add(new WrapperTableColumn());
                            int row_num = 0;
                            int acrows = 0;
                            do
                            {
                                Dictionary<string, string> row = new Dictionary<string, string>();
                                AllRows.Add(row);

                                XSSFRow row1 = (XSSFRow)hssfSheet.GetRow(row_num++);



                                if (row1 == null || row1.Cells == null)
                                {
                                    continue;
                                }

                                if (progress != null)
                                    if (row_num % 10 == 0)
                                        progress.Report(100 * ((i + (row_num + 1.0) / hssfSheet.PhysicalNumberOfRows) / hssfworkbook.Count));


                                for (int j = 0; j < row1.Cells.Count; j++)
                                {
                                    try
                                    {

                                        XSSFCellStyle style = (XSSFCellStyle)hssfSheet.GetColumnStyle(j);
                                        if (style != null && style.IsHidden)
                                            continue;

                                        string tableColText = "";

                                        XSSFCell hcell = (XSSFCell)row1.Cells[j];
                                        if (hcell != null)
                                            tableColText = df.FormatCellValue(hcell);


                                        int cellcolIndex = hcell.ColumnIndex;
                                        row[cellcolIndex + ""] = tableColText;


                                        if (cellcolIndex > maxColumnIndex)
                                        {
                                            maxColumnIndex = cellcolIndex;
                                            wftable.columns.Add(new WrapperTableColumn());
                                        }
                                    }
                                    catch
                                    {
                                    }

                                }
                                acrows++;
                            } while (acrows < hssfSheet.PhysicalNumberOfRows);

                            if (acrows > 0)
                            {
                                writer1 = new StringWriter(new StringBuilder((1 + hssfSheet.PhysicalNumberOfRows) * 256 * 8));
                                genarateTableHTML(hssfSheet.SheetName, hssfSheet.IsRightToLeft, generateWrapperRows, maxColumnIndex, AllRows, writer1, wftable);
                                wtables.subTables.Add(wftable);
                            }

                            hssfSheet = null;
                        }


                        html = writer1.ToString();

                    }

                }
                catch (Exception ex2)
                {

                    try
                    {
                        string filecont = FFFiles.ReadAllText(filepath);
                        if (filecont.Contains("html") || filecont.Contains("HTML") ||
                            filecont.Contains("<table") || filecont.Contains("<body") ||
                            filecont.Contains("<TABLE") || filecont.Contains("<BODY"))
                        {

                            System.Text.Encoding useEncoding = encoding;
                            if (useEncoding == null)
                            {

                                try
                                {
                                    string charset = "charset";
                                    int id = filecont.IndexOf(charset);
                                    if (id < 0)
                                    {
                                        charset = "CHARSET";
                                        id = filecont.IndexOf(charset);
                                    }

                                    if (id > 0)
                                    {
                                        id = id + charset.Length;
                                        string cf = "";
                                        for (int i = id + 1; i < filecont.Length; ++i)
                                        {
                                            char c = filecont[i];
                                            if (c == '>')
                                                break;
                                            cf += c;
                                        }
                                        cf = cf.Replace("\"", "").Replace("=", "").Replace(" ", "");
                                        if (cf != "")
                                            if (cf.Length < 50)
                                            {
                                                useEncoding = System.Text.Encoding.GetEncoding(cf);
                                            }
                                    }
                                }
                                catch { }
                            }

                            if (useEncoding != null)
                            {

                                filecont = FFFiles.ReadAllText(filepath, useEncoding);
                            }

                            html = filecont;
                        }
                        else
                        {
                            GUICommandHandler.getInstance().clickLog("excelerror - No Html Tag - npoi_ex1:  " + ex1.Message + "-------------> npoi_ex_office2007: " + ex2.Message);
                        }
                    }
                    catch (Exception ex3)
                    {
                        GUICommandHandler.getInstance().clickLog("excelerror Html Tag Exception - npoi_ex1:  " + ex1.Message + "-------------> exhtml: " + ex2.Message +"------------> excelhtmlerror: "+ex3.Message);
                    }
                }

                #region Odbc Reader

                if (html == "")
                {
                    OleDbConnection cnn = null;
                    List<string> SheetsList = new List<string>();

                    List<string> conlist = new List<string>();
                    conlist.Add(@"Provider=Microsoft.ACE.OLEDB.12.0; Data Source=""" + filepath + @"""; Extended Properties=""Excel 12.0; HDR=NO;IMEX=1;""; Driver={Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)};DBQ=path to xls/xlsx/xlsm/xlsb file ");
                    conlist.Add(@"Provider=Microsoft.ACE.OLEDB.12.0; Data Source=""" + filepath + @"""; Extended Properties=""Excel 12.0; HDR=NO;IMEX=1;""");
                    conlist.Add(@"Provider=Microsoft.ACE.OLEDB.12.0; Data Source=""" + filepath + @"""; Extended Properties=""Excel 8.0; HDR=NO;""");
                    conlist.Add(@"Provider=Microsoft.ACE.OLEDB.12.0; Data Source=""" + filepath + @"""; Extended Properties=""Excel 8.0; HDR=YES;""");
                    conlist.Add(@"Provider=Microsoft.Jet.OLEDB.4.0; Data Source=""" + filepath + @"""; Extended Properties=""Excel 8.0; HDR=NO;IMEX=1""");
                    conlist.Add(@"Provider=Microsoft.Jet.OLEDB.4.0; Data Source=""" + filepath + @"""; Extended Properties=""Excel 8.0; HDR=NO;IMEX=1""");
                    conlist.Add(@"Provider=Microsoft.ACE.OLEDB.12.0; Data Source=""" + filepath + @"""; Extended Properties=Excel 12.0;");
                    conlist.Add(@"Provider=Microsoft.ACE.OLEDB.12.0; Data Source=""" + filepath + @"""; Extended Properties=""Excel 12.0; HDR=NO;""");
                    conlist.Add(@"Provider=Microsoft.ACE.OLEDB.12.0; Data Source=""" + filepath + @"""; Extended Properties=Excel 12.0 Xml; IMEX=1");
                    conlist.Add(@"Provider=Microsoft.ACE.OLEDB.14.0; Data Source=""" + filepath + @"""; Extended Properties=Excel 14.0 Xml");
                    conlist.Add(@"Provider=Microsoft.ACE.OLEDB.15.0; Data Source=""" + filepath + @"""; Extended Properties=Excel 15.0 Xml");
                    bool connectionOpened = false;
                    foreach (string cons in conlist)
                    {
                        try
                        {
                            cnn = new OleDbConnection(cons);

                            cnn.Open();
                            connectionOpened = true;
                            break;
                        }
                        catch (Exception)
                        { }
                    }

                    if (connectionOpened)
                    {
                        try
                        {
                            CultureInfo currentCultureInfo = CultureInfo.CurrentCulture;
                            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\International", false))
                            {
                                string localeName = key.GetValue("LocaleName").ToString();
                                // "en-US"
                                currentCultureInfo = new CultureInfo(localeName, false);
                            }

                            WrapperDate testwDate = new WrapperDate(Convert.ToString(new DateTime(2017, 12, 31), currentCultureInfo));

                            #region sheetselect
                            writer1 = null;
                            int tablecount = 0;
                            DataTable dt = cnn.GetSchema("Tables");
                            int j1 = 0;
                            for (j1 = 0; j1 < dt.Rows.Count; j1++)
                            {
                                string SheetName = dt.Rows[j1]["TABLE_NAME"].ToString();
                                SheetsList.Add(SheetName);
                            }
                            #endregion sheetselect

                            j1 = -1;
                            foreach (string SelectedSheet in SheetsList)
                            {
                                j1++;
                                OleDbDataAdapter da = new OleDbDataAdapter("SELECT * FROM [" + SelectedSheet.Replace("]", "]]") + "]", cnn);
                                OleDbCommandBuilder cb = new OleDbCommandBuilder(da);

                                dt = new DataTable();
                                dt.Locale = CultureInfo.InvariantCulture;
                                da.Fill(dt);


                                if (dt == null || dt.Rows.Count == 0)
                                {
                                    continue;
                                }

                                if (writer1 == null)
                                    writer1 = new StringWriter(new StringBuilder((1 + dt.Rows.Count * SheetsList.Count) * 256 * 8));

                                wftable = new WrapperFinancialTable();
                                wftable.rows = new List<WrapperTableRow>();
                                wftable.dateFormat = testwDate;

                                string SheetNameNoDollar = SelectedSheet.Substring(0, SelectedSheet.IndexOf("$"));

                                writer1.WriteLine("<div style=\"direction:ltr;\">");
                                writer1.WriteLine("<h2>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(SheetNameNoDollar) + "</h2>");
                                wftable.accExtId = SheetNameNoDollar;

                                writer1.WriteLine("<table nosplit=\"true\">");
                                int add_rows = 0;
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    if (progress != null)
                                        if (i % 10 == 0)
                                            progress.Report(100 * ((j1 + (i + 1.0) / dt.Rows.Count) / SheetsList.Count));


                                    if (generateWrapperRows)
                                    {
                                        wrow = new WrapperTableRow();
                                        wftable.rows.Add(wrow);
                                        if (wftable.rows.Count == 2)
                                        {
                                            generateWrapperRows = getOtherPFSFilesType(wftable) != OtherPFSFilesType.NotDefined;
                                        }
                                    }
                                    writer1.WriteLine("<tr>");
                                    for (int j = 0; j < dt.Columns.Count; j++)
                                    {
                                        string cell = dt.Rows[i][j] + "";


                                        if (cell.Length == 5)
                                        {
                                            string convertedDate;
                                            if (WrapperDate.GetExcelDateIfDate(cell, out convertedDate))
                                                cell = convertedDate;
                                        }

                                        if (generateWrapperRows)
                                        {
                                            WrapperTableCell wcell = new WrapperTableCell(cell);
                                            wrow.addCell(wcell);

                                            if (wcell.wdate != null && !wcell.wdate.formatDefined)
                                                wcell.wdate.format = testwDate.format;//we want to inherit th date format from another date
                                        }
                                        writer1.WriteLine("<td>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(cell) + "</td>");


                                    }

                                    for (int j = 0; j < dt.Columns.Count; j++)
                                    {
                                        wftable.columns.Add(new WrapperTableColumn());
                                    }
                                    writer1.WriteLine("</tr>");
                                    tablecount++;
                                    add_rows++;
                                }
                                writer1.WriteLine("</table><br/><br/>");


                                if (add_rows > 0)
                                    wtables.subTables.Add(wftable);
                            }
                            if (tablecount > 0)
                                html = writer1.ToString();
                        }
                        catch (Exception)
                        { }
                    }

                }
                #endregion
                if (html == "")
                {
                    GUICommandHandler.getInstance().clickLog("npoiex: " + ex1.Message);
                    throw new Exception("excelerror");
                }

            }


            importObject = new ImportObject();

            if (wtables.subTables.Count > 0)
            {
                getImportObjectFromOtherPFSFiles(wtables, out importObject);
            }
            importObject.rawRows = AllRows;
            foreach (WrapperFinancialTable wftable2 in wtables.subTables)
            {
                if (wftable2.columns != null)
                    if (wftable2.columns.Count > importObject.colnum)
                    {
                        importObject.colnum = wftable2.columnsCount;
                    }
            }

            return html;

        }


        private static void genarateTableHTML(string Name, bool rtl, bool generateWrapperRows, int max_col, List<Dictionary<string, string>> AllRows, StringWriter sh_html, WrapperFinancialTable wtable)
        {

            sh_html.WriteLine("<div style=\"direction:" + (rtl ? "rtl" : "ltr") + ";\">");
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
            if (AllRows.Count > max_html_rows)
            {
                sh_html.WriteLine("<div><br/><br/>" + max_html_rows + " / " + AllRows.Count + "</div>");
            }
        }
        private enum OtherPFSFilesType
        {
            NotDefined,
            FinandaLegacyCA,
            FinandaLegacyCC,
            MultiAccount
        }
        private static OtherPFSFilesType getOtherPFSFilesType(WrapperFinancialTable wtable)
        {
            if (wtable.accountType == "multiacc")
                return OtherPFSFilesType.MultiAccount;
            foreach (WrapperFinancialTable wt in wtable.subTables)
            {
                if (wt.accountType == "multiacc")
                    return OtherPFSFilesType.MultiAccount;
            }
            return OtherPFSFilesType.NotDefined;
        }

        public static void getImportObjectFromOtherPFSFiles(WrapperFinancialTable wtables, out ImportObject importObject, GUIManager.ProgressReport progress = null)
        {
            importObject = new ImportObject();

            if (wtables == null || wtables.subTables.Count <= 0)
                return;
            GUIManager.ProgressReport progressBack = null;
            if (progress != null)
                progress.splitProgressToParts(wtables.subTables.Count);
            int iwt = -1;
            foreach (WrapperFinancialTable wtable in wtables.subTables)
            {
                iwt++;

                if (wtable == null || wtable.rows.Count <= 0)
                    return;

                if (progress != null)
                    progressBack = progress.getNextPart();

                string accountExtId = "";
                string accountExtIdPostfix = "";
                bool doreport = false;
                OtherPFSFilesType fileType = getOtherPFSFilesType(wtable);
                switch (fileType)
                {
                    case OtherPFSFilesType.MultiAccount:
                        GUICommandHandler.getInstance().clickLog("Importing Multiaccount file");
                        if (wtable.dateFormat == null)
                            wtable.dateFormat = new WrapperDate("12/12/2017");

                        importObject.dateFormat = wtable.dateFormat.format;
                        doreport = true;
                        break;
                    case OtherPFSFilesType.FinandaLegacyCA:
                        GUICommandHandler.getInstance().clickLog("Importing Other PFS File - FinandaCA");
                        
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
                        List<string> posAccs = Talremex.DataExtraction.Web.WebMacroHTMLElement.get_possible_accontIds(wtable.accExtId);
                        if (posAccs.Count > 0)
                            accountExtIdPostfix = posAccs[0];
                        doreport = true;
                        break;
                }

                if (doreport)
                {
                    #region genrate Importobject Accounts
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

                        if (!wrow.hasAmounts())
                            continue;

                        try
                        {

                            if (wtable.sf.account >= 0)
                                accountExtId = wrow.cells[wtable.sf.account].text;

                            if (ma == null || !mAccs.ContainsKey(accountExtId))
                            {
                                ma = new MoneyAccount();
                                ma.label = accountExtId;
                                ma.externalID = accountExtIdPostfix;
                                ma.currencyCode = wtable.currencyCode;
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
        public static string QIF2HTML_MultiAccount(FileInfo fi, out ImportObject importObject, string definedDateFormat = "", IProgress<double> progress = null)
        {
            string[] qfxfileAllLines = System.IO.File.ReadAllLines(fi.FullName);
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

                string line = ofxline.TrimEnd(' ').TrimStart(' ');
                if (line.Length == 0)
                    continue;
                char c = line[0];
                string l = (line.Length > 1 ? line.Substring(1) : "").Trim();




                if (line == "!InvstBnk")
                    continue;

                isRowItem = false;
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

                if (line.StartsWith("!Type:"))
                    AutoSwitch = false;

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
                if (AutoSwitch || categoryList || securityList || classList || templateList)
                    continue;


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
                        case '^': Accounts.Add(ma); accountHeader = false; continue;
                        case '!': Accounts.Add(ma); accountHeader = false; break;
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
                    if (ma.transactions.objlist.Count == 0)
                        AddHeaderForNewAccount = true;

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
                        html += "<h2>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(typeWebName) + " - " + Talremex.DataExtraction.Web.FFHTML.XMLEscape(ma.label) + " -   <span>Start Balance: " + ma.balanceStart.ToString("0.00") + "</span></h2>" + "<table nosplit=\"true\">";

                    }

                    continue;
                }

                if (isCash || isInvest)
                {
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
                            if (mt.transactionDate != "")
                                ma.addTransaction(mt);
                            mt = null;
                            isRowItem = true;
                            break;
                        case 'D':

                            WrapperDate wDate = WrapperDate.QIFtoWrapperDate(l);


                            if (wDate == null)
                                throw new Exception("Error reading date '" + l + "'. Please report the issue.");

                            DateTime saveDate = wDate.date;
                            if (saveDate.Year < 1950)
                            { if (!wrongdatefound) { wrongdatefound = true; GUICommandHandler.getInstance().clickLog("Error reading date2  '" + l+"' at qif file."); } }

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

                                wDate.format = definedDateFormat;
                                mt.transactionDate = WrapperDate.toStringSortableDate(wDate.date);
                                mt.bookingDate = mt.transactionDate;
                                mt.dorder = mt.transactionDate;
                            }

                            if (saveDateFormat && definedDateFormat.Length > 0 && definedDateFormat != "mmddyy")
                            {
                                return QIF2HTML_MultiAccount(fi, out importObject, definedDateFormat);
                            }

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
                            mt.ammount = wnTa.number;

                            mt.accas = (mt.ammount < 0 ? "e" : "i");

                            break;
                        case 'N':
                            //ckeck number
                            if (l != "")
                                mt.comments += " " + l;


                            break;
                        case 'P':

                            if (l != "")
                                mt.description = l + (mt.description.Length > 0 ? " " : "") + mt.description;
                            break;
                        case 'M':

                            if (l != "")
                                mt.user_comments = l + (mt.user_comments.Length > 0 ? " " : "") + mt.user_comments;

                            break;
                        case 'L':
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
                                if (c == '$' && isInvest)
                                {
                                    WrapperNumber wnT = new WrapperNumber(l);
                                    if (!wnT.isNumber)
                                        break;
                                    mt.ammount = wnT.number;

                                    mt.accas = (mt.ammount < 0 ? "e" : "i");
                                    break;
                                }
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
                                        if (l != "")
                                            subtrans.description = l;
                                        break;
                                    case '$':
                                        WrapperNumber wnSt = new WrapperNumber(l);
                                        if (!wnSt.isNumber)
                                            break;
                                        subtrans.ammount = wnSt.number;
                                        subtrans.accas = mt.accas != "" ? mt.accas : (subtrans.ammount < 0 ? "e" : "i");
                                        break;
                                    case '%':
                                        WrapperNumber wnSt2 = new WrapperNumber(l);
                                        if (!wnSt2.isNumber)
                                            break;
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
            importObject = new ImportObject();
            importObject.dateFormat = definedDateFormat;
            importObject.Accounts = Accounts;

            

            return html;
        }

        #endregion qif
        #region ofx

        public static string OFX2HTML_MultiAccount(FileInfo fi, out ImportObject importObject)
        {
            importObject = new ImportObject();
            List<MoneyAccount> Accounts = new List<MoneyAccount>();

            using (FileStream fs = new FileStream(fi.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {

                OFXDocumentParser OfxParser = new OFXDocumentParser();
                int rcode = OfxParser.Import((System.IO.Stream)fs, out Accounts);
                importObject.Accounts = Accounts;
                
            }
            string html = "";

            foreach (MoneyAccount ma in importObject.Accounts)
            {
                html += "<h2>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(ma.label) + " -   <span>Balance: " + ma.balance.ToString("0.00") + " Date: " + Talremex.DataExtraction.Web.FFHTML.XMLEscape(ma.balanceDate) + " </span></h2>";
                html += "<table nosplit=\"true\">";
                foreach(MoneyTransaction mt in ma.transactions.objlist)
                {
                    html += "<tr>";
                    html += "<td>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(mt.transactionDate) + "</td>";
                    html += "<td>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(mt.description) + "</td>";
                    html += "<td>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(mt.comments) + "</td>";
                    html += "<td>" + mt.ammount.ToString() + "</td>";
                    html += "</tr>";
                }
                html += "</table>";

            }
            return html;
        }


        public static string OFX2HTML_MultiAccount_Relaxed(FileInfo fi, out ImportObject importObject, IProgress<double> progress = null)
        {
            importObject = new ImportObject();
            List<MoneyAccount> Accounts = new List<MoneyAccount>();

            StreamReader filer = new StreamReader(fi.FullName);

            string allFileString = filer.ReadToEnd();
            filer.Close();
            string html = "";
            MoneyAccount ma = new MoneyAccount();
            MoneyTransaction mt = null;
            string currency = "";
            string balanceDate = "";
            string accountType = "";
            string rtag = "";
            string prev_dorder = "";
            int sdo = max_html_rows;
            string[] allLines = allFileString.Split(new string[] { "<" }, StringSplitOptions.None);


            foreach (string tline in allLines)
            {
                string[] ll= tline.Trim().Split(new string[]{">"},StringSplitOptions.RemoveEmptyEntries);
                if(ll.Length==0)
                    continue;
                string tagPrev = ll[0].ToUpper();

                string valPrev = "";
                if (ll.Length > 1) valPrev = ll[1].Replace("\n", "").Replace("\r", "").Trim();
                switch (tagPrev)
                {
                    case "BANKMSGSRSV1": 
                        accountType = "ca";
                        currency = "";
                        balanceDate = "";
                        break;
                    case "CREDITCARDMSGSRSV1":
                        accountType = "cc";
                        currency = "";
                        balanceDate = "";
                        break;
                    case "INVSTMTMSGSRSV1":
                        accountType = "inv";
                        currency = "";
                        balanceDate = "";
                        break;


                    case "CURDEF":
                        currency = valPrev;
                        break;
                    case "BROKERID":
                        ma.label += valPrev;
                        break;                    
                    case "INVACCTFROM":
                    case "CCACCTFROM":
                    case "BANKACCTFROM":
                        {
                            ma = new MoneyAccount();
                            ma.accountType = accountType;
                            ma.subType = (accountType == "ca" ? "ch" : (accountType == "cc" ? "occ" : (accountType == "inv" ? "inv" : "")));
                            ma.currencyCode = currency;
                            Accounts.Add(ma);
                            ma.setTransType(MoneyAccount.TransactionsType.Transactions);
                            ma.balanceDate = balanceDate;
                            break;
                        }


                    case "BANKTRANLIST":

                        if (Accounts.Count!=0 && Accounts[Accounts.Count-1] == ma)
                            break;
                        ma = new MoneyAccount();
                        ma.accountType = accountType;
                        ma.subType = (accountType == "ca" ? "ch" : (accountType == "cc" ? "occ" : (accountType == "inv" ? "inv" : "")));
                        ma.currencyCode = currency;
                        Accounts.Add(ma);
                        ma.balanceDate = balanceDate;
                        break;
                    case "ACCTTYPE":
                        {
                            switch (valPrev)
                            {
                                case "CHECKING":
                                    ma.accountType = "ca";
                                    ma.subType = "ch";
                                    ma.label = "Checking " + ma.label;
                                    break;
                                case "SAVINGS":
                                    ma.accountType = "inv";
                                    ma.subType = "sa";
                                    ma.label = "Savings " + ma.label;
                                    break;                                
                            }
                            break;
                        }

                    case "BANKID":
                    case "BRANCHID":
                    case "ACCTID":
                        if (ma.label.Length > 0)
                            ma.label += " ";
                        ma.label += valPrev;
                        if (ma.externalID != "")
                            ma.externalID += " ";
                        ma.externalID += valPrev;

                        break;

                    case "BALAMT":
                        if(rtag!="LEDGERBAL" && rtag!="AVAILBAL")
                            break;

                        WrapperNumber.TryParseDoubleInvariant(valPrev, out ma.balance);
                        break;
                    case "AVAILCASH":
                        WrapperNumber.TryParseDoubleInvariant(valPrev, out ma.balance);
                        break;

                    case "DTASOF":
                        if (rtag != "LEDGERBAL" && rtag!="AVAILBAL" && rtag!="INVSTMTRS")
                            break;

                        string balanceDateC = WrapperDate.OFXtoDBDate(valPrev);
                        if(balanceDateC=="")
                            break;
                        ma.balanceDate = balanceDateC;
                        balanceDate = balanceDateC;
                        if(ma.accountType=="cc")
                        {
                            sdo = max_html_rows;
                            foreach (MoneyTransaction oldtrans in ma.transactions.objlist)
                            {

                                oldtrans.dorder = balanceDateC;
                                oldtrans.sdo = "" + sdo;
                                sdo++;
                            }
                        }
                        break;

                    case "INCOME":
                    case "BUYSTOCK":
                    case "BUYMF":
                    case "SELLSTOCK":
                    case "SELLMF":
                    case "STMTTRN":
                        mt = new MoneyTransaction();
                        mt.currencyCode = ma.currencyCode;
                        break;

                    case "/INCOME":
                    case "/BUYSTOCK":
                    case "/BUYMF":
                    case "/SELLSTOCK":
                    case "/SELLMF":                    
                    case "/STMTTRN":
                        ma.addTransaction(mt);
                        mt = null;
                        break;

                    case "TOTAL":
                    case "TRNAMT":
                            WrapperNumber.TryParseDoubleInvariant(valPrev, out mt.ammount);
                        break;

                    case "NAME":
                        if (mt == null)
                            break;
                        mt.description += valPrev;
                        break;

                    case "UNITS":
                    case "UNITPRICE":
                        if (mt == null)
                            break;

                        if (mt.comments.Length > 0)
                            mt.comments += " ";
                        mt.comments += tagPrev.ToLower() + ": " + valPrev;
                        break;

                    case "TRNTYPE":
                    case "MEMO":
                        if (mt == null)
                            break;
                        if (ma.accountType == "inv")
                        {
                            if (mt.description.Length > 0)
                                mt.description += " ";
                            mt.description += valPrev;
                            break;
                        }

                        mt.comments += valPrev;
                        break;
                    case "UNIQUEID":
                        if (mt == null)
                            break;

                        mt.comments += valPrev;
                        break;
                    case "INCOMETYPE":
                    case "BUYTYPE":
                    case "SELLTYPE":
                        if (mt == null)
                            break;
                        mt.description = valPrev.Trim() + (mt.description.Length > 0 ? " " : "") + mt.description;
                        break;
                    case "CHECKNUM":
                        if (mt == null)
                            break;
                        mt.comments = valPrev.Trim() + (mt.comments.Length > 0 ? " " : "") + mt.comments;
                        break;
                    case "DTTRADE":
                    case "DTPOSTED":
                        if (mt == null)
                            break;

                        string dbDate = WrapperDate.OFXtoDBDate(valPrev);
                        if (dbDate != "")
                        {
                            mt.transactionDate = dbDate;
                            mt.bookingDate = dbDate;
                            mt.dorder = dbDate;
                        }

                        if (mt.dorder != prev_dorder)
                        {
                            sdo = max_html_rows;
                        }
                        mt.sdo = "" + sdo;
                        sdo++;
                        prev_dorder = mt.dorder;


                        break;
                }

                if (valPrev == "")
                    rtag = tagPrev;
            }


            importObject.Accounts = Accounts;

            importObject.dateFormat = "yyyymmdd";

            html = "";
            foreach (MoneyAccount mat in importObject.Accounts)
            {
                html += "<h2>" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(mat.label) + " -   <span>Balance: " + mat.balance.ToString("0.00") + " Date: " + Talremex.DataExtraction.Web.FFHTML.XMLEscape(mat.balanceDate) + " </span></h2>";
                html += "<table nosplit=\"true\" style=\"width:90%\">";
                foreach (MoneyTransaction mtt in mat.transactions.objlist)
                {
                    html += "<tr>";
                    html += "<td style=\"width:20%;border:1px solid black\">" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(mtt.transactionDate)+ "</td>";
                    html += "<td style=\"width:35%;border:1px solid black\">" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(mtt.description) + "</td>";
                    html += "<td style=\"width:30%;border:1px solid black\">" + Talremex.DataExtraction.Web.FFHTML.XMLEscape(mtt.comments) + "</td>";
                    html += "<td style=\"width:10%;border:1px solid black\">" + mtt.ammount.ToString() + "</td>";
                    html += "</tr>";
                }
                html += "</table>";

            }
            return html;
        }
        #endregion ofx
        #region PDF

        public static string PDF2HTML(FileInfo fi, IProgress<double> progress = null, Encoding encoding = null)
        {
            string html = "";

            html = PdfTextExtractor.GetText(fi.FullName);



            return html;
        }

        #endregion pdf

    }


}
