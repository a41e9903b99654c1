using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Talremex.Database;
using Talremex.GUI;

namespace Talremex
{
    /// <summary>
    /// The messenger between the Renvavik processes of this machine, kept in the folder "gbp" of
    /// GlobalData.AppDataDir. Each process registers there as "&lt;process id&gt;.gbp" (content "parent"
    /// for the main process) while it runs. A message for a process is a file
    /// "&lt;process id&gt;_&lt;ticks&gt;_&lt;guid&gt;.msg"; each process takes its own messages twice a second,
    /// in the order sent, and calls each one as a GUI function on its page. A message is an
    /// FFCommand (cmd, arg) as JSON or the text "name***arg".
    /// </summary>
    public class MessageWindow
    {
        // true in the main process, false in the "agg" and "autodownload" processes
        public bool isParentProcess;
        public string cbVersion;
        // the date the executable was built
        public string cbBuild;
        private Timer timer = new Timer();
        private string dir = Directory.CreateDirectory(Path.Combine(GlobalData.AppDataDir, "gbp")).FullName;
        private int id = Program.curr_process.Id;

        public MessageWindow(bool parentProcess)
        {
            isParentProcess = parentProcess;
            Assembly assembly = Assembly.GetExecutingAssembly();
            cbVersion = assembly.GetName().Version.ToString();
            cbBuild = File.GetLastWriteTime(assembly.Location).ToString("yyyyMMdd");
            // Messages left for an earlier process with the same id are not for this one.
            deleteMessages(id);
            File.WriteAllText(Path.Combine(dir, id + ".gbp"), isParentProcess ? "parent" : "");
            Application.ApplicationExit += (s, e) => File.Delete(Path.Combine(dir, id + ".gbp"));
            timer.Interval = 500;
            timer.Tick += readMessages;
            timer.Start();
        }

        /// <summary>
        /// The ids of the other running processes of this program (only the main ones when
        /// onlyParent). Registrations of processes that ended are removed with their messages.
        /// </summary>
        public List<int> getGBProcesses(bool onlyParent)
        {
            List<int> ids = new List<int>();
            foreach (string file in Directory.GetFiles(dir, "*.gbp"))
            {
                int pid = int.Parse(Path.GetFileNameWithoutExtension(file));
                if (pid == id)
                    continue;
                bool running;
                try { running = !Process.GetProcessById(pid).HasExited; }
                catch { running = false; }
                if (!running)
                {
                    File.Delete(file);
                    deleteMessages(pid);
                }
                else if (!onlyParent || File.ReadAllText(file) == "parent")
                {
                    ids.Add(pid);
                }
            }
            return ids;
        }

        public void sendMessageToGBProcesses(FFCommand cmd)
        {
            sendMessageToGBProcesses(CBJSONSerializer.instance.Serialize(cmd));
        }

        /// <summary>
        /// Leaves the message for every other running process of this program.
        /// </summary>
        public void sendMessageToGBProcesses(string message)
        {
            foreach (int pid in getGBProcesses(false))
            {
                string path = Path.Combine(dir, pid + "_" + DateTime.Now.Ticks + "_" + Guid.NewGuid().ToString("N"));
                // Written under another name first, so the reader never sees half a message.
                File.WriteAllText(path + ".tmp", message);
                File.Move(path + ".tmp", path + ".msg");
            }
        }

        private void deleteMessages(int pid)
        {
            foreach (string file in Directory.GetFiles(dir, pid + "_*.msg"))
                File.Delete(file);
        }

        private void readMessages(object sender, EventArgs e)
        {
            string[] files = Directory.GetFiles(dir, id + "_*.msg");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string message = File.ReadAllText(file);
                File.Delete(file);
                if (Program.form1 == null || Program.form1.guimanager == null)
                    continue;
                if (message.StartsWith("{"))
                {
                    FFCommand cmd = CBJSONSerializer.instance.Deserialize<FFCommand>(message);
                    Program.form1.guimanager.callGUIFunction(cmd.cmd, cmd.arg);
                }
                else
                {
                    string[] parts = message.Split(new string[] { "***" }, 2, StringSplitOptions.None);
                    Program.form1.guimanager.callGUIFunction(parts[0], parts.Length > 1 ? parts[1] : "");
                }
            }
        }
    }
}
