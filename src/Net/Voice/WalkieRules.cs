using Husk.Items;

namespace Husk.Net.Voice
{
    /// <summary>
    /// Who talks and listens on the walkie-talkie channel. Pure functions over the held item,
    /// the Bag and RunPlayerState.
    /// </summary>
    public static class WalkieRules
    {
        /// <summary>
        /// True when the held item puts its holder's voice on the walkie-talkies.
        /// </summary>
        public static bool Sends(ThingKind held) { return held == ThingKind.WalkieTalkie; }

        // Hears the walkie channel only when carrying one, and only while alive or downed.
        public static bool Hears(Bag bag, RunPlayerState state) { return bag != null && bag.Has(ThingKind.WalkieTalkie) && (state == RunPlayerState.Up || state == RunPlayerState.Downed); }
    }
}
