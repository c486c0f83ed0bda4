// Stand-in for UnityEngine.InputSystem's controls: InputControl, AxisControl, ButtonControl, KeyControl,
// Vector2Control, StickControl and DpadControl. Each keeps its value now and at the previous input update.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract partial class InputControl
    {
        internal readonly List<InputControl> children = new List<InputControl>();
        internal string[] aliases = new string[0];

        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        /// <summary>The child control at a path such as "dpad/up"; throws when there is none, as Unity does.</summary>
        public InputControl this[string path]
        {
            get
            {
                var found = Find(path);
                if (found == null) throw new KeyNotFoundException($"Cannot find control '{path}' as child of '{this.path}'");
                return found;
            }
        }

        internal InputControl Find(string path)
        {
            InputControl at = this;
            foreach (var part in (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                InputControl next = null;
                foreach (var c in at.children)
                    if (c.Named(part)) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at == this ? null : at;
        }

        internal bool Named(string n)
        {
            if (string.Equals(name, n, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var a in aliases) if (string.Equals(a, n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal T Add<T>(T child, string childName, string display = null, params string[] childAliases) where T : InputControl
        {
            child.name = childName;
            child.displayName = display ?? childName;
            child.aliases = childAliases;
            child.parent = this;
            child.device = device;
            children.Add(child);
            device?.leaves.Add(child);
            return child;
        }

        /// <summary>How far the control is pushed (0 at rest), now or at the previous update.</summary>
        internal virtual float Actuation(bool before) => 0f;

        public override string ToString() => path;
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public TValue ReadValue() => Read(false);
        internal abstract TValue Read(bool before);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class AxisControl : InputControl<float>
    {
        internal float now, then;
        // Set for a control whose value comes from others (anyKey, shift, a stick's up).
        internal Func<bool, float> from;

        internal override float Read(bool before) => from != null ? from(before) : before ? then : now;
        internal override float Actuation(bool before) => Math.Abs(Read(before));
    }

    public partial class ButtonControl : AxisControl
    {
        public float pressPoint = 0.5f;

        public bool isPressed => Read(false) >= pressPoint;
        public bool wasPressedThisFrame => Read(false) >= pressPoint && Read(true) < pressPoint;
        public bool wasReleasedThisFrame => Read(false) < pressPoint && Read(true) >= pressPoint;
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public partial class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; internal set; }
        public AxisControl y { get; internal set; }

        internal void AddAxes()
        {
            x = Add(new AxisControl(), "x", "X");
            y = Add(new AxisControl(), "y", "Y");
        }

        internal override Vector2 Read(bool before) => new Vector2(x.Read(before), y.Read(before));
        internal override float Actuation(bool before) => Read(before).magnitude;
    }

    /// <summary>A stick: x and y, with up/down/left/right as buttons read off them.</summary>
    public partial class StickControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }

        internal void AddParts()
        {
            AddAxes();
            up = Add(new ButtonControl { from = b => Math.Max(0f, y.Read(b)) }, "up", "Up");
            down = Add(new ButtonControl { from = b => Math.Max(0f, -y.Read(b)) }, "down", "Down");
            left = Add(new ButtonControl { from = b => Math.Max(0f, -x.Read(b)) }, "left", "Left");
            right = Add(new ButtonControl { from = b => Math.Max(0f, x.Read(b)) }, "right", "Right");
        }
    }

    /// <summary>A dpad: four buttons, with x and y read off them.</summary>
    public partial class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }

        internal void AddParts()
        {
            up = Add(new ButtonControl(), "up", "Up");
            down = Add(new ButtonControl(), "down", "Down");
            left = Add(new ButtonControl(), "left", "Left");
            right = Add(new ButtonControl(), "right", "Right");
            x = Add(new AxisControl { from = b => right.Read(b) - left.Read(b) }, "x", "X");
            y = Add(new AxisControl { from = b => up.Read(b) - down.Read(b) }, "y", "Y");
        }
    }
}
