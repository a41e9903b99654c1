/*
 * Helpers for Windows Forms that call native APIs: one brings a minimized form back through
 * user32's ShowWindow, and the other asks psapi to trim the current process's working set.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace System.Windows.Forms {
    public static class Extensions {
        private const uint SW_RESTORE = 0x09;

        [DllImport("user32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, uint Msg);

        [DllImport("psapi.dll")]
        private static extern int EmptyWorkingSet(IntPtr hwProc);

        public static void Restore(this Form form) {
            try {
                // Only a minimized form is restored, and any exception is swallowed.
                if (form.WindowState == FormWindowState.Minimized)
                {
                    ShowWindow(form.Handle, SW_RESTORE);
                }
            }
            catch { }
        }

        public static void MinimizeFootprint() {
            EmptyWorkingSet(Process.GetCurrentProcess().Handle);
        }
    }
}
