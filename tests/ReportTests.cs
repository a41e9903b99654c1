using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NPOI.XSSF.UserModel;
using Talremex.GUI;
using Xunit;

namespace Talremex.Tests
{
    public class ReportTests
    {
        const string Html = "<html><body><h1>Balances</h1><table><tr><td>Cash</td><td>100</td></tr></table></body></html>";
        const string Ss = "\"ss\":{\"sheets\":[[[\"Account\",\"Balance\"],[\"Cash\",\"100\"],[{\"txt\":\"Receipt\",\"flnk\":\"a1.pdf\"},\"5\"]]],\"names\":[\"Balances\"]}";
        static readonly string Dir = Path.Combine(ProgramHost.Home, "reports");

        static string Report(string extra = "")
        {
            return "{\"html\":\"" + Html + "\"," + Ss + extra + "}";
        }

        static void SignIn(string email)
        {
            ServerStandInHost.SignIn(email, "Secret#123");
        }

        // Sends a command that opens the program's save dialog and answers the dialog with path.
        static string SaveAs(string path, string command, string argument)
        {
            new Thread(() =>
            {
                for (int i = 0; i < 400; i++)
                {
                    Thread.Sleep(50);
                    Form f = null;
                    Program.form1.Invoke(new MethodInvoker(() => f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "DialogForm" && x.Visible)));
                    if (f == null) continue;
                    f.BeginInvoke(new MethodInvoker(() =>
                    {
                        var all = new List<Control>();
                        void walk(Control c) { foreach (Control k in c.Controls) { all.Add(k); walk(k); } }
                        walk(f);
                        all.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
                        all.OfType<Button>().First(b => b.Text == "Save").PerformClick();
                    }));
                    return;
                }
            }) { IsBackground = true }.Start();
            return ProgramHost.Command(command, argument);
        }

        static string PdfText(string path)
        {
            var p = Process.Start(new ProcessStartInfo("pdftotext", "\"" + path + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }

        // Accounts and transactions the user made, stored through the program's own data layer.
        static void AddRows(string table, params Dictionary<string, object>[] rows)
        {
            Program.form1.Invoke(new MethodInvoker(() =>
            {
                var dbc = Talremex.Database.UsersData.getDBCommands(GUICommandHandler.getInstance().sii.encemail);
                foreach (var row in rows)
                {
                    var r = new Dictionary<string, object>(row);
                    dbc.CreateTable(table, r);
                    dbc.insert(table, ref r);
                }
            }));
        }

        static Dictionary<string, object> Account(string docid, string label, string type, string balance, string prt = "", string nwinc = "True")
        {
            return new Dictionary<string, object> { { "docid", docid }, { "label", label }, { "accountType", type }, { "balance", balance }, { "currencyCode", "EUR" }, { "prt", prt }, { "NWinc", nwinc }, { "balanceDate", "2026-03-10" } };
        }

        [Fact]
        public void SaveReportAsWritesEachOfTheFiveFormats()
        {
            SignIn("report1@example.com");
            Directory.CreateDirectory(Dir);
            foreach (var ext in new[] { "pdf", "htm", "csv", "xlsx", "glt" })
            {
                SaveAs(Path.Combine(Dir, "saved." + ext), "saveReportAs", Report(",\"ext\":\"" + ext + "\""));
            }

            string pdf = PdfText(Path.Combine(Dir, "saved.pdf"));
            Assert.Contains("Balances", pdf);
            Assert.Contains("Cash 100", pdf);
            Assert.Equal(Html, File.ReadAllText(Path.Combine(Dir, "saved.htm")));
            Assert.Equal(new[] { "\"Account\",\"Balance\"", "\"Cash\",\"100\"", "\"Receipt\",\"5\"" }, File.ReadAllLines(Path.Combine(Dir, "saved.csv")));
            using (var fs = File.OpenRead(Path.Combine(Dir, "saved.xlsx")))
            {
                var sheet = new XSSFWorkbook(fs).GetSheet("Balances");
                Assert.Equal(100, sheet.GetRow(1).GetCell(1).NumericCellValue);
                Assert.Equal("Receipt", sheet.GetRow(2).GetCell(0).StringCellValue);
                Assert.Equal("attachments/a1.pdf", sheet.GetRow(2).GetCell(0).Hyperlink.Address);
            }
            Assert.Equal("PK", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(Dir, "saved.glt")), 0, 2));

            SaveAs(Path.Combine(Dir, "upper.PDF"), "saveReportAs", Report(",\"ext\":\"pdf\""));
            Assert.Contains("Balances", PdfText(Path.Combine(Dir, "upper.PDF")));
        }

