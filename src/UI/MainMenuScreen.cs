/*
 * Runs the game's title screen: an intro sequence first, then a menu that switches between its own
 * pages and a set of sub-screens it owns. Update reads each frame's input for whichever page
 * Showing names, and OnGUI draws that same page, so the two switch statements must stay in step.
 * Sub-screens report back through a true return from their Update, which sends the menu back to
 * Page.Menu. Every frame the updater's state is also watched to show an update offer and to start
 * a scheduled install. A static flag shared across menu loads keeps the automatic update check to
 * one per launch.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Husk.Core;
using Husk.Net;
using Husk.Net.Steam;

namespace Husk.UI
{
    /// <summary>
    /// Title screen and instructions, built in code. Play starts the game.
    /// </summary>
    public class MainMenuScreen : MonoBehaviour
    {
        /// <summary>
        /// Controls calls this again on every read, so the table shows whatever KeyBindings.Key
        /// returns at that moment, including keys rebound in Settings.
        /// </summary>
        internal static string KeyName(GameKey k) => KeyBindings.Key(k);

        /// <summary>
        /// These strings are the buttons' labels and also what UpdateMenu compares a click against,
        /// so a renamed label also needs its comparison changed; the order is the index that
        /// UiStyle.ClickedButton returns.
        /// </summary>
        public static readonly string[] MenuButtons = { "Play", "Play Together", "How to Play", "Settings", "Patch Notes", "Things to Test", "Check for Updates", "Report a Problem", "Quit" };

        /// <summary>
        /// Each row pairs the keys with what they do. The property builds a new array on every
        /// read, so each OnGUI pass picks up current bindings and translations. DrawHowToPlay puts
        /// the first half of the rows in the left column and the rest in the right.
        /// </summary>
        public static string[,] Controls => new string[,] {
            { KeyName(GameKey.Forward) + "  " + KeyName(GameKey.Left) + "  " + KeyName(GameKey.Back) + "  " + KeyName(GameKey.Right), Texts.T("Walk") },
            { Texts.T("Mouse"), Texts.T("Look around") },
            { Texts.F("{0} (hold)", KeyName(GameKey.Sprint)), Texts.T("Run. You tire quickly, and running can blow the flame out") },
            { Texts.F("{0} (hold)", KeyName(GameKey.Crouch)), Texts.T("Crouch: slower and quieter") },
            { KeyName(GameKey.Jump), Texts.T("Jump, or climb over a low fence in front of you. It tires you. Walk into a ladder to climb it") },
            { KeyName(GameKey.Lighter), Texts.T("Flick the lighter on or off") },
            { Texts.F("{0} (hold)", KeyName(GameKey.Burn)), Texts.T("Burn the corn back. With a spray can and an empty left hand: a flamethrower") },
            { KeyName(GameKey.Interact), Texts.T("Open doors, pick things up into your bag, put a note away") },
            { Texts.F("{0} (hold)", KeyName(GameKey.Bag)), Texts.T("Open your bag. Click a thing to hold it in your left hand, use it or drop it; drag it to move it") },
            { KeyName(GameKey.Map), Texts.T("Open or close the map. You keep walking while you read it") },
            { KeyName(GameKey.Use), Texts.T("Use what is in your left hand: smoke, drink, eat, a med kit, switch the flashlight") },
            { KeyName(GameKey.PutAway), Texts.T("Put what is in your left hand back in your bag") },
            { KeyName(GameKey.Drop), Texts.T("Drop what is in your left hand where you are looking") },
            { KeyName(GameKey.RadioPrevious) + "  " + KeyName(GameKey.RadioRewind) + "  " + KeyName(GameKey.RadioPlay) + "  " + KeyName(GameKey.RadioPause) + "  " + KeyName(GameKey.RadioStop) + "  " + KeyName(GameKey.RadioFastForward) + "  " + KeyName(GameKey.RadioNext), Texts.T("Radio in your hand: back, rewind, play, pause, stop, forward, next") },
            { KeyName(GameKey.RadioTuneDown) + "  " + KeyName(GameKey.RadioTuneUp), Texts.T("Radio in your hand: tune the dial down or up a station") },
            { Texts.F("{0} (hold)", KeyName(GameKey.PushToTalk)), Texts.T("Playing together: talk. Nearby players hear you (open mic in Settings > Sound)") },
            { Texts.F("{0} (hold)", KeyName(GameKey.Interact)), Texts.T("Playing together: help a downed friend up") },
            { KeyName(GameKey.WatchFriend) + "  " + KeyName(GameKey.OwnEyes), Texts.T("Playing together, downed: watch a friend who is still up (press again for the next), or back to your own eyes") },
            { KeyName(GameKey.Yuki), Texts.T("Playing as V: ask Yuki to find something (press again to choose what)") },
            { KeyName(GameKey.Lamp), Texts.T("Playing as Raggy: put the lighter away and light the miner's lamp (it burns carbide), or back to the lighter") },
            { KeyName(GameKey.Trade), Texts.T("Playing together: ask the friend in front of you to trade") },
            { Texts.T("Esc"), Texts.T("Pause, or put an item card away") },
        };

        /// <summary>The things this screen can show.</summary>
        public enum Page { Menu, HowToPlay, PatchNotes, Update, Report, Settings, PlayTogether, Tests, Credits }

        /// <summary>
        /// The sub-screens are created with the component and kept for its whole life; the Open
        /// methods below reopen them rather than making new ones.
        /// </summary>
        private readonly ReportForm report = new ReportForm();
        private readonly SettingsScreen settings = new SettingsScreen();
        private readonly TestsScreen tests = new TestsScreen();
        private readonly PlayTogetherScreen playTogether = new PlayTogetherScreen();
        private readonly CreditsScreen credits = new CreditsScreen();
        private readonly StartScreens start = new StartScreens();

        /// <summary>The report form.</summary>
        public ReportForm Report => report;

        /// <summary>Graphics, sound, and controls.</summary>
        public SettingsScreen Settings => settings;

        /// <summary>Things to test.</summary>
        public TestsScreen Tests => tests;

        /// <summary>The Play Together pages: the main page, Local, New game, and Join a game.</summary>
        public PlayTogetherScreen PlayTogether => playTogether;

        /// <summary>Who made the game.</summary>
        public CreditsScreen Credits => credits;

        /// <summary>The intro slides and the title that lead in to the main menu.</summary>
        public StartScreens FirstScreens => start;

        /// <summary>What is showing.</summary>
        public Page Showing { get; private set; }
        /// <summary>True on the How to Play page.</summary>
        public bool ShowingHowToPlay => Showing == Page.HowToPlay;

        /// <summary>The version on the Patch Notes page.</summary>
        public int SelectedVersion { get; private set; }

        /// <summary>
        /// Set in Awake; Start, Update and the Update page all read it without a null check.
        /// </summary>
        public GameUpdater Updater => updater;

        /// <summary>
        /// Uses a GameUpdater already on this GameObject, or adds one, so updater is never null
        /// once Awake has run.
        /// </summary>
        private void Awake()
        {
            updater = GetComponent<GameUpdater>();
            if (updater == null) updater = gameObject.AddComponent<GameUpdater>();
        }

        /// <summary>
        /// Runs when the menu is destroyed, for example when Play loads another scene.
        /// </summary>
        private void OnDestroy()
        {
            playTogether.Close();
            tests.Close();
        }

        /// <summary>
        /// Static so it survives the menu scene being loaded again. It is set when a check leaves
        /// the Checking state, or when FirstPage shows a failed check; ResetStatics clears it.
        /// </summary>
        private static bool checkedThisLaunch;

        private void Start()
        {
            // A game left paused may have set the time scale to zero; Flicker reads Time.time,
            // which would not advance at zero.
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // The starting intensity is saved before Flicker changes it, because Flicker scales
            // around this base and would otherwise drift.
            if (flame != null) baseIntensity = flame.intensity;
            // When the intro is showing, FirstPage is put off until Update sees it finish;
            // otherwise the real first page is chosen here straight away.
            start.Begin();
            RejoinTicket.OfferOnceAfterRestart();
            if (!start.Showing) FirstPage();

            // Once per launch, outside the editor, a dedicated server and test clients, look for an update.
            if (!checkedThisLaunch && !UnityEngine.Application.isEditor
                && !CoopLaunch.IsDedicatedServer && CoopLaunch.TestClientAddress == null)
                updater.Check();
        }

        // What Start would have put on screen once the title finishes.
        private void FirstPage()
        {
            // A game that came to an end rejoins through Play Together.
            if (CoopNetwork.RejoinAfterDrop)
            {
                // The checks run in a fixed order and the first match wins: rejoin after a drop, a
                // failed update check, a crash report, an error report, then a waiting multiplayer
                // message. With none of them the page stays on Menu.
                OpenPlayTogether();
                return;
            }

            // Start calls FirstPage before its own automatic check, so setting the flag here stops
            // that check from replacing the failure being shown.
            if (updater.State == UpdateState.Failed)
            {
                // A check that could not be made is shown on the Update page.
                checkedThisLaunch = true;
                Showing = Page.Update;
                return;
            }

            // How the last game ended, asked once. A crash is asked first; errors from the last
            // game are offered otherwise, with their own words.
            if (CrashWatch.LastRunCrashed && !CrashWatch.CrashAsked)
            {
                // The flag is set before the form opens, so the question is asked once even if the
                // menu is loaded again.
                CrashWatch.CrashAsked = true;
                report.Open("crash", Texts.T("HUSK closed unexpectedly"),
                    Texts.T("The last time you played, the game did not close properly. Sending a report helps find out why."),
                    GameManager.MainMenuScene);
                Showing = Page.Report;
                return;
            }
            // Reached only when no crash question was shown this time, so a single FirstPage call
            // opens at most one report.
            if (CrashWatch.Errors.Count > 0 && !CrashWatch.ErrorsAsked)
            {
                CrashWatch.ErrorsAsked = true;
                report.Open("error", Texts.T("Something went wrong"),
                    Texts.T("The game ran into an error during that game. Sending a report helps fix it."),
                    GameManager.MainMenuScene);
                Showing = Page.Report;
                return;
            }

            // A message that came out of a multiplayer game waits on the menu until play together can show it.
            if (!string.IsNullOrEmpty(CoopNetwork.LastMessage)) OpenPlayTogether();
        }

        /// <summary>
        /// Order matters each frame: the graphics prompt blocks everything, the intro takes over
        /// while it shows, then the Steam request, page input, the updater's state and the flicker.
        /// </summary>
        private void Update()
        {
            // Everything waits while the graphics confirm prompt is up.
            if (GraphicsConfirmPrompt.Instance != null) return;

            // When the intro ends during this frame and no page has been chosen yet, FirstPage
            // picks one. The return keeps the same frame's input from reaching a page.
            if (start.Showing) { start.Update(); Flicker(); if (!start.Showing && Showing == Page.Menu) FirstPage(); return; }

            // Steam Play Together launch option: open the multiplayer page.
            if (SteamSession.WantsPlayTogether)
            {
                // Cleared first so the request opens Play Together only once.
                SteamSession.WantsPlayTogether = false;
                if (Showing != Page.PlayTogether) OpenPlayTogether();
            }

            // Read once and handed to the page handlers, so every page sees the same back press
            // for this frame.
            bool escape = UiStyle.BackPressed();
            switch (Showing)
            {
                // Credits is given the back button's height so its Update and Draw use the same
                // button row.
                case Page.Credits:
                    if (credits.Update(Screen.height * BackButtonTop)) Showing = Page.Menu;
                    break;
                case Page.Menu:
                    UpdateMenu();
                    break;
                case Page.HowToPlay:
                    // Back is the only button on this page, index 0 of 1; Enter and Esc also
                    // return.
                    if (UiStyle.ClickedButton(Screen.height * BackButtonTop, 1) == 0 || UiStyle.EnterPressed() || escape)
                        Showing = Page.Menu;
                    break;
                case Page.PatchNotes:
                    UpdatePatchNotes(escape);
                    break;
                case Page.Update:
                    UpdateUpdatePage(escape);
                    break;
                case Page.Report:
                    // Each sub-screen's Update returns true when it is done, which brings the menu
                    // back.
                    if (report.Update()) Showing = Page.Menu;
                    break;
                case Page.Settings:
                    if (settings.Update()) Showing = Page.Menu;
                    break;
                case Page.PlayTogether:
                    if (playTogether.Update()) Showing = Page.Menu;
                    break;
                case Page.Tests:
                    if (tests.Update()) Showing = Page.Menu;
                    break;
            }

            // What the updater has to say, whichever page is showing
            if (updater.State != lastUpdateState)
            {
                // State changes only: entering Checking lets a new offer show again, leaving
                // Checking marks the automatic check as done, and reaching ReadyToRestart
                // schedules the install 2.5 seconds later in unscaled time, which keeps running
                // when the time scale is zero.
                if (updater.State == UpdateState.Checking) offerShown = false;
                if (lastUpdateState == UpdateState.Checking) checkedThisLaunch = true;
                if (updater.State == UpdateState.ReadyToRestart) restartAt = Time.unscaledTime + 2.5f;
                lastUpdateState = updater.State;
            }
            // An offer takes over the screen once per check, and only from the menu or the Update
            // page, so it never interrupts Settings, a report or Play Together.
            if (updater.State == UpdateState.Available && !offerShown
                && (Showing == Page.Menu || Showing == Page.Update))
            {
                Showing = Page.Update;
                offerShown = true;
            }
            if (updater.State == UpdateState.ReadyToRestart && restartAt > 0f
                && Time.unscaledTime >= restartAt)
            {
                // The timer is cleared before the attempt so there is one try per timer. Only a
                // false return with the state still ReadyToRestart re-arms it, two seconds later;
                // any other state leaves it at -1.
                restartAt = -1f;
                // If the install could not start, try again shortly
                if (!updater.InstallAndRestart() && updater.State == UpdateState.ReadyToRestart)
                    restartAt = Time.unscaledTime + 2f;
            }

            // Runs after every page, so the flame keeps moving on all of them.
            Flicker();
        }

        /// <summary>
        /// Multiplies time along the noise curve; higher values flicker faster.
        /// </summary>
        [SerializeField]
        private float flickerSpeed = 1.3f;
        /// <summary>
        /// The largest change in intensity as a fraction of the base: 0.35 keeps the flame between
        /// about 0.65 and 1.35 times its starting intensity.
        /// </summary>
        [SerializeField]
        private float flickerAmount = 0.35f;

        /// <summary>
        /// Without a flame light assigned there is nothing to flicker.
        /// </summary>
        private void Flicker()
        {
            if (flame == null) return;
            // Sampling along x at a fixed y gives a smooth one-dimensional wander; subtracting 0.5
            // centres it near zero, about -0.5 to 0.5.
            float n = Mathf.PerlinNoise(Time.time * flickerSpeed, 0.37f) - 0.5f;
            // n * 2 spans about -1 to 1, so with flickerAmount 0.35 and n = 0.25 the intensity is
            // base * 1.175.
            flame.intensity = baseIntensity * (1f + n * 2f * flickerAmount);
        }

        /// <summary>
        /// Only the first match acts. Enter plays even without a click, and the version and credits
        /// labels are tested after the buttons, with the same rects OnGUI draws them in.
        /// </summary>
        private void UpdateMenu()
        {
            // An index into MenuButtons, or a negative number when nothing was clicked this frame.
            int clicked = UiStyle.ClickedButton(Screen.height * ButtonsTop, MenuButtons.Length);
            string hit = clicked >= 0 ? MenuButtons[clicked] : null;

            // Enter always means Play on the menu page, whatever button the pointer is over.
            if (hit == "Play" || UiStyle.EnterPressed())
            {
                Play();
                return;
            }
            if (hit == "Play Together")
            {
                OpenPlayTogether();
                return;
            }
            if (hit == "How to Play")
            {
                OpenHowToPlay();
                return;
            }
            if (hit == "Settings")
            {
                OpenSettings();
                return;
            }
            if (hit == "Patch Notes")
            {
                OpenPatchNotes();
                return;
            }
            if (hit == "Things to Test")
            {
                OpenTests();
                return;
            }
            if (hit == "Check for Updates")
            {
                CheckForUpdates();
                return;
            }
            if (hit == "Report a Problem")
            {
                OpenReport();
                return;
            }
            if (hit == "Quit")
            {
                Quit();
                return;
            }
            if (UiStyle.Clicked(VersionLabelRect()))
            {
                OpenPatchNotes();
                return;
            }
            if (UiStyle.Clicked(CreditsLabelRect()))
                OpenCredits();
        }

        // The patch notes page: the versions' names on the left, the chosen
        // version's notes on the right. A name is clicked the way a button is;
        // the wheel scrolls the list.
        private int versionScroll;

        /// <summary>
        /// Back or Esc leaves first, then clicks, keys and the wheel change the selection and
        /// scroll, and the last steps keep both in range.
        /// </summary>
        private void UpdatePatchNotes(bool escape)
        {
            if (UiStyle.ClickedButton(Screen.height * BackButtonTop, 1) == 0 || escape)
            {
                Showing = Page.Menu;
                return;
            }

            // With no versions, every upper bound below becomes Max(0, -1) = 0, so the selection
            // and scroll both stay at 0.
            int count = PatchNotes.All.Length;
            // Row i on screen shows version versionScroll + i; DrawPatchNotes uses the same
            // mapping, so a click lands on the name that was drawn.
            int shown = VersionRowsThatFit;
            int was = SelectedVersion;
            for (int i = 0; i < shown && versionScroll + i < count; i++)
            {
                if (UiStyle.Clicked(VersionRowRect(i)))
                    SelectedVersion = versionScroll + i;
            }

            // The arrow keys and the pad move through the list.
            int step = UiStyle.PadUpDown();
            // Keyboard.current is null when no keyboard is connected, so only the pad step counts
            // then.
            Keyboard key = Keyboard.current;
            if (key != null)
                step += key.downArrowKey.wasPressedThisFrame ? 1 : key.upArrowKey.wasPressedThisFrame ? -1 : 0;
            // A step moves one entry and stops at the ends rather than wrapping.
            if (step != 0)
                SelectedVersion = Mathf.Clamp(SelectedVersion + step, 0, Mathf.Max(0, count - 1));
            // Each frame with any wheel movement scrolls one row; negative y scrolls down to later
            // entries.
            float wheel = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
            if (wheel < 0f) versionScroll++;
            else if (wheel > 0f) versionScroll--;

            // Keeping what is chosen in view
            if (SelectedVersion != was)
            {
                // Only a changed selection moves the scroll. For example, 12 versions with 8 rows
                // shown and the selection moving from 7 to 8 at scroll 0 gives scroll 8 - 8 + 1 =
                // 1, showing 1 to 8.
                if (SelectedVersion < versionScroll) versionScroll = SelectedVersion;
                if (SelectedVersion >= versionScroll + shown) versionScroll = SelectedVersion - shown + 1;
            }
            // The final clamp keeps the wheel from scrolling past either end: with 12 versions and
            // 8 rows the scroll stays within 0 to 4.
            versionScroll = Mathf.Clamp(versionScroll, 0, Mathf.Max(0, count - shown));
        }

        // The Update page has different buttons for each thing the updater has to say
        private void UpdateUpdatePage(bool escape)
        {
            // The button indices here must match the order of the arrays DrawUpdate draws for the
            // same state.
            switch (updater.State)
            {
                // Button 0 is Update now and button 1 is Later; Enter downloads and Esc leaves.
                case UpdateState.Available:
                    int pressed = UiStyle.ClickedButton(Screen.height * UpdateButtonsTop, 2);
                    if (pressed == 0 || UiStyle.EnterPressed()) updater.Download();
                    else if (pressed == 1 || escape) Showing = Page.Menu;
                    break;
                // Cancelling keeps the Update page open; what it shows next depends on the state
                // the updater moves to.
                case UpdateState.Downloading:
                    if (UiStyle.ClickedButton(Screen.height * CancelButtonTop, 1) == 0 || escape)
                        updater.CancelDownload();
                    break;
                case UpdateState.ReadyToRestart:
                    // There is nothing to choose; the restart timer is waiting on it
                    break;
                // Every other state shows a single Back button, index 0.
                default:
                    if (UiStyle.ClickedButton(Screen.height * UpdateButtonsTop, 1) == 0
                        || UiStyle.EnterPressed() || escape)
                        Showing = Page.Menu;
                    break;
            }
        }

        /// <summary>
        /// Draws the same page Update handles; the intro, when showing, is drawn alone.
        /// </summary>
        private void OnGUI()
        {
            float s = UiStyle.Scale;

            if (start.Showing) { start.Draw(); return; }

            switch (Showing)
            {
                case Page.Credits: credits.Draw(Screen.height * BackButtonTop); break;
                case Page.HowToPlay: DrawHowToPlay(s); break;
                case Page.PatchNotes: DrawPatchNotes(s); break;
                case Page.Update: DrawUpdate(s); break;
                case Page.Report: report.Draw(); break;
                case Page.Settings: settings.Draw(); break;
                case Page.PlayTogether: playTogether.Draw(); break;
                case Page.Tests: tests.Draw(); break;
                default:
                    // The default case is the menu page itself.
                    UiStyle.Vignette(0.92f, Color.black);
                    DrawTitle(s);
                    UiStyle.DrawButtons(Screen.height * ButtonsTop, MenuButtons);
                    Rect vRect = VersionLabelRect();
                    // The label brightens under the pointer, which tells the player it can be
                    // clicked to open the Patch Notes.
                    bool vHover = UiStyle.MouseIsOver(vRect);
                    UiStyle.ShadowedLabel(vRect, Texts.F("Version {0}", PatchNotes.Current),
                        UiStyle.Text(UiStyle.Face.Typed, 18, vHover ? UiStyle.Bright : UiStyle.Muted, TextAnchor.LowerLeft));
                    Rect cRect = CreditsLabelRect();
                    bool cHover = UiStyle.MouseIsOver(cRect);
                    UiStyle.ShadowedLabel(cRect, Texts.T("Credits"),
                        UiStyle.Text(UiStyle.Face.Heading, 21, cHover ? UiStyle.Bright : UiStyle.Muted, TextAnchor.LowerCenter));
                    // The updater's message also appears at the bottom right of the menu, so a
                    // check started from the menu reports back there.
                    if (!string.IsNullOrEmpty(updater.Message))
                    {
                        UiStyle.ShadowedLabel(new Rect(Screen.width * 0.4f, Screen.height - 64f * s, Screen.width * 0.6f - 40f * s, 40f * s),
                            Texts.Show(updater.Message), UiStyle.Text(UiStyle.Face.Typed, 17, UiStyle.Muted, TextAnchor.LowerRight));
                    }
                    break;
            }
        }

        /// <summary>
        /// The title is drawn three times, back to front: a glow nudged up, a shadow nudged down
        /// and right, then the main letters.
        /// </summary>
        private void DrawTitle(float s)
        {
            float flicker = UiStyle.Flicker();
            Rect band = new Rect(0f, 22f * s, Screen.width, 196f * s);

            // Letters spaced out, with a flickering amber glow and a drop shadow behind them.
            float tracking = 26f * s;
            GUIStyle big = UiStyle.Text(UiStyle.Face.Title, 168, UiStyle.Pale, TextAnchor.MiddleCenter);
            // The glow's alpha is 0.1 plus 0.16 times the flicker value; a flicker of 1 gives
            // 0.26.
            GUIStyle glow = UiStyle.Text(UiStyle.Face.Title, 168,
                new Color(UiStyle.Amber.r, UiStyle.Amber.g, UiStyle.Amber.b, 0.1f + 0.16f * flicker),
                TextAnchor.MiddleCenter);
            GUIStyle shadow = UiStyle.Text(UiStyle.Face.Title, 168, new Color(0f, 0f, 0f, 0.7f), TextAnchor.MiddleCenter);
            UiStyle.SpacedLabel(new Rect(band.x, band.y - 3f * s, band.width, band.height), "HUSK", glow, tracking);
            UiStyle.SpacedLabel(new Rect(band.x + 5f * s, band.y + 6f * s, band.width, band.height), "HUSK", shadow, tracking);
            UiStyle.SpacedLabel(band, "HUSK", big, tracking);

            // A line centred under the title, 8 units above the bottom of the band.
            UiStyle.Rule(Screen.width * 0.5f, band.yMax - 8f * s, 660f * s);

            UiStyle.ShadowedLabel(new Rect(0, band.yMax + 36f * s, Screen.width, 44f * s),
                Texts.T("Eight things to find. One lighter."),
                UiStyle.Text(26, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic));
        }

        /// <summary>
        /// Where the credits line sits at the bottom left of the title
        /// screen, scaled the way the text there is scaled.
        /// </summary>
        public static Rect CreditsLabelRect()
        {
            // Starts at 320 * s, just right of the version label that ends at 300 * s, leaving a
            // 20 * s gap; UpdateMenu and OnGUI both use it.
            float s = UiStyle.Scale;
            return new Rect(320f * s, Screen.height - 64f * s, 220f * s, 40f * s);
        }

        // Where the version line sits, at the bottom left of the title screen.
        private static Rect VersionLabelRect()
        {
            float s = UiStyle.Scale;
            // Shared by UpdateMenu's hit test and OnGUI's drawing, so the clickable area is
            // exactly the drawn one.
            return new Rect(40f * s, Screen.height - 64f * s, 260f * s, 40f * s);
        }

        // Where a version's name sits in the list on the Patch Notes page.
        private static Rect VersionRowRect(int shown)
        {
            // The argument is the row on screen, not a version index. Rows are 50 * s apart and 44
            // * s tall, leaving a 6 * s gap.
            float s = UiStyle.Scale;
            return new Rect(Screen.width * 0.08f, Screen.height * 0.2f + shown * 50f * s,
                Screen.width * 0.22f, 44f * s);
        }

        // How many version names fit in the list.
        private static int VersionRowsThatFit
        {
            get
            {
                // The list runs from 20% to 82.5% of the screen height. At 1080 pixels and scale 1
                // that is (891 - 216) / 50 = 13.5, so 13 rows fit; at least one row is always
                // shown.
                float top = Screen.height * 0.2f, bottom = Screen.height * 0.825f;
                return Mathf.Max(1, Mathf.FloorToInt((bottom - top) / (50f * UiStyle.Scale)));
            }
        }

        /// <summary>
        /// A heading, the story, a hint, then the controls table, whose text size is chosen afresh
        /// on every draw.
        /// </summary>
        private void DrawHowToPlay(float s)
        {
            UiStyle.Backdrop(0.82f, 0.85f);
            Rect panel = new Rect(Screen.width * 0.06f, Screen.height * 0.035f, Screen.width * 0.88f, Screen.height * 0.805f);
            UiStyle.Panel(panel);
            UiStyle.Heading(Texts.T("How to Play"), panel.y + 26f * s, 58, 560);

            string story = Texts.T("Find the eight things you need to open the front door, then step out into the farm. (The way to escape the farm comes later.)\n") +
                Texts.T("The corn spreads faster with everything you find. Full-grown corn hurts for as long as you stand in it.\n") +
                Texts.T("It always rustles and sprouts before it grows: listen, and keep moving.");
            GUI.Label(new Rect(panel.x + 80f * s, panel.y + 128f * s, panel.width - 160f * s, 130f * s), story, UiStyle.Text(23, UiStyle.Pale, TextAnchor.UpperCenter, FontStyle.Italic));

            // Who to choose, and why it matters.
            GUIStyle hint = UiStyle.Text(18, UiStyle.Amber, TextAnchor.UpperCenter, FontStyle.Italic);
            hint.wordWrap = true;
            GUI.Label(new Rect(panel.x + 80f * s, panel.y + 258f * s, panel.width - 160f * s, 80f * s),
                CharacterTraits.Describe("logan"), hint);

            float tableTop = panel.y + 342f * s;
            float tableBottom = panel.yMax - 34f * s;
            float tableWidth = panel.width - 120f * s;

            // Two columns of keys and what they do. The key box is at least as
            // wide as its names, the description gets the rest of the column,
            // and a row grows to fit its text when it has to.
            float gutter = 56f * s;
            // The two columns split the table width after the gutter; the key box takes at most
            // 40% of a column or 300 * s.
            float columnWidth = (tableWidth - gutter) * 0.5f;
            float keyWidth = Mathf.Min(300f * s, columnWidth * 0.4f);
            float gap = 24f * s;
            string[,] rows = Controls;
            int count = rows.GetLength(0);
            // Rounding up gives the left column the extra row when the count is odd; the 22 rows
            // above give 11 in each column.
            int perColumn = (count + 1) / 2;
            float[] heights = new float[count];

            // The text shrinks until every row fits the space it has.
            int size = 23;
            GUIStyle desc;
            // Starting at 23, the size drops one step at a time until the taller column fits
            // between tableTop and tableBottom; at 13 it stops and draws even if the table
            // overflows.
            while (true)
            {
                desc = UiStyle.Text(size, UiStyle.Pale, TextAnchor.MiddleLeft);
                float over = 0f, under = 0f;
                for (int i = 0; i < count; i++)
                {
                    // A row is at least 46 * s tall, or its wrapped text plus 12 * s, measured at
                    // the width left after its key box and the gap.
                    heights[i] = Mathf.Max(46f * s,
                        desc.CalcHeight(new GUIContent(rows[i, 1]), columnWidth - KeyRoom(rows[i, 0], keyWidth, s) - gap) + 12f * s);
                    if (i < perColumn) over += heights[i];
                    else under += heights[i];
                }
                if (Mathf.Max(over, under) <= tableBottom - tableTop || size <= 13) break;
                size--;
            }

            float columnX = panel.x + 60f * s;
            float[] columnY = { tableTop, tableTop };
            for (int i = 0; i < count; i++)
            {
                int col = i < perColumn ? 0 : 1;
                float x = columnX + col * (columnWidth + gutter);
                float height = heights[i];
                // Stripes count rows within each column, so both columns start with a shaded row.
                if ((i < perColumn ? i : i - perColumn) % 2 == 0)
                    UiStyle.Fill(new Rect(x - 10f * s, columnY[col], columnWidth + 20f * s, height), new Color(1f, 1f, 1f, 0.035f));
                // The 42 * s key box is centred vertically in a row that may be taller than it.
                UiStyle.KeyLabel(x, columnY[col] + (height - 42f * s) * 0.5f, 42f * s, rows[i, 0], 23, keyWidth);
                // The description starts after this row's key room, so a wider key name pushes its
                // text right instead of overlapping it.
                float textX = x + KeyRoom(rows[i, 0], keyWidth, s) + gap;
                GUI.Label(new Rect(textX, columnY[col], x + columnWidth - textX, height), rows[i, 1], desc);
                columnY[col] += height;
            }

            // The Back button is drawn at BackButtonTop, the same height Update tests it at.
            UiStyle.DrawButtons(Screen.height * BackButtonTop, new[] { Texts.T("Back") });
        }

        // How wide a key box needs to be for this control to fit its keys: the
        // box at least as wide as the names it holds, plus the padding on both
        // sides, so a two-part name fits without overlapping its neighbour.
        private static float KeyRoom(string keys, float keyWidth, float s)
            => Mathf.Max(keyWidth, UiStyle.KeyLabelWidth(42f * s, keys, 23, keyWidth));

        /// <summary>
        /// The list is drawn with the same versionScroll, VersionRowsThatFit and VersionRowRect
        /// that UpdatePatchNotes hit-tests, so the two must change together.
        /// </summary>
        private void DrawPatchNotes(float s)
        {
            UiStyle.Backdrop(0.85f, 0.85f);
            Rect panel = new Rect(Screen.width * 0.04f, Screen.height * 0.035f, Screen.width * 0.92f, Screen.height * 0.805f);
            UiStyle.Panel(panel);
            UiStyle.Heading(Texts.T("Patch Notes"), panel.y + 26f * s, 58, 560);

            VersionNotes[] all = PatchNotes.All;

            // The left column lists names, a page's worth at a time; the right the
            // version that is chosen.
            int shown = VersionRowsThatFit;
            for (int i = 0; i < shown && versionScroll + i < all.Length; i++)
            {
                int idx = versionScroll + i;
                Rect r = VersionRowRect(i);
                bool chosen = idx == SelectedVersion;
                bool hover = UiStyle.MouseIsOver(r);
                // The chosen row is lit fully; the others glow only when hovered.
                UiStyle.Plate(r, chosen ? 1f : UiStyle.Glow(r, hover));
                // The entry matching PatchNotes.Current is marked as the running version.
                string line = all[idx].version + (all[idx].version == PatchNotes.Current ? Texts.T("   (this version)") : "");
                GUIStyle style = UiStyle.Text(UiStyle.Face.Typed, 21, chosen ? UiStyle.Bright : UiStyle.Pale,
                    TextAnchor.MiddleLeft);
                style.wordWrap = false;
                GUI.Label(new Rect(r.x + 20f * s, r.y, r.width - 20f * s, r.height), line, style);
            }

            // A scrollbar beside the list for when there are more versions than fit
            Rect topRow = VersionRowRect(0);
            // The bar spans every row slot that fits, even when fewer versions than that exist.
            Rect bottomRow = VersionRowRect(Mathf.Max(0, shown - 1));
            UiStyle.Scrollbar(new Rect(topRow.xMax + 10f * s, topRow.y, 5f * s, bottomRow.yMax - topRow.y),
                versionScroll, shown, all.Length);

            if (all.Length > 0)
            {
                // Clamped so the index always points at an existing entry when the list is drawn.
                VersionNotes version = all[Mathf.Clamp(SelectedVersion, 0, all.Length - 1)];
                DrawNotes(s, new Rect(Screen.width * 0.36f, Screen.height * 0.19f, Screen.width * 0.57f, Screen.height * 0.645f),
                    version.version, version.date, version.Title, version.Notes);
            }

            UiStyle.DrawButtons(Screen.height * BackButtonTop, new[] { Texts.T("Back") });
        }

        // A version's notes under its heading, the same whether they are being
        // read on the Patch Notes page or above the Update page's buttons.
        private static void DrawNotes(float s, Rect area, string version, string date, string title, string[] notes)
        {
            // The date follows the version only when one is given; the Update page passes an empty
            // one.
            GUI.Label(new Rect(area.x, area.y, area.width, 34f * s), Texts.F("Version {0}", version) + (string.IsNullOrEmpty(date) ? "" : "   " + date),
                UiStyle.Text(UiStyle.Face.Typed, 20, UiStyle.Muted, TextAnchor.UpperLeft));
            GUI.Label(new Rect(area.x, area.y + 30f * s, area.width, 60f * s), title ?? "",
                UiStyle.Text(UiStyle.Face.Heading, 42, UiStyle.Pale, TextAnchor.UpperLeft));
            // A thin brass line under the title, never less than one pixel tall.
            UiStyle.Fill(new Rect(area.x, area.y + 94f * s, area.width, Mathf.Max(1f, 1.5f * s)),
                new Color(UiStyle.Brass.r, UiStyle.Brass.g, UiStyle.Brass.b, 0.55f));

            Rect body = new Rect(area.x, area.y + 112f * s, area.width, area.height - 112f * s);
            // Null notes are treated as an empty list, so only the heading is drawn.
            string[] notesList = notes ?? new string[0];
            float bullet = 32f * s;
            float gap = 14f * s;

            // The text shrinks until the notes fit the space they have.
            int size = 25;
            GUIStyle text;
            while (true)
            {
                text = UiStyle.Text(size, UiStyle.Pale, TextAnchor.UpperLeft);
                float wanted = 0f;
                foreach (string note in notesList)
                    wanted += text.CalcHeight(new GUIContent(note), body.width - bullet) + gap;
                if (wanted <= body.height || size <= 12) break;
                size--;
            }

            float y = body.y;
            foreach (string note in notesList)
            {
                float height = text.CalcHeight(new GUIContent(note), body.width - bullet);
                // The bullet sits at 0.62 of the font size below the note's top, placing it beside
                // the first line.
                UiStyle.Diamond(new Vector2(body.x + 10f * s, y + text.fontSize * 0.62f), 7f * s, UiStyle.Amber);
                GUI.Label(new Rect(body.x + bullet, y, body.width - bullet, height), note, text);
                // Each note takes its own wrapped height plus the gap, matching what the size loop
                // measured.
                y += height + gap;
            }
        }

        /// <summary>
        /// Mirrors UpdateUpdatePage: the buttons drawn for each state are the ones that method
        /// tests by index.
        /// </summary>
        private void DrawUpdate(float s)
        {
            UiStyle.Backdrop(0.85f, 0.85f);
            Rect panel = new Rect(Screen.width * 0.12f, Screen.height * 0.035f, Screen.width * 0.76f, Screen.height * 0.805f);
            UiStyle.Panel(panel);

            UpdateManifest offer = updater.Offer;
            // A failed check always reads Update; otherwise an offer names its version unless the
            // updater says the game is up to date.
            UiStyle.Heading(updater.State == UpdateState.Failed ? Texts.T("Update") :
                (offer != null && updater.State != UpdateState.UpToDate ? Texts.F("Version {0} is available", offer.version) : Texts.T("Update")),
                panel.y + 26f * s, 54, 560);

            GUI.Label(new Rect(panel.x + 80f * s, panel.y + 124f * s, panel.width - 160f * s, 44f * s),
                Texts.Show(updater.Message), UiStyle.Text(22, UiStyle.Pale, TextAnchor.UpperCenter, FontStyle.Italic));

            // The offer's notes are left out after a failure, even when an offer is still held.
            if (offer != null && updater.State != UpdateState.Failed)
            {
                DrawNotes(s, new Rect(panel.x + 90f * s, Screen.height * 0.255f, panel.width - 180f * s, Screen.height * 0.4f),
                    offer.version, "", offer.title, offer.notes);
            }

            switch (updater.State)
            {
                case UpdateState.Available:
                    UiStyle.DrawButtons(Screen.height * UpdateButtonsTop, new[] { Texts.T("Update now"), Texts.T("Later") });
                    break;
                case UpdateState.Downloading:
                    float w = Screen.width * 0.5f;
                    float barHeight = 18f * s;
                    // The progress bar sits 16 * s below the usual button row, and Cancel is drawn
                    // lower, at CancelButtonTop.
                    Rect bar = new Rect((Screen.width - w) * 0.5f, Screen.height * UpdateButtonsTop + 16f * s, w, barHeight);
                    UiStyle.Gauge(bar, updater.Progress, UiStyle.Amber);
                    // Progress times 100 rounded: 0.456 shows as 46%.
                    GUI.Label(new Rect(0, bar.yMax + 8f * s, Screen.width, 36f * s),
                        Mathf.RoundToInt(updater.Progress * 100f) + "%",
                        UiStyle.Text(22, UiStyle.Pale, TextAnchor.MiddleCenter));
                    UiStyle.DrawButtons(Screen.height * CancelButtonTop, new[] { Texts.T("Cancel") });
                    break;
                case UpdateState.ReadyToRestart:
                    // There is nothing to choose; the restart timer is waiting on it
                    break;
                default:
                    UiStyle.DrawButtons(Screen.height * UpdateButtonsTop, new[] { Texts.T("Back") });
                    break;
            }
        }

        public void Play()
        {
            // Loading the scene unloads the menu, which runs OnDisable and OnDestroy on this
            // component.
            SceneManager.LoadScene(GameManager.MansionScene);
        }

        public void OpenHowToPlay() => Showing = Page.HowToPlay;

        /// <summary>
        /// Closes Play Together before switching, whichever page was showing.
        /// </summary>
        public void BackToMenu()
        {
            playTogether.Close();
            Showing = Page.Menu;
        }

        public void OpenCredits()
        {
            // Each sub-screen is opened before Showing changes, so its first Update and Draw find
            // it ready.
            credits.Open();
            Showing = Page.Credits;
        }

        public void OpenPlayTogether()
        {
            playTogether.Open();
            Showing = Page.PlayTogether;
        }

        public void OpenSettings()
        {
            settings.Open();
            Showing = Page.Settings;
        }

        public void OpenTests()
        {
            tests.Open();
            Showing = Page.Tests;
        }

        public void OpenReport()
        {
            // A player's own report uses the "feedback" kind, where FirstPage opens "crash" or
            // "error".
            report.Open("feedback", Texts.T("Report a Problem"),
                Texts.T("Tell us what went wrong, or anything that felt off. It goes straight to the people making the game."),
                GameManager.MainMenuScene);
            Showing = Page.Report;
        }

        private void OnDisable()
        {
            // Runs when the component is disabled or the scene unloads; Play Together is closed
            // here and again in OnDestroy.
            report.Close(false);
            settings.Close();
            playTogether.Close();
        }

        public void OpenPatchNotes()
        {
            // The page always opens on the first entry with the list scrolled to the top.
            SelectedVersion = 0;
            versionScroll = 0;
            Showing = Page.PatchNotes;
        }

        public void CheckForUpdates()
        {
            // The page is shown before the check starts, so the updater's message appears there;
            // entering Checking also resets offerShown in Update.
            Showing = Page.Update;
            updater.Check();
        }

        private void Quit()
        {
            Application.Quit();
        }

        /// <summary>
        /// Assigned in Awake, found on this GameObject or added to it.
        /// </summary>
        private GameUpdater updater;

        // The lighter flame flickers a little, the way a lighter does.
        [Tooltip("The small light that plays the part of the lighter flame.")]
        [SerializeField]
        private UnityEngine.Light flame;

        /// <summary>
        /// Tops of the button rows as fractions of the screen height; Update and OnGUI both
        /// multiply them by Screen.height, so one value serves both hit-testing and drawing.
        /// </summary>
        public const float ButtonsTop = 0.295f;
        public const float BackButtonTop = 0.86f;
        public const float UpdateButtonsTop = 0.74f;
        public const float CancelButtonTop = 0.85f;

        /// <summary>
        /// The flame's starting intensity, saved in Start for Flicker.
        /// </summary>
        private float baseIntensity;
        /// <summary>
        /// The updater state seen on the last frame; Update compares it to act only on changes.
        /// </summary>
        private UpdateState lastUpdateState;
        /// <summary>
        /// True once the current offer has taken over the screen; cleared when a new check starts.
        /// </summary>
        private bool offerShown;
        /// <summary>
        /// The unscaled time at which to try the install; -1 means no attempt is scheduled.
        /// </summary>
        private float restartAt = -1f;

        // Reset statically so a domain reload doesn't skip the auto-check
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => checkedThisLaunch = false;
    }
}
