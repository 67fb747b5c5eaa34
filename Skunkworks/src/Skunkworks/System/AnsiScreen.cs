/*
 * Emulates a VT100/xterm-style terminal screen. Characters pushed through Feed drive a small state
 * machine that writes styled cells into a row-by-column grid, moves the cursor, scrolls inside a
 * region and switches between a primary and an alternate buffer. Lines scrolled off the full
 * primary screen collect in a capped scrollback. Answers to status queries wait in a queue until
 * DrainReplies takes them. The grid can be read back cell by cell, as plain text, as tagged rich
 * text, or as background-colour runs, and the constructor's Resize call is what first allocates
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Skunkworks.System
{
    internal sealed class AnsiScreen
    {
        /// <summary>
        /// cells is the grid currently drawn into, indexed [row, column]. primary holds the main
        /// grid while the alternate screen is active and is null otherwise, which is exactly what
        /// Alternate reports.
        /// </summary>
        TerminalCell[,] cells, primary;
        /// <summary>
        /// top and bottom are the inclusive rows of the scroll region. primaryX and primaryY keep
        /// the main screen's cursor while the alternate one is shown, separately from the
        /// savedX/savedY slot used by save and restore.
        /// </summary>
        int x, y, savedX, savedY, primaryX, primaryY, top, bottom;
        TerminalStyle style = TerminalStyle.Default, savedStyle, primaryStyle;
        /// <summary>
        /// wrap is the pending-wrap flag: after a glyph lands in the last column the cursor stays
        /// there, and only the next printable glyph moves it to a new line.
        /// </summary>
        bool wrap, origin, insert, autoWrap = true;
        /// <summary>
        /// Parser state: 0 ground, 1 after ESC, 2 inside a CSI sequence, 3 inside an OSC string, 5
        /// inside a DCS, SOS, PM or APC string, 4 and 6 just after ESC inside those strings, 7
        /// awaiting a character-set designation.
        /// </summary>
        int state;
        readonly StringBuilder csi = new StringBuilder();
        /// <summary>
        /// A high surrogate held until its low half arrives; '\0' means none is pending.
        /// </summary>
        char highSurrogate;
        /// <summary>
        /// history holds rendered scrollback rows, oldest first; replies holds answers to device
        /// queries for the host to read.
        /// </summary>
        readonly Queue<string> history = new Queue<string>(), replies = new Queue<string>();
        bool g0Graphics, g1Graphics, useG1, savedG0Graphics, savedG1Graphics, savedUseG1;
        /// <summary>
        /// Which set the last designation names: 0 for G0, 1 for G1, 2 for the other two, which are
        /// parsed but never stored.
        /// </summary>
        int charsetTarget;
        public int Columns { get; private set; }
        public int Rows { get; private set; }
        public int CursorX { get { return x; } }
        public int CursorY { get { return y; } }
        public bool CursorVisible { get; private set; } = true;
        public bool ApplicationCursor { get; private set; }
        public bool BracketedPaste { get; private set; }
        public bool Alternate { get { return primary != null; } }
        public AnsiScreen(int columns, int rows) { Resize(columns, rows); }
        /// <summary>
        /// Bounds every grid allocation to at most 500 columns by 200 rows.
        /// </summary>
        public static void ValidateSize(int columns, int rows)
        {
            if (columns < 1 || columns > 500 || rows < 1 || rows > 200) throw new ArgumentOutOfRangeException("Terminal size must be 1..500 by 1..200");
        }
        public void Resize(int columns, int rows)
        {
            ValidateSize(columns, rows);
            // Both buffers are resized so that leaving the alternate screen restores a grid of the
            // current size.
            cells = ResizeBuffer(cells, columns, rows);
            if (primary != null) primary = ResizeBuffer(primary, columns, rows);
            // The scroll region resets to the full screen, and every stored cursor is clamped into
            // the new bounds.
            Columns = columns; Rows = rows; top = 0; bottom = rows - 1;
            x = Clamp(x, 0, columns - 1); y = Clamp(y, 0, rows - 1);
            savedX = Clamp(savedX, 0, columns - 1); savedY = Clamp(savedY, 0, rows - 1);
            primaryX = Clamp(primaryX, 0, columns - 1); primaryY = Clamp(primaryY, 0, rows - 1); wrap = false;
        }
        /// <summary>
        /// Copies the overlapping top-left area of the old grid and fills the rest with default
        /// blanks; a null source yields an all-blank grid.
        /// </summary>
        static TerminalCell[,] ResizeBuffer(TerminalCell[,] source, int columns, int rows)
        {
            var result = new TerminalCell[rows, columns];
            for (int row = 0; row < rows; row++) for (int col = 0; col < columns; col++)
                result[row, col] = source != null && row < source.GetLength(0) && col < source.GetLength(1) ? source[row, col] : TerminalCell.Blank(TerminalStyle.Default);
            // A wide glyph left in the last column would have lost its continuation cell, so it is
            // blanked.
            for (int row = 0; row < rows; row++) if (CellWidth(result[row, columns - 1].Text) == 2) result[row, columns - 1] = TerminalCell.Blank(TerminalStyle.Default);
            return result;
        }
        public TerminalCell Cell(int col, int row) { return cells[row, col]; }
        public string History() { return string.Join("\n", history.ToArray()); }
        /// <summary>
        /// Returns queued replies in order and empties the queue, so each reply is handed out once.
        /// </summary>
        public string[] DrainReplies() { var answer = replies.ToArray(); replies.Clear(); return answer; }
        public void Feed(string text)
        {
            for (int i = 0; i < text.Length; i++) Feed(text[i]);
        }
        public void Feed(char[] text, int count) { for (int i = 0; i < count; i++) Feed(text[i]); }
        /// <summary>
        /// Resets parser, modes, style, charsets and scroll region and returns to the main grid,
        /// keeping its content, cursor and scrollback, then prints the message on lines of its own.
        /// </summary>
        public void Recover(string message)
        {
            AlternateScreen(false); state = 0; csi.Clear(); highSurrogate = '\0'; replies.Clear(); style = TerminalStyle.Default; CursorVisible = autoWrap = true;
            ApplicationCursor = BracketedPaste = origin = insert = wrap = false; g0Graphics = g1Graphics = useG1 = savedG0Graphics = savedG1Graphics = savedUseG1 = false;
            top = 0; bottom = Rows - 1;
            var cleaned = new StringBuilder();
            // Control characters other than CR and LF are dropped so the message cannot start an
            // escape sequence.
            foreach (var c in message ?? "") if (!char.IsControl(c) || c == '\n' || c == '\r') cleaned.Append(c);
            Feed("\r\n" + cleaned + "\r\n");
        }
        void Feed(char value)
        {
            // CAN and SUB abort any sequence in progress, from every state.
            if (value == 24 || value == 26) { state = 0; csi.Clear(); return; }
            // Inside strings everything is swallowed; an OSC string also ends on BEL, and ESC
            // moves to the state that waits for the closing backslash.
            if (state == 3 || state == 5) { if (value == 7 && state == 3) { state = 0; return; } if (value == 27) state = state == 3 ? 4 : 6; return; }
            // After ESC inside a string, a backslash ends it; any other character is dropped and
            // the string continues.
            if (state == 4 || state == 6) { state = value == '\\' ? 0 : state == 4 ? 3 : 5; return; }
            // ESC outside strings restarts sequence parsing even in the middle of a CSI sequence,
            // discarding what was collected.
            if (value == 27) { FlushSurrogate(); state = 1; return; }
            // A final '0' selects the graphics set; any other final selects the normal set.
            if (state == 7) { if (charsetTarget == 0) g0Graphics = value == '0'; else if (charsetTarget == 1) g1Graphics = value == '0'; state = 0; return; }
            if (state == 1)
            {
                state = 0;
                switch (value)
                {
                    // These introduce a designation whose final character is read in state 7.
                    case '(': case ')': case '*': case '+': charsetTarget = value == '(' ? 0 : value == ')' ? 1 : 2; state = 7; break;
                    case '7': Save(); break;
                    case '8': Restore(); break;
                    case 'D': Index(); break;
                    case 'E': x = 0; Index(); break;
                    // Reverse index: on the region's top row the region scrolls down, otherwise
                    // the cursor moves up one row.
                    case 'M': if (y == top) Scroll(1, false); else y = Math.Max(0, y - 1); wrap = false; break;
                    case '[': csi.Clear(); state = 2; break;
                    case ']': state = 3; break;
                    case 'P': case 'X': case '^': case '_': state = 5; break;
                    case 'c': Reset(); break;
                    // Recognised but ignored; any other character after ESC is dropped as well.
                    case 'Y': case 'Z': case '\\': break;
                }
                return;
            }
            if (state == 2)
            {
                // A byte from '@' to '~' ends the sequence and runs it with the collected text,
                // e.g. "ESC [ 2 ; 5 H" runs 'H' with "2;5".
                if (value >= '@' && value <= '~') { Execute(value, csi.ToString()); csi.Clear(); state = 0; return; }
                // Parameter and intermediate bytes are collected up to 256 characters; beyond
                // that, or on any other byte, the sequence is abandoned.
                if (value >= ' ' && value <= '?' && csi.Length < 256) { csi.Append(value); return; }
                csi.Clear(); state = 0; return;
            }
            switch (value)
            {
                case '\n': case '\v': case '\f': FlushSurrogate(); Index(); break;
                case '\r': FlushSurrogate(); x = 0; wrap = false; break;
                case '\b': FlushSurrogate(); x = Math.Max(0, x - 1); wrap = false; break;
                // Moves to the next multiple of 8 but never past the last column: x = 13 goes to
                // 16, and x = 78 on 80 columns goes to 79.
                case '\t': FlushSurrogate(); x = Math.Min(Columns - 1, (x / 8 + 1) * 8); wrap = false; break;
                case '\u000E': useG1 = true; break;
                case '\u000F': useG1 = false; break;
                default:
                    // Other C0 controls, BEL included, and DEL print nothing.
                    if (value < ' ' || value == 127) break;
                    if (char.IsHighSurrogate(value)) { FlushSurrogate(); highSurrogate = value; break; }
                    if (char.IsLowSurrogate(value))
                    {
                        // A low surrogate with no high half before it is shown as U+FFFD.
                        if (highSurrogate == 0) { Put("\uFFFD", 1); break; }
                        var pair = new string(new[] { highSurrogate, value }); highSurrogate = '\0'; Put(pair, CellWidth(pair)); break;
                    }
                    FlushSurrogate();
                    // With the graphics set active for the current shift state, characters '_'
                    // through '~' are replaced by the table entry at value minus '_', so 'q' reads
                    // index 18.
                    if ((useG1 ? g1Graphics : g0Graphics) && value >= '_' && value <= '~') value = "\u00A0◆▒␉␌␍␊°±␤␋┘┐┌└┼⎺⎻─⎼⎽├┤┴┬│≤≥π≠\u00A3·"[value - '_'];
                    var category = char.GetUnicodeCategory(value);
                    // Combining marks take no cell of their own and are appended to the previous
                    // glyph's text.
                    if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark)
                    {
                        // With a wrap pending the cursor still sits on the last glyph written, so
                        // that cell is the target; otherwise it is the cell left of the cursor,
                        // stepped back to the leading cell when it is a wide glyph's continuation.
                        var target = wrap ? x : x - 1;
                        if (target >= 0) { if (cells[y, target].Continuation && target > 0) target--; cells[y, target].Text += value; }
                        break;
                    }
                    Put(value.ToString(), CellWidth(value.ToString())); break;
            }
        }
        /// <summary>
        /// Runs before other output so that a dangling high surrogate becomes one replacement cell.
        /// </summary>
        void FlushSurrogate() { if (highSurrogate != 0) { highSurrogate = '\0'; Put("\uFFFD", 1); } }
        /// <summary>
        /// Writes one glyph at the cursor and advances; width is 1 or 2 cells, and a two-cell glyph
        /// gets a continuation cell to its right.
        /// </summary>
        void Put(string value, int width)
        {
            // A pending wrap is carried out before writing only while auto-wrap is on; otherwise
            // the glyph overwrites the last column.
            if (wrap && autoWrap) { x = 0; Index(); }
            wrap = false;
            // A wide glyph cannot fit a one-column screen, so it becomes a single replacement
            // cell.
            if (width == 2 && Columns == 1) { value = "\uFFFD"; width = 1; }
            // A wide glyph in the last column moves to the next line under auto-wrap; without
            // auto-wrap it is replaced by one U+FFFD cell.
            if (width == 2 && x == Columns - 1)
            {
                if (autoWrap) { x = 0; Index(); } else { value = "\uFFFD"; width = 1; }
            }
            // Insert mode first pushes the rest of the row right by the glyph width.
            if (insert) Shift(width, true);
            // Clearing both target cells first removes any wide glyph that is partly overwritten,
            // so no orphaned halves remain.
            ClearGlyph(x); if (width == 2) ClearGlyph(x + 1);
            cells[y, x] = new TerminalCell { Text = value, Style = style };
            if (width == 2) cells[y, x + 1] = new TerminalCell { Text = "", Style = style, Continuation = true };
            // Reaching the last column parks the cursor there and sets the pending wrap: on 80
            // columns a width-1 glyph at x = 79 leaves x at 79 with wrap set.
            if (x + width >= Columns) { x = Columns - 1; wrap = autoWrap; }
            else x += width;
        }
        /// <summary>
        /// Blanks one cell together with the other half of any wide glyph it belongs to, so wide
        /// glyphs are always removed whole.
        /// </summary>
        void ClearGlyph(int col)
        {
            if (cells[y, col].Continuation && col > 0) cells[y, col - 1] = TerminalCell.Blank(style);
            if (col + 1 < Columns && cells[y, col + 1].Continuation) cells[y, col + 1] = TerminalCell.Blank(style);
            cells[y, col] = TerminalCell.Blank(style);
        }
        /// <summary>
        /// Returns 0 for empty text, otherwise 2 when the first code point falls in one of the
        /// listed wide ranges and 1 for anything else; 'A' gives 1, U+AC00 gives 2.
        /// </summary>
        internal static int CellWidth(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int codePoint = char.IsHighSurrogate(text[0]) && text.Length > 1 && char.IsLowSurrogate(text[1]) ? char.ConvertToUtf32(text[0], text[1]) : text[0];
            return codePoint >= 0x1100 && (codePoint <= 0x115F || codePoint == 0x2329 || codePoint == 0x232A || codePoint >= 0x2E80 && codePoint <= 0xA4CF && codePoint != 0x303F || codePoint >= 0xAC00 && codePoint <= 0xD7A3 || codePoint >= 0xF900 && codePoint <= 0xFAFF || codePoint >= 0xFE10 && codePoint <= 0xFE6F || codePoint >= 0xFF01 && codePoint <= 0xFF60 || codePoint >= 0xFFE0 && codePoint <= 0xFFE6 || codePoint >= 0x1F300 && codePoint <= 0x1FAFF || codePoint >= 0x20000 && codePoint <= 0x3FFFF) ? 2 : 1;
        }
        /// <summary>
        /// Moves down one row, scrolling the region up when the cursor is on its bottom row; a
        /// cursor below the region moves down but stops at the last screen row.
        /// </summary>
        void Index()
        {
            wrap = false;
            if (y == bottom) Scroll(1, true); else y = Math.Min(Rows - 1, y + 1);
        }
        /// <summary>
        /// Scrolls the region count lines up or down, with count clamped to 1 through the region
        /// height, filling uncovered rows with blanks in the current style.
        /// </summary>
        void Scroll(int count, bool up, bool scrollback = true)
        {
            count = Clamp(count, 1, bottom - top + 1);
            for (int n = 0; n < count; n++)
            {
                if (up)
                {
                    // Only full-screen scrolls on the primary buffer feed scrollback, which holds
                    // at most 1000 lines with the oldest dropped first; deleted lines never do.
                    if (scrollback && !Alternate && top == 0 && bottom == Rows - 1) { history.Enqueue(RenderRow(0)); if (history.Count > 1000) history.Dequeue(); }
                    for (int row = top; row < bottom; row++) CopyRow(row + 1, row);
                    ClearRow(bottom);
                }
                else { for (int row = bottom; row > top; row--) CopyRow(row - 1, row); ClearRow(top); }
            }
        }
        void CopyRow(int from, int to) { for (int col = 0; col < Columns; col++) cells[to, col] = cells[from, col]; }
        void ClearRow(int row) { for (int col = 0; col < Columns; col++) cells[row, col] = TerminalCell.Blank(style); }
        /// <summary>
        /// Saves cursor, style and charset state; Restore clamps the saved cursor in case the
        /// screen has shrunk since.
        /// </summary>
        void Save() { savedX = x; savedY = y; savedStyle = style; savedG0Graphics = g0Graphics; savedG1Graphics = g1Graphics; savedUseG1 = useG1; }
        void Restore() { x = Clamp(savedX, 0, Columns - 1); y = Clamp(savedY, 0, Rows - 1); style = savedStyle; g0Graphics = savedG0Graphics; g1Graphics = savedG1Graphics; useG1 = savedUseG1; wrap = false; }
        /// <summary>
        /// Full reset: leaves the alternate screen, restores every mode and the full scroll region
        /// and blanks the grid, while scrollback is kept.
        /// </summary>
        void Reset() { AlternateScreen(false); style = savedStyle = TerminalStyle.Default; x = y = savedX = savedY = 0; top = 0; bottom = Rows - 1; CursorVisible = autoWrap = true; BracketedPaste = wrap = origin = insert = ApplicationCursor = false; g0Graphics = g1Graphics = useG1 = savedG0Graphics = savedG1Graphics = savedUseG1 = false; for (int row = 0; row < Rows; row++) ClearRow(row); }
        /// <summary>
        /// Entering keeps the main grid, cursor and style and starts a blank alternate grid at
        /// home; leaving restores them. A repeated call in the same direction does nothing.
        /// </summary>
        void AlternateScreen(bool enabled)
        {
            if (enabled && !Alternate)
            {
                primary = cells; primaryX = x; primaryY = y; primaryStyle = style;
                cells = ResizeBuffer(null, Columns, Rows); x = y = 0; top = 0; bottom = Rows - 1; wrap = false;
            }
            if (!enabled && Alternate)
            {
                cells = primary; primary = null; x = primaryX; y = primaryY; style = primaryStyle; top = 0; bottom = Rows - 1; wrap = false;
            }
        }
        void Execute(char command, string sequence)
        {
            // A leading '?' marks a private sequence, which changes how 'h', 'l', 'r' and 'n' are
            // handled.
            var dec = sequence.StartsWith("?", StringComparison.Ordinal);
            var p = Parameters(sequence.TrimStart('?', '>', '!'));
            // n is the count for movement and editing commands: absent or 0 becomes 1, and it is
            // capped at the larger screen dimension.
            var n = Clamp(Param(p, 0, 1), 1, Math.Max(Columns, Rows));
            // In origin mode vertical moves stay inside the scroll region and row numbers count
            // from its top, e.g. with top = 5, "CSI 3 d" puts the cursor on row 7.
            int groupTop = origin ? top : 0, groupBottom = origin ? bottom : Rows - 1;
            switch (command)
            {
                case 'A': y = Clamp(y - n, groupTop, groupBottom); break;
                case 'B': case 'e': y = Clamp(y + n, groupTop, groupBottom); break;
                case 'C': case 'a': x = Clamp(x + n, 0, Columns - 1); break;
                case 'D': x = Clamp(x - n, 0, Columns - 1); break;
                case 'E': y = Clamp(y + n, groupTop, groupBottom); x = 0; break;
                case 'F': y = Clamp(y - n, groupTop, groupBottom); x = 0; break;
                // Absolute positions are 1-based in the sequence and 0-based here.
                case 'G': case '`': x = Clamp(Param(p, 0, 1) - 1, 0, Columns - 1); break;
                case 'd': y = Clamp(groupTop + Param(p, 0, 1) - 1, groupTop, groupBottom); break;
                case 'H': case 'f': y = Clamp(groupTop + Param(p, 0, 1) - 1, groupTop, groupBottom); x = Clamp(Param(p, 1, 1) - 1, 0, Columns - 1); break;
                case 'J': EraseDisplay(Param(p, 0, 0)); break;
                case 'K': EraseLine(Param(p, 0, 0)); break;
                case 's': Save(); break;
                case 'u': Restore(); break;
                case 'm': Sgr(p); return;
                case 'r':
                    // Sets the scroll region from 1-based rows, with bottom defaulting to the last
                    // row; on 24 rows "CSI 5;20 r" gives top 4 and bottom 19. Regions under two
                    // rows and private forms are ignored.
                    var newTop = Clamp(Param(p, 0, 1) - 1, 0, Rows - 1);
                    var newBottom = Clamp(Param(p, 1, Rows) - 1, 0, Rows - 1);
                    if (!dec && newTop < newBottom) { top = newTop; bottom = newBottom; x = 0; y = origin ? top : 0; }
                    break;
                case 'S': Scroll(n, true); break;
                case 'T': Scroll(n, false); break;
                // Insert and delete lines: the region top is moved to the cursor row for the call,
                // so only rows from the cursor down shift and nothing enters scrollback; outside
                // the region nothing happens.
                case 'L': case 'M': if (y >= top && y <= bottom) { int previous = top; top = y; Scroll(n, command == 'M', false); top = previous; } break;
                case '@': Shift(n, true); break;
                case 'P': Shift(n, false); break;
                // Erases n cells from the cursor without shifting the rest of the row.
                case 'X': for (int col = x; col < Math.Min(Columns, x + n); col++) ClearGlyph(col); break;
                case 'h': case 'l':
                    foreach (var value in p)
                    {
                        var on = command == 'h';
                        // Without '?' only mode 4, insert, is handled.
                        if (!dec) { if (value == 4) insert = on; continue; }
                        switch (value)
                        {
                            case 1: ApplicationCursor = on; break;
                            // Toggling origin mode homes the cursor to the region top or the
                            // screen top.
                            case 6: origin = on; x = 0; y = origin ? top : 0; break;
                            case 7: autoWrap = on; break;
                            case 25: CursorVisible = on; break;
                            case 47: case 1047: case 1049: AlternateScreen(on); break;
                            case 1048: if (on) Save(); else Restore(); break;
                            case 2004: BracketedPaste = on; break;
                        }
                    }
                    break;
                case 'n':
                    // Report 5 answers OK; report 6 returns the 1-based cursor row and column,
                    // e.g. "ESC [3;10R" for y = 2, x = 9.
                    if (!dec && Param(p, 0, 0) == 5) Reply("\x1b[0n");
                    if (!dec && Param(p, 0, 0) == 6) Reply("\x1b[" + (y + 1) + ";" + (x + 1) + "R");
                    return;
                case 'c': if (sequence.Length == 0 || sequence == "0") Reply("\x1b[?1;2c"); return;
                // Known commands without effect; like 'm', 'n' and 'c' they return before the
                // pending wrap is cleared.
                case 'I': case 'N': case 'O': case 'Q': case 'R': case 'U': case 'V': case 'W': case 'Y': case 'Z': case '[': case '\\': case ']': case '^': case '_': case 'b': case 'g': case 'i': case 'j': case 'k': case 'o': case 'p': case 'q': case 't':
                    return;
                default:
                    return;
            }
            // Every other handled command cancels a pending wrap.
            wrap = false;
        }
        /// <summary>
        /// At most 64 replies are held; further ones are dropped until DrainReplies empties the
        /// queue.
        /// </summary>
        void Reply(string value) { if (replies.Count < 64) replies.Enqueue(value); }
        /// <summary>
        /// Inserts (right) or deletes (left) count blank cells at the cursor, shifting the rest of
        /// the row and losing cells pushed past its end; count is capped at the cells from the
        /// cursor to the row end.
        /// </summary>
        void Shift(int count, bool right)
        {
            count = Math.Min(count, Columns - x);
            if (right) { for (int col = Columns - 1; col >= x + count; col--) cells[y, col] = cells[y, col - count]; for (int col = x; col < x + count; col++) cells[y, col] = TerminalCell.Blank(style); }
            else { for (int col = x; col < Columns - count; col++) cells[y, col] = cells[y, col + count]; for (int col = Columns - count; col < Columns; col++) cells[y, col] = TerminalCell.Blank(style); }
        }
        /// <summary>
        /// Mode 0 erases from the cursor to the line end, 1 from the line start through the cursor,
        /// 2 the whole line; with x = 10, mode 1 clears columns 0 to 10.
        /// </summary>
        void EraseLine(int mode)
        {
            if (mode < 0 || mode > 2) return;
            for (int col = mode == 0 ? x : 0, end = mode == 1 ? x : Columns - 1; col <= end; col++) ClearGlyph(col);
        }
        void EraseDisplay(int mode)
        {
            // Mode 3 clears only the scrollback and leaves the screen as it is.
            if (mode == 3) { history.Clear(); return; }
            if (mode == 2) { for (int row = 0; row < Rows; row++) ClearRow(row); }
            if (mode == 0) { EraseLine(0); for (int row = y + 1; row < Rows; row++) ClearRow(row); }
            if (mode == 1) { EraseLine(1); for (int row = 0; row < y; row++) ClearRow(row); }
        }
        void Sgr(int[] p)
        {
            // An empty parameter list means reset.
            if (p.Length == 0) p = new[] { 0 };
            for (int i = 0; i < p.Length; i++)
            {
                var action = p[i];
                switch (action)
                {
                    case 0: style = TerminalStyle.Default; break;
                    case 1: style.Bold = true; break;
                    case 3: style.Italic = true; break;
                    case 4: style.Underline = true; break;
                    case 7: style.Inverse = true; break;
                    case 8: style.Hidden = true; break;
                    case 22: style.Bold = false; break;
                    case 23: style.Italic = false; break;
                    case 24: style.Underline = false; break;
                    case 27: style.Inverse = false; break;
                    case 28: style.Hidden = false; break;
                    case 39: style.Foreground = TerminalStyle.Default.Foreground; break;
                    case 49: style.Background = TerminalStyle.Default.Background; break;
                    case 38: case 48:
                        int color = -1;
                        // "5;n" picks palette entry n and "2;r;g;b" packs a direct colour, e.g.
                        // "38;2;255;128;0" gives 0xFF8000; an incomplete form leaves the colour
                        // unchanged and its parameters are read as ordinary codes.
                        if (i + 2 < p.Length && p[i + 1] == 5) { color = Palette(Clamp(p[i + 2], 0, 255)); i += 2; }
                        else if (i + 4 < p.Length && p[i + 1] == 2) { color = Clamp(p[i + 2], 0, 255) << 16 | Clamp(p[i + 3], 0, 255) << 8 | Clamp(p[i + 4], 0, 255); i += 4; }
                        if (color >= 0) { if (action == 38) style.Foreground = color; else style.Background = color; }
                        break;
                    default:
                        if (action >= 30 && action <= 37) style.Foreground = Palette(action - 30);
                        if (action >= 40 && action <= 47) style.Background = Palette(action - 40);
                        if (action >= 90 && action <= 97) style.Foreground = Palette(action - 90 + 8);
                        if (action >= 100 && action <= 107) style.Background = Palette(action - 100 + 8);
                        break;
                }
            }
        }
        static readonly int[] BasicColors = { 0x000000,0x800000,0x008000,0x808000,0x000080,0x800080,0x008080,0xc0c0c0,0x808080,0xff0000,0x00ff00,0xffff00,0x0000ff,0xff00ff,0x00ffff,0xffffff };
        /// <summary>
        /// Maps a 256-colour index to 0xRRGGBB: 0-15 use the basic table, 16-231 a 6x6x6 cube,
        /// 232-255 a grey ramp.
        /// </summary>
        internal static int Palette(int i)
        {
            if (i < 16) return BasicColors[i];
            // Grey level is 8 plus 10 per step, multiplied by 0x010101 to fill all three channels:
            // 232 gives 0x080808, 255 gives 0xEEEEEE.
            if (i >= 232) return (8 + (i - 232) * 10) * 65793;
            // Cube levels are 0 or 55 + 40 per step: 196 splits into red 5, green 0, blue 0 and
            // gives 0xFF0000.
            int value = i - 16; int red = value / 36, green = value / 6 % 6, blue = value % 6;
            return (red == 0 ? 0 : 55 + red * 40) << 16 | (green == 0 ? 0 : 55 + green * 40) << 8 | (blue == 0 ? 0 : 55 + blue * 40);
        }
        /// <summary>
        /// An empty or unparsable field, including one that overflows, becomes 0: "5;;x" gives [5,
        /// 0, 0].
        /// </summary>
        static int[] Parameters(string value)
        {
            if (value.Length == 0) return new int[0];
            var parts = value.Split(';'); var result = new int[parts.Length];
            for (int i = 0; i < result.Length; i++) int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out result[i]);
            return result;
        }
        /// <summary>
        /// Absent or zero parameters take the fallback, so 0 always means the default.
        /// </summary>
        static int Param(int[] p, int i, int fallback) { return i < p.Length && p[i] != 0 ? p[i] : fallback; }
        static int Clamp(int v, int a, int b) { return Math.Max(a, Math.Min(b, v)); }
        /// <summary>
        /// Trailing blank rows are dropped from the joined text.
        /// </summary>
        public string Render()
        {
            var result = new StringBuilder();
            for (int row = 0; row < Rows; row++) { if (row != 0) result.Append('\n'); result.Append(RenderRow(row)); }
            return result.ToString().TrimEnd('\n');
        }
        /// <summary>
        /// Continuation cells are skipped so a wide glyph appears once, and trailing spaces are
        /// trimmed.
        /// </summary>
        string RenderRow(int row)
        {
            var result = new StringBuilder();
            for (int col = 0; col < Columns; col++) if (!cells[row, col].Continuation) result.Append(cells[row, col].Text);
            return result.ToString().TrimEnd(' ');
        }
        /// <summary>
        /// Emits each row as runs of identically styled cells, each wrapped in a colour tag plus
        /// bold, italic and underline tags closed in reverse order.
        /// </summary>
        public string RenderRichText()
        {
            var result = new StringBuilder();
            for (int row = 0; row < Rows; row++)
            {
                if (row != 0) result.Append('\n');
                for (int col = 0; col < Columns;)
                {
                    var current = cells[row, col].Style; int end = col + 1;
                    while (end < Columns && current.Equals(cells[row, end].Style)) end++;
                    result.Append("<color=#").Append(current.VisibleForeground.ToString("x6", CultureInfo.InvariantCulture)).Append('>');
                    if (current.Bold) result.Append("<b>");
                    if (current.Italic) result.Append("<i>");
                    if (current.Underline) result.Append("<u>");
                    // '<' is escaped so cell text cannot open a tag.
                    for (; col < end; col++) if (!cells[row, col].Continuation) result.Append((cells[row, col].Text ?? " ").Replace("<", "<noparse><</noparse>"));
                    if (current.Underline) result.Append("</u>");
                    if (current.Italic) result.Append("</i>");
                    if (current.Bold) result.Append("</b>");
                    result.Append("</color>");
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// Collects per-row runs of equal visible background colour, leaving out runs whose colour
        /// is 0.
        /// </summary>
        public BackgroundRun[] Backgrounds()
        {
            var result = new List<BackgroundRun>();
            for (int row = 0; row < Rows; row++)
                for (int col = 0; col < Columns;)
                {
                    var color = cells[row, col].Style.VisibleBackground; int start = col++;
                    while (col < Columns && cells[row, col].Style.VisibleBackground == color) col++;
                    if (color != 0) result.Add(new BackgroundRun { Row = row, Column = start, Length = col - start, Color = color });
                }
            return result.ToArray();
        }
    }
}
