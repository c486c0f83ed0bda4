/*
 * Holds the numbers that shape how the player's body moves, looks, tires, sounds and heals, as one
 * editable asset with no logic of its own. Whatever reads it decides what each value does. The Min
 * and Range attributes only limit what the inspector accepts, so values set from code are not held
 * to those limits.
 */
using UnityEngine;

namespace Husk.Player
{
    /// <summary>
    /// All the feel of the player's body in one asset.
    ///
    /// Everything here is a number a designer can argue about without opening
    /// code. Create one with Assets ▸ Create ▸ HUSK ▸ Player Tuning and put it
    /// on the PlayerController prefab.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Player Tuning", fileName = "PlayerTuning")]
    public class PlayerTuning : ScriptableObject
    {
        public bool invertY;

        /// <summary>
        /// This field has no initialiser, so a new asset starts at 0, and the healthRegenDelay
        /// further down has nothing to wait for until this is raised.
        /// </summary>
        [Tooltip("Health that comes back each second once you have not been hurt for a while. 0 = health never comes back.")]
        [Min(0f)]
        public float healthRegenPerSecond;

        /// <summary>
        /// At the defaults, sprinting is about 1.8 times walking speed (4.4 / 2.4), and crouching
        /// is half of walking.
        /// </summary>
        [Header("Speed (metres per second)")]
        public float walkSpeed = 2.4f;
        public float sprintSpeed = 4.4f;
        public float crouchSpeed = 1.2f;

        [Tooltip("How quickly the player reaches the wanted speed. Higher feels snappier.")]
        public float acceleration = 12f;

        public float gravity = -18f;

        [Header("Jumping (owner question 102)")]
        [Tooltip("How high the feet rise in a jump, in metres. A small hop: over logs and low clutter, never onto a roof.")]
        [Min(0f)] public float jumpHeight = 0.5f;
        /// <summary>
        /// At the defaults, a full 15-second bar pays for eight jumps (15 / 1.8 ≈ 8.3) or five
        /// fence climbs (15 / 2.7 ≈ 5.6).
        /// </summary>
        [Tooltip("Seconds of sprinting stamina a jump costs (the bar holds staminaSeconds).")]
        [Min(0f)] public float jumpStamina = 1.8f;
        [Tooltip("Seconds after a jump before the next one.")]
        [Min(0f)] public float jumpCooldown = 0.45f;
        [Tooltip("How much of the walking control is left in the air, 0 (none) to 1 (all).")]
        [Range(0f, 1f)] public float airControl = 0.35f;
        [Tooltip("Jumping at a fence, a rail or a log at least this high above your feet climbs over it instead (metres).")]
        [Min(0f)] public float vaultMinHeight = 0.4f;
        [Tooltip("The highest fence you can climb over, in metres above your feet. The edges of the map are much taller.")]
        [Min(0f)] public float vaultMaxHeight = 1.5f;
        [Tooltip("The thickest thing you can climb over, front to back, in metres (a fence or a rail, not a crate or a wall).")]
        [Min(0f)] public float vaultMaxThickness = 0.6f;
        [Tooltip("Seconds that climbing over a fence takes.")]
        [Min(0.05f)] public float vaultSeconds = 0.55f;
        [Tooltip("Seconds of sprinting stamina climbing over a fence costs.")]
        [Min(0f)] public float vaultStamina = 2.7f;

        [Header("Falling (owner question 112)")]
        [Tooltip("A fall from no higher than this (metres, from the highest point to where the feet land) does no harm.")]
        [Min(0f)] public float fallSafeHeight = 4f;
        [Tooltip("Health lost for every metre fallen past the safe height. 8: the tall silo's landing (14.7 m) takes about 86 of 100, nearly down.")]
        [Min(0f)] public float fallDamagePerMetre = 8f;

