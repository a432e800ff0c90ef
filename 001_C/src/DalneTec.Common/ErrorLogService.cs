/*
 * Appends timestamped, level-tagged lines to one text file under the user's temporary folder. Each
 * public level method forwards to Write with its level name. The compiler fills in the caller's
 * member name, so callers pass only the type, message and optional exception. A static lock
 * serializes writes made through this class within the process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace DalneTec.Common
{
    public static class ErrorLogService
    {
        private static readonly object _fileLock = new object();

        /// <summary>
        /// The compiler fills methodName with the calling member's name; passing it explicitly
        /// overrides that.
        /// </summary>
        public static void Fatal(Type source, string message, [CallerMemberName] string methodName = null)
        {
            Write("FATAL", source, message, null, methodName);
        }

        public static void Fatal(Type source, string message, Exception ex, [CallerMemberName] string methodName = null)
        {
            Write("FATAL", source, message, ex, methodName);
        }

        public static void Error(Type source, string message, [CallerMemberName] string methodName = null)
        {
            Write("ERROR", source, message, null, methodName);
        }

        public static void Error(Type source, string message, Exception ex, [CallerMemberName] string methodName = null)
        {
            Write("ERROR", source, message, ex, methodName);
        }

        public static void Warn(Type source, string message, [CallerMemberName] string methodName = null)
        {
            Write("WARN", source, message, null, methodName);
        }

        public static void Info(Type source, string message, [CallerMemberName] string methodName = null)
        {
            Write("INFO", source, message, null, methodName);
        }

        public static void Debug(Type source, string message, [CallerMemberName] string methodName = null)
        {
            Write("DEBUG", source, message, null, methodName);
        }

        public static void Trace(Type source, string message, [CallerMemberName] string methodName = null)
        {
            Write("TRACE", source, message, null, methodName);
        }

        public static string GetLogFileName()
        {
            return Path.Combine(Path.GetTempPath(), "DalneTec", "ErrorLog.txt");
        }

        /// <summary>
        /// Appends one line for the call to the log file.
        /// </summary>
        private static void Write(string level, Type source, string message, Exception ex, string methodName)
        {
            // The timestamp is local time with milliseconds. For an exception, only its type name
            // and message are added, not its stack trace or inner exceptions. A null source leaves
            // the text before the dot empty.
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}.{3}: {4}{5}",
                DateTime.Now, level, source?.FullName, methodName, message, ex == null ? string.Empty : " | " + ex.GetType().FullName + ": " + ex.Message);
            var fileName = GetLogFileName();
            lock (_fileLock)
            {
                // The folder is created on every write, so a deleted log folder is recreated. File
                // errors propagate to the caller rather than being caught here.
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                File.AppendAllText(fileName, line + Environment.NewLine);
            }
        }
    }
}
