using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Husk.Core
{
    /// <summary>The options the player can change, kept in PlayerPrefs so the choices last between sessions.</summary>
    public static class GameSettings
    {
        // -- Screen, -- where the picture goes and how it is painted.
        public static float Brightness = 1.0f;                     // 0.5 darker ... 1.0 as made ... 2.5 lifted for dark rooms
        public static FullScreenMode ScreenMode = FullScreenMode.FullScreenWindow;
        public static int ResolutionWidth = 0;                     // 0 = the monitors native size
        public static int ResolutionHeight = 0;
        public static bool VSync = true;
        public static int FrameCap = 0;                            // 0 = no cap; only used while vsync is off
        public static bool ShowFps;

        public static float FieldOfView = 70f;
        /// <summary>The picture: render scale, the corn, the shadows, the fog, the textures, the anti-aliasing and the draw distances.</summary>
        public static GraphicsChoices Graphics = GraphicsPresets.Of(GraphicsPreset.High);
        /// <summary>Which graphics API the player chose to draw the frames with; Auto leaves it to the engine.</summary>
        public static GraphicsApiChoice DirectX = GraphicsApiChoice.Auto;
        /// <summary>The API a refusal was recorded for, Null while none holds; saved so it is kept across a restart.</summary>
        public static UnityEngine.Rendering.GraphicsDeviceType DirectXRefused = UnityEngine.Rendering.GraphicsDeviceType.Null;
        public static int PendingApiFrom = -1;
        /// <summary>Whether the pending API switch has been played; <see cref="PendingApiFrom"/> is -1 while none is pending.</summary>
        public static bool PendingApiTried;

        public static bool FilmGrain = true;
        public static bool ChromaticAberration = true;
        public static bool Vignette = true;

        // -- Sound, on a 0..1 scale each.
        public static float MasterVolume = 1f;                     // one fader for the whole game
        public static float MusicVolume = 1f;
        public static float EffectsVolume = 1f;
        public static float AmbienceVolume = 1f;
        public static bool Subtitles = true;                       // the line spoken over a radio or in a cutscene, on screen
        public static int SubtitleSize = 1;                        // 0 small, 1 medium, 2 large, 3 huge
        public static bool Captions;
        public static string Language = Languages.English;         // a language code; a fresh start takes the system's language

        // -- Controls.
        public static float MouseSensitivity = 1f;
        public static bool InvertY;
        /// <summary>Whether the camera bobs with the walk. On by default.</summary>
        public static bool HeadBob = true;

        // The push-to-talk keys older builds saved as a number; read once into the key bindings.
        static readonly string[] OldPushToTalkKeyPaths =
        {
            "<Keyboard>/b", "<Keyboard>/v", "<Keyboard>/capsLock", "<Mouse>/backButton", "<Mouse>/forwardButton"
        };

        // -- The HUD and performance sharing.
        public static bool ShowHud = true;
        /// <summary>The small dot in the middle of the screen.</summary>
        public static bool CentreDot = true;
        /// <summary>Whether this player's machine shares its performance. On by default.</summary>
        public static bool SharePerformance = true;

        // -- Multiplayer. LobbyChat shows what players say in the lobby and the HUD strip; VoiceChat lets them talk in that room.
        public static bool LobbyChat = true;
        public static bool VoiceChat = true;
        /// <summary>Speak without holding the talk key, the mic gates on volume instead. Off by default.</summary>
        public static bool VoiceOpenMic;
        public static float OpenMicSensitivity = 0.5f;
        public static float VoiceVolume = 1f;
        // -- Microphone. "" takes the default device.
        public static string Microphone = "";

        // -- Audio. MuteForTests keeps the game near silent and makes the options write under their own keys.
        public static bool MuteForTests;
        /// <summary>The gain used while MuteForTests is set, held at 0.001 at most.</summary>
        public static float TestVolume;

        /// <summary>
        /// Under a test mute the gain never goes above 0.001, even when TestVolume is set higher. A
        /// dedicated server or test client is held at 0. Otherwise the master fader is used within
        /// 0..1, so a MasterVolume of 1.4 plays at 1.
        /// </summary>
        public static float Volume => MuteForTests ? Mathf.Clamp(TestVolume, 0f, 0.001f)
            : SilentLaunch ? 0f
            : Mathf.Clamp01(MasterVolume);

        // A dedicated server or a test client plays silent; worked out on first use.
        static int silentLaunch = -1;

        static bool SilentLaunch
        {
            get
            {
                // -1 means not yet worked out. The answer is kept after the first read, so later
                // changes to CoopLaunch are not picked up.
                if (silentLaunch < 0)
                {
                    silentLaunch = Husk.Net.CoopLaunch.IsDedicatedServer || Husk.Net.CoopLaunch.TestClientAddress != null ? 1 : 0;
                }

                return silentLaunch == 1;
            }
        }

        /// <summary>Fires whenever the settings are applied.</summary>
        public static event System.Action Changed;

        // Read on every call, so a test launch writes under its own keys and never over the player's.
        static string Prefix => MuteForTests ? "husk.testsettings." : "husk.settings.";

        /// <summary>The PlayerPrefs prefix the options actually write under: the player key, or the test key while MuteForTests is set.</summary>
        public static string StorePrefix => Prefix;

        // The engine leaves static fields standing across editor play modes; these are reset so the next one starts fresh.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Drops the listeners from the previous play mode so they are not called on objects
            // that no longer exist.
            Changed = null;
            // Cleared before SetDefaults, because StartingPreset and Prefix both read it.
            MuteForTests = false;
            TestVolume = 0f;
            SetDefaults();
        }

        // Runs before the first scene loads, so the saved screen settings are in place before the menu draws a frame.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LoadAtStart()
        {
            // Runs first so the -preset override below replaces the saved graphics rather than
            // being overwritten by them. The override is only written to PlayerPrefs when Save
            // runs.
            Load();

            // -preset on the command line wins over what was saved.
            CommandLinePreset = PresetFromCommandLine();
            if (CommandLinePreset.HasValue)
                Graphics = GraphicsPresets.Of(CommandLinePreset.Value);
            StartupTrace.Note("settings read");
            // Only the screen is put into effect here. AudioListener.volume and Changed wait for
            // Apply.
            ApplyScreen();
            StartupTrace.Note($"screen settings applied ({ScreenMode} {ResolutionWidth}x{ResolutionHeight})");
        }

        // The launch's -preset override, if one was given.
        public static GraphicsPreset? CommandLinePreset { get; private set; }

        /// <summary>The preset the graphics block currently reads as.</summary>
        public static GraphicsPreset Preset => GraphicsPresets.Which(Graphics);

        /// <summary>The preset a fresh start plays at: High in the editor and under a test mute, otherwise the tier picked for this machine.</summary>
        public static GraphicsPreset StartingPreset =>
            Application.isEditor || MuteForTests ? GraphicsPreset.High : GraphicsPresets.PickFor(PcDescription.ThisPc());

        /// <summary>Soft shadows, part of the graphics block.</summary>
        public static bool SoftShadows
        {
            get => Graphics.softShadows;
            set => Graphics.softShadows = value;
        }

        /// <summary>The anti-aliasing setting of the graphics block.</summary>
        public static int AntiAliasing
        {
            get => Graphics.antiAliasing;
            set => Graphics.antiAliasing = value;
        }

        /// <summary>Puts every option back to how a fresh start has it.</summary>
        public static void SetDefaults()
        {
            Brightness = 1f;
            ScreenMode = FullScreenMode.FullScreenWindow;
            ResolutionWidth = ResolutionHeight = 0;
            VSync = true;
            FrameCap = 0;
            ShowFps = false;
            FieldOfView = 70f;
            // Depends on MuteForTests and on this machine, so the graphics defaults can differ
            // from one PC to another.
            Graphics = GraphicsPresets.Of(StartingPreset);
            DirectX = GraphicsApiChoice.Auto;
            FilmGrain = true;
            ChromaticAberration = true;
            Vignette = true;

            MasterVolume = 1f;
            MusicVolume = EffectsVolume = AmbienceVolume = 1f;
            Subtitles = true;
            SubtitleSize = 1;
            Captions = false;
            Language = Languages.FromSystem(Application.systemLanguage);

            MouseSensitivity = 1f;
            InvertY = false;
            HeadBob = true;

            ShowHud = true;
            CentreDot = true;
            SharePerformance = true;

            LobbyChat = true;
            VoiceChat = true;
            VoiceOpenMic = false;
            // Key bindings are reset together with the other options, so a default reset clears
            // the player's bindings as well.
            KeyBindings.ResetAll();
            Microphone = "";
            OpenMicSensitivity = 0.5f;
            VoiceVolume = 1f;
        }

        /// <summary>Reads every option from PlayerPrefs, falling back to the defaults for what was never saved.</summary>
        public static void Load()
        {
            // Defaults go in first, so every key that was never saved keeps its fresh-start value.
            SetDefaults();
            string p = Prefix;

            Brightness = PlayerPrefs.GetFloat(p + "brightness", Brightness);
            // A stored MaximizedWindow is turned into Windowed by Clamp at the end of Load.
            ScreenMode = (FullScreenMode)PlayerPrefs.GetInt(p + "screenMode", (int)ScreenMode);
            ResolutionWidth = PlayerPrefs.GetInt(p + "width", 0);
            ResolutionHeight = PlayerPrefs.GetInt(p + "height", 0);
            VSync = PlayerPrefs.GetInt(p + "vsync", VSync ? 1 : 0) == 1;
            FrameCap = PlayerPrefs.GetInt(p + "frameCap", FrameCap);
            ShowFps = PlayerPrefs.GetInt(p + "showFps", 0) == 1;
            FieldOfView = PlayerPrefs.GetFloat(p + "fov", FieldOfView);
            LoadGraphics();
            FilmGrain = PlayerPrefs.GetInt(p + "grain", 1) == 1;
            ChromaticAberration = PlayerPrefs.GetInt(p + "aberration", 1) == 1;
            Vignette = PlayerPrefs.GetInt(p + "vignette", 1) == 1;

            MasterVolume = PlayerPrefs.GetFloat(p + "volume", MasterVolume);
            MusicVolume = PlayerPrefs.GetFloat(p + "musicVolume", MusicVolume);
            EffectsVolume = PlayerPrefs.GetFloat(p + "effectsVolume", EffectsVolume);
            AmbienceVolume = PlayerPrefs.GetFloat(p + "ambienceVolume", AmbienceVolume);
            Subtitles = PlayerPrefs.GetInt(p + "subtitles", 1) == 1;
            SubtitleSize = PlayerPrefs.GetInt(p + "subtitleSize", SubtitleSize);
            Captions = PlayerPrefs.GetInt(p + "captions", 0) == 1;
            Language = PlayerPrefs.GetString(p + "language", Language);

            MouseSensitivity = PlayerPrefs.GetFloat(p + "mouse", MouseSensitivity);
            InvertY = PlayerPrefs.GetInt(p + "invertY", 0) == 1;
            HeadBob = PlayerPrefs.GetInt(p + "headBob", 1) == 1;

            ShowHud = PlayerPrefs.GetInt(p + "hud", 1) == 1;
            CentreDot = PlayerPrefs.GetInt(p + "centreDot", 1) == 1;
            SharePerformance = PlayerPrefs.GetInt(p + "sharePerf", 1) == 1;

            LobbyChat = PlayerPrefs.GetInt(p + "lobbyChat", 1) == 1;
            VoiceChat = PlayerPrefs.GetInt(p + "voice", 1) == 1;
            VoiceOpenMic = PlayerPrefs.GetInt(p + "openMic", 0) == 1;
            // Bindings are read before the old key is moved across, so HasKeyOverride sees any
            // binding the player already saved.
            KeyBindings.Load(PlayerPrefs.GetString(p + "keys", ""));

            // An old numbered push-to-talk key becomes a binding, unless the player has already bound that key anew.
            int oldTalkKey = PlayerPrefs.GetInt(p + "pttKey", 0);
            // An absent key reads 0 and is skipped, and so is any index past the table. Only 1 to
            // 4 are mapped; for example, 2 binds "<Keyboard>/capsLock".
            if (oldTalkKey > 0 && oldTalkKey < OldPushToTalkKeyPaths.Length && !KeyBindings.HasKeyOverride(GameKey.PushToTalk))
                KeyBindings.Bind(GameKey.PushToTalk, OldPushToTalkKeyPaths[oldTalkKey]);

            Microphone = PlayerPrefs.GetString(p + "mic", "");
            OpenMicSensitivity = PlayerPrefs.GetFloat(p + "openMicSensitivity", OpenMicSensitivity);
            VoiceVolume = PlayerPrefs.GetFloat(p + "voiceVolume", VoiceVolume);
            // Saved values outside the ranges, from hand edits or older builds, are pulled back
            // into range here.
            Clamp();
        }

        /// <summary>Writes every option to PlayerPrefs and applies them.</summary>
        public static void Save()
        {
            // Clamped before writing, so PlayerPrefs only ever holds in-range values.
            Clamp();
            string p = Prefix;

            PlayerPrefs.SetFloat(p + "brightness", Brightness);
            PlayerPrefs.SetInt(p + "screenMode", (int)ScreenMode);
            PlayerPrefs.SetInt(p + "width", ResolutionWidth);
            PlayerPrefs.SetInt(p + "height", ResolutionHeight);
            PlayerPrefs.SetInt(p + "vsync", VSync ? 1 : 0);
            PlayerPrefs.SetInt(p + "frameCap", FrameCap);
            PlayerPrefs.SetInt(p + "showFps", ShowFps ? 1 : 0);
            PlayerPrefs.SetFloat(p + "fov", FieldOfView);
            SaveGraphics();
            PlayerPrefs.SetInt(p + "grain", FilmGrain ? 1 : 0);
            PlayerPrefs.SetInt(p + "aberration", ChromaticAberration ? 1 : 0);
            PlayerPrefs.SetInt(p + "vignette", Vignette ? 1 : 0);

            PlayerPrefs.SetFloat(p + "volume", MasterVolume);
            PlayerPrefs.SetFloat(p + "musicVolume", MusicVolume);
            PlayerPrefs.SetFloat(p + "effectsVolume", EffectsVolume);
            PlayerPrefs.SetFloat(p + "ambienceVolume", AmbienceVolume);
            PlayerPrefs.SetInt(p + "subtitles", Subtitles ? 1 : 0);
            PlayerPrefs.SetInt(p + "subtitleSize", SubtitleSize);
            PlayerPrefs.SetInt(p + "captions", Captions ? 1 : 0);
            PlayerPrefs.SetString(p + "language", Language);

            PlayerPrefs.SetFloat(p + "mouse", MouseSensitivity);
            PlayerPrefs.SetInt(p + "invertY", InvertY ? 1 : 0);
            PlayerPrefs.SetInt(p + "headBob", HeadBob ? 1 : 0);

            PlayerPrefs.SetInt(p + "hud", ShowHud ? 1 : 0);
            PlayerPrefs.SetInt(p + "centreDot", CentreDot ? 1 : 0);
            PlayerPrefs.SetInt(p + "sharePerf", SharePerformance ? 1 : 0);

            PlayerPrefs.SetInt(p + "lobbyChat", LobbyChat ? 1 : 0);
            PlayerPrefs.SetInt(p + "voice", VoiceChat ? 1 : 0);
            PlayerPrefs.SetInt(p + "openMic", VoiceOpenMic ? 1 : 0);
            PlayerPrefs.SetString(p + "keys", KeyBindings.Save());
            // Once the bindings hold the key, the old number is removed so later loads read 0 and
            // skip it.
            PlayerPrefs.DeleteKey(p + "pttKey");
            PlayerPrefs.SetString(p + "mic", Microphone ?? "");
            PlayerPrefs.SetFloat(p + "openMicSensitivity", OpenMicSensitivity);
            PlayerPrefs.SetFloat(p + "voiceVolume", VoiceVolume);

            // Writes PlayerPrefs out now instead of waiting for the engine to quit.
            PlayerPrefs.Save();
            // Put into effect only after everything has been written, so the Changed listeners see
            // the saved state.
            Apply();
        }

        /// <summary>Puts the screen and volume options into effect and tells the listeners.</summary>
        public static void Apply()
        {
            ApplyScreen();
            AudioListener.volume = Volume;
            // Called after the screen and volume are set, so listeners read values that are
            // already in effect.
            Changed?.Invoke();
        }

        static void Clamp()
        {
            // Brightness range 0.5..2.5 and field of view range 55..100 degrees. A saved FOV of
            // 120 becomes 100.
            Brightness = Mathf.Clamp(Brightness, 0.5f, 2.5f);
            FieldOfView = Mathf.Clamp(FieldOfView, 55f, 100f);
            Graphics = Graphics.Clamped();
            MasterVolume = Mathf.Clamp01(MasterVolume);
            MusicVolume = Mathf.Clamp01(MusicVolume);
            EffectsVolume = Mathf.Clamp01(EffectsVolume);
            AmbienceVolume = Mathf.Clamp01(AmbienceVolume);
            SubtitleSize = Mathf.Clamp(SubtitleSize, 0, 3);
            Language = Languages.Clean(Language);
            MouseSensitivity = Mathf.Clamp(MouseSensitivity, 0.2f, 4f);
            // A negative cap becomes 0, which means no cap.
            FrameCap = Mathf.Max(0, FrameCap);
            OpenMicSensitivity = Mathf.Clamp01(OpenMicSensitivity);
            VoiceVolume = Mathf.Clamp01(VoiceVolume);
            // A null from code outside becomes "", the default device.
            if (Microphone == null)
                Microphone = "";
            // A maximized window is not offered; it plays as a plain window.
            if (ScreenMode == FullScreenMode.MaximizedWindow)
                ScreenMode = FullScreenMode.Windowed;
        }

        static void LoadGraphics()
        {
            // Keys that were never saved follow the tier picked for this machine, not a fixed
            // High.
            GraphicsChoices defaults = GraphicsPresets.Of(StartingPreset);
            GraphicsChoices g = defaults;
            string gfx = Prefix + "gfx.";

            g.renderScale = PlayerPrefs.GetFloat(gfx + "renderScale", defaults.renderScale);
            g.cornDensity = PlayerPrefs.GetFloat(gfx + "cornDensity", defaults.cornDensity);
            g.cornRichReach = PlayerPrefs.GetFloat(gfx + "cornRich", defaults.cornRichReach);
            g.cornPlainReach = PlayerPrefs.GetFloat(gfx + "cornPlain", defaults.cornPlainReach);
            g.cornCardReach = PlayerPrefs.GetFloat(gfx + "cornCards", defaults.cornCardReach);
            // Card reaches saved by older Low and Medium presets are lifted to the current one.
            bool oldLow = g.cornCardReach == 60f && g.cornDensity == 0.4f && g.cornPlainReach == 25f;
            bool oldMedium = g.cornCardReach == 80f && g.cornDensity == 0.75f && g.cornPlainReach == 45f;
            if (oldLow || oldMedium)
                g.cornCardReach = 95f;
            g.houseCornDetail = PlayerPrefs.GetFloat(gfx + "houseCornDetail", defaults.houseCornDetail);
            g.houseCornShadows = PlayerPrefs.GetFloat(gfx + "houseCornShadows", defaults.houseCornShadows);
            // Stored under Prefix without "gfx.", as SaveGraphics writes it. Both sides must
            // change together, or the stored value is lost.
            g.softShadows = PlayerPrefs.GetInt(Prefix + "softShadows", defaults.softShadows ? 1 : 0) == 1;
            g.shadowSize = PlayerPrefs.GetInt(gfx + "shadowSize", defaults.shadowSize);
            g.fogQuality = PlayerPrefs.GetInt(gfx + "fog", defaults.fogQuality);
            g.textureQuality = PlayerPrefs.GetInt(gfx + "textures", defaults.textureQuality);
            // Also outside "gfx.", matching SaveGraphics.
            g.antiAliasing = PlayerPrefs.GetInt(Prefix + "aa", defaults.antiAliasing);
            g.drawDistance = PlayerPrefs.GetFloat(gfx + "drawDistance", defaults.drawDistance);
            g.interiorDistance = PlayerPrefs.GetFloat(gfx + "interior", defaults.interiorDistance);
            g.grime = PlayerPrefs.GetInt(gfx + "grime", defaults.grime ? 1 : 0) == 1;
            g.clutter = PlayerPrefs.GetInt(gfx + "clutter", defaults.clutter ? 1 : 0) == 1;
            g.clouds = PlayerPrefs.GetInt(gfx + "clouds", defaults.clouds ? 1 : 0) == 1;
            g.moonShadows = PlayerPrefs.GetInt(gfx + "moonShadows", defaults.moonShadows);
            // Every saved graphics value is brought into range before it is used.
            Graphics = g.Clamped();

            // Held to the three choices 0..2. An out-of-range number falls to the nearest end.
            DirectX = (GraphicsApiChoice)Mathf.Clamp(PlayerPrefs.GetInt(gfx + "api", 0), 0, 2);
            // Read as stored, with no range check. Null when nothing was saved.
            DirectXRefused = (GraphicsDeviceType)PlayerPrefs.GetInt(gfx + "apiRefused", (int)GraphicsDeviceType.Null);
            // -1 when nothing was saved, meaning no API switch is pending.
            PendingApiFrom = PlayerPrefs.GetInt(gfx + "pendingApiFrom", -1);
            PendingApiTried = PlayerPrefs.GetInt(gfx + "pendingApiTried", 0) == 1;
        }

        static void SaveGraphics()
        {
            GraphicsChoices g = Graphics;
            string gfx = Prefix + "gfx.";

            PlayerPrefs.SetFloat(gfx + "renderScale", g.renderScale);
            PlayerPrefs.SetFloat(gfx + "cornDensity", g.cornDensity);
            PlayerPrefs.SetFloat(gfx + "cornRich", g.cornRichReach);
            PlayerPrefs.SetFloat(gfx + "cornPlain", g.cornPlainReach);
            PlayerPrefs.SetFloat(gfx + "cornCards", g.cornCardReach);
            PlayerPrefs.SetFloat(gfx + "houseCornDetail", g.houseCornDetail);
            PlayerPrefs.SetFloat(gfx + "houseCornShadows", g.houseCornShadows);
            PlayerPrefs.SetInt(Prefix + "softShadows", g.softShadows ? 1 : 0);
            PlayerPrefs.SetInt(gfx + "shadowSize", g.shadowSize);
            PlayerPrefs.SetInt(gfx + "fog", g.fogQuality);
            PlayerPrefs.SetInt(gfx + "textures", g.textureQuality);
            PlayerPrefs.SetInt(Prefix + "aa", g.antiAliasing);
            PlayerPrefs.SetFloat(gfx + "drawDistance", g.drawDistance);
            PlayerPrefs.SetFloat(gfx + "interior", g.interiorDistance);
            PlayerPrefs.SetInt(gfx + "grime", g.grime ? 1 : 0);
            PlayerPrefs.SetInt(gfx + "clutter", g.clutter ? 1 : 0);
            PlayerPrefs.SetInt(gfx + "clouds", g.clouds ? 1 : 0);
            PlayerPrefs.SetInt(gfx + "moonShadows", g.moonShadows);

            // The API choice and the pending-switch state are saved with the graphics keys, so
            // they survive a restart.
            PlayerPrefs.SetInt(gfx + "api", (int)DirectX);
            PlayerPrefs.SetInt(gfx + "apiRefused", (int)DirectXRefused);
            PlayerPrefs.SetInt(gfx + "pendingApiFrom", PendingApiFrom);
            PlayerPrefs.SetInt(gfx + "pendingApiTried", PendingApiTried ? 1 : 0);
        }

        static GraphicsPreset? PresetFromCommandLine()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end, so a trailing -preset with no value is ignored. The
            // first -preset found wins.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                // Matches -preset, -Preset and -PRESET alike.
                if (string.Equals(args[i], "-preset", StringComparison.OrdinalIgnoreCase))
                    return GraphicsPresets.Parse(args[i + 1]);
            }
            return null;
        }

        // The editor, a dedicated server, a test client and a launch that was given its own screen size keep the screen they have.
        static void ApplyScreen()
        {
            // The checks are ordered so that any one of these launches leaves the display
            // untouched, including vsync and the frame rate.
            if (Application.isEditor)
                return;
            if (Husk.Net.CoopLaunch.IsDedicatedServer || Husk.Net.CoopLaunch.TestClientAddress != null)
                return;
            if (Husk.Net.CoopLaunch.ScreenSizeGiven)
                return;

            QualitySettings.vSyncCount = VSync ? 1 : 0;
            // A cap only applies while vsync is off and it is positive. With VSync off and
            // FrameCap 144 this gives 144. With FrameCap 0 or vsync on it gives -1, the engine's
            // default.
            Application.targetFrameRate = VSync || FrameCap <= 0 ? -1 : FrameCap;

            // 0 means the monitor's own size, read from the main display.
            int width = ResolutionWidth > 0 ? ResolutionWidth : Display.main.systemWidth;
            int height = ResolutionHeight > 0 ? ResolutionHeight : Display.main.systemHeight;
            // Only called when something differs, so an Apply with unchanged settings does not
            // switch the display again.
            if (Screen.width != width || Screen.height != height || Screen.fullScreenMode != ScreenMode)
                Screen.SetResolution(width, height, ScreenMode);
        }
    }
}
