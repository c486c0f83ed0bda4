/*
 * Each test boots a fresh run through StartRun, drives the player only through StandIn's simulated
 * keys, mouse counts and clicks, steps frames or waits, then checks the game's state, components
 * and the last frame's drawn labels. PutInFrontOfEyes puts a pickup on the camera's line of sight,
 * so the distance alone decides whether the interactor targets it. Flat drops height so reach is
 * judged along the floor. Nothing is shared between tests; each gets its own engine and data
 * folder from the base class.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Core;
using Husk.Items;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using Husk.World;
using Xunit;

namespace Tests
{
    /// <summary>The single-player run in the Mansion: taking what the player looks at, the item
    /// card, death and Retry, the front door, the lighter's burn.</summary>
    public class HouseTests : GameTest
    {
        /// <summary>A house item from the game's own factory, just ahead of the player's eyes.</summary>
        static ThingPickup PutInFrontOfEyes(ItemId id, float distance)
        {
            // The camera's forward is the look direction, so a point along it lies where the
            // interactor's look ray points.
            Transform eyes = Camera.main.transform;
            return ThingPickup.Make(BagThing.Item(id), eyes.position + eyes.forward * distance, 0f,
                PickupKind.Thing, ThingPickup.NextSoloId(), null);
        }

        [Fact]
        public void EOnTheThingLookedAtTakesIt()
        {
            var game = StartRun();
            // Out of reach first: E takes nothing.
            var far = PutInFrontOfEyes(ItemId.Hammer, 4f);
            Frames(2);
            var interactor = LocalPlayer.Controller.GetComponent<PlayerInteractor>();
            Assert.Null(interactor.Target);
            StandIn.Devices.Press("e");
            Frames(3);
            Assert.False(game.Has(ItemId.Hammer));
            // Removed so that only the near key lies ahead for the second half.
            Object.Destroy(far.gameObject);

            var near = PutInFrontOfEyes(ItemId.Key, 1.2f);
            Frames(2);
            Assert.Same(near, interactor.Target);
            StandIn.Devices.Press("e");
            Frames(3);
            Assert.True(game.Has(ItemId.Key));
            // Unity's overloaded == reports a destroyed object as null, so this checks that taking
            // the key destroyed its pickup.
            Assert.True(near == null);
            // Taking an item opens its card, which puts the game in Reading.
            Assert.Equal(GameState.Reading, game.State);
        }

        [Fact]
        public void AnItemTheSpawnerPutOutIsWalkedUpToAndTakenWithE()
        {
            var game = StartRun();
            Transform body = LocalPlayer.Controller.transform;
            // The nearest of the eight: the one in the Entry Hall, around the start.
            ItemPickup item = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(ItemSpawner.Instance.Items,
                i => Vector3.Distance(i.transform.position, body.position)));
            ItemId id = item.id;
            Vector3 to = item.transform.position - body.position;
            // Turned with the mouse (0.09 degrees a count), then walked up to a metre from it.
            float turn = Mathf.DeltaAngle(body.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            StandIn.Devices.Look(turn / 0.09f, 0f);
            Frames(2);
            StandIn.Devices.Hold("w");
            // Walks for up to 600 frames until within a metre along the floor; Flat keeps the
            // item's lower height from keeping the distance above a metre.
            for (int frame = 0; frame < 600 && Vector3.Distance(Flat(item.transform.position), Flat(body.position)) > 1f; frame++) Frames(1);
            StandIn.Devices.Release("w");
            Frames(2);
            Transform eyes = Camera.main.transform;
            // The pitch down to a point 0.1 m above the item's origin; for example, eyes 1.6 m
            // above it and 1 m away give Atan2(1.5, 1) ≈ 56.3°, about 626 counts, sent negative to
            // look down.
            float down = Mathf.Atan2(eyes.position.y - item.transform.position.y - 0.1f,
                Vector3.Distance(Flat(item.transform.position), Flat(eyes.position))) * Mathf.Rad2Deg;
            StandIn.Devices.Look(0f, -down / 0.09f);
            Frames(2);

            Assert.Same(item, LocalPlayer.Controller.GetComponent<PlayerInteractor>().Target);
            StandIn.Devices.Press("e");
            Frames(3);
            Assert.True(game.Has(id));
            Assert.True(item == null);
            // The item's card shows its catalog name once taken.
            Assert.NotNull(StandIn.DrawList.FindLabel(game.Catalog.Name(id)));
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        [Fact]
        public void TheItemCardShowsTheFoundTextAndEPutsItAway()
        {
            var game = StartRun();
            Assert.True(game.CollectItem(ItemId.Lantern));
            Frames(2);
            Assert.NotNull(StandIn.DrawList.FindLabel(game.Catalog.Name(ItemId.Lantern)));
            Assert.NotNull(StandIn.DrawList.FindLabel(game.Catalog.FoundText(ItemId.Lantern)));
            // While the card is up the game is paused with a time scale of zero.
            Assert.Equal(0f, Time.timeScale);

            StandIn.Devices.Press("e");
            Frames(3);
            Assert.Equal(GameState.Playing, game.State);
            Assert.Null(StandIn.DrawList.FindLabel(game.Catalog.FoundText(ItemId.Lantern)));
        }

        [Fact]
        public void DeathLeadsToTheDeadScreenAndRetryStartsANewRun()
        {
            var game = StartRun();
            LocalPlayer.Controller.GetComponent<PlayerHealth>().Damage(1000f, DeathCause.Figure);
            Assert.Equal(GameState.Dying, game.State);
            // Dying passes to Dead within three seconds of play time.
            StandIn.Loop.Wait(3f);
            Assert.Equal(GameState.Dead, game.State);
            Assert.NotNull(StandIn.DrawList.FindLabel("You did not get out."));

            Assert.True(StandIn.Devices.Click("Retry"));
            Frames(30);
            // Retry reloads the Mansion, so the old manager is destroyed and a new one runs,
            // unpaused.
            Assert.True(game == null);
            Assert.Equal(GameManager.MansionScene, SceneManager.GetActiveScene().name);
            Assert.Equal(GameState.Playing, GameManager.Instance.State);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void TheFrontDoorSaysWhatItWaitsForAndOpensOnceTheEightAreFound()
        {
            var game = StartRun();
            var interactor = LocalPlayer.Controller.GetComponent<PlayerInteractor>();
            WalkUpToTheFrontDoor();
            var door = Assert.IsType<Door>(interactor.Target);
            Assert.True(door.isExit);
            // While locked, the prompt comes from the catalog, given game.Has to tell what is
            // still missing.
            Assert.Equal(game.Catalog.DoorSays(game.Has), door.Prompt);
            bool tried = false;
            door.TriedWhileLocked += () => tried = true;
            StandIn.Devices.Press("e");
            Frames(3);
            Assert.True(tried);
            Assert.False(door.IsOpen);

            // The eight things, each card put away with E.
            foreach (ItemId id in System.Enum.GetValues(typeof(ItemId))) Find(game, id);
            Assert.Equal("E: open", door.Prompt);
            StandIn.Devices.Press("e");
            Frames(3);
            Assert.True(door.IsOpen);
            Assert.True(game.FrontDoorOpened);
        }

        [Fact]
        public void HoldingTheRightButtonBurnsTheLitLighterFasterUntilLetGoAndSpraysFromTheCan()
        {
            StartRun();
            var lighter = LocalPlayer.Lighter;
            Assert.True(lighter.IsLit);
            float start = lighter.Fuel.Current;
            StandIn.Devices.Hold("rightButton");
            StandIn.Loop.Wait(1f);
            Assert.True(lighter.IsBurning);
            float burnt = start - lighter.Fuel.Current;
            // A held burn drains about four units in a second, against about one a second when
            // idle, checked below.
            Assert.InRange(burnt, 3.5f, 4.5f);

            StandIn.Devices.Release("rightButton");
            Frames(2);
            Assert.False(lighter.IsBurning);
            float idle = lighter.Fuel.Current;
            StandIn.Loop.Wait(1f);
            Assert.InRange(idle - lighter.Fuel.Current, 0.9f, 1.1f);

            // With spray in the can the same hold fires the flame jet.
            var jet = lighter.GetComponent<FlameJet>();
            // With spray in the can, the same right-button hold fires the flame jet.
            lighter.AddSpray(5f);
            StandIn.Devices.Hold("rightButton");
            StandIn.Loop.Wait(0.5f);
            Assert.True(lighter.IsSpraying);
            Assert.True(jet.IsFiring);
        }
    }
}
