/*
 * Holds the inspector numbers for how the radio sounds and behaves: loudness and falloff with
 * distance, damping per wall, button and dial speeds, mix levels, table radios and how far away it
 * can be put down. It only holds values; the Range and Min limits apply in the inspector, not when
 * code writes the fields.
 */
using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// How the emergency radio carries. Kept apart from the clip and the sources, so the falloff and the
    /// crackle can be adjusted without booting the whole scenario.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Radio Tuning", fileName = "RadioTuning")]
    public class RadioTuning : ScriptableObject
    {
        [Header("Sound")]
        [Tooltip("How loud the radio is, 0 to 1 (before the game's own volume setting).")]
        [Range(0f, 1f)]
        public float volume = 0.7f;

        [Tooltip("Within this many metres the radio is at full loudness.")]
        [Min(0.1f)]
        public float fullVolumeDistance = 1.5f;

        [Tooltip("Beyond this many metres the radio can no longer be heard.")]
        [Min(1f)]
        public float hearingDistance = 22f;

        /// <summary>
        /// Multiplies volume: with the defaults, 0.7 × 0.45 gives 0.315 in the pocket.
        /// </summary>
        [Tooltip("How loud it is while in your pocket, as a share of the normal loudness. It also sounds muffled.")]
        [Range(0f, 1f)]
        public float pocketVolume = 0.45f;

        /// <summary>
        /// The factor compounds for each barrier: at 0.45, one wall gives 0.45 of the loudness, two
        /// give 0.2025 and three about 0.09.
        /// </summary>
        [Header("Through walls and floors")]
        [Tooltip("Each wall, floor or closed door between you and the radio multiplies its loudness by this. " +
                 "0.45: the next room is under half as loud, three rooms away is a faint murmur.")]
        [Range(0f, 1f)]
        public float wallVolume = 0.45f;

        [Tooltip("How muffled it sounds through one wall: the highest pitch (Hz) that still gets through. " +
                 "Lower is more muffled; every further wall muffles it more.")]
        [Range(200f, 8000f)]
        public float wallCutoff = 1500f;

        [Tooltip("Things smaller than this (metres, in every direction) do not block the sound: chairs, tables, boxes.")]
        [Min(0.1f)]
        public float smallestBlocker = 1.5f;

        /// <summary>
        /// Used as RadioPlaylist.Tick's wind, 10 winds 10 seconds of song per second held. While
        /// the song plays, its own second adds on, so forward gives 11 and rewind −9.
        /// </summary>
        [Header("Buttons")]
        [Tooltip("Rewind and fast forward: seconds of song wound per second the button is held.")]
        [Min(1f)]
        public float windSpeed = 10f;

        /// <summary>
        /// RadioDial gives each station a reach of 0.4 on either side. At 1.2 stations per second
        /// the needle spends about 0.17 s in the 0.2-wide gap between neighbours, where only static
        /// comes in.
        /// </summary>
        [Header("The dial")]
        [Tooltip("How fast the needle moves when you tune (8 and 9), in stations per second. Slower means more static on the way.")]
        [Min(0.1f)]
        public float dialSpeed = 1.2f;

        [Tooltip("How loud the static between stations is, compared with a station.")]
        [Range(0f, 1f)]
        public float staticVolume = 0.35f;

        [Tooltip("How loud the record station is, compared with your own music.")]
        [Range(0f, 1f)]
        public float recordsVolume = 0.9f;

        [Tooltip("How loud the emergency broadcast is, compared with your own music.")]
        [Range(0f, 1f)]
        public float broadcastVolume = 1f;

        /// <summary>
        /// RadioDial.Crackle triples this in the cellar, so 0.15 becomes 0.45. The 0.33 ceiling
        /// keeps even the maximum at 0.99, inside its 0..1 clamp.
        /// </summary>
        [Tooltip("The light crackle under the emergency broadcast, 0 to 1 (owner: light crackle, three times as much in the cellar).")]
        [Range(0f, 0.33f)]
        public float broadcastCrackle = 0.15f;

        [Header("The table radios (0.22.0, owner question 105: every radio plays the broadcast)")]
        [Tooltip("How loud the emergency broadcast is from a radio standing on a desk or a shelf (the hangar, the office, the lookout, the ranger cabin, the house), 0 to 1. Quiet: it is heard only near.")]
        [Range(0f, 1f)]
        public float tableVolume = 0.3f;

        [Tooltip("Within this many metres a table radio is at its full (quiet) loudness.")]
        [Min(0.1f)]
        public float tableFullVolumeDistance = 1f;

        [Tooltip("Beyond this many metres a table radio is not heard at all.")]
        [Min(1f)]
        public float tableHearingDistance = 7f;

        [Tooltip("How much static lies on a table radio's broadcast, compared with the voice (an old set, badly tuned).")]
        [Range(0f, 1f)]
        public float tableStatic = 0.45f;

        [Header("Putting it down")]
        [Tooltip("How far ahead (metres) you can put the radio down, along where you look.")]
        [Min(0.5f)]
        public float putDownReach = 2.2f;
    }
}
