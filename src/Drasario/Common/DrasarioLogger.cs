using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

/* Documentation :
 * 
 * Defined in each library.
 * The {purposeName} is the name of the tag which determine the kind of log. 
 * The {logConfiguration} is a scriptableObject which contain a list of name tag with their verbosity.
 * 
 * using {namespaceTag};
 * public static class {libraryName}Tags
 * {
 *    public static class {purposeName}{<ILoggerTag>} // goes in the {namespaceTag}
 *    {
 *    }
 * }
 
 * 
 * Create an ILogger in your library, and spawn it before using the logger.
 * Give your ILogger the file that point to the scriptableObject logConfiguration in your library.

 * 
 * IDrasarioLogger.Log<{NameSpaceOfTagClass}.{CommonDefineTagClass}.{purposeName}>(Verbosity, string);
 * 
 * use IDrasarioLogger.Log<T> to avoid having the ILogger.prefab in all your Scene.
 */

namespace Drasario.Common
{
    /// <summary>
    /// Base for tag types; a tag is used only as a generic type argument, so loggers can key
    /// verbosity by the tag's System.Type.
    /// </summary>
    public abstract class ILoggerTag
    {
        protected ILoggerTag()
        {
        }
    }

    /// <summary>
    /// Abstract singleton manager. The static Log methods route to the live instance when one
    /// exists, otherwise to the Unity console, so callers never need a null check.
    /// </summary>
    [HelpURL("https://wiki.example/pages/Logger")]
    public abstract class IDrasarioLogger : IGenericManager<IDrasarioLogger>
    {
        bool _enableFileLog;

        /// <summary>
        /// Allow the logger to write in a file when something is logged in the project Logs section.
        /// </summary>
        public static bool EnableFileLog
        {
            get
            {
                // Reads as false while no instance exists, so file logging is off before the
                // manager spawns.
                return IDrasarioLogger.Instance != null && IDrasarioLogger.Instance._enableFileLog;
            }
            set
            {
                // A value set while no instance exists is dropped, not stored for later.
                if (IDrasarioLogger.Instance != null)
                {
                    IDrasarioLogger.Instance._enableFileLog = value;
                }
            }
        }

        public static void Log<t_logTag>(string message, UnityEngine.Object pingObject = null)
            where t_logTag : ILoggerTag
        {
            Log<t_logTag>(Verbosity.Log, message, pingObject);
        }
        public static void Log<t_logTag>(string context, string message, UnityEngine.Object pingObject = null)
            where t_logTag : ILoggerTag
        {
            Log<t_logTag>(Verbosity.Log, context, message, pingObject);
        }

        public static void LogError<t_logTag>(string message, UnityEngine.Object pingObject = null)
            where t_logTag : ILoggerTag
        {
            Log<t_logTag>(Verbosity.LogError, message, pingObject);
        }
        public static void LogError<t_logTag>(string context, string message, UnityEngine.Object pingObject = null)
            where t_logTag : ILoggerTag
        {
            Log<t_logTag>(Verbosity.LogError, context, message, pingObject);
        }

        public static void LogWarning<t_logTag>(string message, UnityEngine.Object pingObject = null)
            where t_logTag : ILoggerTag
        {
            Log<t_logTag>(Verbosity.LogWarning, message, pingObject);
        }
        public static void LogWarning<t_logTag>(string context, string message, UnityEngine.Object pingObject = null)
            where t_logTag : ILoggerTag
        {
            Log<t_logTag>(Verbosity.LogWarning, context, message, pingObject);
        }

        public static void LogDebug<t_logTag>(string message, UnityEngine.Object pingObject = null)
            where t_logTag : ILoggerTag
        {
            Log<t_logTag>(Verbosity.LogDebug, message, pingObject);
        }
        public static void LogDebug<t_logTag>(string context, string message, UnityEngine.Object pingObject = null)
            where t_logTag : ILoggerTag
        {
            Log<t_logTag>(Verbosity.LogDebug, context, message, pingObject);
        }

