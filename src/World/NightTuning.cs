/*
 * Holds the farm's night look as one editable asset: moon, moonlight, building shadows, haze,
 * ground fog and its thicker patches, the dense-forest dimming, the sky dome, the lamps and the
 * wind in the corn. Every member is a serialized field with an inspector limit, except
 * MoonDirection, which is worked out from the compass and height fields each time it is read.
 * Other code reads the values straight off the asset, so an edit in the inspector is what the game
 * sees.
 */
using UnityEngine;

namespace Husk.World
{
    // Everything about the farm at night, in one place: the moon, the sky, the mist, the patches of
    // thicker fog, the corn waving, and the lights.
    [CreateAssetMenu(menuName = "HUSK/Night Tuning", fileName = "NightTuning")]
    public class NightTuning : ScriptableObject
    {
        // The moon's direction from the ground, from its compass direction and its height above the horizon.
        [Header("Moon")]
        [Tooltip("Where the moon is: degrees round from north (0 = north, 90 = east, 180 = south).")]
        [Range(0f, 360f)] public float moonCompass = 150f;
        /// <summary>
        /// The lower limit of 5 degrees keeps the moon above the horizon, so MoonDirection's y part
        /// is never below sin 5° ≈ 0.087.
        /// </summary>
        [Tooltip("How high the moon is above the horizon, in degrees.")]
        [Range(5f, 90f)] public float moonHeight = 35f;
        /// <summary>
        /// Compass 0 gives +z and 90 gives +x, so north is +z and east is +x. With the defaults 150
        /// and 35 it gives about (0.41, 0.57, -0.71): up, east and to the south.
        /// </summary>
        public Vector3 MoonDirection
        {
            get
            {
                float a = moonCompass * Mathf.Deg2Rad, h = moonHeight * Mathf.Deg2Rad;
                // sin and cos of the same angle already make a unit vector, so normalizing only
                // trims rounding error.
                return new Vector3(Mathf.Sin(a) * Mathf.Cos(h), Mathf.Sin(h), Mathf.Cos(a) * Mathf.Cos(h)).normalized;
            }
        }

        /// <summary>
        /// The HDR picker lets components go past 1 (the default blue is 1.44) and shows no alpha.
        /// </summary>
        [Tooltip("The colour and strength of moonlight on things outside.")]
        [ColorUsage(false, true)] public Color moonColour = new Color(0.9f, 1.04f, 1.44f);
        /// <summary>
        /// Without ColorUsage this uses the ordinary picker, so it has alpha and no HDR range.
        /// </summary>
        [Tooltip("Faint light from the whole sky, so the shaded sides are not pitch black.")]
        public Color skyGlow = new Color(0.18f, 0.22f, 0.31f);

        [Header("Moon shadows (the big buildings shade the moonlight; no second shadow-casting light)")]
        [Tooltip("Off: no building shades anything from the moon.")]
        public bool moonShadows = true;
        /// <summary>
        /// At the default 0.85, 15% of the moonlight still reaches the ground inside a building's
        /// shadow.
        /// </summary>
        [Tooltip("How much of the moonlight a building's shadow takes away (1 = all of it).")]
        [Range(0f, 1f)] public float shadowStrength = 0.85f;
        [Tooltip("How soft the edge of a shadow is, in metres.")]
        [Range(0.2f, 8f)] public float shadowSoftness = 2f;
        [Tooltip("How much darker the ground is right at a wall's foot (a little ambient shade). 0 = not at all.")]
        [Range(0f, 1f)] public float footDarkness = 0.3f;
        [Tooltip("How bright the silver edge is on a roof or a corner turned from you towards the moon.")]
        [Range(0f, 3f)] public float rimLight = 1f;

        [Header("Haze")]
        [Tooltip("The colour things fade into far away. Keep it close to the sky near the horizon.")]
        public Color hazeColour = new Color(0.13f, 0.14f, 0.2f);
        /// <summary>
        /// Range only holds values set in the inspector. A script assigning the field directly can
        /// go past 0.1, and the same is true of every Range and Min here.
        /// </summary>
        [Tooltip("How quickly things disappear with distance. 0.02 = mostly gone at about 100 m.")]
        [Range(0f, 0.1f)] public float hazeThickness = 0.014f;
        [Tooltip("How much the haze glows silver towards the moon.")]
        [Range(0f, 4f)] public float hazeMoonGlow = 1f;

