using Husk.Core;
using Husk.Net;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;


namespace Husk.UI
{
    /// <summary>
    /// The chat box shown on the lobby screen. It keeps only the draft and the keyboard hookup; the
    /// lines themselves live in CoopLobby.Chat, and LobbyScreen drives it through Update and Draw.
    /// </summary>
    public class LobbyChat
    {
        // A short message for the people you are with before the run starts. It is sent
        // through the CoopLobby with SayRpc.
        public string Draft { get; private set; } = "";
        /// <summary>
        /// A short warning above the field, such as the slow-down notice. It clears itself 2.5
        /// seconds of unscaled time after it was set.
        /// </summary>
        public string Note { get; private set; } = "";
        // `Typing` is static, so other screens can tell that a word is being typed here.
        public static bool Typing { get; private set; }
        // `Typing` is static, so it has to be put back by hand every time a world restarts.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Typing = false; }
        /// <summary>
        /// The keyboard the text handler was added to. It is kept so the handler comes off that
        /// same device even if Keyboard.current has changed since.
        /// </summary>
        private Keyboard listeningTo;
        // The frame on which typing last stopped by any route. Enter stops it AND sends, and the
        // two keyboard paths of this class all read Enter the same frame: without this the same
        // key would close the box and immediately open it again, every single Enter.
        private int stoppedOnFrame = -1;
        private float noteUntil;
        /// <summary>
        /// A limiter used only on this machine. Send asks it before the RPC, so a refused message
        /// never goes out.
        /// </summary>
        private readonly LobbyChatRules ownPace = new LobbyChatRules();

        static float S => UiStyle.Scale;
        // Fixed on the lower left of the screen.
        public static Rect BoxRect => new Rect(24 * S, Screen.height * 0.6f, Mathf.Min(Screen.width * 0.27f, 560f * S),
            Screen.height * 0.4f - 24 * S);
        /// <summary>
        /// The field is 46*S high and sits 24*S above the box's bottom. Its width leaves 26*S at
        /// each side plus 104*S for Send (an 8*S gap and a 96*S button). A 500-wide box at S = 1
        /// gives a field 344 wide and a button ending 26 from the right edge.
        /// </summary>
        public static Rect FieldRect { get {
            Rect box = BoxRect; float h = 46 * S;
            return new Rect(box.x + 26 * S, box.yMax - h - 24 * S, box.width - 52 * S - 104 * S, h); } }
        public static Rect SendRect { get { Rect f = FieldRect; return new Rect(f.xMax + 8 * S, f.y, 96 * S, f.height); } }
        static bool Shown => GameSettings.LobbyChat;

        /// <summary>
        /// Does nothing while the box is hidden or typing is already on, so repeated calls add no
        /// second handler. With no keyboard present typing still turns on, but only Type feeds it.
        /// </summary>
        public void StartTyping()
        {
            if (!Shown || Typing) return;
            Typing = true;
            Listen(true);
        }

        public void StopTyping()
        {
            if (!Typing) return;
            Typing = false;
            Listen(false);
            stoppedOnFrame = Time.frameCount;
        }

        // Typing stopped and the draft dropped.
        public void Close()
        {
            StopTyping();
            Draft = "";
        }

        /// <summary>
        /// The old handler is always removed first, so at most one keyboard is ever hooked.
        /// </summary>
        void Listen(bool on)
        {
            if (listeningTo != null) listeningTo.onTextInput -= OnText;
            listeningTo = null;
            if (!on || Keyboard.current == null) return;
            // Caught on the character the glyph arrives WITH, not on the key: onTextInput is what
            // the layout produced.
            listeningTo = Keyboard.current; listeningTo.onTextInput += OnText;
        }

        void OnText(char c)
        {
            // Characters that arrive after typing has stopped are dropped.
            if (!Typing) return;
            // Ctrl+V: see TypingPaste, which holds the shared rules.
            if (c == TypingPaste.CtrlV) { TypingPaste.Paste(this, OnText, true); return; }
            if (c == '\b') { if (Draft.Length > 0) Draft = Draft.Substring(0, Draft.Length - 1); return; }
            if (c == '\r' || c == '\n') { Send(); return; }
            if (char.IsControl(c)) return;
            // Past 200 characters, further input is dropped silently.
            if (Draft.Length < LobbyChatRules.MaxLength) Draft += c;
        }

        /// <summary>
        /// Text runs through the same path as keys, so a carriage return or newline inside it sends
        /// at that point, and the 200 limit still applies. While the box is hidden nothing is
        /// taken.
        /// </summary>
        public void Type(string text) { StartTyping(); foreach (char c in text) OnText(c); }

        /// <summary>
        /// True only when the message went out. A message that is empty after cleaning also drops
        /// the draft and closes typing, so Enter on a blank field shuts the box. On success typing
        /// stays on for the next line.
        /// </summary>
        public bool Send()
        {
            string words = LobbyChatRules.Clean(Draft);
            if (words.Length == 0) { Draft = ""; StopTyping(); return false; }
            CoopLobby lobby = CoopLobby.Instance;
            // The draft is kept when there is no lobby or the run has begun, and also when the
            // pace limit refuses it.
            if (lobby == null || lobby.RunGoing.Value) return false;
            // The repeat limits are checked on this machine.
            if (ownPace.Say(0, -1, 0, words, Time.realtimeSinceStartupAsDouble) == null)
            { ShowNote(Texts.T("Slow down a little.")); return false; }
            lobby.SayRpc(words);
            Draft = "";
            return true;
        }

