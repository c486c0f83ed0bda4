/*
 * Drives the built game through a fixed sequence of screens and saves a PNG of each into a folder
 * named on the command line. The static class reads the launch arguments. After the first scene
 * loads, a hook builds a persistent GameObject carrying a Runner and hands it the folder, the part
 * to run and an optional language. Runner.Start runs the menu tour, the game tour or both, in that
 * order. Each step puts the game into a state directly, through screen methods, static test
 * switches, reflection or queued fake input, then waits in real time and calls Shoot. Most state
 * changed for a picture is set back after it, so later pictures start from the usual settings;
 * when everything is done the runner logs the count and quits.
 */
using System.Collections;
using System.IO;
using Husk.Cards;
using Husk.Items;
using Husk.Player;
using Husk.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Husk.Core
{
    /// <summary>
    /// Developer tour of every screen, for pictures — `-uiTour &lt;folder&gt;`. Plays the
    /// whole menu, then loads the house and walks a run through its
    /// screens, writing a picture of each to the folder. For checking a change to the
    /// screens without playing through to reach them. Never on normally; never in the
    /// editor. `-uiTourLanguage xx` previews it in a language.
    /// </summary>
    public static class UiTour
    {
        /// <summary>
        /// Returns the argument that follows the first one equal to name, ignoring case. Returns
        /// null when name is absent, or when it is the last argument and so has nothing after it.
        /// For arguments `game -uiTour shots`, Value("-uiTour") gives "shots"; for `game -uiTour`
        /// it gives null.
        /// </summary>
        static string Value(string name)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so args[i + 1] is always in range and a
            // trailing name is simply not matched.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, System.StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }

        /// <summary>
        /// True under exactly the two checks MaybeStart makes before it builds the runner: not
        /// running in the editor, and a non-empty value after -uiTour.
        /// </summary>
        public static bool Requested => !Application.isEditor && !string.IsNullOrEmpty(Value("-uiTour"));

        /// <summary>
        /// Unity calls this once per launch, after the first scene has loaded, so the tour needs no
        /// call from game code to begin.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void MaybeStart()
        {
            // The editor check comes first, so a play session in the editor never starts a tour,
            // whatever arguments the editor process has.
            if (Application.isEditor) return;
            string folder = Value("-uiTour");
            if (string.IsNullOrEmpty(folder)) return;
            GameObject host = new GameObject("UI Tour");
            // DontDestroyOnLoad keeps the host, and with it the runner's coroutine, alive across
            // the scene loads the tour makes itself. Without it the first LoadSceneAsync would
            // destroy the runner partway through the tour.
            Object.DontDestroyOnLoad(host);
            Runner runner = host.AddComponent<Runner>();
            // These fields are set straight after AddComponent. Unity calls Start on a later
            // frame, so they are in place before Start reads them.
            runner.folder = folder;
            // `menu`, `game`, or both.
            runner.part = (Value("-uiTourPart") ?? "all").ToLowerInvariant();
            // Show the whole tour in one language — `-uiTourLanguage es` or `pt`.
            runner.language = Value("-uiTourLanguage");
        }

        /// <summary>
        /// Holds the whole tour as coroutines started from Start; its three public fields come from
        /// MaybeStart and are not changed afterwards.
        /// </summary>
        class Runner : MonoBehaviour
        {
            public string folder;
            public string part;
            public string language;
            /// <summary>
            /// Incremented once per written picture, used only in the final log line.
            /// </summary>
            int shots;

            /// <summary>
            /// Real-time waits keep counting when Time.timeScale is zero or altered, so the pause
            /// pictures and the rest of the timing behave the same.
            /// </summary>
            static WaitForSecondsRealtime Wait(float seconds) => new WaitForSecondsRealtime(seconds);

            /// <summary>
            /// Saves one picture named name + ".png" in the folder. File.WriteAllBytes replaces any
            /// earlier file of the same name, so a rerun into the same folder overwrites it. The
            /// captured texture is destroyed after encoding so that each picture's texture does not
            /// stay in memory for the rest of the tour.
            /// </summary>
            IEnumerator Shoot(string name)
            {
                // The capture has to read a fully drawn frame, UI included, so it waits for the
                // end of the current frame first.
                yield return new WaitForEndOfFrame();
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(folder, name + ".png"), shot.EncodeToPNG());
                Destroy(shot);
                shots++;
            }

            /// <summary>
            /// Unity runs an IEnumerator Start as a coroutine, so the whole tour unfolds across
            /// frames from here. Sound is muted and vSync turned off before anything is shown.
            /// CreateDirectory also creates missing parent folders and does nothing if the folder
            /// already exists. A requested language is set before either part, so every picture
            /// uses it.
            /// </summary>
            IEnumerator Start()
            {
                GameSettings.MuteForTests = true;
                QualitySettings.vSyncCount = 0;
                Directory.CreateDirectory(folder);
                if (!string.IsNullOrEmpty(language)) GameSettings.Language = Languages.Clean(language);
                // "game" skips the menu part and "menu" skips the game part. Any other value,
                // including the default "all", runs both, menu first.
                if (part != "game") yield return MenuTour();
                if (part != "menu") yield return GameTour();
                Debug.Log("[HUSK ui tour] done: " + shots + " pictures in " + folder);
                // Quits the player once the last picture is written, so a scripted launch ends on
                // its own.
                Application.Quit();
            }

            /// <summary>
            /// Takes the language pictures. It first records language, captions and subtitles and
            /// writes all three back at the end, so the rest of the tour runs with the settings it
            /// had before. The settings picture is taken only if a tab is named exactly "Gameplay",
            /// because FindIndex returns -1 otherwise.
            /// </summary>
            IEnumerator SubtitleLanguageShots(MainMenuScreen menu)
            {
                string languageWas = GameSettings.Language;
                bool captionsWere = GameSettings.Captions, subtitlesWere = GameSettings.Subtitles;
                int gameplay = System.Array.FindIndex(SettingsScreen.Tabs, t => t == "Gameplay");
                if (gameplay >= 0) {
                    menu.OpenSettings();
                    menu.Settings.ShowTab(gameplay);
                    int row = menu.Settings.Rows.FindIndex(r => r.Label == "Language");
                    // Selected is set through reflection, and the null-conditional call means that
                    // if no such property is found nothing is set and the picture shows whatever
                    // row was already selected.
                    if (row >= 0) typeof(SettingsScreen).GetProperty("Selected")?.SetValue(menu.Settings, row);
                    // The language is switched directly on GameSettings rather than through the
                    // selected row.
                    GameSettings.Language = "pt";
                    yield return Wait(0.6f);
                    yield return Shoot("m06k_settings_subtitle_language");
                    menu.Settings.Close();
                }
                // Turns on subtitles and captions together for the loop; both are put back after
                // it.
                GameSettings.Subtitles = GameSettings.Captions = true;
                // One line each in three tongues.
                foreach (string code in new[] { "es", "pt", "ru" }) {
                    GameSettings.Language = code;
                    // The board is cleared at the start of each language's pass and once more
                    // after the loop, so each picture shows only that pass's three lines.
                    Husk.Audio.Subtitles.Board.Clear();
                    Husk.Audio.Subtitles.ShowNow("MilitaryBroadcast", 30f);
                    Husk.Audio.Subtitles.ShowNow("SoldierLastWarning", 30f);
                    Husk.Audio.Subtitles.ShowCaptionNow("footsteps-behind", 30f);
                    yield return Wait(0.6f);
                    // The picture name is picked from the code: "es" and "pt" get their own names,
                    // and anything else gets the Russian name, which in this loop means only "ru".
                    yield return Shoot(code == "es" ? "m06l_subtitles_spanish" : code == "pt" ? "m06m_subtitles_portuguese" : "m06n_subtitles_russian");
                }
                Husk.Audio.Subtitles.Board.Clear();
                GameSettings.Language = languageWas;
                GameSettings.Captions = captionsWere;
                GameSettings.Subtitles = subtitlesWere;
            }

            /// <summary>
            /// Walks the main menu and its sub-screens, taking the m-prefixed pictures. If no
            /// MainMenuScreen is found it logs an error and ends. The yield break ends only this
            /// coroutine, so Start still goes on to the game part when that part is requested.
            /// </summary>
            IEnumerator MenuTour()
            {
                // The load is skipped when the menu scene is already active, compared by scene
                // name.
                if (SceneManager.GetActiveScene().name != GameManager.MainMenuScene)
                    yield return SceneManager.LoadSceneAsync(GameManager.MainMenuScene);
                // Gives the menu 2.5 seconds of real time to settle before the first picture.
                yield return Wait(2.5f);
                MainMenuScreen menu = Object.FindAnyObjectByType<MainMenuScreen>();
                if (menu == null) { Debug.LogError("[HUSK ui tour] no main menu in the scene"); yield break; }
                // Nobody answers on the test address, so the checklist page shows
                // what it looks like to return with nothing back.
                TestChecklist.ServerUrl = "http://127.0.0.1:9/api/report/tests";
                yield return Shoot("m01_menu");
                // The pad-focus test state is set only for the m02 picture and cleared with
                // ForgetPadForTests before the next screen opens.
                UiStyle.FocusForTests(Screen.height * 0.295f, MainMenuScreen.MenuButtons.Length, 2);
                yield return Wait(0.7f);
                yield return Shoot("m02_menu_chosen");
                UiStyle.ForgetPadForTests();
                menu.OpenHowToPlay();
                yield return Wait(0.6f);
                yield return Shoot("m03_how_to_play");
                menu.OpenPatchNotes();
                yield return Wait(0.6f);
                yield return Shoot("m04_patch_notes");
                // Set through reflection. If MainMenuScreen has no such property, nothing changes
                // and the older-notes picture shows the same page as m04.
                typeof(MainMenuScreen).GetProperty("SelectedVersion")?.SetValue(menu, 6);
                yield return Wait(0.3f);
                yield return Shoot("m05_patch_notes_older");
                // Every page of the settings book, one picture each.
                for (int tab = 0; tab < SettingsScreen.Tabs.Length; tab++) {
                    menu.OpenSettings();
                    menu.Settings.ShowTab(tab);
                    yield return Wait(0.5f);
                    yield return Shoot($"m06_settings_{tab + 1}_{SettingsScreen.Tabs[tab].ToLowerInvariant()}");
                }
                // Returns to the first tab for the frame-rate picture. If no row has that label,
                // FindIndex gives -1 and no row is selected. ShowFps is on only for this one
                // picture.
                menu.Settings.ShowTab(0);
                int frameRateRow = menu.Settings.Rows.FindIndex(r => r.Label == "Show frame rate");
                if (frameRateRow >= 0) typeof(SettingsScreen).GetProperty("Selected")?.SetValue(menu.Settings, frameRateRow);
                GameSettings.ShowFps = true;
                yield return Wait(1f);
                yield return Shoot("m06b_settings_frame_rate_on");
                GameSettings.ShowFps = false;
                yield return SubtitleLanguageShots(menu);
                menu.OpenSettings();
                // The current graphics choices are saved here and restored after the laptop
                // picture, together with Apply and a fresh staging Begin.
                GraphicsChoices graphicsWere = GameSettings.Graphics;
                int graphicsTab = System.Array.IndexOf(SettingsScreen.Tabs, "Graphics");
                menu.Settings.ShowTab(graphicsTab);
                // Each direct change to GameSettings.Graphics is followed by Apply.
                GameSettings.Graphics = GraphicsPresets.Of(GraphicsPreset.Potato);
                GameSettings.Apply();
                GraphicsStaging.Begin();
                yield return Wait(1.5f);
                yield return Shoot("m06d_settings_graphics_potato");
                GameSettings.Graphics = GraphicsPresets.Of(GraphicsPreset.High);
                GameSettings.Apply();
                // A copy of the High preset with only clouds turned off. Staging it while High is
                // live leaves exactly one row differing between what is applied and what is
                // staged.
                GraphicsChoices noClouds = GraphicsPresets.Of(GraphicsPreset.High); noClouds.clouds = false;
                GraphicsStaging.Staged = noClouds;
                GraphicsStaging.StagedApi = GameSettings.DirectX;
                // Rows are found by their label text, so these lookups depend on the exact labels
                // the settings screen uses.
                menu.Settings.Select(menu.Settings.Rows.FindIndex(r => r.Label == "Clouds"));
                yield return Wait(1.5f);
                yield return Shoot("m06e_settings_graphics_lower_rows_custom");
                // A change to a lower row, seen behind a wipe.
                GraphicsChoices softer = GraphicsPresets.Of(GraphicsPreset.High); softer.shadowSize = 0;
                GraphicsStaging.Staged = softer;
                menu.Settings.Select(menu.Settings.Rows.FindIndex(r => r.Label == "Lighter shadow quality"));
                SettingsScreen.Wipe = 0.5f;
                yield return Wait(0.8f);
                yield return Shoot("m06i_settings_compare_shadow_quality");
                GraphicsStaging.Staged = GraphicsPresets.Of(GraphicsPreset.Potato);
                menu.Settings.Select(menu.Settings.Rows.FindIndex(r => r.Label == "Preset"));
                SettingsScreen.Wipe = 0.35f;
                yield return Wait(0.8f);
                yield return Shoot("m06j_settings_compare_preset");
                GraphicsStaging.Staged = noClouds;
                // Applies the cloudless choices and waits 2.2 seconds before the picture. Revert
                // is called right after the picture, so the staged change is not kept.
                menu.Settings.ApplyGraphics();
                yield return Wait(2.2f);
                yield return Shoot("m06h_settings_keep_countdown");
                GraphicsStaging.Revert();
                // The API row restarts the game — show that sheet too, then leave it.
                menu.Settings.Select(menu.Settings.Rows.FindIndex(r => r.Label == "DirectX"));
                // The restart sheet is offered and then cancelled, so the game is never actually
                // restarted.
                menu.Settings.OfferRestart();
                yield return Wait(0.5f);
                yield return Shoot("m06g_settings_directx_restart_now");
                menu.Settings.CancelRestart();
                // An integrated GPU on modest memory, with Ultra staged.
                PcDescription pcWas = SettingsScreen.ThisPc;
                SettingsScreen.ThisPc = new PcDescription {
                    graphicsName = "Intel(R) Iris(R) Xe Graphics", graphicsVendor = "Intel",
                    graphicsMemoryMB = 128, systemMemoryMB = 8192, processorCount = 8,
                    processorMHz = 2400, processorName = "11th Gen Intel(R) Core(TM) i5-1135G7 @ 2.40GHz",
                };
                menu.Settings.ShowTab(graphicsTab);
                GraphicsStaging.Staged = GraphicsPresets.Of(GraphicsPreset.Ultra);
                yield return Wait(0.5f);
                yield return Shoot("m06f_settings_graphics_ultra_on_a_laptop");
                SettingsScreen.ThisPc = pcWas;
                GameSettings.Graphics = graphicsWere; GameSettings.Apply(); GraphicsStaging.Begin();
                menu.Settings.ShowTab(System.Array.IndexOf(SettingsScreen.Tabs, "Controls"));
                // Sets the Drop key to listen for a key, then presses Q through a queued keyboard
                // state with Q down and, 0.2 seconds later, an empty state that releases it. The
                // time argument -1 stamps each event with the current time. Without a keyboard
                // device no key is sent, so the second picture is taken without a new key having
                // been pressed.
                menu.Settings.ListenFor(GameKey.Drop);
                yield return Wait(0.5f);
                yield return Shoot("m06c_settings_key_waiting");
                if (Keyboard.current != null) {
                    InputSystem.QueueStateEvent(Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.Q), -1);
                    yield return Wait(0.2f);
                    InputSystem.QueueStateEvent(Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(), -1);
                }
                yield return Wait(0.5f);
                yield return Shoot("m06d_settings_key_swapped");
                // Put it back before anything else looks at the keys.
                KeyBindings.ResetAll(); GameSettings.Save();
                menu.Settings.Close();
                // Three made-up test items for the checklist pictures. Their answers are set
                // through reflection on TestsScreen.Answers, so if that property is missing the
                // list shows no answers.
                TestItem[] items = {
                    new TestItem { id = "dog-charge", text = "Walk out to the fence at night with the lighter on. The dog should watch you from the rails and not come closer than the gate." },
                    new TestItem { id = "bottles", text = "Pick up a bottle and open the bag with Tab. It should show the drink and how full it is." },
                    new TestItem { id = "menus", text = "Open every page of the main menu. Each one should be readable, and Esc or B should always take you back." },
                };
                menu.OpenTests();
                menu.Tests.OpenWith(items, PatchNotes.Current);
                typeof(TestsScreen).GetProperty("Answers")?.SetValue(menu.Tests, new[] {
                    new TestAnswer { item = "dog-charge", verdict = "worked", note = "Watched me from the third rail, then went still.", name = "Milo" },
                    new TestAnswer { item = "dog-charge", verdict = "kinda", note = "It stood too close to the gate.", name = "Tess" },
                    new TestAnswer { item = "bottles", verdict = "broken", note = "", name = "" },
                });
                yield return Wait(0.5f);
                yield return Shoot("m07_tests_list");
                // Opens the first item, picks a verdict and types a note before the picture, so
                // that the item page shows filled-in state.
                menu.Tests.OpenItem(0);
                menu.Tests.Choose(TestVerdict.Kinda);
                menu.Tests.Type("It opened, but the key hung in the air for a second.");
                yield return Wait(0.5f);
                yield return Shoot("m08_tests_item");
                menu.Tests.Close();
                // A note this long, so there is a picture of what to do with one.
                string essay = "It worked the first time, but the second time I tried it from the back porch the gate stood open and the dog came right up to the steps, sat down, looked at me for a long while, then walked off into the corn without a sound. After that it never came back, even when I went out to the fence again with the lighter on and waited there for a good five minutes.";
                TestItem[] longItem = {
                    new TestItem { id = "long", text =
                        "Settings > Controls: click Open, pick up, help up and press G. " +
                        "Play: G opens doors and the prompt says G, not E. " +
                        "Give Drop the Q key: Put it in the bag swaps to X, and the screen says so. Quit and start the game again: your keys are still there. Reset keys to default puts E, F, Q and X back." },
                };
                // The tests screen is opened again with the single long item after the earlier
                // Close, and the essay is typed twice, joined by a space, so that the note box has
                // to deal with far more text than fits.
                menu.OpenTests();
                menu.Tests.OpenWith(longItem, PatchNotes.Current);
                typeof(TestsScreen).GetProperty("Answers")?.SetValue(menu.Tests, new[] {
                    new TestAnswer { item = "long", verdict = "kinda", note = essay, name = "Milo" },
                    new TestAnswer { item = "long", verdict = "worked", note = essay, name = "Tess" },
                    new TestAnswer { item = "long", verdict = "broken", note = essay, name = "Jules" },
                });
                menu.Tests.OpenItem(0);
                menu.Tests.Choose(TestVerdict.Kinda);
                menu.Tests.Type(essay + " " + essay);
                yield return Wait(0.5f);
                yield return Shoot("m08b_tests_item_long");
                menu.Tests.Close();
                menu.OpenReport();
                menu.Report.Type("The door in the hall would not open until I stepped back.");
                yield return Wait(0.5f);
                yield return Shoot("m09_report");
                menu.Report.Close(false);
                // Frozen stays true from before the made-up list is shown until after BackToMenu,
                // which covers every play-together picture.
                Husk.Net.GameServers.Frozen = true;
                Husk.Net.GameServers.ListAnswer entries = new Husk.Net.GameServers.ListAnswer {
                    ok = true, max = 2, free = 0, host = "play.games.example", version = PatchNotes.Current,
                    games = new System.Collections.Generic.List<Husk.Net.GameEntry>{
                        new Husk.Net.GameEntry{ id = "a", name = "Grandpa's Farm", players = 2, maxPlayers = 4, state = "lobby", locked = true, port = 7777, version = PatchNotes.Current },
                        new Husk.Net.GameEntry{ id = "b", name = "Corn Kids", players = 3, maxPlayers = 4, state = "game", locked = false, port = 7778, version = PatchNotes.Current },
                    } };
                Husk.Net.GameServers.Show(entries);
                menu.OpenPlayTogether();
                yield return Wait(0.8f);
                yield return Shoot("m10_play_together");
                // The password field only comes up for a game that asks.
                menu.PlayTogether.Pick(Husk.Net.GameServers.Current.games[0]);
                menu.PlayTogether.Type("corn");
                yield return Wait(0.5f);
                yield return Shoot("m10c_play_together_password");
                // Creating: the name, then the optional password.
                menu.PlayTogether.Go(PlayTogetherScreen.View.Create);
                menu.PlayTogether.Type("Saturday Night");
                menu.PlayTogether.FocusOn(1);
                menu.PlayTogether.Type("husk73");
                yield return Wait(0.5f);
                yield return Shoot("m10b_play_together_create");
                // The advanced page.
                menu.PlayTogether.Go(PlayTogetherScreen.View.Advanced);
                yield return Wait(0.5f);
                yield return Shoot("m10d_play_together_advanced");
                // The empty state.
                Husk.Net.GameServers.Show(new Husk.Net.GameServers.ListAnswer { ok = true, max = 2, free = 2, version = PatchNotes.Current });
                menu.PlayTogether.Go(PlayTogetherScreen.View.List);
                yield return Wait(0.5f);
                yield return Shoot("m10e_play_together_empty");
                PlayTogetherScreen.ShowSteamForTests = true;
                yield return Wait(0.5f);
                yield return Shoot("m10f_play_together_steam");
                PlayTogetherScreen.ShowSteamForTests = false;
                menu.BackToMenu();
                Husk.Net.GameServers.Frozen = false;
                // The two screens a first-time player meets, and the mark to remove.
                menu.FirstScreens.Show(StartScreens.Step.Warning);
                yield return Wait(0.8f);
                yield return Shoot("m11_start_warning");
                menu.FirstScreens.ToggleDontShowAgain();
                yield return Wait(0.3f);
                yield return Shoot("m11b_start_warning_ticked");
                menu.FirstScreens.ToggleDontShowAgain();
                menu.FirstScreens.Show(StartScreens.Step.Share);
                yield return Wait(0.8f);
                yield return Shoot("m12_start_share_question");
                // The two screens go away, and the main menu carries the Credits
                // line — the same end the real first launch reaches.
                menu.FirstScreens.Clear();
                yield return Wait(0.5f);
                yield return Shoot("m13_menu_with_credits");
                menu.OpenCredits();
                yield return Wait(0.8f);
                yield return Shoot("m14_credits");
                // A step, so the scroll reads as having moved.
                menu.Credits.ScrollBy(Screen.height * 1.6f);
                yield return Wait(0.4f);
                yield return Shoot("m14b_credits_further");
                menu.Credits.ScrollBy(1e7f);   // to the bottom
                yield return Wait(0.4f);
                yield return Shoot("m14c_credits_end");
                // The page with the answer to whether a first run comes with help.
                menu.OpenSettings();
                menu.Settings.ShowTab(System.Array.IndexOf(SettingsScreen.Tabs, "Gameplay"));
                yield return Wait(0.5f);
                yield return Shoot("m15_settings_gameplay_hints");
                // The playtester row at its two ends: the box, then what a true answer
                // shows. Chosen by its behaviour rather than by its position, because
                // the row moves whenever a switch is added above it.
                menu.Settings.Select(menu.Settings.Rows.FindIndex(r => r.IsCodeBox));
                // Shows a partly typed code first. Then a fake server that ignores its argument
                // and answers yes is used for CheckCode, and after that an answer of taken back is
                // given through Recheck. Both the fake and the remembered result are cleared
                // before settings close.
                menu.Settings.TypeCode("HUSK-0000-00");
                yield return Wait(0.5f);
                yield return Shoot("m15b_settings_playtester_typing");
                Playtester.FakeServer = _ => (PlaytesterAnswer.Yes, "Milo");
                menu.Settings.TypeCode("XQ");
                menu.Settings.CheckCode();
                yield return Wait(0.5f);
                yield return Shoot("m15c_settings_playtester_yes");
                Playtester.FakeServer = _ => (PlaytesterAnswer.TakenBack, "");
                Playtester.Recheck();
                yield return Wait(0.5f);
                yield return Shoot("m15d_settings_playtester_taken_back");
                Playtester.FakeServer = null;
                Playtester.ForgetForTests();
                menu.Settings.Close();
                // A game room with a conversation in it, made the way a game is made.
                yield return LobbyChatShots();
            }

            /// <summary>
            /// Hosts a real co-op game to picture the lobby chat. It does nothing if no scene named
            /// "Lobby" can be loaded. Two made-up clients are joined and given chat lines in
            /// Portuguese, Spanish or English, and any other language gets English. Afterwards it
            /// leaves the game and waits for the menu to come back.
            /// </summary>
            IEnumerator LobbyChatShots()
            {
                if (!Application.CanStreamedLevelBeLoaded("Lobby")) yield break;
                // Somebody made the game, and two people are in it, with a
                // conversation and a message box half written.
                Husk.Net.CoopNetwork.StartHost(7793);
                // Polls once per frame for up to 20 seconds of real time. It keeps waiting while
                // either the lobby instance or the Lobby scene is missing, so a lobby that exists
                // while the scene is still loading does not end the wait.
                float until = Time.realtimeSinceStartup + 20f;
                while ((Husk.Net.CoopLobby.Instance == null || SceneManager.GetActiveScene().name != "Lobby")
                    && Time.realtimeSinceStartup < until) yield return null;
                Husk.Net.CoopLobby lobby = Husk.Net.CoopLobby.Instance;
                Husk.UI.LobbyScreen screen = Object.FindAnyObjectByType<Husk.UI.LobbyScreen>();
                // After a timeout the lookups may be null, and this check logs and ends the lobby
                // pictures instead of going on.
                if (lobby == null || screen == null) { Debug.LogError("[HUSK ui tour] no co-op lobby"); yield break; }
                lobby.JoinCode.Value = "CORN73";
                lobby.ServerJoin(9301); lobby.ServerRejoin(9301, 2, false);
                lobby.ServerJoin(9302); lobby.ServerRejoin(9302, 3, false);
                lobby.PickRpc(1, default);
                yield return Wait(0.5f);
                // The language test uses exact matches, computed once, so only "pt" and "es"
                // change the chat text.
                bool pt = GameSettings.Language == "pt", es = GameSettings.Language == "es";
                lobby.ServerSay(9301, pt ? "alguém tem o mapa da quinta?" : es ? "¿alguien tiene el mapa de la granja?" : "anyone got the farm map?");
                lobby.ServerSay(9302, pt ? "eu fico com a lanterna desta vez" : es ? "yo me quedo con la linterna esta vez" : "I'm taking the flashlight this time");
                // One line is said from the local client, so the host's own message appears in the
                // conversation next to the two made-up clients.
                lobby.ServerSay(lobby.NetworkManager.LocalClientId, pt ? "não se separem na casa, a sério" : es ? "no se separen en la casa, en serio" : "don't split up in the house, seriously");
                lobby.ServerSay(9301, pt ? "ok ok. quem abre a porta da frente?" : es ? "ok ok. ¿quién abre la puerta principal?" : "ok ok. who opens the front door?");
                screen.Chat.Type(pt ? "eu abro, mas vão à frente" : es ? "yo la abro, pero vayan delante" : "I will, but you go first");
                yield return Wait(0.8f);
                yield return Shoot("m16_lobby_chat");
                screen.Chat.Close();
                // Leaves the game, then polls for up to 15 seconds until the network instance is
                // gone and the main menu scene is active again, plus one more second to settle. It
                // goes on after the timeout even if neither has happened.
                Husk.Net.CoopNetwork.Instance.Leave();
                until = Time.realtimeSinceStartup + 15f;
                while ((Husk.Net.CoopNetwork.Instance != null || SceneManager.GetActiveScene().name != GameManager.MainMenuScene)
                    && Time.realtimeSinceStartup < until) yield return null;
                yield return Wait(1f);
            }

            /// <summary>
            /// Loads the house scene and walks a run through its screens, taking the g-prefixed
            /// pictures. Unlike the menu tour it always loads, whatever scene is active. Without a
            /// GameManager it logs and ends, and Start then quits.
            /// </summary>
            IEnumerator GameTour()
            {
                yield return SceneManager.LoadSceneAsync(GameManager.MansionScene);
                yield return Wait(3.5f);   // start screens, intro
                GameManager game = GameManager.Instance;
                if (game == null) { Debug.LogError("[HUSK ui tour] no game manager in the house"); yield break; }
                // Nothing hurts the player until the dying screens.
                DebugCheats.Invincible = true;
                // So the hint card shows, and the ration counters have something to count.
                ComfortStash.StartNewRun();
                // A new stash is started before anything is added, then the stash and bag are
                // stocked. The first HUD picture is taken straight away, with no wait.
                ComfortStash.Mine.AddPack(7);          // cigarettes
                ComfortStash.Mine.AddBottle(BottleKind.Whisky, 1f);
                ComfortStash.Mine.AddBottle(BottleKind.Rum, 0.5f);
                Bag.Mine.Add(BagThing.Of(ThingKind.Flashlight, 0.62f));   // a torch
                Bag.Mine.Add(BagThing.Of(ThingKind.Battery, 1f));
                Bag.Mine.Add(BagThing.Of(ThingKind.MedKit, 1f));
                Bag.Mine.Add(BagThing.Of(ThingKind.Food, 1f));
                yield return Shoot("g01_hud");
                // The frame-rate readout.
                GameSettings.ShowFps = true;
                yield return Wait(1f);
                yield return Shoot("g01b_hud_frame_rate");
                GameSettings.ShowFps = false;
                // First-time hints, forced on for the tour.
                Husk.UI.HintWatcher.ForceForTests = true;
                FirstTimeHints.Book.ShowNow(HintId.Lighter, Time.unscaledTime);
                yield return Wait(1f);
                yield return Shoot("g01c_hint_lighter");
                FirstTimeHints.Book.ShowNow(HintId.Radio, Time.unscaledTime);
                yield return Wait(1f);
                yield return Shoot("g01d_hint_radio");
                FirstTimeHints.Book.Hide(Time.unscaledTime);
                Husk.UI.HintWatcher.ForceForTests = false;
                // The news ticker with a message in it, and the pickup notice.
                game.Say("The front door is open.");
                PlayerNotice.Show("Picked up: Cigarettes (7)", 60f);
                yield return Wait(0.5f);
                yield return Shoot("g02_hud_news_and_notice");
                // What picking up a mission part looks like, then a note.
                game.CollectItem(ItemId.Key);
                yield return Wait(0.6f);
                yield return Shoot("g03_item_card");
                game.CloseReading();
                game.CollectItem(ItemId.Note);
                yield return Wait(0.6f);
                yield return Shoot("g04_note");
                game.CloseReading();
                foreach (ItemId extra in new[] { ItemId.Hammer, ItemId.Lantern })
                {
                    game.CollectItem(extra);
                    game.CloseReading();
                }
                yield return Wait(0.4f);
                yield return Shoot("g05_hud_four_items");
                // A torch coming up in the hand, then the bag.
                if (Keyboard.current != null)
                {
                    PlayerHands hands = PlayerHands.Mine;
                    int torch = Bag.Mine.Find(ThingKind.Flashlight);
                    // The torch is held and used only when the player's hands exist and the bag
                    // search returned a non-negative index.
                    if (hands != null && torch >= 0) { hands.Hold(torch); hands.UseHeld(); }
                    yield return Wait(0.5f);
                    yield return Shoot("g05b_flashlight_in_hand");
                    // Tab-down states are queued before each of the three bag pictures with no
                    // release between them; the first empty keyboard state comes only before the
                    // gamepad part.
                    InputSystem.QueueStateEvent(Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.Tab), -1);
                    yield return Wait(0.5f);
                    yield return Shoot("g06_bag");
                    // The bag with a thing chosen.
                    int med = Bag.Mine.Find(ThingKind.MedKit);
                    // Selects the medkit slot when one is found; Click(-1) after the picture
                    // clears the selection.
                    if (med >= 0) BagScreen.Click(med);
                    InputSystem.QueueStateEvent(Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.Tab), -1);
                    yield return Wait(0.4f);
                    yield return Shoot("g06b_bag_menu");
                    BagScreen.Click(-1);
                    // The bag with nothing free.
                    while (!Bag.Mine.IsFull) Bag.Mine.Add(BagThing.Of(ThingKind.Water, 1f));
                    InputSystem.QueueStateEvent(Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.Tab), -1);
                    yield return Wait(0.4f);
                    yield return Shoot("g06c_bag_full");
                    // The bag under a gamepad.
                    InputSystem.QueueStateEvent(Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(), -1);
                    yield return Wait(0.3f);
                    // Adds a virtual gamepad and makes it current. Select is held in every state,
                    // and each other button is tapped by a state of Select plus that button
                    // followed by Select alone. The sequence is DpadRight and A before the first
                    // pad picture, and B, Y and DpadDown before the second.
                    Gamepad pad = InputSystem.AddDevice<Gamepad>();
                    pad.MakeCurrent();
                    var press = new UnityEngine.InputSystem.LowLevel.GamepadState().WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Select);
                    InputSystem.QueueStateEvent(pad, press, -1);
                    yield return Wait(0.3f);
                    InputSystem.QueueStateEvent(pad, new UnityEngine.InputSystem.LowLevel.GamepadState().WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Select).WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadRight), -1);
                    yield return Wait(0.1f);
                    InputSystem.QueueStateEvent(pad, press, -1);
                    yield return Wait(0.1f);
                    InputSystem.QueueStateEvent(pad, new UnityEngine.InputSystem.LowLevel.GamepadState().WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Select).WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.A), -1);
                    yield return Wait(0.1f);
                    InputSystem.QueueStateEvent(pad, press, -1);
                    yield return Wait(0.4f);
                    yield return Shoot("g06d_bag_pad_menu");
                    // And the cursor moving under the pad.
                    InputSystem.QueueStateEvent(pad, new UnityEngine.InputSystem.LowLevel.GamepadState().WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Select).WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.B), -1);
                    yield return Wait(0.1f);
                    InputSystem.QueueStateEvent(pad, press, -1);
                    yield return Wait(0.1f);
                    InputSystem.QueueStateEvent(pad, new UnityEngine.InputSystem.LowLevel.GamepadState().WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Select).WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Y), -1);
                    yield return Wait(0.1f);
                    InputSystem.QueueStateEvent(pad, new UnityEngine.InputSystem.LowLevel.GamepadState().WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Select).WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadDown), -1);
                    yield return Wait(0.1f);
                    InputSystem.QueueStateEvent(pad, press, -1);
                    yield return Wait(0.4f);
                    yield return Shoot("g06e_bag_pad_moving");
                    // Let go of everything and unplug the pad.
                    InputSystem.QueueStateEvent(pad, new UnityEngine.InputSystem.LowLevel.GamepadState(), -1);
                    yield return Wait(0.3f);
                    InputSystem.RemoveDevice(pad);
                    // The map with friends on it, made up for this shot; one of them is down.
                    MapScreen.TourFriends = new System.Collections.Generic.List<MapScreen.Friend> {
                        new MapScreen.Friend { Name = "Jules", Position = new Vector3(-28, 0, 46), Heading = 300 },
                        new MapScreen.Friend { Name = "Tess", Position = new Vector3(-205, 0, 30), Heading = 250 },
                        new MapScreen.Friend { Name = "Bramble", Position = new Vector3(70, 0, 190), Heading = 0, Down = true },
                    };
                    InputSystem.QueueStateEvent(Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.M), -1);
                    yield return Wait(0.1f);
                    InputSystem.QueueStateEvent(Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(), -1);
                    yield return Wait(0.6f);
                    yield return Shoot("g06f_map");
                    InputSystem.QueueStateEvent(Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.M), -1);
                    yield return Wait(0.1f);
                    InputSystem.QueueStateEvent(Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(), -1);
                    yield return Wait(0.4f);
                    MapScreen.TourFriends = null;
                }
                // Pause, its own options, the report page, all on the pause screen.
                game.Pause();
                yield return Wait(0.5f);
                yield return Shoot("g07_pause");
                GameScreens screens = Object.FindAnyObjectByType<GameScreens>();
                if (screens != null)
                {
                    screens.Settings.Open();
                    yield return Wait(0.5f);
                    yield return Shoot("g08_pause_settings");
                    screens.Settings.Close();
                    screens.OpenReport();
                    yield return Wait(0.5f);
                    yield return Shoot("g09_pause_report");
                    screens.Report.Close(false);
                }
                game.Resume();
                yield return Wait(0.3f);
                // The panel a Give pops up, out of play.
                TradeScreen.Open(2, "Jules");
                TradeScreen.Toggle(true, 0);
                TradeScreen.ShowState(new[] { 12 }, new byte[] { 2 }, new[] { 0.25f }, false, true);
                yield return Wait(0.6f);
                yield return Shoot("g10_trade");
                TradeScreen.Cancel();

                // The table: take the seat, play a hand out, then stand up.
                yield return Wait(0.3f);
                CardTable cards = CardTable.Instance;
                PlayerController walker = LocalPlayer.Controller;
                // The card pictures need both the table and the local player. The player's
                // position and rotation are saved before sitting and restored after standing up.
                if (cards != null && walker != null)
                {
                    Vector3 wasAt = walker.transform.position;
                    Quaternion wasTurn = walker.transform.rotation;
                    cards.AskToSit(0);
                    yield return Wait(0.5f);
                    cards.Act(TableAction.BetUp);   // so the money line has something
                    // Four cards are stacked on the shoe only when a local table exists; otherwise
                    // the hand uses whatever the shoe deals.
                    if (cards.LocalTable != null)
                        cards.LocalTable.Shoe.StackNext(new[] {
                            Card.Of(1, Card.Suits.Hearts), Card.Of(9, Card.Suits.Clubs),
                            Card.Of(7, Card.Suits.Spades), Card.Of(12, Card.Suits.Diamonds) });
                    cards.Act(TableAction.PlaceBet);
                    yield return Wait(0.8f);
                    yield return Shoot("g10f_card_table");
                    cards.Act(TableAction.Stand);
                    yield return Wait(2.5f);   // the hand plays out
                    yield return Shoot("g10g_card_table_results");
                    cards.StandUp();
                    CharacterController body = walker.GetComponent<CharacterController>();
                    // An enabled CharacterController can override a position set directly on the
                    // transform, so it is switched off for the move and back on after.
                    if (body != null) body.enabled = false;
                    walker.transform.SetPositionAndRotation(wasAt, wasTurn);
                    if (body != null) body.enabled = true;
                    yield return Wait(0.3f);
                }

                // The downed screens — a CoopHud is made here if the scene has none,
                // and cleared again afterwards.
                CoopHud hud = Object.FindAnyObjectByType<CoopHud>();
                // Records whether the HUD was made here, so that only a HUD made by the tour is
                // destroyed afterwards.
                bool madeHud = hud == null;
                if (madeHud) hud = new GameObject("CoopHud (UI tour)").AddComponent<CoopHud>();
                CoopHud.TourDowned = new CoopHud.TourDownedScreen();
                yield return Wait(0.5f);
                yield return Shoot("g10b_coop_downed");
                // Watching another player while down, with what sits in front of the
                // camera hidden.
                Husk.Net.DownedView.TourWatching = true;
                // Every renderer under the main camera that is enabled is switched off and listed,
                // and only those listed are switched back on. The null check skips any that were
                // destroyed in the meantime.
                System.Collections.Generic.List<Renderer> inFront = new System.Collections.Generic.List<Renderer>();
                Camera cam = Camera.main;
                if (cam != null) foreach (Renderer r in cam.GetComponentsInChildren<Renderer>())
                        if (r.enabled) { r.enabled = false; inFront.Add(r); }
                CoopHud.TourDowned = new CoopHud.TourDownedScreen { watching = "Jules", helpedUp = 0.4f };
                yield return Wait(0.5f);
                yield return Shoot("g10c_coop_downed_watching");
                CoopHud.TourDowned = new CoopHud.TourDownedScreen { watching = "Bramble", silenced = true };
                yield return Wait(0.5f);
                yield return Shoot("g10e_coop_downed_by_mimic_watching");
                foreach (Renderer r in inFront) if (r != null) r.enabled = true;
                Husk.Net.DownedView.TourWatching = false;
                CoopHud.TourDowned = new CoopHud.TourDownedScreen { silenced = true };
                yield return Wait(0.5f);
                yield return Shoot("g10d_coop_downed_by_mimic");
                CoopHud.TourDowned = null;
                if (madeHud) Destroy(hud.gameObject);
                yield return Wait(0.3f);

                // The two dying screens, then dead, a retry, then the flight home.
                DebugCheats.Invincible = false;
                game.BeginDeath(DeathCause.Corn);
                yield return Wait(0.8f);
                yield return Shoot("g11_dying");
                yield return Wait(0.5f);
                yield return Shoot("g11b_dying_later");
                game.Die();
                yield return Wait(0.8f);
                yield return Shoot("g12_dead");
                game.Retry();
                yield return Wait(3.5f);
                // GameManager.Instance is read again after the retry and its wait instead of
                // keeping the earlier reference.
                game = GameManager.Instance;
                game.FlyAway();
                yield return Wait(6f);
                yield return Shoot("g13_won");
                // The screens a co-op run ends on: out with four, left behind with four,
                // out with two.
                Husk.UI.RunSummaryTable.TourSummary = TourSummary();
                yield return CoopEnd("g14_coop_flew_out_four", true,
                    "Milo (you) flew out.\nTess flew out.\nJules was left behind.\nBramble was left behind.");
                yield return CoopEnd("g15_coop_left_behind_four", false,
                    "Milo (you) was left behind.\nTess flew out.\nJules flew out.\nBramble flew out.");
                yield return CoopEnd("g16_coop_flew_out_two", true,
                    "Milo (you) flew out.\nTess was left behind.");
                GameScreens.TourCoopPlayers = null;
                Husk.UI.RunSummaryTable.TourSummary = null;
            }

            /// <summary>
            /// Builds a four-player summary from fixed tables indexed by player. For i = 0 to 3,
            /// items come out 3, 2, 1, 3, parts 1, 3, 5, 7, and revives 1, 2, 0, 1. Each player's
            /// down counts are copied only as far as both the table row and l.downs reach, so any
            /// extra entries on either side are ignored.
            /// </summary>
            Husk.Net.RunSummary TourSummary()
            {
                Husk.Net.RunSummary s = new Husk.Net.RunSummary();
                // How often each player went down, and how.
                int[][] downs = {
                    new[] { 2, 0, 0, 0, 0, 1 }, new[] { 0, 1, 0, 0, 0, 0 },
                    new[] { 0, 0, 1, 1, 1, 0 }, new[] { 0, 0, 0, 0, 0, 0 },
                };
                float[] sec = { 2531, 3290, 1904, 3290 }, dist = { 2410, 3880, 960, 4120 };
                for (int i = 0; i < 4; i++)
                {
                    Husk.Net.RunSummary.Line l = new Husk.Net.RunSummary.Line {
                        id = (ulong)i, character = i, seconds = sec[i], items = 3 - i % 3,
                        parts = i * 2 + 1, revives = (i + 1) % 3, metres = dist[i], };
                    for (int d = 0; d < downs[i].Length && d < l.downs.Length; d++)
                        l.downs[d] = downs[i][d];
                    s.Lines.Add(l);
                }
                return s;
            }

            // One co-op run's ending as it is shown: every item in, the players' lines
            // set, the run over, then the picture.
            IEnumerator CoopEnd(string name, bool gotOut, string players)
            {
                // Each ending starts from a fresh retry. The manager is fetched again after the
                // 3.5 second wait, not kept from before.
                GameManager.Instance.Retry();
                yield return Wait(3.5f);
                GameManager game = GameManager.Instance;
                // Every item in, so every part of the board is in its place in the picture.
                foreach (ItemId item in System.Enum.GetValues(typeof(ItemId)))
                {
                    // Every value of ItemId is collected, and each reading view is closed at once
                    // so that none is open for the picture.
                    game.CollectItem(item);
                    game.CloseReading();
                }
                GameScreens.TourCoopPlayers = players;
                // CoopEscaped is called only for endings where the player got out, and always
                // before CoopRunOver. The outcome passed is Escaped in every case, so the flew-out
                // and left-behind pictures differ only by that call and the players text.
                if (gotOut) game.CoopEscaped();
                game.CoopRunOver(Husk.Net.RunOutcome.Escaped);
                yield return Wait(1f);   // the board appears a moment into the fly
                yield return Shoot(name);
            }
        }
    }
}
