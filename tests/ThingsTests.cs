using UnityEngine;
using Husk.Core;
using Husk.Items;
using Husk.Player;
using Husk.UI;
using Husk.World;
using StandIn;
using Xunit;

namespace Tests
{
    /// <summary>The house's things: the bag screen, the lighter fluid, the radio, a drawer and the plane.</summary>
    public class ThingsTests : GameTest
    {
        static PlayerInteractor Interactor => LocalPlayer.Controller.GetComponent<PlayerInteractor>();

        /// <summary>A spot just ahead of the player's eyes.</summary>
        static Vector3 Ahead(float distance)
        {
            Transform eyes = Camera.main.transform;
            return eyes.position + eyes.forward * distance;
        }

        /// <summary>Clicks a space of the open bag, then a row of the menu it opens.</summary>
        static void Choose(int slot, string row)
        {
            Vector2 at = BagScreen.SlotRect(slot).center;
            Devices.ClickAt(at.x, at.y);
            Frames(3);
            Assert.True(Devices.Click(row));
            Frames(3);
        }

        /// <summary>The bag held open with Tab: a stack of cans split and put back together, one
        /// eaten (health back by the food's share), one dropped to lie at the player's feet.</summary>
        [Fact]
        public void TheBagScreenSplitsCombinesEatsAndDrops()
        {
            StartRun();
            var bag = Bag.Mine;
            var health = LocalPlayer.Controller.GetComponent<PlayerHealth>();
            health.Damage(50f, DeathCause.Figure);
            bag.Add(new BagThing(ThingKind.Food, 0, 3f));
            Devices.Hold("tab");
            Frames(2);
            Assert.True(BagScreen.Showing);
            Assert.NotNull(DrawList.FindLabel("Your bag"));

            Choose(0, "Split");
            Assert.Equal(2f, bag[0].amount);
            Assert.Equal(1f, bag[1].amount);
            Choose(1, "Combine");
            Assert.Equal(3f, bag[0].amount);
            Assert.True(bag[1].IsEmpty);

            Choose(0, "Eat");
            Devices.Release("tab");
            Loop.Wait(2.2f);
            Assert.Equal(2f, bag[0].amount);
            Assert.Equal(50f + ThingTuning.Load().foodHealth * health.Value.Max, health.Value.Current, 3);

            Devices.Hold("tab");
            Frames(2);
            Choose(0, "Drop");
            Assert.Equal(1f, bag[0].amount);
            var dropped = Assert.Single(Object.FindObjectsByType<ThingPickup>(FindObjectsSortMode.None), t => t.source == Husk.Net.PickupKind.Dropped);
            Assert.Equal(new BagThing(ThingKind.Food, 0, 1f), dropped.thing);
            Assert.InRange(Vector3.Distance(dropped.transform.position, LocalPlayer.Controller.transform.position), 0f, 1f);
        }

        /// <summary>A can of lighter fluid, placed as the item spawner places one: E on it pours
        /// its share of a full lighter in, and the can is gone.</summary>
        [Fact]
        public void ECanOfLighterFluidRefillsTheLighter()
        {
            StartRun();
            var lighter = LocalPlayer.Lighter;
            lighter.RestoreCarried(60f, float.NaN);        // a lighter brought in a fifth full
            var can = new GameObject("Lighter Fluid");
            can.transform.position = Ahead(1.2f);
            can.AddComponent<BoxCollider>().size = new Vector3(0.08f, 0.15f, 0.05f);
            var fluid = can.AddComponent<FuelPickup>();
            fluid.refillFraction = ScriptableObject.CreateInstance<ItemsTuning>().fuelCanRefillFraction;
            Frames(2);
            Assert.Same(fluid, Interactor.Target);

            float before = lighter.Fuel.Current;
            Devices.Press("e");
            Frames(3);
            Assert.InRange(lighter.Fuel.Current - before, 0.5f * lighter.Fuel.Max - 0.1f, 0.5f * lighter.Fuel.Max);
            Assert.True(fluid == null);
        }

        /// <summary>The radio by the start, taken with E: 3 plays its song and 4 pauses it where it was.</summary>
        [Fact]
        public void TheRadioPlaysAndPausesWithItsKeys()
        {
            StartRun();
            var radio = Object.FindAnyObjectByType<Radio>();
            // One song of 20 s for its music station, as its songs folder would give it.
            radio.UseSongs(new[] { AudioClip.Create("Song", 44100 * 20, 1, 44100, false) });
            // Turn right and look down at it on its stand.
            Devices.Look(1000f, -328f);
            Frames(2);
            Assert.Same(radio, Interactor.Target);
            Devices.Press("e");
            Frames(3);
            Assert.Equal(RadioPlace.InHand, radio.Place);

            Devices.Press("3");
            Frames(3);
            Assert.True(radio.IsSounding);
            Loop.Wait(1f);
            Devices.Press("4");
            Frames(3);
            Assert.False(radio.IsSounding);
            Assert.Equal(RadioState.Paused, radio.Playlist.State);
            float kept = radio.Playlist.Position;
            Assert.InRange(kept, 0.9f, 1.2f);
            Loop.Wait(0.5f);
            Assert.Equal(kept, radio.Playlist.Position);
        }

