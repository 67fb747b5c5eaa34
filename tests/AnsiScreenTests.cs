/*
 * Checks the AnsiScreen terminal grid by feeding it text with control and escape sequences, then
 * reading back the cursor, the rendered text, the scrollback history, cell styles and queued
 * replies. The Screen helper builds a fresh grid, 10 columns by 4 rows unless a test asks
 * otherwise, and feeds the first text. Later Feed calls continue on the same state, so each
 * assertion depends on every sequence before it. Cursor positions read back zero-based while the
 * sequences use one-based rows and columns, and Render is expected to drop trailing blanks and
 * trailing empty rows.
 */
using System;
using Skunkworks.System;
using Xunit;

public class AnsiScreenTests
{
    static AnsiScreen Screen(string text, int columns = 10, int rows = 4)
    {
        var screen = new AnsiScreen(columns, rows);
        screen.Feed(text);
        return screen;
    }

    [Fact]
    public void CursorMovesClampAndOriginModeCountsFromTheRegion()
    {
        var screen = Screen("\x1b[3;5H");
        Assert.Equal((4, 2), (screen.CursorX, screen.CursorY));
        // Up 9 from row 2 and right 99 from column 4 both stop at the edge, giving (9, 0) on the
        // 10 by 4 grid.
        screen.Feed("\x1b[9A\x1b[99C");
        Assert.Equal((9, 0), (screen.CursorX, screen.CursorY));
        // With rows 2 to 3 as the region and origin mode on, 1;1H lands on row index 1, the
        // region's top; 9B then stops at the region's bottom, index 2.
        screen.Feed("\x1b[2;3r\x1b[?6h\x1b[1;1H");
        Assert.Equal((0, 1), (screen.CursorX, screen.CursorY));
        screen.Feed("\x1b[9B");
        Assert.Equal(2, screen.CursorY);
        // The tab goes from column 0 to 8 and x is written there; carriage return goes back to 0
        // and backspace stays at 0, so y sits at column 0 with seven blanks before x.
        screen.Feed("\tx\r\by");
        Assert.Equal("\n\ny       x", screen.Render());
    }

    [Fact]
    public void EraseInsertAndDelete()
    {
        var screen = Screen("abcdef\r\nghij\r\nklmn");
        // Inserting two blanks at column 2 shifts cdef right.
        screen.Feed("\x1b[1;3H\x1b[2@");
        Assert.StartsWith("ab  cdef", screen.Render());
        // Deleting three characters at column 2 removes both blanks and c.
        screen.Feed("\x1b[3P");
        Assert.StartsWith("abdef", screen.Render());
        // Erasing two characters blanks d and e in place without pulling f left.
        screen.Feed("\x1b[2X");
        Assert.StartsWith("ab  f", screen.Render());
        // K clears from column 2 to the end, leaving ab; L then inserts a blank line at row 1,
        // pushing ghij and klmn down.
        screen.Feed("\x1b[K\x1b[2;1H\x1b[L");
        Assert.Equal("ab\n\nghij\nklmn", screen.Render());
        // Deleting two lines from row 1 removes the blank line and ghij, pulling klmn up.
        screen.Feed("\x1b[2M");
        Assert.Equal("ab\nklmn", screen.Render());
        // 1K erases from the line start through the cursor at column 1, so all of ab goes.
        screen.Feed("\x1b[1;2H\x1b[1K");
        Assert.Equal("\nklmn", screen.Render());
        screen.Feed("\x1b[2J");
        Assert.Equal("", screen.Render());
        // With insert mode on, z written at column 0 pushes xy right instead of overwriting x.
        screen.Feed("\x1b[4h\x1b[1;1Hxy\x1b[1;1Hz");
        Assert.Equal("zxy", screen.Render());
    }

    [Fact]
    public void ScrollRegionKeepsScrollbackToFullScreenScrolls()
    {
        // Five lines on four rows push 1 into the history.
        var screen = Screen("1\r\n2\r\n3\r\n4\r\n5");
        Assert.Equal("1", screen.History());
        Assert.Equal("2\n3\n4\n5", screen.Render());
        // A line feed at the bottom of region rows 2 to 3 scrolls only that region: 3 is dropped
        // without reaching the history, 4 moves up and x lands on the freed row.
        screen.Feed("\x1b[2;3r\x1b[3;1H\nx");
        Assert.Equal("2\n4\nx\n5", screen.Render());
        Assert.Equal("1", screen.History());
        // Resetting the region and scrolling the whole screen up once sends 2 to the history; 3J
        // then empties it.
        screen.Feed("\x1b[r\x1b[S");
        Assert.Equal("1\n2", screen.History());
        screen.Feed("\x1b[3J");
        Assert.Equal("", screen.History());
        // Reverse index on the top row scrolls the screen down, opening a blank first row.
        screen.Feed("\x1b[1;1H\x1bM");
        Assert.Equal("\n4\nx\n5", screen.Render());
    }

