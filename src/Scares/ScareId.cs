/*
 * Scare ids as int values, numbered in the order they are declared.
 */
namespace Husk.Scares
{
    /// <summary>
    /// What each scare point plays.
    /// </summary>
    public enum ScareId
    {
        /// <summary>
        /// HouseCreak is 0 and DoorSlamsShut, the fourteenth, is 13; inserting a member renumbers
        /// the later ones.
        /// </summary>
        HouseCreak,
        DistantDoor,
        DoorSlamUpstairs,
        KnockInTheWall,
        CornAtTheWindow,
        WhisperOutside,
        PhoneRings,
        RadioStatic,
        MusicBox,
        LighterBlowsOut,
        GrowlBehindYou,
        LaughterInTheHouse,
        ItCallsAName,
        DoorSlamsShut,
    }
}
