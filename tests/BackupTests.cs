using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Talremex.Database;
using Talremex.Scheduler;
using Xunit;

namespace Talremex.Tests
{
    /// <summary>Rules under backup, restore and automatic recovery (UserBackup).</summary>
    public class BackupTests
    {
        static FFUser.signInInfo User(string name)
        {
            ProgramHost.Start();
            var sii = new FFUser.signInInfo { email = name + "@example.com", encemail = name };
            MoneyTests.Insert(name, "moneylabels", new Dictionary<string, object> { { "label", "Food" }, { "color", "#FBB735" }, { "text_color", "black" } });
            MoneyTests.Insert(name, "transactions", MoneyTests.Trans("9001", "1", "2026-11-01", "-10", "BREAD"), MoneyTests.Trans("9002", "1", "2026-11-02", "-20", "MILK"));
            return sii;
        }

        static string Docids(string user)
        {
            var t = UsersData.getDBCommands(user).db.SelectAll("transactions");
            return t == null ? "" : string.Join(",", t.Rows.Cast<DataRow>().Select(r => r["docid"].ToString()).OrderBy(d => d));
        }

        [Fact]
        public void AMissingOrDamagedBackupIsRefusedAndTheDataStays()
        {
            var sii = User("bkdamaged");
            var bad = Path.Combine(ProgramHost.Home, "damaged.gb");
            File.WriteAllText(bad, "not a backup");
            Assert.Equal("invalid", UserBackup.restore(Path.Combine(ProgramHost.Home, "absent.gb"), sii));
            Assert.Equal("9001,9002", Docids("bkdamaged"));
            Assert.Equal("invalid", UserBackup.restore(bad, sii));
            Assert.Equal("9001,9002", Docids("bkdamaged"));

            // no copy of the current database can be made (folders hold its ".old" name): nothing is touched
            string old = Path.Combine(UsersData.getUserLocalDir("bkdamaged", true), "userdata.cb.old");
            Directory.CreateDirectory(Path.Combine(old, "userdata.cb"));
            Assert.Equal("invalid", UserBackup.restore(bad, sii));
            Directory.Delete(old, true);
            Assert.Equal("9001,9002", Docids("bkdamaged"));
        }

        [Fact]
        public void AJsonBackupRestoresEveryRow()
        {
            var sii = User("bkjson");
            var json = Path.Combine(ProgramHost.Home, "bk3.gb");
            File.WriteAllText(json, CBJSONSerializer.instance.Serialize(new Dictionary<string, object> {
                { "moneylabels", new[] { new Dictionary<string, object> { { "docid", "1" }, { "label", "Food" } } } },
                { "transactions", new[] { MoneyTests.Trans("9101", "1", "2026-10-01", "-1", "A"), MoneyTests.Trans("9102", "1", "2026-10-02", "-2", "B") } } }));
            Assert.Equal("ok", UserBackup.restore(json, sii));
            Assert.Equal("9101,9102", Docids("bkjson"));
        }
    }
}
