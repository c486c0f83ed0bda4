using System.Text;
using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// Chooses a footstep material for what is underfoot.
    ///
    /// A marker placed on the thing decides outright. Otherwise the
    /// material comes from the names of the part being walked on: its
    /// own, its parent's, its grandparent's and its materials'. A name
    /// that only says open ground (dirt, grass, forest floor) gives way
    /// to what the place knows: the creek, the mud pens, painted ground
    /// and the corn patch. With no telling name, the place alone decides.
    /// </summary>
    public static class SurfaceRules
    {
        // A board over a ditch is still floor. Above this height the
        // ground below no longer counts, and unnamed footing is a
        // wooden floor.
        public const float RaisedFloor = 1.2f;

        /// <summary>How far past the water the creek's banks are mud.</summary>
        public const float CreekMudWidth = 2.5f;

        /// <summary>The creek runs north to south along this x.</summary>
        public const float CreekX = 250f;

        /// <summary>Half the width of the creek's water.</summary>
        public const float CreekHalfWidth = 4f;

        /// <summary>
        /// The creek and its banks only count between these two z values, inclusive.
        /// </summary>
        public const float CreekSouth = -393f;
        public const float CreekNorth = 407f;

        public const float CreekWadeHeight = 0.25f;

        public const float GroundY = -0.3f;

        /// <summary>Where the feet are, as the scene knows it.</summary>
        public struct Area
        {
            /// <summary>
            /// The creek and pens read x and z, and the creek also needs y below 0.55.
            /// </summary>
            public Vector3 position;

            /// <summary>How far the feet are above the ground itself.</summary>
            public float aboveGround;

            public bool inCornPatch, inDenseForest, inHouse;

            /// <summary>What someone painted on the ground, if anything.</summary>
            public SurfaceType? painted;
        }

        /// <summary>
        /// The names of the thing being walked on: itself, its
        /// parent, its grandparent, and the names of its materials.
        /// </summary>
        public struct Names
        {
            /// <summary>
            /// Any of these may be null or empty, and such a name is skipped. The looks array may
            /// be null too.
            /// </summary>
            public string own, parent, grandparent;

            /// <summary>The names of the materials drawn on it.</summary>
            public string[] looks;
        }

        /// <summary>
        /// Words that name a surface, with how much each one says.
        /// Within one name the first matching word counts. Across
        /// names a material beats a shape and a shape beats a place,
        /// and at equal strength the nearer name wins. A parent is
        /// heard only for shapes and materials, a grandparent only
        /// for materials.
        /// </summary>
        public static readonly (string word, SurfaceType surface, Strength strength)[] NamePatterns =
        {
            // Standing water.
            ("puddle", SurfaceType.Water, Strength.Material), ("water", SurfaceType.Water, Strength.Material),
            ("stream", SurfaceType.Water, Strength.Material), ("ford", SurfaceType.Water, Strength.Material),
            ("pond", SurfaceType.Water, Strength.Material), ("creek bed", SurfaceType.Water, Strength.Material),

            // Bare worked soil.
            ("wear", SurfaceType.Dirt, Strength.Material), ("rut", SurfaceType.Dirt, Strength.Material),
            ("mud dry", SurfaceType.Dirt, Strength.Material),
            // Wet soil.
            ("mud", SurfaceType.Mud, Strength.Material), ("wallow", SurfaceType.Mud, Strength.Material),
            ("hog lot", SurfaceType.Mud, Strength.Place),
            ("pig pen", SurfaceType.Mud, Strength.Place),
            ("pigpen", SurfaceType.Mud, Strength.Place),
            ("slurry", SurfaceType.Mud, Strength.Material),

            // Loose fill that buries the feet.
            ("hay", SurfaceType.Hay, Strength.Material), ("straw", SurfaceType.Hay, Strength.Material),
            ("bale", SurfaceType.Hay, Strength.Material), ("haybale", SurfaceType.Hay, Strength.Material),
            ("bedding", SurfaceType.Hay, Strength.Material),
            ("loft", SurfaceType.Hay, Strength.Shape),

            // Soft covered floor.
            ("carpet", SurfaceType.Carpet, Strength.Material), ("rug", SurfaceType.Carpet, Strength.Material),
            ("doormat", SurfaceType.Carpet, Strength.Material),

            // Sheet flooring.
            ("linoleum", SurfaceType.Linoleum, Strength.Material), ("lino", SurfaceType.Linoleum, Strength.Material),
            ("vinyl", SurfaceType.Linoleum, Strength.Material),

            // Rigid, even flooring, distinct from carpet and linoleum.
            ("tile", SurfaceType.Tile, Strength.Material), ("ceramic", SurfaceType.Tile, Strength.Material),
            ("terrazzo", SurfaceType.Tile, Strength.Material),

            // Sheet metal.
            ("grain bin", SurfaceType.Metal, Strength.Material),
            ("corrugated", SurfaceType.Metal, Strength.Material), ("metal", SurfaceType.Metal, Strength.Material),
            ("iron", SurfaceType.Metal, Strength.Material), ("steel", SurfaceType.Metal, Strength.Material),
            ("tin", SurfaceType.Metal, Strength.Material), ("grate", SurfaceType.Metal, Strength.Material),
            ("grating", SurfaceType.Metal, Strength.Material),
            ("culvert", SurfaceType.Metal, Strength.Material), ("silo", SurfaceType.Metal, Strength.Material),
            ("hatch", SurfaceType.Metal, Strength.Material),
            ("cattle guard", SurfaceType.Metal, Strength.Material),
            // Vehicles and machines.
            ("cessna", SurfaceType.Metal, Strength.Material), ("duster", SurfaceType.Metal, Strength.Material),
            ("truck", SurfaceType.Metal, Strength.Material), ("pickup", SurfaceType.Metal, Strength.Material),
            ("trailer", SurfaceType.Metal, Strength.Material), ("tractor", SurfaceType.Metal, Strength.Material),
            ("combine", SurfaceType.Metal, Strength.Material), ("jeep", SurfaceType.Metal, Strength.Material),
            ("m35", SurfaceType.Metal, Strength.Material), ("car", SurfaceType.Metal, Strength.Material),
            ("wagon", SurfaceType.Metal, Strength.Material), ("tank", SurfaceType.Metal, Strength.Material),
            // A ladder is metal by its shape.
            ("ladder", SurfaceType.Metal, Strength.Shape),

            // Hard masonry and aggregate.
            ("concrete", SurfaceType.Concrete, Strength.Material), ("cement", SurfaceType.Concrete, Strength.Material),
            ("asphalt", SurfaceType.Concrete, Strength.Material), ("tarmac", SurfaceType.Concrete, Strength.Material),
            ("pavement", SurfaceType.Concrete, Strength.Material), ("stone", SurfaceType.Concrete, Strength.Material),
            ("rock", SurfaceType.Concrete, Strength.Material), ("boulder", SurfaceType.Concrete, Strength.Material),
            ("brick", SurfaceType.Concrete, Strength.Material), ("cobble", SurfaceType.Concrete, Strength.Material),
            ("foundation", SurfaceType.Concrete, Strength.Material), ("barrier", SurfaceType.Concrete, Strength.Material),
            ("gravel", SurfaceType.Gravel, Strength.Material), ("ballast", SurfaceType.Gravel, Strength.Material),
            ("shingle", SurfaceType.Gravel, Strength.Material), ("pebble", SurfaceType.Gravel, Strength.Material),
            ("rubble", SurfaceType.Gravel, Strength.Material),

            // Growing corn.
            ("corn", SurfaceType.Corn, Strength.Material), ("stalk", SurfaceType.Corn, Strength.Material),

            // Turf and soil, from the ground itself.
            ("forest floor", SurfaceType.ForestFloor, Strength.Material),
            ("leaves", SurfaceType.ForestFloor, Strength.Material),
            ("leaf", SurfaceType.ForestFloor, Strength.Material),
            ("needles", SurfaceType.ForestFloor, Strength.Material),
            ("moss", SurfaceType.ForestFloor, Strength.Material),
            ("bracken", SurfaceType.ForestFloor, Strength.Material),
            ("fern", SurfaceType.ForestFloor, Strength.Material),
            ("grass", SurfaceType.Grass, Strength.Material), ("lawn", SurfaceType.Grass, Strength.Material),
            ("meadow", SurfaceType.Grass, Strength.Material), ("turf", SurfaceType.Grass, Strength.Material),
            ("pasture", SurfaceType.Grass, Strength.Material), ("prairie", SurfaceType.Grass, Strength.Material),
            ("sod", SurfaceType.Grass, Strength.Material), ("weeds", SurfaceType.Grass, Strength.Material),

            ("dirt", SurfaceType.Dirt, Strength.Material), ("soil", SurfaceType.Dirt, Strength.Material),
            ("earth", SurfaceType.Dirt, Strength.Material), ("sand", SurfaceType.Dirt, Strength.Material),
            ("clay", SurfaceType.Dirt, Strength.Material), ("dust", SurfaceType.Dirt, Strength.Material),

            // Wood, plank by plank.
            ("wood", SurfaceType.Wood, Strength.Material), ("wooden", SurfaceType.Wood, Strength.Material),
            ("plank", SurfaceType.Wood, Strength.Material), ("board", SurfaceType.Wood, Strength.Material),
            ("boards", SurfaceType.Wood, Strength.Material), ("oak", SurfaceType.Wood, Strength.Material),
            ("pine", SurfaceType.Wood, Strength.Material), ("timber", SurfaceType.Wood, Strength.Material),
            ("veneer", SurfaceType.Wood, Strength.Material), ("parquet", SurfaceType.Wood, Strength.Material),
            ("log", SurfaceType.Wood, Strength.Material), ("crate", SurfaceType.Wood, Strength.Material),
            ("pallet", SurfaceType.Wood, Strength.Material),

            // Wooden structure, by its shape.
            ("deck", SurfaceType.Wood, Strength.Shape), ("porch", SurfaceType.Wood, Strength.Shape),
            ("stoop", SurfaceType.Wood, Strength.Shape), ("bridge", SurfaceType.Wood, Strength.Shape),
            ("dock", SurfaceType.Wood, Strength.Shape), ("jetty", SurfaceType.Wood, Strength.Shape),
            ("pier", SurfaceType.Wood, Strength.Shape),
            ("stair", SurfaceType.Wood, Strength.Shape), ("stairs", SurfaceType.Wood, Strength.Shape),
            ("step", SurfaceType.Wood, Strength.Shape), ("landing", SurfaceType.Wood, Strength.Shape),
            ("platform", SurfaceType.Wood, Strength.Shape), ("table", SurfaceType.Wood, Strength.Shape),
            ("bench", SurfaceType.Wood, Strength.Shape), ("coop", SurfaceType.Wood, Strength.Shape),
            ("cabin", SurfaceType.Wood, Strength.Shape),

            // Named roads and yards.
            ("road", SurfaceType.Gravel, Strength.Place), ("lane", SurfaceType.Gravel, Strength.Place),
            ("drive", SurfaceType.Gravel, Strength.Place),
            ("track", SurfaceType.Dirt, Strength.Place), ("path", SurfaceType.Dirt, Strength.Place),
            ("garden", SurfaceType.Dirt, Strength.Place), ("field", SurfaceType.Dirt, Strength.Place),
            ("yard", SurfaceType.Dirt, Strength.Place),
            ("runway", SurfaceType.Concrete, Strength.Place), ("apron", SurfaceType.Gravel, Strength.Place),
            ("shoulder", SurfaceType.Gravel, Strength.Place), ("ruts", SurfaceType.Dirt, Strength.Place),

            // Grain, unmistakably.
            ("grain", SurfaceType.Hay, Strength.Material)
        };

        /// <summary>
        /// The order matters. Consider compares strengths with &lt; and scores them as 0, 10 and
        /// 20, so reordering the members changes which name wins.
        /// </summary>
        public enum Strength { Place, Shape, Material }

        /// <summary>The mud pens, on the ground plane (x, z).</summary>
        public static readonly Rect[] MudPens =
        {
            Rect.MinMaxRect(38f, 39f, 54f, 49f),
            Rect.MinMaxRect(47f, -5f,  66f,  8f)
        };

        /// <summary>
        /// The material the names give, if any word in them names one.
        /// </summary>
        public static bool FromNames(Names names, out SurfaceType surface, out string why)
        {
            // Wood here means nothing when the method returns false.
            surface = SurfaceType.Wood;
            why = "";
            // Starting below zero lets even a score of zero, the own name's place word, win.
            int best = -1;
            // Each level hears only words of at least its weakest strength. The own name hears
            // all, the parent hears shapes and materials, and the grandparent hears only
            // materials.
            Consider(names.own, 0, Strength.Place, ref best, ref surface, ref why);
            Consider(names.parent, 1, Strength.Shape, ref best, ref surface, ref why);
            Consider(names.grandparent, 2, Strength.Material, ref best, ref surface, ref why);
            // All looks share level 3. A tie never replaces the best, so at equal strength the
            // first look in the array keeps the result.
            if (names.looks != null)
                foreach (string look in names.looks)
                    Consider(look, 3, Strength.Place, ref best, ref surface, ref why);
            return best >= 0;
        }

        /// <summary>
        /// Folds one name into the running best. The score is strength * 10 minus level. With
        /// levels 0 to 3, a stronger word always beats a weaker one, whatever name it came from,
        /// and the level only breaks ties within a strength.
        /// </summary>
        static void Consider(string name, int level, Strength weakest,
            ref int best, ref SurfaceType surface, ref string why)
        {
            // Spaced would fail on a null name.
            if (string.IsNullOrEmpty(name)) return;
            // Padding with spaces lets HasWord match a word at either end of the name, the same as
            // one in the middle.
            string spaced = " " + Spaced(name) + " ";
            // The table is walked in order, so "first" means first in NamePatterns, not first in
            // the name. "dirt road" gives Dirt because "dirt" is listed before "road". "mud dry"
            // is listed ahead of "mud", so "MudDry" gives Dirt.
            foreach (var (word, kind, strength) in NamePatterns)
            {
                // A word too weak for this level is skipped, and the search goes on to later words
                // in the table.
                if (strength < weakest || !HasWord(spaced, word)) continue;

                // The first word a name matches is its only say.
                int score = (int)strength * 10 - level;
                // If the first word heard cannot beat the best so far, the whole name gives up
                // without trying later words. An own material scores 20, a parent material 19 and
                // an own shape 10, so a parent "steel" (19) beats an own "porch" (10).
                if (score <= best) return;
                best = score;
                surface = kind;
                string source = level == 0 ? "its name"
                    : level == 1 ? "its parent"
                    : level == 2 ? "its grandparent"
                    : "its material";
                why = "\"" + word + "\" in " + source;
                return;
            }
        }

        /// <summary>
        /// Matches a whole word or its plural in "s" or "es". "car" finds " cars " but not " carpet
        /// " or " cart ".
        /// </summary>
        static bool HasWord(string text, string word)
        {
            return text.Contains(" " + word + " ")
                || text.Contains(" " + word + "s ")
                || text.Contains(" " + word + "es ");
        }

        /// <summary>
        /// A name as lower-case words: camel case and digits followed
        /// by letters are split, and everything else becomes one space.
        /// </summary>
        public static string Spaced(string name)
        {
            var sb = new StringBuilder(name.Length + 8);
            char previous = ' ';
            foreach (char c in name)
            {
                // Splits camel case, so "HayBale" becomes "hay bale".
                if (char.IsUpper(c) && char.IsLower(previous)) sb.Append(' ');
                // Letters after digits are split off, but digits after letters are not. "M35Truck"
                // becomes "m35 truck", which keeps the word "m35" whole.
                if (char.IsLetter(c) && char.IsDigit(previous)) sb.Append(' ');
                // Each run of other characters becomes one space, and the length check keeps a
                // space from being added at the start.
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
                else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                previous = c;
            }
            // Trim drops the single trailing space left by a name that ends in a separator.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Only Dirt, Grass and ForestFloor count. Names giving these yield to PlaceRefines in
        /// Decide, and paint of these loses to the corn patch.
        /// </summary>
        public static bool IsOpenGround(SurfaceType s)
        {
            switch (s)
            {
                case SurfaceType.Dirt:
                case SurfaceType.Grass:
                    return true;
            }
            return s == SurfaceType.ForestFloor;
        }

        /// <summary>
        /// What the place says about the ground: the creek and its
        /// banks, the mud pens, paint and the corn patch. Nothing
        /// above a raised floor, where the ground is not underfoot.
        /// </summary>
        public static bool PlaceRefines(Area area, out SurfaceType surface, out string why)
        {
            var p = area.position;
            surface = SurfaceType.Dirt;
            why = "";
            // Above a raised floor the place has no say, so creek, pens, paint and corn are all
            // skipped.
            if (area.aboveGround > RaisedFloor) return false;

            // Feet at y 0.55 or higher, or outside the creek's z span, get neither water nor bank.
            if (p.z >= CreekSouth && p.z <= CreekNorth && p.y < 0.55f)
            {
                float offset = Mathf.Abs(p.x - CreekX);
                // At x 253 the offset is 3, within 4, so the result is water. At x 255 it is 5,
                // within 6.5, so the result is bank mud. At x 257 it is neither.
                if (offset <= CreekHalfWidth)
                { surface = SurfaceType.Water; why = "in the creek"; return true; }
                if (offset <= CreekHalfWidth + CreekMudWidth)
                { surface = SurfaceType.Mud; why = "creek bank"; return true; }
            }
            // The pens test x and z only, so any height up to the raised floor counts.
            foreach (var r in MudPens)
                if (r.Contains(new Vector2(p.x, p.z)))
                { surface = SurfaceType.Mud; why = "a muddy pen"; return true; }

            // Paint of a firm material beats the corn patch; paint of
            // open ground does not.
            if (area.painted.HasValue && !IsOpenGround(area.painted.Value))
            { surface = area.painted.Value; why = "painted on the ground"; return true; }
            if (area.inCornPatch)
            { surface = SurfaceType.Corn; why = "corn patch"; return true; }
            // Only open-ground paint reaches here, and only outside the corn patch.
            if (area.painted.HasValue)
            { surface = area.painted.Value; why = "painted on the ground"; return true; }
            return false;
        }

        /// <summary>The ground by its place alone, for a thing with no telling name.</summary>
        public static SurfaceType FromArea(Area area, out string why)
        {
            // The house wins over everything below it, including the creek and the pens.
            if (area.inHouse) { why = "in the house"; return SurfaceType.Wood; }
            // This is checked here as well, because PlaceRefines returning false above a raised
            // floor would otherwise leave the forest and zone checks to decide.
            if (area.aboveGround > RaisedFloor) { why = "raised floor"; return SurfaceType.Wood; }
            if (PlaceRefines(area, out SurfaceType place, out why)) return place;
            // Dense forest is asked only after the place gives nothing, so creek water or paint
            // inside a dense forest still wins.
            if (area.inDenseForest) { why = "dense forest"; return SurfaceType.ForestFloor; }

            // The Airstrip and Creek zones sound as grass. Water and bank mud come only from
            // PlaceRefines.
            switch (ZoneSoundMap.ZoneAt(area.position))
            {
                case SoundZone.Forest:
                    why = "forest zone"; return SurfaceType.ForestFloor;
                case SoundZone.Prairie:
                    why = "prairie zone"; return SurfaceType.Grass;
                case SoundZone.Airstrip:
                    why = "airstrip zone"; return SurfaceType.Grass;
                case SoundZone.Creek:
                    why = "creek zone"; return SurfaceType.Grass;
                default:
                    why = "farm ground"; return SurfaceType.Dirt;
            }
        }

        public static SurfaceType Decide(SurfaceType? marker, Names names, Area area, out string why)
        {
            // A marker wins even over a raised floor or the house.
            if (marker.HasValue) { why = "marker"; return marker.Value; }

            // Only open-ground results are refined, so a firm name such as "porch" ignores the
            // place. A refined reason reads like: creek bank (over "grass" in its name).
            if (FromNames(names, out SurfaceType surface, out string fromNames))
            {
                // A name that only says open ground gives way to what
                // the place knows about that ground.
                if (IsOpenGround(surface) && PlaceRefines(area, out SurfaceType place, out string placeWhy))
                { why = placeWhy + " (over " + fromNames + ")"; return place; }
                why = fromNames;
                return surface;
            }
            // With no telling name the area alone decides, house and raised floor rules included.
            return FromArea(area, out why);
        }

        /// <summary>
        /// The nearest recorded material, once the kind of it is
        /// missing from a pack.
        /// </summary>
        public static SurfaceType Fallback(SurfaceType s)
        {
            // Following the chain from any kind ends between Wood and Dirt, which point at each
            // other. Linoleum goes to Tile, then Concrete, then Wood, then Dirt, then back to
            // Wood.
            switch (s)
            {
                case SurfaceType.Carpet:
                    return SurfaceType.Wood;    // a rug in a room is under boards
                case SurfaceType.Linoleum:
                    return SurfaceType.Tile;    // vinyl is flat and even, like tile
                case SurfaceType.Tile:
                    return SurfaceType.Concrete;  // glazed floor backstop
                case SurfaceType.Concrete:
                    return SurfaceType.Wood;    // a slab's nearer recorded floor is planking
                case SurfaceType.Gravel:
                    return SurfaceType.Dirt;
                case SurfaceType.Grass:
                    return SurfaceType.Dirt;    // the flat plane recorded no turf
                case SurfaceType.Corn:
                    return SurfaceType.Grass;   // recorded corn still reaches soft turf
                case SurfaceType.ForestFloor:
                    return SurfaceType.Grass;   // an unused forest walk reaches soft turf
                case SurfaceType.Mud:
                    return SurfaceType.Dirt;
                case SurfaceType.Water:
                    return SurfaceType.Mud;
                case SurfaceType.Hay:
                    return SurfaceType.Grass;
                case SurfaceType.Metal:
                    return SurfaceType.Concrete; // both hard, and concrete is recorded
                case SurfaceType.Dirt:
                    return SurfaceType.Wood;
                case SurfaceType.Wood:
                    return SurfaceType.Dirt;
                default:
                    return SurfaceType.Dirt;
            }
        }
    }
}
