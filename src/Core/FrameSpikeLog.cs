using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Player;
using Husk.World;

namespace Husk.Core
{
    /// <summary>
    /// Writes down, in the console log a player can hand over, any single frame that took
    /// too long: how long it took, whether the player had just stepped outside the house
    /// or back in, how much memory the game is holding, and what was going on just before
    /// it (a scene loading, a piece of timed work).
    /// </summary>
    public sealed class FrameSpikeLog : MonoBehaviour
    {
        public static int SpikeCount { get; private set; }

        const float WindowGap = 2.0f;

        /// <summary>A frame longer than this is written down, in seconds.</summary>
        public static float SpikeSeconds = 0.05f;

        const int MaxMarks = 64;

        // Things that are not frames, but that make one: each is shown, with its age,
        // under a long frame that comes soon after. Kept as text.
        static readonly List<(float seconds, int frame, string text)> marks = new();

        public static void Mark(string text)
        {
            // Drops the oldest mark once 64 are held, so the list never grows past MaxMarks.
            if (marks.Count >= MaxMarks) marks.RemoveAt(0);
            marks.Add((Time.realtimeSinceStartup, Time.frameCount, text));
        }

        static FrameSpikeLog instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            instance = null;
            SpikeCount = 0;
            marks.Clear();
            Measured = null;
        }

