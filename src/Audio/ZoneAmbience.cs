using System;
using System.Collections.Generic;
using Husk.Core;
using Husk.Creatures;
using Husk.Net.Voice;
using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// The map's zone ambience. Each zone has its own ground bed (creek water and frogs in the
    /// creek; wind in the forest and the prairie; crickets outside) that crossfades out a band of
    /// metres past its own area; a few things that stand somewhere make sounds of their own,
    /// heard only near them: the windmill's clank, the hangar's loose roof sheet, the windsock;
    /// and now and then an owl or a creak sounds in the forest.
    ///
    /// Levels and world numbers come from a ZoneAmbienceTuning asset loaded from Resources, or
    /// that class's defaults with none present; UseTuning hands over another set.
    ///
    /// Every source comes through SoundMix.Tag and so through the player's own volume.
    /// </summary>
    public class ZoneAmbience : MonoBehaviour
    {
        /// <summary>
        /// BuildLayers rebuilds this list whole. Each layer gets its own child AudioSource the
        /// first time it needs one.
        /// </summary>
        private readonly List<Layer> layers = new List<Layer>();
        private AmbienceDirector director;
        private SoundLibrary library;
        private ZoneAmbienceTuning tuning;
        private Transform listener;
        /// <summary>
        /// 1 means full volume. It sinks toward whileSomeoneTalks while anyone talks.
        /// </summary>
        private float duck = 1f;
        private bool talking;
        /// <summary>
        /// Talking is polled every 0.1 s and the voice objects are re-found every 1 s, rather than
        /// scanning the scene every frame.
        /// </summary>
        private float nextTalkCheckAt;
        private float nextFindAt;
        /// <summary>
        /// These start empty so the loops below can run before the first search.
        /// </summary>
        private VoicePlayback[] playbacks = new VoicePlayback[0];
        private WalkiePlayback[] walkies = new WalkiePlayback[0];
        private VoiceCapture capture;
        /// <summary>
        /// A negative value means nothing is scheduled yet; Events draws fresh times in that case.
        /// </summary>
        private float nextOwlAt = -1f;
        private float nextCreakAt = -1f;
        private float hush = 1f;
        private float nearestCreature = float.PositiveInfinity;
        private float nextCreatureCheckAt;

        /// <summary>The crickets' shared gain once the nearest creature is taken into account (1 with none near, 0 with one within the tuning's silent radius of the listener).</summary>
        public float Hush { get { return hush; } }
        /// <summary>Metres from the listener to the nearest of the creatures the crickets hush for (infinite with none around).</summary>
        public float NearestCreature { get { return nearestCreature; } }
        /// <summary>Test hook: replaces the scene scan with a fixed number of metres (null puts the scan back).</summary>
        public float? CreatureDistanceForTests { get; set; }

        /// <summary>The share of its volume every zone sound is at because of voice chat (1 with nobody talking).</summary>
        public float Duck { get { return duck; } }

        /// <summary>The numbers in use.</summary>
        public ZoneAmbienceTuning Tuning { get { return tuning; } }

        /// <summary>
        /// Update does nothing until this has handed over a library.
        /// </summary>
        public void Setup(AmbienceDirector owner, SoundLibrary sounds)
        {
            director = owner;
            library = sounds;
            tuning = Resources.Load<ZoneAmbienceTuning>(ZoneAmbienceTuning.ResourcePath);
            if (tuning == null)
            {
                // With no asset present, a fresh instance carries the class's defaults.
                tuning = ScriptableObject.CreateInstance<ZoneAmbienceTuning>();
            }
            BuildLayers();
        }

        /// <summary>Hands the soundscape its numbers and rebuilds its layers from them, so they can be changed under a running scene.</summary>
        public void UseTuning(ZoneAmbienceTuning numbers)
        {
            // Positions, reaches and the crickets' fade are copied when the layers are built, so a
            // new set of numbers needs a rebuild.
            tuning = numbers;
            BuildLayers();
        }

        private void BuildLayers()
        {
            // The old sources go with the old layers. The new layers start at level 0 and fade in.
            foreach (Layer layer in layers)
            {
                if (layer.source != null) { Destroy(layer.source.gameObject); }
            }
            layers.Clear();
            if (library == null) { return; }
            // The closures capture these locals. Volumes are read live from this tuning every
            // frame, so edits to its volumes show at once.
            ZoneAmbienceTuning t = tuning;
            SoundLibrary lib = library;
            layers.Add(new Layer { name = "Creek water", zone = SoundZone.Creek,
                clip = () => lib.creekWater, volume = () => t.creekWater });
            layers.Add(new Layer { name = "Creek frogs", zone = SoundZone.Creek,
                clip = () => lib.creekFrogs, volume = () => t.creekFrogs });
            layers.Add(new Layer { name = "Forest wind", zone = SoundZone.Forest,
                clip = () => lib.forestWind, volume = () => t.forestWind });
            layers.Add(new Layer { name = "Prairie wind", zone = SoundZone.Prairie,
                clip = () => lib.prairieWind, volume = () => t.prairieWind });
            // Copied once, so the field crickets keep this fade until the next rebuild. The other
            // beds read fadeMetres every frame.
            float fade = t.fadeMetres;
            // Field crickets over the forest, the prairie and the airstrip; the creek's own,
            // under its water and frogs; both quiet near a creature.
            layers.Add(new Layer { name = "Crickets", zone = SoundZone.Prairie, hushed = true,
                clip = () => lib.cricketsField, volume = () => t.crickets,
                gain = (Vector3 at) => CricketHush.FieldGain(ZoneSoundMap.Weight(SoundZone.Forest, at, fade),
                    ZoneSoundMap.Weight(SoundZone.Prairie, at, fade), ZoneSoundMap.Weight(SoundZone.Airstrip, at, fade)) });
            // With no gain given, these follow the creek's own Gain like the other creek beds.
            layers.Add(new Layer { name = "Crickets by the creek", zone = SoundZone.Creek, hushed = true,
                clip = () => lib.cricketsCreek, volume = () => t.cricketsByTheCreek });
            // A standing layer gets its loudness from 3D rolloff, so zone does not enter its
            // level.
            layers.Add(new Layer { name = "Windmill", zone = SoundZone.Prairie, standing = true,
                at = t.windmillAt, carries = t.windmillCarries, clip = () => lib.prairieWindmill, volume = () => t.windmillVolume });
            layers.Add(new Layer { name = "Hangar sheet", zone = SoundZone.Airstrip, standing = true,
                at = t.hangarSheetAt, carries = t.hangarSheetCarries, clip = () => lib.airstripSheet, volume = () => t.hangarSheetVolume });
            layers.Add(new Layer { name = "Windsock", zone = SoundZone.Airstrip, standing = true,
                at = t.windsockAt, carries = t.windsockCarries, clip = () => lib.airstripWindsock, volume = () => t.windsockVolume });
        }

        /// <summary>The names of the soundscape's layers, in the order they were built.</summary>
        public IEnumerable<string> LayerNames
        {
            get { foreach (Layer layer in layers) { yield return layer.name; } }
        }

        /// <summary>A layer's current level by name (0 while its source is not playing, or for a name that is not here).</summary>
        public float LevelOf(string layerName)
        {
            foreach (Layer layer in layers)
            {
                // The first layer with a matching name answers.
                if (layer.name == layerName) { return layer.source != null && layer.source.isPlaying ? layer.level : 0f; }
            }
            return 0f;
        }

        /// <summary>True while a named layer's own source is playing (false for a name that is not here).</summary>
        public bool IsPlaying(string layerName)
        {
            foreach (Layer layer in layers)
            {
                if (layer.name == layerName) { return layer.source != null && layer.source.isPlaying; }
            }
            return false;
        }

        /// <summary>Where a named standing sound is, or null for a bed (or a name that is not here).</summary>
        public Vector3? PlaceOf(string layerName)
        {
            foreach (Layer layer in layers)
            {
                if (layer.name == layerName && layer.standing) { return layer.at; }
            }
            return null;
        }

        /// <summary>Points the soundscape at a spot other than the main camera's.</summary>
        public void ListenFrom(Transform ears)
        {
            listener = ears;
        }

        private void Update()
        {
            if (library == null || tuning == null) { return; }
            // Checked every frame, so a destroyed listener falls back to the main camera.
            if (listener == null && Camera.main != null) { listener = Camera.main.transform; }
            if (listener == null) { return; }
            Vector3 here = listener.position;
            // Unscaled time, so fades, the duck and the hush keep moving while the time scale is
            // 0.
            float dt = Time.unscaledDeltaTime;
            // The duck and the hush are settled first, so every layer this frame uses their new
            // values.
            UpdateTalking(dt);
            UpdateHush(here, dt);
            float master = director != null ? director.Master : 1f;
            // At 60 fps with followSpeed 2.5, each frame closes about 4% of the gap.
            float ease = 1f - Mathf.Exp(-tuning.followSpeed * dt);
            float weightCreek = ZoneSoundMap.Weight(SoundZone.Creek, here, tuning.fadeMetres);
            float weightForest = ZoneSoundMap.Weight(SoundZone.Forest, here, tuning.fadeMetres);
            float weightPrairie = ZoneSoundMap.Weight(SoundZone.Prairie, here, tuning.fadeMetres);
            // Deep in the forest with a share of 0.3, this gives 1 - 0.7 = 0.3. Where zone edges
            // overlap, several weights subtract at once, hence the floor of 0.1.
            WindShare = Mathf.Clamp(1f - weightCreek * (1f - tuning.windInCreek) - weightForest * (1f - tuning.windInForest) - weightPrairie * (1f - tuning.windInPrairie), 0.1f, 1f);
            foreach (Layer layer in layers)
            {
                AudioClip clip = layer.clip();
                float target = 0f;
                if (clip != null)
                {
                    if (layer.standing)
                    {
                        // This is only on or off; loudness over distance comes from the linear
                        // rolloff. The 20 m past the reach keeps the source running, silent, near
                        // its edge.
                        target = Vector3.Distance(here, layer.at) < layer.carries + 20f ? layer.volume() : 0f;
                    }
                    else
                    {
                        target = layer.volume() * (layer.gain != null ? layer.gain(here) : ZoneSoundMap.Gain(layer.zone, here, tuning.fadeMetres));
                    }
                    if (layer.hushed) { target *= hush; }
                    // Master and duck go into the target, so they pass through the easing as well.
                    target *= master * duck;
                }
                // Eased even with no clip, so a layer whose clip disappears fades to 0 and is then
                // stopped.
                layer.level = Mathf.Lerp(layer.level, target, ease);
                Apply(layer, clip);
            }
            // One-off sounds play only during a game and with the master above half.
            if (GameManager.IsPlaying && master > 0.5f)
            {
                Events(here, weightForest);
            }
        }

        private void Apply(Layer layer, AudioClip clip)
        {
            // A source starts above 0.002 and stops below 0.0008. Between the two it keeps its
            // last set volume, so a level hovering near one threshold does not toggle the source
            // every frame.
            if (clip != null && layer.level > 0.002f)
            {
                if (layer.source == null)
                {
                    layer.source = MakeSource(layer);
                }
                // Stopped first, so the new clip restarts below at a fresh offset.
                if (layer.source.clip != clip) // the layer's clip has changed
                {
                    layer.source.Stop();
                    layer.source.clip = clip;
                }
                if (!layer.source.isPlaying)
                {
                    // A random start within the first 90% of the clip, so looping beds don't all
                    // begin from the top together.
                    layer.source.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
                    layer.source.Play();
                }
                layer.source.volume = layer.level;
                return;
            }
            if (layer.source != null && layer.source.isPlaying && layer.level < 0.0008f)
            {
                layer.source.Stop();
            }
        }

        private AudioSource MakeSource(Layer layer)
        {
            GameObject bit = new GameObject("Zone: " + layer.name);
            // Parented so the sources go with this object. Passing false keeps the local origin
            // until a standing source is placed below.
            bit.transform.SetParent(transform, false);
            AudioSource source = bit.AddComponent<AudioSource>();
            // Routes the source through the player's ambience volume.
            SoundMix.Tag(source, SoundKind.Ambience);
            source.loop = true;
            source.playOnAwake = false;
            source.volume = 0f;
            if (layer.standing)
            {
                bit.transform.position = layer.at;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                // Full volume within 4 m, falling linearly to silence at the layer's reach.
                source.minDistance = 4f;
                source.maxDistance = layer.carries;
                // No Doppler pitch shift as the listener moves past a fixed sound.
                source.dopplerLevel = 0f;
            }
            else
            {
                source.spatialBlend = 0f; // a flat bed: heard wherever the listener stands
            }
            return source;
        }

        private void UpdateTalking(float dt)
        {
            // The test flag takes precedence over everything, even being offline.
            if (TalkingForTests)
            {
                talking = true;
            }
            else if (!GameManager.Online)
            {
                // Offline there is no voice chat, so the duck comes back up.
                talking = false;
            }
            else if (Time.unscaledTime >= nextTalkCheckAt)
            {
                nextTalkCheckAt = Time.unscaledTime + 0.1f;
                if (Time.unscaledTime >= nextFindAt)
                {
                    nextFindAt = Time.unscaledTime + 1f;
                    // Picks up voice objects that appeared since the last search, within about a
                    // second.
                    playbacks = FindObjectsByType<VoicePlayback>(FindObjectsSortMode.None);
                    walkies = FindObjectsByType<WalkiePlayback>(FindObjectsSortMode.None);
                    capture = FindAnyObjectByType<VoiceCapture>();
                }
                // The player's own sending counts as talking, as does any talking playback or
                // walkie.
                talking = capture != null && capture.Sending;
                for (int i = 0; i < playbacks.Length && !talking; i++)
                {
                    // The null checks cover objects destroyed since the last search.
                    if (playbacks[i] != null && playbacks[i].Talking) { talking = true; }
                }
                for (int i = 0; i < walkies.Length && !talking; i++)
                {
                    if (walkies[i] != null && walkies[i].Talking) { talking = true; }
                }
            }
            float target = tuning.whileSomeoneTalks;
            float seconds = talking ? tuning.sinkSeconds : tuning.returnSeconds;
            // The step is a constant (1 - target) per phase length. The 0.02 floor keeps the
            // division finite.
            duck = Mathf.MoveTowards(duck, talking ? target : 1f, (1f - target) * dt / Mathf.Max(0.02f, seconds));
        }

        /// <summary>Moves the crickets' hush toward what the nearest creature calls for: the Fence Rail Dog, a mimic in its true form only, and the Skunk River Creature once out of the water.</summary>
        private void UpdateHush(Vector3 here, float dt)
        {
            // The test distance also skips the 0.25 s throttle.
            if (CreatureDistanceForTests != null)
            {
                nearestCreature = CreatureDistanceForTests.Value;
            }
            else if (Time.unscaledTime >= nextCreatureCheckAt)
            {
                // Between scans, the distance stays as last measured.
                nextCreatureCheckAt = Time.unscaledTime + 0.25f;
                nearestCreature = NearestCreatureTo(here);
            }
            float target = CricketHush.Target(nearestCreature, tuning.cricketsSilentWithin, tuning.cricketsFullBeyond);
            hush = CricketHush.Step(hush, target, dt, tuning.cricketsHushSeconds, tuning.cricketsReturnSeconds);
        }

        private static float NearestCreatureTo(Vector3 here)
        {
            // Stays infinite when no creature counts.
            float best = float.PositiveInfinity;
            FenceRailDog dog = FenceRailDog.Instance;
            if (dog != null && dog.isActiveAndEnabled)
            {
                best = Mathf.Min(best, Flat(here, dog.transform.position));
            }
            foreach (Mimic mimic in Mimic.All)
            {
                if (mimic != null && mimic.isActiveAndEnabled && mimic.TrueFormShown)
                {
                    best = Mathf.Min(best, Flat(here, mimic.transform.position));
                }
            }
            SkunkRiverCreature skunk = SkunkRiverCreature.Instance;
            // The creature counts only while it is visible and not submerged.
            if (skunk != null && skunk.isActiveAndEnabled && skunk.Visible && skunk.State != RiverState.Submerged)
            {
                best = Mathf.Min(best, Flat(here, skunk.transform.position));
            }
            return best;
        }

        /// <summary>Metres across the ground, height ignored.</summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            // Vector3 is a struct, so these are copies and the caller's positions are untouched.
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private void Events(Vector3 here, float forestWeight)
        {
            // Clearing the times makes the next entry into the forest draw fresh waits, rather
            // than firing a time that passed while outside.
            if (forestWeight < 0.3f)
            {
                nextOwlAt = nextCreakAt = -1f; // re-seeded on the way back into the forest
                return;
            }
            if (nextOwlAt < 0f)
            {
                // Both waits are drawn together on first need. Time.time is scaled, so they stand
                // still while the time scale is 0.
                nextOwlAt = Time.time + UnityEngine.Random.Range(tuning.owlEverySeconds.x, tuning.owlEverySeconds.y);
                nextCreakAt = Time.time + UnityEngine.Random.Range(tuning.creakEverySeconds.x, tuning.creakEverySeconds.y);
            }
            if (Time.time >= nextOwlAt)
            {
                // Rescheduled before playing, so a play that fails still waits a full interval.
                nextOwlAt = Time.time + UnityEngine.Random.Range(tuning.owlEverySeconds.x, tuning.owlEverySeconds.y);
                PlayOwl();
            }
            if (Time.time >= nextCreakAt)
            {
                nextCreakAt = Time.time + UnityEngine.Random.Range(tuning.creakEverySeconds.x, tuning.creakEverySeconds.y);
                PlayCreak();
            }
        }

        /// <summary>One owl now, far off through the trees (a random direction, a distance from the tuning's range).</summary>
        public void PlayOwl()
        {
            // Sounds 9 m above the listener. The counter rises only when a clip actually played.
            if (Around(library != null ? library.forestOwls : null, tuning.owlDistance, 9f, tuning.owlVolume)) { OwlsHeard++; }
        }

        /// <summary>One creak now, a little way off through the trees.</summary>
        public void PlayCreak()
        {
            if (Around(library != null ? library.forestCreaks : null, tuning.creakDistance, 2.5f, tuning.creakVolume)) { CreaksHeard++; }
        }

        private bool Around(AudioClip[] clips, Vector2 distance, float height, float volume)
        {
            AudioClip clip = SoundLibrary.Pick(clips);
            // With no clip or no listener, nothing plays and the counters stay put.
            if (clip == null || listener == null) { return false; }
            // insideUnitCircle can return zero, which normalizes to zero; straight up the map is
            // used then.
            Vector2 direction = UnityEngine.Random.insideUnitCircle.normalized;
            if (direction == Vector2.zero) { direction = Vector2.up; }
            // Min and Max let the tuning's pair be given in either order.
            float howFar = UnityEngine.Random.Range(Mathf.Min(distance.x, distance.y), Mathf.Max(distance.x, distance.y));
            Vector3 where = listener.position + new Vector3(direction.x * howFar, height, direction.y * howFar);
            // The duck is read once here, so the one-shot does not follow later changes. Pitch
            // varies up to 4% either way.
            OneShotAudio.Play(clip, where, volume * duck, UnityEngine.Random.Range(0.96f, 1.04f),
                Mathf.Max(distance.x, distance.y) + 40f, tuning.farOffMuffleHz, 1f, SoundKind.Ambience);
            return true;
        }

        /// <summary>Owls played so far.</summary>
        public int OwlsHeard { get; private set; }

        /// <summary>Creaks played so far.</summary>
        public int CreaksHeard { get; private set; }

        /// <summary>Test hook: pretends someone is talking.</summary>
        public bool TalkingForTests { get; set; }

        /// <summary>The share of the wind left where the listener stands this frame (1 outside every zone that claims some of it).</summary>
        public float WindShare { get; private set; } = 1f;

        /// <summary>
        /// One sound of the soundscape: either a flat bed weighted by zone or gain, or a standing
        /// 3D source at the point at.
        /// </summary>
        private class Layer
        {
            public string name;
            public SoundZone zone;
            public bool standing;
            public Vector3 at;
            public float carries;
            public Func<AudioClip> clip;
            public Func<float> volume;
            /// <summary>
            /// Null means the zone's own Gain is used.
            /// </summary>
            public Func<Vector3, float> gain;
            public bool hushed;
            public AudioSource source;
            /// <summary>
            /// The eased volume, handed to the source while it is above 0.002.
            /// </summary>
            public float level;
        }
    }
}
