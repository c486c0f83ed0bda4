using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Core;
using Husk.Net;

namespace Husk.UI
{
    /// <summary>
    /// The house's own screens, one for each state of the game: the item card while
    /// reading, the pause screen with its Settings page and report form, the dying and
    /// dead screens, the won screen, and the trade panel while a trade is open.
    /// Update handles the buttons and OnGUI draws them; both go by the same state in the
    /// same order. Esc and E on the item card, and Esc on the pause screen, are the game
    /// manager's own (its InputReader), so they are not read here.
    /// </summary>
    public class GameScreens : MonoBehaviour
    {
        /// <summary>Who flew out and who was left behind, one line each, set by the UI
        /// tour to show a co-op ending without a network. Null otherwise.</summary>
        public static string TourCoopPlayers;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => TourCoopPlayers = null;

        /// <summary>
        /// Fractions of the screen height, shared by Update and OnGUI so clicks land on the
        /// buttons as drawn.
        /// </summary>
        public const float PauseButtonsTop = 0.36f;
        public const float DeadButtonsTop = 0.6f;
        public const float WonButtonsTop = 0.86f;

        /// <summary>The pause screen's buttons, in the order they are drawn and clicked.</summary>
        public static readonly string[] PauseButtons = { "Resume", "Settings", "Report a Problem", "Main Menu" };

        private readonly SettingsScreen settings = new SettingsScreen();
        private readonly ReportForm report = new ReportForm();

        /// <summary>Graphics, sound and controls, the same page the main menu opens.</summary>
        public SettingsScreen Settings => settings;

        /// <summary>The report form, the same one the main menu uses.</summary>
        public ReportForm Report => report;

        /// <summary>Opens the report form over the pause screen.</summary>
        public void OpenReport()
        {
            report.Open("feedback", Texts.T("Report a Problem"),
                Texts.T("Tell us what went wrong, or anything that felt off. It goes straight to the people making the game."),
                SceneManager.GetActiveScene().name);
        }

        /// <summary>True in a co-op run, or while the tour shows a co-op ending.</summary>
        static bool CoopEnding => GameManager.Online || TourCoopPlayers != null;

        /// <summary>Offline, the dead and won screens offer another run; online the run is
        /// the host's, and leaving is all there is.</summary>
        static string[] EndButtons(bool again)
            => CoopEnding ? new[] { Texts.T("Main Menu") } : new[] { Texts.T(again ? "Play Again" : "Retry"), Texts.T("Main Menu") };

        private void OnDisable()
        {
            // Nothing stays open behind the next scene, or on a server that switched these off.
            if (report.IsOpen) report.Close(true);
            if (settings.IsOpen) settings.Close();
        }

        private void Update()
        {
            GameManager game = GameManager.Instance;
            if (game == null) return;
            GameState state = game.State;

            // The pages of the pause screen close when the pause ends some other way.
            if (state != GameState.Paused)
            {
                if (settings.IsOpen) settings.Close();
                if (report.IsOpen) report.Close(true);
            }

            switch (state)
            {
                case GameState.Playing:
                    // The trade panel takes the clicks while it is open; the game goes on.
                    if (TradeScreen.IsOpen) TradeScreen.Update();
                    break;
                case GameState.Paused:
                    UpdatePause(game);
                    break;
                case GameState.Dead:
                    UpdateEnd(game, Screen.height * DeadButtonsTop, false);
                    break;
                case GameState.Won:
                    UpdateEnd(game, Screen.height * WonButtonsTop, true);
                    break;
            }
        }

        private void UpdatePause(GameManager game)
        {
            // An open page has the screen to itself; each closes itself with its own Back or Esc.
            if (settings.IsOpen) { settings.Update(); return; }
            if (report.IsOpen) { report.Update(); return; }

            switch (UiStyle.ClickedButton(Screen.height * PauseButtonsTop, PauseButtons.Length))
            {
                case 0: game.Resume(); break;
                case 1: settings.Open(); break;
                case 2: OpenReport(); break;
                case 3: game.GoToMainMenu(); break;
            }
        }

        private void UpdateEnd(GameManager game, float top, bool won)
        {
            string[] buttons = EndButtons(won);
            int clicked = UiStyle.ClickedButton(top, buttons.Length);
            // Enter takes the first button, as on the main menu.
            if (clicked < 0 && UiStyle.EnterPressed()) clicked = 0;
            if (clicked < 0) return;
            if (buttons.Length == 2 && clicked == 0) game.Retry();
            else game.GoToMainMenu();
        }

