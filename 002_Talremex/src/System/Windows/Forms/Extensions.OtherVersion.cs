using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
// put all extension methods in the System.Windows.Forms namespace
// so they will be included for every win forms app
namespace System.Windows.Forms
{
    public static class Extensions
    {
        #region window manipulations
        const uint SW_RESTORE = 0x09;
        [DllImport("user32.dll")]
        static extern int ShowWindow(IntPtr hWnd, uint Msg);   // use this to restore (unminimize)
        [DllImport("psapi.dll")]
        static extern int EmptyWorkingSet(IntPtr hwProc); // use this to minimize footprint
        public static void Restore(this Form form)
        {
            try
            {
                if (form.WindowState == FormWindowState.Minimized)
                {
                    ShowWindow(form.Handle, SW_RESTORE); // this restores the window
                }
            }
            catch 
            {
            }
        }
        public static void MinimizeFootprint()
        {
            EmptyWorkingSet(Process.GetCurrentProcess().Handle); // this trims the process working set

        }
        #endregion
    }
}