        /// <summary>
        /// Core static entry point; every shorthand overload above ends here or in the context
        /// overload.
        /// </summary>
        public static void Log<t_logTag>(Verbosity logVerbosity, string message, UnityEngine.Object pingObject = null)
            where t_logTag : ILoggerTag
        {
            if (IDrasarioLogger.HasInstance)
            {
                IDrasarioLogger.Instance.InternalLog<t_logTag>(logVerbosity, message, pingObject);
            }
            else
            {
                // Without an instance, no verbosity filtering happens, and every message reaches
                // the Unity console at its level.
                UnityDebugLog(logVerbosity, message, pingObject);
            }
        }
        public static void Log<t_logTag>(Verbosity logVerbosity, string context, string message, UnityEngine.Object pingObject = null)
            where t_logTag : ILoggerTag
        {
            if (IDrasarioLogger.HasInstance)
            {
                IDrasarioLogger.Instance.InternalLog<t_logTag>(logVerbosity, context, message, pingObject);
            }
            else
            {
                // Without an instance, the context is folded into the text as "[context] message",
                // so it is not lost.
                UnityDebugLog(logVerbosity, "[" + context + "] " + message, pingObject);
            }
        }

        protected abstract void InternalLog<t_logTag>(Verbosity logVerbosity, string message, UnityEngine.Object pingObject) where t_logTag : ILoggerTag;
        protected abstract void InternalLog<t_logTag>(Verbosity logVerbosity, string context, string message, UnityEngine.Object pingObject) where t_logTag : ILoggerTag;

        /// <summary>
        /// Does nothing when no instance exists; a later instance must load its own configuration.
        /// </summary>
        public static void UpdateConfig()
        {
            if (IDrasarioLogger.HasInstance)
            {
                IDrasarioLogger.Instance.InternalUpdateConfig();
            }
        }

        protected abstract void InternalUpdateConfig();

        /// <summary>
        /// The default is no file support: false, and the delete methods below do nothing until a
        /// subclass overrides them.
        /// </summary>
        public virtual bool HasPendingLogFile()
        {            
            return false;
        }

        public virtual void DeleteLogFileUntilSize(long maxSize)
        {
        }
        public virtual void DeleteLogFiles()
        {
        }
        public virtual void DeleteLogFile(string logFileName)
        {
        }

        protected static void UnityDebugLog(Verbosity logVerbosity, String message, UnityEngine.Object pingObject)
        {
            // LogDebug shares Debug.Log with Log because the Unity console has no lower level.
            switch (logVerbosity)
            {
                case Verbosity.LogError:
                    Debug.LogError(message, pingObject);
                    break;
                case Verbosity.LogWarning:
                    Debug.LogWarning(message, pingObject);
                    break;
                case Verbosity.Log:
                    Debug.Log(message, pingObject);
                    break;
                case Verbosity.LogDebug:
                    Debug.Log(message, pingObject);
                    break;
                default:
                    // Any other value, such as None or a combined mask, throws instead of being
                    // logged.
                    throw new System.NotImplementedException($"Unhandled {nameof(Verbosity)} : {logVerbosity} for log {message}.");
            }
        }
    }

    /// <summary>
    /// Asset mapping tag type names to verbosity. Types are stored by full name so the list can be
    /// serialized.
    /// </summary>
    public class LogConfiguration : ScriptableObject
    {
        [Serializable]
        public class TypeVerbosity
        {
            public string TypeFullName;
            public Verbosity Verbosity;
        }

        [SerializeField]
        List<TypeVerbosity> _config = new List<TypeVerbosity>();

