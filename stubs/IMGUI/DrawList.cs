// Stand-in hooks for IMGUI: the per-frame draw list, the OnGUI pass's Event.current and GUI state, and the
// `screen` command.
#pragma warning disable CA2255 // the module initializer hooks the frame loop
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace StandIn
{
    /// <summary>One GUI call: its kind ("Label" or "Texture"), its screen rect (top-left origin, after
    /// GUI.matrix and group offsets), its text (a texture's name), its colour and GUI.depth.</summary>
    public sealed class DrawItem
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public Color Color;
        public int Depth;

        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            return string.Format(c, "{0} ({1:0.#}, {2:0.#}, {3:0.#}, {4:0.#}) {5}", Kind, Rect.x, Rect.y, Rect.width, Rect.height,
                (Text ?? "").Replace("\r", "").Replace("\n", "\\n"));
        }
    }

    /// <summary>The GUI calls of the frame being drawn, and those of the last complete frame.</summary>
    public static class DrawList
    {
        static List<DrawItem> current = new List<DrawItem>();

        /// <summary>The last complete frame's GUI calls, in call order.</summary>
        public static IReadOnlyList<DrawItem> Last { get; private set; } = new List<DrawItem>();

        /// <summary>The label on the last frame whose text is exactly this, else the first that contains it; or null.</summary>
        public static DrawItem FindLabel(string text)
        {
            foreach (var item in Last) if (item.Kind == "Label" && item.Text == text) return item;
            foreach (var item in Last) if (item.Kind == "Label" && item.Text.Contains(text, StringComparison.Ordinal)) return item;
            return null;
        }

        internal static void Add(string kind, Rect rect, string text, Color color)
        {
            current.Add(new DrawItem { Kind = kind, Rect = ToScreen(rect), Text = text, Color = color, Depth = GUI.depth });
        }

        // Group offset, then GUI.matrix; a turned rect is kept as its bounds.
        static Rect ToScreen(Rect r)
        {
            Vector2 o = GUI.Offset();
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var p = GUI.matrix.MultiplyPoint3x4(new Vector3(r.x + o.x + (i % 2) * r.width, r.y + o.y + (i / 2) * r.height, 0f));
                minX = Math.Min(minX, p.x); maxX = Math.Max(maxX, p.x);
                minY = Math.Min(minY, p.y); maxY = Math.Max(maxY, p.y);
            }
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        static void BeforeGUI()
        {
            current = new List<DrawItem>();
            GUI.ResetState();
            UnityEngine.Event.current = new UnityEngine.Event { type = EventType.Repaint };
        }

        static void AfterGUI()
        {
            Last = current;
            UnityEngine.Event.current = null;
        }

        static void Reset()
        {
            current = new List<DrawItem>();
            Last = new List<DrawItem>();
            GUI.ResetState();
            GUIUtility.systemCopyBuffer = "";
            UnityEngine.Event.current = null;
            Hook();
        }

        static void Hook()
        {
            Loop.BeforeGUI -= BeforeGUI; Loop.BeforeGUI += BeforeGUI;
            Loop.AfterGUI -= AfterGUI; Loop.AfterGUI += AfterGUI;
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Hook();
            Engine.OnReset += Reset;
        }

        [Command("screen")]
        static void ScreenCommand(string rest)
        {
            foreach (var item in Last) Commands.Output.WriteLine(item.ToString());
        }
    }
}
