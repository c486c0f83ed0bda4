/*
 * While the game is playing, the house is active and the player is near the house, this director
 * advances a run clock, eases Tension toward the picker's target, and at random intervals asks
 * ScarePicker whether to fire a scare. Stage records the choice unless the picker already has,
 * counts it, and either performs it at once or, for big scares, runs a coroutine that ducks the
 * ambience for a silence before a stinger and the scare itself. Perform turns each ScareId into a
 * placed one-shot sound or a world action, and falls back to another scare when a clip, window,
 * lit lighter or door is missing. Once the growth simulation exists, the director subscribes to
 * its Burned event and sometimes answers a burn with a voice placed beyond the burned cell.
 * Player, camera and lighter references are looked up lazily, because they may not exist at Start.
 */
using System.Collections;
using UnityEngine;
using Husk.Audio;
using Husk.Core;
using Husk.Growth;
using Husk.Lighter;
using Husk.Player;
using Husk.World;

namespace Husk.Scares
{
    /// <summary>
    /// Decides when to frighten, and frightens. One per scene, like the growth
    /// director.
    /// </summary>
    public class ScareDirector : MonoBehaviour
    {
        /// <summary>
        /// The same asset is handed to the picker in Start, so pacing, tension weights and burn
        /// answers all read one set of values.
        /// </summary>
        [SerializeField] ScareTuning tuning;
        [SerializeField] Husk.Audio.SoundLibrary library;

        ScarePicker picker;
        GameManager game;
        Husk.Growth.GrowthDirector growth;
        AmbienceDirector ambience;
        LighterController lighter;
        Transform player;
        Transform eyes;

        /// <summary>
        /// Rooms and doors are gathered once in Start, so markers or doors spawned later are never
        /// seen.
        /// </summary>
        Husk.World.RoomMarker[] rooms;
        Door[] doors;

        /// <summary>
        /// Ensures the Burned handler is added only once, and that OnDestroy removes it only if it
        /// was added.
        /// </summary>
        bool listeningToFire;
        public float RunSeconds { get; private set; } // only counted while the player is near the house
        /// <summary>
        /// nextThinkAt is measured in RunSeconds, so thinking pauses while the player is away from
        /// the house; nextGrowthCheckAt uses Time.time instead.
        /// </summary>
        float nextThinkAt;
        float nextGrowthCheckAt;
        float growthNearby;
        /// <summary>
        /// Starting far in the past keeps the first burn answer from being blocked by
        /// burnAnswerCooldown.
        /// </summary>
        float lastBurnAnswerAt = -999f;

        public float Tension { get; private set; }
        public int ScaresStaged { get; private set; }
        public ScareId? LastScare { get; private set; }
        public ScareTuning Tuning => tuning;
        /// <summary>How long since anything last frightened the player. Used by
        /// the ending: a run that ends in five quiet minutes with nothing
        /// having gone wrong should say so.</summary>
        public float SecondsSinceLastScare
            => picker == null ? float.PositiveInfinity : picker.SecondsSinceLastScare(RunSeconds);

        /// <summary>Something just frightened the player from outside the
        /// picker (the Eyes, stage 3): don't stack another scare on top, and
        /// don't spend a big-scare slot either - that one was theirs.</summary>
        public void NoteOutsideScare() { if (picker != null) picker.NoteOutside(RunSeconds); }

        // tapes
        AudioClip[] creaks, knocks;
        AudioClip slam, phone, radio, musicBox, stinger, breath;

        void Start()
        {
            // The picker gets its own System.Random; the rest of this class draws from
            // UnityEngine.Random.
            picker = new ScarePicker(tuning, new System.Random());
            game = GameManager.Instance;
            growth = FindAnyObjectByType<GrowthDirector>();
            ambience = FindAnyObjectByType<AmbienceDirector>();
            FindPlayer();

            rooms = FindObjectsByType<RoomMarker>(FindObjectsSortMode.None);
            // Only doors near the house can be slammed or heard.
            doors = System.Array.FindAll(FindObjectsByType<Door>(FindObjectsSortMode.None),
                d => HouseZone.IsNear(d.transform.position));

            // Every clip is built once here and reused for every scare that plays it.
            creaks = new[]
            {
                ProceduralAudio.Creak("HouseCreak0", 601),
                ProceduralAudio.Creak("HouseCreak1", 602),
                ProceduralAudio.Creak("HouseCreak2", 603),
            };
            knocks = new[] { ProceduralAudio.Knocks("Knocks3", 3, 611), ProceduralAudio.Knocks("Knocks2", 2, 612) };
            slam = ProceduralAudio.Slam("DoorSlam", 621);
            phone = ProceduralAudio.PhoneRing("PhoneRing");
            radio = ProceduralAudio.RadioStatic("RadioStatic", 631);
            musicBox = ProceduralAudio.MusicBox("MusicBox");
            stinger = ProceduralAudio.Stinger("Stinger", 641);
            breath = ProceduralAudio.Step("Breath", 0.35f, 0.96f, 0f, 60f, 0.7f, 651);

            // The first think lands between thinkEverySeconds.x and .y of run time, so 4 to 9
            // seconds with the default tuning.
            nextThinkAt = Random.Range(tuning.thinkEverySeconds.x, tuning.thinkEverySeconds.y);
        }

