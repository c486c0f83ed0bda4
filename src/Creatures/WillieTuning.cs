/*
 * Holds every number Willie's behaviour reads, as one ScriptableObject shared by all callers.
 * Load() looks the asset up in Resources on its first call, falls back to a fresh instance
 * carrying the field defaults below, and caches whichever it got in a static. ResetStatics clears
 * that static at subsystem registration, so each play session looks the asset up again. Many
 * settings come in pairs, a normal value and a "hunt" value, so the pace and trick timings can
 * tighten during the hunt.
 */
using UnityEngine;
using Husk.Core;
using Husk.Net;

namespace Husk.Creatures
{
    /// <summary>
    /// Willie's tuning: every number he fights with. The asset named WillieTuning in
    /// Resources carries the designer's values; without it, the built-in defaults
    /// below apply.
    /// </summary>
    [CreateAssetMenu(fileName = "WillieTuning", menuName = "HUSK/Willie Tuning")]
    public class WillieTuning : ScriptableObject
    {
        /// <summary>
        /// Null until the first Load(); after that, every caller gets this same instance, so a
        /// change made to it at run time is seen by all of them.
        /// </summary>
        static WillieTuning loaded;

        /// <summary>
        /// Clears the cache when play starts, so Load() never hands back an instance
        /// left over from an earlier session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { loaded = null; }

        /// <summary>The tuning for this run: the asset, else built-ins.</summary>
        public static WillieTuning Load()
        {
            if (loaded == null) loaded = Resources.Load<WillieTuning>("WillieTuning");
            // Resources.Load gives null when no asset named WillieTuning exists, so this instance
            // holds the defaults written below; it is not saved as an asset.
            if (loaded == null) loaded = CreateInstance<WillieTuning>();
            return loaded;
        }

        /// <summary>
        /// Each [Min] only clamps a value typed in the inspector, one field at a time, so nothing
        /// here keeps a latest value at or above its earliest partner.
        /// </summary>
        [Header("Waking")]
        [Tooltip("If nobody picks up the brass steam whistle first, he wakes by himself between these many seconds after a player first goes out of the house (0.32.1, owner answer 176; it used to be seconds into the run).")]
        [Min(0f)] public float wakeEarliestSeconds = 300f;
        [Min(0f)] public float wakeLatestSeconds = 600f;
        [Tooltip("The long whistle blast as he wakes: he stands still this long before he moves (seconds).")]
        [Min(0.5f)] public float wakeSeconds = 3.5f;

        [Header("On foot (the slowest cryptid: keep moving and you stay ahead)")]
        [Tooltip("Walking after a player he can see (metres a second). A player walks at about 2.6 and runs at about 4.4.")]
        [Min(0.5f)] public float walkSpeed = 3.0f;
        [Tooltip("Strolling about, whistling, with nobody to see (metres a second).")]
        [Min(0.3f)] public float wanderSpeed = 1.6f;
        [Tooltip("Each stroll goes this far at most (metres).")]
        [Min(5f)] public float wanderRadius = 35f;
        [Tooltip("He notices a player in the moonlight this far away (metres; the map is 800 across).")]
        [Min(10f)] public float noticeDistance = 450f;
        [Tooltip("He changes to another player only if they are this much nearer than the one he is after (metres).")]
        [Min(0f)] public float switchMargin = 6f;

        [Header("The steamboat dash")]
        [Tooltip("Further than this from his target, the boat pops in under him and he rides it (metres).")]
        [Min(16f)] public float dashStartDistance = 45f;
        [Tooltip("The same during the hunt (8 of the 11 parts on the Cessna).")]
        [Min(16f)] public float huntDashStartDistance = 30f;
        [Tooltip("Riding the boat (metres a second).")]
        [Min(1f)] public float dashSpeed = 9.0f;
        [Tooltip("The same during the hunt.")]
        [Min(1f)] public float huntDashSpeed = 12.0f;
        [Tooltip("He springs off the boat this close to his target (metres).")]
        [Min(3f)] public float hopOffDistance = 15f;
        [Tooltip("How long the boat takes to pop in, in its puff of cloud, before it moves (seconds).")]
        [Min(0.1f)] public float boatPopSeconds = 0.6f;
        [Tooltip("How long the spring off the boat takes (seconds); the boat shoots up into the sky meanwhile.")]
        [Min(0.1f)] public float hopOffSeconds = 0.7f;
        [Tooltip("A ride lasts at most this long (seconds).")]
        [Min(2f)] public float dashMaxSeconds = 30f;
        [Tooltip("After a ride, the next one waits at least this long (seconds).")]
        [Min(0f)] public float dashGapSeconds = 20f;
        [Tooltip("The same during the hunt.")]
        [Min(0f)] public float huntDashGapSeconds = 7f;

