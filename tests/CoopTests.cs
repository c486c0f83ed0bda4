// Co-op runs hosted in this one process, as the game hosts them: the host is also a player.
using System;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Core;
using Husk.Creatures;
using Husk.Items;
using Husk.Net;
using Husk.Net.Voice;
using Husk.UI;
using Husk.World;
using StandIn;
using Xunit;

namespace Tests
{
    public class CoopTests : GameTest
    {
        static ThingPickup FoodLyingAt(Vector3 at)
        {
            var run = CoopRun.Instance;
            int before = run.DropsLying;
            run.ServerDropFoodForTests(0, at);
            Frames(1);
            Assert.Equal(before + 1, run.DropsLying);
            return run.DroppedHere.OrderBy(d => d.Key).Last().Value;   // drop numbers only rise
        }

        [Fact]
        public void TheHostTakesFoodIntoTheBagDropsItAndEatsIt()
        {
            var me = HostARun();
            var run = CoopRun.Instance;
            var hands = PlayerHands.Mine;
            Vector3 near = me.transform.position + me.transform.forward;

            // The take: asked through the pickup, decided at the server, sent back as the bag.
            FoodLyingAt(near).Interact();
            Frames(2);
            int slot = Bag.Mine.Find(ThingKind.Food);
            Assert.True(slot >= 0);
            Assert.Equal(1, run.ServerBagOf(0).Things);
            Assert.Empty(run.DroppedHere);

            // The drop: out of the server's bag, and lying in the world again.
            Assert.True(hands.Hold(slot));
            Assert.True(hands.DropHeld());
            Frames(2);
            Assert.True(Bag.Mine.Find(ThingKind.Food) < 0);
            var lying = Assert.Single(run.DroppedHere).Value;
            Assert.Equal(ThingKind.Food, lying.thing.kind);
            Assert.True(Vector3.Distance(lying.transform.position, me.transform.position) < 3f);

            // The use: taken again, eaten for as long as eating takes, then gone from the bag.
            lying.Interact();
            Frames(2);
            Assert.True(hands.Hold(Bag.Mine.Find(ThingKind.Food)));
            Assert.True(hands.UseHeld());
            for (int i = 0; i < 600 && hands.Busy; i++) Frames(1);
            Frames(2);
            Assert.True(Bag.Mine.Find(ThingKind.Food) < 0);
            Assert.Equal(0, run.ServerBagOf(0).Things);
            Assert.Equal("That helped.", PlayerNotice.Current);
        }

        [Fact]
        public void ATakeIsRefusedOutOfReachOrIntoAFullBag()
        {
            var me = HostARun();
            var run = CoopRun.Instance;

            // Out of reach: the server leaves it lying and the bag empty.
            var far = FoodLyingAt(me.transform.position + new Vector3(8f, 0f, 0f));
            far.Interact();
            Frames(2);
            Assert.True(far != null && run.DroppedHere.Values.Contains(far));
            Assert.Equal(0, run.ServerBagOf(0).Things);
            Assert.True(Bag.Mine.Find(ThingKind.Food) < 0);

            // A full bag at the server, ahead of the player's own copy: the server refuses and
            // says so, and the food stays where it lies.
            var bag = run.ServerBagOf(0);
            while (bag.Add(BagThing.Of(ThingKind.Flashlight, 1f)) >= 0) { }
            int things = bag.Things;
            var near = FoodLyingAt(me.transform.position + me.transform.forward);
            near.Interact();
            Frames(2);
            Assert.StartsWith("Your bag is full.", PlayerNotice.Current);
            Assert.Equal(things, bag.Things);
            Assert.True(near != null && run.DroppedHere.Values.Contains(near));
        }

        [Fact]
        public void TheMimicIsMadeStandingOnTheGroundUnderItsSpot()
        {
            // A dense-forest region over the start's floor; the game samples its spot from 50 m up.
            HostARun(() => DenseForest.OverrideForTests(new[] { new Rect(-60f, -60f, 20f, 20f) }));
            Assert.NotNull(Mimic.Instance);
            Assert.Equal(0f, Mimic.Instance.transform.position.y, 3);
        }

