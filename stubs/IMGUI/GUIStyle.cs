// Stand-in for UnityEngine's IMGUI styles: GUIStyle (plain text measurement), GUIStyleState, GUISkin,
// GUIContent, Font and the text enums.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextClipping { Overflow, Clip }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public partial class GUIContent
    {
        public string text;

        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(GUIContent other) { text = other?.text ?? ""; }
    }

    public partial class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(),
            active = new GUIStyleState(), focused = new GUIStyleState();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = Copy(other.normal); hover = Copy(other.hover);
            active = Copy(other.active); focused = Copy(other.focused);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping;
        }

        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor };

        // Font size in pixels; 0 means the default of 13.
        float Size => fontSize > 0 ? fontSize : 13;

        /// <summary>Width 0.5 × font size a character (longest line), height 1.2 × font size a line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * 0.5f * Size, lines.Length * 1.2f * Size);
        }

        /// <summary>The height at a width: with wordWrap, words wrap greedily to the width.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string[] lines = Lines(content);
            if (!wordWrap) return lines.Length * 1.2f * Size;
            int perLine = Math.Max(1, (int)Math.Floor(width / (0.5f * Size)));
            int count = 0;
            foreach (var l in lines) count += WrappedLines(l, perLine);
            return count * 1.2f * Size;
        }

        // With richText the tags (<b>, <i>, <color=..>, <size=..>) take no room.
        string[] Lines(GUIContent content)
        {
            string text = (content?.text ?? "").Replace("\r\n", "\n");
            if (richText) text = Tags.Replace(text, "");
            return text.Split('\n');
        }

        static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        // Greedy word wrap: a word longer than a line is broken across lines.
        static int WrappedLines(string line, int perLine)
        {
            int lines = 1, used = 0;
            foreach (var word in line.Split(' '))
            {
                int need = used == 0 ? word.Length : used + 1 + word.Length;
                if (need <= perLine) { used = need; continue; }
                if (used > 0) { lines++; used = 0; }
                int w = word.Length;
                while (w > perLine) { lines++; w -= perLine; }
                used = w;
            }
            return lines;
        }
    }

    public partial class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true, richText = true, normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
    }

    /// <summary>A font by name; no glyphs are kept (text is measured plainly by GUIStyle).</summary>
    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        /// <summary>The stand-in has no fonts installed.</summary>
        public static string[] GetOSInstalledFontNames() => new string[0];

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);
    }
}
