using UnityEngine;
using System;
using Husk.Core;
using Husk.Items;
using Husk.World;

namespace Husk.Player
{
    /// <summary>
    /// First-person controller built on CharacterController.
    /// Keyboard, mouse and gamepad are all read through InputReader -- this
    /// class only ever asks for intent (move, look, sprint, jump).
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    [RequireComponent(typeof(InputReader))]
    public class PlayerController : MonoBehaviour
    {
        [SerializeField] private PlayerTuning tuning;
        [Tooltip("Child object that holds the camera. It pitches up/down and bobs.")]
        [SerializeField] private Transform head;

        // --- live state, readable by other systems (sanity, FX, camera) ---

        /// <summary>
        /// How fast the player is allowed to go, as a fraction of normal.
        /// Poison (and anything else that needs it later) dials this down
        /// instead of fighting with every caller of `tuning.walkSpeed`.
        /// </summary>
        public float MoveScale { get; set; } = 1f;

        public bool IsSprinting { get; private set; }
        public bool IsCrouching { get; private set; }
        public bool IsGrounded { get; private set; }
        public float PlanarSpeed => planarVelocity.magnitude;
        public float VerticalSpeed => verticalSpeed;
        public float StaminaFraction => stamina.Fraction;

        /// <summary>
        /// The ceiling the meter refills to. Lowering it is how exhaustion
        /// works -- so there is exactly one place to see when the player can
        /// sprint again.
        /// </summary>
        public float StaminaCap
        {
            get { return stamina == null ? 1f : stamina.Cap; }
            set { if (stamina != null) stamina.Cap = value; }
        }
        public PlayerTuning Tuning => tuning;

        // --- items ---

        /// <summary>Refills the stamina meter by the given share.</summary>
        public void RestoreStamina(float share)
        {
            if (stamina != null) stamina.Refill(share);
        }

        /// <summary>
        /// Locked to the ground, but the mouse still reaches the camera.
        /// Used while being carried.
        /// </summary>
        public bool LookOnly { get; set; }

        /// <summary>
        /// An extra rotation applied to the head on top of the player's own look.
        /// </summary>
        public Vector3 Jolt { get; set; }

        /// <summary>The ladder being climbed, or engaged with. Null otherwise.</summary>
        public Ladder ClimbingLadder =>
            (motion == Motion.Ladder || motion == Motion.LadderOn || motion == Motion.LadderOff)
                ? ladder : null;

        public bool IsClimbing => ClimbingLadder != null;

        /// <summary>True while the player is being walked over a wall.</summary>
        public bool IsVaulting => motion == Motion.Vault;

        /// <summary>
        /// Progress along the ladder (0 = foot), in metres. A value going down
        /// means descending.
        /// </summary>
        public float LadderAlong => along;

        /// <summary>The last jump that was refused, and why.</summary>
        public JumpRules.Refusal LastJumpRefusal { get; private set; }

        /// <summary>Jumps and vaults, counted so the achievements can be checked.</summary>
        public int JumpsTaken { get; private set; }
        public int VaultsTaken { get; private set; }

        // --- internals ---
        private CharacterController body;
        private InputReader input;
        private Stamina stamina;

        private float pitch;          // camera up/down, kept separate from body
        private float verticalSpeed;  // gravity + jump accumulator
        private Vector3 planarVelocity;
        private float currentHeight;
        private float bobTravel;

        // --- scripted movement (vaulting over a wall, climbing a ladder) ---
        // The player stops being driven by the key directions and is walked
        // along a path whose end is already known.
        private enum Motion { Walk, Vault, LadderOn, Ladder, LadderOff }
        private Motion motion = Motion.Walk;
        private float letGoAt = -10f;
        private float motionTime;        // seconds into the current path
        private Vector3 moveFrom, moveTo;
        private float vaultTop;          // wall height, metres
        private float vaultLanding;      // net height change of the vault, metres
        private Quaternion turnFrom, turnTo;
        private Ladder ladder;
        private float along;             // climb: along the rail, metres
        private float climbedSinceStep;
        private Ladder lastLetGo;        // so the ladder you just let go of
        private float climbStartedAt = float.MaxValue;  // ...doesn't grab you again at once

