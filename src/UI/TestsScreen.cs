using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Husk.Core;

namespace Husk.UI
{
    /// <summary>
    /// "Things to Test": a checklist of everything to check this version, and a place
    /// to say how each one went (with any notes written by the people testing).
    /// </summary>
    public class TestsScreen
    {
        public enum Page { List, Item }

        TestItem[] items = new TestItem[0];
        TestAnswer[] answers = new TestAnswer[0];

        public bool IsOpen { get; private set; }
        public Page Showing { get; private set; }
        public TestItem[] Items => items;
        public TestAnswer[] Answers { get => answers; private set => answers = value; }
        /// <summary>
        /// -1 while no item is open.
        /// </summary>
        public int Selected { get; private set; } = -1;

        /// <summary>null until you pick one, so you cannot send an answer without saying
        /// how it went.</summary>
        public TestVerdict? Verdict { get; private set; }

        public string Note { get; private set; } = "";
        public string Name { get; private set; } = "";

        /// <summary>0 is the note, 1 is the name; tab moves between them.</summary>
        int field;

        string version;               // The version the player is currently using

        string status = "";
        public string Status => status;
        public bool Loading { get; private set; }
        public bool Sending { get; private set; }

        int scroll;                   // First row shown (multi-page lists)
        int padRow;                   // Row the controller cursor rests on

        /// <summary>The keyboard we are asking for whatever is written, so we can let go
        /// again when this closes rather than leaving a subscription behind.</summary>
        Keyboard listeningTo;

        const float ButtonsTop = 0.84f;
        static float S => UiStyle.Scale;
        static Rect Panel => new(Screen.width * 0.14f, Screen.height * 0.17f, Screen.width * 0.72f, Screen.height * 0.62f);

        /// <summary>Where the name last typed is kept on this machine, so it need only be
        /// typed once.</summary>
        static string NameKey => (GameSettings.MuteForTests ? "husk.testsettings." : "husk.") + "tests.name";

        /// <summary>Whether a testing screen is open.</summary>
        public static bool AnyOpen { get; private set; }

        /// <summary>True while a screen is open and on the frame one shut, so the Escape
        /// that closed it is not handled again by what lies beneath.</summary>
        public static bool BlocksEscape => AnyOpen || closedOnFrame == Time.frameCount;

        /// <summary>The frame a screen last shut on.</summary>
        static int closedOnFrame = -1;

        /// <summary>
        /// Clears the shared state when play starts, so a screen left open in one session does not
        /// block Escape in the next.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { AnyOpen = false; closedOnFrame = -1; }

        /// <summary>Show the testing screen for this build. Nothing runs until this, so
        /// an off-line player who never opens it sends no request at all.</summary>
        public void Open()
        {
            var notes = PatchNotes.CurrentNotes;
            OpenWith(notes != null && notes.tests != null ? notes.tests : new TestItem[0],
                     PatchNotes.Current);
        }

        /// <summary>Open with a list to hand, without reading the notes, so the screen can
        /// be looked at and tested apart from the rest of the game.</summary>
        public void OpenWith(TestItem[] items, string forVersion)
        {
            version = forVersion;
            // A null list is treated as empty, so Length can always be read.
            this.items = items ?? new TestItem[0];
            // Answers from whatever was open before are cleared, so none show against this
            // version.
            answers = new TestAnswer[0];
            Showing = Page.List;
            Selected = -1;
            scroll = 0;
            padRow = 0;
            status = "";
            Sending = false;
            AnyOpen = IsOpen = true;
            Listen(true);
            Refresh();
        }

        public void Close()
        {
            Listen(false);
            // Only a screen that was really open marks the frame, so closing a shut one blocks no
            // Escape.
            if (IsOpen) closedOnFrame = Time.frameCount;
            AnyOpen = IsOpen = false;
        }

