using System.IO;
using Xunit;

namespace Talremex.Tests
{
    /// <summary>Sign-up, sign-in and the user's account through the server stand-in.</summary>
    public class SignInTests
    {
        [Fact]
        public void SignUpThenSignInSignsTheUserInAndMakesItTheLastUser()
        {
            ServerStandInHost.SignIn("signin1@example.com", "pw-one");
            Assert.Equal("signin1@example.com", ServerStandInHost.Current().email);
            Assert.Equal("signin1@example.com", ProgramHost.Command("getLastUser"));
            Assert.Contains("signin1@example.com", File.ReadAllText(ServerStandInHost.Server.Data("users.json")));
        }
    }
}
