/*
 * Boots the game with no input and checks, after 30 frames, that the MainMenu scene is active,
 * that its menu screen exists, and that a start-up hook created the SettingsApplier.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.UI;
using Xunit;

namespace Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void BootLoadsTheMainMenuAndRunsTheGameHooks()
        {
            Boot();
            Frames(30);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.NotNull(Object.FindAnyObjectByType<MainMenuScreen>());
            // A start-up hook of the game's own made its settings object.
            Assert.NotNull(Object.FindAnyObjectByType<SettingsApplier>());
        }
    }
}
