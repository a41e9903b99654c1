using System.Collections.Generic;
using System.Data;
using System.Linq;
using Talremex.Database;
using Talremex.DataExtraction.Integration;
using Talremex.MoneyManager;
using Xunit;

namespace Talremex.Tests
{
    /// <summary>Rules under the money commands: import-time labels, the unlabelled-count alert, month totals.</summary>
    public class MoneyTests
    {
        /// <summary>Stores rows the way the page does (syncData inserts into the user's database).</summary>
        internal static void Insert(string user, string table, params Dictionary<string, object>[] rows)
        {
            var json = CBJSONSerializer.instance.Serialize(new Dictionary<string, object> {
                { "userdata", new Dictionary<string, object> { { table, new Dictionary<string, object> { { "inserts", rows } } } } } });
            string rsp;
            Assert.True(UsersData.syncData(json, out rsp, user));
        }

        internal static Dictionary<string, object> Account(string docid, string label, string type, string balance, string balanceDate)
        {
            return new Dictionary<string, object> { { "docid", docid }, { "label", label }, { "accountType", type }, { "currencyCode", "USD" },
                { "balance", balance }, { "balanceDate", balanceDate }, { "balanceStart", "0" }, { "domain", "" }, { "prt", "" }, { "ld", "" } };
        }

        internal static Dictionary<string, object> Trans(string docid, string acc, string date, string amount, string desc,
            string cats = "", string accas = "e", string flags = "", string balance = "")
        {
            return new Dictionary<string, object> { { "docid", docid }, { "accountID", acc }, { "transactionDate", date }, { "dorder", date },
                { "sdo", docid }, { "ammount", amount }, { "balance", balance }, { "description", desc }, { "comments", "" },
                { "categories", cats }, { "accas", accas }, { "accasID", "" }, { "seclbl", "" }, { "flags", flags },
                { "parent_docid", "" }, { "children_l", "" }, { "currencyCode", "USD" }, { "src", "" }, { "user_flag", "" } };
        }

        internal static DataTable Select(string user, string table, string col, object val)
        {
            return UsersData.getDBCommands(user).db.SelectWhere(table, new Dictionary<string, object> { { col, val } });
        }

        [Fact]
        public void ImportLabelsFromHistoryAndSpreadsAMonthEndDayToTheNextMonth()
        {
            ProgramHost.Start();
            const string u = "moneylabel";
            const string nm = "{\"cntnextmonth\":\"\"}";
            Insert(u, "moneyaccounts", Account("7100", "Main", "ca", "500", "2026-12-01"));
            Insert(u, "transactions", Trans("7101", "7100", "2026-09-29", "-900", "RENT PAYMENT", "77,", "e", nm),
                Trans("7102", "7100", "2026-10-30", "-900", "RENT PAYMENT", "77,", "e", nm),
                Trans("7103", "7100", "2026-11-28", "-900", "RENT PAYMENT", "77,", "e", nm));
            var acc = new MoneyAccount(Select(u, "moneyaccounts", "docid", "7100").Rows[0]);
            var late = new MoneyTransaction(-900, "RENT PAYMENT", "2026-12-27", "2026-12-27", double.NaN, "");
            var early = new MoneyTransaction(-900, "RENT PAYMENT", "2026-12-05", "2026-12-05", double.NaN, "");

            AutoLabeler.labelTransactionsBasedOnExistingLabels(acc, new List<MoneyTransaction> { late, early }, u);

            Assert.Equal("77,", late.categories);
            Assert.True(late.hasFlag("cntnextmonth"));   // day 27 is near the average day 29
            Assert.Equal("77,", early.categories);
            Assert.False(early.hasFlag("cntnextmonth"));

            // the user's only account is enough to label from its history
            var again = new MoneyTransaction(-900, "RENT PAYMENT", "2026-12-28", "2026-12-28", double.NaN, "") { accas = "e" };
            AutoLabeler.labelData(new List<MoneyTransaction> { again }, u);
            Assert.Equal("77,", again.categories);

            // a label name from the imported file becomes one stored label shared by its rows, also when
            // another portfolio has a label of that name
            new MoneyLabel("Groceries", 0) { prt = "other" }.Save(UsersData.getDBCommands(u));
            var g1 = new MoneyTransaction(-5, "MARKET", "2026-12-06", "2026-12-06") { categories = "Groceries" };
            var g2 = new MoneyTransaction(-6, "MARKET", "2026-12-07", "2026-12-07") { categories = "Groceries" };
            AutoLabeler.labelUnlabeledTransactionsWithImportedLabels(acc, new List<MoneyTransaction> { g1, g2 }, new List<string>(), u);
            var stored = Assert.Single(Select(u, "moneylabels", "label", "Groceries").Rows.Cast<DataRow>(), r => r["prt"].ToString() != "other");
            Assert.Equal(stored["docid"] + ",", g1.categories);
            Assert.Equal(g1.categories, g2.categories);

            // the labelling service's label reaches the rows whose description its key was cut from
            System.IO.File.WriteAllText(ServerStandInHost.Start().Data("tags.json"), "{\"store\":\"Shops\"}");
            Insert(u, "transactions", Trans("7104", "7100", "2026-12-02", "-7", "STORE4412"));
            AutoLabeler.labelDataML(acc, new List<MoneyTransaction>(), new List<string> { "STORE" }, u).Wait();
            Assert.NotEqual("", Select(u, "transactions", "docid", "7104").Rows[0]["categories"].ToString());
        }

