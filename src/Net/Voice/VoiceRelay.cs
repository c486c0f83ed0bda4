using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net.Voice
{
    /// <summary>
    /// Carries real voice between the players' computers, through the server, because the
    /// server already owns each player's spot in the world.
    ///
    /// Messages: "husk.voice.up" client -> server, "husk.voice.down" server -> each client
    /// within hearing, "husk.voice.walkie" server -> each client carrying a walkie-talkie, and
    /// "husk.voice.phrase" server -> each client near a Mimic's recorded phrase.
    ///
    /// Rules:
    ///   - A player the run does not let talk is refused at the server.
    ///   - A voice is heard within <see cref="VoiceTuning.hearingDistance"/> metres; nothing outside
    ///     that is sent at all, so a faraway friend costs nothing.
    ///   - A frame is forwarded only to the friends who can hear it, so a quiet room on a big map
    ///     wastes nothing either.
    /// </summary>
    public static class VoiceRelay
    {
        /// <summary>
        /// Handlers are looked up by exact name, so client and server must use the same strings.
        /// </summary>
        public const string Up = "husk.voice.up";
        public const string Down = "husk.voice.down";
        public const string Phrase = "husk.voice.phrase";
        /// <summary>The largest phrase a Mimic can send.</summary>
        public const int MaxPhraseBytes = 60_000;

        // A friend's frame relayed on the walkie-talkies.
        public const string Walkie = "husk.voice.walkie";

        /// <summary>The largest frame we will carry: an ADPCM frame is ~330 bytes, an Opus one ~120;
        /// 600 leaves room for a codec change without re-reading every byte.</summary>
        public const int MaxFrameBytes = 600;

        /// <summary>The talker id of Mimic number zero. No player is ever given one of these ids,
        /// so a Mimic's voice and a friend's never meet at a decoder.</summary>
        public const ulong MimicTalker = ulong.MaxValue - 7;
        /// <summary>The lowest id a Mimic's voice can have (Mimic number one).</summary>
        public const ulong LowestMimicTalker = MimicTalker - 1;
        /// <summary>Called on the server with every player frame it forwards.</summary>
        public static Action<ulong, byte[]> HeardOnServer;

        // Fires where a Mimic's voice frame arrives: the Mimic's number, the sequence and the frame.
        public static Action<int, ushort, byte[]> MimicSpoke;
        /// <summary>
        /// Fires where a Mimic's phrase arrives: the Mimic's number, then the frames and pauses as
        /// VoicePhrase.Unpack returned them.
        /// </summary>
        public static Action<int, List<byte[]>, List<byte>> MimicSaid;

        // A talker may send this many frames a second; far more is noise from a corrupt stream
        // (50 + a rejoin burst is in line). A flooding client is cut off per frame.
        private static readonly Dictionary<ulong, (int second, int frames)> budget =
            new Dictionary<ulong, (int, int)>();
        /// <summary>
        /// At 20 ms a frame, speech is 50 frames a second, so 75 allows half as much again.
        /// </summary>
        private const int FramesPerSecondAllowed = 75;

        // Who hears the frame being forwarded, reused between frames.
        private static readonly List<ulong> listeners = new List<ulong>();
        /// <summary>
        /// Who hears the frame on the walkies, reused between frames.
        /// </summary>
        private static readonly List<ulong> walkieListeners = new List<ulong>();

        // The manager we registered the named-message handlers on, so a new manager
        // gets its own handlers.
        private static NetworkManager registeredOn;

        /// <summary>
        /// Counted once per listener, so one frame heard by three friends adds three.
        /// </summary>
        public static int Forwarded;      // frames written, for the tests
        public static int Refused;        // frames dropped because the sender may not talk in the run
        public static int ForwardedOnWalkies;

        // The talker id of Mimic number index (0 or 1).
        public static ulong MimicTalkerOf(int index) { return MimicTalker - (ulong)Mathf.Clamp(index, 0, 1); }
        /// <summary>
        /// True for exactly the two ids MimicTalkerOf can return.
        /// </summary>
        public static bool IsMimicTalker(ulong talker) { return talker >= LowestMimicTalker && talker <= MimicTalker; }

        /// <summary>
        /// Statics outlive entering Play when domain reload is off, so they are emptied at startup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            registeredOn = null;
            Forwarded = 0;
            Refused = 0;
            ForwardedOnWalkies = 0;
            HeardOnServer = null;
            MimicSpoke = null; MimicSaid = null;
            budget.Clear();
        }

        public static void Register(NetworkManager manager)
        {
            // A manager without a messaging manager is not remembered, so a later call can still
            // register on it.
            if (manager == null || registeredOn == manager || manager.CustomMessagingManager == null) return;
            registeredOn = manager;
            // A host is both server and client, so it gets both sets of handlers.
            if (manager.IsServer) manager.CustomMessagingManager.RegisterNamedMessageHandler(Up, OnUp);
            if (manager.IsClient)
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Down, OnDown);
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Phrase, OnPhrase);
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Walkie, OnWalkie);
            }
        }

        /// <summary>Send one frame of the local player's voice. A host forwards its own frames
        /// directly; a client sends them up to the server.</summary>
        public static void Send(ushort sequence, byte[] frame)
        {
            NetworkManager m = NetworkManager.Singleton;
            // Frames over MaxFrameBytes are dropped here, and the server would refuse them anyway.
            if (m == null || !m.IsConnectedClient || frame == null || frame.Length > MaxFrameBytes) return;
            // Header is a 2-byte sequence and a 2-byte length, so 4 bytes before the frame.
            using var w = new FastBufferWriter(4 + frame.Length, Allocator.Temp);
            w.WriteValueSafe(sequence);
            // Cannot wrap: frame.Length is at most MaxFrameBytes (600) here.
            ushort length = (ushort)frame.Length;
            w.WriteValueSafe(length);
            w.WriteBytesSafe(frame);
            if (m.IsServer)
            {
                // A host's own frames go straight to Forward and never pass OnUp's length or
                // budget checks.
                Forward(m, m.LocalClientId, sequence, frame);
                return;
            }
            // Unreliable sequenced: a lost frame is not resent, and one older than a frame already
            // delivered is dropped.
            m.CustomMessagingManager.SendNamedMessage(Up, NetworkManager.ServerClientId, w, NetworkDelivery.UnreliableSequenced);
        }

        // One frame a client sent up; the server checks its size and the talker's budget.
        private static void OnUp(ulong sender, FastBufferReader reader)
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || !m.IsServer) return;
            // The 4 header bytes must be confirmed before the unchecked ReadValue calls.
            if (!reader.TryBeginRead(4)) return;
            reader.ReadValue(out ushort sequence);
            reader.ReadValue(out ushort length);
            // An empty frame is refused as well as an oversized one, and the whole body must be
            // present.
            if (length == 0 || length > MaxFrameBytes || !reader.TryBeginRead(length)) return;
            // The budget is charged only for well-formed frames, so a malformed packet costs the
            // talker nothing.
            if (!WithinBudget(sender)) return;
            byte[] frame = new byte[length];
            reader.ReadBytes(ref frame, length);
            Forward(m, sender, sequence, frame);
        }

        // Rate limited PER TALKER, here at the authority: a flooder cannot reach any decoder.
        private static bool WithinBudget(ulong sender)
        {
            // Whole seconds of real time, so the window does not change with Time.timeScale.
            int second = (int)Time.realtimeSinceStartup;
            budget.TryGetValue(sender, out var spent);
            // A new second starts that talker's count again from zero.
            if (spent.second != second) spent = (second, 0);
            spent.frames++;
            budget[sender] = spent;
            // Emptying the table at 64 talkers also resets every count; it never holds more than
            // 65 entries.
            if (budget.Count > 64) budget.Clear();
            // The 76th frame within one second, and every later one in that second, is refused.
            return spent.frames <= FramesPerSecondAllowed;
        }

        // The server's side of a player's frame: refuse a talker the run does not let talk,
        // put the frame on the walkies when the talker holds one, and send it to every friend
        // within hearing distance.
        private static void Forward(NetworkManager m, ulong sender, ushort sequence, byte[] frame)
        {
            // A sender with no NetPlayer is dropped without counting as Refused.
            NetPlayer talker = NetPlayer.Of(sender);
            if (talker == null) return;
            CoopRun run = CoopRun.Instance;
            // With no run, everyone may talk.
            if (run != null && !run.ServerMayTalk(sender))
            {
                Refused++;
                return;
            }
            // A throwing subscriber is logged so it cannot stop the frame being forwarded.
            try { HeardOnServer?.Invoke(sender, frame); }
            catch (Exception ex) { Debug.LogException(ex); }
            // The walkies ignore distance, so a friend in range who carries one gets both copies,
            // one per playback.
            if (WalkieRules.Sends(talker.HeldKind)) ForwardOnTheWalkies(m, sender, sequence, frame);
            float reach = VoiceTuning.Load().hearingDistance;
            listeners.Clear();
            foreach (ulong client in m.ConnectedClientsIds)
            {
                if (client == sender) continue;
                NetPlayer listener = NetPlayer.Of(client);
                // A listener exactly at reach still hears the frame.
                if (listener == null || Vector3.Distance(listener.transform.position, talker.transform.position) > reach) continue;
                listeners.Add(client);
            }
            if (listeners.Count == 0) return;
            // 8-byte talker id plus 2-byte sequence plus 2-byte length makes the 12-byte header.
            // It is written once and sent to every listener.
            using var w = new FastBufferWriter(12 + frame.Length, Allocator.Temp);
            w.WriteValueSafe(sender);
            w.WriteValueSafe(sequence);
            ushort length = (ushort)frame.Length;
            w.WriteValueSafe(length);
            w.WriteBytesSafe(frame);
            foreach (ulong client in listeners)
            {
                Forwarded++;
                // The host's own player is delivered in process rather than as a message.
                if (client == m.LocalClientId) Deliver(sender, sequence, frame);
                else m.CustomMessagingManager.SendNamedMessage(Down, client, w, NetworkDelivery.UnreliableSequenced);
            }
        }

        // A frame from a talker holding a walkie-talkie, sent to every other player the run says
        // carries one, wherever they are.
        private static void ForwardOnTheWalkies(NetworkManager m, ulong sender, ushort sequence, byte[] frame)
        {
            CoopRun run = CoopRun.Instance;
            // With no run, nobody is taken to carry a walkie, so nothing goes out.
            if (run == null) return;
            walkieListeners.Clear();
            foreach (ulong client in m.ConnectedClientsIds)
            {
                if (client != sender && run.ServerCarriesWalkie(client)) walkieListeners.Add(client);
            }
            if (walkieListeners.Count == 0) return;
            using var w = new FastBufferWriter(12 + frame.Length, Allocator.Temp);
            w.WriteValueSafe(sender);
            w.WriteValueSafe(sequence);
            ushort length = (ushort)frame.Length;
            w.WriteValueSafe(length);
            w.WriteBytesSafe(frame);
            foreach (ulong client in walkieListeners)
            {
                ForwardedOnWalkies++;
                if (client == m.LocalClientId) DeliverWalkie(sender, sequence, frame);
                else m.CustomMessagingManager.SendNamedMessage(Walkie, client, w, NetworkDelivery.UnreliableSequenced);
            }
        }

        // A walkie frame from the server -> the talker's walkie playback.
        private static void OnWalkie(ulong from, FastBufferReader reader)
        { if (from != NetworkManager.ServerClientId) return; // walkie frames come from the server only
            // The 12-byte header written by ForwardOnTheWalkies: talker id, sequence, length.
            if (!reader.TryBeginRead(12)) return;
            reader.ReadValue(out ulong talker);
            reader.ReadValue(out ushort sequence);
            reader.ReadValue(out ushort length);
            if (length == 0 || length > MaxFrameBytes || !reader.TryBeginRead(length)) return;
            byte[] frame = new byte[length];
            reader.ReadBytes(ref frame, length);
            DeliverWalkie(talker, sequence, frame);
        }

        /// <summary>Network-free entry into the walkie delivery path for unit tests.</summary>
        public static void DeliverWalkieForTests(ulong talker, ushort sequence, byte[] frame)
        {
            DeliverWalkie(talker, sequence, frame);
        }

        // A friend's walkie frame -> that friend's walkie playback, added on first use.
        private static void DeliverWalkie(ulong talker, ushort sequence, byte[] frame)
        {
            // Mimic ids are dropped here, so a Mimic id never gets a WalkiePlayback.
            if (IsMimicTalker(talker)) return; // walkie frames never come from a Mimic; ignore
            NetPlayer from = NetPlayer.Of(talker);
            if (from == null) return; // they left the run between the frame leaving and landing
            WalkiePlayback w = from.GetComponent<WalkiePlayback>();
            // The first frame from a friend adds the playback, and its Awake starts that friend's
            // walkie speaker.
            if (w == null) w = from.gameObject.AddComponent<WalkiePlayback>();
            w.Receive(sequence, frame);
        }

        // The server fans a Mimic's voice out to everyone close enough to hear it, exactly as
        // it fans out a player's. Direct, not via Send, so the Mimic's voice never enters a
        // player's Forwarded or Refused counts.
        public static void ServerMimicFrame(Vector3 from, ushort sequence, byte[] frame, int mimic = 0)
        {
            // mimic is clamped to 0 or 1 by MimicTalkerOf.
            ulong id = MimicTalkerOf(mimic);
            NetworkManager server = NetworkManager.Singleton;
            // Mimic frames skip HeardOnServer, the budget and the walkies.
            if (server == null || !server.IsServer || frame == null || frame.Length == 0 || frame.Length > MaxFrameBytes) return;
            float reach = VoiceTuning.Load().hearingDistance;
            using var w = new FastBufferWriter(12 + frame.Length, Allocator.Temp);
            w.WriteValueSafe(id);
            w.WriteValueSafe(sequence);
            ushort length = (ushort)frame.Length;
            w.WriteValueSafe(length);
            w.WriteBytesSafe(frame);
            foreach (ulong client in server.ConnectedClientsIds)
            {
                NetPlayer listener = NetPlayer.Of(client);
                // No sender to skip: every connected player within reach hears it, the host's own
                // player included.
                if (listener == null || Vector3.Distance(listener.transform.position, from) > reach) continue;
                if (client == server.LocalClientId) Deliver(id, sequence, frame);
                else server.CustomMessagingManager.SendNamedMessage(Down, client, w, NetworkDelivery.UnreliableSequenced);
            }
        }

        // A Mimic's recorded phrase, packed, sent once, reliably, to every player within hearing
        // distance plus ten metres, and delivered directly (never via Send), so it never counts
        // as a player talking.
        public static void ServerMimicPhrase(Vector3 from, IList<byte[]> frames, IList<byte> pauses, int mimic = 0)
        {
            NetworkManager server = NetworkManager.Singleton;
            if (server == null || !server.IsServer || frames == null || frames.Count == 0) return;
            byte[] packed = VoicePhrase.Pack(frames, pauses);
            // A phrase packed larger than MaxPhraseBytes is dropped whole, never cut.
            if (packed.Length > MaxPhraseBytes) return;
            // Phrases carry ten metres further than voice, so the default 22 m becomes 32 m.
            float reach = VoiceTuning.Load().hearingDistance + 10f;
            // Mimic numbers above 255 are sent as 255.
            byte which = (byte)Mathf.Clamp(mimic, 0, 255);
            // 1-byte Mimic number plus 4-byte int length makes the 5-byte header. maxSize leaves
            // the writer room beyond 5 + MaxPhraseBytes.
            using var w = new FastBufferWriter(5 + packed.Length, Allocator.Temp, MaxPhraseBytes + 16);
            w.WriteValueSafe(which);
            int length = packed.Length;
            w.WriteValueSafe(length);
            w.WriteBytesSafe(packed);
            foreach (ulong client in server.ConnectedClientsIds)
            {
                NetPlayer listener = NetPlayer.Of(client);
                if (listener == null || Vector3.Distance(listener.transform.position, from) > reach) continue;
                // Remote players get it reliable and fragmented, because it is sent once and can
                // run to 60,000 bytes.
                if (client == server.LocalClientId) DeliverPhrase(which, packed);
                else
                    server.CustomMessagingManager.SendNamedMessage(Phrase, client, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private static void OnPhrase(ulong from, FastBufferReader reader)
        { if (from != NetworkManager.ServerClientId) return;
            // 1-byte Mimic number and 4-byte length, as written by ServerMimicPhrase.
            if (!reader.TryBeginRead(5)) return;
            reader.ReadValue(out byte which);
            reader.ReadValue(out int length);
            // The length is signed, so zero and negative values are refused.
            if (length <= 0 || length > MaxPhraseBytes || !reader.TryBeginRead(length)) return;
            byte[] packed = new byte[length];
            reader.ReadBytes(ref packed, length);
            DeliverPhrase(which, packed);
        }

        private static void DeliverPhrase(byte which, byte[] packed)
        { if (!VoicePhrase.Unpack(packed, MaxFrameBytes, out var frames, out var pauses)) return;
            MimicSaid?.Invoke(which, frames, pauses); }

        // One voice frame from the server: a friend's or a Mimic's.
        private static void OnDown(ulong from, FastBufferReader reader)
        {
            if (from != NetworkManager.ServerClientId) return; // voice frames come from the server only
            if (!reader.TryBeginRead(12)) return;
            reader.ReadValue(out ulong talker);
            reader.ReadValue(out ushort sequence);
            reader.ReadValue(out ushort length);
            if (length == 0 || length > MaxFrameBytes || !reader.TryBeginRead(length)) return;
            byte[] frame = new byte[length];
            reader.ReadBytes(ref frame, length);
            Deliver(talker, sequence, frame);
        }

        /// <summary>
        /// For a Mimic id, MimicTalker - talker recovers its number, 0 or 1.
        /// </summary>
        private static void Deliver(ulong talker, ushort sequence, byte[] frame)
        {
            // A Mimic's voice: hand it to the listener's game so it plays as the Mimic speaking.
            if (IsMimicTalker(talker)) { MimicSpoke?.Invoke((int)(MimicTalker - talker), sequence, frame); return; }
            NetPlayer from = NetPlayer.Of(talker);
            if (from == null) return; // they left the run between the frame leaving and landing
            VoicePlayback playback = from.GetComponent<VoicePlayback>();
            // Without a VoicePlayback the frame is dropped. Unlike the walkie path, none is added.
            if (playback != null) playback.Receive(sequence, frame);
        }
    }
}
