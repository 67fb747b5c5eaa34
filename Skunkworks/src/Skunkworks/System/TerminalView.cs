using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.TextCore.Text;
using UnityEngine.UI;
using Skunkworks.Protocol;

namespace Skunkworks.System
{
    public sealed class TerminalGridGraphic : Graphic
    {
        internal TerminalTransport.Snapshot Snapshot;
        internal TerminalFontCache FontCache;
        internal int FirstRow;
        internal int LastRow;
        internal int Atlas;
        internal int RowOffset;
        internal float Left;
        internal float Top;
        internal int SelectionStart = -1, SelectionEnd = -1;
        internal string Banner = "", Footer = "";
        internal bool CursorShown;
        public override Texture mainTexture => FontCache != null && Atlas < FontCache.Pages.Count ? FontCache.Pages[Atlas] : Texture2D.whiteTexture;

        internal void Refresh() { SetVerticesDirty(); SetMaterialDirty(); }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (FontCache == null || Snapshot == null) return;
            var width = FontCache.Width;
            var height = FontCache.Height;

            // Only the first band on the first atlas page lays down the opaque backdrop and the
            // 4-unit top stripe, so later bands and pages stack over it without painting over
            // earlier glyphs.
            if (Atlas == 0 && FirstRow == 0)
            {
                Quad(mesh, 0, -rectTransform.rect.height, rectTransform.rect.width, 0,
                    new Color32(0, 0, 0, 255));
                Quad(mesh, 0, -4, rectTransform.rect.width, 0, new Color32(0, 255, 96, 255));
            }
            if (FirstRow == 0) Text(mesh, Footer, Left, -rectTransform.rect.height + height + 4, new Color32(131, 209, 151, 255));
            var start = Mathf.Min(SelectionStart, SelectionEnd);
            var end = Mathf.Max(SelectionStart, SelectionEnd);
            // Rows are clamped to Snapshot.Rows - RowOffset, so a band offset down by RowOffset
            // never reads past the last snapshot row; FirstRow and LastRow pick the band this
            // graphic draws.
            for (var y = FirstRow; y < Math.Min(LastRow, Snapshot.Rows - RowOffset); y++)
                for (var x = 0; x < Snapshot.Columns; x++)
                {
                    var index = y * Snapshot.Columns + x;
                    var cell = Snapshot.Cells[index];
                    var left = Left + x * width;
                    var top = -Top - (y + RowOffset) * height;
                    // Selection bounds are linear cell indices (row * Columns + column), inclusive
                    // at both ends, and either end may come first; -1 in either end means no
                    // selection, since min then goes negative.
                    var selected = start >= 0 && index >= start && index <= end;
                    var cursorCell = CursorShown && x == Snapshot.X && y == Snapshot.Y;
                    var foreground = Rgb(cell.Style.VisibleForeground);
                    var background = Rgb(cell.Style.VisibleBackground);
                    // The cursor cell swaps foreground and background, so a cell on the default
                    // black background with white text shows as a white block with black text.
                    if (cursorCell) (foreground, background) = (background, foreground);
                    if (selected) background = new Color(0.15f, 0.3f, 0.5f);
                    // Cell backgrounds, cursor and underline are untextured quads, drawn only on
                    // atlas 0; the graphic for every other atlas page contributes glyph quads
                    // alone, so each background is drawn once.
                    if (Atlas == 0 && (background != Color.black || selected || cursorCell))
                        Quad(mesh, left, top - height, left + width, top, background);
                    // Continuation cells belong to the wide character on their left; that
                    // character is given a 2-cell span so its glyph is not clipped at one cell
                    // width.
                    if (!cell.Continuation && cell.Text != null && cell.Text != " ")
                        DrawCell(mesh, cell.Text, left, top,
                            x + 1 < Snapshot.Columns && Snapshot.Cells[index + 1].Continuation ? 2 * width : width,
                            foreground, cell.Style.Bold, cell.Style.Italic);
                    if (Atlas == 0 && cell.Style.Underline) Quad(mesh, left, top - height, left + width, top - height + 1, foreground);
                }
        }

        void Text(VertexHelper mesh, string text, float x, float y, Color32 color)
        {
            // Footer text is cut to the whole cells that fit between x and the right edge; a
            // negative width gives zero columns and nothing is drawn.
            var columns = Mathf.Max(0, (int)((rectTransform.rect.width - x) / FontCache.Width));
            for (var i = 0; i < Math.Min(text.Length, columns); i++)
                DrawCell(mesh, text[i].ToString(), x + i * FontCache.Width, y, FontCache.Width, color);
        }

