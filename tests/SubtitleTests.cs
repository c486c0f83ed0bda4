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

            // Turn round to the front door behind the start, walk up to it and try it.
            Devices.Look(2000f, 0f);
            Frames(2);
            Devices.Hold("w");
            Loop.Wait(0.6f);
            Devices.Release("w");
            Frames(2);
            Devices.Press("e");
            Frames(3);
            Assert.NotNull(DrawList.FindLabel("[a locked door rattling]"));
        }
    }
}
