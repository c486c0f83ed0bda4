namespace Husk.Net
{
    /// <summary>
    /// Which figure sound is played.
    /// </summary>
    public enum FigureSound : byte
    {
        Growl,
        GrowlMuffled,
        Hurt,
        /// <summary>
        /// Line names start here at 3, two above their FigureLine numbers.
        /// </summary>
        ICanSeeYou,
        Name,
        Stay,
        DontGo,
        ComeCloser,
        WhereAreYouGoing,
        FoundYou,
        Breath,
    }
}
