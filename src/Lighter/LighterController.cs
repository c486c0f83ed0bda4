using System;
using System.Collections.Generic;
using Husk.Core;
using Husk.Figure;
using Husk.Player;
using Husk.UI;
using Husk.World;
using UnityEngine;

namespace Husk.Lighter
{
    /// <summary>
    /// The lighter: toggled on and off, fuel that drains while it is on, and
    /// a flame that lights the room.
    ///
    /// Living mechanical states (the lighter loses the flame as it runs out):
    ///   - Empty: a flick does nothing.
    ///   - Low: the flame sputters, flickers harder, and a flick sometimes
    ///     fails. The third flick always lights, so it is never a soft lock.
    ///   - Burning (holding right mouse): brighter, and drains faster.
    ///   - Sprinting while lit: it can go out.
    /// </summary>
    public class LighterController : MonoBehaviour
    {
        [SerializeField] private LighterTuning tuning;
        [SerializeField] private LighterFlame flame;
        [SerializeField] private InputReader input;
        [SerializeField] private PlayerController player;

        public LighterFuel Fuel { get; private set; }
        public bool IsLit { get; private set; }
        public bool IsBurning { get; private set; }

        /// <summary>The spray can's remaining fuel, in seconds.</summary>
        public float SpraySeconds { get; private set; }

        /// <summary>
        /// How much spray is left, for the HUD.
        /// </summary>
        public float SprayFraction => Mathf.Clamp01(SpraySeconds / Mathf.Max(0.01f, tuning.maxSpraySeconds));
        /// <summary>
        /// Spraying needs IsBurning, so it only happens while lit with burn held, and never while
        /// the other hand is busy.
        /// </summary>
        public bool IsSpraying => IsBurning && SpraySeconds > 0f && !OffHandBusy;

        /// <summary>
        /// The other hand carries something else, so the can does not spray.
        /// </summary>
        public bool OffHandBusy { get; set; }

        public event Action Ignited;
        public event Action FlickFailed;
        /// <summary>The argument is false when the player turned it off.</summary>
        public event Action<bool> Extinguished;

        private int failedFlicks;
        private bool blocked;
        private bool stowed;
        private Renderer[] ownLooks;

        public bool Blocked
        {
            get => blocked;
            // Blocking blows the flame out; unblocking does not relight it.
            set { blocked = value; if (value) BlowOut(); }
        }

        /// <summary>
        /// While stowed the lighter is blown out and its own renderers are
        /// hidden; they are shown again when it is taken out.
        /// </summary>
        public bool Stowed
        {
            get => stowed;
            set
            {
                // Without this guard a second hide would clear the list of renderers to restore.
                if (stowed == value) return;
                stowed = value;
                if (value)
                {
                    BlowOut();
                    // Only renderers that were enabled are recorded, so ones already off stay off
                    // when the lighter is taken out.
                    hidden.Clear();
                    if (ownLooks != null)
                        foreach (var r in ownLooks)
                            if (r != null && r.enabled) { r.enabled = false; hidden.Add(r); }
                }
                else
                {
                    foreach (var r in hidden) if (r != null) r.enabled = true;
                    hidden.Clear();
                }
            }
        }

        private readonly List<Renderer> hidden = new List<Renderer>();

        public bool IsLowOnFuel => Fuel.IsLow(tuning.lowFuelFraction);
        public LighterTuning Tuning => tuning;

        void Awake()
        {
            Fuel = new LighterFuel(tuning.fuelSeconds);
            // Inactive children are included, so their renderers are hidden and restored too.
            ownLooks = GetComponentsInChildren<Renderer>(true);
            if (GetComponent<LighterOutdoorLook>() == null) gameObject.AddComponent<LighterOutdoorLook>();
        }

        void Start()
        {
            // A lighter that starts empty is never lit at start, even with startLit set.
            if (tuning.startLit && !Fuel.IsEmpty)
            {
                SetLit(true, byItself: false);
            }
        }