        [Fact]
        public void OpeningASavedGltGivesTheSameReportAndRefusesAUserNotAllowed()
        {
            SignIn("report2@example.com");
            Directory.CreateDirectory(Dir);
            string glt = Path.Combine(Dir, "open.glt"), other = Path.Combine(Dir, "other.glt");
            SaveAs(glt, "saveReportAs", Report(",\"ext\":\"glt\""));
            SaveAs(other, "saveReportAs", Report(",\"ext\":\"glt\",\"owner\":\"someone@example.com\",\"allowed\":\"friend@example.com\""));
            var start = DateTime.Now.AddSeconds(-1);

            ProgramHost.Command("openFile", glt);

            var opened = new DirectoryInfo(Path.GetTempPath()).GetDirectories("*Dir").Where(d => d.LastWriteTime >= start)
                .Select(d => Path.Combine(d.FullName, "RenvavikReport.htm")).Where(File.Exists).ToList();
            Assert.Single(opened);
            Assert.Equal(Html, File.ReadAllText(opened[0]));
            Assert.Equal("notallowed", ProgramHost.Command("openFile", other));
        }

        [Fact]
        public void WrongGltPasswordIsRefused()
        {
            SignIn("report3@example.com");
            Assert.NotEqual("ok", ProgramHost.Command("verifyGltPass", "wrong-password"));
            Assert.Equal("ok", ProgramHost.Command("verifyGltPass", "Secret#123"));
        }

        [Fact]
        public void EmailedReportArrivesWithItsPdfAttachment()
        {
            SignIn("report4@example.com");
            string box = Path.Combine(ProgramHost.Home, "smtp");
            using (new SmtpStandIn.SmtpServer(2525, box))
            {
                string rsp = ProgramHost.Command("sendRprtEmail", Report(",\"fileformat\":\"pdf\",\"emailto\":\"boss@example.com\",\"emailsubj\":\"March report\",\"emailcont\":\"See attached\""));
                Assert.Equal("ok", rsp);
                var until = DateTime.Now.AddSeconds(30);
                while (Directory.GetFiles(box, "*.eml").Length == 0 && DateTime.Now < until) Thread.Sleep(100);
            }
            string eml = File.ReadAllText(Directory.GetFiles(box, "*.eml").Single());
            Assert.Contains("X-Envelope-To: <boss@example.com>", eml);
            Assert.Contains("Subject: March report", eml);
            Assert.Contains("Reply-To: report4@example.com", eml);
            // The report's PDF, attached (Mono names the attachment after its temp file, not RenvavikReport.pdf).
            Assert.Matches("content-disposition: attachment; size=[0-9]+; filename=[^\\r\\n]*\\.pdf\\r\\n\\r\\nJVBERi0", eml);
        }

        [Fact]
        public void ExportAllToExcelWritesEachTransactionWithItsAccount()
        {
            SignIn("report5@example.com");
            AddRows("moneyaccounts", Account("501", "Savings", "sa", "250.5"));
            AddRows("transactions", new Dictionary<string, object> { { "docid", "511" }, { "accountID", "501" }, { "dorder", "2026-03-05" }, { "transactionDate", "2026-03-05" },
                { "description", "Salary" }, { "currencyCode", "EUR" }, { "ammount", "100" }, { "originalCurrency", "" }, { "originalAmount", "" }, { "balance", "250.5" },
                { "comments", "" }, { "user_comments", "" }, { "accas", "" }, { "categories", "" }, { "accasID", "" }, { "seclbl", "" } });
            var start = DateTime.Now.AddSeconds(-1);

            ProgramHost.Command("exportAllToExcel", "");

            var file = new DirectoryInfo(Talremex.Database.GlobalData.MyDocumentsRenvavik).GetFiles("RenvavikExport*.xlsx").Where(f => f.LastWriteTime >= start).OrderBy(f => f.LastWriteTime).Last();
            using (var fs = file.OpenRead())
            {
                var sheet = new XSSFWorkbook(fs).GetSheet("transactions");
                Assert.Equal("desc", sheet.GetRow(0).GetCell(2).StringCellValue);
                Assert.Equal("Salary", sheet.GetRow(1).GetCell(2).StringCellValue);
                Assert.Equal(100, sheet.GetRow(1).GetCell(4).NumericCellValue);
                Assert.Equal(new DateTime(2026, 3, 5), sheet.GetRow(1).GetCell(0).DateCellValue);
                Assert.Equal("Savings", sheet.GetRow(1).GetCell(13).StringCellValue);
            }
            file.Delete();
        }

