using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Net;
using Husk.Audio;
using Husk.Items;
using Husk.Player;
using Husk.Lighter;
using Husk.UI;
using Husk.World;

namespace Husk.Core
{
    /// <summary>
    /// The game as a whole: what has been found, whether the player is walking,
    /// reading, paused, dying or away, and which ending this run is heading for.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }

        public GameState State { get; private set; } = GameState.Playing;
        public int ItemsFound => found.Count;
        public int ItemsDiscovered => discovered.Count;
        /// <summary>
        /// The count of distinct items needed is fixed at 8, here and in the co-op news line.
        /// </summary>
        public bool AllItemsFound => ItemsFound >= GameInfo.TotalItems;
        public bool Has(ItemId id) => found.Contains(id);
        public bool Discovered(ItemId id) => discovered.Contains(id);

        public ItemCatalog Catalog => catalog;
        public ItemsTuning Tuning => tuning;
        public DiaryBook Diary => diary;

        public ItemId CurrentItem { get; private set; }

        /// <summary>
        /// Needs no parts until SetUpPlane is called for the run.
        /// </summary>
        public PlaneRules Plane { get; private set; } = new PlaneRules(0);

        /// <summary>How many parts this run's plane needs.</summary>
        public void SetUpPlane(int partsNeeded)
        {
            Plane = new PlaneRules(partsNeeded);
        }
        /// <summary>Set when the exit door first opens, and never reset.</summary>
        public bool FrontDoorOpened { get; private set; }

        /// <summary>Whether the house is awake for the players near it; true when
        /// there is no game manager.</summary>
        public static bool HouseActive => Instance == null || Instance.houseActive;

        bool houseActive = true;
        float houseCheckAt = -1f;

        public DeathCause Cause { get; private set; }

        [Header("Death sequence")]
        [Tooltip("Seconds the stalks take to close over the screen.")]
        [SerializeField] float deathWrapSeconds = 1.3f;
        [Tooltip("Seconds of black silence before the final sound and the death screen.")]
        [SerializeField] float deathSilenceSeconds = 1.4f;

        /// <summary>How far the screen has wrapped over while dying, 0 to 1.</summary>
        public float DeathWrap => State == GameState.Dying
            ? Mathf.Clamp01(deathTimer / Mathf.Max(0.01f, deathWrapSeconds))
            : 0f;

        [SerializeField] ItemsTuning tuning;
        [SerializeField] DiaryBook diary;
        [SerializeField] ItemCatalog catalog;
        [Tooltip("This object's own InputReader. Used for Esc (pause) and E (put the page away).")]
        [SerializeField] InputReader input;

        float deathTimer;
        Door exitDoor;
        bool escaping;
        float escapeTimer;

        readonly HashSet<ItemId> found = new();
        readonly HashSet<ItemId> discovered = new();

        /// <summary>True while a co-op network is running.</summary>
        public static bool Online => CoopNetwork.Instance != null;

        /// <summary>Set, with <see cref="Time.timeScale"/>, while waiting for everyone
        /// to load.</summary>
        bool heldForEveryone;

        /// <summary>Online, until the co-op run exists.</summary>
        public static bool WaitingForEveryone =>
            Online && Instance != null && CoopRun.Instance == null;

        void HoldForEveryone()
        {
            bool hold = WaitingForEveryone;
            // Acts only when the wait begins or ends. Otherwise it would overwrite, every frame,
            // the time scale SetState chose.
            if (hold == heldForEveryone) return;
            heldForEveryone = hold;
            AudioListener.pause = hold;
            Time.timeScale = hold ? 0f : 1f;
            if (!hold) Debug.Log("[HUSK co-op] Everyone has loaded the house: the run begins.");
        }

        /// <summary>What the host decided, when the game ends.</summary>
        public RunOutcome CoopOutcome { get; private set; }
        public bool CoopGotOut { get; private set; }

        public string CurrentPageText { get; private set; } = "";
        string news = "";
        float newsAt = -99f;

        /// <summary>The latest news, for five seconds after it happened.</summary>
        public string News => Time.unscaledTime - newsAt < 5f ? news : "";

        public event Action<GameState> StateChanged;
        public event Action<int> ItemCollected;
        public event Action<int> ItemLost;

        public float EscapeFade
        {
            get
            {
                if (!escaping) return 0f;
                return Mathf.Clamp01(escapeTimer / Mathf.Max(0.01f, tuning.escapeFadeSeconds));
            }
        }

        public bool IsEscaping => escaping;

        int stateChangedFrame = -1;

        /// <summary>
        /// Whether state is really "Playing" and not being held on Time.timeScale while waiting for everyone.
        /// </summary>
        public static bool IsPlaying =>
            Instance == null || (Instance.State == GameState.Playing && !Instance.heldForEveryone);

