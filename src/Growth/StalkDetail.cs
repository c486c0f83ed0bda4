namespace Husk.Growth
{
    /// <summary>
    /// How detailed the corn stalks are drawn.
    /// </summary>
    public enum StalkDetail
    {
        /// <summary>
        /// Rich is zero, so an unset detail level reads as Rich.
        /// </summary>
        Rich,
        Plain,
    }
}
