/*
 * Holds the data for one character cell of a terminal grid: its text, its colours and style flags,
 * and the rules that turn Inverse and Hidden into the colours actually drawn.
 */
using System;

namespace Skunkworks.System
{
    internal struct TerminalStyle : IEquatable<TerminalStyle>
    {
        public int Foreground;
        public int Background;
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public bool Inverse;
        public bool Hidden;

        /// <summary>
        /// Every field other than Foreground keeps its zero or false default, so Background is 0
        /// and no flag is set.
        /// </summary>
        public static TerminalStyle Default => new TerminalStyle { Foreground = 0x83D197 };

        /// <summary>
        /// With Inverse set the two colours swap, so the visible background is the foreground
        /// colour.
        /// </summary>
        public int VisibleBackground => Inverse ? Foreground : Background;

        public int VisibleForeground
        {
            get
            {
                // Hidden text is drawn in the visible background colour, so the glyph blends into
                // its cell.
                if (Hidden)
                {
                    return VisibleBackground;
                }

                return Inverse ? Background : Foreground;
            }
        }

        public bool Equals(TerminalStyle other)
        {
            // Two styles are equal only when all seven fields match.
            return Foreground == other.Foreground
                && Background == other.Background
                && Bold == other.Bold
                && Italic == other.Italic
                && Underline == other.Underline
                && Inverse == other.Inverse
                && Hidden == other.Hidden;
        }
    }

    internal struct TerminalCell
    {
        public string Text;
        public TerminalStyle Style;
        public bool Continuation;

        public static TerminalCell Blank(TerminalStyle style)
        {
            // A blank cell holds a single space, and Continuation keeps its false default.
            return new TerminalCell { Text = " ", Style = style };
        }
    }

    /// <summary>A run of cells on one row that share a visible background colour.</summary>
    internal struct BackgroundRun
    {
        public int Row;
        public int Column;
        public int Length;
        public int Color;
    }
}
