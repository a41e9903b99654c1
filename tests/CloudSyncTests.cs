using System;
using System.Collections.Generic;
using System.IO;
using Talremex.Cloud;
using Xunit;

namespace Talremex.Tests
{
    public class CloudSyncTests
    {
        const string Email = "sync10@example.com";

        static FFUser.signInInfo Sii()
        {
            return new FFUser.signInInfo { email = Email, encemail = FFUser.getEncEmail(Email) };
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

        static string Sync(CloudService cs, string data, bool resync = false)
        {
            var replies = new List<string>();
            cs.ClientSyncDeltaUD(Sii(), data, (c, a, r, n) => { lock (replies) replies.Add(r); }, resync);
            return string.Join("|", replies);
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
