using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Husk.Core
{
    /// <summary>
    /// Downloads a new version from the game's own server and puts it in.
    /// <para>
    /// A game cannot replace its own files while it is open, so it does this instead:
    /// it downloads and unpacks the new version first, and only once it has something
    /// complete to put there does it start a small batch script and close. The script
    /// waits for the game to have gone, moves the new version over the old one, and
    /// starts the game again. A download that went wrong or was damaged leaves the game
    /// exactly as it was.
    /// </para>
    /// </summary>
    public class GameUpdater : MonoBehaviour
    {
        /// <summary>The game's own server.</summary>
        public const string DefaultServerUrl = "https://husk.example/";

        /// <summary>The address to download from: the default, unless overridden for tests.</summary>
        public string ServerUrl = DefaultServerUrl;

        /// <summary>
        /// Lets a test put the downloaded file somewhere else.
        /// </summary>
        public static string WorkFolderForTests;

        /// <summary>Where the last update's failure note is written, so the title screen can show it once.</summary>
        public const string FailureNoteName = "husk-update-failed.txt";

        /// <summary>How long a download may receive nothing before it is given up.</summary>
        public const float StallSeconds = 30f;

        /// <summary>How many tries the installer script waits for the game to close.</summary>
        public const int SecondsToWaitForTheGame = 30;

        /// <summary>
        /// Set only by CancelDownload and read only by the download routine. It is cleared when a
        /// download starts and when a cancel is acted on, so an old request cannot cancel the next
        /// download.
        /// </summary>
        private bool cancelRequested;

        /// <summary>Where the last update's failure note is written, so the title screen can show it once.</summary>
        public static string FailureNotePath => Path.Combine(WorkFolder, FailureNoteName);

        /// <summary>
        /// Reads a failure the updater left behind, so the game can say so instead of not working. Deletes it, so it is said once.
        /// </summary>
        private void Awake()
        {
            // Runs at every start, so a note the installer script wrote after the last run becomes
            // a Failed state before the title screen first reads Message.
            ReadFailureNote();
        }

        /// <summary>Reads a failure the updater left behind, so the game can say so instead of not working. Deletes it, so it is said once.</summary>
        public bool ReadFailureNote()
        {
            try
            {
                // If reading or deleting fails, this returns false and leaves the note in place,
                // so it is tried again at the next start.
                if (!File.Exists(FailureNotePath))
                {
                    return false;
                }
                string note = File.ReadAllText(FailureNotePath).Trim();
                // Deleted before it is shown, so the same note is not reported at every later
                // start.
                File.Delete(FailureNotePath);
                Fail(Texts.Wire("The last update could not be installed. {0}", note));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Download acts only in Available and InstallAndRestart only in ReadyToRestart. Failed is
        /// left only by a new Check.
        /// </summary>
        public UpdateState State { get; private set; }
        public string Message { get; private set; } = "";
        /// <summary>The version on offer, when the server has one newer than this build.</summary>
        public UpdateManifest Offer { get; private set; }
        /// <summary>0..1 while downloading.</summary>
        public float Progress { get; private set; }

        /// <summary>The folder the game is running from.</summary>
        public static string InstallFolder => Directory.GetParent(Application.dataPath).FullName;

        /// <summary>
        /// Where a download goes while it is being made ready. An installed game cannot be trusted to have a folder of its own it may write to.
        /// </summary>
        private static string WorkFolder =>
            !string.IsNullOrEmpty(WorkFolderForTests) ? WorkFolderForTests : Application.temporaryCachePath;

        /// <summary>Where the new version lands, ready to swap in: a copy of the game with the new version's files in it.</summary>
        public string StagingFolder => Path.Combine(WorkFolder, "husk-update");
        /// <summary>
        /// Deleted after unpacking, after a failed check and on cancel.
        /// </summary>
        private string DownloadPath => Path.Combine(WorkFolder, "husk-update.zip");

        /// <summary>Starts the download. Only does anything once the server has confirmed there is a newer version than this one.</summary>
        public void Download()
        {
            // Offer alone is not enough, because CheckRoutine also sets it when the server's
            // version is not newer.
            if (State != UpdateState.Available || Offer == null)
            {
                return;
            }
            StartCoroutine(DownloadRoutine());
        }

        /// <summary>Looks on the server for a newer version than this build. Says "we are up to date" when there is none.</summary>
        public void Check()
        {
            // Keeps two routines from writing State and Message at once. A check from Failed,
            // UpToDate or Available starts over.
            if (State == UpdateState.Checking || State == UpdateState.Downloading)
            {
                return;
            }
            StartCoroutine(CheckRoutine());
        }

        private IEnumerator CheckRoutine()
        {
            State = UpdateState.Checking;
            Message = Texts.Wire("Checking for updates...");
            using UnityWebRequest request = UnityWebRequest.Get(ServerUrl + "version.json");
            // In seconds, so a hung server ends as "Could not reach" rather than leaving the state
            // at Checking.
            request.timeout = 10;
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Fail(Texts.Wire("Could not reach the update server."));
                yield break;
            }
            UpdateManifest offered = ParseManifest(request.downloadHandler.text);
            if (offered == null)
            {
                Fail(Texts.Wire("The update server sent something unreadable."));
                yield break;
            }
            // Kept even when it is not newer.
            Offer = offered;
            // Only a version that Compare ranks above this build is offered; an equal or older one
            // reports up to date.
            if (PatchNotes.Compare(offered.version, PatchNotes.Current) > 0)
            {
                State = UpdateState.Available;
                Message = Texts.Wire("Version {0} is available. You have {1}.", offered.version, PatchNotes.Current);
            }
            else
            {
                State = UpdateState.UpToDate;
                Message = Texts.Wire("You have the newest version ({0}).", PatchNotes.Current);
            }
        }

        /// <summary>Reads the server's version file, and refuses anything that is not in exactly the shape it means to be: an update wants every field.</summary>
        public static UpdateManifest ParseManifest(string json)
        {
            UpdateManifest manifest;
            try
            {
                // JsonUtility leaves missing fields at their defaults, so a file lacking a field
                // is caught by the checks below rather than here.
                manifest = JsonUtility.FromJson<UpdateManifest>(json);
            }
            catch (Exception)
            {
                return null;
            }
            // size is not required here. Zero means the length check in DownloadRoutine is
            // skipped.
            if (manifest == null
                || string.IsNullOrWhiteSpace(manifest.version)
                || string.IsNullOrWhiteSpace(manifest.file)
                || string.IsNullOrWhiteSpace(manifest.sha256))
            {
                return null;
            }
            // The download is named by this file, and only ever asked for from the
            // server itself - but a version file that could reach for somewhere else
            // has no reason to be trusted to say where the download comes from.
            if (manifest.file.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || manifest.file.Contains(".."))
            {
                return null;
            }
            // Lets callers walk the notes without a null check.
            if (manifest.notes == null)
            {
                manifest.notes = new string[0];
            }
            return manifest;
        }

        private IEnumerator DownloadRoutine()
        {
            State = UpdateState.Downloading;
            Progress = 0f;
            Message = Texts.Wire("Downloading version {0}...", Offer.version);
            cancelRequested = false;
            UnityWebRequest request = null;
            string hash;
            try
            {
                // Starts from nothing, so a file from an earlier try cannot be taken for this one.
                if (File.Exists(DownloadPath))
                {
                    File.Delete(DownloadPath);
                }
                request = new UnityWebRequest(ServerUrl + Offer.file, UnityWebRequest.kHttpVerbGET);
                // With removeFileOnAbort, an Abort on cancel or stall leaves no partial file
                // behind.
                request.downloadHandler = new DownloadHandlerFile(DownloadPath) { removeFileOnAbort = true };
            }
            catch (Exception e)
            {
                request?.Dispose();
                Fail(Texts.Wire(
                    "Could not start the download ({0}). Close anything that has the game's folder open and try again.",
                    e.Message));
                yield break;
            }
            using (request)
            {
                // Not yielded on: the loop below polls every frame so it can watch for stalls and
                // cancels.
                request.SendWebRequest();
                ulong lastBytes = 0;
                // Uses real time, so the stall timer keeps running while Time.timeScale is paused.
                float lastNewDataAt = Time.realtimeSinceStartup;
                while (!request.isDone)
                {
                    Progress = request.downloadProgress;
                    // The stall clock restarts whenever the byte count changes, so a slow but
                    // steady download is never given up.
                    if (request.downloadedBytes != lastBytes)
                    {
                        lastBytes = request.downloadedBytes;
                        lastNewDataAt = Time.realtimeSinceStartup;
                    }
                    if (cancelRequested)
                    {
                        request.Abort();
                        State = UpdateState.Available;
                        Progress = 0f;
                        Message = Texts.Wire("Download cancelled. Nothing was changed.");
                        yield break;
                    }
                    // With StallSeconds at 30, a download that last received bytes 30.1 seconds
                    // ago is aborted.
                    if (Time.realtimeSinceStartup - lastNewDataAt > StallSeconds)
                    {
                        request.Abort();
                        Fail(Texts.Wire("The download stopped coming in. Check your connection and try again."));
                        yield break;
                    }
                    yield return null;
                }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Fail(Texts.Wire("The download did not finish. Check your connection and try again."));
                    yield break;
                }
            }
            Progress = 1f;
            // Catches a cancel that was asked for in the same frame the download finished.
            if (CancelledNow())
            {
                yield break;
            }

            // A download that ended short can still leave a file behind, so it is
            // checked before anything is done with it.
            try
            {
                // A size of zero in the version file means none was given, and only the hash is
                // checked.
                if (Offer.size > 0 && new FileInfo(DownloadPath).Length != Offer.size)
                {
                    File.Delete(DownloadPath);
                    Fail(Texts.Wire(
                        "The download was damaged or is not the file the server promised. Nothing was installed."));
                    yield break;
                }
            }
            catch (Exception e)
            {
                Fail(Texts.Wire("Could not read the download: {0}", e.Message));
                yield break;
            }

            Message = Texts.Wire("Checking the download...");
            // Waits one frame, so the new message is drawn before hashing holds up a frame.
            yield return null;
            if (CancelledNow())
            {
                yield break;
            }
            try
            {
                hash = Sha256OfFile(DownloadPath);
            }
            catch (Exception e)
            {
                Fail(Texts.Wire("Could not read the download: {0}", e.Message));
                yield break;
            }
            // The server's hash is trimmed and compared without case. "AB12..." with a trailing
            // newline still matches the lowercase hex from Sha256OfFile.
            if (!string.Equals(hash, Offer.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(DownloadPath);
                Fail(Texts.Wire(
                    "The download was damaged or is not the file the server promised. Nothing was installed."));
                yield break;
            }
            Message = Texts.Wire("Unpacking...");
            yield return null;
            if (CancelledNow())
            {
                yield break;
            }
            try
            {
                // Unpacks into staging only. The install folder is untouched until the script
                // runs, so a failure here leaves the game as it was.
                Unpack(DownloadPath, StagingFolder);
                File.Delete(DownloadPath);
            }
            catch (Exception e)
            {
                Fail(Texts.Wire("Could not unpack the update: {0}", e.Message));
                yield break;
            }
            // After copying, the script starts HUSK.exe from the install folder, so a package
            // without it at its root is refused here.
            if (!File.Exists(Path.Combine(StagingFolder, "HUSK.exe")))
            {
                Fail(Texts.Wire("The update did not contain the game. Nothing was installed."));
                yield break;
            }
            if (CancelledNow())
            {
                yield break;
            }
            // The only place this state is set, and the only state InstallAndRestart acts on.
            State = UpdateState.ReadyToRestart;
            Message = Texts.Wire("Version {0} is ready. The game will close, update and start again.", Offer.version);
        }

        private bool CancelledNow()
        {
            // Called between the later steps of a download. True means things are already back to
            // Available and the caller must stop.
            if (!cancelRequested)
            {
                return false;
            }
            // Cleared so the cancel is acted on once.
            cancelRequested = false;
            try
            {
                if (File.Exists(DownloadPath))
                {
                    File.Delete(DownloadPath);
                }
            }
            catch (Exception)
            {
                // Nothing was changed in the game; a leftover download is not worth failing over.
            }
            State = UpdateState.Available;
            Progress = 0f;
            Message = Texts.Wire("Download cancelled. Nothing was changed.");
            return true;
        }

        /// <summary>Stops the download, and leaves everything as it was. Does nothing unless a download is under way.</summary>
        public void CancelDownload()
        {
            // A request outside a download is dropped rather than kept for the next one.
            if (State != UpdateState.Downloading)
            {
                return;
            }
            cancelRequested = true;
        }

        /// <summary>SHA-256 of a file, hex, as the version file writes it.</summary>
        public static string Sha256OfFile(string path)
        {
            using SHA256 sha = SHA256.Create();
            using FileStream stream = File.OpenRead(path);
            // The 32 hash bytes become 64 lowercase hex digits; a byte of 10 becomes "0a".
            StringBuilder hex = new StringBuilder(64);
            foreach (byte b in sha.ComputeHash(stream))
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// Unpacks an update into a folder of its own. Refuses a package whose entries would land outside that folder, such as "../HUSK.exe".
        /// </summary>
        public static void Unpack(string zipPath, string folder)
        {
            // Removing what an earlier update left means the script copies exactly this package
            // and nothing stale with it.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
            // Ends in a separator, so a sibling such as "husk-update2" does not pass as being
            // inside "husk-update". The comparison ignores case, as Windows paths do.
            string prefix = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using ZipArchive zip = ZipFile.OpenRead(zipPath);
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // GetFullPath resolves "..", so "../HUSK.exe" lands beside the staging folder and
                // fails the check. An absolute entry makes Combine discard folder, and fails the
                // same way.
                string target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("The update file is not safe to unpack.");
                }
                // Zip folder entries end in a separator and have no data to extract.
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                // A package may list files without their folders, so the parent is created first.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
            }
        }

        /// <summary>
        /// The batch script that finishes an update after the game has gone. It waits for the game to close, copies the new files over the old ones, removes what the new version no longer has, and starts the game again. If the game does not close in time, or a file cannot be replaced, it leaves a note the game shows at its next start.
        /// </summary>
        public static string InstallScript()
        {
            // The script's arguments are: %1 staging folder, %2 install folder, %3 the game's
            // process id, %4 the program to start, %5 how many tries to wait, and %6 and %7 the
            // optional removal lists. %~ strips the quotes ScriptCommandLine puts round each.
            StringBuilder s = new StringBuilder();
            s.AppendLine("@echo off");
            s.AppendLine("rem HUSK updater. Written by the game; safe to delete.");
            s.AppendLine("title Updating HUSK");
            s.AppendLine("echo Updating HUSK. This window closes by itself.");
            // %~dp0 is the script's own folder, the work folder, so this is the same file
            // FailureNotePath reads.
            s.AppendLine("set \"NOTE=%~dp0" + FailureNoteName + "\"");
            s.AppendLine("set /a tries=0");
            s.AppendLine(":wait");
            // find fails with errorlevel 1 once no process with that id is listed, which means the
            // game has closed.
            s.AppendLine("tasklist /FI \"PID eq %~3\" 2>nul | find \"%~3\" >nul");
            s.AppendLine("if errorlevel 1 goto copy");
            s.AppendLine("set /a tries+=1");
            s.AppendLine("if %tries% geq %~5 goto stuck");
            // Two pings about a second apart make each try roughly one second, so %5 works as
            // seconds.
            s.AppendLine("ping -n 2 127.0.0.1 >nul");
            s.AppendLine("goto wait");
            s.AppendLine(":stuck");
            // Nothing has been copied yet, so the old game is still whole.
            s.AppendLine("> \"%NOTE%\" echo The game did not close in time, so nothing was changed. Close HUSK and check for updates again.");
            s.AppendLine("exit /b 1");
            s.AppendLine(":copy");
            // /E includes subfolders, /IS and /IT copy files even when they look unchanged, and
            // /R:3 /W:1 retries a locked file three times, a second apart.
            s.AppendLine("robocopy \"%~1\" \"%~2\" /E /IS /IT /R:3 /W:1 /NFL /NDL /NJH /NJS /NP >nul");
            // Robocopy codes below 8 mean success; 8 and above mean some files failed.
            s.AppendLine("if errorlevel 8 goto failed");
            // Each line is a path relative to the install folder. Missing files are skipped and
            // errors hidden, so an absent or empty list removes nothing.
            s.AppendLine("if not \"%~6\"==\"\" if exist \"%~6\" for /f \"usebackq delims=\" %%f in (\"%~6\") do if exist \"%~2\\%%f\" del /f /q \"%~2\\%%f\" >nul 2>nul");
            // rmdir without /s removes only empty folders, so a folder still holding anything
            // stays.
            s.AppendLine("if not \"%~7\"==\"\" if exist \"%~7\" for /f \"usebackq delims=\" %%d in (\"%~7\") do rmdir \"%~2\\%%d\" >nul 2>nul");
            s.AppendLine("if not \"%~6\"==\"\" del \"%~6\" >nul 2>nul");
            s.AppendLine("if not \"%~7\"==\"\" del \"%~7\" >nul 2>nul");
            s.AppendLine("start \"\" \"%~2\\%~4\"");
            s.AppendLine("rmdir /s /q \"%~1\"");
            // Deletes the running script as its last act. The success path ends here and never
            // reaches :failed.
            s.AppendLine("(goto) 2>nul & del \"%~f0\"");
            s.AppendLine(":failed");
            s.AppendLine("> \"%NOTE%\" echo Some files could not be replaced: another copy of the game, or an antivirus program, may have been using them. If the game misbehaves, download it again from husk.example.");
            // The game is started even after a partial copy, with the note ready for it to show.
            s.AppendLine("start \"\" \"%~2\\%~4\"");
            s.AppendLine("exit /b 1");
            return s.ToString();
        }

        /// <summary>The command line that hands the installer script its folders, the game's process, the program to start again, how long to wait, and the lists of what to remove.</summary>
        public static string ScriptCommandLine(
            string scriptPath, string stagingFolder, string installFolder, int gameProcessId, string program,
            int secondsToWait, string filesToRemove = null, string foldersToRemove = null)
        {
            // When both lists are absent they are left off, so %6 and %7 are empty, which the
            // script checks for. A single null becomes an empty quoted argument.
            string removeArgs = filesToRemove == null && foldersToRemove == null
                ? ""
                : " \"" + filesToRemove + "\" \"" + foldersToRemove + "\"";
            // cmd /c strips the first and last quote of what follows, so the whole command gets
            // one more pair to keep each path's own quotes. Example: /c
            // ""C:\Work\husk-apply-update.bat" "C:\Work\husk-update" "C:\Games\Husk" 4120
            // "HUSK.exe" 30 "C:\Work\husk-remove.txt" "C:\Work\husk-remove-folders.txt"".
            return "/c \"\"" + scriptPath + "\" \"" + ForScript(stagingFolder) + "\" \"" +
                   ForScript(installFolder) + "\" " + gameProcessId + " \"" + program + "\" " + secondsToWait + removeArgs + "\"";
        }

        /// <summary>
        /// Works out which files the new version no longer contains, and writes the
        /// two lists the installer removes them with. Nothing is lost if this cannot
        /// be done - the installer is just shown an empty list, and removes nothing.
        /// </summary>
        public static int WriteCleanupLists(string installFolder, string stagingFolder, string filesList, string foldersList)
        {
            // Returns how many files are listed for removal, or 0 when the lists could not be
            // written.
            List<string> files = new List<string>();
            List<string> folders = new List<string>();
            try
            {
                string recordFile = Path.Combine(installFolder, UpdateCleanup.ListName);
                List<string> recorded =
                    File.Exists(recordFile) ? UpdateCleanup.Parse(File.ReadAllText(recordFile)) : null;
                List<string> incoming = UpdateCleanup.FilesUnder(stagingFolder, stagingFolder);
                string incomingRecord = Path.Combine(stagingFolder, UpdateCleanup.ListName);
                if (File.Exists(incomingRecord))
                {
                    // Names in the new version's own record count as incoming, alongside the files
                    // actually unpacked.
                    incoming.AddRange(UpdateCleanup.Parse(File.ReadAllText(incomingRecord)));
                }
                // Without a list of what this version contains, the list of what is gone cannot be worked out; removing nothing is the only safe answer.
                bool knowsTheNewVersion = incoming.Exists(f =>
                    string.Equals(f, "HUSK.exe", StringComparison.OrdinalIgnoreCase));
                if (knowsTheNewVersion)
                {
                    files = UpdateCleanup.FilesToRemove(UpdateCleanup.Installed(installFolder, recorded), recorded, incoming);
                    folders = UpdateCleanup.FoldersToRemove(files, incoming);
                }
            }
            catch (Exception)
            {
                // A half-worked-out list is never written; an error anywhere means nothing is
                // removed.
                files.Clear();
                folders.Clear();
            }
            foreach (string leftover in new[] { filesList, foldersList })
            {
                try
                {
                    // Old lists are cleared first, so a failed write cannot leave a previous
                    // update's list for the script to act on.
                    if (File.Exists(leftover))
                    {
                        File.Delete(leftover);
                    }
                }
                catch (Exception)
                {
                }
            }
            try
            {
                // ASCII writes no byte-order mark, which for /f would otherwise read as part of
                // the first path.
                File.WriteAllText(filesList, UpdateCleanup.ForScript(files), Encoding.ASCII);
                File.WriteAllText(foldersList, UpdateCleanup.ForScript(folders), Encoding.ASCII);
            }
            catch (Exception)
            {
                // A list that could not be written is at worst absent, and the script skips a
                // missing list.
                return 0;
            }
            return files.Count;
        }

        /// <summary>Whether another HUSK window is open off this folder: replacing the game's own files under one would leave it a new game with old pieces in it.</summary>
        public static bool AnotherCopyRunsFrom(string folder)
        {
            try
            {
                // Trailing separators are dropped on both sides, so "C:\Games\Husk\" matches
                // "C:\Games\Husk".
                string wanted = Path.GetFullPath(folder).TrimEnd('\\', '/');
                using Process self = Process.GetCurrentProcess();
                // Only processes with this executable's name are looked at.
                foreach (Process process in Process.GetProcessesByName(self.ProcessName))
                {
                    using (process)
                    {
                        try
                        {
                            // This process runs from the folder by definition, so it must not
                            // count.
                            if (process.Id == self.Id || process.HasExited)
                            {
                                continue;
                            }
                            // Reading another process's MainModule can throw when access is
                            // denied, and that process is then skipped.
                            if (string.Equals(Path.GetFullPath(Path.GetDirectoryName(process.MainModule.FileName)).TrimEnd('\\', '/'),
                                wanted, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                        catch (Exception)
                        {
                            // Could not be looked at; it is not this copy.
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Could not be looked at; the game carries on.
            }
            return false;
        }

        /// <summary>
        /// A folder as the installer script is handed it: without a trailing slash, which cmd would read as escaping the closing quote.
        /// </summary>
        public static string ForScript(string folder)
        {
            // Example: "C:\Games\Husk\" becomes "C:\Games\Husk", and "C:\" becomes "C:\.".
            string path = Path.GetFullPath(folder).TrimEnd('\\', '/');
            // A drive root is left with only "C:"; ending it with "\." keeps it meaning the root without ending in a slash.
            return path.EndsWith(":") ? path + "\\." : path;
        }

        /// <summary>
        /// Hands the update to the installer and closes the game. Only once the new version is complete and unpacked; before that this does nothing, so a failed download can never remove the game.
        /// </summary>
        public bool InstallAndRestart()
        {
            if (State != UpdateState.ReadyToRestart)
            {
                return false;
            }
            // In the Editor, InstallFolder is the project folder rather than a built game.
            if (Application.isEditor)
            {
                Fail(Texts.Wire("Updates are installed only in the built game, not inside the Unity Editor."));
                return false;
            }
            // State stays ReadyToRestart, so calling this again once the other window has closed
            // carries on.
            if (AnotherCopyRunsFrom(InstallFolder))
            {
                Message = Texts.Wire("Another HUSK window is open from this folder. Close it and the update carries on.");
                return false;
            }
            try
            {
                string script = Path.Combine(WorkFolder, "husk-apply-update.bat");
                File.WriteAllText(script, InstallScript(), Encoding.ASCII);
                // Cleared before the script starts, so a note found at the next start was written
                // by this script.
                if (File.Exists(FailureNotePath))
                {
                    File.Delete(FailureNotePath);
                }
                string filesList = Path.Combine(WorkFolder, "husk-remove.txt");
                string foldersList = Path.Combine(WorkFolder, "husk-remove-folders.txt");
                // Its result is not needed, because the script treats a missing or empty list as
                // nothing to remove.
                WriteCleanupLists(InstallFolder, StagingFolder, filesList, foldersList);
                string arguments = ScriptCommandLine(
                    script, StagingFolder, InstallFolder, Process.GetCurrentProcess().Id, "HUSK.exe",
                    SecondsToWaitForTheGame, filesList, foldersList);
                // The script polls for this process's id and copies only after the process has
                // gone.
                Process.Start(new ProcessStartInfo("cmd.exe", arguments)
                {
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Minimized,
                    WorkingDirectory = WorkFolder
                });
                // The script waits up to SecondsToWaitForTheGame tries for this quit to finish.
                Application.Quit();
                return true;
            }
            catch (Exception e)
            {
                Fail(Texts.Wire("Could not start the update: {0}", e.Message));
                return false;
            }
        }

        private void Fail(string why)
        {
            // Download needs Available, so after a failure the player has to check again first.
            State = UpdateState.Failed;
            Message = why;
        }
    }
}