        public static bool ChangedStateThisFrame =>
            Instance != null && Instance.stateChangedFrame == UnityEngine.Time.frameCount;

        public static float FullVolume => GameSettings.Volume;

        void Awake()
        {
            // The newest manager takes over. Time scale, volume and audio pause are reset so the
            // run does not start with values left by a scene that ended paused or dying.
            Instance = this; 
            Time.timeScale = 1f;
            AudioListener.volume = FullVolume;
            State = GameState.Playing;
            AudioListener.pause = false;
            HoldForEveryone();
        }

        void Start()
        {
            // Only one exit door is kept. With several, which one wins depends on the unsorted
            // search order.
            foreach (Door door in FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                if (door.isExit) exitDoor = door;
            }

            if (exitDoor != null)
                exitDoor.Opened += OnExitDoorOpened;

            TellTheFrontDoor();
            ApplyCursor();
            PlaneSite.MakeFor(this);
        }

        void OnDestroy()
        {
            if (exitDoor != null) exitDoor.Opened -= OnExitDoorOpened;
            // Only the current manager restores time and audio, so a manager replaced by a newer
            // one cannot undo its settings.
            if (Instance == this)
            {
                Instance = null;
                Time.timeScale = 1f;
                AudioListener.volume = FullVolume;
                AudioListener.pause = false;
            }
        }

        /// <summary>Online, from every spawned player; offline, from the local player.</summary>
        void RefreshHouseActive()
        {
            // Uses the unscaled clock so the check keeps running while time is frozen in menus.
            if (UnityEngine.Time.unscaledTime < houseCheckAt) return;
            // Four times a second, by the unscaled clock.
            houseCheckAt = UnityEngine.Time.unscaledTime + 0.25f;
            using (Core.FrameSpikeLog.Timed("GameManager: is the house awake"))
            {
                var where = new System.Collections.Generic.List<Vector3>(2);
                if (Online)
                {
                    // Online, only spawned players count; a player still joining does not keep the
                    // house awake.
                    foreach (var friend in FindObjectsByType<Net.NetPlayer>(FindObjectsSortMode.None))
                        if (friend.IsSpawned) where.Add(friend.transform.position);
                }
                else
                {
                    var local = LocalPlayer.Controller;
                    if (local != null) where.Add(local.transform.position);
                }
                houseActive = HouseZone.ShouldBeAwake(where);
            }
        }

        void Update()
        {
            HoldForEveryone();
            // While waiting for everyone, nothing else runs: no death timer, no escape fade, no
            // Esc.
            if (heldForEveryone) return;

            RefreshHouseActive();

            if (State == GameState.Dying)
            {
                deathTimer += Time.unscaledDeltaTime;
                // Volume falls with the wrap: halfway through a 1.3 s wrap it is at half.
                AudioListener.volume = FullVolume * (1f - DeathWrap);
                // With the defaults, the death screen comes 2.7 s after dying begins: 1.3 s of
                // wrap and 1.4 s of silence.
                if (deathTimer >= deathWrapSeconds + deathSilenceSeconds)
                {
                    // Everything goes quiet, then one last thud, and the death screen.
                    foreach (var s in FindObjectsByType<AudioSource>(FindObjectsSortMode.None)) s.Stop();
                    AudioListener.volume = FullVolume;
                    gameObject.AddComponent<AudioSource>()
                              .PlayOneShot(ProceduralAudio.Thud("FinalThud", seed: 301), 0.9f);
                    SetState(GameState.Dead);
                }
                return;
            }

            // Online, time keeps running for everyone, so the fade goes on through this player's
            // pause menu or page. Offline, it advances only while playing.
            if (escaping && (State == GameState.Playing ||
                Online && (State == GameState.Paused || State == GameState.Reading)))
            {
                escapeTimer += Time.unscaledDeltaTime;
                if (escapeTimer >= tuning.escapeFadeSeconds)
                    SetState(GameState.Won);
                return;
            }

            // Input is skipped on the frame the state changed, so the press that opened a page or
            // paused does not act again at once.
            if (input == null || Time.frameCount == stateChangedFrame) return;

            // Esc pauses and resumes, or puts the page away; not while one of the
            // screens that use it for themselves is open, and never on a dedicated
            // server, which has no player at it to pause for.
            if (input.PausePressedThisFrame && !Husk.Cards.CardTable.BlocksEscape && !ReportForm.BlocksEscape && !SettingsScreen.BlocksEscape && !TestsScreen.BlocksEscape && (State == GameState.Reading || !TradeScreen.BlocksEscape)
                && !CoopLaunch.IsDedicatedServer)
            {
                if (State == GameState.Playing) SetState(GameState.Paused);
                else if (State == GameState.Paused) SetState(GameState.Playing);
                else if (State == GameState.Reading) CloseReading();
            }
            else if (State == GameState.Reading && input.InteractPressedThisFrame)
            {
                CloseReading();
            }
        }

