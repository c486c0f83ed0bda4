namespace Husk.World
{
    /// <summary>What one read of the crowd turns into.</summary>
    public struct SoldierReaction
    {
        /// <summary>
        /// A default reaction is Nothing, with zero men and zero heat.
        /// </summary>
        public SoldierDo what;

        public int men;
        public float heat;
    }
}
