using Husk.Items;
using UnityEngine;

namespace Husk.Lighter
{
    /// <summary>
    /// Where the hands hold the lighter, the spray can and the other carried
    /// things, in the hand's local frame.
    /// </summary>
    public static class HeldPose
    {
        /// <summary>Degrees around world up from the viewmodel camera.</summary>
        public const float CaseYaw = 50f;

        /// <summary>Hand local y of the case's top face, model units.</summary>
        public const float RightIndexTop = 0.016f;

        /// <summary>Flame point in the hand's local frame, model units.</summary>
        public static readonly Vector3 Flame = new Vector3(0f, 0.052f, 0f);

        /// <summary>The case's turn in the hand's local frame.</summary>
        public static readonly Quaternion RightGripTurn = Quaternion.Euler(0f, -40f, 0f);

        /// <summary>The hand's lift from rest while burning.</summary>
        public static readonly Vector3 BurnLift = new Vector3(-0.02f, 0.035f, 0.05f);

        /// <summary>Seconds for the lift out and back.</summary>
        public const float BurnLiftSeconds = 0.16f;

        /// <summary>
        /// FlickSeconds is the whole length of the Flick curve; Flick returns 0 outside it.
        /// </summary>
        public const float FlickDegrees = 9f;
        public const float FlickSeconds = 0.18f;

        /// <summary>The can's yaw in the hand, in degrees.</summary>
        public const float CanYaw = 55f;

        /// <summary>
        /// The distance from the nozzle to the flame point along the raised can's forward axis.
        /// NozzleRaised sits this far behind Flame.
        /// </summary>
        public const float NozzleToFlame = 0.06f;

        public const float CanRaiseSeconds = 0.22f;
        public const float FireFromRaise = 0.8f;
        public const float JetAimDistance = 3f;
        public const float LitDistance = 1.7f;
        /// <summary>
        /// The share of FlickSeconds spent rising. With 0.30 and 0.18 s, the curve peaks at 0.054
        /// s.
        /// </summary>
        public const float FlameFill = 0.30f;

        public static readonly Vector3 NozzleInCan = new Vector3(0f, 0.072f, 0.012f);
        public static readonly Quaternion CanRaisedTurn = Quaternion.Euler(0f, CanYaw, -6f);
        public static readonly Vector3 CanLoweredPosition = new Vector3(-0.16f, -0.300f, -0.100f);
        public static readonly Quaternion CanLoweredTurn = Quaternion.Euler(35f, CanYaw, 10f);
        public static readonly Vector3 LeftOnCanPosition = new Vector3(0f, -0.012f, 0f);
        public static readonly Quaternion LeftOnCanTurn = Quaternion.Euler(0f, -15f, 0f);

        /// <summary>Where each elbow rests, standing.</summary>
        public static readonly Vector3 RightElbow = new Vector3(0.24f, -0.52f, 0.02f);
        public static readonly Vector3 LeftElbow = new Vector3(-0.24f, -0.52f, 0.02f);

        public const float MaxWristBend = 42f;

        public static readonly Vector3 CigarettePinch = new Vector3(0f, 0f, -0.016f);
        public static readonly Quaternion CigarettePinchTurn = Quaternion.LookRotation(new Vector3(0.45f, 1f, 0f).normalized, Vector3.back);
        public enum LeftGrip { Narrow, Wide, Pinch }

        public static readonly Quaternion LeftGripTurn = Quaternion.Euler(0f, 40f, 0f);

        /// <summary>
        /// Lifts or drops the grip so that a case whose top face is at indexTop lands at
        /// RightIndexTop. For example, indexTop 0.010 gives y 0.006.
        /// </summary>
        public static Vector3 RightGripPosition(float indexTop)
        {
            return new Vector3(0f, HeldPose.RightIndexTop - indexTop, 0f);
        }

