using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net
{
    /// <summary>
    /// A character someone can play. The roster is a list of these, each
    /// either released or waiting, so one can be ready before another exists.
    /// </summary>
    [Serializable]
    public class PlayableCharacter
    {
        [Tooltip("A short name the code uses (never shown). Never change " +
            "it once a version is out: it is how a pick is remembered.")]
        public string id;

        [Tooltip("The name shown on the card in the lobby and over the " +
            "player's head.")]
        public string displayName;

        [Tooltip("What other players see of this character (a model made by " +
            "tools/make-characters.py). Empty: the coloured stand-in.")]
        public GameObject body;

        [Tooltip("Ticked: anyone can pick this character. Unticked: hidden " +
            "from the picker (for characters still being made).")]
        public bool released = true;

        [Tooltip("The colour of the character's stand-in body and name tag, " +
            "until each character has a real body.")]
        public Color colour = Color.grey;
    }

    [CreateAssetMenu(menuName = "HUSK/Character Roster", fileName = "CharacterRoster")]
    public class CharacterRoster : ScriptableObject
    {
        public List<PlayableCharacter> characters = new List<PlayableCharacter>();

        public const string ResourcePath = "CharacterRoster";
        static CharacterRoster loaded;

        public int Count { get { return characters.Count; } }

        public PlayableCharacter Get(int index)
        {
            // An out-of-range index, including any index into an empty roster, gives null rather
            // than throwing. CanPick and NameOf rely on this.
            if (index < 0 || index >= characters.Count) return null;
            return characters[index];
        }

        /// <summary>May this player pick this one? Only if it is released.</summary>
        public bool CanPick(int index)
        {
            PlayableCharacter c = Get(index);
            return c != null && c.released;
        }

        public string NameOf(int index)
        {
            PlayableCharacter c = Get(index);
            return c != null ? c.displayName : "Someone";
        }

        /// <summary>The indices of the characters anyone may pick.</summary>
        public List<int> Released()
        {
            List<int> indices = new List<int>();
            for (int i = 0; i < characters.Count; i++)
                if (characters[i].released) indices.Add(i);
            return indices;
        }

        /// <summary>The built-in roster, for when the asset does not exist.</summary>
        public static List<PlayableCharacter> Defaults()
        {
            List<PlayableCharacter> list = new List<PlayableCharacter>();
            list.Add(new PlayableCharacter { id = "andrew", displayName = "Andrew", colour = new Color(0.55f, 0.42f, 0.30f) });
            list.Add(new PlayableCharacter { id = "v", displayName = "V", colour = new Color(0.42f, 0.50f, 0.62f) });
            list.Add(new PlayableCharacter { id = "parker", displayName = "Parker", colour = new Color(0.40f, 0.56f, 0.38f) });
            list.Add(new PlayableCharacter { id = "raggy", displayName = "Raggy", colour = new Color(0.62f, 0.36f, 0.34f) });
            list.Add(new PlayableCharacter { id = "camacho", displayName = "Camacho", colour = new Color(0.58f, 0.52f, 0.30f) });
            list.Add(new PlayableCharacter { id = "layton", displayName = "Layton", colour = new Color(0.36f, 0.56f, 0.58f) });
            // The id stays "eric" though the name shown is Cricket. The displayed name can change
            // freely, but not the id.
            list.Add(new PlayableCharacter { id = "eric", displayName = "Cricket", colour = new Color(0.66f, 0.42f, 0.22f) });
            list.Add(new PlayableCharacter { id = "logan", displayName = "Logan", colour = new Color(0.60f, 0.50f, 0.26f) });
            return list;
        }

        /// <summary>
        /// Clears the cache before each play session, so with domain reload turned off the editor
        /// does not keep the roster from the previous run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { loaded = null; }

        /// <summary>
        /// The roster asset, or the built-in list if the asset is not there.
        /// </summary>
        public static CharacterRoster Load()
        {
            // Cached after the first call, so Resources is searched at most once per session.
            if (loaded != null) return loaded;
            loaded = Resources.Load<CharacterRoster>(ResourcePath);
            if (loaded == null)
            {
                // Built in memory only and never saved as an asset. The list comes from Defaults
                // whenever the cache is empty.
                loaded = ScriptableObject.CreateInstance<CharacterRoster>();
                loaded.characters = Defaults();
            }
            return loaded;
        }
    }

    /// <summary>
    /// Starts the multiplayer build that was asked for on the command line.
    /// </summary>
    public static class CoopBoot
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void OnGameStart()
        {
            if (CoopLaunch.IsDedicatedServer)
            {
                // Nobody watches this process, so it does not spin flat out
                // doing imperceptible frames. 60 times a second is the rate
                // the simulation is meant to run at.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 60;
                // Keeps running when the window loses focus, where Unity would otherwise pause the
                // process.
                Application.runInBackground = true;
                AudioListener.volume = 0f;
                Debug.Log("[HUSK co-op] Starting as a dedicated server, version "
                    + Core.PatchNotes.Current + ".");
                CoopNetwork.StartServer(CoopLaunch.Port, CoopLaunch.ListenAddress,
                    CoopLaunch.MaxPlayers, CoopLaunch.JoinCode);
                // Returning here means a server never also starts a test client.
                return;
            }

            if (CoopLaunch.TestClientAddress != null)
            {
                // A test client does draw, so it too is held to 60, unless
                // it is measuring its frame rate, which wants it uncapped.
                bool fps = CoopLaunch.TestFpsSeconds > 0f;
                // Vsync would otherwise hold an FPS run to the screen's refresh.
                if (fps) QualitySettings.vSyncCount = 0;
                // -1 lets the platform run as fast as it can for the measurement.
                Application.targetFrameRate = fps ? -1 : 60;
                Application.runInBackground = true;
                AudioListener.volume = 0f;
                new GameObject("Co-op Test Client").AddComponent<CoopTestClient>();
            }
        }
    }

    /// <summary>
    /// The co-op command line, read once at start-up.
    /// </summary>
    public static class CoopLaunch
    {
        static int dedicated = -1;

        public static bool IsDedicatedServer
        {
            get
            {
                // Read once and cached: -1 means not yet read, then 0 or 1. The editor is never a
                // dedicated server, whatever its command line holds.
                if (dedicated < 0)
                    dedicated = Application.isEditor ? 0 : (HasSwitch("-server") ? 1 : 0);
                return dedicated == 1;
            }
        }

        public static ushort Port
        {
            get
            {
                ushort p;
                // A missing or non-numeric value, a negative number or one above 65535 all fail to
                // parse, and 0 is refused too. Each of these gives 7777, while "-port 9000" gives
                // 9000.
                return ushort.TryParse(Value("-port"), out p) && p > 0 ? p : JoinCheck.DefaultPort;
            }
        }

        public static string ListenAddress { get { return Value("-listen") ?? "0.0.0.0"; } }

        /// <summary>
        /// The code this hosting asks its listing to show under, as typed
        /// on the command line. Empty if none was given.
        /// </summary>
        public static string JoinCode { get { return (Value("-joinCode") ?? "").Trim(); } }

        /// <summary>
        /// How many people may join a room at once, given as -maxPlayers
        /// (4 if not given), clamped by the lobby rules.
        /// </summary>
        public static int MaxPlayers
        {
            get
            {
                int n;
                // A missing or non-numeric value becomes 4 before clamping. A number that is given
                // is still clamped.
                return LobbyRules.ClampCapacity(int.TryParse(Value("-maxPlayers"), out n) ? n : LobbyRules.MaxPlayers);
            }
        }

        public static bool AllowDebug { get { return HasSwitch("-allowDebug"); } }

        // -------------------------------------------------- test client

        /// <summary>
        /// The code to type when joining, for the tests. Empty if not given.
        /// </summary>
        public static string TestJoinCode { get { return Value("-coopJoinCode") ?? ""; } }

        /// <summary>
        /// The file given as -statusFile, or null if there is none.
        /// </summary>
        public static string StatusFile { get { return Value("-statusFile"); } }

        /// <summary>
        /// Whether the test client expects its join to be refused.
        /// </summary>
        public static bool TestExpectRefusal { get { return HasSwitch("-coopExpectRefusal"); } }

        public static bool TestDrop { get { return HasSwitch("-coopTestDrop"); } }

        public static float TestFpsSeconds
        {
            get
            {
                float f;
                // Parsed with the invariant culture, so "2.5" reads the same on a machine that
                // writes decimals with a comma. Zero, a negative number or an unparsable value
                // gives 0, which OnGameStart treats as no FPS run.
                return float.TryParse(Value("-coopTestFps"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out f) && f > 0
                    ? f : 0f;
            }
        }

        /// <summary>
        /// A file of moves for -coopTestFps to walk through. Ignored in the
        /// editor, whose command line is not the game's.
        /// </summary>
        public static string TestTourFile
        {
            get { return Application.isEditor ? null : Value("-coopTestTour"); }
        }

        /// <summary>Where the first frame is saved, for the screenshot tool.</summary>
        public static string TestShotPath { get { return Value("-coopTestShot"); } }

        public static float TestDropForSeconds
        {
            get
            {
                float f;
                return float.TryParse(Value("-coopTestDropFor"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out f) && f > 0
                    ? f : 0f;
            }
        }

        public static bool TestRejoin { get { return HasSwitch("-coopTestRejoin"); } }

        public static bool TestLeave { get { return HasSwitch("-coopTestLeave"); } }

        public static string TestTicketName
        {
            get { return Application.isEditor ? null : Value("-coopTestTicket"); }
        }

        public static float TestStaySeconds
        {
            get
            {
                float f;
                // Unlike the other timings, an absent or non-positive value gives 4 seconds rather
                // than 0.
                return float.TryParse(Value("-coopTestStay"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out f) && f > 0
                    ? f : 4f;
            }
        }

        /// <summary>
        /// Whether the window size was given on the command line.
        /// </summary>
        public static bool ScreenSizeGiven { get { return HasSwitch("-screen-width"); } }

        /// <summary>
        /// The address to join over. Ignored in the editor, whose command
        /// line is not the game's.
        /// </summary>
        public static string TestClientAddress
        {
            get { return Application.isEditor ? null : Value("-coopTestClient"); }
        }

        /// <summary>
        /// How many players the test client brings into the room; 1 if not
        /// given or not a positive number.
        /// </summary>
        public static int TestPlayers
        {
            get
            {
                int n;
                // "0", "-3" and a missing value all give 1.
                return !int.TryParse(Value("-coopTestPlayers"), out n) || n <= 0 ? 1 : n;
            }
        }

        static bool HasSwitch(string name)
        {
            foreach (string arg in Environment.GetCommandLineArgs())
                if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns the word after the first match of name, compared without case. A name given as
        /// the last argument has nothing after it, so the loop stops one short and the result is
        /// null. The next word is taken as is, so "-port -listen" yields "-listen" as the port
        /// text.
        /// </summary>
        static string Value(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }
    }

    /// <summary>
    /// One seat at the lobby table, as the pick screen reads it.
    /// </summary>
    public struct LobbySeat : INetworkSerializable, IEquatable<LobbySeat>
    {
        /// <summary>The transport id the seat is keyed on.</summary>
        public ulong clientId;
        /// <summary>The roster index this person is playing as.</summary>
        public int character;
        /// <summary>Whether this person has clicked READY.</summary>
        public bool ready;
        /// <summary>Whether this seat leads the room.</summary>
        public bool leader;

        /// <summary>
        /// Fields go on the wire in this order. Both ends run this same method, so reordering or
        /// retyping a field breaks seats between builds that differ.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref clientId);
            serializer.SerializeValue(ref character);
            serializer.SerializeValue(ref ready);
            serializer.SerializeValue(ref leader);
        }

        /// <summary>
        /// Every field must be compared. One left out makes two seats that differ only in it count
        /// as equal, so code comparing old and new seats would not see a change to it.
        /// </summary>
        public bool Equals(LobbySeat other)
        {
            return clientId == other.clientId && character == other.character
                && ready == other.ready && leader == other.leader;
        }
    }

    /// <summary>
    /// One line of the group chat, as the table room reads it back.
    /// </summary>
    public struct LobbyChatLine : INetworkSerializable, IEquatable<LobbyChatLine>
    {
        /// <summary>What it said.</summary>
        public FixedString512Bytes text;
        /// <summary>Who sent it, so the sender's coloured tag can go on it.</summary>
        public ulong sender;
        /// <summary>The roster index the sender was playing as.</summary>
        public int character;
        /// <summary>The seat colour to tint the tag with.</summary>
        public int seat;
        /// <summary>Position in the transcript.</summary>
        public int number;

        /// <summary>The sentence as typed, for the log.</summary>
        public string Words { get { return text.ToString(); } }

        /// <summary>
        /// The wire order here is number, sender, character, seat, text, which is not the order the
        /// fields are declared in. Reading and writing share this method, so they stay matched only
        /// while it is the one place that sets the order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref number);
            serializer.SerializeValue(ref sender);
            serializer.SerializeValue(ref character);
            serializer.SerializeValue(ref seat);
            // The text holds at most 509 bytes of UTF-8, so a line of non-ASCII letters fits fewer
            // characters.
            serializer.SerializeValue(ref text);
        }

        public bool Equals(LobbyChatLine other)
        {
            return number == other.number && sender == other.sender && character == other.character
                && seat == other.seat && text.Equals(other.text);
        }
    }
}
