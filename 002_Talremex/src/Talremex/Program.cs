using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace Talremex
{
    /// <summary>
    /// The start of Renvavik.exe: routes the command line and opens the main window.
    /// </summary>
    public static class Program
    {
        public static HTMLForm form1;
        public static Process curr_process;
        public static Process cbrowser_process;
        public static string version;
        public static string osinfo;
        public static int return_value = 0;
        public static bool mainprocess = true;
        public static bool autodownloading = false;

        [STAThread]
        static int Main(string[] args)
        {
            curr_process = Process.GetCurrentProcess();
            version = typeof(Program).Assembly.GetName().Version.ToString();
            osinfo = getOSInfo();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string mode = args.Length > 0 ? args[0] : "";
            HTMLForm.startup = mode == "startup" || mode == "show";
            form1 = new HTMLForm();
            Application.Run(form1);
            return return_value;
        }

        public static string getOSInfo()
        {
            return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64bit" : " 32bit");
        }

        public static bool isMainProcessRunning()
        {
            return Process.GetProcessesByName(curr_process.ProcessName).Any(p => p.Id != curr_process.Id);
        }

        public static void killAllProcesses(string processName)
        {
            foreach (Process p in Process.GetProcessesByName(processName))
            {
                if (p.Id != curr_process.Id)
                {
                    try { p.Kill(); } catch { }
                }
            }
        }
    }
}
