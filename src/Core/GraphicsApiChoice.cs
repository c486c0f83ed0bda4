namespace Husk.Core
{
    /// <summary>
    /// Which graphics API the player asked for.
    /// </summary>
    public enum GraphicsApiChoice
    {
        /// <summary>Whatever this platform prefers.</summary>
        Auto,

        /// <summary>
        /// DirectX12 is one and DirectX11 two, by position after Auto.
        /// </summary>
        DirectX12,

        DirectX11,
    }
}
