/*
 * Three poses numbered 0 to 2, with Standing first and the default.
 */
namespace Husk.Figure
{
    public enum FigurePose
    {
        Standing,
        Hunched,
        Crawling,
    }
}
