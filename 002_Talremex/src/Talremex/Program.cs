using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Talremex.Agg;
using Talremex.DataExtraction.Web;
using Talremex.GUI;
using Talremex.Scheduler;

namespace Talremex
{
    /// <summary>
    /// The start of Renvavik.exe. "agg ..." runs the aggregator, "autodownload &lt;docids|all|scheduled&gt;"
    /// downloads in the background for the main process, "startup" starts the main process hidden in
    /// the tray and "show" (or anything else) opens the main window.
    /// </summary>
    public static class Program
    {
        public static HTMLForm form1;
        public static MessageWindow MessageWindow;
        public static Process curr_process;
        public static Process cbrowser_process;
        public static string version;
        public static string osinfo;
        public static int return_value = 0;
        // false in the "agg" and "autodownload" processes, which work for the main process
        public static bool mainprocess = true;
        public static bool autodownloading = false;

        [STAThread]
        static int Main(string[] args)
        {
            curr_process = Process.GetCurrentProcess();
            string mode = args.Length > 0 ? args[0] : "";
            mainprocess = mode != "agg" && mode != "autodownload";
            autodownloading = mode == "autodownload";

            SoftwareUpdater.RunUpdateIfAvailable(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            MessageWindow = new MessageWindow(mainprocess);
            version = MessageWindow.cbVersion;
            osinfo = getOSInfo();
            HTMLForm.startup = mode == "startup";

            // The form and its handle must exist before the GUIManager: the GUICommandHandler it
            // creates subscribes to form1.contoBrowser1.webMacroInteraction and calls form1.Invoke.
            form1 = new HTMLForm();
            string cmd = mainprocess && mode != "startup" && mode != "show" ? mode : "";
            string arg = cmd != "" ? string.Join(" ", args.Skip(1)) : "";
            form1.guimanager = new GUIManager(form1.guiBrowser, "", HTMLForm.startup, cmd, arg);

            if (mode == "agg")
            {
                if (!Aggregator.handleCommand(args))
                    return return_value;
            }
            else if (mode == "autodownload")
            {
                string rsp = "";
                GUIManager.guiCommandHandler.handleCommand("startAutoDownload", args.Length > 1 ? args[1] : "", out rsp);
                if (rsp != "ok")
                    finish_autodownload(null);
            }
            else
            {
                Aggregator.init();
                ScheduleManager.init();
                ScheduleManager.init_main_process_timer();
                new SoftwareUpdater(HTMLForm.startup).init();
            }

            if (!HTMLForm.startup)
                form1.Show();
            Application.Run();
            return return_value;
        }

        public static string getOSInfo()
        {
            return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64bit" : " 32bit");
        }

        public static bool isMainProcessRunning()
        {
            return MessageWindow.getGBProcesses(true).Count > 0;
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

        /// <summary>
        /// Ends a background or robot download: the other processes get "playDone" with the number
        /// of new transactions, and this process quits with 0 for "ok" and -1 otherwise (also for
        /// null, a download that could not start). The "agg" process writes its result instead; the
        /// main process tells its own page and stays open.
        /// </summary>
        public static void finish_autodownload(WebMacroStatus status)
        {
            if (mainprocess)
            {
                form1.guimanager.callGUIFunction("playDone", status == null ? "" : status.info);
                return;
            }
            // The "agg" process ends with the aggregator's result file.
            if (!autodownloading)
            {
                Aggregator.finish_autodownload(null, status == null ? "" : status.status);
                return;
            }
            autodownloading = false;
            MessageWindow.sendMessageToGBProcesses("playDone***" + (status == null ? "" : status.info));
            return_value = status != null && status.status == "ok" ? 0 : -1;
            // Quits after the caller's handler has returned.
            form1.BeginInvoke(new MethodInvoker(form1.Quit));
        }
    }
}
