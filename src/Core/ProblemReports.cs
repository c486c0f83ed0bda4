using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Husk.Core
{
    /// <summary>
    /// Builds problem reports and the pieces they carry: the game version, the
    /// machine's details, the tail of the game's log and the trails of recent
    /// starts. Every text that may hold a path is scrubbed of the user's name,
    /// user folder and computer name before it goes into a report.
    /// </summary>
    public static class ProblemReports
    {
        /// <summary>
        /// In bytes of the log file, not characters: 300 kB is 307,200 bytes.
        /// </summary>
        public const int LogLimit = 300 * 1024;
        /// <summary>
        /// In characters. StartupTrails also cuts each trail to this length.
        /// </summary>
        public const int MessageLimit = 2000;
        public const int NameLimit = 60;

        /// <summary>
        /// Builds a report ready to send: the version comes from
        /// PatchNotes.Current, the message and name are trimmed to their limits,
        /// and the machine's details and this install's client id are added.
        /// </summary>
        public static ProblemReport Make(string kind, string message, string name, string scene)
        {
            return new ProblemReport
            {
                kind = kind,
                version = PatchNotes.Current,
                message = Limit(message, MessageLimit),
                name = Limit(name, NameLimit),
                os = SystemInfo.operatingSystem,
                gpu = SystemInfo.graphicsDeviceName,
                cpu = SystemInfo.processorType,
                memoryMB = SystemInfo.systemMemorySize,
                scene = scene,
                clientId = ClientId(),
            };
        }

        /// <summary>
        /// Takes the traces of who is playing out of a text: the user folder,
        /// the user name and the computer name are replaced wherever they
        /// occur, ignoring case. A name shorter than three characters is left
        /// as it is, since it would hit words it was never about.
        /// </summary>
        public static string Scrub(string text, string userName, string userFolder, string computerName)
        {
            // null and "" come back unchanged.
            if (string.IsNullOrEmpty(text)) return text;

            // The user folder goes first, in both slash styles, so whole paths
            // become <user folder>; then the bare names are replaced wherever
            // else they show up.
            if (!string.IsNullOrEmpty(userFolder))
            {
                // The folder path holds the user name, so replacing the name first would leave the
                // folder unmatched.
                text = ReplaceIgnoringCase(text, userFolder, "<user folder>");
                text = ReplaceIgnoringCase(text, userFolder.Replace('\\', '/'), "<user folder>");
            }
            if (!string.IsNullOrEmpty(userName) && userName.Length >= 3)
                text = ReplaceIgnoringCase(text, userName, "<user>");
            if (!string.IsNullOrEmpty(computerName) && computerName.Length >= 3)
                text = ReplaceIgnoringCase(text, computerName, "<computer>");
            return text;
        }

        /// <summary>
        /// The scrub, fed the names this machine goes by.
        /// </summary>
        public static string Scrub(string text)
        {
            string folder = "";
            // GetFolderPath can throw here. Then folder stays "" and only the two names are
            // scrubbed.
            try { folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
            catch (Exception) { }
            return Scrub(text, Environment.UserName, folder, Environment.MachineName);
        }

        /// <summary>
        /// The last 300 kB of a log file, scrubbed. "" if the file is not
        /// there. The file is opened with full sharing so a log the game still
        /// writes to stays readable.
        /// </summary>
        public static string ReadLogTail(string path)
        {
            try
            {
                // A missing or unnamed file gives "", so the report simply goes without a log.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    // Example: a 500,000-byte log skips its first 192,800 bytes. A log under the
                    // limit is read whole from 0.
                    long keep = Math.Max(0, stream.Length - LogLimit);
                    stream.Seek(keep, SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return Scrub(reader.ReadToEnd());
                }
            }
            catch (Exception e)
            {
                // The failure text takes the log's place in the report, so sending still goes on.
                return "(could not read the log: " + e.Message + ")";
            }
        }

        /// <summary>
        /// The start-up trails this machine kept, newest first, each cut to
        /// MessageLimit characters, at most <paramref name="newest"/> of them.
        /// "" when there are none; scrubbed like the rest.
        /// </summary>
        public static string StartupTrails(int newest = 6)
        {
            try
            {
                string folder = StartupTrace.Folder;
                if (!Directory.Exists(folder)) return "";
                FileInfo[] files = new DirectoryInfo(folder).GetFiles("*.txt");
                // Newest write time first, so the loop takes the latest `newest` files.
                Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                var sb = new StringBuilder("----- the last starts of the game (newest first) -----\n");
                // A newest of 0 or less gives just the header line.
                for (int i = 0; i < files.Length && i < newest; i++)
                {
                    string trail = File.ReadAllText(files[i].FullName);
                    if (trail.Length > MessageLimit) trail = trail.Substring(0, MessageLimit) + "...";
                    sb.Append("[start ").Append(Path.GetFileNameWithoutExtension(files[i].Name))
                      .Append(", ").Append(files[i].LastWriteTime.ToString("yyyy-MM-dd HH:mm"))
                      .Append("]\n").Append(trail).Append('\n');
                }
                // Scrubbed once as a whole, after the file names and times are added.
                return Scrub(sb.ToString());
            }
            catch (Exception e)
            {
                return "(could not read the start-up trails: " + e.Message + ")\n";
            }
        }

        /// <summary>
        /// This run's log, and the previous run's log kept beside it. "" when
        /// the engine does not say where the log is.
        /// </summary>
        public static string ThisRunsLog { get { return Application.consoleLogPath; } }
        public static string LastRunsLog
        {
            get
            {
                string now = Application.consoleLogPath;
                // Player-prev.log is looked for next to this run's log. Whether it exists is not
                // checked here.
                return string.IsNullOrEmpty(now) ? "" : Path.Combine(Path.GetDirectoryName(now), "Player-prev.log");
            }
        }

        /// <summary>
        /// A stable anonymous id for this install, made once and kept in the
        /// player prefs, sent with each report.
        /// </summary>
        public static string ClientId()
        {
            // The same key is read and written. Changing it gives every install a new id.
            string id = PlayerPrefs.GetString("husk.report.clientId", "");
            if (string.IsNullOrEmpty(id))
            {
                // "N" gives 32 hex digits with no dashes.
                id = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString("husk.report.clientId", id);
                PlayerPrefs.Save();
            }
            return id;
        }

        /// <summary>
        /// null becomes "". The text is trimmed before it is cut, so surrounding spaces do not use
        /// up the limit.
        /// </summary>
        private static string Limit(string text, int limit)
        {
            if (text == null) return "";
            text = text.Trim();
            return text.Length <= limit ? text : text.Substring(0, limit);
        }

        /// <summary>
        /// find must not be empty: an empty find matches at the same place each time and the loop
        /// never ends. Callers only pass non-empty text.
        /// </summary>
        private static string ReplaceIgnoringCase(string text, string find, string with)
        {
            var sb = new StringBuilder(text.Length);
            int at = 0;
            for (;;)
            {
                int i = text.IndexOf(find, at, StringComparison.OrdinalIgnoreCase);
                if (i < 0) break;
                sb.Append(text, at, i - at).Append(with);
                // The search resumes after the match, so inserted text is never searched again.
                at = i + find.Length;
            }
            return sb.Append(text, at, text.Length - at).ToString();
        }
    }
}
