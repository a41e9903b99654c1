using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Talremex.Cloud;
using Talremex.Database;
using Talremex.GUI;
using Xunit;

namespace Talremex.Tests
{
    public class CloudSyncTests
    {
        static FFUser.signInInfo Sii(string email = "sync10@example.com")
        {
            return new FFUser.signInInfo { email = email, encemail = FFUser.getEncEmail(email) };
        }

        /// <summary>Points the storage stand-ins at folders of this run; Drive gets the token a past sign-in leaves.</summary>
        static string Storages()
        {
            ProgramHost.Start();
            string root = Path.Combine(ProgramHost.Home, "cloud10");
            Environment.SetEnvironmentVariable("RENVAVIK_GDRIVE_DIR", Path.Combine(root, "gdrive"));
            Environment.SetEnvironmentVariable("RENVAVIK_FIREBASE_DIR", Path.Combine(root, "firebase"));
            string tokenDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".credentials/drive-dotnet-quickstart.json");
            Directory.CreateDirectory(tokenDir);
            File.WriteAllText(Path.Combine(tokenDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"),
                "{\"access_token\":\"local\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"local\",\"IssuedUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            return Path.Combine(root, "syncfolder");
        }

        static string Sync(CloudService cs, string data, bool resync = false, string email = "sync10@example.com")
        {
            var replies = new List<string>();
            cs.ClientSyncDeltaUD(Sii(email), data, (c, a, r, n) => { lock (replies) replies.Add(r); }, resync);
            return string.Join("|", replies);
        }

        /// <summary>Signs the user in (for now: the program's own initUser with the user's sign-in info).</summary>
        static FFUser.signInInfo SignIn(string email)
        {
            ProgramHost.Start();
            Program.form1.Invoke(new MethodInvoker(() => GUICommandHandler.getInstance().initUser(Sii(email), true)));
            return Sii(email);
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
        [InlineData("gglcloud")]
        [InlineData("ggldrive")]
        public void SyncNowCarriesAUsersDataToASecondMachineAndDestroyAllSyncRemovesIt(string cloud)
        {
            string email = cloud + "10@example.com";
            string folder = Storages() + "-" + cloud;
            string settings = "{\"cloud\":\"" + cloud + "\",\"syncfolder\":\"" + folder + "\",\"syncchk\":\"True\"";
            var sii = SignIn(email);
            ProgramHost.Command("saveUserSettings", settings + ",\"goalammt\":\"1234\"}");
            SyncNow();
            if (cloud == "syncfolder")
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "Renvavik"), "*", SearchOption.AllDirectories));
            string first = GlobalData.AppDataDir;
            try
            {
                // The second machine: the same user in a user folder of its own.
                GlobalData.AppDataDir = Path.Combine(ProgramHost.Home, "machine2-" + cloud);
                Directory.CreateDirectory(GlobalData.AppDataDir);
                UsersData.init();
                SignIn(email);
                ProgramHost.Command("saveUserSettings", settings + "}");
                Assert.Equal("", GUICommandHandler.GetUserSetting(UsersData.getDBCommands(sii.encemail), "goalammt"));
                SyncNow();
                Assert.Equal("1234", GUICommandHandler.GetUserSetting(UsersData.getDBCommands(sii.encemail), "goalammt"));

                ProgramHost.Command("destroyallsync", "");
                Thread.Sleep(300);
                Assert.Equal("resync", Sync(CloudService.getNewServiceInstance(cloud, folder), "0", false, email));
            }
            finally
            {
                GlobalData.AppDataDir = first;
                UsersData.init();
            }
        }

        [Theory]
        [InlineData("syncfolder")]
        [InlineData("gglcloud")]
        [InlineData("ggldrive")]
        public void AStoreHandsOneMachinesChangesToTheNextAndDestroyRemovesThem(string cloud)
        {
            string folder = Storages();
            Assert.Equal("resync", Sync(CloudService.getNewServiceInstance(cloud, folder), "0"));

            string sent = Sync(CloudService.getNewServiceInstance(cloud, folder), "0**,**{\"moneyaccounts\":1}", true);
            Assert.True(long.Parse(sent) > 0, sent);

            // A second machine, starting from nothing, gets the change after the store's stamp.
            string got = Sync(CloudService.getNewServiceInstance(cloud, folder), "0");
            Assert.Matches("^[0-9]+\\*\\*,\\*\\*.*\\{\"moneyaccounts\":1\\}$", got);

            CloudService.getNewServiceInstance(cloud, folder).DestroyAllSyncData(Sii(), (c, a, r, n) => { });
            Assert.Equal("resync", Sync(CloudService.getNewServiceInstance(cloud, folder), "0"));
        }
    }
}
