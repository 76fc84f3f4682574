// Stands in for UnityEngine.Debug: log lines go to the console (errors and warnings to standard error); drawing does nothing.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        private static readonly object s_lock = new object();

        /// <summary>
        /// The context argument is dropped here, while Unity uses it to link the Console entry to
        /// that object; the stack trace Unity adds to each log entry is not written either.
        /// </summary>
        private static void Write(LogType type, object message, Object context)
        {
            string text = message?.ToString() ?? "Null";
            lock (s_lock)
            {
                if (type == LogType.Log)
                    Console.Out.WriteLine(text);
                else
                    Console.Error.WriteLine($"{type}: {text}");
            }
        }

        public static void Log(object message) => Write(LogType.Log, message, null);

        public static void Log(object message, Object context) => Write(LogType.Log, message, context);

        public static void LogWarning(object message) => Write(LogType.Warning, message, null);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);

        public static void LogError(object message) => Write(LogType.Error, message, null);

        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);

        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);

        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);

        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
        }
    }
}
