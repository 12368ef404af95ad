// Stand-in for UnityEngine.Debug and LogType: log lines go to standard output as "[Type] message" and
// raise Application.logMessageReceived (loop thread) and logMessageReceivedThreaded (any thread).
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        private static readonly object s_lock = new object();

        internal static void Write(LogType type, string message, string stackTrace)
        {
            lock (s_lock) Console.Out.WriteLine($"[{type}] {message}");
            Application.RaiseLog(message, stackTrace ?? "", type);
        }
        private static string Text(object message) => message == null ? "Null" : message is Object o && !o ? "null" : message.ToString();

        public static void Log(object message) => Write(LogType.Log, Text(message), null);
        /// <summary>
        /// In this and the other context overloads the context is dropped; Unity uses it to tie the
        /// console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, Text(message), null);
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Text(message), null);
        public static void LogError(object message) => Write(LogType.Error, Text(message), null);
        public static void LogError(object message, Object context) => Write(LogType.Error, Text(message), null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
            => Write(LogType.Exception, exception == null ? "Null" : $"{exception.GetType().FullName}: {exception.Message}", exception?.StackTrace);
    }
}
