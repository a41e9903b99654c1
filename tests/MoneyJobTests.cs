using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Talremex.Database;
using Talremex.Scheduler;
using Xunit;
using static Talremex.Tests.MoneyTests;

namespace Talremex.Tests
{
    /// <summary>The money, backup and attachment commands as the page sends them, for a signed-in user.</summary>
    public class MoneyJobTests
    {
        static readonly CBJSONSerializer ser = CBJSONSerializer.instance;

        /// <summary>Signs the user in and stores its rows through the page's syncData.</summary>
        static string SignInWith(string email, params (string table, Dictionary<string, object>[] rows)[] data)
        {
            ServerStandInHost.SignIn(email, "pw-" + email);
            var tables = new Dictionary<string, object>();
            foreach (var d in data)
                tables[d.table] = new Dictionary<string, object> { { "inserts", d.rows } };
            Assert.NotEqual("error", ProgramHost.Command("syncData", ser.Serialize(new Dictionary<string, object> { { "userdata", tables } })));
            return ServerStandInHost.Current().encemail;
        }

        static DataRow Row(string user, string table, string docid)
        {
            var t = Select(user, table, "docid", docid);
            return t != null && t.Rows.Count > 0 ? t.Rows[0] : null;
        }

        static int Count(string user, string table)
        {
            var t = UsersData.getDBCommands(user).db.SelectAll(table);
            return t == null ? 0 : t.Rows.Count;
        }

        static string Today => DateTime.Now.ToString("yyyy-MM-dd");

        [Fact]
        public void DataCommandsStoreReadAndDestroyTheUsersData()
        {
            var u = SignInWith("jobdata@example.com", ("moneyaccounts", new[] { Account("100", "Main", "ca", "500", Today) }),
                ("transactions", new[] { Trans("101", "100", "2026-12-01", "-20", "GROCERY STORE") }));
            Assert.Equal("", ProgramHost.Command("saveData***jobnote***cu", "remember me"));
            Assert.Equal("remember me", ProgramHost.Command("loadData***jobnote***cu"));
            Assert.Contains("\"description\":\"GROCERY STORE\"", ProgramHost.Command("getTransAutoComplete", "GROC"));
            Assert.Equal("", ProgramHost.Command("getTransAutoComplete", "NOTHING"));
            ProgramHost.Command("destroyall");
            Assert.Equal(0, Count(u, "transactions"));
            Assert.Equal(0, Count(u, "moneyaccounts"));
        }

        [Fact]
        public void AccountCommandsSummariseChangeCurrencyAndMoveTransactions()
        {
            var u = SignInWith("jobacc@example.com", ("moneyaccounts", new[] { Account("100", "Main", "ca", "500", "2026-11-30"), Account("200", "Old", "ca", "0", "2026-11-30") }),
                ("transactions", new[] { Trans("101", "100", "2026-12-01", "-20", "RENT"), Trans("201", "200", "2026-12-02", "-5", "FEE") }));
            ProgramHost.Command("refreshBalances");
            Assert.Equal("480", Row(u, "moneyaccounts", "100")["balance"].ToString());
            Assert.Equal("2026-12-01", Row(u, "moneyaccounts", "100")["balanceDate"].ToString());
            Assert.Contains("\"endbal\":480", ProgramHost.Command("GetAccountsSummary", "11***2026***12***2026***all***100"));
            Assert.Equal("True", ProgramHost.Command("updateAccCurr", "{\"accountID\":\"100\",\"currencyCode\":\"EUR\"}"));
            Assert.Equal("EUR", Row(u, "transactions", "101")["currencyCode"].ToString());
            Assert.Equal("80", ProgramHost.Command("setAccBalFromStartBal", "{\"accountID\":\"100\",\"sartBalance\":\"100\"}"));
            Assert.Equal("ok", ProgramHost.Command("moveAllTrans", "{\"fromacc\":\"200\",\"toacc\":\"100\"}"));
            Assert.Equal("100", Row(u, "transactions", "201")["accountID"].ToString());
            Assert.Null(Row(u, "moneyaccounts", "200"));
            Assert.Equal("475", Row(u, "moneyaccounts", "100")["balance"].ToString());
        }

