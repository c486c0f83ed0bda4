// Stand-in for UnityEngine.InputSystem's InputDevice, Mouse and Gamepad: controls named as the Input System
// names them; their state changes only through state events applied at the start of a frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract partial class InputDevice : InputControl
    {
        // Every control of the device, to step their values at each input update.
        internal readonly List<InputControl> leaves = new List<InputControl>();
        internal string layout;

        protected InputDevice() { device = this; }

        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        /// <summary>Time.realtimeSinceStartup at the last state event the device took.</summary>
        public double lastUpdateTime { get; internal set; }

        public virtual void MakeCurrent() { }

        internal virtual void OnRemoved() { }

        /// <summary>Takes a state event (KeyboardState, GamepadState, ...).</summary>
        internal abstract void Apply(object state);

        /// <summary>Whether a binding's "&lt;Layout&gt;" names this device's layout or one it derives from.</summary>
        internal bool IsLayout(string name)
        {
            for (var t = GetType(); t != null && t != typeof(InputDevice); t = t.BaseType)
                if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(layout, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Starts an input update: what was now becomes the previous value.</summary>
        internal void Step()
        {
            foreach (var c in leaves)
                if (c is AxisControl a && a.from == null) a.then = a.now;
        }
    }

    public partial class Mouse : InputDevice
    {
        public static Mouse current { get; private set; }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        public Mouse()
        {
            name = layout = "Mouse";
            position = Add(new Vector2Control(), "position", "Position"); position.AddAxes();
            delta = Add(new Vector2Control(), "delta", "Delta"); delta.AddAxes();
            scroll = Add(new Vector2Control(), "scroll", "Scroll"); scroll.AddAxes();
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button");
            forwardButton = Add(new ButtonControl(), "forwardButton", "Forward");
            backButton = Add(new ButtonControl(), "backButton", "Back");
        }

        public override void MakeCurrent() { base.MakeCurrent(); current = this; }

        internal override void OnRemoved() { if (current == this) current = null; }

        internal override void Apply(object state) => throw new ArgumentException("Not a mouse state: " + state);
    }

    public partial class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }

        public DpadControl dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        public Gamepad()
        {
            name = layout = "Gamepad";
            dpad = Add(new DpadControl(), "dpad", "D-Pad"); dpad.AddParts();
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "Button South", "a", "cross");
            buttonEast = Add(new ButtonControl(), "buttonEast", "Button East", "b", "circle");
            buttonWest = Add(new ButtonControl(), "buttonWest", "Button West", "x", "square");
            buttonNorth = Add(new ButtonControl(), "buttonNorth", "Button North", "y", "triangle");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "Left Shoulder");
            rightShoulder = Add(new ButtonControl(), "rightShoulder", "Right Shoulder");
            leftTrigger = Add(new ButtonControl(), "leftTrigger", "Left Trigger");
            rightTrigger = Add(new ButtonControl(), "rightTrigger", "Right Trigger");
            startButton = Add(new ButtonControl(), "start", "Start");
            selectButton = Add(new ButtonControl(), "select", "Select");
            leftStickButton = Add(new ButtonControl(), "leftStickPress", "Left Stick Press");
            rightStickButton = Add(new ButtonControl(), "rightStickPress", "Right Stick Press");
            leftStick = Add(new StickControl(), "leftStick", "Left Stick"); leftStick.AddParts();
            rightStick = Add(new StickControl(), "rightStick", "Right Stick"); rightStick.AddParts();
        }

        public ButtonControl this[GamepadButton button]
        {
            get
            {
                switch (button)
                {
                    case GamepadButton.DpadUp: return dpad.up;
                    case GamepadButton.DpadDown: return dpad.down;
                    case GamepadButton.DpadLeft: return dpad.left;
                    case GamepadButton.DpadRight: return dpad.right;
                    case GamepadButton.North: return buttonNorth;
                    case GamepadButton.East: return buttonEast;
                    case GamepadButton.South: return buttonSouth;
                    case GamepadButton.West: return buttonWest;
                    case GamepadButton.LeftStick: return leftStickButton;
                    case GamepadButton.RightStick: return rightStickButton;
                    case GamepadButton.LeftShoulder: return leftShoulder;
                    case GamepadButton.RightShoulder: return rightShoulder;
                    case GamepadButton.Start: return startButton;
                    case GamepadButton.Select: return selectButton;
                    case GamepadButton.LeftTrigger: return leftTrigger;
                    case GamepadButton.RightTrigger: return rightTrigger;
                    default: throw new InvalidOperationException("Not a gamepad button: " + button);
                }
            }
        }

        public override void MakeCurrent() { base.MakeCurrent(); current = this; }

        internal override void OnRemoved() { if (current == this) current = null; }

        internal override void Apply(object state)
        {
            if (!(state is GamepadState gs)) throw new ArgumentException("Not a gamepad state: " + state);
            for (int bit = 0; bit <= (int)GamepadButton.Select; bit++)
                this[(GamepadButton)bit].now = (gs.buttons & (1u << bit)) != 0 ? 1f : 0f;
            leftTrigger.now = gs.leftTrigger; rightTrigger.now = gs.rightTrigger;
            leftStick.x.now = gs.leftStick.x; leftStick.y.now = gs.leftStick.y;
            rightStick.x.now = gs.rightStick.x; rightStick.y.now = gs.rightStick.y;
        }
    }
}
