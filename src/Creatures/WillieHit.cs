namespace Husk.Creatures
{
    /// <summary>
    /// One blow that landed: who it found, how much it hurt, and what it did.
    /// </summary>
    public struct WillieHit
    {
        /// <summary>
        /// A default hit has zero damage and None for both effect and trick.
        /// </summary>
        public ulong id;
        public float damage;
        public WillieEffect effect;
        public WillieTrick trick;
    }
}
