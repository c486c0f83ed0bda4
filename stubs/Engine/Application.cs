// Stand-in for UnityEngine.Application: the run's paths, command line, quit and log events.
using System;
using System.IO;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown }

    public partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isBatchMode => Boot.Args.Contains("-batchmode");
        /// <summary>
        /// Always true in this stub, while Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed to English in this stub, unlike Unity, which reports the operating system's
        /// language.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        /// <summary>
        /// Empty in this stub, unlike Unity, which returns the version set in the player settings.
        /// </summary>
        public static string version => "";
        public static string consoleLogPath => "";
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        // $STANDIN_DATA, else .standin-data/ in the working folder; made when first asked for.
        public static string persistentDataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("STANDIN_DATA");
                var dir = Path.GetFullPath(string.IsNullOrEmpty(env) ? ".standin-data" : env);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static string temporaryCachePath { get { var d = Path.Combine(persistentDataPath, "cache"); Directory.CreateDirectory(d); return d; } }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { Loop.Quitting = true; Loop.ExitCode = exitCode; }

        public static bool CanStreamedLevelBeLoaded(string levelName) => Scenes.IndexOf(levelName) >= 0;
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < Scenes.Table.Count;

        internal static void Raise(string message, string stack, LogType type)
        {
            logMessageReceived?.Invoke(message, stack, type);
        }
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void ResetEvents() { logMessageReceived = null; quitting = null; targetFrameRate = -1; runInBackground = true; }
    }
}
