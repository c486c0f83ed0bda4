namespace Husk.Figure
{
    /// <summary>
    /// What the figure is saying.
    /// </summary>
    public enum FigureLine
    {
        None,
        /// <summary>
        /// The same name in FigureSound is two higher: ICanSeeYou is 1 here, 3 there.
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
