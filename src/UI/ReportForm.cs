using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Husk.Core;

namespace Husk.UI
{
    /// <summary>
    /// Someone has something to tell the people who make this game: a problem, an
    /// idea, or just thanks.  They write a few words, the game sends that -- plus
    /// the end of its own log when they ask it to, which says what the game was
    /// doing when it hung or died -- and the answer comes back as "sent", or as
    /// "saved, and sent the next time the game starts" when the server cannot be
    /// reached.
    /// </summary>
    public class ReportForm
    {
        /// <summary>
        /// This form's own state, while AnyOpen is shared by every form and is what other screens
        /// look at.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Whether a form is up right now.
        /// </summary>
        public static bool AnyOpen { get; private set; }

        /// <summary>
        /// Whether a form is open, or was closed this frame.  The Escape that
        /// closes this form is still down when the screens behind it look, so
        /// they check this before answering it themselves.
        /// </summary>
        public static bool BlocksEscape
        {
            // True from the moment a form closes until the frame counter moves on, so a screen
            // that reads this later in the same frame still leaves that Escape alone.
            get { return AnyOpen || closedOnFrame == Time.frameCount; }
        }

        // which form, what the screen says, and where the player was
        private string kind, title, intro, scene;
        private bool messageRequired;
        private bool sending, finished;

        /// <summary>
        /// Only 0 and 1 are used: Tab flips it with 1 - field.
        /// </summary>
        private int field;        // 0 = the message, 1 = your name

        // The keyboard is listened to while the form is up, and not otherwise.
        private Keyboard listeningTo;

        // What is in the boxes, kept from one time a feedback form was closed to
        // the next time one is opened.
        private static int closedOnFrame = -1;
        /// <summary>
        /// Static, so a draft outlives the form object. Only a feedback form writes or reads it.
        /// </summary>
        private static string draftMessage = "";
        private static string draftName = "";

        /// <summary>
        /// Runs at each start of play, so drafts and the open flag do not carry over when the
        /// editor enters play mode without reloading the domain.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            AnyOpen = false;
            closedOnFrame = -1;
            draftMessage = draftName = "";
        }

        public void Open(string kind, string title, string intro, string scene)
        {
            this.kind = kind;
            this.title = title;
            this.intro = intro;
            this.scene = scene;
            // A crash or problem form can be sent with an empty message; only feedback is refused.
            messageRequired = kind == "feedback";
            Message = Name = Status = "";
            if (kind == "feedback")
            {
                Message = draftMessage;
                Name = draftName;
            }
            // Cleared on every Open, whatever the kind, so a saved draft lasts only until the next
            // form opens.
            draftMessage = draftName = "";   // used, or thrown away
            IncludeLog = true;
            // A crash form never freezes a picture: the && stops Freeze from being called. When
            // Freeze returns false, the picture tick is not drawn and has no effect.
            HasPicture = kind != "crash" && ReportPicture.Freeze();
            IncludePicture = HasPicture;
            sending = finished = false;
            field = 0;
            AnyOpen = IsOpen = true;
            Listen(true);
        }

        /// <summary>
        /// keepDraft saves the words only from an open, unsent feedback form. Once a report has
        /// gone, its words are not kept.
        /// </summary>
        public void Close(bool keepDraft = false)
        {
            if (keepDraft && IsOpen && kind == "feedback" && !finished)
            {
                draftMessage = Message;
                draftName = Name;
            }
            Listen(false);
            // A Close on a form that was not open leaves closedOnFrame as it was.
            if (IsOpen) closedOnFrame = Time.frameCount;   // see BlocksEscape
            AnyOpen = IsOpen = false;
        }

        /// <summary>
        /// Unhooks from the keyboard it hooked, not from Keyboard.current, which may have changed
        /// since. Calling it twice never leaves two handlers.
        /// </summary>
        private void Listen(bool on)
        {
            if (listeningTo != null) listeningTo.onTextInput -= OnText;
            listeningTo = null;
            // With no keyboard, nothing is listened to, and text arrives only through Type and the
            // paste poll.
            if (on && Keyboard.current != null)
            {
                listeningTo = Keyboard.current;
                listeningTo.onTextInput += OnText;
            }
        }

