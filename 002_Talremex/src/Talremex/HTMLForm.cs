using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Talremex.DataExtraction.Web;
using Talremex.GUI;

namespace Talremex
{
    /// <summary>
    /// The main window of Renvavik.exe: the HTML GUI in guiBrowser, the bank-site browser
    /// contoBrowser1 over it when shown, and the tray icon. Closing the window hides it to the tray;
    /// Quit ends the program.
    /// </summary>
    public class HTMLForm : Form
    {
        // true when started with "startup": the window stays hidden in the tray
        public static bool startup = false;
        public FFBrowser guiBrowser;
        public ContoBrowser contoBrowser1;
        public GUIManager guimanager;
        public NotifyIcon notifyIcon1;

        public HTMLForm()
        {
            Text = "Renvavik";
            Size = new Size(1200, 800);
            StartPosition = FormStartPosition.CenterScreen;

            guiBrowser = new FFBrowser();
            guiBrowser.Dock = DockStyle.Fill;
            contoBrowser1 = new ContoBrowser();
            contoBrowser1.Visible = false;
            Controls.Add(contoBrowser1);
            Controls.Add(guiBrowser);

            notifyIcon1 = new NotifyIcon();
            notifyIcon1.Text = "Renvavik";
            notifyIcon1.Icon = SystemIcons.Application;
            notifyIcon1.ContextMenuStrip = new ContextMenuStrip();
            notifyIcon1.ContextMenuStrip.Items.Add("Open", null, (s, e) => show("", ""));
            notifyIcon1.ContextMenuStrip.Items.Add("Exit", null, (s, e) => Quit());
            notifyIcon1.DoubleClick += (s, e) => show("", "");

            // The "agg" and "autodownload" processes play the bank sites in an invisible window.
            if (!Program.mainprocess)
            {
                Opacity = 0;
                ShowInTaskbar = false;
            }
            else
            {
                notifyIcon1.Visible = true;
            }
            FormClosing += HTMLForm_FormClosing;
            CreateHandle();
        }

        private void HTMLForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        /// <summary>
        /// Brings the window back from the tray and, when a GUI function is named, calls it on the
        /// page with arg.
        /// </summary>
        public void show(string functionName, string arg)
        {
            Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
            if (functionName != "")
                guimanager.callGUIFunction(functionName, arg);
        }

        /// <summary>
        /// Shows the bank-site browser over the page. arg is its place in the window as
        /// "left,top,width,height"; without it the browser fills the window.
        /// </summary>
        public void showContobrowser(string arg)
        {
            int[] r = (arg ?? "").Split(',').Select(x => int.TryParse(x.Trim(), out int v) ? v : -1).ToArray();
            if (r.Length == 4 && r.All(v => v >= 0))
            {
                contoBrowser1.Dock = DockStyle.None;
                contoBrowser1.Bounds = new Rectangle(r[0], r[1], r[2], r[3]);
            }
            else
            {
                contoBrowser1.Dock = DockStyle.Fill;
            }
            contoBrowser1.Visible = true;
            contoBrowser1.BringToFront();
        }

        public void hideContobrowser()
        {
            contoBrowser1.Visible = false;
        }

        /// <summary>
        /// The bank-site browser takes the whole window (for playing downloads).
        /// </summary>
        public void maximizeInForm()
        {
            contoBrowser1.Dock = DockStyle.Fill;
            contoBrowser1.Visible = true;
            contoBrowser1.BringToFront();
        }

        public void PaintWindow()
        {
            Refresh();
        }

        public Screen GetScreen()
        {
            return Screen.FromRectangle(Bounds);
        }

        public void Quit()
        {
            notifyIcon1.Visible = false;
            Application.Exit();
        }
    }
}
