/*
 * Remappable actions as int enum values, numbered in the order they are declared, starting from
 * Forward.
 */
namespace Husk.Core
{
    /// <summary>
    /// Every thing you can remap.
    /// </summary>
    public enum GameKey
    {
        /// <summary>
        /// Forward is 0, so keys added at the end leave the earlier values unchanged.
        /// </summary>
        Forward,
        Back,
        Left,
        Right,
        Sprint,
        Crouch,
        Lighter,
        Burn,
        Interact,
        Bag,
        Use,
        PutAway,
        Drop,
        RadioPrevious,
        RadioRewind,
        RadioPlay,
        RadioPause,
        RadioStop,
        RadioFastForward,
        RadioNext,
        RadioTuneDown,
        RadioTuneUp,
        PushToTalk,
        Yuki,
        Trade,
        Lamp,
        Map,
        Jump,
        WatchFriend,
        OwnEyes,
    }
}
