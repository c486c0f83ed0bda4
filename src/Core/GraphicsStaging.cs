using UnityEngine;
using UnityEngine.Rendering;

namespace Husk.Core
{
    /// <summary>
    /// The graphics settings screen's own copy of the choices, plus the safety net for changing
    /// them: a change is live only while you keep it, and either putting it back yourself or doing
    /// nothing for ten seconds puts it back, so you can never lock your own graphics in.
    ///
    /// GameSettings holds the copy the game is drawn with; applying the staged copy with nothing
    /// changed does nothing.
    /// </summary>
    public static class GraphicsStaging
    {
        /// <summary>How long you have to decide before the change puts itself back on its own.</summary>
        public const float ConfirmSeconds = 10f;

        /// <summary>What the menu is editing.</summary>
        public static GraphicsChoices Staged;

        /// <summary>The graphics API (DirectX) choice staged the same way. It goes through the same keep-or-revert,
        /// and changing it means starting again too.</summary>
        public static GraphicsApiChoice StagedApi;

        /// <summary>
        /// True from a successful Apply until Keep, Revert or Tick ends it.
        /// </summary>
        public static bool Confirming { get; private set; }
        /// <summary>
        /// What Revert puts back. It only means something while Confirming.
        /// </summary>
        public static GraphicsChoices Previous { get; private set; }
        /// <summary>
        /// On the same clock as the now passed to Apply, Tick and SecondsLeft; mixing clocks would
        /// move the deadline.
        /// </summary>
        static float deadline;

        // Cleared on entering play mode, or the editor's next run opens with the dialogue still up.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Confirming = false;
            RestartWanted = false;
            Staged = default;
            StagedApi = GraphicsApiChoice.Auto;
        }

        /// <summary>Takes the current choices as the ones being edited. Safe to call again: nothing
        /// is being edited until something changes, so this never applies a change on its own.</summary>
        public static void Begin()
        {
            if (Confirming) return; // leave a pending change being judged alone
            Staged = GameSettings.Graphics;
            StagedApi = GameSettings.DirectX;
        }

        public static bool HasChanges => !Staged.Equals(GameSettings.Graphics) || StagedApi != GameSettings.DirectX;

        /// <summary>
        /// Puts the staged choices into the game and starts the ten second confirmation.
        /// Returns false when there is nothing new to apply, or when a previous application is still
        /// waiting on an answer.
        /// </summary>
        public static bool Apply(float now)
        {
            if (!HasChanges || Confirming) return false;

            // Taken before GameSettings.Graphics is overwritten, or Revert would restore the new
            // choices.
            Previous = GameSettings.Graphics;
            GameSettings.Graphics = Staged.Clamped();
            // Staged takes the clamped result, so HasChanges is false straight after and the menu
            // shows what is really in use.
            Staged = GameSettings.Graphics;
            GameSettings.Apply();

            Confirming = true;
            deadline = now + ConfirmSeconds;

            // Returning a choice to exactly what it was is not a change; there is nothing to judge.
            if (Previous.Equals(GameSettings.Graphics)) Keep();
            return true;
        }

        /// <summary>Whole seconds left to answer, 0 when nothing is waiting.</summary>
        public static int SecondsLeft(float now)
        {
            if (!Confirming) return 0;
            // Rounds up, so 0.2 s left shows 1. It stays at 0 once past the deadline, until Tick
            // runs.
            return Mathf.Max(0, Mathf.CeilToInt(deadline - now));
        }

        /// <summary>Returns true on the frame the timer runs out and puts the old choices back.</summary>
        public static bool Tick(float now)
        {
            // At exactly the deadline the change is reverted.
            if (!Confirming || now < deadline) return false;
            Revert();
            return true;
        }

        public static void Keep()
        {
            if (!Confirming) return;
            Confirming = false;
            // A different graphics API only takes effect after starting again, so keeping one
            // records where it came from, marks it untried and asks for a restart.
            if (StagedApi != GameSettings.DirectX)
            {
                // Stored as a number; -1 means nothing is pending, as RevertApi and KeepApi leave
                // it.
                GameSettings.PendingApiFrom = (int)GameSettings.DirectX;
                GameSettings.PendingApiTried = false;
                GameSettings.DirectX = StagedApi;
                RestartWanted = true;
            }
            // Only Keep saves here. Revert does not.
            GameSettings.Save();
        }

        public static void Revert()
        {
            if (!Confirming) return;
            Confirming = false;
            GameSettings.Graphics = Previous;
            Staged = Previous;
            // An unkept graphics API change is dropped together with the graphics.
            StagedApi = GameSettings.DirectX;
            GameSettings.Apply();
        }

        public static void RevertApi()
        {
            if (GameSettings.PendingApiFrom >= 0)
                GameSettings.DirectX = (GraphicsApiChoice)Mathf.Clamp(GameSettings.PendingApiFrom, 0, 2);
            GameSettings.PendingApiFrom = -1;
            GameSettings.PendingApiTried = false;
            GameSettings.Save();
        }

        public static void KeepApi()
        {
            GameSettings.PendingApiFrom = -1;
            GameSettings.PendingApiTried = false;
            GameSettings.Save();
        }

        public static void RestartAnswered() { RestartWanted = false; }

        /// <summary>
        /// Set when a kept change needs the game started again; cleared once the player answers.
        /// </summary>
        public static bool RestartWanted { get; private set; }

        public enum StartDecision { Nothing, AskToKeep, Revert }

        /// <summary>
        /// Checked in order. Once tried, a pending change is always reverted. A graphics API that
        /// is neither refused nor in use gives Nothing, and the change stays pending.
        /// </summary>
        public static StartDecision Decide(bool pending, bool tried, GraphicsDeviceType inUse,
            GraphicsDeviceType wanted, GraphicsDeviceType refused, bool decidedByOthers)
        {
            if (!pending || decidedByOthers) return StartDecision.Nothing;
            if (tried) return StartDecision.Revert;
            // A graphics API already refused is put back.
            if (wanted == refused) return StartDecision.Revert;
            // In use already is proof, and the player is sat at a screen to answer.
            if (inUse == wanted) return StartDecision.AskToKeep;
            return StartDecision.Nothing;
        }
    }
}
