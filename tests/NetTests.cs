// The co-op server as CoopBoot starts it for `-server -port N -joinCode X`, and the game's own approval of who may join.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Husk.Core;
using Husk.Net;
using Xunit;

namespace Tests
{
    public class NetTests : GameTest
    {
        /// <summary>Boots and opens a server with this join code, as CoopBoot does for `-server` (the game reads its
        /// switches from the process's own command line, which a test cannot set).</summary>
        static void StartServer(string joinCode)
        {
            Boot();
            CoopNetwork.StartServer(FreeUdpPort(), "0.0.0.0", 4, joinCode);
            Frames(10);
            Assert.True(CoopNetwork.Instance.IsServer);
        }

        /// <summary>A player asking to join with this code, as the game's own Join builds the request.</summary>
        static StandIn.Net.Client Ask(string code, string address = "127.0.0.1")
        {
            var c = StandIn.Net.ConnectClient(Encoding.UTF8.GetBytes(JoinCheck.MakeRequest(PatchNotes.Current, code, "token-" + code + address)), address);
            Frames(2);
            Assert.False(c.Pending);
            return c;
        }

        [Fact]
        public void TheServerRefusesAWrongJoinCodeAndLetsTheRightOneIn()
        {
            StartServer("attic");
            var wrong = Ask("cellar");
            Assert.False(wrong.Connected);
            Assert.Equal("Wrong join code. Check it with whoever runs the server.", wrong.Reason);
            var right = Ask("attic");
            Assert.True(right.Connected);
            Assert.Contains(right.Id, CoopNetwork.Instance.Manager.ConnectedClientsIds);
            Assert.DoesNotContain(wrong.Id, CoopNetwork.Instance.Manager.ConnectedClientsIds);
        }

        [Fact]
        public void FiveWrongCodesLockOutThatAddressOnly()
        {
            StartServer("attic");
            for (int i = 0; i < 5; i++) Assert.False(Ask("cellar", "10.0.0.5").Connected);
            var locked = Ask("attic", "10.0.0.5");
            Assert.Equal("Too many wrong join codes. Wait a minute, then try again.", locked.Reason);
            Assert.True(Ask("attic", "10.0.0.6").Connected);
        }

        [Fact]
        public void AServerCannotOpenOnAPortAlreadyInUse()
        {
            using var busy = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            Boot();
            var co = CoopNetwork.StartServer((ushort)((IPEndPoint)busy.Client.LocalEndPoint).Port, "0.0.0.0", 4, "");
            Frames(2);
            Assert.False(co.IsServer);
            Assert.False(co.Manager.IsListening);
        }
    }
}
