using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Talremex.Database;
using Talremex.GUI;
using Talremex.Scheduler;
using Xunit;

namespace Talremex.Tests
{
    public class SchedulerTests
    {
        static T OnUi<T>(Func<T> f)
        {
            T r = default(T);
            Program.form1.Invoke(new MethodInvoker(() => r = f()));
            return r;
        }

        static bool Until(Func<bool> done, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until)
                Thread.Sleep(100);
            return done();
        }

        [Fact]
        public void ANotificationOpensThePopupWhoseCountdownRuns()
        {
            ProgramHost.Start();
            bool shown = OnUi(() => Program.form1.Visible);
            try
            {
                // The popup is for a program in the tray (its window hidden).
                OnUi(() => { Program.form1.Hide(); return 0; });
                OnUi(() => { ScheduleManager.notificationManger.notify(new Notification("Reminder 10", "It's time", "", "", "Open")); return 0; });
                Func<Label[]> labels = () => OnUi(() => Application.OpenForms.OfType<NotifyForm>().Where(f => f.Visible).SelectMany(f => f.Controls.OfType<Label>()).ToArray());
                Assert.Contains(labels(), l => l.Text == "Reminder 10");
                // The countdown label shows the seconds left once the popup's timer ticks.
                Assert.True(Until(() => OnUi(() => labels().Any(l => l.Text == "9" || l.Text == "8"))));
            }
            finally
            {
                OnUi(() => { Program.form1.Visible = shown; return 0; });
            }
        }

        [Fact]
        public void TheUpdatersCheckFindsNoNewerVersionAndFetchesNothing()
        {
            ProgramHost.Start();
            var listener = new HttpListener();
            listener.Prefixes.Add(SoftwareUpdater.basedownloadurl);
            listener.Start();
            string asked = "";
            listener.BeginGetContext(ar =>
            {
                var ctx = listener.EndGetContext(ar);
                asked = ctx.Request.Url.AbsolutePath;
                byte[] ver = System.Text.Encoding.UTF8.GetBytes("4.1.0.7 ");
                ctx.Response.OutputStream.Write(ver, 0, ver.Length);
                ctx.Response.Close();
            }, null);
            try
            {
                var updater = new SoftwareUpdater();
                updater.checkVersion(null, EventArgs.Empty);
                Assert.True(Until(() => { try { return File.ReadAllText(updater.lastversion_path) == "4.1.0.7 "; } catch (IOException) { return false; } }));
                Thread.Sleep(500);
                Assert.Equal("/downloads/ver.txt", asked);
                Assert.False(updater.downloading || updater.updateAvailable);
                Assert.False(File.Exists(updater.updateFilePath + ".tmp") || File.Exists(updater.updateFilePath));
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