        /// <summary>Fetch what other players have said.</summary>
        public void Refresh()
        {
            // With nothing to test, no request is sent and Loading stays false.
            if (this.items.Length == 0) return;          // Nothing to ask about yet
            Loading = true;
            // The message is only set when nothing else is showing, so "Thank you" from Submit
            // survives the refresh that follows it.
            if (string.IsNullOrEmpty(status)) status = Texts.T("Loading what others said...");

            TestChecklist.Fetch(version, (ok, answers) =>
            {
                Loading = false;
                // Loading is cleared even after the screen shut, so it does not stay stuck on
                // until the next open.
                if (!IsOpen) return;

                if (ok)
                {
                    this.answers = answers;
                    // Only the loading message is cleared, so anything set while waiting stays.
                    if (status == Texts.T("Loading what others said...")) status = "";
                }
                else
                {
                    status = Texts.T("Could not reach the server, so other players' answers are not shown.");
                }
            });
        }

        /// <summary>Open one test, filled in with your own earlier answer if there is one.</summary>
        public void OpenItem(int index)
        {
            if (index < 0 || index >= this.items.Length) return;

            Selected = index;
            Showing = Page.Item;
            scroll = 0;
            field = 0;
            Verdict = null;
            Note = "";

            var mine = TestChecklist.Mine(answers, this.items[index].id);
            if (mine != null)                            // Pre-fill your own earlier answer
            {
                // Any word other than "worked" or "kinda" is read as Didn't work.
                Verdict = mine.verdict == "worked" ? TestVerdict.Worked
                        : mine.verdict == "kinda"  ? TestVerdict.Kinda
                        :                             TestVerdict.Broken;
                Note = mine.note ?? "";
            }

            // A name given with your earlier answer wins over the one saved on this machine.
            Name = mine != null && !string.IsNullOrEmpty(mine.name)
                 ? mine.name : PlayerPrefs.GetString(NameKey, "");

            // The server error is kept from item to item, because the answers shown still lack
            // everyone else's.
            if (status != Texts.T("Could not reach the server, so other players' answers are not shown."))
                status = "";
        }

        public void Choose(TestVerdict verdict) => Verdict = verdict;

        /// <summary>Feeds text in as if it had been typed.</summary>
        public void Type(string text)
        {
            foreach (char c in text) OnText(c);
        }

        public void Submit()
        {
            // A second Submit while one is still on its way is ignored.
            if (Showing != Page.Item || Selected < 0 || Sending) return;

            if (Verdict == null)
            {
                status = Texts.T("Pick Worked, Kinda worked or Didn't work first.");
                return;
            }

            // Remember who you are for next time, so you only need to type it once
            PlayerPrefs.SetString(NameKey, Name);
            // The name is saved before the request goes out, so it is kept even if sending fails.
            PlayerPrefs.Save();

            string id = items[Selected].id;                        // Copied now, not read later, in case Back is pressed during the wait
            Sending = true;
            status = Texts.T("Sending...");

            TestChecklist.Submit(TestChecklist.Make(version, id, Verdict.Value, Note, Name), ok =>
            {
                Sending = false;
                // An answer that comes back after the screen shut changes nothing but Sending.
                if (!IsOpen) return;

                if (!ok)
                {
                    status = Texts.T("Could not reach the server. Try again in a moment.");
                    return;
                }

                status = Texts.T("Thank you, your answer is in.");
                Showing = Page.List;
                Refresh();                                          // Your own tick appears right away
            });
        }

        /// <summary>Listens to the keyboard's typed text while this screen is open, and
        /// lets go when it closes.</summary>
        void Listen(bool on)
        {
            // Letting go first means calling this twice never adds the handler twice.
            if (listeningTo != null) listeningTo.onTextInput -= OnText;
            listeningTo = null;

            // With no keyboard, nothing can be typed, but the verdict can still be picked and sent
            // with a pad.
            if (on && Keyboard.current != null)
            {
                listeningTo = Keyboard.current;
                listeningTo.onTextInput += OnText;
            }
        }

