// Stand-in for UnityEngine.RenderingLayerMask: the bits of the rendering layers a light or renderer is on.
namespace UnityEngine
{
    public partial struct RenderingLayerMask
    {
        public uint value;
        public static explicit operator RenderingLayerMask(uint bits) => new RenderingLayerMask { value = bits };
        public static implicit operator uint(RenderingLayerMask m) => m.value;
        public static RenderingLayerMask operator |(RenderingLayerMask a, RenderingLayerMask b) => new RenderingLayerMask { value = a.value | b.value };
    }
}
