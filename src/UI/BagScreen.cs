/*
 * Shows the local player's bag as a grid over the game while the bag key is held, and turns mouse
 * and pad input into bag actions. One host object is made after the first scene loads and kept
 * across loads. Each frame, Update decides whether the screen shows, frees or relocks the cursor
 * on the change, then feeds the mouse and then the pad. Those handlers call the static Click,
 * Choose and Drag, which change Bag.Mine through PlayerHands.Mine or the bag itself and, in an
 * online run with a spawned CoopRun, send a matching request. OnGUI draws from the static state
 * that Update keeps.
 */
using System.Collections.Generic;
using Husk.Core;
using Husk.Items;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.UI
{
    /// <summary>
    /// The bag screen, drawn over the game while the bag key is held.
    ///
    /// It shows the bag's spaces as a grid. Big things fill more than one space, and a stack of the same thing shares a space.
    ///
    /// Click a thing to open its menu: hold it or put it back, use it, drop it at your feet, combine it or split it.
    /// Drag it onto another space to move it. Two of the same thing dropped on each other stack.
    /// On a pad, the D-pad chooses a space and the face buttons open the menu, drop, move or go back.
    /// </summary>
    public class BagScreen : MonoBehaviour
    {
        /// <summary>
        /// Set every Update: true while every open condition holds and B has not dismissed the
        /// screen since they last failed. OnGUI draws nothing while it is false.
        /// </summary>
        public static bool Showing { get; private set; }

        /// <summary>The slot whose menu is open, or -1 when none is.</summary>
        public static int MenuFor { get; private set; } = -1;

        /// <summary>
        /// The slot under the pad cursor. It is a raw slot, not mapped through HeadOf, and is
        /// clamped to the bag's range at the start of each pad frame.
        /// </summary>
        public static int PadSpace { get; private set; }
        /// <summary>
        /// The highlighted row of the open menu. Click resets it to 0, and HandlePad clamps it to
        /// the rows ChoicesFor returns.
        /// </summary>
        public static int PadChoice { get; private set; }

        /// <summary>The slot a Y is moving from, so the next one can put it down.</summary>
        public static int MovingFrom { get; private set; } = -1;

        /// <summary>
        /// Guards MakeOne, so only one host object is ever created.
        /// </summary>
        private static BagScreen instance;
        /// <summary>
        /// Set when B shuts the screen while the bag key is still held. It stays set until an open
        /// condition fails, for example when the key is let go, so the screen does not reopen on
        /// the very next frame.
        /// </summary>
        private bool dismissed;

        /// <summary>Whether the screen was showing last frame.</summary>
        private bool wasShowing;

        // Mouse press state, in GUI coordinates.
        private Vector2 pressedAt;
        /// <summary>
        /// Becomes true only once the pointer has moved more than 6 scaled pixels with the button
        /// held. A press released before that counts as a click.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// The raw slot under the last mouse press, or -1 when the press missed every slot.
        /// </summary>
        private int pressed = -1;

        // The bag is drawn this many columns wide, with as many rows as its spaces need.
        private const int Columns = 4;

        /// <summary>
        /// Runs before any scene loads and clears every static, so values left from an earlier play
        /// session do not carry into a new one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            instance = null;
            Showing = false;
            MenuFor = -1;
            PadSpace = 0;
            PadChoice = 0;
            MovingFrom = -1;
        }


        /// <summary>
        /// Runs after the first scene loads. The host is kept with DontDestroyOnLoad, so the screen
        /// outlives scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void MakeOne()
        {
            if (instance != null)
            {
                return;
            }

            var host = new GameObject("Bag Screen");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<BagScreen>();
        }

        private void Update()
        {
            GameManager game = GameManager.Instance;
            PlayerController me = LocalPlayer.Controller;
            InputReader reader = me != null ? me.GetComponent<InputReader>() : null;

            // The screen may open only when a game is running, the local player has an enabled
            // input reader, the bag key is held, Held is false and the hands allow the bag. Any
            // missing object makes this false.
            bool open = game != null && GameManager.IsPlaying
                     && reader != null && reader.isActiveAndEnabled
                     && reader.BagHeld && !reader.Held
                     && PlayerHands.CanUseTheBag(me);
            // Once any condition fails, the earlier dismissal is forgotten, so the next press of
            // the bag key opens the screen again.
            if (!open)
            {
                dismissed = false;
            }

            Showing = open && !dismissed;

            // While this shows, the pad's game controls are muted.
            if (reader != null)
            {
                // Called every frame, so the pad's game controls are unmuted again on the frame
                // the screen hides.
                reader.SetPadMuted(Showing);
            }

            // Opening this frees the cursor; closing locks it again while playing.
            if (Showing && !wasShowing)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // On closing, the open menu, the mouse press and drag, and a pad move in progress are
            // all cleared, so the screen reopens with nothing pending. The cursor is locked again
            // only when the state is Playing.
            if (!Showing && wasShowing)
            {
                MenuFor = -1;
                pressed = -1;
                dragging = false;
                MovingFrom = -1;

                if (game != null && game.State == GameState.Playing)
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
            }

            // Recorded before the early return, so each opening and each closing is seen on
            // exactly one frame.
            wasShowing = Showing;

            if (!Showing)
            {
                return;
            }

            // The mouse is handled before the pad. A true result from the pad only sets dismissed,
            // so the screen hides on the next frame.
            HandleMouse(Bag.Mine);
            if (HandlePad(Bag.Mine))
            {
                dismissed = true;
            }
        }

        // --- what can be done with a space -------------------------------------------------------------------------------------

        /// <summary>Open the menu of the thing in a slot.</summary>
        public static void Click(int slot)
        {
            // HeadOf maps a space filled by part of a big thing to the slot that holds it, so the
            // menu is always keyed by that head slot.
            MenuFor = Bag.Mine.HeadOf(slot);
            PadChoice = 0;
        }

        /// <summary>
        /// What the bag offers for one space, in the order it is written down. Hold or put back comes first.
        /// </summary>
        public static BagChoice[] ChoicesFor(int slot)
        {
            // Rows come in a fixed order: Hold or PutAway, then Use if the kind is usable, then
            // Drop, then Combine if there is a target, then Split if part can come off and a space
            // is free. For example, a held usable thing with a combine target and a splittable
            // stack gives PutAway, Use, Drop, Combine, Split. An empty slot gives no rows, which
            // DrawMenu and HandlePad both treat as no menu.
            Bag bag = Bag.Mine;
            slot = bag.HeadOf(slot);

            BagThing here = bag[slot];
            if (here.IsEmpty)
            {
                return new BagChoice[0];
            }

            // Things that cannot be held can only be dropped.
            if (!Bag.CanHold(here.kind))
            {
                return new[] { BagChoice.Drop };
            }

            bool usable = ThingNames.Usable(here.kind);
            var choices = new List<BagChoice> { bag.Held == slot ? BagChoice.PutAway : BagChoice.Hold };
            if (usable)
            {
                choices.Add(BagChoice.Use);
            }
            choices.Add(BagChoice.Drop);

            if (bag.CombineTarget(slot) >= 0)
            {
                choices.Add(BagChoice.Combine);
            }

            if (ThingStacks.SplitOff(here) > 0 && bag.FreeSpaces > 0)
            {
                choices.Add(BagChoice.Split);
            }

            return choices.ToArray();
        }

        /// <summary>Do the thing the menu offers. Whether it was possible.</summary>
        public static bool Choose(int slot, BagChoice choice)
        {
            // The menu is shut before anything else, so it closes whether or not the action works.
            MenuFor = -1;

            PlayerHands hands = PlayerHands.Mine;
            slot = Bag.Mine.HeadOf(slot);
            // A slot that does not map to a head, or no local hands, means nothing can be done.
            if (hands == null || slot < 0)
            {
                return false;
            }

            switch (choice)
            {
                case BagChoice.Hold:
                    return hands.Hold(slot);

                case BagChoice.PutAway:
                    // Putting back is refused unless this exact head slot is the one in hand.
                    if (Bag.Mine.Held != slot)
                    {
                        return false;
                    }
                    hands.PutAway();
                    return true;

                case BagChoice.Use:
                    return hands.UseSlot(slot);

                case BagChoice.Drop:
                    return hands.Drop(slot, false);

                case BagChoice.Combine:
                    return Combine(slot);

                case BagChoice.Split:
                    return Split(slot);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Combines the slot with whatever CombineTarget picks for it. The request is sent online
        /// only after the local bag has already combined, so a refused combine sends nothing.
        /// </summary>
        private static bool Combine(int slot)
        {
            Bag bag = Bag.Mine;
            int onTop = bag.CombineTarget(slot);
            if (onTop < 0 || !bag.Combine(slot, onTop))
            {
                return false;
            }

            if (GameManager.Online && CoopRun.Instance != null && CoopRun.Instance.IsSpawned)
            {
                CoopRun.Instance.AskCombine(slot, onTop);
            }

            return true;
        }

        /// <summary>
        /// A negative result from Bag.Split means nothing was split, and then no request is sent.
        /// </summary>
        private static bool Split(int slot)
        {
            Bag bag = Bag.Mine;
            if (bag.Split(slot) < 0)
            {
                return false;
            }

            if (GameManager.Online && CoopRun.Instance != null && CoopRun.Instance.IsSpawned)
            {
                CoopRun.Instance.AskSplit(slot);
            }

            return true;
        }

        /// <summary>Move or combine by dragging one space onto another.</summary>
        public static bool Drag(int from, int to)
        {
            MenuFor = -1;

            Bag bag = Bag.Mine;
            int fromHead = bag.HeadOf(from);
            int toHead = bag.HeadOf(to);

            if (fromHead >= 0 && toHead >= 0 && fromHead != toHead && ThingStacks.CanCombine(bag[toHead], bag[fromHead])
                && bag.Combine(fromHead, toHead))
            {
                if (GameManager.Online && CoopRun.Instance != null && CoopRun.Instance.IsSpawned)
                {
                    CoopRun.Instance.AskCombine(fromHead, toHead);
                }
                return true;
            }

            if (!bag.Move(from, to))
            {
                return false;
            }

            if (GameManager.Online && CoopRun.Instance != null && CoopRun.Instance.IsSpawned)
            {
                CoopRun.Instance.AskMove(from, to);
            }

            return true;
        }

        // --- the drawing ------------------------------------------------------------------------------------------------------

        private static string Word(BagChoice choice, BagThing thing)
        {
            // The flashlight's Use row reads "Switch off" only when the hands report the
            // flashlight on and the thing in hand is a flashlight; in every other case it reads
            // "Switch on". Drop, and any choice not listed, fall to the default.
            switch (choice)
            {
                case BagChoice.Hold: return Texts.T("Hold");
                case BagChoice.PutAway: return Texts.T("Put back");
                case BagChoice.Use:
                    return thing.kind == ThingKind.Flashlight
                        ? Texts.T(PlayerHands.Mine != null && PlayerHands.Mine.FlashlightOn
                            && Bag.Mine.HeldThing.kind == ThingKind.Flashlight ? "Switch off" : "Switch on")
                        : ThingNames.UseWord(thing.kind);
                case BagChoice.Combine: return Texts.T("Combine");
                case BagChoice.Split: return Texts.T("Split");
                default: return Texts.T("Drop");
            }
        }

        /// <summary>
        /// The box takes 96% of the screen's width and 92% of its height, capped at 1240 and 660
        /// scaled pixels, and is centred. On a 1920 by 1080 screen at scale 1, this gives 1240 by
        /// 660 at (340, 210).
        /// </summary>
        private static Rect Box()
        {
            float s = UiStyle.Scale;
            float w = Mathf.Min(Screen.width * 0.96f, 1240f * s);
            float h = Mathf.Min(Screen.height * 0.92f, 660f * s);
            return new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
        }

        /// <summary>
        /// Slots are laid out row by row, four to a row. Each is 160 scaled pixels wide with a 14
        /// pixel gap; only heights shrink.
        /// </summary>
        public static Rect SlotRect(int slot)
        {
            float s = UiStyle.Scale;
            Rect box = Box();

            float pitch = 160f * s;
            float gap = 14f * s;
            float band = 14f * s;

            float height = 128f * s;

            // A bag deeper than three rows would spill out of the box, so the rows shrink to keep the drawing inside it.
            int rows = (Mathf.Max(Bag.Mine.Spaces, 12) + Columns - 1) / Columns;
            if (rows > 3)
            {
                float shrink = 3f / rows;
                height *= shrink;
                band *= shrink;
            }

            float x = box.x + 56f * s;
            float y = box.y + 128f * s;

            // Slot 6 lands in column 2 of row 1.
            int column = slot % Columns;
            int row = slot / Columns;

            return new Rect(x + column * (pitch + gap), y + row * (height + band), pitch, height);
        }

        /// <summary>
        /// Menu rows stack downward from the top edge of their space, each 46 scaled pixels high
        /// with a 6 pixel gap.
        /// </summary>
        public static Rect ChoiceRect(int slot, int index)
        {
            float s = UiStyle.Scale;
            Rect space = SlotRect(slot);

            float width = 170f * s;
            float height = 46f * s;
            float gap = 6f * s;

            // The menu opens beside its space, on the left when the space is at the right hand edge.
            float x = slot % Columns == Columns - 1 ? space.x - width - 8f * s : space.xMax + 8f * s;
            float y = space.y + index * (height + gap);

            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Scans every space and returns the first one whose rectangle holds the point. A point in
        /// the gaps between spaces gives -1.
        /// </summary>
        private int SlotUnder(Vector2 mouse, Bag bag)
        {
            for (int i = 0; i < bag.Spaces; i++)
            {
                if (SlotRect(i).Contains(mouse))
                {
                    return i;
                }
            }
            return -1;
        }

        private void OnGUI()
        {
            if (!Showing)
            {
                return;
            }

            GameManager game = GameManager.Instance;
            // The side column reads the catalog, so nothing is drawn until it exists.
            if (game == null || game.Catalog == null)
            {
                return;
            }

            // A lower depth draws over other OnGUI drawing that has a higher depth.
            GUI.depth = -10;

            float s = UiStyle.Scale;
            Bag bag = Bag.Mine;
            Rect box = Box();

            UiStyle.Fill(new Rect(box.x + 8f * s, box.y + 8f * s, box.width - 16f * s, box.height - 16f * s),
                         new Color(0.05f, 0.035f, 0.025f, 0.94f));
            UiStyle.Panel(box, 0.97f);

            var title = UiStyle.Text(UiStyle.Face.Heading, 40, UiStyle.Pale, TextAnchor.UpperLeft);
            title.wordWrap = false;
            GUI.Label(new Rect(box.x + 56f * s, box.y + 34f * s, 600f * s, 56f * s), Texts.T("Your bag"), title);

            // The last space's rectangle marks the bottom of the grid, and space 3, the end of the
            // first row, marks its right edge. The title row, the rule and the side column are all
            // measured from that edge.
            Rect grid = SlotRect(bag.Spaces - 1);
            float gridRight = SlotRect(3).xMax;
            // The count shares the title's row, aligned to the grid's right edge.
            GUI.Label(new Rect(box.x + 56f * s, box.y + 44f * s, gridRight - box.x - 56f * s, 40f * s),
                      Texts.F("{0} of {1} spaces used", bag.Count, bag.Spaces),
                      UiStyle.Text(UiStyle.Face.Typed, 19, UiStyle.Muted, TextAnchor.UpperRight));

            UiStyle.Fill(new Rect(box.x + 56f * s, box.y + 100f * s, gridRight - box.x - 56f * s, Mathf.Max(1f, 1.5f * s)),
                         new Color(UiStyle.Brass.r, UiStyle.Brass.g, UiStyle.Brass.b, 0.55f));

            for (int i = 0; i < bag.Spaces; i++)
            {
                DrawSlot(i, bag, s);
            }

            // What is being dragged follows the mouse.
            if (dragging && pressed >= 0 && !bag[pressed].IsEmpty)
            {
                Vector2 at = UiStyle.MouseGuiPosition ?? Vector2.zero;
                Rect ghost = new Rect(at.x - 80f * s, at.y - 30f * s, 160f * s, 60f * s);
                UiStyle.Plate(ghost, 1f, true, 0.85f);
                GUI.Label(ghost, ThingNames.Label(bag[pressed]), Wrapped(18, UiStyle.Bright, TextAnchor.MiddleCenter));
            }

            DrawSideColumn(game, box, gridRight, s);

            // The help line sits just under the grid, but no higher than 56 scaled pixels above
            // the box's bottom.
            GUI.Label(new Rect(box.x, Mathf.Max(grid.yMax + 14f * s, box.yMax - 56f * s), box.width, 30f * s), HelpLine(),
                      UiStyle.Text(17, UiStyle.Muted, TextAnchor.MiddleCenter, FontStyle.Italic));

            // The menu is drawn last, so it lies over the spaces beside it.
            if (MenuFor >= 0)
            {
                DrawMenu(MenuFor, bag, s);
            }
        }

        /// <summary>
        /// A space is drawn in one of three ways: as a dim plate naming its head when it is filled
        /// by part of a big thing, as an empty plate, or as the thing itself.
        /// </summary>
        private void DrawSlot(int i, Bag bag, float s)
        {
            Rect r = SlotRect(i);
            BagThing thing = bag[i];
            bool held = bag.Held == i;
            bool padOn = UiStyle.UsingPad && PadSpace == i;
            // With a pad, mouse hover is ignored and only the pad cursor or the open menu lights a
            // space.
            bool lit = (!UiStyle.UsingPad && UiStyle.MouseIsOver(r)) || MenuFor == i || padOn;

            if (bag.IsFiller(i))
            {
                int head = bag.HeadOf(i);
                // A filled space also lights while its head's menu is open, so the whole big thing
                // appears chosen.
                UiStyle.Plate(r, lit || MenuFor == head ? 0.6f : 0f, true, 0.55f);
                GUI.Label(new Rect(r.x + 8f * s, r.y + 8f * s, r.width - 16f * s, r.height - 16f * s),
                          "(" + ThingNames.Label(bag[head]) + ")", Wrapped(16, UiStyle.Muted, TextAnchor.MiddleCenter));
                return;
            }

            if (thing.IsEmpty)
            {
                UiStyle.Plate(r, padOn ? 0.6f : 0f, false, 0.3f);
                if (padOn)
                {
                    Outline(r, UiStyle.Amber, Mathf.Max(2f, 3f * s));
                }
                // An empty space under the pad cursor invites the drop only while a move is in
                // progress.
                if (padOn && MovingFrom >= 0)
                {
                    GUI.Label(r, Texts.T("put it here"), UiStyle.Text(15, UiStyle.Amber, TextAnchor.MiddleCenter, FontStyle.Italic));
                }
                return;
            }

            // The space being dragged from fades to 0.4 while its ghost follows the mouse.
            UiStyle.Plate(r, lit ? 1f : 0f, true, dragging && pressed == i ? 0.4f : 0.95f);

            if (held || padOn)
            {
                Outline(r, UiStyle.Amber, Mathf.Max(2f, 3f * s));
            }

            if (MovingFrom == i)
            {
                Outline(r, UiStyle.Sage, Mathf.Max(2f, 4f * s));
            }

            Rect name = new Rect(r.x + 10f * s, r.y + 8f * s, r.width - 20f * s, 52f * s);
            GUIStyle label = Wrapped(19, held ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleCenter);
            string words = ThingNames.Label(thing);
            // The name's font shrinks until the wrapped words fit the name area.
            UiStyle.ShrinkToFitHeight(label, words, name.width, name.height);
            GUI.Label(name, words, label);

            string figure = ThingNames.Figure(thing);
            if (!string.IsNullOrEmpty(figure))
            {
                GUI.Label(new Rect(r.x + 8f * s, r.y + 60f * s, r.width - 16f * s, 22f * s),
                          figure, UiStyle.Text(UiStyle.Face.Typed, 16, UiStyle.Muted, TextAnchor.MiddleCenter));
            }

            if (thing.kind == ThingKind.Flashlight || thing.kind == ThingKind.Battery)
            {
                // The gauge shows the thing's amount, clamped to 0 to 1.
                UiStyle.Gauge(new Rect(r.x + 22f * s, r.y + 86f * s, r.width - 44f * s, 8f * s),
                              Mathf.Clamp01(thing.amount), new Color(0.86f, 0.8f, 0.55f));
            }

            // The moving note takes the bottom line and returns early, so it replaces "in your
            // hand" on a held thing.
            if (MovingFrom == i)
            {
                GUI.Label(new Rect(r.x, r.yMax - 28f * s, r.width, 22f * s), Texts.T("moving..."),
                          UiStyle.Text(15, UiStyle.Sage, TextAnchor.MiddleCenter, FontStyle.Italic));
                return;
            }

            if (held)
            {
                GUI.Label(new Rect(r.x, r.yMax - 28f * s, r.width, 22f * s), Texts.T("in your hand"),
                          UiStyle.Text(15, UiStyle.Amber, TextAnchor.MiddleCenter, FontStyle.Italic));
            }
        }

        private void DrawMenu(int slot, Bag bag, float s)
        {
            // Recomputed each frame, so the rows follow changes to the bag while the menu is open.
            BagChoice[] choices = ChoicesFor(slot);
            if (choices.Length == 0)
            {
                return;
            }

            Rect first = ChoiceRect(slot, 0);
            Rect last = ChoiceRect(slot, choices.Length - 1);
            // The backing runs from the first row to the last, with a 6 scaled pixel margin all
            // round.
            UiStyle.Fill(new Rect(first.x - 6f * s, first.y - 6f * s, first.width + 12f * s, last.yMax - first.y + 12f * s),
                         new Color(0.06f, 0.04f, 0.03f, 0.97f));

            for (int i = 0; i < choices.Length; i++)
            {
                // With a pad, the highlighted row is PadChoice; with a mouse, it is the row under
                // the pointer.
                UiStyle.DrawButton(ChoiceRect(slot, i), Word(choices[i], bag[slot]),
                                   UiStyle.UsingPad ? i == PadChoice : UiStyle.MouseIsOver(ChoiceRect(slot, i)));
            }
        }

        private void DrawSideColumn(GameManager game, Rect box, float gridRight, float s)
        {
            // The column starts 46 scaled pixels right of the grid and is left out when under 120
            // scaled pixels remain.
            float x = gridRight + 46f * s;
            float width = box.xMax - 50f * s - x;
            float y = box.y + 40f * s;

            if (width < 120f * s)
            {
                return;
            }

            GUI.Label(new Rect(x, y, width, 40f * s), Texts.T("For the front door"),
                      UiStyle.Text(UiStyle.Face.Heading, 24, UiStyle.Pale, TextAnchor.UpperLeft));
            GUI.Label(new Rect(x, y + 4f * s, width, 30f * s), game.ItemsFound + " / " + GameInfo.TotalItems,
                      UiStyle.Text(UiStyle.Face.Typed, 18, UiStyle.Muted, TextAnchor.UpperRight));
            y += 52f * s;

            foreach (ItemInfo item in game.Catalog.items)
            {
                bool found = game.Has(item.id);
                bool inPocket = Bag.Mine.Has(ThingKind.HouseItem, (int)item.id);

                float tickSize = 22f * s;
                UiStyle.TickBox(new Rect(x, y + 4f * s, tickSize, tickSize), found, UiStyle.Sage);

                // An item not yet discovered shows "?". Otherwise its name is followed by a note:
                // used on the door once the front door is open, held by a friend if found but not
                // in this bag, dropped if not found, and nothing if it is in this bag.
                string note = !game.Discovered(item.id) ? "?"
                            : Capitalise(game.Catalog.Name(item.id)) + (game.FrontDoorOpened ? Texts.T("  (used on the door)")
                                                                                             : found && !inPocket ? Texts.T("  (a friend has it)")
                                                                                             : !found ? Texts.T("  (dropped)") : "");

                GUI.Label(new Rect(x + 34f * s, y, width - 34f * s, 30f * s), note,
                          UiStyle.Text(19, found ? UiStyle.Pale : UiStyle.Muted, TextAnchor.MiddleLeft));
                y += 31f * s;
            }

            y += 14f * s;
            UiStyle.Fill(new Rect(x, y, width, Mathf.Max(1f, 1.5f * s)),
                         new Color(UiStyle.Brass.r, UiStyle.Brass.g, UiStyle.Brass.b, 0.55f));
            y += 14f * s;

            LighterController lighter = LocalPlayer.Lighter;
            if (lighter == null)
            {
                return;
            }

            GaugeLine(x, width, ref y, s, Texts.T("Lighter fluid"), lighter.Fuel.Fraction, new Color(0.85f, 0.68f, 0.32f));

            // The spray can shows a gauge only while it has seconds left; otherwise its row reads
            // "none".
            if (lighter.SpraySeconds > 0f)
            {
                GaugeLine(x, width, ref y, s, Texts.T("Spray can"), lighter.SprayFraction, new Color(0.5f, 0.66f, 0.78f));
            }
            else
            {
                GUI.Label(new Rect(x, y, width, 28f * s), Texts.T("Spray can"), UiStyle.Text(19, UiStyle.Muted, TextAnchor.MiddleLeft));
                GUI.Label(new Rect(x, y, width, 28f * s), Texts.T("none"),
                          UiStyle.Text(UiStyle.Face.Typed, 17, UiStyle.Faint, TextAnchor.MiddleRight));
                y += 30f * s;
            }

            // The hint shows only while something is in hand and the spray can has seconds left.
            if (Bag.Mine.Holding && lighter.SpraySeconds > 0f)
            {
                GUI.Label(new Rect(x, y, width, 44f * s), Texts.T("The spray needs your left hand empty."),
                          Wrapped(15, UiStyle.Faint, TextAnchor.UpperLeft));
            }
        }

        /// <summary>
        /// The label and percentage share one row and the gauge sits below, moving y down 50 scaled
        /// pixels in all. The percentage is the fraction clamped to 0 to 1 and rounded, so 0.456
        /// shows "46 %". The gauge gets the unclamped fraction.
        /// </summary>
        private static void GaugeLine(float x, float w, ref float y, float s, string label, float fraction, Color tint)
        {
            GUI.Label(new Rect(x, y, w, 28f * s), label, UiStyle.Text(19, UiStyle.Muted, TextAnchor.MiddleLeft));
            GUI.Label(new Rect(x, y, w, 28f * s), Mathf.RoundToInt(Mathf.Clamp01(fraction) * 100f) + " %",
                      UiStyle.Text(UiStyle.Face.Typed, 17, UiStyle.Pale, TextAnchor.MiddleRight));
            y += 28f * s;

            UiStyle.Gauge(new Rect(x, y, w, 11f * s), fraction, tint);
            y += 22f * s;
        }

        // --- input ------------------------------------------------------------------------------------------------------------

        private void HandleMouse(Bag bag)
        {
            // Without a mouse or a GUI position for the pointer, mouse input is skipped for the
            // frame.
            Mouse mouse = Mouse.current;
            Vector2? at = UiStyle.MouseGuiPosition;
            if (mouse == null || at == null)
            {
                return;
            }

            Vector2 pointer = at.Value;

            if (mouse.leftButton.wasPressedThisFrame)
            {
                // The menu of a space is open: a click on one of its rows does it, and a click elsewhere shuts it.
                if (MenuFor >= 0)
                {
                    // A press that hits no row falls through and starts a new press, so the menu
                    // stays open until the release decides.
                    BagChoice[] choices = ChoicesFor(MenuFor);
                    for (int i = 0; i < choices.Length; i++)
                    {
                        if (ChoiceRect(MenuFor, i).Contains(pointer))
                        {
                            Choose(MenuFor, choices[i]);
                            pressed = -1;
                            dragging = false;
                            return;
                        }
                    }
                }

                pressed = SlotUnder(pointer, bag);
                pressedAt = pointer;
                dragging = false;

                // A press on no space shuts any open menu.
                if (pressed < 0)
                {
                    MenuFor = -1;
                }
            }
            else if (mouse.leftButton.isPressed && pressed >= 0 && bag.HeadOf(pressed) >= 0
                  && (pointer - pressedAt).magnitude > 6f * UiStyle.Scale)
            {
                dragging = true;
                MenuFor = -1;
            }

            if (mouse.leftButton.wasReleasedThisFrame)
            {
                int released = SlotUnder(pointer, bag);

                // Letting go over a different space moves or stacks. Letting go over the pressed
                // space without dragging toggles its menu. Any other release does nothing. Either
                // way the press is then cleared.
                if (dragging && pressed >= 0 && released >= 0 && released != pressed)
                {
                    Drag(pressed, released);
                }
                else if (!dragging && pressed >= 0 && released == pressed)
                {
                    if (MenuFor == pressed)
                    {
                        MenuFor = -1;
                    }
                    else
                    {
                        Click(pressed);
                    }
                }

                pressed = -1;
                dragging = false;
            }
        }

        /// <returns>True when B shut the bag.</returns>
        private bool HandlePad(Bag bag)
        {
            Gamepad pad = Gamepad.current;
            if (pad == null)
            {
                return false;
            }

            int upDown = UiStyle.PadUpDown();
            int leftRight = UiStyle.PadLeftRight();

            // Keeps the cursor inside the bag if the bag has shrunk since the last frame.
            PadSpace = Mathf.Clamp(PadSpace, 0, bag.Spaces - 1);

            // While a menu is open, up and down move the highlight, A does the row and B shuts
            // only the menu, never the bag.
            if (MenuFor >= 0)
            {
                BagChoice[] choices = ChoicesFor(MenuFor);
                if (choices.Length == 0)
                {
                    MenuFor = -1;
                    return false;
                }

                PadChoice = Mathf.Clamp(PadChoice + upDown, 0, choices.Length - 1);

                if (pad.buttonSouth.wasPressedThisFrame)
                {
                    Choose(MenuFor, choices[PadChoice]);
                }
                else if (pad.buttonEast.wasPressedThisFrame)
                {
                    MenuFor = -1;
                }
                return false;
            }

            // Left and right move only within the row. From space 7 in column 3, right gives
            // column 4, which is out of range, so the cursor stays.
            if (leftRight != 0 && PadSpace % Columns + leftRight >= 0 && PadSpace % Columns + leftRight < Columns)
            {
                PadSpace += leftRight;
            }
            // Up and down move a whole row and stop at the last space. With 12 spaces, down from 9
            // would reach 13, so the cursor stays.
            if (upDown != 0 && PadSpace + upDown * Columns >= 0 && PadSpace + upDown * Columns < bag.Spaces)
            {
                PadSpace += upDown * Columns;
            }

            int at = bag.HeadOf(PadSpace);

            // The buttons are checked in a chain, so only one acts each frame, in the order A, X,
            // Y or right shoulder, then B.
            if (pad.buttonSouth.wasPressedThisFrame)
            {
                if (at >= 0 && !bag[at].IsEmpty)
                {
                    Click(PadSpace);
                }
            }
            else if (pad.buttonWest.wasPressedThisFrame)
            {
                // X drops only when the menu would offer Drop for that thing.
                if (at >= 0 && !bag[at].IsEmpty && System.Array.IndexOf(ChoicesFor(at), BagChoice.Drop) >= 0)
                {
                    Choose(at, BagChoice.Drop);
                }
            }
            else if (pad.buttonNorth.wasPressedThisFrame || pad.rightShoulder.wasPressedThisFrame)
            {
                // The first Y marks the head under the cursor as the thing to move. Y again on the
                // same thing cancels the move, and Y anywhere else drags it there and ends the
                // move.
                if (MovingFrom < 0)
                {
                    if (at >= 0 && !bag[at].IsEmpty)
                    {
                        MovingFrom = at;
                    }
                }
                else if (bag.HeadOf(PadSpace) == MovingFrom)
                {
                    MovingFrom = -1;
                }
                else
                {
                    Drag(MovingFrom, PadSpace);
                    MovingFrom = -1;
                }
            }
            else if (pad.buttonEast.wasPressedThisFrame)
            {
                // B first cancels a move in progress; only when no move is in progress does it
                // shut the bag.
                if (MovingFrom >= 0)
                {
                    MovingFrom = -1;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>What the bar under the bag says, for the key that is bound now.</summary>
        private static string HelpLine()
        {
            if (UiStyle.UsingPad)
            {
                // The pad line adds the close hint only when the bag key has a pad binding.
                string pad = KeyBindings.Pad(GameKey.Bag);
                return Texts.T("D-pad: choose   A: its menu   X: drop   Y: move it (Y again on another space)   B: back")
                     + (pad.Length > 0 ? Texts.F("   Let go of {0} to close.", pad) : "");
            }

            return Texts.F("Click a thing to hold it in your left hand, use it or drop it.   Drag it to move it.   Let go of {0} to close.",
                           KeyBindings.Key(GameKey.Bag));
        }

        private static GUIStyle Wrapped(int size, Color colour, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            // Word wrapping is turned on for the style that UiStyle.Text returns.
            GUIStyle style = UiStyle.Text(size, colour, anchor);
            style.wordWrap = true;
            return style;
        }

        /// <summary>
        /// Draws four bars of thickness t along the inside of each edge of the rectangle.
        /// </summary>
        private static void Outline(Rect r, Color c, float t)
        {
            UiStyle.Fill(new Rect(r.x, r.y, r.width, t), c);
            UiStyle.Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            UiStyle.Fill(new Rect(r.x, r.y, t, r.height), c);
            UiStyle.Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        private static string Capitalise(string text)
        {
            // Upper-cases only the first character, so "key" becomes "Key". Null and empty text
            // come back unchanged.
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
}
