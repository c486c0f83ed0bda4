using Husk.Core;
using Husk.Items;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using UnityEngine;

namespace Husk.UI
{
    /// <summary>
    /// Light UI built with IMGUI at runtime: the interact prompt, the item counter, a hurt flash when hit,
    /// and the bars for lighter fuel and spray, head lamp, stamina, health, sanity and items.
    /// </summary>
    public class HudOverlay : MonoBehaviour
    {
        PlayerInteractor interactor;
        PlayerController player;
        PlayerHealth health;

        // The head lamp of the player being drawn, looked up again only when that player changes.
        PlayerController lampOf;
        HeadLamp lampSeen;

        // Sanity, the same way: re-read when the body changes.
        PlayerHealth sanityOf;
        PlayerSanity sanitySeen;
        LighterController lighter;
        GameManager game;
        bool wasReading;
        /// <summary>
        /// Set far in the past so the counter starts hidden, because elapsed exceeds hold plus
        /// fade.
        /// </summary>
        float counterShownAt = -999f;

        void Start()
        {
            FindPlayer();
            game = GameManager.Instance;
            if (game != null) game.StateChanged += OnStateChanged;
        }

        void OnDestroy()
        {
            if (game != null) game.StateChanged -= OnStateChanged;
        }

        void OnStateChanged(GameState state)
        {
            // The counter is shown only on the step from Reading back to Playing.
            if (state == GameState.Playing && wasReading) counterShownAt = Time.time;
            wasReading = (state == GameState.Reading);
        }

        /// <summary>0-1 visibility of the item counter: shown a moment after reading, then faded.</summary>
        public float CounterAlpha
        {
            get
            {
                if (game == null) return 0f;
                float elapsed = Time.time - counterShownAt;
                float hold = game.Tuning.counterHoldSeconds, fade = game.Tuning.counterFadeSeconds;
                // Outside the hold-and-fade window, including before it starts, the counter is
                // hidden.
                if (elapsed < 0f || elapsed > hold + fade) return 0f;
                // Fades linearly: with hold 2 and fade 1, an elapsed 2.5 gives 0.5.
                return elapsed <= hold ? 1f : 1f - (elapsed - hold) / fade;
            }
        }

        /// <summary>
        /// Whether the little centre dot is up for drawing: the setting on, someone actually playing, and no
        /// full-screen panel or held catch in the way. It does not mean you may grab.
        /// </summary>
        public bool CentreDotShown =>
            CentreDot.Shown(GameSettings.CentreDot, GameManager.IsPlaying,
                BagScreen.Showing || MapScreen.Showing || TradeScreen.IsOpen || CatchEscape.AnyHeld,
                Downed);

        /// <summary>
        /// The dot's eased strength, updated once per frame in Update and exposed so a UI test can read it.
        /// </summary>
        float dotUsable;
        public float CentreDotUsable => dotUsable;

        /// <summary>Online only: true while watching a friend, or while the local player is not active.</summary>
        static bool Downed
        {
            get
            {
                // Offline, the player is never treated as downed.
                if (!GameManager.Online) return false;
                if (DownedView.WatchingAFriend) return true;
                NetPlayer mine = NetPlayer.Mine();
                return mine != null && mine.State != RunPlayerState.Up;
            }
        }

        public string PromptText
        {
            get
            {
                if (interactor == null || interactor.Target == null) return "";
                return interactor.Target.Prompt;
            }
        }

        public float HealthShown => health != null ? health.Value.Fraction : 0f; // .Value: the raw pool

        public float StaminaShown => player != null ? player.StaminaFraction : 0f;

        public float FuelShown => lighter != null ? lighter.Fuel.Fraction : 0f;
        public float SprayShown => lighter != null ? lighter.SprayFraction : 0f;
        public bool SprayBarVisible => lighter != null && lighter.SpraySeconds > 0f;

