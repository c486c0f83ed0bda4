using System;
using Husk.Core;
using UnityEngine;

namespace Husk.Net.Steam
{
    /// <summary>
    /// HUSK's connection to Steam: the achievements and the lobby. Everything that could reach Steam reaches it
    /// through here, so an editor run, a test run and a machine without Steam all leave this switched off and the
    /// game behaves exactly as before.
    /// </summary>
    public static class SteamPlatform
    {
        /// <summary>True once Steam has started for this run.</summary>
        public static bool Ready { get; private set; }

        /// <summary>Why Steam is off this run, or null while it is running.</summary>
        public static string WhyOff { get; private set; } = "not started yet";

        /// <summary>
        /// 0 while Steam is off. BeginHosting refuses an id of 0.
        /// </summary>
        public static ulong MySteamId => Ready ? Steamworks.SteamUser.GetSteamID().m_SteamID : 0;
        /// <summary>
        /// A null persona name becomes "", so callers never get null.
        /// </summary>
        public static string MyName => Ready ? Steamworks.SteamFriends.GetPersonaName() ?? "" : "";

        /// <summary>
        /// Puts Steam back to off when a play session starts, in case statics survive from an
        /// earlier session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Ready = false; WhyOff = "not started yet"; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void StartWithTheGame()
        {
            // Checked before any Steamworks call, so the Editor, the dedicated server, batch mode
            // and test runs never touch Steam.
            string why = SteamSessionRules.WhyNoSteam(
                Application.isEditor, CoopLaunch.IsDedicatedServer,
                Application.isBatchMode, GameSettings.MuteForTests, Environment.GetCommandLineArgs());
            if (why != null) { WhyOff = why; return; }
            Start();
        }

        /// <summary>
        /// Starts Steam; once it is running, further calls only say so. Only if steam_api64.dll and the wrapper
        /// match, since a mismatched library fails without a managed exception.
        /// </summary>
        public static bool Start()
        {
            if (Ready) return true;
            try
            {
                // These checks run before Init, because a mismatched library fails without a
                // managed exception.
                if (!Steamworks.Packsize.Test() || !Steamworks.DllCheck.Test())
                { Off("the Steamworks library does not match steam_api64.dll"); return false; }
                // Started outside Steam from an installed copy of the real app: Steam starts the game again.
                if (SteamSessionRules.ShouldRestartThroughSteam(SteamAppId.IsTestApp, Application.dataPath)
                    && Steamworks.SteamAPI.RestartAppIfNecessary(new Steamworks.AppId_t(SteamAppId.Value)))
                { Debug.Log("[HUSK Steam] Started outside Steam: Steam is starting the game again."); Application.Quit(); return false; }
                // Reaching Init means the build is not being restarted through Steam.
                if (!Steamworks.SteamAPI.Init()) { Off("Steam is not running, or this Steam account does not have app " + SteamAppId.Value); return false; }
            }
            catch (DllNotFoundException) { Off("steam_api64.dll is missing"); return false; }
            catch (Exception e) { Off("Steam could not start (" + e.GetType().Name + ")"); return false; }

            // Ready must be true before the log line below, because MySteamId returns 0 while
            // Ready is false.
            Ready = true;
            WhyOff = null;
            var go = new GameObject("Steam");
            // The pump has to survive scene loads, or callbacks would stop after the first scene
            // change.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            go.AddComponent<SteamCallbackPump>();
            Debug.Log("[HUSK Steam] Steam is running: signed in as Steam id " + MySteamId + ", app " + SteamAppId.Value + (SteamAppId.IsTestApp ? " (Valve's test app)." : "."));
            // Rules become Idle only here, so hosting and joining stay refused until Steam has
            // fully started.
            SteamSession.StartListening();
            return true;
        }

        static void Off(string why)
        {
            Ready = false;
            WhyOff = why;
            Debug.Log("[HUSK Steam] " + why + ": Steam features are off this time.");
        }

        /// <summary>Called from the pump's OnApplicationQuit, so a lobby is not left open behind a quit game.</summary>
        internal static void Stop()
        {
            if (!Ready) return;
            // This runs while Ready is still true. With Ready false, LeaveLobby only resets the
            // rules and never tells Steam.
            SteamSession.LeaveLobby();
            Ready = false;
            WhyOff = "the game has quit";
            // Any error from Shutdown is ignored, because the game is quitting anyway.
            try { Steamworks.SteamAPI.Shutdown(); } catch (Exception) { }
        }
    }
}
