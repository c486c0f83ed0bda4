// Problem reports from the main menu's form: delivered to the site replacement, or kept in the outbox.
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

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("STANDIN_WEB", null);
            if (site != null) { try { site.Kill(); site.WaitForExit(5000); } catch (InvalidOperationException) { } site.Dispose(); }
            base.Dispose();
        }
    }
}
