using System;
using System.Linq;
using Husk.Core;
using Husk.UI;
using StandIn;
using Xunit;

namespace Tests
{
    public class MenuTests : GameTest
    {
        /// <summary>From boot through the first-launch screens (a key, then "No, thanks") to the main menu; the
        /// update check can't reach a site here, so its page comes first and Back leaves it.</summary>
        internal static void ThroughFirstLaunch()
        {
            Environment.SetEnvironmentVariable("STANDIN_WEB", null);
            Boot();
            Frames(60);
            Assert.NotNull(DrawList.FindLabel("Photosensitivity warning"));
            Devices.Press("space");
            Frames(30);
            Assert.True(Devices.Click("No, thanks"));
            Frames(30);
            Assert.Equal(MainMenuScreen.Page.Update, UnityEngine.Object.FindAnyObjectByType<MainMenuScreen>().Showing);
            Assert.True(Devices.Click("Back"));
            Frames(10);
        }

        static string[] Labels() => DrawList.Last.Where(d => d.Kind == "Label").Select(d => d.Text).ToArray();

        [Fact]
        public void FirstLaunchLeadsToTheMenuAndHowToPlayNamesEveryControl()
        {
            ThroughFirstLaunch();
            Assert.True(StartChoices.ShareAnswered);
            Assert.False(StartChoices.MaySendPerformance);
            Assert.Equal(MainMenuScreen.MenuButtons, Labels().Where(MainMenuScreen.MenuButtons.Contains));

            Assert.True(Devices.Click("How to Play"));
            Frames(10);
            Assert.True(UnityEngine.Object.FindAnyObjectByType<MainMenuScreen>().ShowingHowToPlay);
            // Each key cell is one or more key names, joined by two spaces, maybe with " (hold)".
            var shown = Labels().SelectMany(t => t.Replace(" (hold)", "").Split("  ")).ToHashSet();
            foreach (GameKey key in Enum.GetValues<GameKey>())
                Assert.True(shown.Contains(KeyBindings.Key(key)), key + " (" + KeyBindings.Key(key) + ") is not on How to Play");

            Devices.Press("escape");
            Frames(5);
            Assert.Equal(MainMenuScreen.Page.Menu, UnityEngine.Object.FindAnyObjectByType<MainMenuScreen>().Showing);
        }
    
        [Fact]
        public void TheTickedWarningAndTheAnsweredQuestionStayAwayOnTheNextLaunch()
        {
            Environment.SetEnvironmentVariable("STANDIN_WEB", null);
            Boot();
            Frames(60);
            // The click on the tick box ticks it and does not go on.
            Assert.True(Devices.Click("Don't show this again"));
            Frames(5);
            Assert.NotNull(DrawList.FindLabel("Photosensitivity warning"));
            Devices.Press("space");
            Frames(30);
            Assert.True(Devices.Click("Yes, share"));
            Frames(30);

            Engine.Reset();
            Start.Tables.Install();
            Boot();
            Frames(60);
            Assert.Null(DrawList.FindLabel("Photosensitivity warning"));
            Assert.Null(DrawList.FindLabel("Before you play"));
            Assert.True(StartChoices.MaySendPerformance);
        }
    }
}
