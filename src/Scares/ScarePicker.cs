using System;
using System.Collections.Generic;

namespace Husk.Scares
{
    /// <summary>
    /// One scare the house can perform, and what it costs.
    /// </summary>
    public class ScareRule
    {
        /// <summary>Big means it needs high tension before it can happen.</summary>
        public ScareId Id; public bool Big; public int MinItems; public float Cooldown; public float Weight;

        /// <summary>
        /// minItems is stored as MinItems.
        /// </summary>
        public ScareRule(ScareId id, bool big, int minItems, float cooldown, float weight)
        {
            Id = id;
            Big = big;
            MinItems = minItems;
            Cooldown = cooldown;
            Weight = weight;
        }
    }

    /// <summary>
    /// Chooses one. But carefully - a director that fires on a fixed timer
    /// is not scary, it's a metronome. These rules are what make scares land:
    ///
    ///  - Silence first. Every scare needs a quiet stretch before it.
    ///  - Tension is allowed to build, and then something gives.
    ///  - No scare happens twice running.
    ///  - The strongest ones are held back until tension is actually high,
    ///    so they stay rare enough to keep their power.
    ///
    /// A plain class so the rules can be unit tested.
    /// </summary>
    public class ScarePicker
    {
        /// <summary>The finished catalogue, in rough order of how hard they are to earn.</summary>
        public static readonly ScareRule[] Catalogue =
        {
            // SMALL - any moment, once their cooldown and item count allow
            new ScareRule(ScareId.HouseCreak,        false, 0, 40f, 3f),
            new ScareRule(ScareId.CornAtTheWindow,   false, 0, 45f, 3f),
            new ScareRule(ScareId.DistantDoor,       false, 0, 70f, 2f),
            new ScareRule(ScareId.KnockInTheWall,    false, 1, 90f, 2f),
            new ScareRule(ScareId.DoorSlamUpstairs,  false, 1, 120f, 1.5f),
            new ScareRule(ScareId.PhoneRings,        false, 1, 300f, 1f),
            new ScareRule(ScareId.RadioStatic,       false, 2, 240f, 1f),
            new ScareRule(ScareId.MusicBox,          false, 3, 300f, 1f),
            new ScareRule(ScareId.WhisperOutside,    false, 2, 150f, 1.5f),
            new ScareRule(ScareId.LighterBlowsOut,   false, 2, 150f, 1.5f),

            // BIG - only eligible once tension clears the big threshold
            new ScareRule(ScareId.GrowlBehindYou,    true, 3, 200f, 2f),
            new ScareRule(ScareId.DoorSlamsShut,     true, 2, 200f, 1.5f),
            new ScareRule(ScareId.LaughterInTheHouse,true, 4, 300f, 1f),
            new ScareRule(ScareId.ItCallsAName,      true, 5, 400f, 1f),
        };

        readonly ScareTuning tuning;
        readonly Random random;
        ScareId? previous;
        readonly Dictionary<ScareId, float> lastFired = new Dictionary<ScareId, float>();
        /// <summary>
        /// Negative infinity means never. Now minus it is positive infinity, so every gap check
        /// passes before the first scare.
        /// </summary>
        float lastScareAt = float.NegativeInfinity;
        float lastBigAt = float.NegativeInfinity;

        public ScarePicker(ScareTuning tuning, Random random)
        {
            this.tuning = tuning;
            this.random = random;
        }

        /// <summary>
        /// Before any scare, the wait counts from the start of the run.
        /// </summary>
        public float SecondsSinceLastScare(float now) => float.IsNegativeInfinity(lastScareAt) ? now : now - lastScareAt;

        /// <summary>0..1 - items found, time since the last scare, growth nearby
        /// and darkness, each weighted by the tuning.</summary>
        public float Tension(float now, int itemsFound, int totalItems, float growthNearby, float darkness)
        {
            // A totalItems of zero or less gives no items share rather than dividing by it.
            float items = totalItems <= 0 ? 0f : Clamp01((float)itemsFound / totalItems);
            float anticipation = Clamp01(SecondsSinceLastScare(now) / Math.Max(1f, tuning.secondsToFullAnticipation));
            // With the default weights, 4 of 8 items gives 0.225, 45 of 90 seconds gives 0.1,
            // growth 0.5 gives 0.125 and full darkness gives 0.1, for a tension of 0.55.
            return Clamp01(tuning.fromItems * items
                + tuning.fromTimeSinceLastScare * anticipation
                + tuning.fromGrowthNearby * Clamp01(growthNearby)
                + tuning.fromDarkness * Clamp01(darkness));
        }

