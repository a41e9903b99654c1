using System;
using System.Runtime.InteropServices;

namespace Talremex.DataExtraction.Web
{
    /// <summary>
    /// Moves the keyboard input to the program's own window while keys are typed into a page,
    /// and gives it back to the window that had it before.
    /// </summary>
    public static class WindowsAPI
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private static IntPtr previousWindow = IntPtr.Zero;

        public static void SwitchInputWindow()
        {
            try
            {
                previousWindow = GetForegroundWindow();
                if (Program.form1 != null && !Program.form1.IsDisposed)
                    SetForegroundWindow(Program.form1.Handle);
            }
            catch (Exception) { } // no user32 (not Windows)
        }

        public static void SwitchBackInputWindow()
        {
            try
            {
                if (previousWindow != IntPtr.Zero)
                    SetForegroundWindow(previousWindow);
                previousWindow = IntPtr.Zero;
            }
            catch (Exception) { } // no user32 (not Windows)
        }
    }
}
