using Husk.Core;
using Husk.Player;
using UnityEngine;

namespace Husk.UI
{
    /// <summary>
    /// The caught player's side of <see cref="CatchEscape"/>: while held, the line to type with the part typed
    /// so far set apart (or the run of pad buttons) and the time left as a bar; when the hold ends, its verdict
    /// for a moment, then the hold is released. Carried by the HUD's object, beside <see cref="HudOverlay"/>.
    /// </summary>
    public class EscapePanel : MonoBehaviour
    {
        /// <summary>How long the verdict stays up, in unscaled seconds, before the hold is released.</summary>
        public const float VerdictSeconds = 1.5f;

        void Update()
        {
            // Released from here rather than OnGUI, which runs several times a frame.
            CatchEscape escape = CatchEscape.Showing;
            if (escape != null && !escape.IsHeld && escape.Challenge != null && escape.SecondsSinceEnded >= VerdictSeconds)
                escape.Release();
        }

        void OnGUI()
        {
            // Hidden with the rest of the HUD; a released hold has nothing left to show.
            CatchEscape escape = CatchEscape.Showing;
            if (!GameManager.IsPlaying || escape == null || escape.Challenge == null) return;

            float s = UiStyle.Scale;
            float width = Mathf.Min(Screen.width * 0.8f, 1100f * s);
            // Below the interact prompt and clear of the card table's panel on the right.
            var panel = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.64f, width, 170f * s);
            UiStyle.Panel(panel, 0.92f);

            if (!escape.IsHeld)
            {
                bool free = escape.LastOutcome == EscapeOutcome.Escaped;
                UiStyle.ShadowedLabel(panel, free ? Texts.T("You broke free.") : Texts.T("You did not break free."),
                    UiStyle.Text(UiStyle.Face.Heading, 34, free ? UiStyle.Sage : UiStyle.Rust, TextAnchor.MiddleCenter));
                return;
            }

            TypingChallenge challenge = escape.Challenge;
            UiStyle.ShadowedLabel(new Rect(panel.x, panel.y + 16f * s, panel.width, 34f * s),
                escape.UsingGamepad ? Texts.T("Press these to break free") : Texts.T("Type this to break free"),
                UiStyle.Text(UiStyle.Face.Heading, 22, UiStyle.Muted, TextAnchor.MiddleCenter));

            var line = new Rect(panel.x + 30f * s, panel.y + 56f * s, panel.width - 60f * s, 56f * s);
            if (escape.UsingGamepad) DrawButtons(challenge, line, s);
            else DrawLine(challenge, line);

            // The bar turns rust in its last quarter.
            float left = challenge.TimeFraction;
            UiStyle.Gauge(new Rect(panel.x + 60f * s, panel.y + 132f * s, panel.width - 120f * s, 14f * s), left,
                left < 0.25f ? UiStyle.Rust : UiStyle.Amber);
        }

        /// <summary>
        /// The line in three labels, centred as one: what is typed right from the start, what is typed after
        /// the first wrong letter, and the rest still to type.
        /// </summary>
        static void DrawLine(TypingChallenge challenge, Rect line)
        {
            GUIStyle sized = UiStyle.Text(UiStyle.Face.Typed, 30, UiStyle.Pale, TextAnchor.MiddleLeft);
            sized.wordWrap = false;
            UiStyle.ShrinkToFit(sized, challenge.Target, line.width);
            int size = sized.fontSize;

            string typed = challenge.Typed;
            int right = challenge.RightSoFar;
            string[] parts =
            {
                typed.Substring(0, right),
                typed.Substring(right),
                typed.Length < challenge.Target.Length ? challenge.Target.Substring(typed.Length) : "",
            };
            Color[] colours = { UiStyle.Bright, UiStyle.Rust, UiStyle.Faint };

            // The styles come from one pool, so each part fetches its own just before it is measured or drawn.
            float total = 0f;
            foreach (string part in parts) total += Style(size, UiStyle.Pale).CalcSize(new GUIContent(part)).x;
            float x = line.center.x - total * 0.5f;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0) continue;
                GUIStyle style = Style(size, colours[i]);
                float w = style.CalcSize(new GUIContent(parts[i])).x;
                UiStyle.ShadowedLabel(new Rect(x, line.y, w + 4f, line.height), parts[i], style);
                x += w;
            }
        }

        static GUIStyle Style(int size, Color colour)
        {
            GUIStyle style = UiStyle.Text(UiStyle.Face.Typed, 30, colour, TextAnchor.MiddleLeft);
            style.wordWrap = false;
            style.fontSize = size;
            return style;
        }

        /// <summary>The run as key caps, centred; the ones already pressed are dimmed.</summary>
        static void DrawButtons(TypingChallenge challenge, Rect line, float s)
        {
            float cap = 48f * s, gap = 12f * s;
            string run = challenge.Target;
            float total = -gap;
            foreach (char b in run) total += UiStyle.KeyLabelWidth(cap, b.ToString(), 26) + gap;
            float x = line.center.x - total * 0.5f;
            int pressed = challenge.Typed.Length;
            Color previous = GUI.color;
            for (int i = 0; i < run.Length; i++)
            {
                GUI.color = new Color(1f, 1f, 1f, i < pressed ? 0.3f : 1f);
                x += UiStyle.KeyLabel(x, line.y + 4f * s, cap, run[i].ToString(), 26) + gap;
            }
            GUI.color = previous;
        }
    }
}
