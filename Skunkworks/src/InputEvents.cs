/*
 * Turns Unity Input System activity into one numbered stream of samples and hands it to consumers
 * on the thread that created the program. The component subscribes to the global event and
 * device-change callbacks and to each keyboard's text and IME callbacks. It converts each callback
 * into an InputSample and posts it to its InputProgram. The program numbers each appended sample
 * and keeps a pending queue that Pump pushes to named listeners. It also keeps a bounded history
 * that Read and Drain serialize as JSON lines, and tracks held keys per device. StartCapture must
 * run before the component posts anything; StopCapture, focus changes and device loss post Reset
 * samples that clear held keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

/// <summary>
/// Only one instance may capture at a time: Current records the active one, and StartCapture throws
/// when a different instance already holds it.
/// </summary>
[DisallowMultipleComponent]
public sealed class InputEvents : MonoBehaviour {
    public static InputEvents Current { get; private set; }

    public InputProgram Program { get; private set; }
    /// <summary>
    /// Every callback below returns early when this is false, so nothing is posted before
    /// StartCapture or after StopCapture.
    /// </summary>
    public bool Capturing => Program != null && Program.Capturing;
    public int Count => Program == null ? 0 : Program.Count;

    /// <summary>
    /// Keyed by deviceId, so a keyboard reported twice, once at start and again by a device change,
    /// is hooked only once.
    /// </summary>
    private readonly Dictionary<int, KeyboardHook> keyboards = new Dictionary<int, KeyboardHook>();
    /// <summary>
    /// Guards StartCapture and StopCapture, so repeated calls do nothing; StopCapture runs from
    /// both OnDisable and OnDestroy, and the second call returns immediately.
    /// </summary>
    private bool hooked;

    /// <summary>
    /// Keeps the exact delegates added to a keyboard so they can be removed later. It also holds a
    /// per-keyboard surrogate decoder, so halves from different keyboards are never paired.
    /// </summary>
    private sealed class KeyboardHook {
        public Keyboard Keyboard;
        public Action<char> Text;
        public Action<IMECompositionString> Composition;
        public readonly InputTextAccumulator Decoder = new InputTextAccumulator();
    }

    /// <summary>
    /// Creating the program here makes Program usable before capture starts, and the thread running
    /// Awake becomes the program's owner thread for its CheckThread tests.
    /// </summary>
    private void Awake() {
        Program = new InputProgram();
    }

    public void StartCapture() {
        if (hooked) return;
        if (Current != null && Current != this) throw new InvalidOperationException("Another InputEvents source is already active.");
        if (Program == null) Program = new InputProgram();
        Current = this;
        hooked = true;
        Program.Capturing = true;
        InputSystem.onEvent += OnInputEvent;
        InputSystem.onDeviceChange += OnDeviceChange;
        // Keyboards already present are hooked now; keyboards that appear later are hooked through
        // OnDeviceChange.
        foreach (InputDevice device in InputSystem.devices)
            if (device is Keyboard keyboard) HookKeyboard(keyboard);
        // This first Focus sample sets Program.Focused, which later Reset samples copy into their
        // own Focused field.
        Program.Post(new InputSample(InputKind.Focus, Now(), focused: Application.isFocused));
        if (Program.KeyboardCount == 0)
            Debug.LogWarning("[input] Started with no Keyboard device; waiting for device discovery.");
    }

    public void StopCapture() {
        if (!hooked) return;
        hooked = false;
        InputSystem.onEvent -= OnInputEvent;
        InputSystem.onDeviceChange -= OnDeviceChange;
        // Removal uses the delegate instances stored at hook time; a newly written lambda would
        // not match and would leave the handler attached.
        foreach (KeyboardHook hook in keyboards.Values) {
            hook.Keyboard.onTextInput -= hook.Text;
            hook.Keyboard.onIMECompositionChange -= hook.Composition;
        }
        keyboards.Clear();
        Program.KeyboardCount = 0;
        Program.Capturing = false;
        // Reset counts anything still pending as dropped and queues a final Reset sample, so
        // listeners pumped afterwards see why the stream ended.
        Program.Reset(Now(), "capture stopped");
        if (Current == this) Current = null;
    }

    /// <summary>
    /// The program keeps its own read cursor, so successive calls continue after the last returned
    /// sample.
    /// </summary>
    public string Drain(int maximum) {
        return Program.Drain(maximum);
    }

    public void Clear() {
        Program.Reset(Now(), "explicit reset");
    }

    public string Describe() => Program.Describe();

    private void OnDisable() => StopCapture();
    private void OnDestroy() => StopCapture();

    /// <summary>
    /// A half-received surrogate pair cannot survive a focus change, so every decoder is cleared.
    /// The Reset carries the previous focus value, because Program.Focused changes only when the
    /// Focus sample posted after it is processed.
    /// </summary>
    private void OnApplicationFocus(bool focused) {
        if (!Capturing) return;
        foreach (KeyboardHook hook in keyboards.Values) hook.Decoder.Clear();
        Program.Reset(Now(), focused ? "focus gained" : "focus lost");
        Program.Post(new InputSample(InputKind.Focus, Now(), focused: focused));
    }

    private void HookKeyboard(Keyboard keyboard) {
        if (keyboards.ContainsKey(keyboard.deviceId)) return;
        KeyboardHook hook = new KeyboardHook { Keyboard = keyboard };
        // The lambdas capture the hook, so OnText and OnComposition know which decoder and
        // deviceId to use.
        hook.Text = character => OnText(hook, character);
        hook.Composition = value => OnComposition(hook, value);
        keyboard.onTextInput += hook.Text;
        keyboard.onIMECompositionChange += hook.Composition;
        keyboards.Add(keyboard.deviceId, hook);
        // KeyboardCount mirrors the number of hooked keyboards; StartCapture's warning and
        // Describe read it.
        Program.KeyboardCount = keyboards.Count;
    }

    private void UnhookKeyboard(int device) {
        if (!keyboards.TryGetValue(device, out KeyboardHook hook)) return;
        hook.Keyboard.onTextInput -= hook.Text;
        hook.Keyboard.onIMECompositionChange -= hook.Composition;
        hook.Decoder.Clear();
        keyboards.Remove(device);
        Program.KeyboardCount = keyboards.Count;
    }

    private void OnDeviceChange(InputDevice device, InputDeviceChange change) {
        if (!Capturing) return;
        // Any loss or reset of any device, keyboard or not, clears every decoder and posts a
        // Reset, and that Reset empties the held-key sets for all devices.
        if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected ||
            change == InputDeviceChange.Disabled || change == InputDeviceChange.SoftReset ||
            change == InputDeviceChange.HardReset) {
            foreach (KeyboardHook hook in keyboards.Values) hook.Decoder.Clear();
            Program.Reset(Now(), "device " + device.deviceId + " " + change);
        }
        // Only removal, disconnection and disabling unhook. UnhookKeyboard ignores ids it never
        // hooked. Resets and all other changes reach HookKeyboard, which ignores keyboards already
        // hooked, so an added or reconnected keyboard gets hooked here.
        if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected || change == InputDeviceChange.Disabled)
            UnhookKeyboard(device.deviceId);
        else if (device is Keyboard keyboard)
            HookKeyboard(keyboard);
        // Every change is recorded, not only keyboard ones: the device layout goes in Control and
        // the change name in DisplayName.
        Program.Post(new InputSample(InputKind.Device, Now(), device.deviceId, device.layout, "", change.ToString(), InputModifiers.None, Application.isFocused));
    }

    private void OnInputEvent(InputEventPtr evt, InputDevice device) {
        // Input is dropped while the application is unfocused. Only state and delta-state events
        // are examined for control values; text and IME input arrive separately through the
        // keyboard callbacks.
        if (!Capturing || !Application.isFocused || device == null) return;
        if (!evt.IsA<StateEvent>() && !evt.IsA<DeltaStateEvent>()) return;
        if (device is Keyboard keyboard) {
            // Modifiers are read from the event itself, so the KeyDown for Shift already reports
            // Shift as held.
            InputModifiers modifiers = ReadModifiers(keyboard, evt, true);
            foreach (InputControl control in evt.EnumerateChangedControls(device)) {
                if (control is not KeyControl key || !key.ReadValueFromEvent(evt, out float value)) continue;
                // onEvent runs before the event is written into device state, so key.isPressed
                // still holds the previous state. Equal values mean no transition: a key reading 1
                // in the event while isPressed is already true is skipped.
                bool pressed = value >= 0.5f;
                if (pressed == key.isPressed) continue;
                // Control gets the normalized key name from NormalizeKey, for example "up" for
                // "upArrow", while DisplayName keeps the label the device reports.
                Program.Post(new InputSample(pressed ? InputKind.KeyDown : InputKind.KeyUp, evt.time, device.deviceId,
                    NormalizeKey(control.name), control.displayName, modifiers: modifiers));
            }
            return;
        }
        if (device is Mouse mouse) {
            // Mouse events carry no keyboard state, so modifiers come from the current keyboard's
            // present state, and the result is None when there is no keyboard.
            InputModifiers modifiers = ReadModifiers(Keyboard.current, default, false);
            Vector2 position = mouse.position.ReadValue();
            // Position falls back to the stored device value when the event lacks it. A move is
            // posted only when the delta is nonzero or the position differs from the stored one.
            if (mouse.position.ReadValueFromEvent(evt, out Vector2 eventPosition)) position = eventPosition;
            mouse.delta.ReadValueFromEvent(evt, out Vector2 delta);
            if (delta != Vector2.zero || position != mouse.position.ReadValue())
                Program.Post(new InputSample(InputKind.PointerMove, evt.time, device.deviceId,
                    modifiers: modifiers, x: position.x, y: position.y, deltaX: delta.x, deltaY: delta.y));
            if (mouse.scroll.ReadValueFromEvent(evt, out Vector2 scroll) && scroll != Vector2.zero)
                Program.Post(new InputSample(InputKind.Scroll, evt.time, device.deviceId,
                    modifiers: modifiers, x: position.x, y: position.y, deltaX: scroll.x, deltaY: scroll.y));
            // Buttons are checked after move and scroll, so each click sample carries the position
            // resolved above.
            MouseButton(evt, mouse.leftButton, "left", position, modifiers);
            MouseButton(evt, mouse.rightButton, "right", position, modifiers);
            MouseButton(evt, mouse.middleButton, "middle", position, modifiers);
            MouseButton(evt, mouse.forwardButton, "forward", position, modifiers);
            MouseButton(evt, mouse.backButton, "back", position, modifiers);
            return;
        }
        // For other devices, every changed axis is posted as a Signal with its path as Control and
        // its value in X. This includes buttons, because ButtonControl derives from AxisControl.
        foreach (InputControl control in evt.EnumerateChangedControls(device)) {
            if (control is AxisControl axis && axis.ReadValueFromEvent(evt, out float value))
                Program.Post(new InputSample(InputKind.Signal, evt.time, device.deviceId, control.path, control.displayName, x: value));
        }
    }

    private void MouseButton(InputEventPtr evt, ButtonControl button, string name, Vector2 position, InputModifiers modifiers) {
        if (!button.ReadValueFromEvent(evt, out float value)) return;
        // Mouse buttons use the control's configured press point, while the keyboard path above
        // uses a fixed 0.5 threshold.
        bool pressed = value >= button.pressPointOrDefault;
        if (pressed == button.isPressed) return;
        Program.Post(new InputSample(pressed ? InputKind.PointerDown : InputKind.PointerUp, evt.time, button.device.deviceId,
            name, modifiers: modifiers, x: position.x, y: position.y));
    }

    private void OnText(KeyboardHook hook, char character) {
        if (!Capturing || !Application.isFocused || character == '\0') return;
        // The decoder returns an empty string while it holds a high surrogate, so nothing is
        // posted until the low half arrives.
        string text = hook.Decoder.Push(character);
        if (text.Length == 0) return;
        Program.Post(new InputSample(InputKind.Text, Now(), hook.Keyboard.deviceId, text: text, modifiers: ReadModifiers(hook.Keyboard, default, false)));
    }

    private void OnComposition(KeyboardHook hook, IMECompositionString value) {
        if (!Capturing || !Application.isFocused) return;
        // Posts the whole current composition string on every change, not just the characters that
        // changed.
        Program.Post(new InputSample(InputKind.Composition, Now(), hook.Keyboard.deviceId, text: value.ToString(),
            modifiers: ReadModifiers(hook.Keyboard, default, false)));
    }

    /// <summary>
    /// With useEvent, the value comes from the event being processed; when the event lacks that
    /// control, or useEvent is false, the device's current state is used.
    /// </summary>
    private static bool Pressed(ButtonControl key, InputEventPtr evt, bool useEvent) {
        if (useEvent && key.ReadValueFromEvent(evt, out float value)) return value >= key.pressPointOrDefault;
        return key.isPressed;
    }

    private static InputModifiers ReadModifiers(Keyboard keyboard, InputEventPtr evt, bool useEvent) {
        if (keyboard == null) return InputModifiers.None;
        InputModifiers result = InputModifiers.None;
        if (Pressed(keyboard.leftShiftKey, evt, useEvent) || Pressed(keyboard.rightShiftKey, evt, useEvent)) result |= InputModifiers.Shift;
        if (Pressed(keyboard.leftCtrlKey, evt, useEvent) || Pressed(keyboard.rightCtrlKey, evt, useEvent)) result |= InputModifiers.Control;
        if (Pressed(keyboard.leftAltKey, evt, useEvent) || Pressed(keyboard.rightAltKey, evt, useEvent)) result |= InputModifiers.Alt;
        if (Pressed(keyboard.leftMetaKey, evt, useEvent) || Pressed(keyboard.rightMetaKey, evt, useEvent)) result |= InputModifiers.Meta;
        // Right Alt sets both Alt and RightAlt, so consumers can test Alt alone and still tell
        // right Alt from left Alt.
        if (Pressed(keyboard.rightAltKey, evt, useEvent)) result |= InputModifiers.RightAlt;
        return result;
    }

    private static string NormalizeKey(string name) {
        string key = name.ToLowerInvariant();
        // "Digit7" becomes "digit7" and, being six characters long, returns "7"; longer names that
        // start with "digit" pass through unchanged.
        if (key.StartsWith("digit", StringComparison.Ordinal) && key.Length == 6) return key.Substring(5);
        switch (key) {
            case "uparrow": return "up";
            case "downarrow": return "down";
            case "leftarrow": return "left";
            case "rightarrow": return "right";
            case "numpadenter": return "keypad_enter";
            case "pageup": return "page_up";
            case "pagedown": return "page_down";
            case "backquote": return "grave";
            case "leftshift": return "left_shift";
            case "rightshift": return "right_shift";
            case "leftctrl": return "left_ctrl";
            case "rightctrl": return "right_ctrl";
            case "leftalt": return "left_alt";
            case "rightalt": return "right_alt";
            case "leftmeta": return "left_meta";
            case "rightmeta": return "right_meta";
            case "leftbracket": return "left_bracket";
            case "rightbracket": return "right_bracket";
            default: return key;
        }
    }

    /// <summary>
    /// Samples built here use this realtime clock, while device samples above take evt.time
    /// instead.
    /// </summary>
    private static double Now() => Time.realtimeSinceStartupAsDouble;
}

/// <summary>
/// Immutable apart from Sequence, which Append assigns once when the sample enters a program.
/// Fields a kind does not use keep their defaults, so a KeyDown has X and Y of 0.
/// </summary>
public sealed class InputSample {
    public long Sequence { get; internal set; }
    public InputKind Kind { get; }
    public double Time { get; }
    public int Device { get; }
    public string Control { get; }
    public string DisplayName { get; }
    public string Text { get; }
    public InputModifiers Modifiers { get; }
    public bool Focused { get; }
    public float X { get; }
    public float Y { get; }
    public float DeltaX { get; }
    public float DeltaY { get; }

    internal InputSample(InputKind kind, double time, int device = 0, string control = "", string displayName = "",
        string text = "", InputModifiers modifiers = InputModifiers.None, bool focused = true,
        float x = 0, float y = 0, float deltaX = 0, float deltaY = 0) {
        Kind = kind;
        Time = time;
        Device = device;
        // Nulls become empty strings, so ToJson always writes a string for these three fields.
        Control = control ?? "";
        DisplayName = displayName ?? "";
        Text = text ?? "";
        Modifiers = modifiers;
        Focused = focused;
        X = x;
        Y = y;
        DeltaX = deltaX;
        DeltaY = deltaY;
    }

    /// <summary>
    /// Builds one JSON object per sample by hand; Kind is written by its enum name and Modifiers as
    /// its integer flag value.
    /// </summary>
    public string ToJson() {
        return "{\"sequence\":" + Sequence.ToString(CultureInfo.InvariantCulture) +
            ",\"kind\":" + Quote(Kind.ToString()) +
            ",\"time\":" + Number(Time) +
            ",\"device\":" + Device.ToString(CultureInfo.InvariantCulture) +
            ",\"control\":" + Quote(Control) +
            ",\"displayName\":" + Quote(DisplayName) +
            ",\"text\":" + Quote(Text) +
            ",\"modifiers\":" + ((int)Modifiers).ToString(CultureInfo.InvariantCulture) +
            ",\"focused\":" + (Focused ? "true" : "false") +
            ",\"x\":" + Number(X) + ",\"y\":" + Number(Y) +
            ",\"dx\":" + Number(DeltaX) + ",\"dy\":" + Number(DeltaY) + "}";
    }

    /// <summary>
    /// Float fields are widened to double, and "R" writes text that round-trips. JSON has no NaN or
    /// infinity, so those become null.
    /// </summary>
    private static string Number(double value) =>
        double.IsNaN(value) || double.IsInfinity(value) ? "null" : value.ToString("R", CultureInfo.InvariantCulture);

    private static string Quote(string value) {
        StringBuilder text = new StringBuilder("\"");
        foreach (char character in value) {
            switch (character) {
                case '"': text.Append("\\\""); break;
                case '\\': text.Append("\\\\"); break;
                case '\n': text.Append("\\n"); break;
                case '\r': text.Append("\\r"); break;
                case '\t': text.Append("\\t"); break;
                default:
                    if (character < 0x20 || char.IsSurrogate(character)) text.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    else text.Append(character);
                    break;
            }
        }
        return text.Append('"').ToString();
    }
}

/// <summary>
/// The methods that touch queues, listeners or held keys call CheckThread, so those operations must
/// run on the thread that constructed the instance.
/// </summary>
public sealed class InputProgram {
    private sealed class Listener : IDisposable {
        private readonly InputProgram program;
        public readonly string Owner;
        public readonly long FirstSequence;
        public readonly Action<InputSample> Receive;
        /// <summary>
        /// Active lets a Pump snapshot skip a listener disposed mid-pump. The identity check in
        /// Dispose stops an older, replaced listener from removing its successor registered under
        /// the same owner.
        /// </summary>
        public bool Active = true;

        public Listener(InputProgram program, string owner, long firstSequence, Action<InputSample> receive) {
            this.program = program;
            Owner = owner;
            FirstSequence = firstSequence;
            Receive = receive;
        }

        public void Dispose() {
            program.CheckThread();
            if (!Active) return;
            Active = false;
            if (program.listeners.TryGetValue(Owner, out Listener listener) && listener == this)
                program.listeners.Remove(Owner);
        }
    }

    /// <summary>
    /// Bounds both the pending queue, in Post, and the history ring, in Append.
    /// </summary>
    private readonly int capacity;
    private readonly int ownerThread = Thread.CurrentThread.ManagedThreadId;
    private readonly Queue<InputSample> pending = new Queue<InputSample>();
    private readonly Queue<InputSample> history = new Queue<InputSample>();
    private readonly Dictionary<string, Listener> listeners = new Dictionary<string, Listener>(StringComparer.Ordinal);
    /// <summary>
    /// Maps each device id to the controls currently down, built from KeyDown and KeyUp samples;
    /// any Reset or focus-loss sample empties it for all devices.
    /// </summary>
    private readonly Dictionary<int, HashSet<string>> held = new Dictionary<int, HashSet<string>>();
    /// <summary>
    /// Highest sequence already returned by Drain; Read ignores it and uses the caller's cursor
    /// instead.
    /// </summary>
    private long legacyReadSequence;

    public bool Capturing { get; internal set; }
    public bool Focused { get; private set; }
    public int KeyboardCount { get; internal set; }
    public long Sequence { get; private set; }
    public long Dropped { get; private set; }
    public long HistoryEvictions { get; private set; }
    public int Count => pending.Count;
    public int SubscriberCount => listeners.Count;
    public string LastSubscriberError { get; private set; } = "";
    /// <summary>
    /// With an empty history this is one past the last assigned number. A reader whose cursor is
    /// below OldestSequence minus one knows samples were evicted before it read them.
    /// </summary>
    public long OldestSequence => history.Count == 0 ? Sequence + 1 : history.Peek().Sequence;

    public InputProgram(int capacity = 4096) {
        // Anything under 8 throws.
        if (capacity < 8) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
    }

    public IDisposable Observe(string owner, Action<InputSample> receive) {
        CheckThread();
        if (string.IsNullOrWhiteSpace(owner)) throw new ArgumentException("Owner is required.", nameof(owner));
        if (receive == null) throw new ArgumentNullException(nameof(receive));
        // Registering an existing owner again replaces its listener. The old one is disposed
        // first, so its Active flag stops delivery from any Pump still iterating a snapshot.
        if (listeners.TryGetValue(owner, out Listener old)) old.Dispose();
        // FirstSequence is one past the current number, so samples appended earlier but still
        // pending are not delivered: with Sequence at 10, delivery starts at 11.
        Listener listener = new Listener(this, owner, Sequence + 1, receive);
        listeners.Add(owner, listener);
        return listener;
    }

    public bool IsHeld(int device, string control) {
        CheckThread();
        return held.TryGetValue(device, out HashSet<string> keys) && keys.Contains(control);
    }

    public string Describe() {
        CheckThread();
        return "input backend=Unity.InputSystem capturing=" + Capturing + " focused=" + Focused +
            " keyboards=" + KeyboardCount + " subscribers=" + SubscriberCount + " queued=" + Count +
            " sequence=" + Sequence + " dropped=" + Dropped;
    }

    /// <summary>
    /// Keeps no state: the caller passes the last sequence it saw and gets up to maximum later
    /// retained samples, oldest first, one per line. An empty string means nothing newer is
    /// retained.
    /// </summary>
    public string Read(long afterSequence, int maximum) {
        CheckThread();
        if (afterSequence < 0) throw new ArgumentOutOfRangeException(nameof(afterSequence));
        if (maximum < 1) throw new ArgumentOutOfRangeException(nameof(maximum));
        StringBuilder result = new StringBuilder();
        int count = 0;
        foreach (InputSample item in history) {
            if (item.Sequence <= afterSequence) continue;
            if (count++ != 0) result.Append('\n');
            result.Append(item.ToJson());
            if (count >= maximum) break;
        }
        return result.ToString();
    }

    // JSON lines, bounded hand-off, no coalescing.
    public string Drain(int maximum) {
        CheckThread();
        if (maximum < 1) throw new ArgumentOutOfRangeException(nameof(maximum));
        StringBuilder result = new StringBuilder();
        int count = 0;
        foreach (InputSample item in history) {
            // Same scan as Read, but the cursor is stored after each sample, so the next call
            // resumes exactly where this one stopped.
            if (item.Sequence <= legacyReadSequence) continue;
            if (count++ != 0) result.Append('\n');
            result.Append(item.ToJson());
            legacyReadSequence = item.Sequence;
            if (count >= maximum) break;
        }
        return result.ToString();
    }

    internal void Post(InputSample item) {
        CheckThread();
        // When pending already holds capacity unpumped samples, all of them are counted as dropped
        // and discarded along with held-key state. A Reset is appended before the new item to mark
        // the gap. With capacity 4096, the 4097th unpumped post drops 4096 and then queues the
        // Reset and the item.
        if (pending.Count >= capacity) {
            Dropped += pending.Count;
            pending.Clear();
            held.Clear();
            Append(new InputSample(InputKind.Reset, item.Time, focused: Focused, text: "queue overflow"));
        }
        // Focus samples update Focused before they are appended, and losing focus clears held keys
        // because key events are ignored while unfocused.
        if (item.Kind == InputKind.Focus) Focused = item.Focused;
        if (item.Kind == InputKind.Reset || (item.Kind == InputKind.Focus && !item.Focused)) held.Clear();
        if (item.Kind == InputKind.KeyDown) {
            if (!held.TryGetValue(item.Device, out HashSet<string> keys)) {
                keys = new HashSet<string>(StringComparer.Ordinal);
                held.Add(item.Device, keys);
            }
            keys.Add(item.Control);
        } else if (item.Kind == InputKind.KeyUp && held.TryGetValue(item.Device, out HashSet<string> active)) {
            active.Remove(item.Control);
        }
        Append(item);
    }

    /// <summary>
    /// Discarded pending samples count as dropped, yet history still keeps them, so Read and Drain
    /// can return them.
    /// </summary>
    internal void Reset(double time, string reason) {
        CheckThread();
        Dropped += pending.Count;
        pending.Clear();
        Post(new InputSample(InputKind.Reset, time, focused: Focused, text: reason));
    }

    // The maximum is a back-pressure limit, not an end of stream.
    public int Pump(int maximum = 4096) {
        CheckThread();
        if (maximum < 1) throw new ArgumentOutOfRangeException(nameof(maximum));
        if (pending.Count == 0) return 0;
        // Listeners are copied first because a callback may call Observe or Dispose, either of
        // which edits the dictionary during iteration.
        List<Listener> snapshot = new List<Listener>(listeners.Values);
        int count = 0;
        while (count < maximum && pending.Count > 0) {
            InputSample item = pending.Dequeue();
            foreach (Listener listener in snapshot) {
                // A throwing listener is recorded in LastSubscriberError and disposed, so one
                // failure removes that listener without stopping delivery to the others.
                if (!listener.Active || item.Sequence < listener.FirstSequence) continue;
                try {
                    listener.Receive(item);
                } catch (Exception exception) {
                    LastSubscriberError = listener.Owner + ": " + exception;
                    listener.Dispose();
                }
            }
            count++;
        }
        return count;
    }

    /// <summary>
    /// Assigns the next sequence number and queues the sample for Pump. History works as a ring of
    /// capacity samples: when full, its oldest entry is evicted and counted in HistoryEvictions.
    /// Pending is bounded separately in Post.
    /// </summary>
    private void Append(InputSample item) {
        item.Sequence = ++Sequence;
        pending.Enqueue(item);
        if (history.Count == capacity) {
            history.Dequeue();
            HistoryEvictions++;
        }
        history.Enqueue(item);
    }

    private void CheckThread() {
        if (Thread.CurrentThread.ManagedThreadId != ownerThread)
            throw new InvalidOperationException("InputProgram is owned by Unity's main thread.");
    }
}

/// <summary>
/// Pairs UTF-16 surrogate halves that arrive one character per callback, holding a high half until
/// the next character. A high half followed by a low half yields the two-character pair. Broken
/// sequences become U+FFFD: a second high half emits one for the first, a lone low half emits one,
/// and a plain character after a held high half is prefixed by one.
/// </summary>
internal sealed class InputTextAccumulator {
    private char high;

    public void Clear() {
        high = '\0';
    }

    public string Push(char value) {
        if (char.IsHighSurrogate(value)) {
            string replacement = high == '\0' ? "" : "�";
            high = value;
            return replacement;
        }
        if (char.IsLowSurrogate(value)) {
            if (high == '\0') return "�";
            string pair = new string(new[] { high, value });
            high = '\0';
            return pair;
        }
        string before = high == '\0' ? "" : "�";
        high = '\0';
        return before + value;
    }
}
