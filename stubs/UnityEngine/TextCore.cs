// Stand-in for Unity's TextCore package (not the package itself): font assets with no rasteriser.
// Every code point is present with fixed metrics taken from the point size, and glyph cells are
// packed into atlas pages of the given size, a new page opening when one is full.
using System.Collections.Generic;
using System.IO;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
    }

    public struct GlyphMetrics
    {
        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    public struct GlyphRect
    {
        public int x { get; set; }
        public int y { get; set; }
    }

    public sealed class Glyph
    {
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public int atlasIndex { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}

namespace UnityEngine.TextCore.Text
{
    public enum AtlasPopulationMode { Dynamic }

    public sealed class Character
    {
        public Glyph glyph { get; set; }
    }

    public sealed class FontAsset : Object
    {
        readonly List<Texture2D> pages = new List<Texture2D>();
        readonly int atlasWidth, atlasHeight, padding;
        readonly GlyphMetrics metrics;
        int used;

        FontAsset(string name, int pointSize, int padding, int atlasWidth, int atlasHeight, bool multiAtlas)
        {
            this.name = name;
            this.padding = padding;
            this.atlasWidth = atlasWidth;
            this.atlasHeight = atlasHeight;
            isMultiAtlasTexturesEnabled = multiAtlas;
            // Line height and ascent are fixed fractions of the point size in this stub; Unity
            // reads both from the font face.
            faceInfo = new FaceInfo { lineHeight = Mathf.Ceil(pointSize * 1.25f), ascentLine = pointSize * 0.8f };
            metrics = new GlyphMetrics
            {
                width = Mathf.Ceil(pointSize * 0.6f), height = faceInfo.lineHeight,
                horizontalBearingY = faceInfo.ascentLine, horizontalAdvance = pointSize * 0.6f
            };
            material = new Material(null) { name = name + " Atlas Material" };
            pages.Add(new Texture2D(atlasWidth, atlasHeight));
        }

        public static FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
        {
            // The render mode and population mode are ignored in this stub; Unity uses them to
            // decide how glyphs are rendered and added to the atlas.
            return font == null ? null : new FontAsset(font.name, samplingPointSize, atlasPadding, atlasWidth, atlasHeight, enableMultiAtlasSupport);
        }

        public static FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            // Only the file's existence is checked and the face index is ignored, whereas Unity
            // loads the given face from the file and gives null when it cannot.
            return File.Exists(fontFilePath)
                ? new FontAsset(Path.GetFileNameWithoutExtension(fontFilePath), samplingPointSize, atlasPadding, atlasWidth, atlasHeight, false)
                : null;
        }

        public bool isMultiAtlasTexturesEnabled { get; set; }
        public FaceInfo faceInfo { get; }
        public Dictionary<uint, Character> characterLookupTable { get; } = new Dictionary<uint, Character>();
        public int atlasTextureCount => pages.Count;
        public Texture2D[] atlasTextures => pages.ToArray();
        public Material material { get; }

        /// <summary>Adds each code point in the next free cell; with the pages full and no multi-atlas support the rest are missing.</summary>
        public bool TryAddCharacters(uint[] unicodes, out uint[] missingUnicodes, bool includeFontFeatures)
        {
            // Every glyph gets the same cell in this stub, the fixed glyph size plus padding on
            // each side, while Unity packs each glyph by its own rendered size.
            int cellWidth = (int)metrics.width + 2 * padding, cellHeight = (int)metrics.height + 2 * padding;
            int across = atlasWidth / cellWidth, perPage = across * (atlasHeight / cellHeight);
            var missing = new List<uint>();
            foreach (uint unicode in unicodes)
            {
                if (characterLookupTable.ContainsKey(unicode)) continue;
                if (used == perPage * pages.Count)
                {
                    if (!isMultiAtlasTexturesEnabled || perPage == 0) { missing.Add(unicode); continue; }
                    pages.Add(new Texture2D(atlasWidth, atlasHeight));
                }
                int slot = used % perPage;
                var rect = new GlyphRect { x = slot % across * cellWidth + padding, y = slot / across * cellHeight + padding };
                characterLookupTable.Add(unicode, new Character { glyph = new Glyph { metrics = metrics, glyphRect = rect, atlasIndex = used / perPage } });
                used++;
            }
            missingUnicodes = missing.ToArray();
            return missing.Count == 0;
        }
    }
}
