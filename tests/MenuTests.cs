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

        /// <summary>Clicks the last label drawn with exactly this text, level with the label named (a settings row's
        /// arrow), or anywhere when none is named (the Apply button, drawn after its row's name).</summary>
        static void ClickLast(string text, string level = null)
        {
            var row = level != null ? DrawList.FindLabel(level) : null;
            var item = DrawList.Last.Last(d => d.Kind == "Label" && d.Text == text
                && (row == null || Math.Abs(d.Rect.center.y - row.Rect.center.y) < row.Rect.height / 2));
            Devices.ClickAt(item.Rect.center.x, item.Rect.center.y);
        }

        /// <summary>Graphics changed and applied in Settings: Keep on the prompt keeps them; with no answer the
        /// countdown puts the old ones back.</summary>
        [Fact]
        public void AppliedGraphicsStayWithKeepAndGoBackWhenTheCountdownRunsOut()
        {
            ThroughFirstLaunch();
            Assert.True(Devices.Click("Settings"));
            Frames(10);
            Assert.True(Devices.Click("Graphics"));
            Frames(5);
            Assert.Equal(0, GameSettings.Graphics.fogQuality);

            // Fog: Plain to Drifting, Apply, then Keep on the prompt.
            ClickLast(">", "Fog");
            Frames(5);
            ClickLast("Apply");
            Frames(5);
            Assert.NotNull(DrawList.FindLabel("Keep these settings?"));
            Assert.NotNull(DrawList.FindLabel("Reverting in 10..."));
            Assert.True(Devices.Click("Keep"));
            Frames(5);
            Assert.Null(DrawList.FindLabel("Keep these settings?"));
            Assert.Equal(1, GameSettings.Graphics.fogQuality);
            Assert.True(Husk.World.NightOutside.FogWisps);

            // Back to Plain and Apply, then no answer: after ten seconds Drifting is back.
            ClickLast("<", "Fog");
            Frames(5);
            ClickLast("Apply");
            Frames(5);
            Assert.Equal(0, GameSettings.Graphics.fogQuality);
            Assert.False(Husk.World.NightOutside.FogWisps);
            StandIn.Loop.Wait(GraphicsStaging.ConfirmSeconds);
            Assert.Null(DrawList.FindLabel("Keep these settings?"));
            Assert.Equal(1, GameSettings.Graphics.fogQuality);
            Assert.True(Husk.World.NightOutside.FogWisps);
            Assert.NotNull(DrawList.FindLabel("Drifting"));
        }

        /// <summary>The versions of src/Resources/patch-notes.json, newest first, as the data file lists them.</summary>
        static string[] VersionsInTheFile()
        {
            string json = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "patch-notes.json"));
            return System.Text.Json.JsonDocument.Parse(json).RootElement.GetProperty("versions").EnumerateArray()
                .Select(v => v.GetProperty("version").GetString()).ToArray();
        }

        /// <summary>Patch Notes lists every version of patch-notes.json in its order, and a clicked one shows its notes.</summary>
        [Fact]
        public void PatchNotesListEveryVersionOfTheFile()
        {
            ThroughFirstLaunch();
            Assert.True(Devices.Click("Patch Notes"));
            Frames(5);
            string[] versions = VersionsInTheFile();
            // The list shows as many as fit; the wheel brings the rest up.
            Assert.Contains(versions[0] + "   (this version)", Labels());
            var seen = new System.Collections.Generic.List<string>();
            for (int i = 0; i < versions.Length; i++)
            {
                seen.AddRange(Labels().Select(t => t.Replace("   (this version)", "")).Where(versions.Contains));
                Devices.Scroll(-1);
                Frames(2);
            }
            Assert.Equal(versions, seen.Distinct());

            // Clicking a version shows its notes.
            Assert.True(Devices.Click(versions[^1]));
            Frames(5);
            Assert.Equal(versions.Length - 1, UnityEngine.Object.FindAnyObjectByType<MainMenuScreen>().SelectedVersion);
            Assert.NotNull(DrawList.FindLabel("Version " + versions[^1]));
        }

        /// <summary>Quit on the menu ends the game's process with exit code 0 and takes down the flag that would mark a crash.</summary>
        [Fact]
        public void QuitEndsWithExitCodeZeroAndTakesTheCrashFlagDown()
        {
            string exe = System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "start", "bin",
                new System.IO.DirectoryInfo(System.IO.Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name, "net10.0", "Start");
            var info = new System.Diagnostics.ProcessStartInfo(System.IO.Path.GetFullPath(exe))
                { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.Environment["STANDIN_DATA"] = DataDir;
            info.Environment.Remove("STANDIN_WEB");
            // Its own process, as `dotnet run --project start` runs it: the crash watch stands aside while another
            // process of its name runs, and the test host is named dotnet like every other dotnet.
            using var game = System.Diagnostics.Process.Start(info);
            try
            {
                game.StandardOutput.ReadToEndAsync();
                string flag = System.IO.Path.Combine(DataDir, CrashWatch.FlagName);
                for (int i = 0; i < 200 && !System.IO.File.Exists(flag); i++) System.Threading.Thread.Sleep(100);
                Assert.True(System.IO.File.Exists(flag));

                // Past the first-launch screens and the update page, then Quit; the input stays open.
                game.StandardInput.Write("frames 60\npress space\nframes 30\nclick No, thanks\nframes 30\nclick Back\nframes 10\nclick Quit\nframes 5\n");
                game.StandardInput.Flush();
                Assert.True(game.WaitForExit(30000));
                Assert.Equal(0, game.ExitCode);
                Assert.False(System.IO.File.Exists(flag));
            }
            finally { if (!game.HasExited) game.Kill(); }
        }
    }
}
