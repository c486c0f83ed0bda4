/*
 * Runs the settings menu drawn with IMGUI. Each tab is a list of Row objects whose delegates read
 * and write GameSettings, GraphicsStaging and related stores. Update turns mouse, keyboard and
 * gamepad input into selection changes, Step calls and slider drags, and Draw paints the same
 * rectangles that Update hit-tests. Update handles modal states first, in this order: the graphics
 * Keep/Revert popup, the restart question, key rebinding, then code typing. Mouse changes go
 * through Changed, which applies them at once and leaves saving to a mouse release or to Close,
 * while key and pad steps save at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Husk.Core;
using Husk.Audio;
using Husk.Net.Voice;

namespace Husk.UI
{
    /// <summary>
    /// The settings screen. Five tabs: Display, Graphics, Sound, Controls, Gameplay. Everything is
    /// shown as a table: a name, then the current value with arrows either side of it. Up and Down
    /// move, Left and Right change the value, and the mouse does the same.
    /// </summary>
    public class SettingsScreen
    {
        /// <summary>Set while a settings screen is open: the pause menu ignores Escape while it is.</summary>
        static bool anyOpen;
        /// <summary>The frame the screen (or its listening or typing) was closed on: the Escape that
        /// closed it is not read again by the menus behind.</summary>
        static int closedOnFrame = -1;
        /// <summary>The index of the Gameplay tab.</summary>
        public const int GameplayTab = 4;
        /// <summary>Which tab the controls are on (it has the keyboard section).</summary>
        const int ControlsTab = 3;
        const int GraphicsTab = 1;
        const int SoundTab = 2;

        /// <summary>
        /// The array order is the tab index. GraphicsTab (1), SoundTab (2), ControlsTab (3) and
        /// GameplayTab (4) index into it, and the constructor builds the rows in the same order.
        /// Draw also compares Tabs[Tab] with the text "Controls", so renaming that entry moves
        /// where the key list and its help sizes appear.
        /// </summary>
        public static readonly string[] Tabs = { "Display", "Graphics", "Sound", "Controls", "Gameplay" };

        /// <summary>The rows of each tab, kept while the screen is open.</summary>
        readonly List<Row>[] rows;
        /// <summary>The resolutions offered, found once.</summary>
        List<(int, int)> sizes;

        /// <summary>
        /// Set only by Open and cleared by Close. While it is false, Update returns true at once
        /// and does nothing else.
        /// </summary>
        public bool IsOpen { get; private set; }
        public int Tab { get; private set; }
        public int Selected { get; private set; }
        /// <summary>
        /// While non-null, Update hands each frame to ListenForKey and nothing else on the screen
        /// reacts. ListenFor sets it. A successful bind or an Escape or Start press clears it.
        /// </summary>
        public GameKey? Listening { get; private set; }

        /// <summary>True while a settings screen is open, and on the frame one closed.</summary>
        public static bool BlocksEscape { get { return anyOpen || closedOnFrame == Time.frameCount; } }

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads. This resets the static
        /// fields so a play session in the Editor without a domain reload does not inherit an open
        /// screen, a pending restart question or a typist from the last one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            anyOpen = false;
            closedOnFrame = -1;
            askingRestart = false;
            codeTypist = null;
        }

        /// <summary>
        /// The frame on which ListenFor was called. ListenForKey ignores that frame, so the Enter,
        /// pad A or click that started listening is not also read as the new binding.
        /// </summary>
        int listenFrame = -1;
        /// <summary>
        /// Set by a press on the selected slider's value and kept until the button is up. While it
        /// is set, hovering other rows does not move the selection, so the drag stays on its
        /// slider.
        /// </summary>
        bool dragging;
        /// <summary>
        /// Text returned by Notice until noticeUntil passes. ShowNotice sets both, and a null
        /// becomes an empty string.
        /// </summary>
        string notice = "";
        /// <summary>
        /// The playtester code as typed, upper-cased by OnCodeText and capped at
        /// PlaytesterRules.MaxTyped characters. The code row's Value returns it, and Close clears
        /// it.
        /// </summary>
        string codeTyped = "";
        public string CodeTyped { get { return codeTyped; } }
        public bool TypingCode { get { return typingCode; } }

        /// <summary>True while any settings screen has its code box open for typing.</summary>
        public static bool AnyTypingCode { get { return codeTypist != null && codeTypist.typingCode; } }
        /// <summary>
        /// True between StartTypingCode and StopTypingCode. While it is set, Update sends every key
        /// to the box, and OnCodeText accepts characters only then.
        /// </summary>
        bool typingCode;
        /// <summary>The keyboard whose text input goes to the code box while it is being typed in.</summary>
        Keyboard codeKeyboard;
        /// <summary>The one screen whose code box is being typed in.</summary>
        static SettingsScreen codeTypist;
        /// <summary>
        /// Set by CheckCode when the check is still running. Update clears it once
        /// Playtester.Checking goes false, and empties the box only if no LastWords came back.
        /// </summary>
        bool clearCodeWhenAnswered;

        /// <summary>Opens the code box and listens for the keyboard's text.</summary>
        public void StartTypingCode()
        {
            // The guard keeps OnCodeText from being subscribed twice to onTextInput, which would
            // add each typed character twice.
            if (typingCode)
            {
                return;
            }
            typingCode = true;
            codeTypist = this;
            // The keyboard is stored so that StopTypingCode unsubscribes from the same device,
            // even if Keyboard.current has changed since. With no keyboard present, the box still
            // counts as open, and only TypeCode or a paste can fill it.
            codeKeyboard = Keyboard.current;
            if (codeKeyboard != null)
            {
                codeKeyboard.onTextInput += OnCodeText;
            }
        }

        /// <summary>
        /// Close and ShowTab call this whether or not typing started; with nothing stored it only
        /// resets the fields. The static typist is cleared only if it is this screen, so another
        /// screen that took over the box keeps it.
        /// </summary>
        void StopTypingCode()
        {
            if (codeKeyboard != null)
            {
                codeKeyboard.onTextInput -= OnCodeText;
            }
            codeKeyboard = null;
            typingCode = false;
            if (codeTypist == this)
            {
                codeTypist = null;
            }
        }

        /// <summary>Sends what has been typed, and keeps somewhere to read the answer back.</summary>
        public void CheckCode()
        {
            // Typing stops before the check, so an Enter handled inside OnCodeText ends with the
            // box closed, and later characters from the same TypeCode call are dropped.
            StopTypingCode();
            Playtester.Check(codeTyped);
            // There are three outcomes. If no check is running and there are no LastWords, the box
            // empties at once. If a check is still running, the box empties later in Update only
            // if the answer leaves LastWords empty. Otherwise the typed code stays, next to the
            // words shown on the status line.
            if (!Playtester.Checking && string.IsNullOrEmpty(Playtester.LastWords))
            {
                codeTyped = "";
            }
            else if (Playtester.Checking)
            {
                clearCodeWhenAnswered = true;
            }
        }

        /// <summary>One typed character: Ctrl+V pastes, Backspace removes, Enter checks.</summary>
        void OnCodeText(char c)
        {
            // Text events keep arriving only while subscribed. This guard also stops a TypeCode
            // loop from adding characters after an Enter inside its text has already run
            // CheckCode.
            if (!typingCode)
            {
                return;
            }
            // Ctrl+V arrives as a control character. TypingPaste.Paste gets OnCodeText itself as
            // its callback, so the clipboard text is fed back through this same method.
            if (c == TypingPaste.CtrlV)
            {
                TypingPaste.Paste(this, OnCodeText, true);
                return;
            }
            // Backspace on an empty box does nothing. Otherwise it drops the last character, so
            // "AB" becomes "A".
            if (c == '\b')
            {
                if (codeTyped.Length > 0)
                {
                    codeTyped = codeTyped.Substring(0, codeTyped.Length - 1);
                }
                return;
            }
            // Both carriage return and line feed count as Enter, so a pasted code with a trailing
            // newline is checked as soon as it arrives.
            if (c == '\r' || c == '\n')
            {
                CheckCode();
                return;
            }
            // This filter comes after the control characters above, so Backspace and Enter are
            // never rejected by Typeable. Once the box holds MaxTyped characters, further
            // characters are dropped, not the oldest ones.
            if (!PlaytesterRules.Typeable(c) || codeTyped.Length >= PlaytesterRules.MaxTyped)
            {
                return;
            }
            // Upper-casing is culture-independent, so typing "husk" stores "HUSK" on any system
            // language.
            codeTyped += char.ToUpperInvariant(c).ToString();
        }

        /// <summary>Types the whole text into the code box, as if from the keyboard.</summary>
        public void TypeCode(string text)
        {
            // Opening typing first is needed, because OnCodeText ignores characters while
            // typingCode is false. An Enter or newline in the text checks the code and drops
            // anything after it.
            StartTypingCode();
            foreach (char c in text)
            {
                OnCodeText(c);
            }
        }

        /// <summary>The box the code is typed in: from the left arrow's place to the Check button.</summary>
        public Rect CodeBoxRect(Rect row)
        {
            // The box starts where a normal row's left arrow would, so it lines up with the values
            // of the other rows. It ends 14 units before the Check button, and it is inset by 4
            // units at the top and bottom.
            Rect check = CheckRect(row);
            float x = LeftArrow(row).x;
            return new Rect(x, row.y + 4f * S, check.x - x - 14f * S, row.height - 8f * S);
        }

        public Rect CheckRect(Rect row)
        {
            // Check is 160 units wide with a 10-unit margin from the row's right end. For example,
            // with a scale of 1 and a row ending at x = 1580, it spans 1410 to 1570.
            return new Rect(row.xMax - 170f * S, row.y + 4f * S, 160f * S, row.height - 8f * S);
        }

        public string Notice
        {
            // The notice disappears by itself once unscaled time passes noticeUntil, six seconds
            // after ShowNotice. No call is needed to clear it, and the timer ignores a paused time
            // scale.
            get { return Time.unscaledTime < noticeUntil ? notice : ""; }
        }

        bool OnControlsTab { get { return Tab == ControlsTab; } }
        static int KeyCount { get { return KeyBindings.Table.Length; } }
        /// <summary>On Controls the key entries are selectable after the rows, then the reset button.</summary>
        int FirstKeyIndex { get { return rows[ControlsTab].Count; } }
        /// <summary>
        /// On Controls the indices after the rows run through the key entries, then one more for
        /// the reset button. For example, with 2 rows and 15 keys, the keys are 2 to 16 and the
        /// reset button is 17.
        /// </summary>
        int ResetKeysIndex { get { return FirstKeyIndex + KeyCount; } }
        /// <summary>
        /// On other tabs only the rows can be selected. Select, the arrow keys and the D-pad clamp
        /// to this count minus one.
        /// </summary>
        int Selectable { get { return OnControlsTab ? ResetKeysIndex + 1 : Rows.Count; } }

        // Sized to the UI scale, the same as everything else here.
        static float S { get { return UiStyle.Scale; } }

        /// <summary>The centred panel the tabs sit in.</summary>
        static Rect Panel
        {
            get
            {
                // The panel is at most 86% of the screen width and at most 1240 scaled units. For
                // example, on a 1920x1080 screen at scale 1: 1651.2 against 1240 gives 1240 wide,
                // x = 340, y = 183.6, and a height of 691.2.
                float w = Mathf.Min(Screen.width * 0.86f, 1240f * S);
                return new Rect((Screen.width - w) * 0.5f, Screen.height * 0.17f, w, Screen.height * 0.64f);
            }
        }

        /// <summary>One of the five tabs.</summary>
        static Rect TabRect(int i)
        {
            Rect p = Panel;
            // The panel is cut into five equal slots, and each tab is 6 units narrower than its
            // slot, which leaves a gap. With a 1240 panel, each slot is 248 wide and tab 2 starts
            // at x + 496.
            float w = p.width / Tabs.Length;
            return new Rect(p.x + i * w, p.y, w - 6f * S, 56f * S);
        }

        public List<Row> Rows { get { return rows[Tab]; } }
        bool Compact { get { return Tab == GraphicsTab; } }   // Graphics: the rows share the width with the usage panel
        /// <summary>
        /// Graphics and Sound have too many entries for the rows we give them, so the screen lets you
        /// scroll through them and shows a scrollbar while it does.
        /// </summary>
        bool Small { get { return Compact || Tab == SoundTab; } }
        /// <summary>
        /// Row spacing per density: 40 on Graphics and Sound, 52 on other tabs with more than eight
        /// rows, and 62 otherwise, times the UI scale. Each row height is 4 to 6 units less than
        /// its step, which leaves a gap between rows.
        /// </summary>
        float RowStep { get { return (Small ? 40f : Snug ? 52f : 62f) * S; } }
        float RowHeight { get { return (Small ? 36f : Snug ? 47f : 56f) * S; } }
        /// <summary>A tab with more than eight rows is shown smaller, so it fits without a scrollbar.</summary>
        bool Snug { get { return !Small && Rows.Count > 8; } }
        /// <summary>
        /// Graphics keeps 60% of the panel for its rows, and BarsRect fills the rest with the usage
        /// panel.
        /// </summary>
        float RowsWidth { get { return Compact ? Panel.width * 0.6f : Panel.width; } }
        public int FirstShown { get; private set; }

        /// <summary>How many rows fit in the panel below the tabs.</summary>
        public int ShownRows
        {
            get
            {
                if (!Small)
                {
                    // No limit is needed on the other tabs: FirstShown stays 0 there, so IsShown
                    // passes every row.
                    return int.MaxValue;
                }
                // The tabs (80) and the space under the rows (86) are taken off the panel height,
                // and the rest is divided by the row step, with at least 4 rows. For example, on a
                // 1080p screen at scale 1: (691.2 - 166) / 40 = 13.1, so 13 rows.
                return Mathf.Max(4, Mathf.FloorToInt((Panel.height - 80f * S - 86f * S) / RowStep));
            }
        }

        /// <summary>
        /// A row is shown when it falls in the window that starts at FirstShown and is ShownRows
        /// long. For example, FirstShown 3 and ShownRows 13 show rows 3 to 15.
        /// </summary>
        bool IsShown(int i) { return i >= FirstShown && i < FirstShown + ShownRows; }

        /// <summary>Where row number i is drawn: the name of a setting to its left and its value to its right.</summary>
        public Rect RowRect(int i)
        {
            Rect p = Panel;
            // On scrolling tabs, the row index is shifted by FirstShown, so the first shown row
            // sits just under the tabs. Callers also pass Count, or one past the last shown row,
            // to place things below the list, such as KeysTop and the help text.
            return new Rect(p.x, p.y + 80f * S + (i - (Small ? FirstShown : 0)) * RowStep, RowsWidth, RowHeight);
        }

        /// <summary>The arrow that gives the setting its smaller value.</summary>
        Rect LeftArrow(Rect row) { return new Rect(row.x + row.width * (Compact ? 0.5f : 0.42f), row.y + 4f * S, (Small ? 36f : 48f) * S, row.height - 8f * S); }
        /// <summary>
        /// The right arrow sits at the row's end, and the left arrow at 42% of the width (50% on
        /// the narrower Graphics rows). This leaves room for the label on the left.
        /// </summary>
        Rect RightArrow(Rect row) { return new Rect(row.xMax - (Small ? 44f : 60f) * S, row.y + 4f * S, (Small ? 36f : 48f) * S, row.height - 8f * S); }

        /// <summary>Between the two arrows: where a value is shown (and where clicking it does "next").</summary>
        Rect ValueRect(Rect row)
        {
            Rect left = LeftArrow(row);
            Rect right = RightArrow(row);
            // An 8-unit gap separates the value from each arrow. Sliders use this same span for
            // their bar, so a drag and a click on the value cover the same width.
            return new Rect(left.xMax + 8f * S, row.y, right.x - left.xMax - 16f * S, row.height);
        }

        /// <summary>A slider's bar, across the lower part of its value rectangle.</summary>
        Rect SliderBar(Rect row)
        {
            Rect v = ValueRect(row);
            // The bar starts at 62% of the value's height, under the words, which Draw puts in the
            // top 62%.
            return new Rect(v.x, v.y + v.height * 0.62f, v.width, (Small ? 10f : 14f) * S);
        }

        /// <summary>Scrolls the shown part so the selected row is in it.</summary>
        void KeepSelectedShown()
        {
            if (!Small)
            {
                FirstShown = 0;
                return;
            }
            // The last first row that still fills the window. For example, 24 rows with 13 shown
            // gives 11, so the list never scrolls past its end.
            int last = Mathf.Max(0, Rows.Count - ShownRows);
            // Selections past the rows (Controls key entries) do not move the scroll. That tab is
            // not a scrolling one anyway.
            if (Selected < Rows.Count)
            {
                if (Selected < FirstShown)
                {
                    FirstShown = Selected;
                }
                if (Selected >= FirstShown + ShownRows)
                {
                    // The window is moved just far enough to put the selection on its bottom line.
                    // For example, selecting row 15 with FirstShown 0 and 13 shown gives
                    // FirstShown 3.
                    FirstShown = Selected - ShownRows + 1;
                }
            }
            // The clamp runs even when the selection did not move, which pulls FirstShown back
            // into range if the number of shown rows grew, for example after the window got
            // taller.
            FirstShown = Mathf.Clamp(FirstShown, 0, last);
        }

        /// <summary>
        /// Moves the shown part up or down. The selection goes with it if it would otherwise be off the
        /// screen, so the arrows keep working from wherever the mouse scrolled to.
        /// </summary>
        public void Scroll(int rows)
        {
            if (!Small)
            {
                return;
            }
            // The wheel moves one row per call, clamped to the same range as KeepSelectedShown.
            // With 24 rows and 13 shown, FirstShown stays between 0 and 11.
            FirstShown = Mathf.Clamp(FirstShown + rows, 0, Mathf.Max(0, Rows.Count - ShownRows));
            if (Selected < Rows.Count && !IsShown(Selected))
            {
                // The selection is pulled to the nearest shown row. For example, selected 2 after
                // scrolling to FirstShown 5 becomes 5, so the next arrow key starts from what is
                // visible.
                Selected = Mathf.Clamp(Selected, FirstShown, FirstShown + ShownRows - 1);
            }
        }
        public void Select(int row)
        {
            // Out-of-range requests are clamped rather than refused. For example, Select(99) on
            // Sound's 13 rows selects row 12 and scrolls it into view.
            Selected = Mathf.Clamp(row, 0, Selectable - 1);
            KeepSelectedShown();
        }
        public void ListenFor(GameKey key)
        {
            Listening = key;
            // The frame is recorded so that ListenForKey skips it, and the press that started
            // listening is not bound.
            listenFrame = Time.frameCount;
        }

        /// <summary>The usage panel: to the right of the rows.</summary>
        public Rect BarsRect
        {
            get
            {
                Rect p = Panel;
                float x = p.x + RowsWidth + 30f * S;
                // The usage panel starts 30 units right of the rows and is as tall as the shown
                // rows. For example, 13 rows at step 40 give 520 units.
                return new Rect(x, p.y + 80f * S, p.xMax - x, ShownRows * RowStep);
            }
        }

        /// <summary>Where the Back and Reset buttons sit.</summary>
        public static float BackTop { get { return Screen.height * 0.86f; } }

        /// <summary>"Reset to defaults", at the left of the button row.</summary>
        static Rect ResetRect { get { return new Rect(Panel.x, BackTop + 8f * S, 300f * S, 48f * S); } }

        public SettingsScreen()
        {
            // This order must match Tabs, because Rows indexes this array with Tab. Every list is
            // built once per screen, so the delegates read live values each time they run rather
            // than values copied at construction.
            rows = new List<Row>[]
            {
                DisplayRows(), GraphicsRows(), SoundRows(), ControlRows(), GameplayRows()
            };
        }

        /// <summary>One table entry: a name, the current value, and the action run on Left/Right/click.</summary>
        public class Row
        {
            /// <summary>
            /// The Label is also the key GraphicsCompare.ForRow looks up, and Texts.T translates it
            /// when drawn. The Value delegate is called on every Draw of a shown row.
            /// </summary>
            public string Label;
            public Func<string> Value;
            /// <summary>
            /// Step receives -1 for left and +1 for right. A click on the value or pad A also sends
            /// +1 on non-slider rows. Rows that ignore the direction, such as toggles and Apply,
            /// act the same on either arrow.
            /// </summary>
            public Action<int> Step;
            /// <summary>Sliders carry two more things than a stepped row: where the current value sits
            /// (0 to 1, so the row can draw it), and where a click on the bar moves it.</summary>
            public Func<float> Get01;
            public Action<float> Set01;
            /// <summary>
            /// Only Get01 decides whether a row is a slider. A row with Get01 but no Set01 would
            /// still be drawn and dragged as one.
            /// </summary>
            public bool IsSlider { get { return Get01 != null; } }
            /// <summary>The prompt that appears when the row is picked.</summary>
            public string Help;

            /// <summary>The row is for the playtester's code: where a row goes with Enter, this one opens typing.</summary>
            public bool IsCodeBox;
            /// <summary>A reading rather than a setting: it is drawn, but has no arrows.</summary>
            public bool IsLine;
        }

        public void Open()
        {
            // Opening always returns to the first tab, its top row and an unscrolled list,
            // whatever was showing when the screen last closed. GraphicsStaging.Begin runs here
            // and again in Close.
            IsOpen = true;
            anyOpen = true;
            Tab = 0;
            Selected = 0;
            FirstShown = 0;
            GraphicsStaging.Begin();
            dragging = false;
        }

        public void Close()
        {
            // Closing with the confirmation still up puts the old settings back.
            if (GraphicsStaging.Confirming)
            {
                // The revert runs before Begin, so the popup's pending change is undone before
                // staging restarts.
                GraphicsStaging.Revert();
            }
            GraphicsStaging.Begin();
            // Only changes made through Changed or a slider drag that was not yet saved are
            // written here. Key and pad steps have already been saved.
            if (unsaved)
            {
                GameSettings.Save();
            }
            unsaved = false;
            // The close frame is recorded only when the screen was open, so calling Close on a
            // closed screen does not block Escape for the menus behind.
            if (IsOpen)
            {
                closedOnFrame = Time.frameCount;
            }
            IsOpen = false;
            anyOpen = false;
            dragging = false;
            Listening = null;
            StopTypingCode();
            // The typed code is thrown away on close, so a reopened screen shows an empty box.
            codeTyped = "";
        }

        /// <summary>Switches tab, back to the top of it.</summary>
        public void ShowTab(int tab)
        {
            StopTypingCode();
            // The tab index is clamped, so ShowTab(7) opens Gameplay. Selection, scroll, listening
            // and dragging all reset, so nothing carries over from the previous tab.
            Tab = Mathf.Clamp(tab, 0, Tabs.Length - 1);
            Selected = 0;
            FirstShown = 0;
            Listening = null;
            dragging = false;
        }

        /// <summary>Settings are only written when the screen closes: not on every change.</summary>
        bool unsaved;

        void Changed()
        {
            // Every change is applied at once but only marked for saving. The file is written when
            // the screen closes or the mouse button is released.
            unsaved = true;
            GameSettings.Apply();
        }

        static string OnOff(bool on)
        {
            return on ? "On" : "Off";
        }

        static Row Toggle(string label, Func<bool> get, Action<bool> set, string help)
        {
            // The direction is ignored, so either arrow or a click on the value flips the setting.
            return new Row
            {
                Label = label,
                Help = help,
                Value = delegate { return OnOff(get()); },
                Step = delegate (int dir) { set(!get()); },
            };
        }

        static Row Choice(string label, string[] names, Func<int> get, Action<int> set, string help)
        {
            // Stepping clamps instead of wrapping: right on the last name stays on it. Value
            // clamps too, so a stored index outside the list shows the nearest name instead of
            // throwing.
            return new Row
            {
                Label = label,
                Help = help,
                Value = delegate { return names[Mathf.Clamp(get(), 0, names.Length - 1)]; },
                Step = delegate (int dir) { set(Mathf.Clamp(get() + dir, 0, names.Length - 1)); },
            };
        }

        static Row Slider(string label, float min, float max, float step,
                          Func<float> get, Action<float> set, Func<float, string> words, string help)
        {
            // A step lands on the grid: Brightness at 1.00 with step 0.05 gives 1.05/0.05 = 21, so
            // 1.05. An off-grid 1.02 gives 1.07/0.05 = 21.4, which rounds to 21 and becomes 1.05.
            // A bar click at f = 0.5 gives the midpoint, 1.5, rounded the same way, and Get01 maps
            // 1.5 back to 0.5.
            return new Row
            {
                Label = label,
                Help = help,
                Value = delegate { return words(get()); },
                Step = delegate (int dir) { set(Mathf.Clamp(Mathf.Round((get() + dir * step) / step) * step, min, max)); },
                Get01 = delegate { return Mathf.InverseLerp(min, max, get()); },
                Set01 = delegate (float f) { set(Mathf.Clamp(Mathf.Round(Mathf.Lerp(min, max, f) / step) * step, min, max)); },
            };
        }

        /// <summary>
        /// ModeNames and Modes are parallel arrays: name i describes mode i, and the Window row
        /// indexes both with the same number.
        /// </summary>
        static readonly string[] ModeNames = { "Borderless full screen", "Full screen (exclusive)", "Window" };
        static readonly FullScreenMode[] Modes =
        {
            FullScreenMode.FullScreenWindow, FullScreenMode.ExclusiveFullScreen, FullScreenMode.Windowed
        };

        /// <summary>The caps the screen offers (0 means no limit).</summary>
        static readonly int[] Caps = { 0, 30, 60, 120, 144, 165, 240 };

        /// <summary>The presets the Preset row steps through, in order.</summary>
        static readonly GraphicsPreset[] PresetOrder =
        {
            GraphicsPreset.Potato, GraphicsPreset.Medium, GraphicsPreset.High, GraphicsPreset.Ultra
        };

        List<Row> DisplayRows()
        {
            List<Row> list = new List<Row>();
            list.Add(Slider("Brightness", 0.5f, 2.5f, 0.05f,
                delegate { return GameSettings.Brightness; },
                delegate (float v) { GameSettings.Brightness = v; },
                Percent,
                "If you cannot see anything, turn this up. The house is meant to be dark: the corners of a lit room should be only just visible."));
            // A screen mode missing from Modes gives IndexOf -1, which Max turns into 0, so the
            // row shows the first name.
            list.Add(Choice("Window", ModeNames,
                delegate { return Math.Max(0, Array.IndexOf(Modes, GameSettings.ScreenMode)); },
                delegate (int i) { GameSettings.ScreenMode = Modes[i]; },
                "Borderless is easiest to switch away from. Exclusive full screen can be a little faster."));
            list.Add(new Row
            {
                Label = "Resolution",
                Help = "The size of the picture. Smaller is faster but blurrier.",
                Value = delegate
                {
                    // A stored width of zero or less means "use the monitor's size". It matches
                    // the (0, 0) entry that Sizes puts first.
                    return GameSettings.ResolutionWidth <= 0
                        ? Texts.T("Same as the monitor")
                        : GameSettings.ResolutionWidth + " x " + GameSettings.ResolutionHeight;
                },
                Step = delegate (int dir)
                {
                    List<(int, int)> all = Sizes();
                    // The current size is found by exact width and height. A stored size that is
                    // not in the list starts stepping from entry 0.
                    int at = all.FindIndex(delegate ((int, int) size)
                    {
                        return size.Item1 == GameSettings.ResolutionWidth && size.Item2 == GameSettings.ResolutionHeight;
                    });
                    // The list runs from largest to smallest after the monitor entry, so Left
                    // makes the picture larger. For example, in [(0,0), (2560,1440), (1920,1080)],
                    // Left from 1920x1080 picks 2560x1440, and Left again reaches the monitor
                    // entry.
                    at = Mathf.Clamp((at < 0 ? 0 : at) + dir, 0, all.Count - 1);
                    GameSettings.ResolutionWidth = all[at].Item1;
                    GameSettings.ResolutionHeight = all[at].Item2;
                },
            });
            list.Add(Toggle("VSync",
                delegate { return GameSettings.VSync; },
                delegate (bool v) { GameSettings.VSync = v; },
                "Matches the frame rate to the monitor, so the picture never tears."));
            // Each cap becomes a name in the same order, and the cap of 0 reads "No limit". A
            // FrameCap that is not in Caps shows as "No limit".
            list.Add(Choice("Frame rate limit", Caps.Select(c => c == 0 ? "No limit" : c + " fps").ToArray(),
                delegate { return Math.Max(0, Array.IndexOf(Caps, GameSettings.FrameCap)); },
                delegate (int i) { GameSettings.FrameCap = Caps[i]; },
                "Only used with VSync off."));
            list.Add(Toggle("Show frame rate",
                delegate { return GameSettings.ShowFps; },
                delegate (bool v) { GameSettings.ShowFps = v; },
                "A small number at the top right of the screen: how many pictures per second this PC is drawing. Handy for trying VSync and the frame rate limit."));
            // The angle is shown rounded to whole degrees, and steps are 1 degree between 55 and
            // 100.
            list.Add(Slider("Field of view", 55f, 100f, 1f,
                delegate { return GameSettings.FieldOfView; },
                delegate (float v) { GameSettings.FieldOfView = v; },
                delegate (float v) { return Texts.F("{0} degrees", new object[] { Mathf.RoundToInt(v) }); },
                "How much you can see at once. Wider shows more but makes the house feel bigger."));
            return list;
        }

        /// <summary>A graphics slider: it changes the staged choices, which wait for Apply.</summary>
        static Row Graphic(string label, float min, float max, float step,
                           Func<GraphicsChoices, float> get, Func<GraphicsChoices, float, GraphicsChoices> set,
                           Func<float, string> words, string help)
        {
            // These rows read and write GraphicsStaging.Staged instead of GameSettings. The set
            // delegate returns the changed choices, which replace Staged, so nothing in
            // GameSettings.Graphics moves until the staging code applies them.
            return Slider(label, min, max, step,
                delegate { return get(GraphicsStaging.Staged); },
                delegate (float v) { GraphicsStaging.Staged = set(GraphicsStaging.Staged, v); },
                words, help);
        }

        static Row GraphicChoice(string label, string[] names,
                                 Func<GraphicsChoices, int> get, Func<GraphicsChoices, int, GraphicsChoices> set, string help)
        {
            return Choice(label, names,
                delegate { return get(GraphicsStaging.Staged); },
                delegate (int i) { GraphicsStaging.Staged = set(GraphicsStaging.Staged, i); },
                help);
        }

        static Row GraphicToggle(string label,
                                 Func<GraphicsChoices, bool> get, Func<GraphicsChoices, bool, GraphicsChoices> set, string help)
        {
            return Toggle(label,
                delegate { return get(GraphicsStaging.Staged); },
                delegate (bool v) { GraphicsStaging.Staged = set(GraphicsStaging.Staged, v); },
                help);
        }

        /// <summary>
        /// A share shown as a whole percent: 0.75 gives "75%", and 1.234 gives "123%".
        /// </summary>
        static string Percent(float v)
        {
            return Mathf.RoundToInt(v * 100f) + "%";
        }

        static string Metres(float v)
        {
            // Anything under half a metre reads "None". Other values round to whole metres: 12.6
            // gives "13 m".
            return v < 0.5f ? "None" : Texts.F("{0} m", new object[] { Mathf.RoundToInt(v) });
        }

        List<Row> GraphicsRows()
        {
            List<Row> list = new List<Row>();
            // Apply ignores the direction: either arrow, Enter or a click on its value runs
            // ApplyGraphics.
            list.Add(new Row
            {
                Label = "Apply",
                Help = "The graphics settings below change nothing until you apply them. After Apply you have ten seconds to say Keep, or the old settings come back (Enter applies too).",
                Value = delegate { return GraphicsStaging.HasChanges ? "Apply the changes" : "Nothing to apply"; },
                Step = delegate (int dir) { ApplyGraphics(); },
            });
            list.Add(new Row
            {
                Label = "Preset",
                Help = "Sets everything below at once. Potato is for graphics built into the processor (a laptop's); High is the game as it was made; Ultra goes a little further. Change any one setting and it becomes Custom.",
                Value = delegate { return GraphicsPresets.Names[(int)GraphicsPresets.Which(GraphicsStaging.Staged)]; },
                Step = delegate (int dir)
                {
                    // Which names the preset the staged choices match. IndexOf gives -1 when the
                    // choices match none of the four presets in PresetOrder.
                    int at = Array.IndexOf(PresetOrder, GraphicsPresets.Which(GraphicsStaging.Staged));
                    if (at < 0)
                    {
                        at = dir > 0 ? 2 : 1;   // Custom: from between Medium and High
                    }
                    else
                    {
                        // Stepping from a known preset moves along PresetOrder, and the clamp
                        // below stops at the ends. For example, Medium plus one gives High, and
                        // Ultra plus one stays Ultra. From Custom, right picks High and left picks
                        // Medium.
                        at += dir;
                    }
                    // The whole staged set is replaced by the preset's choices. Any single changes
                    // made before are overwritten.
                    GraphicsStaging.Staged = GraphicsPresets.Of(PresetOrder[Mathf.Clamp(at, 0, PresetOrder.Length - 1)]);
                },
            });
            // The graphics rows from here to Moon shadows all change one field of a copy of the
            // staged choices and store it back. Their steps are on the grid of each Slider, with
            // rounding as traced in Slider.
            list.Add(Graphic("Render resolution", 0.5f, 1f, 0.05f,
                delegate (GraphicsChoices g) { return g.renderScale; },
                delegate (GraphicsChoices g, float v) { g.renderScale = v; return g; },
                Percent, "The size the 3D picture is drawn at, as a share of the screen (the menus stay sharp). Lower is much faster but softer."));
            list.Add(Graphic("Corn density", 0.25f, 1f, 0.05f,
                delegate (GraphicsChoices g) { return g.cornDensity; },
                delegate (GraphicsChoices g, float v) { g.cornDensity = v; return g; },
                Percent, "How thick the fields are. Fewer plants are faster and take less graphics memory. (The field is planted again when you stop changing it.)"));
            list.Add(Graphic("Detailed corn", 0f, 60f, 2f,
                delegate (GraphicsChoices g) { return g.cornRichReach; },
                delegate (GraphicsChoices g, float v) { g.cornRichReach = v; return g; },
                Metres, "How far from the house the most detailed corn reaches (the plants you see from the windows)."));
            list.Add(Graphic("Whole corn plants", 10f, 90f, 5f,
                delegate (GraphicsChoices g) { return g.cornPlainReach; },
                delegate (GraphicsChoices g, float v) { g.cornPlainReach = v; return g; },
                Metres, "How far whole plants reach. Past that the corn is flat painted cards."));
            list.Add(Graphic("Far corn", 20f, 140f, 5f,
                delegate (GraphicsChoices g) { return g.cornCardReach; },
                delegate (GraphicsChoices g, float v) { g.cornCardReach = v; return g; },
                Metres, "How far the painted cards reach. Past that, bare ground and the haze."));
            list.Add(Graphic("Corn in the house: detail", 0f, 14f, 1f,
                delegate (GraphicsChoices g) { return g.houseCornDetail; },
                delegate (GraphicsChoices g, float v) { g.houseCornDetail = v; return g; },
                Metres, "How close the corn growing in the house must be to be drawn in full detail."));
            list.Add(Graphic("Corn in the house: shadows", 0f, 14f, 1f,
                delegate (GraphicsChoices g) { return g.houseCornShadows; },
                delegate (GraphicsChoices g, float v) { g.houseCornShadows = v; return g; },
                Metres, "How close the corn growing in the house must be to throw the lighter's shadow."));
            list.Add(GraphicChoice("Lighter shadow quality", new string[] { "Low", "Medium", "High", "Very high" },
                delegate (GraphicsChoices g) { return g.shadowSize; },
                delegate (GraphicsChoices g, int i) { g.shadowSize = i; return g; },
                "How sharp the lighter's shadows are (the size of its shadow map: 512 to 4096). Higher uses more graphics memory."));
            list.Add(GraphicToggle("Soft shadows",
                delegate (GraphicsChoices g) { return g.softShadows; },
                delegate (GraphicsChoices g, bool v) { g.softShadows = v; return g; },
                "Soft edges on the lighter's shadows. Off is a little faster."));
            list.Add(GraphicChoice("Fog", new string[] { "Plain", "Drifting" },
                delegate (GraphicsChoices g) { return g.fogQuality; },
                delegate (GraphicsChoices g, int i) { g.fogQuality = i; return g; },
                "Drifting: the ground fog outside has slow wisps in it. Plain is a little faster."));
            list.Add(GraphicChoice("Texture quality", new string[] { "Full", "Half", "Quarter" },
                delegate (GraphicsChoices g) { return g.textureQuality; },
                delegate (GraphicsChoices g, int i) { g.textureQuality = i; return g; },
                "The size of the pictures on every surface. Half and Quarter take far less graphics memory, and are blurrier."));
            list.Add(GraphicChoice("Anti-aliasing", new string[] { "Off", "FXAA (fast)", "SMAA (sharper)" },
                delegate (GraphicsChoices g) { return g.antiAliasing; },
                delegate (GraphicsChoices g, int i) { g.antiAliasing = i; return g; },
                "Smooths jagged edges."));
            list.Add(Graphic("Draw distance", 120f, 600f, 10f,
                delegate (GraphicsChoices g) { return g.drawDistance; },
                delegate (GraphicsChoices g, float v) { g.drawDistance = v; return g; },
                Metres, "How far you can see outside. Trees and buildings far off also lose their detail sooner when it is lower."));
            list.Add(Graphic("House drawn from", 25f, 120f, 5f,
                delegate (GraphicsChoices g) { return g.interiorDistance; },
                delegate (GraphicsChoices g, float v) { g.interiorDistance = v; return g; },
                Metres, "How far from the house you must be before its rooms and furniture stop being drawn."));
            list.Add(GraphicToggle("Grime",
                delegate (GraphicsChoices g) { return g.grime; },
                delegate (GraphicsChoices g, bool v) { g.grime = v; return g; },
                "Dirt, cobwebs, stains, mould and weathering on the walls and floors."));
            list.Add(GraphicToggle("Clutter",
                delegate (GraphicsChoices g) { return g.clutter; },
                delegate (GraphicsChoices g, bool v) { g.clutter = v; return g; },
                "Hay, sacks, tools and odds and ends lying about in the farm buildings and the house."));
            list.Add(GraphicToggle("Clouds",
                delegate (GraphicsChoices g) { return g.clouds; },
                delegate (GraphicsChoices g, bool v) { g.clouds = v; return g; },
                "Clouds drifting across the night sky."));
            // The field stores a whole number, so the slider's float is rounded on the way in.
            // Below 0.5 it reads "None", otherwise "N buildings".
            list.Add(Graphic("Moon shadows", 0f, 16f, 1f,
                delegate (GraphicsChoices g) { return g.moonShadows; },
                delegate (GraphicsChoices g, float v) { g.moonShadows = Mathf.RoundToInt(v); return g; },
                delegate (float v) { return v < 0.5f ? "None" : Texts.F("{0} buildings", new object[] { Mathf.RoundToInt(v) }); },
                "How many of the nearest buildings throw the moon's shadow."));
            list.Add(new Row
            {
                Label = "DirectX",
                Help = "Which DirectX the game starts with. Auto: DirectX 11 on graphics built into the processor, DirectX 12 otherwise. Try the other one if the game stutters or crashes. It takes effect when the game starts again: after Apply and Keep the game offers to restart, and the next start asks again, going back by itself if nobody answers.",
                Value = delegate
                {
                    // Shows the staged DirectX choice next to the API the running device really
                    // uses, so a choice that waits for a restart can be seen as different.
                    return Texts.F("{0}  (now {1})", new object[]
                    {
                        Texts.T(GraphicsApi.Names[(int)GraphicsStaging.StagedApi]),
                        GraphicsApi.NameOf(SystemInfo.graphicsDeviceType)
                    });
                },
                Step = delegate (int dir)
                {
                    // The choice is clamped to the first three values of GraphicsApiChoice, with
                    // no wrap, and it is staged like the other graphics rows.
                    GraphicsStaging.StagedApi = (GraphicsApiChoice)Mathf.Clamp((int)GraphicsStaging.StagedApi + dir, 0, 2);
                },
            });
            // Unlike the staged rows above, these three effects write GameSettings directly, so
            // they take effect through Changed without Apply or Keep.
            list.Add(Toggle("Film grain",
                delegate { return GameSettings.FilmGrain; },
                delegate (bool v) { GameSettings.FilmGrain = v; },
                "The fine noise over the picture."));
            list.Add(Toggle("Colour fringes",
                delegate { return GameSettings.ChromaticAberration; },
                delegate (bool v) { GameSettings.ChromaticAberration = v; },
                "The slight colour edges near the sides of the screen."));
            list.Add(Toggle("Dark edges",
                delegate { return GameSettings.Vignette; },
                delegate (bool v) { GameSettings.Vignette = v; },
                "The darkening round the edges of the screen."));
            return list;
        }

        List<Row> SoundRows()
        {
            List<Row> list = new List<Row>();
            // The volumes are all 0 to 1 in steps of 0.05 and are shown as percent, so one arrow
            // press moves 5%.
            list.Add(Slider("Master volume", 0f, 1f, 0.05f,
                delegate { return GameSettings.MasterVolume; },
                delegate (float v) { GameSettings.MasterVolume = v; },
                Percent, "Everything the game plays. Headphones are best: the corn and the thing in the house can be heard coming."));
            list.Add(Slider("Music", 0f, 1f, 0.05f,
                delegate { return GameSettings.MusicVolume; },
                delegate (float v) { GameSettings.MusicVolume = v; },
                Percent, "The old records on the main menu, and the music and the records on the radio."));
            list.Add(Slider("Effects", 0f, 1f, 0.05f,
                delegate { return GameSettings.EffectsVolume; },
                delegate (float v) { GameSettings.EffectsVolume = v; },
                Percent, "Footsteps, doors, the lighter, the corn, the creatures, and the voices of the thing in the house and the soldiers."));
            list.Add(Slider("Ambience", 0f, 1f, 0.05f,
                delegate { return GameSettings.AmbienceVolume; },
                delegate (float v) { GameSettings.AmbienceVolume = v; },
                Percent, "The wind, the creaks of the house, the night outside (the creek, the trees, the crickets) and the clock."));
            list.Add(Toggle("Subtitles",
                delegate { return GameSettings.Subtitles; },
                delegate (bool v) { GameSettings.Subtitles = v; },
                "The words of the thing in the house, the soldiers and the radio, at the bottom of the screen, while you can hear them."));
            list.Add(Choice("Subtitle size", SubtitleRules.SizeNames,
                delegate { return GameSettings.SubtitleSize; },
                delegate (int i) { GameSettings.SubtitleSize = i; },
                "How big the subtitles and captions are."));
            list.Add(Toggle("Captions",
                delegate { return GameSettings.Captions; },
                delegate (bool v) { GameSettings.Captions = v; },
                "Short words for the sounds that matter, such as [footsteps behind you], [a door] or [the corn rustling nearby]."));
            list.Add(Toggle("Voice chat",
                delegate { return GameSettings.VoiceChat; },
                delegate (bool v) { GameSettings.VoiceChat = v; },
                "Playing together: hear players near you, and talk to them. Off: everyone else is silent and your microphone stays closed."));
            // The index follows the names: 0 is push to talk and 1 is open mic. Any other index
            // counts as push to talk.
            list.Add(Choice("Talk", new string[] { "Push to talk", "Open mic" },
                delegate { return GameSettings.VoiceOpenMic ? 1 : 0; },
                delegate (int i) { GameSettings.VoiceOpenMic = i == 1; },
                "Push to talk: you are heard only while you hold the talk key (B unless you changed it on the Controls tab). Open mic: whenever you speak."));
            list.Add(MicrophoneChoice());
            list.Add(Slider("Open mic sensitivity", 0f, 1f, 0.05f,
                delegate { return GameSettings.OpenMicSensitivity; },
                delegate (float v) { GameSettings.OpenMicSensitivity = v; },
                Percent, "Open mic only: how quietly you can speak and still be sent. Lower it if your keyboard or fan gets sent."));
            list.Add(Slider("Voice chat volume", 0f, 1f, 0.05f,
                delegate { return GameSettings.VoiceVolume; },
                delegate (float v) { GameSettings.VoiceVolume = v; },
                Percent, "How loud other players are."));
            list.Add(MicrophoneTest());
            return list;
        }

        /// <summary>The microphone row: Windows' default first, then every device found.</summary>
        static Row MicrophoneChoice()
        {
            return new Row
            {
                Label = "Microphone",
                Help = "Which microphone to use. Windows default is the one chosen in Windows' sound settings.",
                Value = delegate
                {
                    // The names list has one more entry than the device list, so the clamp runs
                    // from 0 to the number of devices.
                    string[] names = MicrophoneNames();
                    return names[Mathf.Clamp(MicrophoneIndex(), 0, names.Length - 1)];
                },
                Step = delegate (int dir)
                {
                    string[] devices = VoiceMicrophone.Devices;
                    // Index 0 is the Windows default and is stored as an empty string. Index n
                    // picks device n-1. With two devices, Right from the default stores the first
                    // device's name.
                    int at = Mathf.Clamp(MicrophoneIndex() + dir, 0, devices.Length);
                    GameSettings.Microphone = at == 0 ? "" : devices[at - 1];
                },
            };
        }

        static string[] MicrophoneNames()
        {
            string[] devices = VoiceMicrophone.Devices;
            string[] names = new string[devices.Length + 1];
            names[0] = Texts.T("Windows default");
            for (int i = 0; i < devices.Length; i++)
            {
                names[i + 1] = devices[i];
            }
            return names;
        }

        static int MicrophoneIndex()
        {
            // A stored name that is not among the current devices, for example an unplugged
            // microphone, gives IndexOf -1, and the row falls back to the default at index 0.
            int at = Array.IndexOf(VoiceMicrophone.Devices, GameSettings.Microphone);
            return at >= 0 ? at + 1 : 0;
        }

        /// <summary>A reading of the microphone's level, as a bar of strokes.</summary>
        static Row MicrophoneTest()
        {
            return new Row
            {
                Label = "Microphone test",
                Help = "Speak: the bar should move. If it does not, check the Microphone row above and Windows' privacy settings (Settings > Privacy & security > Microphone).",
                Value = delegate
                {
                    // The level is read before the checks below, so reading this row's Value is
                    // what starts the microphone and keeps touching MicTestKeeper. That happens
                    // only while Draw shows the row.
                    float level = MicLevel();
                    VoiceMicrophone mic = VoiceMicrophone.Shared;
                    if (!GameSettings.VoiceChat)
                    {
                        return "Voice chat is off";
                    }
                    if (mic.Problem.Length > 0)
                    {
                        return mic.Problem;
                    }
                    // Twenty strokes fill the bar. For example, a level of 0.5 draws 10 strokes,
                    // and a level that rounds to zero strokes shows the prompt instead.
                    int strokes = Mathf.RoundToInt(level * 20f);
                    return strokes != 0 ? new string('|', strokes) : "Speak to test";
                },
                Step = delegate (int dir) { },
            };
        }

        /// <summary>The microphone's level, 0 to 1: starts the microphone while the test row is read.</summary>
        static float MicLevel()
        {
            VoiceMicrophone mic = VoiceMicrophone.Shared;
            if (!GameSettings.VoiceChat)
            {
                return 0f;
            }
            // Muted for tests: no microphone is started and the row reads as silent.
            if (GameSettings.MuteForTests)
            {
                return 0f;
            }
            if (!mic.Running)
            {
                // The microphone is started with the chosen device, where an empty name is the
                // default. It is not started again while it runs, even if the Microphone row
                // changed since.
                mic.Start(GameSettings.Microphone);
            }
            MicTestKeeper.Touch();
            // The raw level is scaled by six, then capped. For example, a level of 0.05 gives 0.3,
            // which is 6 strokes in the test row, and anything from about 0.17 up fills the bar.
            return Mathf.Clamp01(mic.Level * 6f);
        }

        List<Row> ControlRows()
        {
            List<Row> list = new List<Row>();
            // Shown with two decimals after an "x", for example "x 1.00", in steps of 0.05 between
            // 0.2 and 4.
            list.Add(Slider("Mouse sensitivity", 0.2f, 4f, 0.05f,
                delegate { return GameSettings.MouseSensitivity; },
                delegate (float v) { GameSettings.MouseSensitivity = v; },
                delegate (float v) { return "x " + v.ToString("0.00"); },
                "How fast you look around (the gamepad stick too)."));
            list.Add(Toggle("Invert up and down",
                delegate { return GameSettings.InvertY; },
                delegate (bool v) { GameSettings.InvertY = v; },
                "Push the mouse forward to look down, like a flight stick."));
            return list;
        }

        List<Row> GameplayRows()
        {
            List<Row> list = new List<Row>();
            // A language code that Languages.IndexOf does not find shows as the first name,
            // through Max(0, ...).
            list.Add(Choice("Language", Languages.Names,
                delegate { return Mathf.Max(0, Languages.IndexOf(GameSettings.Language)); },
                delegate (int i) { GameSettings.Language = Languages.Codes[i]; },
                "The language of everything in the game: menus, prompts, items, the diary, subtitles and captions. English, Spanish (Latin American) or Portuguese (as in Portugal)."));
            list.Add(Toggle("Head bob",
                delegate { return GameSettings.HeadBob; },
                delegate (bool v) { GameSettings.HeadBob = v; },
                "The view rises and falls as you walk. Turn it off if it makes you feel sick."));
            list.Add(Toggle("Show health and items",
                delegate { return GameSettings.ShowHud; },
                delegate (bool v) { GameSettings.ShowHud = v; },
                "The bars and the row of items at the bottom left. Off for a cleaner screen."));
            list.Add(Toggle("Centre dot",
                delegate { return GameSettings.CentreDot; },
                delegate (bool v) { GameSettings.CentreDot = v; },
                "A small dot in the middle of the screen, so you can see what you are about to use. It grows a little over something you can use."));
            list.Add(Toggle("Show lobby chat",
                delegate { return GameSettings.LobbyChat; },
                delegate (bool v) { GameSettings.LobbyChat = v; },
                "The box in the co-op lobby where players type to each other before a run. There is no text chat during a run."));
            // Besides storing the choice, the setter tells StartChoices it was made here in the
            // settings.
            list.Add(Toggle("Share performance data",
                delegate { return GameSettings.SharePerformance; },
                delegate (bool v)
                {
                    GameSettings.SharePerformance = v;
                    StartChoices.ShareChosenInSettings();
                },
                "After you play, sends your frame rate and the kind of PC you have (graphics card, processor, memory; no names) so we can tell which PCs run the game well."));
            // The setting is stored as "skip", so the row shows and stores its opposite: On means
            // the warning is shown.
            list.Add(Toggle("Flashing-lights warning",
                delegate { return !StartChoices.SkipFlashWarning; },
                delegate (bool v) { StartChoices.SkipFlashWarning = !v; },
                "The photosensitivity warning shown when the game starts."));
            list.Add(Toggle("First-time hints",
                delegate { return FirstTimeHints.On; },
                delegate (bool v) { FirstTimeHints.On = v; },
                "A short note the first time you meet something new: the lighter, the corn, the bag, ladders, drawers and more. Each shows once."));
            list.Add(new Row
            {
                Label = "Show hints again",
                Help = "Every first-time hint shows once more, the next time you meet it.",
                Value = delegate { return FirstTimeHints.Book.SeenCount == 0 ? "All will show" : "Show them again"; },
                Step = delegate (int dir) { FirstTimeHints.ShowAgain(); },
            });
            list.Add(new Row
            {
                Label = "Playtester code",
                IsCodeBox = true,
                Help = "For playtesters: type the code you were given and press Check. With a good code, K turns debug mode on and off. Check with the box empty takes the code off this PC.",
                Value = delegate { return codeTyped; },
                Step = delegate (int dir)
                {
                    if (dir > 0)
                    {
                        CheckCode();
                    }
                },
            });
            list.Add(new Row
            {
                Label = "",
                IsLine = true,
                Help = "Whether this PC is a playtester's. A code that is taken back stops working at the next start with internet.",
                Value = delegate
                {
                    // The status line is shown while a check runs or when there are no last words;
                    // otherwise the answer of the last check stays up.
                    return string.IsNullOrEmpty(Playtester.LastWords) || Playtester.Checking
                        ? Playtester.StatusLine : Playtester.LastWords;
                },
                Step = delegate (int dir) { },
            });
            return list;
        }

        /// <summary>"Same as the monitor" first, then the monitor's sizes from the largest, 800 wide and up.</summary>
        List<(int, int)> Sizes()
        {
            // Found once per screen and then reused, so a monitor change while the screen exists
            // is not seen until a new screen is made.
            if (sizes != null)
            {
                return sizes;
            }
            // The (0, 0) entry is the "Same as the monitor" choice that the Resolution row shows
            // and stores as zero.
            sizes = new List<(int, int)> { (0, 0) };
            // Sorted by pixel count, largest first. Sizes narrower than 800 are skipped, and a
            // size that appears more than once, for example at several refresh rates, is added
            // once.
            foreach (Resolution r in Screen.resolutions.OrderByDescending(r => r.width * r.height))
            {
                if (r.width >= 800 && !sizes.Contains((r.width, r.height)))
                {
                    sizes.Add((r.width, r.height));
                }
            }
            return sizes;
        }

        /// <summary>Where the key list starts on Controls: below its rows and their help.</summary>
        float KeysTop { get { return RowRect(rows[ControlsTab].Count).y + 104f * S; } }
        /// <summary>
        /// Half the keys per column, rounded up. For example, 15 keys give 8 per column, so the
        /// left column holds 8 and the right 7.
        /// </summary>
        int PerColumn { get { return (KeyCount + 1) / 2; } }
        /// <summary>
        /// Entries are 42 units tall unless the space under KeysTop runs out, and then they share
        /// what is left evenly among PerColumn lines.
        /// </summary>
        float KeyRowHeight { get { return Mathf.Min(42f * S, (Panel.yMax - KeysTop) / PerColumn); } }

        /// <summary>Key entry i: two columns, filled top to bottom.</summary>
        public Rect KeyEntryRect(int i)
        {
            Rect p = Panel;
            float gap = 30f * S;
            float width = (p.width - 40f * S - gap) * 0.5f;
            int column = i / PerColumn;
            int line = i % PerColumn;
            return new Rect(p.x + 20f * S + column * (width + gap), KeysTop + line * KeyRowHeight, width, KeyRowHeight - 4f * S);
        }

        public Rect ResetKeysRect
        {
            // Sits 46 units above the key list, at the panel's right. DrawKeys puts the listening
            // hint on the same line to its left.
            get { return new Rect(Panel.xMax - 340f * S, KeysTop - 46f * S, 320f * S, 38f * S); }
        }

        /// <summary>
        /// For example, a share of 1.0 fills 80% of a bar (1 / 1.25), which is where DrawUsage
        /// draws the marker line. Shares of 1.25 or more fill the whole bar.
        /// </summary>
        const float BarReach = 1.25f;   // the point the measure bars grow to (marked in UsageBars)

        /// <summary>
        /// True from a press inside the comparison until the button is up, so the divider keeps
        /// following the mouse when it leaves the pictures.
        /// </summary>
        bool wiping;

        /// <summary>Where the divider in the comparison sits (0 to 1).</summary>
        public static float Wipe { get { return wipe; } set { wipe = Mathf.Clamp01(value); } }
        /// <summary>
        /// Static, so the divider stays where it was left across tabs and across openings of the
        /// screen.
        /// </summary>
        static float wipe = 0.5f;
        static readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();

        static Texture2D Picture(string name)
        {
            Texture2D t;
            if (!pictures.TryGetValue(name, out t))
            {
                // A texture that fails to load is stored as null too, so Resources.Load is not
                // tried again for that name.
                pictures[name] = t = Resources.Load<Texture2D>(name);
            }
            return t;
        }

        void UpdateCompare(Mouse mouse)
        {
            // The comparison exists only on Graphics. On other tabs, or with no mouse, any drag in
            // progress ends.
            if (!Compact || mouse == null)
            {
                wiping = false;
                return;
            }
            Vector2 p = mouse.position.ReadValue();
            // The input system measures the mouse from the bottom of the screen and IMGUI from the
            // top, so y is flipped before testing rects.
            p.y = Screen.height - p.y;
            Rect r = CompareRect;
            if (mouse.leftButton.wasPressedThisFrame && r.Contains(p))
            {
                wiping = true;
            }
            if (wiping)
            {
                // The divider is the mouse's share of the width. For example, 150 units into a
                // 500-wide comparison sets it to 0.3.
                wipe = Mathf.Clamp01((p.x - r.x) / r.width);
            }
            if (!mouse.leftButton.isPressed)
            {
                wiping = false;
            }
        }

        public void ApplyGraphics()
        {
            // When GraphicsStaging.Apply returns true, AfterKeep runs at once. Otherwise the rest
            // waits for the Keep answer in UpdateConfirm.
            if (GraphicsStaging.Apply(Time.unscaledTime))
            {
                AfterKeep();
            }
        }

        void AfterKeep()
        {
            // Nothing is offered while the Keep/Revert question is still open, or when no restart
            // is wanted.
            if (GraphicsStaging.Confirming || !GraphicsStaging.RestartWanted)
            {
                return;
            }
            // If the launcher says a restart is needed, the question is shown. Otherwise the
            // restart request is answered straight away, so it is not asked about later.
            if (GraphicsApiLauncher.NeedsRestart)
            {
                OfferRestart();
            }
            else
            {
                GraphicsStaging.RestartAnswered();
            }
        }

        /// <summary>The Keep / Revert confirmation, and its automatic put-back when time runs out.</summary>
        void UpdateConfirm()
        {
            // When Tick returns true, the popup is not read this frame.
            if (GraphicsStaging.Tick(Time.unscaledTime))
            {
                return;
            }
            switch (ConfirmPopup.Read())
            {
                // Keep is followed by AfterKeep, which may open the restart question. Revert only
                // puts the old settings back.
                case ConfirmPopup.Answer.Keep:
                    GraphicsStaging.Keep();
                    AfterKeep();
                    break;
                case ConfirmPopup.Answer.Revert:
                    GraphicsStaging.Revert();
                    break;
            }
        }

        /// <summary>Where Apply sits: under the usage panel, at its right.</summary>
        public Rect ApplyRect
        {
            get
            {
                Rect bar = BarsRect;
                // Apply is 230 units wide, right-aligned with the usage panel and 10 units below
                // it, so its place follows the number of shown rows.
                return new Rect(bar.xMax - 230f * S, bar.yMax + 10f * S, 230f * S, 50f * S);
            }
        }

        void DrawApplyButton(float s)
        {
            Rect r = ApplyRect;
            bool pends = GraphicsStaging.HasChanges;
            // Hover only lights the button when there is something to apply. The plate's
            // brightness is then 1 under the mouse and 0.55 otherwise.
            bool hot = pends && UiStyle.MouseIsOver(r);
            // Faint when there is nothing to apply.
            UiStyle.Plate(r, pends ? (hot ? 1f : 0.55f) : 0.15f, true);
            GUIStyle st = UiStyle.Text(UiStyle.Face.Heading ,24, pends ? UiStyle.Bright : UiStyle.Faint, TextAnchor.MiddleCenter);
            st.wordWrap = false;
            string name = Texts.T("Apply");
            UiStyle.ShrinkToFit(st, name, r.width - 12f * s);
            GUI.Label(r, name, st);
        }
        /// <summary>True while the question about restarting is up.</summary>
        public bool AskingRestart { get { return askingRestart; } }

        /// <summary>Ask whether to restart now (called once the confirmation is kept).</summary>
        public void OfferRestart()
        {
            // The flag is static, so the question belongs to every settings screen. Update shows
            // it before anything else except the Keep/Revert popup.
            askingRestart = true;
        }

        /// <summary>Cancel the question.</summary>
        public void CancelRestart()
        {
            askingRestart = false;
        }
        static bool askingRestart;
        static float PromptTop { get { return Screen.height * 0.5f; } }

        void UpdateRestartPrompt()
        {
            // Button 0 is Restart now and button 1 is Later, in the order DrawRestartPrompt passes
            // them to DrawButtons.
            int pick = UiStyle.ClickedButton(PromptTop, 2);
            Keyboard keys = Keyboard.current;
            // Back or Later answers the request without restarting. The new API then takes effect
            // only when the game is next started.
            if (UiStyle.BackPressed() || pick == 1)   // later
            {
                askingRestart = false;
                GraphicsStaging.RestartAnswered();
            }
            else if (pick == 0 || (keys != null && (keys.enterKey.wasPressedThisFrame || keys.numpadEnterKey.wasPressedThisFrame)))   // restart
            {
                askingRestart = false;
                GraphicsStaging.RestartAnswered();
                // Settings are written before the restart, so nothing changed in this session is
                // lost when the game stops.
                GameSettings.Save();
                GraphicsApiLauncher.Restart(GraphicsApiLauncher.Wanted);
            }
        }

        void DrawRestartPrompt(float s)
        {
            // The dark behind the prompt, and the popup on top of that.
            UiStyle.Backdrop(0.6f, 0.85f);
            // The popup is 840 units wide and centred. It starts 190 units above PromptTop and is
            // 384 tall, which leaves room under PromptTop for the buttons that DrawButtons places
            // there.
            Rect r = new Rect(Screen.width * 0.5f - 420f * s, PromptTop - 190f * s,
                              840f * s, 190f * s + 164f * s + 30f * s);
            UiStyle.Panel(r);
            GUI.Label(new Rect(r.x + 40f * s, r.y + 30f * s, r.width - 80f * s, 130f * s),
                Texts.F("{0} takes effect when the game starts again. Restart now?", new object[] { GraphicsApi.NameOf(GraphicsApiLauncher.Wanted)}),
                UiStyle.Text(26, UiStyle.Bright, TextAnchor.MiddleCenter));
            UiStyle.DrawButtons(PromptTop, "Restart now", "Later");
        }

        void DrawUsage(float s)
        {
            Rect r = BarsRect;
            UiStyle.Fill(r, new Color(0f, 0f, 0f, 0.22f));

            DrawCompare(s);

            float x = r.x + 18f * s;
            float w = r.width - 36f * s;
            // The usage heading starts 34 units under the comparison, leaving room for the now and
            // chosen tags DrawCompare puts just below it.
            float y = CompareRect.yMax + 34f * s;
            GUIStyle head = UiStyle.Text(UiStyle.Face.Heading ,20, UiStyle.Bright, TextAnchor.MiddleLeft);
            head.wordWrap = false;
            string usageWord = Texts.T("What these settings use");
            // The heading is shrunk to fit 44% of the width while its label is 60% wide, so it
            // does not run into the graphics card's name on the right.
            UiStyle.ShrinkToFit(head, usageWord, w * 0.44f);
            GUI.Label(new Rect(x, y, w * 0.6f, 26f * s), usageWord, head);
            GUIStyle model = UiStyle.Text(UiStyle.Face.Typed, 14, UiStyle.Muted, TextAnchor.MiddleRight);
            model.wordWrap = false;
            model.clipping = TextClipping.Clip;
            PcDescription machine = ThisPc;
            model.alignment = TextAnchor.MiddleRight;
            GUI.Label(new Rect(x + w * 0.45f, y, w * 0.55f, 26f * s), machine.graphicsName, model);
            y += 28f * s;

            // The space left is split among four bars, but each gets at least 40 units. With more
            // than four bars, or a short panel, the last ones can fall below the panel, and the
            // note is then held at its bottom edge.
            float each = Mathf.Max(40f * s, (r.yMax - y - 34f * s) / 4f);
            foreach (GraphicsBudget.Bar b in UsageBars())
            {
                GUIStyle label = UiStyle.Text(18, UiStyle.Pale, TextAnchor.MiddleLeft);
                label.wordWrap = false;
                GUI.Label(new Rect(x, y, w * 0.62f, 22f * s),
                    b.estimate ? Texts.F("{0} (estimate)", new object[] { Texts.T(b.label)}) : Texts.T(b.label), label);
                GUIStyle words = UiStyle.Text(UiStyle.Face.Typed, 15, b.Over ? UiStyle.Rust : UiStyle.Bright, TextAnchor.MiddleRight);
                words.wordWrap = false;
                GUI.Label(new Rect(x + w * 0.45f, y, w * 0.55f, 22f * s), b.words, words);
                Rect bar = new Rect(x, y + 24f * s, w, 9f * s);
                // The bar fills share / BarReach, so the full width is 125%. A bar that is Over
                // turns rust-coloured instead of amber.
                UiStyle.Gauge(bar, Mathf.Clamp01(b.share / BarReach), b.Over ? UiStyle.Rust : UiStyle.Amber);
                // The 2-unit marker sits at 1 / BarReach of the width, where a share of 1.0 ends.
                UiStyle.Fill(new Rect(bar.x + bar.width / BarReach - 1f * s, bar.y - 5f * s, Mathf.Max(1f, 2f * s), bar.height + 10f * s), UiStyle.Pale);
                y += each;
            }
            GUIStyle note = UiStyle.Text(14, UiStyle.Muted, TextAnchor.UpperLeft, FontStyle.Italic);
            GUI.Label(new Rect(x, Mathf.Min(y, r.yMax - 32f * s), w, 34f * s),
                Texts.T("The line: all this PC has, or one frame at 60 fps. The card and processor bars are estimates."), note);
        }

        public static GraphicsBudget.Bar[] UsageBars()
        {
            // A stored size of zero means the monitor's size, so the current screen size is used
            // instead.
            int w = GameSettings.ResolutionWidth > 0 ? GameSettings.ResolutionWidth : Screen.width;
            int h = GameSettings.ResolutionHeight > 0 ? GameSettings.ResolutionHeight : Screen.height;
            // The bars follow the staged values while there are any.
            GraphicsChoices shown = GraphicsStaging.Staged.renderScale > 0
                ? GraphicsStaging.Staged : GameSettings.Graphics;
            return GraphicsBudget.Bars(shown, ThisPc, w, h);
        }

        /// <summary>Cached: this machine does not change between openings of the screen.</summary>
        static PcDescription? thisPc;
        public static PcDescription ThisPc
        {
            get
            {
                // The machine description is built on first use and then kept for the rest of the
                // session, across all screens. The setter replaces it, for example to measure
                // another machine.
                if (!thisPc.HasValue)
                {
                    thisPc = PcDescription.ThisPc();
                }
                return thisPc.Value;
            }
            set { thisPc = value; }
        }

        /// <summary>The comparison's spot: the top of the usage panel, above the bars.</summary>
        public Rect CompareRect
        {
            get
            {
                Rect bar = BarsRect;
                float w = bar.width - 36f * S;
                // 16:9, scaled by the width.
                return new Rect(bar.x + 18f * S, bar.y + 12f * S, w, w * 360f / 640f);
            }
        }

        /// <summary>The selected row's comparison, on Graphics only (null when the row has none).</summary>
        public GraphicsCompare.Setting CompareSetting
        {
            get
            {
                // There is no comparison off Graphics, or while the selection is not a row.
                if (!Compact || Selected >= Rows.Count)
                {
                    return null;
                }
                // Found by the row's Label text, so renaming a graphics row also changes which
                // comparison it gets.
                return GraphicsCompare.ForRow(Rows[Selected].Label);
            }
        }

        /// <summary>
        /// The two levels to set side by side: the one in use, and the one chosen. When they are the same,
        /// the next level up (or down, from the top) is shown instead, so there is always a step to look at.
        /// </summary>
        public static (int now, int would) CompareLevels(GraphicsCompare.Setting setting, GraphicsChoices inGame, GraphicsChoices chosen)
        {
            int now = setting.LevelOf(inGame);
            int would = setting.LevelOf(chosen);
            if (now == would)
            {
                // For example, with four levels: now 2 shows 3; now 3, the top, shows 2. A setting
                // with a single level shows 0 on both sides.
                would = now + 1 < setting.levels.Length ? now + 1 : Mathf.Max(0, now - 1);
            }
            return (now, would);
        }

        /// <summary>
        /// The comparison itself: both pictures across the panel, with a divider between them that
        /// follows the drag.
        /// </summary>
        void DrawCompare(float s)
        {
            Rect r = CompareRect;
            UiStyle.Fill(r, new Color(0f, 0f, 0f, 0.5f));

            GraphicsCompare.Setting setting = CompareSetting;
            GUIStyle note = UiStyle.Text(17, UiStyle.Muted, TextAnchor.MiddleCenter, FontStyle.Italic);
            if (setting == null)
            {
                GUI.Label(new Rect(r.x + 20f * s, r.y, r.width - 40f * s, r.height),
                    Texts.T("Choose a setting to see what it changes."), note);
                return;
            }
            if (setting.levels == null)
            {
                // A setting with no pictures: its note is shown instead.
                GUI.Label(new Rect(r.x + 20f * s, r.y, r.width - 40f * s, r.height), Texts.T(setting.note), note);
                return;
            }
            // The same fallback as UsageBars: a staged renderScale of zero means the saved choices
            // are shown.
            GraphicsChoices shown = GraphicsStaging.Staged.renderScale > 0
                ? GraphicsStaging.Staged : GameSettings.Graphics;
            var (before, after) = CompareLevels(setting, GameSettings.Graphics, shown);
            Texture2D now = Picture(setting.PictureName(before));
            Texture2D would = Picture(setting.PictureName(after));
            // If either picture is missing, only the message is drawn, not a half comparison.
            if (now == null || would == null)
            {
                GUI.Label(new Rect(r.x + 20f * s, r.y, r.width - 40f * s, r.height),
                    Texts.T("No pictures yet (Tools > HUSK > Capture Settings Pictures)."), note);
                return;
            }

            // The divider sits at wipe times the width. For example, with wipe 0.3 on a 500-wide
            // comparison it is at 150.
            float divider = r.width * wipe;
            // Each picture is cropped to its side of the divider, so neither is squashed.
            GUI.DrawTextureWithTexCoords(
                new Rect(r.x, r.y, divider, r.height), now,
                new Rect(0f, 0f, wipe, 1f));
            // The left picture shows texture coordinates 0 to wipe and the right one wipe to 1, so
            // the two halves join at the same point of the scene.
            GUI.DrawTextureWithTexCoords(
                new Rect(r.x + divider, r.y, r.width - divider, r.height), would,
                new Rect(wipe, 0f, 1f - wipe, 1f));
            UiStyle.Fill(new Rect(r.x + divider - 1f * s, r.y, Mathf.Max(1f, 2f * s), r.height), UiStyle.Pale);
            UiStyle.Knob(new Vector2(r.x + divider, r.center.y), 22f * s);

            // Which side is the setting in use, and which one is chosen.
            bool same = setting.LevelOf(GameSettings.Graphics) == setting.LevelOf(GraphicsStaging.Staged.renderScale > 0
                ? GraphicsStaging.Staged : GameSettings.Graphics);
            GUIStyle tag = UiStyle.Text(UiStyle.Face.Typed, 15, UiStyle.Bright, TextAnchor.MiddleLeft);
            GUIStyle tagRight = UiStyle.Text(UiStyle.Face.Typed, 15, UiStyle.Amber, TextAnchor.MiddleRight);
            tag.wordWrap = tagRight.wordWrap = false;
            GUI.Label(new Rect(r.x, r.yMax + 2f * s, r.width * 0.5f, 22f * s),
                Texts.F("< now: {0}", new object[] { Texts.T(setting.names[before]) }), tag);
            GUI.Label(new Rect(r.x + r.width * 0.5f, r.yMax + 2f * s, r.width * 0.5f, 22f * s),
                Texts.F(same ? "other: {0} >" : "chosen: {0} >", new object[] { Texts.T(setting.names[after]) }), tagRight);
        }

        /// <summary>
        /// Returns true when the screen is not open or has just closed this call, and false while
        /// it stays open. A caller can use the result to tell when the menu behind should take
        /// input again.
        /// </summary>
        public bool Update()
        {
            if (!IsOpen)
            {
                return true;
            }
            // Either device can be null when it is not connected. Every use below checks for that.
            Keyboard keys = Keyboard.current;
            Mouse mouse = Mouse.current;

            // Asking whether to keep the graphics settings: nothing else here works until it is answered.
            if (GraphicsStaging.Confirming)
            {
                // Each modal state returns false before any other input is read, so a click or key
                // meant for the popup cannot also change a row.
                UpdateConfirm();
                return false;
            }
            if (askingRestart)
            {
                UpdateRestartPrompt();
                return false;
            }
            if (Listening != null)
            {
                ListenForKey(keys, mouse, Gamepad.current);
                return false;
            }
            // A check started earlier has finished. The box is emptied only if the check left no
            // LastWords.
            if (clearCodeWhenAnswered && !Playtester.Checking)
            {
                clearCodeWhenAnswered = false;
                if (string.IsNullOrEmpty(Playtester.LastWords))
                {
                    codeTyped = "";
                }
            }
            // While the code box is typed in, every key goes to it.
            if (typingCode)
            {
                // Escape or pad Back ends typing without closing the screen. closedOnFrame makes
                // the menus behind ignore the same press.
                if ((keys != null && keys.escapeKey.wasPressedThisFrame) || UiStyle.PadBack())
                {
                    StopTypingCode();
                    closedOnFrame = Time.frameCount;
                    return false;
                }
                // The code row is looked up by its flag, not its index. If the tab has changed, or
                // the row is gone, typing just stops.
                int row = Tab == GameplayTab ? Rows.FindIndex(delegate (Row r) { return r.IsCodeBox; }) : -1;
                if (row < 0)
                {
                    StopTypingCode();
                    return false;
                }
                if (UiStyle.Clicked(CheckRect(RowRect(row))))
                {
                    CheckCode();
                    return false;
                }
                // A click outside the box stops typing, and then does what it was pointed at.
                if (mouse != null && mouse.leftButton.wasPressedThisFrame && !UiStyle.MouseIsOver(CodeBoxRect(RowRect(row))))
                {
                    // After stopping, the code falls through, so the same click can press a tab,
                    // an arrow or Back.
                    StopTypingCode();
                }
                else
                {
                    return false;
                }
            }
            if (eatNextRelease)
            {
                // While the button that was just bound is still held, nothing on the screen reacts
                // to the mouse.
                if (mouse != null && mouse.leftButton.isPressed)
                {
                    return false;
                }
                eatNextRelease = false;
                // The release of the button just bound is not read as a click on this screen.
                if (mouse != null && mouse.leftButton.wasReleasedThisFrame)
                {
                    return false;
                }
            }
            // Back comes before the rest, so Escape closes the screen even with a row selected.
            // Only the modal states above can hold Escape back.
            if (UiStyle.BackPressed() || UiStyle.ClickedButton(BackTop, 1) == 0)   // Escape, the pad B, or Back
            {
                Close();
                return true;
            }
            if (UiStyle.Clicked(ResetRect))
            {
                // The graphics defaults are staged, to be applied and kept like any other change.
                GraphicsChoices wasChosen = GameSettings.Graphics;
                // SetDefaults also resets the graphics and DirectX choices. Their defaults are
                // moved into staging, and the old values are put back, so they wait for Apply and
                // Keep. Sharing performance data is restored to the player's choice.
                GraphicsApiChoice wantedWas = GameSettings.DirectX;
                bool wasShare = GameSettings.SharePerformance;
                GameSettings.SetDefaults();
                GameSettings.SharePerformance = wasShare;   // a choice the player made: defaults do not undo it
                GraphicsStaging.Staged = GameSettings.Graphics;
                GraphicsStaging.StagedApi = GameSettings.DirectX;
                GameSettings.Graphics = wasChosen;
                GameSettings.DirectX = wantedWas;
                Changed();
            }
            // Apply: on the Graphics tab only.
            if (Compact && UiStyle.Clicked(ApplyRect))
            {
                ApplyGraphics();
                return false;
            }
            for (int i = 0; i < Tabs.Length; i++)
            {
                // A click on the current tab also runs ShowTab, which sends the list back to its
                // top.
                if (UiStyle.Clicked(TabRect(i)))
                {
                    ShowTab(i);
                }
            }
            // The key list: hover picks an entry, click sends it to ListenFor, and the next key pressed
            // becomes the new binding.
            if (OnControlsTab)
            {
                for (int i = 0; i < KeyCount; i++)
                {
                    Rect cell = KeyEntryRect(i);
                    // Hover moves the selection only while the mouse is in use, so a gamepad
                    // selection is not taken over by a pointer that happens to rest on an entry.
                    if (UiStyle.MouseIsOver(cell) && !UiStyle.UsingPad)
                    {
                        Selected = FirstKeyIndex + i;
                    }
                    if (UiStyle.Clicked(cell))
                    {
                        Selected = FirstKeyIndex + i;
                        // Listening starts and the frame ends. ListenForKey skips this frame, so
                        // the click itself is not bound.
                        ListenFor(KeyBindings.Table[i].Key);
                        return false;
                    }
                }
                if (UiStyle.MouseIsOver(ResetKeysRect) && !UiStyle.UsingPad)
                {
                    Selected = ResetKeysIndex;
                }
                if (UiStyle.Clicked(ResetKeysRect))
                {
                    ResetKeys();
                }
            }

            List<Row> list = Rows;
            // The comparison's divider: the mouse can drag it anywhere across the panel.
            UpdateCompare(mouse);
            // The mouse wheel scrolls the shown part, where the list does not fit.
            if (Small && mouse != null)
            {
                float wheel = mouse.scroll.ReadValue().y;
                // A 0.1 dead zone ignores tiny wheel readings. Wheel down scrolls one row down and
                // wheel up one row up, whatever the size of the reading.
                if (wheel < -0.1f)
                {
                    Scroll(1);
                }
                else if (wheel > 0.1f)
                {
                    Scroll(-1);
                }
            }
            // Hover and click per row: hovering selects it, the arrows step its value.
            for (int i = 0; i < list.Count; i++)
            {
                // Rows outside the shown window are skipped, so their rectangles, which lie below
                // or above the list, do not take clicks.
                if (!IsShown(i))
                {
                    continue;
                }
                Rect r = RowRect(i);
                // Hovering a row selects it, except during a slider drag or when the pad is in
                // use.
                if (UiStyle.MouseIsOver(r) && !dragging && !UiStyle.UsingPad)
                {
                    Selected = i;
                }
                if (list[i].IsLine)
                {
                    continue;       // a reading: no arrows to click
                }
                if (list[i].IsCodeBox)
                {
                    // The code row has no arrows. Check sends the code, and a click in the box
                    // opens typing.
                    if (UiStyle.Clicked(CheckRect(r)))
                    {
                        CheckCode();
                    }
                    else if (UiStyle.Clicked(CodeBoxRect(r)))
                    {
                        StartTypingCode();
                    }
                    continue;
                }
                if (UiStyle.Clicked(LeftArrow(r)))
                {
                    list[i].Step(-1);
                    Changed();
                }
                else if (UiStyle.Clicked(RightArrow(r)))
                {
                    list[i].Step(1);
                    Changed();
                }
                else if (!list[i].IsSlider && UiStyle.Clicked(ValueRect(r)))
                {
                    // clicking the value itself does "next", like most games
                    list[i].Step(1);
                    Changed();
                }
            }
            // Dragging a slider: pressed on its value, the bar follows the mouse until the button is let go.
            if (mouse != null)
            {
                Vector2 p = mouse.position.ReadValue();
                p.y = Screen.height - p.y;
                // A drag starts only on the selected row. Hover has already selected the row under
                // the mouse this frame, so pressing any shown slider's value starts it.
                if (mouse.leftButton.wasPressedThisFrame && Selected < list.Count && list[Selected].IsSlider &&
                    ValueRect(RowRect(Selected)).Contains(p))
                {
                    dragging = true;
                }
                // If the selection has left the slider, for example by a tab change, the drag ends
                // at once.
                if (dragging && (Selected >= list.Count || !list[Selected].IsSlider))
                {
                    dragging = false;
                }
                if (dragging)
                {
                    Rect b = SliderBar(RowRect(Selected));
                    // The mouse's share of the bar sets the value. For example, 120 units into a
                    // 400-wide bar gives 0.3, which Set01 rounds to the slider's grid.
                    list[Selected].Set01(Mathf.Clamp01((p.x - b.x) / b.width));
                    GameSettings.Apply();   // light only: the file goes on release below
                    unsaved = true;
                    if (!mouse.leftButton.isPressed)
                    {
                        dragging = false;
                    }
                }
                // Any release saves pending changes, including those from arrow clicks made
                // through Changed.
                if (mouse.leftButton.wasReleasedThisFrame && unsaved)
                {
                    GameSettings.Save();    // once, on release: not on every step of a drag
                    unsaved = false;
                }
            }
            // Arrow keys: Down/Up move the selection, Left/Right change its value, Tab changes tab.
            if (keys != null)
            {
                if (keys.downArrowKey.wasPressedThisFrame)
                {
                    // Down and Up move one place, clamped at both ends: Down on the last place
                    // stays put.
                    Selected = Mathf.Min(Selected + 1, Selectable - 1);
                }
                if (keys.upArrowKey.wasPressedThisFrame)
                {
                    Selected = Mathf.Max(Selected - 1, 0);
                }
                if (keys.tabKey.wasPressedThisFrame)
                {
                    // Tab cycles through the tabs and wraps from Gameplay back to Display.
                    ShowTab((Tab + 1) % Tabs.Length);
                }
                int step = keys.leftArrowKey.wasPressedThisFrame ? -1 :
                           keys.rightArrowKey.wasPressedThisFrame ? 1 : 0;
                // Key steps save at once and skip Changed. This works only on rows; Left and Right
                // do nothing on Controls key entries.
                if (step != 0 && Selected < list.Count)
                {
                    list[Selected].Step(step);
                    GameSettings.Save();
                }
                // Enter on Controls rebinds the selected entry, or resets the keys.
                if ((keys.enterKey.wasPressedThisFrame || keys.numpadEnterKey.wasPressedThisFrame) &&
                    ChooseSelectedKey())
                {
                    return false;
                }
                // On the code box, Enter opens typing.
                if ((keys.enterKey.wasPressedThisFrame || keys.numpadEnterKey.wasPressedThisFrame) &&
                    Selected < list.Count && list[Selected].IsCodeBox)
                {
                    StartTypingCode();
                    return false;
                }
                // Graphics: Enter applies.
                if (Compact && (keys.enterKey.wasPressedThisFrame || keys.numpadEnterKey.wasPressedThisFrame))
                {
                    ApplyGraphics();
                    return false;
                }
            }
            // Runs before the pad input as well as after it, so keyboard moves are scrolled into
            // view before the pad uses the selection.
            KeepSelectedShown();
            // Gamepad: D-pad up/down moves, left/right (or A) changes the selected value, A also picks
            // the entry under the cursor, LB/RB cycles the pages.
            int padMove = UiStyle.PadUpDown();
            if (padMove != 0)
            {
                Selected = Mathf.Clamp(Selected + padMove, 0, Selectable - 1);
            }
            int ptab = UiStyle.PadTab();
            if (ptab != 0)
            {
                // LB and RB give -1 or +1. Adding Tabs.Length before the modulo keeps -1 from
                // Display wrapping to Gameplay instead of going negative.
                ShowTab((Tab + ptab + Tabs.Length) % Tabs.Length);
            }
            // Pad A on a key entry starts listening and ends the frame, so it does not also step a
            // row below.
            if (UiStyle.PadConfirm() && ChooseSelectedKey())
            {
                return false;
            }
            int pstep = UiStyle.PadLeftRight();
            // A non-slider row treats A as a right step. On a slider, A does nothing, so a press
            // does not move the value.
            if (pstep == 0 && UiStyle.PadConfirm() && Selected < list.Count && !list[Selected].IsSlider)
            {
                pstep = 1;
            }
            if (pstep != 0 && Selected < list.Count)
            {
                list[Selected].Step(pstep);
                GameSettings.Save();
            }
            KeepSelectedShown();
            return false;
        }

        /// <summary>
        /// Controls: rebinds the entry under the cursor or resets every binding. True when something was
        /// done, so pad A does not also fire on the same frame.
        /// </summary>
        bool ChooseSelectedKey()
        {
            if (!OnControlsTab)
            {
                return false;
            }
            // The reset button is the last selectable place, after all the key entries.
            if (Selected == ResetKeysIndex)
            {
                ResetKeys();
                return true;
            }
            // Only indices that fall on a key entry start listening. The Controls rows above them
            // return false, so Enter and A on those rows go on to their other uses.
            if (Selected < FirstKeyIndex || Selected >= FirstKeyIndex + KeyCount)
            {
                return false;
            }
            ListenFor(KeyBindings.Table[Selected - FirstKeyIndex].Key);
            return true;
        }

        /// <summary>Puts every binding back as the game came with.</summary>
        void ResetKeys()
        {
            KeyBindings.ResetAll();
            // The new bindings are written at once and do not wait for the screen to close.
            GameSettings.Save();
            ShowNotice("Every key is back as the game came.");
        }

        /// <summary>The first key pressed this frame becomes the binding for Listening.</summary>
        void ListenForKey(Keyboard keys, Mouse mouse, Gamepad pad)
        {
            if (Time.frameCount == listenFrame)     // not the same keypress that opened this
            {
                return;
            }
            // Escape and the pad's Start button both cancel. They are caught before PressedPath,
            // so neither can be bound while listening.
            if ((keys != null && keys.escapeKey.wasPressedThisFrame) ||
                (pad != null && pad.startButton.wasPressedThisFrame))
            {
                Listening = null;
                closedOnFrame = Time.frameCount;    // that Escape rebinds nothing: it only stops listening
                return;
            }
            // Nothing was pressed this frame: listening goes on to the next one.
            string path = PressedPath(keys, mouse, pad);
            if (path == null)
            {
                return;
            }
            bool bound = KeyBindings.Bind(Listening.Value, path);
            ShowNotice(KeyBindings.Notice);
            // A refused binding keeps listening, with KeyBindings' notice shown, so the player can
            // press another key.
            if (!bound)
            {
                return;
            }
            Listening = null;
            // The release of a left click just bound is not read as a choice of another entry afterwards.
            eatNextRelease = path == "<Mouse>/leftButton";
            GameSettings.Save();
        }

        /// <summary>A left release following the Controls rebind, judged once and then left alone.</summary>
        bool eatNextRelease;
        float noticeUntil;

        void ShowNotice(string words)
        {
            notice = words ?? "";
            // Six seconds of unscaled time, so the notice also expires while the game is paused.
            noticeUntil = Time.unscaledTime + 6f;
        }

        /// <summary>
        /// Whatever was pressed this frame, written as the input system writes bindings: keyboard, mouse and
        /// gamepad, the first one found.
        /// </summary>
        public static string PressedPath(Keyboard keys, Mouse mouse, Gamepad pad)
        {
            if (keys != null)
            {
                // Keyboard keys are checked first, in the order allKeys lists them. A key is
                // written as a binding path such as "<Keyboard>/space".
                foreach (KeyControl key in keys.allKeys)
                {
                    if (key != null && key.wasPressedThisFrame)
                    {
                        return "<Keyboard>/" + key.name;
                    }
                }
            }
            if (mouse != null)
            {
                // Only the button names in KeyBindings.MouseButtons are tried. A name that does
                // not give a ButtonControl is skipped instead of throwing.
                foreach (string name in KeyBindings.MouseButtons)
                {
                    ButtonControl button = mouse[name] as ButtonControl;
                    if (button != null && button.wasPressedThisFrame)
                    {
                        return "<Mouse>/" + name;
                    }
                }
            }
            if (pad != null)
            {
                // Gamepad buttons come last, so a key and a button pressed on the same frame bind
                // the key.
                foreach (string name in KeyBindings.PadButtons)
                {
                    ButtonControl button = pad[name] as ButtonControl;
                    if (button != null && button.wasPressedThisFrame)
                    {
                        return "<Gamepad>/" + name;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Draws the screen: the tabs, the rows of the tab shown, the help of the selected row, the key
        /// list on Controls and the usage panel on Graphics, then the buttons and any question on top.
        /// </summary>
        public void Draw()
        {
            // Polling for a paste runs before drawing, so a paste this frame is added to the code
            // before the box is drawn.
            TypingPaste.Poll(this, typingCode, OnCodeText, true);

            float s = S;
            UiStyle.Backdrop(0.82f, 0.85f);
            // The backing panel runs from 3% of the screen height down to 18 units above the Back
            // row, and it is 56 units wider than Panel on each side.
            Rect panel = new Rect(Panel.x - 56f * s, Screen.height * 0.03f,
                Panel.width + 112f * s, BackTop - Screen.height * 0.03f - 18f * s);
            UiStyle.Panel(panel);
            UiStyle.Heading("Settings", panel.y + 20f * s, 56, 560f);
            // The five pages: a named plate, lit while it is the page or the pointer is on it.
            for (int i = 0; i < Tabs.Length; i++)
            {
                Rect r = TabRect(i);
                bool on = i == Tab;
                bool over = UiStyle.MouseIsOver(r);
                // The current tab is fully lit. The others glow by hover through UiStyle.Glow.
                UiStyle.Plate(r, on ? 1f : UiStyle.Glow(r, over), true);
                GUIStyle tab = UiStyle.Text(UiStyle.Face.Heading ,26, on ? UiStyle.Bright : (over ? UiStyle.Bright : UiStyle.Pale), TextAnchor.MiddleCenter);
                tab.wordWrap = false;
                string name = Texts.T(Tabs[i]);
                UiStyle.ShrinkToFit(tab, name, r.width - 12f * s);
                GUI.Label(r, name, tab);
            }
            List<Row> list = Rows;
            bool small = Small;
            for (int i = 0; i < list.Count; i++)
            {
                if (!IsShown(i))
                {
                    continue;
                }
                Row row = list[i];
                Rect r = RowRect(i);
                bool selected = i == Selected;
                // The selected row gets a warm tint. Otherwise even rows get a faint strip and odd
                // rows none.
                UiStyle.Fill(r, selected ? new Color(1, 0.85f, 0.55f, 0.09f) :
                               i % 2 == 0 ? new Color(1, 1, 1, 0.03f) : new Color(0, 0, 0, 0f));
                if (selected)
                {
                    UiStyle.Diamond(new Vector2(r.x + 14f * s, r.center.y), (small ? 6f : 8f) * s, UiStyle.Amber);
                }
                GUIStyle name = UiStyle.Text(small ? 20 : 25, selected ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleLeft);
                name.wordWrap = false;
                // The label takes 48% of a scrolling tab's row width, or 40% elsewhere, and is
                // shrunk to fit instead of wrapped.
                Rect nameRect = new Rect(r.x + (small ? 28f : 34f) * S, r.y, r.width * (small ? 0.48f : 0.4f), r.height);
                string label = Texts.T(row.Label);
                UiStyle.ShrinkToFit(name, label, nameRect.width);
                GUI.Label(nameRect, label, name);
                if (row.IsLine)
                {
                    // A reading runs from the left arrow's place to the end of the row.
                    string words = row.Value();
                    // A status that begins with "Playtester: yes" is drawn in the sage colour, and
                    // any other status in pale.
                    GUIStyle line = UiStyle.Text(UiStyle.Face.Typed, 22, words.StartsWith("Playtester: yes") ? UiStyle.Sage : UiStyle.Pale, TextAnchor.MiddleLeft);
                    line.wordWrap = false;
                    Rect lineRect = new Rect(LeftArrow(r).x + 12f * s, r.y, r.xMax - LeftArrow(r).x - 20f * s, r.height);
                    GUI.Label(lineRect, Texts.Show(words), line);
                }
                else if (row.IsCodeBox)
                {
                    Rect box = CodeBoxRect(r);
                    Rect check = CheckRect(r);
                    UiStyle.Field(box, typingCode);
                    // The caret blinks: it shows for the first 0.55 of every second while typing.
                    bool caret = typingCode && Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f;
                    bool started = codeTyped.Length > 0 || typingCode;
                    // Once typing has started, or something was typed, the real text is shown.
                    // Otherwise a fixed sample is shown in the muted colour.
                    string words = started ? codeTyped + (caret ? "|" : "") : "HUSK-XXXX-XXXX";
                    GUIStyle code = UiStyle.Text(UiStyle.Face.Typed, 22, started ? UiStyle.Bright : UiStyle.Muted, TextAnchor.MiddleLeft);
                    code.wordWrap = false;
                    GUI.Label(new Rect(box.x + 14f * s, box.y, box.width - 20f * s, box.height), words, code);
                    bool checkOver = UiStyle.MouseIsOver(check);
                    UiStyle.Plate(check, UiStyle.Glow(check, checkOver), !Playtester.Checking);
                    GUIStyle go = UiStyle.Text(UiStyle.Face.Heading ,24, checkOver ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleCenter);
                    go.wordWrap = false;
                    // While a check runs, the button reads "..." and its plate is drawn with the
                    // last argument false.
                    string checkWord = Playtester.Checking ? "..." : Texts.T("Check");
                    UiStyle.ShrinkToFit(go, checkWord, check.width - 10f * s);
                    GUI.Label(check, checkWord, go);
                }
                else
                {
                    Arrow(LeftArrow(r), "<");
                    Arrow(RightArrow(r), ">");
                    Rect value = ValueRect(r);
                    if (row.IsSlider)
                    {
                        // The words sit above the bar, and the bar is the part the mouse uses.
                        GUI.Label(new Rect(value.x, value.y, value.width, value.height * 0.62f),
                            Texts.T(row.Value()), UiStyle.Text(UiStyle.Face.Typed, small? 17 : 21, UiStyle.Bright, TextAnchor.LowerCenter));
                        Rect bar = SliderBar(r);
                        // Get01 gives the knob's place along the bar. For example, 0.5 puts it in
                        // the middle of the bar.
                        float f = row.Get01();
                        UiStyle.Gauge(bar, f, UiStyle.Amber);
                        UiStyle.Knob(new Vector2(bar.x + bar.width * f, bar.center.y), (small ? 18f : 26f) * s);
                    }
                    else
                    {
                        GUIStyle val = UiStyle.Text(UiStyle.Face.Typed, small ? 18 : 22, UiStyle.Bright, TextAnchor.MiddleCenter);
                        string words = Texts.T(row.Value());
                        val.wordWrap = false;
                        UiStyle.ShrinkToFit(val, words, value.width - 8f * s);
                        GUI.Label(value, words, val);
                    }
                }
            }
            if (small)
            {
                Rect first = RowRect(FirstShown);
                float shown = ShownRows * RowStep;
                // The scrollbar thumb is offset by FirstShown / count of the track and sized by
                // ShownRows / count. For example, with 24 rows, 13 shown and a 520-unit track at
                // FirstShown 11, it starts at 238.3 and is 281.7 tall, ending at the track's
                // bottom.
                float all = list.Count;
                // The scrollbar: how much of the rows is above, in view and below.
                Rect bar = new Rect(first.xMax + 8f * s, first.y, 4f * S, shown);
                UiStyle.Fill(bar, new Color(1f, 1f, 1f, 0.06f));
                UiStyle.Fill(new Rect(bar.x, bar.y + shown * FirstShown / all, bar.width, shown * Mathf.Min(1f, ShownRows / all)), new Color(UiStyle.Amber.r, UiStyle.Amber.g, UiStyle.Amber.b, 0.6f));
                if (Compact)
                {
                    DrawUsage(s);
                    DrawApplyButton(s);
                }
            }
            bool controlsTab = Tabs[Tab] == "Controls";
            if (Selected < list.Count && !string.IsNullOrEmpty(list[Selected].Help))
            {
                // On scrolling tabs the help goes under the last shown row. On Controls it goes
                // straight under the rows, and elsewhere under row 6 or the last row, whichever is
                // lower. For example, Display's 7 rows put it at RowRect(7).
                Rect notice = small ? RowRect(Mathf.Min(list.Count, FirstShown + ShownRows)) : RowRect(controlsTab ? list.Count : Mathf.Max(list.Count, 6));
                // On Graphics the help stops 40 units before Apply, so the two do not overlap.
                float width = Compact ? ApplyRect.x - Panel.x - 40f * s : Panel.width - 40f * s;
                GUI.Label(new Rect(Panel.x + 20f * s, notice.y + (controlsTab ? 2f : 10f) * s, width, (controlsTab ? 48f : 90f) * s),
                          Texts.T(list[Selected].Help), UiStyle.Text(controlsTab? 19 : 22, UiStyle.Pale, TextAnchor.UpperLeft, FontStyle.Italic));
            }
            if (controlsTab)
            {
                DrawKeys(s);
            }
            // "Reset to defaults", underlined while the pointer is on it.
            bool resetOver = UiStyle.MouseIsOver(ResetRect);
            GUIStyle reset = UiStyle.Text(UiStyle.Face.Heading ,22, resetOver ? UiStyle.Bright : UiStyle.Muted, TextAnchor.MiddleLeft);
            reset.wordWrap = false;
            string resetWords = Texts.T("Reset to defaults");
            UiStyle.ShrinkToFit(reset, resetWords, ResetRect.width);
            GUI.Label(ResetRect, resetWords, reset);
            if (resetOver)
            {
                UiStyle.Fill(new Rect(ResetRect.x, ResetRect.center.y + 15f * s, 190f * s, Mathf.Max(1f, 1.5f * s)),
                             new Color(UiStyle.Amber.r, UiStyle.Amber.g, UiStyle.Amber.b, 0.7f));
            }
            // The reminder of the keys, to the right of Back.
            float hintLeft = UiStyle.ButtonRect(BackTop, 0).xMax + 16f * s;
            GUI.Label(new Rect(hintLeft, BackTop + 8f * s, Mathf.Max(0f, Panel.xMax - hintLeft), 48f * s),
                Texts.T("Up / Down, Left / Right, Tab  (gamepad: D-pad, LB / RB, B)"),
                UiStyle.Text(18, UiStyle.Muted, TextAnchor.MiddleRight));
            UiStyle.DrawButtons(BackTop, "Back");
            // The restart question and the Keep popup are drawn last, over everything else,
            // matching the order in which Update reads them.
            if (askingRestart)
            {
                DrawRestartPrompt(s);
            }
            if (GraphicsStaging.Confirming)
            {
                ConfirmPopup.Draw(Texts.T("Keep these settings?"), GraphicsStaging.SecondsLeft(Time.unscaledTime));
            }
        }

        /// <summary>
        /// The key list below the Controls rows: two columns of actions, each with its key and its
        /// gamepad binding, and "Reset keys to default" above them at the right.
        /// </summary>
        void DrawKeys(float s)
        {
            Rect panel = Panel;
            float top = KeysTop - 46f * s;
            // While listening, the line names the action being bound and says that Esc keeps the
            // old key. Otherwise it explains how to start.
            string hint = Listening != null
                ? Texts.F("Press the new key or gamepad button for \"{0}\".   Esc: keep the old one.", new object[] { Texts.T(KeyBindings.Words(Listening.Value)) })
                : Texts.T("Click a control (or Enter / A), then press its new key or button.");
            string notice = Texts.T(Notice);
            // A live notice replaces the hint only when not listening. While listening, the notice
            // moves 30 units above the hint instead, so both stay visible.
            GUI.Label(new Rect(panel.x + 20f * s, top, panel.width - 380f * s, 38f * s),
                notice.Length > 0 && Listening == null ? notice : hint,
                UiStyle.Text(19, notice.Length > 0 && Listening == null ? UiStyle.Amber : UiStyle.Muted, TextAnchor.UpperLeft, FontStyle.Italic));
            if (Listening != null && notice.Length > 0)
            {
                GUI.Label(new Rect(panel.x + 20f * s, top - 30f * s, panel.width - 380f * s, 30f * s),
                    notice, UiStyle.Text(18, UiStyle.Amber, TextAnchor.UpperLeft, FontStyle.Italic));
            }

            // The reset button lights when it is selected by key or pad, or when the mouse is on
            // it.
            bool over = Selected == ResetKeysIndex || UiStyle.MouseIsOver(ResetKeysRect);
            GUIStyle reset = UiStyle.Text(UiStyle.Face.Heading ,21, over ? UiStyle.Bright : UiStyle.Muted, TextAnchor.MiddleRight);
            reset.wordWrap = false;
            string resetWords = Texts.T("Reset keys to default");
            UiStyle.ShrinkToFit(reset, resetWords, ResetKeysRect.width);
            GUI.Label(ResetKeysRect, resetWords, reset);
            if (over)
            {
                UiStyle.Fill(new Rect(ResetKeysRect.xMax - 230f * s, ResetKeysRect.center.y + 14f * s, 230f * s, Mathf.Max(1f, 1.5f * s)),
                             new Color(UiStyle.Amber.r, UiStyle.Amber.g, UiStyle.Amber.b, 0.7f));
            }

            GUIStyle action = UiStyle.Text(17, UiStyle.Pale, TextAnchor.MiddleLeft);
            action.wordWrap = false;
            for (int i = 0; i < KeyCount; i++)
            {
                KeyBindings.Info info = KeyBindings.Table[i];
                Rect cell = KeyEntryRect(i);
                bool selected = Selected == FirstKeyIndex + i;
                // A faint strip on every other entry, so the rows do not run together.
                UiStyle.Fill(cell, Listening == info.Key ? new Color(1f, 0.6f, 0.2f, 0.16f) :
                    selected ? new Color(1f, 0.85f, 0.55f, 0.09f) :
                    i % 2 == 0 ? new Color(1f, 1f, 1f, 0.03f) : new Color(0f, 0f, 0f, 0f));
                action.normal.textColor = selected || Listening == info.Key ? UiStyle.Bright : UiStyle.Pale;
                string actionWords = Texts.T(info.Words);
                // The font size is reset from a fresh style each time, because ShrinkToFit on the
                // previous entry may have made it smaller.
                action.fontSize = UiStyle.Text(17, UiStyle.Pale, TextAnchor.MiddleLeft).fontSize;
                UiStyle.ShrinkToFit(action, actionWords, cell.width * 0.44f);
                GUI.Label(new Rect(cell.x + 10f * s, cell.y, cell.width * 0.44f, cell.height), actionWords, action);
                // Each binding sits in a keycap, not flat text.
                float capH = Mathf.Min(32f * s, cell.height - 4f * s);
                float capY = cell.y + (cell.height - capH) * 0.5f;
                // Each entry splits its width: the action name in the first 44%, the key cap from
                // 46% (32% wide) and the pad cap from 80% (19% wide).
                float keyX = cell.x + cell.width * 0.46f;
                float keyWidth = cell.width * 0.32f;
                float padX = cell.x + cell.width * 0.80f;
                float padWidth = cell.width * 0.19f;
                if (Listening == info.Key)
                {
                    GUI.Label(new Rect(keyX, cell.y, cell.width * 0.53f, cell.height), Texts.T("Press a key..."),
                        UiStyle.Text(UiStyle.Face.Typed, 18, UiStyle.Amber, TextAnchor.MiddleCenter));
                }
                else
                {
                    UiStyle.KeyLabel(keyX, capY, capH, KeyBindings.Key(info.Key), 17, keyWidth);
                    // Actions the gamepad does with its left stick say so.
                    string pad = KeyBindings.CanUsePad(info.Key) ? KeyBindings.Pad(info.Key) : Texts.T("Left stick");
                    if (pad.Length > 0)
                    {
                        UiStyle.KeyLabel(padX, capY, capH, pad, 15, padWidth);
                    }
                    else
                    {
                        GUI.Label(new Rect(padX, cell.y, padWidth, cell.height), "-",
                            UiStyle.Text(UiStyle.Face.Typed, 16, UiStyle.Muted, TextAnchor.MiddleCenter));
                    }
                }
            }
        }

        /// <summary>
        /// Draws one arrow button, which glows under the mouse. Update hit-tests the same rectangle
        /// through LeftArrow and RightArrow.
        /// </summary>
        static void Arrow(Rect r, string symbol)
        {
            bool over = UiStyle.MouseIsOver(r);
            UiStyle.Plate(r, UiStyle.Glow(r, over), true);
            GUIStyle a = UiStyle.Text(UiStyle.Face.Heading , 28, over ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleCenter);
            a.wordWrap = false;
            GUI.Label(r, symbol, a);
        }
    }
}
