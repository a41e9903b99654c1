using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Talremex.DataExtraction.Web;
using Xunit;

namespace Talremex.Tests
{
    /// <summary>Site definitions shared through the server stand-in and got back as public sequences.</summary>
    public class ShareTests
    {
        static readonly CBJSONSerializer ser = CBJSONSerializer.instance;

        [Fact]
        public void ASharedSiteComesBackAsThePublicSequenceWithoutCredentials()
        {
            ServerStandInHost.SignIn("share1a@example.com", "pw");
            string recorded = ProgramHost.OnUi(() =>
            {
                var seq = new WebMacroSequence();
                var wa = new WebMacroAction { actionType = WebMacroAction.ActionTypes.Input, wmHTMLElement = new WebMacroHTMLElement() };
                wa.wmHTMLElement.inputType = "password";
                wa.wmHTMLElement.setValue("secret-pw", "");
                seq.addWebMacroUserAction(wa);
                return seq.getSaveString();
            });
            var site = new Dictionary<string, object> { { "isPublic", "False" }, { "docid", "" }, { "domain", "share.example" }, { "sequence", recorded }, { "dwnstatus", "" },
                { "loginuser", "[{\"type\":\"text\",\"value\":\"my-name\"},{\"type\":\"password\",\"value\":\"secret-pw\"}]" } };
            ProgramHost.Command("shareweb", ser.Serialize(new[] { site }));
            string file = ServerStandInHost.Server.Data("shared", "share.example.json");
            Assert.True(ServerStandInHost.WaitFor(() => System.IO.File.Exists(file)));
            var shared = ser.Deserialize<List<Dictionary<string, object>>>(System.IO.File.ReadAllText(file)).Single();
            Assert.Equal("share1a@example.com", shared["user"]);
            Assert.DoesNotContain("my-name", shared["loginuser"].ToString());
            Assert.DoesNotContain("secret-pw", shared["loginuser"].ToString());
            Assert.Equal("", ProgramHost.OnUi(() => new WebMacroSequence(shared["sequence"].ToString()).getSequences()[0][0].wmHTMLElement.getValue()));

            ServerStandInHost.SignIn("share1b@example.com", "pw");
            Assert.Equal("ok", ProgramHost.Command("saveAutodwn", "{\"domain\":\"share.example\",\"loginNum\":\"1\",\"credArr\":[{\"type\":\"text\",\"value\":\"bob\"},{\"type\":\"password\",\"value\":\"pw-b\"}]}"));
            string expected = shared["sequence"].ToString().Trim('"');
            bool got = ServerStandInHost.WaitFor(() => ProgramHost.Command("loadData***sq.sqsshare_example_1") == expected);
            var spawned = Program.cbrowser_process;
            if (spawned != null && !spawned.HasExited) spawned.Kill();
            Assert.True(got);
        }
    }
}