        /// <summary>Types the text one character at a time, as the keyboard
        /// would.</summary>
        public void Type(string text)
        {
            // Goes through OnText, so the same length limits and field rules apply.
            foreach (var c in text) OnText(c);
        }

        private void OnText(char c)
        {
            // Nothing changes once sending starts, so the words on screen stay the words that
            // went.
            if (!IsOpen || sending || finished) return;
            // Paste feeds each character back through OnText, so pasted text is cut to the same
            // limits.
            if (c == TypingPaste.CtrlV) { TypingPaste.Paste(this, OnText, field == 1); return; }
            if (c == '\b') { if (field == 0 && Message.Length > 0) Message = Message.Substring(0, Message.Length - 1); if (field == 1 && Name.Length > 0) Name = Name.Substring(0, Name.Length - 1); return; }
            if (c == '\t') { field = 1 - field; return; }
            // In the message box, Enter adds a line break (within the 2000-character limit). In
            // the name box, or when the message is full, it moves focus to the message.
            if (c == '\r' || c == '\n') { if (field == 0 && Message.Length < ProblemReports.MessageLimit) Message += "\n"; else field = 0; return; }
            // This must come after the backspace, tab and Enter checks, or those keys would be
            // dropped here too.
            if (char.IsControl(c)) return;
            // Limits: 2000 characters of message, 60 of name. Anything past that is dropped
            // silently.
            if (field == 0 && Message.Length < ProblemReports.MessageLimit) Message += c;
            if (field == 1 && Name.Length < ProblemReports.NameLimit) Name += c;
        }

        // ---- layout --------------------------------------------------------

        // Everything in this class scales with UiStyle.Scale.
        private static float S { get { return UiStyle.Scale; } }

        // These rectangles are where the boxes sit, and where the mouse click
        // that focuses one is found -- the same numbers in Update and Draw.
        public static Rect MessageBox => new Rect(
            Screen.width * 0.2f, Screen.height * 0.30f,
            Screen.width * 0.6f, Screen.height * 0.26f);
        /// <summary>
        /// Sits 54*S below the message box, leaving room for its label, which is drawn 32*S above
        /// it. At 1080 pixels high and S=1, the top is 324 + 280.8 + 54 = 658.8.
        /// </summary>
        public static Rect NameBox => new Rect(
            Screen.width * 0.2f, Screen.height * 0.30f + Screen.height * 0.26f + 54f * S,
            Screen.width * 0.6f, 44f * S);
        /// <summary>The picture's thumbnail, under the name box at its right
        /// edge.</summary>
        public static Rect Thumbnail => new Rect(Screen.width * ReportForm.ButtonsTop - 144f * S, NameBox.yMax + 14f * S, 144f * S, 81f * S);
        /// <summary>
        /// Stops 160*S short of the boxes' right edge, to leave room for the 144*S-wide thumbnail
        /// beside it.
        /// </summary>
        public static Rect LogTick => new Rect(Screen.width * 0.2f, NameBox.yMax + 12f * S, Screen.width * 0.6f - 160f * S, 36f * S);
        /// <summary>The picture opted in and out, on a line of its own under
        /// the log tick.</summary>
        public static Rect PictureTick => new Rect(Screen.width * 0.2f, LogTick.yMax + 6f * S, Screen.width * 0.6f - 160f * S, 36f * S);

        /// <summary>
        /// Also used as a fraction of the screen width for the thumbnail's right edge, where 0.8
        /// matches the boxes' right edge (0.2 + 0.6). Changing it moves the thumbnail as well as
        /// the buttons.
        /// </summary>
        public const float ButtonsTop = 0.8f;   // the buttons' row, and the page's foot