        /// <summary>
        /// Resolves each stored name against every loaded assembly. Names that match no type are
        /// skipped, and for duplicate names the first entry wins.
        /// </summary>
        public Dictionary<System.Type, Verbosity> ToDictionary()
        {
            var dictionary = new Dictionary<System.Type, Verbosity>();

            foreach (var typeToVerbosity in _config)
            {
                Verbosity verbosityValue = typeToVerbosity.Verbosity;
                System.Type tagType = null;

                foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    tagType = assembly.GetType(typeToVerbosity.TypeFullName);
                    if (tagType != null)
                    {
                        if (!dictionary.ContainsKey(tagType))
                        {
                            dictionary.Add(tagType, verbosityValue);
                        }

                        // Stops at the first assembly that defines the name, so a type found in
                        // two assemblies maps to the earlier one.
                        break;
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// -1 is an error, index is value.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public int GetIndexOf(System.Type type)
        {
            // Easy way to return -1 when index is not found while keeping simple for.
            bool IsFound = false;

            int index = 0;
            int count = _config.Count;
            // Linear search by full name; returns the first match, so a duplicate entry further
            // down is never read or written.
            while (!IsFound && index < count)
            {
                IsFound = _config[index].TypeFullName == type.FullName;
                if (!IsFound)
                {
                    index++;
                }
            }

            return IsFound ? index : -1;
        }
        public int Add(System.Type tagtype, Verbosity verbosity)
        {
            int index = _config.Count;
            // Stores Type.ToString(), which GetIndexOf compares against type.FullName. Add does
            // not check for an existing entry.
            TypeVerbosity data = new TypeVerbosity { TypeFullName = tagtype.ToString(), Verbosity = verbosity };
            _config.Add(data);
            return index;
        }
        /// <summary>
        /// Returns defaultValue when the type has no entry.
        /// </summary>
        public Verbosity GetVerbosity(System.Type tagtype, Verbosity defaultValue)
        {
            Verbosity verbosity = defaultValue;

            int indexOfType = GetIndexOf(tagtype);
            if (indexOfType != -1)
            {
                verbosity = _config[indexOfType].Verbosity;
            }
            return verbosity;
        }
        public bool SetVerbosity(System.Type tagtype, Verbosity verbosity)
        {
            bool isFound = false;

            int indexOfType = GetIndexOf(tagtype);
            if (indexOfType != -1)
            {
                TypeVerbosity data = _config[indexOfType];
                data.Verbosity = verbosity;
                // TypeVerbosity is a class, so the write-back stores the same reference again.
                _config[indexOfType] = data;
                isFound = true;
            }
            // Returns false and adds nothing when the type has no entry; call Add for new types.
            return isFound;
        }
    }

    /// <summary>
    /// Log in a text file the logs from Unity.
    /// </summary>
    public static class Logger
    {
        static readonly string LOG_FILE_DIRECTORY = "Logs";
        static readonly string LOG_FILE_DATE_FORMAT = "yyyy-MM-dd_HH-mm-ss";
        static readonly string LOG_ENTRY_DATE_FORMAT = "yyyy/MM/dd HH:mm:ss.fff"; // Don't pass the file format because because saw date are different.

        /// <summary>
        /// One shared builder for all formatting. Callers lock it because the threaded log callback
        /// can run on any thread.
        /// </summary>
        static System.Text.StringBuilder _stringBuilder = new System.Text.StringBuilder();
        static string _logFileName = "Log.txt";
        static bool _enableFileLog = false;
        static string _logFilePath = string.Empty;

        public static bool EnableFileLog
        {
            get { return _enableFileLog; }
            set { _enableFileLog = value; }
        }

        /// <summary>
        /// Initialize the file logging. By default the file log is disabled, you need to set EnableFileLog to true.
        /// </summary>
        static Logger()
        {
            // logMessageReceivedThreaded can fire from worker threads, which is why LogReceived
            // locks and LogMessage checks the thread.
            Application.logMessageReceivedThreaded += LogReceived;
            // The file name is fixed once per run from the UTC start time, giving one file per
            // session, e.g. "Log_" + start time + ".txt".
            ClearAppend(_stringBuilder, "Log_").Append(System.DateTime.UtcNow.ToString(LOG_FILE_DATE_FORMAT)).Append(".txt");
            _logFileName = _stringBuilder.ToString();
            _logFilePath = GetPersistentDataFilePath(LOG_FILE_DIRECTORY, _logFileName);
        }

        /// <summary>
        /// Write in a file the message at each log.
        /// </summary>
        /// <param name="condition">Message log.</param>
        /// <param name="stackTrace">Where the log is called from</param>
        /// <param name="type">Type of log message (error, assert, warning, exception)</param>
        public static void LogReceived(string condition, string stackTrace, LogType type)
        {
            lock (_stringBuilder)
            {
                ClearAppend(_stringBuilder, condition).Append("\n\n").Append(stackTrace);
                // LogMessage runs inside the lock. On the main thread it rebuilds the same
                // builder, and it takes the message string, not the builder.
                LogMessage(type, _stringBuilder.ToString());
            }
        }

        /// <summary>
        /// Write a log into the console.
        /// </summary>
        /// <param name="nameSpace">Log Tag.</param>
        /// <param name="message">Log Message.</param>
        public static void Log(string nameSpace, object message)
        {
            Log(nameSpace, message, null);
        }
        public static void Log(string nameSpace, object message, UnityEngine.Object context)
        {
            // A non-string object is converted with ToString; null passes through.
            Debug.Log(BuildMessage(nameSpace, message?.ToString(), LogType.Log), context);
        }

        /// <summary>
        /// Write a warning into the console.
        /// </summary>
        /// <param name="nameSpace">Log Tag.</param>
        /// <param name="message">Log Message.</param>
        public static void LogWarning(string nameSpace, object message)
        {
            LogWarning(nameSpace, message, null);
        }
        public static void LogWarning(string nameSpace, object message, UnityEngine.Object context)
        {
            Debug.LogWarning(BuildMessage(nameSpace, message?.ToString(), LogType.Warning), context);
        }

        /// <summary>
        /// Write an error into the console.
        /// </summary>
        /// <param name="nameSpace">Log Tag.</param>
        /// <param name="message">Log Message.</param>
        public static void LogError(string nameSpace, object message)
        {
            LogError(nameSpace, message, null);
        }
        public static void LogError(string nameSpace, object message, UnityEngine.Object context)
        {
            var logMessage = BuildMessage(nameSpace, message?.ToString(), LogType.Error);
            // The error is sent to DrasarioBacktrace before it is written to the console.
            DrasarioBacktrace.SendReport(logMessage);
            Debug.LogError(logMessage, context);
        }

        /// <summary>
        /// Return if there is a file in the directory that is not the main runtime log file (e.g. Log_2018-02-15_10-39-46.txt).
        /// </summary>
        public static bool HasPendingLogFile()
        {
            FileInfo[] logFiles = GetLogFilesInfo();

            int pendingFileCount = 0;
            for (int i = 0; i < logFiles.Length; i++)
            {
                // The current session file is excluded, so only files from earlier runs count as
                // pending.
                if (logFiles[i].Name != _logFileName)
                    pendingFileCount++;
            }

            return pendingFileCount > 0;
        }

        /// <summary>
        /// Read all the log files except for the current log file. <br />
        /// To know if there is new log file, call `HasPendingLogFile()` since calling Read doesnt empty the directory.
        /// <returns>Returns a dictionary which key are log file names and the value the log file contents.</returns>
        /// </summary>
        public static Dictionary<string, string> ReadLogFiles()
        {
            FileInfo[] logFiles = GetLogFilesInfo();

            var filesData = new Dictionary<string, string>(logFiles.Length);
            for (int i = 0; i < logFiles.Length; i++)
            {
                // Do not send current Log as it is not finished.
                if (logFiles[i].Name != _logFileName)
                {
                    // Files are only read; the caller deletes them with DeleteLogFiles or
                    // DeleteLogFile.
                    using (StreamReader reader = logFiles[i].OpenText())
                    {
                        filesData.Add(logFiles[i].Name, reader.ReadToEnd());
                    }
                }
            }

            return filesData;
        }

        /// <summary>
        /// Delete all the log files except for the current log file.
        /// </summary>
        public static void DeleteLogFiles()
        {
            FileInfo[] logFiles = GetLogFilesInfo();
            for (int i = 0; i < logFiles.Length; i++)
            {

                // Do not delete current Log as it is not finished.
                if (logFiles[i].Name != _logFileName)
                {
                    logFiles[i].Delete();
                }
            }
        }

        /// <summary>
        /// Delete the specified file in log directory.
        /// </summary>
        public static void DeleteLogFile(string logFileName)
        {
            FileInfo[] logFiles = GetLogFilesInfo();
            for (int i = 0; i < logFiles.Length; i++)
            {
                // Matches by exact name in the log directory only; a name that is not found is
                // ignored.
                if (logFiles[i].Name == logFileName)
                    logFiles[i].Delete();
            }
        }

        /// <summary>
        /// Delete log files until the specified directory size is reached.
        /// </summary>
        public static void DeleteLogFileUntilSize(long maxSize)
        {
            FileInfo[] logFiles = GetLogFilesInfo();

            long logFilesSize = ComputeLogFilesSize(logFiles);

            // Deletes oldest-first by creation time and recomputes the total after each deletion.
            // Once the array is empty the total is 0, so the loop ends for any non-negative
            // maxSize.
            while (logFilesSize > maxSize)
            {
                logFiles = DeleteOldestFile(logFiles);
                logFilesSize = ComputeLogFilesSize(logFiles);
            }
        }

        /// <summary>
        /// Return the log files size in bytes without the runtime file log.
        /// </summary>
        public static long ComputeLogFilesSize()
        {
            // This sums every file in the directory, including the current session file.
            return ComputeLogFilesSize(GetLogFilesInfo());
        }

        /// <summary>
        /// Log the message into a file.
        /// </summary>
        static void LogMessage(LogType type, object message, UnityEngine.Object context = null)
        {
            // This check runs before any formatting, so disabled file logging costs only the call.
            if (!_enableFileLog) return;

            string contextName = string.Empty;
            // MainThread must be set for this check to pass. Until then every call takes the
            // dispatcher path.
            if (MainThread.IsOnMainThread())
            {
                if (context != null)
                {
                    if (context is GameObject)
                    {
                        contextName = (context as GameObject).name;
                    }
                    if (context is MonoBehaviour)
                    {
                        // This runs after the GameObject check, so a MonoBehaviour's name replaces
                        // any name set above.
                        contextName = (context as MonoBehaviour).name;
                    }
                }

                BuildMessageForFile(type, message, contextName);
            }
            else
            {
                // Else try to make logs on the main thread.
                contextName = "Thread " + System.Threading.Thread.CurrentThread.ManagedThreadId;
                // File writes are deferred to the main thread through UniRx, and the shared
                // builder is locked there because other threads may be writing it. The
                // context name is captured now, because it names the thread that logged.
                UniRx.MainThreadDispatcher.Post(() => { lock (_stringBuilder) { BuildMessageForFile(type, message, contextName); } });
            }
        }

        /// <summary>
        /// Build a log message that contains /n for writing it in files.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="message"></param>
        /// <param name="contextName"></param>
        private static void BuildMessageForFile(LogType type, object message, string contextName)
        {
            // Resets the shared builder. An entry looks like "[2018/02/15 10:39:46.123]WARNING : "
            // followed by an optional context line, the message, and a separator line.
            ClearAppend(_stringBuilder, '[').Append(System.DateTime.UtcNow.ToString(LOG_ENTRY_DATE_FORMAT)).Append(']');
            _stringBuilder.Append(type.ToString().ToUpper()).Append(" : \n");

            if (contextName.Length > 0)
            {
                _stringBuilder.Append("Context : ").Append(contextName).Append('\n');
            }

            string messageString = (string)message;
            if(messageString != null)
            {
                // Strips the color tags for this log type so the file holds plain text.
                messageString = messageString.Replace(ColorBeginBalise(type), string.Empty);
                messageString = messageString.Replace(ColorEndBalise(), string.Empty);
            }
            // A null message appends nothing and still leaves a blank message line.
            _stringBuilder.Append(messageString).Append('\n');
            _stringBuilder.Append("----------------------------------------------------------------\n\n");

            AppendToLogFile(_stringBuilder.ToString());
        }

        /// <summary>
        /// Build a namespace log.
        /// </summary>
        /// <param name="nameSpace"></param>
        /// <param name="message"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private static string BuildMessage(string nameSpace, string message, LogType type)
        {
            // An empty tag skips the "[tag] " prefix and returns the message unchanged. A null tag
            // throws here.
            if (nameSpace.Length > 0)
            {
                lock (_stringBuilder)
                {
                    ClearAppend(_stringBuilder, '[').Append(nameSpace).Append("] ").Append(message);
                    return _stringBuilder.ToString();
                }
            }
            else
            {
                return RebuildWithColor(type, message);
            }
        }

        /// <summary>
        /// Return the message as is, without adding any color.
        /// </summary>
        /// <param name="type"> The message type.</param>
        /// <param name="message"> The message.</param>
        /// <returns> The unchanged message.</returns>
        private static string RebuildWithColor(LogType type, string message)
        {
            return message;
        }

        private static string ColorBeginBalise(LogType type)
        {
            switch (type)
            {
                case LogType.Log:
                    return "<color=grey>";
                case LogType.Warning:
                    return "<color=yellow>";
                case LogType.Error:
                case LogType.Assert:
                case LogType.Exception:
                    return "<color=red>";
                default:
                    return "<color=grey>";
            }
        }

        private static string ColorEndBalise()
        {
            return "</color>";
        }

        private static void AppendToLogFile(string message)
        {
            string folderPath = Path.GetDirectoryName(_logFilePath);
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            // The file is opened and closed for each entry, so every entry is flushed before the
            // next log.
            using (StreamWriter w = File.AppendText(_logFilePath))
            {
                w.WriteLine(message);
            }
        }

        static bool IsOnMobilePlatform()
        {
            return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer;
        }

        private static string GetPersistentDataFilePath(string folder, string filename)
        {
            string result = string.Empty;
            if (IsOnMobilePlatform())
            {
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    // On iPhone the path gets an extra leading slash.
                    result = "/" + Application.persistentDataPath;
                }
                else
                {
                    result = Application.persistentDataPath;
                }
                if (Application.platform == RuntimePlatform.Android)
                {
                    result = Application.persistentDataPath;
                }
            }
            else
            {
                result = Application.persistentDataPath;
            }

            // With an empty file name the result ends in "/", which GetLogFilesInfo uses as the
            // directory path.
            if (string.IsNullOrEmpty(folder))
            {
                return result + "/" + filename;
            }

            return result + "/" + folder + "/" + filename;
        }

        private static FileInfo[] GetLogFilesInfo()
        {
            string filePath = GetPersistentDataFilePath(LOG_FILE_DIRECTORY, string.Empty);
            FileInfo[] logFiles = null;

            if (Directory.Exists(filePath))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(filePath);
                logFiles = directoryInfo.GetFiles();
            }
            else
            {
                // A missing directory gives an empty array, so callers loop zero times instead of
                // checking for null.
                logFiles = new FileInfo[0];
            }

            return logFiles;
        }

        private static long ComputeLogFilesSize(FileInfo[] files)
        {
            long logSize = 0;
            foreach (var file in files)
            {
                logSize += file.Length;
            }

            return logSize;
        }

        private static FileInfo[] DeleteOldestFile(FileInfo[] logFiles)
        {
            if (logFiles.Length > 0)
            {
                // The search starts from the first file, so when creation times tie, the earliest
                // in the array wins.
                FileInfo oldestFile = logFiles[0];
                for (int i = 0; i < logFiles.Length; i++)
                {
                    if (logFiles[i].CreationTimeUtc < oldestFile.CreationTimeUtc)
                        oldestFile = logFiles[i];
                }

                oldestFile.Delete();

                // Remove the index of the array.
                FileInfo[] newLogFiles = new FileInfo[logFiles.Length - 1];
                // j steps back over the deleted entry so the remaining files are packed into the
                // shorter array in order.
                for (int i = 0, j = 0; i < logFiles.Length; i++, j++)
                {
                    if (logFiles[i] != oldestFile)
                        newLogFiles[j] = logFiles[i];
                    else j--;
                }
                return newLogFiles;
            }

            return logFiles;
        }

        /// <summary>
        /// Appends the something to the StringBuilder. After clearing it first
        /// </summary>
        private static System.Text.StringBuilder ClearAppend(this System.Text.StringBuilder sb, char c)
        {
            // Setting Length to 0 clears the builder while keeping its capacity for the next
            // message.
            sb.Length = 0;
            sb.Append(c);
            return sb;
        }

        private static System.Text.StringBuilder ClearAppend(this System.Text.StringBuilder sb, string s)
        {
            sb.Length = 0;
            sb.Append(s);
            return sb;
        }
    }

