using UnityEngine;

namespace Husk.Items
{
    /// <summary>Where a held thing is held while it's being used, seen from the player's own eyes (a local offset from the head).</summary>
    public static class FirstPersonUse
    {
        // Where a held thing rests: low in view and off to one side.
        public static readonly Vector3 RestPosition = new Vector3(-0.21f, -0.22f, 0.42f);
        public static readonly Quaternion RestRotation = Quaternion.Euler(4f, 8f, 0f);
        // The raised poses, one per use. Smoking lifts to the lips.
        public static readonly Vector3 LipsPosition = new Vector3(-0.01f, -0.055f, 0.16f);
        public static readonly Quaternion LipsRotation = Quaternion.Euler(40f, 10f, 0f);
        // Drinking tips the thing back at the mouth.
        public static readonly Vector3 MouthPosition = new Vector3(-0.03f, -0.02f, 0.3f);
        public static readonly Quaternion MouthRotation = Quaternion.Euler(-125f, 12f, 0f);
        /// <summary>
        /// Eating tips the thing back less than drinking does.
        /// </summary>
        public static readonly Vector3 EatPosition = new Vector3(0f, -0.03f, 0.24f);
        public static readonly Quaternion EatRotation = Quaternion.Euler(-60f, 0f, 0f);
        // The inhaler is held up close to the mouth.
        public static readonly Vector3 InhalerPosition = new Vector3(0f, -0.045f, 0.17f);
        public static readonly Quaternion InhalerRotation = Quaternion.Euler(-80f, 0f, 0f);
        // The med kit is held lower, in front of the chest.
        public static readonly Vector3 MedKitPosition = new Vector3(-0.05f, -0.15f, 0.34f);
        public static readonly Quaternion MedKitRotation = Quaternion.Euler(-28f, 18f, 0f);
        // Loading batteries holds them up about as high as the kit.
        public static readonly Vector3 BatteriesPosition = new Vector3(-0.06f, -0.17f, 0.32f);
        public static readonly Quaternion BatteriesRotation = Quaternion.Euler(-20f, 25f, 0f);
        /// <summary>Whether a use is shown from the player's eyes: only the uses that raise the held thing.</summary>
        public static bool Shows(PlayerAction action) =>
            action == PlayerAction.Smoking || action == PlayerAction.Drinking || action == PlayerAction.DrinkingWater
            || action == PlayerAction.Eating || action == PlayerAction.Inhaler || action == PlayerAction.MedKit
            || action == PlayerAction.LoadingBatteries;

        /// <summary>
        /// Drinking, DrinkingWater and any other action fall through to the mouth pose. Pose only
        /// calls this for actions that Shows accepts.
        /// </summary>
        private static void Up(PlayerAction action, out Vector3 position, out Quaternion rotation)
        {
            if (action == PlayerAction.Smoking) { position = LipsPosition; rotation = LipsRotation; }
            else if (action == PlayerAction.Eating) { position = EatPosition; rotation = EatRotation; }
            else if (action == PlayerAction.Inhaler) { position = InhalerPosition; rotation = InhalerRotation; }
            else if (action == PlayerAction.MedKit) { position = MedKitPosition; rotation = MedKitRotation; }
            else if (action == PlayerAction.LoadingBatteries) { position = BatteriesPosition; rotation = BatteriesRotation; }
            else { position = MouthPosition; rotation = MouthRotation; }
        }

        /// <summary>The pose the held thing takes while this use plays (elapsed of seconds): at rest when the use isn't shown from the eyes or isn't playing.</summary>
        public static void Pose(PlayerAction action, float elapsed, float seconds, out Vector3 position, out Quaternion rotation)
        {
            position = RestPosition;
            rotation = RestRotation;
            // Before the start or at the end the thing snaps to rest. A zero-length use is also
            // kept out of the division in Raised.
            if (!Shows(action) || seconds <= 0f || elapsed <= 0f || elapsed >= seconds) return;
            Up(action, out var up, out var turned);
            // How raised it is: rise from rest, hold, settle back at the end.
            float raised = Raised(action, elapsed, seconds);
            // Raised is 0 to 1, so the pose never overshoots the rest or raised ends.
            position = Vector3.Lerp(RestPosition, up, raised);
            rotation = Quaternion.Slerp(RestRotation, turned, raised);
            // A slight sway while it's in the air, scaled by how raised it is.
            float sway = Mathf.Sin(elapsed * 5.3f) * 0.002f * raised;
            // The sway peaks at 0.002 across and 0.0012 up. It is zero at rest and cycles about
            // every 1.19 s (2π / 5.3).
            position += new Vector3(sway, sway * 0.6f, 0f);
        }

        /// <summary>How raised the thing is through the use, 0 at rest to 1 held up.</summary>
        public static float Raised(PlayerAction action, float elapsed, float seconds)
        {
            if (!Shows(action) || seconds <= 0f) return 0f;
            // Past the end, t stays at 1 and falls through to rest. Before the start, t stays at 0
            // and returns 0.
            float t = Mathf.Clamp01(elapsed / seconds);
            // Rise until riseEnd, hold until holdEnd, and be back at rest by settleEnd.
            float riseEnd = 0.22f, holdEnd = 0.78f, settleEnd = 1f;
            // Smoking and the inhaler are back at rest by 0.8, so the last fifth stays at rest.
            // The med kit and batteries keep settleEnd at 1.
            if (action == PlayerAction.Smoking) { riseEnd = 0.18f; holdEnd = 0.62f; settleEnd = 0.8f; }
            else if (action == PlayerAction.Inhaler) { riseEnd = 0.25f; holdEnd = 0.6f; settleEnd = 0.8f; }
            else if (action == PlayerAction.MedKit || action == PlayerAction.LoadingBatteries) { riseEnd = 0.15f; holdEnd = 0.85f; }
            // With the defaults and a 5 s use, elapsed 0.55 gives t 0.11, half of riseEnd, so
            // raised is 0.5.
            if (t < riseEnd) return Mathf.SmoothStep(0f, 1f, t / riseEnd);
            if (t < holdEnd) return 1f;
            // For smoking, t 0.71 gives (0.71 - 0.62) / 0.18 = 0.5, so raised is 0.5 on the way
            // down.
            if (t < settleEnd) return Mathf.SmoothStep(1f, 0f, (t - holdEnd) / (settleEnd - holdEnd));
            return 0f;
        }

        /// <summary>The moment in a smoking use at which the smoke is breathed out, as a fraction of its length.</summary>
        public const float ExhaleAt = 0.7f;

        /// <summary>Whether stepping from before to after (seconds into a use that lasts seconds) passes the exhale of a smoking use.</summary>
        public static bool ExhalesBetween(PlayerAction action, float before, float after, float seconds)
            => action == PlayerAction.Smoking && seconds > 0f && before < ExhaleAt * seconds && after >= ExhaleAt * seconds;
    }
}
