using System.Linq;
using UnityEngine;
using Husk.Core;
using Husk.Figure;
using Husk.Player;
using Husk.UI;
using Xunit;

namespace Tests
{
    /// <summary>The typing escape as the caught player sees it: the figure catches them, the HUD's panel
    /// shows what to type and how much is typed, and the hold ends free or hurt.</summary>
    public class EscapeTests : GameTest
    {
        /// <summary>Loads the Mansion as the menu's Play does, forces the hunt on, and lets the figure come
        /// out of the cellar and catch the player (about eight seconds).</summary>
        static CatchEscape CaughtByTheFigure(FigureDirector figure)
        {
            Hunt.ForceOn = true;
            for (int i = 0; i < 60 * 12 && !CatchEscape.AnyHeld; i++) Frames(1);
            Assert.True(figure.Holding);
            Assert.True(CatchEscape.AnyHeld);
            Frames(1);
            return CatchEscape.Showing;
        }

        [Fact]
        public void TheCaughtPlayerSeesTheLineAndTypingItAllFreesThem()
        {
            StartRun();
            var figure = Object.FindAnyObjectByType<FigureDirector>();
            var health = LocalPlayer.Health;
            var escape = CaughtByTheFigure(figure);
            Assert.False(escape.UsingGamepad);
            string line = escape.Challenge.Target;
            Assert.True(Shown("Type this to break free"));
            Assert.True(Shown(line));

            // Part of it: the typed part and the rest are drawn apart.
            StandIn.Devices.Type(line.Substring(0, 10));
            Frames(2);
            Assert.True(Shown(line.Substring(0, 10)));
            Assert.True(Shown(line.Substring(10)));
            Assert.False(Shown(line));

            StandIn.Devices.Type(line.Substring(10));
            Frames(2);
            Assert.False(CatchEscape.AnyHeld);
            Assert.False(figure.Holding);
            Assert.Equal(EscapeOutcome.Escaped, escape.LastOutcome);
            Assert.Equal(1f, health.Value.Fraction);
            Assert.True(Shown("You broke free."));

            // After a moment the verdict is put away and the hold released.
            StandIn.Loop.Wait(EscapePanel.VerdictSeconds + 0.1f);
            Assert.False(Shown("You broke free."));
            Assert.Null(escape.Challenge);
        }

        [Fact]
        public void AGamepadHoldShowsTheButtonsAndRunningOutOfTimeHurts()
        {
            StartRun();
            // The gamepad was used last when the figure comes: push-to-talk, which does nothing offline.
            StandIn.Devices.Pad("rightShoulder");
            Frames(2);
            var figure = Object.FindAnyObjectByType<FigureDirector>();
            var health = LocalPlayer.Health;
            var escape = CaughtByTheFigure(figure);
            Assert.True(escape.UsingGamepad);
            Assert.True(Shown("Press these to break free"));
            string caps = string.Concat(StandIn.DrawList.Last
                .Where(item => item.Kind == "Label" && item.Text.Length == 1 && "ABXY".Contains(item.Text))
                .Select(item => item.Text));
            Assert.Equal(escape.Challenge.Target, caps);

            // Nothing pressed: the time runs out and the catch hurts.
            StandIn.Loop.Wait(escape.Challenge.TimeLimit + 0.2f);
            Assert.False(CatchEscape.AnyHeld);
            Assert.Equal(EscapeOutcome.Failed, escape.LastOutcome);
            Assert.True(health.Value.Fraction < 1f);
            Assert.Equal(GameState.Dying, GameManager.Instance.State);
        }
    }
}
