using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Core;
using Husk.Net;
using Husk.World;

namespace Husk.Audio
{
    // Distant gunfire heard now and then during a run: short bursts, and rarer
    // sustained barrages, from a point picked near one of the checkpoint posts.
    // Solo the bursts are rolled here; online the server rolls them and sends them
    // to every client.
    public class DistantGunfire : MonoBehaviour
    {
        static DistantGunfire instance;

        public static DistantGunfire Instance => instance;

        GunfireTuning tuning;
        SoundLibrary library;
        GunfireSchedule schedule;

        // The rarer barrages have their own schedule.
        GunfireSchedule barrages;
        /// <summary>
        /// Unseeded, so solo runs differ each time. Online, clients use the server's source and
        /// seed instead.
        /// </summary>
        readonly System.Random random = new System.Random();
        public int BurstsPlayed { get; private set; }
        public Vector3 LastSource { get; private set; }
        public int LastSeed { get; private set; }

        public GunfireTuning Tuning => tuning;
        public GunfireSchedule Schedule => schedule;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => instance = null;

        /// <summary>
        /// Runs after the first scene loads. DontDestroyOnLoad keeps this one object for every
        /// later scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void MakeOne()
        {
            if (instance != null) return;
            var spot = new GameObject("Distant Gunfire");
            DontDestroyOnLoad(spot);
            instance = spot.AddComponent<DistantGunfire>();
        }

        void OnEnable() => SceneManager.sceneLoaded += OnSceneLoaded;
        void OnDisable() => SceneManager.sceneLoaded -= OnSceneLoaded;
        /// <summary>
        /// Every scene load restarts both schedules and the counter, and reads the library from
        /// that scene's AmbienceDirector.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode) => StartRun();
        void Start() => StartRun();

        public void StartRun()
        {
            // With no asset, a default-valued tuning is used.
            tuning = Resources.Load<GunfireTuning>(GunfireTuning.ResourcePath);
            if (tuning == null) tuning = ScriptableObject.CreateInstance<GunfireTuning>();

            var director = FindAnyObjectByType<AmbienceDirector>();
            library = director != null ? director.Library : null;

            // Both schedules draw from the same generator, so their rolls interleave.
            schedule = new GunfireSchedule(tuning, random, barrages: false);
            barrages = new GunfireSchedule(tuning, random, barrages: true);
            BurstsPlayed = 0;
        }

        // Solo counts as the server: a connected client never picks.
        public static bool PicksTheBursts(bool online, bool isServer) => !online || isServer;

        // Online the clock stops at the shared outcome; solo it runs while playing.
        public static bool ClockRuns(bool online, bool isPlaying, bool runOver)
            => online ? !runOver : isPlaying;

        static bool RunOver
        {
            get
            {
                var run = CoopRun.Instance;
                return run != null && run.IsSpawned && run.Outcome.Value != RunOutcome.None;
            }
        }

        static bool IsServer
        {
            get
            {
                var net = Husk.Net.CoopNetwork.Instance;
                return net != null && net.IsServer;
            }
        }

        void Update()
        {
            if (schedule == null || !ClockRuns(GameManager.Online, GameManager.IsPlaying, RunOver))
                return;
            if (!PicksTheBursts(GameManager.Online, IsServer))
                return;

            // Not in the level yet: no posts to fire from.
            var voices = CheckpointVoices.Instance;
            // Returning before Tick keeps both countdowns paused until posts exist.
            if (voices == null || voices.PostCount == 0)
                return;

            if (schedule.Tick(Time.deltaTime))
                Fire(barrage: false);
            if (barrages != null && barrages.Tick(Time.deltaTime))
                Fire(barrage: true);
        }

        // Picks a source near a random post and a seed for the burst.
        bool TryPick(out Vector3 source, out int seed)
        {
            source = Vector3.zero;
            seed = 0;
            var voices = CheckpointVoices.Instance;
            if (voices == null || voices.PostCount == 0 || tuning == null)
                return false;
            voices.TryGetPost(random.Next(voices.PostCount), out Vector3 anchor, out Vector3 facing);
            source = GunfirePlan.PickSource(anchor, facing, tuning, random);
            // Clear of the barrage bit.
            seed = random.Next() & ~GunfirePlan.BarrageBit;
            return true;
        }