        /// <summary>Boots and hosts a game, then a friend joins it, as the game's own Join asks.</summary>
        static CoopNetwork HostWithAFriend(out StandIn.Net.Client friend)
        {
            Boot();
            Frames(5);
            var co = CoopNetwork.StartHost(FreeUdpPort());
            Frames(10);
            friend = StandIn.Net.ConnectClient(Encoding.UTF8.GetBytes(JoinCheck.MakeRequest(PatchNotes.Current, "", "friend")));
            Frames(10);
            Assert.True(friend.Connected, friend.Reason);
            return co;
        }

        /// <summary>A call the friend's own game makes, as the server receives it from them.</summary>
        static RpcParams From(StandIn.Net.Client friend) => new RpcReceiveParams { SenderClientId = friend.Id };

        /// <summary>Hosts with a friend; each picks and readies in the lobby and the host starts the run.</summary>
        static NetPlayer RunWithAFriend(out NetPlayer them)
        {
            var co = HostWithAFriend(out var friend);
            var lobby = CoopLobby.Instance;
            var released = CharacterRoster.Load().Released();
            lobby.PickRpc(released[0]);
            lobby.ReadyRpc(true);
            lobby.PickRpc(released[1], From(friend));
            lobby.ReadyRpc(true, From(friend));
            lobby.StartRpc();
            Frames(30);
            Assert.True(CoopRun.Instance != null && CoopRun.Instance.IsSpawned);
            them = NetPlayer.Of(friend.Id);
            return NetPlayer.Of(co.LocalId);
        }

        /// <summary>The host picks and readies by clicks; Start is refused while the friend is not ready and goes once
        /// they are; a line typed in the lobby's chat reaches its list.</summary>
        [Fact]
        public void TheLobbyStartsOnlyWhenEveryoneIsReadyAndCarriesChat()
        {
            var co = HostWithAFriend(out var friend);
            var lobby = CoopLobby.Instance;
            var roster = CharacterRoster.Load();
            int mine = roster.Released()[0], theirs = roster.Released()[1];
            lobby.PickRpc(theirs, From(friend));
            Frames(100);   // past the screen's grace
            Assert.True(Devices.Click(roster.NameOf(mine)));
            Frames(3);
            Assert.True(Devices.Click("Ready"));
            Frames(3);
            Assert.True(lobby.TryGetSeat(co.LocalId, out var seat) && seat.ready && seat.character == mine);
            Assert.True(Devices.Click("Start"));
            Frames(3);
            Assert.False(lobby.RunGoing.Value);
            Assert.NotNull(DrawList.FindLabel("Waiting for everyone to be ready."));

            // Enter opens the chat; the typed line goes with Enter.
            Devices.Press("enter");
            Frames(2);
            Devices.Type("hello");
            Frames(1);
            Devices.Press("enter");
            Frames(3);
            var said = Assert.Single(lobby.Chat);
            Assert.Equal("hello", said.Words);
            Assert.Equal(co.LocalId, said.sender);
            Assert.NotNull(DrawList.FindLabel(roster.NameOf(mine) + ":  hello"));

            // The friend readies; Escape closes the chat and the same Start goes.
            lobby.ReadyRpc(true, From(friend));
            Devices.Press("escape");
            Frames(3);
            Assert.True(Devices.Click("Start"));
            Frames(30);
            Assert.True(lobby.RunGoing.Value);
            Assert.True(CoopRun.Instance != null && CoopRun.Instance.IsSpawned);
        }

        /// <summary>The text of the summary table's cell in this row (found by its first cell) and column (by its heading).</summary>
        static string Cell(string row, string column)
        {
            Rect r = DrawList.FindLabel(row).Rect, c = DrawList.FindLabel(column).Rect;
            return DrawList.Last.First(d => d.Rect.y == r.y && d.Rect.x == c.x).Text;
        }