        [Fact]
        public void ASplitTransactionShowsItsPartsAndTheTotalStays()
        {
            var u = SignInWith("jobsplit@example.com", ("moneyaccounts", new[] { Account("100", "Main", "ca", "500", Today) }),
                ("transactions", new[] { Trans("101", "100", "2026-12-01", "-100", "SUPERMARKET"), Trans("99", "100", "2026-11-20", "-10", "BUS") }),
                ("userSettings", new[] { new Dictionary<string, object> { { "label", "goalstartdt" }, { "value", "2026-11-01" } } }));
            // November ends between the rows: its balance is built back from the account's over the split row
            var before = ProgramHost.Command("GetAccountsSummary", "11***2026***11***2026***all***");
            var chart = ProgramHost.Command("getAllAccChart", "{\"mode\":\"day\"}");
            var savings = ProgramHost.Command("RecalcSavings");
            ProgramHost.Command("splitTransAdd", "{\"parent_docid\":\"101\",\"ammount\":\"-60\",\"categories\":\"7,\"}");
            ProgramHost.Command("splitTransAdd", "{\"parent_docid\":\"101\",\"ammount\":\"-40\"}");
            var parts = Row(u, "transactions", "101")["children_l"].ToString().Split(',');
            Assert.Equal(2, parts.Length);
            Assert.Equal(-100, parts.Sum(p => double.Parse(Row(u, "transactions", p)["ammount"].ToString())));
            ProgramHost.Command("splitTransUpdate", "{\"docid\":\"" + parts[1] + "\",\"categories\":\"9,\"}");
            Assert.Equal("9,", Row(u, "transactions", parts[1])["categories"].ToString());
            Assert.Equal(before, ProgramHost.Command("GetAccountsSummary", "11***2026***11***2026***all***"));
            Assert.Equal(chart, ProgramHost.Command("getAllAccChart", "{\"mode\":\"day\"}"));
            Assert.Equal(savings, ProgramHost.Command("RecalcSavings"));
            Assert.Equal(parts[1], ProgramHost.Command("splitTransDelete", "{\"docid\":\"" + parts[0] + "\"}"));
            Assert.Null(Row(u, "transactions", parts[0]));
            Assert.Equal("-100", Row(u, "transactions", "101")["ammount"].ToString());
        }

        [Fact]
        public void DuplicatesAreRemovedAndAMonthlyPaymentIsFoundAsARecurrence()
        {
            var dup = Trans("106", "100", "2026-12-01", "-3", "COFFEE"); dup["sdo"] = "105";
            var u = SignInWith("jobdbl@example.com", ("moneyaccounts", new[] { Account("100", "Main", "ca", "500", Today) }),
                ("transactions", new[] { Trans("101", "100", "2026-09-05", "-40", "GYM CLUB"), Trans("102", "100", "2026-10-05", "-40", "GYM CLUB"),
                    Trans("103", "100", "2026-11-04", "-40", "GYM CLUB"), Trans("105", "100", "2026-12-01", "-3", "COFFEE"), dup }));
            Assert.Equal("1", ProgramHost.Command("delDblTrans"));
            Assert.Equal(1, Select(u, "transactions", "description", "COFFEE").Rows.Count);
            Assert.Equal("3", ProgramHost.Command("findRecurrencies"));
            Assert.Contains("recur", Row(u, "transactions", "102")["flags"].ToString());
            Assert.DoesNotContain("recur", Row(u, "transactions", "105")["flags"].ToString());
        }

        [Fact]
        public void TheSignInOptimisationKeepsEqualTransactionsOfTwoAccounts()
        {
            var lunch1 = Trans("101", "100", "2026-12-01", "-9", "LUNCH"); lunch1["dorder"] = "2026-12-01 1";
            var lunch2 = Trans("201", "200", "2026-12-01", "-9", "LUNCH"); lunch2["dorder"] = "2026-12-01 2";
            var u = SignInWith("jobopt@example.com", ("moneyaccounts", new[] { Account("100", "Main", "ca", "500", Today), Account("200", "Other", "ca", "50", Today) }),
                ("transactions", new[] { lunch1, lunch2 }));
            ProgramHost.OnUi(() => { DBOptimizer.optimizeUserData(ServerStandInHost.Current()); return 0; });
            Assert.NotNull(Row(u, "transactions", "101"));
            Assert.NotNull(Row(u, "transactions", "201"));
        }

