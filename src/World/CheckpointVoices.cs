using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Player;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// The lines the soldiers at a checkpoint say when you come too close to it, and the breathing
    /// and chatter the post itself makes while you stand around. <see cref="CheckpointWarnings"/>
    /// decides which line is said when, and how often. This class finds the posts, picks the takes
    /// from the sound library and plays them where the soldiers stand.
    ///
    /// A shout comes from the soldier who is doing the shouting if there is one. If not, it comes
    /// from a spot in the gateway.
    /// </summary>
    public class CheckpointVoices : MonoBehaviour
    {
        static CheckpointVoices instance;
        public static CheckpointVoices Instance => instance;

        SoundLibrary library;
        CheckpointTuning tuning;

        /// <summary>The last thing anyone at the checkpoints said, for the test harness to show.</summary>
        public SoldierLine LastShout { get; private set; }

        /// <summary>How many warning shots have been fired, for the same.</summary>
        public int WarningShotsDue { get; private set; }

        /// <summary>How many checkpoints the scene has, and where each one is (for the harness to show and to drive).</summary>
        public int PostCount => posts.Count;
        public IEnumerable<Vector3> PostCentres
        {
            get
            {
                foreach (Post post in posts)
                {
                    yield return post.centre;
                }
            }
        }

        /// <summary>The tuning in use, for the harness to show what is being played with.</summary>
        public CheckpointTuning Tuning => tuning;

        readonly List<Post> posts = new List<Post>();
        readonly List<Vector3> watched = new List<Vector3>();

        // So entering and leaving play starts from nothing for the next level, like every other
        // singleton's statics.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void MakeOne()
        {
            if (instance != null)
            {
                return;
            }

            GameObject host = new GameObject("Checkpoint Voices");
            DontDestroyOnLoad(host);
            // Survives scene loads. OnSceneLoaded rescans this one object; no new one is made.
            instance = host.AddComponent<CheckpointVoices>();
        }

        void OnEnable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            Rescan();
        }

        void Start()
        {
            Rescan();
        }

        /// <summary>
        /// The checkpoints in the scene: the barricades placed there, sorted so the first east gate
        /// is posts[0]. Runs itself on start and whenever a scene loads, so the level can be
        /// restarted and a new one loaded without this running first by hand.
        /// </summary>
        public void Rescan()
        {
            posts.Clear();

            tuning = Resources.Load<CheckpointTuning>(CheckpointTuning.ResourcePath);
            if (tuning == null)
            {
                // Without the asset, a fresh instance with the field defaults is used; it is not
                // saved.
                tuning = ScriptableObject.CreateInstance<CheckpointTuning>();
            }

            AmbienceDirector director = FindAnyObjectByType<AmbienceDirector>();
            // The library is read once per Rescan. With no AmbienceDirector it stays null and
            // Listen does nothing until the next scene load.
            library = director != null ? director.Library : null;

            foreach (Transform transform in FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!transform.name.StartsWith("Checkpoint barricade", System.StringComparison.Ordinal))
                {
                    continue;
                }

                // The invisible barricade-wall inside it is what faces the way the soldier stands
                // looking: its own side, pointing back along the road.
                Transform wall = transform.Find("Barricade wall (invisible)");
                if (wall == null)
                {
                    continue;
                }

                Vector3 towardsTheEdge = wall.rotation * Vector3.forward;
                Vector3 roadGround = wall.position - Vector3.up * 0.7f;
                posts.Add(new Post
                {
                    centre = roadGround,

                    // The man's post: in the gateway, a few metres out along the road, at head height.
                    spot = roadGround + towardsTheEdge * 3f + Vector3.up * 1.6f,
                    across = wall.rotation * Vector3.right,
                    along = towardsTheEdge,
                    warnings = new CheckpointWarnings(tuning, new System.Random()),
                });
            }

            // Deterministic which is "the east gate": by position along the road, then into it.
            posts.Sort((a, b) => a.centre.x != b.centre.x ? a.centre.x.CompareTo(b.centre.x) : a.centre.z.CompareTo(b.centre.z));
        }

        /// <summary>
        /// Where to put whatever stands at the <paramref name="index"/>th checkpoint and which way
        /// it looks (out along the road, where the trouble comes from). False when there isn't one,
        /// in which case whatever was being put there is left where it is rather than moved.
        /// </summary>
        public bool TryGetPost(int index, out Vector3 centre, out Vector3 towardsTheEdge)
        {
            // Both outs are zero when there is no such post.
            centre = towardsTheEdge = Vector3.zero;
            if (index < 0 || index >= posts.Count)
            {
                return false;
            }

            centre = posts[index].centre;
            towardsTheEdge = posts[index].along;
            return true;
        }

        void Update()
        {
            if (posts.Count == 0 || !GameManager.IsPlaying)
            {
                return;
            }

            // Every human player online counts. Offline, only the local player does.
            watched.Clear();
            if (GameManager.Online)
            {
                foreach (Husk.Net.NetPlayer human in Husk.Net.NetPlayer.All)
                {
                    // Only spawned players who are up count. Others are never shouted at.
                    if (human != null && human.IsSpawned && human.State == Husk.Net.RunPlayerState.Up)
                    {
                        watched.Add(human.transform.position);
                    }
                }
            }
            else
            {
                PlayerController controller = LocalPlayer.Controller;
                if (controller != null)
                {
                    watched.Add(controller.transform.position);
                }
            }

            if (watched.Count == 0)
            {
                return;
            }

            // Each checkpoint hears, and shouts at, the nearest of them.
            Listen(watched, Time.time);
        }

        /// <summary>
        /// For the test harness: hear the soldiers at each checkpoint as if a player were standing at
        /// <paramref name="playerPosition"/>, at time <paramref name="now"/>.
        /// </summary>
        public void Listen(Vector3 playerPosition, float now)
        {
            watched.Clear();
            watched.Add(playerPosition);
            Listen(watched, now);
        }

        /// <summary>
        /// As above, for any number of players. Each checkpoint hears, and shouts at, the nearest
        /// of them: the nearest player is who is in trouble. With one player this is
        /// <see cref="Listen(Vector3, float)"/>.
        /// </summary>
        public void Listen(IReadOnlyList<Vector3> players, float now)
        {
            // Without a sound library nothing runs for any post: no shouts, breathing or chatter,
            // and no Watch either, so rifles stay as they are.
            if (library == null || players == null || players.Count == 0)
            {
                return;
            }

            CheckpointSoldiers bodies = CheckpointSoldiers.Instance;

            for (int i = 0; i < posts.Count; i++)
            {
                Post post = posts[i];

                // The nearest player, ignoring height.
                Vector3 player = players[0];
                // Starting from MaxValue, the first player always wins the first compare. The
                // distance is flat, so height never counts.
                float distance = float.MaxValue;
                for (int p = 0; p < players.Count; p++)
                {
                    Vector3 flat = players[p] - post.centre;
                    flat.y = 0f;
                    float d = flat.magnitude;
                    if (d < distance)
                    {
                        distance = d;
                        player = players[p];
                    }
                }

                // The men's look-out: rifles up and on him while he is there, down when he has
                // gone, whatever the warning queue is doing.
                if (bodies != null)
                {
                    // Run before Tick, so the look-out and the shot lead act on this frame's
                    // nearest player.
                    bodies.Watch(i, player, distance, now, tuning.lastWarningWithin);

                    float until = post.warnings.SecondsUntilShot(now);
                    // The shooter starts only within ShotLead seconds of the shot, and only with
                    // the player at least 1 m inside lastWarningWithin (8 m by default). Otherwise
                    // ShotFired makes him fire at the moment of the shot.
                    if (until >= 0f && until <= SoldierReactions.ShotLead
                        && distance <= tuning.lastWarningWithin - 1f)
                    {
                        bodies.ShotComing(i, player);
                    }
                }

                CheckpointWarnings.Shout shout = post.warnings.Tick(now, distance);
                if (shout.line != SoldierLine.None)
                {
                    Shout(i, post, shout, now, player);
                }

                Breathe(post, distance, now);
                Chatter(post, distance, now);
            }
        }

        void Shout(int index, Post post, CheckpointWarnings.Shout shout, float now, Vector3 player)
        {
            CheckpointSoldiers bodies = CheckpointSoldiers.Instance;

            if (shout.line == SoldierLine.WarningShot)
            {
                // Counted even with no shot recording. The turn and muzzle flash in ShotFired also
                // happen without one.
                WarningShotsDue++;
                AudioClip clip = SoundLibrary.Pick(library.warningShots);
                Vector3? muzzle = bodies != null ? bodies.ShotFired(index, player) : null;

                if (clip != null)
                {
                    Subtitles.Caption("warning-shot",
                        OneShotAudio.Play(clip, muzzle ?? post.spot + Vector3.up * 0.5f, tuning.shotVolume,
                            UnityEngine.Random.Range(0.97f, 1.03f),
                            160f, 0f, 1f, SoundKind.Effects), false, -1f);
                }

                return;
            }

            // The man says it at his own position if there is a man to say it.
            Vector3? spokenFrom = bodies != null
                ? bodies.Said(index, shout.line, shout.heat, player, now)
                : null;

            AudioClip[] takes = TakesOf(shout.line);
            if (takes == null || takes.Length == 0)
            {
                return;
            }

            AudioClip take = takes[CheckpointWarnings.TakeIndex(takes.Length, shout.heat)];
            if (take == null)
            {
                return;
            }

            // Set only when a take is played.
            LastShout = shout.line;

            // Mathf.Lerp clamps heat to 0..1. Heat 0 gives calmVolume and 1 gives angryVolume.
            float volume = Mathf.Lerp(tuning.calmVolume, tuning.angryVolume, shout.heat);
            Vector3 from = spokenFrom ?? post.spot + post.across * UnityEngine.Random.Range(-3f, 3f);
            // Carries to shoutWithin + 15 m, 65 m with the defaults.
            OneShotAudio.Play(take, from, volume, UnityEngine.Random.Range(0.98f, 1.02f),
                tuning.shoutWithin + 15f, 0f, 1f, SoundKind.Effects);

            // So the chatter does not start over the line.
            post.talkingUntil = now + take.length;
        }

        /// <summary>The sound library's takes for one line, or null for a line with none.</summary>
        AudioClip[] TakesOf(SoldierLine line)
        {
            switch (line)
            {
                case SoldierLine.Halt:
                    return library.soldierHalt;
                case SoldierLine.RoadClosed:
                    return library.soldierRoadClosed;
                case SoldierLine.TurnBack:
                    return library.soldierTurnBack;
                case SoldierLine.BackUp:
                    return library.soldierBackUp;
                case SoldierLine.GetInside:
                    return library.soldierGetInside;
                case SoldierLine.GoHome:
                    return library.soldierGoHome;
                case SoldierLine.TurnBackAngry:
                    return library.soldierTurnBackAngry;
                case SoldierLine.LastWarning:
                    return library.soldierLastWarning;
                default:
                    return null;
            }
        }

        /// <summary>Gas-mask breathing, heard only close to the soldier, one breath after another.</summary>
        void Breathe(Post post, float distance, float now)
        {
            AudioClip clip = library.soldierBreathing;
            if (clip == null || distance > tuning.breathingWithin || now < post.nextBreathAt)
            {
                return;
            }

            // The next breath waits for this one to end plus 1 to 4 s, so breaths at one post
            // never overlap.
            post.nextBreathAt = now + clip.length + UnityEngine.Random.Range(1f, 4f);
            OneShotAudio.Play(clip, post.spot + post.across * UnityEngine.Random.Range(-2f, 2f),
                tuning.breathingVolume, 1f, tuning.breathingWithin + 6f, 0f, 1f, SoundKind.Effects);
        }

        /// <summary>
        /// Handset chatter from the post while a player is in range. It starts a little after he
        /// comes into range, keeps quiet while a shout is playing, and never plays the same bit
        /// twice running.
        /// </summary>
        void Chatter(Post post, float distance, float now)
        {
            AudioClip[] clips = library.radioChatter;
            if (clips == null || clips.Length == 0)
            {
                return;
            }

            if (distance > tuning.chatterWithin)
            {
                // Zero marks chatter as not armed. Leaving range resets it, so each new visit
                // waits afresh.
                post.nextChatterAt = 0f;
                return;
            }

            if (post.nextChatterAt <= 0f)
            {
                // This call only arms it: the first chatter comes 4 to 12 s after coming into
                // range.
                post.nextChatterAt = now + UnityEngine.Random.Range(4f, 12f);
                return;
            }

            if (now < post.nextChatterAt)
            {
                return;
            }

            // The next time is rolled before the shout check. Chatter that falls due during a
            // shout is skipped for a whole interval, not played when the shout ends.
            post.nextChatterAt = now + UnityEngine.Random.Range(tuning.chatterEverySeconds.x, tuning.chatterEverySeconds.y);
            if (now < post.talkingUntil)
            {
                return;
            }

            AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            if (clip == post.lastChatter && clips.Length > 1)
            {
                // A repeat is swapped for the next clip in the array, wrapping round. With one
                // clip it repeats.
                clip = clips[(System.Array.IndexOf(clips, clip) + 1) % clips.Length];
            }

            post.lastChatter = clip;
            OneShotAudio.Play(clip, post.spot, tuning.chatterVolume, 1f, tuning.chatterWithin, 0f, 1f, SoundKind.Effects);
        }

        /// <summary>What stands at a checkpoint, for what it shouts with and hears chatter over.</summary>
        class Post
        {
            public Vector3 centre;

            /// <summary>Out in the gateway, where the soldier stands, at head height.</summary>
            public Vector3 spot;

            /// <summary>Across the road, along the barricade.</summary>
            public Vector3 across;

            /// <summary>Out along the road, back the way a player came.</summary>
            public Vector3 along;

            public CheckpointWarnings warnings;
            public float nextChatterAt;
            public float nextBreathAt;

            /// <summary>Until when a shout is playing; the chatter keeps quiet until then.</summary>
            public float talkingUntil;

            /// <summary>The last chatter clip played, so the same bit is not played twice running.</summary>
            public AudioClip lastChatter;
        }
    }
}
