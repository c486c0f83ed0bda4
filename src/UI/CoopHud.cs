/*
 * Draws the co-op overlay with IMGUI and handles clicks on its one menu. Each frame OnGUI picks
 * one layout: the downed screen when TourDowned is set, a black loading screen while everyone is
 * still loading, or otherwise name tags over other players and mimics, the run information and,
 * when the menu is showing, the pause buttons. Update reads clicks and Escape for those same
 * states, so the button top and label list it tests must match what OnGUI drew. DrawDownedScreen
 * serves both the networked downed player and the tour, which only fills in a TourDownedScreen.
 */
using Husk.Core;
using Husk.Creatures;
using Husk.Net;
using Husk.Net.Voice;
using Husk.Player;
using Unity.Netcode;
using UnityEngine;

namespace Husk.UI
{
    /// <summary>
    /// Unity calls Update once per frame for input and OnGUI, possibly several times per frame, for
    /// drawing; both read shared static state rather than fields of this component.
    /// </summary>
    public class CoopHud : MonoBehaviour
    {
        // The pause menu, when there is one to pause: what you see while someone else carries on.
        public const float ButtonsTop = 0.45f;

        /// <summary>
        /// When set, OnGUI draws only the downed screen from these fields and skips every networked
        /// check, so it shows even with no CoopNetwork running.
        /// </summary>
        public static TourDownedScreen TourDowned;

        /// <summary>
        /// True only with no GameManager and a cursor that is not locked; Update uses it to decide
        /// whether the buttons take clicks, and OnGUI uses it to decide whether they are drawn.
        /// </summary>
        static bool MenuShowing =>
            GameManager.Instance == null && Cursor.lockState != CursorLockMode.Locked;

        static bool IAmLeader() => CoopLobby.IAmLeader();

        /// <summary>
        /// Built fresh on each read. Only the lobby leader gets Back to the Lobby, listed first, so
        /// index 0 names a different button for the leader than for everyone else.
        /// </summary>
        string[] Labels
        {
            get
            {
                if (!IAmLeader()) return new[] { Texts.T("Leave") };
                return new[] { Texts.T("Back to the Lobby"), Texts.T("Leave") };
            }
        }

        void Update()
        {
            var net = CoopNetwork.Instance;
            if (net == null) return;

            // Waiting for the others: Escape still gets you out.
            if (GameManager.WaitingForEveryone)
            {
                if (UiStyle.BackPressed()) net.Leave(Texts.T("You left before the game began."));
                return;
            }

            if (!MenuShowing) return;

            string[] labels = Labels;
            // Uses the same top and count as the buttons OnGUI draws, so a click lands on what is
            // shown; a negative index means nothing was clicked.
            int index = UiStyle.ClickedButton(Screen.height * ButtonsTop, labels.Length);
            if (index < 0) return;

            // The choice compares translated text rather than the index, because the leader's list
            // has an extra button in front. Any other label means Back to the Lobby, which is sent
            // only if a lobby exists.
            if (labels[index] == Texts.T("Leave")) net.Leave(null);
            else if (CoopLobby.Instance != null) CoopLobby.Instance.BackToLobbyRpc();
        }

        // ----- During play -----

        static void DrawRunInfo(float s)
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.State != GameState.Playing) return;

            var me = NetPlayer.Mine();

            // Your own voice, wherever you are looking.
            DrawMyVoice(me, s);

            string news = Texts.Show(gm.News);
            if (news.Length > 0)
                UiStyle.ShadowedLabel(new Rect(0, Screen.height * 0.08f, Screen.width, 36f * s), news,
                                      UiStyle.Text(24, UiStyle.Pale, TextAnchor.MiddleCenter), 1f);

            // Voice and news are already drawn at this point, so they still appear when
            // NetPlayer.Mine returns null.
            if (me == null) return;

            // A downed player gets the downed screen instead of the help prompt, never both.
            if (me.State == RunPlayerState.Downed)
            {
                DrawDowned(me, s);
                return;
            }

