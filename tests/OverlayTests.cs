/*
 * Inspects the terminal overlay's rendered meshes and its controller API on a 1280 by 720 screen.
 * Strips reads TerminalView's private static list of strip graphics, and Quads reads each strip's
 * mesh back four vertices at a time. The tests check the geometry and colours of the backdrop,
 * cell backgrounds, glyphs, cursor and footer. They also check the grid following bounds and scale
 * while the shell's stty agrees, the show, hide, focus and blur states with argument refusals, and
 * a registered gameplay action map being disabled while the terminal holds the keyboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Skunkworks.System;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class OverlayTests
{
    internal static List<TerminalGridGraphic> Strips()
    {
        // The field is static, so GetValue takes null for the instance.
        return (List<TerminalGridGraphic>)typeof(TerminalView).GetField("strips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    /// <summary>
    /// Each quad of a strip: left, bottom, right, top, colour, whether it is a glyph, and the
    /// height of its texture rectangle.
    /// </summary>
    static List<(float l, float b, float r, float t, Color32 color, bool glyph, float uvHeight)> Quads(TerminalGridGraphic strip)
    {
        var mesh = strip.canvasRenderer.mesh;
        var quads = new List<(float, float, float, float, Color32, bool, float)>();
        // Vertices 0 and 2 of each quad are opposite corners, giving left, bottom, right and top.
        // The second UV channel's x equal to 1 marks a glyph.
        for (var index = 0; index < mesh.currentVertCount; index += 4)
        {
            UIVertex first = default, third = default;
            mesh.PopulateUIVertex(ref first, index);
            mesh.PopulateUIVertex(ref third, index + 2);
            quads.Add((first.position.x, first.position.y, third.position.x, third.position.y, first.color, first.uv1.x == 1, third.uv0.y - first.uv0.y));
        }
        return quads;
    }

    static string Rgb(Color32 color) { return color.r + "," + color.g + "," + color.b; }

    /// <summary>Types the command and runs frames until the screen shows the text.</summary>
    internal static void Shell(Booted player, string command, string shows)
    {
        // Typing before the shell runs would be lost, and "\r" submits the line.
        player.Until(() => TerminalHost.State == ShellState.Running);
        TerminalHost.Controller.Text(command + "\r");
        player.Until(() => TerminalHost.Controller.Snapshot().Contains(shows));
    }

    [Fact]
    public void StripsHoldBackdropBackgroundsGlyphsCursorAndFooter()
    {
        using var player = new Booted();
        // Background code 41 paints "R D" red, so three cells, the space included, get 128,0,0
        // background quads.
        Shell(player, "printf '\\033[41mR D\\033[0m\\n'", "R D\n");
        TerminalHost.Controller.Focus();
        Player.Frame();
        var strips = Strips();
        var first = strips.Single(strip => strip.Atlas == 0 && strip.FirstRow == 0);
        var quads = Quads(first);
        // The first quad is a black backdrop over the whole screen, with y running negative
        // downward from the top. The second is a 4 px bar along the top edge.
        Assert.Equal((0f, -720f, 1280f, 0f, "0,0,0"), (quads[0].l, quads[0].b, quads[0].r, quads[0].t, Rgb(quads[0].color)));
        Assert.Equal((0f, -4f, 1280f, 0f, "0,255,96"), (quads[1].l, quads[1].b, quads[1].r, quads[1].t, Rgb(quads[1].color)));
        Assert.Equal(3, quads.Count(quad => !quad.glyph && Rgb(quad.color) == "128,0,0"));
        var glyph = quads.First(quad => quad.glyph);
        // The glyph's texture height equals its pixel height over the atlas height, so it is
        // sampled one texel per pixel.
        Assert.Equal((glyph.t - glyph.b) / first.mainTexture.height, glyph.uvHeight, 5);

        var snapshot = first.Snapshot;
        var cursor = quads.Single(quad => !quad.glyph && Rgb(quad.color) == "131,209,151");
        // The cursor's left edge is 12 + X * 10, and its top is the strip's offset plus (Y +
        // RowOffset) rows of 20 px, counted downward.
        Assert.Equal((12f + snapshot.X * 10f, -first.Top - (snapshot.Y + first.RowOffset) * 20f), (cursor.l, cursor.t));

        // Counting visible non-blank cells that are not continuations, plus one glyph per footer
        // character, must match the glyph quads across every atlas-0 strip.
        var drawn = Enumerable.Range(0, snapshot.Columns * (snapshot.Rows - first.RowOffset))
            .Count(index => !snapshot.Cells[index].Continuation && snapshot.Cells[index].Text != " ");
        Assert.Equal(drawn + first.Footer.Length, strips.Where(strip => strip.Atlas == 0).Sum(strip => Quads(strip).Count(quad => quad.glyph)));
        Assert.Equal("cancel = ctrl+c | paste = ctrl+shift+v | ctrl+q = quit", first.Footer);
        Assert.All(strips.Where(strip => strip.Atlas == 1), strip => Assert.Empty(Quads(strip)));
    }

    /// <summary>Runs frames until the shell's screen has taken the grid's size.</summary>
    static void Resized(Booted player)
    {
        player.Until(() => Strips()[0].Snapshot.Columns == TerminalHost.Controller.Columns && Strips()[0].Snapshot.Rows == TerminalHost.Controller.Rows);
    }

    [Fact]
    public void GridFollowsBoundsAndScaleAndResizesTheShell()
    {
        using var player = new Booted();
        var terminal = TerminalHost.Controller;
        // Default size is 125 columns by 33 rows at point size 16. Halving both bounds gives 61 by
        // 15, which stty reports as rows then columns.
        Assert.Equal((125, 33, 16), (terminal.Columns, terminal.Rows, terminal.PointSize));
        terminal.SetBounds(0, 0, 0.5f, 0.5f);
        Assert.Equal((61, 15), (terminal.Columns, terminal.Rows));
        Resized(player);
        Shell(player, "stty size", "15 61");
        // The reported scale is 2 for the 2.1 asked. The finally block restores scale 1, so later
        // tests start from the default grid.
        Assert.Equal("terminal scale=2", terminal.SetScale(2.1f));
        Assert.Equal((30, 7, 32), (terminal.Columns, terminal.Rows, terminal.PointSize));
        try { Resized(player); Shell(player, "stty size", "7 30"); }
        finally { terminal.SetScale(1); }
        // Every strip's rect is 640 by 360, half the screen in each direction.
        Assert.All(Strips(), strip => Assert.Equal(new Rect(0, 0, 640, 360).ToString(),
            new Rect(0, 0, strip.rectTransform.rect.width, strip.rectTransform.rect.height).ToString()));
    }

    [Fact]
    public void ShowHideFocusBlurToggleAndTheirRefusals()
    {
        using var player = new Booted();
        var terminal = TerminalHost.Controller;
        var canvas = GameObject.Find("skunkworks-system-terminal").GetComponent<Canvas>();
        // The terminal starts visible and focused. Show after Hide does not take input back, while
        // Toggle from hidden both shows and focuses.
        Assert.Equal((true, true), (terminal.Visible, terminal.InputOwned));
        terminal.Blur();
        Assert.Equal((true, false), (terminal.Visible, terminal.InputOwned));
        terminal.Hide();
        Assert.Equal((false, false, false), (terminal.Visible, terminal.InputOwned, canvas.enabled));
        terminal.Show();
        Assert.Equal((true, false, true), (terminal.Visible, terminal.InputOwned, canvas.enabled));
        TerminalView.Toggle();
        Assert.False(terminal.Visible);
        TerminalView.Toggle();
        Assert.Equal((true, true), (terminal.Visible, terminal.InputOwned));

        // Out-of-order or NaN bounds, a scale of 4.5, missing font files and a five-entry fallback
        // array are each refused with the exception shown.
        Assert.Throws<ArgumentOutOfRangeException>(() => terminal.SetBounds(0.6f, 0, 0.5f, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => terminal.SetBounds(float.NaN, 0, 1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => terminal.SetScale(4.5f));
        Assert.Throws<FileNotFoundException>(() => terminal.SetFontFile("missing.ttf"));
        Assert.Throws<ArgumentException>(() => terminal.SetFallbackFontFiles(new string[5]));
        Assert.Throws<FileNotFoundException>(() => terminal.SetFallbackFontFiles(new[] { "missing.ttf" }));
        var face = Path.Combine(Application.dataPath, "Resources", "CascadiaCode-Regular.ttf");
        Assert.Equal("terminal font=" + face, terminal.SetFontFile(face));
        Assert.Equal("terminal fallback fonts=1", terminal.SetFallbackFontFiles(new[] { face }));
        Assert.Equal("terminal font=Reddit Mono", terminal.ResetFont());
        Player.Frame();
        // Font changes leave fifteen strips once a frame has run.
        Assert.Equal(3 * 5, Strips().Count);
    }

    [Fact]
    public void GameplayMapIsSuspendedWhileTheTerminalTakesTheKeyboard()
    {
        using var player = new Booted();
        var terminal = TerminalHost.Controller;
        // Only move is enabled before registration, and fire stays disabled throughout.
        // Registering while focused disables move, blurring re-enables only what was enabled
        // before, and after unregistering, Focus no longer touches the map.
        var map = new InputActionMap("gameplay");
        var move = map.AddAction("move");
        var fire = map.AddAction("fire");
        move.Enable();
        Assert.Equal("terminal focus registered: gameplay", terminal.RegisterGameplayMap(map));
        Assert.Equal((false, false), (move.enabled, fire.enabled));
        terminal.Blur();
        Assert.Equal((true, false), (move.enabled, fire.enabled));
        terminal.Focus();
        Assert.False(move.enabled);
        terminal.UnregisterGameplayMap(map);
        Assert.True(move.enabled);
        terminal.Focus();
        Assert.True(move.enabled);
    }
}
