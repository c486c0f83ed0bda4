using System.Collections.Generic;
using UnityEngine;

namespace Husk.UI;

/// <summary>The art under Resources/UI: pictures and fonts, each loaded once. Every picture is optional; a missing one is remembered and never looked for twice.</summary>
public static class UiArt
{
    public const string Folder = "UI/";
    public const float PanelBorder = 40f, PaperBorder = 48f, PlateBorder = 16f, FieldBorder = 14f, GaugeBorder = 6f, KeyBorder = 18f;

    static readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();
    static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
    static readonly HashSet<string> missing = new HashSet<string>();
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { pictures.Clear(); fonts.Clear(); missing.Clear(); }

    /// <summary>The named picture, or null if there is none.</summary>
    public static Texture2D Picture(string name)
    {
        // Unity's null check also catches a cached texture that was destroyed; that name is then
        // loaded again.
        if (pictures.TryGetValue(name, out var cached) && cached != null) return cached;
        // A name known to be missing is never passed to Resources.Load again.
        if (missing.Contains(name)) return null;
        cached = Resources.Load<Texture2D>(Folder + name);
        if (cached == null) { missing.Add(name); return null; }
        pictures[name] = cached;
        return cached;
    }

    /// <summary>The font file inside UI/Fonts, or null if there is none.</summary>
    public static Font LoadFont(string file)
    {
        // The "font:" prefix keeps font misses apart from picture misses in the shared missing
        // set.
        var key = "font:" + file;
        if (fonts.TryGetValue(file, out var cached) && cached != null) return cached;
        if (missing.Contains(key)) return null;
        cached = Resources.Load<Font>("UI/Fonts/" + file);
        if (cached == null) { missing.Add(key); return null; }
        fonts[file] = cached;
        return cached;
    }

    /// <summary>Draws a picture that keeps its corners whatever the rectangle, its middle taking the space that is left. The border is in picture pixels; the drawn border is drawBorder, at most half the rectangle. Nine pieces are drawn.</summary>
    public static void NineSlice(Rect rect, Texture2D picture, float border, float drawBorder)
    {
        if (picture == null || rect.width < 1f || rect.height < 1f) return;
        var width = picture.width;
        var height = picture.height;
        // The drawn border is capped at half the rectangle so the corners never overlap. A border
        // of 40 on a rect 60 high draws at 30.
        var corner = Mathf.Round(Mathf.Min(drawBorder, rect.width * 0.5f, rect.height * 0.5f));
        // UVs are fractions of the picture. A border of 40 on a picture 128 wide gives 0.3125.
        var left = border / width;
        var right = 1f - border / width;
        var bottom = border / height;  // V runs upward while the screen's y runs downward.
        var top = 1f - border / height;
        // Edges are rounded to whole pixels so neighbouring pieces share exact edges.
        var x0 = Mathf.Round(rect.x);
        var x3 = Mathf.Round(rect.xMax);
        var y0 = Mathf.Round(rect.y);
        var y3 = Mathf.Round(rect.yMax);
        var x1 = x0 + corner;
        var x2 = x3 - corner;
        var y1 = y0 + corner;
        var y2 = y3 - corner;
        // The screen's top row takes the picture's top band, with V running from top to 1.
        Piece(picture, x0, y0, x1, y1, 0f, top, left, 1f);
        Piece(picture, x1, y0, x2, y1, left, top, right, 1f);
        Piece(picture, x2, y0, x3, y1, right, top, 1f, 1f);
        Piece(picture, x0, y1, x1, y2, 0f, bottom, left, top);
        Piece(picture, x1, y1, x2, y2, left, bottom, right, top);
        Piece(picture, x2, y1, x3, y2, right, bottom, 1f, top);
        Piece(picture, x0, y2, x1, y3, 0f, 0f, left, bottom);
        Piece(picture, x1, y2, x2, y3, left, 0f, right, bottom);
        Piece(picture, x2, y2, x3, y3, right, 0f, 1f, bottom);
    }

    /// <summary>As NineSlice but sliced only at the sides, for a bar: the ends scale with the rectangle's height, the middle takes what is left.</summary>
    public static void ThreeSlice(Rect rect, Texture2D picture, float border)
    {
        if (picture == null || rect.width < 1f || rect.height < 1f) return;
        // The end caps scale the border by the height ratio. Border 18 on a picture 64 high, drawn
        // 32 high, gives 9, capped at half the width.
        var cap = Mathf.Round(Mathf.Min(border * rect.height / picture.height, rect.width * 0.5f));
        var edge = border / picture.width;
        var far = 1f - edge;
        var x0 = Mathf.Round(rect.x);
        var x3 = Mathf.Round(rect.xMax);
        var y0 = Mathf.Round(rect.y);
        var y1 = Mathf.Round(rect.yMax);
        Piece(picture, x0, y0, x0 + cap, y1, 0f, 0f, edge, 1f);
        Piece(picture, x0 + cap, y0, x3 - cap, y1, edge, 0f, far, 1f);
        Piece(picture, x3 - cap, y0, x3, y1, far, 0f, 1f, 1f);
    }

    /// <summary>One piece of a sliced picture: the UV rectangle drawn into the screen rectangle; an empty piece is skipped.</summary>
    static void Piece(Texture2D picture, float xa, float ya, float xb, float yb, float ua, float va, float ub, float vb)
    {
        // Zero-size pieces are skipped, such as the middle when the rect is exactly two borders
        // wide.
        if (xb <= xa || yb <= ya) return;
        GUI.DrawTextureWithTexCoords(new Rect(xa, ya, xb - xa, yb - ya), picture, new Rect(ua, va, ub - ua, vb - va));
    }
}
