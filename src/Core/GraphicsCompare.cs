/*
 * Describes each row of the graphics comparison view as a Setting: the values it can take, their
 * display names, and a getter and setter onto GraphicsChoices. LevelOf maps the player's current
 * choices onto the nearest listed value. At builds the choices for a chosen level on top of the
 * High preset, and PictureName names the picture for that level. ForRow finds a row by its label,
 * and rows built with a note instead of levels carry no getter or setter.
 */
using System;
using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// What each setting looks like. There is a picture for every level of every setting, named
    /// by the setting's key and the level's number; a row with no pictures carries a note instead.
    /// </summary>
    public static class GraphicsCompare
    {
        /// <summary>
        /// One comparison row. Levels and names run in parallel, index for index, and that index is
        /// the level number used by LevelOf, At and PictureName.
        /// </summary>
        public sealed class Setting
        {
            /// <summary>
            /// Label shown in the settings list; ForRow matches on it exactly.
            /// </summary>
            public string row;
            /// <summary>
            /// Forms the picture name, so it has to match the names the pictures are saved under.
            /// </summary>
            public string key;
            public CompareSpot spot;
            /// <summary>
            /// Setting values in level order; they need not rise, as the texture row lists 2, 1, 0,
            /// so a textureQuality of 0 reads as level 2, Full.
            /// </summary>
            public float[] levels;
            public string[] names;
            /// <summary>
            /// Reads the setting as a float: booleans read as 0 or 1, whole-number settings as
            /// their int.
            /// </summary>
            public Func<GraphicsChoices, float> get;
            /// <summary>
            /// Returns the choices with the setting replaced by a level value; whole-number
            /// settings round it, and boolean ones treat anything above 0.5 as on.
            /// </summary>
            public Func<GraphicsChoices, float, GraphicsChoices> set;
            /// <summary>
            /// Set only on rows with no pictures, which leave levels, names, get and set empty.
            /// </summary>
            public string note;

            /// <summary>The level your current choices are at, by its number: the level nearest
            /// to the setting's value, 0 when the setting has no levels.</summary>
            public int LevelOf(GraphicsChoices c)
            {
                // Rows that carry only a note land here and report level 0.
                if (levels == null || levels.Length == 0) return 0;
                float v = get(c);
                int best = 0;
                for (int i = 1; i < levels.Length; i++)
                    if (Mathf.Abs(levels[i] - v) < Mathf.Abs(levels[best] - v)) best = i;
                return best;
            }

            /// <summary>The High preset with this setting at this level, the level clamped to
            /// the ones there are.</summary>
            public GraphicsChoices At(int level)
            {
                // Starting from High rather than the player's own choices means the pictures for
                // one row differ in this setting only. A level of 7 on the four-level scale row
                // clamps to 3 and gives a renderScale of 1.
                return set(GraphicsPresets.Of(GraphicsPreset.High), levels[Mathf.Clamp(level, 0, levels.Length - 1)]);
            }

            public string PictureName(int level)
            {
                // Level 2 of the scale row gives SettingsCompare/scale_2.
                return "SettingsCompare/" + key + "_" + level;
            }
        }

        /// <summary>
        /// An index in this array is the Preset row's level, so the array must line up with that
        /// row's levels and names.
        /// </summary>
        static readonly GraphicsPreset[] PresetOrder =
            { GraphicsPreset.Potato, GraphicsPreset.Medium, GraphicsPreset.High, GraphicsPreset.Ultra };

        /// <summary>
        /// Shorthand for the rows that have pictures; their note stays null.
        /// </summary>
        static Setting S(string row, string key, CompareSpot spot, float[] levels, string[] names,
            Func<GraphicsChoices, float> get, Func<GraphicsChoices, float, GraphicsChoices> set)
        {
            return new Setting { row = row, key = key, spot = spot, levels = levels,
                names = names, get = get, set = set };
        }

        /// <summary>
        /// The Preset row reads which preset the choices match and falls back to level 2, High,
        /// when it is none of the four in PresetOrder. Setting it rounds and clamps the value to 0
        /// through 3, then returns that whole preset and ignores the choices passed in.
        /// </summary>
        public static readonly Setting[] All = new Setting[]
        {
            S("Preset", "preset", CompareSpot.Field, new float[] { 0, 1, 2, 3 },
                new[] { "Potato", "Medium", "High", "Ultra" },
                c => { int i = Array.IndexOf(PresetOrder, GraphicsPresets.Which(c)); return i < 0 ? 2 : i; },
                (c, v) => GraphicsPresets.Of(PresetOrder[Mathf.Clamp(Mathf.RoundToInt(v), 0, 3)])),

            S("Render resolution", "scale", CompareSpot.Yard, new float[] { 0.5f, 0.67f, 0.85f, 1f },
                new[] { "50%", "67%", "85%", "100%" },
                c => c.renderScale, (c, v) => { c.renderScale = v; return c; }),

            S("Corn density", "density", CompareSpot.Field, new float[] { 0.4f, 0.75f, 1f },
                new[] { "40%", "75%", "100%" },
                c => c.cornDensity, (c, v) => { c.cornDensity = v; return c; }),

            S("Detailed corn", "rich", CompareSpot.Field, new float[] { 0, 22, 38, 50 },
                new[] { "None", "22 m", "38 m", "50 m" },
                c => c.cornRichReach, (c, v) => { c.cornRichReach = v; return c; }),

            S("Whole corn plants", "plain", CompareSpot.Field, new float[] { 25, 45, 62, 75 },
                new[] { "25 m", "45 m", "62 m", "75 m" },
                c => c.cornPlainReach, (c, v) => { c.cornPlainReach = v; return c; }),

            S("Far corn", "cards", CompareSpot.Far, new float[] { 60, 80, 95, 120 },
                new[] { "60 m", "80 m", "95 m", "120 m" },
                c => c.cornCardReach, (c, v) => { c.cornCardReach = v; return c; }),

            S("Corn in the house: detail", "housedetail", CompareSpot.HouseCorn, new float[] { 0, 4, 7, 10 },
                new[] { "None", "4 m", "7 m", "10 m" },
                c => c.houseCornDetail, (c, v) => { c.houseCornDetail = v; return c; }),

            S("Corn in the house: shadows", "houseshadows", CompareSpot.HouseCorn, new float[] { 0, 4, 7, 10 },
                new[] { "None", "4 m", "7 m", "10 m" },
                c => c.houseCornShadows, (c, v) => { c.houseCornShadows = v; return c; }),

            S("Lighter shadow quality", "shadowmap", CompareSpot.HouseCorn, new float[] { 0, 1, 2, 3 },
                new[] { "Low", "Medium", "High", "Very high" },
                c => c.shadowSize, (c, v) => { c.shadowSize = Mathf.RoundToInt(v); return c; }),

            S("Soft shadows", "soft", CompareSpot.HouseCorn, new float[] { 0, 1 },
                new[] { "Off", "On" },
                c => c.softShadows ? 1f : 0f, (c, v) => { c.softShadows = v > 0.5f; return c; }),

            S("Fog", "fog", CompareSpot.Fog, new float[] { 0, 1 },
                new[] { "Plain", "Drifting" },
                c => c.fogQuality, (c, v) => { c.fogQuality = Mathf.RoundToInt(v); return c; }),

            S("Texture quality", "textures", CompareSpot.Wall, new float[] { 2, 1, 0 },
                new[] { "Quarter", "Half", "Full" },
                c => c.textureQuality, (c, v) => { c.textureQuality = Mathf.RoundToInt(v); return c; }),

            S("Anti-aliasing", "aa", CompareSpot.Yard, new float[] { 0, 1, 2 },
                new[] { "Off", "FXAA", "SMAA" },
                c => c.antiAliasing, (c, v) => { c.antiAliasing = Mathf.RoundToInt(v); return c; }),

            S("Draw distance", "draw", CompareSpot.Far, new float[] { 200, 330, 450, 550 },
                new[] { "200 m", "330 m", "450 m", "550 m" },
                c => c.drawDistance, (c, v) => { c.drawDistance = v; return c; }),

            new Setting { row = "House drawn from", key = "interior", note =
                "No picture: from that far off, at night, the rooms cannot be seen through the windows either way. Lower is faster out on the farm." },

            S("Grime", "grime", CompareSpot.Cobweb, new float[] { 0, 1 },
                new[] { "Off", "On" },
                c => c.grime ? 1f : 0f, (c, v) => { c.grime = v > 0.5f; return c; }),

            S("Clutter", "clutter", CompareSpot.Barn, new float[] { 0, 1 },
                new[] { "Off", "On" },
                c => c.clutter ? 1f : 0f, (c, v) => { c.clutter = v > 0.5f; return c; }),

            S("Clouds", "clouds", CompareSpot.Sky, new float[] { 0, 1 },
                new[] { "Off", "On" },
                c => c.clouds ? 1f : 0f, (c, v) => { c.clouds = v > 0.5f; return c; }),

            S("Moon shadows", "moon", CompareSpot.Yard, new float[] { 0, 8, 16 },
                new[] { "None", "8", "16" },
                c => c.moonShadows, (c, v) => { c.moonShadows = Mathf.RoundToInt(v); return c; }),

            new Setting { row = "DirectX", key = "directx", note =
                "No picture: DirectX 11 and 12 look the same. Try the other one if the game stutters or crashes." },
        };

        public static Setting ForRow(string row)
        {
            // The first row with an exactly matching label wins; the result is null when no row
            // matches.
            foreach (var s in All) if (s.row == row) return s;
            return null;
        }

        // The size of each comparison picture.
        public const int Width = 640, Height = 360;
    }
}
