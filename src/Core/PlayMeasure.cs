using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Husk.Core
{
    /// Measures how smoothly the game runs during play.
    ///
    /// Frame times are counted per area (house or farm, kept apart again when playing co-op): the average
    /// frame rate, the low 1% and low 0.1%, and the worst frame. Single slow frames are logged as spikes
    /// together with what was happening at the time. When online, the round-trip time is counted too, so a
    /// drop can be told apart from a slow connection.
    /// When a play ends the report is kept on disk and sent, if the player agreed to share performance data.
    /// It holds the machine's hardware and settings, not the player's name.
    public class PlayMeasure : MonoBehaviour
    {
        /// <summary>
        /// Played time is summed over all areas, so 40 s in the house and 30 s on the farm make 70
        /// s and are reported.
        /// </summary>
        public const float MinimumSeconds = 60f;          // shorter plays are not reported

        static PlayMeasure instance;
        /// <summary>
        /// With domain reload switched off, statics survive between editor play sessions. Clearing
        /// here keeps a stale instance from blocking Begin.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { instance = null; }

        /// Where the reports wait until they are delivered. Public for the tests.
        public static string OutboxFolder => Path.Combine(Application.persistentDataPath, "unsent-perf");

        // Only the newest reports are kept.
        const int OutboxLimit = 10;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            // At most one measurer per run. The editor, a dedicated server and non-normal launches
            // get none, so Answered and Finish never send from them.
            if (Application.isEditor || !StartupTrace.NormalLaunch || Husk.Net.CoopLaunch.IsDedicatedServer || instance != null) return;
            var go = new GameObject("Play Measure");
            // It must outlive scene changes, because a scene change is what ends a play and
            // triggers Finish.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<PlayMeasure>();
        }

        // The first seconds after a scene arrives are spent loading it, and loading is not this machine
        // playing. Those frames are not counted.
        const float SettleSeconds = 3f;

        float settleUntil;
        float nextRttAt;
        float sceneLoadedAt;
        float lastRtt;
        string lastArea;
        int lastGc;

        void Start()
        {
            // Paired with the removal in OnDestroy, so a destroyed measurer is never called back.
            SceneManager.activeSceneChanged += OnSceneChanged;
            // The whole world comes up around the first seconds, so judging those would judge the loading.
            settleUntil = Time.unscaledTime + SettleSeconds;
            sceneLoadedAt = Time.unscaledTime;
            // Reports still here from last time could not be delivered then. Send them now.
            if (StartChoices.MaySendPerformance) StartCoroutine(SendOutbox());
        }

        /// The player answered the question about sharing. A yes sends the waiting reports; a no deletes them.
        public static void Answered(bool share)
        {
            if (share)
            {
                // Without a live measurer nothing is sent now; the files wait for the next Start.
                if (instance != null && instance.isActiveAndEnabled) instance.StartCoroutine(SendOutbox());
                return;
            }
            // A no removes every waiting report; errors are ignored, and the files left behind are
            // not sent while consent is off.
            try { if (Directory.Exists(OutboxFolder)) Directory.Delete(OutboxFolder, true); }
            catch (Exception) { }
        }

        void OnDestroy() => SceneManager.activeSceneChanged -= OnSceneChanged;

        void Update()
        {
            // Read before any early return, so lastGc follows every frame. Otherwise the first
            // playing frame after a menu would blame a collection that happened long before.
            int collects = System.GC.CollectionCount(0);
            bool garbageWasCollected = collects != lastGc;
            lastGc = collects;

            var gm = GameManager.Instance;
            if (gm == null || gm.State != GameState.Playing) return;

            // While the pipeline is still warming up, and for a few seconds after, frames say nothing
            // about this computer.
            if (PipelineWarmup.Running) { settleUntil = Time.unscaledTime + SettleSeconds; return; }  // still building the scene
            // settleUntil is pushed forward by Start, by warmup and by every scene change.
            if (Time.unscaledTime < settleUntil) return;

            float dt = Time.unscaledDeltaTime;
            // Frames over 5 s are dropped entirely. Frames between 1 s and 5 s still reach the
            // spike log but not the averages.
            if (dt <= 0f || dt > 5f) return;             // paused, or the window was dragged

            // Each frame counts toward one area: the farm, or the house (also while there is no local player).
            string where = "Farm";
            var player = Husk.Player.LocalPlayer.Controller;
            if (player == null || Husk.World.HouseZone.IsNear(player.transform.position)) where = "House";
            // Co-op frames get their own rows, e.g. "Farm (co-op)", so solo and online numbers
            // never mix.
            if (GameManager.Online) where += " (co-op)";

            // Marked in the spike log as well, so a spike shows where the play moved - only when the
            // area changes, not every frame.
            if (lastArea != null && where != lastArea) FrameSpikeLog.Mark("area: " + where);
            lastArea = where;

            FrameStats stats;
            // Areas are created on first use, so only areas actually visited appear in the report.
            if (!areas.TryGetValue(where, out stats)) areas[where] = stats = new FrameStats();
            if (dt <= 1f) stats.Add(dt);                         // a whole-second stall would drag the average

            // 50 ms per frame is 20 fps; only frames slower than that are offered to the spike
            // log.
            if (dt * 1000f > LongFrameLog.ThresholdMs)
                spikes.Consider(dt, where, Time.unscaledTime - sceneLoadedAt, garbageWasCollected, lastRtt, FrameSpikeLog.RecentMarks());

            // Round-trip is only asked for once a second. It does not change inside one, and asking it
            // every frame would be the kind of cost this is here to find.
            if (Time.unscaledTime >= nextRttAt)
            {
                nextRttAt = Time.unscaledTime + 1f;
                if (GameManager.Online)
                {
                    // The player count is sampled once a second and only the highest seen is kept.
                    mostPlayers = Mathf.Max(mostPlayers, FindObjectsByType<Husk.Net.NetPlayer>(FindObjectsSortMode.None).Length);
                    lastRtt = RoundTripMs();
                    // The trip time goes to whichever area this frame counted toward.
                    stats.AddRtt(lastRtt);
                }
            }
        }

        /// The network library's own measurement of how long a trip to the server takes. Zero when this is
        /// not a connected client.
        static float RoundTripMs()
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // A host is both client and server and has no trip to make, so it reports 0.
            if (nm == null || !nm.IsClient || nm.IsServer || !nm.IsConnectedClient || nm.NetworkConfig.NetworkTransport == null) return 0f;
            // Any transport error gives 0 rather than stopping the frame count.
            try { return nm.NetworkConfig.NetworkTransport.GetCurrentRtt(Unity.Netcode.NetworkManager.ServerClientId); }
            catch (Exception) { return 0f; }
        }

        void OnSceneChanged(Scene from, Scene to)
        {
            FrameSpikeLog.Mark("scene change: " + to.name);
            // Spikes record their time since this moment, so slow frames just after loading can be
            // recognised.
            sceneLoadedAt = Time.unscaledTime;
            lastArea = null;
            SceneChanged(to);
        }

        // Arriving in the mansion starts the counting again after a pause; any other scene ends the play.
        void SceneChanged(Scene to)
        {
            settleUntil = Time.unscaledTime + SettleSeconds;
            // Arriving in "Mansion" keeps the counts going (only the settle pause restarts); every
            // other scene ends the play.
            if (to.name == GameManager.MansionScene) return;
            Finish(true);
        }

        /// <summary>
        /// On quit the report is only saved; the next run's Start sends it.
        /// </summary>
        void OnApplicationQuit() => Finish(false);

        readonly Dictionary<string, FrameStats> areas = new Dictionary<string, FrameStats>();
        readonly LongFrameLog spikes = new LongFrameLog();
        /// <summary>
        /// Offline play is one player; reset to 1 after every finished play.
        /// </summary>
        int mostPlayers = 1;

        /// The server's address, changed for a test.
        public static string ServerUrl = "https://husk.example/api/report/perf";

        void Finish(bool send)
        {
            // A play too short to say anything is not kept.
            double played = 0;
            foreach (var s in areas.Values) played += s.Seconds;
            // Consent is checked again here, so nothing reaches disk after a no.
            if (played >= MinimumSeconds && StartChoices.MaySendPerformance)
            {
                SaveForLater(JsonUtility.ToJson(Make(areas, mostPlayers, spikes)));
                if (send && isActiveAndEnabled) StartCoroutine(SendOutbox());
            }
            // Counts are cleared even when nothing was saved, so a short play is dropped, not
            // added to the next one.
            areas.Clear(); spikes.Clear(); mostPlayers = 1;
        }

        /// Built from whatever was counted, so a test can check the numbers without waiting an hour or
        /// leaving real ones behind.
        public static PerfReport Make(Dictionary<string, FrameStats> areas, int players, LongFrameLog spikes = null)
        {
            var rows = new List<PerfArea>();
            foreach (var kv in areas)
            {
                var stats = kv.Value;
                // Areas without counted frames are left out of the report.
                if (stats.Frames == 0) continue;
                rows.Add(new PerfArea {
                    name = kv.Key,
                    seconds = (float)stats.Seconds,
                    frames = stats.Frames,
                    avgFps = stats.AverageFps,
                    low1Fps = stats.LowFps(0.01f),
                    low01Fps = stats.LowFps(0.001f),
                    worstMs = stats.WorstMs,
                    rttAvgMs = stats.RttAverageMs,
                    rttWorstMs = stats.RttWorstMs,
                    });
            }
            // AntiAliasing is clamped into this table, so an out-of-range value of 5 reads as
            // "SMAA".
            string[] modes = { "no AA", "FXAA", "SMAA" };
            return new PerfReport
            {
                version = PatchNotes.Current,
                clientId = ProblemReports.ClientId(),
                os = SystemInfo.operatingSystem,
                gpu = SystemInfo.graphicsDeviceName,
                cpu = SystemInfo.processorType,
                memoryMB = SystemInfo.systemMemorySize,
                gpuMemoryMB = SystemInfo.graphicsMemorySize,
                cpuCores = SystemInfo.processorCount,
                width = Screen.width, height = Screen.height,
                refreshHz = (float)Screen.currentResolution.refreshRateRatio.value,
                frameCap = GameSettings.FrameCap,
                vsync = GameSettings.VSync ? 1 : 0,
                mode = Screen.fullScreenMode.ToString(),
                quality = GraphicsPresets.Names[(int)GameSettings.Preset] + " preset, " + Mathf.RoundToInt(GameSettings.Graphics.renderScale * 100f) + "% render scale, " + modes[Mathf.Clamp(GameSettings.AntiAliasing, 0, 2)] + (GameSettings.SoftShadows ? ", soft shadows" : ", hard shadows"),
                online = GameManager.Online ? 1 : 0,
                players = players,
                areas = rows.ToArray(),
                spikes = spikes != null ? spikes.ToArray() : new PerfSpike[0],
            };
        }

        /// Written to disk first, so a report that cannot be delivered now is sent another time.
        /// Only the newest few are kept.
        static void SaveForLater(string json)
        {
            // Disk errors never reach the game; a report that cannot be written is lost.
            try
            {
                Directory.CreateDirectory(OutboxFolder);
                // Fixed-width UTC digits down to milliseconds, so ordinal name order is time
                // order.
                File.WriteAllText(Path.Combine(OutboxFolder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".json"), json);
                var files = Directory.GetFiles(OutboxFolder, "*.json");
                System.Array.Sort(files, StringComparer.Ordinal);          // oldest first: the timestamp name
                // With 13 files, the 3 oldest are deleted; with 10 or fewer, none are.
                for (int i = 0; i < files.Length - OutboxLimit; i++) File.Delete(files[i]);
            }
            catch (Exception) { }
        }

        static IEnumerator SendOutbox()
        {
            // Checked here as well as by callers, because Start and Answered both start this.
            if (!StartChoices.MaySendPerformance) yield break;              // the player did not agree
            string[] files;
            // The file list is taken once; reports saved while sending wait for the next send.
            try { files = Directory.Exists(OutboxFolder) ? Directory.GetFiles(OutboxFolder, "*.json") : new string[0]; }
            catch (Exception) { yield break; }
            foreach (var file in files)
            {
                string json;
                try { json = File.ReadAllText(file); }
                catch (Exception) { continue; }
                using (var request = new UnityWebRequest(ServerUrl, UnityWebRequest.kHttpVerbPOST))
                {
                    request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json)) { contentType = "application/json" };
                    request.downloadHandler = new DownloadHandlerBuffer();
                    // Seconds; a timeout counts as failure and stops this round.
                    request.timeout = 20;
                    yield return request.SendWebRequest();
                    // 400 is a report the server reads and throws away. Deleting it is right - retrying a
                    // bad report forever is not delivery.
                    if (request.result != UnityWebRequest.Result.Success && request.responseCode != 400) yield break;
                }
                // Reached only after success or a 400; a failed delete means the report is sent
                // again.
                try { File.Delete(file); } catch (Exception) { }
            }
        }
    }
}
