using System;
using System.Collections.Generic;
using System.IO;
using Husk.Net;
using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// Tells the next session that this one died.
    ///
    /// The only fact that covers every way a build dies — unhandled managed exception, native
    /// crash, GPU reset, power loss — is an ending nothing got to declare. A flag goes up at
    /// boot and comes down at a clean quit; one still up on the next launch is a crash.
    /// </summary>
    public static class CrashWatch
    {
        public const string FlagName = "husk-running.txt";
        const int MaxErrors = 10;
        const int MaxErrorLength = 2000;

        public static bool LastRunCrashed { get; private set; }
        public static bool CrashAsked, ErrorsAsked;

        /// <summary>Errors the log itself reported this session, newest last.</summary>
        public static readonly List<string> Errors = new List<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Start()
        {
            // Statics can survive between play sessions, so they are reset before any early
            // return.
            Errors.Clear();
            CrashAsked = ErrorsAsked = false;
            LastRunCrashed = false;
            // The editor's own ending leaves the flag up by design.
            if (Application.isEditor) return;
            // A server has no one to ask, and never raises its own window.
            if (CoopLaunch.IsDedicatedServer) return;
            // A test client driven from a shell must log as many times as it likes.
            if (CoopLaunch.TestClientAddress != null) return;
            // Two copies share one flag file, so a second copy would read the first one's flag as
            // a crash.
            if (AnotherCopyIsRunning()) return;
            // Tour launches are tooling, not a player's session.
            if (OnATour(Environment.GetCommandLineArgs())) return;

            // The flag is written before the quit hook exists. A crash before that point still
            // leaves it up for the next launch.
            LastRunCrashed = Begin(Path.Combine(Application.persistentDataPath, FlagName), PatchNotes.Current);

            // quitting is not raised on a crash or power loss, so in those cases the flag stays.
            Application.quitting += () =>
            {
                End(Path.Combine(Application.persistentDataPath, FlagName));
            };
            // Errors are only recorded on launches that reach this point. The early returns above
            // record none.
            Application.logMessageReceived += Record;
            StartupTrace.Note("crash watch started");
        }

        /// <summary>Whether this launch is one of the game's own screenshot or performance tours.</summary>
        public static bool OnATour(string[] args)
        {
            foreach (string a in args)
                if (string.Equals(a, "-uiTour", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a, "-perfTour", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Writes the flag and reports whether one was already there. Public so the test of
        /// the scheme needs nothing of Unity's and leaves no file behind where the next real
        /// launch would read it as a crash.
        /// </summary>
        public static bool Begin(string flagPath, string version)
        {
            bool crashed = false;
            try
            {
                crashed = File.Exists(flagPath);
                // Overwrites any old flag. The "o" format is the round-trip ISO 8601 form.
                File.WriteAllText(flagPath, "running " + version + " since " + DateTime.UtcNow.ToString("o"));
            }
            catch (Exception) { }   // a read-only persistentDataPath must not fail the boot
            return crashed;
        }

        /// <summary>
        /// Whether another copy of this game is open right now. Two copies share one flag,
        /// so the second launch must not read the first one's running flag as a crash.
        /// </summary>
        static bool AnotherCopyIsRunning()
        {
            try
            {
                using (var mine = System.Diagnostics.Process.GetCurrentProcess())
                {
                    bool found = false;
                    foreach (var p in System.Diagnostics.Process.GetProcessesByName(mine.ProcessName))
                        using (p)
                        {
                            if (p.Id == mine.Id || p.HasExited) continue;
                            // A copy that has been running for over a minute without ever
                            // showing a picture is taken as hung and ignored.
                            bool stale = false;
                            // StartTime can throw for a process this user cannot inspect. Stale
                            // then stays false, and the copy counts as running.
                            try { stale = (DateTime.Now - p.StartTime).TotalSeconds > SingleCopy.StuckAfterSeconds
                                          && StartupTrace.NeverShowedAPicture(p.Id); }
                            catch (Exception) { }
                            if (!stale) found = true;
                        }
                    return found;
                }
            }
            catch (Exception) { return false; }   // if we cannot look, assume we are alone
        }

        public static void End(string flagPath)
        {
            // A failed delete leaves the flag up, and the next launch will report a crash.
            try { if (File.Exists(flagPath)) File.Delete(flagPath); }
            catch (Exception) { }
        }

        static void Record(string message, string stackTrace, LogType type)
        {
            if (type != LogType.Exception) return;
            // An exception can repeat thousands of times a minute; only the latest ten are kept,
            // each cut to a bounded length.
            string entry = message + "\n" + stackTrace;
            // Cut before scrubbing, so the stored entry's length can still differ from 2000.
            if (entry.Length > MaxErrorLength) entry = entry.Substring(0, MaxErrorLength);
            // Drops the oldest, so the eleventh exception pushes out the first.
            if (Errors.Count >= MaxErrors) Errors.RemoveAt(0);
            Errors.Add(ProblemReports.Scrub(entry));
        }

        public static string ErrorsText => String.Join("\n----\n", Errors);
    }
}
