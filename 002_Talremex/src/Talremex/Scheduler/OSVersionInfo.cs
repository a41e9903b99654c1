using System;
using System.Runtime.InteropServices;

namespace JCS
{
    /// <summary>
    /// The real version of the running OS. On Windows it asks ntdll's RtlGetVersion, because
    /// Environment.OSVersion reports 6.2 to programs without a Windows 10 manifest; elsewhere it is
    /// Environment.OSVersion.Version.
    /// </summary>
    public static class OSVersionInfo
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RTL_OSVERSIONINFOW
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOW versionInfo);

        public static Version Version
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    try
                    {
                        var info = new RTL_OSVERSIONINFOW();
                        info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(RTL_OSVERSIONINFOW));
                        if (RtlGetVersion(ref info) == 0)
                            return new Version(info.dwMajorVersion, info.dwMinorVersion, info.dwBuildNumber);
                    }
                    catch (Exception) { }
                }
                return Environment.OSVersion.Version;
            }
        }
    }
}
