/*
 * Turns input samples into terminal actions and the bytes to send for them. The constructor reads
 * gesture = action lines from a file, or from built-in defaults when the file is missing, and maps
 * each action name to a Binding. Resolve builds a gesture name from a key-down sample and applies
 * a few fixed gestures before looking it up. It then falls back to the unshifted gesture and to
 * classic Ctrl C0 bytes. CommittedText separately filters typed text and keeps Ctrl combinations
 * out of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Skunkworks.System
{
    internal sealed class TerminalKeys
    {
        internal sealed class Binding
        {
            /// <summary>
            /// Action names what to do; Text holds the bytes to send and is empty for app actions
            /// such as copy or quit.
            /// </summary>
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
        /// <summary>
        /// Keys are lowercased gesture names, and the comparer also ignores case on lookup.
        /// </summary>
        readonly Dictionary<string, Binding> bindings =
            new(StringComparer.OrdinalIgnoreCase);

        public TerminalKeys(string path)
        {
            var line = 0;
            // The line counter includes blank and comment lines, so error messages point at the
            // file's real line. Trim also removes the carriage return left over from splitting on
            // newline alone.
            foreach (var raw in File.Exists(path) ? File.ReadAllLines(path) : Defaults.Split('\n'))
            {
                line++;
                // TrimStart drops a byte-order mark, which Trim does not treat as white space.
                var row = raw.Trim().TrimStart('\uFEFF');
                if (row.Length == 0 || row.StartsWith("#", StringComparison.Ordinal)) continue;
                var split = row.IndexOf('=');
                // A line with no '=' or with an empty gesture is rejected. Gestures and actions
                // are lowercased, so "Ctrl+Shift+C" and "ctrl+shift+c" name the same key.
                if (split <= 0) throw new FormatException($"{path}:{line}: expected gesture = action");
                var gesture = row[..split].Trim().ToLowerInvariant();
                var action = row[(split + 1)..].Trim().ToLowerInvariant();
                if (bindings.ContainsKey(gesture)) throw new FormatException($"{path}: duplicate gesture {gesture}");
                // Action throws for unknown names, so one bad line makes the whole file fail to
                // load.
                bindings.Add(gesture, Action(action));
            }
        }

        public Binding Resolve(InputSample sample)
        {
            // Unhandled gestures return null.
            if (sample.Kind != InputKind.KeyDown || IsAltGr(sample.Modifiers)) return null;
            var mods = sample.Modifiers;
            if ((mods & InputModifiers.Meta) != 0) return null;
            var prefix = ((mods & InputModifiers.Control) != 0 ? "ctrl+" : "") + ((mods & InputModifiers.Alt) != 0 ? "alt+" : "");
            var shift = (mods & InputModifiers.Shift) != 0;
            // Modifiers are always spelled in the order ctrl, alt, shift: Control and Shift on key
            // c give "ctrl+shift+c".
            var gesture = prefix + (shift ? "shift+" : "") + sample.Control;
            // F1 with any Ctrl, Alt or Shift combination and Ctrl+Q are decided before the lookup,
            // so the file cannot rebind them. Ctrl+Shift+F5 is checked only afterwards, so the
            // file can rebind it.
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
                // Applies to Ctrl without Alt. A one-character display name wins over the control
                // name, and letters map to bytes 1 to 26: Ctrl+A gives 0x01 and Ctrl+Z gives 0x1A.
                // Bound gestures such as ctrl+c never reach this point.
                var letter = sample.DisplayName.Length == 1 ? sample.DisplayName.ToLowerInvariant() : sample.Control;
                if (letter.Length == 1 && letter[0] >= 'a' && letter[0] <= 'z')
                    return new Binding("control", ((char)(letter[0] - 'a' + 1)).ToString());
                // Key.Space is not printable enough to go through the Character
                // path; Ctrl+Space is NUL/C0-space in the classic encoding.
                if (sample.Control == "space") return new Binding("control", "\0");
                // Ctrl+[, Ctrl+\ and Ctrl+] give ESC, FS and GS, as in the classic encoding.
                if (sample.Control == "left_bracket") return new Binding("control", "\x1b");
                if (sample.Control == "backslash") return new Binding("control", "\x1c");
                if (sample.Control == "right_bracket") return new Binding("control", "\x1d");
            }
            return null;
        }

        public static string CommittedText(InputSample sample)
        {
            if (sample.Kind != InputKind.Text || (sample.Modifiers & InputModifiers.Meta) != 0) return "";
            // Windows AltGr is right Alt + Control.  Accept it as one composed
            // text rune, but keep ordinary Ctrl+letter/C0 bytes and Win32
            // WM_CHAR control records isolated in their dedicated key path.
            var altGr = IsAltGr(sample.Modifiers);
            if (!altGr && (sample.Modifiers & InputModifiers.Control) != 0) return "";
            var output = new StringBuilder();
            var text = sample.Text;
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                // Control characters in committed text are dropped, and empty output returns empty
                // rather than a lone escape.
                if (!char.IsControl(ch)) output.Append(ch);
            }
            if (output.Length == 0) return "";
            // Alt without AltGr prefixes ESC, so Alt with text "x" gives ESC followed by x.
            if (!altGr && (sample.Modifiers & InputModifiers.Alt) != 0) output.Insert(0, '\x1b');
            return output.ToString();
        }

        /// <summary>
        /// AltGr is recognised only when RightAlt and Control are held together; RightAlt alone
        /// does not count.
        /// </summary>
        public static bool IsAltGr(InputModifiers mods) =>
            (mods & (InputModifiers.RightAlt | InputModifiers.Control)) == (InputModifiers.RightAlt | InputModifiers.Control);

        static Binding Action(string name)
        {
            // Maps an action name to its binding; the Repeat flag is set only for backspace,
            // delete, the arrow keys and the page keys.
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
