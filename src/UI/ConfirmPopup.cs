using Husk.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.UI
{
    /// <summary>
    /// "Did that work?" shown after something which changes how the game looks or behaves.
    /// The player keeps the change or goes back to the old setting; a countdown says when it reverts
    /// on its own.
    /// </summary>
    public static class ConfirmPopup
    {
        public enum Answer { None, Keep, Revert }

        static float Top => Screen.height * 0.52f;

        public static Answer Read()
        {
            // Read and Draw both use Top, so a click lands on the buttons that were drawn. Button
            // 0 is Keep and button 1 is Revert.
            int hit = UiStyle.ClickedButton(Top, 2);
            if (hit == 0) return Answer.Keep;
            // Back counts as Revert, and Enter on either keyboard counts as Keep.
            if (hit == 1 || UiStyle.BackPressed()) return Answer.Revert;
            var kb = Keyboard.current;
            if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                return Answer.Keep;
            // None means nothing was chosen this frame.
            return Answer.None;
        }

        public static void Draw(string question, int secondsLeft)
        {
            float s = UiStyle.Scale;
            UiStyle.Backdrop(0.55f, 0.85f);

            // The panel is 398*s tall. It starts 200*s above Top, so the buttons drawn at Top sit
            // inside it.
            var panel = new Rect(Screen.width * 0.5f - 430f * s, Top - 200f * s,
                                 860f * s, 200f * s + 164f * s + 34f * s);
            UiStyle.Panel(panel, 1f);

            var title = UiStyle.Text(28, UiStyle.Bright, TextAnchor.MiddleCenter);
            GUI.Label(new Rect(panel.x + 40f * s, panel.y + 26f * s, panel.width - 80f * s, 86f * s), question, title);

            var count = UiStyle.Text(UiStyle.Face.Typed, 26, UiStyle.Amber, TextAnchor.MiddleCenter);
            GUI.Label(new Rect(panel.x, panel.y + 112f * s, panel.width, 50f * s),
                      Texts.F("Reverting in {0}...", secondsLeft), count);

            UiStyle.DrawButtons(Top, Texts.T("Keep"), Texts.T("Revert"));
        }
    }
}
