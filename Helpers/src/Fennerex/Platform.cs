/*
 * Reports whether the process runs on Linux and gives the OS version string.
 */
using System;

namespace Fennerex.Utility.Platform
{
    public static class Info
    {
        public static bool IsLinux => OperatingSystem.IsLinux();
        public static string OSVersion => Environment.OSVersion.VersionString;
    }
}

namespace Fennerex.SairPro { }
