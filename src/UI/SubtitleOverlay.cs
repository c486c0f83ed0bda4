/*
 * Creates one lasting object after the first scene loads, except on a dedicated server, that draws
 * the current subtitle and caption entries as a stack of boxes near the bottom of the screen.
 * Update advances Subtitles and eases the stack's bottom edge toward a target that keeps it above
 * player notices. OnGUI lays the entries out from the last one upward, each box one gap above the
 * one before it. Each line is rich text, with names and words escaped and coloured by a fading
 * alpha.
 */
using Husk.Audio;
using Husk.Core;
using Husk.Net;
using UnityEngine;

namespace Husk.UI
{
    /// <summary>
    /// What people say and what the story says beside them, at the bottom of the screen over
    /// everything.
    /// </summary>
    public class SubtitleOverlay : MonoBehaviour
    {
        #region Creation

        private static SubtitleOverlay instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Make()
        {
            // Prevents a second overlay if this runs again while one still exists.
            if (instance != null || CoopLaunch.IsDedicatedServer)
            {
                return;
            }
            GameObject host = new GameObject("Subtitles");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<SubtitleOverlay>();
        }

        #endregion

        #region Drawing

        private void Update()
        {
            Subtitles.Tick();
            float s = UiStyle.Scale;
            float wanted = SubtitleRules.StackBottom(Screen.height - 118f * s, PlayerNotice.TopEdge, 10f * s);
            // Jumps straight to the target on the first frame (bottomNow still -1) or when nothing
            // is shown; otherwise it moves at most 900 scaled pixels per second. Example: at scale
            // 1 and 60 fps that is 15 pixels a frame.
            bottomNow = bottomNow < 0f || Subtitles.Board.Entries.Count == 0
                ? wanted
                : Mathf.MoveTowards(bottomNow, wanted, 900f * s * Time.unscaledDeltaTime);
        }

        private void OnGUI()
        {
            System.Collections.Generic.IReadOnlyList<SubtitleBoard.Entry> lines = Subtitles.Board.Entries;
            if (lines.Count == 0)
            {
                return;
            }
            // Drawn over the bag screen while it is open and at a less forward depth otherwise.
            GUI.depth = BagScreen.Showing ? -11 : -4;
            float s = UiStyle.Scale;
            float size = SubtitleRules.SizeScale(GameSettings.SubtitleSize);
            // Falls back to the unadjusted spot until Update has set a positive value.
            float bottom = bottomNow > 0f ? bottomNow : Screen.height - 118f * s;
            float width = Mathf.Min(Screen.width - 32f, 1100f * s * Mathf.Max(1f, size * 0.9f));
            width = SubtitleRules.ClearOfHud(width, Screen.width, HudOverlay.LeftColumnEnd, 16f * s, 420f * s);
            float gap = 6f * s * size;
            // Walks backward so the last entry sits at the bottom and earlier ones stack above it.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                SubtitleBoard.Entry e = lines[i];
                if ((e.caption ? !GameSettings.Captions : !GameSettings.Subtitles))
                {
                    continue;
                }
                // Fades out over the last 0.35 s before until, and fades in from 0.3 to full over
                // the first 0.084 s. Example: 0.05 s after since and 0.1 s before until gives
                // 0.286 × 0.717 ≈ 0.21.
                float alpha = Mathf.Clamp01((e.until - Time.unscaledTime) / 0.35f)
                    * Mathf.Clamp01((Time.unscaledTime - e.since) / 0.12f + 0.3f);
                GUIStyle style = e.caption
                    ? UiStyle.Text(UiStyle.Face.Italic, Mathf.RoundToInt(25f * size), Color.white, TextAnchor.MiddleCenter)
                    : UiStyle.Text(UiStyle.Face.Body, Mathf.RoundToInt(26f * size), Color.white, TextAnchor.MiddleCenter);
                // Rich text is needed for the colour tags Line adds.
                style.richText = true;
                style.wordWrap = true;
                GUIContent content = new GUIContent(Line(e, alpha));
                // A box only as wide as the text needs plus a small margin, capped at 40 scaled
                // units less than the column width.
                float lineWidth = Mathf.Min(width - 40f * s,
                    style.CalcSize(content).x + 6f * s + 2f);
                float lineHeight = style.CalcHeight(content, lineWidth - 3f * s - 1f) + 14f * s * size;
                Rect box = new Rect((Screen.width - lineWidth) * 0.5f - 20f * s, bottom - lineHeight,
                    lineWidth + 40f * s, lineHeight);
                UiStyle.Fill(box, new Color(0.03f, 0.02f, 0.015f, 0.62f * alpha));
                UiStyle.Fill(new Rect(box.x, box.yMax - Mathf.Max(1f, s), box.width, Mathf.Max(1f, s)),
                    new Color(UiStyle.Brass.r, UiStyle.Brass.g, UiStyle.Brass.b, 0.5f * alpha));
                GUI.Label(new Rect(box.x + 20f * s, box.y, lineWidth, box.height), content, style);
                // The next, earlier entry is placed above this box.
                bottom = box.y - gap;
            }
        }

        /// <summary>Name in amber, the words pale, or muted for a caption.</summary>
        private static string Line(SubtitleBoard.Entry e, float alpha)
        {
            string words = Colour(e.caption ? UiStyle.Muted : UiStyle.Pale, alpha, Escape(e.text));
            return string.IsNullOrEmpty(e.who) ? words
                : Colour(UiStyle.Amber, alpha, Escape(e.who.ToUpperInvariant()) + ":") + " " + words;
        }

        /// <summary>#RRGGBBAA from a colour's red, green and blue and a separate alpha.</summary>
        private static string Colour(Color c, float alpha, string text)
        {
            // Keeps the colour's red, green and blue but replaces its alpha, so names and words
            // fade together with the box.
            return "<color=#" + ColorUtility.ToHtmlStringRGBA(new Color(c.r, c.g, c.b, alpha)) + ">"
                + text + "</color>";
        }

        /// <summary>A player's name cannot break the tags.</summary>
        private static string Escape(string text)
        {
            // Swaps angle brackets for look-alike quote marks, so the text cannot open or close
            // rich-text tags; null becomes empty.
            return (text ?? "").Replace("<", "‹").Replace(">", "›");
        }

        /// <summary>Where the stack is now: slides towards the wanted spot rather than jumps.
        /// </summary>
        private float bottomNow = -1f;

        #endregion
    }
}
