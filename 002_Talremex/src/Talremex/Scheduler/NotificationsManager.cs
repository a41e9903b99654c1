/*
 * Shows pop-up notifications while the main window is hidden or minimised, then dismisses each one
 * after a countdown. On Windows 10 or later it raises a system toast; on older versions it shows a
 * borderless form next to the taskbar tray. After either kind is shown, a timer ticks the
 * countdown down; if notifications are waiting in the queue when it ends, the next one is shown,
 * otherwise the form is hidden. Clicking the form or activating a toast opens the overview in the
 * main window.
 */
using Talremex.GUI;
using Talremex.DataExtraction.Web;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;

namespace Talremex.Scheduler
{
    public class NotificationsManager
    {
        Queue<Notification> queue = new Queue<Notification>();
        /// <summary>
        /// Created once and hidden at once; it is reused for every notification rather than
        /// recreated.
        /// </summary>
        NotifyForm form = new NotifyForm();
        FFTimer timer1;
        int count_down;
        public NotificationsManager()
        {
            form.Hide();
            form.onOpen += Form_onOpen;
            // Each tick calls timer1_Tick, which stops the timer and restarts it only while the
            // countdown is still running.
            timer1 = new FFTimer(timer1_Tick, 1000, FFTimer.TimerType.WindowsFormsTimer);
                        
        }

        /// <summary>
        /// Registered once per process in the static constructor, so toast clicks are handled even
        /// before any instance exists.
        /// </summary>
        static NotificationsManager()
        {
           if (JCS.OSVersionInfo.Version.Major >= 10)
            {
                ToastNotificationManagerCompat.OnActivated += toastArgs =>
                {
                    ToastArguments args = ToastArguments.Parse(toastArgs.Argument);

                    var userInput = toastArgs.UserInput;

                    // Perform tasks
                    GUICommandHandler.getInstance()?.guimanager.callGUIFunction("show_overview");
                };
            }
        }

        private void Form_onOpen(object sender, EventArgs e)
        {
            GUICommandHandler.getInstance()?.guimanager.callGUIFunction("show_overview");
            // The main form is shown before the notify form is hidden, so the user's click brings
            // the app forward.
            Program.form1.show("","");
            form.Hide();
        }

        /// <summary>
        /// Places the form 10 pixels left of the tray's right edge and 10 pixels above its top. For
        /// example, a tray at X=0, Y=1040, W=1920 and a 300×100 form give the point (1610, 930).
        /// </summary>
        public void refresh()
        {
            int W = GUI.WinAPI.GetTrayRectangle().Size.Width;
            int X = GUI.WinAPI.GetTrayRectangle().X;
            int Y = GUI.WinAPI.GetTrayRectangle().Y;            
            form.Location = new System.Drawing.Point(X + W - form.Width - 10, Y - form.Height - 10);
        }

        int Count => queue.Count;
        public void notify(Notification noti)
        {
            // Suppressed while the main window is on screen and not minimised, because the user
            // can already see it.
            if (!Program.form1.Visible || Program.form1.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                do_notify(noti);
        }

        void do_notify(Notification noti)
        {
            if (JCS.OSVersionInfo.Version.Major <10)
            {
                if (form == null || form.IsDisposed)
                    return;

                form.Show();
                refresh();

                // Passes the notification to the form through its delegate via Invoke, so the
                // form's own thread updates its controls.
                form.Invoke(form.notify_delegate, noti);
            }
            else
            {
                // create the notification to be shown
                new ToastContentBuilder()
                    .AddArgument("action", noti.Button1)
                    .AddArgument("conversationId", 9813)
                    .AddText(noti.Title)
                    .AddText(noti.Info)
                    .Show();
            }

            // With ten steps, the countdown reaches zero on the tenth tick; ticks one to nine send
            // the remaining count to the form.
            count_down = 10;            
            timer1.Start();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Stop();
            count_down--;
            if (count_down > 0)
            {
                form.Invoke(form.dismissCountDown_delegate, count_down);
                timer1.Start();
            }
            else
            {
                if (queue.Count > 0)
                    do_notify(queue.Dequeue());
                else
                    form.Hide();
            }
        }
    }
}
