using System.Collections.Generic;
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// The way a player moves, watched on the server (owner, 2026-11-21: "its posture exactly like the
    /// player we copied, they should crouch identically, use their lighter exactly the same, climb, jump, sprint,
    /// etc"). The mimic learns it once it has a skin, and plays it back: how often it sprints, how long it holds
    /// still, how often it hops up, how often it goes low, how long it keeps its lighter lit.
    /// </summary>
    public class PlayStyle
    {
        /// <summary>
        /// Between walk 2.4 and run 4.4, so walking never counts as a sprint and running does.
        /// </summary>
        public const float SprintSpeed = 3.6f;   // a player's run is 4.4, a walk 2.4 (MimicTuning.followSpeed)
        public const float StillSpeed = 0.25f;
        /// <summary>
        /// Example: 0.3 metres up in 0.1 seconds is 3 m/s, a jump. rising stays set until the rise
        /// falls to 0.2 m/s or below, so one climb counts once.
        /// </summary>
        public const float JumpRise = 2.2f;      // an upward pace (m/s) between observations, more than a step up
        /// <summary>
        /// Until then every property returns its fixed default.
        /// </summary>
        public const float MinSeconds = 20f;     // how long among them before it believes what it has seen

        float seen;
        float sprinting, still, crouched, lit, moving, movingPace, turned;
        int sprintBouts, stillBouts, crouchBouts, jumps;
        bool wasSprinting, wasStill, wasCrouched, rising, primed;
        Vector3 lastPosition;
        float lastYaw;

        /// <summary>One look at them: where they are, where they look, and how they stand.</summary>
        public void Observe(float dt, Vector3 position, float yaw, bool crouching, bool lighterLit)
        {
            // The first look only sets a start point; no time is counted.
            if (!primed) { primed = true; lastPosition = position; lastYaw = yaw; return; }
            // A gap of none or over 0.5 seconds restarts from here without counting, so a hitch
            // does not read as a sprint.
            if (dt <= 0f || dt > 0.5f) { lastPosition = position; lastYaw = yaw; return; }

            float rise = (position.y - lastPosition.y) / dt;
            Vector3 flat = position - lastPosition;
            flat.y = 0f;
            float speed = flat.magnitude / dt;
            lastPosition = position;
            // A pace over 15 m/s is the server moving them, not the way they move: it is not counted.
            if (speed > 15f) { lastYaw = yaw; return; }
            // Example: 0.5 metres flat in 0.1 seconds is 5 m/s, a sprint.
            seen += dt;

            bool sprint = speed > SprintSpeed;
            bool stand = speed < StillSpeed;
            // Bouts count only on the change into a state, so SprintSeconds and StillSeconds are
            // time per bout.
            if (sprint) { sprinting += dt; if (!wasSprinting) sprintBouts++; }
            if (stand) { still += dt; if (!wasStill) stillBouts++; }
            else if (!sprint) { moving += dt; movingPace += speed * dt; }
            if (crouching) { crouched += dt; if (!wasCrouched) crouchBouts++; }
            if (lighterLit) lit += dt;
            wasSprinting = sprint; wasStill = stand; wasCrouched = crouching;

            // One rise per climb or fall between observations, not per step up.
            if (rise > JumpRise) { if (!rising) jumps++; rising = true; }
            else if (rise <= 0.2f) rising = false;

            // Turns while sprinting are left out, to match the seen - sprinting divisor in
            // LookDegreesPerSecond.
            if (!sprint) turned += Mathf.Abs(Mathf.DeltaAngle(lastYaw, yaw));
            lastYaw = yaw;
        }

        /// <summary>How long it has watched them.</summary>
        public float SecondsSeen => seen;
        /// <summary>True once it has watched them long enough to play their habits back.</summary>
        public bool Known => seen >= MinSeconds;

        /// <summary>The share of the time they are running.</summary>
        public float SprintShare => Known ? sprinting / seen : 0.15f;
        /// <summary>The length of a run, in seconds.</summary>
        public float SprintSeconds => Known && sprintBouts > 0 ? sprinting / sprintBouts : 4f;
        /// <summary>Jumps and hops up, a minute.</summary>
        public float JumpsPerMinute => Known ? jumps * 60f / seen : 0.3f;
        /// <summary>The share of the time they stand still.</summary>
        public float StillShare => Known ? still / seen : 0.3f;
        /// <summary>Seconds a stop lasts.</summary>
        public float StillSeconds => Known && stillBouts > 0 ? still / stillBouts : 3f;
        /// <summary>The share of the time they are crouched.</summary>
        public float CrouchShare => Known ? crouched / seen : 0.1f;
        /// <summary>The share of the time their lighter is lit.</summary>
        public float LitShare => Known ? lit / seen : 0.7f;
        /// <summary>Their pace when not running, metres a second.</summary>
        public float WalkPace => Known && moving > 1f ? Mathf.Clamp(movingPace / moving, 1.2f, SprintSpeed) : 2.4f;
        /// <summary>How far round they turn, degrees a second when not running.</summary>
        public float LookDegreesPerSecond => Known ? turned / Mathf.Max(1f, seen - sprinting) : 25f;

        /// <summary>
        /// Every field is a value type, so the copy changes independently of the original.
        /// </summary>
        public PlayStyle Copy() => (PlayStyle)MemberwiseClone();
    }

    /// <summary>The server's memory of how each player tends to move (not saved).</summary>
    public static class PlayStyles
    {
        static readonly Dictionary<ulong, PlayStyle> styles = new Dictionary<ulong, PlayStyle>();

        /// <summary>
        /// Empties the memory before each play session, with or without domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => styles.Clear();

        public static PlayStyle Of(ulong player)
        {
            // Never null: the first ask for a player makes an empty style.
            if (!styles.TryGetValue(player, out PlayStyle s)) styles[player] = s = new PlayStyle();
            return s;
        }

        public static void Renamed(ulong from, ulong to)
        {
            // Any style already held under the new id is replaced.
            if (from == to || !styles.TryGetValue(from, out PlayStyle s)) return;
            styles.Remove(from);
            styles[to] = s;
        }

        public static void Clear() => styles.Clear();
    }
}