        // --- falling ---
        // How far the current airborne stretch has taken us, so damage looks at
        // the whole drop and not the last impulse.
        private float airborne;
        /// <summary>The hardest the fall got, in m/s.</summary>
        private float fastestFall;
        /// <summary>The height the current airborne stretch started from.</summary>
        private float fallTop;
        /// <summary>Metres dropped on the last landing.</summary>
        public float LastDrop { get; private set; }
        public event Action<float> Landed;   // m/s of fall, at the moment of landing
        public event Action<float> FellFrom;  // metres dropped, on any landing with a drop
        public event Action ClimbStep;        // one step's worth of distance climbed
        public event Action ClimbedToTheTop;  // a climb that counts, finished over the top
        private Vector3 lastFeet;
        private float sinceJump = 10f;   // seconds since the last one, so they don't stack

        /// <summary>
        /// True while a menu is open. GameManager.IsPlaying is the source of
        /// truth; this is read once at the top of each Update.
        /// </summary>
        private bool menuOpen;

        private void Awake()
        {
            body = GetComponent<CharacterController>();
            input = GetComponent<InputReader>();
            stamina = new Stamina(tuning.staminaSeconds, tuning.staminaRegenPerSecond,
                                  tuning.staminaRegenDelay, tuning.staminaRecoverFraction);
            currentHeight = tuning.standHeight;
            ApplyHeight();
        }

        private void Start()
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>
        /// Let go of anything, so nothing is left switched off if it is pulled away.
        ///
        /// A ladder or vault has the controller disabled while they are scripted;
        /// if that ends some other way, the controller would otherwise come back
        /// disabled.
        /// </summary>
        private void OnDisable()
        {
            if (motion != Motion.Walk)
            {
                motion = Motion.Walk;
                ladder = null;
                // body can be null if this runs before Awake has assigned it.
                if (body != null) body.enabled = true;
            }
        }

        private void Update()
        {
            menuOpen = !GameManager.IsPlaying;
            // Offline, an open menu freezes look, movement and fall tracking alike. Online, the
            // body keeps being simulated below, but input is ignored.
            if (menuOpen && !BodyGoesOnUnderTheMenu) return;

            // Backstop only: GameManager normally owns the pause toggle, and it
            // locks/shows the cursor itself.
            if (GameManager.Instance == null && input.PausePressedThisFrame)
            {
                bool locked = Cursor.lockState == CursorLockMode.Locked;
                Cursor.lockState = locked ? CursorLockMode.None : CursorLockMode.Locked;
                Cursor.visible = locked;
            }

            sinceJump += UnityEngine.Time.deltaTime;

            // While a menu is up, the camera has nothing to do with the mouse.
            if (!menuOpen) Look();

            // Scripted paths skip the ground check, crouch, Move and landing watch. Fall measuring
            // is therefore paused and is reset by ForgetTheFall or EndPath.
            if (motion != Motion.Walk)
            {
                ScriptedMove();
                HeadBob();
                return;
            }

            IsGrounded = CheckGround();
            Crouch();
            Move();
            WatchForLanding();
            HeadBob();
        }

        private void Look()
        {
            if (Cursor.lockState != CursorLockMode.Locked) return;
            // While stepping on or off a ladder the rotation is slerped every frame, so neither
            // yaw nor pitch is taken from input then.
            if (motion == Motion.LadderOn || motion == Motion.LadderOff) return;

            // Mouse input is per-frame motion and is *not* scaled by Time.deltaTime;
            // a gamepad stick is a held state, so it is -- and the two are combined
            // here only in this one place.
            Vector2 look = (input.LookMouse * tuning.mouseSensitivity
                            + input.LookStick * (tuning.stickLookSpeed * Time.deltaTime))
                           * GameSettings.MouseSensitivity;

            transform.Rotate(0f, look.x, 0f);

            bool flip = tuning.invertY != GameSettings.InvertY;  // inverting twice cancels out
            // Unity pitches down for positive x, so the unflipped case subtracts upward input to
            // look up.
            pitch += flip ? look.y : -look.y;
            // maxPitch is expected to be positive. The limit is symmetric up and down.
            pitch = Mathf.Clamp(pitch, -tuning.maxPitch, tuning.maxPitch);
        }

