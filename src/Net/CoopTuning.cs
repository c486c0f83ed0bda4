using UnityEngine;
namespace Husk.Net
{
    /// <summary>
    /// Everything we might want to tune the co-op run for, in one place, easy to find and not easy to wreck by accident.
    /// It is a saved asset in Resources, so we can see and change the numbers while the game is running without
    /// a programmer having to recompile anything.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Co-op Tuning", fileName = "CoopTuning")]
    public class CoopTuning : ScriptableObject
    {
        /// <summary>Looks for a real one first, otherwise makes one with the numbers below.</summary>
        public static CoopTuning Load()
        {
            // Loaded by the type's name, so the saved asset has to be called "CoopTuning" and sit
            // in a Resources folder.
            CoopTuning loaded = Resources.Load<CoopTuning>(nameof(CoopTuning));
            // A Unity null check rather than ??, because only Unity's own comparison treats a
            // destroyed asset as missing. Without the asset this is a fresh unsaved instance
            // carrying the defaults written below.
            return loaded != null ? loaded : CreateInstance<CoopTuning>();
        }

        [Header("Downed and helped up (owner, 2026-11-16)")]
        [Tooltip("Seconds a teammate has to hold E beside a downed player to get them back up.")] [Min(0.1f)] public float reviveSeconds = 3f;
        [Tooltip("How close (metres) the helper has to stay to the downed player.")] [Min(0.5f)] public float reviveReach = 1.5f;
        [Tooltip("Health a player gets back up with (of 100).")] [Min(1)] public float reviveHealth = 40f;

        [Header("Getting out")]
        [Tooltip("Once the front door is open, a player this close (metres) to the doorway has got out.")] [Min(0.5f)] public float escapeReach = 1.6f;

        [Tooltip("Seconds the end screen shows before everyone goes back to the lobby.")] [Min(1)] public float secondsBeforeLobby = 10;

        [Tooltip("The plane waits this many seconds for a player whose connection dropped (owner, question 83: \"Wait up to 60 s\"). Those aboard can still hold E to leave now.")]
        [Min(0)] public float planeWaitsForDroppedSeconds = 60f;

        [Header("Dropped connections (code check, 2026-11-21)")]
        [Tooltip("A player whose connection drops is away this long (seconds), not gone: if they were up they still count as up, so a blip on the last one standing does not end the run. Back in time, they carry on as they were.")]
        [Min(5f)] public float awaySeconds = 60f;

        /// <summary>
        /// This is real time, so a paused or slowed game does not stretch the wait.
        /// </summary>
        [Tooltip("If every player's connection drops at once (a blip on the server's own line), the run is held this long (seconds of real time) for them to come back before the server gives up and goes back to the lobby.")]
        [Min(5f)] public float everyoneGoneSeconds = 60f;

        [Header("Fairness")]
        [Tooltip("How far (metres) from an item, can or door the server still lets a player take or open it. A little more than the reach of E, for lag.")] [Min(1)] public float useReach = 3.5f;
        [Tooltip("How close two players must be to start a trade (metres).")] [Min(1)] public float tradeReach = 3f;
    }
}
