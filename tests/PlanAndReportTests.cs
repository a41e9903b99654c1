using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using Talremex.GUI;
using Xunit;

namespace Talremex.Tests
{
    /// <summary>The plan from the server stand-in, and what the program reports to it.</summary>
    public class PlanAndReportTests
    {
        static readonly CBJSONSerializer ser = CBJSONSerializer.instance;

        static string[] Posts(string cmd)
        {
            string log = ServerStandInHost.Server.Data("reports", cmd + ".log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>The arg of the first post of cmd that contains text.</summary>
        static string Posted(string cmd, string text)
        {
            string found = null;
            Assert.True(ServerStandInHost.WaitFor(() => (found = Posts(cmd).Select(l => ser.Deserialize<Dictionary<string, string>>(l)["arg"]).FirstOrDefault(a => a.Contains(text))) != null), cmd + " with " + text + " did not reach the stand-in");
            return found;
        }

        [Fact]
        public void GetPlanShowsTheUnpaidTrialWithItsDaysLeft()
        {
            ServerStandInHost.SignIn("plan1@example.com", "pw");
            var plan = ser.Deserialize<Dictionary<string, string>>(ProgramHost.Command("getPlan"));
            Assert.Equal("trial", plan["name"]);
            Assert.Equal("62", plan["dl"]);
            Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), plan["signupdate"].Substring(0, 10));

            // the days left as setPlan_daysleft counts them: 62 from the sign-up date, then an expired trial
            var h = GUIManager.guiCommandHandler;
            Assert.Equal("52", ser.Deserialize<Dictionary<string, string>>(h.setPlan_daysleft("{\"name\":\"trial\",\"signupdate\":\"" + DateTime.UtcNow.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss") + "\"}"))["dl"]);
            var expired = ser.Deserialize<Dictionary<string, string>>(h.setPlan_daysleft("{\"name\":\"trial\",\"trialduration\":\"30\",\"signupdate\":\"" + DateTime.UtcNow.AddDays(-31).ToString("yyyy-MM-dd HH:mm:ss") + "\"}"));
            Assert.Equal("trialexp", expired["name"]);
            Assert.Equal("0", expired["dl"]);
        }

        [Fact]
        public void SiteStatsReachTheStandInWithTheLoginValuesHidden()
        {
            ServerStandInHost.SignIn("stats1@example.com", "pw");
            Assert.Equal("ok", ProgramHost.Command("saveAutodwn", "{\"domain\":\"stats.example\",\"loginNum\":\"1\",\"credArr\":[{\"type\":\"text\",\"value\":\"stats-name\"},{\"type\":\"password\",\"value\":\"pw-s\"}]}"));
            ProgramHost.Command("websites_stats");
            var rows = ser.Deserialize<List<List<string>>>(Posted("websites_stats", "stats.example"));
            var site = rows[0].Zip(rows[1], (k, v) => new KeyValuePair<string, string>(k, v)).ToDictionary(p => p.Key, p => p.Value);
            Assert.Equal("stats1@example.com", site["user"]);
            Assert.Equal("stats.example", site["domain"]);
            Assert.Equal("gettingseq", site["status"]);
            Assert.DoesNotContain("stats-name", site["loginuser"]);
            Assert.Contains("...", site["loginuser"]);
        }
    
        /// <summary>
        /// Runs the GUI example (examples/GuiExample) as its own process, under a name of its own (uninstall
        /// ends every other process of the program's name), pointed at the stand-in, with the given page
        /// commands on its input; returns its exit code and what it printed. A user of the test run given as
        /// user (its encrypted e-mail) is copied into the example's home first, so that it signs in there at once.
        /// </summary>
        internal static int RunExample(string commands, out string output, string user = null)
        {
            string dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "examples", "GuiExample", "bin", "Release"));
            string exe = Path.Combine(dir, "GuiExample-copy-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            string home = Path.Combine(ProgramHost.Home, Path.GetFileNameWithoutExtension(exe));
            File.Copy(Path.Combine(dir, "GuiExample.exe"), exe);
            File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(dir, "GuiExample.exe.config")).Replace("http://127.0.0.1:18431/", "http://127.0.0.1:" + ServerStandInHost.Port + "/"));
            var info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            Directory.CreateDirectory(home);
            if (user != null)
            {
                string from = FFUser.getUserDir(user), to = home + from.Substring(ProgramHost.Home.Length);
                Directory.CreateDirectory(to);
                foreach (string f in Directory.GetFiles(from))
                    File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            }
            using (var p = Process.Start(info))
            {
                try
                {
                    var read = p.StandardOutput.ReadToEndAsync();
                    p.StandardInput.Write(commands);
                    p.StandardInput.Flush();
                    Assert.True(p.WaitForExit(90000), "the example did not end");
                    output = read.Result;
                    return p.ExitCode;
                }
                finally
                {
                    if (!p.HasExited) p.Kill();
                    File.Delete(exe);
                    File.Delete(exe + ".config");
                }
            }
        }

        [Fact]
        public void UninstallFeedbackReachesTheStandInAndEndsTheProgramAndCancelUninstallEndsItWithOne()
        {
            ServerStandInHost.Start();
            Assert.Equal(0, RunExample("uninstall {\"reason\":\"too slow\",\"getbackmail\":\"True\",\"email\":\"back1@example.com\"}\n", out _));
            var sent = ser.Deserialize<Dictionary<string, string>>(Posted("uninstall", "back1@example.com"));
            Assert.Equal("too slow", sent["reason"]);
            Assert.Equal("True", sent["getbackmail"]);
            Assert.Equal("", sent["email"]);
            Assert.Contains("Uninstall requested", sent["ulog"]);

            Assert.Equal(1, RunExample("cancelUninstall\n", out _));
        }
    }
}