        void OnDestroy()
        {
            if (listeningToFire && growth != null && growth.Sim != null)
                growth.Sim.Burned -= OnCornBurned;
        }

        void FindPlayer()
        {
            PlayerController controller = Husk.Player.LocalPlayer.Controller;
            // With no local player yet, player stays null and UpdateTimed retries each frame.
            if (controller == null)
                return;
            player = controller.transform;
            lighter = Husk.Player.LocalPlayer.Lighter;
            if (Camera.main != null)
                eyes = Camera.main.transform;
        }

        void Update()
        {
            // The timer is disposed when the using block ends, so it measures exactly the
            // UpdateTimed call.
            using (Husk.Core.FrameSpikeLog.Timer _frameTimer = Husk.Core.FrameSpikeLog.Timed("ScareDirector.Update"))
                UpdateTimed();
        }

        void UpdateTimed()
        {
            if (player == null)
                FindPlayer();
            if (eyes == null && Camera.main != null)
                eyes = Camera.main.transform;

            // The lookups above must run first, because this gate needs both player and camera.
            if (picker == null || player == null || eyes == null || !GameManager.IsPlaying || !GameManager.HouseActive)
                return;

            // Away from the house, RunSeconds stops, so the quiet start, cooldowns and
            // anticipation, which are all measured in RunSeconds, freeze too.
            if (!HouseZone.IsNear(player.position))
                return;

            RunSeconds += Time.deltaTime;

            // Subscribing here rather than in Start handles a Sim that appears after this
            // component starts.
            if (!listeningToFire && growth != null && growth.Sim != null)
            {
                growth.Sim.Burned += OnCornBurned;
                listeningToFire = true;
            }

            // The growth scan walks every grid cell, so it runs at most twice a second and the
            // cached value is used in between.
            if (Time.time >= nextGrowthCheckAt)
            {
                nextGrowthCheckAt = Time.time + 0.5f;
                growthNearby = MeasureGrowthNearby();
            }

            int items = game != null ? game.ItemsDiscovered : 0;
            // Darkness is all or nothing: 0 with a lit lighter, and 1 when it is unlit or there is
            // no lighter.
            float darkness = lighter != null && lighter.IsLit ? 0f : 1f;
            float target = picker.Tension(RunSeconds, items, GameInfo.TotalItems, growthNearby, darkness);
            // Tension moves at most 0.25 per second, so a target jump from 0.2 to 0.6 takes 1.6
            // seconds to reach.
            Tension = Mathf.MoveTowards(Tension, target, Time.deltaTime * 0.25f);
            if (ambience != null)
                ambience.Tension = Tension;

            if (RunSeconds >= nextThinkAt)
            {
                // The next think is scheduled before considering, so it comes whether or not a
                // scare fires.
                nextThinkAt = RunSeconds + Random.Range(tuning.thinkEverySeconds.x, tuning.thinkEverySeconds.y);
                ScareId? picked = picker.Consider(RunSeconds, Tension, items);
                // true because Consider has already recorded the scare in the picker.
                if (picked.HasValue) Stage(picked.Value, true);
            }
        }

