namespace Husk.Audio
{
    /// <summary>
    /// What a sound is for.
    /// </summary>
    public enum SoundKind
    {
        /// <summary>
        /// Effects is zero, so an unset sound kind reads as Effects.
        /// </summary>
        Effects,
        Music,
        Ambience,
        Own,
    }

    /// <summary>
    /// Which zone of the map a source is standing in.
    /// </summary>
    public enum SoundZone
    {
        Farm,
        Airstrip,
        Forest,
        Creek,
        Prairie,
    }
}
