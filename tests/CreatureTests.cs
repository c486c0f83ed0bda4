// The creatures and the house's frights, each made as the game makes it: the figure and the scares
// from the Mansion's table, the window stare, Willie, the dog and the river creature from their own
// hooks at scene load, Yuki from his keeper and the Mimic from the dense forest in a co-op run.
using UnityEngine;
using Husk.Core;
using Husk.Creatures;
using Husk.Figure;
using Husk.Items;
using Husk.Net;
using Husk.Player;
using Husk.Scares;
using Husk.World;
using Xunit;

namespace Tests
{
    public class CreatureTests : GameTest
    {
        /// <summary>Puts the player somewhere outside, facing a way, as the game's own debug go-to
        /// does (the controller off for the move): the farm and the creek are too far to walk.</summary>
        static void StandAt(Vector3 feet, Vector3 facing)
        {
            var player = LocalPlayer.Controller;
            var body = player.GetComponent<CharacterController>();
            body.enabled = false;
            player.transform.SetPositionAndRotation(feet, Quaternion.LookRotation(facing));
            body.enabled = true;
        }

        /// <summary>The figure sleeps through the first find; the second wakes it, it crawls up
        /// through the cellar wall and, out of it, walks towards the player.</summary>
        [Fact]
        public void TheSecondFindWakesTheFigureWhichComesUpFromTheCellarAndApproaches()
        {
            var game = StartRun();
            var figure = Object.FindAnyObjectByType<FigureDirector>();
            Find(game, ItemId.Key);
            Frames(30);
            Assert.Equal(FigurePhase.Dormant, figure.Phase);
            Assert.False(figure.IsInTheHouse);

            Find(game, ItemId.Hammer);
            Assert.Equal(FigurePhase.Approaching, figure.Phase);
            Assert.True(figure.IsInTheHouse);
            Assert.True(figure.Emerging);
            Assert.True(Vector3.Distance(figure.transform.position, CellarCracks.WallFoot) < 2f);

            StandIn.Loop.Wait(figure.Tuning.emergeSeconds);
            Assert.False(figure.Emerging);
            Assert.Equal(FigurePhase.Approaching, figure.Phase);
            float outOfTheWall = figure.DistanceToPlayer;
            StandIn.Loop.Wait(1f);
            Assert.True(figure.DistanceToPlayer < outOfTheWall - 0.5f);
        }

        /// <summary>No scare while the tuning's quiet start runs; once it is over one comes at the
        /// next think. The scare asset is paced for a quick listen: a 3 s quiet start, a think
        /// about every frame, the surest chance.</summary>
        [Fact]
        public void NoScareComesInTheQuietStartAndOneComesAfterIt()
        {
            StartRunWith(() =>
            {
                var pacing = Object.FindAnyObjectByType<ScareDirector>().Tuning;
                pacing.quietStartSeconds = 3f;
                pacing.thinkEverySeconds = new Vector2(0.02f, 0.02f);
                pacing.chanceAtFullTension = 1f;
            });
            var scares = Object.FindAnyObjectByType<ScareDirector>();
            while (scares.RunSeconds < scares.Tuning.quietStartSeconds)
            {
                Assert.Equal(0, scares.ScaresStaged);
                Frames(1);
            }
            StandIn.Loop.Wait(1f);
            Assert.Equal(1, scares.ScaresStaged);
            Assert.NotNull(scares.LastScare);
        }

        /// <summary>A ground-floor window with its invisible blocker, as the level has it: stared
        /// at long enough, a still copy of the figure stands on the lawn outside, facing in, and
        /// goes again after its time. The force skips the cooldown, quiet time and chance.</summary>
        [Fact]
        public void StaringOutOfAWindowStandsTheFigureOutsideForAMoment()
        {
            StartRun();
            var tuning = Object.FindAnyObjectByType<ScareDirector>().Tuning;
            // In the Entry Hall's far wall, three metres ahead of the player's start.
            var window = new GameObject("Entry Hall Window").AddComponent<WindowMarker>();
            window.roomName = "Entry Hall";
            window.transform.position = new Vector3(0f, 1.5f, 3f);
            var pane = new GameObject(WindowStare.BlockerName);
            pane.transform.SetParent(window.transform, false);
            pane.AddComponent<BoxCollider>().size = new Vector3(1f, 1.2f, 0.05f);
            WindowStare.ForceNext = true;

            StandIn.Loop.Wait(tuning.windowStareSeconds - 0.2f);
            Assert.Null(WindowStare.Copy);
            StandIn.Loop.Wait(0.4f);
            var copy = WindowStare.Copy;
            Assert.NotNull(copy);
            Assert.Equal(1, WindowStare.Shown);
            Assert.Equal(3f + tuning.windowStandOff, copy.transform.position.z, 2);
            Assert.Equal(0f, copy.transform.position.y, 2);
            Assert.True(Vector3.Dot(copy.transform.forward, Vector3.back) > 0.99f);

            StandIn.Loop.Wait(tuning.windowShowSeconds);
            Assert.Null(WindowStare.Copy);
        }

        /// <summary>Willie sleeps until the player takes his brass whistle with E: then he stands
        /// up at his wake spot and the whistle is gone.</summary>
        [Fact]
        public void TakingHisWhistleWakesWillieAtHisSpot()
        {
            StartRun();
            var willie = WillieCreature.Instance;
            for (int i = 0; i < 60 * 3 && willie.Whistle == null; i++) Frames(1);
            var whistle = willie.Whistle;
            Assert.NotNull(whistle);
            Assert.Equal(WillieState.Asleep, willie.State);
            Assert.False(willie.Visible);

            // A step short of it, looking down at it.
            StandAt(whistle.transform.position + Vector3.back, Vector3.forward);
            StandIn.Devices.Look(0f, -550f);
            Frames(2);
            Assert.Same(whistle, LocalPlayer.Interactor.Target);
            StandIn.Devices.Press("e");
            Frames(3);
            Assert.True(willie.IsAwake);
            Assert.True(willie.Visible);
            Assert.True(willie.Whistle == null);
            Vector2 spot = WilliePlaces.Spots[willie.Plan.wakeSpot];
            Assert.Equal(spot, new Vector2(willie.transform.position.x, willie.transform.position.z));
        }

