/*
 * Holds the tuning numbers for carried things as a Unity asset: bag size, how many of each thing
 * is placed in the house, on the farm, in the zones and beside the dense forest, how much each use
 * restores and how long it takes, how the flashlight and carbide lamp shine and burn, and how far
 * a dropped thing can go. Load hands out one shared instance. It comes from Resources under the
 * class's own name or, failing that, is built from the field defaults, and it is kept in a static.
 * The static is cleared at subsystem registration, so each play session in the editor loads the
 * asset again instead of keeping the last session's object.
 */
using System;
using UnityEngine;
using Husk.Core;
using Husk.World;

namespace Husk.Items
{
    /// <summary>
    /// Constants for what you carry and what it does.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Thing Tuning", fileName = "ThingTuning")]
    public class ThingTuning : ScriptableObject
    {
        // The bag: a fixed number of spaces, about 12
        [Header("The bag (owner, question 68: \"a fixed number of spaces, about 12\")")]
        [Range(4, 30)] public int bagSpaces = 12;

        // How many are put out each run, in the house
        [Header("How many are put out each run, in the house")]
        [Min(0)] public int flashlightsInHouse = 1;
        [Min(0)] public int medKitsInHouse = 1;
        [Tooltip("Food is also what draws the mimic off a friend (owner, question 92: \"add more various food and water around the map\").")]
        [Min(0)] public int foodInHouse = 6;
        [Min(0)] public int waterInHouse = 4;
        [Min(0)] public int inhalersInHouse = 1;
        /// <summary>
        /// This field has no initializer, so it defaults to 0 and the house holds no batteries
        /// unless the asset sets some.
        /// </summary>
        [Min(0)] public int batteriesInHouse;

        // ... and on the farm (owner: batteries "found around the farm")
        [Header("... and on the farm (owner: batteries \"found around the farm\")")]
        [Min(0)] public int flashlightsOnFarm = 1;
        /// <summary>
        /// The farm counts are separate from the house counts, so the two totals add up. With the
        /// defaults there are 2 med kits here plus 1 in the house, so 3 per run.
        /// </summary>
        [Min(0)] public int medKitsOnFarm = 2;
        [Min(0)] public int foodOnFarm = 10;
        [Min(0)] public int waterOnFarm = 8;
        [Min(0)] public int inhalersOnFarm = 1;
        [Min(0)] public int batteriesOnFarm = 5;

        // ... and out in the zones (creek, forest, prairie, airstrip): beside the places where
        // plane parts and seats can lie
        [Header("... and out in the zones (creek, forest, prairie, airstrip): beside the places where plane parts and seats can lie")]
        [Min(0)] public int foodInZones = 16;
        /// <summary>
        /// These counts are placed beside the plane part and seat spots, and the dense forest
        /// counts are placed apart from them, so with the defaults the zones hold 16 + 8 = 24 food.
        /// </summary>
        [Min(0)] public int waterInZones = 12;
        [Tooltip("Just outside the edge of each of the two dense patches of forest, where the mimic lives: food to hand when it is needed most.")]
        [Min(0)] public int foodByDenseForest = 8;
        [Min(0)] public int waterByDenseForest = 4;
        [Tooltip("How far outside the dense forest's edge those lie, in metres.")]
        [Min(1f)] public float denseForestEdgeOut = 6f;

        // Walkie-talkies (found items; 0.22.0)
        [Header("Walkie-talkies (owner, question 101: \"Found items\"; 0.22.0)")]
        [Tooltip("In the house, on a side table nothing else took.")]
        [Min(0)] public int walkieTalkiesInHouse = 1;
        [Tooltip("On the farm's work surfaces.")]
        [Min(0)] public int walkieTalkiesOnFarm = 2;
        [Tooltip("Out in the zones, beside the places where plane parts and seats can lie.")]
        [Min(0)] public int walkieTalkiesInZones = 2;

