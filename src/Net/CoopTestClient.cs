using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using Husk.Audio;
using Husk.Core;
using Husk.Growth;
using Husk.Items;
using Husk.Net.Voice;

namespace Husk.Net {
  /// <summary>
  /// The -coopTest client: joins the server, waits for the lobby, readies up, waits for the run
  /// to start, then checks that item pickups, voice, the growth and the figure are working over
  /// the network. Launch options add a perf tour, a frame rate count, a picture, and leaving or
  /// dropping the connection on purpose.
  /// </summary>
  public class CoopTestClient : MonoBehaviour {
    private float started;
    private bool joined;
    private bool startAsked;
    private bool passed;
    private bool loggedCode;
    private bool saidHello;
    private bool sawOthersChat;
    private bool drawerAsked;
    private bool drawerSeen;
    private bool farTakeDone;
    private float quitAt = -1f;
    private ItemPickup farItem;
    private bool dropped;
    private bool cameBack;
    private bool saidMenu;
    private int openedDrawer = -1;
    private float drawerAskAt = -1f;
    private float farTakeCheckAt = -1f;
    private float dropReadyAt = -1f;
    private float rejoinAt = -1f;
    private float radioAskAt = -1f;
    private string waitingFor = "the lobby";
    private float shotAt = -1f;
    private bool fpsDone;
    private float fpsFrom = -1f;
    private readonly List<float> frames = new List<float>();
    private bool shotTaken;
    /// <summary>
    /// The clock runs from Start, so it covers joining and the lobby as well as the run. A timed
    /// drop or a restart gets 240 s instead of 90, because time away and the way back in come out
    /// of the same budget.
    /// </summary>
    private static float GiveUpAfter =>
      CoopLaunch.TestDropForSeconds > 0f || CoopLaunch.TestRejoin ? 240f : 90f;

    private void Start() {
      DontDestroyOnLoad(gameObject);
      started = Time.realtimeSinceStartup;
      if (CoopLaunch.TestRejoin) {
        // Starting as dropped sends every Update straight into the coming-back branch below. The
        // pass then only needs the run to reach this client again, since fromRun is already true.
        dropped = true;
        bool found = RejoinTicket.TryLoad(out var ticket);
        Log("started again after a crash; rejoin ticket " + (found ? "for " + ticket.address :
                                                                     "missing"));
      }
      joined = CoopNetwork.Join(CoopLaunch.TestClientAddress, CoopLaunch.TestJoinCode);
      Log("joining " + CoopLaunch.TestClientAddress +
          (CoopLaunch.TestExpectRefusal ? ", expecting to be turned away"
                                        : ", expecting " + CoopLaunch.TestPlayers + " players") +
          (joined ? "" : " - could not: " + CoopNetwork.LastMessage));
      if (!joined) Finish(false);
    }

    private bool radioAsked;

    private bool tourStarted;
    private bool passLogged;
    private bool leftOnPurpose;

    private bool tookItem;
    private int takeTries;
    private float takeAt;
    private ItemPickup takeItem;

