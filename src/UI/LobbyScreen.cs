using System.Collections.Generic;
using Husk.Core;
using Husk.Net;
using Husk.Net.Steam;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;


namespace Husk.UI
{
    /// <summary>
    /// The lobby page, made of the character squares, the join code or Steam invite, the trait
    /// line, the player list, the chat box and the Ready, Start and Leave row. Input is handled in
    /// Update and drawing in OnGUI.
    /// </summary>
    public class LobbyScreen : MonoBehaviour
    {
        // The Ready, Start and Leave row, as a share of the screen's height from the top.
        public const float ButtonsTop = 0.7f;
        // After this screen comes up, its buttons ignore presses for this long, so the key or
        // click that brought the player here is not read back as a fresh press on them.
        public const float ArriveGraceSeconds = 1.5f;
        // When this screen came up; -1 while it has not been seen yet.
        private float shownAt = -1f;
        /// <summary>
        /// False until shownAt has been stamped, then true from 1.5 s after. Shown at 10.0, it
        /// settles at 11.5.
        /// </summary>
        public bool Settled => shownAt >= 0 && Time.unscaledTime - shownAt >= ArriveGraceSeconds;

        // The chat box of this lobby.
        public LobbyChat Chat { get; } = new LobbyChat();

        void Start()
        {
            // The cursor is freed here so the squares and buttons can be pointed at.
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            shownAt = Time.unscaledTime;
        }

        // Typing is closed whenever this screen goes away, however it was left.
        void OnDisable() { Chat.Close(); }

        /// <summary>
        /// The order matters: press 0 is Ready, 1 is Start and 2 is Leave, both in Update and in
        /// the labels OnGUI builds.
        /// </summary>
        public static readonly string[] Buttons = { "Ready", "Start", "Leave" };

        private static CoopLobby Lobby => CoopLobby.Instance;
        // The join code's plate, or the Steam invite button, in the upper right.
        public static Rect CodePlateRect => new Rect(Screen.width - 560 * UiStyle.Scale,
            22 * UiStyle.Scale, 520 * UiStyle.Scale, 54 * UiStyle.Scale);
        private static bool SteamGameHere =>
            CoopNetwork.Instance != null && CoopNetwork.Instance.IsSteamGame;
        private static bool InviteOffered => SteamGameHere && SteamSession.CanInvite;
        /// <summary>
        /// ulong.MaxValue stands for no local id while there is no network.
        /// </summary>
        private static ulong Me => CoopNetwork.Instance != null ? CoopNetwork.Instance.LocalId : ulong.MaxValue;

