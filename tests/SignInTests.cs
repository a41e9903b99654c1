using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Talremex.DataExtraction.Web;
using Talremex.MoneyManager;
using System.IO;
using System.Linq;
using Xunit;

namespace Talremex.Tests
{
    /// <summary>Sign-up, sign-in and the user's account through the server stand-in.</summary>
    public class SignInTests
    {
        static string Arg(string email, string pass)
        {
            return "{\"email\":\"" + email + "\",\"pass\":\"" + pass + "\",\"rmb\":false}";
        }

        /// <summary>Sends check_server and waits for it at the stand-in: earlier server replies are handled by then.</summary>
        static void Flush()
        {
            string log = ServerStandInHost.Server.Data("reports", "check_server.log");
            int n = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            ProgramHost.Command("check_server");
            Assert.True(ServerStandInHost.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length > n));
        }

        [Fact]
        public void SignUpThenSignInSignsTheUserInAndMakesItTheLastUser()
        {
            ServerStandInHost.SignIn("signin1@example.com", "pw-one");
            Assert.Equal("signin1@example.com", ServerStandInHost.Current().email);
            Assert.Equal("signin1@example.com", ProgramHost.Command("getLastUser"));
            Assert.Contains("signin1@example.com", File.ReadAllText(ServerStandInHost.Server.Data("users.json")));

            // no password, no account
            ProgramHost.Command("signOut");
            Assert.Equal("wait", ProgramHost.Command("signUp", Arg("signin-nopass@example.com", "")));
            Flush();
            Assert.Null(ServerStandInHost.Current());
            Assert.DoesNotContain("signin-nopass@example.com", File.ReadAllText(ServerStandInHost.Server.Data("users.json")));
        }

        [Fact]
        public void SignOutLeavesNoUserAndAWrongPasswordOrUnknownUserIsRefused()
        {
            ServerStandInHost.SignIn("signin2@example.com", "pw-two");
            ProgramHost.Command("signOut");
            Assert.Null(ServerStandInHost.Current());
            Assert.Equal("signin2@example.com", ProgramHost.Command("getLastUser"));

            Assert.Equal("wait", ProgramHost.Command("signIn", Arg("signin2@example.com", "wrong")));
            Assert.Equal("wait", ProgramHost.Command("signIn", Arg("nobody2@example.com", "pw-two")));
            Flush();
            Assert.Null(ServerStandInHost.Current());
        }

        [Fact]
        public void AUserWhoseTrialHasEndedCantSignIn()
        {
            // signed up with the stand-in 63 days ago (on another machine): the 62-day trial has ended
            const string email = "signin-expired@example.com";
            ServerStandInHost.Start();
            var users = (Dictionary<string, Dictionary<string, string>>)typeof(ServerStandIn.StandIn).GetField("users", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ServerStandInHost.Server);
            users[email] = new Dictionary<string, string> {
                { "encpass", FFUser.passEncrypt(new FFUser.signInInfo { email = email, pass = "pw-exp" }) },
                { "signup", ((long)(DateTime.UtcNow.AddDays(-63) - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString() }, { "sync", "" } };
            ProgramHost.Command("signOut");

            Assert.Equal("wait", ProgramHost.Command("signIn", Arg(email, "pw-exp")));
            Flush();
            Assert.Null(ServerStandInHost.Current());
        }

        [Fact]
        public void RecoveryCodeAndSetNewSignInPassChangeThePasswordHereAndAtTheServer()
        {
            const string email = "signin3@example.com";
            ServerStandInHost.SignIn(email, "old-pw");
            Assert.Equal("wait", ProgramHost.Command("recoverSignInPass", "{\"email\":\"" + email + "\"}"));
            string mail = ServerStandInHost.Server.Data("mail", email + ".txt");
            Assert.True(ServerStandInHost.WaitFor(() => File.Exists(mail)));
            string code = File.ReadAllLines(mail).Last().Split(' ').Last();

            ProgramHost.Command("setNewSignInPass", "{\"email\":\"" + email + "\",\"pass\":\"new-pw\",\"code\":\"" + code + "\"}");
            string newpass = FFUser.passEncrypt(new FFUser.signInInfo { email = email, pass = "new-pw" });
            Assert.True(ServerStandInHost.WaitFor(() => FFUser.load_sii(email).encpass == newpass));
            Assert.Contains(newpass, File.ReadAllText(ServerStandInHost.Server.Data("users.json")));

            ProgramHost.Command("signOut");
            Assert.Equal("wait", ProgramHost.Command("signIn", Arg(email, "old-pw")));
            Flush();
            Assert.Null(ServerStandInHost.Current());
            ProgramHost.Command("signIn", Arg(email, "new-pw"));
            Assert.Equal(email, ServerStandInHost.Current().email);
        }
    
        static string SitePassword(string docid, string encpass)
        {
            string value = null;
            Program.form1.Invoke(new MethodInvoker(() =>
            {
                WebMacroHTMLElement.crpkey = encpass;
                value = new MoneyWebSite(docid, ServerStandInHost.Current()).sequence.getSequences()[0][0].wmHTMLElement.getValue();
            }));
            return value;
        }

        [Fact]
        public void ChangePasswordReencryptsTheSavedSitePasswords()
        {
            const string email = "signin4@example.com";
            ServerStandInHost.SignIn(email, "old-pw");
            string oldpass = FFUser.load_sii(email).encpass, docid = null;
            Program.form1.Invoke(new MethodInvoker(() =>
            {
                var seq = new WebMacroSequence();
                var wa = new WebMacroAction { actionType = WebMacroAction.ActionTypes.Input, wmHTMLElement = new WebMacroHTMLElement() };
                wa.wmHTMLElement.inputType = "password";
                wa.wmHTMLElement.setValue("site-secret", "");
                seq.addWebMacroUserAction(wa);
                docid = new MoneyWebSite { domain = "cp.example", sequence = seq }.save(ServerStandInHost.Current());
            }));
            Assert.Equal("site-secret", SitePassword(docid, oldpass));

            ProgramHost.Command("changePassword", Arg(email, "new-pw"));
            string newpass = FFUser.load_sii(email).encpass;
            Assert.Equal(FFUser.passEncrypt(new FFUser.signInInfo { email = email, pass = "new-pw" }), newpass);
            Assert.Equal("site-secret", SitePassword(docid, newpass));
        }
    }
}