        [Header("Ground fog (thick near the ground, thin overhead; drifts in patches)")]
        [Tooltip("How thick the fog is at the ground, per metre. 0 = none.")]
        [Range(0f, 0.3f)] public float groundFog = 0.05f;
        /// <summary>
        /// The lower limit of 0.05 stops the falloff being set to zero in the inspector.
        /// </summary>
        [Tooltip("How quickly it thins going up, per metre. 0.5 = most of it is under two metres.")]
        [Range(0.05f, 2f)] public float fogHeightFalloff = 0.5f;
        [Tooltip("0 = an even blanket, 1 = drifting wisps with gaps between.")]
        [Range(0f, 1f)] public float fogPatchiness = 0.6f;
        [Tooltip("How fast the wisps drift (metres per second).")]
        [Range(0f, 1f)] public float fogDrift = 0.3f;
        [Tooltip("The colour of the fog: paler than the haze, because the moon lights it.")]
        public Color fogColour = new Color(0.2f, 0.23f, 0.34f);
        /// <summary>
        /// This has no limit, and it is metres in world height; the default sits 0.3 m below zero.
        /// </summary>
        [Tooltip("The height of the farm's ground: the fog lies on it.")]
        public float groundHeight = -0.3f;

        // Darker under the canopy: how much of the light, glow and haze is left deep inside a dense wood.
        [Header("Dense forest (owner, 2026-11-22: darker under the canopy)")]
        [Range(0f, 1f)]
        [Tooltip("How much of the moonlight (and its rim) is left at full depth inside a dense forest.")]
        public float denseMoonShare = 0.25f;
        /// <summary>
        /// With the defaults, full depth keeps half the sky glow and a quarter of the moonlight.
        /// </summary>
        [Range(0f, 1f)]
        [Tooltip("How much of the sky glow is left at full depth.")]
        public float denseSkyShare = 0.5f;
        /// <summary>
        /// The Min attribute keeps the depth at 1 m or more in the inspector.
        /// </summary>
        [Min(1f)]
        [Tooltip("Metres from the edge of the forest to full depth.")]
        public float denseFullDepth = 22f;
        [Range(0f, 1f)]
        [Tooltip("How much of the haze colour and the sky is left for a camera at full depth.")]
        public float denseHazeShare = 0.55f;

        /// <summary>
        /// The array type sets no length, and the four defaults already make the count the tooltip
        /// names. The first default spans x 121 to 407 and z -393 to 407 before its 70 m fade.
        /// </summary>
        [Header("Fog patches")]
        [Tooltip("Patches of thicker fog (at most four).")]
        public FogPocket[] fogPockets = new FogPocket[]
        {
            new FogPocket { centre = new Vector2(264f, 7f), halfSize = new Vector2(143f, 400f), fade = 70f, extra = 1.5f },
            new FogPocket { centre = new Vector2(-70f, 50f), halfSize = new Vector2(60f, 90f), fade = 40f, extra = 0.8f },
            new FogPocket { centre = new Vector2(110f, 10f), halfSize = new Vector2(40f, 50f), fade = 40f, extra = 0.8f },
            new FogPocket { centre = new Vector2(30f, -95f), halfSize = new Vector2(80f, 45f), fade = 40f, extra = 0.8f },
        };

        /// <summary>
        /// Serializable lets each pocket be saved in the asset and edited as an array element.
        /// </summary>
        [System.Serializable]
        public struct FogPocket
        {
            [Tooltip("Where it is: the middle, in metres (x, z).")] public Vector2 centre;
            [Tooltip("Half its size, in metres (x, z).")] public Vector2 halfSize;
            [Tooltip("How far outside its edge the extra fog fades away, in metres.")] public float fade;
            /// <summary>
            /// By the tooltip, the thickness is 1 + extra times normal, so 1.5 makes the fog 2.5
            /// times as thick and 0.8 makes it 1.8 times.
            /// </summary>
            [Tooltip("How much thicker the fog is there (0 = no thicker, 2 = three times as thick).")] public float extra;
        }

