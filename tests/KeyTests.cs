/*
 * Drives the terminal's keyboard and mouse handling through the Input System and checks the exact
 * bytes the shell receives. Recorder boots a player whose shell is /bin/sh running a script that
 * prints the given text, puts the tty in raw mode without echo and copies every input byte into
 * keys.bin under the player's user folder. Press and Click queue state events and run one frame so
 * the terminal consumes them, and Recorded compares the file. The tests cover default bindings,
 * terminal modes, text filtering, key repeat, keymap files, clipboard copy and paste, focus by
 * click, shell restart and ctrl+q.
 */
using System;
using System.IO;
using System.Linq;
using Skunkworks.System;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class KeyTests
{
    /// <summary>A player whose shell prints the text, then records every byte it receives.</summary>
    static Booted Recorder(string print = "", string keys = null, string arguments = null)
    {
        // Each recorder gets a fresh temporary folder for its script and config.
        var folder = Directory.CreateTempSubdirectory("skunk-keys").FullName;
        // The text goes inside single quotes, so printf itself interprets escapes such as \033.
        // Raw mode stops the tty from translating bytes like \r or ctrl+c before cat writes them.
        File.WriteAllText(Path.Combine(folder, "record.sh"), "printf '" + print + "'\nstty raw -echo\nexec cat > \"$SKUNK_USER/keys.bin\"\n");
        File.WriteAllText(Path.Combine(folder, "terminal.config"),
            "<terminal executable=\"/bin/sh\" arguments=\"" + (arguments ?? Path.Combine(folder, "record.sh")) + "\" />");
        var player = new Booted(Path.Combine(folder, "terminal.config"), keys);
        // Custom arguments run no script, so there is no keys.bin to wait for.
        if (arguments == null) player.Until(() => File.Exists(Recording(player)));
        return player;
    }

    static string Recording(Booted player) { return Path.Combine(player.User, "keys.bin"); }

    static void Recorded(Booted player, string expected)
    {
        // The timeout is swallowed so that the assert below reports the actual bytes against the
        // expected ones.
        try { player.Until(() => File.ReadAllText(Recording(player)) == expected, 3000); }
        catch (TimeoutException) { }
        Assert.Equal(expected, File.ReadAllText(Recording(player)));
    }

    /// <summary>Presses the keys together in one event, then releases them in another.</summary>
    static void Press(params string[] keys)
    {
        // Keys become "name=1" and "name=0" pairs joined by semicolons, one event for pressing and
        // one for releasing.
        InputSystem.QueueStateEvent(Keyboard.current, string.Join(";", keys.Select(key => key + "=1")));
        InputSystem.QueueStateEvent(Keyboard.current, string.Join(";", keys.Select(key => key + "=0")));
        Player.Frame();
    }

    static void Click(float x, float y)
    {
        // Invariant formatting keeps a dot as the decimal separator in the state string.
        InputSystem.QueueStateEvent(Mouse.current, FormattableString.Invariant($"position={x},{y};leftButton=1"));
        InputSystem.QueueStateEvent(Mouse.current, "leftButton=0");
        Player.Frame();
    }

    [Fact]
    public void DefaultBindingsSendTheirBytes()
    {
        using var player = Recorder();
        // Each entry is pressed as a chord. For example, shift+tab sends ESC [ Z, ctrl+c sends
        // 0x03, ctrl+space sends NUL and ctrl+[ sends ESC.
        foreach (var keys in new[] { "enter", "tab", "leftShift tab", "escape", "backspace", "delete", "upArrow", "pageDown", "f1", "f5", "f12",
            "leftCtrl c", "leftCtrl d", "leftCtrl l", "leftCtrl a", "leftCtrl backslash", "leftCtrl space", "leftCtrl leftBracket" })
            Press(keys.Split(' '));
        Recorded(player, "\r\t\x1b[Z\x1b\x7f\x1b[3~\x1b[A\x1b[6~\x1bOP\x1b[15~\x1b[24~\u0003\u0004\u000c\u0001\u001c\0\x1b");
    }

    [Fact]
    public void ApplicationCursorKeysAndBracketedPaste()
    {
        // The printed sequences turn on application cursor keys (?1h) and bracketed paste
        // (?2004h). Arrows then send ESC O A, and a paste is wrapped in ESC[200~ and ESC[201~ with
        // its CRLF reduced to \n.
        using var player = Recorder("\\033[?1h\\033[?2004h");
        player.Until(() => OverlayTests.Strips()[0].Snapshot.ApplicationCursor);
        Press("upArrow");
        Press("home");
        Press("leftArrow");
        GUIUtility.systemCopyBuffer = "a\r\nb";
        Press("leftCtrl", "leftShift", "v");
        Recorded(player, "\x1bOA\x1bOH\x1bOD\x1b[200~a\nb\x1b[201~");
    }

    [Fact]
    public void TextTakesAltAsEscapeAndAltGrButNotControl()
    {
        using var player = Recorder();
        var keyboard = Keyboard.current;
        // Plain 'a' passes and left Alt turns 'x' into ESC x. With Ctrl held, 'z' is dropped.
        // Right Alt with Ctrl still held lets '@' through, a BEL control character is dropped, and
        // 'é' passes.
        InputSystem.QueueTextEvent(keyboard, 'a');
        InputSystem.QueueStateEvent(keyboard, "leftAlt=1");
        InputSystem.QueueTextEvent(keyboard, 'x');
        InputSystem.QueueStateEvent(keyboard, "leftAlt=0;leftCtrl=1");
        InputSystem.QueueTextEvent(keyboard, 'z');
        InputSystem.QueueStateEvent(keyboard, "rightAlt=1");
        InputSystem.QueueTextEvent(keyboard, '@');
        InputSystem.QueueStateEvent(keyboard, "rightAlt=0;leftCtrl=0");
        InputSystem.QueueTextEvent(keyboard, '\u0007');
        InputSystem.QueueTextEvent(keyboard, 'é');
        Player.Frame();
        Recorded(player, "a\x1bx@é");
    }

    [Fact]
    public void BackspaceRepeatsWhileHeldAndEnterDoesNot()
    {
        using var player = Recorder();
        // Enter held for 0.6 s sends one \r, while backspace held as long repeats.
        InputSystem.QueueStateEvent(Keyboard.current, "enter=1");
        var start = DateTime.UtcNow;
        player.Until(() => DateTime.UtcNow - start > TimeSpan.FromSeconds(0.6));
        InputSystem.QueueStateEvent(Keyboard.current, "enter=0;backspace=1");
        start = DateTime.UtcNow;
        player.Until(() => DateTime.UtcNow - start > TimeSpan.FromSeconds(0.6));
        InputSystem.QueueStateEvent(Keyboard.current, "backspace=0");
        Player.Frame();
        // After release the recording must stop growing for 0.2 s.
        player.Until(() => File.ReadAllText(Recording(player)).Length > 3);
        var held = File.ReadAllText(Recording(player));
        start = DateTime.UtcNow;
        player.Until(() => DateTime.UtcNow - start > TimeSpan.FromSeconds(0.2));
        Assert.Equal(held, File.ReadAllText(Recording(player)));
        Assert.StartsWith("\r\x7f", held);
        // The bounds come from the test's own numbers: at least \r plus three DEL bytes, and at
        // most 2 + (int)(0.2 / 0.035) + 4 = 11 bytes. Every byte after the \r must be DEL.
        Assert.InRange(held.Length, 4, 2 + (int)(0.2 / 0.035) + 4);
        Assert.Equal(held.Length - 1, held.Count(c => c == '\x7f'));
    }

    [Fact]
    public void KeyFileIsRefusedWithANoticeThenReloaded()
    {
        // An unknown action rejects the whole file, and the footer names the cause while the
        // default bindings serve the first enter.
        using var player = Recorder(keys: "enter = explode\n");
        Player.Frame();
        Assert.Equal("Keymap invalid; defaults active: Unknown terminal action: explode", OverlayTests.Strips()[0].Footer);
        Press("enter");
        // The replacement starts with a byte-order mark and a comment line, and binds a chord with
        // three modifiers. Ctrl+shift+r reloads it.
        File.WriteAllText(Path.Combine(player.User, "Terminal", "keys.config"), "\uFEFF# custom\nenter = tab\nctrl+alt+shift+e = escape\nf9 = toggle\n");
        Press("leftCtrl", "leftShift", "r");
        Player.Frame();
        Assert.Equal("Bindings reloaded", OverlayTests.Strips()[0].Footer);
        Press("enter");
        Press("tab");
        Press("leftCtrl", "leftAlt", "leftShift", "e");
        Press("leftCtrl", "c");
        Recorded(player, "\r\t\x1b\u0003");
        // The f9 binding to toggle hides the terminal.
        Press("f9");
        Assert.False(TerminalHost.Controller.Visible);
    }

    [Fact]
    public void CopySelectionOrScreenAndPasteRefusals()
    {
        using var player = Recorder("hello world\\r\\n");
        player.Until(() => TerminalHost.Snapshot().Contains("hello world"));
        // With no selection, ctrl+shift+c copies the whole screen text.
        Press("leftCtrl", "leftShift", "c");
        Assert.Equal(TerminalHost.Snapshot(), GUIUtility.systemCopyBuffer);

        var strip = OverlayTests.Strips()[0];
        var row = strip.Snapshot.Screen.Split('\n').ToList().FindIndex(line => line == "hello world");
        // Cells are 10 px wide after a 12 px left margin and 20 px tall, and the +5 and -10 aim at
        // a cell's centre. Y is flipped against the 720 px screen height, because mouse positions
        // count from the bottom.
        float X(int column) => 12 + column * 10 + 5;
        var y = 720 - strip.Top - (row + strip.RowOffset) * 20 - 10;
        // Dragging from column 6 to 10 on the row of "hello world" selects "world".
        InputSystem.QueueStateEvent(Mouse.current, FormattableString.Invariant($"position={X(6)},{y};leftButton=1"));
        InputSystem.QueueStateEvent(Mouse.current, FormattableString.Invariant($"position={X(10)},{y}"));
        InputSystem.QueueStateEvent(Mouse.current, "leftButton=0");
        Press("leftCtrl", "leftShift", "c");
        Assert.Equal("world", GUIUtility.systemCopyBuffer);

        // Without bracketed paste, CRLF is sent as a lone \r. A clipboard holding ESC is refused
        // with a footer notice and sends nothing, so only "x\ry" is recorded.
        GUIUtility.systemCopyBuffer = "x\r\ny";
        Press("leftCtrl", "leftShift", "v");
        GUIUtility.systemCopyBuffer = "evil\x1b[201~";
        Press("leftCtrl", "leftShift", "v");
        Player.Frame();
        Assert.Equal("Clipboard contains unsupported terminal control characters", strip.Footer);
        Recorded(player, "x\ry");
    }

    [Fact]
    public void ClickOutsideBlursAndClickOnADeadShellRestartsIt()
    {
        using (var player = Recorder())
        {
            // A click outside the new bounds blurs the terminal, so the enter pressed next sends
            // nothing. A click inside takes input back, so only the tab arrives.
            TerminalHost.Controller.SetBounds(0.5f, 0.5f, 0.5f, 0.5f);
            Click(100, 100);
            Assert.False(TerminalHost.Controller.InputOwned);
            Press("enter");
            Click(1000, 600);
            Assert.True(TerminalHost.Controller.InputOwned);
            Press("tab");
            Recorded(player, "\t");
        }
        // With "-c exit" the shell ends at once, and a click on the dead terminal starts it again,
        // so "shell started" appears twice in the log.
        using (var player = Recorder(arguments: "-c exit"))
        {
            player.Until(() => TerminalHost.State == ShellState.Exited);
            Click(600, 300);
            player.Until(() => player.Log("terminal").Split("shell started").Length == 3);
        }
    }

    [Fact]
    public void ControlQQuitsThePlayer()
    {
        using var player = Recorder();
        // Ctrl+q stops the player: its log ends with "stopped" and its host object is destroyed,
        // which Unity's overloaded null check reports as null.
        Press("leftCtrl", "q");
        Assert.EndsWith("stopped" + Environment.NewLine, player.Log("skunkworks"));
        Assert.True(player.Host == null);
    }
}
