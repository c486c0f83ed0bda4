namespace Husk.Growth
{
    /// <summary>
    /// How far the corn has come in a given <see cref="GrowthCell"/>.
    /// </summary>
    public enum CellState
    {
        /// <summary>
        /// Empty is zero, so an unset cell reads as Empty.
        /// </summary>
        Empty,
        Sprouting,
        Grown,
        Receded,
    }
}