        /// <summary>
        /// Returns true only on the frame the form closes.
        /// </summary>
        public bool Update()
        {
            if (!IsOpen) return false;
            bool esc = UiStyle.BackPressed();
            if (finished)
            {
                // After sending there is one button, Close, at index 0; Escape and Enter close the
                // form too.
                if (UiStyle.ClickedButton(UnityEngine.Screen.height * ButtonsTop, 1) == 0 || esc || UiStyle.EnterPressed()) { Close(); return true; }
                return false;
            }
            // While a report is on its way, even Escape is ignored, so the form stays up until the
            // answer comes.
            if (sending) return false;

            // The boxes: a click on one puts the keystrokes there.
            if (UiStyle.Clicked(MessageBox)) field = 0;
            if (UiStyle.Clicked(NameBox)) field = 1;
            if (UiStyle.Clicked(LogTick)) IncludeLog = !IncludeLog;
            if (HasPicture && (UiStyle.Clicked(PictureTick) || UiStyle.Clicked(Thumbnail))) IncludePicture = !IncludePicture;   // the thumbnail is a second way to work the picture's tick

            // 0 is Send and 1 is Cancel, in the order Draw lays them out.
            int b = UiStyle.ClickedButton(UnityEngine.Screen.height * ButtonsTop, 2);
            // Escape is checked before Send, so an Escape in the same frame as a Send click
            // cancels.
            if (b == 1 || esc) { Close(); return true; }
            if (b == 0) Send();
            return false;
        }

        public void Send()
        {
            // A message of only spaces or line breaks counts as empty.
            if (messageRequired && string.IsNullOrWhiteSpace(Message))
            {
                Status = Texts.T("Please say what went wrong first.");
                return;   // only feedback needs the player's words; a crash report goes without them
            }
            var r = ProblemReports.Make(kind, Message, Name, scene);
            r.errors = CrashWatch.ErrorsText;
            if (kind != "crash") r.where = ProblemReports.Scrub(ReportPicture.Where);
            if (HasPicture && IncludePicture)
            {
                var jpeg = ReportPicture.Jpeg();                               // the screen the thumbnail shows
                // If no JPEG comes back, the report goes without a picture.
                if (jpeg != null) r.picture = Convert.ToBase64String(jpeg);
            }
            if (IncludeLog)
            {
                // A crash report is about the session that just ended, so it is
                // the session before the one in progress that is attached -- and
                // the trail of the startup work with it.
                r.log = ProblemReports.StartupTrails(6) + "----- the game's log (the end of it) -----\n" + ProblemReports.ReadLogTail(kind == "crash" ? ProblemReports.LastRunsLog : ProblemReports.ThisRunsLog);
            }
            // Set before the call: if the answer arrives before Send returns, the callback's false
            // still wins, and the form ends finished rather than stuck sending.
            sending = true;
            Status = Texts.T("Sending...");
            ReportSender.Instance.Send(r, sent =>
            {
                // Either answer ends the form in the finished state; there is no second try from
                // here.
                sending = false;
                finished = true;
                Status = sent ? Texts.T("Thank you. Your report has been sent.")
                              : Texts.T("Could not reach the server. Your report is saved and will be sent the next time the game starts.");
            });
        }

        public string Message { get; private set; } = "";
        public string Name { get; private set; } = "";
        public bool IncludeLog { get; private set; } = true;
        /// <summary>Whether to send the screen along -- the tick opts out.
        /// False when there is no picture to send: "no picture to send" is the
        /// same as "sent none", and saying it once is easier than checking
        /// HasPicture at every place the report goes.</summary>
        public bool IncludePicture { get; private set; } = true;
        public bool HasPicture { get; private set; }
        public string Status { get; private set; } = "";

        // ---- drawing ------------------------------------------------------

