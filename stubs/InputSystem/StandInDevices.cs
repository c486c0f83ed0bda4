// Stand-in hooks for the Input System: the input update at the start of each frame, the helpers tests use
// to drive the keyboard, mouse and gamepad, and the commands click/mouse/look/scroll/press/hold/release/
// type/pad.
#pragma warning disable CA2255 // the module initializer hooks the frame loop
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace StandIn
{
    /// <summary>
    /// Drives the stand-in devices. Nothing changes at once: each change lands at the next input update
    /// (the start of the next frame). Positions are in GUI space (top-left origin); the mouse device holds
    /// them as the Input System does (bottom-left origin).
    /// </summary>
    public static class Devices
    {
        struct Due { public int Update; public Action Act; }

        static readonly List<Due> queue = new List<Due>();
        static Vector2 pendingDelta, pendingScroll;

        /// <summary>Input updates run so far (one at the start of each frame).</summary>
        public static int UpdateCount { get; private set; }

        public static Keyboard Keyboard => Keyboard.current;
        public static Mouse Mouse => Mouse.current;
        public static Gamepad Gamepad => Gamepad.current;

        /// <summary>Key down on the next frame, up on the one after. KEY is a control name ("e", "leftShift", "1") or a Key
        /// name. Enter, Backspace, Tab and Escape also send '\r', '\b', '\t', '\x1b' through onTextInput.</summary>
        public static void Press(string key)
        {
            var c = KeyOf(key);
            Queue(0, () => Down(c));
            Queue(1, () => Set(c, 0f));
        }

        /// <summary>A key, or a mouse button by its control name ("leftButton", "rightButton", "middleButton"), down
        /// from the next frame until released.</summary>
        public static void Hold(string key)
        {
            if (MouseButtonOf(key) is ButtonControl b) { Queue(0, () => Set(b, 1f)); return; }
            var c = KeyOf(key);
            Queue(0, () => Down(c));
        }

        public static void Release(string key) { var c = MouseButtonOf(key) ?? KeyOf(key); Queue(0, () => Set(c, 0f)); }

        /// <summary>Moves the pointer to a GUI point (top-left origin); the movement is also the next frame's delta.</summary>
        public static void MoveMouse(float x, float y)
        {
            Queue(0, () =>
            {
                var m = Mouse.current;
                if (m == null) return;
                var to = new Vector2(x, UnityEngine.Screen.height - y);
                pendingDelta += to - m.position.ReadValue();
                m.position.x.now = to.x;
                m.position.y.now = to.y;
                Touch(m);
            });
        }

        /// <summary>Mouse movement for one frame, without moving the pointer (as with a locked cursor).</summary>
        public static void Look(float dx, float dy) => Queue(0, () => { pendingDelta += new Vector2(dx, dy); Touch(Mouse.current); });

        /// <summary>The wheel for one frame: scroll.y is N (positive away from the user).</summary>
        public static void Scroll(float n) => Queue(0, () => { pendingScroll += new Vector2(0f, n); Touch(Mouse.current); });

        /// <summary>Moves onto the last frame's label TEXT (exact, else the first containing it), presses the left
        /// button next frame and releases it the frame after. False when no label matches.</summary>
        public static bool Click(string text)
        {
            var item = DrawList.FindLabel(text);
            if (item == null) return false;
            ClickAt(item.Rect.center.x, item.Rect.center.y);
            return true;
        }

        /// <summary>Moves to a GUI point, presses the left button next frame and releases it the frame after.</summary>
        public static void ClickAt(float x, float y)
        {
            MoveMouse(x, y);
            Queue(0, () => Set(Mouse.current?.leftButton, 1f));
            Queue(1, () => Set(Mouse.current?.leftButton, 0f));
        }

        /// <summary>Sends each character through Keyboard.onTextInput on the next frame.</summary>
        public static void Type(string text)
        {
            Queue(0, () =>
            {
                var k = Keyboard.current;
                if (k == null) return;
                Touch(k);
                foreach (char ch in text ?? "") k.SendText(ch);
            });
        }

        /// <summary>A gamepad button ("buttonSouth", "start", "dpad/up", ...) down on the next frame, up on the one
        /// after. Adds a gamepad if there is none.</summary>
        public static void Pad(string button)
        {
            var pad = Gamepad.current ?? (Gamepad)InputSystem.devices.Find(d => d is Gamepad) ?? InputSystem.AddDevice<Gamepad>();
            var c = pad.Find(button) as ButtonControl;
            if (c == null || c.from != null) throw new ArgumentException("No gamepad button named '" + button + "'");
            Queue(0, () => Set(c, 1f));
            Queue(1, () => Set(c, 0f));
        }

        /// <summary>Runs an action at the input update after the next `after` ones.</summary>
        internal static void Queue(int after, Action act) => queue.Add(new Due { Update = UpdateCount + 1 + after, Act = act });

        /// <summary>A device that takes input becomes the current one of its kind, as in Unity.</summary>
        internal static void Touch(InputDevice d)
        {
            if (d == null || !d.added) return;
            d.lastUpdateTime = Time.realtimeSinceStartup;
            d.MakeCurrent();
        }

        static void Set(AxisControl c, float value)
        {
            if (c == null || !c.device.added) return;
            c.now = value;
            Touch(c.device);
        }

        // As a keyboard does, Enter, Backspace, Tab and Escape also send their character as text.
        static void Down(KeyControl c)
        {
            bool was = c.now >= 0.5f;
            Set(c, 1f);
            char ch = c.keyCode switch
            {
                Key.Enter or Key.NumpadEnter => '\r', Key.Backspace => '\b', Key.Tab => '\t', Key.Escape => '\u001b', _ => '\0',
            };
            if (!was && ch != '\0' && c.device.added) ((Keyboard)c.device).SendText(ch);
        }

        static ButtonControl MouseButtonOf(string name) => Mouse.current?.Find((name ?? "").Trim()) as ButtonControl;

        static KeyControl KeyOf(string key)
        {
            var k = Keyboard.current ?? throw new InvalidOperationException("No keyboard");
            key = (key ?? "").Trim();
            if (string.Equals(key, "shift", StringComparison.OrdinalIgnoreCase)) key = "leftShift";
            else if (string.Equals(key, "ctrl", StringComparison.OrdinalIgnoreCase)) key = "leftCtrl";
            else if (string.Equals(key, "alt", StringComparison.OrdinalIgnoreCase)) key = "leftAlt";
            if (k.Find(key) is KeyControl c) return c;
            if (Enum.TryParse(key, true, out Key named) && named != Key.None && Enum.IsDefined(typeof(Key), named)) return k[named];
            throw new ArgumentException("No key named '" + key + "'");
        }

        /// <summary>The input update: each control's value becomes its previous one, then the due changes land.</summary>
        static void Update()
        {
            UpdateCount++;
            foreach (var d in InputSystem.devices) d.Step();
            pendingDelta = pendingScroll = Vector2.zero;
            var due = queue.FindAll(q => q.Update <= UpdateCount);
            queue.RemoveAll(q => q.Update <= UpdateCount);
            foreach (var q in due) q.Act();
            // Delta and scroll hold only what moved in this update.
            var m = Mouse.current;
            if (m != null)
            {
                m.delta.x.now = pendingDelta.x; m.delta.y.now = pendingDelta.y;
                m.scroll.x.now = pendingScroll.x; m.scroll.y.now = pendingScroll.y;
            }
        }

        /// <summary>Back to a fresh keyboard and mouse, no gamepad, nothing queued.</summary>
        static void Reset()
        {
            foreach (var d in InputSystem.devices.ToArray()) InputSystem.RemoveDevice(d);
            queue.Clear();
            pendingDelta = pendingScroll = Vector2.zero;
            UpdateCount = 0;
            InputSystem.AddDevice<Keyboard>();
            InputSystem.AddDevice<Mouse>();
            Hook();
        }

        static void Hook() { Loop.BeforeFrame -= Update; Loop.BeforeFrame += Update; }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            InputSystem.AddDevice<Keyboard>();
            InputSystem.AddDevice<Mouse>();
            Hook();
            Engine.OnReset += Reset;
        }

        static float[] Numbers(string rest, int count, string usage)
        {
            var parts = (rest ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var n = new float[count];
            if (parts.Length != count) throw new ArgumentException("usage: " + usage);
            for (int i = 0; i < count; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) throw new ArgumentException("usage: " + usage);
            return n;
        }

        // A mistake (an unknown key, a bad number) is thrown; the command reader prints it as an error line.
        [Command("click")]
        static void ClickCommand(string rest)
        {
            if (!Click(rest ?? "")) throw new ArgumentException("no label \"" + rest + "\" on the last frame");
        }

        [Command("mouse")] static void MouseCommand(string rest) { var n = Numbers(rest, 2, "mouse X Y"); MoveMouse(n[0], n[1]); }
        [Command("look")] static void LookCommand(string rest) { var n = Numbers(rest, 2, "look DX DY"); Look(n[0], n[1]); }
        [Command("scroll")] static void ScrollCommand(string rest) => Scroll(Numbers(rest, 1, "scroll N")[0]);
        [Command("press")] static void PressCommand(string rest) => Press(rest);
        [Command("hold")] static void HoldCommand(string rest) => Hold(rest);
        [Command("release")] static void ReleaseCommand(string rest) => Release(rest);
        [Command("type")] static void TypeCommand(string rest) => Type(rest ?? "");
        [Command("pad")] static void PadCommand(string rest) => Pad((rest ?? "").Trim());
    }
}