            // Someone else going down.
            NetPlayer fallen = me.CanHelp;
            // CanHelp is the fallen player this one can help, or null; the progress bar appears
            // 44*s under the prompt once helping has started.
            if (fallen != null)
            {
                UiStyle.ShadowedLabel(new Rect(0, Screen.height * 0.62f, Screen.width, 36f * s),
                    Texts.F("Hold {0}: help {1} up", KeyBindings.Key(GameKey.Interact), fallen.DisplayName),
                    UiStyle.Text(27, UiStyle.Pale, TextAnchor.MiddleCenter), 1f);
                if (fallen.HelpedUpProgress > 0f) DrawProgress(fallen.HelpedUpProgress, Screen.height * 0.62f + 44f * s, s);
            }
        }

        public static string SilencedLine => Texts.T("The mimic has your body. Nobody can hear you until a friend gets you up.");

        static void DrawDowned(NetPlayer me, float s)
        {
            var view = DownedView.Mine;
            // With no DownedView the player counts as neither watching nor able to watch, so the
            // dark layout shows without the watch hint.
            DrawDownedScreen(view?.WatchingName, view != null && view.CanWatch, me.Silenced, me.HelpedUpProgress, s);
        }

        /// <summary>
        /// SubsystemRegistration runs as play starts, before any scene loads, so a tour screen left
        /// from an earlier session is not drawn when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetTourStatics() { TourDowned = null; }

        /// <summary>The screen and its messages, shared with the down forest, where the player is not
        /// a <see cref="NetPlayer"/> at all.</summary>
        static void DrawDownedScreen(string watching, bool canWatch, bool silenced, float helpedUp, float s)
        {
            var hint = UiStyle.Text(24, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic);
            float y;

            // You cannot look yet: the dark is the only thing here, so it has to say what this is.
            if (watching == null)
            {
                UiStyle.Dim(0.35f);
                UiStyle.Vignette(0.7f, new Color(0.3f, 0.03f, 0.02f));
                // The text block below the title is 80 for the title, 40 for the help hint, and 36
                // for each optional line. With both optional lines at scale 1 that is 192, and the
                // shade spans that plus 100, starting 50 above the title.
                float block = 80f * s + 40f * s + (canWatch ? 36f * s : 0f) + (silenced ? 36f * s : 0f);
                UiStyle.SoftShade(new Rect(Screen.width * 0.2f, Screen.height * 0.34f - 50f * s, Screen.width * 0.6f, block + 100f * s), 0.75f);
                UiStyle.ShadowedLabel(new Rect(0, Screen.height * 0.34f, Screen.width, 80f * s), Texts.T("You are down."),
                    UiStyle.Text(UiStyle.Face.Title, 60, UiStyle.Pale, TextAnchor.MiddleCenter), 1f);
                // y marks the top of the next line, so the optional lines, the silenced note and
                // the bar stack below whatever came before.
                y = Screen.height * 0.34f + 80f * s;
                UiStyle.ShadowedLabel(new Rect(0, y, Screen.width, 40f * s),
                    Texts.F("A friend can hold {0} beside you to help you up.", KeyBindings.Key(GameKey.Interact)), hint);
                y += 40f * s;
                if (canWatch)
                {
                    UiStyle.ShadowedLabel(new Rect(0, y, Screen.width, 36f * s),
                        Texts.F("{0}: watch a friend", KeyBindings.Key(GameKey.WatchFriend)),
                        UiStyle.Text(22, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic));
                    y += 36f * s;
                }
            }
            else
            {
                // While watching a friend there is no dim and a lighter vignette, and the text
                // moves up near the top so the friend's view stays visible.
                UiStyle.Vignette(0.45f, new Color(0.3f, 0.03f, 0.02f));
                y = Screen.height * 0.08f + 44f * s;
                // The shade covers 40 above the heading, the heading and hint (78), the silenced
                // line if any, and 80 more for the bar.
                UiStyle.SoftShade(new Rect(Screen.width * 0.2f, y - 40f * s, Screen.width * 0.6f, 78f * s + (silenced ? 36f * s : 0f) + 80f * s), 0.6f);
                UiStyle.ShadowedLabel(new Rect(0, y, Screen.width, 44f * s), Texts.F("Watching {0}", watching),
                    UiStyle.Text(UiStyle.Face.Heading, 32, UiStyle.Pale, TextAnchor.MiddleCenter), 1f);
                y += 44f * s;
                UiStyle.ShadowedLabel(new Rect(0, y, Screen.width, 34f * s),
                    Texts.F("You are down.  {0} or a click: the next friend.  {1}: your own eyes.",
                            KeyBindings.Key(GameKey.WatchFriend), KeyBindings.Key(GameKey.OwnEyes)),
                    UiStyle.Text(21, UiStyle.Muted, TextAnchor.MiddleCenter, FontStyle.Italic));
                y += 34f * s;
            }

            // Nobody else can hear you, so the screen says so.
            if (silenced)
            {
                // Drawn at whatever y the chosen layout left, so it follows either layout.
                UiStyle.ShadowedLabel(new Rect(0, y, Screen.width, 36f * s), SilencedLine,
                    UiStyle.Text(23, UiStyle.Amber, TextAnchor.MiddleCenter, FontStyle.Italic));
                y += 36f * s;
            }

            // Appears 16*s under the last line only once someone has started helping.
            if (helpedUp > 0f) DrawProgress(helpedUp, y + 16f * s, s);
        }

        static void DrawMyVoice(NetPlayer me, float s)
        {
            // Nothing is drawn without a VoiceCapture on this player, or with voice chat turned
            // off in settings.
            var cap = me != null ? me.GetComponent<VoiceCapture>() : null;
            if (cap == null || !GameSettings.VoiceChat) return;

            var input = me.GetComponent<InputReader>();
            // Shown only while sending or holding push-to-talk, so the corner stays empty when the
            // player is quiet.
            bool shown = cap.Sending || (input != null && input.PushToTalkHeld);
            if (!shown) return;

            bool silenced = cap.Silenced;
            // Silenced takes priority over a capture problem, which takes priority over plain
            // Talking. The first two are drawn in the warm warning colour.
            string note = silenced ? Texts.T("Nobody can hear you")
                        : cap.Problem.Length > 0 ? Texts.T(cap.Problem)
                        : Texts.T("Talking");
            UiStyle.ShadowedLabel(new Rect(Screen.width - 420f * s, Screen.height - 64f * s, 400f * s, 40f * s),
                note, UiStyle.Text(24, silenced || cap.Problem.Length > 0 ? new Color(0.95f, 0.6f, 0.45f) : UiStyle.Pale,
                                   TextAnchor.MiddleRight));
        }

        static void DrawProgress(float fraction, float y, float s)
        {
            // A 340 by 16 bar, scaled by s and centred across the screen.
            float width = 340f * s, height = 16f * s;
            UiStyle.Gauge(new Rect((Screen.width - width) * 0.5f, y, width, height), fraction, UiStyle.Amber, 1f);
        }

        // ----- Waiting for the others -----

        static void DrawWaiting(float s)
        {
            // A lower depth draws this over other OnGUI scripts, and the black fill hides the
            // scene while it loads.
            GUI.depth = -1000;
            UiStyle.Fill(new Rect(0, 0, Screen.width, Screen.height), Color.black);

            // Say how close the slowest person is. "Loading the house" for half a minute reads as a
            // bug; "3 of 4 have it" does not.
            string detail = "";
            var lobby = CoopLobby.Instance;
            // Shown only with more than one starter and some still loading: 4 starters with 3
            // loaded reads "3 of 4 have it loaded". Alone, or once everyone has it, only the
            // heading shows.
            if (lobby != null && lobby.HouseStarters.Value > 1 && lobby.HouseLoaded.Value < lobby.HouseStarters.Value)
                detail = Texts.F("{0} of {1} have it loaded", lobby.HouseLoaded.Value, lobby.HouseStarters.Value);

            UiStyle.ShadowedLabel(new Rect(0, Screen.height * 0.40f, Screen.width, 70f * s),
                Texts.T("Waiting for everyone to load the house..."),
                UiStyle.Text(UiStyle.Face.Heading, 40, UiStyle.Pale, TextAnchor.MiddleCenter), 1f);
            if (detail.Length > 0)
                UiStyle.ShadowedLabel(new Rect(0, Screen.height * 0.40f + 70f * s, Screen.width, 40f * s), detail,
                                      UiStyle.Text(24, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic));
            GUI.Label(new Rect(0, Screen.height * 0.40f + 120f * s, Screen.width, 36f * s), Texts.T("Esc: leave"),
                      UiStyle.Text(20, UiStyle.Muted, TextAnchor.MiddleCenter, FontStyle.Italic));
        }

        // ----- Everything -----

        void OnGUI()
        {
            float s = UiStyle.Scale;

            // Checked before the network, so the tour's screen shows even without a session.
            if (TourDowned != null)
            {
                DrawDownedScreen(TourDowned.watching, TourDowned.canWatch, TourDowned.silenced, TourDowned.helpedUp, s);
                return;
            }

            var net = CoopNetwork.Instance;
            if (net == null) return;

            if (GameManager.WaitingForEveryone)
            {
                DrawWaiting(s);
                return;
            }

            // Set back to the normal layer here because DrawWaiting sets -1000 on loading frames.
            GUI.depth = 0;

            // Names over everyone else: you need to know who is talking and who is down. The friend
            // you are watching while down gets none.
            var cam = Camera.main;
            if (cam != null)
            {
                foreach (var p in NetPlayer.All)
                {
                    // Skipped: destroyed entries, unspawned players, yourself, and bodies the
                    // mimic is wearing.
                    if (p == null || !p.IsSpawned || p.IsMine || p.WornByMimic) continue;
                    // The friend whose view you are watching while down gets no tag.
                    if (DownedView.Mine != null && p.OwnerClientId == DownedView.Mine.Watching) continue;

                    Vector3 head = p.transform.position + Vector3.up * 2.05f;
                    Vector3 screen = cam.WorldToScreenPoint(head);
                    // z is the distance in front of the camera. Points behind it (0 or less) or
                    // more than 25 away get no tag.
                    if (screen.z <= 0f || screen.z > 25f) continue;

                    // Screen y counts up from the bottom and GUI y counts down from the top, so y
                    // is flipped. The 240 by 30 tag is centred on the point.
                    var point = new Rect(screen.x - 120f * s, Screen.height - screen.y - 20f * s, 240f * s, 30f * s);
                    var voice = p.GetComponent<VoicePlayback>();
                    string line = p.DisplayName + (voice != null && voice.Talking ? "  (talking)" : "");
                    // Alpha is 1.4 minus z/20: full up to 8, then 0.4 at 20 and 0.15 at the
                    // cut-off of 25.
                    UiStyle.ShadowedLabel(point, line,
                                          UiStyle.Text(UiStyle.Face.Heading, 22, UiStyle.Pale, TextAnchor.MiddleCenter),
                                          Mathf.Clamp01(1.4f - screen.z / 20f));
                }

                // The mimic gets a name over it exactly as a player does, whenever it has one to show.
                foreach (var mimic in Mimic.All)
                {
                    // A mimic with no LookName gets no tag. Otherwise it uses the same anchor,
                    // range, fade and layout as a player.
                    if (mimic == null || mimic.LookName == null) continue;
                    Vector3 screen = cam.WorldToScreenPoint(mimic.transform.position + Vector3.up * 2.05f);
                    if (screen.z <= 0f || screen.z > 25f) continue;
                    var point = new Rect(screen.x - 120f * s, Screen.height - screen.y - 20f * s, 240f * s, 30f * s);
                    string line = mimic.LookName + (mimic.Talking ? "  (talking)" : "");
                    UiStyle.ShadowedLabel(point, line,
                        UiStyle.Text(UiStyle.Face.Heading, 22, UiStyle.Pale, TextAnchor.MiddleCenter),
                        Mathf.Clamp01(1.4f - screen.z / 20f));
                }
            }

            // Drawn after the tags and before the menu, so it sits above the tags and below the
            // backdrop.
            DrawRunInfo(s);

            if (!MenuShowing) return;

            UiStyle.Backdrop(0.6f);
            UiStyle.ShadowedLabel(new Rect(0, Screen.height * 0.30f, Screen.width, 70f * s), Texts.T("The game goes on for everyone else"),
                                  UiStyle.Text(UiStyle.Face.Heading, 32, UiStyle.Pale, TextAnchor.MiddleCenter), 1f);
            // Labels is read twice here and once in Update; each read gives the same list while
            // the leader state holds.
            UiStyle.DrawButtons(Screen.height * ButtonsTop, Labels);

            // The Esc hint is placed from the rect the button block occupies.
            var rect = UiStyle.ButtonRect(Screen.height * ButtonsTop, Labels.Length);
            GUI.Label(new Rect(0, rect.y + 10f * s, Screen.width, 36f * s), Texts.T("Esc: back to playing"),
                      UiStyle.Text(20, UiStyle.Muted, TextAnchor.MiddleCenter, FontStyle.Italic));
        }

        /// <summary>
        /// Plain fields filled in by the tour. canWatch starts true, so the watch hint shows unless
        /// it is turned off.
        /// </summary>
        public class TourDownedScreen
        {
            public string watching;
            public bool silenced;
            public float helpedUp;
            public bool canWatch = true;
        }
    }
}
