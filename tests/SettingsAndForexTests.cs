using System.Collections.Generic;
using Xunit;

namespace Talremex.Tests
{
    /// <summary>Per-user settings, and forex rates from the server stand-in.</summary>
    public class SettingsAndForexTests
    {
        static readonly CBJSONSerializer ser = CBJSONSerializer.instance;

        [Fact]
        public void SavedSettingsComeBackForTheirUserOnly()
        {
            ServerStandInHost.SignIn("settings1@example.com", "pw");
            ProgramHost.Command("saveUserSettings", "{\"language\":\"fr\",\"s1only\":\"kept\"}");
            var s1 = ser.Deserialize<Dictionary<string, string>>(ProgramHost.Command("loadUserSettings"));
            Assert.Equal("fr", s1["language"]);
            Assert.Equal("kept", s1["s1only"]);

            ServerStandInHost.SignIn("settings2@example.com", "pw");
            string s2 = ProgramHost.Command("loadUserSettings");
            Assert.DoesNotContain("s1only", s2);

            ServerStandInHost.SignIn("settings1@example.com", "pw");
            Assert.Equal("kept", ser.Deserialize<Dictionary<string, string>>(ProgramHost.Command("loadUserSettings"))["s1only"]);
        }
    
        [Fact]
        public void ForexRatesFromTheStandInAreStoredAndUpdateAccCurrConvertsWithThem()
        {
            ServerStandInHost.SignIn("forex1@example.com", "pw");
            ProgramHost.Command("syncData", "{\"userdata\":{\"moneyaccounts\":{\"inserts\":[" +
                "{\"docid\":\"1001\",\"accountType\":\"ca\",\"currencyCode\":\"USD\",\"balance\":\"0\",\"balanceDate\":\"2026-01-01\"}," +
                "{\"docid\":\"1002\",\"accountType\":\"ca\",\"currencyCode\":\"EUR\",\"balance\":\"90\",\"balanceDate\":\"2026-01-01\"}]}," +
                "\"transactions\":{\"inserts\":[{\"docid\":\"2001\",\"accountID\":\"1002\",\"ammount\":\"90\",\"balance\":\"90\",\"dorder\":\"2026-01-01\",\"sdo\":\"1\",\"transactionDate\":\"2026-01-01\",\"currencyCode\":\"USD\"}]}}}");
            ProgramHost.Command("check_forexRates");
            string rates = System.IO.File.ReadAllText(ServerStandInHost.Server.Data("forexRates.json")).Trim();
            Assert.True(ServerStandInHost.WaitFor(() => ProgramHost.Command("get_forexRates") == rates));
            double eur = ser.Deserialize<Dictionary<string, double>>(rates)["EUR"];

            ProgramHost.Command("saveUserSettings", "{\"mainCurrCode\":\"USD\"}");
            Assert.Equal(90.0, Total());
            Assert.Equal("True", ProgramHost.Command("updateAccCurr", "{\"accountID\":\"1002\",\"currencyCode\":\"EUR\"}"));
            Assert.Equal(System.Math.Round(90 / eur, 2), Total());
        }

        static double Total()
        {
            var chart = ser.Deserialize<Dictionary<string, List<object>>>(ProgramHost.Command("getAllAccChart", "{\"mode\":\"month\"}"));
            return System.Convert.ToDouble(chart["total"][chart["total"].Count - 1]);
        }
    }
}
