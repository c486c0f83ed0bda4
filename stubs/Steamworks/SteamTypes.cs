// Stand-in for the Steamworks.NET ids, handles, enums, callback structs and the Callback/CallResult
// holders the game uses. No Steam client runs here, so no callback or call result ever fires.
using System;

namespace Steamworks
{
    public partial struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0);
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID o && Equals(o);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    public partial struct AppId_t : IEquatable<AppId_t>
    {
        public static readonly AppId_t Invalid = new AppId_t(0);
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public override bool Equals(object obj) => obj is AppId_t o && Equals(o);
        public override int GetHashCode() => m_AppId.GetHashCode();
        public override string ToString() => m_AppId.ToString();
        public static bool operator ==(AppId_t a, AppId_t b) => a.m_AppId == b.m_AppId;
        public static bool operator !=(AppId_t a, AppId_t b) => a.m_AppId != b.m_AppId;
    }

    public partial struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public override bool Equals(object obj) => obj is SteamAPICall_t o && Equals(o);
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall == b.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall != b.m_SteamAPICall;
    }

    public partial struct HSteamListenSocket : IEquatable<HSteamListenSocket>
    {
        public static readonly HSteamListenSocket Invalid = new HSteamListenSocket(0);
        public uint m_HSteamListenSocket;
        public HSteamListenSocket(uint value) { m_HSteamListenSocket = value; }
        public bool Equals(HSteamListenSocket other) => m_HSteamListenSocket == other.m_HSteamListenSocket;
        public override bool Equals(object obj) => obj is HSteamListenSocket o && Equals(o);
        public override int GetHashCode() => m_HSteamListenSocket.GetHashCode();
        public static bool operator ==(HSteamListenSocket a, HSteamListenSocket b) => a.m_HSteamListenSocket == b.m_HSteamListenSocket;
        public static bool operator !=(HSteamListenSocket a, HSteamListenSocket b) => a.m_HSteamListenSocket != b.m_HSteamListenSocket;
    }

    public partial struct HSteamNetPollGroup : IEquatable<HSteamNetPollGroup>
    {
        public static readonly HSteamNetPollGroup Invalid = new HSteamNetPollGroup(0);
        public uint m_HSteamNetPollGroup;
        public HSteamNetPollGroup(uint value) { m_HSteamNetPollGroup = value; }
        public bool Equals(HSteamNetPollGroup other) => m_HSteamNetPollGroup == other.m_HSteamNetPollGroup;
        public override bool Equals(object obj) => obj is HSteamNetPollGroup o && Equals(o);
        public override int GetHashCode() => m_HSteamNetPollGroup.GetHashCode();
        public static bool operator ==(HSteamNetPollGroup a, HSteamNetPollGroup b) => a.m_HSteamNetPollGroup == b.m_HSteamNetPollGroup;
        public static bool operator !=(HSteamNetPollGroup a, HSteamNetPollGroup b) => a.m_HSteamNetPollGroup != b.m_HSteamNetPollGroup;
    }

    public partial struct HSteamNetConnection : IEquatable<HSteamNetConnection>
    {
        public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0);
        public uint m_HSteamNetConnection;
        public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }
        public bool Equals(HSteamNetConnection other) => m_HSteamNetConnection == other.m_HSteamNetConnection;
        public override bool Equals(object obj) => obj is HSteamNetConnection o && Equals(o);
        public override int GetHashCode() => m_HSteamNetConnection.GetHashCode();
        public static bool operator ==(HSteamNetConnection a, HSteamNetConnection b) => a.m_HSteamNetConnection == b.m_HSteamNetConnection;
        public static bool operator !=(HSteamNetConnection a, HSteamNetConnection b) => a.m_HSteamNetConnection != b.m_HSteamNetConnection;
    }

    /// <summary>
    /// Only three of the library's result codes exist here, each with the library's number.
    /// </summary>
    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
    }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
        k_ELobbyTypeInvisible = 3,
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
        k_EChatRoomEnterResponseError = 5,
    }

    /// <summary>
    /// The library's negative internal states (FinWait, Linger, Dead) are left out; the states kept
    /// have the library's numbers.
    /// </summary>
    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_FindingRoute = 2,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
    }

    public static partial class Constants
    {
        /// <summary>
        /// The library's NoDelay flags and its higher option bits are left out; the values kept are
        /// the library's.
        /// </summary>
        public const int k_nSteamNetworkingSend_Unreliable = 0;
        public const int k_nSteamNetworkingSend_NoNagle = 1;
        public const int k_nSteamNetworkingSend_UnreliableNoNagle = k_nSteamNetworkingSend_Unreliable | k_nSteamNetworkingSend_NoNagle;
        public const int k_nSteamNetworkingSend_Reliable = 8;
        public const int k_nSteamNetworkingSend_ReliableNoNagle = k_nSteamNetworkingSend_Reliable | k_nSteamNetworkingSend_NoNagle;
    }

    /// <summary>Who is at the far end of a connection; only the Steam id kind is used.</summary>
    public partial struct SteamNetworkingIdentity
    {
        ulong steamId;
        public void SetSteamID64(ulong id) { steamId = id; }
        public ulong GetSteamID64() => steamId;
    }

    public partial struct SteamNetworkingConfigValue_t { }

    public partial struct SteamNetConnectionInfo_t
    {
        /// <summary>
        /// Only some of the library's fields are here; the remote address, relay and description
        /// fields are missing.
        /// </summary>
        public SteamNetworkingIdentity m_identityRemote;
        public long m_nUserData;
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
        public int m_eEndReason;
        public string m_szEndDebug;
    }

    public partial struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
        public ESteamNetworkingConnectionState m_eOldState;
    }

    public partial struct SteamNetConnectionRealTimeStatus_t
    {
        /// <summary>
        /// The library's struct also carries quality, rate and queue figures; only state and ping
        /// are kept.
        /// </summary>
        public ESteamNetworkingConnectionState m_eState;
        public int m_nPing;
    }

    public partial struct SteamNetConnectionRealTimeLaneStatus_t { }

    /// <summary>A received message. None is ever received here, so FromIntPtr only reads what a caller made.</summary>
    public partial struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public HSteamNetConnection m_conn;
        public SteamNetworkingIdentity m_identityPeer;
        public long m_nConnUserData;
        public long m_usecTimeReceived;
        public long m_nMessageNumber;

        public static SteamNetworkingMessage_t FromIntPtr(IntPtr ptr)
            => ptr == IntPtr.Zero ? default : System.Runtime.InteropServices.Marshal.PtrToStructure<SteamNetworkingMessage_t>(ptr);
        /// <summary>
        /// Release does nothing here, where Steamworks.NET hands the message back to the native
        /// library to free.
        /// </summary>
        public static void Release(IntPtr ptr) { }
    }

    public partial struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public partial struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        public bool m_bLocked;
        public uint m_EChatRoomEnterResponse;
    }

    public partial struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public partial struct GameRichPresenceJoinRequested_t
    {
        public CSteamID m_steamIDFriend;
        public string m_rgchConnect;
    }

    /// <summary>A listener for a Steam callback. Registered, but nothing here ever raises one.</summary>
    public sealed partial class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);
        DispatchDelegate func;

        /// <summary>
        /// Creating a Callback here only keeps the delegate, and Dispose only drops it;
        /// Steamworks.NET registers the callback with its dispatcher and unregisters it on Dispose.
        /// </summary>
        public Callback(DispatchDelegate func) { this.func = func; }
        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);
        public void Dispose() { func = null; }
    }

    /// <summary>Waits for the answer to one Steam call. The calls here hand out invalid handles, so none arrives.</summary>
    public sealed partial class CallResult<T> : IDisposable where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        APIDispatchDelegate func;
        SteamAPICall_t call = SteamAPICall_t.Invalid;

        public CallResult(APIDispatchDelegate func = null) { this.func = func; }
        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);
        /// <summary>
        /// Set only remembers the handle; in Steamworks.NET it also cancels a call still pending
        /// and registers for the new one.
        /// </summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) this.func = func;
            call = hAPICall;
        }
        public void Dispose() { call = SteamAPICall_t.Invalid; func = null; }
    }
}