        /// <summary>Asked every think: returns the scare to stage now, or null.</summary>
        public ScareId? Consider(float now, float tension, int itemsFound)
        {
            bool rapid = tuning.testRapidFire;
            if (!rapid)
            {
                if (now < tuning.quietStartSeconds) return null;
                if (now - lastScareAt < tuning.minSecondsBetweenScares) return null;
                // The chance to go ahead is chanceAtFullTension x (0.25 + 0.75 x tension). With
                // the default 0.75 that is 0.41 at tension 0.4, and still 0.19 at zero tension.
                if (random.NextDouble() > tuning.chanceAtFullTension * (0.25f + 0.75f * tension)) return null;
            }
            else if (now - lastScareAt < 3f)
            {
                return null;
            }

            // a big scare reads tension as if only the last BIG scare had reset the wait
            float full = Math.Max(1f, tuning.secondsToFullAnticipation);
            float sinceBig = float.IsNegativeInfinity(lastBigAt) ? now : now - lastBigAt;
            // This swaps the anticipation share for one measured from the last big scare. With
            // defaults, tension 0.4, the last scare 18 s ago (0.04) and the last big one over 90 s
            // ago (0.2) give 0.4 + 0.2 x (1 - 0.2) = 0.56, enough to clear 0.45.
            float bigTension = tension + tuning.fromTimeSinceLastScare * (Clamp01(sinceBig / full) - Clamp01(SecondsSinceLastScare(now) / full));
            bool bigAllowed = rapid || (bigTension >= tuning.bigScareTension && now - lastBigAt >= tuning.minSecondsBetweenBigScares);

            float total = 0f;
            foreach (ScareRule rule in Catalogue)
                if (Allowed(rule, now, itemsFound, bigAllowed, rapid)) total += rule.Weight;
            // When nothing is eligible there is no scare, and no state changes.
            if (total <= 0f) return null;

            // The draw is weighted in catalogue order. With only HouseCreak (3) and DistantDoor
            // (2) eligible, rolls below 3 of 5 give the creak, 60% of the time.
            float roll = (float)random.NextDouble() * total;
            foreach (ScareRule rule in Catalogue)
            {
                if (!Allowed(rule, now, itemsFound, bigAllowed, rapid)) continue;
                roll -= rule.Weight;
                if (roll <= 0f) return Fire(rule, now);
            }
            // This is reached only when float rounding leaves the roll just above zero after the
            // last rule.
            return null;
        }

        bool Allowed(ScareRule rule, float now, int itemsFound, bool bigAllowed, bool rapid)
        {
            if (rule.Big && !bigAllowed) return false;
            // No scare happens twice running, even in rapid fire.
            if (previous == rule.Id) return false;
            if (rapid) return true;
            if (itemsFound < rule.MinItems) return false;
            // A scare that has never fired has no cooldown to wait out.
            return !lastFired.TryGetValue(rule.Id, out float at) || now - at >= rule.Cooldown;
        }

        ScareId Fire(ScareRule rule, float now)
        {
            lastFired[rule.Id] = now;
            lastScareAt = now;
            // Only big scares reset the big-scare gap. NoteOutside below moves neither that nor
            // previous.
            if (rule.Big) lastBigAt = now;
            previous = rule.Id;
            return rule.Id;
        }

        public void NoteOutside(float now) { lastScareAt = now; }

        public void NoteFired(ScareId id, float now)
        {
            // Ids are unique in the catalogue, so this records once, and an id not listed records
            // nothing.
            foreach (ScareRule rule in Catalogue)
                if (rule.Id == id) Fire(rule, now);
        }

        public static bool IsBig(ScareId id)
        {
            foreach (ScareRule rule in Catalogue)
                if (rule.Id == id) return rule.Big;
            // An id missing from the catalogue is treated as small.
            return false;
        }

        static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    }

    /// <summary>
    /// Settings every scare staging reads.
    /// </summary>
    [UnityEngine.CreateAssetMenu(menuName = "HUSK/Scare Tuning", fileName = "ScareTuning")]
    public class ScareTuning : UnityEngine.ScriptableObject
    {
        [UnityEngine.Header("Testing")]
        [UnityEngine.Tooltip("Tick to skip the quiet start and make scares come thick and fast, to hear them all quickly. Untick before real play.")]
        public bool testRapidFire;