        /// <summary>
        /// "Items 3/8", or the way out once every item is found.
        /// </summary>
        public string ItemsLine => game == null ? "" : game.AllItemsFound
            ? Texts.T("All items: the front door")
            : Texts.F("Items {0}/{1}", game.ItemsFound, GameInfo.TotalItems);

        void FindPlayer()
        {
            // Kept while active and enabled; otherwise all four references are fetched again, and
            // any of them may be null.
            if (player != null && player.isActiveAndEnabled) return;
            player = LocalPlayer.Controller;
            interactor = LocalPlayer.Interactor;
            health = LocalPlayer.Health;
            lighter = LocalPlayer.Lighter;
        }

        void Update()
        {
            FindPlayer();
            // Eased once per frame here rather than in OnGUI, which runs several times a frame;
            // unscaled so it keeps moving while paused.
            dotUsable = CentreDot.Towards(dotUsable,
                interactor != null && interactor.Target != null, Time.unscaledDeltaTime);
        }

        void OnGUI()
        {
            FindPlayer();
            if (!GameManager.IsPlaying) return;

            float s = UiStyle.Scale; // the HUD scale multiplies every size/offset below

            DrawHurtFlash();

            // Drawn on Repaint only, since OnGUI also runs for layout and input events.
            if (Event.current.type == EventType.Repaint && CentreDotShown) CentreDot.Draw(dotUsable, CentreDot.ScreenScale);

            string prompt = PromptText;
            if (!string.IsNullOrEmpty(prompt))
            {
                DrawPrompt(prompt, s);
            }

            // News lines show in single player only.
            string news = game != null ? Texts.Show(game.News) : "";
            if (news.Length > 0 && !GameManager.Online)
            {
                UiStyle.ShadowedLabel(new Rect(0, Screen.height * 0.08f, Screen.width, 36f * s), news,
                    UiStyle.Text(24, UiStyle.Pale, TextAnchor.MiddleCenter), 1f);
            }

            float counterAlpha = CounterAlpha;
            if (counterAlpha > 0f)
            {
                var rect = new Rect(0, 60f * s, Screen.width - 70f * s, 60f * s);
                // The count still shows once all items are found.
                string line = Texts.F("Items {0}/{1}", game.ItemsFound, GameInfo.TotalItems);
                UiStyle.ShadowedLabel(rect, line,
                    UiStyle.Text(34, UiStyle.Pale, TextAnchor.MiddleRight), counterAlpha);
                if (game.AllItemsFound)
                    UiStyle.ShadowedLabel(new Rect(0, 110f * s, Screen.width - 70f * s, 50f * s),
                        game.FrontDoorOpened ? Texts.T("Out the front door, into the farm.") : Texts.T("The front door."),
                        UiStyle.Text(24, UiStyle.Pale, TextAnchor.MiddleRight, FontStyle.Italic), counterAlpha);
            }

            if (GameSettings.ShowHud) DrawBars(s);
        }

        static void DrawPrompt(string prompt, float s)
        {
            float y = Screen.height * 0.58f;
            float height = 50f * s;
            prompt = Texts.Show(prompt);

            if (!prompt.StartsWith("E: "))
            {
                UiStyle.ShadowedLabel(new Rect(0, y, Screen.width, height), prompt,
                    UiStyle.Text(27, UiStyle.Pale, TextAnchor.MiddleCenter), 1f);
                return;
            }

            // The interact key goes in its own box, showing the current binding. A translation that drops
            // "E: " falls back to the plain line above.
            string action = prompt.Substring(3);
            GUIStyle words = UiStyle.Text(27, UiStyle.Pale, TextAnchor.MiddleLeft);
            // No wrapping, so CalcSize gives the one-line width that the centring depends on.
            words.wordWrap = false;
            string key = KeyBindings.Key(GameKey.Interact);
            float keySize = 42f * s, gap = 16f * s;
            float keyWidth = UiStyle.KeyLabelWidth(keySize, key, 24, 0f);
            // Centres the key, the gap and the words together: key 42, gap 16 and words 300 on a
            // 1920 screen give x 781.
            float x = (Screen.width - (keyWidth + gap + words.CalcSize(new GUIContent(action)).x)) * 0.5f;
            float drawn = UiStyle.KeyLabel(x, y + 3f * s, keySize, key, 24, 0f);
            // The words start after the width KeyLabel actually drew.
            UiStyle.ShadowedLabel(new Rect(x + drawn + gap, y, Screen.width, height), action, words, 1f);
        }

