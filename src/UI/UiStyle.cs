using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.UI
{
    /// <summary>
    /// One look for every screen the player sees. Palette, faces and the small drawing
    /// routines, collected here so the menus, the armoury and the in-game overlays cannot
    /// drift apart.
    ///
    /// Everything is scaled off the screen height (1080 is the design size), because the
    /// IMGUI that draws these screens does not scale itself and the same pixel font at the
    /// same point size is unreadable at one resolution and enormous at another.
    /// </summary>
    public static class UiStyle
    {
        // Palette -- warm paper, ink, and the two metals the match is fit in.
        public static readonly Color Paper = new Color(0.80f, 0.74f, 0.60f);
        public static readonly Color Ink = new Color(0.13f, 0.09f, 0.06f);
        public static readonly Color Pale = new Color(0.91f, 0.86f, 0.74f);
        public static readonly Color Muted = new Color(0.69f, 0.63f, 0.51f);
        public static readonly Color Faint = new Color(0.50f, 0.46f, 0.38f);
        public static readonly Color Bright = new Color(1.00f, 0.95f, 0.82f);
        public static readonly Color Amber = new Color(0.95f, 0.70f, 0.30f);
        public static readonly Color Brass = new Color(0.64f, 0.51f, 0.29f);
        public static readonly Color Rust = new Color(0.88f, 0.45f, 0.32f);
        public static readonly Color Sage  = new Color(0.64f, 0.78f, 0.50f);

        /// <summary>How many physical pixels one design pixel is. The interface is laid out
        /// at 1080 high, because that is the resolution its art was made for, and everything
        /// below multiplies by this.</summary>
        public static float Scale => Screen.height / 1080f;

        /// <summary>Which face a thing is drawn in. Nouns carry the manual, words carry the
        /// odd note, the numbers carry the bank, the keys carry their caps, and a name
        /// somebody wrote carries their own hand instead.</summary>
        public enum Face { Body, Italic, Heading, Title, Typed, TypedBold, Hand }

        /// <summary>The file each face is cut as, for one language. The shape is what this
        /// game is built from: a type face whose capitals do not fit Cyrillic prints the wrong
        /// Russian. Nothing is drawn in the other alphabet's cut.</summary>
        public static string FaceFile(Face face, string language) =>
            language == "ru" ? CyrillicFaceFiles[(int)face] : FaceFiles[(int)face];

        /// <summary>
        /// Indexed by (int)Face. The order and the count of seven must match the enum, as in the
        /// three arrays below.
        /// </summary>
        static readonly string[] FaceFiles = new string[] { "IMFellEnglish-Regular", "IMFellEnglish-Italic", "IMFellEnglishSC-Regular", "IMFellDoublePicaSC-Regular",
                                                            "CourierPrime-Regular", "CourierPrime-Bold", "LaBelleAurore-Regular" };

        static readonly string[] CyrillicFaceFiles =
        {
            "OldStandard-Regular", "OldStandard-Italic", "PlayfairDisplaySC-Regular", "PlayfairDisplaySC-Regular",
            "PTMono-Regular", "PTMono-Regular", "BadScript-Regular"
        };

        static readonly float[] FaceSize = new float[] { 1.12f, 1.12f, 1.00f, 1.00f, 0.92f, 0.92f, 1.28f };

        // A Cyrillic cut is drawn wider than its Latin counterpart at the same point size (in
        // two of the three chosen faces), so every size is scaled here, once, for all of it.
        // A way of scaling a language: better than checking that everything is the same
        // width in the other alphabet at the same size -- it is not, it depends on the cut.
        static readonly float[] CyrillicFaceSize = new float[] { 1.00f, 1.00f, 0.92f, 0.92f, 0.92f, 0.92f, 1.12f };
        /// <summary>
        /// A size factor per face and alphabet. Typed is 0.92 in both; Body is 1.12 in Latin and
        /// 1.00 in Cyrillic.
        /// </summary>
        static float SizeOf(Face face) => Cyrillic ? CyrillicFaceSize[(int)face] : FaceSize[(int)face];

        static readonly StylePool pool = new StylePool();

        /// <summary>The TTF for a face, never null once the fonts are in Resources. Each
        /// alphabet is drawn with its own cut, not its own spelling against the other. Used
        /// where the IMGUI is wanted around the font rather than the font inside it.</summary>
        public static Font FontOf(Face face) => UiArt.LoadFont(FaceFile(face, Husk.Core.Texts.Language));

        /// <summary>
        /// A label style: the face at a size, sharpened off the screen height and tinted. One
        /// method for every screen in the game, so changing how type looks is changing a
        /// constant here and nowhere else.
        /// </summary>
        public static GUIStyle Text(int size, Color colour, TextAnchor anchor, FontStyle fontStyle = FontStyle.Normal)
        {
            // Italic picks the Italic face and draws it Normal. Bold stays Bold on Body.
            // BoldAndItalic matches neither, so it draws Body at Normal.
            return Text(fontStyle == FontStyle.Italic ? Face.Italic : Face.Body, size, colour, anchor,
                fontStyle == FontStyle.Bold ? FontStyle.Bold : FontStyle.Normal);
        }

        /// <summary>The same, in a particular face -- caps, type, numbers or a name somebody
        /// wrote.</summary>
        public static GUIStyle Text(Face face, int size, Color colour, TextAnchor anchor,
            FontStyle fontStyle = FontStyle.Normal)
        {
            // With no current event, outside OnGUI, the pass is taken as that of an ignored event.
            var type = Event.current != null ? Event.current.type : EventType.Ignore;
            // The pooled style is keyed on face, size, anchor and style packed into one int. For
            // Body (0), size 20, MiddleCenter (4) and Normal (0), that is ((0 * 397 + 20) * 31 +
            // 4) * 7 + 0 = 4368. Combinations stay apart only while size is under 397.
            var key = (((int)face * 397 + size) * 31 + (int)anchor) * 7 + (int)fontStyle;
            // One GUIStyle is shared by every caller asking for the same key. SetLook below
            // rewrites all of its look on every call, so a caller's later change, such as
            // ShrinkToFit or wordWrap = false, lasts only until the next Text call for that key.
            var style = pool.Take(key, StylePool.PassOf(Time.frameCount, type), GUI.skin,
                () => new GUIStyle(GUI.skin.label));
            var font = FontOf(face);
            // Size in design points, times the face's factor, times Scale, never below 8 pixels.
            // Body at 20 on a 1080 screen gives 20 * 1.12 = 22.4, so 22. Heading at 29 on 720
            // gives 29 * 0.667 = 19.
            SetLook(style, Mathf.Max(8, Mathf.RoundToInt(size * SizeOf(face) * Scale)), anchor, fontStyle,
                font != null ? font : GUI.skin.label.font, colour);
            return style;
        }

        /// <summary>Sets everything about how a label is drawn in one place, so two callers
        /// cannot build subtly different text.</summary>
        public static void SetLook(GUIStyle style, int fontSize, TextAnchor anchor, FontStyle fontStyle, Font font, Color colour)
        {
            style.fontSize = fontSize;
            style.alignment = anchor;
            style.fontStyle = fontStyle;
            style.wordWrap = true;
            style.richText = false;
            style.clipping = TextClipping.Overflow;
            style.font = font;
            SetColour(style, colour);
        }

        /// <summary>A style's normal, hover, active and focused colours; a flat control
        /// should not change colour just because the pointer passed over it.</summary>
        public static void SetColour(GUIStyle style, Color colour)
        {
            style.normal.textColor = colour;
            style.hover.textColor = colour;
            style.active.textColor = colour;
            style.focused.textColor = colour;
        }

        /// <summary>
        /// The handwriting cut for a name the player wrote themselves -- the fonts' own, so
        /// it hangs off the same line as the words around it, or a hand face the machine
        /// happens to have. Cached per font so the search happens once.
        /// </summary>
        static Font handwriting;
        static bool handwritingLooked;

        /// <summary>
        /// Resets the caches when play mode starts without a domain reload; statics would otherwise
        /// carry over from the last run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            handwriting = null;
            handwritingLooked = false;
            glows.Clear();
            pool.Clear();
        }

        public static Font Handwriting
        {
            get
            {
                // A hand face shipped in Resources always wins; the installed fonts are searched
                // only when it is missing.
                var own = FontOf(Face.Hand);
                if (own != null)
                {
                    return own;
                }
                if (handwriting == null && !handwritingLooked)
                {
                    // Set before searching, so a machine with none of these fonts searches once
                    // and then keeps returning null.
                    handwritingLooked = true;
                    var installed = new HashSet<string>(Font.GetOSInstalledFontNames());
                    foreach (var name in HandwritingFonts)
                    {
                        if (installed.Contains(name))
                        {
                            handwriting = Font.CreateDynamicFontFromOSFont(name, 32);
                            break;
                        }
                    }
                }
                return handwriting;
            }
        }

        /// <summary>
        /// Tried in this order; the first one installed is used.
        /// </summary>
        static readonly string[] HandwritingFonts =
            { "Segoe Script", "Lucida Handwriting", "Ink Free", "Brush Script MT", "Mistral" };

        /// <summary>
        /// A handwriting style sized to fit inside a box: a name the player wrote is not
        /// allowed to run over the card it is written on, so it shrinks until it fits.
        /// </summary>
        public static GUIStyle HandwritingThatFits(string text, Rect area, int wantedSize, Color colour)
        {
            var font = Handwriting;
            // Face.Hand gives the hand size factor even when the font is then swapped for an
            // installed one. With no hand font at all, the name falls back to Italic.
            var style = Text(font != null ? Face.Hand : Face.Italic, wantedSize, colour, TextAnchor.UpperLeft);
            if (font != null) style.font = font;
            var content = new GUIContent(text);
            // Steps down one point at a time, stopping at 10 even if it still overflows. A style
            // already at 10 or below is never shrunk.
            while (style.fontSize > 10 && style.CalcHeight(content, area.width) > area.height)
            {
                style.fontSize--;
            }
            return style;
        }

        /// <summary>A flat rectangle, for bars behind text and for dimming a screen.</summary>
        public static void Fill(Rect rect, Color colour)
        {
            var previous = GUI.color;
            GUI.color = colour;
            // GUI.color tints the white texture; the previous colour is put back so later drawing
            // is untouched.
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>Darkens the whole screen by a fraction, for a bar, a pause overlay or a
        /// screen drawn over the game rather than in a room. Zero does nothing.</summary>
        public static void Dim(float alpha)
        {
            if (alpha <= 0f) return;
            // Alpha above 1 is clamped to full black.
            Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, Mathf.Clamp01(alpha)));
        }

        /// <summary>Type with a dark offset behind it, as every line of the menus is drawn;
        /// on the textures below it is the difference between the words being read and not.</summary>
        public static void ShadowedLabel(Rect rect, string text, GUIStyle style, float alpha = 1f)
        {
            // The style keeps the last colour set here, with alpha applied. Reusing it without
            // fetching it through Text draws in that colour.
            var colour = style.normal.textColor;
            // At 1080 the near shadow is 2 pixels off and the far one 3.4. The gap never drops
            // under 1 pixel.
            var gap = Mathf.Max(1f, 2f * Scale);
            SetColour(style, new Color(0f, 0f, 0f, 0.35f * alpha));
            GUI.Label(new Rect(rect.x + gap * 1.7f, rect.y + gap * 1.7f, rect.width, rect.height), text, style);
            SetColour(style, new Color(0f, 0f, 0f, 0.75f * alpha));
            GUI.Label(new Rect(rect.x + gap, rect.y + gap, rect.width, rect.height), text, style);
            SetColour(style, new Color(colour.r, colour.g, colour.b, colour.a * alpha));
            GUI.Label(rect, text, style);
        }

        // ---- Layout ----

        /// <summary>One full-width button, at a fraction of the height.</summary>
        public static Rect ButtonRect(float top, int index)
        {
            var width = 360f * Scale;
            var height = 64f * Scale;
            var gap = 18f * Scale;
            // Centred across the screen; rows step 82 design pixels, so index 2 at 1080 sits 164
            // below top.
            return new Rect((Screen.width - width) * 0.5f, top + index * (height + gap), width, height);
        }

        /// <summary>Where the pointer is, in the screen space GUI.Mouse uses.</summary>
        static Vector2? MouseOnScreen()
        {
            var mouse = Mouse.current;
            if (mouse == null) return null;
            var position = mouse.position.ReadValue();
            // Input System measures from the bottom-left and IMGUI from the top-left, so y is
            // flipped. GUI.matrix is not applied.
            return new Vector2(position.x, Screen.height - position.y);
        }

        public static Vector2? MouseGuiPosition => MouseOnScreen();

        public static bool MouseIsOver(Rect rect)
        {
            var mouse = MouseOnScreen();
            return mouse.HasValue && rect.Contains(mouse.Value);
        }

        public static bool Clicked(Rect rect)
        {
            return Mouse.current != null && Mouse.current.leftButton.wasReleasedThisFrame && MouseIsOver(rect);
        }

        /// <summary>Draws a column of buttons, each lit while the pointer or the pad's focus
        /// is on it. Drawing does not consume the click; <see cref="ClickedButton(float, int)"/>
        /// answers which one was pressed.</summary>
        public static void DrawButtons(float top, params string[] labels)
        {
            // While the pad is in use the pointer lights nothing, so only the pad's focus is ever
            // lit.
            var mouse = UsingPad ? null as Vector2? : MouseOnScreen();
            var focus = FocusedButton(top, labels.Length);
            for (var i = 0; i < labels.Length; i++)
            {
                var rect = ButtonRect(top, i);
                var hot = (mouse.HasValue && rect.Contains(mouse.Value)) || i == focus;
                DrawButton(rect, labels[i], hot);
            }
        }

        /// <summary>The button the pointer presses this frame, or -1.</summary>
        public static int ClickedButton(float top, int count) { return ClickedButton(top, count, true); }

        /// <summary>
        /// The button the focus is on this frame -- the pad's cursor, or the pointer when
        /// the pad is not in use. <c>pad</c> is for a view that has no pad to fall back on:
        /// one whose focus may persist across the rare frames the pad is disabled mid-page.
        /// </summary>
        public static int ClickedButton(float top, int count, bool pad)
        {
            if (pad && count > 0)
            {
                ReadPad();
                // The focus starts again at the first button whenever the column asked about
                // changes, by top or by count. Two columns asked about in turn would keep
                // resetting each other to 0.
                if (!Mathf.Approximately(top, focusTop) || count != focusCount)
                {
                    focusTop = top;
                    focusCount = count;
                    focusIndex = 0;
                }
                // A move is applied at most once per frame, even when ClickedButton runs in
                // several IMGUI passes of that frame.
                if (focusFrame != Time.frameCount)
                {
                    focusFrame = Time.frameCount;
                    if (padMove != 0)
                    {
                        // Stops at the ends rather than wrapping: up on the first button stays on
                        // it.
                        focusIndex = Mathf.Clamp(focusIndex + padMove, 0, count - 1);
                    }
                }
                // A pad press answers with the focused button without looking at the pointer at
                // all.
                if (padPress)
                {
                    return focusIndex;
                }
            }
            var mouse = MouseOnScreen();
            // A null position already means there is no mouse, so Mouse.current is non-null past
            // this point. The click counts on release, as Clicked does.
            if (!mouse.HasValue || !Mouse.current.leftButton.wasReleasedThisFrame) return -1;
            for (var i = 0; i < count; i++)
            {
                if (ButtonRect(top, i).Contains(mouse.Value)) return i;
            }
            return -1;
        }

        // ---- Gamepad ----
        //
        // The same one rule runs through every screen, the armoury included: the pad's
        // cursor and the pointer are never both followed, so when the player stops reaching
        // for the pad the pointer wins back, and when they pick it up again the first press
        // is never lost to a button the mouse was not near -- the cursor is there already.
        // A view asks for these; none of them knows what a menu does with them.

        /// <summary>True while the control last used is the pad's, not the keyboard and
        /// mouse.</summary>
        public static bool UsingPad { get; private set; }

        static int padFrame = -1;

        /// <summary>
        /// Same reason as ResetStatics: pad and focus state must not outlive a play session in the
        /// editor.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetPad()
        {
            UsingPad = false;
            padFrame = -1;
            heldDir = 0;
            focusTop = -1f;
            focusFrame = -1;
        }

        static void ReadPad()
        {
            // All pad state is read once per frame. Every getter below, and both ClickedButton and
            // FocusedButton, see the same move and the same press, however many of them a screen
            // calls.
            if (padFrame == Time.frameCount) return;
            padFrame = Time.frameCount;
            padMove = padSide = 0;
            padPrevTab = padNextTab = padBack = padPress = false;
            // Any use of the keyboard or the pointer hands the screen back to them.
            if (Mouse.current != null && Mouse.current.delta.ReadValue().sqrMagnitude > 4f)
            {
                UsingPad = false;
            }
            var pad = Gamepad.current;
            if (pad == null) return;
            // The dpad is read first; the left stick stands in while the dpad is at rest.
            var entry = pad.dpad.ReadValue();
            // The dpad counts once it is pressed past half; otherwise the left stick is read.
            if (entry.sqrMagnitude < 0.25f)
            {
                entry = pad.leftStick.ReadValue();
            }
            // Input System's y points up while the list's index grows downward, so pushing up is
            // -1. Anything within half of full travel counts as no push.
            var dy = entry.y > 0.5f ? -1 : entry.y < -0.5f ? 1 : 0;
            // A diagonal counts as up or down only.
            var dx = dy != 0 ? 0 : entry.x > 0.5f ? 1 : entry.x < -0.5f ? -1 : 0;
            // Packs the two axes into one number: up -10, down 10, left -1, right 1, rest 0. This
            // lets a change of held direction be seen with one comparison.
            var direction = dy * 10 + dx;
            var now = Time.unscaledTime;
            // The first step in a direction happens at once. Holding it gives the next step after
            // PadDelay and then one every PadRate. Held down for one second, that is steps at 0,
            // 0.4, 0.52, 0.64, 0.76, 0.88 and 1.0 seconds, rounded to frames. Changing direction,
            // or releasing and pressing again, starts the delay over.
            if (direction != 0 && (direction != heldDir || now >= repeatAt))
            {
                padMove = dy;
                padSide = dx;
                repeatAt = now + (direction != heldDir ? PadDelay : PadRate);
            }
            // Recorded even at rest, so letting go and pressing the same way again moves at once.
            heldDir = direction;
            // Buttons act on the frame they go down only; holding them does not repeat.
            padPress = pad.buttonSouth.wasPressedThisFrame;
            padBack = pad.buttonEast.wasPressedThisFrame;
            padNextTab = pad.rightShoulder.wasPressedThisFrame;
            padPrevTab = pad.leftShoulder.wasPressedThisFrame;
            // A stick or dpad at rest leaves UsingPad as it was; only an actual step or press
            // claims the screen.
            if (padMove != 0 || padSide != 0 || padPress || padBack || padNextTab || padPrevTab)
            {
                UsingPad = true;
            }
        }

        /// <summary>The button the pad's cursor is on with this column of buttons, or -1
        /// when the pad is not what is being used. A view that highlights its own rows asks
        /// this as well: the whole game makes the same answer.</summary>
        public static int FocusedButton(float top, int count)
        {
            ReadPad();
            // Only ClickedButton records which column the focus belongs to. So this returns -1 for
            // a column until ClickedButton has been asked about that same top and count, and a
            // column that is only drawn never shows pad focus.
            if (!UsingPad || !Mathf.Approximately(top, focusTop) || count != focusCount) return -1;
            return focusIndex;
        }

        /// <summary>The pad, as the menus read it: a direction along the column and a press;
        /// the armoury additionally reads the shoulders for its tabs.</summary>
        public static int PadUpDown()
        {
            ReadPad();
            return padMove;
        }

        public static int PadLeftRight()
        {
            ReadPad();
            return padSide;
        }

        public static bool PadConfirm()
        {
            ReadPad();
            return padPress;
        }

        public static bool PadBack()
        {
            ReadPad();
            return padBack;
        }

        /// <summary>The shoulders, as the armoury's tabs read them: +1 next, -1 previous.</summary>
        public static int PadTab()
        {
            ReadPad();
            // If both shoulders go down in the same frame, next wins.
            return padNextTab ? 1 : padPrevTab ? -1 : 0;
        }

        public static bool BackPressed()
        {
            var keyboard = Keyboard.current;
            // Escape on the keyboard, or the pad's east button.
            return (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) || PadBack();
        }

        /// <summary>Sets the focus as pad input would leave it, without driving a page: for
        /// asserting a view looks the way the pad left it. Production never calls this.</summary>
        public static void FocusForTests(float top, int count, int index)
        {
            // Sets what ClickedButton would have recorded, so FocusedButton answers for this
            // column straight away.
            focusTop = top;
            focusCount = count;
            focusIndex = index;
            UsingPad = true;
        }

        /// <summary>Lets the pointer take the screen back, as the player's hand leaving the
        /// pad does: for asserting a view looks the way the pointer left it.</summary>
        public static void ForgetPadForTests()
        {
            UsingPad = false;
            focusTop = -1f;
            focusFrame = -1;
        }

        const float PadDelay = 0.4f;
        const float PadRate = 0.12f;

        static int padMove, padSide, heldDir;
        static int focusCount, focusIndex;
        static int focusFrame = -1;
        static float focusTop = -1f;
        static bool padPress, padBack, padNextTab, padPrevTab;
        static float repeatAt;

        /// <summary>Return or the keypad Enter, whichever was pressed this frame.</summary>
        public static bool EnterPressed()
        {
            var keyboard = Keyboard.current;
            return keyboard != null
                && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame);
        }

        // ---- Art ----

        static Texture2D Pic(string name) { return UiArt.Picture(name); }

        static readonly Dictionary<int, float> glows = new Dictionary<int, float>();

        /// <summary>How far a control has lit up towards or away from its hover, eased over a
        /// few frames from the screen's own clock. Take this before the matching Input read,
        /// which is what consumes the click -- refreshing only while that click is still
        /// pending was held back a frame, which is why tickboxes lit one frame late while the
        /// buttons did not. It redraws only with the rest of the screen, so nothing is animated
        /// into existence; any screen is recomputed in full every frame while it is on.</summary>
        public static float Glow(Rect rect, bool on)
        {
            // The glow is keyed on the rounded x, y and width only. Rects that differ just in
            // height, or by under half a pixel, share one glow.
            var key = Mathf.RoundToInt(rect.x) * 73856093 ^ Mathf.RoundToInt(rect.y) * 19349663
                      ^ Mathf.RoundToInt(rect.width) * 83492791;
            glows.TryGetValue(key, out var glow);
            var current = Event.current;
            // Eases only on Repaint, so the Layout and input passes of the same frame do not
            // advance it again. Lighting takes about 1/9 s and fading about 1/5 s.
            if (current != null && current.type == EventType.Repaint)
            {
                glow = Mathf.MoveTowards(glow, on ? 1f : 0f, Time.unscaledDeltaTime * (on ? 9f : 5f));
                // An entry that has faded to zero is removed, so the table holds only controls
                // that are lit or still fading.
                if (glow > 0f) glows[key] = glow; else glows.Remove(key);
            }
            return glow;
        }

        /// <summary>The lighting: a slow wander, so the whole station breathes together.</summary>
        public static float Flicker(float seed = 0f)
        {
            return Mathf.PerlinNoise(Time.unscaledTime * 1.7f + seed * 13.1f, 0.37f + seed);
        }

        /// <summary>A screen's panel: dark paper with a rust corner.</summary>
        public static void Panel(Rect rect, float alpha = 1f)
        {
            var texture = Pic("ui_panel");
            if (texture == null)
            {
                Fill(rect, new Color(0.06f, 0.05f, 0.04f, 0.92f * alpha));
                return;
            }
            var previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            UiArt.NineSlice(rect, texture, UiArt.PanelBorder, UiArt.PanelBorder * Scale);
            GUI.color = previous;
        }

        /// <summary>The paper the notebook is drawn on, made as big as the notebook asks.</summary>
        public static void PaperSheet(Rect rect)
        {
            var texture = Pic("ui_paper");
            if (texture == null)
            {
                Fill(rect, Paper);
                return;
            }
            UiArt.NineSlice(rect, texture, UiArt.PaperBorder, UiArt.PaperBorder * Scale);
        }

        /// <summary>The scan laid under the notebook's paper, behind the writing rather than
        /// over it. Stands a little outside the paper on each side.</summary>
        public static void NoteSheet(Rect paper)
        {
            var texture = Pic("ui_note");
            var pad = 16f * Scale;
            var rect = new Rect(paper.x - pad, paper.y - pad, paper.width + pad * 2f, paper.height + pad * 2f);
            if (texture == null)
            {
                // The fallback fills the paper itself, not the padded rect the scan would cover.
                Fill(paper, Paper);
                return;
            }
            GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
        }

        /// <summary>A control's plate: lit when the pointer is over it, dim when it cannot be pressed.</summary>
        public static void Plate(Rect rect, float hot, bool enabled = true, float alpha = 1f)
        {
            var plate = Pic("ui_plate");
            var lit = Pic("ui_plate_hot");
            if (plate == null)
            {
                // Without art the lit look switches at half glow instead of easing.
                Fill(rect, hot > 0.5f ? new Color(0.30f, 0.27f, 0.22f, 0.95f * alpha) : new Color(0.13f, 0.12f, 0.10f, 0.9f * alpha));
                return;
            }
            var border = UiArt.PlateBorder;
            // The plate's 16-texel band, scaled by how much the plate is stretched. A 64-texel
            // plate drawn 128 high gets a band of 32.
            var top = rect.height * UiArt.PlateBorder / plate.height; // the art's own band, at this size
            var previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, (enabled ? 1f : 0.55f) * alpha);
            UiArt.NineSlice(rect, plate, border, top);
            // The lit plate is laid over the plain one at the glow's strength; being disabled does
            // not stop it.
            if (hot > 0.01f && lit != null)
            {
                GUI.color = new Color(1f, 1f, 1f, hot * alpha);
                UiArt.NineSlice(rect, lit, border, top);
            }
            GUI.color = previous;
        }

        /// <summary>A text field's sunken plate.</summary>
        public static void Field(Rect rect, bool active)
        {
            var field = Pic(active ? "ui_field_hot" : "ui_field");
            if (field == null)
            {
                Fill(rect, new Color(0.06f, 0.06f, 0.06f, 0.95f));
                return;
            }
            UiArt.NineSlice(rect, field, UiArt.FieldBorder, Mathf.Min(UiArt.FieldBorder * Scale, rect.height * 0.3f));
        }

        /// <summary>A key cap -- the way a binding's chord is drawn when it is shown rather than edited.</summary>
        public static void KeyCap(Rect rect)
        {
            var key = Pic("ui_key");
            if (key == null)
            {
                Fill(rect, new Color(0.17f, 0.13f, 0.09f, 0.95f));
                return;
            }
            UiArt.NineSlice(rect, key, UiArt.KeyBorder, rect.height * UiArt.KeyBorder / key.height);
        }

        /// <summary>
        /// A gauge's well, its track carrying its own meter-lights, for one gauge at a time.
        /// A bar of several channels -- the armoury's summary -- draws a well each channel
        /// sits in instead, at the top of it, which is the summary's own arrangement.
        /// </summary>
        public static void Gauge(Rect rect, float fraction, Color fill, float alpha = 1f)
        {
            var track = Pic("ui_gauge");
            var bar = Pic("ui_gauge_fill");
            var previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            if (track != null)
            {
                UiArt.ThreeSlice(rect, track, UiArt.GaugeBorder);
            }
            else
            {
                Fill(rect, new Color(0f, 0f, 0f, 0.6f * alpha));
            }
            var inset = Mathf.Max(1f, rect.height * 0.17f);
            // Inset is 17% of the height, at least 1 pixel, and the fraction is clamped to 0..1. A
            // 30-high gauge at half fill has an inset of 5.1 and a fill 19.8 high.
            var area = new Rect(rect.x + inset, rect.y + inset, (rect.width - inset * 2f) * Mathf.Clamp01(fraction), rect.height - inset * 2f);
            // Fills under one pixel wide, including zero, draw nothing.
            if (area.width >= 1f)
            {
                GUI.color = new Color(fill.r, fill.g, fill.b, fill.a * alpha);
                GUI.DrawTexture(area, bar != null ? bar : Texture2D.whiteTexture);
            }
            GUI.color = previous;
        }

        /// <summary>A knob, for a value being adjusted and for a button that steps one on
        /// and off -- the two are the same control, the art makes no distinction.</summary>
        public static void Knob(Vector2 centre, float size)
        {
            var knob = Pic("ui_knob");
            if (knob == null)
            {
                Fill(new Rect(centre.x - size * 0.2f, centre.y - size * 0.5f, size * 0.4f, size), Color.white);
                return;
            }
            GUI.DrawTexture(new Rect(centre.x - size * 0.5f, centre.y - size * 0.5f, size, size), knob);
        }

        /// <summary>A tickbox, lit in the given colour when it is ticked.</summary>
        public static void TickBox(Rect rect, bool on, Color colour)
        {
            var box = Pic("ui_box");
            var tick = Pic("ui_tick");
            var previous = GUI.color;
            // The ticked or unticked colour outright; nothing between.
            GUI.color = Color.Lerp(Muted, colour, on ? 1f : 0f);
            if (box != null)
            {
                GUI.DrawTexture(rect, box);
            }
            if (on && tick != null)
            {
                GUI.color = colour;
                // The tick sits 4% right and 10% up, overhanging the box's top edge.
                GUI.DrawTexture(new Rect(rect.x + rect.width * 0.04f, rect.y - rect.height * 0.1f, rect.width, rect.height), tick);
            }
            GUI.color = previous;
        }

        /// <summary>The rule under a heading, centred, at the art's own proportions.</summary>
        public static void Rule(float centreX, float y, float width, float alpha = 1f)
        {
            var rule = Pic("ui_rule");
            if (rule == null) return;
            var previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // Height follows the art's aspect ratio at the asked width.
            var height = width * rule.height / rule.width;
            GUI.DrawTexture(new Rect(centreX - width * 0.5f, y, width, height), rule);
            GUI.color = previous;
        }

        static Texture2D softShade;

        /// <summary>A soft dark oval behind something that must read over a busy picture,
        /// fading to nothing at its edges. The shade is made once and kept.</summary>
        public static void SoftShade(Rect rect, float alpha)
        {
            if (alpha <= 0.001f) return;
            if (softShade == null)
            {
                // HideAndDontSave keeps the generated texture alive across scene loads. It is
                // built once and reused.
                softShade = new Texture2D(128, 64, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };
                var pixels = new Color32[128 * 64];
                for (var row = 0; row < 64; row++)
                {
                    for (var column = 0; column < 128; column++)
                    {
                        var u = (column + 0.5f) / 128f * 2f - 1f;
                        var v = (row + 0.5f) / 64f * 2f - 1f;
                        // Distance from the centre in coordinates stretched to -1..1 on both axes.
                        // The 128 by 64 texture therefore holds an oval, and its corners are fully
                        // clear.
                        var shade = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                        // Smoothstep, so the dark fades with no visible edge.
                        shade = shade * shade * (3f - 2f * shade);
                        pixels[row * 128 + column] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(shade * 255f));
                    }
                }
                softShade.SetPixels32(pixels);
                softShade.Apply();
            }
            var previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
            GUI.DrawTexture(rect, softShade, ScaleMode.StretchToFill, true);
            GUI.color = previous;
        }

        /// <summary>Darkened edges across the whole screen, in a tint.</summary>
        public static void Vignette(float alpha, Color tint)
        {
            var vignette = Pic("ui_vignette");
            if (vignette == null || alpha <= 0.001f) return;
            var previous = GUI.color;
            GUI.color = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(alpha));
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), vignette, ScaleMode.StretchToFill, true);
            GUI.color = previous;
        }

        /// <summary>A screen drawn over the game: the whole of it dimmed, and its edges darker still.</summary>
        public static void Backdrop(float dim, float edges = 0.85f)
        {
            Dim(dim);
            Vignette(edges, Color.black);
        }

        /// <summary>A column leaning to either side, at the art's own width -- drawn with its
        /// lines at this scale it stops being a girder and becomes a pair of lines away from
        /// the text. Mirrored on the right, as the art is; centred at its upper end.</summary>
        public static void Stalk(Rect rect, bool hanging, Color tint, bool mirrored = false)
        {
            var stalk = Pic("ui_stalk");
            if (stalk == null)
            {
                Fill(new Rect(rect.center.x - rect.width * 0.1f, rect.y, rect.width * 0.2f, rect.height),
                    new Color(tint.r * 0.1f, tint.g * 0.09f, tint.b * 0.04f, 1f));
                return;
            }
            var previous = GUI.color;
            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(rect, stalk,
                new Rect(mirrored ? 1f : 0f, hanging ? 1f : 0f, mirrored ? -1f : 1f, hanging ? -1f : 1f));
            GUI.color = previous;
        }

        /// <summary>A small fixed-size diamond of given colour, for the skill tree's used and
        /// bought marks at one size where the art's parts are too exaggerated.</summary>
        public static void Diamond(Vector2 centre, float size, Color colour)
        {
            var matrix = GUI.matrix;
            // The rotation goes into GUI.matrix, which is restored below so nothing drawn later is
            // rotated.
            GUIUtility.RotateAroundPivot(45f, centre);
            Fill(new Rect(centre.x - size * 0.5f, centre.y - size * 0.5f, size, size), colour);
            GUI.matrix = matrix;
        }

        /// <summary>The sliver showing a window a fraction down a list: nothing when the whole
        /// list fits, drawn even for a short list when there is more than one page of it.</summary>
        public static void Scrollbar(Rect track, int first, int visible, int total)
        {
            // Draws nothing when the whole list fits or nothing is visible.
            if (total <= visible || visible <= 0) return;
            Fill(track, new Color(0f, 0f, 0f, 0.35f));
            // The thumb is the visible share of the track, but at least twice the track's width. A
            // 400-high track showing 10 of 40 gets 100.
            var thumb = Mathf.Max(track.width * 2f, track.height * visible / total);
            // Continuing that example, first = 15 of 30 possible gives (400 - 100) * 15 / 30 =
            // 150. The Max guards the division, though the early return already keeps it above
            // zero.
            var travel = (track.height - thumb) * first / Mathf.Max(1, total - visible);
            Fill(new Rect(track.x, track.y + travel, track.width, thumb),
                new Color(Brass.r, Brass.g, Brass.b, 0.85f));
        }

        /// <summary>
        /// Draws a menu button: a plate art, with the pointer's brass gauge gap and a glow
        /// behind the label. <c>hot</c> is whether the pointer is over it this frame; the glow
        /// eases in and out rather than snapping.
        /// </summary>
        public static void DrawButton(Rect rect, string label, bool hot, bool enabled = true)
        {
            var s = Scale;
            // A disabled button never lights, even under the pointer.
            var glow = Glow(rect, hot && enabled);
            Plate(rect, glow, enabled);
            if (glow > 0.01f)
            {
                // The hinge burning where the plate is struck through, for as long as it is hot.
                Flame(new Rect(rect.x + 14f * s, rect.center.y - 31f * s, 40f * s, 60f * s), glow);
            }
            var colour = !enabled ? Faint : Color.Lerp(Pale, Bright, glow);
            var style = Text(Face.Heading, 29, colour, TextAnchor.MiddleCenter);
            style.wordWrap = false;
            label = Husk.Core.Texts.T(label);
            // Room for the label: the width less 120 design pixels, but never under two thirds of
            // the width. At 1080 a 360-wide button gives 240.
            ShrinkToFit(style, label, Mathf.Max(rect.width - 120f * s, rect.width * 0.66f));
            // The label slides right by up to 6 design pixels as it lights.
            GUI.Label(new Rect(rect.x + glow * 6f * s, rect.y - 1f * s, rect.width, rect.height), label, style);
        }

        /// <summary>A flickering flame standing on the bottom of the area it is given.</summary>
        public static void Flame(Rect area, float strength)
        {
            var flame = Pic("ui_flame");
            if (flame == null || strength <= 0.01f) return;
            // A slow flutter, and the whole art a touch above or below the strip it is given.
            var flutter = Flicker(area.x * 0.003f);
            // Height runs from 82% to 112% of the strip, and width from 108% down to 90%, so a
            // taller flame is narrower.
            var height = area.height * (0.82f + 0.30f * flutter);
            var width = area.width * (0.9f + 0.18f * (1f - flutter));
            var previous = GUI.color;
            // Opacity varies between 78% and 100% of the given strength.
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(strength) * (0.78f + 0.22f * flutter));
            GUI.DrawTexture(new Rect(area.center.x - width * 0.5f, area.yMax - height, width, height), flame);
            GUI.color = previous;
        }

        /// <summary>A heading across the whole screen, with its rule.</summary>
        public static void Heading(string text, float y, int size = 58, float ruleWidth = 560f)
        {
            var s = Scale;
            var textRect = new Rect(0f, y, Screen.width, size * 1.3f * s);
            text = Husk.Core.Texts.T(text);
            var style = Text(Face.Heading, size, Pale, TextAnchor.MiddleCenter);
            style.wordWrap = false;
            ShrinkToFit(style, text, Screen.width * 0.86f);
            ShadowedLabel(textRect, text, style);
            Rule(Screen.width * 0.5f, textRect.yMax - 2f * s, ruleWidth * s);
        }

        /// <summary>
        /// Shrinks a style until the text fits the width it has to fit in, so a translated
        /// line is smaller rather than clipped. Never below two thirds of the intended size.
        /// </summary>
        public static void ShrinkToFit(GUIStyle style, string text, float width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0f) return;
            // The floor is two thirds of the starting size, never below 9. A heading sized at 29
            // cannot go under 19.
            var floor = Mathf.Max(9, Mathf.RoundToInt(style.fontSize * 0.66f));
            var content = new GUIContent(text);
            while (style.fontSize > floor && style.CalcSize(content).x > width)
            {
                style.fontSize--;
            }
        }

        /// <summary>Shrinks a wrapping style until the text drawn wrapped at the width it is
        /// given fits inside the height it is given: the style's answer to
        /// <see cref="ShrinkToFit"/> for the text that must break into lines, so the two
        /// cannot ever fit or not fit differently.</summary>
        public static void ShrinkToFitHeight(GUIStyle style, string text, float width, float height)
        {
            if (string.IsNullOrEmpty(text) || width <= 0f || height <= 0f) return;
            var floor = Mathf.Max(9, Mathf.RoundToInt(style.fontSize * 0.66f));
            var content = new GUIContent(text);
            while (style.fontSize > floor && style.CalcHeight(content, width) > height)
            {
                style.fontSize--;
            }
        }

        static readonly Dictionary<(string text, Font font, int size, FontStyle fontStyle), Spaced> spaced =
            new Dictionary<(string, Font, int, FontStyle), Spaced>();

        sealed class Spaced
        {
            public GUIStyle single;
            public string[] letters;
            public float[] widths;
        }

        /// <summary>The letters of some text, at their place, with room between them.</summary>
        public static void SpacedLabel(Rect rect, string text, GUIStyle style, float spacing)
        {
            if (string.IsNullOrEmpty(text)) return;
            var key = (text, style.font, style.fontSize, style.fontStyle);
            if (!spaced.TryGetValue(key, out var laid))
            {
                // The layout cache is dropped whole once it passes 64 entries, rather than
                // evicting any one entry.
                if (spaced.Count > 64) spaced.Clear();
                // A private copy keyed on text, font, size and style. Colour is not in the key, so
                // it is copied over on every call below.
                laid = new Spaced { single = new GUIStyle(style) { wordWrap = false, alignment = TextAnchor.MiddleLeft },
                                    letters = new string[text.Length], widths = new float[text.Length] };
                for (var i = 0; i < text.Length; i++)
                {
                    laid.letters[i] = text[i].ToString();
                    laid.widths[i] = laid.single.CalcSize(new GUIContent(laid.letters[i])).x;
                }
                spaced[key] = laid;
            }
            laid.single.normal.textColor = style.normal.textColor;
            // Letter widths plus a gap between each pair. "ABC" at 10 each with spacing 4 is 38
            // wide, centred 19 either side.
            var total = spacing * (text.Length - 1);
            for (var i = 0; i < text.Length; i++)
            {
                total += laid.widths[i];
            }
            var left = rect.center.x - total * 0.5f;
            for (var i = 0; i < text.Length; i++)
            {
                // Each letter's box gets 8 pixels to spare; only its measured width advances the
                // pen.
                GUI.Label(new Rect(left, rect.y, laid.widths[i] + 8f, rect.height), laid.letters[i], laid.single);
                left += laid.widths[i] + spacing;
            }
        }

        /// <summary>One key of a chord, drawn as a cap rather than as text.</summary>
        public static float KeyLabel(float x, float y, float height, string keys, int size, float maxWidth = 0f)
        {
            var s = Scale;
            var style = Text(Face.Typed, size, Bright, TextAnchor.MiddleCenter);
            style.wordWrap = false;
            var content = new GUIContent(keys);
            var padding = 26f * s;
            // A cap is at least 1.05 times its height wide, so one-letter keys stay near square,
            // plus 26 design pixels of padding.
            var width = Mathf.Max(height * 1.05f, style.CalcSize(content).x + padding);
            // Shrinks only when a limit is given, and stops at 11 even if still too wide.
            while (maxWidth > 0f && width > maxWidth && style.fontSize > 11)
            {
                style.fontSize--;
                width = Mathf.Max(height * 1.05f, style.CalcSize(content).x + padding);
            }
            var rect = new Rect(x, y, width, height);
            KeyCap(rect);
            GUI.Label(new Rect(rect.x, rect.y - 2f * s, rect.width, rect.height), keys, style);
            return width;
        }

        /// <summary>The width <see cref="KeyLabel"/> would draw for this text, without
        /// drawing it: the column arithmetic that needs the number more often than it needs
        /// the picture, answered every frame of that screen.</summary>
        public static float KeyLabelWidth(float height, string keys, int size, float maxWidth = 0f)
        {
            // Must repeat KeyLabel's arithmetic exactly, or the columns measured here will not
            // line up with the caps drawn.
            var style = Text(Face.Typed, size, Bright, TextAnchor.MiddleCenter);
            style.wordWrap = false;
            var content = new GUIContent(keys);
            var padding = 26f * Scale;
            var width = Mathf.Max(height * 1.05f, style.CalcSize(content).x + padding);
            while (maxWidth > 0f && width > maxWidth && style.fontSize > 11)
            {
                style.fontSize--;
                width = Mathf.Max(height * 1.05f, style.CalcSize(content).x + padding);
            }
            return width;
        }

        // ---- Numbers someone said out loud, in the code that gave them ----

        /// <summary>True while the active language is written in Cyrillic.</summary>
        public static bool Cyrillic => Husk.Core.Texts.Language == "ru";

        static readonly string[] SmallNumbers =
            { "no", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve" };

        /// <summary>
        /// The English word is the key passed to translation; numbers past twelve pass their
        /// digits.
        /// </summary>
        public static string NumberWord(int n) => Husk.Core.Texts.T(NumberWordEnglish(n));

        /// <summary>
        /// 0 gives "no" and 12 gives "twelve". Anything else, 13 or -1 included, becomes its
        /// digits.
        /// </summary>
        public static string NumberWordEnglish(int n) =>
            (n >= 0 && n < SmallNumbers.Length) ? SmallNumbers[n] : n.ToString();
    }
}
