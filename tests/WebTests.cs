// The main menu and the site replacement: problem reports (delivered, or kept in the outbox when the site is down),
// the update check, test answers, the playtester code and the server list.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Husk.Core;
using Xunit;

namespace Tests
{
    public class WebTests : GameTest
    {
        Process site;

        /// <summary>Starts stubs/Site on a free port with its own folders and points the game at it.</summary>
        string StartSite()
        {
            int port = FreePort();
            string root = Path.Combine(DataDir, "site");
            string dll = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "Site", "bin",
                new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name, "net10.0", "Site.dll");
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { Path.GetFullPath(dll), "--port", port.ToString(), "--updates", Path.Combine(root, "updates"), "--data", Path.Combine(root, "data") })
                info.ArgumentList.Add(a);
            site = Process.Start(info);
            string line = site.StandardOutput.ReadLine();   // "Site on ..." once it listens
            Assert.StartsWith("Site on", line ?? "");
            site.StandardOutput.ReadToEndAsync();
            Environment.SetEnvironmentVariable("STANDIN_WEB", "http://127.0.0.1:" + port);
            return Path.Combine(root, "data");
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Opens the main menu's report form, writes a message and sends it; returns the form's last status.</summary>
        static string SendReportFromMenu(string message)
        {
            Boot();
            Frames(40);
            StandIn.Devices.Press("space");                 // past the photosensitivity warning
            Frames(40);
            Assert.True(StandIn.Devices.Click("No, thanks"));   // no performance data
            Frames(20);
            if (StandIn.Devices.Click("Back")) Frames(10);   // the update page, when there is no update to find
            Assert.True(StandIn.Devices.Click("Report a Problem"));
            Frames(5);
            StandIn.Devices.Type(message);
            Frames(3);
            Assert.True(StandIn.Devices.Click("Send"));
            for (int i = 0; i < 600 && StandIn.DrawList.FindLabel("Close") == null; i++) Frames(1);
            return UnityEngine.Object.FindAnyObjectByType<Husk.UI.MainMenuScreen>().Report.Status;
        }

        [Fact]
        public void AReportFromTheMenuIsKeptByTheSite()
        {
            string data = StartSite();
            string status = SendReportFromMenu("the cellar door sticks");
            Assert.Equal("Thank you. Your report has been sent.", status);
            string[] kept = Directory.GetFiles(Path.Combine(data, "reports"), "*.json");
            Assert.Single(kept);
            Assert.Contains("\"message\":\"the cellar door sticks\"", File.ReadAllText(kept[0]));
            Assert.False(Directory.Exists(ReportSender.OutboxFolder));
        }

        [Fact]
        public void AReportIsKeptInTheOutboxWhenTheSiteIsDown()
        {
            Environment.SetEnvironmentVariable("STANDIN_WEB", "http://127.0.0.1:" + FreePort());
            string status = SendReportFromMenu("the lights flicker");
            Assert.StartsWith("Could not reach the server.", status);
            string[] kept = Directory.GetFiles(ReportSender.OutboxFolder, "*.json");
            Assert.Single(kept);
            Assert.Contains("\"message\":\"the lights flicker\"", File.ReadAllText(kept[0]));
        }

        /// <summary>Boots and goes past the first-launch screens to the main menu, leaving the update page if the
        /// check at start put it up; waits for that check to end first.</summary>
        static Husk.UI.MainMenuScreen ToTheMenu()
        {
            Boot();
            Frames(40);
            StandIn.Devices.Press("space");
            Frames(40);
            Assert.True(StandIn.Devices.Click("No, thanks"));
            Frames(20);
            var menu = UnityEngine.Object.FindAnyObjectByType<Husk.UI.MainMenuScreen>();
            Until(() => menu.Updater.State != UpdateState.Checking);
            if (menu.Showing == Husk.UI.MainMenuScreen.Page.Update && StandIn.Devices.Click("Back")) Frames(10);
            Assert.Equal(Husk.UI.MainMenuScreen.Page.Menu, menu.Showing);
            return menu;
        }

