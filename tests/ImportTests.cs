using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Talremex.DataExtraction;
using Talremex.DataExtraction.Web;
using Talremex.DataExtraction.Wrapper;
using Talremex.MoneyManager;
using Xunit;

namespace Talremex.Tests
{
    /// <summary>Importing a file of transactions (Import, ODSParser, CsvParser, the table finder).</summary>
    public class ImportTests
    {
        // Ref and Note are empty in the data rows: an ODS writes them as one cell repeated twice.
        static readonly string[][] Rows =
        {
            new[] { "Date", "Ref", "Note", "Description", "Amount" },
            new[] { "03/01/2024", "", "", "Coffee shop", "-4.50" },
            new[] { "15/01/2024", "", "", "Salary", "1,200.00" },
            new[] { "20/01/2024", "", "", "Rent", "-800.00" },
        };

        static string Temp(string ext) => Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N") + ext);

        static string Write(string ext, string tag, params string[] sheets)
        {
            string p = Temp(ext);
            if (ext == ".xls" || ext == ".xlsx")
            {
                IWorkbook wb = ext == ".xls" ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
                foreach (string name in sheets)
                {
                    ISheet sh = wb.CreateSheet(name);
                    for (int r = 0; r < Rows.Length; r++)
                    {
                        IRow row = sh.CreateRow(r);
                        for (int c = 0; c < Rows[r].Length; c++)
                            if (Rows[r][c] != "") row.CreateCell(c).SetCellValue(Rows[r][c] + (r > 0 && c == 3 ? tag + (sheets.Length > 1 ? " " + name : "") : ""));
                    }
                }
                using (var fs = File.Create(p)) wb.Write(fs);
            }
            else if (ext == ".ods")
            {
                const string cell = "<table:table-cell><text:p>{0}</text:p></table:table-cell>";
                var sb = new StringBuilder("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:spreadsheet><table:table table:name=\"S\">");
                foreach (var r in Rows)
                    sb.Append("<table:table-row>" + string.Format(cell, r[0]) + (r[1] == "" ? "<table:table-cell table:number-columns-repeated=\"2\"/>" : string.Format(cell, r[1]) + string.Format(cell, r[2]))
                        + string.Format(cell, r[3] + (r[1] == "" ? tag : "")) + string.Format(cell, r[4]) + "<table:table-cell table:number-columns-repeated=\"1000\"/></table:table-row>");
                sb.Append("</table:table></office:spreadsheet></office:body></office:document-content>");
                using (var zs = new ZipOutputStream(File.Create(p)))
                {
                    zs.PutNextEntry(new ZipEntry("content.xml"));
                    byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
                    zs.Write(b, 0, b.Length);
                }
            }
            else if (ext == ".htm")
                File.WriteAllText(p, "<html><body><p>Statement</p><table>" + string.Concat(Rows.Select((r, i) => "<tr>" + string.Concat(r.Select(c => i == 0 ? "<th>" + c + "</th>" : "<td>" + c.Replace("shop", "&amp; shop") + (c == r[3] ? tag : "") + "</td>")) + "</tr>")) + "</table></body></html>");
            else
                File.WriteAllText(p, string.Join("\n", Rows.Select(r => string.Join(ext == ".tsv" ? "\t" : ",", r.Select((c, i) => "\"" + c + (i == 3 && r != Rows[0] ? tag : "") + "\"")))));
            return p;
        }

        static List<MoneyTransaction> Recognise(List<Dictionary<string, string>> raw)
        {
            var w = new WebWrapper();
            w.addFinancialData_FromRawRows(raw, "ca");
            Assert.Single(w.dataTables);
            return ((WrapperFinancialTable)w.dataTables[0]).getTransactions(null, false).objlist.ToList();
        }

        static void AssertTransactions(IEnumerable<MoneyTransaction> ts, string descSuffix = "")
        {
            Assert.Equal(new[] { "2024-01-03", "2024-01-15", "2024-01-20" }, ts.Select(t => t.transactionDate).OrderBy(d => d));
            var byDate = ts.ToDictionary(t => t.transactionDate);
            Assert.Equal(-4.5, byDate["2024-01-03"].ammount);
            Assert.Equal(1200, byDate["2024-01-15"].ammount);
            Assert.Equal(-800, byDate["2024-01-20"].ammount);
            Assert.Equal("Salary" + descSuffix, byDate["2024-01-15"].description);
        }

        const string Email = "import@example.com";