        /// <summary>Characters arrive here; Backspace, Tab and Enter come as control
        /// characters.</summary>
        void OnText(char c)
        {
            // Type comes through here too, so text fed in while the list is showing or during a
            // send is dropped.
            if (!IsOpen || Showing != Page.Item || Sending) return;

            if (c == '\b')                                          // Back one character in whichever box has it
            {
                // A newline in the note is removed like any other character.
                if (field == 0 && Note.Length > 0) Note = Note.Substring(0, Note.Length - 1);
                if (field == 1 && Name.Length > 0) Name = Name.Substring(0, Name.Length - 1);
                return;
            }
            if (c == '\t') { field = 1 - field; return; }            // Tab moves between the note and the name

            if (c == '\r' || c == '\n')
            {
                // The newline counts towards the 1000 limit. At the limit, Enter does nothing,
                // since the note already has the field.
                if (field == 0 && Note.Length < TestChecklist.NoteLimit) Note += "\n";  // A note can run to more than one line
                else field = 0;                                       // Enter in the name moves back to the note
                return;
            }

            if (char.IsControl(c)) return;                            // Whatever else a keyboard sends us that was not asked for

            // Text past the limit is dropped a character at a time, so a long paste is cut to 1000
            // for the note and 60 for the name.
            if (field == 0 && Note.Length < TestChecklist.NoteLimit) Note += c;
            if (field == 1 && Name.Length < 60) Name += c;
        }

        Rect ItemText => new(Screen.width * 0.10f, Screen.height * 0.15f, Screen.width * 0.8f, 90 * S);
        Rect AnswersArea => new(Screen.width * 0.10f, Screen.height * 0.15f + 110 * S, Screen.width * 0.37f, Screen.height * 0.50f);

        Rect VerdictRect(int i)
        {
            float left = Screen.width * 0.53f, w = Screen.width * 0.37f / 3;
            return new(left + i * w, Screen.height * 0.15f + 110 * S, w - 8 * S, 52 * S);
        }

        Rect NoteBox => new(Screen.width * 0.53f, Screen.height * 0.15f + 210 * S, Screen.width * 0.37f, Screen.height * 0.24f);
        Rect NameBox => new(Screen.width * 0.53f, NoteBox.yMax + 46 * S, Screen.width * 0.37f, 44 * S);

        /// <summary>
        /// Never less than one, so a very short screen still shows a row. With a 1080-high screen
        /// and a scale of 1, the panel is about 670 high, which fits 9 rows of 72.
        /// </summary>
        int RowsThatFit => Mathf.Max(1, Mathf.FloorToInt(Panel.height / RowHeight));
        static float RowHeight => 72 * S;

        Rect RowRect(int shown) => new(Panel.x, Panel.y + shown * RowHeight, Panel.width, RowHeight - 6 * S);

        /// <summary>
        /// Returns true only on the frame the list page closes the screen itself.
        /// </summary>
        public bool Update()
        {
            if (!IsOpen) return false;

            bool back = UiStyle.BackPressed();                      // Every page here backs out, the list, the test itself, the answer
            float wheel = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0;
            if (Showing == Page.List)
            {
                // The furthest scroll still fills the page. With 12 items and 5 fitting, it stops
                // at 7, showing items 8 to 12.
                if (wheel < 0) scroll = Mathf.Min(scroll + 1, Mathf.Max(0, items.Length - RowsThatFit));
                if (wheel > 0) scroll = Mathf.Max(0, scroll - 1);

                for (int i = 0; i < RowsThatFit && scroll + i < items.Length; i++)
                    if (UiStyle.Clicked(RowRect(i))) { OpenItem(scroll + i); return false; }

                int move = UiStyle.PadUpDown();                      // A gamepad has no hand to point at the way a mouse does
                if (move != 0 && items.Length != 0)
                {
                    padRow = Mathf.Clamp(padRow + move, 0, items.Length - 1);

                    // Scrolls so the cursor stays on screen.
                    if (padRow < scroll) scroll = padRow;
                    // Keeps the cursor on the bottom row shown. For example, with 5 rows fitting
                    // and padRow 7, scroll becomes 3, showing rows 3 to 7.
                    if (padRow >= scroll + RowsThatFit) scroll = padRow - RowsThatFit + 1;
                }
                if (UiStyle.PadConfirm() && items.Length != 0) { OpenItem(Mathf.Clamp(padRow, 0, items.Length - 1)); return false; }
                if (UiStyle.ClickedButton(Screen.height * ButtonsTop, 1, false) == 0 || back)
                {
                    Close();
                    return true;
                }
            }
            else
            {
                if (wheel < 0) scroll++;                            // The answers can run past the end of their area
                if (wheel > 0) scroll = Mathf.Max(0, scroll - 1);
                // While sending, the answers still scroll, but nothing else on the page, including
                // Back, does anything.
                if (Sending) return false;

                // The cast assumes the verdict values run 0, 1, 2 in the same order as the buttons
                // drawn in DrawItem.
                for (int i = 0; i < 3; i++)
                    if (UiStyle.Clicked(VerdictRect(i))) Verdict = (TestVerdict)i;

                int side = UiStyle.PadLeftRight();                   // With nothing picked, the first press starts from the end it moves away from
                // With nothing picked, right starts from -1 and lands on 0 (Worked), and left
                // starts from 3 and lands on 2 (Didn't work). The clamp then holds it in 0 to 2,
                // so pressing right on 2 stays on 2.
                if (side != 0) Verdict = (TestVerdict)Mathf.Clamp((Verdict.HasValue ? (int)Verdict.Value : side > 0 ? -1 : 3) + side, 0, 2);

                if (UiStyle.Clicked(NoteBox)) field = 0;
                if (UiStyle.Clicked(NameBox)) field = 1;

                int ans = UiStyle.ClickedButton(Screen.height * ButtonsTop, 2);
                if (ans == 0) Submit();
                else if (ans == 1 || back) { Showing = Page.List; scroll = 0; }
            }

            return false;
        }

