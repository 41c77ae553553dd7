/*
 * Routes quality-system messages to the console or drops them, depending on the logging style of
 * the logger held by the QualityManager singleton. The static Log looks that instance up on first
 * use and caches it until Delete resets the cache. Each message is tagged with the calling file's
 * name and suffixed with that file's path and line.
 */
using Drasario.Common;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Drasario.Common.Quality.Debug
{
    [Serializable]
    [UseVisualElements]
    public class QualityManagerLogger : IDeletable
    {
        public enum LoggingStyle
        {
            None,
            Console
        }
        [SerializeField]
        private LoggingStyle _loggingStyle;
        // This instance is initialized when the logger is retrieved the first time,
        // And destroyed when this object is Deleted
        private static QualityManagerLogger _instance;
        /// <summary>
        /// Separate flag so that the singleton lookup runs only once per cache lifetime.
        /// </summary>
        private static bool _initialized;

        public void Delete()
        {
            // Resetting both fields makes the next Log fetch the logger from the manager again.
            _instance = null;
            _initialized = false;
        }
        public static void Log(string message, LogType logType = LogType.Log,
        UnityEngine.Object context = null,
        [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            TryInit();
            // None drops the message; a style without a case throws.
            switch(_instance._loggingStyle)
            {
                case LoggingStyle.None:
                    break;
                case LoggingStyle.Console:
                    _instance.LogConsole(message, logType, context, callerFilePath, callerMemberName, callerLineNumber);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }
        
        private static void TryInit()
        {
            if(!_initialized)
            {
                _instance = BaseSceneSingleton<QualityManager, SingletonNotAutoCreatable>.Instance.Logger;
                _initialized = true;
            }
        }
        private void LogConsole(string rawMessage, LogType logType, UnityEngine.Object context, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            var formattedTag = $"Quality | {Path.GetFileNameWithoutExtension(callerFilePath)}";
            var formattedMessage = $"{rawMessage} (at {callerFilePath}:{callerLineNumber})";
            switch(logType)
            {
                // Exception and Assert share the error path; any LogType not listed throws.
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert:
                    Logger.LogError(formattedTag, formattedMessage, context);
                    break;
                case LogType.Warning:
                    Logger.LogWarning(formattedTag, formattedMessage, context);
                    break;
                case LogType.Log:
                    Logger.Log(formattedTag, formattedMessage, context);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