        /// <summary>Tells the front door what it is still waiting for.</summary>
        void TellTheFrontDoor()
        {
            if (exitDoor != null && catalog != null)
                exitDoor.lockedPrompt = catalog.DoorSays(Has);
        }

        /// <summary>False when the thing is not taken: not playing, already held, or the
        /// bag is full. Then it stays where it is.</summary>
        public bool CollectItem(ItemId id)
        {
            // A thing already found is refused before the bag is touched.
            if (State != GameState.Playing || found.Contains(id)) return false;

            var bag = Bag.Mine;
            // If the bag already holds it, it is not added again. A negative result from Add means
            // the bag is full.
            if (!bag.Has(ThingKind.HouseItem, (int)id)
                && bag.Add(BagThing.Item(id)) < 0)
            {
                Husk.UI.PlayerNotice.Show(Texts.F("Your bag is full. Drop something first (hold {0}).", Husk.Core.KeyBindings.Key(GameKey.Bag)), 3f);
                return false;
            }

            found.Add(id);
            // Discovered is never cleared, so only the first pickup of a thing shows its page.
            // Later pickups get a short notice.
            bool first = discovered.Add(id);
            TellTheFrontDoor();
            // The door unlocks when the eighth distinct thing is held.
            if (AllItemsFound && exitDoor != null) exitDoor.Unlock();

            if (!first)
            {
                Husk.UI.PlayerNotice.Show(Texts.F("Picked up: {0}", ItemName(id)), 3f);
                return true;
            }

            CurrentItem = id;
            CurrentPageText = catalog != null ? catalog.FoundText(id) : "";
            if (id == ItemId.Note && diary != null)
                CurrentPageText = (diary.Text(int.MaxValue) + "\n\n" + CurrentPageText).Trim();

            ItemCollected?.Invoke(ItemsDiscovered);
            SetState(GameState.Reading);
            return true;
        }

        public void LoseItem(ItemId id)
        {
            // Once the front door has opened, losses are ignored, so the count and the door stay
            // as they are.
            if (FrontDoorOpened || !found.Remove(id)) return;
            AfterLosing();
        }

        /// <summary>A drop reported over the network; news only when someone else
        /// dropped it.</summary>
        public void CoopItemLost(ItemId id, string who, bool mine)
        {
            if (FrontDoorOpened || !found.Remove(id)) return;
            AfterLosing();
            if (mine) return;
            news = Texts.F("{0} dropped {1}.", who, catalog != null ? catalog.The(id) : id.ToString());
            newsAt = Time.unscaledTime;
        }

        void AfterLosing()
        {
            TellTheFrontDoor();
            // An open door is left open. Otherwise it is locked again while any of the eight is
            // missing.
            if (!FrontDoorOpened && !AllItemsFound && exitDoor != null && !exitDoor.IsOpen)
                exitDoor.locked = true;   // It won't open again until it's all back
            ItemLost?.Invoke(ItemsFound);
        }

        string ItemName(ItemId id) => catalog != null ? catalog.Name(id) : id.ToString();

        /// <summary>A finding reported over the network, with the ordinary result screen.</summary>
        public void CoopItemFound(ItemId id, string finder, bool mine)
        {
            // A repeated report of the same finding is ignored.
            if (!found.Add(id)) return;
            bool first = discovered.Add(id);
            if (first) ItemCollected?.Invoke(ItemsDiscovered);
            TellTheFrontDoor();
            if (AllItemsFound && exitDoor != null) exitDoor.Unlock();

            string thing = catalog != null ? catalog.Name(id) : id.ToString();
            if (!mine)
            {
                news = Texts.F(first ? "{0} found {1}. ({2} / {3})" : "{0} picked up {1}. ({2} / {3})",
                    finder, catalog != null ? catalog.The(id) : thing, ItemsFound, GameInfo.TotalItems);
                newsAt = Time.unscaledTime;
                return;
            }
            if (!first)
            {
                Husk.UI.PlayerNotice.Show(Texts.F("Picked up: {0}", thing), 3f);
                return;
            }
            // Not while something else is open.
            if (State != GameState.Playing) return;
            CurrentItem = id;
            CurrentPageText = catalog != null ? catalog.FoundText(id) : "";
            if (id == ItemId.Note && diary != null)
                CurrentPageText = (diary.Text(int.MaxValue) + "\n\n" + CurrentPageText).Trim();
            SetState(GameState.Reading);
        }

        /// <summary>Takes over a thing that was already held when joining, without
        /// showing its page.</summary>
        public void CoopCatchUp(ItemId id)
        {
            // Marked as discovered even when already found, so its page will not be shown on a
            // later pickup.
            discovered.Add(id);
            if (!found.Add(id)) return;
            ItemCollected?.Invoke(ItemsDiscovered);
            TellTheFrontDoor();
            if (AllItemsFound && exitDoor != null) exitDoor.Unlock();
        }