        [Fact]
        public void AnOverdraftAlertAppearsAndIsDiscarded()
        {
            var acc = Account("100", "Main", "ca", "-50", Today); acc["ld"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var u = SignInWith("jobalert@example.com", ("moneyaccounts", new[] { acc }),
                ("transactions", new[] { Trans("101", "100", "2026-12-01", "-20", "RENT", "5,"), Trans("102", "100", "2026-12-02", "-30", "SHOP", "5,") }));
            Assert.Contains("\"numOfAlerts\":1,", ProgramHost.Command("Alerts", "none"));
            var alert = Select(u, "userAlerts", "label", "Overdraft").Rows[0];
            Assert.Equal("100", alert["cr"].ToString());
            ProgramHost.Command("DiscardOneAlert", alert["docid"].ToString());
            Assert.Equal(0, Count(u, "userAlerts"));
            ProgramHost.Command("Alerts", "4");
            Assert.Equal(1, Count(u, "userAlerts"));
            // the short count leaves the clearing setting as it was: repeated scans give the same alerts
            Assert.Equal(ProgramHost.Command("Alerts", "none"), ProgramHost.Command("Alerts", "none"));
            // no count at all is the full scan
            ProgramHost.Command("Alerts", null);
            Assert.Equal(1, Select(u, "userAlerts", "label", "Overdraft").Rows.Count);
            ProgramHost.Command("DiscardAllAlerts");
            Assert.Equal(0, Count(u, "userAlerts"));
            ProgramHost.Command("GetUpdNextTrans", "{\"102\":\"100\"}");
            Assert.Contains("del", Row(u, "transactions", "101")["flags"].ToString());
            // a row already marked is marked again without an error
            Assert.NotEqual("error", ProgramHost.Command("GetUpdNextTrans", "{\"102\":\"100\"}"));
            // a failed download is a download problem, not a failed login
            var card = Account("200", "Card", "ca", "10", Today); card["ld"] = DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss");
            Insert(u, "moneyaccounts", card);
            Insert(u, "moneywebsites", new Dictionary<string, object> { { "docid", "300" }, { "domain", "bank.example" }, { "icon", "" }, { "accs", "200" }, { "dwnstatus", "{\"status\":\"failed\"}" } });
            Assert.Contains("\"loginFailed\":\"\"", ProgramHost.Command("Alerts", "none"));
            Assert.Equal(1, Select(u, "userAlerts", "label", "Download problem").Rows.Count);
        }

        [Fact]
        public void LabelCommandsLinkACardPaymentAndLabelSimilarTransactions()
        {
            var u = SignInWith("joblbl@example.com", ("moneyaccounts", new[] { Account("100", "Main", "ca", "500", Today), Account("200", "Visa", "cc", "-1500", Today) }),
                ("transactions", new[] { Trans("101", "100", "2026-12-10", "-1500", "VISA PAYMENT", "", "cc", "", "2000"),
                    Trans("201", "200", "2026-12-08", "-1500", "VISA STATEMENT", "", "e", "", "-1500"),
                    Trans("102", "100", "2026-11-05", "-40", "GYM CLUB"), Trans("103", "100", "2026-12-05", "-40", "GYM CLUB") }));
            ProgramHost.Command("CCPayments");
            Assert.Equal("200", Row(u, "transactions", "101")["accasID"].ToString());
            Assert.Equal("tpayed", Row(u, "transactions", "201")["details"].ToString());
            const string gym = "{\"description\":\"GYM CLUB\",\"orgdesc\":\"GYM CLUB\",\"categories\":\"9,\",\"accas\":\"e\",\"docid\":\"103\"}";
            Assert.Equal("{\"all\":2,\"unlabeledNum\":2,\"orglblNum\":0}", ProgramHost.Command("similarTransNum", gym));
            Assert.Contains("\"docid\":\"102\"", ProgramHost.Command("labelExisting", gym));
            Assert.Equal("9,", Row(u, "transactions", "102")["categories"].ToString());
        }

        [Fact]
        public void SavingsGoalChartAndGraphTotalsComeFromTheUsersData()
        {
            string lastMonth = DateTime.Now.AddMonths(-1).ToString("yyyy-MM-05"), lastMonthLater = DateTime.Now.AddMonths(-1).ToString("yyyy-MM-15"), thisMonth = DateTime.Now.ToString("yyyy-MM-01");
            SignInWith("jobsav@example.com", ("moneyaccounts", new[] { Account("100", "Main", "ca", "1000", Today) }),
                ("transactions", new[] { Trans("101", "100", lastMonth, "300", "SALARY", "", "i"), Trans("103", "100", lastMonthLater, "-50", "SHOP"), Trans("102", "100", thisMonth, "-100", "RENT") }),
                ("userSettings", new[] { new Dictionary<string, object> { { "label", "goalstartdt" }, { "value", DateTime.Now.AddMonths(-2).ToString("yyyy-MM-dd") } },
                    new Dictionary<string, object> { { "label", "goalperiod" }, { "value", "threemnth" } } }),
                ("graphs", new[] { new Dictionary<string, object> { { "dt", "2026-11" }, { "source", "7" }, { "pd", "m" }, { "total", "-100" } },
                    new Dictionary<string, object> { { "dt", "2026-12" }, { "source", "7" }, { "pd", "m" }, { "total", "-30" } } }));
            Assert.Contains("\"sum\":\"150\"", ProgramHost.Command("RecalcSavings"));
            // balance 1000 after this month's rent, 1100 at the end of last month (1150 after its salary)
            Assert.Equal("{\"total\":[1100,1000],\"x\":[\"" + lastMonthLater + "\",\"" + thisMonth + "\"]}", ProgramHost.Command("getAllAccChart", "{\"mode\":\"month\"}"));
            Assert.Equal(" |2026-11,-100|2026-12,-30", ProgramHost.Command("loadGraph", "{\"source\":\"7\",\"pd\":\"m\"}"));
        }

        /// <summary>Runs a command that opens a file dialog and answers the dialog with path, as a user would.</summary>
        static string CommandWithFileDialog(string command, string path)
        {
            string rsp = null;
            var run = new Thread(() => rsp = ProgramHost.Command(command));
            run.Start();
            FileDialog dlg = null;
            Assert.True(ServerStandInHost.WaitFor(() =>
            {
                Program.form1.Invoke(new MethodInvoker(() => dlg = Application.OpenForms.Cast<Form>()
                    .SelectMany(f => f.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Where(x => typeof(CommonDialog).IsAssignableFrom(x.FieldType)).Select(x => x.GetValue(f) as FileDialog))
                    .FirstOrDefault(d => d != null)));
                return dlg != null || !run.IsAlive;
            }));
            if (dlg != null)
                Program.form1.Invoke(new MethodInvoker(() =>
                {
                    var t = typeof(FileDialog);
                    var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                    ((ComboBox)t.GetField("fileNameComboBox", flags).GetValue(dlg)).Text = path;
                    t.GetMethod("OnClickOpenSaveButton", flags).Invoke(dlg, new object[] { null, EventArgs.Empty });
                }));
            run.Join();
            return rsp;
        }

        [Fact]
        public void BackUpChangeAndRestoreGivesTheDataAsAtBackupAndAutoRecoveryRestoresTheNewestCopy()
        {
            var u = SignInWith("jobbk@example.com", ("moneylabels", new[] { new Dictionary<string, object> { { "label", "Food" }, { "color", "#FBB735" } } }),
                ("transactions", new[] { Trans("101", "1", "2026-12-01", "-20", "BREAD") }));
            var dir = Path.Combine(ProgramHost.Home, "bkjob");
            Directory.CreateDirectory(dir);
            var tat = Path.Combine(UsersData.getUserLocalDir(u), "tat");
            Directory.CreateDirectory(tat);
            File.WriteAllText(Path.Combine(tat, "555.txt"), "receipt");
            var gb = Path.Combine(dir, "job.gb");
            Assert.NotEqual("invalid", CommandWithFileDialog("backup", gb));
            Assert.True(File.Exists(gb));
            // the attachments travel beside the backup and come back with the restore
            Assert.Equal("receipt", File.ReadAllText(Path.Combine(dir, "Renvavik Backup Files", "555.txt")));
            File.Delete(Path.Combine(tat, "555.txt"));
            var del = new Dictionary<string, object> { { "docid", "101" } };
            UsersData.getDBCommands(u).delete("transactions", ref del);
            Assert.Equal("ok", CommandWithFileDialog("restore", gb));
            Assert.NotNull(Row(u, "transactions", "101"));
            Assert.Equal("receipt", File.ReadAllText(Path.Combine(tat, "555.txt")));

            var sii = ServerStandInHost.Current();
            Thread.Sleep(1100);
            UserBackup.emergency_backup(sii, 0);
            UsersData.getDBCommands(u).delete("transactions", ref del);
            var newest = new DirectoryInfo(UserBackup.getEmergencyBackupsPath(sii)).GetFiles("*_bk").OrderBy(f => f.Name).Last();
            Assert.Equal("ok", CommandWithFileDialog("autorecovery", newest.FullName));
            Assert.NotNull(Row(u, "transactions", "101"));
        }

        [Fact]
        public void AnAttachmentIsAddedFoundOpenedAndDeleted()
        {
            SignInWith("jobatt@example.com", ("moneyaccounts", new[] { Account("100", "Main", "ca", "0", Today) }));
            var src = Path.Combine(ProgramHost.Home, "receipt.txt");
            File.WriteAllText(src, "paid");
            var att = ser.Deserialize<Dictionary<string, string>>(CommandWithFileDialog("addAtt", src));
            Assert.Equal("receipt.txt", att["name"]);
            var path = ProgramHost.Command("getAttPath", att["attid"]).Replace("\\\\", "\\");
            Assert.Equal("paid", File.ReadAllText(path));
            // found and handed to the desktop to open (Mono here has no opener, so the open itself fails)
            Assert.NotEqual("notfound", ProgramHost.Command("openAtt", att["attid"]));
            ProgramHost.Command("delAtt", ser.Serialize(att));
            Assert.False(File.Exists(path));
            Assert.Equal("notfound", ProgramHost.Command("getAttPath", att["attid"]));
            Assert.Equal("notfound", ProgramHost.Command("openAtt", att["attid"]));
        }
    }
}
