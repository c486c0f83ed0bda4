/*
 * Holds every tunable number for the mimic as a ScriptableObject asset, plus a cached loader and
 * two forest helpers that hand off to DenseForest. Load returns one shared instance: the Resources
 * asset named "MimicTuning" if there is one, otherwise a fresh instance carrying the field
 * defaults below. The cache is cleared at subsystem registration, so each play session looks the
 * asset up again. The fields are grouped by header: the true form, the screech, taking and wearing
 * a skin, lures, figure calls, food, and recorded voices. The [Min] and [Range] attributes bound
 * each value only in the inspector.
 */
using Husk.World;
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>The mimic's tunable numbers, one place so nothing in it is hard-coded.</summary>
    [CreateAssetMenu(menuName = "HUSK/Mimic Tuning", fileName = "MimicTuning")]
    public class MimicTuning : ScriptableObject
    {
        /// <summary>
        /// The instance every Load call returns. Being static, it lasts across scene loads for the
        /// whole session.
        /// </summary>
        static MimicTuning loaded;

        /// <summary>
        /// With domain reload off, statics keep their values between editor play sessions. Clearing
        /// the cache here makes the first Load of a session fetch the asset again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => loaded = null;

        public static MimicTuning Load()
        {
            // Resources.Load returns null when no Resources folder holds an asset by that name,
            // which leads to the fallback below.
            if (loaded == null) loaded = Resources.Load<MimicTuning>("MimicTuning");
            // The fallback instance has the defaults written below and is cached too, so later
            // calls return the same object and the game still runs without the asset.
            if (loaded == null) loaded = CreateInstance<MimicTuning>();
            return loaded;
        }

        /// <summary>Somewhere in the dense forest, by the coordinate test.</summary>
        public bool InDenseForest(Vector3 p) => DenseForest.IsInDenseForest(p);

        /// <summary>The nearest forest centre at the height it is at; where it is, if there is none.</summary>
        public Vector3 NearestHome(Vector3 from)
        {
            // The height of from is kept, so the target differs from from only across the ground.
            // For example, from (0,5,0) with a centre at (10,0,3) gives (10,5,3). With no centre
            // at all it returns from, so the caller is already "home".
            return DenseForest.TryNearestCentre(from, out Vector3 c) ? new Vector3(c.x, from.y, c.z) : from;
        }

        // ---------- the true form ----------

        [Header("True form")]
        [Tooltip("Ambling about its home (metres a second; its Walk clip is made for 1.0).")]
        [Min(0.3f)] public float wanderSpeed = 1.0f;
        // owner, 2026-11-21: with one in each forest, each is slower (was 5.5): a player running
        // (4.4) only just loses ground to it.
        [Tooltip("Going for a player in its forest (its Charge clip is made for 5.5). Owner, question 109: " +
                 "with one in each forest, each is slower (was 5.5): a player running (4.4) only just loses " +
                 "ground to it.")]
        [Min(1)] public float chargeSpeed = 4.8f;
        /// <summary>
        /// Against a running player at 4.4, the 4.8 charge gains 0.4 m/s, while the 7.5 hunt gains
        /// 3.1 m/s. At the hunt pace, a 70 m lead is closed in about 23 seconds.
        /// </summary>
        [Tooltip("During the hunt (its Hunt clip is made for 7.0; was 7 before there were two).")]
        [Min(1)] public float huntSpeed = 7.5f;
        /// <summary>
        /// Outside the hunt, this is used in place of huntNoticeDistance.
        /// </summary>
        [Tooltip("It notices a player in its forest this far away (metres).")]
        [Min(3)] public float noticeDistance = 25f;
        [Tooltip("During the hunt it notices them this far away (metres).")]
        [Min(3)] public float huntNoticeDistance = 70f;
        /// <summary>
        /// When the true form strikes; disguisedStrikeReach below covers strikes made in a skin
        /// during the hunt.
        /// </summary>
        [Tooltip("It strikes a player this close (metres).")]
        [Min(0.5f)] public float strikeReach = 1.6f;
        /// <summary>
        /// Against 100 health, two strikes take 90 and a third goes past 100.
        /// </summary>
        [Tooltip("Health one strike takes (out of 100).")]
        [Min(1)] public float strikeDamage = 45f;
        /// <summary>
        /// Two hunt strikes take 140, more than the full 100.
        /// </summary>
        [Tooltip("During the hunt one strike takes this much.")]
        [Min(1)] public float huntStrikeDamage = 70f;
        [Tooltip("During the hunt, seconds between strikes (owner, 2026-11-22: \"extremly aggro\" once 8 of " +
                 "the 11 parts are on).")]
        [Min(0.3f)] public float huntStrikeEverySeconds = 1.3f;
        [Tooltip("During the hunt it leaves its forest after a player in the moonlight, and gives up only " +
                 "past this far (metres) or at the house.")]
        [Min(10)] public float huntChaseDistance = 160f;
        /// <summary>
        /// Outside the hunt, this is used in place of huntStrikeEverySeconds.
        /// </summary>
        [Tooltip("Seconds between strikes (owner, question 109: longer gaps between its attacks now there " +
                 "are two; was 1.6).")]
        [Min(0.3f)] public float strikeEverySeconds = 3.0f;
        /// <summary>
        /// It adds to the wait only before the first strike on someone; later strikes follow the
        /// strike gap.
        /// </summary>
        [Tooltip("When it first goes for someone it screeches, and waits at least this long before its first " +
                 "strike (seconds).")]
        [Min(0)] public float firstStrikeDelay = 1.5f;

        [Header("The screech (owner, question 109: \"screeches to let you know its close to you\")")]
        [Tooltip("It screeches while a player who is up is this close to it, in its true form (metres).")]
        [Min(2f)] public float screechDistance = 22f;
        /// <summary>
        /// Nothing here keeps screechGapMin at or below screechGapMax. Each is only floored at 1,
        /// so the pair must be set in order by hand.
        /// </summary>
        [Tooltip("Shortest gap between screeches (seconds). Each gap is drawn afresh between this and the longest.")]
        [Min(1)] public float screechGapMin = 9f;
        [Tooltip("Longest gap between screeches (seconds).")]
        [Min(1)] public float screechGapMax = 16f;
        /// <summary>
        /// This is much farther than screechDistance, so players well out of screeching range still
        /// hear it.
        /// </summary>
        [Tooltip("How far off a screech is heard (metres).")]
        [Min(5)] public float screechHeardDistance = 70f;

        // ---------- the skin ----------

        [Header("Taking a skin")]
        [Tooltip("It goes to a player who is down this close to it (metres) and takes their skin.")]
        [Min(1)] public float copyNotice = 12f;
        [Tooltip("How long taking the skin takes, once it is beside them (seconds; the Copy clip).")]
        [Min(0.2f)] public float copySeconds = 2.0f;

        [Header("In a skin (anywhere on the map)")]
        [Tooltip("It keeps about this far from the player it follows, as a friend would (metres).")]
        [Min(1)] public float followDistance = 3.5f;
        /// <summary>
        /// This equals the players' walk, and catchUpSpeed below equals their run.
        /// </summary>
        [Tooltip("Walking after them (metres a second; the players' Walk is 2.4).")]
        [Min(0.5f)] public float followSpeed = 2.4f;
        [Tooltip("Catching up when far behind (the players' Run is 4.4).")]
        [Min(0.5f)] public float catchUpSpeed = 4.4f;
        /// <summary>
        /// It sits between followDistance (3.5) and this 14 m. Beyond 14 m it moves at
        /// catchUpSpeed; nearer than that, at followSpeed.
        /// </summary>
        [Tooltip("Further than this from them, it runs to catch up (metres).")]
        [Min(2)] public float catchUpDistance = 14f;
        [Tooltip("Standing within this of them, it looks at them (metres).")]
        [Min(1)] public float stareDistance = 7f;

        [Header("Talking in their voice (owner, 2026-11-21: sell the idea that it is a real player)")]
        [Tooltip("Shortest gap between lines of its own (seconds). Each gap is drawn afresh between this and " +
                 "the longest.")]
        [Min(1)] public float lineGapMin = 12f;
        [Tooltip("Longest gap between lines of its own (seconds).")]
        [Min(2)] public float lineGapMax = 40f;
        /// <summary>
        /// Worked through: with a player within 8 m, the 12 to 40 second gaps scaled by 0.55 become
        /// 6.6 to 22 seconds.
        /// </summary>
        [Tooltip("A player this close (metres): the gaps are shorter.")]
        [Min(1)] public float closeDistance = 8f;
        [Tooltip("How much shorter the gaps are with a player that close.")]
        [Range(0.1f, 1)] public float closeGapScale = 0.55f;
        [Tooltip("Someone must be this close for it to say a line of its own (metres).")]
        [Min(2)] public float speakDistance = 16f;
        [Tooltip("Nobody may have spoken for this long before it says a line of its own (seconds).")]
        [Min(0)] public float quietBeforeLineSeconds = 2f;
        /// <summary>
        /// Inside 4 m, facing does not matter. Between 4 and 18 m, the facingAngle test below also
        /// has to pass.
        /// </summary>
        [Tooltip("A player talking within this (metres) is talking to it, wherever they look.")]
        [Min(0.5f)] public float answerCloseDistance = 4f;
        [Tooltip("A player talking within this (metres) and facing it is talking to it.")]
        [Min(1)] public float answerDistance = 18f;
        /// <summary>
        /// This is the angle between where the player looks and the direction to the mimic.
        /// </summary>
        [Tooltip("Facing it: within this angle of where they look (degrees).")]
        [Range(5, 90)] public float facingAngle = 35f;
        [Tooltip("How often it answers someone who talked to it (0 to 1): not every time.")]
        [Range(0, 1)] public float answerChance = 0.7f;
        /// <summary>
        /// This is separate from the voice recorder's clipGapSeconds (0.4), which decides where one
        /// stored phrase ends.
        /// </summary>
        [Tooltip("A pause this long after the last word means they have stopped talking (seconds).")]
        [Min(0.1f)] public float talkEndSeconds = 0.45f;
        [Tooltip("The shortest pause before it answers, after they stop (seconds).")]
        [Min(0)] public float replyPauseMin = 0.6f;
        /// <summary>
        /// Like the other min and max pairs here, replyPauseMin and replyPauseMax are not checked
        /// against each other.
        /// </summary>
        [Tooltip("The longest pause before it answers (seconds).")]
        [Min(0)] public float replyPauseMax = 1.8f;
        [Tooltip("During the hunt, in a skin it also strikes a player this close (metres).")]
        [Min(0.5f)] public float disguisedStrikeReach = 1.4f;

        [Header("In a skin: acting like a person (owner, question 115: \"Search and drift\"; MimicDisguise)")]
        [Tooltip("It tags along this far from the friend it is with, at the least (metres). Each time it picks " +
                 "a new place beside them.")]
        [Min(1)] public float tagDistanceMin = 3.5f;
        /// <summary>
        /// Each new spot beside the friend is at a distance between 3.5 and 7 m.
        /// </summary>
        [Tooltip("And at the most (metres).")]
        [Min(1)] public float tagDistanceMax = 7f;
        [Tooltip("It changes which player it tags along with after at least this long (seconds).")]
        [Min(1)] public float switchSecondsMin = 24f;
        [Tooltip("And at the most (seconds).")]
        [Min(1)] public float switchSecondsMax = 38f;
        [Tooltip("Every so often (this to beatSecondsMax seconds) it decides afresh what to do: keep tagging " +
                 "along, search somewhere, or stand apart.")]
        [Min(1)] public float beatSecondsMin = 8f;
        /// <summary>
        /// This shares the tooltip on beatSecondsMin; each beat is spaced between the two values.
        /// </summary>
        [Min(1)] public float beatSecondsMax = 15f;
        [Tooltip("At each of those moments, the chance it goes to search a place where things lie (0 to 1).")]
        [Range(0, 1)] public float searchChance = 0.30f;
        [Tooltip("At each of those moments, the chance it stands apart from the group for a while, looking " +
                 "about (0 to 1).")]
        [Range(0, 1)] public float apartChance = 0.15f;
        [Tooltip("It searches places within this distance of the friend it is with (metres).")]
        [Min(5)] public float searchRadius = 30f;
        [Tooltip("How long it crouches and looks about at a place (seconds), at the least.")]
        [Min(0.5f)] public float searchSecondsMin = 4f;
        /// <summary>
        /// This is the upper end of a search's crouch time. Only the minimum above carries a
        /// tooltip.
        /// </summary>
        [Min(0.5f)] public float searchSecondsMax = 8f;
        [Tooltip("The chance it picks something up at the end of a search (it crouches low for a moment).")]
        [Range(0, 1)] public float pickUpChance = 0.35f;
        [Tooltip("Standing apart, it keeps this far from the group (metres).")]
        [Min(2)] public float apartDistance = 10f;
        [Tooltip("It looks again at what the friend it is with is doing (crouched, lighter lit) only every so " +
                 "often (seconds, at the least).")]
        [Min(1)] public float copyGapMin = 6f;
        /// <summary>
        /// This is the upper end of the copying gap, paired with copyGapMin.
        /// </summary>
        [Min(1)] public float copyGapMax = 14f;
        [Tooltip("When it looks, the chance it copies them (0 to 1): never in lockstep.")]
        [Range(0, 1)] public float copyChance = 0.55f;
        [Tooltip("How much of its friend's habit of standing about it takes on at each beat (1: as often as " +
                 "they stand still; owner, 2026-11-22: play like the player it took over).")]
        [Range(0, 2)] public float idleScale = 0.6f;

        [Header("In a skin: leading you astray (owner, question 116: \"Leads you astray\")")]
        [Tooltip("The first lure comes no sooner than this after it took the skin (seconds).")]
        [Min(0)] public float lureFirstSeconds = 75f;
        /// <summary>
        /// Attributes on a field declaration with two names apply to both, so lureGapMin and
        /// lureGapMax each get Min(5) and this tooltip. The same holds for the look-back pair
        /// below.
        /// </summary>
        [Tooltip("Then one every this many seconds at the least (each gap drawn afresh): now and then, not " +
                 "constantly.")]
        [Min(5)] public float lureGapMin = 110f, lureGapMax = 180f;
        [Tooltip("It only calls when a player is this close to it (metres).")]
        [Min(2)] public float lureStartDistance = 20f;
        [Tooltip("It leads them to its forest or a river hot spot no further off than this (metres); " +
                 "otherwise it waits for a better moment.")]
        [Min(10)] public float lureMaxDistance = 260f;
        [Tooltip("Walking off while it leads (metres a second; the players' Walk is 2.4).")]
        [Min(0.5f)] public float lureSpeed = 2.6f;
        [Tooltip("It stops and looks back every this many seconds, at the least.")]
        [Min(1)] public float lookBackEveryMin = 7f, lookBackEveryMax = 11f;
        [Tooltip("And looks back this long (seconds).")]
        [Min(0.2f)] public float lookBackSeconds = 2f;
        /// <summary>
        /// This is wider than lureStartDistance (20), so a player who started close can drop back
        /// some way and still count as following.
        /// </summary>
        [Tooltip("A player this close to it counts as following (metres).")]
        [Min(2)] public float lureFollowDistance = 35f;
        [Tooltip("With nobody following for this long, it gives up the lure and goes back to the group " +
                 "(seconds).")]
        [Min(1)] public float lureLoseSeconds = 12f;
        /// <summary>
        /// This only matters once it reaches its forest. At a river hot spot it waits out
        /// lureRiverWaitSeconds instead.
        /// </summary>
        [Tooltip("A follower this close when it reaches its forest: it is the forest mimic again (metres).")]
        [Min(2)] public float lureRevealDistance = 18f;
        [Tooltip("At a river hot spot it waits this long, looking back, before it goes back to the group " +
                 "(seconds).")]
        [Min(0)] public float lureRiverWaitSeconds = 8f;

        [Header("In a skin: calling the figure (owner, question 116: \"Calls the figure\")")]
        [Tooltip("Near the house, with the friend it is with this close (metres), it calls the figure to them.")]
        [Min(2)] public float figureCallReach = 15f;
        [Tooltip("The first call comes no sooner than this after it took the skin (seconds).")]
        [Min(0)] public float figureCallFirstSeconds = 30f;
        /// <summary>
        /// These two fields share Min(5) and this tooltip, the same way as the lure gaps above.
        /// </summary>
        [Tooltip("Then at most one call every this many seconds (each gap drawn afresh).")]
        [Min(5)] public float figureCallGapMin = 60f, figureCallGapMax = 110f;

        [Header("Food (owner, 2026-11-20: the counter is dropping food for it)")]
        [Tooltip("Food dropped this close to it (metres) draws it, whatever it is doing.")]
        [Min(1)] public float foodNotice = 10f;
        [Tooltip("It eats this close to the food (metres).")]
        [Min(0.3f)] public float eatReach = 1.1f;
        [Tooltip("Going to the food (metres a second).")]
        [Min(0.5f)] public float toFoodSpeed = 3.0f;
        [Tooltip("How long it eats (seconds).")]
        [Min(0.5f)] public float eatSeconds = 4.0f;

        /// <summary>
        /// This is the length of the true form's part of a reveal, which comes after the disguise's
        /// own RevealStart.
        /// </summary>
        [Tooltip("The true form's Reveal clip, after the disguise's RevealStart (seconds).")]
        [Min(0.2f)] public float revealTrueSeconds = 1.6f;

        // ---------- living ----------

        [Tooltip("Back home, it leaves players alone this long (seconds).")]
        [Min(0)] public float calmSeconds = 45f;
        /// <summary>
        /// This caps any single goal, so a path that never arrives cannot hold the mimic forever.
        /// </summary>
        [Tooltip("Gives up on any one goal after this long (seconds): a path that never arrives.")]
        [Min(5)] public float maxGoalSeconds = 60f;

        /// <summary>
        /// MimicVoices closes a player's open phrase when a frame arrives more than clipGapSeconds
        /// (0.4) after the one before it. A gap between its 0.25 s pause and 0.4 s is kept as pause
        /// frames instead. For example, a 0.3 s gap is stored as round(0.3/0.02) − 1 = 14.
        /// </summary>
        [Header("Voices (owner, 2026-11-18: kept in the server's memory only, never saved)")]
        [Tooltip("A pause this long ends one recorded clip (seconds).")]
        [Min(0.1f)] public float clipGapSeconds = 0.4f;
        /// <summary>
        /// MimicVoices turns this into a minimum of (int)(1.0/0.02) = 50 frames. A phrase with
        /// fewer frames left after trimming silence from its ends is dropped.
        /// </summary>
        [Tooltip("Phrases shorter than this once their silence is trimmed are not kept (seconds).")]
        [Min(0.1f)] public float minClipSeconds = 1.0f;
        /// <summary>
        /// This gives (int)(4.0/0.02) = 200 frames. An open phrase that reaches 200 frames is
        /// closed, and the next frame starts a new one.
        /// </summary>
        [Tooltip("Clips are cut at this length (seconds).")]
        [Min(0.5f)] public float maxClipSeconds = 4.0f;
        /// <summary>
        /// When a player has more clips than this, the clip with the lowest clarity is removed; on
        /// a tie, the one heard earliest goes. A value of 0 is still treated as 1.
        /// </summary>
        [Tooltip("How many phrases it keeps of each player (the clearest).")]
        [Min(1)] public int clipsPerPlayer = 36;
        /// <summary>
        /// A frame counts as silent if it is null, shorter than two bytes, or starts with the codec
        /// byte 2 and has at most this many bytes after it. So a 13-byte frame is silent and a
        /// 14-byte one is voiced. Silent frames inside a kept phrase lower its clarity.
        /// </summary>
        [Tooltip("An Opus voice frame this small (bytes) or smaller is silence: trimmed off the ends of a phrase.")]
        [Min(0)] public int silentFrameBytes = 12;
    }
}