        public void Draw()
        {
            if (!IsOpen) return;
            // Called from Draw, so it polls on every GUI event, and only while the boxes can still
            // be typed in.
            TypingPaste.Poll(this, !sending && !finished, OnText, field == 1);
            float s = S;
            UiStyle.Backdrop(0.82f, 0.85f);

            var panel = new Rect(Screen.width * 0.16f, Screen.height * 0.03f,
                                 Screen.width * 0.68f, Screen.height * ButtonsTop - Screen.height * 0.03f - 16f * s);
            UiStyle.Panel(panel, 1f);
            UiStyle.Heading(title, panel.y + 20f * s, 50, 560f);
            GUI.Label(new Rect(Screen.width * 0.22f, Screen.height * 0.03f + 130f * s,
                               Screen.width * 0.56f, 80f * s), intro,
                UiStyle.Text(22, UiStyle.Pale, TextAnchor.UpperCenter, FontStyle.Italic));
            // While sending, only the status shows. The Close button appears only once finished,
            // matching the one-button check in Update.
            if (finished || sending)
            {
                GUI.Label(new Rect(Screen.width * 0.22f, Screen.height * 0.42f,
                                   Screen.width * 0.56f, 120f * s), Status,
                    UiStyle.Text(28, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Normal));
                if (finished) UiStyle.DrawButtons(Screen.height * ButtonsTop, new[] { Texts.T("Close") });
                return;
            }

            // The cursor shows for 0.55 s of each second. Unscaled time keeps it blinking while
            // the game's time scale is zero.
            bool blink = Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f;
            string prompt = messageRequired ? Texts.T("What went wrong? What were you doing when it happened?") : Texts.T("Anything to add? (optional)");
            GUI.Label(new Rect(MessageBox.x, MessageBox.y - 34f * s, MessageBox.width, 30f * s), prompt,
                UiStyle.Text(20, UiStyle.Pale, TextAnchor.LowerLeft, FontStyle.Normal));
            Box(MessageBox, field == 0);
            var msgStyle = UiStyle.Text(UiStyle.Face.Typed, 21, UiStyle.Pale, TextAnchor.UpperLeft, FontStyle.Normal);
            msgStyle.wordWrap = true;
            // The cursor is added only to the drawn string, never to Message.
            GUI.Label(Inset(MessageBox, 14f * s), Message + (field == 0 && blink ? "|" : ""), msgStyle);

            GUI.Label(new Rect(NameBox.x, NameBox.y - 32f * s, NameBox.width, 28f * s), Texts.T("Your name (optional, so we know who to thank)"),
                UiStyle.Text(20, UiStyle.Pale, TextAnchor.LowerLeft, FontStyle.Normal));
            Box(NameBox, field == 1);
            GUI.Label(Inset(NameBox, 12f * s), Name + (field == 1 && blink ? "|" : ""),
                UiStyle.Text(UiStyle.Face.Typed, 21, UiStyle.Pale, TextAnchor.MiddleLeft, FontStyle.Normal));

            bool over = UiStyle.MouseIsOver(LogTick);
            float tick = 30f * s;
            UiStyle.TickBox(new Rect(LogTick.x, LogTick.center.y - tick * 0.5f, tick, tick), IncludeLog, UiStyle.Sage);
            GUI.Label(new Rect(LogTick.x + tick + 14f * s, LogTick.y, LogTick.width - tick - 14f * s, LogTick.height),
                Texts.T("Include the game's log (it helps find the problem; your Windows user name is taken out)"),
                UiStyle.Text(20, over ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleLeft, FontStyle.Normal));

            if (HasPicture)
            {
                bool overPicture = UiStyle.MouseIsOver(PictureTick) || UiStyle.MouseIsOver(Thumbnail);
                UiStyle.TickBox(new Rect(PictureTick.x, PictureTick.center.y - tick * 0.5f, tick, tick), IncludePicture, UiStyle.Sage);
                GUI.Label(new Rect(PictureTick.x + tick + 14f * s, PictureTick.y, PictureTick.width - tick - 14f * s, PictureTick.height),
                    Texts.T("Include a picture of the screen"),
                    UiStyle.Text(20, overPicture ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleLeft, FontStyle.Normal));
                var shown = ReportPicture.Thumbnail;
                if (shown != null)
                {
                    // Faded out when the tick opts out: the thumbnail is what
                    // would go, and saying so is what the tick is for.
                    var was = GUI.color;
                    GUI.color = IncludePicture ? Color.white : new Color(1, 1, 1, 0.3f);
                    GUI.DrawTexture(Thumbnail, shown, ScaleMode.ScaleToFit);
                    GUI.color = was;
                }
            }
            // While the boxes are up, Status is set only when Send refuses an empty message.
            if (!string.IsNullOrEmpty(Status)) GUI.Label(new Rect(0, Screen.height * ButtonsTop - 44f * s, Screen.width, 36f * s), Status,
                UiStyle.Text(22, UiStyle.Rust, TextAnchor.MiddleCenter, FontStyle.Normal));

            UiStyle.DrawButtons(Screen.height * ButtonsTop, new[] { Texts.T("Send"), Texts.T("Cancel") });
        }

        private static void Box(Rect rect, bool active)
        {
            UiStyle.Field(rect, active);
        }
        /// <summary>
        /// Shrinks every side by the same amount, so width and height each lose twice that.
        /// </summary>
        private static Rect Inset(Rect r, float by) => new Rect(r.x + by, r.y + by, r.width - by * 2, r.height - by * 2);
    }
}
