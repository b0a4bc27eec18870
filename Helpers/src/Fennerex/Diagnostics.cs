/*
 * Holds a static logger that drops messages below a level, stamps each remaining one with the time
 * and level, and passes it to Trace and to every registered listener. The file listener picks its
 * file name from the clock on each write. As a result, the output moves to a new file whenever the
 * day, hour or minute changes, depending on the interval chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Fennerex.Components.Diagnostics
{
    /// <summary>Levels from the most detailed up; a message is written when its level is at least Logger.DebugLevel.</summary>
    public enum LogLevel
    {
        /// <summary>
        /// The order sets the filter: NONE is 0 and Error is 5, and ERROR is the same value as
        /// Error. With the default DebugLevel of Verbose, only NONE messages are dropped.
        /// </summary>
        NONE,
        Verbose,
        INFO,
        Normal,
        Warning,
        Error,
        ERROR = Error,
    }

    public enum DateTraceInterval
    {
        Day,
        Hour,
        Minute,
    }

    public abstract class LogListener
    {
        public abstract void Write(string line, bool flush);
    }

    /// <summary>Writes each line, stamped with the clock, to a file named prefix + date (+ time down to the interval) + extension.</summary>
    public class TextClockStackWriterLogListener : LogListener
    {
        private readonly string _prefix;
        private readonly string _extension;
        private readonly DateTraceInterval _interval;
        private readonly object _lock = new object();

        public TextClockStackWriterLogListener(string prefix) : this(prefix, "log", DateTraceInterval.Day, false) { }

        public TextClockStackWriterLogListener(string prefix, string extension, DateTraceInterval interval, bool append)
        {
            _prefix = prefix;
            _extension = extension;
            _interval = interval;
        }

        public string FileName
        {
            get
            {
                // Day uses the format yyyyMMdd, Hour adds HH, and every other interval adds HHmm.
                // With prefix "app_" and extension "log", a daily name is "app_" plus the eight
                // date digits plus ".log".
                var format = _interval == DateTraceInterval.Day ? "yyyyMMdd" : _interval == DateTraceInterval.Hour ? "yyyyMMddHH" : "yyyyMMddHHmm";
                return _prefix + DateTime.Now.ToString(format) + "." + _extension;
            }
        }

        public override void Write(string line, bool flush)
        {
            // The lock keeps two threads from appending to the same file at once. The name is
            // computed inside the lock, so each line goes to the file of its own moment.
            lock (_lock)
            {
                var name = FileName;
                var folder = Path.GetDirectoryName(name);
                // Creates the folder part of the name when there is one, so a prefix such as
                // "logs/x" works. A bare prefix writes to the working directory.
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.AppendAllText(name, line + Environment.NewLine);
            }
        }
    }

    public static class Logger
    {
        public static List<LogListener> Listeners { get; } = new List<LogListener>();
        public static LogLevel DebugLevel { get; set; } = LogLevel.Verbose;
        public static bool AutoFlush { get; set; }
        public static bool AutoVersion { get; set; }

        public static void WriteLine(string format, params object[] args) => WriteLine(LogLevel.Normal, format, args);

        /// <summary>A message with no arguments is written as it is (some are JSON), else it is formatted.</summary>
        public static void WriteLine(LogLevel level, string format, params object[] args)
        {
            // Compares by enum value. With DebugLevel set to Warning (4), a Normal message (3) is
            // dropped, while Error (5) is written.
            if (level < DebugLevel) return;
            // Without arguments the text is used as it is, so braces in JSON never reach
            // string.Format.
            var text = args == null || args.Length == 0 ? format : string.Format(format, args);
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, text);
            System.Diagnostics.Trace.WriteLine(line);
            lock (Listeners)
            {
                // Holds the list's lock while writing, so listeners added at the same time don't
                // break the loop.
                foreach (var listener in Listeners) listener.Write(line, AutoFlush);
            }
        }
    }
}
