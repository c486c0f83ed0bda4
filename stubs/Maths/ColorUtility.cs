// Stand-in for UnityEngine.ColorUtility: a colour as hex text.
namespace UnityEngine
{
    public static partial class ColorUtility
    {
        /// <summary>"RRGGBBAA", each channel rounded to 0..255.</summary>
        public static string ToHtmlStringRGBA(Color c)
        {
            Color32 c32 = c;
            return $"{c32.r:X2}{c32.g:X2}{c32.b:X2}{c32.a:X2}";
        }
    }
}
