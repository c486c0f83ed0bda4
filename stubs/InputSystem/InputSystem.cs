// Stand-in for UnityEngine.InputSystem.InputSystem (devices added and removed, state events queued for the
// next input update) and the LowLevel KeyboardState, GamepadState and GamepadButton.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static partial class InputSystem
    {
        internal static readonly List<InputDevice> devices = new List<InputDevice>();
        static int nextId = 1;

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            if (name != null) device.name = name;
            Add(device);
            return device;
        }

        internal static void Add(InputDevice device)
        {
            // A second device of a layout is named as Unity names it: "Gamepad1", "Gamepad2", ...
            int same = 0;
            foreach (var d in devices) if (d.layout == device.layout) same++;
            if (same > 0 && device.name == device.layout) device.name = device.layout + same;
            device.deviceId = nextId++;
            device.added = true;
            devices.Add(device);
            device.MakeCurrent();
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !devices.Remove(device)) return;
            device.added = false;
            device.OnRemoved();
        }

        /// <summary>The state reaches the device at the next input update (the start of the next frame).</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Device '{device}' has not been added");
            object boxed = state;
            StandIn.Devices.Queue(0, () => { if (device.added) { device.Apply(boxed); StandIn.Devices.Touch(device); } });
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>The keys held down, one bit a key.</summary>
    public partial struct KeyboardState
    {
        ulong low, high;

        public KeyboardState(params Key[] pressedKeys)
        {
            low = high = 0;
            if (pressedKeys != null) foreach (var k in pressedKeys) Set(k, true);
        }

        public void Set(Key key, bool state)
        {
            int bit = (int)key;
            ulong mask = 1UL << (bit & 63);
            if (bit < 64) low = state ? low | mask : low & ~mask;
            else high = state ? high | mask : high & ~mask;
        }

        internal bool IsDown(Key key)
        {
            int bit = (int)key;
            return ((bit < 64 ? low : high) & (1UL << (bit & 63))) != 0;
        }
    }

    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
        X = West, Y = North, A = South, B = East, Cross = South, Square = West, Triangle = North, Circle = East,
    }

    public partial struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick, rightStick;
        public float leftTrigger, rightTrigger;

        /// <summary>A copy with the button set; the triggers are set to 1 or 0.</summary>
        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            var s = this;
            if (button == GamepadButton.LeftTrigger) s.leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger) s.rightTrigger = value ? 1f : 0f;
            else if (value) s.buttons |= 1u << (int)button;
            else s.buttons &= ~(1u << (int)button);
            return s;
        }
    }
}