        /// <summary>A chest of drawers as the level has one: E opens its drawer, which slides out.</summary>
        [Fact]
        public void EOpensADrawer()
        {
            StartRun();
            var chest = new GameObject("Chest of Drawers").AddComponent<ShutPlace>();
            chest.transform.position = Ahead(1.2f);
            var drawer = new GameObject("Drawer").transform;
            drawer.SetParent(chest.transform, false);
            drawer.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.15f, 0.45f);
            chest.kind = PlaceKind.Drawer;
            chest.movers = new[] { drawer };
            chest.shutPosition = new[] { Vector3.zero };
            chest.openPosition = new[] { new Vector3(0f, 0f, -0.35f) };
            chest.shutTurn = chest.openTurn = new[] { Quaternion.identity };
            chest.SetInside(drawer);
            Frames(2);
            Assert.Same(chest, Interactor.Target);
            Assert.Equal("E: open the drawer", chest.Prompt);

            Devices.Press("e");
            Frames(3);
            Assert.True(chest.IsOpen);
            Loop.Wait(0.5f);
            Assert.Equal(1f, chest.Openness);
            Assert.Equal(new Vector3(0f, 0f, -0.35f), drawer.localPosition);
            Assert.Equal("E: shut the drawer", chest.Prompt);
        }

        /// <summary>A level marker where a plane part, a seat or the Cessna's work spot is.</summary>
        static void Marker(ZoneMarker.Kind kind, string id, int spot, Vector3 at)
        {
            var m = new GameObject(kind + " " + id + " " + spot).AddComponent<ZoneMarker>();
            m.transform.position = at;
            m.kind = kind;
            m.id = id;
            m.zone = "Airstrip";
            m.spot = spot;
        }

        /// <summary>The crash site, built with the Mansion as the level has it: the battery's two
        /// spots and the seat's two on a shelf at eye height just ahead of the start (the two not
        /// used take the keys), the work spot behind, and the Cessna with its fitted and broken
        /// groups. The part, the seat and both keys taken with E, E fits the part and the seat, E
        /// held repairs it, and E gets in with the keys and flies away.</summary>
        [Fact]
        public void ThePlaneIsFittedRepairedBoardedAndFlownAway()
        {
            CessnaFitting cessna = null;
            var game = StartRunWith(() =>
            {
                // The repair's length from the plane's tuning asset, short for the test.
                PlaneTuning.Load().repairSecondsBySeats = new[] { 1f };
                var shelf = new Vector3(0f, 1.65f, 1.2f);
                Marker(ZoneMarker.Kind.PlanePart, "Battery", 0, shelf);
                Marker(ZoneMarker.Kind.PlanePart, "Battery", 1, shelf);
                Marker(ZoneMarker.Kind.Seat, "Airstrip", 0, shelf);
                Marker(ZoneMarker.Kind.Seat, "Airstrip", 1, shelf);
                Marker(ZoneMarker.Kind.Cessna, "Fit", 0, new Vector3(0f, 0f, -1.5f));
                cessna = new GameObject("Cessna 182").AddComponent<CessnaFitting>();
                foreach (string group in new[] { "Fit_Battery", "Broken_Battery", "Fit_Seat0", "Repaired_Lights" })
                {
                    var g = new GameObject(group);
                    g.transform.SetParent(cessna.transform, false);
                    g.SetActive(group.StartsWith("Broken_"));
                }
            });
            Assert.Equal(1, game.Plane.PartsNeeded);

            for (int i = 0; i < 4; i++) { Devices.Press("e"); Frames(3); }
            Assert.Equal(4, Bag.Mine.Things);
            Assert.True(Bag.Mine.Has(ThingKind.PlaneKeys));

            // Fitting takes the part and the seat out of the bag, one E each.
            for (int i = 0; i < 2; i++) { Devices.Press("e"); Loop.Wait(1.3f); }
            Assert.Equal(1, game.Plane.PartsFitted);
            Assert.Equal(1, game.Plane.SeatsFound);
            Assert.True(cessna.IsPartFitted("Battery") && cessna.IsSeatFitted(0));
            Assert.True(game.Plane.ReadyToRepair);

            Devices.Hold("e");
            Loop.Wait(1.2f);
            Devices.Release("e");
            Frames(2);
            Assert.True(game.Plane.IsRepaired);
            Assert.True(cessna.IsRepaired);

            Devices.Press("e");
            Frames(3);
            Assert.True(game.Plane.IsAboard(0));
            Loop.Wait(2.6f);
            Assert.Equal(GameState.Won, game.State);
        }
    }
}
