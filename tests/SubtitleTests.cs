using StandIn;
using Xunit;

namespace Tests
{
    /// <summary>Captions for the sounds that matter, with their words from the game's own subtitle file.</summary>
    public class SubtitleTests : GameTest
    {
        /// <summary>Captions turned on in Settings › Sound, then Play: the locked front door, tried,
        /// puts its caption at the bottom of the screen.</summary>
        [Fact]
        public void ALockedDoorTriedShowsItsCaption()
        {
            MenuTests.ThroughFirstLaunch();
            Assert.True(Devices.Click("Settings"));
            Frames(10);
            Assert.True(Devices.Click("Sound"));
            Frames(10);
            Assert.True(Devices.Click("Captions"));
            Frames(5);
            Devices.Press("rightArrow");
            Frames(5);
            Assert.True(Devices.Click("Back"));
            Frames(10);
            Assert.True(Devices.Click("Play"));
            Frames(60);
            Assert.Null(DrawList.FindLabel("[a locked door rattling]"));

            // The front door behind the start, tried.
            WalkUpToTheFrontDoor();
            Devices.Press("e");
            Frames(3);
            Assert.NotNull(DrawList.FindLabel("[a locked door rattling]"));
        }
    }
}
