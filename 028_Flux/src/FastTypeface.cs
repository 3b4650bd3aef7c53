using System.Windows;
using System.Windows.Media;

namespace Flux {
	/// <summary>
	/// A glyph typeface with the character-to-glyph lookups cached, making glyph runs for the
	/// styled text editor.
	/// </summary>
	public class FastTypeface {
		public readonly GlyphTypeface GTF;
		readonly Dictionary<char, (ushort glyph, double advance)> mCache = new Dictionary<char, (ushort, double)>();

		public FastTypeface(FontFamily family, FontStyle style, FontWeight weight) {
			var tf = new Typeface(family, style, weight, FontStretches.Normal);
			if (!tf.TryGetGlyphTypeface(out GTF))
				new Typeface(new FontFamily("Segoe UI"), style, weight, FontStretches.Normal).TryGetGlyphTypeface(out GTF);
		}

		(ushort, double) Lookup(char ch) {
			if (!mCache.TryGetValue(ch, out var r)) {
				if (!GTF.CharacterToGlyphMap.TryGetValue(ch, out ushort g))
					GTF.CharacterToGlyphMap.TryGetValue('?', out g);
				mCache[ch] = r = (g, GTF.AdvanceWidths[g]);
			}
			return r;
		}

		/// <summary>Glyph run of text at size (em height) starting at origin; width is its advance.</summary>
		public GlyphRun MakeGlyphRun(string text, double size, Point origin, out double width) {
			var glyphs = new ushort[text.Length];
			var advances = new double[text.Length];
			width = 0;
			for (int i = 0; i < text.Length; i++) {
				var (g, adv) = Lookup(text[i]);
				glyphs[i] = g;
				advances[i] = adv * size;
				width += advances[i];
			}
			return new GlyphRun(GTF, 0, false, size, glyphs, origin, advances, null, null, null, null, null, null);
		}
	}
}
