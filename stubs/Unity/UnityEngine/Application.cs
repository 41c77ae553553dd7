// Stand-in for the Unity engine (UnityEngine.Application): not the engine; the paths are folders on this machine
// (under $DRASARIO_DATA, else the UserData folder beside the assembly, never the user's own data), the platform is the desktop player, Quit ends the loop.
using System;
using System.IO;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Logs reach listeners only through RaiseLog, which drops any log raised from inside a handler
    /// on the same thread and swallows handler exceptions. logMessageReceived is called only on the
    /// engine's main thread, while logMessageReceivedThreaded is called on any thread.
    /// </summary>
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20,
        PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, Lumin = 33, Stadia = 34, CloudRendering = 35,
        GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38, EmbeddedLinuxArm64 = 39, EmbeddedLinuxArm32 = 40,
        EmbeddedLinuxX64 = 41, EmbeddedLinuxX86 = 42, LinuxServer = 43, WindowsServer = 44, OSXServer = 45,
        QNXArm32 = 46, QNXArm64 = 47, QNXX64 = 48, QNXX86 = 49, VisionOS = 50, Switch2 = 51,
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7,
        Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15,
        Greek = 16, Hebrew = 17, Hungarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22,
        Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29,
        Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36,
        Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Hindi = 42,
        Unknown = 43,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action<bool> focusChanged;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action unloading;

        [ThreadStatic] static bool t_InLog;

        internal static bool HasLogListeners => logMessageReceived != null || logMessageReceivedThreaded != null;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (t_InLog) return;
            t_InLog = true;
            try
            {
                logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
                if (Engine.IsMainThread) logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            catch { }
            finally { t_InLog = false; }
        }


        static string s_Root;
        static string Root
        {
            get
            {
                if (s_Root != null) return s_Root;
                string env = Environment.GetEnvironmentVariable("DRASARIO_DATA");
                if (string.IsNullOrEmpty(env)) env = Path.Combine(AssemblyFolder, "UserData");
                s_Root = env;
                return s_Root;
            }
        }

        static string Folder(string sub)
        {
            string p = Path.Combine(Root, sub);
            try { Directory.CreateDirectory(p); } catch { }
            return p;
        }

        static string AssemblyFolder => AppContext.BaseDirectory.TrimEnd('/', '\\');

        public static string dataPath => Folder("Data");
        public static string persistentDataPath => Folder("persistent");
        public static string temporaryCachePath => Folder("cache");
        public static string streamingAssetsPath
        {
            get
            {
                string beside = Path.Combine(AssemblyFolder, "StreamingAssets");
                return Directory.Exists(beside) ? beside : Folder(Path.Combine("Data", "StreamingAssets"));
            }
        }

        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        /// <summary>
        /// Settable here, unlike Unity, where version is read-only and comes from the build's
        /// settings.
        /// </summary>
        public static string version { get; set; } = "1.0.0";
        public static string buildGUID => "00000000000000000000000000000000";
        /// <summary>
        /// Fixed to English and settable here, unlike Unity, where it is read-only and reports the
        /// device's language.
        /// </summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;

        /// <summary>
        /// Only logs the URL, unlike Unity, which opens it with the system's handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"Application.OpenURL: {url}");

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            ExitCode = exitCode;
            Engine.RequestQuit();
        }

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            try { unloading?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>The exit code passed to Quit (read by the engine side: Engine.ExitCode).</summary>
        internal static int ExitCode { get; private set; }
    }

}
