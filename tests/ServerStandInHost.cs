using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ServerStandIn;
using Talremex.GUI;

namespace Talremex.Tests
{
    /// <summary>
    /// Starts the server stand-in (stubs/ServerStandIn) once for the test run on the loopback port that
    /// tests/App.config's ServerUrl names, with its data in a fresh temporary folder, and signs users in
    /// through the program's own commands.
    /// </summary>
    public static class ServerStandInHost
    {
        public const int Port = 18431;
        public static StandIn Server;
        static readonly object gate = new object();

        public static StandIn Start()
        {
            lock (gate)
            {
                if (Server != null) return Server;
                var dir = Path.Combine(Path.GetTempPath(), "renvavik-standin-" + Guid.NewGuid().ToString("N"));
                // another test run on this machine may hold the port for a while
                for (int i = 0; Server == null; i++)
                {
                    try { Server = StandIn.Start(Port, dir); }
                    catch (Exception) when (i < 600) { Thread.Sleep(500); }
                }
                return Server;
            }
        }

        /// <summary>The signed-in user of the program (GUICommandHandler.sii), read on its UI thread.</summary>
        public static FFUser.signInInfo Current()
        {
            FFUser.signInInfo s = null;
            Program.form1.Invoke(new MethodInvoker(() => s = GUIManager.guiCommandHandler.sii));
            return s;
        }

        /// <summary>Waits (up to a minute) until the program's replies from the stand-in make done true.</summary>
        public static bool WaitFor(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                if (DateTime.Now > until) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Signs email in with pass as the sign-in page does: signs it up with the stand-in the first
        /// time, then signIn. Returns once the program has that user signed in.
        /// </summary>
        public static void SignIn(string email, string pass)
        {
            Start();
            ProgramHost.Start();
            string arg = "{\"email\":\"" + email + "\",\"pass\":\"" + pass + "\",\"rmb\":false}";
            if (!File.Exists(FFUser.getUserFileName(FFUser.getEncEmail(email))))
            {
                ProgramHost.Command("signUp", arg);
                if (!WaitFor(() => Current()?.email == email && File.Exists(FFUser.getUserFileName(FFUser.getEncEmail(email)))))
                    throw new TimeoutException("signUp of " + email + " got no answer from the stand-in");
            }
            ProgramHost.Command("signIn", arg);
            if (!WaitFor(() => Current()?.email == email))
                throw new TimeoutException("signIn of " + email + " got no answer from the stand-in");
        }
    }
}