        /// <summary>
        /// The right edge of the left column's labels, measured during this frame's Repaint. Zero when no frame
        /// has measured it lately.
        /// </summary>
        public static float LeftColumnEnd
            => Time.frameCount - leftFrame > 2 ? 0f : leftEnd;

        /// <summary>
        /// Starts far back so LeftColumnEnd reads zero until a frame has measured.
        /// </summary>
        static int leftFrame = -100;
        static float leftEnd;

        static void NoteLeftColumn(Rect words, GUIStyle style, string text)
        {
            // Measured on Repaint only, when the label is actually drawn.
            if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != EventType.Repaint) return;
            float end = words.x + style.CalcSize(new GUIContent(text)).x;
            // The first label of a new frame resets the maximum, so older, wider labels do not
            // hold the edge out.
            if (leftFrame != Time.frameCount) { leftFrame = Time.frameCount; leftEnd = 0f; }
            leftEnd = Mathf.Max(leftEnd, end);
        }

        void DrawBars(float s)
        {
            // Rows stack up from the bottom, 30 scaled units each: at 1080 high and scale 1, row 0
            // sits at 1010 and row 1 at 980.
            int row = 0;
            if (lighter != null)
            {
                bool low = lighter.IsLowOnFuel;
                // An unlit lighter's bar is dimmed to 0.45.
                float strength = lighter.IsLit ? 1f : 0.45f;
                // The low-fuel colour wins over the burning colour.
                Color fill = low ? new Color(0.95f, 0.38f, 0.12f)
                    : lighter.IsBurning ? new Color(1f, 0.82f, 0.4f) : new Color(0.85f, 0.68f, 0.32f);

                string fuelLabel = lighter.Fuel.IsEmpty ? Texts.T("Lighter empty")
                    : low ? Texts.T("Lighter fluid low") : Texts.T("Lighter fluid");
                Bar(s, row++, fuelLabel, lighter.Fuel.Fraction, fill, strength);

                if (SprayBarVisible)
                    Bar(s, row++, Texts.T("Spray can"), lighter.SprayFraction,
                        lighter.IsSpraying ? new Color(0.75f, 0.9f, 1f) : new Color(0.5f, 0.66f, 0.78f), 1f);
            }

            // The lamp of the player being drawn, looked up again when that player changes.
            if (player != lampOf)
            {
                lampOf = player;
                lampSeen = player != null ? player.GetComponent<HeadLamp>() : null;
            }
            HeadLamp lamp = lampSeen;
            // The lamp bar shows only when HeadLamp.IWearIt is set.
            if (lamp != null && HeadLamp.IWearIt)
                // An empty lamp's label says what to look for.
                Bar(s, row++,
                    lamp.Fuel <= 0.001f ? Texts.T("Lamp dry: find carbide")
                        : lamp.Lit ? Texts.T("Carbide lamp") : Texts.T("Carbide lamp (L to light)"),
                    lamp.Fuel,
                    lamp.Lit ? new Color(1f, 0.88f, 0.62f) : new Color(0.78f, 0.72f, 0.58f),
                    lamp.Lit ? 1f : 0.5f);

            if (player != null)
            {
                bool winded = player.StaminaFraction < player.Tuning.lowStaminaFraction;
                Bar(s, row++, Texts.T("Stamina"), player.StaminaFraction,
                    winded ? new Color(0.6f, 0.45f, 0.42f) : new Color(0.62f, 0.72f, 0.66f), 0.8f);
            }

            if (health != null)
            {
                Bar(s, row++, Texts.T("Health"), health.Value.Fraction, new Color(0.72f, 0.16f, 0.14f), 1f);

                if (health != sanityOf)
                {
                    sanityOf = health;
                    sanitySeen = health.GetComponent<PlayerSanity>();
                }
                PlayerSanity sanity = sanitySeen;
                if (sanity != null && sanity.Value != null) // not `?.`: Unity reports destroyed objects as null only through ==
                {
                    bool none = sanity.Value.IsEmpty;
                    Bar(s, row++, none ? Texts.T("Sanity gone: health and stamina held at half") : Texts.T("Sanity"),
                        sanity.Value.Fraction,
                        none ? new Color(0.45f, 0.3f, 0.5f) : new Color(0.62f, 0.52f, 0.78f), 1f);
                }
            }

            // The item boxes take the next row above the last bar drawn.
            if (game != null) ItemBoxes(s, row++);
        }

