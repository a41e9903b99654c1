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
            ProgramHost.Start();
            Program.form1.Invoke(new MethodInvoker(() =>
            {
                var sii = new FFUser.signInInfo { email = email, pass = "Secret#123" };
                FFUser.signUp(sii);
                var g = GUICommandHandler.getInstance();
                g.sii = sii;
                g.initUser(sii, true);
            }));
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
    }
}
