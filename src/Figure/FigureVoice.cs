using System;
using UnityEngine;

namespace Husk.Figure
{
    /// <summary>Which of the figure's lines is due.</summary>
    public enum FigureLine
    {
        /// <summary>
        /// None comes first, so a default FigureLine value means no line.
        /// </summary>
        None,
        /// <summary>As it arrives to watch.</summary>
        ICanSeeYou,
        /// <summary>Your name, as it arrives, when there is a recording of it.</summary>
        Name,
        /// <summary>"Stay." — from a distance as it arrives.</summary>
        Stay,
        /// <summary>You are at the front door.</summary>
        DontGo,
        /// <summary>"Come closer." — as it starts to walk toward you.</summary>
        ComeCloser,
        /// <summary>You ran while it was stalking you.</summary>
        WhereAreYouGoing,
        /// <summary>It has you.</summary>
        FoundYou,
        /// <summary>It is close, out of sight behind something.</summary>
        Breath,
    }

    /// <summary>
    /// What it knows for one look at the decision.
    /// </summary>
    public struct FigureVoiceFacts
    {
        public FigurePhase phase;
        public float distance;
        /// <summary>It can see you.</summary>
        public bool sees;
        public bool playerRunning;
        /// <summary>There is a recording of it calling you by name.</summary>
        public bool hasNameClip;
        /// <summary>You are standing where you could open the front door.</summary>
        public bool playerNearExit;
    }

    /// <summary>
    /// When and how often the figure speaks its recorded lines: each line has
    /// its own chance and cooldown, and no two lines come closer together
    /// than the spacing.
    /// </summary>
    public class FigureVoice
    {
        /// <summary>
        /// [Serializable] lets Unity store these settings inside the FigureTuning asset.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [Tooltip("The shortest pause between any two of its lines, in seconds. Its recordings run six or seven seconds with the echo, so this keeps one from talking over another.")]
            [Min(0f)] public float spacingSeconds = 9f;

            [Header("As it arrives to watch you")]
            [Tooltip("After it has called out as it arrives, it does not do so again for this many seconds.")]
            [Min(0f)] public float arrivalCooldownSeconds = 45f;
            [Tooltip("The chance (0 to 1) that the arrival line is your name, when there is a recording of it calling you by name.")]
            [Range(0f, 1f)] public float nameChance = 0.4f;
            [Tooltip("The chance (0 to 1) that the arrival line is \"Stay.\", when it is watching from far enough away.")]
            [Range(0f, 1f)] public float stayChance = 0.4f;
            [Tooltip("\"Stay.\" is only said from at least this many metres away. Otherwise the line is \"I can see you.\"")]
            [Min(0f)] public float stayDistance = 5f;

            [Header("As it starts to walk towards you")]
            [Tooltip("The chance (0 to 1) that it says \"Come closer.\" when it sets off. When it does not, it may growl instead.")]
            [Range(0f, 1f)] public float comeCloserChance = 0.3f;
            [Tooltip("It only says it when it is at least this many metres away.")]
            [Min(0f)] public float comeCloserDistance = 6f;
            /// <summary>
            /// This cooldown starts only when the line is actually said.
            /// </summary>
            [Min(0f)] public float comeCloserCooldownSeconds = 60f;

            [Header("When you are by the front door")]
            [Tooltip("How close to the front door you have to be, in metres.")]
            [Min(0f)] public float exitWithin = 3.5f;
            [Tooltip("The chance (0 to 1), rolled once each time you step up to the door.")]
            [Range(0f, 1f)] public float dontGoChance = 0.8f;
            [Min(0f)] public float dontGoCooldownSeconds = 120f;

            [Header("When you run (you walk at 2.4 metres a second and run at 4.4)")]
            [Tooltip("Faster than this counts as running, in metres a second.")]
            [Min(0f)] public float runningSpeed = 3.6f;
            [Tooltip("You have to have been running this many seconds in a row.")]
            [Min(0f)] public float runningSeconds = 1.2f;
            [Tooltip("It only asks when it is within this many metres of you.")]
            [Min(0f)] public float whereAreYouGoingWithin = 18f;
            /// <summary>
            /// This is rolled once for each stretch of running. The cooldown below starts only when
            /// the line is said.
            /// </summary>
            [Range(0f, 1f)] public float whereAreYouGoingChance = 0.6f;
            [Min(0f)] public float whereAreYouGoingCooldownSeconds = 90f;

            [Header("When it is close but out of sight (behind a wall or a shut door)")]
            [Min(0f)] public float breathWithin = 7f;
            [Tooltip("How long it has to have been close and out of sight, in seconds.")]
            [Min(0f)] public float breathUnseenSeconds = 1.5f;
            [Range(0f, 1f)] public float breathChance = 0.7f;
            [Min(0f)] public float breathCooldownSeconds = 60f;

            [Header("When it catches you")]
            [Min(0f)] public float foundYouCooldownSeconds = 20f;
        }

        readonly Settings s;
        readonly System.Random random;