        /// <summary>
        /// Anything other than "worked" or "kinda" is shown in red.
        /// </summary>
        static Color VerdictColour(string word) => word == "worked" ? Green : word == "kinda" ? Amber : Red;

        static readonly Color Green = UiStyle.Sage;
        static readonly Color Amber = UiStyle.Amber;
        static readonly Color Red = UiStyle.Rust;

        public void Draw()
        {
            if (!IsOpen) return;

            float s = S;
            UiStyle.Backdrop(0.78f, 0.85f);

            float side = Showing == Page.List ? 0.10f : 0.06f;
            var panel = new Rect(Screen.width * side, Screen.height * 0.03f, Screen.width * (1 - 2 * side), Screen.height * ButtonsTop - Screen.height * 0.03f - 16 * s);
            UiStyle.Panel(panel, 1f);
            UiStyle.Heading(Texts.T("Things to Test"), panel.y + 18 * s, 50, 560f);

            if (Showing == Page.List)
            {
                DrawList(s);
            }
            else
            {
                DrawItem(s);
            }

            if (!string.IsNullOrEmpty(status))
                GUI.Label(new Rect(0, Screen.height * ButtonsTop - 74 * s, Screen.width, 36 * s), status,
                    UiStyle.Text(22, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic));
        }

        void DrawList(float s)
        {
            GUI.Label(new Rect(0, Screen.height * 0.03f + 112 * s, Screen.width, 40 * s),
                Texts.T("Click one to say how it went. A tick means someone has tried it; \"You\" is your own answer."),
                UiStyle.Text(22, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic));

            GUI.Label(new Rect(Panel.x, Screen.height * 0.03f + 118 * s, Panel.width, 30 * s),
                Texts.F("Version {0}", version), UiStyle.Text(UiStyle.Face.Typed, 18, UiStyle.Muted, TextAnchor.MiddleRight));

            if (items.Length == 0)
                GUI.Label(Panel, Texts.T("Nothing to test in this version."), UiStyle.Text(28, UiStyle.Pale, TextAnchor.MiddleCenter));

            for (int i = 0; i < RowsThatFit && scroll + i < items.Length; i++)
            {
                TestItem it = items[scroll + i];
                Rect r = RowRect(i);
                // With a pad, the cursor row lights up; with a mouse, the row under it does.
                bool hot = UiStyle.UsingPad ? scroll + i == padRow : UiStyle.MouseIsOver(r);

                UiStyle.Plate(r, UiStyle.Glow(r, hot), true, 1f);

                bool tested = TestChecklist.Tested(answers, it.id);
                float box = 34 * s;
                var tick = new Rect(r.x + 22 * s, r.center.y - box * 0.5f, box, box);
                UiStyle.TickBox(tick, tested, Green);

                // Down the right: what others said, and your own answer.
                string what = TestChecklist.Summary(answers, it.id);
                TestAnswer me = TestChecklist.Mine(answers, it.id);
                if (me != null) what += "\n" + Texts.F("You: {0}", Texts.T(me.verdict == "worked" ? "worked" : me.verdict == "kinda" ? "kinda" : "didn't work"));

                float right = 260 * s;
                var label = new Rect(tick.xMax + 16 * s, r.y + 4 * s, r.width - box - right - 80 * s, r.height - 8 * s);

                // Made smaller rather than cut off, so a whole line is always there to read
                GUIStyle wrap = null;
                // Tries 22, 20, 18, 16 and 14. If even 14 does not fit, it is used anyway.
                for (int size = 22; size >= 14; size -= 2)
                {
                    wrap = UiStyle.Text(size, hot ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleLeft);
                    wrap.wordWrap = true;
                    if (wrap.CalcHeight(new GUIContent(it.Text), label.width) <= label.height) break;
                }
                GUI.Label(label, it.Text, wrap);

                GUI.Label(new Rect(r.xMax - right - 20 * s, r.y, right, r.height), what,
                    UiStyle.Text(UiStyle.Face.Typed, 18, me != null ? Amber : tested ? Green : UiStyle.Muted,
                        TextAnchor.MiddleRight));
            }

            if (items.Length > RowsThatFit)
                GUI.Label(new Rect(Panel.x, Panel.yMax, Panel.width, 30 * s),
                    Texts.F("Scroll for more ({0} to {1} of {2})", scroll + 1, Mathf.Min(items.Length, scroll + RowsThatFit), items.Length),
                    UiStyle.Text(18, UiStyle.Muted, TextAnchor.MiddleRight));

            UiStyle.DrawButtons(Screen.height * ButtonsTop, Texts.T("Back"));
        }

