using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Talremex.GUI;

namespace GuiExample
{
    /// <summary>
    /// Does the page's part: starts Renvavik's own start (Program.Main on its STA thread), then sends
    /// each line read from stdin, "command JSON-argument", to GUICommandHandler.handleCommand on the
    /// UI thread and prints the reply. Its arguments go to Main. When the program ends (exit) the example ends with its code.
    /// </summary>
    static class GuiExample
    {
        static int Main(string[] args)
        {
            int code = 0;
            var main = typeof(Talremex.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var ui = new Thread(() => { code = (int)main.Invoke(null, new object[] { args }); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            while (ui.IsAlive && (Talremex.Program.form1 == null || Talremex.Program.form1.guimanager == null || !Talremex.Program.form1.IsHandleCreated))
                Thread.Sleep(50);

            // The program's end (exit, or the end of the input) ends the example with Main's code.
            var reader = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        if (line.Trim() == "") continue;
                        int sp = line.IndexOf(' ');
                        string command = sp < 0 ? line : line.Substring(0, sp);
                        string argument = sp < 0 ? "" : line.Substring(sp + 1);
                        string rsp = null;
                        Talremex.Program.form1.Invoke(new MethodInvoker(() => GUIManager.guiCommandHandler.handleCommand(command, argument, out rsp)));
                        Console.WriteLine(command + " -> " + rsp);
                    }
                    Talremex.Program.form1.Invoke(new MethodInvoker(Talremex.Program.form1.Quit));
                }
                catch (InvalidOperationException)
                {
                    // the program has ended (exit) and its window is gone
                }
            });
            reader.IsBackground = true;
            // with arguments (the program starting itself, e.g. "autodownload all") it runs as Renvavik.exe does
            if (args.Length == 0)
                reader.Start();
            ui.Join();
            return code;
        }
    }
}