        [UnityEngine.Header("Pacing")]
        [UnityEngine.Tooltip("No scares at all for this many seconds after a run starts. Let the dread build.")]
        [UnityEngine.Min(0f)] public float quietStartSeconds = 120f;
        [UnityEngine.Tooltip("At least this many seconds between one scare and the next.")]
        [UnityEngine.Min(1f)] public float minSecondsBetweenScares = 22f;
        [UnityEngine.Tooltip("At least this many seconds between one BIG scare and the next.")]
        [UnityEngine.Min(1f)] public float minSecondsBetweenBigScares = 100f;
        [UnityEngine.Tooltip("How often the director considers a scare, in seconds (shortest, longest).")]
        public UnityEngine.Vector2 thinkEverySeconds = new UnityEngine.Vector2(4f, 9f);
        [UnityEngine.Tooltip("When it considers one: the chance it goes ahead at full tension (scaled down when calmer).")]
        [UnityEngine.Range(0f, 1f)] public float chanceAtFullTension = 0.75f;
        [UnityEngine.Tooltip("Big scares need at least this much tension.")]
        [UnityEngine.Range(0f, 1f)] public float bigScareTension = 0.45f;
        [UnityEngine.Tooltip("Seconds of dead silence before a big scare lands.")]
        [UnityEngine.Min(0f)] public float silenceBeforeBigScare = 1.5f;

        /// <summary>
        /// The defaults sum to 1, so tension reaches 1 only when every part is at its largest.
        /// </summary>
        [UnityEngine.Header("What raises tension (the four parts add up; each is its largest share)")]
        [UnityEngine.Serialization.FormerlySerializedAs("fromPages")]
        [UnityEngine.Range(0f, 1f)] public float fromItems = 0.45f;
        [UnityEngine.Range(0f, 1f)] public float fromTimeSinceLastScare = 0.2f;
        [UnityEngine.Range(0f, 1f)] public float fromGrowthNearby = 0.25f;
        [UnityEngine.Range(0f, 1f)] public float fromDarkness = 0.1f;
        [UnityEngine.Tooltip("Seconds without a scare until that part of tension is at its largest.")]
        [UnityEngine.Min(1f)] public float secondsToFullAnticipation = 90f;
        [UnityEngine.Tooltip("Growth within this many metres counts as 'nearby'.")]
        [UnityEngine.Min(1f)] public float growthNearbyMetres = 8f;

        [UnityEngine.Header("The figure answers when its corn is burned")]
        [UnityEngine.Tooltip("Chance that burning a patch draws a voice.")]
        [UnityEngine.Range(0f, 1f)] public float burnAnswerChance = 0.18f;
        [UnityEngine.Tooltip("At least this many seconds between two such answers.")]
        [UnityEngine.Min(0f)] public float burnAnswerCooldown = 25f;

        [UnityEngine.Header("The face at the window (owner, 2026-11-22: a copy of the thing appears outside when you stare out)")]
        [UnityEngine.Tooltip("Seconds of looking out of a ground-floor window before it may appear.")]
        [UnityEngine.Min(0.2f)] public float windowStareSeconds = 1.2f;
        [UnityEngine.Tooltip("How close to the window you have to be, in metres (the look is measured to the glass).")]
        [UnityEngine.Min(0.5f)] public float windowStareReach = 3.5f;
        [UnityEngine.Tooltip("Windows higher than this (world height of their middle, metres) do not count: it stands on the ground outside.")]
        public float windowHighestY = 2.8f;
        [UnityEngine.Tooltip("The chance, each long look, that it is there.")]
        [UnityEngine.Range(0f, 1f)] public float windowChance = 0.5f;
        [UnityEngine.Tooltip("At least this many seconds between one face at the window and the next.")]
        [UnityEngine.Min(0f)] public float windowCooldownSeconds = 180f;
        [UnityEngine.Tooltip("Not within this many seconds of any other scare.")]
        [UnityEngine.Min(0f)] public float windowAfterOtherScareSeconds = 20f;
        [UnityEngine.Tooltip("How long it stands there, in seconds.")]
        [UnityEngine.Min(0.2f)] public float windowShowSeconds = 1.3f;
        [UnityEngine.Tooltip("How far outside the glass it stands, in metres.")]
        [UnityEngine.Min(0.3f)] public float windowStandOff = 1.2f;
    }
}
