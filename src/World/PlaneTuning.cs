using UnityEngine;

namespace Husk.World
{
    // The plane's numbers, in one asset (Resources/PlaneTuning): how long the repair takes by how
    // many seats are fitted, how long fitting a part or a seat takes, how far you can be from the
    // plane, how many bag spaces a part takes. Without the asset the built-in numbers stand.
    [CreateAssetMenu(menuName = "HUSK/Plane Tuning", fileName = "PlaneTuning")]
    public class PlaneTuning : ScriptableObject
    {
        static PlaneTuning loaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => loaded = null;

        public static PlaneTuning Load()
        {
            // Cached after the first call; the reset above clears it for each play session.
            if (loaded == null) loaded = Resources.Load<PlaneTuning>("PlaneTuning");
            // Without the asset, a new instance carries the built-in numbers. It is cached too, so
            // the lookup is not retried.
            if (loaded == null) loaded = CreateInstance<PlaneTuning>();
            return loaded;
        }

        [Header("The repair (owner: \"one seat = like 1 minute of holding e, all 4 = like 15 seconds\")")]
        [Tooltip("Seconds E is held to repair the plane with 1, 2, 3 and 4 seats fitted.")]
        public float[] repairSecondsBySeats = new float[] { 60f, 45f, 30f, 15f };
        [Header("Fitting a part or a seat")]
        [Tooltip("How long fitting one part or seat takes, in seconds (E once; standing still meanwhile is not needed).")]
        [Min(0f)] public float fitSeconds = 1.2f;

        [Header("Reach")]
        [Tooltip("How far from the plane's work spot (Cessna_Fit) a player may stand to fit, repair or board, in metres.")]
        [Min(0.5f)] public float reach = 4f;

        [Header("The bag (owner, question 75: \"it takes up 4 slots in bag space for now\")")]
        [Tooltip("How many of the bag's spaces one plane part or seat takes.")]
        [Range(1, 12)] public int bagSpaces = 4;

        [Header("Taking off")]
        [Tooltip("Someone aboard holds E this long to leave at once, without waiting for the others.")]
        [Min(0.5f)] public float leaveNowSeconds = 3f;
    }
}