        /// <summary>
        /// In an online run a pause or reading menu does not stop the world,
        /// so the body keeps being simulated underneath it.
        /// </summary>
        private static bool BodyGoesOnUnderTheMenu
        {
            get
            {
                var gm = GameManager.Instance;
                // A zero timescale means the world really is stopped, so nothing runs.
                if (gm == null || !GameManager.Online || GameManager.WaitingForEveryone
                    || Time.timeScale <= 0f) return false;

                return gm.State == GameState.Paused || gm.State == GameState.Reading;
            }
        }

        private void Crouch()
        {
            // Holding Crouch is the state; releasing it stands back up.
            // Under a menu the current state is kept, and LookOnly forces a crouch.
            bool crouching = (menuOpen ? IsCrouching : input.CrouchHeld) || LookOnly;

            // Don't stand up into a ceiling or a rock.
            if (!crouching && IsCrouching && !HasHeadroom()) crouching = true;

            IsCrouching = crouching;

            float target = IsCrouching ? tuning.crouchHeight : tuning.standHeight;
            // Height eases linearly. From 1.8 m to 1.0 m at crouchLerpSpeed 4, the change takes
            // 0.2 s.
            currentHeight = Mathf.MoveTowards(currentHeight, target,
                                              tuning.crouchLerpSpeed * Time.deltaTime);
            ApplyHeight();
        }

        private bool CheckGround()
        {
            // A short sphere cast down from just above the feet.
            float radius = body.radius * 0.9f;
            Vector3 feet = transform.position + Vector3.up * (radius + 0.1f);
            return Physics.SphereCast(feet, radius, Vector3.down,
                                      out _, 0.2f, ~0, QueryTriggerInteraction.Ignore);
        }

        private bool HasHeadroom()
        {
            float radius = body.radius * 0.95f;
            // The sphere's top sits at the current capsule top. It sweeps what standing would add
            // plus 0.05 m, e.g. 1.8 - 1.0 + 0.05 = 0.85 m.
            Vector3 head = transform.position + Vector3.up * (currentHeight - radius);
            float distance = tuning.standHeight - currentHeight + 0.05f;
            return !Physics.SphereCast(head, radius, Vector3.up,
                                       out _, distance, ~0, QueryTriggerInteraction.Ignore);
        }

        private void ApplyHeight()
        {
            // Keep the bottom of the capsule at floor level for any height.
            body.height = currentHeight;
            body.center = new Vector3(0f, currentHeight * 0.5f, 0f);
        }

        private void Move()
        {
            // Normalised so walking diagonally isn't ~41% faster.
            // Any open menu freezes the body too.
            Vector2 wish = LookOnly || menuOpen ? Vector2.zero
                         : Vector2.ClampMagnitude(input.Move, 1f);

            // A 0.1 deadzone on the stick length (0.01 squared).
            bool wishing = wish.sqrMagnitude > 0.01f;

            // Walking forward into a ladder grabs it. While carried, nothing
            // walks onto anything.
            if (IsGrounded && !LookOnly && !input.Held && wish.y > 0.5f
                && TryWalkOntoLadder(wish.y)) return;

            // Needs a forward component above 0.1, so strafing or backing up never sprints.
            bool sprinting = !menuOpen && input.SprintHeld
                          && wishing && wish.y > 0.1f && !IsCrouching && IsGrounded;

            // IsSprinting is whatever the meter reports, not the request, so the meter has the
            // final say.
            IsSprinting = stamina.Tick(Time.deltaTime, sprinting);

            float speed = IsCrouching ? tuning.crouchSpeed
                        : IsSprinting ? tuning.sprintSpeed
                        : tuning.walkSpeed;

            // Dev cheat: running fast.
            speed *= DebugCheats.SpeedMultiplier;

            // Poison slows the body. Scaled here, once, rather than at every caller.
            speed *= Mathf.Clamp01(MoveScale);

            Vector3 wishDir = (transform.right * wish.x + transform.forward * wish.y) * speed;

            float accel = IsGrounded ? 1f : tuning.airControl;
            // The step is scaled by speed, so reaching the wished velocity from rest takes 1 /
            // (acceleration * accel) seconds at any speed. With acceleration 10 that is 0.1 s on
            // the ground, or 0.4 s in the air with airControl 0.25.
            planarVelocity = Vector3.MoveTowards(
                planarVelocity, wishDir,
                tuning.acceleration * speed * accel * Time.deltaTime);

            // Jump first -- otherwise grounded snaps verticalSpeed to -2
            // before we had a chance to apply it.
            if (!menuOpen && input.JumpPressedThisFrame && TryJump()) return;

            // Only a falling or resting speed is snapped, so a take-off speed set by TryJump this
            // frame survives into the move below.
            if (IsGrounded && verticalSpeed < 0f)
                verticalSpeed = -2f;   // keeps us planted on slopes
            verticalSpeed += tuning.gravity * Time.deltaTime;

            Vector3 move = (planarVelocity + Vector3.up * verticalSpeed) * Time.deltaTime;
            CollisionFlags hit = body.Move(move);

            // Hitting a ceiling kills upward speed, so the player does not hang against it until
            // gravity wins.
            if ((hit & CollisionFlags.Above) != 0 && verticalSpeed > 0f)
                verticalSpeed = 0f;
        }