        void DrawCell(VertexHelper mesh, string text, float x, float y, float span, Color color, bool bold = false, bool italic = false)
        {
            float advance = 0;
            for (var textIndex = 0; textIndex < text.Length; textIndex++)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(text, textIndex);
                uint codePoint = text[textIndex];
                if (char.IsHighSurrogate(text[textIndex]) && textIndex + 1 < text.Length && char.IsLowSurrogate(text[textIndex + 1]))
                    codePoint = (uint)char.ConvertToUtf32(text[textIndex], text[++textIndex]);
                var character = FontCache.Glyph(codePoint, out var atlas);
                if (character == null) continue;
                var glyph = character.glyph;
                var metrics = glyph.metrics;
                var rectangle = glyph.glyphRect;
                // Combining marks are placed at the advance of the preceding base glyph instead of
                // the cell origin, and never move the advance themselves, so several marks stack
                // on one base.
                var combining = category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark;
                var quadLeft = x + (combining ? advance : 0) + metrics.horizontalBearingX;
                var quadTop = y - FontCache.Baseline + metrics.horizontalBearingY;
                if (!combining) advance = metrics.horizontalAdvance;
                // The advance is updated before the page check so a base glyph on another atlas
                // page still positions the marks that follow it on this page.
                if (atlas != Atlas) continue;
                var quadRight = quadLeft + metrics.width;
                var quadBottom = quadTop - metrics.height;
                // The glyph quad is clipped to the cell box (x to x + span, y - Height to y), and
                // the UVs are shifted by the same amount, so overhanging glyphs are trimmed
                // instead of stretched.
                float left = Mathf.Max(x, quadLeft), right = Mathf.Min(x + span, quadRight),
                    bottom = Mathf.Max(y - FontCache.Height, quadBottom), top = Mathf.Min(y, quadTop);
                // A glyph wholly outside its cell, or with zero size such as a space, yields an
                // empty rectangle and draws nothing.
                if (right <= left || top <= bottom) continue;
                var texture = FontCache.Pages[Atlas];
                var uv0 = new Vector2((rectangle.x + left - quadLeft) / texture.width, (rectangle.y + bottom - quadBottom) / texture.height);
                var uv1 = new Vector2((rectangle.x + right - quadLeft) / texture.width, (rectangle.y + top - quadBottom) / texture.height);
                Quad(mesh, left, bottom, right, top, color, true, uv0, uv1, italic ? 1 : 0);
                if (bold)
                    // A deliberate small offset gives terminal weight attributes
                    // a distinction without changing the glyph layout metrics.
                    Quad(mesh, left + 0.5f, bottom, Mathf.Min(right + 0.5f, x + span), top, color, true, uv0, uv1, italic ? 1 : 0);
            }
        }

        /// <summary>
        /// Takes a packed 0xRRGGBB integer; any higher bits are dropped by the byte casts and alpha
        /// is always opaque.
        /// </summary>
        static Color Rgb(int c) => new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
        static void Quad(VertexHelper mesh, float l, float b, float r, float t, Color color,
                         bool textured = false, Vector2 uv0 = default, Vector2 uv1 = default, float shear = 0)
        {
            var start = mesh.currentVertCount;
            var v = UIVertex.simpleVert;
            v.color = color;
            v.uv1 = new Vector2(textured ? 1 : 0, 0);  // plain/glyph decision; see shader
            v.position = new Vector3(l, b); v.uv0 = uv0; mesh.AddVert(v);
            v.position = new Vector3(r, b); v.uv0 = new Vector2(uv1.x, uv0.y); mesh.AddVert(v);
            // Shear moves only the top two vertices to the right, giving the italic slant while
            // the baseline edge stays put.
            v.position = new Vector3(r + shear, t); v.uv0 = uv1; mesh.AddVert(v);
            v.position = new Vector3(l + shear, t); v.uv0 = new Vector2(uv0.x, uv1.y); mesh.AddVert(v);
            mesh.AddTriangle(start, start + 1, start + 2);
            mesh.AddTriangle(start + 2, start + 3, start);
        }
    }

    public sealed class TerminalViewPump : MonoBehaviour
    {
        void Update() => TerminalView.RefreshNow();
    }

    /// <summary>Long-lived machine services, independent of visibility/focus.</summary>
    public static class TerminalHost
    {
        static TerminalTransport transport;
        static string idle = "Terminal stopped";

        /// <summary>Downstream control/observe hook, present even while the
        /// terminal is stopped:
        ///
        ///     TerminalHost.Start();
        ///     var screen = TerminalHost.Controller.Snapshot();
        /// </summary>
        public static TerminalControl Controller { get; } = new TerminalControl();

        public static ShellState State => transport?.State ?? ShellState.Stopped;
        public static int ShellProcessId => transport?.ProcessId ?? 0;
        public static string Diagnostic => transport?.Diagnostic ?? idle;
        public static string StartupState => transport?.StartupState ?? "None";
        public static string StartupDiagnostic => transport?.StartupDiagnostic ?? "";

        public static string Snapshot() => transport?.Latest.Screen ?? "";

        /// <summary>
        /// Starting twice is refused instead of replacing the live transport; an empty shell
        /// executable records the reason as the idle diagnostic and starts nothing.
        /// </summary>
        public static string Start()
        {
            if (transport != null) return "terminal already started";
            var launch = SystemPaths.Shell;
            if (launch.Executable.Length == 0) return idle = "No terminal configuration; set SKUNK_TERMINAL_CONFIG";
            transport = new TerminalTransport(
                launch.Executable, SystemPaths.UserRoot, SystemPaths.ChildEnvironment(), SystemPaths.Log,
                launch.Arguments, launch.StartupVariable, launch.StatusVariable);
            // If the view fails to start, the new transport is disposed and cleared before the
            // exception is rethrown, so a later Start can try again.
            try { TerminalView.Start(transport); }
            catch { transport.Dispose(); transport = null; throw; }
            // The shell is launched only after the view is attached, so the view is in place
            // before the shell runs.
            transport.Restart();
            return "terminal started";
        }

        public static string Restart()
        {
            if (transport == null) return Start();
            transport.Restart();
            return "shell restart requested";
        }

        public static string StopShell()
        {
            transport?.StopShell();
            return "shell stop requested";
        }

        public static string Stop()
        {
            // The view is stopped before the transport is detached and disposed, and the field is
            // cleared first, so nothing reaches the transport while it is being disposed.
            TerminalView.Stop();
            var old = transport;
            transport = null;
            old?.Dispose();
            return "terminal stopped";
        }

        /// <summary>
        /// Text throws while stopped, unlike Resize, StopShell and History, which do nothing and
        /// still report success.
        /// </summary>
        public static string Text(string text)
        {
            if (transport == null) throw new InvalidOperationException("Terminal stopped");
            transport.Send(text);
            return "ok";
        }

        /// <summary>Raw terminal bytes for the open shell, for example
        /// "\x1bOP" for F1.</summary>
        public static string Send(string terminalBytes) => Text(terminalBytes);

        public static string Resize(int columns, int rows)
        {
            transport?.RequestSize(columns, rows);
            return "resize requested";
        }
        public static string History() => transport?.History() ?? "";
    }

    /// <summary>Downstream facade over the singleton terminal.</summary>
    public sealed class TerminalControl
    {
        public bool Visible => TerminalView.Visible;
        public bool InputOwned => TerminalView.InputOwned;
        public int Columns => TerminalView.Columns;
        public int Rows => TerminalView.Rows;
        public int PointSize => TerminalView.PointSize;
        public float CellWidth => TerminalView.CellWidth;
        public float CellHeight => TerminalView.CellHeight;
        public ShellState State => TerminalHost.State;
        public int ShellProcessId => TerminalHost.ShellProcessId;
        public string Diagnostic => TerminalHost.Diagnostic;
        public string StartupState => TerminalHost.StartupState;
        public string StartupDiagnostic => TerminalHost.StartupDiagnostic;

        public string Show() => TerminalView.Show();
        public string Hide() => TerminalView.Hide();
        public string Focus() => TerminalView.Focus();
        public string Blur() => TerminalView.Blur();
        public string SetBounds(float x, float y, float width, float height) => TerminalView.SetBounds(x, y, width, height);
        public string RegisterGameplayMap(InputActionMap map) => TerminalView.RegisterGameplayMap(map);
        public string UnregisterGameplayMap(InputActionMap map) => TerminalView.UnregisterGameplayMap(map);
        public string SetScale(float scale) => TerminalView.SetScale(scale);
        public string SetFontFile(string path) => TerminalView.SetFontFile(path);
        public string SetFallbackFontFiles(string[] paths) => TerminalView.SetFallbackFontFiles(paths);
        public string ResetFont() => TerminalView.ResetFont();
        public string Snapshot() => TerminalHost.Snapshot();
        public string Restart() => TerminalHost.Restart();
        public string StopShell() => TerminalHost.StopShell();
        public string Text(string text) => TerminalHost.Text(text);
        public string Resize(int columns, int rows) => TerminalHost.Resize(columns, rows);
        public string History() => TerminalHost.History();
        public string Status() => State + (Diagnostic.Length == 0 ? "" : ": " + Diagnostic);
    }

    internal sealed class TerminalKeys
    {
        internal sealed class Binding
        {
            public readonly string Action, Text;
            public readonly bool Repeat;
            public Binding(string action, string text = "", bool repeat = false) { Action = action; Text = text; Repeat = repeat; }
        }

        const string Defaults = @"f1 = f1
ctrl+shift+c = copy
ctrl+shift+v = paste
ctrl+q = quit
ctrl+shift+r = reload
ctrl+shift+f5 = restart
ctrl+c = interrupt
ctrl+d = eof
ctrl+l = clear
enter = enter
keypad_enter = enter
escape = escape
tab = tab
shift+tab = backtab
backspace = backspace
up = up
down = down
left = left
right = right
home = home
end = end
insert = insert
delete = delete
page_up = page_up
page_down = page_down
f2 = f2
f3 = f3
f4 = f4
f5 = f5
f6 = f6
f7 = f7
f8 = f8
f9 = f9
f10 = f10
f11 = f11
f12 = f12";
        readonly Dictionary<string, Binding> bindings =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing file falls back to the built-in defaults; a line without a gesture before '=',
        /// a repeated gesture, or an unknown action throws with the file and line.
        /// </summary>
        public TerminalKeys(string path)
        {
            var line = 0;
            foreach (var raw in File.Exists(path) ? File.ReadAllLines(path) : Defaults.Split('\n'))
            {
                line++;
                // A byte-order mark on the first line is removed so the first gesture still
                // parses.
                var row = raw.Trim().TrimStart('\uFEFF');
                if (row.Length == 0 || row.StartsWith("#", StringComparison.Ordinal)) continue;
                var split = row.IndexOf('=');
                if (split <= 0) throw new FormatException($"{path}:{line}: expected gesture = action");
                var gesture = row[..split].Trim().ToLowerInvariant();
                var action = row[(split + 1)..].Trim().ToLowerInvariant();
                if (bindings.ContainsKey(gesture)) throw new FormatException($"{path}: duplicate gesture {gesture}");
                bindings.Add(gesture, Action(action));
            }
        }

        /// <summary>
        /// Resolution order matters: F1 and Ctrl+Q always win over the binding file, Ctrl+Shift+F5
        /// only applies when the file does not bind it, and the C0 fallbacks come last.
        /// </summary>
        public Binding Resolve(InputSample sample)
        {
            // Unhandled gestures return null.
            if (sample.Kind != InputKind.KeyDown || IsAltGr(sample.Modifiers)) return null;
            var mods = sample.Modifiers;
            if ((mods & InputModifiers.Meta) != 0) return null;
            var prefix = ((mods & InputModifiers.Control) != 0 ? "ctrl+" : "") + ((mods & InputModifiers.Alt) != 0 ? "alt+" : "");
            var shift = (mods & InputModifiers.Shift) != 0;
            // The gesture is built in the fixed order ctrl+, alt+, shift+, then the control name,
            // so binding files must spell modifiers in that order to match.
            var gesture = prefix + (shift ? "shift+" : "") + sample.Control;
            if (sample.Control == "f1") return new Binding("f1", "\x1bOP");
            if (gesture == "ctrl+q") return new Binding("quit");
            if (bindings.TryGetValue(gesture, out var bound)) return bound;
            if (gesture == "ctrl+shift+f5") return new Binding("restart");
            // A shifted gesture without its own binding falls back to the
            // unshifted one.
            if (shift && bindings.TryGetValue(prefix + sample.Control, out var shiftedFallback)) return shiftedFallback;
            // Classic C0 fallbacks while preserving any named overrides.
            if ((mods & (InputModifiers.Control | InputModifiers.Alt)) == InputModifiers.Control)
            {
                // The display name is preferred so the control letter follows the active keyboard
                // layout; Ctrl+A gives 0x01 and Ctrl+Z gives 0x1A.
                var letter = sample.DisplayName.Length == 1 ? sample.DisplayName.ToLowerInvariant() : sample.Control;
                if (letter.Length == 1 && letter[0] >= 'a' && letter[0] <= 'z')
                    return new Binding("control", ((char)(letter[0] - 'a' + 1)).ToString());
                // Key.Space is not printable enough to go through the Character
                // path; Ctrl+Space is NUL/C0-space in the classic encoding.
                if (sample.Control == "space") return new Binding("control", "\0");
                if (sample.Control == "left_bracket") return new Binding("control", "\x1b");
                if (sample.Control == "backslash") return new Binding("control", "\x1c");
                if (sample.Control == "right_bracket") return new Binding("control", "\x1d");
            }
            return null;
        }

        public static string CommittedText(InputSample sample)
        {
            // Plain Ctrl text is dropped here because Ctrl+letter is already sent by the key path;
            // letting it through would send the byte twice.
            if (sample.Kind != InputKind.Text || (sample.Modifiers & InputModifiers.Meta) != 0) return "";
            // Windows AltGr is right Alt + Control.  Accept it as one composed
            // text rune, but keep ordinary Ctrl+letter/C0 bytes and Win32
            // WM_CHAR control records isolated in their dedicated key path.
            var altGr = IsAltGr(sample.Modifiers);
            if (!altGr && (sample.Modifiers & InputModifiers.Control) != 0) return "";
            var output = new global::System.Text.StringBuilder();
            var text = sample.Text;
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                // Control characters in committed text are dropped so only printable runes reach
                // the shell; if nothing printable is left, nothing is sent, not even the Alt
                // prefix.
                if (!char.IsControl(ch)) output.Append(ch);
            }
            if (output.Length == 0) return "";
            // Alt without AltGr sends the text with an ESC prefix, so Alt+x becomes ESC x.
            if (!altGr && (sample.Modifiers & InputModifiers.Alt) != 0) output.Insert(0, '\x1b');
            return output.ToString();
        }

        /// <summary>
        /// AltGr is reported as right Alt plus Control together; left Alt with Control does not
        /// count.
        /// </summary>
        public static bool IsAltGr(InputModifiers mods) =>
            (mods & (InputModifiers.RightAlt | InputModifiers.Control)) == (InputModifiers.RightAlt | InputModifiers.Control);

        static Binding Action(string name)
        {
            switch (name)
            {
                // App actions need no terminal bytes.
                case "toggle": case "reload": case "blur": case "copy":
                case "quit": case "paste": case "restart":
                    return new Binding(name);
                // Keep these as standard, binary-capable VT/xterm byte sequences.
                case "enter": return new Binding(name, "\r");
                case "interrupt": return new Binding(name, "\x03");
                case "eof": return new Binding(name, "\x04");
                case "clear": return new Binding(name, "\x0c");
                case "escape": return new Binding(name, "\x1b");
                case "tab": return new Binding(name, "\t");
                case "backtab": return new Binding(name, "\x1b[Z");
                // The third argument marks keys that repeat while held; enter, tab, escape and the
                // function keys send once per press.
                case "backspace": return new Binding(name, "\x7f", true);
                case "delete": return new Binding(name, "\x1b[3~", true);
                case "insert": return new Binding(name, "\x1b[2~");
                case "up": return new Binding(name, "\x1b[A", true);
                case "down": return new Binding(name, "\x1b[B", true);
                case "right": return new Binding(name, "\x1b[C", true);
                case "left": return new Binding(name, "\x1b[D", true);
                case "home": return new Binding(name, "\x1b[H");
                case "end": return new Binding(name, "\x1b[F");
                case "page_up": return new Binding(name, "\x1b[5~", true);
                case "page_down": return new Binding(name, "\x1b[6~", true);
                case "f1": return new Binding(name, "\x1bOP");
                case "f2": return new Binding(name, "\x1bOQ");
                case "f3": return new Binding(name, "\x1bOR");
                case "f4": return new Binding(name, "\x1bOS");
                case "f5": return new Binding(name, "\x1b[15~");
                case "f6": return new Binding(name, "\x1b[17~");
                case "f7": return new Binding(name, "\x1b[18~");
                case "f8": return new Binding(name, "\x1b[19~");
                case "f9": return new Binding(name, "\x1b[20~");
                case "f10": return new Binding(name, "\x1b[21~");
                case "f11": return new Binding(name, "\x1b[23~");
                case "f12": return new Binding(name, "\x1b[24~");
                default: throw new FormatException("Unknown terminal action: " + name);
            }
        }
    }
}
