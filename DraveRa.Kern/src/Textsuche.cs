using DraveRa.Kern.Pdfium;

namespace DraveRa.Kern;

/// <summary>Findet Text in einem PDF; liefert die Fundstellen als Kasten in Ansichts-Koordinaten.</summary>
public static class Textsuche
{
	/// <summary>Alle Treffer über alle Seiten hinweg. Groß- und Kleinschreibung ohne Bedeutung. Ein über
	/// mehrere Zeilen gehender Treffer wird Zeile für Zeile zusammengefasst und liefert je Zeile einen
	/// Kasten.</summary>
	public static IReadOnlyList<(int Seite, Rechteck Feld)> Finden(byte[] pdf, string suche) {
		// One entry per line of a hit, so a match wrapped over two lines gives two boxes on the
		// same page.
		var treffer = new List<(int Seite, Rechteck Feld)>();
		suche = suche.Trim();
		if (suche.Length == 0) return treffer;
		using var dok = PdfiumDokument.Oeffnen(pdf);
		for (int s = 0; s < dok.Seitenzahl; s++) {
			var zeichen = dok.Zeichen(s);
			var ansicht = dok.NachAnsicht(s);
			// Seitentext mit Zeiger je Buchstabe
			var sb = new System.Text.StringBuilder();
			var herkunft = new List<int>();
			for (int i = 0; i < zeichen.Count; i++) {
				// Line breaks become a space so a search for "a b" also matches across a wrap.
				// `herkunft` maps every UTF-16 unit back to its glyph, so a surrogate pair gives
				// two entries with the same index.
				foreach (char c in (zeichen[i].Unicode == 10 || zeichen[i].Unicode == 13 ? " " :
					char.ConvertFromUtf32(Math.Clamp(zeichen[i].Unicode, 1, 0x10FFFF)))) { sb.Append(c); herkunft.Add(i); }
			}
			string text = sb.ToString();
			// Advancing by the length of the match means hits never overlap. That length can differ
			// from the search's: a soft hyphen or another ignorable character counts for nothing.
			var vergleich = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
			for (int von = 0, p, laenge; (p = vergleich.IndexOf(text.AsSpan(von), suche, System.Globalization.CompareOptions.IgnoreCase, out laenge)) >= 0; von = p + Math.Max(laenge, 1)) {
				p += von;
				Rechteck? akt = null;
				double letzteMitte = double.NaN;
				for (int k = p; k < p + laenge; k++) {
					var z = zeichen[herkunft[k]];
					// Generated glyphs, spaces and control codes add no area to a box.
					if (z.Erzeugt || z.Unicode <= 32) continue;
					var (x1, y1) = ansicht.Abbilden(z.Links, z.Unten);
					var (x2, y2) = ansicht.Abbilden(z.Rechts, z.Oben);
					var ziel = Rechteck.AusPunkten(x1, y1, x2, y2);
					// Neue Zeile (deutliche Höhenabweichung) → bisherigen Block abschließen
					double mitte = ziel.Y + ziel.Hoehe / 2;
					// Same line while the vertical centres differ by less than 60% of the taller
					// glyph; for heights 10 and 12 the limit is 7.2.
					if (akt is { } a && !double.IsNaN(letzteMitte) && Math.Abs(mitte - letzteMitte) < Math.Max(a.Hoehe, ziel.Hoehe) * 0.6)
						akt = Rechteck.AusPunkten(Math.Min(a.X, ziel.X), Math.Min(a.Y, ziel.Y), Math.Max(a.Rechts, ziel.Rechts), Math.Max(a.Unten, ziel.Unten));
					else {
						if (akt is { } alt) treffer.Add((s, alt.Erweitert(1.5)));
						akt = ziel;
					}
					letzteMitte = mitte;
				}
				if (akt is { } akt2) treffer.Add((s, akt2.Erweitert(1.5)));
			}
		}
		return treffer;
	}
}