        /// <summary>
        /// The flick's curve over its time: up from 0 to 1 and back to 0.
        /// </summary>
        public static float Flick(float t)
        {
            // Outside the window the result is 0, so callers can pass any elapsed time.
            if (t <= 0f || t >= FlickSeconds) return 0f;
            float u = t / FlickSeconds;
            // Worked example: t 0.09 gives u 0.5, which is on the falling side at (0.5 - 0.3) /
            // 0.7 ≈ 0.286 of the way down.
            return u < FlameFill ? Mathf.SmoothStep(0f, 1f, u / FlameFill) : Mathf.SmoothStep(1f, 0f, (u - FlameFill) / (1f - FlameFill));
        }

        /// <summary>
        /// CanRaisedPosition is built from NozzleRaised, so the raised can always puts its nozzle
        /// NozzleToFlame short of the flame.
        /// </summary>
        public static Vector3 NozzleRaised => Flame - CanRaisedTurn * Vector3.forward * NozzleToFlame;
        public static Vector3 CanRaisedPosition => NozzleRaised - CanRaisedTurn * NozzleInCan;

        public static void Can(float raise, out Vector3 position, out Quaternion turn)
        {
            // raise is clamped before easing, so values outside 0..1 hold the end pose. Position
            // and turn share one eased u and stay in step.
            float u = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(raise));
            position = Vector3.Lerp(CanLoweredPosition, CanRaisedPosition, u);
            turn = Quaternion.Slerp(CanLoweredTurn, CanRaisedTurn, u);
        }

        public static float StepRaise(float raise, bool up, float dt)
        {
            // Moves 1/CanRaiseSeconds per second toward the target without overshooting, so a full
            // raise from 0 takes 0.22 s.
            return Mathf.MoveTowards(raise, up ? 1f : 0f, dt / CanRaiseSeconds);
        }

        /// <summary>
        /// The light offset for a piece lit from the flame point: pointing away
        /// from the flame, and the zero vector when the flame is LitDistance
        /// or more away.
        /// </summary>
        public static Vector3 LitOffset(Vector3 piece, Vector3 flame)
        {
            Vector3 to = piece - flame;
            float d = to.magnitude;
            if (d >= LitDistance) return Vector3.zero;
            // A piece right on the flame has no direction, so down is used instead of dividing by
            // zero. The length is LitDistance - d; for example, d 0.7 gives 1.0.
            return (d > 0.0001f ? to / d : Vector3.down) * (LitDistance - d);
        }

        /// <summary>The hand turned toward the wrist, keeping its up, bent by at most MaxWristBend degrees.</summary>
        public static Quaternion Forearm(Quaternion hand, Vector3 toWrist)
        {
            // LookRotation needs a non-zero direction, so a wrist at the hand keeps the hand's
            // turn.
            if (toWrist.sqrMagnitude < 1e-8f) return hand;
            Quaternion bent = Quaternion.LookRotation(toWrist.normalized, hand * Vector3.up);
            float angle = Quaternion.Angle(hand, bent);
            // Slerping by MaxWristBend/angle caps the bend. For example, an angle of 84 gives t
            // 0.5, which is 42 degrees.
            return angle > MaxWristBend ? Quaternion.Slerp(hand, bent, MaxWristBend / angle) : bent;
        }

        public static LeftGrip GripFor(ThingKind kind, bool smoking)
        {
            // Cigarettes are handled before the switch because their grip also depends on smoking.
            if (kind == ThingKind.Cigarettes) return smoking ? LeftGrip.Pinch : LeftGrip.Narrow;
            switch (kind)
            {
                case ThingKind.Bottle: return LeftGrip.Wide;
                case ThingKind.Carbide:
                case ThingKind.Flashlight:
                case ThingKind.WalkieTalkie:
                    return LeftGrip.Narrow;
                // Every kind not listed here, including any added later, gets the wide grip.
                default:
                    return LeftGrip.Wide;
            }
        }

        public static float GripHeight(ThingKind kind)
        {
            switch (kind)
            {
                case ThingKind.Bottle: return 0.40f;
                case ThingKind.Flashlight: return 0.35f;
                default: return 0.42f;
            }
        }
    }
}
