using System;
using System.Drawing;
using System.Windows.Forms;
using Talremex.Scheduler;

namespace Talremex.GUI
{
    /// <summary>
    /// The popup shown next to the notification area: a title, a text, the seconds left before it
    /// goes away and a button that opens the program (onOpen).
    /// </summary>
    public class NotifyForm : Form
    {
        public delegate void NotifyDelegate(Notification noti);
        public delegate void CountDownDelegate(int seconds);

        public event EventHandler onOpen;
        public NotifyDelegate notify_delegate;
        public CountDownDelegate dismissCountDown_delegate;

        // the popup that commands from the page act on: the last one made
        private static NotifyForm instance;
        private Label title, info, countdown;
        private Button open;

        public NotifyForm()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(300, 110);

            title = new Label() { Left = 10, Top = 8, Width = 280, Font = new Font(Font, FontStyle.Bold) };
            info = new Label() { Left = 10, Top = 32, Width = 280, Height = 40 };
            countdown = new Label() { Left = 10, Top = 80, Width = 100 };
            open = new Button() { Left = 200, Top = 75, Width = 90 };
            open.Click += (s, e) => openProgram();
            Controls.AddRange(new Control[] { title, info, countdown, open });

            notify_delegate = notify;
            dismissCountDown_delegate = dismissCountDown;
            instance = this;
        }

        private void notify(Notification noti)
        {
            title.Text = noti.Title;
            info.Text = noti.Info;
            open.Text = noti.Button1;
            countdown.Text = "";
        }

        private void dismissCountDown(int seconds)
        {
            countdown.Text = seconds.ToString();
        }

        private void openProgram()
        {
            onOpen?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The popup's actions for the page ("notifyPopup***open" or argument "open" opens the
        /// program as the button does; anything else hides the popup).
        /// </summary>
        public static void command(string Command, string Argument)
        {
            if (instance == null || instance.IsDisposed)
                return;
            string[] parts = Command.Split(new string[] { "***" }, StringSplitOptions.None);
            string action = parts.Length > 1 ? parts[1] : Argument;
            if (action == "open")
                instance.openProgram();
            else
                instance.Hide();
        }
    }
}
