/*
 * Tests that rebinding a key in Settings › Controls works end to end, driven only by simulated
 * clicks and key presses. Each test passes the first-launch screens through
 * MenuTests.ThroughFirstLaunch, then opens Settings and Controls, waiting some frames after each
 * step so the menu redraws before the next label lookup. One test restarts the engine to prove the
 * swapped binding is read back from saved settings. The other checks that a reserved key is
 * refused and that Escape cancels listening without changing any binding.
 */
using Husk.Core;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class KeyBindingTests : GameTest
    {
        [Fact]
        public void AKeyReboundInTheSettingsIsReadByTheGameAfterARestart()
        {
            MenuTests.ThroughFirstLaunch();
            Assert.True(Devices.Click("Settings"));
            Frames(10);
            Assert.True(Devices.Click("Controls"));
            Frames(10);
            // Crouch's keyboard cell, then E: Interact had E, so it takes Crouch's Ctrl in exchange.
            Assert.True(Devices.Click("Ctrl"));
            Frames(5);
            Devices.Press("e");
            Frames(5);
            Assert.NotNull(DrawList.FindLabel("which is now on Ctrl"));

            // A new launch: the bindings come back only from what the settings saved.
            Engine.Reset();
            // The tables go back in after the reset and before Boot, the same order the other
            // restart test uses.
            Start.Tables.Install();
            Boot();
            Frames(2);
            Assert.Equal("<Keyboard>/e", KeyBindings.KeyPath(GameKey.Crouch));
            var reader = new GameObject("Reader").AddComponent<InputReader>();
            Devices.Hold("e");
            Frames(1);
            Assert.True(reader.CrouchHeld);
            Assert.False(reader.InteractHeld);
            // E is let go first, so only Ctrl is down when the Interact check runs.
            Devices.Release("e");
            Devices.Hold("leftCtrl");
            Frames(1);
            Assert.True(reader.InteractHeld);
            Assert.False(reader.CrouchHeld);
        }
    
        [Fact]
        public void WhileListeningAReservedKeyIsRefusedAndEscapeOnlyStopsListening()
        {
            MenuTests.ThroughFirstLaunch();
            Devices.Click("Settings");
            Frames(10);
            Devices.Click("Controls");
            Frames(10);
            Devices.Click("Ctrl");
            Frames(5);
            var settings = Object.FindAnyObjectByType<Husk.UI.MainMenuScreen>();
            Assert.Equal(GameKey.Crouch, settings.Settings.Listening);

            // K is reserved, so the press is refused and listening stays on Crouch instead of
            // ending.
            Devices.Press("k");
            Frames(3);
            Assert.NotNull(DrawList.FindLabel("K is kept for debug mode."));
            Assert.Equal(GameKey.Crouch, settings.Settings.Listening);

            // Escape only ends listening: the page stays on Settings, Crouch keeps Ctrl, and
            // nothing counts as changed.
            Devices.Press("escape");
            Frames(3);
            Assert.Null(settings.Settings.Listening);
            Assert.Equal(Husk.UI.MainMenuScreen.Page.Settings, settings.Showing);
            Assert.Equal("<Keyboard>/ctrl", KeyBindings.KeyPath(GameKey.Crouch));
            Assert.False(KeyBindings.AnyChanged);
        }
    }
}