        static string SignIn()
        {
            ServerStandInHost.SignIn(Email, "pw-import");
            return ServerStandInHost.Current().encemail;
        }

        static List<System.Data.DataRow> Transactions(string encemail)
        {
            var all = new Dictionary<string, object>();
            var table = Database.UsersData.getDBCommands(encemail).db.SelectAll("transactions", ref all);
            return table == null ? new List<System.Data.DataRow>() : table.Rows.Cast<System.Data.DataRow>().ToList();
        }

        static List<System.Data.DataRow> WaitFor(string encemail, Func<List<System.Data.DataRow>, bool> done)
        {
            var until = DateTime.Now.AddSeconds(3);
            while (!done(Transactions(encemail)) && DateTime.Now < until) System.Threading.Thread.Sleep(100);
            return Transactions(encemail);
        }

        /// <summary>Takes table 0 the program found, as the page does with what dataTablesFound gives it.</summary>
        static string FoundTable()
        {
            var t = (WrapperFinancialTable)Program.form1.contoBrowser1.webMacroInteraction.wrapper.dataTables[0];
            var rows = t.rows;
            t.rows = null;
            string layout = new CBJSONSerializer().Serialize(t);
            t.rows = rows;
            return new CBJSONSerializer().Serialize(new[] { "0*@!**@!*" + layout });
        }

