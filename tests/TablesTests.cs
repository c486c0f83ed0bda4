/*
 * Walks the first-launch path by hand, then starts a run. Any key clears the warning, "No, thanks"
 * answers the sharing question, Back leaves the update page, and Play loads the Mansion. The run
 * is then checked through the game state, the local player and the main camera.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Core;
using Husk.Player;
using Xunit;

namespace Tests
{
    public class TablesTests : GameTest
    {
        [Fact]
        public void PlayFromTheMainMenuStartsARunInTheMansion()
        {
            Boot();
            Frames(60);
            // The first-launch screens: the warning takes any key, then the sharing question and
            // the update check.
            StandIn.Devices.Press("space");
            Frames(60);
            foreach (var button in new[] { "No, thanks", "Back" })
            {
                // Passing the button text as the message names whichever click failed.
                Assert.True(StandIn.Devices.Click(button), button);
                Frames(60);
            }
            Assert.True(StandIn.Devices.Click("Play"));
            Frames(120);

            Assert.Equal("Mansion", SceneManager.GetActiveScene().name);
            Assert.Equal(GameState.Playing, GameManager.Instance.State);
            Assert.NotNull(LocalPlayer.Controller);
            Assert.Equal(LocalPlayer.Controller.GetComponentInChildren<Camera>(), Camera.main);
        }
    }
}