        /// <summary>
        /// Jump uses the same vertical speed CharacterController moves with,
        /// so `jumpHeight` is actually respected. Returns true only when the
        /// jump turned into a vault.
        /// </summary>
        private bool TryJump()
        {
            // `JumpRules` says whether this jump is allowed at all. A player who
            // cannot stand up yet counts as crouched.
            bool cannotStand = currentHeight < tuning.standHeight - 0.05f;
            LastJumpRefusal = JumpRules.CanJump(
                IsGrounded, IsCrouching || cannotStand, LookOnly, input.Held, motion != Motion.Walk, sinceJump, tuning.jumpCooldown);
            if (LastJumpRefusal != JumpRules.Refusal.None) return false;

            // Standing at a wall that can be vaulted turns the jump into a vault.
            if (FindVault(out Vector3 landing, out float top))
            {
                // A vault is a move of its own, with its own stamina cost.
                if (!stamina.TrySpend(tuning.vaultStamina))
                {
                    LastJumpRefusal = JumpRules.Refusal.OutOfBreath;
                    return false;
                }
                StartVault(landing, top);
                return true;
            }

            if (!stamina.TrySpend(tuning.jumpStamina))
            {
                LastJumpRefusal = JumpRules.Refusal.OutOfBreath;
                return false;
            }

            verticalSpeed = JumpRules.TakeOffSpeed(tuning.jumpHeight, tuning.gravity);
            sinceJump = 0f;
            JumpsTaken++;
            // False even on success, so Move goes on to apply gravity and move the body with the
            // new take-off speed this frame.
            return false;
        }

