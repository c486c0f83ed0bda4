using System.Collections.Generic;
using Husk.Core;
using Husk.Figure;
using Husk.Growth;
using Husk.Items;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using Husk.Scares;
using Husk.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.UI
{
    /// <summary>
    /// Watches the game while the player finds things out, and shows the right first-time hint at the moment
    /// it is relevant to what they are doing — once, and not again.
    ///
    /// Cheap: four times a second it looks for the hints that could plausibly apply, and most of those looks
    /// come back "no". The watcher lives in the Mansion scene and goes with it.
    /// </summary>
    public class HintWatcher : MonoBehaviour
    {
        public static HintWatcher Instance { get; private set; }

        /// <summary>
        /// Guards the sceneLoaded subscription so it is added once per session, not once per scene.
        /// </summary>
        static bool hooked;

        /// <summary>Tests only: show even though the suite mutes hints so that no banner lands under a UI test.</summary>
        public static bool ForceForTests;

        const float LookEvery = 0.25f;
        const float LighterAfterSeconds = 6f;
        const float CornReach = 3.5f;
        const float LadderReach = 2.5f;
        const float DebugAfterSeconds = 40f;
        const float FigureCloseMetres = 14f;

        float nextLook;
        float runSeconds;
        GrowthDirector growth;
        ScareDirector scares;
        FigureDirector figure;

        /// <summary>
        /// Reset at play start so hooked and the test switch don't carry over when domain reload is
        /// off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Instance = null;
            hooked = false;
            ForceForTests = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            SceneManager.sceneLoaded += (scene, mode) => MaybeMake(scene);
            // The scene that is already active gets its watcher too.
            MaybeMake(SceneManager.GetActiveScene());
        }

        static void MaybeMake(Scene scene)
        {
            // Only one watcher at a time, and only in the Mansion scene.
            if (scene.name != GameManager.MansionScene || Instance != null) return;
            // No hints on a dedicated server or a test client.
            if (CoopLaunch.IsDedicatedServer || CoopLaunch.TestClientAddress != null) return;
            // The scene is the lifetime here: the watcher goes when the mansion does.
            var go = new GameObject("First-time hints");
            // A new object lands in the active scene, which may not be the mansion; moving it
            // makes it unload with the mansion.
            SceneManager.MoveGameObjectToScene(go, scene);
            go.AddComponent<HintWatcher>();
        }

        public string ShowingWords =>
            FirstTimeHints.Book.Showing is { } h ? FirstTimeHints.Text(h).Item2 : "";

        void Awake() => Instance = this;

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The showing banner is hidden when the watcher goes, so it does not outlast the
            // mansion.
            FirstTimeHints.Book.Hide(Time.unscaledTime);
        }

        void Start()
        {
            growth  = FindAnyObjectByType<GrowthDirector>();
            scares  = FindAnyObjectByType<ScareDirector>();
            figure  = FindAnyObjectByType<FigureDirector>();
        }

        void Update()
        {
            // The suite mutes hints so no first-time banner covers the HUD under a UI test.
            if (GameSettings.MuteForTests && !ForceForTests) return;

            HintBook book = FirstTimeHints.Book;

            // Scaled time, counted only while playing, so pauses and menus don't advance the timed
            // hints.
            if (GameManager.IsPlaying) runSeconds += Time.deltaTime;

            if (Time.unscaledTime >= nextLook)
            {
                // Scheduled from now rather than from the last look, so a long frame never causes
                // catch-up looks.
                nextLook = Time.unscaledTime + LookEvery;
                if (book.On && Look(book)) FirstTimeHints.Save();
            }

            // Ticks every frame whether or not the book is on; any non-null result is saved.
            if (book.Tick(Time.unscaledTime, QuietNow()) is not null) FirstTimeHints.Save();
        }

        bool QuietNow()
        {
            // Without a scare director, the last scare counts as long ago.
            float sinceScare = scares != null ? scares.SecondsSinceLastScare : float.PositiveInfinity;
            // The figure counts only when it is inside the house, under 14 m away, and approaching
            // or watching.
            bool near = figure != null && figure.IsInTheHouse && figure.DistanceToPlayer < FigureCloseMetres
                && (figure.Phase == FigurePhase.Approaching || figure.Phase == FigurePhase.Watching);
            NetPlayer mine = Mine();
            bool busy = mine != null && mine.State != RunPlayerState.Up;
            // The first two seconds of a run are never quiet.
            return HintBook.QuietMoment(
                GameManager.IsPlaying && runSeconds > 2f, sinceScare, near, busy);
        }

        static NetPlayer Mine()
        {
            // Offline there is no NetPlayer to check, so the player is never counted as busy.
            if (!GameManager.Online) return null;
            foreach (var p in NetPlayer.All)
                if (p != null && p.IsMine) return p;
            return null;
        }

        /// <summary>What the player is DOING, turned into the hint it could be true of. True when one was learned.</summary>
        bool Look(HintBook book)
        {
            if (!GameManager.IsPlaying) return false;
            PlayerController ply = LocalPlayer.Controller;
            if (ply == null) return false;
            Vector3 feet = ply.transform.position;
            bool yes = false;

            LighterController lighter = LocalPlayer.Lighter;
            if (lighter != null)
            {
                // In each pair, doing the thing marks the hint learned and the else branch only
                // meets it; six seconds of play without lighting offers this one.
                if (lighter.IsLit) yes |= book.Learned(HintId.Lighter);
                else if (runSeconds > LighterAfterSeconds) book.Meet(HintId.Lighter);

                // Burning counts near corn only when not spraying; merely being lit nearby just
                // offers the hint.
                if (lighter.IsBurning && !lighter.IsSpraying && CornNear(feet)) yes |= book.Learned(HintId.BurnCorn);
                else if (lighter.IsLit && CornNear(feet)) book.Meet(HintId.BurnCorn); // has seen the way through

                if (lighter.IsSpraying) yes |= book.Learned(HintId.SprayCan);
                else if (lighter.SpraySeconds > 0f) book.Meet(HintId.SprayCan);
            }

            Bag bag = Bag.Mine;
            // The Bag and Radio hints are only ever met here, never learned.
            if (bag != null && bag.Count > 0) book.Meet(HintId.Bag);
            if (bag != null && bag.Holding && bag.HeldThing.kind == ThingKind.Radio)
                book.Meet(HintId.Radio);

            if (ply.IsClimbing) yes |= book.Learned(HintId.Ladder);
            else if (LadderNear(feet)) book.Meet(HintId.Ladder);

            NetPlayer me = Mine();
            // Revive is offered only to an active local player who can see another player downed
            // and not worn by a mimic.
            if (me != null && me.State == RunPlayerState.Up)
            {
                foreach (NetPlayer p in NetPlayer.All)
                    if (p != null && p != me && p.State == RunPlayerState.Downed && !p.WornByMimic)
                    { book.Meet(HintId.Revive); break; }
            }

            // Only a playtester hears about debug mode, once they have been in the run a while.
            if (DebugMode.On) yes |= book.Learned(HintId.DebugMode);
            else if (Playtester.IsPlaytester && runSeconds > DebugAfterSeconds)
                book.Meet(HintId.DebugMode);

            var interactor = LocalPlayer.Interactor;
            if (interactor != null && interactor.Target is ShutPlace shut)
            {
                if (shut.IsOpen) yes |= book.Learned(HintId.ShutPlace);
                else book.Meet(HintId.ShutPlace);
            }

            return yes;
        }

        bool CornNear(Vector3 feet)
        {
            // With no simulation or grid, no corn is ever near.
            if (growth == null || growth.Sim == null || growth.Grid == null) return false;
            List<GrowthCell> cells = growth.Grid.cells;
            float reachSq = CornReach * CornReach;
            for (int i = 0; i < cells.Count; i++)
            {
                Vector3 c = cells[i].centre;
                // Cells more than 1.5 m above or below the feet are skipped, so corn on another
                // floor doesn't count.
                if (Mathf.Abs(c.y - feet.y) > 1.5f) continue;
                float dx = c.x - feet.x, dz = c.z - feet.z;
                // Compares squared distances: within 3.5 m means under 12.25.
                if (dx * dx + dz * dz > reachSq) continue;
                CellState s = growth.Sim.State(i);
                if (s == CellState.Sprouting || s == CellState.Grown) return true;
            }
            return false;
        }

        static bool LadderNear(Vector3 feet)
        {
            foreach (Ladder l in Ladder.All)
            {
                if (l == null) continue;
                if (Near(l.Foot, feet) || Near(l.TopExit, feet)) return true;
            }
            return false;
        }

        static bool Near(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            // Within 2 m vertically and 2.5 m across (6.25 squared), checked at both the foot and
            // the top exit.
            return Mathf.Abs(a.y - b.y) < 2f && dx * dx + dz * dz < LadderReach * LadderReach;
        }

        void OnGUI()
        {
            if (GameSettings.MuteForTests && !ForceForTests) return;
            HintBook book = FirstTimeHints.Book;
            if (book.Showing is not { } id || !GameManager.IsPlaying) return;
            float a = book.Alpha(Time.unscaledTime);
            // A fully faded banner is skipped rather than drawn invisibly.
            if (a <= 0.01f) return;
            GUI.depth = -4;
            Draw(id, a);
        }

        /// <summary>
        /// The banner: the key set off in its own box on the left, the words beside it, and "First time"
        /// above the panel.
        /// </summary>
        public static void Draw(HintId id, float alpha)
        {
            float s = UiStyle.Scale;
            var (prefix, body) = FirstTimeHints.Text(id);
            GUIStyle bodyStyle = UiStyle.Text(23, UiStyle.Pale, TextAnchor.MiddleLeft);
            float keySize = 38f * s;
            float keyWidth = prefix.Length > 0
                ? UiStyle.KeyLabelWidth(keySize, prefix, 19, 360f * s) + 22f * s : 0f;
            // At most 70% of the screen or 1000 scaled units: 1920 wide at scale 1 gives 1000.
            float w = Mathf.Min(Screen.width * 0.7f, 1000f * s);
            // The words get what is left after the key box and 30 scaled units of padding on each
            // side.
            float wordWidth = w - keyWidth - 60f * s;
            // Tall enough for the key box or the wrapped words, so at scale 1 it is never under
            // 64.
            float height = Mathf.Max(keySize + 26f * s,
                bodyStyle.CalcHeight(new GUIContent(body), wordWidth) + 28f * s);
            var rect = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.1f, w, height);

            // GUI.color is restored at the end so the fade does not leak into later drawing.
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);

            UiStyle.Panel(rect, alpha * 0.95f);
            GUIStyle head = UiStyle.Text(UiStyle.Face.Heading, 17, UiStyle.Amber, TextAnchor.LowerCenter, FontStyle.Normal);
            UiStyle.ShadowedLabel(new Rect(rect.x, rect.y - 30f * s, rect.width, 28f * s),
                Texts.T("First time"), head, alpha);

            float left = rect.x + 30f * s;
            if (prefix.Length > 0)
            {
                UiStyle.KeyLabel(left, rect.y + (height - keySize) * 0.5f, keySize, prefix, 19, 360f * s);
                left += keyWidth;
            }
            UiStyle.ShadowedLabel(new Rect(left, rect.y, rect.xMax - 30f * s - left, height), body, bodyStyle, alpha);

            GUI.color = prev;
        }
    }
}
