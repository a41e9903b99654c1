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
    }
}
