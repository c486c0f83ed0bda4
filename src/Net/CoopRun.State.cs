/*
 * Holds the run-wide state of CoopRun, a Netcode NetworkBehaviour. The public NetworkVariable
 * fields are replicated by Netcode: with default permissions only the server writes them and every
 * client reads them. The private collections, counters and flags exist only in the local instance
 * and are never synchronised. Several replicated structs start from explicit sentinel values
 * rather than their defaults, so readers must treat those values as unset.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Husk.World;
using Husk.Player;
using Husk.Items;
namespace Husk.Net
{
    public partial class CoopRun : Unity.Netcode.NetworkBehaviour
    {
        /// <summary>
        /// Although private, this is still a NetworkVariable, so its value replicates. The access
        /// modifier only hides it from other C# code.
        /// </summary>
        private readonly NetworkVariable<int> seed = new NetworkVariable<int>(0);
        public readonly NetworkVariable<RunOutcome> Outcome = new NetworkVariable<RunOutcome>(RunOutcome.None);
        public readonly NetworkVariable<FigureState> Figure = new NetworkVariable<FigureState>();
        public readonly NetworkVariable<bool> DebugAllowed = new NetworkVariable<bool>(false);
        public readonly NetworkVariable<bool> DebugFigureAway = new NetworkVariable<bool>(false);
        public readonly NetworkVariable<bool> DebugCornStopped = new NetworkVariable<bool>(false);
        /// <summary>
        /// carrier and controller start at ulong.MaxValue rather than the struct default of 0,
        /// because 0 is the server's client id in Netcode and would look like a real owner.
        /// recordsOn starts true.
        /// </summary>
        public readonly NetworkVariable<RadioNet> Radio = new NetworkVariable<RadioNet>(new RadioNet { carrier = ulong.MaxValue, controller = ulong.MaxValue, recordsOn = true });
        /// <summary>
        /// Uses the same ulong.MaxValue sentinel, so a fresh run has no client id here, not even
        /// the server's 0.
        /// </summary>
        public readonly NetworkVariable<ulong> FigureTarget = new NetworkVariable<ulong>(ulong.MaxValue);
        /// <summary>
        /// Starts as an empty array rather than null, so loops over doors run zero times before it
        /// is filled.
        /// </summary>
        private Door[] doors = new Door[0];
        private readonly Dictionary<ulong, ulong> helping = new Dictionary<ulong, ulong>();
        private readonly List<KeyValuePair<ulong, ulong>> helpingNow = new List<KeyValuePair<ulong, ulong>>();
        private readonly Dictionary<ulong, float> lastHurtAt = new Dictionary<ulong, float>();
        private float lobbyAt = -1f;
        private readonly Dictionary<long, float> lastAsk = new Dictionary<long, float>();
        /// <summary>
        /// Each entry pairs a PlayerAction with a float. Both are replaced together whenever an
        /// entry is written.
        /// </summary>
        private readonly Dictionary<ulong, (PlayerAction, float)> useBegan = new Dictionary<ulong, (PlayerAction, float)>();
        private readonly Dictionary<ulong, Vector3> lastSeen = new Dictionary<ulong, Vector3>();
        private readonly Dictionary<ulong, Vector4> lastCarried = new Dictionary<ulong, Vector4>();
        private readonly List<int> takenFuel = new List<int>();
        private readonly List<int> takenSpray = new List<int>();
        private readonly List<int> takenComforts = new List<int>();
        private readonly List<int> takenItems = new List<int>();
        private readonly List<int> takenThings = new List<int>();
        private readonly List<int> takenPlaneThings = new List<int>();
        private readonly HashSet<ulong> quitting = new HashSet<ulong>();
        private readonly HashSet<ulong> invincible = new HashSet<ulong>();
        private readonly HashSet<ulong> bagsWithNoEnd = new HashSet<ulong>();
        private readonly HashSet<ulong> held = new HashSet<ulong>();
        /// <summary>
        /// drops keeps Drop objects under int keys, and bags keeps Bag objects under ulong keys.
        /// Both live only on this instance and are not replicated.
        /// </summary>
        private readonly Dictionary<int, Drop> drops = new Dictionary<int, Drop>();
        private readonly Dictionary<ulong, Bag> bags = new Dictionary<ulong, Bag>();
        private int nextDrop = 1;
        private readonly Dictionary<int, ThingPickup> droppedHere = new Dictionary<int, ThingPickup>();
        private readonly HashSet<ulong> bagsKept = new HashSet<ulong>();
        private string lastCensus = "";
        public readonly NetworkVariable<bool> CellarBarLifted = new NetworkVariable<bool>(false);
        public readonly NetworkVariable<DogNet> Dog = new NetworkVariable<DogNet>();
        private readonly Dictionary<ulong, LoganSolitude> loganClocks = new Dictionary<ulong, LoganSolitude>();
        private readonly Dictionary<ulong, LoganMadness> loganMadness = new Dictionary<ulong, LoganMadness>();
        /// <summary>
        /// Mimic and MimicTwo each get their own initial struct. lookCharacter starts at -1 and
        /// both ids at ulong.MaxValue, so neither starts with a look or skin.
        /// </summary>
        public readonly NetworkVariable<MimicNet> Mimic = new NetworkVariable<MimicNet>(new MimicNet { skinOf = ulong.MaxValue, lookOf = ulong.MaxValue, lookCharacter = -1 });
        public readonly NetworkVariable<MimicNet> MimicTwo = new NetworkVariable<MimicNet>(new MimicNet { skinOf = ulong.MaxValue, lookOf = ulong.MaxValue, lookCharacter = -1 });
        /// <summary>
        /// repairer starts as PlaneRules.Nobody instead of the struct's zero default.
        /// </summary>
        public readonly NetworkVariable<PlaneNet> PlaneState = new NetworkVariable<PlaneNet>(new PlaneNet { repairer = Husk.Core.PlaneRules.Nobody });
        public readonly NetworkVariable<RiverNet> River = new NetworkVariable<RiverNet>();
        private readonly Dictionary<ulong, Vector3> lastStep = new Dictionary<ulong, Vector3>();
        /// <summary>
        /// Starting at int.MinValue makes this differ from any non-negative version number.
        /// </summary>
        private int tableSentVersion = int.MinValue;
        private readonly List<ulong> seatedNow = new List<ulong>();
        private readonly List<TradeInvite> invites = new List<TradeInvite>();
        private readonly List<TradeDeal> deals = new List<TradeDeal>();
        public readonly NetworkVariable<WillieNet> Willie = new NetworkVariable<WillieNet>(new WillieNet { whistleSpot = 255 });
        /// <summary>
        /// These two collections are static, so every CoopRun instance shares them and destroying
        /// an instance does not clear them. readonly fixes only the reference; their contents can
        /// still change.
        /// </summary>
        public static readonly List<Transform> StandInsForTests = new List<Transform>();
        public static readonly Dictionary<ulong, Transform> StandInBodiesForTests = new Dictionary<ulong, Transform>();
    }
}
