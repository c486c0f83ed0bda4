// Stand-in for UnityEngine.GUI and GUIUtility: the immediate-mode calls draw nothing; each one is kept in
// the frame's draw list (kind, screen rect after GUI.matrix and group offsets, text), see StandIn.DrawList.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GUI
    {
        static readonly GUISkin defaultSkin = new GUISkin();
        static GUISkin skinSet;
        internal static readonly List<Vector2> groups = new List<Vector2>();

        public static Color color = Color.white;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static GUISkin skin
        {
            get => skinSet ?? defaultSkin;
            set => skinSet = value;
        }

        /// <summary>Puts the GUI state back as each OnGUI pass starts it.</summary>
        internal static void ResetState()
        {
            color = Color.white;
            depth = 0;
            matrix = Matrix4x4.identity;
            skinSet = null;
            groups.Clear();
        }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content?.text, skin.label);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content?.text, style);

        public static void Label(Rect position, string text, GUIStyle style)
        {
            var tint = (style ?? skin.label).normal.textColor;
            StandIn.DrawList.Add("Label", position, text ?? "", tint * color);
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            StandIn.DrawList.Add("Texture", position, image != null ? image.name : "", color);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            DrawTextureWithTexCoords(position, image, texCoords, true);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            StandIn.DrawList.Add("Texture", position, image != null ? image.name : "", color);
        }

        /// <summary>Later rects are offset by the group's corner until EndGroup (no clipping is kept).</summary>
        public static void BeginGroup(Rect position)
        {
            groups.Add(Offset() + new Vector2(position.x, position.y));
        }

        public static void EndGroup()
        {
            if (groups.Count == 0) { Debug.LogError("GUI Error: You are popping more GUIClips than you are pushing."); return; }
            groups.RemoveAt(groups.Count - 1);
        }

        internal static Vector2 Offset() => groups.Count > 0 ? groups[groups.Count - 1] : Vector2.zero;
    }

    public partial class GUIUtility
    {
        /// <summary>Kept in the process only; the stand-in has no system clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>Turns GUI.matrix by angle degrees around a point given in GUI (group) space.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = pivotPoint + GUI.Offset();
            var pivot = new Vector3(p.x, p.y, 0f);
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