        /// <summary>The run is escaped over the network: the fade starts here too.</summary>
        public void CoopEscaped()
        {
            // Only the first escape report starts the fade.
            if (CoopGotOut) return;
            CoopGotOut = true;
            if (State == GameState.Reading) CloseReading();
            escaping = true; escapeTimer = 0f;
        }

        /// <summary>The ending the host decided (<see cref="RunOutcome"/>).</summary>
        public void CoopRunOver(RunOutcome outcome)
        {
            CoopOutcome = outcome;
            CurrentPageText = "";
            AudioListener.volume = FullVolume;
            // Any outcome other than Escaped ends in the death screen.
            SetState(outcome == RunOutcome.Escaped
                ? GameState.Won
                : GameState.Dead);
        }

        public void CloseReading()
        {
            if (State != GameState.Reading) return;
            CurrentPageText = "";
            SetState(GameState.Playing);
        }

        public void Pause()
        {
            if (State == GameState.Playing) SetState(GameState.Paused);
        }

        public void Resume()
        {
            if (State == GameState.Paused) SetState(GameState.Playing);
        }

        /// <summary>
        /// The lighter blows out and the dying sequence begins. Offline only.
        /// </summary>
        public void BeginDeath(DeathCause cause = DeathCause.Corn)
        {
            if (Online) return;
            // No death during the escape fade, or outside plain play.
            if (State != GameState.Playing || escaping) return;

            var lighter = LocalPlayer.Lighter;
            if (lighter != null) lighter.BlowOut();
            deathTimer = 0f;
            Cause = cause;
            SetState(GameState.Dying);
        }

        public void Die()
        {
            // From Paused, Won or Dead, nothing happens.
            if (State == GameState.Playing || State == GameState.Reading || State == GameState.Dying)
            { AudioListener.volume = FullVolume; SetState(GameState.Dead); }
        }

        void OnExitDoorOpened()
        {
            // Runs only the first time the door opens, so the house items are taken from the bag
            // once.
            if (FrontDoorOpened) return;
            FrontDoorOpened = true;
            news = "The front door is open.";
            newsAt = Time.unscaledTime;
            UseUpTheEightOnTheDoor();
        }

        /// <summary>The front door keeps the house items: they are taken out of the bag.</summary>
        void UseUpTheEightOnTheDoor()
        {
            var bag = Bag.Mine;
            int used = 0;
            for (int i = 0; i < bag.Spaces; i++)
                if (bag[i].kind == ThingKind.HouseItem) { bag.Take(i); used++; }
            if (used > 0)
                Husk.UI.PlayerNotice.Show("The eight things stay with the front door. Your bag has room again.", 5f);
        }

        /// <summary>Starts the escape fade. Offline only.</summary>
        public void FlyAway()
        {
            if (Online) return;
            if (State == GameState.Playing && !escaping)
            {
                escaping = true;
                escapeTimer = 0f;
            }
        }

        /// <summary>Flies away if the plane has what it needs.</summary>
        public bool TryFlyAway()
        {
            if (!Plane.CanFly) return false;
            FlyAway();
            return true;
        }

        /// <summary>Sets the news line.</summary>
        public void Say(string line)
        {
            news = line;
            newsAt = Time.unscaledTime;
        }

        public void Retry()
        {
            // Online, leaving the network takes the place of reloading the scene.
            if (Online) { CoopNetwork.Instance.Leave(null); return; }
            Time.timeScale = 1f;
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        }
        public void GoToMainMenu()
        {
            if (Online) { CoopNetwork.Instance.Leave(null); return; }
            Time.timeScale = 1f;
            SceneManager.LoadScene(MainMenuScene);
        }

        public const string MansionScene = "Mansion";
        public const string MainMenuScene = "MainMenu";

        void SetState(GameState next)
        {
            // Setting the same state raises no event and does not stamp the frame.
            if (State == next) return;
            State = next;
            stateChangedFrame = Time.frameCount;
            // Frozen while waiting for everyone. Online, time always runs for the others. Offline,
            // it runs only while playing or dying, and reading, pausing, winning and death freeze
            // it.
            Time.timeScale = WaitingForEveryone
                                ? 0f
                : Online || next == GameState.Playing || next == GameState.Dying ? 1f : 0f;
            ApplyCursor();
            StateChanged?.Invoke(next);
        }

        void ApplyCursor()
        {
            // The cursor is locked only while the view is under the player's control, that is
            // while playing or dying.
            bool playing = State is GameState.Playing or GameState.Dying;
            Cursor.lockState = playing ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !playing;
        }
    }
}
