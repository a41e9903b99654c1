using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Talremex.Database;
using Talremex.GUI;
using Talremex.Scheduler;
using Xunit;

namespace Talremex.Tests
{
    public class SchedulerTests
    {
        static readonly CBJSONSerializer ser = CBJSONSerializer.instance;

        static bool Until(Func<bool> done, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until)
                Thread.Sleep(100);
            return done();
        }

        static string[] Posts(string cmd)
        {
            string log = ServerStandInHost.Server.Data("reports", cmd + ".log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        static void Insert(DataBaseCommands db, string table, params string[] pairs)
        {
            var row = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                row[pairs[i]] = pairs[i + 1];
            db.insert(table, ref row);
        }

        [Fact]
        public void TheMinutesTickShowsTheReminderAndReportsUsageAndLoggedAndReportedErrorsReachTheServer()
        {
            ServerStandInHost.SignIn("minutestick@example.com", "pw");
            var sii = ServerStandInHost.Current();
            // the tick works for the last user, which the sign-in stores
            Assert.True(ServerStandInHost.WaitFor(() => GUICommandHandler.getLastUserSii()?.email == sii.email));
            // a download has just finished, so the tick starts none
            UsersData.saveData("lad", DateTime.Now.ToString(), sii.encemail);
            ProgramHost.Command("saveUserSettings", "{\"remfreq\":\"everyday\",\"lastrg\":\"" + DateTime.Now.AddDays(-3).ToString("F") + "\"}");
            bool shown = ProgramHost.OnUi(() => Program.form1.Visible);
            try
            {
                ProgramHost.OnUi(() => { Program.form1.Hide(); foreach (var f in Application.OpenForms.OfType<NotifyForm>().ToList()) f.Hide(); return 0; });
                var tick = typeof(ScheduleManager).GetMethod("timer_Tick_Minutes", BindingFlags.NonPublic | BindingFlags.Static);
                ProgramHost.OnUi(() => tick.Invoke(null, new object[] { null, EventArgs.Empty }));
                Assert.True(Until(() => ProgramHost.OnUi(() => Application.OpenForms.OfType<NotifyForm>().Any(f => f.Visible))));
                string stats = null;
                Assert.True(ServerStandInHost.WaitFor(() => (stats = Posts("send_ustats").Where(l => l.Contains(sii.encemail)).Select(l => ser.Deserialize<Dictionary<string, string>>(l)["arg"]).FirstOrDefault()) != null));
                var sent = ser.Deserialize<Dictionary<string, object>>(stats);
                Assert.Equal(sii.encemail, sent["encemail"]);
                Assert.Equal(GUICommandHandler.getMachineID(), sent["machineID"]);

                // a finished download tells of its new transactions in the popup
                Insert(UsersData.getDBCommands(sii.encemail), "transactions", "docid", "1030001", "accountID", "1", "transactionDate", "2026-12-01", "ammount", "-5", "description", "BREAD");
                ProgramHost.Command("stopPlay");
                Assert.True(Until(() => ProgramHost.OnUi(() => Application.OpenForms.OfType<NotifyForm>().Where(f => f.Visible).SelectMany(f => f.Controls.OfType<Label>()).Any(l => l.Text == "1 new transaction"))));
            }
            finally
            {
                ProgramHost.OnUi(() => { Program.form1.Visible = shown; return 0; });
            }
            ErrorLogger.logError("minutestick", "logged by the minutes tick test");
            Assert.True(ServerStandInHost.WaitFor(() => Posts("logError").Any(l => l.Contains("logged by the minutes tick test"))));

            // a report the user sends from the page is not queued but sent at once
            ProgramHost.Command("reportError", "{\"usrdesc\":\"the report button\",\"str\":\"payload-r1\",\"type\":\"user\"}");
            string posted = null;
            Assert.True(ServerStandInHost.WaitFor(() => (posted = Posts("logError").Where(l => l.Contains("payload-r1")).Select(l => ser.Deserialize<Dictionary<string, string>>(l)["arg"]).FirstOrDefault()) != null));
            var rows = ser.Deserialize<List<List<string>>>(posted);
            var report = rows[0].Zip(rows[1], (k, v) => new KeyValuePair<string, string>(k, v)).ToDictionary(p => p.Key, p => p.Value);
            Assert.Equal("\"UserErrorReport\"", report["errorCode"]);
            Assert.StartsWith("\"the report button", report["errorMsg"]);
            Assert.Equal(sii.email, report["user"]);
        }

        [Fact]
        public void TheDailyTickRefreshesBalancesAndForexRates()
        {
            ServerStandInHost.SignIn("dailytick@example.com", "pw");
            var db = UsersData.getDBCommands(ServerStandInHost.Current().encemail);
            Insert(db, "moneyaccounts", "docid", "1010001", "label", "Daily EUR", "balanceStart", "100", "balance", "100", "currencyCode", "EUR");
            Insert(db, "moneyaccounts", "docid", "1010002", "label", "Daily USD", "balanceStart", "0", "balance", "0", "currencyCode", "USD");
            Insert(db, "transactions", "docid", "1010003", "accountID", "1010001", "transactionDate", "2026-12-01", "dorder", "2026-12-01", "sdo", "", "ammount", "25", "balance", "",
                "accasID", "", "accas", "", "currencyCode", "EUR", "children_l", "", "src", "file", "treconids", "", "flags", "", "categories", "", "parent_docid", "");
            UsersData.saveData("fxrates", "");
            ScheduleManager.timer_Tick_Daily(null, EventArgs.Empty);
            Func<string> balance = () => db.db.SelectWhere("moneyaccounts", new Dictionary<string, object> { { "docid", "1010001" } }).Rows[0]["balance"].ToString();
            Assert.True(ServerStandInHost.WaitFor(() => balance() == "125"), balance());
            // the rates the stand-in serves from its data file, stored as the program received them
            string served = File.ReadAllText(ServerStandInHost.Server.Data("forexRates.json")).Trim();
            string rates = "";
            Assert.True(ServerStandInHost.WaitFor(() => UsersData.loadData("fxrates", out rates) && rates.Length > 0));
            Assert.Equal(served, rates);
        }

        [Fact]
        public void ANotificationOpensThePopupWhoseCountdownRuns()
        {
            ProgramHost.Start();
            bool shown = ProgramHost.OnUi(() => Program.form1.Visible);
            try
            {
                // The popup is for a program in the tray (its window hidden).
                ProgramHost.OnUi(() => { Program.form1.Hide(); return 0; });
                ProgramHost.OnUi(() => { ScheduleManager.notificationManger.notify(new Notification("Test reminder", "It's time", "", "", "Open")); return 0; });
                Func<Label[]> labels = () => ProgramHost.OnUi(() => Application.OpenForms.OfType<NotifyForm>().Where(f => f.Visible).SelectMany(f => f.Controls.OfType<Label>()).ToArray());
                Assert.Contains(labels(), l => l.Text == "Test reminder");
                // The countdown label shows the seconds left once the popup's timer ticks.
                Assert.True(Until(() => ProgramHost.OnUi(() => labels().Any(l => l.Text == "9" || l.Text == "8"))));
            }
            finally
            {
                ProgramHost.OnUi(() => { Program.form1.Visible = shown; return 0; });
            }
        }

        [Fact]
        public void TheUpdatersCheckFindsNoNewerVersionAndFetchesNothing()
        {
            ProgramHost.Start();
            var listener = new HttpListener();
            listener.Prefixes.Add(SoftwareUpdater.basedownloadurl);
            listener.Start();
            string asked = "";
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        asked = ctx.Request.Url.AbsolutePath;
                        byte[] ver = System.Text.Encoding.UTF8.GetBytes("4.1.0.7 ");
                        ctx.Response.OutputStream.Write(ver, 0, ver.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                var updater = new SoftwareUpdater();
                updater.checkVersion(null, EventArgs.Empty);
                Assert.True(Until(() => { try { return File.ReadAllText(updater.lastversion_path) == "4.1.0.7 "; } catch (IOException) { return false; } }));
                Thread.Sleep(500);
                Assert.Equal("/downloads/ver.txt", asked);
                Assert.False(updater.downloading || updater.updateAvailable);
                Assert.False(File.Exists(updater.updateFilePath + ".tmp") || File.Exists(updater.updateFilePath));
            }
            finally
            {
                listener.Close();
            }
        }

        /// <summary>
        /// Renvavik.exe as its own process from a copy of the output folder (links, as gba's tests do), in a fresh home
        /// (the sign-in page is shown, so it installs without asking), gets a newer ver.txt and Renvavik.gz from the
        /// test: the copy's program file becomes the marked copy in Renvavik.gz, started again with the mode. It runs
        /// under a name of its own: before it starts the updater, the program ends every other process of its name.
        /// </summary>
        [Fact]
        public void AnUpdateIsInstalledByTheUpdaterWhichStartsTheNewProgramWithTheMode()
        {
            ServerStandInHost.Start();
            string here = Path.GetDirectoryName(typeof(SchedulerTests).Assembly.Location);
            string name = "Renvavik-update-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string home = Path.Combine(ProgramHost.Home, name);
            string exe = Path.Combine(home, "bin", name + ".exe");
            Directory.CreateDirectory(home);
            Process.Start("cp", "-rs \"" + here + "/.\" \"" + home + "/bin/\"").WaitForExit();
            // the program writes gba.exe beside itself: not through the link
            File.Delete(Path.Combine(home, "bin", "gba.exe"));
            File.Copy(Path.Combine(here, "Renvavik.exe"), exe);
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/downloads/";
            free.Stop();
            File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(here, "Talremex.Tests.dll.config"))
                .Replace("http://127.0.0.1:18431/", "http://127.0.0.1:" + ServerStandInHost.Port + "/").Replace("http://127.0.0.1:18710/downloads/", url));

            byte[] marked = File.ReadAllBytes(exe).Concat(System.Text.Encoding.ASCII.GetBytes("marked by the update test")).ToArray();
            var update = new MemoryStream();
            using (var gz = new GZipStream(update, CompressionMode.Compress, true))
                gz.Write(marked, 0, marked.Length);
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            bool served = false;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        bool program = ctx.Request.Url.AbsolutePath == "/downloads/Renvavik.gz";
                        // once the update is served, the program started again finds none
                        served |= program;
                        byte[] body = program ? update.ToArray() : System.Text.Encoding.UTF8.GetBytes(served ? "4.1.0.7 " : "4.1.0.8 ");
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();

            var info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            var first = Process.Start(info);
            // the program started again: a process whose command line ends with the program's file and the mode
            Func<int, string> cmdline = id => { try { return File.ReadAllText("/proc/" + id + "/cmdline").Replace('\0', ' ').TrimEnd(); } catch (IOException) { return ""; } };
            Process again = null;
            try
            {
                Assert.True(Until(() => (again = Process.GetProcesses().FirstOrDefault(p => cmdline(p.Id).EndsWith(exe + " show"))) != null, 90));
                Assert.Equal(marked, File.ReadAllBytes(exe));
            }
            finally
            {
                listener.Close();
                if (!first.HasExited) first.Kill();
                if (again != null && !again.HasExited) again.Kill();
            }
        }
    }
}