        [Header("Sky (HUSK/Night Sky; changes at once)")]
        [Tooltip("How bright the whole sky is. Lower = darker night.")]
        [Range(0f, 4f)] public float skyBrightness = 1f;
        [Tooltip("The colour straight overhead; the sky pales to the haze colour towards the horizon.")]
        public Color skyZenith = new Color(0.056f, 0.078f, 0.168f);
        [Tooltip("How bright the stars are.")]
        [Range(0f, 4f)] public float starBrightness = 1.8f;
        [Tooltip("How many stars there are.")]
        [Range(0f, 3f)] public float starDensity = 1f;
        [Tooltip("How bright the faint band of the Milky Way is.")]
        [Range(0f, 3f)] public float milkyWay = 1f;
        [Tooltip("How much of the sky the clouds cover (0 = clear).")]
        [Range(0f, 1f)] public float cloudCover = 0.5f;
        [Tooltip("How brightly the moon lights the cloud edges.")]
        [Range(0f, 4f)] public float cloudBrightness = 2f;
        [Tooltip("How fast the clouds drift.")]
        [Range(0f, 0.05f)] public float cloudSpeed = 0.004f;
        [Tooltip("Turns the sky round, in degrees (the stars, the clouds and the Milky Way; the moon does not move).")]
        [Range(0f, 360f)] public float skyTurn = 0f;
        /// <summary>
        /// The default 1.6 is about six times the real radius of 0.26.
        /// </summary>
        [Tooltip("The moon's size in the sky, as its radius in degrees (the real moon is 0.26; this one is bigger so it reads).")]
        [Range(0.2f, 6f)] public float moonSize = 1.6f;
        [Tooltip("How far the moon's glow spreads, in degrees.")]
        [Range(1f, 40f)] public float moonGlowSpread = 8f;
        [Tooltip("How bright the moon and its glow are.")]
        [Range(0f, 4f)] public float moonBrightness = 1f;
        [Tooltip("The colour of the moon's disc.")]
        public Color moonDiscColour = new Color(0.86f, 0.9f, 1f);

        [Header("Lamps")]
        [Tooltip("How strongly the lighter's flame and Raggy's lamp light the farm outdoors (1 = as they light a room).")]
        [Range(0f, 3f)] public float lampStrength = 1f;
        [Tooltip("The yard light's colour: an old mercury-vapour lamp, bluish white.")]
        public Color yardLightColour = new Color(0.6f, 0.8f, 1f);
        /// <summary>
        /// The range allows 0, which leaves the yard light's colour with no strength.
        /// </summary>
        [Tooltip("How brightly the yard light lights the ground, the walls and the bodies round it.")]
        [Range(0f, 300f)] public float yardLightIntensity = 160f;
        [Tooltip("How far the yard light reaches, in metres.")]
        [Range(1f, 80f)] public float yardLightRange = 26f;
        [Tooltip("How much the yard light wavers: a failing lamp (0 = steady).")]
        [Range(0f, 1f)] public float yardLightFlicker = 0.25f;

        [Header("Wind in the corn")]
        [Tooltip("How far the tops of the corn sway, in metres.")]
        [Range(0f, 0.6f)] public float swayDistance = 0.08f;
        [Tooltip("How fast each plant flutters.")]
        [Range(0f, 6f)] public float swaySpeed = 1.6f;
        /// <summary>
        /// This comes on top of swayDistance, so with the defaults a top can move about 0.08 + 0.18
        /// = 0.26 m during a gust.
        /// </summary>
        [Tooltip("How much further the tops go when a gust rolls across the field, in metres.")]
        [Range(0f, 0.8f)] public float gustDistance = 0.18f;
        [Tooltip("How fast the gusts roll across the field.")]
        [Range(0f, 2f)] public float gustSpeed = 0.35f;
    }
}
