/*
 * A settings asset in dollars, seconds and minutes that Load finds once in Resources, or makes
 * with the defaults below, and caches. Numbers turns it into the cents and seconds a
 * BlackjackTable runs on. The money, grace, bulb and watch fields are not carried into
 * TableNumbers.
 */
using UnityEngine;

namespace Husk.Cards
{
    /// <summary>
    /// The numbers the table can be played with, one asset a table is made from.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Blackjack Tuning", fileName = "BlackjackTuning")]
    public class BlackjackTuning : ScriptableObject
    {
        [Header("The shoe")]
        [Tooltip("Decks shuffled together in the dealer's shoe.")]
        [Range(1, 8)] public int decks = 6;
        /// <summary>
        /// Passed straight to the Shoe. After each hand's results, the table shuffles once the shoe
        /// reports it needs it.
        /// </summary>
        [Tooltip("The share of the shoe dealt before it is shuffled again between hands (0.75: three quarters, where a dealer puts the cut card).")]
        [Range(0.3f, 0.9f)] public float penetration = 0.75f;

        /// <summary>
        /// Numbers multiplies these by 100, so a minBet of 5 becomes a MinBet of 500 cents, the
        /// same as TableNumbers' own default.
        /// </summary>
        [Header("Bets (dollars)")]
        [Min(1)] public int minBet = 5;
        [Min(1)] public int maxBet = 50;
        /// <summary>
        /// BetUp and BetDown move the seat's bet by this step, then clamp it between the minimum,
        /// the maximum and the seat's balance.
        /// </summary>
        [Tooltip("Bets go up and down in steps of this much.")]
        [Min(1)] public int betStep = 5;

        [Header("Money (dollars)")]
        [Tooltip("What every player has the first time they sit down. Kept on their own PC between runs after that.")]
        [Min(0)] public int startingMoney = 100;

        /// <summary>
        /// Each phase sets Deadline to now plus one of these. Tick moves the table on once now
        /// reaches it.
        /// </summary>
        [Header("Timers (seconds), so one player cannot hold up the table")]
        [Tooltip("To choose a bet and put it down. When it runs out, the hand is dealt to whoever has bet.")]
        [Min(3)] public float betSeconds = 15f;
        [Tooltip("To take or refuse insurance when the dealer shows an ace (no answer is no).")]
        [Min(2)] public float insuranceSeconds = 8f;
        /// <summary>
        /// When this runs out, Tick acts Stand for the active seat.
        /// </summary>
        [Tooltip("For each decision on a hand (hit, stand, double, split). When it runs out the hand stands.")]
        [Min(3)] public float turnSeconds = 15f;
        [Tooltip("Between each card the dealer turns over or draws.")]
        [Min(0.1f)] public float dealerStepSeconds = 0.8f;
        [Tooltip("The results stay on the table this long before the next hand's bets.")]
        [Min(0.5f)] public float resultSeconds = 4f;

        [Header("Safe while sitting (owner answer 192)")]
        [Tooltip("After standing up, nothing can hurt you for this long; then everything is as usual again.")]
        [Min(0)] public float graceSeconds = 4f;

        /// <summary>
        /// Numbers turns minutes into seconds, so 2 becomes 120. Tick only sets LastHand when the
        /// value is above zero.
        /// </summary>
        [Tooltip("If every player still up sits at the table for this long, the dealer calls \"Last hand, folks\" and closes the table after it (minutes). 0 is no cap: the owner's answer 194, \"No cap\".")]
        [Min(0)] public float everyoneSeatedMinutes = 0f;
        [Tooltip("Once closed, the table stays closed this long (seconds).")]
        [Min(0)] public float closedSeconds = 120f;

        [Header("The room")]
        [Tooltip("The bulb over the table: how bright (it casts no shadow; the lighter stays the only light that does).")]
        [Min(0)] public float bulbIntensity = 2.2f;
        [Tooltip("How far the bulb's light reaches (metres).")]
        [Min(0.5f)] public float bulbRange = 5.5f;
        [Tooltip("The bulb is only switched on while this PC's camera is this close (metres).")]
        [Min(5f)] public float bulbOnWithin = 45f;
        [Tooltip("The card panel shows to anyone standing this close to the table, so others can watch (metres).")]
        [Min(1f)] public float watchDistance = 3.5f;

        static BlackjackTuning loaded;
        /// <summary>
        /// Runs before the first scene loads, so a new play session reloads the asset rather than
        /// keeping the previous session's cached one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { loaded = null; }

        /// <summary>The tuning from Resources, or one with the default numbers: what a table is built from.</summary>
        public static BlackjackTuning Load()
        {
            if (loaded == null) loaded = Resources.Load<BlackjackTuning>("BlackjackTuning");
            // No asset was found, so an in-memory instance with the field defaults is made. It is
            // cached, so every later call returns this same object.
            if (loaded == null) loaded = CreateInstance<BlackjackTuning>();
            return loaded;
        }

        /// <summary>The numbers as a table takes them (money in cents).</summary>
        public TableNumbers Numbers() => new TableNumbers
        {
            Decks = decks,
            Penetration = penetration,
            MinBet = minBet * 100,
            MaxBet = maxBet * 100,
            BetStep = betStep * 100,
            BetSeconds = betSeconds,
            InsuranceSeconds = insuranceSeconds,
            TurnSeconds = turnSeconds,
            DealerStepSeconds = dealerStepSeconds,
            ResultSeconds = resultSeconds,
            EveryoneSeatedSeconds = everyoneSeatedMinutes * 60f,
            ClosedSeconds = closedSeconds,
        };
    }
}
