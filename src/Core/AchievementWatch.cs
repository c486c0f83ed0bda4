using System.Collections.Generic;
using Husk.Cards;
using Husk.Net;
using Husk.Player;
using Husk.Net.Steam;
using Husk.UI;
using Husk.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.Core
{
    /// <summary>
    /// Watches a run and earns what it finds. Its own object, made with the game.
    ///
    /// Earned achievements go to Steam, unless Sink (or NightSink for a night
    /// achievement) is set, in which case the delegate takes them instead.
    /// </summary>
    public class AchievementWatch : MonoBehaviour
    {
        public static AchievementWatch Instance { get; private set; }

        /// <summary>What to do with a new achievement. Null means Steam.</summary>
        public static System.Func<AchievementId, bool> Sink;

        /// <summary>The same, for a night achievement, which is a name rather than an id.</summary>
        public static System.Func<string, bool> NightSink;

        public float WillieAwakeSeconds => willieAwakeSeconds;
        public bool DebugUsed => debugUsed;

        // What this run has been, collected as it plays.
        private bool debugUsed;
        private float willieAwakeSeconds;
        private RunSummary seenSummary;

        // What this run has earned already.
        private readonly HashSet<AchievementId> thisRun = new HashSet<AchievementId>();

        /// <summary>
        /// Session-wide and never cleared between runs, unlike thisRun, which only filters repeats
        /// within one run.
        /// </summary>
        public static readonly List<AchievementId> Earned = new List<AchievementId>();

        /// <summary>Night achievements earned this session, by Steam name.</summary>
        public static readonly List<string> EarnedNights = new List<string>();

        // Reported by the game as they happen, cleared at the start of every run.
        private static bool tookWhistle;
        private static bool smoked;
        private static BlackjackFeats cardFeats;
        private bool climbedLadder;
        private PlayerController watching;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Statics survive between play sessions when domain reload is off, so every one is
            // reset here.
            Instance = null;
            Sink = null;
            Earned.Clear();
            NightSink = null;
            EarnedNights.Clear();
            tookWhistle = false;
            smoked = false;
            cardFeats = default;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void MakeWithTheGame()
        {
            // A dedicated server gets no watcher. The Instance check keeps a second one from being
            // made.
            if (CoopLaunch.IsDedicatedServer || Instance != null) return;
            var go = new GameObject("Achievement watch");
            // Kept across scene loads, because a Mansion load is what starts the next run.
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<AchievementWatch>();
        }

        public static void TookWhistle() => tookWhistle = true;
        public static void Smoked() => smoked = true;

        /// <summary>One finished hand's record, kept until the run ends.</summary>
        public static void AtTheTable(BlackjackFeats seen) => cardFeats = cardFeats.Or(seen);

        void OnEnable() => SceneManager.sceneLoaded += OnSceneLoaded;
        void OnDisable() => SceneManager.sceneLoaded -= OnSceneLoaded;
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Unhooks the controller's event so a destroyed watcher is not called back.
            Watch(null);
        }

        void Watch(PlayerController player)
        {
            // Called every frame, so the same player is a no-op. The old one is unhooked before
            // the new one is hooked, so one climb never counts twice.
            if (player == watching) return;
            if (watching != null) watching.ClimbedToTheTop -= OnClimbed;
            watching = player;
            if (watching != null) watching.ClimbedToTheTop += OnClimbed;
        }

        void OnClimbed() => climbedLadder = true;

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only the house scene starts a run.
            if (scene.name != GameManager.MansionScene) return;
            NewRun();
        }

        /// <summary>Back to zero for a new run.</summary>
        public void NewRun()
        {
            debugUsed = DebugMode.On;   // a dress rehearsal's run earns nothing
            willieAwakeSeconds = 0f;
            tookWhistle = false;
            smoked = false;
            cardFeats = default;
            climbedLadder = false;
            thisRun.Clear();
            seenSummary = RunSummary.Last;   // a leftover record is not this run's
        }

        void Update()
        {
            var game = GameManager.Instance;
            if (game == null) return;

            // Switching debug on mid-run taints the rest of the run. Only NewRun clears it.
            if (DebugMode.On) debugUsed = true;
            var t = AchievementTuning.Load();

            // Time Willie spends awake counts toward "Steamboat Survivor".
            var coop = CoopRun.Instance;
            if (coop != null && coop.IsSpawned)
            {
                var willie = coop.Willie.Value;
                // Only frames where Willie is active with a nonzero state count.
                if (willie.active && willie.state != 0)
                    willieAwakeSeconds += Time.deltaTime;
            }
            Watch(LocalPlayer.Controller);

            // What this character's run has done so far — checked as it happens, so
            // a crash does not lose an earned one.
            string character = LocalCharacter.Id;
            var live = new AchievementRules.Live
            {
                outside = GameManager.IsPlaying && LocalOutside(),
                itemsFound = game.ItemsDiscovered,
                huntStarted = game.Plane != null && game.Plane.HuntStarted,
                tookWhistle = tookWhistle,
                climbedLadder = climbedLadder,
                smoked = smoked,
                character = character,
                down = LocalDown(game),
                cards = cardFeats,
            };
            // Runs every frame. Give drops anything already granted this run.
            Give(AchievementRules.During(live, debugUsed, t));

            // The run's closing record, once.
            var summary = RunSummary.Last;
            // Compared by reference: each new record object is handled once, however long it stays
            // as Last.
            if (summary != null && !ReferenceEquals(summary, seenSummary))
            {
                seenSummary = summary;
                // Without a network instance the local id is taken as 0.
                ulong me = CoopNetwork.Instance != null ? CoopNetwork.Instance.LocalId : 0UL;
                Give(AchievementRules.AtTheEnd(summary, me, willieAwakeSeconds, debugUsed, t, character));
                BlackjackMoney.GiveWinBonus(summary, me, debugUsed);

                // Tonight's character's night achievement.
                var roster = CharacterRoster.Load();
                var played = AchievementRules.NightAtTheEnd(summary, me, debugUsed, roster);
                if (played != null)
                {
                    GiveNight(played, roster);

                    // Remember the night, then check whether the whole crew is done.
                    var nights = NightsDone();
                    // Written to PlayerPrefs only when the character is new to the list.
                    if (nights.Add(played)) SaveNightsDone(nights);
                    // Once every character is done, this comes true at every later run end. Give
                    // passes it on once per run.
                    if (AchievementRules.WholeCrewDone(nights, AchievementRules.Crew(roster)))
                    {
                        Give(new List<AchievementId> { AchievementId.WholeCrew });
                    }
                }
            }
        }

        private static bool LocalDown(GameManager game)
        {
            // Online, the networked player state decides. Offline, the game's own dying and dead
            // states do.
            if (GameManager.Online)
            {
                var p = NetPlayer.Mine();
                return p != null && p.State == RunPlayerState.Downed;
            }
            return game.State == GameState.Dying || game.State == GameState.Dead;
        }

        /// <summary>
        /// The PlayerPrefs key holding, as a comma list, every character whose night
        /// has finished a run.
        /// </summary>
        public static string NightsKey => GameSettings.StorePrefix + "achievements.nights";

        public static HashSet<string> NightsDone()
        {
            var done = new HashSet<string>();
            // A missing key reads as an empty string. RemoveEmptyEntries keeps that, or a stray
            // comma, from adding an empty id.
            foreach (string id in PlayerPrefs.GetString(NightsKey, "")
                                             .Split(',', System.StringSplitOptions.RemoveEmptyEntries))
                done.Add(id);
            return done;
        }

        private static void SaveNightsDone(HashSet<string> done)
        {
            PlayerPrefs.SetString(NightsKey, string.Join(",", done));
            // Saved at once so the night is kept even if the session ends badly afterwards.
            PlayerPrefs.Save();
        }

        private void GiveNight(string characterId, CharacterRoster roster)
        {
            string name = AchievementRules.NightSteamName(characterId);
            // Deduplicated per session by name, not per run like Give.
            if (EarnedNights.Contains(name)) return;
            EarnedNights.Add(name);

            // The roster's display name for the character, else its id.
            string displayName = characterId;
            // Falls back to the id. If more than one roster entry has the id, the last one's name
            // is used.
            for (int i = 0; i < roster.Count; i++)
                if (roster.Get(i).id == characterId) displayName = roster.NameOf(i);

            // NightSink's return value is ignored. Steam is not told when a sink is set.
            if (NightSink != null) { NightSink(name); return; }
            SteamAchievements.UnlockNamed(name,
                AchievementRules.NightTitle(characterId, displayName));
        }

        /// <summary>Whether the local player is away from the house.</summary>
        private static bool LocalOutside()
        {
            var me = LocalPlayer.Controller;
            return me != null && !HouseZone.IsNear(me.transform.position);
        }

        private void Give(List<AchievementId> earned)
        {
            foreach (var id in earned)
            {
                // Already granted this run: skip, so the sink or Steam is not called again.
                if (!thisRun.Add(id)) continue;
                if (!Earned.Contains(id)) Earned.Add(id);
                if (Sink != null) Sink(id);
                else SteamAchievements.Unlock(id);
            }
        }
    }
}
