/*
 * Holds the lighter's numbers on a ScriptableObject asset read by LighterController, LighterFlame
 * and, through the controller, LighterFuel.
 */
using UnityEngine;

namespace Husk.Lighter
{
    /// <summary>
    /// Every number about the lighter, in one place, on one asset.
    ///
    /// How long the fuel lasts is an open question, so it is a field here and
    /// not a constant in the code.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Lighter Tuning", fileName = "LighterTuning")]
    public class LighterTuning : ScriptableObject
    {
        [Header("Fuel")]
        [Tooltip("Seconds a full lighter stays lit when it is only used as a light.")]
        public float fuelSeconds = 300f;

        /// <summary>
        /// LighterFuel.Drain treats a value below 1 as 1.
        /// </summary>
        [Tooltip("How many times faster fuel drains while burning (holding right mouse).")]
        public float burnDrainMultiplier = 4f;

        /// <summary>
        /// The comparison is "at or below". LighterFlame also shrinks the flame below this point:
        /// at half of it, fuelScale is 0.725.
        /// </summary>
        [Tooltip("Below this fraction of fuel the flame sputters and gets unreliable.")]
        [Range(0f, 1f)]
        public float lowFuelFraction = 0.2f;

        /// <summary>
        /// The lighter starts lit only if its fuel is not empty.
        /// </summary>
        public bool startLit = true;

        [Header("Unreliable when low")]
        [Tooltip("Chance per second that a low flame goes out by itself.")]
        public float lowFuelDieChancePerSecond = 0.06f;
        [Tooltip("Chance that one flick lights a low lighter. The third flick always works.")]
        [Range(0f, 1f)]
        public float lowFuelIgniteChance = 0.45f;

        [Tooltip("Chance per second that sprinting blows the flame out.")]
        public float sprintBlowOutChancePerSecond = 0.05f;

        [Header("Spray can (the flamethrower)")]
        [Tooltip("The most seconds of spray you can carry.")]
        [Min(1f)]
        public float maxSpraySeconds = 20f;

        /// <summary>
        /// Used instead of burnDrainMultiplier while spraying, so with the defaults spraying drains
        /// at 2x and a plain burn at 4x.
        /// </summary>
        [Tooltip("How many times faster lighter fluid drains while spraying. (A plain burn uses the number above.)")]
        public float sprayDrainMultiplier = 2f;

        [Header("Light")]
        public Color lightColor = new Color(1f, 0.62f, 0.28f);

        [Tooltip("Where the light fades to nothing, in metres. Fog and falloff mean you really see about half of this.")]
        public float lightRange = 7f;
        /// <summary>
        /// Multiplied by strength, flicker, fuel scale, burnFlare and closeness.
        /// </summary>
        public float lightIntensity = 9f;

        [Tooltip("Brightness multiplier while burning.")]
        public float burnFlare = 1.8f;

        [Tooltip("A light gets far brighter the nearer it is to a surface (four times as bright at half the distance). When a wall or the floor in front of you is closer than this, in metres, the flame is dimmed to match, the way your eyes adjust, so it stays a warm glow instead of a white blaze. 0 turns this off.")]
        [Min(0f)]
        public float closeDimDistance = 1.1f;

        [Tooltip("The dimmest it goes when held right against a surface, as a fraction of full brightness.")]
        [Range(0.005f, 1f)]
        public float closeDimFloor = 0.02f;

        [Header("Flicker")]
        [Tooltip("How much the brightness wobbles, as a fraction (0.25 = up to 25 percent).")]
        [Range(0f, 1f)]
        public float flickerAmount = 0.22f;

        [Tooltip("How fast the flame wobbles.")]
        public float flickerSpeed = 9f;

        [Tooltip("How far the light source jitters, in metres. This is what makes shadows move.")]
        public float positionJitter = 0.012f;

        [Tooltip("Extra wobble when fuel is low.")]
        public float lowFuelExtraFlicker = 0.35f;
    }
}
