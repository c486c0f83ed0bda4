/*
 * Runs the startup screens, a photosensitivity warning and then a question about sharing
 * performance data, as a queue whose front entry is the screen on show. Begin fills the queue at
 * most once per launch from the stored choices, and only when the launch is allowed to show them;
 * Show and Clear replace or empty it directly. Each frame Update reads input for the front screen
 * once a short delay has passed, and Draw paints it. Going on or answering removes the front entry
 * and restarts the delay, so the next screen starts fresh. The queue and timer belong to each
 * instance, while the once-per-launch flag is static and shared.
 */
using System.Collections.Generic;
using Husk.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.UI
{
    public class StartScreens
    {
        /// <summary>What the next screen is for.</summary>
        public enum Step
        {
            /// <summary>
            /// Comes before Share whenever both are owed, because Needed adds it first.
            /// </summary>
            Warning,
            Share,
        }

        /// <summary>Set by the harness so it does not sit waiting at a screen.</summary>
        public static bool ForceForTests;

        /// <summary>
        /// Static, so a second instance or a second Begin in the same launch shows nothing; only
        /// ResetStatics and NewLaunchForTests set it back to false.
        /// </summary>
        private static bool doneThisLaunch;
        /// <summary>
        /// Screens still owed, front first; Current is index 0 and Showing is just whether the list
        /// is non-empty.
        /// </summary>
        private readonly List<Step> steps = new List<Step>();
        /// <summary>
        /// Unscaled time when the front screen appeared. Update ignores input for 0.4 seconds after
        /// it, so the press that ended one screen cannot also act on the next.
        /// </summary>
        private float shownAt;

        /// <summary>
        /// Runs at the start of each play session before scenes load, so the statics do not carry
        /// over between runs when the editor keeps the domain loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ForceForTests = false;
            doneThisLaunch = false;
        }

        /// <summary>A new launch, for the checks: everything shows again.</summary>
        public static void NewLaunchForTests()
        {
            doneThisLaunch = false;
        }

        /// <summary>The screen being shown, if any.</summary>
        public Step? Current => steps.Count > 0 ? steps[0] : default(Step?);

        public bool Showing => steps.Count > 0;

        /// <summary>The tick box under the warning.</summary>
        public bool DontShowAgain { get; private set; }

        /// <summary>
        /// ForceForTests alone is enough; otherwise every condition must hold: not in the editor,
        /// test muting off, a normal launch reported by the startup trace, and no UI tour asked
        /// for.
        /// </summary>
        private static bool Allowed => ForceForTests
            || (!Application.isEditor && !GameSettings.MuteForTests
                && StartupTrace.NormalLaunch && !UiTour.Requested);

        /// <summary>Which screens are owed, in order. Empty once both are settled.</summary>
        public static List<Step> Needed(bool skipWarning, bool shareAnswered)
        {
            // Example: skipWarning true and shareAnswered false gives just [Share]; false and true
            // gives [Warning]; both true gives an empty list, so Begin leaves nothing showing.
            List<Step> needed = new List<Step>();
            if (!skipWarning)
            {
                needed.Add(Step.Warning);
            }
            if (!shareAnswered)
            {
                needed.Add(Step.Share);
            }
            return needed;
        }

        public void Begin()
        {
            // Cleared before the guard, so a Begin that returns early still takes down anything
            // Show put up.
            steps.Clear();
            if (doneThisLaunch || !Allowed)
            {
                return;
            }
            // Set before the choices are read, so even an empty queue uses up this launch's turn.
            doneThisLaunch = true;
            steps.AddRange(Needed(StartChoices.SkipFlashWarning, StartChoices.ShareAnswered));
            shownAt = Time.unscaledTime;
        }

        /// <summary>Show one screen now.</summary>
        public void Show(Step step)
        {
            // Replaces the whole queue, dropping anything owed after the current screen;
            // doneThisLaunch is left as it is.
            steps.Clear();
            steps.Add(step);
            shownAt = Time.unscaledTime;
        }

        /// <summary>Throw everything away.</summary>
        public void Clear()
        {
            steps.Clear();
        }

        private void Next()
        {
            if (steps.Count > 0)
            {
                steps.RemoveAt(0);
            }
            // Reset even when the queue was already empty, so the next screen shown also gets the
            // full input delay.
            shownAt = Time.unscaledTime;
            UiStyle.ForgetPadForTests();
        }

        private static float S => UiStyle.Scale;

        private static Rect Panel
        {
            get
            {
                // Example: 1920 by 1080 at scale 1 gives min(1536, 1180) = 1180 wide at x = 370,
                // from y = 172.8 down to about 842 (62% of the height).
                float w = Mathf.Min(Screen.width * 0.8f, 1180f * S);
                return new Rect((Screen.width - w) * 0.5f, Screen.height * 0.16f, w, Screen.height * 0.62f);
            }
        }

        /// <summary>Where the tick box and its words sit. One row, so the box is against its
        /// words and not floating in the middle of the panel.</summary>
        public static Rect TickRect
        {
            get
            {
                Rect panel = Panel;
                // A 400 by 44 row, scaled, centred across the panel and 130 scaled units above its
                // bottom. UpdateWarning tests clicks against this same rect that DrawWarning draws
                // in, so the two stay in line.
                return new Rect(panel.center.x - 200f * S,
                    panel.yMax - 130f * S, 400f * S, 44f * S);
            }
        }

        /// <summary>Top of the answer buttons on the share question.</summary>
        public static float AnswerTop => Screen.height * 0.56f;

        public void Update()
        {
            if (!Showing)
            {
                return;
            }
            if (Time.unscaledTime - shownAt < 0.4f)
            {
                return;
            }
            // Anything other than Warning is handled as the share question.
            if (Current == Step.Warning)
            {
                UpdateWarning();
            }
            else
            {
                UpdateShare();
            }
        }

        private void UpdateWarning()
        {
            Mouse mouse = Mouse.current;
            // Tested before the general click: a click on the box only toggles and returns, and
            // anyClick also excludes the box area, so a click there never closes the screen.
            if (UiStyle.Clicked(TickRect))
            {
                DontShowAgain = !DontShowAgain;
                return;
            }
            bool anyClick = mouse != null && mouse.leftButton.wasReleasedThisFrame
                && !UiStyle.MouseIsOver(TickRect);
            // Any keyboard key goes on; the keyboard has no key for the tick box here.
            bool anyKey = Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame;
            Gamepad pad = Gamepad.current;
            bool padKey = false;
            if (pad != null)
            {
                // The north button toggles the box, as the hint's "Y" says; south, east, west or
                // Start go on instead.
                if (pad.buttonNorth.wasPressedThisFrame)
                {
                    DontShowAgain = !DontShowAgain;
                    return;
                }
                padKey = pad.buttonSouth.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame
                    || pad.buttonWest.wasPressedThisFrame || pad.startButton.wasPressedThisFrame;
            }
            if (anyClick || anyKey || padKey)
            {
                GoOnFromWarning();
            }
        }

        /// <summary>The tick box: the one press that does not end the screen.</summary>
        public void ToggleDontShowAgain()
        {
            DontShowAgain = !DontShowAgain;
        }

        /// <summary>Going on with <see cref="DontShowAgain"/> as it stands.</summary>
        public void GoOnFromWarning()
        {
            // Only ever sets the stored choice and never clears it, so an unticked box leaves a
            // stored skip in place.
            if (DontShowAgain)
            {
                StartChoices.SkipFlashWarning = true;
            }
            Next();
        }

        private void UpdateShare()
        {
            // Index 0 is "Yes, share" and 1 is "No, thanks", in the order DrawShare passes to
            // DrawButtons at the same AnswerTop; back counts as no.
            int button = UiStyle.ClickedButton(AnswerTop, 2);
            if (button == 0)
            {
                Answer(true);
                return;
            }
            if (button == 1 || UiStyle.BackPressed())
            {
                Answer(false);
            }
        }

        public void Answer(bool share)
        {
            // The answer goes to both StartChoices and PlayMeasure before the screen moves on.
            StartChoices.AnswerShare(share);
            PlayMeasure.Answered(share);
            Next();
        }

        public void Draw()
        {
            if (!Showing)
            {
                return;
            }
            // In IMGUI a lower depth draws on top, so -10 puts these screens over GUI drawn at
            // higher depths.
            GUI.depth = -10;
            UiStyle.Backdrop(0.93f, 0.85f);
            if (Current == Step.Warning)
            {
                DrawWarning(S);
            }
            else
            {
                DrawShare(S);
            }
        }

        private void DrawWarning(float s)
        {
            Rect panel = Panel;
            UiStyle.Panel(panel, 1f);
            UiStyle.Heading(Texts.T("Photosensitivity warning"), panel.y + 26f * s, 52, 560f);
            string body = Texts.T("This game has flickering firelight, sudden flashes of light and quick changes between dark and light. ")
                + Texts.T("A very small number of people may have a seizure when they see flashing lights or patterns, even if they have never had one before.\n\n")
                + Texts.T("If you or anyone in your family has had seizures or epilepsy, talk to a doctor before playing. ")
                + Texts.T("Stop playing at once and rest if you feel dizzy, see blurred or changed vision, twitch, or feel confused.");
            GUI.Label(new Rect(panel.x + 80f * s, panel.y + 130f * s, panel.width - 160f * s, panel.height - 290f * s), body,
                UiStyle.Text(25, UiStyle.Pale, TextAnchor.UpperCenter));
            Rect tick = TickRect;
            bool over = UiStyle.MouseIsOver(tick);
            UiStyle.TickBox(new Rect(tick.x, tick.y + 4f * s, 36f * s, 36f * s), DontShowAgain,
                over ? UiStyle.Bright : UiStyle.Pale);
            GUI.Label(new Rect(tick.x + 52f * s, tick.y, tick.width - 52f * s, tick.height),
                Texts.T("Don't show this again"), UiStyle.Text(23, over ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleLeft));
            // Example: a flicker of 0 gives 0.55 and a flicker of 1 gives full strength, so the
            // hint pulses but never drops below 0.55.
            float quiet = 0.55f + 0.45f * UiStyle.Flicker(0f);
            string hint = UiStyle.UsingPad
                ? Texts.T("Press A to go on  (Y: don't show this again)")
                : Texts.T("Press any key or click to go on");
            UiStyle.ShadowedLabel(new Rect(panel.x, panel.yMax - 70f * s, panel.width, 44f * s), hint,
                UiStyle.Text(UiStyle.Face.Heading, 24, UiStyle.Amber, TextAnchor.MiddleCenter), quiet);
        }

        private void DrawShare(float s)
        {
            Rect panel = Panel;
            UiStyle.Panel(panel, 1f);
            UiStyle.Heading(Texts.T("Before you play"), panel.y + 26f * s, 52, 560f);
            GUI.Label(new Rect(panel.x + 80f * s, panel.y + 136f * s, panel.width - 160f * s, 60f * s),
                Texts.T("Share performance data to help the game run better?"),
                UiStyle.Text(30, UiStyle.Bright, TextAnchor.UpperCenter));
            string sentence = Texts.T("After you play, the game would send how smoothly it ran and what kind of PC it ran on (graphics card, processor, memory, screen and settings). ")
                + Texts.T("No names and nothing about you. You can change this at any time in Settings > Gameplay.");
            GUI.Label(new Rect(panel.x + 110f * s, panel.y + 200f * s, panel.width - 220f * s, 120f * s),
                sentence, UiStyle.Text(22, UiStyle.Pale, TextAnchor.UpperCenter, FontStyle.Italic));
            UiStyle.DrawButtons(AnswerTop, new[] { Texts.T("Yes, share"), Texts.T("No, thanks") });
        }
    }
}
