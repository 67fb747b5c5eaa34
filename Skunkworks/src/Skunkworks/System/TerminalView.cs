/*
 * Runs a terminal as a screen-space overlay canvas, with all of its state held in static fields.
 * Start builds the canvas, font cache and material, subscribes to input samples and adds a
 * per-frame pump that calls Tick. Tick sizes the grid from the normalized bounds and the font cell
 * size, requests that size from the transport, and redraws bands of rows when the snapshot or
 * footer changes. OnInput resolves key bindings, forwards text, tracks mouse selection and arms
 * key repeat, which Tick then drives. Keyboard ownership decides whether registered gameplay
 * action maps are disabled, and Stop tears everything down and resets most of the shared state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Skunkworks.System
{
    /// <summary>
    /// Holds a single terminal instance, and each public method returns a status string that the
    /// caller can show.
    /// </summary>
    internal static class TerminalView
    {
        /// <summary>
        /// Start destroys any object with this name left over from an earlier run before it builds
        /// a new one.
        /// </summary>
        private const string ObjectName = "skunkworks-system-terminal";
        private const string SubscriptionName = "system.terminal";
        /// <summary>
        /// Seconds a repeatable binding must be held before its first repeat. After that, Tick
        /// fires it every RepeatInterval seconds, at most four times per frame.
        /// </summary>
        private const double RepeatDelay = 0.4;
        private const double RepeatInterval = 0.035;
        private static GameObject gameObject;
        private static Canvas canvas;
        private static GraphicRaycaster raycaster;
        private static Material material;
        /// <summary>
        /// Current glyph cache. SwapFont replaces it and disposes the old one only after every
        /// strip points to the new one.
        /// </summary>
        private static TerminalFontCache font;
        private static Font sourceFont;
        private static Font systemFallbackFont;
        /// <summary>
        /// Full path of a user TTF, or null while the bundled source font is in use. Rebuilds pass
        /// it back to CreateFont so the user's choice survives DPI or scale changes.
        /// </summary>
        private static string fontPath;
        /// <summary>
        /// At most four user fallback TTF paths, tried before the bundled fallback font.
        /// </summary>
        private static string[] fallbackPaths = Array.Empty<string>();
        /// <summary>
        /// Graphics that draw the grid, one per band of eight rows for each atlas page.
        /// </summary>
        private static readonly List<TerminalGridGraphic> strips = new List<TerminalGridGraphic>();
        /// <summary>
        /// Captured at Start only while input events are capturing. When it is null, no
        /// subscription is made and AcceptsKeyboard stays false.
        /// </summary>
        private static InputProgram input;
        private static IDisposable subscription;
        private static TerminalTransport transport;
        private static TerminalKeys keys;
        private static string keyFile;
        private static bool shown;
        private static bool keyboardOwned;
        private static bool selecting;
        private static string notice = "";
        private static string composition = "";
        /// <summary>
        /// Selection ends are linear cell indices (row * columns + column). A value of -1 means no
        /// selection, and in that case copy takes the whole screen.
        /// </summary>
        private static int selectionStart = -1;
        private static int selectionEnd = -1;
        /// <summary>
        /// Multiplier on the point size, kept in quarter steps between 0.5 and 4.
        /// </summary>
        private static float scale = 1f;
        /// <summary>
        /// Normalized screen rectangle with a bottom-left origin, shared by PixelBounds, the strip
        /// anchors and CellAt.
        /// </summary>
        private static Rect bounds = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// Maps each registered map to the actions this view disabled, so only those actions are
        /// re-enabled later and actions that were already off stay off.
        /// </summary>
        private static readonly Dictionary<InputActionMap, List<InputAction>> gameplayMaps = new Dictionary<InputActionMap, List<InputAction>>();
        private static int columns;
        private static int rows;
        /// <summary>
        /// Rows the grid is pushed down so that the last occupied row sits at the bottom. It is
        /// zero on the alternate screen and in application cursor mode.
        /// </summary>
        private static int rowOffset;
        /// <summary>
        /// Spare vertical pixels above the grid. Drawing and pointer hit-testing both use it, so
        /// the two stay aligned.
        /// </summary>
        private static float contentTop;
        private static double blinkEpoch;
        private static InputSample repeatKey;
        private static TerminalKeys.Binding repeatBinding;
        private static double nextRepeat;
        /// <summary>
        /// Last snapshot drawn. Setting it to null forces the next Tick to rebuild every strip.
        /// </summary>
        private static TerminalTransport.Snapshot previous;
        private static string previousFooter;
        private static bool previousBlink;
        /// <summary>
        /// Keyboard acceptance at the last SuspendGameplayMaps call. Tick compares it with the
        /// current value to notice focus changes.
        /// </summary>
        private static bool gameplaySuspended;
        /// <summary>
        /// Last startup-failure revision seen from the transport. A change makes Tick pull focus to
        /// the terminal.
        /// </summary>
        private static int startupFailureRevision;

        /// <summary>
        /// Example: bounds (0.5, 0, 0.5, 1) on a 1920x1080 screen give x 960, y 0, width 960 and
        /// height 1080.
        /// </summary>
        private static Rect PixelBounds => new Rect(
            bounds.x * Screen.width,
            bounds.y * Screen.height,
            bounds.width * Screen.width,
            bounds.height * Screen.height);
        public static bool Visible => shown;
        public static bool InputOwned => shown && keyboardOwned;
        public static int Columns => columns;
        public static int Rows => rows;
        public static float CellWidth => font == null ? 0 : font.Width;
        public static float CellHeight => font == null ? 0 : font.Height;
        public static int PointSize => font == null ? 0 : font.PointSize;

        /// <summary>
        /// Stops any running instance first, so calling Start again replaces the session. If a
        /// resource is missing or the shader is unsupported, Stop undoes the partial setup before
        /// the exception propagates, which leaves the view stopped.
        /// </summary>
        public static string Start(TerminalTransport session)
        {
            Stop();
            startupFailureRevision = 0;
            var stale = GameObject.Find(ObjectName);
            if (stale != null) { stale.SetActive(false); UnityEngine.Object.Destroy(stale); }
            var events = InputEvents.Current;
            input = events != null && events.Capturing ? events.Program : null;
            keyFile = Path.Combine(SystemPaths.UserRoot, "Terminal", "keys.config");
            // A bad keymap file does not block startup. Default bindings are used and the error
            // stays in the notice shown in the footer.
            try { keys = new TerminalKeys(keyFile); }
            catch (Exception exception) { keys = new TerminalKeys(null); notice = "Keymap invalid; defaults active: " + exception.Message; }
            try
            {
                sourceFont = Resources.Load<Font>("RedditMono-Regular");
                if (sourceFont == null) throw new InvalidOperationException("Reddit Mono TTF must be baked into Resources.");
                systemFallbackFont = Resources.Load<Font>("CascadiaCode-Regular");
                if (systemFallbackFont == null) throw new InvalidOperationException("The system monospace fallback TTF must be baked into Resources.");
                var shader = Resources.Load<Shader>("TerminalAtlas");
                if (shader == null || !shader.isSupported) throw new InvalidOperationException("Terminal atlas shader unavailable.");
                material = new Material(shader);
                gameObject = new GameObject(ObjectName, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
                UnityEngine.Object.DontDestroyOnLoad(gameObject);
                canvas = gameObject.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws this overlay above canvases with lower values.
                canvas.sortingOrder = 10000;
                // Keeps the second UV channel in canvas meshes, which the canvas otherwise leaves
                // out.
                canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1;
                // Atlas colours are stored as bytes for the sRGB pipeline.
                canvas.vertexColorAlwaysGammaSpace = true;
                raycaster = gameObject.GetComponent<GraphicRaycaster>();
                // The pump calls RefreshNow every frame, and that is what keeps Tick running while
                // the root object lives.
                gameObject.AddComponent<TerminalViewPump>();
                transport = session;
                if (input != null) subscription = input.Observe(SubscriptionName, OnInput);
                // Quitting runs Stop, so gameplay maps are re-enabled and the font and material
                // are released.
                Application.quitting += OnQuit;
                shown = keyboardOwned = true;
                blinkEpoch = Time.unscaledTimeAsDouble;
                // Columns start at zero, so this first Tick always sizes the grid and sends a size
                // request before the first frame.
                Tick();
                return "terminal uGUI overlay online; TTF atlas; no camera";
            }
            catch { Stop(); throw; }
        }

        public static string Status()
        {
            return gameObject == null ? "terminal stopped"
                : "terminal " + (shown ? "visible" : "hidden") +
                  " keyboardFocus=" + AcceptsKeyboard() +
                  " inputOwned=" + InputOwned +
                  " raycast=" + (raycaster != null && raycaster.enabled) +
                  " grid=" + columns + "x" + rows +
                  " pointSize=" + PointSize;
        }

        /// <summary>
        /// Returns early when no canvas exists, so Show does nothing before Start.
        /// </summary>
        public static string Show()
        {
            if (canvas == null) return "terminal stopped";
            shown = true;
            canvas.enabled = true;
            ApplyOwnership();
            return "terminal visible";
        }

        /// <summary>
        /// Hiding also blurs, so gameplay maps get their keyboard back.
        /// </summary>
        public static string Hide()
        {
            shown = false;
            Blur();
            if (canvas != null) canvas.enabled = false;
            return "terminal hidden";
        }

        /// <summary>
        /// Restarting the blink epoch makes the cursor visible straight away when focus arrives.
        /// </summary>
        public static string Focus()
        {
            Show();
            keyboardOwned = true;
            // Restarting the blink cycle keeps the cursor visible on arrival, so
            // the owner can see where keystrokes will land before typing.
            blinkEpoch = Time.unscaledTimeAsDouble;
            ApplyOwnership();
            return "terminal focused";
        }

        public static string Blur()
        {
            keyboardOwned = false;
            selecting = false;
            composition = "";
            ClearRepeat();
            ApplyOwnership();
            return "terminal input transparent";
        }

        /// <summary>
        /// A hidden terminal comes back focused, not merely visible.
        /// </summary>
        public static string Toggle()
        {
            return shown ? Hide() : Focus();
        }

        /// <summary>
        /// Example: (0, 0.5, 1, 0.5) is accepted and covers the upper half of the screen. (0.6, 0,
        /// 0.5, 1) throws because 0.6 + 0.5 exceeds 1.
        /// </summary>
        public static string SetBounds(float x, float y, float width, float height)
        {
            // Summing the four values catches a NaN or infinity in any one of them with a single
            // check.
            if (float.IsNaN(x + y + width + height) || float.IsInfinity(x + y + width + height) ||
                x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > 1 || y + height > 1)
                throw new ArgumentOutOfRangeException("width", "Bounds must fit the normalized screen rectangle.");
            bounds = new Rect(x, y, width, height);
            if (canvas != null) foreach (var strip in strips) SetStripBounds(strip.GetComponent<RectTransform>());
            previous = null;
            Tick();
            return "terminal bounds=" + bounds;
        }

        /// <summary>
        /// Anchors a strip to the normalized bounds with zero offsets, so it follows screen
        /// resizes, and puts its pivot at the top-left corner.
        /// </summary>
        private static void SetStripBounds(RectTransform rt)
        {
            rt.anchorMin = new Vector2(bounds.x, bounds.y);
            rt.anchorMax = new Vector2(bounds.xMax, bounds.yMax);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0f, 1f);
        }

        /// <summary>
        /// Registering the same map twice keeps its existing list. Suspension is applied at once,
        /// so a map registered while the terminal has focus is disabled immediately.
        /// </summary>
        public static string RegisterGameplayMap(InputActionMap map)
        {
            if (map == null) throw new ArgumentNullException("map");
            if (!gameplayMaps.ContainsKey(map)) gameplayMaps.Add(map, new List<InputAction>());
            SuspendGameplayMaps();
            return "terminal focus registered: " + map.name;
        }

        /// <summary>
        /// Re-enables only the actions this view disabled. A null or unknown map does nothing.
        /// </summary>
        public static string UnregisterGameplayMap(InputActionMap map)
        {
            if (map != null && gameplayMaps.TryGetValue(map, out var suspended))
            {
                foreach (var action in suspended) action.Enable();
                gameplayMaps.Remove(map);
            }
            return "terminal focus unregistered";
        }

        /// <summary>
        /// While the keyboard is accepted, every enabled action is recorded and disabled; the
        /// Contains check keeps repeated calls from recording an action twice. Otherwise the
        /// recorded actions are re-enabled and the lists cleared. Actions that were disabled
        /// beforehand are never recorded, so they stay disabled afterwards.
        /// </summary>
        private static void SuspendGameplayMaps()
        {
            foreach (var entry in gameplayMaps)
            {
                if (AcceptsKeyboard())
                {
                    foreach (var action in entry.Key.actions)
                    {
                        if (!action.enabled) continue;
                        if (!entry.Value.Contains(action)) entry.Value.Add(action);
                        action.Disable();
                    }
                }
                else
                {
                    foreach (var action in entry.Value) action.Enable();
                    entry.Value.Clear();
                }
            }
            gameplaySuspended = AcceptsKeyboard();
        }

        private static void ApplyOwnership()
        {
            if (raycaster != null) raycaster.enabled = shown;
            // At most one strip, the first band of page 0, takes raycasts while the terminal is
            // shown.
            foreach (var strip in strips) strip.raycastTarget = shown && strip.Atlas == 0 && strip.FirstRow == 0;
            SuspendGameplayMaps();
        }

        public static string SetScale(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0.5f || value > 4f) throw new ArgumentOutOfRangeException("value");
            // Example: 1.3 becomes Round(5.2) / 4 = 1.25.
            scale = Mathf.Round(value * 4f) / 4f;
            previous = null;
            Tick();
            return "terminal scale=" + scale;
        }

        /// <summary>
        /// The font is built before fontPath changes, so a file that fails to load leaves the
        /// current font and path in place.
        /// </summary>
        public static string SetFontFile(string path)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) throw new FileNotFoundException("Terminal TTF not found", path);
            SwapFont(CreateFont(null, path, TargetPointSize()));
            fontPath = path;
            return "terminal font=" + path;
        }

        public static string ResetFont()
        {
            SwapFont(CreateFont(sourceFont, null, TargetPointSize()));
            fontPath = null;
            return "terminal font=Reddit Mono";
        }

        /// <summary>
        /// User fallbacks are added first and the bundled fallback last. If adding any of them
        /// throws, the half-built cache is disposed before the exception propagates.
        /// </summary>
        private static TerminalFontCache CreateFont(Font source, string path, int size)
        {
            var candidate = new TerminalFontCache(source, path, size);
            try
            {
                foreach (var fallback in fallbackPaths) candidate.AddFallback(fallback);
                candidate.AddFallback(systemFallbackFont, true);
                return candidate;
            }
            catch { candidate.Dispose(); throw; }
        }

        /// <summary>
        /// Null or more than four paths are rejected, and an empty array removes the user
        /// fallbacks. Every file is checked before any state changes, and the old list is restored
        /// if the rebuild fails.
        /// </summary>
        public static string SetFallbackFontFiles(string[] paths)
        {
            if (paths == null || paths.Length > 4) throw new ArgumentException("At most four fallback TTF files are accepted.");
            var resolved = new string[paths.Length];
            for (var index = 0; index < paths.Length; index++)
            {
                resolved[index] = Path.GetFullPath(paths[index]);
                if (!File.Exists(resolved[index])) throw new FileNotFoundException("Fallback TTF not found", resolved[index]);
            }
            var previousFallbacks = fallbackPaths;
            fallbackPaths = resolved;
            try { SwapFont(CreateFont(sourceFont, fontPath, TargetPointSize())); }
            catch { fallbackPaths = previousFallbacks; throw; }
            return "terminal fallback fonts=" + paths.Length;
        }

        /// <summary>
        /// Example: at 144 dpi the density is 1.5, so scale 1 gives round(16 * 1.5 / 2) * 2 = 24
        /// points. An unknown dpi of 0 counts as 96, and the result is always even and within 8 to
        /// 128.
        /// </summary>
        private static int TargetPointSize()
        {
            var density = Screen.dpi > 0 ? Mathf.Clamp(Screen.dpi / 96f, 1f, 2f) : 1f;
            return Mathf.Clamp(Mathf.RoundToInt(16f * scale * density / 2f) * 2, 8, 128);
        }

        /// <summary>
        /// Strips are switched to the new cache and their meshes cleared before the old cache is
        /// disposed. Nulling previous makes the next Tick rebuild them against the new glyphs.
        /// </summary>
        private static void SwapFont(TerminalFontCache candidate)
        {
            var previousFont = font;
            font = candidate;
            previous = null;
            foreach (var strip in strips)
            {
                strip.FontCache = font;
                strip.canvasRenderer.Clear();
            }
            previousFont?.Dispose();
        }

        public static string RefreshNow() { Tick(); return "terminal refreshed"; }
        /// <summary>
        /// Unlike Start, a bad file throws here and the current bindings remain, because the
        /// constructor fails before the assignment.
        /// </summary>
        public static string ReloadBindings()
        {
            keys = new TerminalKeys(keyFile);
            ClearRepeat();
            return notice = "Bindings reloaded";
        }

        /// <summary>
        /// Every step checks for null, so Stop can run on a stopped or half-started view.
        /// </summary>
        public static string Stop()
        {
            Application.quitting -= OnQuit;
            subscription?.Dispose(); subscription = null;
            transport = null;
            ClearRepeat();
            var root = gameObject;
            gameObject = null;
            canvas = null;
            raycaster = null;
            if (root != null)
            {
                // Deactivating first stops the root from drawing and updating at once, because
                // Destroy only takes effect at the end of the frame.
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
            strips.Clear();
            font?.Dispose(); font = null;
            if (material != null) UnityEngine.Object.Destroy(material);
            material = null; systemFallbackFont = null; sourceFont = null; fontPath = null; fallbackPaths = Array.Empty<string>();
            input = null; keys = null; previous = null;
            shown = keyboardOwned = selecting = false;
            selectionStart = selectionEnd = -1;
            // With shown now false, AcceptsKeyboard is false, so every recorded gameplay action is
            // re-enabled before the registry is cleared.
            SuspendGameplayMaps();
            gameplayMaps.Clear();
            bounds = new Rect(0, 0, 1, 1);
            rowOffset = 0;
            columns = rows = 0;
            notice = composition = "";
            return "terminal stopped";
        }

        private static void OnQuit() { Stop(); }

        /// <summary>
        /// True only while the terminal is shown and owns input, and an input program is both
        /// capturing and focused.
        /// </summary>
        private static bool AcceptsKeyboard()
        {
            return InputOwned && input != null && input.Capturing && input.Focused;
        }

        // Converts a screen coordinate (bottom-left origin) to the cell under it.
        private static int CellAt(float x, float y)
        {
            // Returns -1, the no-selection value, before any grid has been sized.
            if (font == null || columns == 0) return -1;
            var pixels = PixelBounds;
            // The 12-pixel margin matches the strips' Left. Example: with pixels.x 0 and 10-pixel
            // cells, x = 57 gives (57 - 12) / 10 = 4.5, truncated to column 4.
            var column = Mathf.Clamp((int)((x - pixels.x - 12f) / font.Width), 0, columns - 1);
            // Rows are counted down from the top edge, and subtracting rowOffset undoes the bottom
            // anchoring. Clamping maps clicks in the margins to the nearest edge cell.
            var row = Mathf.Clamp((int)((pixels.yMax - y - contentTop) / font.Height) - rowOffset, 0, rows - 1);
            return row * columns + column;
        }

        private static string SelectedText()
        {
            var snapshot = transport.Latest;
            if (selectionStart < 0 || selectionEnd < 0) return snapshot.Screen;
            var builder = new StringBuilder();
            var first = Math.Min(selectionStart, selectionEnd);
            // The ends are ordered so that backward drags work, and the last one is clamped to the
            // cell array.
            var last = Math.Min(Math.Max(selectionStart, selectionEnd), snapshot.Cells.Length - 1);
            for (var index = first; index <= last; index++)
            {
                // Example: with 80 columns, a range of 78..81 yields cells 78 and 79, a newline,
                // then cells 80 and 81. Continuation cells add no text.
                if (index != first && index % snapshot.Columns == 0) builder.Append('\n');
                if (!snapshot.Cells[index].Continuation) builder.Append(snapshot.Cells[index].Text);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Lifecycle and pointer samples are handled whether or not the keyboard is accepted. Text,
        /// composition and key-down samples are acted on only when it is.
        /// </summary>
        private static void OnInput(InputSample sample)
        {
            if (gameObject == null) return;
            // A focus change or reset drops key repeat and any pending IME text, then resyncs
            // gameplay maps.
            if (sample.Kind == InputKind.Focus || sample.Kind == InputKind.Reset) { ClearRepeat(); composition = ""; ApplyOwnership(); return; }
            if (sample.Kind == InputKind.KeyUp)
            {
                // Only the release of the repeating key stops the repeat.
                if (repeatKey != null && sample.Device == repeatKey.Device && sample.Control == repeatKey.Control) ClearRepeat();
                return;
            }
            if (sample.Kind == InputKind.PointerDown && shown && sample.Control == "left")
            {
                // Click inside the terminal grid to focus and start selecting.
                if (!PixelBounds.Contains(new Vector2(sample.X, sample.Y))) { Blur(); return; }

                // A click also restarts a dead shell.
                Focus();
                // Restarting consumes the click, so that click starts no selection.
                if (TerminalHost.State == ShellState.Exited || TerminalHost.State == ShellState.Failed || TerminalHost.State == ShellState.NotStarted)
                { TerminalHost.Restart(); return; }

                selecting = true;
                selectionStart = selectionEnd = CellAt(sample.X, sample.Y);
                previous = null;
                return;
            }
            if (sample.Kind == InputKind.PointerMove && selecting)
            {
                selectionEnd = CellAt(sample.X, sample.Y);
                previous = null;
                return;
            }
            // Releasing the button ends the drag but keeps the selection for copying.
            if (sample.Kind == InputKind.PointerUp) { selecting = false; return; }
            var binding = keys.Resolve(sample);
            if (!AcceptsKeyboard()) return;
            if (binding != null && binding.Action == "blur") { Blur(); return; }
            // A failure in any branch stops key repeat and puts the innermost exception message in
            // the footer instead of letting it escape the input callback.
            try
            {
                // While composition text is pending, it shows in the footer and key-down bindings
                // are ignored.
                if (sample.Kind == InputKind.Composition) { composition = sample.Text; ClearRepeat(); }
                else if (sample.Kind == InputKind.Text)
                {
                    var committed = TerminalKeys.CommittedText(sample);
                    if (committed.Length != 0)
                    {
                        // Typing clears any selection.
                        selectionStart = selectionEnd = -1;
                        previous = null;
                        composition = "";
                        transport.Send(committed);
                        notice = "";
                        blinkEpoch = Time.unscaledTimeAsDouble;
                    }
                }
                else if (sample.Kind == InputKind.KeyDown && binding != null && composition.Length == 0)
                {
                    ClearRepeat();
                    Execute(binding);
                    // Only repeatable bindings are armed. The first repeat waits RepeatDelay, and
                    // Tick fires the rest.
                    if (binding.Repeat) { repeatKey = sample; repeatBinding = binding; nextRepeat = Time.unscaledTimeAsDouble + RepeatDelay; }
                }
            }
            catch (Exception exception) { ClearRepeat(); notice = exception.GetBaseException().Message; Debug.LogException(exception); }
        }

        /// <summary>
        /// Actions that only affect the view return early. Actions that send to the transport clear
        /// the notice and restart the cursor blink.
        /// </summary>
        private static void Execute(TerminalKeys.Binding binding)
        {
            switch (binding.Action)
            {
                case "copy": GUIUtility.systemCopyBuffer = SelectedText(); notice = "Copied terminal selection/screen"; return;
                case "paste":
                    var pasted = GUIUtility.systemCopyBuffer ?? "";
                    // Text containing ESC or NUL is refused rather than sent to the shell.
                    if (pasted.IndexOfAny(new[] { '\x1b', '\0' }) >= 0) { notice = "Clipboard contains unsupported terminal control characters"; return; }
                    pasted = pasted.Replace("\r\n", "\n").Replace('\r', '\n');
                    // Example: "a\r\nb" becomes "a\nb". With bracketed paste it is wrapped in the
                    // paste markers; otherwise it is sent as "a\rb", with carriage returns like
                    // Enter.
                    transport.Send(transport.Latest.BracketedPaste ? "\x1b[200~" + pasted + "\x1b[201~" : pasted.Replace('\n', '\r'));
                    break;
                case "quit": Application.Quit(); return;
                case "toggle": Toggle(); return;
                case "restart": TerminalHost.Restart(); return;
                case "reload": ReloadBindings(); return;
                default:
                    var text = binding.Text;
                    // In application cursor mode the CSI prefix becomes SS3, so "\x1b[A" is sent
                    // as "\x1bOA".
                    if (transport.Latest.ApplicationCursor && (binding.Action == "up" || binding.Action == "down" || binding.Action == "left" || binding.Action == "right" || binding.Action == "home" || binding.Action == "end"))
                        text = text.Replace("\x1b[", "\x1bO");
                    transport.Send(text);
                    break;
            }
            notice = "";
            blinkEpoch = Time.unscaledTimeAsDouble;
        }

        private static void ClearRepeat() { repeatKey = null; repeatBinding = null; }

        /// <summary>
        /// Runs every frame through the pump and does nothing until Start has set both the root
        /// object and the transport.
        /// </summary>
        private static void Tick()
        {
            if (gameObject == null || transport == null) return;
            if (transport.StartupFailureRevision != startupFailureRevision) { startupFailureRevision = transport.StartupFailureRevision; Focus(); }
            var keyboardAccepted = AcceptsKeyboard();
            // Resyncs gameplay maps whenever keyboard acceptance differs from the last applied
            // state, for example when the input program loses focus.
            if (keyboardAccepted != gameplaySuspended) ApplyOwnership();
            // An exited or failed shell forces the terminal visible so the restart hint can be
            // seen.
            if (TerminalHost.State == ShellState.Exited || TerminalHost.State == ShellState.Failed) { if (!shown) Show(); }
            if (!keyboardAccepted) ClearRepeat();
            if (repeatKey != null)
            {
                // Stops repeating if the key is no longer held, covering a release that arrived
                // without a key-up sample.
                if (!input.IsHeld(repeatKey.Device, repeatKey.Control)) ClearRepeat();
                else
                {
                    var guard = 0; var now = Time.unscaledTimeAsDouble;
                    // Catches up on repeats that are due, capped at four per frame. Example: a
                    // 0.1-second frame with a 0.035-second interval owes about three.
                    while (repeatBinding != null && now >= nextRepeat && guard++ < 4)
                    {
                        try { Execute(repeatBinding); }
                        catch (Exception exception) { notice = exception.Message; ClearRepeat(); }
                        nextRepeat += RepeatInterval;
                    }
                    // After a long stall the schedule restarts from now instead of firing a burst
                    // on later frames.
                    if (repeatBinding != null && nextRepeat < now) nextRepeat = now + RepeatInterval;
                }
            }
            var pointSize = TargetPointSize();
            // A DPI or scale change alters the target size and rebuilds the font cache.
            if (font == null || font.PointSize != pointSize) SwapFont(CreateFont(sourceFont, fontPath, pointSize));
            var pixels = PixelBounds;
            // The 24 pixels are left and right margins of 12 each. Example: a width of 824 with
            // 10-pixel cells gives 80 columns.
            var newColumns = Mathf.Clamp((int)((pixels.width - 24f) / font.Width), 1, 300);
            // One row is reserved for the footer. Example: a height of 524 with 20-pixel cells
            // gives (524 - 24 - 20) / 20 = 24 rows, and contentTop is 524 - 20 - 12 - 480 = 12.
            var newRows = Mathf.Clamp((int)((pixels.height - 24f - font.Height) / font.Height), 1, 120);
            contentTop = pixels.height - font.Height - 12f - newRows * font.Height;
            if (newColumns != columns || newRows != rows)
            {
                columns = newColumns; rows = newRows;
                // Cell indices depend on the column count, so a resize drops the selection.
                selectionStart = selectionEnd = -1;
                transport.RequestSize(columns, rows); previous = null;
            }
            var snapshot = transport.Latest;
            var banner = "";
            // The footer shows the first non-empty of: host diagnostic, snapshot error, notice,
            // IME composition, then the key hint.
            var footer = TerminalHost.Diagnostic.Length > 0 ? TerminalHost.Diagnostic : snapshot.Error.Length > 0 ? snapshot.Error : notice.Length > 0 ? notice : composition.Length > 0 ? "IME: " + composition : "cancel = ctrl+c | paste = ctrl+shift+v | ctrl+q = quit";
            if (TerminalHost.State == ShellState.Exited || TerminalHost.State == ShellState.Failed || TerminalHost.State == ShellState.NotStarted) footer += " | click terminal to restart shell";
            // The cursor is lit for the first 0.55 seconds of each second counted from blinkEpoch,
            // and only while a running shell has the keyboard.
            var blink = snapshot.CursorVisible && TerminalHost.State == ShellState.Running && keyboardAccepted && (Time.unscaledTimeAsDouble - blinkEpoch) % 1.0 < 0.55;
            // Snapshots are compared by reference, so any new snapshot object or a changed footer
            // rebuilds every strip. Otherwise only a blink change or an active drag updates the
            // cursor and selection in place.
            if (!ReferenceEquals(previous, snapshot) || footer != previousFooter) { font.Add(snapshot.Screen + banner + footer); previous = snapshot; previousFooter = footer; RebuildStrips(snapshot, banner, footer, blink); }
            else if (blink != previousBlink || selecting) foreach (var strip in strips) { strip.CursorShown = blink; strip.SelectionStart = selectionStart; strip.SelectionEnd = selectionEnd; strip.Refresh(); }
            previousBlink = blink;
        }

        private static void RebuildStrips(TerminalTransport.Snapshot snapshot, string banner, string footer, bool blink)
        {
            // The grid is bottom-anchored: the last occupied row sits at the
            // bottom of the window, and full-screen TUIs opt out.
            var occupied = snapshot.Y;
            for (var index = snapshot.Cells.Length - 1; index >= 0; index--)
                if (!string.IsNullOrWhiteSpace(snapshot.Cells[index].Text) || snapshot.Cells[index].Style.VisibleBackground != 0)
                { occupied = Math.Max(occupied, index / snapshot.Columns); break; }
            // Example: with 24 rows and row 4 as the last occupied row, rowOffset is 24 - 4 - 1 =
            // 19, so row 4 is drawn on the bottom row.
            rowOffset = snapshot.Alternate || snapshot.ApplicationCursor ? 0 : Math.Max(0, rows - occupied - 1);
            // Each strip covers eight rows. Example: 24 rows need (24 + 7) / 8 = 3 strips per
            // atlas page.
            var stripsPerPage = Math.Max(1, (snapshot.Rows + 7) / 8);
            var target = stripsPerPage * font.Pages.Count;
            while (strips.Count > target) { var index = strips.Count - 1; UnityEngine.Object.Destroy(strips[index].gameObject); strips.RemoveAt(index); }
            while (strips.Count < target)
            {
                var child = new GameObject("terminal-grid-strip", typeof(RectTransform), typeof(TerminalGridGraphic));
                child.transform.SetParent(gameObject.transform, false);
                SetStripBounds(child.GetComponent<RectTransform>());
                var graphic = child.GetComponent<TerminalGridGraphic>(); graphic.material = material; strips.Add(graphic);
            }
            var stripIndex = 0;
            for (var page = 0; page < font.Pages.Count; page++)
                for (var first = 0; first < Math.Max(snapshot.Rows, 1); first += 8)
                {
                    var graphic = strips[stripIndex++];
                    graphic.FontCache = font; graphic.Snapshot = snapshot; graphic.Atlas = page; graphic.FirstRow = first; graphic.LastRow = first + 8;
                    graphic.Left = 12f; graphic.Top = contentTop; graphic.RowOffset = rowOffset; graphic.Banner = banner; graphic.Footer = footer;
                    graphic.CursorShown = blink; graphic.SelectionStart = selectionStart; graphic.SelectionEnd = selectionEnd; graphic.Refresh();
                }
            // Recreated strips must inherit current focus/ownership ordering.
            ApplyOwnership();
        }
    }

    /// <summary>
    /// Start adds this component to the root object, and it is destroyed along with the root when
    /// Stop runs.
    /// </summary>
    public sealed class TerminalViewPump : MonoBehaviour
    {
        void Update() => TerminalView.RefreshNow();
    }
}
