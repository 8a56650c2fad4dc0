// Stand-in for Unity: UnityEngine.Debug, written to standard output. Every message also goes
// to Application.logMessageReceived, as in Unity.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object s_Lock = new object();

        public static bool isDebugBuild { get { return false; } }

        public static void Log(object message) { Write(LogType.Log, message, null); }
        public static void Log(object message, Object context) { Write(LogType.Log, message, null); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, null); }
        public static void LogError(object message) { Write(LogType.Error, message, null); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message, null); }

        public static void LogException(Exception exception) { LogException(exception, null); }

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
        }

        static void Write(LogType type, object message, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (s_Lock)
            {
                Console.Out.WriteLine(text);
                if (!string.IsNullOrEmpty(stackTrace)) Console.Out.WriteLine(stackTrace);
                Console.Out.Flush();
            }
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }
}
