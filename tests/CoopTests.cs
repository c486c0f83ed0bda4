// Co-op runs hosted in this one process, as the game hosts them: the host is also a player.
using System.Linq;
using UnityEngine;
using Husk.Creatures;
using Husk.Items;
using Husk.Net;
using Husk.UI;
using Husk.World;
using Xunit;

namespace Tests
{
    public class CoopTests : GameTest
    {
        static ThingPickup FoodLyingAt(Vector3 at)
        {
            var run = CoopRun.Instance;
            int before = run.DropsLying;
            run.ServerDropFoodForTests(0, at);
            Frames(1);
            Assert.Equal(before + 1, run.DropsLying);
            return run.DroppedHere.OrderBy(d => d.Key).Last().Value;   // drop numbers only rise
        }

        [Fact]
        public void TheHostTakesFoodIntoTheBagDropsItAndEatsIt()
        {
            var me = HostARun();
            var run = CoopRun.Instance;
            var hands = PlayerHands.Mine;
            Vector3 near = me.transform.position + me.transform.forward;

            // The take: asked through the pickup, decided at the server, sent back as the bag.
            FoodLyingAt(near).Interact();
            Frames(2);
            int slot = Bag.Mine.Find(ThingKind.Food);
            Assert.True(slot >= 0);
            Assert.Equal(1, run.ServerBagOf(0).Things);
            Assert.Empty(run.DroppedHere);

            // The drop: out of the server's bag, and lying in the world again.
            Assert.True(hands.Hold(slot));
            Assert.True(hands.DropHeld());
            Frames(2);
            Assert.True(Bag.Mine.Find(ThingKind.Food) < 0);
            var lying = Assert.Single(run.DroppedHere).Value;
            Assert.Equal(ThingKind.Food, lying.thing.kind);
            Assert.True(Vector3.Distance(lying.transform.position, me.transform.position) < 3f);

            // The use: taken again, eaten for as long as eating takes, then gone from the bag.
            lying.Interact();
            Frames(2);
            Assert.True(hands.Hold(Bag.Mine.Find(ThingKind.Food)));
            Assert.True(hands.UseHeld());
            for (int i = 0; i < 600 && hands.Busy; i++) Frames(1);
            Frames(2);
            Assert.True(Bag.Mine.Find(ThingKind.Food) < 0);
            Assert.Equal(0, run.ServerBagOf(0).Things);
            Assert.Equal("That helped.", PlayerNotice.Current);
        }

        [Fact]
        public void ATakeIsRefusedOutOfReachOrIntoAFullBag()
        {
            var me = HostARun();
            var run = CoopRun.Instance;

            // Out of reach: the server leaves it lying and the bag empty.
            var far = FoodLyingAt(me.transform.position + new Vector3(8f, 0f, 0f));
            far.Interact();
            Frames(2);
            Assert.True(far != null && run.DroppedHere.Values.Contains(far));
            Assert.Equal(0, run.ServerBagOf(0).Things);
            Assert.True(Bag.Mine.Find(ThingKind.Food) < 0);

            // A full bag at the server, ahead of the player's own copy: the server refuses and
            // says so, and the food stays where it lies.
            var bag = run.ServerBagOf(0);
            while (bag.Add(BagThing.Of(ThingKind.Flashlight, 1f)) >= 0) { }
            int things = bag.Things;
            var near = FoodLyingAt(me.transform.position + me.transform.forward);
            near.Interact();
            Frames(2);
            Assert.StartsWith("Your bag is full.", PlayerNotice.Current);
            Assert.Equal(things, bag.Things);
            Assert.True(near != null && run.DroppedHere.Values.Contains(near));
        }

        [Fact]
        public void TheMimicIsMadeStandingOnTheGroundUnderItsSpot()
        {
            // A dense-forest region over the start's floor; the game samples its spot from 50 m up.
            HostARun(() => DenseForest.OverrideForTests(new[] { new Rect(-60f, -60f, 20f, 20f) }));
            Assert.NotNull(Mimic.Instance);
            Assert.Equal(0f, Mimic.Instance.transform.position.y, 3);
        }
    }
}