        // What they do (owner, 2026-11-18)
        [Header("What they do (owner, 2026-11-18)")]
        [Tooltip("Food: this share of the health bar comes back.")]
        [Range(0f, 1f)] public float foodHealth = 0.25f;
        /// <summary>
        /// The shares are of the full bar, so 0.25 restores a quarter of it no matter how much is
        /// missing. ThingUse.Plan copies foodHealth, waterStamina and inhalerStamina straight into
        /// the plan's health and stamina.
        /// </summary>
        [Tooltip("Water: this share of the stamina bar comes back.")]
        [Range(0f, 1f)] public float waterStamina = 0.25f;
        [Tooltip("The inhaler: this share of the stamina bar comes back.")]
        [Range(0f, 1f)] public float inhalerStamina = 0.25f;

        // How long each takes, in seconds (cigarettes and drinks: ComfortTuning.useSeconds)
        [Header("How long each takes, in seconds (cigarettes and drinks: ComfortTuning.useSeconds)")]
        [Min(0.1f)] public float medKitSeconds = 3f;
        /// <summary>
        /// ThingUse.Plan copies these into UsePlan.seconds. The Min of 0.1 keeps every use from
        /// finishing instantly.
        /// </summary>
        [Min(0.1f)] public float foodSeconds = 2f;
        [Min(0.1f)] public float waterSeconds = 1.5f;
        [Min(0.1f)] public float inhalerSeconds = 1f;
        [Min(0.1f)] public float batterySeconds = 1.5f;

        // The flashlight: far ahead, a narrow beam, on batteries
        [Header("The flashlight (question 69: far ahead, a narrow beam, on batteries)")]
        [Tooltip("Seconds a fresh pair of batteries lasts with the flashlight on.")]
        [Min(10f)] public float flashlightSeconds = 300f;
        /// <summary>
        /// flashlightSeconds above is the divisor ThingUse.Drain uses: each second switched on
        /// takes 1/300 of a full charge.
        /// </summary>
        [Tooltip("How far the beam reaches, in metres.")]
        [Min(1f)] public float beamRange = 36f;
        [Tooltip("How wide the beam is, in degrees.")]
        [Range(5f, 90f)] public float beamAngle = 22f;
        [Tooltip("How bright the beam is. Indoors a real light, which fades with the square of the distance: 30 reaches across a big room and still lights a wall 10 m off, where the lighter's 9 is a glow round you. (9 until the owner's answer to question 107, 2026-11-22: \"Much further\". 200 since owner answer 174, 2026-11-25: indoors \"a bit stronger\", enough to see a room's far wall and what is in it, the edges still dim; with the fog thinned under the beam, beamFogShare, and eased down on anything nearer than beamFullAt, so up close it is no brighter than before.)")]
        [Min(0f)] public float beamIntensity = 200f;
        public Color beamColour = new Color(1f, 0.93f, 0.78f); // warm white like torchlight
        /// <summary>
        /// Indoors beamIntensity is used, while outdoors the night shader gets beamOutdoorIntensity
        /// times beamOutdoorStrength. With the defaults that is 30 × 0.3 = 9, so raising the indoor
        /// beam leaves the farm unchanged.
        /// </summary>
        [Tooltip("Outdoors (the farm, the zones, the corn, the Fence Rail Dog) the beam is drawn by the night shader: how strong it is there, times the beam's own intensity. (0.2 until the night look of 2026-11-21, then 0.55, then 0.8; 0.3 since the beam's intensity went from 9 to 30 and the night shader's fade became linear, so it reaches about 30 m, owner question 107. Raggy's lamp is drawn outdoors with the same number, times its own intensity.)")]
        [Min(0f)] public float beamOutdoorStrength = 0.3f;
        [Tooltip("Outdoors the flashlight is drawn as if its intensity were this (times beamOutdoorStrength): it stayed at 30 when the indoor beam went to 100 (owner answer 174), so the farm's beam is as it was.")]
        [Min(0f)] public float beamOutdoorIntensity = 30f;
        /// <summary>
        /// This field is a share of the fog's own density. At 0.25 a room's fog is a quarter as
        /// thick, and at 1 it is unchanged.
        /// </summary>
        [Tooltip("Indoors, while your own flashlight is on, the black fog that makes a room's far end go dark is thinned to this share of its density, so the beam reaches the far wall (BeamFog; owner answer 174). 1 leaves it as it is.")]
        [Range(0.1f, 1f)] public float beamFogShare = 0.25f;
        [Tooltip("Seconds the fog takes to thin when the flashlight goes on, and to come back when it goes off.")]
        [Min(0f)] public float beamFogSeconds = 0.5f;
        /// <summary>
        /// beamFullAt and beamNearShare work as a pair. The first sets the distance where the
        /// easing stops, and the second sets the lowest share it eases to right in front of the
        /// beam.
        /// </summary>
        [Tooltip("The beam is at full strength on things this far away or further (metres). Closer in it eases down with the square of the distance, as an eye adjusts: what it lights within this distance is about as bright as a wall a metre or two from the lighter, so a door a metre off is not burned white.")]
        [Min(0.5f)] public float beamFullAt = 10f;
        [Tooltip("The least share of its strength the beam eases down to on something right in front of it.")]
        [Range(0.01f, 1f)] public float beamNearShare = 0.03f;
        /// <summary>
        /// lowCharge is compared with the flashlight's charge share, from 0 to 1. At 0.15 the beam
        /// turns dim and yellow in roughly the last 45 of its 300 seconds.
        /// </summary>
        [Tooltip("Below this share of charge the beam goes dim and yellow.")]
        [Range(0f, 1f)] public float lowCharge = 0.15f;
        /// <summary>
        /// These two bounds only apply to flashlights found lying around. Fresh batteries are
        /// counted in flashlightSeconds.
        /// </summary>
        [Tooltip("How full a flashlight found lying around is, at random between these two.")]
        [Range(0f, 1f)] public float foundChargeLow = 0.25f;
        [Range(0f, 1f)] public float foundChargeHigh = 0.9f;

