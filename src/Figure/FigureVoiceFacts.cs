namespace Husk.Figure
{
    /// <summary>
    /// The facts the figure's voice lines are judged against.
    /// </summary>
    public struct FigureVoiceFacts
    {
        /// <summary>
        /// A default set has phase Dormant, distance zero and every flag false.
        /// </summary>
        public FigurePhase phase;
        public float distance;
        public bool sees;
        public bool playerRunning;
        public bool playerNearExit;
        public bool hasNameClip;
    }
}
