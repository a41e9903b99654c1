using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using mshtml;
using Talremex.Database;
using Talremex.GUI;
using Talremex.MoneyManager;
using Talremex.DataExtraction.Web;
using Talremex.DataExtraction.Wrapper;
using Xunit;

namespace Talremex.Tests
{
    /// <summary>
    /// Bank sites. The rules of table finding and element matching run on pages made
    /// here, parsed by the document stand-in (stubs/mshtmlDocument.cs).
    /// </summary>
    public class WebSitesTests
    {
        const string TransactionsPage = @"<html><head><title>My Bank - Current account</title></head><body>
<div id='top'><span>Statement date: 15/03/2024</span> <span>Balance due: 1,234.56</span></div>
<table id='tx'>
<tr><th>Date</th><th>Description</th><th>Debit</th><th>Credit</th><th>Balance</th></tr>
<tr><td>01/03/2024</td><td>Coffee shop</td><td>12.50</td><td></td><td>987.50</td></tr>
<tr><td>03/03/2024</td><td>Salary</td><td></td><td>2,000.00</td><td>2,987.50</td></tr>
<tr><td>05/03/2024</td><td>Supermarket</td><td>150.25</td><td></td><td>2,837.25</td></tr>
<tr><td>09/03/2024</td><td>Electricity bill</td><td>80.00</td><td></td><td>2,757.25</td></tr>
</table></body></html>";
        const string CardPage = @"<html><body><div id='cards'>
<div class='line'><span>02/03/2024</span><span>Book store</span><span>45.90</span></div>
<div class='line'><span>04/03/2024</span><span>Petrol station</span><span>60.00</span></div>
<div class='line'><span>07/03/2024</span><span>Restaurant</span><span>88.20</span></div>
<div class='line'><span>11/03/2024</span><span>Pharmacy</span><span>19.99</span></div>
</div></body></html>";
        // the bank site of the recordings: on this machine, where nothing answers
        public const string SiteUrl = "http://127.0.0.1:9/";
        const string NonePage = "<html><body><h1>Welcome</h1><p>Log in to see your accounts.</p><form><input name='user'></form></body></html>";
        const string LoginPage = @"<html><head><title>My Bank - Sign in</title></head><body><form id='f'>
<div><label>User name</label><input id='u1' name='user' type='text'></div>
<div><label>Password</label><input id='p1' name='pass' type='password'></div>
<input type='submit' id='go' value='Sign in'></form></body></html>";
        const string LoginPageChanged = @"<html><head><title>My Bank - Sign in</title></head><body><div class='banner'>News</div><form id='f'>
<div><label>User name</label><input id='u1x' name='user' type='text'></div>
<div><label>Password</label><input id='p1x' name='pass' type='password'></div>
<input type='submit' id='go' value='Sign in'></form></body></html>";

        [Fact]
        public void KnownSitesAreListedAndFoundByName()
        {
            ProgramHost.Start();
            var ps = UsersData.getGlobalDBCommands("ps");
            foreach (var name in new[] { "mybank", "savingsunion" })
            {
                var site = new Dictionary<string, object> { { "domain", name + ".example" }, { "desc", name + " online" }, { "desc_loc", name }, { "seqid", "seq-" + name } };
                ps.insert("publicsites", ref site);
            }
            string banks = ProgramHost.Command("getBanksList");
            Assert.Contains("mybank.example", banks);
            Assert.Contains("savingsunion.example", banks);
            string found = ProgramHost.Command("getPublicWebsites", "https://mybank.example/login");
            Assert.Contains("mybank.example", found);
            Assert.DoesNotContain("savingsunion", found);
            Assert.Equal("", ProgramHost.Command("getPublicWebsites", "nosuchbank"));
        }