        [Fact]
        public void TheImportJobLeavesEachFilesTransactionsInTheAccountOnce()
        {
            string user = SignIn();
            Assert.Contains("-1252\"", ProgramHost.Command("getEncodingsOptions"));
            foreach (string ext in new[] { ".csv", ".xls", ".xlsx", ".ods", ".htm" })
            {
                string file = Write(ext, " " + ext, "S");
                for (int again = 0; again < 2; again++)
                {
                    Assert.Equal("ok", ProgramHost.Command("openFile", file));
                    ProgramHost.Command("findFinancialData", "{\"isfileimp\":\"true\",\"impAccType\":\"ca\"}");
                    ProgramHost.Command("addFinancialData", FoundTable());
                }
            }
            foreach (string file in new[] { WriteQif(" .qif"), WriteOfx(" .ofx") })
                for (int again = 0; again < 2; again++)
                {
                    Assert.Contains("\"newTrans\":3", ProgramHost.Command("setImportEncoding", "{\"enc\":\"windows-1252\",\"impfn\":\"" + file + "\"}"));
                    ProgramHost.Command("do_impobj", "[]");
                    // do_impobj stores on a task of its own: wait for the rows, and give the repeat time to add any
                    WaitFor(user, ts => ts.Count(t => t["description"].ToString().EndsWith(Path.GetExtension(file))) >= 3 + again);
                }
            var rows = Transactions(user);
            foreach (string ext in new[] { ".csv", ".xls", ".xlsx", ".ods", ".htm", ".qif", ".ofx" })
            {
                var ts = rows.Where(t => t["description"].ToString().EndsWith(" " + ext)).OrderBy(t => t["transactionDate"]).ToList();
                Assert.Equal(new[] { "2024-01-03", "2024-01-15", "2024-01-20" }, ts.Select(t => t["transactionDate"].ToString()));
                Assert.Equal(new[] { "-4.5", "1200", "-800" }, ts.Select(t => t["ammount"].ToString()));
                string coffee = ext == ".htm" ? "Coffee & shop" : ext == ".qif" || ext == ".ofx" ? "Caf\u00e9 shop" : "Coffee shop";
                Assert.Equal(new[] { coffee, "Salary", "Rent" }.Select(d => d + " " + ext), ts.Select(t => t["description"].ToString()));
                Assert.Single(ts.Select(t => t["accountID"]).Distinct());
            }

            // an import that fails on its own task (here on an argument that is no list) is logged
            ProgramHost.Command("do_impobj", "x");
            string log = ServerStandInHost.Server.Data("reports", "logError.log");
            Assert.True(ServerStandInHost.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Command=do_impobj")));

            string noTable = Temp(".csv"), unknown = Temp(".xyz"), gseq = Temp(".gseq");
            File.WriteAllText(noTable, "hello\nworld\n");
            File.WriteAllText(unknown, "a,b\n1,2\n");
            File.WriteAllText(gseq, "{\"docid\":\"6001\",\"domain\":\"bank6.example\",\"sequence\":\"steps\"}");
            Assert.Equal("excelerror", ProgramHost.Command("openFile", noTable));
            Assert.Equal("extnotsupported .xyz", ProgramHost.Command("openFile", unknown));
            Assert.Equal("importseq", ProgramHost.Command("openFile", gseq));
            var where = new Dictionary<string, object> { { "docid", "6001" } };
            var site = Database.UsersData.getDBCommands(user).db.SelectWhere("moneywebsites", where);
            Assert.Equal("bank6.example", site.Rows[0]["domain"]);
            Assert.False(site.Columns.Contains("sequence") && site.Rows[0]["sequence"].ToString() != "");
        }

        [Theory]
        [InlineData(".csv")]
        [InlineData(".tsv")]
        [InlineData(".xls")]
        [InlineData(".xlsx")]
        [InlineData(".ods")]
        [InlineData(".htm")]
        public void EachReaderGivesTheFileRowsAndTheTableFinderItsTransactions(string ext)
        {
            ProgramHost.Start();
            string file = Write(ext, "", "S");
            List<Dictionary<string, string>> raw;
            if (ext == ".htm")
                raw = Import.HTML2RawRows(new FileInfo(file));
            else
            {
                Assert.NotEqual("", Import.getHtml(file, out ImportObject io, "en-US"));
                raw = io.rawRows;
            }
            Assert.Equal(Rows.Length, raw.Count);
            for (int r = 0; r < Rows.Length; r++)
                for (int c = 0; c < Rows[r].Length; c++)
                    Assert.Equal(Rows[r][c], raw[r].TryGetValue(c.ToString(), out string v) ? v.Replace("& ", "") : "");
            AssertTransactions(Recognise(raw));
        }

        [Fact]
        public void EachSheetOfAWorkbookIsATableOfItsOwn()
        {
            ProgramHost.Start();
            foreach (string ext in new[] { ".xls", ".xlsx" })
            {
                string html = Import.getHtml(Write(ext, "", "A", "B"), out ImportObject io, "en-US");
                Assert.Contains("<h2>A</h2>", html);
                Assert.Contains("<h2>B</h2>", html);
                Assert.Equal(2 * Rows.Length, html.Split(new[] { "<tr>" }, StringSplitOptions.None).Length - 1);
                Assert.Equal(2 * Rows.Length, io.rawRows.Count);
            }
        }

        static readonly Encoding latin = Encoding.GetEncoding(1252);

        static string WriteQif(string tag)
        {
            string qif = Temp(".qif");
            File.WriteAllText(qif, "!Type:Bank\nD01/03/2024\nT-4.50\nPCaf\u00e9 shop" + tag + "\n^\nD01/15/2024\nT1,200.00\nPSalary" + tag + "\n^\nD01/20/2024\nT-800.00\nPRent" + tag + "\n^\n", latin);
            return qif;
        }

        static string WriteOfx(string tag)
        {
            string ofx = Temp(".ofx");
            File.WriteAllText(ofx, "OFXHEADER:100\nDATA:OFXSGML\n\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>USD<BANKACCTFROM><BANKID>123<ACCTID>456<ACCTTYPE>CHECKING</BANKACCTFROM><BANKTRANLIST>"
                + "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20240103<TRNAMT>-4.50<NAME>Caf\u00e9 shop" + tag + "</STMTTRN><STMTTRN><TRNTYPE>CREDIT<DTPOSTED>20240115120000<TRNAMT>1200.00<NAME>Salary" + tag + "</STMTTRN>"
                + "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20240120<TRNAMT>-800<NAME>Rent" + tag + "</STMTTRN></BANKTRANLIST><LEDGERBAL><BALAMT>395.50<DTASOF>20240131</LEDGERBAL></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>", latin);
            return ofx;
        }

        [Fact]
        public void AFileNamedXlsxThatIsNoWorkbookAnswersExcelerrorAndTheProgramGoesOn()
        {
            // the GUI example as its own process: the test host would outlive what ends the program
            string user = SignIn(), notABook = Temp(".xlsx"), output;
            File.WriteAllText(notABook, "hello\nworld\n");
            int code = PlanAndReportTests.RunExample("signIn {\"email\":\"" + Email + "\",\"pass\":\"pw-import\",\"rmb\":false}\nopenFile " + notABook + "\ngetLastUser\nexit\n", out output, user);
            Assert.Contains("openFile -> excelerror", output);
            Assert.Contains("getLastUser -> " + Email, output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void AnOfx2StatementsLedgerBalanceIsStoredAsTheAccountsBalanceAndDate()
        {
            string user = SignIn();
            string ofx = Temp(".ofx");
            File.WriteAllText(ofx, "<?xml version=\"1.0\"?>\n<?OFX OFXHEADER=\"200\" VERSION=\"211\"?>\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>USD</CURDEF>"
                + "<BANKACCTFROM><BANKID>123</BANKID><ACCTID>ofx2-789</ACCTID><ACCTTYPE>CHECKING</ACCTTYPE></BANKACCTFROM><BANKTRANLIST><STMTTRN><TRNTYPE>DEBIT</TRNTYPE>"
                + "<DTPOSTED>20240103</DTPOSTED><TRNAMT>-4.50</TRNAMT><NAME>Shop ofx2</NAME></STMTTRN></BANKTRANLIST>"
                + "<LEDGERBAL><BALAMT>395.50</BALAMT><DTASOF>20240131</DTASOF></LEDGERBAL></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>");
            ProgramHost.Command("setImportEncoding", "{\"enc\":\"windows-1252\",\"impfn\":\"" + ofx + "\"}");
            ProgramHost.Command("do_impobj", "[]");
            string acc = WaitFor(user, ts => ts.Any(t => t["description"].ToString() == "Shop ofx2")).Single(t => t["description"].ToString() == "Shop ofx2")["accountID"].ToString();
            var row = Database.UsersData.getDBCommands(user).db.SelectAll("moneyaccounts").Rows.Cast<System.Data.DataRow>().Single(r => r["docid"].ToString() == acc);
            Assert.Equal("2024-01-31", row["balanceDate"].ToString());
            Assert.Equal("395.5", row["balance"].ToString());
        }

        [Fact]
        public void QifAndOfxGiveAccountsReadInTheChosenEncoding()
        {
            ProgramHost.Start();
            string qif = WriteQif(""), ofx = WriteOfx("");
            foreach (string file in new[] { qif, ofx })
            {
                Assert.True(new WrapperDate("31/12/2023").isDate); // the last format read before is day-first
                Import.getHtml(file, out ImportObject io, "en-US", null, latin);
                Assert.Single(io.Accounts);
                var ts = io.Accounts[0].transactions.objlist;
                Assert.Equal("Caf\u00e9 shop", ts.Single(t => t.ammount == -4.5).description);
                Assert.Equal(file == qif ? "mmddyy" : "yyyymmdd", io.dateFormat);
                Assert.Equal(new[] { -800.0, -4.5, 1200 }, ts.Select(t => t.ammount).OrderBy(a => a));
            }
        }

        [Theory]
        [InlineData("31/12/2023")]
        [InlineData("12/31/2023")]
        [InlineData("2023-12-31")]
        [InlineData("31.12.23")]
        [InlineData("31 Dec 2023")]
        [InlineData("Dec 31, 2023")]
        public void DatesReadDayFirstMonthFirstAndWithMonthNames(string text)
        {
            var d = new WrapperDate(text);
            Assert.True(d.isDate);
            Assert.Equal("2023-12-31", WrapperDate.toStringSortableDate(d.date));
        }

        [Theory]
        [InlineData("$1,234.56", 1234.56, "$")]
        [InlineData("1.234,56 \u20ac", 1234.56, "\u20ac")]
        [InlineData("-12.50", -12.5, "")]
        [InlineData("(12.50)", -12.5, "")]
        [InlineData("12.50-", -12.5, "")]
        [InlineData("\u221212.50", -12.5, "")]
        [InlineData("12.50 DR", -12.5, "")]
        [InlineData("-\u00a312", -12, "\u00a3")]
        [InlineData(".125", 0.125, "")]
        public void AmountsReadWithCurrencySignsAndEachMinusForm(string text, double number, string currency)
        {
            var n = new WrapperNumber(text);
            Assert.True(n.isNumber);
            Assert.Equal(number, n.number, 6);
            Assert.Equal(currency, n.currencyText);
        }

        [Fact]
        public void APdfGivesItsText()
        {
            ProgramHost.Start();
            string pdf = Temp(".pdf");
            var doc = new PdfSharp.Pdf.PdfDocument();
            doc.AddPage().Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("BT /F1 12 Tf 72 700 Td (03/01/2024 Coffee shop -4.50) Tj ET"));
            doc.Save(pdf);
            Assert.Contains("03/01/2024 Coffee shop -4.50", Import.getHtml(pdf, out ImportObject io, "en-US"));
        }
    }
}