        [Header("Attacks and tricks (only near his target)")]
        [Tooltip("He tries a trick only with his target this close (metres).")]
        [Min(2f)] public float attackRange = 16f;
        [Tooltip("Seconds between one trick and the next.")]
        [Min(0.5f)] public float attackGapSeconds = 4.5f;
        [Tooltip("The same during the hunt.")]
        [Min(0.5f)] public float huntAttackGapSeconds = 3.0f;
        [Tooltip("The same trick is not used again within this long (seconds).")]
        [Min(0f)] public float sameTrickGapSeconds = 10f;

        [Header("The anchor")]
        [Tooltip("The anchor falls on a player between these distances from him (metres).")]
        [Min(0f)] public float anchorMinRange = 3f;
        [Min(1f)] public float anchorMaxRange = 16f;
        [Tooltip("From the start of the anchor trick to his arm pointing up at the sky, when the circle appears (seconds; his ThrowAnchor clip: WillieClips.AnchorCallSeconds).")]
        [Min(0f)] public float anchorCallSeconds = 0.45f;
        [Tooltip("The shadow circle grows this long before the anchor lands (seconds): the warning to step out of it.")]
        [Min(0.3f)] public float anchorWarningSeconds = 1.2f;
        [Tooltip("The circle's radius (metres). Anyone in it when the anchor lands is hit.")]
        [Min(0.5f)] public float anchorRadius = 1.6f;
        [Tooltip("Health the anchor takes (out of 100).")]
        [Min(0f)] public float anchorDamage = 45f;
        [Tooltip("How often the anchor is picked, against the other tricks (weights).")]
        [Min(0f)] public float anchorWeight = 2f;
        [Tooltip("The anchor's weight during the hunt.")]
        [Min(0f)] public float huntAnchorWeight = 5f;
        [Tooltip("Seconds before the anchor can be used again.")]
        [Min(0f)] public float anchorGapSeconds = 14f;
        [Tooltip("The same during the hunt.")]
        [Min(0f)] public float huntAnchorGapSeconds = 6f;

        [Header("The knife")]
        [Tooltip("He stabs a player this close (metres).")]
        [Min(0.5f)] public float knifeReach = 1.8f;
        [Tooltip("From whipping it out to the stab (seconds).")]
        [Min(0.1f)] public float knifeWindupSeconds = 0.5f;
        [Tooltip("Health a stab takes.")]
        [Min(0f)] public float knifeDamage = 22f;
        [Min(0f)] public float knifeWeight = 3f;

