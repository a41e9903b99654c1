using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Talremex.Tests
{
    public class AggregatorTests
    {
        static string RunGba(params string[] args)
        {
            var main = Assembly.Load("gba").EntryPoint;
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { main.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        static string bin;

        /// <summary>
        /// Starts gba.exe with mono as its own process, in the test run's home (where the test run's
        /// program is the main process), beside a Renvavik.exe whose config is the test run's own,
        /// and returns gba's exit code and what it printed. gba.exe and Renvavik.exe are copies, the
        /// rest links: mono reads the config beside the file a link points to.
        /// </summary>
        static int RunGbaProcess(out string output, params string[] args)
        {
            return RunProcess("gba.exe", out output, args);
        }

        /// <summary>Starts the agg process itself (Renvavik.exe agg, as gba does) and returns its exit code.</summary>
        static int RunAggProcess(params string[] args)
        {
            string output;
            return RunProcess("Renvavik.exe", out output, new[] { "agg" }.Concat(args).ToArray());
        }

        static int RunProcess(string exe, out string output, string[] args)
        {
            ProgramHost.Start();
            if (bin == null)
            {
                string here = Path.GetDirectoryName(typeof(AggregatorTests).Assembly.Location);
                string dir = Path.Combine(ProgramHost.Home, "bin");
                Process.Start("cp", "-rs \"" + here + "/.\" \"" + dir + "/\"").WaitForExit();
                foreach (var f in new[] { "gba.exe", "Renvavik.exe", "Renvavik.exe.config" })
                    File.Delete(Path.Combine(dir, f));
                File.Copy(Path.Combine(here, "gba.exe"), Path.Combine(dir, "gba.exe"));
                File.Copy(Path.Combine(here, "Renvavik.exe"), Path.Combine(dir, "Renvavik.exe"));
                ServerStandInHost.Start();
                File.WriteAllText(Path.Combine(dir, "Renvavik.exe.config"), File.ReadAllText(Path.Combine(here, "Talremex.Tests.dll.config"))
                    .Replace("http://127.0.0.1:18431/", "http://127.0.0.1:" + ServerStandInHost.Port + "/"));
                bin = dir;
            }
            var p = new Process();
            p.StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, exe) + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
            p.Start();
            var read = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(60000))
            {
                p.Kill();
                throw new TimeoutException(exe + " " + string.Join(" ", args) + " did not end");
            }
            read.Wait(5000);
            output = read.IsCompleted ? read.Result : "";
            return p.ExitCode;
        }

        static string Out(string name)
        {
            string path = Path.Combine(ProgramHost.Home, name);
            File.Delete(path);
            return path;
        }

        [Fact]
        public void WithoutAKnownOptionGbaPrintsItsUsageAndStartsNothing()
        {
            string noArgs = RunGba();
            Assert.Contains("Renvavik Financial Aggregator Usage", noArgs);
            Assert.DoesNotContain("Renvavik Aggregator running", noArgs);

            string unknown = RunGba("-help", "-devID:me@example.com");
            Assert.Contains("Renvavik Financial Aggregator Usage", unknown);
            Assert.DoesNotContain("Renvavik Aggregator running", unknown);
        }

        [Fact]
        public void DemoWritesTheDemoResultAndGbaPrintsWhatRenvavikWrote()
        {
            string file = Out("demo - Copy.json");
            string output;
            RunGbaProcess(out output, "-url:bank.example", "-demo", "-devID:agg-demo@example.com", "\"-out:" + file + "\"");

            Assert.Contains("Autodownload finished. Status: ok", output);
            Assert.Contains("Finished.", output);
            string json = File.ReadAllText(file);
            Assert.StartsWith("{\"domain\":\"bank.example\",", json.TrimStart('\uFEFF'));
            Assert.Contains("\"status\":\"ok\"", json);
            Assert.Contains("\"balance\":345.67", json);
            Assert.Contains("\"amount\":-1000", json);
            Assert.Contains("\"amount\":2000", json);

            string nourl = Out("demo-nourl.json");
            RunAggProcess("-demo", "-devID:agg-demo@example.com", "-out:" + nourl);
            Assert.StartsWith("{\"domain\":\"\",", File.ReadAllText(nourl).TrimStart('\uFEFF'));
        }

        [Fact]
        public void AnUnknownDeveloperIdIsRefusedWithExitCode77()
        {
            string file = Out("unknown.json");
            string output;
            RunGbaProcess(out output, "-devID:nobody-agg@example.com", "-listurls", "-out:" + file);

            Assert.Contains("invalid developer id. Signup or signin into Renvavik Money.", output);
            Assert.Contains("No lisence found. Please open Renvavik.exe and then sign in.", output);
            Assert.Equal("{\"status\":\"invalid developer id. Signup or signin into Renvavik Money.\"}", File.ReadAllText(file).TrimStart('\uFEFF'));
            Assert.Equal(77, RunAggProcess("-devID:nobody-agg@example.com", "-listurls", "-out:" + file));
        }

        [Fact]
        public void ListurlsAnywhereWritesTheBanksWithAPublicSequence()
        {
            ServerStandInHost.SignIn("agg-list@example.com", "agg-list-pass");
            var ps = Talremex.Database.UsersData.getGlobalDBCommands("ps");
            foreach (var site in new[] { new[] { "bank-a.example", "7" }, new[] { "bank-b.example", "" } })
            {
                var row = new System.Collections.Generic.Dictionary<string, object> { { "domain", site[0] }, { "desc", site[0] }, { "desc_loc", site[0] }, { "seqid", site[1] } };
                ps.db.Insert("publicsites", ref row);
            }
            string file = Out("list.json");
            string output;
            int rc = RunGbaProcess(out output, "-devID:agg-list@example.com", "-out:" + file, "-listurls");

            Assert.Contains("listurls Done.", output);
            string json = File.ReadAllText(file);
            Assert.Contains("\"domain\":\"bank-a.example\"", json);
            Assert.DoesNotContain("bank-b.example", json);
        }

        [Fact]
        public void UrlAnywhereGoesThroughTheQuotaCheckToTheResultFile()
        {
            ServerStandInHost.SignIn("agg-url@example.com", "agg-url-pass");
            string file = Out("url.json");
            string output;
            int rc = RunGbaProcess(out output, "-devID:agg-url@example.com", "-url:bank.example", "-cred:[u1,", "p1]", "-out:" + file);

            Assert.Contains("autodownload url started.", output);
            Assert.Contains("Autodownload finished. Status: failed", output);
            Assert.Matches("^\\{\"domain\":\"bank.example\",\"uid\":\"\\d+\",\"status\":\"failed\"\\}$", File.ReadAllText(file).TrimStart('\uFEFF'));
            Assert.Equal(1, Talremex.Agg.AggLicense.AggLicenseUsage.load("agg-url@example.com").connections_per_month);

            // the refusing licence server's reply is saved: the next run is over the allowance
            Assert.Equal(77, RunAggProcess("-devID:agg-url@example.com", "-url:bank.example", "-cred:[u1,p1]", "-out:" + file));
            Assert.Contains("\"status\":\"quotaexcess\"", File.ReadAllText(file));
            RunGbaProcess(out output, "-devID:agg-url@example.com", "-url:bank.example", "-cred:[u1,p1]", "-out:" + file);
            Assert.Contains("No lisence found. Please open Renvavik.exe and then sign in.", output);
        }

        [Fact]
        public void ADeveloperOverTheMonthsAllowanceIsRefusedWithExitCode77()
        {
            ServerStandInHost.SignIn("agg-over@example.com", "agg-over-pass");
            for (int i = 0; i < 5; i++)
                Talremex.Agg.AggLicense.updateUsage("agg-over@example.com", Talremex.Agg.AggLicense.AggLicenseUsageParameters.webaccounts, "bank.example_user" + i);
            string file = Out("over.json");
            string output;
            RunGbaProcess(out output, "-url:bank.example", "-cred:[u1,p1]", "-devID:agg-over@example.com", "-out:" + file);

            Assert.Contains("Autodownload finished. Status: quotaexcess", output);
            Assert.Contains("No lisence found. Please open Renvavik.exe and then sign in.", output);
            string json = File.ReadAllText(file);
            Assert.Contains("\"status\":\"quotaexcess\"", json);
            Assert.Contains("\"webaccounts_per_month_allowed\":4,\"webaccounts_per_month\":5", json);
            Assert.Equal(77, RunAggProcess("-url:bank.example", "-cred:[u1,p1]", "-devID:agg-over@example.com", "-out:" + file));
        }

        [Fact]
        public void QuotaWritesTheMonthsUsageWithTheAllowanceTheRefusingServerSent()
        {
            ServerStandInHost.SignIn("agg-quota@example.com", "agg-quota-pass");
            for (int i = 0; i < 2; i++)
                Talremex.Agg.AggLicense.updateUsage("agg-quota@example.com", Talremex.Agg.AggLicense.AggLicenseUsageParameters.webaccounts, "bank.example_user" + i);
            string file = Out("quota.json");
            string output;
            int rc = RunGbaProcess(out output, "-quota", "-devID:agg-quota@example.com", "-out:" + file);

            Assert.Contains("Finished.", output);
            Assert.Matches("^\\{\"devID\":\"agg-quota@example.com\",\"time\":\"\\d{4}-\\d\\d-\\d\\dT[\\d:]{8}\",\"webaccounts_per_month_allowed\":-1,\"webaccounts_per_month\":2\\}$", File.ReadAllText(file).TrimStart('\uFEFF'));
        }
    }
}
