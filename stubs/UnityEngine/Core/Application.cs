// Stand-in for the engine: the running player as the game sees it, with the host's hooks.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        WebGLPlayer = 17,
    }

    public enum SystemLanguage
    {
        Dutch = 6,
        English = 10,
        French = 14,
        German = 15,
        Japanese = 22,
        Korean = 23,
        Spanish = 34,
        Unknown = 42,
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every Debug message.</summary>
        public static event LogCallback logMessageReceivedThreaded;
        /// <summary>Never raised: links reach this player on its command line.</summary>
#pragma warning disable CS0067
        public static event Action<string> deepLinkActivated;
#pragma warning restore CS0067

        private static string _persistentDataPath;

        /// <summary>The desktop player of the machine this runs on, or a phone's (Android) once the host says so.</summary>
        public static RuntimePlatform platform =>
            isMobilePlatform ? RuntimePlatform.Android
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        public static SystemLanguage systemLanguage
        {
            get
            {
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "nl": return SystemLanguage.Dutch;
                    case "en": return SystemLanguage.English;
                    case "fr": return SystemLanguage.French;
                    case "de": return SystemLanguage.German;
                    case "ja": return SystemLanguage.Japanese;
                    case "ko": return SystemLanguage.Korean;
                    case "es": return SystemLanguage.Spanish;
                    default: return SystemLanguage.Unknown;
                }
            }
        }

        public static bool isBatchMode => false;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isMobilePlatform { get; private set; }
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>Only a browser build has a page address.</summary>
        public static string absoluteURL => "";
        public static string productName => "TankTyrant";
        public static string version => "1.0";

        /// <summary>The player's data folder: "_Data" beside the working folder's files.</summary>
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), productName + "_Data");
        /// <summary>
        /// The presentation's own StreamingAssets folder, beside the Resources folder that Resources.Load reads
        /// (found the same way), so its preview clips are there when the player runs from the repository;
        /// without that folder, the one in dataPath as a built player has it.
        /// </summary>
        public static string streamingAssetsPath => Resources.Root != null
            ? Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Resources.Root)), "StreamingAssets")
            : Path.Combine(dataPath, "StreamingAssets");

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>The folder the host chose, ./playerdata unless set; made when first asked for.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null) _persistentDataPath = Path.GetFullPath("playerdata");
                Directory.CreateDirectory(_persistentDataPath);
                return _persistentDataPath;
            }
        }

        /// <summary>Stand-in hook: where saves and PlayerPrefs live from now on.</summary>
        public static void SetPersistentDataPath(string path)
        {
            _persistentDataPath = Path.GetFullPath(path);
            PlayerPrefs.Reload();
        }

        /// <summary>Stand-in hook: the player runs as a phone's from now on (set before boot).</summary>
        public static void SetMobile() => isMobilePlatform = true;

        /// <summary>Stand-in hook: set once the game asked to quit; the host ends the run.</summary>
        public static bool QuitRequested { get; private set; }

        public static void Quit() => QuitRequested = true;

        /// <summary>No browser here: the address is written to the log.</summary>
        public static void OpenURL(string url) => Console.Error.WriteLine("[OpenURL] " + url);

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
            => logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        /// <summary>Set by the host; a development build lets a saved server address count.</summary>
        public static bool isDebugBuild { get; set; }

        public static void Log(object message) => Write(message?.ToString() ?? "Null", LogType.Log);
        public static void LogWarning(object message) => Write(message?.ToString() ?? "Null", LogType.Warning);

        public static void LogException(Exception exception)
        {
            string condition = exception.GetType().Name + ": " + exception.Message;
            Console.Error.WriteLine(exception);
            Application.RaiseLog(condition, exception.StackTrace ?? "", LogType.Exception);
        }

        /// <summary>To standard error, so the host's own output stays apart.</summary>
        private static void Write(string message, LogType type)
        {
            Console.Error.WriteLine(type == LogType.Warning ? "Warning: " + message : message);
            Application.RaiseLog(message, "", type);
        }
    }
}