        /// <summary>
        /// Records a site as the recorder does while the user signs in and picks the table (the
        /// program's browser shows no page here, so the recorder's report to the page is raised for
        /// each step of a recording made on the pages), then saves it as the page does.
        /// </summary>
        static string RecordAndSave(string user, string password)
        {
            ProgramHost.Command("openURL", SiteUrl + "login");
            var wmi = Program.form1.contoBrowser1.webMacroInteraction;
            var recorded = (Delegate)typeof(WebMacroInteraction).GetField("onWebActionRecorded", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wmi);
            Program.form1.Invoke(new MethodInvoker(() => Record(user, password, seq => { wmi.sequence = seq; recorded.DynamicInvoke(wmi, EventArgs.Empty); })));
            return ProgramHost.Command("setWebSequence", "");
        }

        static string StoredRow(FFUser.signInInfo sii, string table, string docid)
        {
            var rows = UsersData.getDBCommands(sii.encemail).db.SelectWhere(table, new Dictionary<string, object> { { "docid", docid } });
            return rows == null ? "" : string.Join("|", rows.Rows.Cast<System.Data.DataRow>().SelectMany(r => r.ItemArray));
        }

        [Fact]
        public void ASavedSiteLoadsBackTheSameWithItsCredentialsEncryptedAndIsRemovedPartByPart()
        {
            ServerStandInHost.SignIn("websites@example.com", "pw-websites");
            var sii = ServerStandInHost.Current();
            string docid = RecordAndSave("alice", "s3cret");
            var site = new MoneyWebSite(docid, sii);
            var recorded = Record("alice", "s3cret");
            Assert.Equal("127.0.0.1", site.domain);
            Assert.Equal(recorded.getSequences().Select(l => string.Join(",", l.Select(a => a.actionType + a.wmHTMLElement?.XPath))),
                         site.sequence.getSequences().Select(l => string.Join(",", l.Select(a => a.actionType + a.wmHTMLElement?.XPath))));
            Assert.Equal(recorded.getLoginCredentialsJSON(false, false), site.sequence.getLoginCredentialsJSON(false, false));
            Assert.Contains("s3cret", site.sequence.getLoginCredentialsJSON(false, false));
            Assert.Equal("acc1", site.accs.Trim(','));
            Assert.Equal("acc1", site.sequence.getAccountsIDs().Trim(','));
            Assert.Contains("\\\"title\\\":\\\"User name\\\"", ProgramHost.Command("getSeq", docid));
            // the password is kept only inside the encrypted sequence, which hides the user name too
            Assert.DoesNotContain("s3cret", StoredRow(sii, "moneywebsites", docid) + StoredRow(sii, "sequences", docid));
            Assert.DoesNotContain("alice", StoredRow(sii, "sequences", docid));
            // a frequency chosen after the site's login is played again is kept with the site
            ProgramHost.Command("Autologin", docid);
            Assert.Equal(docid, ProgramHost.Command("setWebSequence", ",,weekly"));
            Assert.Equal("weekly", new MoneyWebSite(docid, sii).freq);
            ProgramHost.Command("web_close_all");

            string dic = "{\"domain\":\"mybank.example\",\"loginNum\":\"0\",\"desc\":\"My Bank\",\"credArr\":[{\"type\":\"text\",\"value\":\"bob\"},{\"type\":\"password\",\"value\":\"pw2\"}]}";
            Assert.Equal("ok", ProgramHost.Command("saveAutodwn", dic));
            var auto = UsersData.getDBCommands(sii.encemail).db.SelectWhere("moneywebsites", new Dictionary<string, object> { { "domain", "\"mybank.example\"" } });
            var autoSite = new MoneyWebSite(auto.Rows[0], sii);
            Assert.Contains("pw2", autoSite.getJsonCredentials(sii));
            Assert.DoesNotContain("pw2", StoredRow(sii, "moneywebsites", autoSite.docid));
            ProgramHost.Command("updateSequence", "mybank.example," + autoSite.docid);
            Assert.Equal("gettingseq", new MoneyWebSite(autoSite.docid, sii).wm_dwnstatus.status);

            ProgramHost.Command("deleteWebPasswords");
            string cred = new MoneyWebSite(docid, sii).sequence.getLoginCredentialsJSON(false, false);
            Assert.Contains("alice", cred);
            Assert.DoesNotContain("s3cret", cred);
            ProgramHost.Command("removeAccountFromSequence", docid + ",acc1");
            Assert.Equal("", new MoneyWebSite(docid, sii).accs);
            ProgramHost.Command("delWebsite", docid);
            Assert.Equal("", StoredRow(sii, "moneywebsites", docid) + StoredRow(sii, "sequences", docid));
            Assert.NotEqual("", StoredRow(sii, "moneywebsites", autoSite.docid));
        }

