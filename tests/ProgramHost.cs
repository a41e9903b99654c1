using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Talremex.GUI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Talremex.Tests
{
    /// <summary>
    /// Starts Renvavik's own start (Program.Main, as the program runs it) once for the test run, on
    /// its own UI thread, with its user folders in a fresh temporary home, and sends GUI commands to
    /// GUICommandHandler.handleCommand on that thread, as the page does.
    /// </summary>
    public static class ProgramHost
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "renvavik-tests-" + Guid.NewGuid().ToString("N"));
        static Thread ui;
        static readonly object gate = new object();

        public static void Start()
        {
            lock (gate)
            {
                if (ui != null) return;
                Directory.CreateDirectory(Home);
                Environment.SetEnvironmentVariable("HOME", Home);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
                var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                ui = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                var until = DateTime.Now.AddSeconds(60);
                while (Program.form1 == null || Program.form1.guimanager == null || GUIManager.guiCommandHandler == null || !Program.form1.IsHandleCreated)
                {
                    if (DateTime.Now > until) throw new TimeoutException("Renvavik's start did not come up");
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>Runs f on the program's UI thread and returns its result.</summary>
        public static T OnUi<T>(Func<T> f)
        {
            T r = default(T);
            Program.form1.Invoke(new MethodInvoker(() => r = f()));
            return r;
        }

        /// <summary>Sends one command as the page does and returns the reply.</summary>
        public static string Command(string command, string argument = "")
        {
            Start();
            string rsp = null;
            Program.form1.Invoke(new MethodInvoker(() => GUIManager.guiCommandHandler.handleCommand(command, argument, out rsp)));
            return rsp;
        }
    }
}