        /// <summary>
        /// One small box per item, filled as the items come in, with the item line beside them; both brighten
        /// while the counter is showing.
        /// </summary>
        void ItemBoxes(float s, int row)
        {
            float w = 220f * s, h = 13f * s, rowHeight = 30f * s, gap = 5f * s;
            int boxes = GameInfo.TotalItems;
            int found = game.ItemsFound;
            // Eight boxes share the width less seven gaps: (220 - 35) / 8 = 23.125 at scale 1.
            float boxWidth = (w - gap * (boxes - 1)) / boxes;
            float y = Screen.height - 70f * s - row * rowHeight;
            // 0.85 when idle, rising to 1 while the counter is fully shown.
            float dim = 0.85f + 0.15f * CounterAlpha;
            for (int i = 0; i < boxes; i++)
                UiStyle.Gauge(new Rect(70f * s + i * (boxWidth + gap), y, boxWidth, h),
                    i < found ? 1f : 0f, new Color(0.92f, 0.82f, 0.58f), dim);

            var rect = new Rect(70f * s + w + 14f * s, y - 8f * s, 330f * s, 28f * s);
            GUIStyle words = UiStyle.Text(UiStyle.Face.Heading, 18, UiStyle.Pale, TextAnchor.MiddleLeft);
            words.wordWrap = false;
            UiStyle.ShadowedLabel(rect, ItemsLine, words, 0.9f * dim);
            // The item line counts toward LeftColumnEnd, just like the bar labels.
            NoteLeftColumn(rect, words, ItemsLine);
        }

        static void Bar(float s, int row, string label, float fraction, Color fill, float dim)
        {
            float w = 220f * s, h = 13f * s, x = 70f * s;
            float y = Screen.height - 70f * s - row * (30f * s);
            UiStyle.Gauge(new Rect(x, y, w, h), fraction, fill, dim);
            var rect = new Rect(x + w + 14f * s, y - 8f * s, 330f * s, 28f * s);
            GUIStyle words = UiStyle.Text(UiStyle.Face.Heading, 18, UiStyle.Pale, TextAnchor.MiddleLeft);
            words.wordWrap = false; // one row each, as ever: never pulled from the left edge
            UiStyle.ShadowedLabel(rect, label, words, dim * 0.9f);
            NoteLeftColumn(rect, words, label);
        }

        void DrawHurtFlash()
        {
            if (health == null) return;
            float since = health.SecondsSinceHit;
            // The flash lasts half a second and fades linearly: 0.85 at the hit and 0.425 after
            // 0.25 s.
            if (since > 0.5f) return;
            UiStyle.Vignette((1f - since / 0.5f) * 0.85f, new Color(0.62f, 0.03f, 0.03f));
        }
    }
}