        /// <summary>
        /// This is the shared gate. Every spoken line pushes it spacingSeconds ahead.
        /// </summary>
        float nextAnyAt;
        float arrivalReadyAt, comeCloserReadyAt, dontGoReadyAt, whereReadyAt, breathReadyAt, foundYouReadyAt;
        /// <summary>
        /// Each flag is true once its chance has been rolled and is cleared when the condition
        /// stops holding, giving one roll per occurrence.
        /// </summary>
        bool exitRolled, runRolled, breathRolled;
        float unseenClose;

        public FigureVoice(Settings settings, System.Random random)
        {
            // Null settings get the defaults. Passing a seeded Random makes the rolls repeatable.
            s = settings ?? new Settings();
            this.random = random ?? new System.Random();
        }

        /// <summary>It has just arrived where it can see you: its opening line, if it has one due.</summary>
        public FigureLine Arrived(float now, FigureVoiceFacts f)
        {
            // Both timers are set before the rolls, and a line always comes out, so getting past
            // this gate means it speaks.
            if (!f.sees || now < nextAnyAt || now < arrivalReadyAt) return FigureLine.None;
            arrivalReadyAt = now + s.arrivalCooldownSeconds;
            nextAnyAt = now + s.spacingSeconds;
            // Name is rolled first, and Stay is tried only when that roll fails. With a name clip
            // and the defaults, Stay comes 0.6 × 0.4 = 0.24 of the time.
            if (f.hasNameClip && random.NextDouble() < s.nameChance) return FigureLine.Name;
            if (f.distance >= s.stayDistance && random.NextDouble() < s.stayChance) return FigureLine.Stay;
            return FigureLine.ICanSeeYou;
        }

        /// <summary>It is no longer standing still with you: the first step of it coming over. Said or not, once, when it starts.</summary>
        public FigureLine StartedApproaching(float now, FigureVoiceFacts f)
        {
            // The gates are checked before the roll, so a blocked start does not spend it. A
            // failed roll sets no cooldown.
            if (now < nextAnyAt || now < comeCloserReadyAt || f.distance < s.comeCloserDistance)
                return FigureLine.None;
            if (random.NextDouble() >= s.comeCloserChance) return FigureLine.None;
            return Say(now, FigureLine.ComeCloser, ref comeCloserReadyAt, s.comeCloserCooldownSeconds);
        }

        /// <summary>It has you.</summary>
        public FigureLine Caught(float now)
        {
            // Only its own cooldown holds this back, not nextAnyAt. Saying it still pushes
            // nextAnyAt ahead.
            if (now < foundYouReadyAt) return FigureLine.None;
            return Say(now, FigureLine.FoundYou, ref foundYouReadyAt, s.foundYouCooldownSeconds);
        }

        /// <summary>
        /// Called every frame. What the figure is doing gives the chances here; a
        /// chance is rolled once for each time the situation comes about, so a
        /// failed roll is not repeated.
        /// </summary>
        public FigureLine Tick(float now, float dt, FigureVoiceFacts f)
        {
            // Watching counts as approaching for the running and breath lines. The door line
            // checks the phases itself.
            bool approaching = f.phase == FigurePhase.Approaching || f.phase == FigurePhase.Watching;

            // At the front door.
            bool atExit = f.playerNearExit && f.phase != FigurePhase.Away
                          && f.phase != FigurePhase.Burned;
            // At most one line per frame, in this order of priority: door, running, breath.
            if (Once(ref exitRolled, atExit, now, dontGoReadyAt, s.dontGoChance))
                return Say(now, FigureLine.DontGo, ref dontGoReadyAt, s.dontGoCooldownSeconds);

            // While it is stalking you: asking where you are going when you run.
            bool running = approaching && f.playerRunning
                           && f.distance <= s.whereAreYouGoingWithin;
            if (Once(ref runRolled, running, now, whereReadyAt, s.whereAreYouGoingChance))
                return Say(now, FigureLine.WhereAreYouGoing, ref whereReadyAt,
                           s.whereAreYouGoingCooldownSeconds);

            // Close with a wall or a door between you.
            bool unseenClose = approaching && !f.sees && f.distance <= s.breathWithin;
            // Any frame that breaks the condition restarts the count from zero.
            this.unseenClose = unseenClose ? this.unseenClose + dt : 0f;
            if (Once(ref breathRolled, unseenClose && this.unseenClose >= s.breathUnseenSeconds,
                     now, breathReadyAt, s.breathChance))
                return Say(now, FigureLine.Breath, ref breathReadyAt, s.breathCooldownSeconds);

            return FigureLine.None;
        }

        bool Once(ref bool rolled, bool holds, float now, float readyAt, float chance)
        {
            // When the condition is gone, the flag is re-armed, so the next time it comes about
            // gets a fresh roll.
            if (!holds) { rolled = false; return false; }
            // While spacing or a cooldown blocks, rolled stays false, so the roll waits for the
            // gate to open instead of being lost.
            if (rolled || now < nextAnyAt || now < readyAt) return false;
            rolled = true;
            // A failed roll still counts as rolled until the condition lapses.
            return random.NextDouble() < chance;
        }

        /// <summary>
        /// Speaking sets both the shared spacing and this line's own cooldown.
        /// </summary>
        FigureLine Say(float now, FigureLine line, ref float readyAt, float cooldownSeconds)
        {
            nextAnyAt = now + s.spacingSeconds;
            readyAt = now + cooldownSeconds;
            return line;
        }
    }
}