        [Header("The pie, the bomb, the banana peel and the tacks (thrown)")]
        [Tooltip("Thrown things reach this far (metres).")]
        [Min(2f)] public float throwRange = 12f;
        [Tooltip("From reaching behind his back to letting go (seconds).")]
        [Min(0.1f)] public float throwWindupSeconds = 0.45f;
        [Tooltip("A thrown pie flies this fast (metres a second).")]
        [Min(2f)] public float pieSpeed = 14f;
        [Tooltip("The pie misses a player who got this much further than the throw's reach before it landed (metres).")]
        [Min(0f)] public float pieSlack = 2.5f;
        [Tooltip("How long the screen stays white (seconds; it clears over the last third).")]
        [Min(0.5f)] public float pieSeconds = 3.5f;
        [Min(0f)] public float pieWeight = 2f;
        [Tooltip("The bomb rolls this fast (metres a second) to where its player stood.")]
        [Min(1f)] public float bombRollSpeed = 6f;
        [Tooltip("Its fuse burns this long after it stops (seconds).")]
        [Min(0f)] public float bombFuseSeconds = 0.8f;
        [Tooltip("Anyone this close when it goes off is hit (metres).")]
        [Min(0.5f)] public float bombRadius = 2.6f;
        [Tooltip("Health the bomb takes.")]
        [Min(0f)] public float bombDamage = 10f;
        [Tooltip("How long the sooty view lasts (seconds).")]
        [Min(0.3f)] public float sootSeconds = 2.5f;
        [Min(0f)] public float bombWeight = 2f;
        [Tooltip("The peel lands this many seconds' walk ahead of the player.")]
        [Min(0f)] public float peelLeadSeconds = 0.8f;
        [Tooltip("Stepping this close to the peel slips you (metres).")]
        [Min(0.2f)] public float peelReach = 0.7f;
        [Tooltip("How long a slip holds you (seconds).")]
        [Min(0.2f)] public float slipSeconds = 1.1f;
        [Tooltip("A peel nobody stepped on goes after this long (seconds).")]
        [Min(1f)] public float peelLastsSeconds = 30f;
        [Min(0f)] public float peelWeight = 1.5f;
        [Tooltip("The tacks lie in a patch this wide (radius, metres), this many seconds' walk ahead of the player.")]
        [Min(0.5f)] public float tacksRadius = 2.4f;
        [Min(0f)] public float tacksLeadSeconds = 0.6f;
        [Tooltip("Walking over the tacks, you go at this share of your speed.")]
        [Range(0.1f, 1f)] public float tacksSlowShare = 0.45f;
        [Tooltip("The tacks go after this long (seconds).")]
        [Min(1f)] public float tacksLastSeconds = 25f;
        [Min(0f)] public float tacksWeight = 1.5f;

        [Header("The arm round the corner")]
        [Tooltip("His arm stretches round a corner to a player he cannot see within this reach (metres).")]
        [Min(1f)] public float grabReach = 6f;
        [Tooltip("From the arm starting to stretch to the grab (seconds).")]
        [Min(0.1f)] public float grabWindupSeconds = 0.8f;
        [Tooltip("Health the grab takes.")]
        [Min(0f)] public float grabDamage = 8f;
        [Min(0f)] public float grabWeight = 3f;

        [Header("Cartoon tricks with the world")]
        [Tooltip("He squeezes through a fence when walking round it would take this many times the straight way (or more).")]
        [Min(1.1f)] public float squeezeDetour = 2f;
        [Tooltip("Squeezing through takes this long (seconds).")]
        [Min(0.2f)] public float squeezeSeconds = 1.2f;
        [Tooltip("He runs on over the creek in mid-air when his target is across it and he is this close to its edge (metres).")]
        [Min(1f)] public float airRunNearEdge = 25f;
        [Tooltip("Running on air (metres a second), until he looks down.")]
        [Min(1f)] public float airRunSpeed = 4.5f;

        [Header("Sounds")]
        [Tooltip("His whistling is heard this far away, faint at the edge (metres): a long, gentle fall-off.")]
        [Min(20f)] public float whistleHeardDistance = 320f;
        [Tooltip("Within this the whistling is at full loudness (metres).")]
        [Min(0.5f)] public float whistleFullDistance = 6f;
        [Tooltip("The wake blast is heard across the whole map (metres).")]
        [Min(50f)] public float blastHeardDistance = 900f;
        [Tooltip("He laughs every this many seconds or so (from earliest to latest) while someone is near.")]
        [Min(1f)] public float laughGapEarliest = 14f;
        [Min(1f)] public float laughGapLatest = 30f;
        [Tooltip("A laugh is heard within this (metres).")]
        [Min(5f)] public float laughHeardDistance = 60f;
        [Tooltip("This share of his laughs come from the wrong direction.")]
        [Range(0f, 1f)] public float laughWrongShare = 0.35f;
    }
}