    private void Update() {
      if (quitAt > 0f) {
        // Once Finish has set a quit time, nothing else runs. The exit code is 0 for a pass and 1
        // for anything else.
        if (Time.realtimeSinceStartup >= quitAt) Application.Quit(passed ? 0 : 1);
        return;
      }
      if (Time.realtimeSinceStartup - started > GiveUpAfter) {
        Log("gave up after " + GiveUpAfter + " s in scene " +
            UnityEngine.SceneManagement.SceneManager.GetActiveScene().name +
            "; still waiting for: " + waitingFor);
        Finish(false);
        return;
      }

      // After a drop the connection is opened again as a new arrival, which is what a client that
      // lost WiFi and came back looks like to the server.

      if (dropped && !cameBack) {
        // Only the timed drop sets rejoinAt. The join waits until the old network instance has
        // gone as well as for the time away.
        if (rejoinAt > 0f && Time.realtimeSinceStartup >= rejoinAt && CoopNetwork.Instance == null) {
          rejoinAt = -1f;
          Log("joining again after " + CoopLaunch.TestDropForSeconds.ToString("0") + " s away");
          CoopNetwork.Join(CoopNetwork.LastAddress, CoopNetwork.LastCode);
          return;
        }
        // A client that lost the connection knocks by itself, on whichever scene it has fallen
        // back to: through the flag the network sets on a drop, not the launch options.
        if (CoopNetwork.Instance == null && CoopNetwork.RejoinAfterDrop && rejoinAt < 0f) {
          // The flag is cleared so that one drop gives one knock. The rejoinAt < 0 test keeps this
          // from racing the timed rejoin above.
          CoopNetwork.RejoinAfterDrop = false;
          Log("knocking again: \"" + CoopNetwork.LastMessage + "\"");
          CoopNetwork.Join(CoopNetwork.LastAddress, CoopNetwork.LastCode);
          return;
        }
        if (CoopNetwork.Instance == null && !saidMenu &&
            UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == GameManager.MainMenuScene) {
          saidMenu = true;
          Log("on the menu after the drop: \"" + CoopNetwork.LastMessage + "\", getting back in: " +
              CoopNetwork.RejoinAfterDrop);
        }
        // For a plain drop with no launch option behind it, at least one item found is what shows
        // this is the old run coming back.
        bool fromRun = CoopLaunch.TestDropForSeconds > 0f || CoopLaunch.TestRejoin ||
          (Core.GameManager.Instance != null && Core.GameManager.Instance.ItemsFound >= 1);
        // The rejoin snapshot has to have reached the drawer, not just the run being back.
        bool snapshotLanded = openedDrawer < 0 ||
          ShutPlace.All.Count > openedDrawer && ShutPlace.All[openedDrawer].IsOpen;
        if (CoopNetwork.Instance != null && CoopRun.Instance != null && NetPlayer.Mine() != null &&
            Core.GameManager.Instance != null && fromRun && snapshotLanded) {
          cameBack = true;
          Log("PASS: came back into the run after a dropped connection, in " +
              UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " as " +
              NetPlayer.Mine().DisplayName + ", with " + Core.GameManager.Instance.ItemsFound +
              " items found by the team");
          Finish(true);
        }
        return;
      }
      if (CoopNetwork.Instance == null) {
        Log("left the server: " + CoopNetwork.LastMessage);
        // A refusal is recognised only by the words "join code" in the last message. Losing the
        // server in any other way is a fail.
        bool sawRefusal = CoopNetwork.LastMessage != null && CoopNetwork.LastMessage.Contains("join code");
        if (CoopLaunch.TestExpectRefusal && sawRefusal) Log("PASS: turned away as expected");
        Finish(CoopLaunch.TestExpectRefusal && sawRefusal);
        return;
      }
      if (CoopLaunch.TestExpectRefusal) {
        if (CoopNetwork.Instance.IsConnectedClient) {
          Log("let in with the wrong join code");
          Finish(false);
        }
        return;
      }

      var lobby = CoopLobby.Instance;
      var net = CoopNetwork.Instance;
      // Until the lobby exists and the connection is up, there is nothing to do yet.
      if (lobby == null || !net.IsConnectedClient) return;

      // In the lobby: get a character, ready, then start.
      if (!lobby.RunGoing.Value) {
        if (!lobby.TryGetSeat(net.LocalId, out var mySeat)) return;
        if (!saidHello) {
          saidHello = true;
          lobby.SayRpc("coop test: hello from player " + net.LocalId);
        }
        foreach (LobbyChatLine line in lobby.Chat) {
          if (line.sender != net.LocalId && !sawOthersChat) {
            sawOthersChat = true;
            Log("lobby chat from another player: \"" + line.Words + "\"");
          }
        }
        if (mySeat.character < 0 && !loggedCode) {
          loggedCode = true;
          Log("lobby shows join code: \"" + lobby.JoinCode.Value + "\"");
        }
        if (mySeat.character < 0) {
          // This takes the first released character nobody holds. If every one is taken, nothing
          // is picked and it tries again next frame until the give-up time.
          foreach (int character in CharacterRoster.Load().Released()) {
            if (!lobby.IsTaken(character, out _)) { lobby.PickRpc(character); break; }
          }
        } else if (!mySeat.ready) {
          lobby.ReadyRpc(true);
        } else if (mySeat.leader && !startAsked &&
                   lobby.Seats.Count >= CoopLaunch.TestPlayers &&
                   lobby.WhyNotStart.Value.Length == 0) {
          // Only the leader starts, and only once: when the seat count reaches the expected player
          // count and the lobby gives no reason against it.
          startAsked = true;
          Log("leader starting the game with " + lobby.Seats.Count + " players");
          lobby.StartRpc();
        }
        return;
      }

      // In the run: wait until every player has spawned and the run has come to us.
      var players = Object.FindObjectsByType<NetPlayer>(FindObjectsSortMode.None);
      int pawns = 0;
      bool mine = false;
      foreach (NetPlayer p in players) {
        // A player counts only once it is spawned and has a character.
        if (p.IsSpawned && p.Character.Value >= 0) { pawns++; if (p.IsMine) mine = true; }
      }
      if (!mine || pawns < CoopLaunch.TestPlayers) return;
      var game = GameManager.Instance;
      if (CoopRun.Instance == null || game == null) return;

      // The leader takes an item of their own once everyone is here, so pickups are exercised.

      if (!tookItem && lobby.TryGetSeat(net.LocalId, out var seat) && seat.leader) {
        var spawner = Object.FindAnyObjectByType<ItemSpawner>();
        if (spawner == null || !spawner.Spawned || spawner.Items.Count == 0) return;
        // takeTries is the start index, so each retry begins one item further along the list.
        var item = OpenItem(spawner, takeTries);
        // OpenItem's last resort can be a null entry. The index moves on so the next frame looks
        // from a different place.
        if (item == null) { takeTries++; return; }
        takeTries++;
        Stand(NetPlayer.Mine(), FreeSpotBeside(item.transform.position, 0.6f));
        tookItem = true;
        // Interact comes 0.5 s after the move, on a later frame rather than the frame of the move
        // itself.
        takeAt = Time.realtimeSinceStartup + 0.5f;
        Log("leader taking the " + item.id);
        takeItem = item;
        return;
      }
      if (takeItem != null && Time.realtimeSinceStartup >= takeAt) {
        takeItem.Interact();
        takeItem = null;
      }
      // A take whose request never reached the server leaves nothing taken, so the request goes
      // again after a few seconds, at another item.
      if (tookItem && takeItem == null && game.ItemsFound == 0 &&
          Time.realtimeSinceStartup >= takeAt + 4f && takeTries < 6) {
        Log("the take did not reach the server; trying another item");
        tookItem = false;
        return;
      }
      // A short burst of voice, sent once there is a player to hear it.
      var mineCapture = NetPlayer.Mine().GetComponent<VoiceCapture>();
      // Each frame of voice is 320 samples of a 300 Hz tone at 0.3 amplitude and 16000 Hz, which
      // is 20 ms. So 50 frames, one per Update, make 1 s. The phase carries on across frames
      // through FramesSent * 320.
      if (mineCapture != null && mineCapture.FramesSent < 50) {
        var frame = new float[VoiceMicrophone.FrameSamples];
        for (int i = 0; i < frame.Length; i++)
          frame[i] = 0.3f * Mathf.Sin(300f * 2f * Mathf.PI * (mineCapture.FramesSent * VoiceMicrophone.FrameSamples + i) / VoiceMicrophone.SampleRate);
        mineCapture.SendTestFrame(frame);
      }
      int heard = 0;
      foreach (NetPlayer p in players) {
        var playback = p.GetComponent<VoicePlayback>();
        if (playback != null) heard += playback.FramesReceived;
      }
      var director = Object.FindAnyObjectByType<GrowthDirector>();
      int cornUpdates = director != null ? director.UpdatesFromServer : 0;
      ulong target = CoopRun.Instance.FigureTarget.Value;
      // Lobby chat from someone else is not required for a solo run, a timed drop or a restart.
      bool sawOthersChatNow = CoopLaunch.TestPlayers < 2 || sawOthersChat ||
        CoopLaunch.TestDropForSeconds > 0f || CoopLaunch.TestRejoin;
      waitingFor = "items " + game.ItemsFound + ", voice frames heard " + heard +
        ", corn updates " + cornUpdates + ", figure target " +
        (target == ulong.MaxValue ? "none" : target.ToString()) +
        ", lobby chat from another player " + (sawOthersChat ? "seen" : "never seen");
      // Every condition must hold before going on. Voice heard is needed only with more than one
      // player, and a target of ulong.MaxValue means the figure has nobody.
      if (game.ItemsFound < 1 || (CoopLaunch.TestPlayers > 1 && heard == 0) || cornUpdates == 0 ||
          target == ulong.MaxValue || !sawOthersChatNow) return;

      // The leader picks up the radio, and every player waits until it is seen carried.

      var theRadio = Object.FindAnyObjectByType<Radio>();
      if (theRadio != null && CoopLaunch.TestPlayers > 1) {
        // ulong.MaxValue as carrier means nobody holds the radio.
        ulong carrier = CoopRun.Instance.Radio.Value.carrier;
        if (lobby.TryGetSeat(net.LocalId, out var mySeat) && mySeat.leader && carrier == ulong.MaxValue) {
          if (!radioAsked) {
            radioAsked = true;
            Stand(NetPlayer.Mine(), FreeSpotBeside(theRadio.transform.position, 0.8f));
            radioAskAt = Time.realtimeSinceStartup + 0.5f;
          }
          else if (radioAskAt > 0f && Time.realtimeSinceStartup >= radioAskAt) {
            radioAskAt = -1f;
            theRadio.Interact();
          }
          waitingFor += ", the radio picked up";
          return;
        }
        // Other players pass only once the server names a carrier and the radio also shows carried
        // on this PC.
        if (carrier == ulong.MaxValue || !theRadio.IsCarried) {
          waitingFor += ", the radio in someone's hand";
          return;
        }
      }
      if (CoopLaunch.TestPlayers > 1 && !ServerChecksPassed(lobby, net, Object.FindAnyObjectByType<ItemSpawner>())) return;

      // Each other player's own footsteps, which only reach this PC over the network, heard from
      // a FootstepPlayer that is on.
      int steppers = 0;
      foreach (NetPlayer p in players) {
        var fp = p.GetComponent<FootstepPlayer>();
        if (!p.IsMine && fp != null && fp.enabled && fp.Remote) steppers++;
      }
      // Every other player must have a remote, enabled FootstepPlayer.
      if (steppers < CoopLaunch.TestPlayers - 1) {
        Log("other players' footsteps are not set up");
        Finish(false);
        return;
      }

      var sb = new System.Text.StringBuilder();
      foreach (NetPlayer p in players) sb.Append(p.DisplayName).Append(p.IsMine ? " (me) " : " ");

      if (!passLogged) {
        Log("PASS: in " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " with " + pawns +
            " players: " + sb.ToString().Trim() + "; items found by the team: " + game.ItemsFound +
            "; voice frames heard: " + heard + "; corn updates from the server: " + cornUpdates +
            " (" + director.Sim.GrownCount + " grown cells); the figure is after " +
            (NetPlayer.Of(target) != null ? NetPlayer.Of(target).DisplayName : "player " + target));
      }
      // The pass line is logged once. The extras below then run frame by frame until one of them
      // finishes or quits.
      passLogged = true;

      // The extras the launch options ask for: a perf tour, a count of how fast the client drew
      // over a stretch of run, a picture, and leaving or dropping the connection on purpose.

      if (CoopLaunch.TestTourFile != null && !tourStarted) {
        tourStarted = true;
        Log("starting the perf tour");
        // Nothing here waits for the tour to end.
        StartCoroutine(PerfTour.Tour(CoopLaunch.TestTourFile, false));
      }
      if (CoopLaunch.TestFpsSeconds > 0f && !fpsDone) {
        if (fpsFrom < 0f) {
          // The first frame only marks the start, so sampling begins with the next frame's delta.
          // That leaves at least one sample before the sums below.
          fpsFrom = Time.realtimeSinceStartup;
          frames.Clear();
          return;
        }
        frames.Add(Time.unscaledDeltaTime);
        if (Time.realtimeSinceStartup - fpsFrom < CoopLaunch.TestFpsSeconds) return;
        fpsDone = true;
        // With the deltas sorted ascending, the entry at 99% of the count is among the slowest.
        // For example, 600 frames over 10 s give an average of 60, and "slowest 1%" is index 594.
        frames.Sort();
        float sum = 0f;
        foreach (float f in frames) sum += f;
        float avg = frames.Count / Mathf.Max(0.001f, sum);
        float low = 1f / Mathf.Max(0.0001f, frames[Mathf.Clamp((int)(frames.Count * 0.99f), 0, frames.Count - 1)]);
        int lit = 0;
        foreach (NetPlayer p in players) if (p.FlameLit) lit++;
        Log("FPS over " + CoopLaunch.TestFpsSeconds + " s: average " + avg.ToString("0") +
            ", slowest 1% " + low.ToString("0") + " | " + Screen.width + "x" + Screen.height +
            " | " + SystemInfo.graphicsDeviceName + " | " + players.Length + " players, " +
            lit + " flames lit");
      }

      // A picture of the screen, taken while it is rendering the run.

      string shotPath = CoopLaunch.TestShotPath;
      if (shotPath != null && !shotTaken) {
        if (shotAt < 0f) {
          // Move this player to a clear place right beside the first other one and stand them
          // facing it, so the picture is of somebody in the run rather than of an empty room.
          var me = NetPlayer.Mine();
          NetPlayer other = null;
          foreach (NetPlayer p in players) if (!p.IsMine) { other = p; break; }
          if (other != null) {
            Vector3 spot = me.transform.position;
            // This tries 16 directions 22.5° apart, 3.2 m from the other player. A direction
            // counts only with navmesh within 0.4 m and a clear navmesh line back to that player;
            // if none does, the player stays where it is.
            for (int i = 0; i < 16; i++) {
              Vector3 dir = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
              if (UnityEngine.AI.NavMesh.SamplePosition(other.transform.position + dir * 3.2f,
                    out var hit, 0.4f, UnityEngine.AI.NavMesh.AllAreas) &&
                  !UnityEngine.AI.NavMesh.Raycast(other.transform.position, hit.position, out _,
                    UnityEngine.AI.NavMesh.AllAreas)) { spot = hit.position; break; }
            }
            Vector3 facing = other.transform.position - spot;
            facing.y = 0f;
            var cc = me.GetComponent<CharacterController>();
            cc.enabled = false;
            me.transform.position = spot + Vector3.up * 0.05f;
            // The rotation is skipped when closer than 10 cm, where the facing direction would be
            // meaningless.
            if (facing.sqrMagnitude > 0.01f) me.transform.rotation = Quaternion.LookRotation(facing.normalized);
            cc.enabled = true;
          }
          // The picture waits 1.5 s after the move.
          shotAt = Time.realtimeSinceStartup + 1.5f;
          return;
        }
        if (Time.realtimeSinceStartup < shotAt) return;
        UnityEngine.ScreenCapture.CaptureScreenshot(shotPath);
        shotTaken = true;
        Log("picture saved to " + shotPath);
        // Leaving or dropping waits for a later frame, after the picture.
        return;
      }

      if (CoopLaunch.TestLeave && !leftOnPurpose) {
        if (dropReadyAt < 0f) {
          dropReadyAt = Time.realtimeSinceStartup + 4f;
          Log("in the run with everyone; leaving through the menu in 4 s");
        }
        if (Time.realtimeSinceStartup < dropReadyAt) return;
        leftOnPurpose = true;
        Log("LEAVING through the menu now");
        // This is the clean hang-up, and the test counts it as a pass straight away.
        CoopNetwork.Instance.Leave("Left the game.");
        Finish(true);
        return;
      }

      if (CoopLaunch.TestDropForSeconds > 0f && !dropped) {
        if (dropReadyAt < 0f) {
          dropReadyAt = Time.realtimeSinceStartup + 6f;
          Log("in the run with everyone; leaving in 6 s");
        }
        if (Time.realtimeSinceStartup < dropReadyAt) return;
        dropped = true;
        // From here the dropped branch at the top of Update takes over and rejoins once this many
        // seconds have passed.
        rejoinAt = Time.realtimeSinceStartup + CoopLaunch.TestDropForSeconds;
        Log("cutting the connection on purpose for " + CoopLaunch.TestDropForSeconds.ToString("0") + " s");
        Unity.Netcode.NetworkManager.Singleton.Shutdown();
        return;
      }

      if (CoopLaunch.TestDrop && !dropped) {
        // No rejoinAt is set here, so getting back in relies on the network's RejoinAfterDrop
        // flag.
        dropped = true;
        Log("dropping the connection on purpose");
        // A hard stop, the sort the wifi going (or a phone sleeping) gives, rather than the clean
        // hang-up -testLeave makes.
        Unity.Netcode.NetworkManager.Singleton.Shutdown();
        return;
      }
      // This is reached only once every extra asked for is done.
      Finish(true);
    }

