// The base of every test: a fresh engine and its own STANDIN_DATA folder, then the game booted
// through the start's own tables, as `dotnet run --project start` does; a single-player run, or a
// co-op run hosted in this one process.
using System;
using System.IO;
using UnityEngine.SceneManagement;
using Husk.Core;
using Husk.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataDir;

        protected GameTest()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "standin-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("STANDIN_DATA", DataDir);
            StandIn.Engine.Reset();
            Start.Tables.Install();
        }

        /// <summary>Boots the game into its first scene with these switches.</summary>
        protected static void Boot(params string[] args) =>
            StandIn.Boot.Run(typeof(Husk.Core.GameManager).Assembly, Start.Tables.FirstScene, args);

        protected static void Frames(int n) => StandIn.Loop.Frames(n);

        /// <summary>Boots, then loads the Mansion as the menu's Play does.</summary>
        protected static GameManager StartRun()
        {
            Boot();
            SceneManager.LoadScene(GameManager.MansionScene);
            Frames(30);
            Assert.Equal(GameState.Playing, GameManager.Instance.State);
            return GameManager.Instance;
        }

        /// <summary>The run as StartRun begins it, with pieces of the level the start's Mansion
        /// lacks built into the scene with it (so before its Awake, Start and sceneLoaded).</summary>
        protected static GameManager StartRunWith(Action level)
        {
            var mansion = StandIn.Scenes.Table[GameManager.MansionScene];
            StandIn.Scenes.Table[GameManager.MansionScene] = () => { mansion(); level(); };
            return StartRun();
        }

        /// <summary>Finds an item as the game does and puts its card away with E.</summary>
        protected static void Find(GameManager game, Husk.Items.ItemId id)
        {
            Assert.True(game.CollectItem(id));
            StandIn.Devices.Press("e");
            Frames(3);
        }

        /// <summary>Turns round to the front door behind the start and walks up to it.</summary>
        protected static void WalkUpToTheFrontDoor()
        {
            StandIn.Devices.Look(2000f, 0f);
            Frames(2);
            StandIn.Devices.Hold("w");
            StandIn.Loop.Wait(0.6f);
            StandIn.Devices.Release("w");
            Frames(2);
        }

        /// <summary>Whether the last frame drew a label with exactly this text.</summary>
        protected static bool Shown(string text) =>
            System.Linq.Enumerable.Any(StandIn.DrawList.Last, item => item.Kind == "Label" && item.Text == text);

        /// <summary>Hosts a game as the game does, picks the character and readies the host in the
        /// lobby and starts the run there, so the Mansion loads with CoopRun spawned. Gives the
        /// host's own body.</summary>
        protected static NetPlayer HostARun(System.Action beforeTheRun = null, int character = 0)
        {
            Boot();
            beforeTheRun?.Invoke();
            Frames(5);
            CoopNetwork.StartHost(FreeUdpPort());
            Frames(10);
            CoopLobby.Instance.PickRpc(character);
            CoopLobby.Instance.ReadyRpc(true);
            CoopLobby.Instance.StartRpc();
            Frames(30);
            Assert.True(CoopRun.Instance != null && CoopRun.Instance.IsSpawned);
            return NetPlayer.Of(0);
        }

        /// <summary>A UDP port no one holds now, so runs of these tests side by side don't collide.</summary>
        protected static ushort FreeUdpPort()
        {
            using var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            return (ushort)((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        public virtual void Dispose()
        {
            StandIn.Engine.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