        /// 1 when grown corn is right beside the player, falling to 0 at
        /// growthNearbyMetres. Height differences count three times over, so
        /// corn on the other storey is not "nearby".
        float MeasureGrowthNearby()
        {
            if (growth == null || growth.Sim == null)
                return 0f;

            // Squared distances are compared so only the nearest cell needs a square root.
            float nearestSqr = float.MaxValue;
            GrowthGrid grid = growth.Grid;
            for (int i = 0; i < grid.cells.Count; i++)
            {
                if (growth.Sim.State(i) != CellState.Grown) continue;
                Vector3 offset = grid.cells[i].centre - player.position;
                // Example: grown corn 2 m away and 1 m up gives offset (2, 3, 0), about 3.6 m;
                // with growthNearbyMetres 8 the result is 1 - 3.6/8, about 0.55.
                offset.y *= 3f;
                float sqr = offset.sqrMagnitude;
                if (sqr < nearestSqr) nearestSqr = sqr;
            }
            // No grown cell at all counts as no growth nearby.
            if (nearestSqr == float.MaxValue)
                return 0f;
            return Mathf.Clamp01(1f - Mathf.Sqrt(nearestSqr) / tuning.growthNearbyMetres);
        }

        /// <summary>
        /// Outside callers leave alreadyRecorded false so the picker updates cooldowns, the
        /// no-repeat rule and the last-scare time.
        /// </summary>
        public void Stage(ScareId id, bool alreadyRecorded = false)
        {
            if (eyes == null && Camera.main != null)
                eyes = Camera.main.transform;
            // Without a camera nothing plays and the counters stay unchanged; calls from
            // UpdateTimed already have one.
            if (eyes == null)
                return;

            if (!alreadyRecorded)
                picker.NoteFired(id, RunSeconds);

            ScaresStaged++;
            LastScare = id;

            // Ids missing from the picker's catalogue count as small and play at once.
            if (ScarePicker.IsBig(id))
                StartCoroutine(BigScare(id));
            else
                Perform(id);
        }

        IEnumerator BigScare(ScareId id)
        {
            // hush the music, silence, then the thing
            float hushed = 0f;
            // Duck is called every frame of the hush to hold the music down, and paused time does
            // not count toward the silence.
            while (hushed < tuning.silenceBeforeBigScare)
            {
                GameManager current = GameManager.Instance;
                // If the run is ending, the scare is dropped even though it has already been
                // counted and recorded.
                if (current != null && (current.State == GameState.Dying || current.State == GameState.Dead || current.State == GameState.Won))
                    yield break;

                if (ambience != null) ambience.Duck(0.4f);

                // the hush only counts while the game runs, not while paused
                if (GameManager.IsPlaying) hushed += Time.deltaTime;
                yield return null;
            }
            OneShotAudio.Play(stinger, eyes.position, 0.55f, Random.Range(0.92f, 1.05f), 16f, 0f, 0f, Husk.Audio.SoundKind.Effects);
            Perform(id);
        }

