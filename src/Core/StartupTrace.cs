using System;
using System.IO;
using UnityEngine.SceneManagement;

namespace Husk.Core
{
    /// <summary>
    /// Writes what each copy of the game does between launch and its first
    /// frame: one small file per process, one timed line per step. The files
    /// are read back by ProblemReports.StartupTrails and by the single-copy
    /// check; the newest Keep files are kept.
    /// </summary>
    public static class StartupTrace
    {
        /// <summary>
        /// This copy's own file always survives, since TidyUp runs right after it is written.
        /// </summary>
        private const int Keep = 20;

        private static string path;
        /// <summary>
        /// Static and reset in Begin, so only the first FirstFrame adds a note.
        /// </summary>
        private static bool sawFirstFrame;

        /// <summary>
        /// The folder the start-up trails are kept in.
        /// </summary>
        public static string Folder
        {
            get { return Path.Combine(UnityEngine.Application.persistentDataPath, "startup"); }
        }

        /// <summary>
        /// The trail file of the process with this id.
        /// </summary>
        public static string FileFor(int processId)
        {
            return Path.Combine(Folder, processId + ".txt");
        }

        /// <summary>
        /// A launch by a player, not a dedicated server, a test client or a
        /// launch with a given screen size.
        /// </summary>
        public static bool NormalLaunch
        {
            get
            {
                return !Net.CoopLaunch.IsDedicatedServer
                    && Net.CoopLaunch.TestClientAddress == null
                    && !Net.CoopLaunch.ScreenSizeGiven;
            }
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Begin()
        {
            // Reset first, so a failed start keeps nothing from an earlier session.
            path = null;
            sawFirstFrame = false;
            if (UnityEngine.Application.isEditor) return;      // no trail in the editor
            try
            {
                Directory.CreateDirectory(Folder);
                path = FileFor(System.Diagnostics.Process.GetCurrentProcess().Id);
                // Empties any file left by an earlier process that had the same id.
                File.WriteAllText(path, "");       // each start begins its own file
                // NeverShowedAPicture looks for "normal launch" in this line, so that wording must
                // stay.
                Note("scripts starting ("
                    + (NormalLaunch ? "normal launch" : "special launch")
                    + ", version " + PatchNotes.Current + ")");
                // Runs after this copy's file is written, so that file counts as newest and is
                // kept.
                TidyUp();
            }
            catch (Exception) { path = null; }    // nowhere to write, no trail
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void FirstSceneLoaded()
        {
            // Written before the check, because Note does nothing without a trail.
            Note("first scene loaded: " + SceneManager.GetActiveScene().name);
            // Without a trail, no first frame is noted.
            if (path == null) return;
            var beacon = new UnityEngine.GameObject("Startup Trace");  // notes the first frame
            UnityEngine.Object.DontDestroyOnLoad(beacon);
            beacon.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            beacon.AddComponent<FirstFrame>();
        }

        /// <summary>
        /// Adds one step, with the time, to this copy's trail.
        /// </summary>
        public static void Note(string step)
        {
            if (path == null) return;
            try
            {
                File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + step + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Whether the process with this id is a normal launch whose trail
        /// never reached its first frame. false when it left no trail.
        /// </summary>
        public static bool NeverShowedAPicture(int processId)
        {
            try
            {
                string file = FileFor(processId);
                if (!File.Exists(file)) return false;
                string trail = File.ReadAllText(file);
                // Needs both texts exactly as Begin and FirstFrame write them. "special launch"
                // does not contain "normal launch".
                return trail.Contains("normal launch") && !trail.Contains("first frame drawn");
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Deletes all but the newest Keep trail files.
        /// </summary>
        private static void TidyUp()
        {
            FileInfo[] files = new DirectoryInfo(Folder).GetFiles("*.txt");
            // Newest first, so the files from index Keep onwards are the old ones.
            Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            for (int i = Keep; i < files.Length; i++)
            {
                try { files[i].Delete(); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Notes the first frame with the screen size and mode, then arranges
        /// a note on quitting and removes itself.
        /// </summary>
        private class FirstFrame : UnityEngine.MonoBehaviour
        {
            private int frames;

            private void Update()
            {
                // The first Update only counts; the note comes on the second.
                if (++frames < 2 || sawFirstFrame) return;        // wait for the second frame
                sawFirstFrame = true;                        // noted once
                Note("first frame drawn ("
                    + UnityEngine.Screen.width + "x" + UnityEngine.Screen.height + ", "
                    + UnityEngine.Screen.fullScreenMode + ")");
                // Subscribed only once, as the object is destroyed right after.
                UnityEngine.Application.quitting += () => Note("quitting");
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