        void Update()
        {
            // The toggle needs a locked cursor and play, so clicks in menus never flick the
            // lighter.
            if (input != null && input.LighterTogglePressedThisFrame
                && UnityEngine.Cursor.lockState == CursorLockMode.Locked
                && GameManager.IsPlaying && !blocked && !stowed)
            {
                TryToggle();
            }

            // Recomputed every frame before the spray and fuel drain, so both use this frame's
            // burn state.
            IsBurning = IsLit && input != null && input.BurnHeld
                        && GameManager.IsPlaying && !blocked && !stowed;

            if (IsSpraying)
            {
                SpraySeconds = Mathf.Max(0f, SpraySeconds - Time.deltaTime);
            }

            if (IsLit)
            {
                // While spraying, the spray multiplier replaces the burn multiplier rather than
                // stacking. With the defaults, spraying drains 2x and a plain burn drains 4x.
                Fuel.Drain(Time.deltaTime, IsBurning, IsSpraying ? tuning.sprayDrainMultiplier : tuning.burnDrainMultiplier);

                // Only one cause puts the flame out per frame, and running empty is checked first.
                if (Fuel.IsEmpty)
                {
                    SetLit(false, byItself: true);
                }
                else if (IsLowOnFuel && Chance(tuning.lowFuelDieChancePerSecond))
                {
                    SetLit(false, byItself: true);
                }
                else if (player != null && player.IsSprinting && Chance(tuning.sprintBlowOutChancePerSecond))
                {
                    // Running blows the flame out; the flick has to be made
                    // again after the run.
                    SetLit(false, byItself: true);
                }
            }

            if (flame != null)
            {
                flame.SetState(IsLit, IsBurning, Fuel.Fraction);
            }

            HintAboutTheFigure();
        }

        /// <summary>
        /// How near the figure must be for the hint that the bare flame does
        /// nothing to it.
        /// </summary>
        public const float FigureHintReach = 5f;
        public const string FigureHint = "The bare flame does nothing to it. Only the spray can's fire drives it off.";
        private float nextFigureHint, nextFigureLook;
        private FigureDirector figure;

        private void HintAboutTheFigure()
        {
            // Runs only while burning without spraying, and at most once every 30 unscaled
            // seconds.
            if (!IsBurning || IsSpraying || input == null || Time.unscaledTime < nextFigureHint) return;
            if (figure == null && Time.unscaledTime >= nextFigureLook)
            {
                // While no FigureDirector is found, the scene is searched at most every 2 seconds.
                nextFigureLook = Time.unscaledTime + 2f;
                figure = FindAnyObjectByType<FigureDirector>();
            }
            if (figure == null || !figure.IsInTheHouse
                || Vector3.Distance(figure.transform.position, transform.position) > FigureHintReach) return;
            nextFigureHint = Time.unscaledTime + 30f;
            PlayerNotice.Show(FigureHint, 5f);
        }

        public void TryToggle()
        {
            if (stowed) return;
            if (IsLit)
            {
                SetLit(false, byItself: false);
                return;
            }

            // failedFlicks counts failures since the last ignition, and SetLit resets it. This is
            // what makes the third flick light.
            bool ignites = LighterIgnition.Succeeds(
                Fuel.IsEmpty, IsLowOnFuel, tuning.lowFuelIgniteChance, failedFlicks, UnityEngine.Random.value);

            if (ignites)
            {
                SetLit(true, byItself: false);
            }
            else
            {
                failedFlicks++;
                FlickFailed?.Invoke();
            }
        }

        /// <summary>
        /// Fill the spray can, capped at what the can holds.
        /// </summary>
        public void AddSpray(float seconds)
        {
            if (seconds <= 0f) return;
            // Zero or negative amounts are ignored, and the total never exceeds maxSpraySeconds.
            SpraySeconds = Mathf.Min(tuning.maxSpraySeconds, SpraySeconds + seconds);
        }

        /// <summary>
        /// Restores the fuel and spray a carried lighter had; NaN or negative
        /// values leave the current amount alone.
        /// </summary>
        public void RestoreCarried(float fuelSeconds, float spraySeconds)
        {
            // A NaN or negative value keeps the current amount. Fuel.Set clamps the rest to the
            // capacity.
            if (!float.IsNaN(fuelSeconds) && fuelSeconds >= 0f) Fuel.Set(fuelSeconds);
            if (!float.IsNaN(spraySeconds) && spraySeconds >= 0f)
                SpraySeconds = Mathf.Min(tuning.maxSpraySeconds, spraySeconds);
        }

        public void BlowOut()
        {
            if (IsLit)
            {
                SetLit(false, byItself: true);
            }
        }

        private void SetLit(bool lit, bool byItself)
        {
            // Events fire only on a real change, so a repeated off never raises Extinguished
            // twice.
            if (IsLit == lit) return;
            IsLit = lit;

            if (lit)
            {
                failedFlicks = 0;
                Ignited?.Invoke();
            }
            else
            {
                // Burning is cleared right away so nothing later in the frame sees a burning but
                // unlit lighter.
                IsBurning = false;
                Extinguished?.Invoke(byItself);
            }
        }

        /// <summary>
        /// Per-second chance to a chance for this frame, for events that roll once a frame.
        /// </summary>
        private static bool Chance(float perSecond)
        {
            // At 60 fps, 0.05 per second becomes about 0.00083 per frame. The chance is only close
            // to the per-second figure while perSecond * dt is small; at or above 1 it always
            // fires.
            return UnityEngine.Random.value < perSecond * Time.deltaTime;
        }
    }
}