        void Update()
        {
            // Nothing to do until connected to a lobby.
            if (CoopNetwork.Instance == null || !CoopNetwork.Instance.IsConnectedClient || Lobby == null)
            { Chat.Close(); return; }
            // Typing eats every key first, nothing else: the click that opened the box has been
            // consumed by it on an earlier frame, so Ready/Start/Leave can only be reached after
            // the box has let go again.
            bool typing = Chat.Update();
            // Stamped here too, in case Start has not run yet. The typing value is also true on
            // the frame the box opened or closed, so that frame's Escape or button press is not
            // acted on again below.
            if (shownAt < 0) shownAt = Time.unscaledTime;
            bool settled = Settled;
            // A click that started on this screen once it had settled.
            if (settled && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                pressedHere = true;
            // Until settled, the buttons are read but ignored.
            if (!settled) { UiStyle.ClickedButton(Screen.height * ButtonsTop, Buttons.Length, false); return; }
            // Escape works here too, because this screen is where a person who has gone down a
            // blind alley would otherwise have no route back to the title.
            if (!typing && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            { CoopNetwork.Instance.Leave(null); return; }

            CharacterRoster roster = CharacterRoster.Load();
            List<int> released = roster.Released();
            for (int i = 0; i < released.Count; i++)
                if (UiStyle.Clicked(CardRect(i, released.Count)))
                    Lobby.PickRpc(released[i]);

            // Not found is the same as not choosing.
            Lobby.TryGetSeat(Me, out LobbySeat mine);

            // Left and Right move along the characters rather than pressing anything, so a
            // held key arriving as repeats has to go through the same walls as a held stick.
            int move = typing ? 0 : UiStyle.PadLeftRight();
            if (move != 0 && released.Count > 0)
            {
                // Somebody who has not chosen yet counts from the first one, and pressing
                // left lands on it.
                int from = Mathf.Max(0, released.IndexOf(mine.character));
                // Adding Count keeps the sum non-negative before %, since C# gives % the sign of
                // its left side. With 5 characters, index 0 and left gives 4, and index 4 and
                // right gives 0. Someone who has not picked lands on the second square when
                // pressing right.
                if (mine.character < 0 && move < 0) from = 0;
                else from = (from + move + released.Count) % released.Count;
                Lobby.PickRpc(released[from]);
            }

            if (InviteOffered && UiStyle.Clicked(CodePlateRect)) SteamSession.Invite();

            int press = UiStyle.ClickedButton(Screen.height * ButtonsTop, Buttons.Length, !typing);
            // pressedHere only ever turns on, so after the first click begun here every later
            // click counts. A pad skips this test.
            if (press >= 0 && !pressedHere && !UiStyle.UsingPad) press = -1;    // the click must have started here
            // Ready toggles against the synced seat and needs a character. Non-leaders have an
            // empty, undrawn Start label, and the mine.leader check keeps that slot from doing
            // anything.
            if (press == 0 && mine.character >= 0) Lobby.ReadyRpc(!mine.ready);
            else if (press == 1 && mine.leader) Lobby.StartRpc();
            else if (press == 2) CoopNetwork.Instance.Leave(null);
        }

        // A picking square.
        public static Rect CardRect(int i, int n)
        {
            float s = UiStyle.Scale;
            // Squares shrink as the count grows. Up to 5 they are 210 wide with a gap of 22; 6
            // gives 180 and 16, 7 gives 160 and 16, and 8 or more gives 146 and 14, all times the
            // scale.
            float side = (n > 7 ? 146 : n > 6 ? 160 : n > 5 ? 180 : 210) * s;
            float gap = (n > 7 ? 14 : n > 5 ? 16 : 22) * s;
            // Up to 8, and no row is allowed to reach too close to either edge of the screen.
            int columns = Mathf.Max(1, Mathf.Min(n, Mathf.FloorToInt((Screen.width * 0.92f + gap) / (side + gap)), 8));
            // inRow is smaller only on a short last row, which is then centred on its own.
            int row = i / columns, column = i % columns, inRow = Mathf.Min(columns, n - row * columns);
            float width = inRow * side + (inRow - 1) * gap;
            // Squares are side wide but always 150*scale tall.
            return new Rect((Screen.width - width) / 2 + column * (side + gap),
                Screen.height * 0.24f + row * (150 * s + gap), side, 150 * s);
        }

        void OnGUI()
        {
            // A dedicated server has nobody at the screen to show this to.
            if (CoopNetwork.Instance != null && CoopNetwork.Instance.IsServer && !CoopNetwork.Instance.Manager.IsHost) return;
            float s = UiStyle.Scale;
            UiStyle.Backdrop(0.72f, 0.85f);
            UiStyle.Heading(Texts.T("Lobby"), Screen.height * 0.03f, 62, 560f);

            if (CoopNetwork.Instance == null || Lobby == null)
            { GUI.Label(new Rect(0, Screen.height * 0.4f, Screen.width, 60 * s), Texts.T("Waiting for the server..."), UiStyle.Text(26, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic)); return; }

            GUI.Label(new Rect(0, Screen.height * 0.03f + 124 * s, Screen.width, 40 * s), Texts.F("Pick who you are. Up to {0} players.", UiStyle.NumberWord(CoopLobby.Instance != null ? CoopLobby.Instance.Capacity.Value : 4)), UiStyle.Text(22, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic));
            // The relay code to share with the others.
            string code = CoopLobby.Instance != null ? CoopLobby.Instance.JoinCode.Value.ToString() : "";
            // A Steam game shows the invite button, or a note while it cannot invite, instead
            // of the code.
            Rect plate = CodePlateRect;
            if (SteamGameHere)
            {
                if (InviteOffered)
                    UiStyle.DrawButton(plate, Texts.T("Invite Steam friends"),
                        UiStyle.MouseIsOver(plate), true);
                else
                {
                    UiStyle.Plate(plate, 0, true);
                    GUIStyle note = UiStyle.Text(UiStyle.Face.Italic, 22, UiStyle.Muted, TextAnchor.MiddleCenter);
                    note.wordWrap = false;
                    // Without a notice from Texts.Show, the host reads that the lobby is opening
                    // and a joiner reads that the game runs through Steam.
                    GUI.Label(plate, Texts.Show(SteamSession.Notice) ?? (CoopNetwork.Instance.IsServer
                            ? Texts.T("Opening the Steam lobby...") : Texts.T("A game through Steam")), note);
                }
            }
            else UiStyle.Plate(plate, 0, true);
            GUIStyle codeStyle = UiStyle.Text(UiStyle.Face.Typed, 26, UiStyle.Amber, TextAnchor.MiddleCenter);
            codeStyle.wordWrap = false;
            // The code shows only outside Steam; the plate itself was drawn above either way.
            if (!SteamGameHere)
                GUI.Label(plate, code.Length > 0 ? Texts.F("Join code:  {0}", code) : Texts.T("No join code"), codeStyle);

            CharacterRoster roster = CharacterRoster.Load();
            List<int> characters = roster.Released();
            for (int i = 0; i < characters.Count; i++)
                DrawCard(CardRect(i, characters.Count), roster, characters[i], s);
            DrawTrait(roster, characters, s);
            DrawWhoIsHere(roster, s);
            // Drawn before the buttons, so it cannot cover them.
            Chat.Draw(roster, Me);

            Lobby.TryGetSeat(Me, out LobbySeat mine);
            // Start keeps its slot as an empty label for non-leaders, so indices still match
            // Buttons and the presses in Update. Empty labels are not drawn.
            List<string> buttons = new List<string>
            {
                mine.ready ? Texts.T("Not ready") : Texts.T("Ready"),
                mine.leader ? Texts.T("Start") : "",
                Texts.T("Leave")
            };
            int focused = UiStyle.FocusedButton(Screen.height * ButtonsTop, buttons.Count);
            // Ready is dimmed without a character, and Start is dimmed while the lobby gives a
            // reason it cannot start.
            for (int i = 0; i < buttons.Count; i++)
                if (buttons[i].Length > 0)
                    DrawButton(UiStyle.ButtonRect(Screen.height * ButtonsTop, i), buttons[i],
                        (i == 0 && mine.character < 0) || (i == 1 && Lobby.WhyNotStart.Value.Length > 0), i == focused);

            string blocked = Texts.Show(Lobby.WhyNotStart.Value.ToString());
            // Someone without a character gets the pick prompt. A leader sees only the reason, so
            // nothing shows when there is none; others see the reason or the waiting line.
            string hint = mine.character < 0 ? Texts.T("Click a character to pick it.")
                : mine.leader ? blocked : blocked.Length > 0 ? blocked : Texts.T("Waiting for the leader to start.");
            // The footnote sits just above the button row.
            if (!string.IsNullOrEmpty(hint))
                UiStyle.ShadowedLabel(new Rect(0, Screen.height * ButtonsTop - 46 * s, Screen.width, 36 * s), hint,
                    UiStyle.Text(22, UiStyle.Amber, TextAnchor.MiddleCenter, FontStyle.Italic));
        }

        private static void DrawCard(Rect card, CharacterRoster roster, int character, float s)
        {
            PlayableCharacter p = roster.Get(character);
            bool free = !Lobby.IsTaken(character, out LobbySeat who);
            bool mine = !free && who.clientId == Me;
            bool reachable = UiStyle.MouseIsOver(card) && free;
            // Someone else's: never selectable, and told apart from a free square.
            UiStyle.Plate(card, mine ? 1 : UiStyle.Glow(card, reachable), true, !free && !mine ? 0.6f : 1f);

            Color tint = p.colour;
            if (!free && !mine) tint *= 0.35f;
            UiStyle.Fill(new Rect(card.x + 16 * s, card.y + 16 * s, card.width - 32 * s, 9 * s), tint);

            Color name = !free && !mine ? UiStyle.Faint
                : mine || reachable ? UiStyle.Bright : UiStyle.Pale;
            GUIStyle word = UiStyle.Text(UiStyle.Face.Heading, 32, name, TextAnchor.MiddleCenter);
            word.wordWrap = false;
            GUI.Label(new Rect(card.x, card.y + 30 * s, card.width, 60 * s), p.displayName, word);
            string mark = mine ? (who.ready ? Texts.T("You (ready)") : Texts.T("You"))
                : free ? Texts.T("Free") : Texts.T("Taken");
            GUI.Label(new Rect(card.x, card.y + 92 * s, card.width, 40 * s), mark,
                UiStyle.Text(20, mine ? UiStyle.Amber : UiStyle.Muted, TextAnchor.MiddleCenter, FontStyle.Italic));
        }

        // Height of the trait line below the grid.
        const float TraitHeight = 84f;

        // The trait of the character square under the pointer, or else of this machine's own
        // seat, so what a character is for is never more than a glance away.
        private static void DrawTrait(CharacterRoster roster, List<int> characters, float s)
        {
            int shown = -1;
            // There is no break, so if squares overlapped, the last one under the pointer would
            // win.
            for (int i = 0; i < characters.Count; i++)
                if (UiStyle.MouseIsOver(CardRect(i, characters.Count))) shown = characters[i];
            // With no square hovered and no seat held, -1 is passed to Get; only a non-null result
            // is described.
            if (shown < 0 && Lobby.TryGetSeat(Me, out LobbySeat own)) shown = own.character;
            var body = roster.Get(shown);
            string trait = body != null ? CharacterTraits.Describe(body.id) : null;
            if (string.IsNullOrEmpty(trait)) return;
            // The last square is on the bottom row, so its yMax is the grid's bottom. The line
            // starts 14*scale below it.
            float top = CardRect(characters.Count - 1, characters.Count).yMax + 14 * s;
            GUIStyle word = UiStyle.Text(20, UiStyle.Amber, TextAnchor.UpperCenter, FontStyle.Italic);
            word.wordWrap = true;
            GUI.Label(new Rect(Screen.width * 0.14f, top, Screen.width * 0.72f, TraitHeight * s), trait, word);
        }

        private static void DrawWhoIsHere(CharacterRoster roster, float s)
        {
            int picking = roster.Released().Count;
            // Below the traits line and the bottom row of squares, so neither is overwritten.
            float top = CardRect(picking - 1, picking).yMax + 112 * s;
            int n = 0;
            foreach (LobbySeat seat in Lobby.Seats)
            {
                // Players are numbered from 1 in the order of Seats.
                string who = Texts.F("Player {0}", n + 1) + (seat.clientId == Me ? " " + Texts.T("(you)") : "") + (seat.leader ? " " + Texts.T("(leader)") : "")
                    + ":  " + (seat.character >= 0 ? roster.NameOf(seat.character) : Texts.T("choosing...")) + (seat.ready ? Texts.T(",  ready") : "");
                GUI.Label(new Rect(0, top + n * 30 * s, Screen.width, 30 * s), who,
                    UiStyle.Text(UiStyle.Face.Typed, 19, UiStyle.Pale, TextAnchor.MiddleCenter));
                n++;
            }
        }

        // Lit under the pointer or the pad's focus, unless dimmed.
        private static void DrawButton(Rect rect, string label, bool dim, bool padChosen)
        {
            // While a pad is in use the pointer lights nothing, so the pad's focus alone decides.
            bool reachable = !UiStyle.UsingPad && UiStyle.MouseIsOver(rect);
            // A dimmed button is never lit.
            UiStyle.DrawButton(rect, label, (reachable || padChosen) && !dim, !dim);
        }

        private bool pressedHere;
    }
}
