using System;
using System.Drawing;
using System.Windows.Forms;

namespace Talremex
{
    /// <summary>
    /// The main window of Renvavik.exe.
    /// </summary>
    public class HTMLForm : Form
    {
        public static bool startup = false;
        public NotifyIcon notifyIcon1;

        public HTMLForm()
        {
            Text = "Renvavik";
            Size = new Size(1200, 800);
            StartPosition = FormStartPosition.CenterScreen;
            notifyIcon1 = new NotifyIcon { Text = "Renvavik", Icon = SystemIcons.Application, Visible = true };
            if (startup)
            {
                WindowState = FormWindowState.Minimized;
            }
        }

        public void maximizeInForm()
        {
            WindowState = FormWindowState.Maximized;
            Show();
            Activate();
        }

        public void Quit()
        {
            notifyIcon1.Visible = false;
            Close();
        }
    }
}