        /// <summary>
        /// The wall the player is facing, if walking over it is allowed.
        ///
        /// The wall must be within the vault height range and thin enough, there
        /// must be ground on the far side, and the body's volume must fit along
        /// the whole path and at the landing.
        /// </summary>
        private bool FindVault(out Vector3 landing, out float top)
        {
            landing = default;
            top = 0f;

            // Flatten the eye direction: the player may be looking down at the wall.
            Vector3 facing = transform.forward;
            facing.y = 0f;
            // A facing that is nearly vertical has no usable flat direction.
            if (facing.sqrMagnitude < 0.0001f) return false;
            facing.Normalize();

            Vector3 feet = transform.position;
            float radius = body.radius;
            float maxHeight = tuning.vaultMaxHeight;

            // The nearest wall face ahead, probed at several heights.
            float reach = float.MaxValue;
            // Any hit at any of these heights counts, so low kerbs and chest-high walls both
            // register. The nearest face wins.
            foreach (float rise in new float[] { 0.25f, 0.5f, 0.8f, 1.1f, 1.4f })
            {
                if (Physics.Raycast(feet + Vector3.up * rise, facing, out RaycastHit probe,
                                    radius + 0.55f, ~0, QueryTriggerInteraction.Ignore)
                    && probe.distance < reach) reach = probe.distance;
            }
            // Nothing within radius + 0.55 m at any probe height means there is nothing to vault.
            if (reach == float.MaxValue) return false;

            // The crest: straight down onto the top of the wall.
            float maxRise = maxHeight + 0.6f;
            // The ray starts maxRise above the feet, 0.05 m past the wall face, and reaches 0.3 m
            // below the feet.
            if (!Physics.Raycast(feet + facing * (reach + 0.05f) + Vector3.up * maxRise,
                                 Vector3.down, out RaycastHit crest,
                                 maxRise + 0.3f, ~0, QueryTriggerInteraction.Ignore))
                return false;

            top = crest.point.y - feet.y;
            if (top < tuning.vaultMinHeight || top > maxHeight) return false;

            // Thickness: step along the top until it drops away.
            float thick = -1f;
            // Walks along the top in 0.05 m steps, from 0.1 m past the face to vaultMaxThickness +
            // 0.15 m past it. thick is the first step where the top is gone or falls more than 0.3
            // m below the crest.
            for (float step = reach + 0.1f; step <= reach + tuning.vaultMaxThickness + 0.15f; step += 0.05f)
            {
                if (!Physics.Raycast(feet + facing * step + Vector3.up * (top + 0.4f),
                                     Vector3.down, out RaycastHit down,
                                     top + 2f, ~0, QueryTriggerInteraction.Ignore)
                    || down.point.y < crest.point.y - 0.3f)
                { thick = step; break; }
            }
            if (thick < 0f) return false;

            // The landing: a body radius past the far edge, on whatever is below.
            Vector3 beyond = feet + facing * (thick + radius + 0.1f);
            // The ray starts 0.4 m above the crest height and reaches 1 m below the feet, so no
            // landing deeper than that is found.
            if (!Physics.Raycast(beyond + Vector3.up * (top + 0.4f), Vector3.down,
                                 out RaycastHit ground,
                                 top + 1.4f, ~0, QueryTriggerInteraction.Ignore))
                return false;
            landing = new Vector3(beyond.x, ground.point.y, beyond.z);

            // Thickness is measured from the near face to the point where the top ends. The height
            // change is landing relative to the feet.
            if (!JumpRules.CanVault(top, thick - reach, landing.y - feet.y,
                    tuning.vaultMinHeight, maxHeight,
                    tuning.vaultMaxThickness, 0.6f))
                return false;

            // The body's own volume along the path: crouched over the crest,
            // standing at the landing. The controller's collider is switched off
            // so the checks don't find the player himself.
            float crouch = tuning.crouchHeight, stand = tuning.standHeight;
            // The swept capsule starts 0.08 m above the crest. sweep stays level at that height, so
            // the sweep is purely horizontal.
            Vector3 foot = feet + Vector3.up * (top + 0.08f);
            Vector3 sweep = new Vector3(landing.x, foot.y, landing.z) - foot;
            // The collider is off only between here and the re-enable below, so the capsule tests
            // cannot find the player's own body. Nothing may return in between, or the controller
            // stays disabled.
            body.enabled = false;
            bool clear = !Physics.CheckCapsule(foot + Vector3.up * radius,
                                               foot + Vector3.up * (crouch - radius),
                                               radius * 0.95f, ~0, QueryTriggerInteraction.Ignore)
                      && !Physics.CapsuleCast(foot + Vector3.up * radius,
                                              foot + Vector3.up * (crouch - radius),
                                              radius * 0.95f, sweep.normalized,
                                              sweep.magnitude,
                                              ~0, QueryTriggerInteraction.Ignore)
                      && !Physics.CheckCapsule(landing + Vector3.up * (radius + 0.06f),
                                               landing + Vector3.up * (stand - radius),
                                               radius * 0.95f, ~0, QueryTriggerInteraction.Ignore);
            body.enabled = true;
            return clear;
        }

        /// <summary>
        /// Walk the player over the wall.
        ///
        /// The path is proven clear before this is called -- see `FindVault` --
        /// so CharacterController is switched off for the path.
        /// </summary>
        private void StartVault(Vector3 landing, float top)
        {
            motion = Motion.Vault;
            motionTime = 0f;
            moveFrom = transform.position;
            moveTo = landing;
            vaultTop = top;
            vaultLanding = landing.y - moveFrom.y;
            body.enabled = false;
            IsGrounded = false;
            IsSprinting = false;
            sinceJump = 0f;
            VaultsTaken++;
        }

