/*
 * The two enums share names with different values: Yes is 0 here but 1 in PlaytesterStatus.
 */
namespace Husk.Core
{
    public enum PlaytesterAnswer
    {
        Yes,
        Unknown,
        TakenBack,
        NoAnswer,
    }

    public enum PlaytesterStatus
    {
        None,
        Yes,
        Unknown,
        TakenBack,
    }
}
