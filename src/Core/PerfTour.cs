using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Husk.Lighter;
using Husk.Player;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.Core
{
    /// <summary>
    /// A walk of the places, timed: started on a built game with -perfTour &lt;file&gt; on the
    /// command line. Each stop's frame times go to the file as CSV, with a readable summary
    /// beside it.
    /// </summary>
    /// <remarks>
    /// Each stop is a short settle, then a full turn round that spot while the frames are
    /// timed, with the lighter lit.
    /// </remarks>
    public static class PerfTour
    {
        /// <summary>
        /// Feet position x, y, z, then the facing in degrees round the vertical. The walk goes in
        /// this order, and WarmSpots yields the same order.
        /// </summary>
        private static readonly Stop[] Stops = new Stop[]
        {
            new Stop("house: entry hall", 8.6f, 0.05f, 2.5f, 0f),
            new Stop("house: kitchen", 13f, 0.05f, 9f, 0f),
            new Stop("house: upstairs hall", 8f, 3.25f, 6f, 0f),
            new Stop("house: attic", 8f, 6.45f, 6f, 0f),
            new Stop("house: cellar", 7.5f, -3.15f, 7f, 0f),
            new Stop("farm: porch, looking out", 8f, 0.05f, -1.5f, 180f),
            new Stop("farm: yard, middle", 31f, Yard, 9.5f, 90f),
            new Stop("farm: inside the barn", 45f, Yard, 15f, 90f),
            new Stop("farm: machine shed", -22f, Yard, 27f, 0f),
            new Stop("farm: corn crib alley", 28.5f, Yard, -14f, 0f),
            new Stop("farm: in the corn, west", -22f, Yard, 4f, 270f),
            new Stop("zones: airstrip apron", 66f, -0.25f, 242f, 0f),
            new Stop("zones: forest, deep", -200f, -0.25f, -150f, 0f),
            new Stop("zones: forest track", -150f, -0.25f, 12f, 280f),
            new Stop("zones: creek bridge", 225f, -0.25f, -45f, 90f),
            new Stop("zones: prairie windmill", 30f, -0.25f, -205f, 180f)
        };

        private const float Yard = -0.25f;
        private const float SettleSeconds = 1.5f;
        private const float SampleSeconds = 6f;

        private struct Stop
        {
            public string name;
            public Vector3 feet;
            public float yaw;

            public Stop(string name, float x, float y, float z, float yaw)
            {
                this.name = name;
                feet = new Vector3(x, y, z);
                this.yaw = yaw;
            }
        }

        /// <summary>The tour's stops, as feet and how far round, for anything that wants the same places.</summary>
        public static IEnumerable<(Vector3 feet, float yaw)> WarmSpots()
        {
            foreach (var stop in Stops)
            {
                yield return (stop.feet, stop.yaw);
            }
        }

        /// <summary>
        /// Runs the timed walk in the scene that is loaded, writes the results to file and,
        /// if asked, quits afterwards.
        /// </summary>
        public static IEnumerator Tour(string file, bool quit)
        {
            return Runner.Tour(file, quit);
        }

        private static string Value(string name)
        {
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] exists; a flag given last gets null.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }

            return null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void MaybeStart()
        {
            // Only a built game runs the tour from the command line.
            if (Application.isEditor)
            {
                return;
            }

            string file = Value("-perfTour");
            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            var go = new GameObject("Perf Tour");
            // Kept across scene loads so the runner survives the LoadSceneAsync below.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>().file = file;
        }

        private class Runner : MonoBehaviour
        {
            // Where the results are written, from -perfTour.
            public string file;

            IEnumerator Start()
            {
                // Uncapped, so what is measured is the game's own frame time.
                QualitySettings.vSyncCount = 0;
                // Both are needed: while vSync is on, targetFrameRate is not used.
                Application.targetFrameRate = -1;

                // Scene "Mansion" must be in the build's scene list.
                yield return SceneManager.LoadSceneAsync(GameManager.MansionScene);
                yield return new WaitForSecondsRealtime(3f);

                yield return new WaitForSecondsRealtime(0.5f);
                yield return Tour(file, true);
            }

            public static IEnumerator Tour(string file, bool quit)
            {
                // Set again here because Tour can also be started through PerfTour.Tour, not only
                // from Start.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;

                // The first draws of the scene's shaders are not counted as a stop's worst
                // frame: the warmup is waited out first.
                while (PipelineWarmup.Running)
                {
                    yield return null;
                }

                yield return new WaitForSecondsRealtime(1f);

                // Nothing may kill the player during the tour.
                DebugCheats.Invincible = true;

                // The frame count tells a window where no frame landed apart from a measured one.
                var rows = new List<string> { "place,avg fps,1% low fps,worst frame ms,frames" };
                var summary = new StringBuilder();

                // A log from a device says which build it timed and what its drivers gave.
                summary.AppendLine(
                    "HUSK " + PatchNotes.Current +
                    " perf tour, " + Screen.width + "x" + Screen.height + " " +
                    Screen.fullScreenMode + ", " + SystemInfo.graphicsDeviceName + ", " +
                    SystemInfo.processorType + ", " + SystemInfo.systemMemorySize + " MB RAM");
                summary.AppendLine(
                    "Graphics: " + GraphicsPresets.Names[(int)GameSettings.Preset] +
                    (GameSettings.CommandLinePreset.HasValue ? " (from -preset)" : ""));
                foreach (var bar in GraphicsBudget.Bars(
                             GameSettings.Graphics, PcDescription.ThisPc(), Screen.width, Screen.height))
                {
                    summary.AppendLine("  bar " + bar.label + ": " + bar.words + " (" +
                                       Mathf.RoundToInt(bar.share * 100f) + "% of the line" +
                                       (bar.estimate ? ", an estimate" : "") + ")");
                }

                // currentTextureMemory is the textures resident now, before the walk.
                summary.AppendLine(
                    "  texture memory in use " + (Texture.currentTextureMemory / (1024 * 1024)) + " MB");

                foreach (var stop in Stops)
                {
                    var player = LocalPlayer.Controller;
                    // A missing player gives a row with only two columns for that stop.
                    if (player == null)
                    {
                        rows.Add(Csv(stop.name) + ",no player");
                        continue;
                    }

                    // Every spot is measured in the same conditions: with the lighter lit.
                    var lighter = LocalPlayer.Lighter;
                    if (lighter != null && !lighter.IsLit)
                    {
                        lighter.TryToggle();
                    }

                    // Off while moving, so the controller does not fight the move.
                    var cc = player.GetComponent<CharacterController>();
                    if (cc != null)
                    {
                        cc.enabled = false;
                    }

                    FrameSpikeLog.Mark("tour: moving to " + stop.name);
                    player.transform.SetPositionAndRotation(
                        stop.feet, Quaternion.Euler(0f, stop.yaw, 0f));
                    if (cc != null)
                    {
                        cc.enabled = true;
                    }

                    // Real time, so a changed timeScale does not shorten the settle.
                    yield return new WaitForSecondsRealtime(SettleSeconds);

                    // Turn a full circle while the clock runs, so every direction is measured.
                    var frames = new List<float>();
                    float measured = 0f;
                    while (measured < SampleSeconds)
                    {
                        // Yields before reading, so the first time taken is a frame drawn after
                        // the settle.
                        yield return null;
                        // Unscaled, so a pause or a slowed timeScale does not shrink the times.
                        float dt = Time.unscaledDeltaTime;
                        measured += dt;
                        frames.Add(dt);
                        // The turn follows measured time: 3 s into 6 s, the player faces yaw +
                        // 180.
                        player.transform.rotation =
                            Quaternion.Euler(0f, stop.yaw + 360f * (measured / SampleSeconds), 0f);
                    }

                    // Ascending, so the worst frame is last and the slowest percent is the tail.
                    frames.Sort();

                    float total = 0f;
                    foreach (float t in frames)
                    {
                        total += t;
                    }

                    // For example, 600 frames over 6.0 s is 100 fps. The floor keeps a zero total
                    // from dividing by zero.
                    float avgFps = frames.Count / Mathf.Max(total, 0.0001f);

                    // The slowest percent, at least one frame: 600 frames gives 6, and 150 frames
                    // gives 1.
                    int percentile = Mathf.Max(1, frames.Count / 100);
                    float tail = 0f;
                    for (int i = frames.Count - percentile; i < frames.Count; i++)
                    {
                        tail += frames[i];
                    }

                    // For example, 6 frames totalling 0.12 s is 50 fps.
                    float onePercentFps = percentile / Mathf.Max(tail, 0.0001f);
                    // frames is never empty, since the sampling loop always runs at least once.
                    float worstMs = frames[frames.Count - 1] * 1000f;

                    rows.Add(Csv(stop.name) + "," + F(avgFps) + "," + F(onePercentFps) + "," +
                             F(worstMs) + "," + frames.Count);
                    summary.AppendLine(
                        stop.name.PadRight(28) + "  avg " + F(avgFps).PadLeft(6) + " fps   1% low " +
                        F(onePercentFps).PadLeft(6) + "   worst " + F(worstMs).PadLeft(6) + " ms");
                }

                try
                {
                    File.WriteAllLines(file, rows);
                    File.WriteAllText(Path.ChangeExtension(file, ".txt"), summary.ToString());
                }
                catch (Exception e)
                {
                    // A failed write is only logged; the quit below still happens.
                    Debug.LogError(
                        "[HUSK perf tour] could not write " + file + ": " + e.Message);
                }

                Debug.Log("[HUSK perf tour] done\n" + summary);

                if (quit)
                {
                    // Each step is passed on, so Unity runs the waits inside QuitCalmly as part of
                    // this coroutine.
                    foreach (object step in QuitCalmly())
                    {
                        yield return step;
                    }
                }
            }

            // Leaves the scenes, frees what they held and only then quits, so the process
            // has nothing still running when the quit lands.
            private static IEnumerable<object> QuitCalmly()
            {
                // Capped again for the way out.
                QualitySettings.vSyncCount = 1;
                Application.targetFrameRate = 30;
                yield return null;

                // An empty scene to stand in while every other scene is unloaded.
                var closing = SceneManager.CreateScene("Perf tour: closing");
                AsyncOperation unload = null;
                // Walks backwards because unloading shrinks the scene list. Only the last unload
                // started is waited on.
                for (int i = SceneManager.sceneCount - 1; i >= 0; i--)
                {
                    var scene = SceneManager.GetSceneAt(i);
                    if (scene != closing && scene.isLoaded)
                    {
                        unload = SceneManager.UnloadSceneAsync(scene);
                    }
                }

                // The closing scene is made active so an unloaded scene is never the active one.
                SceneManager.SetActiveScene(closing);
                while (unload != null && !unload.isDone)
                {
                    yield return null;
                }

                yield return Resources.UnloadUnusedAssets();
                GC.Collect();
                yield return new WaitForSecondsRealtime(1f);

                GL.Flush();
                yield return new WaitForEndOfFrame();
                Application.Quit();
            }

            /// <summary>
            /// Invariant culture, so the decimal mark is always '.' and never a ',' that would
            /// split a CSV column.
            /// </summary>
            private static string F(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);
            /// <summary>
            /// Double quotes in a name become apostrophes, so the quoted field stays one CSV field
            /// even with commas in it.
            /// </summary>
            private static string Csv(string s) => "\"" + s.Replace("\"", "'") + "\"";
        }
    }
}
