// Stand-in for UnityEngine.Time: simulated time, 1/60 s a frame; timeScale applies to time and deltaTime only.
namespace UnityEngine
{
    public partial class Time
    {
        internal const float Frame = 1f / 60f;
        internal static double now, unscaledNow, levelLoadAt, fixedNow;
        internal static float dt = Frame;
        internal static bool inFixed;
        internal static int frames;
        static float scale = 1f;

        public static float time => inFixed ? (float)fixedNow : (float)now;
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float unscaledTime => (float)unscaledNow;
        public static float unscaledDeltaTime => Frame;
        /// <summary>
        /// Simulated here and stepping 1/60 s a frame; in Unity this is wall-clock time that also
        /// moves within a frame.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledNow;
        public static double realtimeSinceStartupAsDouble => unscaledNow;
        public static float timeSinceLevelLoad => (float)(now - levelLoadAt);
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount => frames;
        public static float timeScale { get => scale; set => scale = value < 0 ? 0 : value; }

        internal static void Reset()
        {
            now = unscaledNow = levelLoadAt = fixedNow = 0; dt = Frame; inFixed = false; frames = 0; scale = 1f; fixedDeltaTime = 0.02f;
        }
        // The end of a frame: game time moves on by one frame.
        internal static void Advance()
        {
            unscaledNow += Frame;
            dt = Frame * scale;
            now += dt;
        }
    }
}
