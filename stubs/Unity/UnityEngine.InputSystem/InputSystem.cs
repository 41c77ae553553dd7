// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputSystem): not the package; no device is connected (devices is empty) until the game, a test or the player adds one; the enabled actions read the controls their bindings name (a composite's parts give its 2D vector or 1D axis); the layouts, processors, interactions and composites the game registers are recorded and can be listed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected,
        Enabled,
        Disabled,
        UsageChanged,
        ConfigurationChanged,
        SoftReset,
        HardReset,
    }

    public static class InputSystem
    {
        private sealed class LayoutEntry
        {
            public string name;
            public Type type;
            public string baseLayout;
            public InputDeviceMatcher? matcher;
        }

        private static readonly Dictionary<string, LayoutEntry> s_Layouts = new Dictionary<string, LayoutEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Type> s_Processors = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Type> s_Interactions = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Type> s_Composites = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        internal static readonly List<InputAction> s_EnabledActions = new List<InputAction>();
        private static readonly ObserverList<InputControl> s_AnyButtonPress = new ObserverList<InputControl>();
        private static int s_NextDeviceId = 1;
        private static InputSettings s_Settings;

        static InputSystem()
        {
            AddBuiltIn("Axis", typeof(Controls.AxisControl), null);
            AddBuiltIn("Button", typeof(Controls.ButtonControl), "Axis");
            AddBuiltIn("Key", typeof(Controls.KeyControl), "Button");
            AddBuiltIn("AnyKey", typeof(Controls.KeyControl), "Button");
            AddBuiltIn("Integer", typeof(Controls.IntegerControl), null);
            AddBuiltIn("Vector2", typeof(Controls.Vector2Control), null);
            AddBuiltIn("Delta", typeof(Controls.DeltaControl), "Vector2");
            AddBuiltIn("Stick", typeof(Controls.StickControl), "Vector2");
            AddBuiltIn("Dpad", typeof(Controls.DpadControl), "Vector2");
            AddBuiltIn("Gamepad", typeof(Gamepad), null);
            AddBuiltIn("Joystick", typeof(Joystick), null);
            AddBuiltIn("Keyboard", typeof(Keyboard), null);
            AddBuiltIn("Pointer", typeof(Pointer), null);
            AddBuiltIn("Mouse", typeof(Mouse), "Pointer");
            AddBuiltIn("Pen", typeof(Pen), "Pointer");
            AddBuiltIn("Touchscreen", typeof(Touchscreen), "Pointer");
            AddBuiltIn("Sensor", typeof(Sensor), null);
            AddBuiltIn("Gyroscope", typeof(Gyroscope), "Sensor");
            AddBuiltIn("XInputController", typeof(XInput.XInputController), "Gamepad");
            AddBuiltIn("DualShockGamepad", typeof(DualShock.DualShockGamepad), "Gamepad");
            AddBuiltIn("DualShock4GamepadHID", typeof(DualShock.DualShock4GamepadHID), "DualShockGamepad");
            AddBuiltIn("DualSenseGamepadHID", typeof(DualShock.DualSenseGamepadHID), "DualShockGamepad");
            AddBuiltIn("SwitchProControllerHID", typeof(Switch.SwitchProControllerHID), "Gamepad");
            AddBuiltIn("HID", typeof(HID.HID), null);
        }

        private static void AddBuiltIn(string name, Type type, string baseLayout)
            => s_Layouts[name] = new LayoutEntry { name = name, type = type, baseLayout = baseLayout };

        /// <summary>
        /// Read-only in this stub, unlike the package, whose InputSystem.settings can also be
        /// assigned; the first read creates default settings, and later reads return that same
        /// instance.
        /// </summary>
        public static InputSettings settings
        {
            get
            {
                if (s_Settings == null)
                    s_Settings = ScriptableObject.CreateInstance<InputSettings>();
                return s_Settings;
            }
        }

        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(s_Devices.ToArray());

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        public static event Action<object, InputActionChange> onActionChange;

        /// <summary>Reports each button of an added device that gets pressed (by InputState.Change or QueueStateEvent).</summary>
        public static IObservable<InputControl> onAnyButtonPress => s_AnyButtonPress;

        /// <summary>The input system of a new process (Engine.Reset): no listener, no enabled action, no device.</summary>
        internal static void ResetForNewProcess()
        {
            onActionChange = null;
            onDeviceChange = null;
            s_AnyButtonPress.Clear();
            foreach (var action in s_EnabledActions.ToArray()) action.Disable();
            foreach (var device in s_Devices.ToArray()) RemoveDevice(device);
        }

        internal static void NotifyActionChange(object actionOrMap, InputActionChange change)
            => onActionChange?.Invoke(actionOrMap, change);

        /// <summary>Called after a control's (or a whole device's) value was written: reports button presses to
        /// onAnyButtonPress and feeds the enabled actions bound to the control, its parents or its children.</summary>
        internal static void NotifyControlChanged(InputControl control)
        {
            if (control == null)
                return;
            NotifyButtonPresses(control);
            FeedActions(control);
            // A key also moves the keyboard's synthetic anyKey, which actions can be bound to.
            if (control is Controls.KeyControl && control.device is Keyboard keyboard && control != keyboard.anyKey)
                FeedActions(keyboard.anyKey);
        }

        /// <summary>Feeds each enabled action bound to the control, its parents or its children: a plain binding
        /// gives the bound control's value, a part of a composite the value of its whole composite.</summary>
        private static void FeedActions(InputControl control)
        {
            if (s_EnabledActions.Count == 0)
                return;
            foreach (var action in s_EnabledActions.ToArray())
            {
                if (!action.enabled)
                    continue;
                var scope = action.m_ActionMap?.devices;
                var bindings = action.m_Bindings;
                for (var i = 0; i < bindings.Count; ++i)
                {
                    if (bindings[i].m_IsComposite)
                    {
                        var parts = new List<(string part, InputControl control)>();
                        var touched = false;
                        for (var j = i + 1; j < bindings.Count && bindings[j].m_IsPartOfComposite; ++j)
                            foreach (var bound in BoundControls(bindings[j], scope))
                            {
                                parts.Add((bindings[j].m_Name, bound));
                                touched |= Related(bound, control);
                            }
                        if (touched)
                        {
                            action.Feed(CompositeValue(bindings[i].effectivePath, parts), control);
                            break;
                        }
                    }
                    else if (!bindings[i].m_IsPartOfComposite)
                    {
                        var fed = false;
                        foreach (var bound in BoundControls(bindings[i], scope))
                            if (Related(bound, control))
                            {
                                action.Feed(bound.ReadValueAsObject(), bound);
                                fed = true;
                                break;
                            }
                        if (fed)
                            break;
                    }
                }
            }
        }

        private static IEnumerable<InputControl> BoundControls(InputBinding binding, ReadOnlyArray<InputDevice>? scope)
        {
            var path = binding.effectivePath;
            if (string.IsNullOrEmpty(path))
                yield break;
            foreach (var device in scope ?? InputSystem.devices)
                foreach (var bound in InputControlPath.TryFindControls(device, path))
                    yield return bound;
        }

        private static bool Related(InputControl bound, InputControl control)
            => ReferenceEquals(bound, control) || IsAncestor(bound, control) || IsAncestor(control, bound);

        /// <summary>The value of a composite from its parts: "2DVector" (or "Dpad") from up/down/left/right, normalized
        /// as the package's default digital mode does; "1DAxis" from negative/positive.</summary>
        private static object CompositeValue(string composite, List<(string part, InputControl control)> parts)
        {
            // Each part counts as 1 when any control bound to it is pressed, else 0, so an analog
            // control bound to a part gives 0 or 1 here, where the package's 1DAxis uses the
            // part's magnitude.
            float Part(string name)
            {
                var value = 0f;
                foreach (var (part, control) in parts)
                    if (string.Equals(part, name, StringComparison.OrdinalIgnoreCase) && control.IsPressed())
                        value = 1f;
                return value;
            }
            var name = composite ?? string.Empty;
            // Anything from "(" on is dropped, so a composite's parameters (its mode, an axis's
            // minValue, maxValue or whichSideWins) do nothing here, unlike the package; a name
            // other than 1DAxis or Axis falls through to the 2D vector.
            var paren = name.IndexOf('(');
            if (paren >= 0)
                name = name.Substring(0, paren);
            if (string.Equals(name, "1DAxis", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Axis", StringComparison.OrdinalIgnoreCase))
                return Part("positive") - Part("negative");
            var vector = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
            return vector.sqrMagnitude > 1f ? vector.normalized : vector;
        }

        private static void NotifyButtonPresses(InputControl control)
        {
            if (control is Controls.ButtonControl button && button.wasPressedThisFrame && button.isPressed)
                s_AnyButtonPress.Notify(button);
            foreach (var child in control.m_Children)
                NotifyButtonPresses(child);
        }

        private static bool IsAncestor(InputControl ancestor, InputControl control)
        {
            for (var c = control.parent; c != null; c = c.parent)
                if (ReferenceEquals(c, ancestor))
                    return true;
            return false;
        }

        // ---- Layouts

        public static void RegisterLayout<T>(string name = null, InputDeviceMatcher? matches = null) where T : InputControl
        {
            var type = typeof(T);
            if (string.IsNullOrEmpty(name))
                name = type.Name;
            string baseLayout = null;
            for (var t = type.BaseType; t != null && t != typeof(object) && baseLayout == null; t = t.BaseType)
                baseLayout = s_Layouts.Values.FirstOrDefault(e => e.type == t)?.name;
            s_Layouts[name] = new LayoutEntry { name = name, type = type, baseLayout = baseLayout, matcher = matches };
        }

        public static void RemoveLayout(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            s_Layouts.Remove(name);
        }


        internal static Type TryGetLayoutType(string name)
            => name != null && s_Layouts.TryGetValue(name, out var entry) ? entry.type : null;

        /// <summary>True when the first layout is the second or derives from it (names compared without case).</summary>
        public static bool IsFirstLayoutBasedOnSecond(string firstLayoutName, string secondLayoutName)
        {
            if (string.IsNullOrEmpty(firstLayoutName) || string.IsNullOrEmpty(secondLayoutName))
                return false;
            var current = firstLayoutName;
            var guard = 0;
            while (current != null && guard++ < 64)
            {
                if (string.Equals(current, secondLayoutName, StringComparison.OrdinalIgnoreCase))
                    return true;
                current = s_Layouts.TryGetValue(current, out var entry) ? entry.baseLayout : null;
            }
            return false;
        }

        private static string FindMatchingLayout(InputDeviceDescription description)
        {
            string best = null;
            var bestScore = 0f;
            foreach (var entry in s_Layouts.Values)
            {
                if (entry.matcher == null)
                    continue;
                var score = entry.matcher.Value.MatchPercentage(description);
                if (score > bestScore)
                {
                    best = entry.name;
                    bestScore = score;
                }
            }
            return best;
        }

        // ---- Processors, interactions, composites

        public static void RegisterProcessor<T>(string name = null) => s_Processors[TrimName(name, typeof(T), "Processor")] = typeof(T);



        public static void RegisterInteraction<T>(string name = null) => s_Interactions[TrimName(name, typeof(T), "Interaction")] = typeof(T);



        public static void RegisterBindingComposite<T>(string name = null) => s_Composites[TrimName(name, typeof(T), "Composite")] = typeof(T);



        private static string TrimName(string name, Type type, string suffix)
        {
            if (!string.IsNullOrEmpty(name))
                return name;
            name = type.Name;
            if (name.EndsWith(suffix) && name.Length > suffix.Length)
                name = name.Substring(0, name.Length - suffix.Length);
            return name;
        }

        // ---- Devices

        /// <summary>Adds a device of the given type: what a test does to connect one. Raises onDeviceChange(Added).</summary>
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var entry = s_Layouts.Values.FirstOrDefault(e => e.type == typeof(TDevice));
            var device = (TDevice)CreateDevice(typeof(TDevice), entry?.name ?? typeof(TDevice).Name, name, default);
            AddDevice(device);
            return device;
        }

        public static InputDevice AddDevice(string layout, string name = null, string variants = null)
        {
            if (string.IsNullOrEmpty(layout)) throw new ArgumentNullException(nameof(layout));
            if (!s_Layouts.TryGetValue(layout, out var entry) || !typeof(InputDevice).IsAssignableFrom(entry.type))
                throw new ArgumentException($"Cannot find layout '{layout}'", nameof(layout));
            var device = CreateDevice(entry.type, entry.name, name, default);
            AddDevice(device);
            return device;
        }

        /// <summary>Adds a device for a description; the registered layout whose matcher fits best is used.</summary>
        public static InputDevice AddDevice(InputDeviceDescription description)
        {
            if (description.empty) throw new ArgumentException("Description cannot be empty", nameof(description));
            var layout = FindMatchingLayout(description);
            if (layout == null)
                throw new ArgumentException($"Cannot find layout matching device description '{description}'", nameof(description));
            var entry = s_Layouts[layout];
            var device = CreateDevice(entry.type, entry.name, null, description);
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.added)
                return;
            if (device.m_DeviceId == InputDevice.InvalidDeviceId)
                device.m_DeviceId = s_NextDeviceId++;
            s_Devices.Add(device);
            device.m_Added = true;
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        }

        private static InputDevice CreateDevice(Type type, string layout, string name, InputDeviceDescription description)
        {
            var device = (InputDevice)Activator.CreateInstance(type, true);
            device.m_Layout = layout;
            device.m_Description = description;
            var baseName = string.IsNullOrEmpty(name) ? layout : name;
            var deviceName = baseName;
            var index = 1;
            while (s_Devices.Any(d => string.Equals(d.name, deviceName, StringComparison.OrdinalIgnoreCase)))
                deviceName = baseName + index++;
            device.m_Name = deviceName;
            device.m_DisplayName = description.product ?? layout;
            device.SetDevice(device);
            device.CallFinishSetup();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added)
                return;
            s_Devices.Remove(device);
            device.m_Added = false;
            device.CallOnRemoved();
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        public static void EnableDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.m_Enabled)
                return;
            device.m_Enabled = true;
            onDeviceChange?.Invoke(device, InputDeviceChange.Enabled);
        }

        /// <summary>
        /// keepSendingEvents is ignored: this stub only clears the enabled flag and raises
        /// Disabled, while the package also asks the device's backend to stop sending events unless
        /// that flag is set.
        /// </summary>
        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.m_Enabled)
                return;
            device.m_Enabled = false;
            onDeviceChange?.Invoke(device, InputDeviceChange.Disabled);
        }

        public static InputDevice GetDeviceById(int deviceId)
        {
            foreach (var device in s_Devices)
                if (device.deviceId == deviceId)
                    return device;
            return null;
        }

        /// <summary>Writes the state into the device at once (there is no event queue).</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added)
                throw new InvalidOperationException($"Cannot queue state event for device '{device}' because device has not been added to system");
            InputState.Change(device, state);
        }

        /// <summary>Hands the character to the keyboard at once (there is no event queue): its text input.</summary>
        public static void QueueTextEvent(InputDevice device, char character, double time = -1)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            (device as Keyboard)?.OnTextInput(character);
        }

        /// <summary>An input update, as the engine runs it each frame: polls the devices that ask for it (IInputUpdateCallbackReceiver)
        /// and performs the holds that have lasted their time.</summary>
        public static void Update()
        {
            foreach (var device in s_Devices.ToArray())
                if (device is IInputUpdateCallbackReceiver receiver)
                    receiver.OnUpdate();
            foreach (var action in s_EnabledActions.ToArray())
                action.UpdateHold();
        }
    }

    public class InputSettings : ScriptableObject
    {
        public float defaultButtonPressPoint { get; set; } = 0.5f;
        public float buttonReleaseThreshold { get; set; } = 0.75f;
        public float defaultTapTime { get; set; } = 0.2f;
        public float defaultHoldTime { get; set; } = 0.4f;
    }
}