        /// <summary>A downed friend is helped up by the host holding E over them; with everyone down the run's
        /// table shows, then everyone is back in the lobby.</summary>
        [Fact]
        public void ADownedFriendIsHelpedUpAndWithEveryoneDownTheSummaryLeadsBackToTheLobby()
        {
            // The friend goes down a step in front of the host.
            var me = RunWithAFriend(out var them);
            var run = CoopRun.Instance;
            them.transform.position = me.transform.position + me.transform.forward;
            run.ServerDamage(them.OwnerClientId, 1000f, DeathCause.Figure);
            Frames(2);
            Assert.Equal(RunPlayerState.Downed, them.State);
            Assert.Same(them, me.CanHelp);
            string name = CharacterRoster.Load().NameOf(me.Character.Value) + " (you)";
            Devices.Hold("e");
            Frames((int)(run.Tuning.reviveSeconds * 60f) + 10);
            Devices.Release("e");
            Frames(2);
            Assert.Equal(RunPlayerState.Up, them.State);

            // Both down: the run is over and its table shows; then everyone is back in the lobby.
            run.ServerDamage(them.OwnerClientId, 1000f, DeathCause.Figure);
            run.ServerDamage(me.OwnerClientId, 1000f, DeathCause.Corn);
            Frames(10);
            Assert.Equal(RunOutcome.AllDowned, run.Outcome.Value);
            Assert.NotNull(DrawList.FindLabel("Everyone is down."));
            Assert.Equal("1", Cell(name, "Helped up"));
            Assert.Equal("1: the corn", Cell(name, "Downed"));
            Assert.Equal("2: the figure twice", Cell(CharacterRoster.Load().NameOf(them.Character.Value), "Downed"));
            for (int i = 0; i < (run.Tuning.secondsBeforeLobby + 2f) * 60f && SceneManager.GetActiveScene().name != "Lobby"; i++) Frames(1);
            Frames(10);
            Assert.Equal("Lobby", SceneManager.GetActiveScene().name);
            Assert.False(CoopLobby.Instance.RunGoing.Value);
            Assert.All(CoopLobby.Instance.Seats, s => Assert.False(s.ready));
        }

        /// <summary>A door of the level in the house, a step ahead of where the host's body stands (x -0.83).</summary>
        static Door DoorAhead()
        {
            var door = new GameObject("Parlor Door").AddComponent<Door>();
            door.transform.SetParent(GameObject.Find("Mansion").transform, false);
            door.transform.localPosition = new Vector3(-1f, 0f, 1.2f);
            door.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            var leaf = door.gameObject.AddComponent<BoxCollider>();
            leaf.center = new Vector3(0f, 1f, 0.5f);
            leaf.size = new Vector3(0.05f, 2f, 1f);
            return door;
        }

        /// <summary>E on a door from the host's body in a co-op run: asked of the server, which swings it open.</summary>
        [Fact]
        public void ADoorOpensWithEThroughTheServer()
        {
            Door door = null;
            HostARun(() => SceneManager.sceneLoaded += (scene, _) => { if (scene.name == GameManager.MansionScene) door = DoorAhead(); });
            Assert.False(door.IsOpen);
            Devices.Press("e");
            Frames(3);
            Assert.True(door.IsOpen);
        }

        /// <summary>A friend far out of plain voice hears the host on the walkie when both carry one.</summary>
        [Fact]
        public void AWalkieCarriesTheHostsVoiceToAFriendOutOfVoiceRange()
        {
            // The friend is far past plain voice; both carry a walkie and the host holds theirs.
            var me = RunWithAFriend(out var them);
            var run = CoopRun.Instance;
            them.transform.position = me.transform.position + Vector3.right * (VoiceTuning.Load().hearingDistance + 30f);
            run.ServerBagOf(them.OwnerClientId).Add(BagThing.Of(ThingKind.WalkieTalkie, 1f));
            run.ServerBagOf(me.OwnerClientId).Add(BagThing.Of(ThingKind.WalkieTalkie, 1f));
            run.ServerSyncBag(me.OwnerClientId);
            Frames(2);
            Assert.True(PlayerHands.Mine.Hold(Bag.Mine.Find(ThingKind.WalkieTalkie)));
            Frames(2);

            // The host speaks: the friend gets it on the walkie, not as plain voice.
            var frame = Enumerable.Range(0, AdpcmVoiceCodec.Samples).Select(i => 0.3f * Mathf.Sin(i * 0.1f)).ToArray();
            me.GetComponent<VoiceCapture>().SendTestFrame(frame);
            var heard = Assert.Single(StandIn.Net.Sent, m => m.To == them.OwnerClientId && m.Name.StartsWith("husk.voice"));
            Assert.Equal(VoiceRelay.Walkie, heard.Name);
            Assert.Equal(me.OwnerClientId, BitConverter.ToUInt64(heard.Data, 0));
        }
    }
}
