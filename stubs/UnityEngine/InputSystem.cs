// Stand-in for Unity's Input System package (not the package itself): a Keyboard and a Mouse present
// at start, and a queue of state, text, IME and device-change events that a test or a pipe client
// fills and that Player.Frame hands out at the start of the next frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Disabled, SoftReset, HardReset }

    public class InputControl
    {
        internal object value;

        internal InputControl(string name, string displayName, object value)
        {
            this.name = name;
            this.displayName = displayName;
            this.value = value;
        }

        public string name { get; }
        public string displayName { get; }
        public InputDevice device { get; internal set; }
        public string path => "/" + device.name + "/" + name;
    }

    public class InputDevice : InputControl
    {
        static int nextId;
        internal readonly List<InputControl> controls = new List<InputControl>();

        internal InputDevice(string layout) : base(layout, layout, null)
        {
            deviceId = ++nextId;
            this.layout = layout;
            device = this;
        }

        public int deviceId { get; }
        public string layout { get; }

        internal T Control<T>(T control) where T : InputControl
        {
            control.device = this;
            controls.Add(control);
            return control;
        }
    }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>Key names as the Input System names them, with the display names of a US layout.</summary>
        const string Keys = "space Space|enter Enter|tab Tab|backquote `|quote '|semicolon ;|comma ,|period .|slash /|backslash \\|" +
            "leftBracket [|rightBracket ]|minus -|equals =|leftShift Shift|rightShift Right Shift|leftAlt Alt|rightAlt Right Alt|" +
            "leftCtrl Control|rightCtrl Right Control|leftMeta Meta|rightMeta Right Meta|contextMenu Context Menu|escape Escape|" +
            "leftArrow Left Arrow|rightArrow Right Arrow|upArrow Up Arrow|downArrow Down Arrow|backspace Backspace|pageDown Page Down|" +
            "pageUp Page Up|home Home|end End|insert Insert|delete Delete|capsLock Caps Lock|numpadEnter Numpad Enter|" +
            "numpadPlus Numpad +|numpadMinus Numpad -|numpadMultiply Numpad *|numpadDivide Numpad /|numpadPeriod Numpad .";

        internal Keyboard() : base("Keyboard")
        {
            foreach (string entry in Keys.Split('|')) Key(entry.Substring(0, entry.IndexOf(' ')), entry.Substring(entry.IndexOf(' ') + 1));
            for (char letter = 'a'; letter <= 'z'; letter++) Key(letter.ToString(), char.ToUpperInvariant(letter).ToString());
            for (int digit = 0; digit <= 9; digit++) Key("digit" + digit, digit.ToString(CultureInfo.InvariantCulture));
            for (int digit = 0; digit <= 9; digit++) Key("numpad" + digit, "Numpad " + digit);
            for (int key = 1; key <= 12; key++) Key("f" + key, "F" + key);
        }

        void Key(string key, string display) { Control(new KeyControl(key, display)); }

        KeyControl Find(string key) { return (KeyControl)controls.First(control => control.name == key); }

        public static Keyboard current { get; internal set; }
        public event Action<char> onTextInput;
        public event Action<IMECompositionString> onIMECompositionChange;
        public KeyControl leftShiftKey => Find("leftShift");
        public KeyControl rightShiftKey => Find("rightShift");
        public KeyControl leftCtrlKey => Find("leftCtrl");
        public KeyControl rightCtrlKey => Find("rightCtrl");
        public KeyControl leftAltKey => Find("leftAlt");
        public KeyControl rightAltKey => Find("rightAlt");
        public KeyControl leftMetaKey => Find("leftMeta");
        public KeyControl rightMetaKey => Find("rightMeta");

        internal void Text(char character) { onTextInput?.Invoke(character); }
        internal void Composition(string text) { onIMECompositionChange?.Invoke(new IMECompositionString(text)); }
    }

    public sealed class Mouse : InputDevice
    {
        internal Mouse() : base("Mouse")
        {
            position = Control(new Vector2Control("position", "Position"));
            delta = Control(new Vector2Control("delta", "Delta"));
            scroll = Control(new Vector2Control("scroll", "Scroll"));
            leftButton = Control(new ButtonControl("leftButton", "Left Button"));
            rightButton = Control(new ButtonControl("rightButton", "Right Button"));
            middleButton = Control(new ButtonControl("middleButton", "Middle Button"));
            forwardButton = Control(new ButtonControl("forwardButton", "Forward"));
            backButton = Control(new ButtonControl("backButton", "Back"));
        }

        public static Mouse current { get; internal set; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> present = new List<InputDevice>();
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly object gate = new object();

        static InputSystem()
        {
            Added(Keyboard.current = new Keyboard());
            Added(Mouse.current = new Mouse());
        }

        public static event Action<InputEventPtr, InputDevice> onEvent;
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static IReadOnlyList<InputDevice> devices => present.ToArray();

        /// <summary>
        /// Queues a state event: "control=value" pairs split by ';', a Vector2 as "x,y",
        /// for example "leftShift=1;a=1" or "position=10,20".
        /// </summary>
        public static void QueueStateEvent(InputDevice device, string values)
        {
            var carried = new Dictionary<InputControl, object>();
            foreach (string pair in values.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=');
                InputControl control = device.controls.FirstOrDefault(item => item.name == parts[0].Trim())
                    ?? throw new ArgumentException("No control " + parts[0] + " on " + device.layout);
                float[] numbers = parts[1].Split(',').Select(text => float.Parse(text, CultureInfo.InvariantCulture)).ToArray();
                carried[control] = control is Vector2Control ? new Vector2(numbers[0], numbers[1]) : (object)numbers[0];
            }
            var evt = new InputEventPtr(new InputEvent(typeof(StateEvent), Time.realtimeSinceStartupAsDouble, carried));
            Enqueue(() =>
            {
                if (!present.Contains(device)) return;
                onEvent?.Invoke(evt, device);
                foreach (var pair in carried) pair.Key.value = pair.Value;
            });
        }

        public static void QueueTextEvent(InputDevice device, char character)
        {
            Enqueue(() => { if (present.Contains(device)) (device as Keyboard)?.Text(character); });
        }

        public static void QueueIMECompositionEvent(InputDevice device, string composition)
        {
            Enqueue(() => { if (present.Contains(device)) (device as Keyboard)?.Composition(composition); });
        }

        /// <summary>A device of the layout, added with the next frame; other layouts than Keyboard and Mouse have the axes x and y.</summary>
        public static InputDevice AddDevice(string layout)
        {
            InputDevice device = layout == "Keyboard" ? new Keyboard() : layout == "Mouse" ? new Mouse() : new InputDevice(layout);
            if (!(device is Keyboard) && !(device is Mouse))
            {
                device.Control(new AxisControl("x", "X"));
                device.Control(new AxisControl("y", "Y"));
            }
            Enqueue(() => { Added(device); onDeviceChange?.Invoke(device, InputDeviceChange.Added); });
            return device;
        }

        public static void RemoveDevice(InputDevice device) { QueueDeviceChange(device, InputDeviceChange.Removed); }

        /// <summary>A change reported on the next frame; removal and disconnection take the device away, a reset returns its controls to rest.</summary>
        public static void QueueDeviceChange(InputDevice device, InputDeviceChange change)
        {
            Enqueue(() =>
            {
                if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected)
                {
                    present.Remove(device);
                    if (Keyboard.current == device) Keyboard.current = present.OfType<Keyboard>().FirstOrDefault();
                    if (Mouse.current == device) Mouse.current = present.OfType<Mouse>().FirstOrDefault();
                }
                if (change == InputDeviceChange.SoftReset || change == InputDeviceChange.HardReset)
                    foreach (InputControl control in device.controls) control.value = control is Vector2Control ? (object)Vector2.zero : 0f;
                onDeviceChange?.Invoke(device, change);
            });
        }

        static void Added(InputDevice device)
        {
            present.Add(device);
            if (device is Keyboard keyboard) Keyboard.current = keyboard;
            if (device is Mouse mouse) Mouse.current = mouse;
        }

        static void Enqueue(Action item) { lock (gate) queue.Enqueue(item); }

        /// <summary>Hands out the queued events; Player.Frame calls it at the start of a frame.</summary>
        internal static void Update()
        {
            Action[] items;
            lock (gate) { items = queue.ToArray(); queue.Clear(); }
            foreach (Action item in items) item();
        }
    }

    public sealed class InputActionMap
    {
        readonly List<InputAction> list = new List<InputAction>();
        public InputActionMap(string name) { this.name = name; }
        public string name { get; }
        public IReadOnlyList<InputAction> actions => list;
        public InputAction AddAction(string name)
        {
            var action = new InputAction(name);
            list.Add(action);
            return action;
        }
    }

    public sealed class InputAction
    {
        public InputAction(string name) { this.name = name; }
        public string name { get; }
        public bool enabled { get; private set; }
        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl
    {
        internal AxisControl(string name, string displayName) : base(name, displayName, 0f) { }
        public float ReadValue() { return (float)value; }
        public bool ReadValueFromEvent(InputEventPtr evt, out float value)
        {
            bool carried = evt.TryRead(this, out object read);
            value = carried ? (float)read : 0f;
            return carried;
        }
    }

    public class ButtonControl : AxisControl
    {
        internal ButtonControl(string name, string displayName) : base(name, displayName) { }
        public float pressPointOrDefault => 0.5f;
        public bool isPressed => ReadValue() >= pressPointOrDefault;
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(string name, string displayName) : base(name, displayName) { }
    }

    public sealed class Vector2Control : InputControl
    {
        internal Vector2Control(string name, string displayName) : base(name, displayName, Vector2.zero) { }
        public Vector2 ReadValue() { return (Vector2)value; }
        public bool ReadValueFromEvent(InputEventPtr evt, out Vector2 value)
        {
            bool carried = evt.TryRead(this, out object read);
            value = carried ? (Vector2)read : Vector2.zero;
            return carried;
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct StateEvent { }

    public struct DeltaStateEvent { }

    public struct IMECompositionString
    {
        readonly string text;
        public IMECompositionString(string text) { this.text = text ?? ""; }
        public override string ToString() { return text ?? ""; }
    }

    internal sealed class InputEvent
    {
        internal readonly Type Kind;
        internal readonly double Time;
        internal readonly Dictionary<InputControl, object> Values;
        internal InputEvent(Type kind, double time, Dictionary<InputControl, object> values) { Kind = kind; Time = time; Values = values; }
    }

    public struct InputEventPtr
    {
        readonly InputEvent evt;
        internal InputEventPtr(InputEvent evt) { this.evt = evt; }

        public double time => evt?.Time ?? 0;
        public bool IsA<T>() where T : struct { return evt != null && evt.Kind == typeof(T); }

        /// <summary>The controls of the device whose value in this event differs from the device's current one.</summary>
        public IEnumerable<InputControl> EnumerateChangedControls(InputDevice device)
        {
            if (evt == null) return Array.Empty<InputControl>();
            return evt.Values.Where(pair => pair.Key.device == device && !Equals(pair.Key.value, pair.Value)).Select(pair => pair.Key).ToArray();
        }

        internal bool TryRead(InputControl control, out object value)
        {
            value = null;
            return evt != null && evt.Values.TryGetValue(control, out value);
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>Named only in a using of the sources.</summary>
    public sealed class InputSystemUIInputModule { }
}