        void Fire(bool barrage)
        {
            if (!TryPick(out Vector3 source, out int seed)) return;
            if (barrage) seed = GunfirePlan.BarrageSeed(seed);

            if (!GameManager.Online)
            {
                Play(source, seed);
                return;
            }

            // Not ready to send yet: try again shortly.
            var run = CoopRun.Instance;
            if (run == null || !run.IsSpawned)
            {
                (barrage ? barrages : schedule).SetNextIn(5f);
                return;
            }
            run.ServerDistantGunfire(source, seed);
            // The server plays the burst locally only when it has its own player.
            if (Player.LocalPlayer.Controller != null)
                Play(source, seed);
        }

        // One burst right now, picked the way a roll picks one.
        public void FireNow()
        {
            if (TryPick(out Vector3 source, out int seed))
                Play(source, seed);
        }

        // One barrage right now.
        public void FireBarrageNow()
        {
            if (TryPick(out Vector3 source, out int seed))
                Play(source, GunfirePlan.BarrageSeed(seed));
        }

        // Set the countdown to the next barrage to an exact number of seconds.
        public void SetNextBarrageIn(float seconds)
        {
            if (barrages != null) barrages.SetNextIn(seconds);
        }

        // The same, for the common bursts.
        public void SetNextBurstIn(float seconds)
        {
            if (schedule != null) schedule.SetNextIn(seconds);
        }

        // Every client's call: the source and seed were picked on the server.
        public void PlayFromServer(Vector3 source, int seed) => Play(source, seed);

        public void Play(Vector3 source, int seed)
        {
            // With no library or tuning, nothing is counted. Empty plans still count as played.
            if (library == null || tuning == null) return;
            int recorded = library.distantGunfire != null ? library.distantGunfire.Length : 0;
            int shots = library.warningShots != null ? library.warningShots.Length : 0;
            GunfirePlan plan = GunfirePlan.IsBarrage(seed)
                ? GunfirePlan.MakeBarrage(seed, tuning, recorded, shots)
                : GunfirePlan.Make(seed, tuning, recorded, shots);
            BurstsPlayed++;
            LastSource = source;
            LastSeed = seed;
            if (plan.IsEmpty) return;

            // Kept no nearer to the listener than the tuning allows.
            Vector3 at = GunfirePlan.AudiblePosition(ListenerPosition(), source, tuning.nearestAudibleMetres);

            // A negative index means the plan has no recorded clip.
            if (plan.recorded >= 0)
                PlayOne(library.distantGunfire[plan.recorded], at, tuning.volume, plan.pitch);

            if (plan.shots.Count > 0)
                StartCoroutine(PlayShots(plan, at));
        }

        /// <summary>
        /// Shot delays are measured from the start of the plan, so each wait is the difference from
        /// the last one. A shot not later than the previous one plays without waiting.
        /// </summary>
        System.Collections.IEnumerator PlayShots(GunfirePlan plan, Vector3 at)
        {
            float waited = 0f;
            foreach (var shot in plan.shots)
            {
                if (shot.delay > waited)
                {
                    yield return new WaitForSeconds(shot.delay - waited);
                    waited = shot.delay;
                }
                // Anything may have gone away while waiting.
                if (this == null || library == null
                    || library.warningShots == null || shot.clip < 0 || shot.clip >= library.warningShots.Length
                    || tuning == null)
                    break;
                PlayOne(library.warningShots[shot.clip], at + shot.offset, tuning.volume * shot.volume, shot.pitch);
            }
        }

        void PlayOne(AudioClip clip, Vector3 at, float volume, float pitch)
        {
            if (clip == null) return;
            // Every shot gets its own caption.
            var src = OneShotAudio.Play(clip, at, volume, pitch, tuning.hearingDistance, tuning.muffleHz);
            Subtitles.Caption("gunfire", src);
        }

        // The active audio listener, falling back to the main camera.
        static Vector3 ListenerPosition()
        {
            var listener = Ears.Active();
            if (listener != null) return listener.transform.position;
            // With neither a listener nor a main camera, the world origin is used.
            return Camera.main != null ? Camera.main.transform.position : Vector3.zero;
        }
    }
}