    public static class LoggerEditorHelper
    {
        /// <summary>
        /// Builds a mask from the tag's lowest verbosity plus every lower bit. For a lowest value
        /// of 8, the mask is 8|4|2|1 = 15. Without the attribute, the result is None.
        /// </summary>
        public static Verbosity GetLowestVerbosityMask(System.Type type)
        {
            Verbosity lowestVerbosity = Verbosity.None;
            LowestVerbosityAttribute lowestVerbosityAttribute = type.GetCustomAttribute<LowestVerbosityAttribute>();
            if (lowestVerbosityAttribute != null)
            {
                lowestVerbosity = lowestVerbosityAttribute.Verbosity;
            }



            Verbosity mask = lowestVerbosity;
            {
                // Add all the upper level in the mask.
                while (lowestVerbosity > Verbosity.None)
                {
                    lowestVerbosity = (Verbosity)((int)lowestVerbosity >> 1);
                    mask |= lowestVerbosity;
                }
            }

            return mask;
        }
    }

    /// <summary>
    /// Inherited is true, so tag subclasses take their base tag's lowest verbosity unless they
    /// declare their own.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class LowestVerbosityAttribute : System.Attribute
    {
        public Verbosity Verbosity { get; }

        public LowestVerbosityAttribute(Verbosity lowestVerbosity)
        {
            Verbosity = lowestVerbosity;
        }
    }
}
