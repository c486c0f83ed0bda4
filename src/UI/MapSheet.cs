using System;
using System.Collections.Generic;
using System.Globalization;
using Husk.Audio;
using UnityEngine;

namespace Husk.UI
{
    // Where the drawn map falls, and the written sheet of labels beside it.
    //
    // World positions are on the floor, in metres: x is east, z is north.
    // On the picture x runs east and y runs north; on screen north is up.
    public static class MapSheet
    {
        // What a line of the sheet is: a place, a land, a way, a stream.
        public enum Kind { Area, Place, Farm, Checkpoint, Road, Water, Small }
        public struct Label { public Kind Kind; public Vector2 Where; public float Angle; public string Words; }

        public const string PictureName = "UI/map_paper";
        public const string LabelsName = "UI/map_labels";
        /// <summary>
        /// Inset stays an all-zero Rect when the sheet has no valid inset line.
        /// </summary>
        public class Writing { public Rect Inset; public readonly List<Label> Labels = new List<Label>(); }

        // The same ZoneSoundMap corners, so the written map and the walked one cannot come apart.
        public static readonly Rect World = ZoneSoundMap.Map;

        public static Vector2 ToPicture(Vector3 world, Rect area)
            => new Vector2((world.x - area.xMin) / area.width, (world.z - area.yMin) / area.height);
        public static Vector2 ToPicture(Vector3 world) => ToPicture(world, World);

        public static Vector2 ToScreen(Vector3 world, Rect area, Rect drawn)
        {
            var p = ToPicture(world, area);
            // GUI y grows downward, so north fraction 1 lands on drawn.y, the top edge. With drawn
            // (100,50,400,300) and p (0.25,0.5), the result is (200,200).
            return new Vector2(drawn.x + p.x * drawn.width, drawn.yMax - p.y * drawn.height);
        }
        public static Vector2 ToScreen(Vector3 world, Rect drawn) => ToScreen(world, World, drawn);

        public static Vector3 ToWorld(Vector2 screen, Rect area, Rect drawn)
        {
            var u = (screen.x - drawn.x) / drawn.width;               // east fraction (rightmost = east)
            var v = (drawn.yMax - screen.y) / drawn.height;           // north fraction (top = north)
            // Height is not known from the map, so y is 0.
            return new Vector3(area.xMin + u * area.width, 0f, area.yMin + v * area.height);
        }

        public static bool Inside(Vector3 world, Rect area)
            => area.Contains(new Vector2(world.x, world.z));

        // Forward to a compass bearing, 0 = north, clockwise.
        // A forward with almost no horizontal part gives 0.
        public static float Heading(Vector3 forward)
        {
            if (new Vector2(forward.x, forward.z).sqrMagnitude < 1e-8f) return 0f;
            var deg = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            // Atan2(x, z) puts north at 0 and east at 90. West gives -90, which becomes 270.
            return deg < 0f ? deg + 360f : deg;
        }

        // The drawn part of the picture, as a UV rect for DrawTexture —
        // whatever of the file lies outside it is never shown.
        public static Rect TexCoordsOf(Rect area)
        {
            var min = ToPicture(new Vector3(area.xMin, 0f, area.yMin));
            var max = ToPicture(new Vector3(area.xMax, 0f, area.yMax));
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        // One line of the sheet: kind|x|z|angle|words, or inset|x|y|width|height.
        public static string Line(Kind kind, float x, float z, float angle, string words)
            => kind.ToString().ToLowerInvariant() + "|" + F(x) + "|" + F(z) + "|" + F(angle) + "|"
                + words.Replace("|", " ").Replace("\n", " ");

        public static string InsetLine(Rect area)
            => "inset|" + F(area.x) + "|" + F(area.y) + "|" + F(area.width) + "|" + F(area.height);

        /// <summary>
        /// Positions are rounded to 0.01 on writing. The invariant '.' matches what Number reads.
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        public static Writing Parse(string text)
        {
            var w = new Writing();
            if (string.IsNullOrEmpty(text)) return w;
            foreach (var raw in text.Split('\n'))
            {
                // Trim also removes the '\r' of CRLF line ends.
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split('|');
                // Lines with fewer than five fields or an unreadable number are dropped without
                // notice. Only parts[4] becomes the words.
                if (parts.Length < 5 || !Number(parts[1], out var x) || !Number(parts[2], out var z) || !Number(parts[3], out var angle)) continue;
                if (parts[0] == "inset")
                {
                    // The x, z and angle fields of an inset line hold x, y and width, and the
                    // fifth field holds height. A later inset line replaces an earlier one.
                    if (Number(parts[4], out var h)) w.Inset = new Rect(x, z, angle, h);
                    continue;
                }
                if (!KindOf(parts[0], out var kind)) continue;
                w.Labels.Add(new Label { Kind = kind, Where = new Vector2(x, z), Angle = angle, Words = parts[4] });
            }
            return w;
        }

        private static bool Number(string s, out float v)
            => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        private static bool KindOf(string word, out Kind kind)
        {
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
                if (k.ToString().ToLowerInvariant() == word) { kind = k; return true; }
            kind = Kind.Place; return false;
        }

    }
}