        private void OnGUI()
        {
            GameManager game = GameManager.Instance;
            if (game == null) return;
            float s = UiStyle.Scale;

            // The escape fade, over the game while it goes on, under any screen.
            if (game.IsEscaping && game.State != GameState.Won) UiStyle.Dim(game.EscapeFade);

            switch (game.State)
            {
                case GameState.Playing:
                    if (TradeScreen.IsOpen) TradeScreen.Draw();
                    break;
                case GameState.Reading:
                    DrawItemCard(game, s);
                    break;
                case GameState.Paused:
                    if (settings.IsOpen) settings.Draw();
                    else if (report.IsOpen) report.Draw();
                    else DrawPause(s);
                    break;
                case GameState.Dying:
                    DrawDying(game, s);
                    break;
                case GameState.Dead:
                    DrawDead(game, s);
                    break;
                case GameState.Won:
                    DrawWon(game, s);
                    break;
            }
        }

        // ---- The item card ----

        private static void DrawItemCard(GameManager game, float s)
        {
            UiStyle.Backdrop(0.6f, 0.85f);
            float width = Mathf.Min(Screen.width * 0.8f, 780f * s);
            Rect sheet = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.08f, width, Screen.height * 0.76f);
            UiStyle.NoteSheet(sheet);
            UiStyle.PaperSheet(sheet);

            float pad = 56f * s;
            float y = sheet.y + pad * 0.8f;
            string name = game.Catalog != null ? game.Catalog.Name(game.CurrentItem) : "";
            if (!string.IsNullOrEmpty(name))
            {
                GUIStyle title = UiStyle.Text(UiStyle.Face.Heading, 40, UiStyle.Ink, TextAnchor.MiddleCenter);
                title.wordWrap = false;
                UiStyle.ShrinkToFit(title, name, sheet.width - pad * 2f);
                GUI.Label(new Rect(sheet.x + pad, y, sheet.width - pad * 2f, 56f * s), name, title);
                y += 66f * s;
                UiStyle.Fill(new Rect(sheet.center.x - 120f * s, y, 240f * s, Mathf.Max(1f, 1.5f * s)),
                    new Color(UiStyle.Ink.r, UiStyle.Ink.g, UiStyle.Ink.b, 0.5f));
                y += 22f * s;
            }

            // The found text shrinks until it fits the sheet.
            string text = game.CurrentPageText ?? "";
            Rect body = new Rect(sheet.x + pad, y, sheet.width - pad * 2f, sheet.yMax - pad * 0.8f - y);
            GUIStyle words = UiStyle.Text(25, UiStyle.Ink, TextAnchor.UpperLeft);
            words.wordWrap = true;
            UiStyle.ShrinkToFitHeight(words, text, body.width, body.height);
            GUI.Label(body, text, words);

            UiStyle.ShadowedLabel(new Rect(0f, sheet.yMax + 18f * s, Screen.width, 36f * s),
                Texts.F("{0} or {1}: put it away", KeyBindings.Key(GameKey.Interact), Texts.T("Esc")),
                UiStyle.Text(22, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic));
        }

        // ---- The pause screen ----

