using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Core;
using Husk.Player;
using Husk.UI;
using Husk.World;
using StandIn;
using Xunit;

namespace Tests
{
    /// <summary>The player's body in the Mansion: the pause menu, walking, sprinting, crouching and
    /// jumping, a ladder, a fall, sanity's caps, and the map.</summary>
    public class BodyTests : GameTest
    {
        /// <summary>A solid box whose top is at the given height, as the level's floors are.</summary>
        static void Floor(string name, Vector3 topCentre, Vector3 size)
        {
            var floor = new GameObject(name);
            floor.transform.position = topCentre + Vector3.down * (size.y * 0.5f);
            floor.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>Escape pauses and stops time, Resume plays on, and Main Menu leaves for the main menu.</summary>
        [Fact]
        public void EscapePausesResumeGoesOnAndMainMenuLeaves()
        {
            var game = StartRun();
            Devices.Press("escape");
            Frames(3);
            Assert.Equal(GameState.Paused, game.State);
            Assert.NotNull(DrawList.FindLabel("Paused"));
            float time = Time.time;
            Vector3 at = LocalPlayer.Controller.transform.position;
            Devices.Hold("w");
            Frames(30);
            Devices.Release("w");
            Assert.Equal(time, Time.time);
            Assert.Equal(at, LocalPlayer.Controller.transform.position);

            Assert.True(Devices.Click("Resume"));
            Frames(3);
            Assert.Equal(GameState.Playing, game.State);
            Assert.True(Time.time > time);

            Devices.Press("escape");
            Frames(3);
            Assert.True(Devices.Click("Main Menu"));
            Frames(10);
            Assert.Equal(GameManager.MainMenuScene, SceneManager.GetActiveScene().name);
            Assert.NotNull(Object.FindAnyObjectByType<MainMenuScreen>());
            Assert.Equal(1f, Time.timeScale);
        }

        /// <summary>W walks; Shift runs faster and spends stamina, which comes back after a rest.</summary>
        [Fact]
        public void WalkingAndSprintingSpendStaminaThatComesBack()
        {
            StartRun();
            var player = LocalPlayer.Controller;
            float start = player.transform.position.z;
            Devices.Hold("w");
            Loop.Wait(1f);
            float walked = player.transform.position.z - start;
            Assert.InRange(walked, 2.0f, 2.4f);
            Assert.Equal(1f, player.StaminaFraction);

            Devices.Hold("leftShift");
            Loop.Wait(1f);
            Assert.True(player.IsSprinting);
            Assert.InRange(player.PlanarSpeed, 4.3f, 4.5f);
            float spent = player.StaminaFraction;
            Assert.InRange(spent, 0.9f, 0.95f);

            Devices.Release("leftShift");
            Devices.Release("w");
            Loop.Wait(2f);
            Assert.False(player.IsSprinting);
            Assert.True(player.StaminaFraction > spent);
        }

        /// <summary>Ctrl held lowers the eyes and slows the walk; letting go stands back up.</summary>
        [Fact]
        public void CrouchingLowersTheEyesAndSlowsTheWalk()
        {
            StartRun();
            var player = LocalPlayer.Controller;
            Transform eyes = Camera.main.transform;
            float standing = eyes.localPosition.y;
            Devices.Hold("leftCtrl");
            Devices.Hold("w");
            Loop.Wait(1f);
            Assert.True(player.IsCrouching);
            Assert.InRange(eyes.localPosition.y, standing - 0.8f, standing - 0.7f);
            Assert.InRange(player.PlanarSpeed, 1.1f, 1.3f);

            Devices.Release("leftCtrl");
            Devices.Release("w");
            Loop.Wait(0.5f);
            Assert.False(player.IsCrouching);
            Assert.Equal(standing, eyes.localPosition.y, 2);
        }

        /// <summary>Space lifts the feet about the jump's height and lands them on the floor.</summary>
        [Fact]
        public void AJumpRisesAndLandsOnTheFloor()
        {
            StartRun();
            var player = LocalPlayer.Controller;
            Devices.Press("space");
            float highest = 0f;
            for (int i = 0; i < 60; i++)
            {
                Frames(1);
                highest = Mathf.Max(highest, player.transform.position.y);
            }
            Assert.Equal(1, player.JumpsTaken);
            Assert.InRange(highest, 0.4f, 0.55f);
            Assert.True(player.IsGrounded);
            Assert.Equal(0f, player.transform.position.y, 3);
        }

        /// <summary>W walks onto a ladder up to a loft, climbs it and steps off onto the loft.</summary>
        [Fact]
        public void WClimbsALadderAndStepsOffAtTheTop()
        {
            StartRun();
            var player = LocalPlayer.Controller;
            var ladder = new GameObject("Loft Ladder").AddComponent<Ladder>();
            ladder.transform.position = new Vector3(0f, 0f, 0.5f);
            ladder.Setup("Loft ladder", new Vector3(0f, 3f, 0.5f), new Vector3(0f, 3f, 1.2f));
            Floor("Loft", new Vector3(0f, 3f, 3f), new Vector3(4f, 0.2f, 4f));

            Devices.Hold("w");
            Loop.Wait(1f);
            Assert.Same(ladder, player.ClimbingLadder);
            Assert.InRange(player.transform.position.y, 0.5f, 2f);

            Loop.Wait(2f);
            Devices.Release("w");
            Frames(10);
            Assert.False(player.IsClimbing);
            Assert.True(player.IsGrounded);
            Assert.Equal(3f, player.transform.position.y, 2);
        }

        /// <summary>Walking off a ledge: a drop within the safe height is free, a longer one hurts.</summary>
        [Fact]
        public void AFallPastTheSafeHeightHurts()
        {
            StartRun();
            var player = LocalPlayer.Controller;
            var health = LocalPlayer.Health.Value;
            Floor("Low Ledge", new Vector3(0f, 3f, -10f), new Vector3(2f, 1f, 2f));
            Floor("High Ledge", new Vector3(10f, 7f, -10f), new Vector3(2f, 1f, 2f));

            // The player starts on the low ledge, as a level's start would put them.
            player.transform.position = new Vector3(0f, 3f, -10f);
            Devices.Hold("w");
            Loop.Wait(2f);
            Assert.Equal(0f, player.transform.position.y, 3);
            Assert.Equal(100f, health.Current);

            player.transform.position = new Vector3(10f, 7f, -10f);
            Loop.Wait(2f);
            Assert.Equal(0f, player.transform.position.y, 3);
            Assert.InRange(player.LastDrop, 6.8f, 7f);
            Assert.InRange(health.Current, 100f - 3f * 8f, 100f - 2.8f * 8f);
        }

        /// <summary>With sanity gone (a sighting's loss is in CreatureTests), health and stamina are held at
        /// half until some comes back.</summary>
        [Fact]
        public void EmptySanityHoldsHealthAndStaminaAtHalf()
        {
            StartRun();
            var player = LocalPlayer.Controller;
            var sanity = player.GetComponent<PlayerSanity>();
            sanity.Lose(sanity.Value.Current);
            Frames(2);
            var health = LocalPlayer.Health;
            Assert.Equal(50f, health.Value.Current);
            Assert.Equal(0.5f, player.StaminaFraction);
            Assert.NotNull(DrawList.FindLabel("Sanity gone: health and stamina held at half"));
            health.Heal(30f);
            player.RestoreStamina(1f);
            Assert.Equal(50f, health.Value.Current);
            Assert.Equal(0.5f, player.StaminaFraction);

            sanity.Restore(10f);
            Frames(2);
            health.Heal(30f);
            Assert.Equal(80f, health.Value.Current);
        }

        /// <summary>The map key takes the map out and puts it away again.</summary>
        [Fact]
        public void TheMapKeyOpensAndClosesTheMap()
        {
            StartRun();
            string closing = KeyBindings.Key(GameKey.Map) + ": put the map away";
            Devices.Press("m");
            Frames(10);
            Assert.True(MapScreen.Showing);
            Assert.NotNull(DrawList.FindLabel(closing));

            Devices.Press("m");
            Frames(10);
            Assert.False(MapScreen.Showing);
            Assert.Null(DrawList.FindLabel(closing));
        }
    }
}