        [Fact]
        public void AReplayWaitsForThePageAndEndsInTheCancelPathWithTheSiteStatus()
        {
            ServerStandInHost.SignIn("replay@example.com", "pw-websites");
            var sii = ServerStandInHost.Current();
            string docid = RecordAndSave("alice", "s3cret");
            Assert.Equal("running", ProgramHost.Command("playSequence", "{\"domain\":\"127.0.0.1\",\"loginuser\":\"[]\"}"));
            Thread.Sleep(2000);
            WebMacroSequence played = null;
            Program.form1.Invoke(new MethodInvoker(() => played = Program.form1.contoBrowser1.webMacroInteraction.sequence));
            // it went to the site's address and waits there for the page, which this browser never shows
            Assert.False(played.finished());
            Assert.Equal(WebMacroAction.ActionTypes.URL, played.last_action.actionType);
            Assert.Equal(WebMacroInteraction.BrowsingMode.Playing, Program.form1.contoBrowser1.webMacroInteraction.browsingMode);
            ProgramHost.Command("web_close_all");
            Assert.Equal(WebMacroSequence.PlayStatus.Cancelled, played.last_status);
            var site = new MoneyWebSite(docid, sii);
            Assert.Equal(played.status_login.ToString().ToLower(), site.wm_dwnstatus.status);
            Assert.NotEqual("", MoneyWebSite.getPlayLog(docid, sii));
        }

        [Fact]
        public void AfterACancelledReplayBesideTheBackgroundDownloadTheMainProcessStaysOpen()
        {
            ServerStandInHost.SignIn("replaybeside@example.com", "pw-replaybeside");
            RecordAndSave("alice", "s3cret");
            ProgramHost.Command("BackgroundAutoDownload", "all");
            var child = Program.cbrowser_process;
            Assert.Equal("running", ProgramHost.Command("playAllSequences"));
            ProgramHost.Command("web_close_all");
            // the main process tells its page and still answers
            Assert.Equal("replaybeside@example.com", ProgramHost.Command("getLastUser"));
            Assert.False(Program.form1.IsDisposed);
            ProgramHost.Command("stopPlay");
            Assert.True(child.WaitForExit(30000));
        }

        [Fact]
        public void TheTableCommandsMarkAndClearTheTablesFound()
        {
            Assert.Equal("", ProgramHost.Command("findFinancialData", "{\"impAccType\":\"ca\"}"));
            var wmi = Program.form1.contoBrowser1.webMacroInteraction;
            // the program's browser has no engine here, so it shows no page to search
            Assert.Empty(wmi.wrapper.dataTables);
            var doc = new AgilityDocument("<html><body>" + TransactionsPage.Replace("id='tx'", "id='tx1'") + TransactionsPage.Replace("id='tx'", "id='tx2'") + "</body></html>");
            wmi.wrapper = new WebWrapper();
            wmi.wrapper.addFinancialData(doc, false, "ca");
            ProgramHost.Command("highLightFinancialData", "-1");
            Assert.NotNull(doc.getElementById("gbcmd_dwntblbtn_0"));
            Assert.NotNull(doc.getElementById("gbcmd_dwntblbtn_1"));
            ProgramHost.Command("skipFinancialData", "1");
            Assert.NotNull(doc.getElementById("gbcmd_dwntblrow_0"));
            Assert.Null(doc.getElementById("gbcmd_dwntblrow_1"));
            Assert.Empty(wmi.wrapper.dataTables[1].rows);
            ProgramHost.Command("clearHighLight");
            Assert.Null(doc.getElementById("gbcmd_dwntblrow_0"));
            // the dates and amounts are read from the browser's page: none here, the command ends in its error
            Assert.Equal("error", ProgramHost.Command("getBillingDates"));
            wmi.wrapper = null;
        }

