namespace Husk.Core
{
    /// <summary>
    /// What the in-game graphics setting is currently at.
    /// </summary>
    public enum GraphicsPreset
    {
        /// <summary>
        /// Ultra is zero, so an unset preset reads as Ultra.
        /// </summary>
        Ultra,
        High,
        Medium,
        Potato,
        Custom,
    }
}