        // Raggy's carbide lamp: its own fuel, both hands free
        [Header("Raggy's carbide lamp (owner, questions 60 and 62: its own fuel, both hands free)")]
        [Min(0)] public int carbideInHouse = 1;
        /// <summary>
        /// Carbide tins get house and farm counts like the other things, but no zone count.
        /// </summary>
        [Min(0)] public int carbideOnFarm = 3;
        [Tooltip("How long filling the lamp from a tin takes, in seconds.")]
        [Min(0.1f)] public float carbideSeconds = 3f;
        /// <summary>
        /// This is the lamp's counterpart to flashlightSeconds, the full-tank burn time used for
        /// draining its fuel share.
        /// </summary>
        [Tooltip("Seconds a full lamp burns.")]
        [Min(10f)] public float lampSeconds = 420f;
        [Tooltip("How far the lamp's light reaches, in metres: an open flame in front of a reflector, wider and softer than the flashlight.")]
        [Min(1f)] public float lampRange = 28f;
        /// <summary>
        /// The lamp's cone is wider than the flashlight's (62 against 22 degrees) and shorter (28
        /// against 36 metres).
        /// </summary>
        [Range(5f, 120f)] public float lampAngle = 62f;
        [Min(0f)] public float lampIntensity = 20f;
        public Color lampColour = new Color(1f, 0.86f, 0.64f); // warm and ruddy, not torchlight
        /// <summary>
        /// lampLow is the lamp's version of lowCharge, compared with its fuel share from 0 to 1.
        /// </summary>
        [Tooltip("Below this share of fuel the flame gutters: dimmer, redder, a stronger flicker.")]
        [Range(0f, 1f)] public float lampLow = 0.12f;

        // Dropping
        [Header("Dropping")]
        [Tooltip("X drops the held thing where you look, up to this far away.")]
        [Min(0.5f)] public float dropReach = 2f;

        /// <summary>
        /// This is the shared instance Load returns. It is null until the first Load and again at
        /// the start of each play session.
        /// </summary>
        static ThingTuning loaded;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => loaded = null;

        public static ThingTuning Load()
        {
            // Resources.Load looks for an asset named ThingTuning in a Resources folder. Using
            // nameof keeps the lookup in step with the class name.
            if (loaded == null) loaded = Resources.Load<ThingTuning>(nameof(ThingTuning));
            // If no asset is found, a fresh instance with the field defaults is used, so callers
            // never get null. It is cached too, so later calls do not search Resources again.
            if (loaded == null) loaded = CreateInstance<ThingTuning>();
            return loaded;
        }
    }
}
