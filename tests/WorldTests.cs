using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Husk.Audio;
using Husk.Core;
using Husk.Growth;
using Husk.Items;
using Husk.Player;
using Husk.World;
using Xunit;

namespace Tests
{
    /// <summary>The world around the player in the Mansion: the corn, the ceiling lights'
    /// schedule, footsteps by the floor under them, the distant gunfire.</summary>
    public class WorldTests : GameTest
    {
        /// <summary>A ground-floor patch of the Entry Hall, a metre square, as the level's grid has them.</summary>
        static GrowthCell Patch(float x, float z) =>
            new GrowthCell { centre = new Vector3(x, 0f, z), halfX = 0.5f, halfZ = 0.5f, floor = 0, room = "Entry Hall" };

        [Fact]
        public void TheCornSpreadsOnceItemsAreFoundHurtsWhoStandsInItAndBurnsUnderTheFlame()
        {
            // The cellar cell 0 leads up to the patches east of the player: 1 at x 2, 2 at x 1, 3 under him
            // (west of him is the Entry Hall's item, whose patch the corn keeps clear).
            var game = StartRunWith(() =>
            {
                var grid = UnityEngine.Object.FindAnyObjectByType<GrowthGrid>();
                grid.cells.AddRange(new[] { Patch(2f, 0f), Patch(1f, 0f), Patch(0f, 0f) });
                grid.links.AddRange(new[] { new GrowthLink { a = 0, b = 1 }, new GrowthLink { a = 1, b = 2 }, new GrowthLink { a = 2, b = 3 } });
                // The tuning's own knob for watching it quickly.
                grid.GetComponent<GrowthDirector>().Tuning.testSpeedMultiplier = 10f;
            });
            var corn = UnityEngine.Object.FindAnyObjectByType<GrowthDirector>();
            var health = LocalPlayer.Controller.GetComponent<PlayerHealth>();
            float hurt = 0f;
            health.Hurt += taken => hurt += taken;

            // One item found: the corn stays in the cellar.
            Assert.True(game.CollectItem(ItemId.Key));
            StandIn.Devices.Press("e");
            StandIn.Loop.Wait(1f);
            Assert.Equal(1, corn.Sim.GrownCount);
            // The second wakes it: a seed on the far patch, and from there it spreads to the one beside him.
            Assert.True(game.CollectItem(ItemId.Note));
            StandIn.Devices.Press("e");
            StandIn.Loop.Wait(4f);
            Assert.Equal(CellState.Grown, corn.Sim.State(1));
            Assert.Equal(CellState.Grown, corn.Sim.State(2));
            Assert.Equal(CellState.Empty, corn.Sim.State(3));
            Assert.Equal(0f, hurt);

            // A step east into it hurts; back out again.
            StandIn.Devices.Hold("d");
            StandIn.Loop.Wait(0.4f);
            StandIn.Devices.Release("d");
            Frames(2);
            Assert.Equal(corn.Tuning.damagePerHit, hurt);
            StandIn.Devices.Hold("a");
            StandIn.Loop.Wait(0.4f);
            StandIn.Devices.Release("a");
            Frames(2);
            Assert.Equal(3, corn.Grid.CellAt(LocalPlayer.Controller.transform.position));

            // The lighter's burn held at the patch beside him burns it, and not the one past it
            // (turned round, the lighter in his right hand is on his side away from them).
            StandIn.Devices.Look(2000f, 0f);
            Frames(2);
            var burnt = new List<int>();
            corn.Sim.Burned += burnt.Add;
            StandIn.Devices.Hold("rightButton");
            StandIn.Loop.Wait(1f);
            StandIn.Devices.Release("rightButton");
            Assert.Contains(2, burnt);
            Assert.DoesNotContain(1, burnt);
        }

