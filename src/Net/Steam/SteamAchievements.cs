using System.Collections.Generic;
using Husk.Core;
using Steamworks;
using UnityEngine;

namespace Husk.Net.Steam
{
    /// <summary>
    /// Sends a met achievement to Steam, once per run. While the build runs as Valve's test app, only the
    /// achievements that app has a name for are sent, under that name; the rest are logged and skipped.
    /// </summary>
    public static class SteamAchievements
    {
        /// <summary>
        /// The name an achievement is sent as on Valve's test app, or null when the test app has no counterpart.
        /// </summary>
        public static string TestAppName(AchievementId id)
        {
            // Only these achievements exist on the test app. Any other id gets null, which Unlock
            // logs and skips.
            switch (id)
            {
                case AchievementId.WheelsUp: return "ACH_WIN_ONE_GAME";
                case AchievementId.NobodyLeft: return "ACH_WIN_100_GAMES";
                case AchievementId.HelpingHand: return "ACH_HEAVY_FIRE";
                case AchievementId.OutTheDoor: return "ACH_TRAVEL_FAR_SINGLE";
                case AchievementId.TheHunt: return "ACH_TRAVEL_FAR_ACCUM";
                default: return null;
            }
        }

        /// <summary>
        /// The name that will actually be sent: the test app's name while running as Valve's test app,
        /// otherwise the achievement's own Steam name.
        /// </summary>
        public static string NameToSend(AchievementId id)
            => SteamAppId.IsTestApp ? TestAppName(id) : AchievementRules.SteamName(id);

        /// <summary>
        /// One set is keyed by id and one by Steam name, so Unlock and UnlockNamed keep separate
        /// once-per-run records.
        /// </summary>
        static readonly HashSet<AchievementId> sent = new();
        static readonly HashSet<string> sentNamed = new();

        /// <summary>
        /// Cleared when a play session starts, so a run in the Editor without a domain reload
        /// starts with nothing marked sent.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { sent.Clear(); sentNamed.Clear(); }

        /// <summary>Sends it once per run; the second report is a no-op, so it is safe to call every tick.</summary>
        public static bool Unlock(AchievementId id)
        {
            // While Steam is not ready, nothing is marked, so the same achievement can still be
            // sent once Steam is up. Once marked, a skipped or refused send is not tried again
            // this run.
            if (!SteamPlatform.Ready || !sent.Add(id)) return false;
            string steamName = NameToSend(id);
            if (steamName == null)
            {
                Debug.Log(
                    $"[HUSK achievements] {AchievementRules.Title(id)} ({AchievementRules.SteamName(id)}): not on Valve's test app, so not sent.");
                return false;
            }
            // StoreStats is only called when SetAchievement succeeded.
            bool sentOk = SteamUserStats.SetAchievement(steamName) && SteamUserStats.StoreStats();
            Debug.Log(
                $"[HUSK achievements] {AchievementRules.Title(id)} sent to Steam as {steamName}{(sentOk ? "." : ", but Steam said no.")}");
            return sentOk;
        }

        /// <summary>Sends an entry of the achievement registry by its Steam name, once per run.</summary>
        public static bool UnlockNamed(string steamName, string title)
        {
            if (!SteamPlatform.Ready || !sentNamed.Add(steamName)) return false;
            // Registry names never exist on the test app, so nothing from the registry is sent
            // there.
            if (SteamAppId.IsTestApp)
            {
                Debug.Log(
                    $"[HUSK achievements] {title} ({steamName}): not on Valve's test app, so not sent.");
                return false;
            }
            bool sentOk = SteamUserStats.SetAchievement(steamName) && SteamUserStats.StoreStats();
            Debug.Log(
                $"[HUSK achievements] {title} sent to Steam as {steamName}{(sentOk ? "." : ", but Steam said no.")}");
            return sentOk;
        }
    }
}
