namespace Husk.Audio
{
    /// <summary>
    /// What a step steps on.
    /// </summary>
    public enum SurfaceType
    {
        /// <summary>
        /// Wood is zero, the value of any surface field left unset.
        /// </summary>
        Wood,
        Carpet,
        Linoleum,
        Dirt,
        Gravel,
        Concrete,
        Grass,
        Corn,
        Mud,
        Metal,
        Water,
        Hay,
        Tile,
        ForestFloor,
    }
}