        [Fact]
        public void TheBackgroundDownloadStartsItsProcessWhichReachesStartAutoDownload()
        {
            ServerStandInHost.SignIn("websites@example.com", "pw-websites");
            ProgramHost.Command("BackgroundAutoDownload", "all");
            // the program's own executable (here the test host), with the arguments the command builds
            Assert.Equal(Application.ExecutablePath, Program.cbrowser_process.StartInfo.FileName);
            Assert.Equal("autodownload all", Program.cbrowser_process.StartInfo.Arguments);
            var started = Program.cbrowser_process;
            ProgramHost.Command("stopPlay");
            Assert.True(started.WaitForExit(30000));

            // Renvavik.exe of this build, with the test run's own settings (outside addresses on this machine)
            string dir = Path.Combine(ProgramHost.Home, "autodownload-exe");
            Directory.CreateDirectory(dir);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string f in Directory.GetFiles(bin))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
            File.Copy(Path.Combine(bin, "Talremex.Tests.dll.config"), Path.Combine(dir, "Renvavik.exe.config"), true);
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Renvavik.exe") + "\" autodownload all") { UseShellExecute = false };
            // a home with no last user: startAutoDownload answers "nolastuser" and the process ends with -1
            info.EnvironmentVariables["HOME"] = Path.Combine(ProgramHost.Home, "autodownload-home");
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(ProgramHost.Home, "autodownload-home", ".local", "share");
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(ProgramHost.Home, "autodownload-home", ".config");
            using (var p = Process.Start(info))
            {
                bool ended = p.WaitForExit(90000);
                if (!ended) p.Kill();
                Assert.True(ended);
                Assert.Equal(255, p.ExitCode);
            }
        }

        [Theory]
        [InlineData(TransactionsPage, "ca", "DTAAA")]
        [InlineData(CardPage, "cc", "DTA")]
        [InlineData(NonePage, "ca", null)]
        public void TableFindingGivesTheTransactionTablesOfAPage(string page, string accType, string signature)
        {
            var doc = new AgilityDocument(page, "https://bank.example/");
            var wrapper = new WebWrapper();
            Assert.Equal(signature != null, wrapper.addFinancialData(doc, false, accType));
            var tables = wrapper.dataTables.Cast<WrapperFinancialTable>().Where(t => t.rows.Count > 0).ToList();
            Assert.Equal(signature == null ? 0 : 1, tables.Count);
            if (signature == null) return;
            Assert.Equal(signature, tables[0].tableSignature);
            Assert.Equal(4, tables[0].dataRowsCount);
            // the page is marked so that a second search skips the table
            Assert.Equal("true", FFHTML.getAttribute((IHTMLElement)wrapper.htmlTables[0], "wrapped"));
            var again = new WebWrapper();
            again.addFinancialData(doc, false, accType);
            Assert.DoesNotContain(again.dataTables, t => t.rows.Count > 0);
        }

        [Fact]
        public void BillingDatesAndAmountsAreTheDatesAndAmountsOfThePage()
        {
            var table = new WrapperFinancialTable();
            var dates = new List<WebData>();
            var amounts = new List<WebData>();
            table.getDocumentDates(new AgilityDocument(TransactionsPage), ref dates);
            table.getDocumentAmounts(new AgilityDocument(TransactionsPage), ref amounts);
            Assert.Equal(new[] { "Statement date: 15/03/2024", "01/03/2024", "03/03/2024", "05/03/2024", "09/03/2024" }, dates.Select(d => d.label));
            Assert.Equal(new[] { "12.50", "987.50", "2,000.00", "2,987.50", "150.25", "2,837.25", "80.00", "2,757.25" }, amounts.Select(d => d.label));
            dates.Clear(); amounts.Clear();
            table.getDocumentDates(new AgilityDocument(NonePage), ref dates);
            table.getDocumentAmounts(new AgilityDocument(NonePage), ref amounts);
            Assert.Empty(dates);
            Assert.Empty(amounts);
        }

        /// <summary>A login and a table recorded on the pages: what the recorder hands the sequence
        /// (recorded is called after each step, as the recorder tells the page).</summary>
        public static WebMacroSequence Record(string user, string password, Action<WebMacroSequence> recorded = null)
        {
            var login = new AgilityDocument(LoginPage, SiteUrl + "login");
            login.getElementById("u1").setAttribute("value", user);
            login.getElementById("p1").setAttribute("value", password);
            var account = new AgilityDocument(TransactionsPage, SiteUrl + "account");
            var wrapper = new WebWrapper();
            wrapper.addFinancialData(account, false, "ca");
            var schema = (WrapperFinancialTable)wrapper.dataTables[0];
            schema.accountID = "acc1";
            wrapper.wrapperSchemas.Add(schema);
            var seq = new WebMacroSequence();
            foreach (var action in new[] {
                new WebMacroAction(login, WebMacroAction.ActionTypes.URL),
                new WebMacroAction(login.url, WebMacroAction.ActionTypes.LoginPageLoaded),
                new WebMacroAction(login.getElementById("u1"), WebMacroAction.ActionTypes.Input),
                new WebMacroAction(login.getElementById("p1"), WebMacroAction.ActionTypes.Input),
                new WebMacroAction(login.getElementById("go"), WebMacroAction.ActionTypes.Click),
                new WebMacroAction(account, WebMacroAction.ActionTypes.URL),
                new WebMacroAction(wrapper, WebMacroAction.ActionTypes.Wrap) })
            {
                seq.addWebMacroUserAction(action);
                recorded?.Invoke(seq);
            }
            return seq;
        }

        [Fact]
        public void APublicSitePlaysTheLoginItsUserChose()
        {
            WebMacroSequence.crpkey = WebMacroHTMLElement.crpkey = "sequence-key";
            var login2 = new WebMacroSequence();
            var page = new AgilityDocument(LoginPageChanged, SiteUrl + "login2");
            login2.addWebMacroUserAction(new WebMacroAction(page, WebMacroAction.ActionTypes.URL));
            login2.addWebMacroUserAction(new WebMacroAction(page.getElementById("u1x"), WebMacroAction.ActionTypes.Input));
            login2.addWebMacroUserAction(new WebMacroAction(page.getElementById("go"), WebMacroAction.ActionTypes.Click));
            var sites = Record("", "").getSaveString() + "," + login2.getSaveString();
            var sii = new FFUser.signInInfo { email = "websites@example.com", encemail = "websites" };
            var first = new MoneyWebSite { loginNum = "0" };
            first.setCredentialsAndLoginuser("[]", sii);
            first.setPublicSequences(sites, sii);
            var second = new MoneyWebSite { loginNum = "1" };
            second.setCredentialsAndLoginuser("[]", sii);
            second.setPublicSequences(sites, sii);
            Assert.DoesNotContain("u1x", first.sequence.getLoginCredentialsJSON(false, false));
            Assert.Contains("u1x", second.sequence.getLoginCredentialsJSON(false, false));
            Assert.Equal("acc1", second.sequence.getAccountsIDs().Trim(','));
        }

        [Fact]
        public void ARecordedFieldIsFoundAgainOnAChangedPage()
        {
            var login = new AgilityDocument(LoginPage);
            var user = new WebMacroHTMLElement(login.getElementById("u1"));
            var pass = new WebMacroHTMLElement(login.getElementById("p1"));
            Assert.Equal("User name", user.title);
            var changed = new List<HTMLDocument> { new AgilityDocument(LoginPageChanged) };
            var userMatch = FFHTML.find_best_matching_element(user, changed);
            var passMatch = FFHTML.find_best_matching_element(pass, changed);
            Assert.Equal("u1x", userMatch.id);
            Assert.Equal("p1x", passMatch.id);
            // the same field seen again is equal to its match, another field is not
            Assert.True(userMatch.isEqual(new WebMacroHTMLElement(userMatch.element)));
            Assert.False(userMatch.isEqual(passMatch));
            // a path that is the whole tail of another matches in every token
            float percent;
            Assert.Equal(2, FFHTML.ComparePathsFromRightToLeft("FORM[1]\\BODY[1]", "INPUT[1]\\FORM[1]\\BODY[1]", out percent));
            // a hidden element between a field and its label is passed over
            var hidden = new AgilityDocument("<html><body><form>User name<span style='display:none'>x</span><input type='text' id='u9'></form></body></html>");
            Assert.Equal("User name", new WebMacroHTMLElement(hidden.getElementById("u9")).title);
            // a date is recorded as days from today, and played back as the same date on a machine whose decimal separator is "/"
            string date = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd");
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fa-IR");
            try
            {
                var recorded = new WebMacroHTMLElement(new AgilityDocument("<html><body><input type='text' id='d1' value='" + date + "'></body></html>").getElementById("d1"));
                var played = new AgilityDocument("<html><body><input type='text' id='d1' value='2000-01-01'></body></html>");
                Thread.Sleep(2); // playback comes after recording; AddDays rounds the offset to the millisecond
                new WebMacroHTMLElement(played.getElementById("d1")).setValue(recorded.value, recorded.valueType);
                Assert.Equal(date, FFHTML.getAttribute(played.getElementById("d1"), "value"));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void ASeparatedDigitPasswordFindsItsInputsEachTimeItIsSet()
        {
            var page = new AgilityDocument("<html><body><input type='password' id='first_digit' value=''><input type='password' id='second_digit' value=''></body></html>");
            var digits = new WebMacroHTMLElement(page.getElementById("first_digit"));
            Assert.True(digits.setValue("12", "sepdigitspass"));
            Assert.Equal("2", FFHTML.getAttribute(page.getElementById("second_digit"), "value"));
            digits.setValue("34", "sepdigitspass");
            Assert.Equal("3", FFHTML.getAttribute(page.getElementById("first_digit"), "value"));
            // ids whose position word is capitalized
            page = new AgilityDocument("<html><body><input type='password' id='First_digit' value=''><input type='password' id='Second_digit' value=''></body></html>");
            new WebMacroHTMLElement(page.getElementById("First_digit")).setValue("56", "sepdigitspass");
            Assert.Equal("6", FFHTML.getAttribute(page.getElementById("Second_digit"), "value"));
        }

        [Fact]
        public void TheInjectedPageScriptTypesIntoAFieldAndClicksAnElement()
        {
            // the browser has no engine here, so the script runs in Jint over a document of its own
            var js = new Jint.Engine();
            js.Execute(@"var clicked = '';
function element(id) { return { id: id, value: '', removeAttribute: function () { },
    getElementsByTagName: function () { return []; }, click: function () { clicked += id; } }; }
var fields = { u1: element('u1'), go: element('go') };
var document = { getElementById: function (id) { return fields[id] || null; } };");
            js.Execute(FileEmbedder.lib_wrapper_jstools_js.contentString);
            js.Execute("setInputText('u1', 'me@example.com'); doClick('go');");
            Assert.Equal("me@example.com", js.Evaluate("fields.u1.value").ToString());
            Assert.Equal("go", js.Evaluate("clicked").ToString());
        }
    }
}