        [Fact]
        public void UnlabeledCountAddsUpInTheStoredAlert()
        {
            ProgramHost.Start();
            const string u = "moneyunlbl";
            var dbc = UsersData.getDBCommands(u);
            AlertsHandler.UnlabeledProblem(dbc, "5");
            AlertsHandler.UnlabeledProblem(dbc, "2");
            AlertsHandler.UnlabeledProblem(dbc, "3");
            var rows = Select(u, "userAlerts", "label", "Unlabeled Transactions");
            Assert.Equal(1, rows.Rows.Count);
            var value = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(rows.Rows[0]["value"].ToString());
            Assert.Equal("10", value["num"]);
        }

        [Fact]
        public void MonthTotalsKeepTheirPeriodPerSourceAndCategory()
        {
            ProgramHost.Start();
            const string u = "moneygraph";
            var t1 = new MoneyTransaction(-100, "SHOP", "2026-11-03", "2026-11-03", double.NaN, "") { accas = "e", categories = "7,9," };
            var t2 = new MoneyTransaction(-50, "SHOP", "2026-11-20", "2026-11-20", double.NaN, "") { accas = "e", categories = "7," };
            Assert.True(DataGraph.AddTransaction(new List<MoneyTransaction> { t1, t2 }, u));

            var all = UsersData.getDBCommands(u).db.SelectAll("graphs").Rows.Cast<DataRow>()
                .ToDictionary(r => r["source"] + "/" + r["pd"] + "/" + r["dt"], r => double.Parse(r["total"].ToString(), System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(-150, all["p/y/2026"]);
            Assert.Equal(-150, all["p/m/2026-11"]);
            Assert.Equal(-150, all["e/m/2026-11"]);
            Assert.Equal(-150, all["7/m/2026-11"]);
            Assert.Equal(-100, all["9/m/2026-11"]);
            Assert.Equal(6, all.Count);
        }

        [Fact]
        public void TheMonthlyLastDayFilterGivesTheLastRowOfEachMonth()
        {
            ProgramHost.Start();
            const string u = "moneyfilter";
            Insert(u, "transactions", Trans("1", "100", "2026-01-05", "-1", "A"), Trans("2", "100", "2026-01-20", "-2", "B"), Trans("3", "100", "2026-02-10", "-3", "C"));
            var query = new Dictionary<string, object> { { "selquery", "where" }, { "selparam", new Dictionary<string, object> { { "order", "dorder" } } }, { "filter", "monthlyLastDay=dorder" } };
            Assert.True(UsersData.getDBCommands(u).select("transactions", ref query));
            int docid = ((List<string>)query["schema"]).IndexOf("docid");
            Assert.Equal(new[] { "2", "3" }, ((List<object[]>)query["results"]).Select(r => r[docid].ToString()));
        }
    }
}