        private static void DrawPause(float s)
        {
            UiStyle.Backdrop(0.7f, 0.85f);
            UiStyle.Heading(Texts.T("Paused"), Screen.height * 0.16f, 58, 560f);
            string[] labels = new string[PauseButtons.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = Texts.T(PauseButtons[i]);
            UiStyle.DrawButtons(Screen.height * PauseButtonsTop, labels);
            if (GameManager.Online)
                UiStyle.ShadowedLabel(new Rect(0f, Screen.height * 0.8f, Screen.width, 36f * s),
                    Texts.T("The game goes on while you are here."),
                    UiStyle.Text(21, UiStyle.Muted, TextAnchor.MiddleCenter, FontStyle.Italic));
        }

        // ---- Dying and dead ----

        /// <summary>The cause as the end screen says it: "It was the corn."</summary>
        static string CauseLine(DeathCause cause) => Texts.F("It was {0}.", Texts.T(RunSummary.CauseWords(cause)));

        private static void DrawDying(GameManager game, float s)
        {
            float wrap = game.DeathWrap;
            // The stalks close in from both sides as the screen darkens; once they meet,
            // black silence until the dead screen.
            UiStyle.Dim(wrap * 0.9f);
            Color tint = new Color(0.55f, 0.5f, 0.35f, 1f);
            float stalkWidth = 260f * s;
            float reach = Screen.width * 0.5f * wrap;
            for (int i = 0; i < 4; i++)
            {
                float lag = 1f - i * 0.18f;
                float x = reach * lag;
                float h = Screen.height * (1.1f - i * 0.07f);
                UiStyle.Stalk(new Rect(x - stalkWidth, Screen.height - h, stalkWidth, h), false, tint);
                UiStyle.Stalk(new Rect(Screen.width - x, Screen.height - h, stalkWidth, h), false, tint, true);
            }
            if (wrap >= 1f)
            {
                UiStyle.Dim(1f);
                UiStyle.ShadowedLabel(new Rect(0f, Screen.height * 0.46f, Screen.width, 44f * s), CauseLine(game.Cause),
                    UiStyle.Text(26, UiStyle.Muted, TextAnchor.MiddleCenter, FontStyle.Italic));
            }
        }

        private static void DrawDead(GameManager game, float s)
        {
            if (CoopEnding)
            {
                // A co-op run that ended with everyone down.
                UiStyle.Backdrop(0.88f, 0.9f);
                UiStyle.Heading(Texts.T("Everyone is down."), Screen.height * 0.08f, 58, 560f);
                float top = DrawCoopLines(Screen.height * 0.2f, s);
                DrawSummary(top, s);
                UiStyle.DrawButtons(Screen.height * WonButtonsTop, EndButtons(false));
                return;
            }
            UiStyle.Dim(1f);
            UiStyle.Vignette(0.9f, new Color(0.4f, 0.05f, 0.02f));
            UiStyle.Heading(Texts.T("You did not get out."), Screen.height * 0.28f, 64, 560f);
            UiStyle.ShadowedLabel(new Rect(0f, Screen.height * 0.42f, Screen.width, 44f * s), CauseLine(game.Cause),
                UiStyle.Text(28, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic));
            UiStyle.DrawButtons(Screen.height * DeadButtonsTop, EndButtons(false));
        }

        // ---- Won ----

        private static void DrawWon(GameManager game, float s)
        {
            bool coop = CoopEnding;
            bool gotOut = !coop || game.CoopGotOut;
            UiStyle.Dim(coop ? Mathf.Max(0.88f, game.EscapeFade) : 1f);
            UiStyle.Vignette(0.85f, Color.black);
            UiStyle.Heading(gotOut ? Texts.T("You got out.") : Texts.T("You were left behind."), Screen.height * 0.06f, 62, 560f);

            float y = Screen.height * 0.06f + 100f * s;
            if (gotOut && game.Catalog != null)
            {
                // The ending: a line for each thing found, and what it was good for.
                string ending = game.Catalog.EndingText();
                float height = coop ? Screen.height * 0.24f : Screen.height * 0.5f;
                Rect area = new Rect(Screen.width * 0.2f, y, Screen.width * 0.6f, height);
                GUIStyle style = UiStyle.Text(24, UiStyle.Pale, TextAnchor.UpperCenter, FontStyle.Italic);
                style.wordWrap = true;
                UiStyle.ShrinkToFitHeight(style, ending, area.width, area.height);
                GUI.Label(area, ending, style);
                y += style.CalcHeight(new GUIContent(ending), area.width) + 24f * s;
            }

            if (coop)
            {
                y = DrawCoopLines(y, s);
                DrawSummary(y, s);
            }
            UiStyle.DrawButtons(Screen.height * WonButtonsTop, EndButtons(true));
        }

        // ---- A co-op run's end ----

        /// <summary>Who flew out and who was left behind: the tour's lines, or the run's own
        /// from its summary. Returns where the next thing goes.</summary>
        private static float DrawCoopLines(float top, float s)
        {
            string lines = TourCoopPlayers ?? PlayersText(RunSummaryTable.Shown);
            if (string.IsNullOrEmpty(lines)) return top;
            Rect area = new Rect(Screen.width * 0.2f, top, Screen.width * 0.6f, Screen.height * 0.2f);
            GUIStyle style = UiStyle.Text(UiStyle.Face.Heading, 24, UiStyle.Pale, TextAnchor.UpperCenter);
            style.wordWrap = true;
            UiStyle.ShrinkToFitHeight(style, lines, area.width, area.height);
            GUI.Label(area, lines, style);
            return top + Mathf.Min(area.height, style.CalcHeight(new GUIContent(lines), area.width)) + 28f * s;
        }

        /// <summary>The summary's table, when the run left one (the tour's, else the last run's).</summary>
        private static void DrawSummary(float top, float s)
        {
            RunSummary summary = RunSummaryTable.Shown;
            if (summary == null || summary.Lines.Count == 0) return;
            RunSummaryTable.Draw(summary, top, Mathf.Min(Screen.width * 0.86f, 1500f * s), s);
        }

        /// <summary>One line for each player of the run: "Tess flew out.", "Jules was left behind."</summary>
        private static string PlayersText(RunSummary summary)
        {
            if (summary == null || summary.Lines.Count == 0) return "";
            CharacterRoster roster = CharacterRoster.Load();
            ulong self = CoopNetwork.Instance != null ? CoopNetwork.Instance.LocalId : ulong.MaxValue;
            StringBuilder text = new StringBuilder();
            foreach (RunSummary.Line l in summary.Lines)
            {
                string name = roster != null ? roster.NameOf(l.character) : "";
                if (string.IsNullOrEmpty(name)) name = Texts.T("Player");
                if (l.id == self) name += Texts.T(" (you)");
                if (text.Length > 0) text.Append('\n');
                switch (l.end)
                {
                    case RunSummary.End.Escaped: text.Append(Texts.F("{0} flew out.", name)); break;
                    case RunSummary.End.LeftBehind: text.Append(Texts.F("{0} was left behind.", name)); break;
                    default: text.Append(Texts.F("{0}: {1}.", name, Texts.T(RunSummary.EndWords(l.end)))); break;
                }
            }
            return text.ToString();
        }
    }
}
