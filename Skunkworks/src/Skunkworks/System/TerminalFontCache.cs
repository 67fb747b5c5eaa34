/*
 * Rasterizes a terminal font into SDF atlases whose glyphs are added on demand. It checks a
 * primary face and then any added fallbacks in order. Add places each new code point in the first
 * face that accepts it, and a box-only fallback is offered box-drawing code points only. Pages
 * lists every face's atlas textures in face order, so Glyph can return one flat page index across
 * all faces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.TextCore.Text;

namespace Skunkworks.System {
internal sealed class TerminalFontCache : IDisposable {
	public readonly FontAsset Font;
	public readonly float Width, Height, Baseline;
	public readonly int PointSize;
	/// <summary>
	/// Code points already attempted, capped at 4096; beyond that, new code points are not tried at
	/// all.
	/// </summary>
	private readonly HashSet<uint> requested = new HashSet<uint>();
	private readonly List<FontAsset> faces = new List<FontAsset>();
	private readonly HashSet<FontAsset> boxDrawingOnly = new HashSet<FontAsset>();
	public readonly List<Texture2D> Pages = new List<Texture2D>();
	public TerminalFontCache(Font source, string path, int size) {
		PointSize = size;
		// The atlas side is the next power of two above 16 times the point size, clamped to 256
		// through 2048. For example, size 20 gives 512 and size 200 gives 2048.
		int atlas = Mathf.Clamp(Mathf.NextPowerOfTwo(size * 16), 256, 2048);
		Font = path == null
			? FontAsset.CreateFontAsset(source, size, 1, GlyphRenderMode.SDFAA, atlas, atlas, AtlasPopulationMode.Dynamic, true)
			: FontAsset.CreateFontAsset(path, 0, size, 1, GlyphRenderMode.SDFAA, atlas, atlas);
		if (Font == null) throw new InvalidOperationException("Unable to rasterize terminal TTF: " + (path ?? source.name));
		Font.isMultiAtlasTexturesEnabled = true;
		faces.Add(Font);
		Add("M █▀▄▌▐░▒▓│┤┐└┴┬├─┼┘┌╗╝╚╔║═╬╣╠╦╩");
		FaceInfo info = Font.faceInfo;
		Character glyph;
		// The cell width is the rounded-up advance of the code point 0x4d, or the point size if
		// that glyph is missing.
		Width = Font.characterLookupTable.TryGetValue(0x4d, out glyph) ? Mathf.Ceil(glyph.glyph.metrics.horizontalAdvance) : size;
		Height = Mathf.Ceil(Mathf.Max(info.lineHeight, size));
		Baseline = Mathf.Ceil(info.ascentLine);
	}
	public void Add(string text) {
		List<uint> missing = new List<uint>();
		for (int i = 0; i < text.Length; i++) {
			uint cp = text[i];
			if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) cp = (uint)char.ConvertToUtf32(text[i], text[++i]);
			// Code points below 32 are skipped, and surrogate pairs count as one code point.
			if (cp >= 32 && requested.Count < 4096 && requested.Add(cp)) missing.Add(cp);
		}
		if (missing.Count == 0) return;
		uint[] remaining = missing.ToArray();
		foreach (FontAsset face in faces) {
			if (boxDrawingOnly.Contains(face)) {
				uint[] boxes = Array.FindAll(remaining, cp => IsBoxDrawing(cp));
				if (boxes.Length == 0) continue;
				face.TryAddCharacters(boxes, out uint[] notAdded, false);
				// Code points outside the box-drawing range, plus any box-drawing ones this face
				// rejected, pass on to the next face.
				List<uint> other = new List<uint>(Array.FindAll(remaining, cp => !IsBoxDrawing(cp)));
				if (notAdded != null) other.AddRange(notAdded);
				remaining = other.ToArray();
			} else {
				face.TryAddCharacters(remaining, out remaining, false);
			}
			if (remaining == null || remaining.Length == 0) break;
		}
		// Pages is rebuilt after every add because adding glyphs can create new atlas pages.
		Pages.Clear();
		foreach (FontAsset face in faces)
			for (int page = 0; page < face.atlasTextureCount; page++) Pages.Add(face.atlasTextures[page]);
	}
	public void AddFallback(string path) {
		int atlas = Mathf.Clamp(Mathf.NextPowerOfTwo(PointSize * 16), 256, 2048);
		FontAsset fallback = FontAsset.CreateFontAsset(path, 0, PointSize, 1, GlyphRenderMode.SDFAA, atlas, atlas);
		if (fallback == null) throw new InvalidOperationException("Unable to rasterize fallback TTF: " + path);
		AddFallback(fallback);
	}
	public void AddFallback(Font source, bool boxesOnly) {
		int atlas = Mathf.Clamp(Mathf.NextPowerOfTwo(PointSize * 16), 256, 2048);
		FontAsset fallback = FontAsset.CreateFontAsset(source, PointSize, 1, GlyphRenderMode.SDFAA, atlas, atlas, AtlasPopulationMode.Dynamic, true);
		if (fallback == null) throw new InvalidOperationException("Unable to rasterize bundled fallback TTF: " + source.name);
		AddFallback(fallback, boxesOnly);
	}
	private void AddFallback(FontAsset face, bool boxesOnly = false) {
		face.isMultiAtlasTexturesEnabled = true;
		faces.Add(face);
		if (boxesOnly) boxDrawingOnly.Add(face);
		// Clearing requested lets code points that earlier faces could not place be tried again,
		// now including this face.
		requested.Clear();
		Add("M █▀▄▌▐░▒▓│┤┐└┴┬├─┼┘┌╗╝╚╔║═╬╣╠╦╩");
	}
	// Returns the absolute material page, flattening faces in priority order.
	public Character Glyph(uint cp, out int page) {
		// offset is the number of pages held by earlier faces. For example, if the primary has 2
		// pages, a glyph on page 0 of the first fallback reports page 2.
		int offset = 0;
		foreach (FontAsset face in faces) {
			if ((!boxDrawingOnly.Contains(face) || IsBoxDrawing(cp)) && face.characterLookupTable.TryGetValue(cp, out Character value)) {
				page = offset + value.glyph.atlasIndex; return value;
			}
			offset += face.atlasTextureCount;
		}
		page = 0;
		// When no face has the glyph, it falls back to the primary face's 0xfffd or '?'. The
		// primary face comes first, so its atlas index needs no offset. The result is null if
		// neither exists.
		if (!Font.characterLookupTable.TryGetValue(0xfffd, out Character fallback)) Font.characterLookupTable.TryGetValue('?', out fallback);
		if (fallback != null) page = fallback.glyph.atlasIndex;
		return fallback;
	}
	private static bool IsBoxDrawing(uint cp) {
		// Code points 0x2500 through 0x257F.
		return cp >= 0x2500 && cp <= 0x257f;
	}
	public void Dispose() {
		foreach (FontAsset face in faces) {
			// Atlas textures, materials and assets are destroyed for every face, including
			// fallbacks.
			foreach (Texture2D texture in face.atlasTextures) if (texture != null) UnityEngine.Object.Destroy(texture);
			if (face.material != null) UnityEngine.Object.Destroy(face.material);
			UnityEngine.Object.Destroy(face);
		}
	}
}
}