        /// <summary>
        /// Fallback chains always end in a case that plays unconditionally, so the recursion stops;
        /// a fallback does not change LastScare or the picker's record.
        /// </summary>
        void Perform(ScareId id)
        {
            switch (id)
            {
                case ScareId.HouseCreak:
                    OneShotAudio.Play(Pick(creaks), SpotNearPlayer(4f, 8f), 0.5f, Random.Range(0.55f, 0.8f), 18f, 0f, 1f, Husk.Audio.SoundKind.Effects);
                    break;

                case ScareId.DistantDoor:
                    {
                        // If no door is at least 8 m away, the sound comes from a spot 9 to 12 m
                        // from the player.
                        Door door = FarDoor(8f);
                        // A library door creak is preferred, with the built creaks used if the
                        // library or its clip is missing.
                        AudioClip doorCreak = library != null ? SoundLibrary.Pick(library.doorCreaks) : null;
                        OneShotAudio.Play(doorCreak != null ? doorCreak : Pick(creaks),
                            door != null ? door.transform.position + Vector3.up : SpotNearPlayer(9f, 12f),
                            0.7f, Random.Range(0.8f, 0.95f), 45f, 900f, 1f, Husk.Audio.SoundKind.Effects);
                        break;
                    }

                case ScareId.DoorSlamUpstairs:
                    {
                        // Above 5 m the sound goes down a storey and otherwise up, with up to 5 m
                        // of horizontal scatter on each axis.
                        float dy = player.position.y > 5f ? -3.2f : 3.2f; // somewhere in the other storey
                        OneShotAudio.Play(slam, player.position + new Vector3(Random.Range(-5f, 5f), dy, Random.Range(-5f, 5f)),
                            0.9f, Random.Range(0.85f, 1f), 40f, 600f, 1f, Husk.Audio.SoundKind.Effects);
                        break;
                    }

                case ScareId.KnockInTheWall:
                    OneShotAudio.Play(Pick(knocks), NearestWallPoint(), 0.85f, Random.Range(0.9f, 1.05f), 14f, 0f, 1f, Husk.Audio.SoundKind.Effects);
                    break;

                case ScareId.CornAtTheWindow:
                    // A result without a value means nothing rustled, so a creak plays instead.
                    if (ambience == null || !ambience.RustleAtAWindow(1f).HasValue) Perform(ScareId.HouseCreak);
                    break;

                case ScareId.WhisperOutside:
                    {
                        // Only windows within 16 m qualify; with no window, library or voice clip,
                        // a knock plays instead.
                        WindowMarker window = ambience != null ? ambience.NearestWindow(16f, 1) : null;
                        if (window != null && library != null && library.voiceICanSeeYou != null)
                            OneShotAudio.Play(library.voiceICanSeeYou, window.transform.position, 0.6f, 0.95f, 22f, 3200f, 1f, Husk.Audio.SoundKind.Effects);
                        else
                            Perform(ScareId.KnockInTheWall);
                        break;
                    }

                case ScareId.PhoneRings:
                    // RoomSpot needs an exact roomName match, and otherwise uses a spot 8 to 12 m
                    // from the player.
                    OneShotAudio.Play(phone, RoomSpot("Entry Hall"), 0.75f, 1f, 45f, 0f, 1f, Husk.Audio.SoundKind.Effects);
                    break;

                case ScareId.RadioStatic:
                    OneShotAudio.Play(radio, RoomSpot("Parlor"), 0.7f, 1f, 40f, 0f, 1f, Husk.Audio.SoundKind.Effects);
                    break;

                case ScareId.MusicBox:
                    OneShotAudio.Play(musicBox, RoomSpot("Child's Room"), 0.8f, Random.Range(0.94f, 1f), 45f, 0f, 1f, Husk.Audio.SoundKind.Effects);
                    break;

                case ScareId.LighterBlowsOut:
                    // The breath sits 0.4 m to the right of the camera, and only a lit lighter can
                    // be blown out.
                    if (lighter != null && lighter.IsLit) { lighter.BlowOut(); OneShotAudio.Play(breath, eyes.position + eyes.right * 0.4f, 0.6f, 0.8f, 6f, 0f, 1f, Husk.Audio.SoundKind.Effects); }
                    else Perform(ScareId.HouseCreak);
                    break;

                case ScareId.GrowlBehindYou:
                    {
                        AudioClip growl = library != null ? SoundLibrary.Pick(library.growls) : null;
                        // The growl plays 1.3 m behind the camera, and the slam clip stands in
                        // when no growl is available.
                        OneShotAudio.Play(growl != null ? growl : slam, eyes.position - eyes.forward * 1.3f,
                            1f, Random.Range(0.8f, 0.92f), 20f, 0f, 1f, Husk.Audio.SoundKind.Effects);
                        break;
                    }

                case ScareId.LaughterInTheHouse:
                    if (library != null && library.voiceLaughing != null)
                        OneShotAudio.Play(library.voiceLaughing, SpotNearPlayer(7f, 11f), 0.9f, 0.96f, 45f, 4500f, 1f, Husk.Audio.SoundKind.Effects);
                    else
                        Perform(ScareId.GrowlBehindYou);
                    break;

                case ScareId.ItCallsAName:
                    {
                        // The clip is chosen by the local character's id; with none, a growl plays
                        // instead.
                        AudioClip name = library != null ? library.NameFor(Husk.Net.LocalCharacter.Id) : null;
                        if (name != null)
                            OneShotAudio.Play(name, eyes.position - eyes.forward * 0.5f - eyes.right * 0.5f, 0.75f, 0.97f, 8f, 0f, 1f, Husk.Audio.SoundKind.Effects);
                        else
                            Perform(ScareId.GrowlBehindYou);
                        break;
                    }

                case ScareId.DoorSlamsShut:
                    {
                        // Only open doors within 10 m get shut; in co-op the close is requested
                        // through CoopRun rather than done here.
                        Door shut = NearestDoor(10f, mustBeOpen: true);
                        if (shut != null)
                        {
                            if (Husk.Net.CoopRun.Instance != null)
                                Husk.Net.CoopRun.Instance.AskScareSlam(shut);
                            else
                                shut.Close();
                        }
                        else
                        {
                            // With no open door, the nearest door within 14 m only supplies where
                            // the slam is heard.
                            shut = NearestDoor(14f, mustBeOpen: false);
                        }
                        OneShotAudio.Play(slam, shut != null ? shut.transform.position + Vector3.up : SpotNearPlayer(4f, 6f),
                            1f, Random.Range(0.95f, 1.05f), 30f, 0f, 1f, Husk.Audio.SoundKind.Effects);
                        break;
                    }
            }
        }

