/*
 * Builds one InputAction per game control from the saved KeyBindings and exposes each as a
 * property that code polls every frame. Keyboard and mouse bindings go in one binding group and
 * gamepad bindings in another. The component enables the actions in OnEnable, disables them in
 * OnDisable and disposes them in OnDestroy, and it rebuilds them from GameSettings.Changed
 * whenever the KeyBindings version moves on. SetPadMuted masks most actions to the keyboard group,
 * and SetHeld disables every action except pause and push-to-talk. Both switches survive a
 * rebuild, since Build reapplies the mask and the re-enable step honours Held.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.Core
{
    /// <summary>
    /// Wraps Unity's InputSystem actions into query-style properties, so code polls "is this
    /// button down" instead of subscribing to callbacks.
    ///
    /// Creates its own actions. Bindings come from the user's saved KeyBindings, in both the
    /// keyboard and gamepad groups.
    /// </summary>
    public class InputReader : MonoBehaviour
    {
        /// <summary>
        /// Created by Build and replaced wholesale on every rebuild. A new action must also be
        /// listed in All, or it will never be enabled, disabled or disposed.
        /// </summary>
        InputAction move, lookMouse, lookStick, sprint, crouch, jump, interact, lighterToggle, burn, pause, bag,
            yuki, trade, map, use, putAway, drop, lamp, watchFriend, ownEyes,
            radioPrevious, radioRewind, radioPlay, radioPause, radioStop, radioFastForward, radioNext,
            radioTuneDown, radioTuneUp;

        /// <summary>
        /// Every binding is tagged with one of these groups; the pad mute masks by KeysGroup, so
        /// any binding left outside that group goes silent while muted.
        /// </summary>
        const string KeysGroup = "KeyboardMouse";
        const string PadGroup = "Gamepad";

        /// <summary>
        /// Value actions return their current vector. Mouse delta and the right stick are separate
        /// actions, so each one is read on its own.
        /// </summary>
        public Vector2 Move => move.ReadValue<Vector2>();
        public Vector2 LookMouse => lookMouse.ReadValue<Vector2>();
        public Vector2 LookStick => lookStick.ReadValue<Vector2>();
        /// <summary>
        /// Held properties are true on every frame the control is down. The PressedThisFrame ones
        /// are true only on the frame the press began, so a caller that skips that frame misses the
        /// press.
        /// </summary>
        public bool SprintHeld => sprint.IsPressed();
        public bool CrouchHeld => crouch.IsPressed();
        public bool CrouchPressedThisFrame => crouch.WasPressedThisFrame();
        public bool BurnHeld => burn.IsPressed();

        public bool InteractHeld => interact.IsPressed();
        public bool InteractPressedThisFrame => interact.WasPressedThisFrame();
        public bool JumpPressedThisFrame => jump.WasPressedThisFrame();
        public bool LighterTogglePressedThisFrame => lighterToggle.WasPressedThisFrame();
        public bool PausePressedThisFrame => pause.WasPressedThisFrame();
        public bool BagHeld => bag.IsPressed();
        public bool YukiPressedThisFrame => yuki.WasPressedThisFrame();
        public bool TradePressedThisFrame => trade.WasPressedThisFrame();
        public bool MapPressedThisFrame => map.WasPressedThisFrame();
        public bool UsePressedThisFrame => use.WasPressedThisFrame();
        public bool PutAwayPressedThisFrame => putAway.WasPressedThisFrame();
        public bool DropPressedThisFrame => drop.WasPressedThisFrame();
        public bool LampPressedThisFrame => lamp.WasPressedThisFrame();
        public bool RadioPreviousPressedThisFrame => radioPrevious.WasPressedThisFrame();
        public bool RadioPlayPressedThisFrame => radioPlay.WasPressedThisFrame();
        public bool RadioPausePressedThisFrame => radioPause.WasPressedThisFrame();
        public bool RadioStopPressedThisFrame => radioStop.WasPressedThisFrame();
        public bool RadioNextPressedThisFrame => radioNext.WasPressedThisFrame();
        public bool RadioRewindHeld => radioRewind.IsPressed();
        public bool RadioFastForwardHeld => radioFastForward.IsPressed();
        public bool RadioTuneDownPressedThisFrame => radioTuneDown.WasPressedThisFrame();
        public bool RadioTuneUpPressedThisFrame => radioTuneUp.WasPressedThisFrame();
        public bool WatchFriendPressedThisFrame => watchFriend.WasPressedThisFrame();
        public bool OwnEyesPressedThisFrame => ownEyes.WasPressedThisFrame();

        /// <summary>
        /// Building in Awake fills the fields before OnEnable enables them.
        /// </summary>
        void Awake() => Build();

        // The KeyBindings version the actions were built from; when it changes they are rebuilt.
        int builtFrom = -1;

        void Build()
        {
            // Recorded first, so OnSettingsChanged can tell whether the bindings have changed
            // since this build.
            builtFrom = KeyBindings.Version;
            move = new InputAction("Move", type: InputActionType.Value);
            // Four keys feed one 2D vector, and the left stick adds a second binding to the same
            // action.
            move.AddCompositeBinding("2DVector")
                .With("Up", KeyBindings.KeyPath(GameKey.Forward), groups: KeysGroup)
                .With("Down", KeyBindings.KeyPath(GameKey.Back), groups: KeysGroup)
                .With("Left", KeyBindings.KeyPath(GameKey.Left), groups: KeysGroup)
                .With("Right", KeyBindings.KeyPath(GameKey.Right), groups: KeysGroup);
            move.AddBinding("<Gamepad>/leftStick", groups: PadGroup);

            lookMouse = new InputAction("LookMouse", type: InputActionType.Value);
            lookMouse.AddBinding("<Mouse>/delta", groups: KeysGroup);

            lookStick = new InputAction("LookStick", type: InputActionType.Value);
            lookStick.AddBinding("<Gamepad>/rightStick", groups: PadGroup);

            sprint = Button(GameKey.Sprint);
            crouch = Button(GameKey.Crouch);
            jump = Button(GameKey.Jump);
            interact = Button(GameKey.Interact);
            lighterToggle = Button(GameKey.Lighter);
            burn = Button(GameKey.Burn);

            // Pause uses fixed controls rather than ones taken from KeyBindings.
            pause = new InputAction("Pause", type: InputActionType.Button);
            pause.AddBinding("<Keyboard>/escape", groups: KeysGroup);
            pause.AddBinding("<Gamepad>/start", groups: PadGroup);

            bag = Button(GameKey.Bag);
            yuki = Button(GameKey.Yuki);
            trade = Button(GameKey.Trade);
            map = Button(GameKey.Map);
            use = Button(GameKey.Use);
            putAway = Button(GameKey.PutAway);
            drop = Button(GameKey.Drop);
            lamp = Button(GameKey.Lamp);
            watchFriend = Button(GameKey.WatchFriend);
            ownEyes = Button(GameKey.OwnEyes);
            radioPrevious = Button(GameKey.RadioPrevious);
            radioRewind = Button(GameKey.RadioRewind);
            radioPlay = Button(GameKey.RadioPlay);
            radioPause = Button(GameKey.RadioPause);
            radioStop = Button(GameKey.RadioStop);
            radioFastForward = Button(GameKey.RadioFastForward);
            radioNext = Button(GameKey.RadioNext);
            radioTuneDown = Button(GameKey.RadioTuneDown);
            radioTuneUp = Button(GameKey.RadioTuneUp);
            pushToTalk = Button(GameKey.PushToTalk);
            // New actions start with no mask, so this call keeps a rebuild made while muted from
            // letting the pad back in.
            ApplyPadMute();
        }

        /// <summary>
        /// Whether the gamepad is masked off. With it on, every action but the bag, pause and
        /// push-to-talk hears only the "KeyboardMouse" group. Only the mask changes; no actions
        /// are disabled, so nothing needs reenabling.
        /// </summary>
        public bool PadMuted { get; private set; }

        public void SetPadMuted(bool muted)
        {
            if (muted == PadMuted) return;
            PadMuted = muted;
            ApplyPadMute();
        }

        void ApplyPadMute()
        {
            // A null mask clears masking. A mask naming only KeysGroup lets bindings in that group
            // through and drops the gamepad ones.
            foreach (var a in All())
                if (a != null && a != bag && a != pause && a != pushToTalk) // bag, pause and talk always hear the pad
                    a.bindingMask = PadMuted
                        ? new InputBinding { groups = KeysGroup }
                        : (InputBinding?)null;
        }

        /// <summary>
        /// Push to talk: held, and never held off or masked from the pad.
        /// </summary>
        InputAction pushToTalk;
        public bool PushToTalkHeld => pushToTalk.IsPressed();

        /// <summary>
        /// Kept even while the component is disabled, so OnEnable and a rebuild can hold the
        /// actions off again.
        /// </summary>
        public bool Held { get; private set; }

        void OnSettingsChanged()
        {
            // This runs on every settings change, and the version check skips the rebuild when the
            // bindings themselves are unchanged.
            if (builtFrom == KeyBindings.Version) return;
            // Read before anything is torn down, because only a live component should enable the
            // new actions.
            bool wasActive = isActiveAndEnabled;
            // Old actions are disposed, not just disabled, because Build replaces every field with
            // a new action.
            foreach (var a in All()) { a.Disable(); a.Dispose(); }
            Build();
            // The new actions follow the same rule as OnEnable: while held, only pause and
            // push-to-talk come back on.
            if (wasActive)
                foreach (var a in All())
                    if (!Held || a == pause || a == pushToTalk) a.Enable();
        }

        static InputAction Button(GameKey key)
        {
            var a = new InputAction(key.ToString(), type: InputActionType.Button);
            a.AddBinding(KeyBindings.KeyPath(key), groups: KeysGroup);
            var pad = KeyBindings.PadPath(key);
            // Controls with no gamepad path get only their keyboard binding.
            if (!string.IsNullOrEmpty(pad)) a.AddBinding(pad, groups: PadGroup);
            return a;
        }

        /// <summary>
        /// Holds every action off except pause and push-to-talk, so the character does not react
        /// to keys while held.
        /// </summary>
        public void SetHeld(bool held)
        {
            Held = held;
            // While inactive, this only records Held, and OnEnable applies it later.
            if (!isActiveAndEnabled) return;
            foreach (var a in All())
                if (a != pause && a != pushToTalk) { if (held) a.Disable(); else a.Enable(); }
        }

        void OnEnable()
        {
            foreach (var a in All())
                if (!Held || a == pause || a == pushToTalk) a.Enable();
            // Subscribed only while enabled; OnDisable removes the handler again.
            GameSettings.Changed += OnSettingsChanged;
            // Picks up bindings changed while this was disabled.
            OnSettingsChanged();
        }

        void OnDisable()
        {
            foreach (var a in All()) a.Disable();
            GameSettings.Changed -= OnSettingsChanged;
        }

        void OnDestroy()
        {
            // Unity calls OnDisable before OnDestroy on an enabled component, so the actions are
            // already disabled by the time they are disposed here.
            foreach (var a in All()) a.Dispose();
        }

        /// <summary>
        /// Makes a fresh array on each call holding every action that Build creates, and the
        /// enable, disable, dispose and mask loops depend on that.
        /// </summary>
        InputAction[] All() => new[]
        {
            move, lookMouse, lookStick, sprint, crouch, jump, interact, lighterToggle, burn, pause,
            use, putAway, drop, lamp, radioPrevious, radioRewind, radioPlay, radioPause, radioStop,
            radioFastForward, radioNext, radioTuneDown, radioTuneUp,
            bag, yuki, trade, map, watchFriend, ownEyes, pushToTalk,
        };
    }
}
