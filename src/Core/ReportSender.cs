using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Husk.Core
{
    /// <summary>
    /// Sends problem reports to the report server as JSON. A report that
    /// could not be delivered is saved in an outbox folder and sent again on
    /// a later normal launch; the outbox keeps at most OutboxLimit reports.
    /// </summary>
    public class ReportSender : MonoBehaviour
    {
        public static string ServerUrl = "https://reports.example/api/report";

        /// <summary>
        /// A test's outbox folder, used instead of the real one when set.
        /// </summary>
        public static string OutboxFolderForTests;
        public const int OutboxLimit = 20;

        public static string OutboxFolder
        {
            get
            {
                // A test's folder, when set, replaces the one under persistentDataPath.
                return OutboxFolderForTests ?? Path.Combine(Application.persistentDataPath, "unsent-reports");
            }
        }

        private static ReportSender instance;

        /// <summary>
        /// Made on first use and kept across scenes. Its Start also sends the outbox outside the
        /// editor, whatever created it.
        /// </summary>
        public static ReportSender Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("Report Sender");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<ReportSender>();
                }
                return instance;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            instance = null;
        }

        /// <summary>
        /// On a normal launch outside the editor, creates the sender when the
        /// outbox holds reports, so they are sent again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void SendWhatWaits()
        {
            // Special launches and the editor leave the outbox alone.
            if (Application.isEditor || !StartupTrace.NormalLaunch) return;
            try
            {
                // Any error while looking counts as nothing waiting.
                if (!Directory.Exists(OutboxFolder) || Directory.GetFiles(OutboxFolder, "*.json").Length == 0) return;
            }
            catch (Exception) { return; }
            // Made only for its Start, which sends what waits.
            _ = Instance;
        }

        private void Start()
        {
            if (!Application.isEditor) StartCoroutine(SendOutbox());
        }

        public void Send(ProblemReport report, Action<bool> done)
        {
            StartCoroutine(SendRoutine(JsonUtility.ToJson(report), sent =>
            {
                // An undelivered report is saved for a later launch, and done still gets false.
                if (!sent) SaveForLater(JsonUtility.ToJson(report));
                done?.Invoke(sent);
            }));
        }

        private static IEnumerator SendRoutine(string json, Action<bool> done)
        {
            using (var request = new UnityWebRequest(ServerUrl, UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json))
                {
                    contentType = "application/json",
                };
                request.downloadHandler = new DownloadHandlerBuffer();
                // In seconds. A request that takes longer is not delivered, so it is saved.
                request.timeout = 20;
                yield return request.SendWebRequest();
                /* A report counts as delivered when the server took it, or when it
                   refused the report itself (400 for a bad field, 413 for one too big):
                   sending such a report again would never succeed. */
                bool delivered = request.result == UnityWebRequest.Result.Success
                    || request.responseCode == 400 || request.responseCode == 413;
                done(delivered);
            }
        }

        public static void SaveForLater(string json)
        {
            try
            {
                Directory.CreateDirectory(OutboxFolder);
                // The name is the UTC time to the millisecond, so the ordinal order of names is
                // the order of saving.
                File.WriteAllText(Path.Combine(OutboxFolder,
                    DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".json"), json);
                string[] files = Directory.GetFiles(OutboxFolder, "*.json");
                Array.Sort(files, StringComparer.Ordinal);
                // Oldest first: with 22 files and a limit of 20, the two earliest are deleted.
                for (int i = 0; i < files.Length - OutboxLimit; i++) File.Delete(files[i]);
            }
            catch (Exception) { }
        }

        private IEnumerator SendOutbox()
        {
            if (!Directory.Exists(OutboxFolder)) yield break;
            foreach (string file in Directory.GetFiles(OutboxFolder, "*.json"))
            {
                string json;
                try
                {
                    json = File.ReadAllText(file);
                }
                catch (Exception)
                {
                    // An unreadable file is skipped and left in place.
                    continue;
                }
                bool sent = false;
                yield return SendRoutine(json, ok => sent = ok);
                if (!sent) yield break;                          // server not reachable - wait till next time
                try
                {
                    // Deleted only after delivery. If the delete fails, the report is sent again
                    // on a later launch.
                    File.Delete(file);
                }
                catch (Exception) { }
            }
        }
    }
}
