// Stand-in for Unity's UnityEngine.Debug: log lines go to standard output.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static void Write(string kind, object message) => Console.WriteLine(kind == null ? $"{message}" : $"[{kind}] {message}");

        public static void Log(object message) => Write(null, message);
        /// <summary>
        /// The context is ignored here; in the editor Unity uses it to highlight the object.
        /// </summary>
        public static void Log(object message, Object context) => Write(null, message);
        public static void LogFormat(string format, params object[] args) => Write(null, string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Write(null, string.Format(format, args));
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogWarningFormat(string format, params object[] args) => Write("Warning", string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write("Warning", string.Format(format, args));
        public static void LogError(object message) => Write("Error", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        public static void LogErrorFormat(string format, params object[] args) => Write("Error", string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write("Error", string.Format(format, args));
        public static void LogException(Exception exception) => Write("Exception", exception);
        public static void LogException(Exception exception, Object context) => Write("Exception", exception);

        public static void Assert(bool condition) { if (!condition) Write("Assert", "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write("Assert", message); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write("Assert", message); }

        /// <summary>
        /// Only writes a line; Unity pauses the editor.
        /// </summary>
        public static void Break() => Write("Break", "Debug.Break");
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
    }
}