        /// Burning a patch of corn sometimes draws a voice from just beyond it.
        void OnCornBurned(int cell)
        {
            if (library == null || !GameManager.IsPlaying)
                return;
            // A voice answers only if burnAnswerChance wins the roll, so 0.18 gives about one burn
            // in five or six.
            if (Time.time - lastBurnAnswerAt < tuning.burnAnswerCooldown || Random.value > tuning.burnAnswerChance)
                return;

            // 60% of answers use voiceHurt and the rest use the other voice.
            AudioClip voice = Random.value < 0.6f ? library.voiceHurt : library.voiceDontTouchMyCorn;
            if (voice == null)
                return;

            // The cooldown is stamped only once a clip will actually play.
            lastBurnAnswerAt = Time.time;
            Vector3 centre = growth.Grid.cells[cell].centre;
            // Flattening keeps the voice on the far side of the cell from the player, 4 m beyond
            // it and 1.5 m up.
            Vector3 away = centre - player.position;
            away.y = 0f;
            OneShotAudio.Play(voice, centre + away.normalized * 4f + Vector3.up * 1.5f,
                0.85f, Random.Range(0.94f, 1f), 35f, 5000f, 1f, Husk.Audio.SoundKind.Effects);
        }

        /// <summary>
        /// The integer Random.Range excludes its upper bound, so every index can be picked.
        /// </summary>
        static AudioClip Pick(AudioClip[] clips) => clips[Random.Range(0, clips.Length)];

        Vector3 SpotNearPlayer(float minDistance, float maxDistance)
        {
            // A zero-length direction is replaced with a fixed one, and the spot sits 1.2 m above
            // the player's position.
            Vector2 dir = Random.insideUnitCircle.normalized;
            if (dir == Vector2.zero) dir = Vector2.up;
            float distance = Random.Range(minDistance, maxDistance);
            return player.position + new Vector3(dir.x * distance, 1.2f, dir.y * distance);
        }

        /// <summary>
        /// Casts eight rays 45 degrees apart with up to 15 degrees of jitter, each 7 m long and
        /// ignoring triggers; if nothing qualifies, a spot 2 to 3 m away is used.
        /// </summary>
        Vector3 NearestWallPoint()
        {
            Vector3 best = SpotNearPlayer(2f, 3f);
            float bestDistance = float.MaxValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 45f + Random.Range(-15f, 15f), 0f) * Vector3.forward;
                if (!Physics.Raycast(eyes.position, dir, out RaycastHit hit, 7f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                    continue;
                // Hits on the player's own colliders and hits closer than 0.8 m are skipped.
                if (hit.collider.transform.IsChildOf(player)) continue;
                if (hit.distance < 0.8f || hit.distance >= bestDistance) continue;
                bestDistance = hit.distance;
                best = hit.point;
            }
            return best;
        }

        /// <summary>
        /// The first marker with the matching name wins, and the sound is placed 1 m above it.
        /// </summary>
        Vector3 RoomSpot(string roomName)
        {
            foreach (RoomMarker room in rooms)
            {
                if (room.roomName == roomName)
                    return room.transform.position + Vector3.up * 1f;
            }
            return SpotNearPlayer(8f, 12f);
        }

        /// <summary>
        /// Exit doors are never chosen, and because bestDistance starts at maxDistance, a door must
        /// be strictly closer than that to count.
        /// </summary>
        Door NearestDoor(float maxDistance, bool mustBeOpen)
        {
            Door best = null;
            float bestDistance = maxDistance;
            foreach (Door door in doors)
            {
                if (door == null || door.isExit) continue;
                if (mustBeOpen && !door.IsOpen) continue;
                float distance = Vector3.Distance(door.transform.position, player.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = door;
                }
            }
            return best;
        }

        /// A random door at least minDistance away, each equally likely.
        Door FarDoor(float minDistance)
        {
            Door chosen = null;
            int seen = 0;
            foreach (Door door in doors)
            {
                if (door == null) continue;
                if (Vector3.Distance(door.transform.position, player.position) < minDistance) continue;
                seen++;
                if (Random.Range(0, seen) == 0) chosen = door;
            }
            return chosen;
        }
    }
}
