/*
 * Runs one EventHandler on a timer of the kind chosen at construction: Windows Forms,
 * System.Threading or System.Timers. All three timers are built up front, Start runs only the
 * chosen one, and a started flag makes repeated Start or Stop calls do nothing. SetInterval passes
 * a new period to all three, and every tick handler forwards to the same callback.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace Talremex.DataExtraction.Web
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    public class FFTimer
    {
        public enum TimerType { WindowsFormsTimer, ThreadingTimer, SystemTimer }
        private TimerType timerType = TimerType.WindowsFormsTimer;
        private int interval;
        public object Tag;
        private EventHandler func;
        private bool started = false;
        private Timer timer_forms;
        private System.Threading.Timer timer_threading;
        private System.Timers.Timer timer_system;

        public FFTimer(EventHandler targetFunc, int _interval, TimerType _timerType = TimerType.WindowsFormsTimer)
        {
            timerType = _timerType;
            func = targetFunc;
            interval = _interval;

            // Windows Forms

            timer_forms = new Timer();
            timer_forms.Tick += timer_forms_Tick;
            timer_forms.Interval = interval;

            // System.Threading.Timer

            var callback = new System.Threading.TimerCallback(timer_threading_Tick);

            // A due time of -1 creates the threading timer disabled, so it does not tick until
            // Start arms it with Change.
            timer_threading = new System.Threading.Timer(callback, this, -1, interval);

            // System.Timers.Timer

            timer_system = new System.Timers.Timer(interval);
            timer_system.Elapsed += timer_system_Elapsed;
        }

        public void Start()
        {
            // Windows Forms

            if (started)
            {
                return;
            }

            started = true;

            // A System.Threading.Timer has no Start method, so Change(interval, interval) arms it
            // to fire first after one interval and then once per interval.
            if (timerType == TimerType.ThreadingTimer) timer_threading.Change(interval, interval);
            else if (timerType == TimerType.SystemTimer) timer_system.Start();
            else timer_forms.Start();
        }

        /// <summary>
        /// Changes the time between ticks; a running timer goes on with the new interval.
        /// </summary>
        public void SetInterval(int _interval)
        {
            interval = _interval;
            timer_forms.Interval = interval;
            timer_system.Interval = interval;
            // The threading timer takes a new period only through Change, and calling Change while
            // stopped would start it ticking, hence the started check.
            if (started && timerType == TimerType.ThreadingTimer) timer_threading.Change(interval, interval);
        }

        public void Stop()
        {
            // Windows Forms
            if (!started)
            {
                return;
            }

            started = false;

            // Stop halts all three timers whatever the chosen type; a due time of -1 disables the
            // threading timer.
            timer_threading.Change(-1, interval);
            timer_system.Stop();
            timer_forms.Stop();
        }

        private void timer_forms_Tick(Object sender, EventArgs e)
        {
            if (func != null)
            {
                func(sender, e);
            }
        }

        private void timer_threading_Tick(Object stateInfo)
        {
            if (func != null)
            {
                // Here stateInfo is this FFTimer, passed as the state in the constructor, so the
                // callback gets it as sender with null event args.
                func(stateInfo, null);
            }
        }

        private void timer_system_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            if (func != null)
            {
                func(sender, e);
            }
        }
    }

}
