/*
 * Shows a scrolling credits page built from a text resource. Open marks it open and parses the
 * lines once into entries. Draw lays them out in a clipped area each frame and records the total
 * height, which MaxScroll, and so every ScrollBy clamp, depends on. Update takes back, wheel, key
 * and pad input, closes on any back or confirm, and returns true once closed, so callers keep
 * calling Update and Draw until then.
 */
using System.Collections.Generic;
using Husk.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.UI
{
    /// <summary>
    /// A scrolling credits screen, read from the <c>Credits</c> text resource.
    /// </summary>
    public class CreditsScreen
    {
        /// <summary>
        /// Also passed to Texts.T as the page heading.
        /// </summary>
        public const string ResourceName = "Credits";

        /// <summary>
        /// Parsed once and kept; Open and Draw each fill it if it is still empty.
        /// </summary>
        List<Entry> entries;
        /// <summary>
        /// Set only by Draw. Until the first Draw it is zero, so MaxScroll is 0 and scrolling stays
        /// at the top.
        /// </summary>
        float contentHeight;

        public float Scroll { get; private set; }
        public bool IsOpen { get; private set; }

        public static string[] Lines()
        {
            var asset = Resources.Load<TextAsset>(ResourceName);
            // Carriage returns are stripped so CRLF files split the same as LF ones. A missing
            // asset yields no lines, which Parse turns into its missing-credits line.
            return asset != null ? asset.text.Replace("\r", "").Split('\n') : new string[0];
        }

        public void Open()
        {
            IsOpen = true;
            // Each opening starts at the top and keeps the entries already parsed.
            Scroll = 0f;
            if (entries == null) entries = Parse(Lines());
        }

        public void Close() => IsOpen = false;

        /// <summary>
        /// <c># </c> is a heading, <c>## </c> is a name, <c>> </c> is what one person works on, an
        /// empty line is a gap, and everything else is a line of note.
        /// </summary>
        static List<Entry> Parse(string[] lines)
        {
            var result = new List<Entry>();
            foreach (string line in lines)
            {
                // After TrimEnd, a line of only spaces becomes a Gap, and a line such as "#" with
                // no following space falls through to a plain Line.
                string s = line.TrimEnd();
                if (s.StartsWith("## "))
                    result.Add(new Entry { Kind = Kind.Name, Text = s.Substring(3) });
                else if (s.StartsWith("# "))
                    result.Add(new Entry { Kind = Kind.Heading, Text = s.Substring(2) });
                else if (s.StartsWith("> "))
                    result.Add(new Entry { Kind = Kind.About, Text = s.Substring(2) });
                else if (s.Length == 0)
                    result.Add(new Entry { Kind = Kind.Gap });
                else
                    result.Add(new Entry { Kind = Kind.Line, Text = s });
            }
            // Reached only with no lines at all: an empty file still splits into one empty string
            // and gives a single Gap.
            if (result.Count == 0)
                result.Add(new Entry { Kind = Kind.Line, Text = Texts.T("The credits are missing from this copy of the game.") });
            return result;
        }

        static float S => UiStyle.Scale;

        static Rect Panel => new Rect(Screen.width * 0.12f, Screen.height * 0.035f, Screen.width * 0.76f, Screen.height * 0.805f);
        /// <summary>
        /// The text area is inset 90*S on each side, 120*S from the top to leave room for the
        /// heading, and 30*S from the bottom.
        /// </summary>
        static Rect Area { get { var p = Panel; return new Rect(p.x + 90f * S, p.y + 120f * S, p.width - 180f * S, p.height - 150f * S); } }

        public float MaxScroll => Mathf.Max(0f, contentHeight - Area.height);

        /// <summary>
        /// Clamped to 0..MaxScroll, so Home and End can scroll by the whole height and land exactly
        /// at the ends.
        /// </summary>
        public void ScrollBy(float pixels) => Scroll = Mathf.Clamp(Scroll + pixels, 0f, MaxScroll);

        /// <returns>True once the player has gone back.</returns>
        public bool Update(float backTop)
        {
            // Reports closed when not open, the same as after closing.
            if (!IsOpen) return true;
            // Back, the Back button, Enter and pad confirm all close. Input is checked before
            // scrolling, so a closing frame does not also scroll.
            if (UiStyle.BackPressed() || UiStyle.ClickedButton(backTop, 1) == 0
                || UiStyle.EnterPressed() || UiStyle.PadConfirm()) { Close(); return true; }

            float step = 46f * S, page = Area.height * 0.85f;
            var mouse = Mouse.current;
            if (mouse != null)
            {
                // Wheel down (negative y) scrolls down by two steps, 92*S. Readings within 0.1 of
                // zero are ignored.
                float wheel = mouse.scroll.ReadValue().y;
                if (wheel < -0.1f) ScrollBy(step * 2f);
                else if (wheel > 0.1f) ScrollBy(-step * 2f);
            }
            var kb = Keyboard.current;
            if (kb != null)
            {
                // Held arrows move 552*S per second on unscaled time, so they still work when the
                // game's time is paused.
                if (kb.downArrowKey.isPressed) ScrollBy(step * 12f * Time.unscaledDeltaTime);
                if (kb.upArrowKey.isPressed) ScrollBy(-step * 12f * Time.unscaledDeltaTime);
                // Page Down and Space move 85% of the visible height, leaving some overlap with
                // the previous view.
                if (kb.pageDownKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame) ScrollBy(page);
                if (kb.pageUpKey.wasPressedThisFrame) ScrollBy(-page);
                if (kb.homeKey.wasPressedThisFrame) ScrollBy(-contentHeight);
                if (kb.endKey.wasPressedThisFrame) ScrollBy(contentHeight);
            }
            int pad = UiStyle.PadUpDown();
            // Each nonzero pad reading moves three steps, 138*S, in the direction of its sign.
            if (pad != 0) ScrollBy(pad * step * 3f);
            return false;
        }

        public void Draw(float backTop)
        {
            float s = S;
            UiStyle.Backdrop(0.85f);
            var panel = Panel;
            UiStyle.Panel(panel, 1f);
            UiStyle.Heading(Texts.T(ResourceName), panel.y + 26f * s, 58);

            // Also parsed here, for a Draw that comes without a prior Open.
            if (entries == null) entries = Parse(Lines());
            var area = Area;
            var heading = UiStyle.Text(UiStyle.Face.Heading, 34, UiStyle.Amber, TextAnchor.UpperCenter);
            var name = UiStyle.Text(UiStyle.Face.Heading, 22, UiStyle.Bright, TextAnchor.UpperCenter);
            var about = UiStyle.Text(21, UiStyle.Muted, TextAnchor.UpperCenter, FontStyle.Italic);
            var line = UiStyle.Text(23, UiStyle.Pale, TextAnchor.UpperCenter);

            // The group clips to the area and makes coordinates relative to it. y starts at
            // -Scroll, so scrolling shifts every entry up.
            GUI.BeginGroup(area);
            float y = -Scroll;
            foreach (var entry in entries)
            {
                var style = entry.Kind == Kind.Heading ? heading
                          : entry.Kind == Kind.Name ? name
                          : entry.Kind == Kind.About ? about
                          : line;
                if (entry.Kind == Kind.Gap) { y += 30f * s; continue; }
                if (entry.Kind == Kind.Heading) y += 10f * s;
                // Names are drawn exactly as written; every other text goes through Texts.T.
                string text = entry.Kind == Kind.Name ? entry.Text : Texts.T(entry.Text);
                float height = style.CalcHeight(new GUIContent(text), area.width);
                // Only labels overlapping the visible area are drawn, but every entry's height is
                // still measured and added, so contentHeight covers the whole list.
                if (y + height > 0f && y < area.height) GUI.Label(new Rect(0, y, area.width, height), text, style);
                if (entry.Kind == Kind.Heading)
                {
                    // A rule under each heading.
                    float barHeight = 360f * s * 32f / 512f;
                    if (y + height + barHeight > 0f && y + height < area.height)
                        UiStyle.Rule(area.width * 0.5f, y + height - 2f * s, 360f * s, 1f);
                    y += height + barHeight + 4f * s;
                }
                else y += height + (entry.Kind == Kind.Name ? 2f * s : 8f * s);
            }
            GUI.EndGroup();
            // Adding Scroll back gives the full laid-out height. The clamp after it pulls Scroll
            // back in when the content or the window has shrunk.
            contentHeight = y + Scroll;
            if (Scroll > MaxScroll) Scroll = MaxScroll;

            if (MaxScroll > 0f)
            {
                // Counted in tenths of the area height: with a 700 px area and 2100 px of content
                // the unit is 70, giving 30 in total with 10 visible, and a scroll of 700 gives
                // position 10.
                int pages = Mathf.CeilToInt(contentHeight / (area.height * 0.1f));
                int shown = Mathf.RoundToInt(Scroll / (area.height * 0.1f));
                UiStyle.Scrollbar(new Rect(area.xMax + 30f * s, area.y, 5f * s, area.height), shown, 10, Mathf.Max(10, pages));
            }

            UiStyle.DrawButtons(backTop, Texts.T("Back"));
        }

        /// <summary>
        /// Gap entries carry no text.
        /// </summary>
        struct Entry { public Kind Kind; public string Text; }
        enum Kind { Heading, Name, About, Line, Gap }
    }
}