        /// <summary>Out on the farm in the moonlight, looking at the fence rail dog: it rises, and
        /// once it stands staring the player pays the sighting's sanity.</summary>
        [Fact]
        public void TheFenceRailDogRisesWhenSeenAndCostsSanity()
        {
            StartRun();
            var dog = FenceRailDog.Instance;
            var sanity = LocalPlayer.Controller.GetComponent<PlayerSanity>();
            float lost = 0f;
            sanity.Lost += amount => lost += amount;
            // Sixteen metres short of its home spot, facing it.
            StandAt(new Vector3(FenceRailDog.HomeSpot.x, 0f, FenceRailDog.HomeSpot.z - 16f), Vector3.forward);
            Frames(2);
            Assert.Equal(DogState.Rising, dog.State);
            Assert.Equal(0f, lost);

            StandIn.Loop.Wait(dog.Tuning.riseSeconds);
            Assert.Equal(DogState.Staring, dog.State);
            Assert.Equal(dog.Tuning.sanityLoss, lost);
        }

        /// <summary>On the creek's bank the river creature comes up, climbs out and bites; the
        /// lighter's burn held on it makes it flinch and go back under.</summary>
        [Fact]
        public void TheRiverCreatureBitesAndFlinchesFromTheLightersFire()
        {
            StartRun();
            var river = SkunkRiverCreature.Instance;
            var health = LocalPlayer.Health;
            // On the east bank below the bridge, facing the water.
            var spot = SkunkRiverPlaces.Spots[3];
            StandAt(new Vector3(spot.trigger.x, 0f, spot.trigger.y), Vector3.left);
            for (int i = 0; i < 60 * 8 && river.Bites == 0; i++) Frames(1);
            Assert.Equal(1, river.Bites);
            Assert.Equal(1f - river.Tuning.biteDamage / 100f, health.Value.Fraction, 3);

            // Down at it where it stands at the player's feet, and the burn held on it.
            StandIn.Devices.Look(0f, -300f);
            StandIn.Devices.Hold("rightButton");
            StandIn.Loop.Wait(river.Tuning.fireSeconds + 0.2f);
            Assert.Equal(RiverState.Flinching, river.State);
            Assert.True(river.Brain.KeptAwayByFire);
            StandIn.Loop.Wait(river.Tuning.flinchSeconds + river.Tuning.diveSeconds + 0.2f);
            Assert.Equal(RiverState.Submerged, river.State);
        }

        /// <summary>Playing V in a co-op run, her dog Yuki comes along behind her as she walks, and
        /// the Yuki key (Y) opens his chooser of what to find.</summary>
        [Fact]
        public void YukiFollowsVAndYAsksHimWhatToFind()
        {
            var v = HostARun(character: VDogKeeper.VIndex());
            Frames(30);
            var yuki = Object.FindAnyObjectByType<VDog>();
            Assert.NotNull(yuki);
            Assert.Same(v.transform, yuki.Follow);
            float startZ = yuki.transform.position.z;

            StandIn.Devices.Hold("w");
            StandIn.Loop.Wait(1.5f);
            StandIn.Devices.Release("w");
            StandIn.Loop.Wait(1f);
            Assert.True(yuki.transform.position.z > startZ + 2f);
            Assert.True(yuki.transform.position.z < v.transform.position.z);
            Assert.InRange(Vector3.Distance(yuki.transform.position, v.transform.position), 1.5f, 2.5f);

            StandIn.Devices.Press("y");
            Frames(3);
            Assert.True(yuki.ChooserOpen);
            Assert.True(Shown("Yuki, find the things to find?   (Y: something else)"));
        }

        /// <summary>A co-op run whose dense forest puts the Mimic a few metres from the host: the
        /// host goes down by the run's rule, and the Mimic walks up, copies them and goes about
        /// wearing their body.</summary>
        [Fact]
        public void TheMimicTakesTheDownedHostsBody()
        {
            // The Mimic's spot is 45 m and 40 m in from the region's corner: here (-5, -5).
            var me = HostARun(() => DenseForest.OverrideForTests(new[] { new Rect(-50f, -45f, 20f, 20f) }));
            var mimic = Mimic.Instance;
            Assert.True(mimic.TrueFormShown);
            CoopRun.Instance.ServerDamage(me.OwnerClientId, 100f, DeathCause.Figure);
            Frames(2);
            Assert.Equal(RunPlayerState.Downed, me.State);
            Assert.Equal(MimicState.GoingToCopy, mimic.Brain.State);

            for (int i = 0; i < 60 * 3 && mimic.Brain.State == MimicState.GoingToCopy; i++) Frames(1);
            Assert.Equal(MimicState.Copying, mimic.Brain.State);
            Assert.True(Vector3.Distance(mimic.transform.position, me.transform.position) < 1.2f);
            StandIn.Loop.Wait(MimicTuning.Load().copySeconds + 0.1f);
            Assert.Equal(MimicState.Disguised, mimic.Brain.State);
            Assert.Equal(me.OwnerClientId, mimic.Brain.SkinOf);
            Assert.True(me.WornByMimic);
            Assert.Equal(me.Character.Value, mimic.ShownCharacter);
            Assert.Equal(me.DisplayName, mimic.LookName);
        }
    }
}
