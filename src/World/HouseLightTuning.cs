using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// The ceiling lights, on a tuning asset the owner keeps at
    /// Resources/HouseLightTuning.asset (create one from the menu below if it
    /// is missing: HouseLights reads it when it builds).
    ///
    /// Each room's own light comes and goes, on its own, tens of seconds to a
    /// minute each way, each change with a bit of flicker. Owner's
    /// picks are the defaults: on 30-60 s, off 15-30 s, both on per-room
    /// schedules so never two lights answer the same clock.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/House Light Tuning", fileName = "HouseLightTuning")]
    public class HouseLightTuning : ScriptableObject
    {
        /// <summary>
        /// Resources.Load path: relative to a Resources folder, with no extension.
        /// </summary>
        public const string ResourcePath = "HouseLightTuning";

        [Header("When (owner: on 30 s to a minute, off 15 to 30 s; each room on its own)")]
        [Tooltip("Seconds a light stays on, shortest and longest.")]
        public Vector2 onSeconds = new Vector2(30f, 60f);
        [Tooltip("Seconds a light stays off, shortest and longest.")]
        public Vector2 offSeconds = new Vector2(15f, 30f);
        [Tooltip("Seconds each change flickers before it holds, shortest and longest.")]
        public Vector2 flickerSeconds = new Vector2(0.7f, 1.6f);
        [Tooltip("How long one blink of the flicker lasts, in seconds.")]
        [Min(0.02f)] public float flickerSlotSeconds = 0.06f;
        [Tooltip("The share of rooms that are lit when the run starts.")]
        [Range(0f, 1f)] public float startOnShare = 0.65f;

        [Header("How it looks")]
        [Tooltip("The bulb's colour: an old tungsten bulb, warmer than daylight, paler than the lighter's flame.")]
        public Color colour = new Color(1f, 0.79f, 0.52f);
        [Tooltip("How bright the room's light is when fully on. Kept dim on purpose: a 40-watt bulb in a big room, so the corn and the figure still hide in the corners and the lighter still matters.")]
        [Min(0f)] public float intensity = 3.5f;
        [Tooltip("How brightly the glass bowl or the bare bulb glows when on.")]
        [Min(0f)] public float glow = 1.3f;
        [Tooltip("The light's reach is measured to the room's walls when the house loads; it is kept between these, in metres.")]
        public Vector2 range = new Vector2(3.5f, 8f);

        [Header("Cost")]
        [Tooltip("Only rooms whose light is within this many metres of this PC's camera have a real light switched on (the glass still glows from further).")]
        [Min(5f)] public float nearMetres = 20f;

        /// <summary>
        /// Built fresh on each read. A pair entered backwards collapses to its x: onSeconds (60,
        /// 30) gives on 60-60 s.
        /// </summary>
        public HouseLightSchedule.Numbers Numbers => new HouseLightSchedule.Numbers
        {
            onMin = onSeconds.x, onMax = Mathf.Max(onSeconds.x, onSeconds.y),
            offMin = offSeconds.x, offMax = Mathf.Max(offSeconds.x, offSeconds.y),
            flickerMin = flickerSeconds.x, flickerMax = Mathf.Max(flickerSeconds.x, flickerSeconds.y),
            slotSeconds = flickerSlotSeconds, startOnShare = startOnShare,
        };
    }
}