        /// <summary>
        /// Measures each airborne stretch and reports the landing.
        ///
        /// The drop is measured from the highest point of the stretch, not
        /// assumed from the jump arc.
        /// </summary>
        private void WatchForLanding()
        {
            Vector3 feet = transform.position;
            // A jump of more than two metres in one frame is a teleport, not
            // movement: it starts a fresh measurement and lands nothing.
            bool teleported = (feet - lastFeet).sqrMagnitude > 4f; lastFeet = feet;

            if (!IsGrounded)
            {
                // A new stretch, or a teleport, restarts the high point from here.
                if (airborne <= 0f || teleported) fallTop = feet.y;
                fallTop = Mathf.Max(fallTop, feet.y);

                airborne += Time.deltaTime;
                fastestFall = Mathf.Max(fastestFall, -verticalSpeed);
            }
            else
            {
                // Stretches under 0.12 s, such as ground-check flicker on steps, report nothing.
                if (airborne > 0.12f && !teleported)
                {
                    LastDrop = fallTop - feet.y;
                    // Landed fires only at 2.5 m/s or faster. FellFrom fires on any positive drop.
                    if (fastestFall >= 2.5f) Landed?.Invoke(fastestFall);

                    // Every drop is reported; whether it hurts is up to the listener.
                    if (LastDrop > 0f) FellFrom?.Invoke(LastDrop);
                }
                airborne = 0f;
                fastestFall = 0f;
            }
        }

        // --- ladders ---

        /// <summary>
        /// Use on a ladder: grab it, or let go of the one already held
        /// (stepping off over the top when near it).
        /// </summary>
        public void UseLadder(Ladder target)
        {
            if (target == null || !isActiveAndEnabled) return;

            if (motion == Motion.Ladder && ladder == target)
            {
                // Within 0.3 m of the top, using the ladder steps off over it rather than
                // dropping.
                if (along >= ladder.Length - 0.3f) StartLadderOff();
                else LetGo(false);
                return;
            }

            if (motion != Motion.Walk || LookOnly || input.Held) return;

            Vector3 at = transform.position;
            if (!LadderPath.InReach(target.Foot, target.Top, at, 1.3f)) return;

            // Near the top, take the full length rather than the nearest point.
            float grabAt = at.y > target.Top.y - 0.3f ? target.Length
                       : LadderPath.Nearest(target.Foot, target.Top, at);
            StartLadderOn(target, grabAt);
        }

        /// <summary>
        /// Walking *into* a ladder grabs it.
        ///
        /// Decided by the direction of the walk, which stays steady while the key
        /// is held, rather than by distance alone.
        /// </summary>
        private bool TryWalkOntoLadder(float push)
        {
            Vector3 feet = transform.position;
            Vector3 look = transform.forward;
            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f) return false;
            look.Normalize();

