using System;
using System.Runtime.CompilerServices;

namespace DalneTec.Common
{
    public static class ErrorLogService
    {
        public static void Fatal(Type source, string message, [CallerMemberName] string methodName = null)
        {
        }

        public static void Fatal(Type source, string message, Exception ex, [CallerMemberName] string methodName = null)
        {
        }

        public static void Error(Type source, string message, [CallerMemberName] string methodName = null)
        {
        }

        public static void Error(Type source, string message, Exception ex, [CallerMemberName] string methodName = null)
        {
        }

        public static void Warn(Type source, string message, [CallerMemberName] string methodName = null)
        {
        }

        public static void Info(Type source, string message, [CallerMemberName] string methodName = null)
        {
        }

        public static void Debug(Type source, string message, [CallerMemberName] string methodName = null)
        {
        }

        public static void Trace(Type source, string message, [CallerMemberName] string methodName = null)
        {
        }

        public static string GetLogFileName()
        {
            return "";
        }
    }
}
