/*
 * Gathers the fixed data for one rigged character: resource paths for her body and props, node
 * names, clip names, clip lengths, moments inside those clips, a few distances, and a table with
 * one row per clip giving its name, whether it loops, and its length. Each table row takes its
 * length from one of the *Seconds constants, so editing a constant changes that row too. The last
 * nine row names reuse the name constants, while Idle, Walk, BoardBoat, Steer and HopOff are
 * written inline.
 */
namespace Husk.Creatures
{
    /// <summary>
    /// The special character's clips and the shape of her rig.
    /// </summary>
    public static class WillieClips
    {
        public const string BodyResource = "Creatures/WillieBody";

        public const string BoatResource = "Creatures/Willie/Boat";
        public const string AnchorResource = "Creatures/Willie/Anchor";
        public const string KnifeResource =  "Creatures/Willie/Knife";
        public const string PieResource =    "Creatures/Willie/Pie";
        public const string BombResource =       "Creatures/Willie/Bomb";
        public const string BananaPeelResource = "Creatures/Willie/BananaPeel";
        public const string TacksResource =      "Creatures/Willie/Tacks";
        public const string WhistleResource =    "Creatures/Willie/Whistle";

        public const string BoatHelm = "Helm";

        public const float BoatDeckHeight = 0.5f;

        public const float AnchorChainLength = 40f;

        /// <summary>
        /// Only Whistle, Laugh, ThrowAnchor and Stab among these name a row of Clips; Speed and
        /// Steering name no row.
        /// </summary>
        public const string Speed = "Speed";
        public const string Steering = "Steering";
        public const string Whistle = "Whistle";
        public const string Laugh = "Laugh";
        public const string ThrowAnchor = "ThrowAnchor";
        public const string Stab = "Stab";

        public const string Toss = "Toss";
        public const string Drop = "Drop";
        public const string LookDown = "LookDown";
        public const string Squeeze = "Squeeze";
        public const string Stretch = "Stretch";

        public const float IdleSeconds = 2.0f;

        public const float WalkSeconds = 0.5f;
        public const float WalkSpeed = 3f;

        /// <summary>
        /// BoardLeaveSeconds 0.1 and BoardLandSeconds 0.5 come in that order, and both fall before
        /// BoardBoatSeconds 0.6, the length of the BoardBoat row.
        /// </summary>
        public const float BoardBoatSeconds =  0.6f;
        public const float BoardLeaveSeconds = 0.1f;
        public const float BoardLandSeconds =  0.5f;

        public const float SteerSeconds = 1f;

        /// <summary>
        /// HopLeaveSeconds 0.1 and HopLandSeconds 0.55 likewise fall inside the 0.7 HopOff row.
        /// </summary>
        public const float HopOffSeconds =   0.7f;
        public const float HopLeaveSeconds = 0.1f;
        public const float HopLandSeconds =  0.55f;

        public const float WhistleSeconds = 2f;
        public const float LaughSeconds =   1.2f;

        public const float ThrowAnchorSeconds = 1.2f;

        public const float AnchorCallSeconds = 0.45f;

        /// <summary>
        /// The three moments keep their order inside the 0.9 clip: knife out at 0.25, hit at 0.45,
        /// knife away at 0.75.
        /// </summary>
        public const float StabSeconds =      0.9f;
        public const float KnifeOutSeconds =  0.25f;
        public const float StabHitSeconds =   0.45f;
        public const float KnifeAwaySeconds = 0.75f;
        public const float StabReach =        1f;

        // The weapon in her hand, whichever clip is playing.
        public const string RightHand = "Hand_R";
        public const string LeftHand = "Hand_L";

        /// <summary>
        /// TossReleaseSeconds 0.45 is half of TossSeconds 0.9; DropReleaseSeconds 0.4 below is
        /// likewise half of DropSeconds 0.8.
        /// </summary>
        public const float TossSeconds =        0.9f;
        public const float TossReleaseSeconds = 0.45f;
        public const float TossHeight =         1.3f;

        public const float DropSeconds =        0.8f;
        public const float DropReleaseSeconds = 0.4f;

        public const float LookDownSeconds =  1.4f;
        public const float LookDownLookSeconds = 0.4f;
        public const float LookDownFallSeconds = 0.9f;

        /// <summary>
        /// Thin at 0.25 and full at 0.95 both fall inside the 1.2 Squeeze row.
        /// </summary>
        public const float SqueezeSeconds =     1.2f;
        public const float SqueezeThinSeconds = 0.25f;
        public const float SqueezeFullSeconds = 0.95f;

        /// <summary>
        /// Out at 0.6, grab at 0.75 and back at 1.3 all come before the 1.4 end of the Stretch row.
        /// </summary>
        public const float StretchSeconds =     1.4f;
        public const float StretchOutSeconds =  0.6f;
        public const float StretchGrabSeconds = 0.75f;
        public const float StretchBackSeconds = 1.3f;
        public const float StretchReach =       2f;

        public const float Height = 1.6f;

        /// <summary>
        /// The table, one row per state.
        /// </summary>
        public static readonly (string Name, bool Loops, float Seconds)[] Clips = {
            ("Idle", true, IdleSeconds),
            ("Walk", true, WalkSeconds),
            ("BoardBoat", false, BoardBoatSeconds),
            ("Steer", true, SteerSeconds),
            ("HopOff", false, HopOffSeconds),
            (Whistle, false, WhistleSeconds),
            (Laugh, false, LaughSeconds),
            (ThrowAnchor, false, ThrowAnchorSeconds),
            (Stab, false, StabSeconds),
            (Toss, false, TossSeconds),
            (Drop, false, DropSeconds),
            (LookDown, false, LookDownSeconds),
            (Squeeze, false, SqueezeSeconds),
            (Stretch, false, StretchSeconds),
        };
    }
}