        void ShowNote(string note) { Note = note; noteUntil = Time.unscaledTime + 2.5f; }

        // Typing wins over everything, because while it is on every key belongs to the box:
        // Start must not be pressed on the Ready the player meant to say Start in, and the
        // Enter that closes the message must not ready anyone either. false means the lobby's
        // own code gets the same event.
        public bool Update()
        {
            if (!Shown) { StopTyping(); return false; }
            if (Note.Length > 0 && Time.unscaledTime > noteUntil) Note = "";
            Mouse mouse = Mouse.current;
            // A click counts on release, not on press.
            bool click = mouse != null && mouse.leftButton.wasReleasedThisFrame;
            if (Typing)
            {
                // Back leaves the draft in place; only Close empties it.
                if (UiStyle.BackPressed()) { StopTyping(); return true; }
                if (click && UiStyle.MouseIsOver(SendRect)) { Send(); return true; }
                // A click inside the box but off Send keeps typing on. Every key this frame still
                // belongs to the box.
                if (click && !UiStyle.MouseIsOver(BoxRect)) StopTyping();
                return true;
            }
            // Enter opens the box, so newcomers need not look for the mouse.
            if (stoppedOnFrame == Time.frameCount) return true;
            // While not typing, a click on Send opens the box rather than sending.
            if (click && (UiStyle.MouseIsOver(FieldRect) || UiStyle.MouseIsOver(SendRect)))
            { StartTyping(); return true; }
            if (UiStyle.EnterPressed()) { StartTyping(); return true; }
            return false;
        }

        public void Draw(CharacterRoster roster, ulong me)
        {
            if (!Shown) return;
            // Paste is polled here too: see TypingPaste.
            TypingPaste.Poll(this, Typing, OnText, true);
            CoopLobby lobby = CoopLobby.Instance;
            if (lobby == null) return;
            float s = S;
            Rect box = BoxRect;
            UiStyle.Panel(box, 0.92f);

            GUIStyle head = UiStyle.Text(UiStyle.Face.Heading, 22, UiStyle.Muted, TextAnchor.MiddleLeft);
            string title = Texts.T("Lobby chat");
            UiStyle.ShrinkToFit(head, title, box.width - 64 * s);
            GUI.Label(new Rect(box.x + 32 * s, box.y + 22 * s, box.width - 64 * s, 32 * s), title, head);

            Rect log = new Rect(box.x + 32 * s, box.y + 60 * s, box.width - 64 * s, FieldRect.y - box.y - 70 * s);
            GUIStyle line = UiStyle.Text(UiStyle.Face.Typed, 17, UiStyle.Pale, TextAnchor.UpperLeft);
            line.wordWrap = true; line.richText = false;
            if (lobby.Chat.Count == 0)
            {
                GUIStyle empty = UiStyle.Text(18, UiStyle.Faint, TextAnchor.UpperLeft, FontStyle.Italic);
                empty.wordWrap = true;
                GUI.Label(log, Texts.T("Nothing said yet. Say hello to the others here before the run starts."), empty);
            }
            else
            {
                // Newest are read first and the list is drawn upwards from the bottom, so
                // there is never a scrollbar to find.
                GUI.BeginGroup(log);
                float y = log.height;
                // Drawing stops once a line's top has reached the top of the log. The group clips
                // that last line, and older ones are not drawn at all.
                for (int i = lobby.Chat.Count - 1; i >= 0 && y > 0; i--)
                {
                    LobbyChatLine said = lobby.Chat[i];
                    // A line with no character is named by its seat number.
                    string speaker = (said.character >= 0 ? roster.NameOf(said.character)
                        : Texts.F("Player {0}", said.seat)) + ":  " + said.Words;
                    line.normal.textColor = said.sender == me ? UiStyle.Amber : UiStyle.Pale;
                    float h = line.CalcHeight(new GUIContent(speaker), log.width);
                    y -= h + 4 * s;
                    GUI.Label(new Rect(0, y, log.width, h), speaker, line);
                }
                GUI.EndGroup();
            }

            Rect field = FieldRect;
            UiStyle.Field(field, Typing);
            // The caret shows for 0.55 s of every second.
            bool showCaret = Mathf.Repeat(Time.unscaledTime, 1) < 0.55f;
            GUIStyle words = UiStyle.Text(UiStyle.Face.Typed, 18, Draft.Length > 0 || Typing ? UiStyle.Pale : UiStyle.Faint, TextAnchor.MiddleLeft);
            words.wordWrap = false; words.richText = false; words.clipping = TextClipping.Clip;
            string shown = Typing || Draft.Length > 0 ? Draft + (Typing && showCaret ? "|" : "")
                : Texts.T("Press Enter to chat");
            Rect textArea = new Rect(field.x + 12 * s, field.y, field.width - 24 * s, field.height);
            // The caret is in view while it is at the end: when the draft has grown past the
            // field's width the text is shifted left so its END is shown rather than its start.
            if (words.CalcSize(new GUIContent(shown)).x > textArea.width) words.alignment = TextAnchor.MiddleRight;
            GUI.Label(textArea, shown, words);
            // Send looks enabled only when the draft holds something besides whitespace.
            UiStyle.DrawButton(SendRect, Texts.T("Send"), UiStyle.MouseIsOver(SendRect), Draft.Trim().Length > 0);

            if (Note.Length > 0)
                GUI.Label(new Rect(field.x, field.y - 30 * s, field.width, 26 * s), Note,
                    UiStyle.Text(18, UiStyle.Rust, TextAnchor.MiddleLeft, FontStyle.Italic));
        }
    }
}