        [Fact]
        public void TheScheduleSwitchesARoomsCeilingLightAtItsChange()
        {
            // The Entry Hall's fitting on the ceiling, its glass bowl with the house's glass material.
            StartRunWith(() =>
            {
                var fitting = new GameObject("Entry Hall" + HouseLights.FittingSuffix);
                fitting.transform.position = new Vector3(0f, 2.8f, 0f);
                fitting.AddComponent<MeshFilter>();
                fitting.AddComponent<MeshRenderer>().sharedMaterial =
                    new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "ceiling_light" };
            });
            var hall = HouseLights.Instance.Of("Entry Hall");
            var schedule = hall.schedule;

            // The schedules' own clock: before its first change, then once that change's flicker is over.
            HouseLights.TestClock = schedule.ChangeAt(0) * 0.5;
            Frames(1);
            Assert.Equal(schedule.StartsOn, hall.light.enabled);
            Assert.Equal(schedule.StartsOn, hall.glass.GetColor("_EmissionColor").r > 0f);
            HouseLights.TestClock = schedule.ChangeAt(0) + schedule.FlickerOf(0);
            Frames(1);
            Assert.Equal(!schedule.StartsOn, hall.light.enabled);
            Assert.Equal(!schedule.StartsOn, hall.glass.GetColor("_EmissionColor").r > 0f);
        }

        [Fact]
        public void AStepOnTheRugSoundsAsCarpetAndOnTheBareFloorAsWood()
        {
            // A rug on the floor west of the player, from x -1.6 to -4.
            StartRunWith(() =>
            {
                var rug = new GameObject("Hall Rug");
                rug.transform.position = new Vector3(-2.8f, 0.005f, 0f);
                rug.AddComponent<BoxCollider>().size = new Vector3(2.4f, 0.01f, 2f);
            });
            var steps = LocalPlayer.Controller.GetComponent<FootstepPlayer>();
            StandIn.Devices.Hold("a");
            StandIn.Loop.Wait(0.5f);
            Assert.Equal(1, steps.StepsTaken);
            Assert.Equal(SurfaceType.Wood, steps.LastSurface);
            Assert.StartsWith("StepWood", steps.LastClip.name);
            StandIn.Loop.Wait(0.6f);
            StandIn.Devices.Release("a");
            Assert.Equal(SurfaceType.Carpet, steps.LastSurface);
            Assert.StartsWith("StepCarpet", steps.LastClip.name);
        }

        [Fact]
        public void DistantGunfireSoundsFromBeyondACheckpointWhenItsCountdownRunsOut()
        {
            // A checkpoint 60 m up the road to the north, its wall facing out along it, and a
            // recorded far-off burst in the sound library.
            var burst = AudioClip.Create("Far Burst", 44100 * 2, 1, 44100, false);
            StartRunWith(() =>
            {
                var post = new GameObject("Checkpoint barricade North");
                post.transform.position = new Vector3(0f, 0.7f, 60f);
                new GameObject("Barricade wall (invisible)").transform.SetParent(post.transform, false);
                UnityEngine.Object.FindAnyObjectByType<AmbienceDirector>().Library.distantGunfire = new[] { burst };
            });
            var gunfire = DistantGunfire.Instance;
            gunfire.SetNextBurstIn(1f);
            StandIn.Loop.Wait(0.9f);
            Assert.Equal(0, gunfire.BurstsPlayed);
            StandIn.Loop.Wait(0.2f);
            Assert.Equal(1, gunfire.BurstsPlayed);

            // From past the barricade, along the edge; heard from no nearer than the tuning allows.
            var tuning = gunfire.Tuning;
            Assert.InRange(gunfire.LastSource.z, 60f + tuning.beyondTheEdge.x, 60f + tuning.beyondTheEdge.y);
            Assert.InRange(gunfire.LastSource.x, -tuning.alongTheEdge, tuning.alongTheEdge);
            var shot = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.clip == burst);
            Assert.True(shot.isPlaying);
            var flat = shot.transform.position - Camera.main.transform.position;
            flat.y = 0f;
            Assert.True(flat.magnitude >= tuning.nearestAudibleMetres - 0.01f);
        }
    }
}
