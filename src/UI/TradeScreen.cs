/*
 * Holds one trade as static state and runs its screen. Open resets everything. Each toggle of our
 * rows sends the whole offer through CoopRun and clears both acceptances. Incoming calls to
 * ShowState or ShowThings replace what the other side offers and set both acceptance flags. Done,
 * DoneOnServer and Closed end the trade through Close. Update reads clicks and pad input each
 * frame, and Draw paints the same rows; both number our rows as packs first, then bottles, then
 * other bag slots.
 */
using Husk.Items;
using Husk.Net;

namespace Husk.UI;

/// <summary>
/// The trade screen: two crew members each offer things from their bag to the other. Either person changes their offer and both acceptances clear. The game goes on around them.
/// </summary>
public static class TradeScreen
{
    /// <summary>
    /// A fraction of screen height, used by the click test in Update, the buttons and status line
    /// in Draw, and the bottom of the panel, so all of them move together.
    /// </summary>
    private const float ButtonsTop = 0.8f;

    public static bool IsOpen { get; private set; }
    public static string OtherName { get; private set; } = "";
    public static bool IAccepted { get; private set; }
    public static int SeenRevision { get; private set; }
    public static bool TheyAccepted { get; private set; }
    /// <summary>
    /// Close stamps the frame it ran on, so during the frame a back press cancels the trade, code
    /// that checks this property still sees escape as taken.
    /// </summary>
    public static bool BlocksEscape => IsOpen || closedOnFrame == UnityEngine.Time.frameCount;
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        IsOpen = false;
        closedOnFrame = -1;
        OfferPacks.Clear();
        OfferBottles.Clear();
        OfferSlots.Clear();
        // Removing the handler before adding it leaves exactly one subscription, however many
        // times this reset runs.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
    }
    static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        // Only a Single load ends the trade; additive loads leave it open.
        if (mode != UnityEngine.SceneManagement.LoadSceneMode.Single || !IsOpen) return;
        // A trade never spans a scene change, so anything still open is stale.
        IsOpen = false;
        // Unlike Close, this sets the frame stamp to -1, so escape is not blocked, and it does not
        // resume a paused game.
        closedOnFrame = -1;
        OfferPacks.Clear();
        OfferBottles.Clear();
        OfferSlots.Clear();
        theirThings = new BagThing[0];
    }
    public static System.Collections.Generic.IReadOnlyList<BagThing> TheirThings => theirThings;
    /// <summary>
    /// Starts as an empty array and is only ever replaced by arrays, never null, so Draw's loop
    /// needs no check.
    /// </summary>
    static BagThing[] theirThings = new BagThing[0];
    static int closedOnFrame = -1;

    /// <summary>Opens a trade with another player; nothing is offered yet on either side.</summary>
    public static void Open(ulong other, string name)
    {
        IsOpen = true;
        OtherName = name;
        IAccepted = TheyAccepted = false;
        SeenRevision = 0;
        OfferPacks.Clear();
        OfferBottles.Clear();
        OfferSlots.Clear();
        theirThings = new BagThing[0];
        // The pad highlight starts again on the first of our rows.
        padRow = 0;
    }
    /// <summary>What they are offering, as packs and bottles, and who has accepted.</summary>
    public static void ShowState(int[] packs, byte[] kinds, float[] fills, bool iAccepted, bool theyAccepted)
    {
        var things = new System.Collections.Generic.List<BagThing>();
        // Packs come before bottles in the list; a null packs array counts as empty.
        foreach (var pack in packs ?? new int[0]) things.Add(BagThing.Pack(pack));
        foreach (var bottle in Bottles(kinds, fills)) things.Add(BagThing.OfBottle(bottle.kind, bottle.fill));
        theirThings = things.ToArray();
        IAccepted = iAccepted;
        TheyAccepted = theyAccepted;
    }
    /// <summary>What the other one is offering, as bag things, with the offer revision this screen has seen.</summary>
    public static void ShowThings(byte[] kinds, int[] subs, float[] amounts, bool iAccepted, bool theyAccepted, int revision = 0)
    {
        // Kept so that Accept sends back the revision this screen was shown.
        SeenRevision = revision;
        // Uses the shortest of the three arrays: lengths 3, 2 and 4 give 2 things. Any null array
        // gives none.
        var count = kinds != null && subs != null && amounts != null ? UnityEngine.Mathf.Min(kinds.Length, UnityEngine.Mathf.Min(subs.Length, amounts.Length)) : 0;
        theirThings = new BagThing[count];
        for (var i = 0; i < count; i++) theirThings[i] = new BagThing((ThingKind)kinds[i], subs[i], amounts[i]);
        IAccepted = iAccepted;
        TheyAccepted = theyAccepted;
    }
    /// <summary>Both accepted: this person gives what they offered and takes what the other gave.</summary>
    public static void Done(int[] packs, byte[] kinds, float[] fills)
    {
        if (!IsOpen) return;
        // Takes the offered pack and bottle indices out of our stash before the other side's
        // things are received.
        ComfortStash.Mine.Remove(OfferPacks, OfferBottles);
        foreach (var pack in packs ?? new int[0])
            if (pack > 0) PlayerHands.Receive(BagThing.Pack(pack));
        foreach (var bottle in Bottles(kinds, fills))
            if (bottle.fill > 0.001f) PlayerHands.Receive(BagThing.OfBottle(bottle.kind, bottle.fill));
        // The count is the length of packs plus the length of kinds, so 2 packs and 1 bottle kind
        // report 3.
        Finish((packs != null ? packs.Length : 0) + (kinds != null ? kinds.Length : 0));
    }
    /// <summary>As Done, for the host: the server already moved the things, so only the notice is shown.</summary>
    public static void DoneOnServer(int got)
    {
        if (IsOpen) Finish(got);
    }
    static void Finish(int got)
    {
        // A count of 0 or less gives the plain message, 1 the singular and anything higher the
        // plural.
        PlayerNotice.Show(got <= 0 ? Husk.Core.Texts.F("Trade done with {0}.", OtherName) : Husk.Core.Texts.F(got == 1 ? "Trade done with {0}: you got {1} thing." : "Trade done with {0}: you got {1} things.", OtherName, got), 3f);
        Close();
    }
    public static void Closed(string why)
    {
        // A close that arrives after the screen has shut shows no notice.
        if (!IsOpen) return;
        if (!string.IsNullOrEmpty(why)) PlayerNotice.Show(why, 3f);
        Close();
    }
    static void Close()
    {
        IsOpen = false;
        closedOnFrame = UnityEngine.Time.frameCount;
        OfferPacks.Clear();
        OfferBottles.Clear();
        OfferSlots.Clear();
        var game = Husk.Core.GameManager.Instance;
        // Only a paused game is resumed; any other state is left alone.
        if (game != null && game.State == Husk.Core.GameState.Paused) game.Resume();
    }
    static CarriedBottle[] Bottles(byte[] kinds, float[] fills)
    {
        var count = kinds != null && fills != null ? UnityEngine.Mathf.Min(kinds.Length, fills.Length) : 0;
        var bottles = new CarriedBottle[count];
        for (var i = 0; i < count; i++)
            bottles[i] = new CarriedBottle((BottleKind)UnityEngine.Mathf.Clamp(kinds[i], 0, 2), fills[i]);
        return bottles;
    }

    // Ours: rows toggle our own picks.
    public static void Toggle(bool bottle, int index)
    {
        var set = bottle ? OfferBottles : OfferPacks;
        // Remove returns false when the index is absent, so one line both removes and adds.
        if (!set.Remove(index)) set.Add(index);
        SendOffer();
    }
    public static void ToggleSlot(int slot)
    {
        if (!OfferSlots.Remove(slot)) OfferSlots.Add(slot);
        SendOffer();
    }
    static void SendOffer()
    {
        IAccepted = TheyAccepted = false; // A changed offer needs both of them to take it again.
        // The whole offer is sent each time, not just the change, copied from the sets into
        // arrays.
        CoopRun.Instance?.SendTradeOffer(new System.Collections.Generic.List<int>(OfferPacks).ToArray(),
            new System.Collections.Generic.List<int>(OfferBottles).ToArray(), new System.Collections.Generic.List<int>(OfferSlots).ToArray());
    }
    /// <summary>Our bag spaces holding anything tradable other than cigarettes and bottles.</summary>
    public static System.Collections.Generic.List<int> OtherSlots()
    {
        var slots = new System.Collections.Generic.List<int>();
        var bag = Bag.Mine;
        for (var slot = 0; slot < bag.Spaces; slot++)
        {
            var thing = bag[slot];
            // Cigarettes and bottles are left out here because the screen lists them through the
            // stash's packs and bottles.
            if (!thing.IsEmpty && thing.kind != ThingKind.Cigarettes && thing.kind != ThingKind.Bottle && CoopRun.Tradable(thing.kind)) slots.Add(slot);
        }
        return slots;
    }
    public static void Accept()
    {
        // A second press withdraws the acceptance and sends that too.
        IAccepted = !IAccepted;
        CoopRun.Instance?.SendTradeAccept(IAccepted, SeenRevision);
    }
    public static void Cancel()
    {
        // The cancel is sent first, then the screen closes at once without waiting for a reply.
        CoopRun.Instance?.SendTradeCancel();
        Close();
    }

    static float S => UiStyle.Scale;
    static UnityEngine.Rect Left => new UnityEngine.Rect(UnityEngine.Screen.width * 0.10f, UnityEngine.Screen.height * 0.20f, UnityEngine.Screen.width * 0.38f, UnityEngine.Screen.height * 0.55f);
    static UnityEngine.Rect Right => new UnityEngine.Rect(UnityEngine.Screen.width * 0.52f, UnityEngine.Screen.height * 0.20f, UnityEngine.Screen.width * 0.38f, UnityEngine.Screen.height * 0.55f);
    static float RowH => 40f * S;
    /// <summary>
    /// Rows start 50 scaled pixels below the column top and leave a 4-pixel gap. At scale 1, row 2
    /// starts at y+130 and is 36 tall.
    /// </summary>
    static UnityEngine.Rect Row(UnityEngine.Rect column, int i) => new UnityEngine.Rect(column.x, column.y + 50f * S + i * RowH, column.width, RowH - 4f * S);
    /// <summary>
    /// Must follow the same order as ToggleRow and Draw. Each call scans the bag again through
    /// OtherSlots.
    /// </summary>
    static int MyRowCount => ComfortStash.Mine.Packs.Count + ComfortStash.Mine.Bottles.Count + OtherSlots().Count;
    static void ToggleRow(int row)
    {
        var stash = ComfortStash.Mine;
        var packs = stash.Packs.Count;
        var bottles = stash.Bottles.Count;
        // With 2 packs and 1 bottle, rows 0 and 1 are packs, row 2 is bottle 0, and row 3 is the
        // first other slot.
        if (row < packs) Toggle(false, row);
        else if (row < packs + bottles) Toggle(true, row - packs);
        else
        {
            var slots = OtherSlots();
            var index = row - packs - bottles;
            // A row past the end of the slots is ignored.
            if (index < slots.Count) ToggleSlot(slots[index]);
        }
    }
    static int padRow = 0;
    public static void Update()
    {
        if (!IsOpen) return;
        var rows = MyRowCount;
        for (var row = 0; row < rows; row++)
            if (UiStyle.Clicked(Row(Left, row))) { ToggleRow(row); rows = MyRowCount; }
        var moved = UiStyle.PadTab();
        // Keeps the pad row inside our rows: from row 0, a move of -1 stays at 0.
        if (moved != 0 && rows > 0) padRow = UnityEngine.Mathf.Clamp(padRow + moved, 0, rows - 1);
        // padRow can sit past the end if our rows shrank, so it is checked before toggling.
        if (UiStyle.PadLeftRight() != 0 && padRow < rows) ToggleRow(padRow);
        // The button index follows Draw's order: 0 is Accept, 1 is Cancel.
        var pressed = UiStyle.ClickedButton(UnityEngine.Screen.height * ButtonsTop, 2);
        if (pressed == 0) Accept();
        else if (pressed == 1 || UiStyle.BackPressed()) Cancel();
    }
    public static void Draw()
    {
        if (!IsOpen) return;
        var s = S;
        UiStyle.Backdrop(0.82f, 0.85f);
        // The panel ends 58 scaled pixels above the buttons, leaving room for the status line.
        var box = new UnityEngine.Rect(UnityEngine.Screen.width * 0.07f, UnityEngine.Screen.height * 0.03f, UnityEngine.Screen.width * 0.86f, UnityEngine.Screen.height * ButtonsTop - UnityEngine.Screen.height * 0.03f - 58f * s);
        UiStyle.Panel(box, 1f);
        UiStyle.Heading(Husk.Core.Texts.F("Trade with {0}", OtherName), box.y + 16f * s, 46, 560f);
        UnityEngine.GUI.Label(new UnityEngine.Rect(0f, UnityEngine.Screen.height * 0.03f + 112f * s, UnityEngine.Screen.width, 32f * s), Husk.Core.Texts.T("Click anything in your bag to offer it. When you both accept, they swap. The game goes on around you."), UiStyle.Text(20, UiStyle.Pale, UnityEngine.TextAnchor.MiddleCenter, UnityEngine.FontStyle.Italic));
        ColumnHeading(Left, Husk.Core.Texts.T("Your bag (click to offer)"));
        var stash = ComfortStash.Mine;
        var row = 0;
        // One row counter runs through all three lists, matching the numbering in ToggleRow.
        for (var i = 0; i < stash.Packs.Count; i++) MyRow(row++, ComfortStash.PackText(stash.Packs[i]), OfferPacks.Contains(i));
        for (var i = 0; i < stash.Bottles.Count; i++) MyRow(row++, ComfortStash.BottleText(stash.Bottles[i]), OfferBottles.Contains(i));
        foreach (var slot in OtherSlots()) MyRow(row++, ThingNames.Name(Bag.Mine[slot]), OfferSlots.Contains(slot));
        // A zero counter means nothing was listed, so a placeholder is shown in the first row.
        if (row == 0) UnityEngine.GUI.Label(Row(Left, 0), Husk.Core.Texts.T("Nothing to trade."), UiStyle.Text(22, UiStyle.Faint, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.Italic));
        ColumnHeading(Right, Husk.Core.Texts.F("{0} offers", OtherName));
        row = 0;
        foreach (var thing in theirThings) TheirRow(row++, ThingNames.Name(thing));
        if (row == 0) UnityEngine.GUI.Label(Row(Right, 0), Husk.Core.Texts.T("Nothing yet."), UiStyle.Text(22, UiStyle.Faint, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.Italic));
        var waiting = TheyAccepted ? Husk.Core.Texts.F("{0} has accepted.", OtherName) : Husk.Core.Texts.F("Waiting for {0} to accept.", OtherName);
        UnityEngine.GUI.Label(new UnityEngine.Rect(0f, UnityEngine.Screen.height * ButtonsTop - 44f * s, UnityEngine.Screen.width, 36f * s), waiting, UiStyle.Text(22, TheyAccepted ? UiStyle.Sage : UiStyle.Pale, UnityEngine.TextAnchor.MiddleCenter, UnityEngine.FontStyle.Italic));
        UiStyle.DrawButtons(UnityEngine.Screen.height * ButtonsTop, IAccepted ? Husk.Core.Texts.T("Accepted (click to undo)") : Husk.Core.Texts.T("Accept"), Husk.Core.Texts.T("Cancel"));
    }
    static void ColumnHeading(UnityEngine.Rect column, string text)
    {
        var s = S;
        var style = UiStyle.Text(UiStyle.Face.Heading, 26, UiStyle.Pale, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.Normal);
        style.wordWrap = false; // A heading never wraps into the rule below it.
        UnityEngine.GUI.Label(new UnityEngine.Rect(column.x, column.y, column.width, 40f * s), text, style);
        // A brass rule at 55% alpha, 42 scaled pixels below the column top and never thinner than
        // one pixel.
        UiStyle.Fill(new UnityEngine.Rect(column.x, column.y + 42f * s, column.width, UnityEngine.Mathf.Max(1f, 1.5f * s)), new UnityEngine.Color(UiStyle.Brass.r, UiStyle.Brass.g, UiStyle.Brass.b, 0.55f));
    }
    static void MyRow(int row, string text, bool offered)
    {
        var s = S;
        var rect = Row(Left, row);
        // With the pad in use the highlight follows padRow; otherwise it follows the mouse.
        var hot = UiStyle.UsingPad ? row == padRow : UiStyle.MouseIsOver(rect);
        // Offered rows are drawn at full glow whether hot or not.
        UiStyle.Plate(rect, offered ? 1f : UiStyle.Glow(rect, hot), true, 1f);
        var box = 26f * s;
        UiStyle.TickBox(new UnityEngine.Rect(rect.x + 14f * s, rect.center.y - box * 0.5f, box, box), offered, UiStyle.Sage);
        UnityEngine.GUI.Label(new UnityEngine.Rect(rect.x + 54f * s, rect.y, rect.width - 66f * s, rect.height), text, UiStyle.Text(UiStyle.Face.Typed, 20, offered || hot ? UiStyle.Bright : UiStyle.Pale, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.Normal));
    }
    static void TheirRow(int row, string text)
    {
        var s = S;
        var rect = Row(Right, row);
        UiStyle.Diamond(new UnityEngine.Vector2(rect.x + 14f * s, rect.center.y), 8f * s, UiStyle.Amber);
        UnityEngine.GUI.Label(new UnityEngine.Rect(rect.x + 34f * s, rect.y, rect.width - 40f * s, rect.height), text, UiStyle.Text(UiStyle.Face.Typed, 20, UiStyle.Bright, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.Normal));
    }

    // Ours: rows toggle our own picks.
    public static readonly System.Collections.Generic.HashSet<int> OfferPacks = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// These sets hold indices into the stash's Packs and Bottles lists, not the items themselves.
    /// OfferSlots holds bag slot numbers. All three are cleared by Open, Close and the scene reset.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<int> OfferBottles = new System.Collections.Generic.HashSet<int>();
    /// <summary>Our bag spaces we are offering.</summary>
    public static readonly System.Collections.Generic.HashSet<int> OfferSlots = new System.Collections.Generic.HashSet<int>();
}
