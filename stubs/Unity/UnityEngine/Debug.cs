// Stand-in for the Unity engine (UnityEngine.Debug, ILogger, Logger, LogType): not the engine; logging goes to
// the console; Debug.Assert logs an assertion error; drawing calls draw nothing.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum LogOption { None = 0, NoStacktrace = 1 }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
        bool IsLogTypeAllowed(LogType logType);
        void Log(LogType logType, object message);
        void Log(LogType logType, object message, Object context);
        void Log(LogType logType, string tag, object message);
        void Log(LogType logType, string tag, object message, Object context);
        void Log(object message);
        void Log(string tag, object message);
        void Log(string tag, object message, Object context);
        void LogWarning(string tag, object message);
        void LogWarning(string tag, object message, Object context);
        void LogError(string tag, object message);
        void LogError(string tag, object message, Object context);
        void LogFormat(LogType logType, string format, params object[] args);
        void LogException(Exception exception);
    }

    internal sealed class ConsoleLogHandler : ILogHandler
    {
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            string msg = args == null || args.Length == 0 ? format : string.Format(format, args);
            Debug.Write(logType, msg, context);
        }
        public void LogException(Exception exception, Object context) => Debug.WriteException(exception, context);
    }

    // Internal: the game has its own Logger class that it names next to `using UnityEngine;`.
    internal class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; logEnabled = true; filterLogType = LogType.Log; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; }
        public LogType filterLogType { get; set; }
        public bool IsLogTypeAllowed(LogType logType)
        {
            if (!logEnabled) return false;
            if (logType == LogType.Exception) return filterLogType != LogType.Exception || true;
            if (filterLogType == LogType.Exception) return false;
            return logType <= filterLogType;
        }
        static string Str(object message) => message == null ? "Null" : message is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : message.ToString();
        public void Log(LogType logType, object message) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, "{0}", Str(message)); }
        public void Log(LogType logType, object message, Object context) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, "{0}", Str(message)); }
        public void Log(LogType logType, string tag, object message) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, "{0}: {1}", tag, Str(message)); }
        public void Log(LogType logType, string tag, object message, Object context) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, "{0}: {1}", tag, Str(message)); }
        public void Log(object message) => Log(LogType.Log, message);
        public void Log(string tag, object message) => Log(LogType.Log, tag, message);
        public void Log(string tag, object message, Object context) => Log(LogType.Log, tag, message, context);
        public void LogWarning(string tag, object message) => Log(LogType.Warning, tag, message);
        public void LogWarning(string tag, object message, Object context) => Log(LogType.Warning, tag, message, context);
        public void LogError(string tag, object message) => Log(LogType.Error, tag, message);
        public void LogError(string tag, object message, Object context) => Log(LogType.Error, tag, message, context);
        public void LogFormat(LogType logType, string format, params object[] args) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, format, args); }
        public void LogFormat(LogType logType, Object context, string format, params object[] args) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, format, args); }
        public void LogException(Exception exception) { if (logEnabled) logHandler.LogException(exception, null); }
        public void LogException(Exception exception, Object context) { if (logEnabled) logHandler.LogException(exception, context); }
    }

    public static class Debug
    {
        static readonly ILogger s_Logger = new Logger(new ConsoleLogHandler());
        static readonly object s_Lock = new object();

        public static ILogger logger => s_Logger;
        /// <summary>
        /// Always true in this stub. Unity gives true only in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => true;

        internal static void WriteException(Exception e, Object context)
        {
            if (e == null) { Write(LogType.Exception, "Null exception", context); return; }
            if (Application.HasLogListeners) Application.RaiseLog($"{e.GetType().Name}: {e.Message}", e.StackTrace ?? "", LogType.Exception);
            lock (s_Lock) Console.Error.WriteLine("[Exception] " + e);
        }

        /// <summary>
        /// The context object is never used here. In Unity, the Editor console highlights that
        /// object when the message is selected.
        /// </summary>
        internal static void Write(LogType type, string message, Object context)
        {
            if (Application.HasLogListeners) Application.RaiseLog(message, type == LogType.Exception ? "" : Environment.StackTrace, type);
            lock (s_Lock)
            {
                string prefix = type switch
                {
                    LogType.Error => "[Error] ",
                    LogType.Assert => "[Assert] ",
                    LogType.Warning => "[Warning] ",
                    LogType.Exception => "[Exception] ",
                    _ => "",
                };
                var w = type == LogType.Log ? Console.Out : Console.Error;
                w.WriteLine(prefix + message);
            }
        }

        public static void Log(object message) => s_Logger.Log(LogType.Log, message);
        public static void Log(object message, Object context) => s_Logger.Log(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => s_Logger.LogFormat(LogType.Log, format, args);
        public static void LogFormat(Object context, string format, params object[] args) => ((Logger)s_Logger).LogFormat(LogType.Log, context, format, args);
        /// <summary>
        /// This stub ignores logOptions. In Unity, LogOption.NoStacktrace leaves the stack trace
        /// off the logged entry.
        /// </summary>
        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args) => ((Logger)s_Logger).LogFormat(logType, context, format, args);
        public static void LogWarning(object message) => s_Logger.Log(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => s_Logger.Log(LogType.Warning, message, context);
        public static void LogError(object message) => s_Logger.Log(LogType.Error, message);
        public static void LogError(object message, Object context) => s_Logger.Log(LogType.Error, message, context);
        public static void LogException(Exception exception) => s_Logger.LogException(exception);
        public static void LogException(Exception exception, Object context) => ((Logger)s_Logger).LogException(exception, context);
        public static void LogAssertion(object message) => s_Logger.Log(LogType.Assert, message);
        public static void LogAssertion(object message, Object context) => s_Logger.Log(LogType.Assert, message, context);

        /// <summary>
        /// Every Assert overload here always runs its check. In Unity, Debug.Assert is conditional
        /// on UNITY_ASSERTIONS, so its calls are left out of builds that are not development
        /// builds.
        /// </summary>
        public static void Assert(bool condition) { if (!condition) s_Logger.Log(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, Object context) { if (!condition) s_Logger.Log(LogType.Assert, (object)"Assertion failed", context); }
        public static void Assert(bool condition, object message) { if (!condition) s_Logger.Log(LogType.Assert, message); }
        public static void Assert(bool condition, string message) { if (!condition) s_Logger.Log(LogType.Assert, message); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) s_Logger.Log(LogType.Assert, message, context); }
        public static void Assert(bool condition, string message, Object context) { if (!condition) s_Logger.Log(LogType.Assert, (object)message, context); }

        /// <summary>
        /// DrawLine and DrawRay draw nothing in this stub, unlike Unity, which draws the line in
        /// the Scene view (and in the Game view when gizmos are shown) for the given duration.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
    }
}