        /// <summary>Lets the developer set the threshold per run, without recompiling:
        /// <c>-spikeMs 20</c> writes down anything over 20 ms.</summary>
        static void ReadSwitch()
        {
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists. If the switch is given
            // twice, the last valid value wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                // Invariant culture means "12.5" is read with a dot whatever the machine's locale.
                // Values of 1 ms or less are ignored.
                if (string.Equals(args[i], "-spikeMs", StringComparison.OrdinalIgnoreCase)
                    && float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ms)
                    && ms > 1f)
                {
                    SpikeSeconds = ms / 1000f;
                }
            }
        }

        /// <summary>Every piece of timed work, with its length in milliseconds. Null by
        /// default.</summary>
        public static Action<string, double> Measured;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            // Only one log object is made. It lives on through scene loads, so counts and marks
            // span the whole run.
            if (instance != null) return;
            ReadSwitch();
            var go = new GameObject("Frame Spike Log");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<FrameSpikeLog>();
        }

        /// <summary>The marks of this frame and the last, joined, up to about 180
        /// characters.</summary>
        public static string RecentMarks()
        {
            string s = "";
            foreach (var m in marks)
            {
                // Keeps only marks from this frame and the one before. The list runs oldest first.
                if (m.frame < Time.frameCount - 1) continue;
                if (s.Length > 0) s += "; ";
                s += m.text;
                // The length is checked after appending, so the result can pass 180 by the length
                // of one mark.
                if (s.Length > 180) break;
            }
            return s;
        }

        /// <summary>A piece of work that had better not take long: when it takes over
        /// 3 ms it is left as a mark, whether or not the frame it fell in was a spike.</summary>
        public readonly struct Timer : IDisposable
        {
            readonly string what;
            readonly long start;
            public Timer(string what) { this.what = what; start = Stopwatch.GetTimestamp(); }
            public void Dispose()
            {
                // Stopwatch ticks to milliseconds: 30,000 ticks at 10,000,000 per second is 3.0
                // ms.
                double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                if (ms > 3.0) Mark($"{what} took {ms:0.0} ms");
                // Listeners get every timing, including those too short to become a mark.
                Measured?.Invoke(what, ms);
            }
        }

        /// <summary>
        /// Meant for a using block, so the time is taken when the block ends.
        /// </summary>
        public static Timer Timed(string what) => new(what);

        int gc0, gc1, gc2;
        long heapBytes;
        // Checked every frame.
        bool wasOutside;
        bool haveArea;
        /// <summary>
        /// Starting far in the past keeps the "stepped out/in" notes off spike lines until a real
        /// step has happened.
        /// </summary>
        float steppedOutAt = -1000f;
        float steppedInAt = -1000f;

        void Awake()
        {
            startedAt = Time.realtimeSinceStartup;
            gc0 = GC.CollectionCount(0);
            gc1 = GC.CollectionCount(1);
            gc2 = GC.CollectionCount(2);
            heapBytes = GC.GetTotalMemory(false);
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        float startedAt;

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => Mark($"scene loaded: {scene.name}");

        void OnDestroy() => SceneManager.sceneLoaded -= OnSceneLoaded;

        void Update()
        {
            float dt = Time.unscaledDeltaTime;

            var local = LocalPlayer.Controller;
            if (local != null)
            {
                bool outside = !HouseZone.IsNear(local.transform.position);
                // On the first frame with a player, the place is only recorded, so the starting
                // position never counts as a step.
                if (haveArea && outside != wasOutside)
                {
                    if (outside) steppedOutAt = Time.realtimeSinceStartup;
                    else steppedInAt = Time.realtimeSinceStartup;
                }
                wasOutside = outside;
                haveArea = true;
            }

            // Quiet frames still refresh the GC baselines, so a spike line counts collections
            // since the frame before it.
            if (dt <= SpikeSeconds) { Remember(spike: false); return; }

            SpikeCount++;
            float now = Time.realtimeSinceStartup;

            var sb = new StringBuilder(256);
            sb.Append("[HUSK spike] ").Append((dt * 1000f).ToString("0")).Append(" ms")
              .Append(dt > WindowGap ? " (a stall, or the window was in the background)" : "")
              .Append(", frame ").Append(Time.frameCount)
              .Append(", ").Append((now - startedAt).ToString("0.0")).Append(" s into the run");

            if (local != null)
            {
                var p = local.transform.position;
                sb.Append(", player ").Append(wasOutside ? "outside" : "in the house")
                  .Append(" at (").Append(p.x.ToString("0")).Append(", ").Append(p.z.ToString("0")).Append(')');
                if (now - steppedOutAt < 20f) sb.Append(", stepped out ").Append((now - steppedOutAt).ToString("0.0")).Append(" s ago");
                if (now - steppedInAt < 20f) sb.Append(", stepped in ").Append((now - steppedInAt).ToString("0.0")).Append(" s ago");
            }

            int gc0Now = GC.CollectionCount(0), gc1Now = GC.CollectionCount(1), gc2Now = GC.CollectionCount(2);
            // Collections of generations 0, 1 and 2 since the last remembered frame.
            sb.Append(", GC +").Append(gc0Now - gc0).Append('/').Append(gc1Now - gc1).Append('/').Append(gc2Now - gc2);

            long heap = GC.GetTotalMemory(false);
            // Whole megabytes, rounded down: 157,286,400 bytes shows as 150 MB. The change is
            // measured against the last heap sample, which can be up to 30 frames old.
            sb.Append(", heap ").Append((heap / 1048576L).ToString())
              .Append(" MB (").Append(((heap - heapBytes) / 1048576L).ToString("+0;-0;0")).Append(')');

            // What was just happening, in order: if this frame is the first to be
            // abnormal, one of these may be the reason.
            bool any = false;
            foreach (var m in marks)
            {
                // Only marks from the last 1.5 seconds are shown, in the order they were made.
                if (now - m.seconds > 1.5f) continue;
                sb.Append(any ? "; " : ", marks: ").Append(m.text)
                  .Append(" (").Append(((now - m.seconds) * 1000f).ToString("0")).Append(" ms ago)");
                any = true;
            }

            UnityEngine.Debug.Log(sb.ToString());
            Remember(spike: true);
        }

        /// <summary>The GC counts are taken every frame; the heap size only after a spike
        /// or every 30th frame.</summary>
        void Remember(bool spike)
        {
            gc0 = GC.CollectionCount(0);
            gc1 = GC.CollectionCount(1);
            gc2 = GC.CollectionCount(2);
            // GetTotalMemory(false) reads the size without forcing a collection.
            if (spike || Time.frameCount % 30 == 0) heapBytes = GC.GetTotalMemory(false);
        }

        void OnApplicationQuit()
        {
            if (SpikeCount > 0)
                UnityEngine.Debug.Log($"[HUSK spike] {SpikeCount} long frame(s) this run");
        }
    }
}
