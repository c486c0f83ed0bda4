// Stand-in for UnityEngine.InputSystem's InputAction, InputBinding, InputActionType and
// InputActionSetupExtensions: an action reads its bound controls (paths such as "<Keyboard>/e" or
// "<Gamepad>/dpad/up", resolved against the devices there now) and its 2DVector composites, under its binding mask.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public partial struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string groups { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        // A mask with groups lets through a binding sharing one of them (';'-separated, any case).
        internal bool PassesMask(InputBinding? mask)
        {
            if (mask == null || string.IsNullOrEmpty(mask.Value.groups)) return true;
            if (string.IsNullOrEmpty(groups)) return false;
            foreach (var want in mask.Value.groups.Split(';', StringSplitOptions.RemoveEmptyEntries))
                foreach (var have in groups.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    if (string.Equals(want.Trim(), have.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    public sealed partial class InputAction : IDisposable
    {
        internal readonly List<InputBinding> list = new List<InputBinding>();
        // The input update at which the action was last enabled; a press counts from the next one on.
        int enabledAt;

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public InputBinding? bindingMask { get; set; }

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding))
                list.Add(new InputBinding { path = binding, interactions = interactions, processors = processors });
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            enabledAt = StandIn.Devices.UpdateCount;
        }

        public void Disable() { enabled = false; }

        public void Dispose() { Disable(); list.Clear(); }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (typeof(TValue) != typeof(Vector2) && typeof(TValue) != typeof(float))
                throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{name}'");
            if (!enabled) return default;
            object best = null;
            float most = 0f;
            foreach (var (value, size) in Values(false))
                if (value is TValue && (best == null || size > most)) { best = value; most = size; }
            return best is TValue v ? v : default;
        }

        public bool IsPressed() => enabled && Actuation(false) >= 0.5f;

        public bool WasPressedThisFrame() =>
            enabled && enabledAt < StandIn.Devices.UpdateCount && Actuation(false) >= 0.5f && Actuation(true) < 0.5f;

        float Actuation(bool before)
        {
            float most = 0f;
            foreach (var (_, size) in Values(before)) most = Math.Max(most, size);
            return most;
        }

        // Each binding's value (float or Vector2) and how far it is pushed; a composite counts as one.
        IEnumerable<(object, float)> Values(bool before)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b.isComposite)
                {
                    var parts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                    for (; i + 1 < list.Count && list[i + 1].isPartOfComposite; i++)
                    {
                        var part = list[i + 1];
                        if (!part.PassesMask(bindingMask)) continue;
                        parts.TryGetValue(part.name ?? "", out float had);
                        foreach (var c in Resolve(part.path)) had = Math.Max(had, c.Actuation(before));
                        parts[part.name ?? ""] = had;
                    }
                    // 2DVector, digital and normalized: each part pressed or not.
                    float Part(string n) => parts.TryGetValue(n, out float f) && f >= 0.5f ? 1f : 0f;
                    var v = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
                    if (v.sqrMagnitude > 0f) v = v.normalized;
                    yield return (v, v.magnitude);
                    continue;
                }
                if (b.isPartOfComposite || !b.PassesMask(bindingMask)) continue;
                foreach (var c in Resolve(b.path))
                {
                    if (c is Vector2Control v2) { var v = v2.Read(before); yield return (v, v.magnitude); }
                    else if (c is AxisControl a) { float f = a.Read(before); yield return (f, Math.Abs(f)); }
                }
            }
        }

        /// <summary>The controls a path names on the devices there now: "&lt;Layout&gt;/control/child" or "/DeviceName/control".</summary>
        internal static List<InputControl> Resolve(string path)
        {
            var found = new List<InputControl>();
            if (string.IsNullOrEmpty(path)) return found;
            string device, rest;
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf('>');
                if (close < 0) return found;
                device = path.Substring(1, close - 1);
                rest = path.Substring(close + 1);
            }
            else
            {
                var cut = path.TrimStart('/');
                int slash = cut.IndexOf('/');
                if (slash < 0) return found;
                device = null;
                rest = cut.Substring(slash);
                path = cut.Substring(0, slash);
            }
            foreach (var d in InputSystem.devices)
            {
                bool match = device != null ? d.IsLayout(device) : string.Equals(d.name, path, StringComparison.OrdinalIgnoreCase);
                if (!match) continue;
                var c = d.Find(rest);
                if (c != null) found.Add(c);
            }
            return found;
        }
    }

    public static partial class InputActionSetupExtensions
    {
        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null,
            string processors = null, string groups = null)
        {
            action.list.Add(new InputBinding { path = path, interactions = interactions, processors = processors, groups = groups });
            return new BindingSyntax(action, action.list.Count - 1);
        }

        /// <summary>Only the "2DVector" composite (also called "Dpad") is known.</summary>
        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite,
            string interactions = null, string processors = null)
        {
            string kind = (composite ?? "").Split('(')[0].Trim();
            if (!string.Equals(kind, "2DVector", StringComparison.OrdinalIgnoreCase) && !string.Equals(kind, "Dpad", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"No binding composite with name '{kind}' has been registered");
            action.list.Add(new InputBinding { path = composite, isComposite = true, interactions = interactions, processors = processors });
            return new CompositeSyntax(action, action.list.Count - 1);
        }

        public partial struct BindingSyntax
        {
            readonly InputAction action;
            readonly int index;

            internal BindingSyntax(InputAction action, int index) { this.action = action; this.index = index; }
        }

        public partial struct CompositeSyntax
        {
            readonly InputAction action;
            readonly int index;

            internal CompositeSyntax(InputAction action, int index) { this.action = action; this.index = index; }

            /// <summary>Adds a part ("Up", "Down", "Left", "Right") bound to a path.</summary>
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                // Parts follow their composite and any parts already there.
                int at = index + 1;
                while (at < action.list.Count && action.list[at].isPartOfComposite) at++;
                action.list.Insert(at, new InputBinding { name = name, path = binding, groups = groups, processors = processors, isPartOfComposite = true });
                return this;
            }
        }
    }
}