        void DrawItem(float s)
        {
            // Only reached on the item page, which only OpenItem sets, after checking the index.
            TestItem it = items[Selected];

            // Shrunk until the text fits its place.
            var style = UiStyle.Text(28, UiStyle.Bright, TextAnchor.UpperLeft);
            GUIContent text = new GUIContent(it.Text);
            // Steps down from 26 to 16, allowing the text to run 16 past the bottom of its place.
            for (int size = 26; size >= 16 && style.CalcHeight(text, ItemText.width) > ItemText.height + 16 * s; size -= 2)
                style = UiStyle.Text(size, UiStyle.Bright, TextAnchor.UpperLeft);
            GUI.Label(ItemText, text, style);

            // What others said, down the left.
            List<TestAnswer> answers = TestChecklist.AnswersFor(this.answers, it.id);
            GUI.Label(new Rect(AnswersArea.x, AnswersArea.y - 8 * s, AnswersArea.width, 38 * s),
                answers.Count == 0 ? (Loading ? Texts.T("Loading...") : Texts.T("Nobody has tried this yet."))
                                   : Texts.T("What people said:"),
                UiStyle.Text(22, UiStyle.Muted, TextAnchor.UpperLeft, FontStyle.Italic));

            float y = AnswersArea.y + 36 * s;
            // Nothing above this limits scroll on this page, so the wheel can push it past the
            // end. This clamp keeps at least the last answer showing, and keeps it at 0 when there
            // are none.
            scroll = Mathf.Clamp(scroll, 0, Mathf.Max(0, answers.Count - 1));
            for (int i = scroll; i < answers.Count && y < AnswersArea.yMax; i++)
            {
                TestAnswer a = answers[i];
                string who = string.IsNullOrEmpty(a.name) ? Texts.T("Someone") : a.name;
                if (a.mine) who += Texts.T(" (you)");

                GUI.Label(new Rect(AnswersArea.x, y, AnswersArea.width, 36 * s),
                    who + ": " + Texts.T(TestChecklist.Label(a.verdict)),
                    UiStyle.Text(23, VerdictColour(a.verdict), TextAnchor.UpperLeft));
                y += 36 * s;

                if (!string.IsNullOrEmpty(a.note))
                {
                    // Grouped so whatever is too long for the place shows hidden rather than
                    // reaching over the box it is meant to sit inside.
                    var noteStyle = UiStyle.Text(20, UiStyle.Pale, TextAnchor.UpperLeft, FontStyle.Italic);
                    noteStyle.wordWrap = true;
                    float height = noteStyle.CalcHeight(new GUIContent(a.note), AnswersArea.width - 20 * s);
                    float space = Mathf.Max(0, AnswersArea.yMax - y);
                    GUI.BeginGroup(new Rect(AnswersArea.x + 20 * s, y, AnswersArea.width - 20 * s, Mathf.Min(height, space)));
                    GUI.Label(new Rect(0, 0, AnswersArea.width - 20 * s, height), a.note, noteStyle);
                    GUI.EndGroup();
                    // y moves on by the whole note, even the hidden part, so the loop stops after
                    // a note that was cut short.
                    y += height;
                }
                y += 14 * s;
            }

            // Verdict, with what you chose already showing so re-submitting is obvious
            string[] words = { Texts.T("Worked"), Texts.T("Kinda worked"), Texts.T("Didn't work") };
            // These are the words the answers carry, which VerdictColour matches on.
            string[] keys  = { "worked", "kinda", "broken" };
            for (int i = 0; i < 3; i++)
            {
                Rect r = VerdictRect(i);
                bool on = Verdict != null && (int)Verdict == i;
                bool hot = UiStyle.MouseIsOver(r);

                UiStyle.Plate(r, on ? 1f : UiStyle.Glow(r, hot), true, 1f);
                // Kept on one line.
                var label = UiStyle.Text(UiStyle.Face.Heading, 22, on ? VerdictColour(keys[i]) : Color.Lerp(VerdictColour(keys[i]), UiStyle.Muted, 0.2f), TextAnchor.MiddleCenter);
                label.wordWrap = false;
                GUI.Label(r, words[i], label);
            }

            // The caret shows for 0.55 of each second. Unscaled time keeps it blinking while the
            // game is paused.
            bool blink = Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f;

            GUI.Label(new Rect(NoteBox.x, NoteBox.y - 40 * s, NoteBox.width, 38 * s),
                Texts.T("What happened? (optional)"), UiStyle.Text(20, UiStyle.Pale, TextAnchor.LowerLeft));
            Box(NoteBox, field == 0);
            var typed = UiStyle.Text(UiStyle.Face.Typed, 21, UiStyle.Pale, TextAnchor.UpperLeft);
            typed.wordWrap = true;
            Rect inset = Inset(NoteBox, 12 * s);
            string line = Note + (field == 0 && blink ? "|" : "");
            float textHeight = typed.CalcHeight(new GUIContent(line), inset.width);
            GUI.BeginGroup(inset);
            // When the text is taller than the box, it is moved up so the last lines and the caret
            // stay in view. For example, with a 200-high box and 260 of text, it sits at -60 and
            // the top 60 is hidden by the group.
            GUI.Label(new Rect(0, Mathf.Min(0, inset.height - textHeight), inset.width, Mathf.Max(textHeight, inset.height)), line, typed);
            GUI.EndGroup();

            GUI.Label(new Rect(NameBox.x, NameBox.y - 40 * s, NameBox.width, 38 * s),
                Texts.T("Your name (shown with your answer)"), UiStyle.Text(20, UiStyle.Pale, TextAnchor.LowerLeft));
            Box(NameBox, field == 1);
            GUI.Label(Inset(NameBox, 10 * s), Name + (field == 1 && blink ? "|" : ""), UiStyle.Text(UiStyle.Face.Typed, 21, UiStyle.Pale, TextAnchor.MiddleLeft));

            UiStyle.DrawButtons(Screen.height * ButtonsTop, Sending ? Texts.T("Sending...") : Texts.T("Submit"), Texts.T("Back"));
        }

        static void Box(Rect rect, bool active) => UiStyle.Field(rect, active);
        static Rect Inset(Rect r, float by) => new(r.x + by, r.y + by, r.width - by * 2, r.height - by * 2);
    }
}
