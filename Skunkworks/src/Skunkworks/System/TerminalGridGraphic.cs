/*
 * Renders a terminal screen snapshot into a Unity UI mesh. Plain quads draw backgrounds,
 * selection, cursor and underline, and textured quads draw glyphs from the font cache's atlas
 * pages. Each instance samples only the page named by Atlas and skips glyphs on other pages. Only
 * the page-0 instance draws plain quads, and only an instance whose FirstRow is 0 clears the area
 * and draws the footer. Callers set the fields, then call Refresh to rebuild the mesh and
 * material.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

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
        /// <summary>
        /// These are linear cell indices (row times columns plus column) and may come in either
        /// order; a negative start means no selection.
        /// </summary>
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

            // Only the instance for page 0 and row 0 clears the rectangle to black and draws a
            // 4-unit strip along the top; y runs negative downward from the top edge.
            if (Atlas == 0 && FirstRow == 0)
            {
                Quad(mesh, 0, -rectTransform.rect.height, rectTransform.rect.width, 0,
                    new Color32(0, 0, 0, 255));
                Quad(mesh, 0, -4, rectTransform.rect.width, 0, new Color32(0, 255, 96, 255));
            }
            if (FirstRow == 0) Text(mesh, Footer, Left, -rectTransform.rect.height + height + 4, new Color32(131, 209, 151, 255));
            var start = Mathf.Min(SelectionStart, SelectionEnd);
            var end = Mathf.Max(SelectionStart, SelectionEnd);
            // Rows stop at LastRow or at the last snapshot row that still fits after shifting by
            // RowOffset, whichever comes first.
            for (var y = FirstRow; y < Math.Min(LastRow, Snapshot.Rows - RowOffset); y++)
                for (var x = 0; x < Snapshot.Columns; x++)
                {
                    var index = y * Snapshot.Columns + x;
                    var cell = Snapshot.Cells[index];
                    var left = Left + x * width;
                    var top = -Top - (y + RowOffset) * height;
                    // Min and max make the range independent of order: SelectionStart 12 and
                    // SelectionEnd 5 select indices 5 through 12 inclusive.
                    var selected = start >= 0 && index >= start && index <= end;
                    var cursorCell = CursorShown && x == Snapshot.X && y == Snapshot.Y;
                    var foreground = Rgb(cell.Style.VisibleForeground);
                    var background = Rgb(cell.Style.VisibleBackground);
                    if (cursorCell) (foreground, background) = (background, foreground);
                    if (selected) background = new Color(0.15f, 0.3f, 0.5f);
                    // Black backgrounds are skipped because the row-0 clear already painted black,
                    // unless the cell is selected or under the cursor.
                    if (Atlas == 0 && (background != Color.black || selected || cursorCell))
                        Quad(mesh, left, top - height, left + width, top, background);
                    // Continuation cells belong to the wide character on their left, which is
                    // drawn with a double-width span instead.
                    if (!cell.Continuation && cell.Text != null && cell.Text != " ")
                        DrawCell(mesh, cell.Text, left, top,
                            x + 1 < Snapshot.Columns && Snapshot.Cells[index + 1].Continuation ? 2 * width : width,
                            foreground, cell.Style.Bold, cell.Style.Italic);
                    if (Atlas == 0 && cell.Style.Underline) Quad(mesh, left, top - height, left + width, top - height + 1, foreground);
                }
        }

        void Text(VertexHelper mesh, string text, float x, float y, Color32 color)
        {
            // Draws one UTF-16 char per cell, and only as many whole cells as fit before the right
            // edge: width 800, x 10 and cell width 9 allow 87.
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
                // A surrogate pair is merged into one code point, and the index skips its low
                // half.
                if (char.IsHighSurrogate(text[textIndex]) && textIndex + 1 < text.Length && char.IsLowSurrogate(text[textIndex + 1]))
                    codePoint = (uint)char.ConvertToUtf32(text[textIndex], text[++textIndex]);
                var character = FontCache.Glyph(codePoint, out var atlas);
                if (character == null) continue;
                var glyph = character.glyph;
                var metrics = glyph.metrics;
                var rectangle = glyph.glyphRect;
                var combining = category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark;
                var quadLeft = x + (combining ? advance : 0) + metrics.horizontalBearingX;
                var quadTop = y - FontCache.Baseline + metrics.horizontalBearingY;
                // Combining marks are placed at the advance of the preceding base glyph. The
                // advance is updated before the page check, so marks stay aligned even when their
                // base glyph is on another page.
                if (!combining) advance = metrics.horizontalAdvance;
                if (atlas != Atlas) continue;
                var quadRight = quadLeft + metrics.width;
                var quadBottom = quadTop - metrics.height;
                // Clips the glyph to the cell box, from x to x plus span and from y down one cell
                // height, and shifts the UVs by the clipped amount so the glyph is not stretched.
                float left = Mathf.Max(x, quadLeft), right = Mathf.Min(x + span, quadRight),
                    bottom = Mathf.Max(y - FontCache.Height, quadBottom), top = Mathf.Min(y, quadTop);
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
        /// Unpacks 0xRRGGBB: 0x3366CC gives red 0x33, green 0x66 and blue 0xCC, always opaque.
        /// </summary>
        static Color Rgb(int c) => new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
        static void Quad(VertexHelper mesh, float l, float b, float r, float t, Color color,
                         bool textured = false, Vector2 uv0 = default, Vector2 uv1 = default, float shear = 0)
        {
            var start = mesh.currentVertCount;
            var v = UIVertex.simpleVert;
            v.color = color;
            v.uv1 = new Vector2(textured ? 1 : 0, 0);  // plain/glyph decision; see shader
            // Vertices run bottom-left, bottom-right, top-right, top-left; shear moves only the
            // top edge to the right, which slants italic glyphs.
            v.position = new Vector3(l, b); v.uv0 = uv0; mesh.AddVert(v);
            v.position = new Vector3(r, b); v.uv0 = new Vector2(uv1.x, uv0.y); mesh.AddVert(v);
            v.position = new Vector3(r + shear, t); v.uv0 = uv1; mesh.AddVert(v);
            v.position = new Vector3(l + shear, t); v.uv0 = new Vector2(uv0.x, uv1.y); mesh.AddVert(v);
            mesh.AddTriangle(start, start + 1, start + 2);
            mesh.AddTriangle(start + 2, start + 3, start);
        }
    }
}
