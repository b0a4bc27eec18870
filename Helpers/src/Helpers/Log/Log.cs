using Fennerex.Components.Diagnostics;

namespace Helpers.Log
{
    /// <summary>The device drivers' log: writes through the shared Logger.</summary>
    public static class Log
    {
        public static void WriteLine(string format, params object[] args) => Logger.WriteLine(format, args);

        public static void WriteLine(LogLevel level, string format, params object[] args) => Logger.WriteLine(level, format, args);
    }
}