    [Fact]
    public void SgrSetsPaletteCubeGreyAndDirectColours()
    {
        // Expected colours: 31 on 42 is palette red 0x800000 on green 0x008000, 196 is cube entry
        // 180 with red level 5 and no green or blue, so 0xff0000, 244 is grey step 12, 8 + 10 × 12
        // = 128 per channel, and 48;5;16 is cube black 0.
        var screen = Screen("\x1b[31;42ma\x1b[91mb\x1b[38;5;196mc\x1b[38;5;244md\x1b[38;2;1;2;3;48;5;16me\x1b[7mf\x1b[0mg\x1b[38;5mh");
        Assert.Equal((0x800000, 0x008000), (screen.Cell(0, 0).Style.Foreground, screen.Cell(0, 0).Style.Background));
        Assert.Equal(0xff0000, screen.Cell(1, 0).Style.Foreground);
        Assert.Equal(0xff0000, screen.Cell(2, 0).Style.Foreground);
        Assert.Equal(0x808080, screen.Cell(3, 0).Style.Foreground);
        Assert.Equal((0x010203, 0), (screen.Cell(4, 0).Style.Foreground, screen.Cell(4, 0).Style.Background));
        // Inverse video makes f's visible background its foreground, 0x010203.
        Assert.Equal(0x010203, screen.Cell(5, 0).Style.VisibleBackground);
        Assert.Equal(TerminalStyle.Default.Foreground, screen.Cell(6, 0).Style.Foreground);
        // 38;5 with no index leaves h in the default colour.
        Assert.Equal(TerminalStyle.Default.Foreground, screen.Cell(7, 0).Style.Foreground);
        // The runs cover cells 0 to 3 in green and f's inverse colour; e, whose background is 0,
        // is expected to give no run.
        Assert.Equal(new[] { (0, 0, 4, 0x008000), (0, 5, 1, 0x010203) },
            Array.ConvertAll(screen.Backgrounds(), run => (run.Row, run.Column, run.Length, run.Color)));
    }

    [Fact]
    public void WideGlyphsTakeTwoCellsAndCombiningMarksJoinTheirBase()
    {
        // On a 5 by 2 grid the CJK glyph takes columns 0 and 1, e with its combining acute stays
        // in column 2 and the emoji starts at column 3.
        var screen = Screen("中e\u0301\U0001F600", 5, 2);
        Assert.Equal("中", screen.Cell(0, 0).Text);
        Assert.True(screen.Cell(1, 0).Continuation);
        Assert.Equal("e\u0301", screen.Cell(2, 0).Text);
        Assert.Equal("\U0001F600", screen.Cell(3, 0).Text);
        Assert.Equal("中e\u0301\U0001F600", screen.Render());
        // Writing x over the continuation cell blanks the wide glyph's first half, leaving a space
        // at column 0.
        screen.Feed("\x1b[1;2Hx");
        Assert.Equal(" xe\u0301\U0001F600", screen.Render());
        // A wide glyph started in the last column, 4, does not fit there, so it is expected at the
        // start of a row with nothing before it.
        screen.Feed("\x1b[2;5H中");
        Assert.Equal("\n中", screen.Render().Substring(screen.Render().IndexOf('\n')));
        // A lone high surrogate followed by z renders as U+FFFD and then z.
        screen.Feed("\ud800z");
        Assert.EndsWith("\ufffdz", screen.Render());
    }

    [Fact]
    public void LineDrawingCharsetMapsOnlyWhileSelected()
    {
        // ESC ( 0 maps q and x to line drawing in G0 and ESC ( B restores ASCII; SO selects G1,
        // which maps only once ESC ) 0 designates it, and SI returns to G0.
        var screen = Screen("\x1b(0qx\x1b(Bq\x0e\x1b)0q\x0fq");
        Assert.Equal("─│q─q", screen.Render());
    }

    [Fact]
    public void AlternateScreenRestoresThePrimaryGrid()
    {
        // Entering the alternate screen is expected to move the cursor from (4, 0) to the origin.
        var screen = Screen("main\x1b[?1049h");
        Assert.True(screen.Alternate);
        Assert.Equal((0, 0), (screen.CursorX, screen.CursorY));
        // Five lines scroll the four-row alternate grid, yet none of them is kept as history.
        screen.Feed("full\r\n1\r\n2\r\n3\r\n4");
        Assert.Equal("", screen.History());
        // Leaving restores main and the column 4 the cursor had on entry.
        screen.Feed("\x1b[?1049l");
        Assert.False(screen.Alternate);
        Assert.Equal("main", screen.Render());
        Assert.Equal(4, screen.CursorX);
    }

    [Fact]
    public void StatusAndAttributeQueriesAreAnswered()
    {
        // After ab the cursor is at column index 2, so the position report is 1;3 one-based; the
        // secondary query >c is expected to add no reply, leaving three.
        var screen = Screen("ab\x1b[5n\x1b[6n\x1b[c\x1b[>c");
        Assert.Equal(new[] { "\x1b[0n", "\x1b[1;3R", "\x1b[?1;2c" }, screen.DrainReplies());
        Assert.Empty(screen.DrainReplies());
    }

    [Fact]
    public void CancelAndStringsPrintNothing()
    {
        // CAN and SUB abort the partial CSI sequences before b and g; the OSC strings end at BEL
        // or at ESC \, while the DCS string runs past its BEL to ESC \, so e is swallowed.
        var screen = Screen("a\x1b[3\u0018b\x1b]0;title\u0007c\x1b]2;x\x1b\\d\x1bPq\u0007e\x1b\\f\x1b[1\x1ag");
        Assert.Equal("abcdfg", screen.Render());
    }
}