    /// <summary>
    /// Checks that the server is in charge with more than one player: the leader opens a drawer,
    /// which has to show open on this PC through its copy of the server's shared list; a client
    /// that is not the leader then asks for an item too far off, which must be turned down.
    /// </summary>
    private bool ServerChecksPassed(CoopLobby lobby, CoopNetwork net, ItemSpawner spawner) {
      bool isLeader = lobby.TryGetSeat(net.LocalId, out var me) && me.leader;
      if (openedDrawer < 0) {
        var all = ShutPlace.All;
        // The first drawer in ShutPlace.All is kept by index, so the check after a rejoin looks at
        // the same drawer.
        for (int i = 0; i < all.Count; i++) if (all[i].kind == PlaceKind.Drawer) { openedDrawer = i; break; }
        if (openedDrawer < 0) { Log("no drawer in the house"); Finish(false); return false; }
      }
      var drawer = ShutPlace.All[openedDrawer];
      // Non-leaders never touch the drawer; they wait until it shows open here.
      if (!drawer.IsOpen) {
        if (isLeader) {
          if (!drawerAsked) {
            drawerAsked = true;
            Stand(NetPlayer.Mine(), FreeSpotBeside(drawer.transform.position, 0.9f));
            drawerAskAt = Time.realtimeSinceStartup + 0.5f;
          }
          else if (drawerAskAt > 0f && Time.realtimeSinceStartup >= drawerAskAt) {
            drawerAskAt = -1f;
            drawer.Interact();
          }
        }
        waitingFor += ", drawer " + openedDrawer + " open on this PC";
        return false;
      }
      if (!drawerSeen) {
        drawerSeen = true;
        Log("drawer " + openedDrawer + " (" + drawer.name + ") is open on this PC: the server's shared list reached it");
      }

      // Only a client that is not the leader asks, and only once.
      if (!isLeader && !farTakeDone) {
        // A client asks for an item lying in the open a good way off: the server has to turn that
        // down, or a player could take things out of their reach.
        if (farItem == null) {
          Vector3 here = NetPlayer.Mine().transform.position;
          for (int i = 0; spawner != null && i < spawner.Items.Count; i++) {
            var it = spawner.Items[i];
            if (it == null || !it.gameObject.activeInHierarchy) continue;
            var place = HidingPlace.Of(it.gameObject);
            if (place != null && place.Shut) continue;
            // Items closer than 12 m are skipped. Shut-away items are skipped too, so reach is the
            // only reason to refuse.
            if (Vector3.Distance(it.transform.position, here) < 12f) continue;
            farItem = it;
            break;
          }
          if (farItem == null) {
            Log("no item lying in the open 12 m or more from me: the far take is not checked");
            farTakeDone = true;
            // With no suitable item the far take counts as passed.
            return true;
          }
          Log("asking for the " + farItem.id + " from " +
              Vector3.Distance(farItem.transform.position, here).ToString("0") +
              " m away (the server must say no)");
          CoopRun.Instance.AskToTake(PickupKind.Item, (int)farItem.id);
          // The server gets 3 s to answer.
          farTakeCheckAt = Time.realtimeSinceStartup + 3f;
        }
        if (Time.realtimeSinceStartup < farTakeCheckAt) { waitingFor += ", the server's answer to a far take"; return false; }
        // An item that has gone, been disabled or been taken into the team's items means the
        // server allowed the take.
        if (farItem == null || !farItem.gameObject.activeInHierarchy ||
            GameManager.Instance.Has(farItem.id)) {
          Log("the server let me take an item from out of reach");
          Finish(false);
          return false;
        }
        Log("the server turned down a take from out of reach, as it should");
        farTakeDone = true;
      }
      return true;
    }

