using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// The part of a problem report that says where the player was: the
    /// position, the place, the compass direction and degrees of the camera's
    /// yaw, and how far it looked up or down when that is 10 degrees or more.
    /// </summary>
    public static class ReportPlace
    {
        /// <summary>
        /// Each point covers 45 degrees centred on it. Example: yaw 350 or -10 gives 7.78, rounded
        /// to 8, and 8 % 8 is north.
        /// </summary>
        public static string Compass(float yaw)
        {
            float degrees = Mathf.Repeat(yaw, 360f);
            return Points[Mathf.RoundToInt(degrees / 45f) % 8];
        }

        /// <param name="at">the player's position</param>
        public static string Describe(Vector3 at, float yaw, float pitch, string place)
        {
            // Invariant culture keeps a dot as the decimal sign whatever the machine's language.
            string where = "x " + at.x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                         + ", z " + at.z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                         + ", height " + at.y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(place)) where += "; " + place;
            // % 360 makes 359.6, which rounds to 360, read as 0.
            int degrees = Mathf.RoundToInt(Mathf.Repeat(yaw, 360f)) % 360;
            where += "; facing " + Compass(yaw) + " (" + degrees + " degrees)";
            // DeltaAngle maps 350 to -10, so a camera pitch of 350 reads as looking up 10 degrees.
            float tilt = Mathf.DeltaAngle(0f, pitch);
            if (Mathf.Abs(tilt) >= 10f)
                // a positive pitch looks down
                where += ", looking " + (tilt > 0 ? "down " : "up ") + Mathf.RoundToInt(Mathf.Abs(tilt)) + " degrees";
            return where;
        }

        private static readonly string[] Points =
        {
            "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west",
        };
    }
}