        [Fact]
        public void AccountsSummaryTakesNetWorthAccountsOfThePortfolioAndLeavesCardsOut()
        {
            SignIn("report6@example.com");
            AddRows("moneyaccounts", Account("601", "Savings", "sa", "250.5", "home"), Account("602", "Card", "cc", "-40", "home"),
                Account("603", "Hidden", "sa", "70", "home", "False"), Account("604", "Pension", "sa", "900", "work"));

            string all = ProgramHost.Command("GetAccountsSummary", "1***2026***12***2026***all***");
            Assert.Contains("\"name\":\"Savings\"", all);
            Assert.Contains("\"name\":\"Pension\"", all);
            Assert.DoesNotContain("Card", all);
            Assert.DoesNotContain("Hidden", all);
            Assert.Equal("[{\"accType\":\"sa\",\"curr\":\"EUR\",\"accdocid\":\"601\",\"name\":\"Savings\",\"startdate\":\"2026-01-01\",\"enddate\":\"2026-03-10\",\"startbal\":250.5,\"endbal\":250.5}]",
                ProgramHost.Command("GetAccountsSummary", "1***2026***12***2026***home***"));
            Assert.DoesNotContain("Savings", ProgramHost.Command("GetAccountsSummary", "1***2026***12***2026***all***604"));
        }

        [Fact]
        public void AReportMailOverTheSizeLimitGoesInPartsEachWithSenderAndRecipient()
        {
            SignIn("report7@example.com");
            string tat = null;
            Program.form1.Invoke(new MethodInvoker(() => tat = Path.Combine(Talremex.Database.UsersData.getUserLocalDir(GUICommandHandler.getInstance().sii.encemail, true), "tat")));
            Directory.CreateDirectory(tat);
            var random = new Random(8);
            foreach (var name in new[] { "big1.pdf", "big2.pdf" })
            {
                // A page holding an image of noise: about 11 MB that no compression shrinks.
                using (var bmp = new System.Drawing.Bitmap(2200, 1700))
                using (var png = new MemoryStream())
                using (var doc = new PdfSharp.Pdf.PdfDocument())
                {
                    var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, 2200, 1700), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    var bytes = new byte[data.Stride * data.Height];
                    random.NextBytes(bytes);
                    for (int i = 3; i < bytes.Length; i += 4) bytes[i] = 255;
                    System.Runtime.InteropServices.Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                    bmp.UnlockBits(data);
                    bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    using (var g = PdfSharp.Drawing.XGraphics.FromPdfPage(doc.AddPage()))
                        g.DrawImage(PdfSharp.Drawing.XImage.FromStream(png), 0, 0, 500, 400);
                    doc.Save(Path.Combine(tat, name));
                }
            }
            string box = Path.Combine(ProgramHost.Home, "smtp-split");
            using (new SmtpStandIn.SmtpServer(2525, box))
            {
                Assert.Equal("ok", ProgramHost.Command("sendRprtEmail", Report(",\"att\":\"big\",\"incAtt\":\"True\",\"fileformat\":\"pdf\",\"emailto\":\"boss@example.com\",\"emailsubj\":\"Big\",\"emailcont\":\"\"")));
                var until = DateTime.Now.AddSeconds(60);
                while (Directory.GetFiles(box, "*.eml").Length < 2 && DateTime.Now < until) Thread.Sleep(100);
                Thread.Sleep(500);
            }
            var mails = Directory.GetFiles(box, "*.eml").OrderBy(f => f).Select(File.ReadAllText).ToList();
            Assert.Equal(2, mails.Count);
            Assert.All(mails, m => Assert.Contains("From: \"Renvavik\" <sender@moneyapp.example>", m));
            Assert.All(mails, m => Assert.Contains("X-Envelope-To: <boss@example.com>\r\n", m));
            Assert.Contains("Subject: Big - 1\r\n", mails[0]);
            Assert.Contains("Subject: Big\r\n", mails[1]);
            Assert.Equal(new[] { "big1.pdf", "big2.pdf" }, mails.Select(m => System.Text.RegularExpressions.Regex.Match(m, "filename=(big[12].pdf)").Groups[1].Value).OrderBy(n => n));
        }

        [Fact]
        public void AUserErrorReportIsMailedToSupport()
        {
            SignIn("report8@example.com");
            string box = Path.Combine(ProgramHost.Home, "smtp-support");
            // FFMailMessage mails to SmtpHost on SmtpPort
            using (new SmtpStandIn.SmtpServer(2525, box))
            {
                ProgramHost.Command("reportError", "{\"usrdesc\":\"The March report is empty\",\"str\":\"\"}");
                ServerStandInHost.WaitFor(() => Directory.GetFiles(box, "*.eml").Length > 0);
            }
            string eml = File.ReadAllText(Directory.GetFiles(box, "*.eml").Single());
            Assert.Contains("X-Envelope-To: <support-team@mail.example>", eml);
            Assert.Contains("Subject: UserErrorReport_viaEmail", eml);
            string body = Encoding.UTF8.GetString(Convert.FromBase64String(eml.Substring(eml.IndexOf("\r\n\r\n") + 4).Trim()));
            Assert.Contains("The March report is empty", body);
            Assert.Contains("report8@example.com", body);
        }
    }
}