        /// <summary>Runs frames until the condition holds (each frame takes in the site's answers), at most ten seconds.</summary>
        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 600 && !done(); i++) Frames(1);
            Assert.True(done());
        }

        /// <summary>Check for Updates finds the site's newer version; its download, whose sha256 is not the one
        /// the version file names, is refused and nothing is unpacked.</summary>
        [Fact]
        public void CheckForUpdatesFindsTheNewerVersionAndRefusesAWrongSha256()
        {
            StartSite();
            var menu = ToTheMenu();
            string updates = Path.Combine(DataDir, "site", "updates");
            Directory.CreateDirectory(updates);
            File.WriteAllBytes(Path.Combine(updates, "husk-9.1.0.zip"), new byte[] { 1, 2, 3, 4 });
            File.WriteAllText(Path.Combine(updates, "version.json"), "{\"version\":\"9.1.0\",\"file\":\"husk-9.1.0.zip\",\"sha256\":\""
                + new string('a', 64) + "\",\"size\":4,\"title\":\"The cellar\",\"notes\":[\"A new door.\"]}");

            Assert.True(StandIn.Devices.Click("Check for Updates"));
            Frames(2);
            Until(() => menu.Updater.State != UpdateState.Checking);
            Assert.Equal(UpdateState.Available, menu.Updater.State);
            Frames(2);
            Assert.NotNull(StandIn.DrawList.FindLabel("Version 9.1.0 is available"));

            Assert.True(StandIn.Devices.Click("Update now"));
            Frames(2);
            Until(() => menu.Updater.State != UpdateState.Downloading);
            Assert.Equal(UpdateState.Failed, menu.Updater.State);
            Frames(2);
            Assert.NotNull(StandIn.DrawList.FindLabel("The download was damaged or is not the file the server promised. Nothing was installed."));
            Assert.False(File.Exists(Path.Combine(UnityEngine.Application.temporaryCachePath, "husk-update.zip")));
            Assert.False(Directory.Exists(menu.Updater.StagingFolder));
        }

        /// <summary>Things to Test: an item answered with a verdict, a note and a name is kept by the site, and
        /// the list shows it as the player's own.</summary>
        [Fact]
        public void AnAnswerOnThingsToTestIsKeptByTheSite()
        {
            string data = StartSite();
            var menu = ToTheMenu();
            Assert.True(StandIn.Devices.Click("Things to Test"));
            Frames(5);
            // patch-notes.json gives this version nothing to test, so the screen is handed a list as the notes would.
            menu.Tests.OpenWith(new[] { new TestItem { id = "cellar-door", text = "The cellar door opens with the key." } }, PatchNotes.Current);
            Frames(5);
            Assert.True(StandIn.Devices.Click("The cellar door opens with the key."));
            Frames(5);
            Assert.True(StandIn.Devices.Click("Kinda worked"));
            Frames(3);
            StandIn.Devices.Type("it sticks\tMara");
            Frames(3);
            Assert.True(StandIn.Devices.Click("Submit"));
            Frames(2);
            Until(() => !menu.Tests.Sending && !menu.Tests.Loading);
            Frames(2);

            Assert.Equal("Thank you, your answer is in.", menu.Tests.Status);
            string kept = File.ReadAllText(Path.Combine(data, "tests.json"));
            Assert.Contains("\"item\": \"cellar-door\"", kept);
            Assert.Contains("\"verdict\": \"kinda\"", kept);
            Assert.Contains("\"note\": \"it sticks\"", kept);
            Assert.Contains("\"name\": \"Mara\"", kept);
            Assert.NotNull(StandIn.DrawList.FindLabel("You: kinda"));
        }

        /// <summary>A playtester code typed in Settings is refused by the site, and K in a run then opens no debug mode.</summary>
        [Fact]
        public void APlaytesterCodeIsRefusedAndDebugModeStaysLocked()
        {
            StartSite();
            ToTheMenu();
            Assert.True(StandIn.Devices.Click("Settings"));
            Frames(5);
            Assert.True(StandIn.Devices.Click("Gameplay"));
            Frames(5);
            Assert.True(StandIn.Devices.Click("HUSK-XXXX-XXXX"));
            Frames(3);
            StandIn.Devices.Type("husk-ab12-cd34");
            Frames(3);
            Assert.True(StandIn.Devices.Click("Check"));
            Frames(2);
            Until(() => !Playtester.Checking);
            Frames(2);
            Assert.NotNull(StandIn.DrawList.FindLabel("Playtester: no (that code is not known)"));
            Assert.False(Playtester.IsPlaytester);

            Assert.True(StandIn.Devices.Click("Back"));
            Frames(5);
            Assert.True(StandIn.Devices.Click("Play"));
            Frames(30);
            Assert.Equal(GameState.Playing, GameManager.Instance.State);
            StandIn.Devices.Press("k");
            Frames(5);
            Assert.False(Husk.UI.DebugMode.On);
        }

        /// <summary>Play Together lists the games the site holds, and Create with no name is refused before the
        /// site is asked.</summary>
        [Fact]
        public void PlayTogetherListsTheSitesGamesAndRefusesAnEmptyName()
        {
            string data = StartSite();
            // A game the site was asked for earlier, whose server reports from its lobby.
            Directory.CreateDirectory(Path.Combine(data, "games"));
            string games = "[{\"id\":\"g1\",\"name\":\"Cellar Crew\",\"password\":\"\",\"version\":\"\",\"port\":7777,\"made\":\""
                + DateTime.UtcNow.ToString("o") + "\"}]";
            File.WriteAllText(Path.Combine(data, "games.json"), games);
            File.WriteAllText(Path.Combine(data, "games", "g1.status"), "players 2  in the lobby  version " + PatchNotes.Current);
            var menu = ToTheMenu();

            Assert.True(StandIn.Devices.Click("Play Together"));
            Frames(2);
            Until(() => StandIn.DrawList.FindLabel("Cellar Crew") != null);
            Assert.NotNull(StandIn.DrawList.FindLabel("two of four players, in the lobby"));
            Assert.NotNull(StandIn.DrawList.FindLabel("Join"));

            Assert.True(StandIn.Devices.Click("Create a Server"));
            Frames(3);
            StandIn.Devices.Type("   ");
            Frames(2);
            Assert.True(StandIn.Devices.Click("Create"));
            Frames(5);
            Assert.Equal("Give the game a name, so your friends can find it.", menu.PlayTogether.Problem);
            Assert.False(menu.PlayTogether.MakingAGame);
            Assert.Equal(games, File.ReadAllText(Path.Combine(data, "games.json")));
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("STANDIN_WEB", null);
            if (site != null) { try { site.Kill(); site.WaitForExit(5000); } catch (InvalidOperationException) { } site.Dispose(); }
            base.Dispose();
        }
    }
}
