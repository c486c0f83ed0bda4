// Stand-in for the Steamworks.NET interfaces the game calls, answering as they do on a machine where the
// Steam client isn't running: Init fails, ids are invalid, names empty, every request refused.
using System;

namespace Steamworks
{
    public static partial class SteamAPI
    {
        /// <summary>No Steam client to talk to, so Steamworks never starts.</summary>
        public static bool Init() => false;
        /// <summary>Without Steam running nothing can restart the game through it.</summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;
        /// <summary>Nothing is ever pending, so no callback runs.</summary>
        public static void RunCallbacks() { }
        public static void Shutdown() { }
    }

    /// <summary>The managed structs match what this stand-in expects by construction.</summary>
    public static partial class Packsize
    {
        public static bool Test() => true;
    }

    /// <summary>There is no native library to check; nothing is mismatched.</summary>
    public static partial class DllCheck
    {
        public static bool Test() => true;
    }

    public static partial class SteamUser
    {
        public static CSteamID GetSteamID() => CSteamID.Nil;
    }

    public static partial class SteamFriends
    {
        public static string GetPersonaName() => "";
        public static bool SetRichPresence(string pchKey, string pchValue) => false;
        public static void ClearRichPresence() { }
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) { }
    }

    public static partial class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => SteamAPICall_t.Invalid;
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => SteamAPICall_t.Invalid;
        public static void LeaveLobby(CSteamID steamIDLobby) { }
        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable) => false;
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => false;
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => "";
    }

    public static partial class SteamUserStats
    {
        public static bool SetAchievement(string pchName) => false;
        public static bool StoreStats() => false;
    }

    public static partial class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess() { }
    }

    /// <summary>No sockets without Steam: listen and connect hand out invalid handles, sends fail, nothing arrives.</summary>
    public static partial class SteamNetworkingSockets
    {
        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
            => HSteamListenSocket.Invalid;
        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
            => HSteamNetConnection.Invalid;
        public static EResult AcceptConnection(HSteamNetConnection hConn) => EResult.k_EResultFail;
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger) => false;
        public static bool CloseListenSocket(HSteamListenSocket hSocket) => false;
        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
        {
            pOutMessageNumber = 0;
            return EResult.k_EResultFail;
        }
        public static HSteamNetPollGroup CreatePollGroup() => HSteamNetPollGroup.Invalid;
        public static bool DestroyPollGroup(HSteamNetPollGroup hPollGroup) => false;
        public static bool SetConnectionPollGroup(HSteamNetConnection hConn, HSteamNetPollGroup hPollGroup) => false;
        public static int ReceiveMessagesOnPollGroup(HSteamNetPollGroup hPollGroup, IntPtr[] ppOutMessages, int nMaxMessages) => 0;
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus,
            int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes) => EResult.k_EResultFail;
    }
}