    // The first item from the given place in the list on that is not shut away in a hiding place;
    // failing that, the one at that place.
    private static ItemPickup OpenItem(ItemSpawner spawner, int from) {
      for (int i = 0; i < spawner.Items.Count; i++) {
        // The modulo wraps the start index, which can exceed the list length.
        var it = spawner.Items[(from + i) % spawner.Items.Count];
        if (it == null) continue;
        var place = HidingPlace.Of(it.gameObject);
        if (place == null || !place.Shut) return it;
      }
      // This last resort may itself be shut away or null.
      return spawner.Items[from % spawner.Items.Count];
    }

    private static Vector3 FreeSpotBeside(Vector3 thing, float metres) {
      for (int i = 0; i < 16; i++) {
        // This starts behind the thing and goes round in 22.5° steps. A navmesh point is kept only
        // within metres + 0.7 horizontally and 1.6 m vertically, so with 0.6 m it accepts up to
        // 1.3 m and not a floor above or below.
        Vector3 dir = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.back;
        if (UnityEngine.AI.NavMesh.SamplePosition(thing + dir * metres, out var hit, 1.5f,
              UnityEngine.AI.NavMesh.AllAreas)) {
          Vector3 away = hit.position - thing;
          away.y = 0f;
          if (away.magnitude <= metres + 0.7f && Mathf.Abs(hit.position.y - thing.y) <= 1.6f) return hit.position + Vector3.up * 0.05f;
        }
      }
      // If no direction works, the spot directly behind is used without any navmesh check.
      return thing + Vector3.back * metres;
    }

    // Put a player somewhere specific, with its character controller off while it moves so the
    // controller does not undo the move.
    private static void Stand(NetPlayer me, Vector3 at) {
      var cc = me.GetComponent<CharacterController>();
      cc.enabled = false;
      me.transform.position = at;
      cc.enabled = true;
    }

    private void Finish(bool ok) {
      passed = ok;
      if (!ok) Log("FAIL");
      // A fail quits 0.5 s later, and a pass stays for TestStaySeconds.
      quitAt = Time.realtimeSinceStartup + (ok ? CoopLaunch.TestStaySeconds : 0.5f);
    }

    private static void Log(string text) => Debug.Log("[HUSK coop test] " + text);
  }
}
