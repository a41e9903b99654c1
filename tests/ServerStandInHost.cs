using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ServerStandIn;
using Talremex.GUI;

namespace Talremex.Tests
{
    /// <summary>
    /// Starts the server stand-in (stubs/ServerStandIn) once for the test run on a free loopback port
    /// (other test runs on this machine run their own), with its data in a fresh temporary
    /// folder, points the program's ServerUrl at it, and signs users in through the program's own
    /// commands.
    /// </summary>
    public static class ServerStandInHost
    {
        public static int Port;
        public static StandIn Server;
        static readonly object gate = new object();

        public static StandIn Start()
        {
            lock (gate)
            {
                if (Server != null) return Server;
                var dir = Path.Combine(Path.GetTempPath(), "renvavik-standin-" + Guid.NewGuid().ToString("N"));
                for (int i = 0; Server == null; i++)
                {
                    var free = new TcpListener(IPAddress.Loopback, 0);
                    free.Start();
                    Port = ((IPEndPoint)free.LocalEndpoint).Port;
                    free.Stop();
                    try { Server = StandIn.Start(Port, dir); }
                    catch (Exception) when (i < 20) { }
                }
                // Mono reads the run's config once (at the program's start) and keeps it: ServerUrl is set
                // in that copy, and the program gets a new ServerConection, which reads it (the others
                // are made per request)
                ProgramHost.Start();
                var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
                config.AppSettings.Settings["ServerUrl"].Value = "http://127.0.0.1:" + Port + "/";
                Program.form1.Invoke(new MethodInvoker(() => GUIManager.guiCommandHandler.server = new ServerConection(null)));
                return Server;
            }
        }

        /// <summary>The signed-in user of the program (GUICommandHandler.sii), read on its UI thread.</summary>
        public static FFUser.signInInfo Current()
        {
            return ProgramHost.OnUi(() => GUIManager.guiCommandHandler.sii);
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
            Idle();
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
            Idle();
        }

        /// <summary>
        /// Waits until the program has no server command queued or in flight: a sign-in's reply is
        /// handled with the sign-in info of the latest sign-in (GUICommandHandler.ServerResponses.cs "signIn"), so a
        /// reply for the user before must not arrive during the next user's sign-in.
        /// </summary>
        public static void Idle()
        {
            var server = GUIManager.guiCommandHandler.server;
            Func<string, object> field = name => typeof(ServerConection).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            WaitFor(() => !(bool)field("pending") && !(bool)field("requesting") && ((System.Collections.ICollection)field("queue")).Count == 0);
        }
    }
}