        [Header("Ladders")]
        [Tooltip("Metres per second up or down a ladder.")]
        [Min(0.1f)] public float climbSpeed = 1.6f;
        [Tooltip("Metres climbed between the sounds of hands and boots on the rungs.")]
        [Min(0.1f)] public float climbStepDistance = 0.45f;

        /// <summary>
        /// At 0.09, moving the mouse 1000 pixels turns the view 90 degrees.
        /// </summary>
        [Header("Looking")]
        [Tooltip("Degrees turned per pixel of mouse movement.")]
        public float mouseSensitivity = 0.09f;

        /// <summary>
        /// At 140 degrees per second, a full stick turns the view all the way round in about 2.6
        /// seconds.
        /// </summary>
        [Tooltip("Degrees per second at full gamepad stick.")]
        public float stickLookSpeed = 140f;

        [Tooltip("How far up or down the player can look, in degrees.")]
        public float maxPitch = 82f;

        [Header("Body")]
        public float standHeight = 1.8f;
        public float crouchHeight = 1.05f;

        /// <summary>
        /// With the defaults, standing eyes sit at 1.65 m (1.8 − 0.15).
        /// </summary>
        [Tooltip("How far below the top of the head the eyes sit.")]
        public float eyeDrop = 0.15f;

        public float crouchLerpSpeed = 8f;

        [Header("Health")]
        [Tooltip("How much health you start a run with.")]
        [Min(1f)]
        public float maxHealth = 100f;

        [Tooltip("Seconds without being hurt before health starts coming back.")]
        [Min(0f)]
        public float healthRegenDelay = 8f;

        [Header("Stamina")]
        [Tooltip("Seconds of sprinting from full to empty.")]
        public float staminaSeconds = 15f;

        /// <summary>
        /// From empty, a full bar takes the 1.2 s delay plus 15 / 1.8 ≈ 8.3 s of regen, about 9.5 s
        /// in all.
        /// </summary>
        [Tooltip("Seconds of stamina regained per second of not sprinting.")]
        public float staminaRegenPerSecond = 1.8f;

        [Tooltip("Pause after sprinting before stamina starts coming back.")]
        public float staminaRegenDelay = 1.2f;

        /// <summary>
        /// At the defaults, 0.3 of 15 s is 4.5 s, which is reached 2.5 s after regen starts (4.5 /
        /// 1.8).
        /// </summary>
        [Tooltip("After running dry, sprinting is locked until stamina is back above this fraction.")]
        [Range(0f, 1f)]
        public float staminaRecoverFraction = 0.3f;

        [Tooltip("Below this fraction the heavy breathing starts.")]
        [Range(0f, 1f)]
        public float lowStaminaFraction = 0.35f;

        [Header("Head bob")]
        public float bobHeight = 0.035f;

        /// <summary>
        /// Half of 1.7 is the walking step distance of 0.85, so walking plays two footsteps per
        /// full bob at the defaults.
        /// </summary>
        [Tooltip("Metres walked per full up-and-down bob.")]
        public float bobStride = 1.7f;

        [Header("Footsteps")]
        [Tooltip("Metres between footstep sounds when walking.")]
        public float walkStepDistance = 0.85f;

        /// <summary>
        /// Step rates at the defaults are 2.4 / 0.85 ≈ 2.8 a second walking, 4.4 / 1.25 = 3.5
        /// sprinting and 1.2 / 0.65 ≈ 1.8 crouching.
        /// </summary>
        public float sprintStepDistance = 1.25f;
        public float crouchStepDistance = 0.65f;

        [Tooltip("How loud a footstep is, from 0 (silent) to 1 (full).")]
        [Range(0f, 1f)]
        public float walkStepVolume = 0.28f;

        [Range(0f, 1f)]
        public float sprintStepVolume = 0.5f;

        [Range(0f, 1f)]
        public float crouchStepVolume = 0.1f;

        [Header("Breathing")]
        [Tooltip("How loud the out-of-breath sound gets at its worst, from 0 to 1.")]
        [Range(0f, 1f)]
        public float breathVolume = 0.3f;
    }
}
