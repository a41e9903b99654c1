using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Talremex.Cloud;
using Talremex.Database;
using Talremex.GUI;
using Xunit;

namespace Talremex.Tests
{
    public class CloudSyncTests
    {
        static FFUser.signInInfo Sii(string email)
        {
            return new FFUser.signInInfo { email = email, encemail = FFUser.getEncEmail(email) };
        }

        /// <summary>Points the storage stand-ins at folders of this run; Drive gets the token a past sign-in leaves.</summary>
        static string Storages()
        {
            ProgramHost.Start();
            string root = Path.Combine(ProgramHost.Home, "clouds");
            Environment.SetEnvironmentVariable("RENVAVIK_GDRIVE_DIR", Path.Combine(root, "gdrive"));
            Environment.SetEnvironmentVariable("RENVAVIK_FIREBASE_DIR", Path.Combine(root, "firebase"));
            string tokenDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".credentials/drive-dotnet-quickstart.json");
            Directory.CreateDirectory(tokenDir);
            File.WriteAllText(Path.Combine(tokenDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"),
                "{\"access_token\":\"local\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"local\",\"IssuedUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            return Path.Combine(root, "syncfolder");
        }

        static string Sync(CloudService cs, string data, string email)
        {
            var replies = new List<string>();
            cs.ClientSyncDeltaUD(Sii(email), data, (c, a, r, n) => { lock (replies) replies.Add(r); });
            return string.Join("|", replies);
        }

        static void SyncNow()
        {
            ProgramHost.Command("SyncUDNow", "");
            var until = DateTime.Now.AddSeconds(30);
            Thread.Sleep(300);
            while ((ClientServerDBSync.IsSyncing || ClientServerDBSync.applyingSyncResponse) && DateTime.Now < until)
                Thread.Sleep(100);
        }

        [Theory]
        [InlineData("syncfolder")]
        [InlineData("gltcloud")]
        [InlineData("gglcloud")]
        [InlineData("ggldrive")]
        public void SyncNowCarriesAUsersDataToASecondMachineAndDestroyAllSyncRemovesIt(string cloud)
        {
            string email = "sync-" + cloud + "@example.com";
            string folder = Storages() + "-" + cloud;
            // the own cloud's copy: the server stand-in keeps it in a folder of its own
            string serverCopy = ServerStandInHost.Start().Data("sync", "sync-" + cloud + "_example.com");
            Func<bool> inServer = () => Directory.Exists(serverCopy) && Directory.GetFiles(serverCopy, "index.json", SearchOption.AllDirectories).Length > 0;
            string settings = "{\"cloud\":\"" + cloud + "\",\"syncfolder\":\"" + folder + "\",\"syncchk\":\"True\"";
            ServerStandInHost.SignIn(email, "pw");
            ProgramHost.Command("saveUserSettings", settings + ",\"goalammt\":\"1234\"}");
            SyncNow();
            if (cloud == "syncfolder")
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "Renvavik"), "*", SearchOption.AllDirectories));
            if (cloud == "gltcloud")
                Assert.True(ServerStandInHost.WaitFor(inServer));
            // machine 1 has handled its sync's reply (its stamp is stored) before the user folder changes; a reply
            // handled later stores that stamp in machine 2's folder, which then asks only for changes after it
            Assert.True(ServerStandInHost.WaitFor(() => CloudService.getNewServiceInstance(cloud, folder).getCloudSyncLastTimeStamp(Sii(email)).cloudTs != "0"));
            string first = GlobalData.AppDataDir;
            try
            {
                // The second machine: the same user signed in from a user folder of its own.
                GlobalData.AppDataDir = Path.Combine(ProgramHost.Home, "machine2-" + cloud);
                Directory.CreateDirectory(GlobalData.AppDataDir);
                UsersData.init();
                var db = UsersData.getDBCommands(FFUser.getEncEmail(email));
                ProgramHost.Command("signIn", "{\"email\":\"" + email + "\",\"pass\":\"pw\",\"rmb\":false}");
                Assert.True(ServerStandInHost.WaitFor(() => File.Exists(FFUser.getUserFileName(FFUser.getEncEmail(email)))));
                ProgramHost.Command("saveUserSettings", settings + "}");
                SyncNow();
                Assert.True(ServerStandInHost.WaitFor(() => GUICommandHandler.GetUserSetting(db, "goalammt") == "1234"));

                ProgramHost.Command("destroyallsync", "");
                if (cloud == "gltcloud")
                    Assert.True(ServerStandInHost.WaitFor(() => !inServer()));
                else
                    Assert.Equal("resync", Sync(CloudService.getNewServiceInstance(cloud, folder), "0", email));
            }
            finally
            {
                GlobalData.AppDataDir = first;
                UsersData.init();
            }
        }

        [Fact]
        public void AnArchivedLogThatIsMissingIsPassedOverBySyncAndDestroyButAMissingChangeFailsTheSync()
        {
            const string email = "sync-archive@example.com";
            string folder = Storages() + "-archive";
            string root = Directory.CreateDirectory(Path.Combine(ProgramHost.Home, "clouds", "firebase")).FullName;
            Func<string[]> indexes = () => Directory.GetFiles(root, "index.json", SearchOption.AllDirectories);
            var before = indexes();
            ServerStandInHost.SignIn(email, "pw");
            ProgramHost.Command("saveUserSettings", "{\"cloud\":\"gglcloud\",\"syncfolder\":\"" + folder + "\",\"syncchk\":\"True\",\"goalammt\":\"1\"}");
            SyncNow();
            string index = indexes().Except(before).Single(), dir = Path.GetDirectoryName(index);
            // the current log's entry is newer than the client's stamp, and the archive that lastindex.txt names is lost
            File.Copy(Path.Combine(dir, "0"), Path.Combine(dir, "1"));
            File.WriteAllText(index, "[\"1\"]");
            File.WriteAllText(Path.Combine(dir, "lastindex.txt"), "1");
            var cs = CloudService.getNewServiceInstance("gglcloud", folder);

            Assert.True(Task.Run(() => Sync(cs, "0", email)).Wait(60000));
            // a listed change that can't be downloaded fails the sync
            File.WriteAllText(index, "[\"1\",\"2\"]");
            Assert.Contains("error", Sync(cs, "0", email));
            Assert.True(Task.Run(() => cs.DestroyAllSyncData(Sii(email), (c, a, r, n) => { })).Wait(60000));
            Assert.False(File.Exists(index));
        }

        [Fact]
        public void ASyncWithACloudThatHasNoServiceLeavesLaterSyncsFree()
        {
            ServerStandInHost.SignIn("nocloud@example.com", "pw");
            ProgramHost.Command("saveUserSettings", "{\"cloud\":\"nocloud\",\"syncchk\":\"True\"}");
            // the second call finds the sync allowed and goes on to the sync itself
            SyncNow();
            SyncNow();
            Assert.False(ClientServerDBSync.IsSyncing);
        }
    }
}