            foreach (Ladder target in Ladder.All)
            {
                if (target == null) continue;

                // Just let go of this one: don't walk straight back on.
                if (target == lastLetGo && Time.time - letGoAt < 0.8f) continue;

                // The feet must lie between 0.4 m below the ladder's foot and its top.
                if (feet.y < target.Foot.y - 0.4f || feet.y > target.Top.y) continue;

                float at = LadderPath.Nearest(target.Foot, target.Top, feet);
                if (LadderPath.TakesHoldWalking(at, LadderPath.Gap(target.Foot, target.Top, feet),
                        Vector3.Dot(look, target.Facing), push))
                {
                    StartLadderOn(target, at);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Step onto the rail and turn to face the ladder, then climb.
        /// </summary>
        private void StartLadderOn(Ladder target, float at)
        {
            ladder = target;
            along = Mathf.Clamp(at, 0f, target.Length);
            // The grab point is kept so AchievementRules can judge the climb at the top.
            climbStartedAt = along;
            motion = Motion.LadderOn;
            motionTime = 0f;
            moveFrom = transform.position;
            moveTo = target.PointAt(along);
            turnFrom = transform.rotation;
            body.enabled = false;
            planarVelocity = Vector3.zero;
            verticalSpeed = 0f;
            IsGrounded = false;
            IsSprinting = false;
            IsCrouching = false;
            climbedSinceStep = 0f;
            ForgetTheFall();
        }

        /// <summary>
        /// Drops the airborne stretch being measured, so grabbing or leaving a
        /// ladder starts a fresh one from the current height.
        /// </summary>
        private void ForgetTheFall()
        {
            airborne = 0f;
            fastestFall = 0f;
            fallTop = transform.position.y;
        }

        /// <summary>Over the top: a short scripted step back on to level ground.</summary>
        private void StartLadderOff()
        {
            Vector3 stand = ladder.TopExit;
            float radius = body.radius;
            // Only the body above the floor is checked, so the floor itself
            // doesn't count as blocking the dismount.
            if (Physics.CheckCapsule(stand + Vector3.up * (radius + 0.05f),
                                     stand + Vector3.up * (tuning.standHeight - radius),
                                     radius * 0.9f, ~0, QueryTriggerInteraction.Ignore)) return;
            motion = Motion.LadderOff;
            motionTime = 0f;
            moveFrom = transform.position;
            // Ends 0.03 m above the exit, so the re-enabled controller does not start inside the
            // floor.
            moveTo = stand + Vector3.up * 0.03f;
            turnFrom = transform.rotation;
            // Finish looking where the walk ends.
            Vector3 walk = moveTo - moveFrom;
            walk.y = 0f;
            turnTo = walk.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(walk.normalized, Vector3.up)
                : turnFrom;
        }

        private void LetGo(bool hopBack)
        {
            Ladder left = ladder;
            motion = Motion.Walk;
            ladder = null;
            lastLetGo = left;
            letGoAt = Time.time;
            body.enabled = true;
            // Resets the teleport check to the release point.
            lastFeet = transform.position;
            ForgetTheFall();
            // A hop gives 2.5 m/s up and 1.8 m/s away from the ladder face.
            verticalSpeed = hopBack ? 2.5f : 0f;
            // A hop pushes away from the ladder.
            planarVelocity = hopBack && left != null
                ? -left.Facing * 1.8f : Vector3.zero;
        }

        /// <summary>
        /// Carries the vault and the ladder. These ignore the movement keys on purpose.
        /// </summary>
        private void ScriptedMove()
        {
            motionTime += Time.deltaTime;
            IsGrounded = false;
            IsSprinting = false;
            planarVelocity = Vector3.zero;

            // Keep the body ducked for most of a vault.
            bool ducking = motion == Motion.Vault && motionTime < tuning.vaultSeconds * 0.85f;
            currentHeight = Mathf.MoveTowards(currentHeight,
                                              ducking ? tuning.crouchHeight : tuning.standHeight,
                                              tuning.crouchLerpSpeed * 1.5f * Time.deltaTime);
            ApplyHeight();

            switch (motion)
            {
                case Motion.Vault:
                {
                    // t can pass 1 on the last frame. The path then ends on the same frame.
                    float t = motionTime / tuning.vaultSeconds;

                    (float progress, float lift) = JumpRules.VaultPath(t, vaultTop, vaultLanding);
                    Vector3 p = Vector3.Lerp(moveFrom, moveTo, progress);
                    p.y = moveFrom.y + lift;
                    transform.position = p;

                    if (t >= 1f) EndPath(0f);
                    break;
                }

                case Motion.LadderOn:
                    // Checked before ladder.Facing is read below.
                    if (LostLadder()) return;
                    float f = Mathf.Clamp01(motionTime / 0.3f);
                    transform.position = Glide(moveFrom, moveTo, f, false);
                    transform.rotation = Quaternion.Slerp(turnFrom,
                        Quaternion.LookRotation(ladder.Facing, Vector3.up), f);
                    if (f >= 1f) motion = Motion.Ladder;
                    break;

                case Motion.Ladder:
                    Climb();
                    break;

                case Motion.LadderOff:
                    float o = Mathf.Clamp01(motionTime / 0.4f);
                    transform.position = Glide(moveFrom, moveTo, o, true);
                    transform.rotation = Quaternion.Slerp(turnFrom, turnTo, o);
                    if (o >= 1f)
                    {
                        ladder = null;
                        EndPath(0f);
                        bool cleanly = AchievementRules.ClimbCounts(climbStartedAt, true);
                        climbStartedAt = float.MaxValue;   // stepping back off isn't one
                        if (cleanly) ClimbedToTheTop?.Invoke();
                    }
                    break;
            }
        }

        private void Climb()
        {
            if (LostLadder()) return;

            // Being carried takes the player off the ladder.
            if (LookOnly || input.Held) { LetGo(false); return; }
            if (!menuOpen && input.JumpPressedThisFrame) { LetGo(true); return; }

            // Knocked off the rail: drop with gravity instead.
            if ((transform.position - ladder.PointAt(along)).sqrMagnitude > 1f)
            {
                LetGo(false);
                return;
            }

            float wanted = menuOpen ? 0f : Mathf.Clamp(input.Move.y, -1f, 1f);
            float before = along;

            switch (LadderPath.Advance(ref along, ladder.Length, wanted,
                                       tuning.climbSpeed * DebugCheats.SpeedMultiplier,
                                       Time.deltaTime))
            {
                case LadderPath.Result.OffAtTop: StartLadderOff(); return;
                case LadderPath.Result.OffAtBottom: LetGo(false); return;
            }

            transform.position = ladder.PointAt(along);

            // Distance counts both up and down, so descending also raises ClimbStep.
            climbedSinceStep += Mathf.Abs(along - before);
            if (climbedSinceStep >= tuning.climbStepDistance)
            {
                climbedSinceStep = 0f;
                ClimbStep?.Invoke();
            }
        }

        /// <summary>
        /// The ladder can be destroyed or disabled while it is being used.
        /// Without this check every path would keep reading the gone ladder and
        /// the controller would stay disabled. Returns true if it had to let go.
        /// </summary>
        private bool LostLadder()
        {
            // A destroyed ladder compares equal to null, so both destroyed and disabled ladders
            // let go.
            if (ladder != null && ladder.isActiveAndEnabled) return false;
            LetGo(false);
            return true;
        }

        private void EndPath(float upSpeed)
        {
            lastFeet = transform.position;
            motion = Motion.Walk;
            body.enabled = true;
            verticalSpeed = upSpeed;
            // Zeroing airborne makes the next airborne frame restart fallTop from the current
            // height, so a fall after a vault or dismount is measured from where the path ended.
            airborne = 0f;
            fastestFall = 0f;
        }

        /// <summary>Slow in, slow out, and two moves rather than one diagonal.</summary>
        private static Vector3 Glide(Vector3 a, Vector3 b, float t, bool upFirst)
        {
            // Smoothstep: t = 0.25 gives s ≈ 0.156, and t = 0.5 gives s = 0.5. Each half of s
            // drives one leg of the two-leg move.
            float s = t * t * (3f - 2f * t);

            if (upFirst)
            {
                if (s < 0.5f) return new Vector3(a.x, Mathf.Lerp(a.y, b.y, s * 2f), a.z);
                Vector3 p = Vector3.Lerp(a, b, (s - 0.5f) * 2f);
                p.y = b.y;
                return p;
            }

            if (s < 0.5f)
            {
                Vector3 p = Vector3.Lerp(a, b, s * 2f);
                p.y = a.y;
                return p;
            }
            return new Vector3(b.x, Mathf.Lerp(a.y, b.y, (s - 0.5f) * 2f), b.z);
        }

        private void HeadBob()
        {
            if (head == null) return;

            // Bob phase advances only on the ground, so it holds still in the air.
            if (IsGrounded) bobTravel += PlanarSpeed * Time.deltaTime;

            // Capped at 1, so sprinting bobs faster but never higher than walking.
            float moving = Mathf.Clamp01(PlanarSpeed / tuning.walkSpeed);
            // One full bob cycle per bobStride metres travelled.
            float bob = Mathf.Sin(bobTravel / tuning.bobStride * Mathf.PI * 2f)
                        * tuning.bobHeight * moving;
            if (!GameSettings.HeadBob) bob = 0f;

            head.localPosition = new Vector3(0f, currentHeight - tuning.eyeDrop + bob, 0f);

            // Jolt is applied after the player's own pitch, in the pitched frame.
            head.localRotation = Quaternion.Euler(pitch, 0f, 0f) * Quaternion.Euler(Jolt);
        }
    }
}
