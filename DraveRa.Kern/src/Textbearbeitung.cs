using DraveRa.Kern.Pdfium;
using DraveRa.Kern.Schwaerzen;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DraveRa.Kern;

/// <summary>
/// Zeilen und Textblöcke in einer bestehenden Seite finden und ändern.
/// </summary>
public static class Textbearbeitung
{
	// ===================================================================================
	// Lesen, mit Schrift, Größe, Farbe und Lage je Zeile
	// ===================================================================================

	/// <summary>
	///   Die Zeilen einer Seite, die als Text darauf sichtbar sind.
	/// </summary>
	/// <returns>Die Zeilen einer Seite, mit Schrift, Größe, Farbe und Lage je Zeile.</returns>
	public static IReadOnlyList<Textzeile> Zeilen(byte[] pdf, int seite)
	{
		using var d = PdfiumDokument.Oeffnen(pdf);
		return Zeilen(d, seite);
	}

	internal static List<Textzeile> Zeilen(PdfiumDokument d, int seite)
	{
		var ansicht = d.NachAnsicht(seite);
		var aus = new List<Textzeile>();
		var aktuell = new List<(ZeichenDetail D, Rechteck Feld, double X, double Y, double Winkel, double Entlang, double Quer)>();

		void Abschliessen()
		{
			while (aktuell.Count > 0 && aktuell[^1].D.Unicode == ' ') aktuell.RemoveAt(aktuell.Count - 1);
			while (aktuell.Count > 0 && aktuell[0].D.Unicode == ' ') aktuell.RemoveAt(0);
			// Spaces, control characters and generated characters stay in the text, but do not
			// count toward the box, font or size. A line made only of them is dropped.
			var echte = aktuell.Where(z => !z.D.Erzeugt && z.D.Unicode > ' ').ToList();
			if (echte.Count > 0)
			{
				// Zero, surrogates and values above 0x10FFFF become '?', since ConvertFromUtf32
				// throws on them.
				var text = string.Concat(aktuell.Select(z =>
					char.ConvertFromUtf32(z.D.Unicode is > 0 and <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF) ? z.D.Unicode : '?')));
				var felder = echte.Select(z => z.Feld).ToList();
				var feld = Rechteck.AusPunkten(felder.Min(f => f.X), felder.Min(f => f.Y), felder.Max(f => f.Rechts), felder.Max(f => f.Unten));
				// Schrift, Schnitt und Farbe kommen vom ersten Zeichen der häufigsten Schrift,
				// die Größe ist der Median der dargestellten Zeichen.
				var info = echte.GroupBy(z => (Schrift: z.D.Schrift, Fett: z.D.Fett, Kursiv: z.D.Kursiv))
					.OrderByDescending(g => g.Count()).First().First().D;
				// With an even count this picks the upper of the two middle sizes: index 2 of 4.
				var groesse = echte.Select(z => z.D.Groesse).OrderBy(g => g).ElementAt(echte.Count / 2);
				var erstes = aktuell[0];
				aus.Add(new Textzeile(text, feld, erstes.X, erstes.Y, erstes.Winkel, echte.Average(z => z.Quer), erstes.Entlang, groesse,
					new Farbe(info.R, info.G, info.B), info.Schrift, info.Fett, info.Kursiv, felder));
			}
			aktuell.Clear();
		}

		foreach (var z in d.Details(seite))
		{
			// These codes close the running line and are never stored in it.
			if (z.Unicode is 2 or 10 or 13 or 0xFFFE) { Abschliessen(); continue; }
			var (x, y) = ansicht.Abbilden(z.X, z.Y);
			var zeichen = ansicht.Abbilden(z.Links, z.Unten);
			var oben = ansicht.Abbilden(z.Rechts, z.Oben);
			var feld = Rechteck.AusPunkten(Math.Min(zeichen.X, oben.X), Math.Min(zeichen.Y, oben.Y),
				Math.Max(zeichen.X, oben.X), Math.Max(zeichen.Y, oben.Y));
			// Die Richtung der Glyphengrundlinie in Ansichtskoordinaten, auf 0,1 Grad gerundet.
			double angRad = z.Winkel;
			double nachNordX = ansicht.A * Math.Cos(angRad) + ansicht.C * Math.Sin(angRad);
			double nachNordY = ansicht.B * Math.Cos(angRad) + ansicht.D * Math.Sin(angRad);
			double nx = nachNordX;
			double dn = Math.Round(Math.Atan2(-nachNordY, nx) * 180.0 / Math.PI, 1);
			double rad = dn * Math.PI / 180.0;
			double cos = Math.Cos(rad), sin = Math.Sin(rad);
			// Lage entlang und quer zur Schriftrichtung.
			double entlang = x * cos - y * sin;
			double quer = x * sin + y * cos;
			if (aktuell.Count > 0)
			{
				var vorher = aktuell[^1];
				// Eine neue Zeile beginnt bei anderem Winkel, anderer Grundlinie oder einem zu
				// großen Sprung entlang der Schrift, jeweils im Verhältnis zur Schriftgröße.
				double groesste = Math.Max(1.0, Math.Max(z.Groesse, vorher.D.Groesse));
				// With size 10, a new line starts at an angle change over 2°, a baseline shift
				// over 4, a step back over 5 or a jump forward over 50. The floor of 1 keeps the
				// thresholds above zero when the size is 0.
				bool neu = Math.Abs(dn - vorher.Winkel) > 2.0 || Math.Abs(quer - vorher.Quer) > groesste * 0.4 ||
					entlang < vorher.Entlang - groesste * 0.5 || entlang - vorher.Entlang > groesste * 5;
				if (neu) Abschliessen();
			}
			aktuell.Add((z, feld, x, y, dn, entlang, quer));
		}
		Abschliessen();
		return aus;
	}

	/// <summary>
	///   Die Absätze einer Seite, zusammengefügt aus ihren Zeilen. Aufeinanderfolgende
	///   Zeilen gehören zusammen, wenn Winkel, Größe, Schrift und Anfang passen und der
	///   Zeilenabstand zwischen 0,9 und 1,9 Schriftgrößen liegt und gleichmäßig bleibt.
	/// </summary>
	public static IReadOnlyList<Textblock> Bloecke(byte[] pdf, int seite)
	{
		var zeilen = Zeilen(pdf, seite);
		var gruppen = new List<List<Textzeile>>();
		foreach (var z in zeilen)
		{
			var letzte = gruppen.LastOrDefault();
			// Only the latest group is tried. Once a line has opened a new group, earlier groups
			// never grow.
			if (letzte is not null && letzte[^1] is var m)
			{
				var abstand = z.Grundlinie - m.Grundlinie;
				var vorstand = letzte.Count >= 2 ? m.Grundlinie - letzte[^2].Grundlinie : double.NaN;
				// With size 10, the baselines must be 9 to 19 apart, in either direction. From the
				// third line on, the gap may differ from the previous one by at most 2.5. The
				// start is compared with the group's first line.
				bool gleich = Math.Abs(z.Winkel - m.Winkel) < 1.0 && Math.Abs(z.Groesse - m.Groesse) < 0.6 &&
					Math.Abs(z.Anfang - letzte[0].Anfang) < z.Groesse * 0.8 &&
					Math.Abs(abstand) > z.Groesse * 0.9 && Math.Abs(abstand) < z.Groesse * 1.9 &&
					(letzte.Count < 2 || Math.Abs(abstand - vorstand) < z.Groesse * 0.25) &&
					z.Schrift == m.Schrift;
				if (gleich) { letzte.Add(z); continue; }
			}
			gruppen.Add(new List<Textzeile> { z });
		}
		return gruppen.Select(b => new Textblock(b.OrderBy(z => z.Grundlinie).ToList())).ToList();
	}

	// ===================================================================================
	// Ändern
	// ===================================================================================

	/// <summary>
	///   Ersetzt den erkannten Textblock durch den Neutext, an derselben Stelle und in
	///   einer ähnlichen Standardschrift. Die alten Glyphen werden entfernt und der Text
	///   neu gesetzt.
	/// </summary>
	/// <remarks>
	///   Der neue Text wird zuletzt aus der Seite zurückgelesen. Fehlt danach ein anderer
	///   Text oder steht der Neutext nicht auf der Seite, wird das Ergebnis verworfen.
	/// </remarks>
	public static byte[] BlockErsetzen(byte[] pdf, int seite, Textblock block, string neuerText)
	{
		neuerText = neuerText.Replace("\r\n", "\n").TrimEnd();
		// After the newline and trailing-space cleanup, an unchanged text returns the same array.
		if (neuerText == block.Text) return pdf;
		var alt = block.Zeilen[0];
		var schrift = Standardschriften.Aehnlich(alt.Schrift, alt.Fett, alt.Kursiv);
		// Nur Zeichen, die sich in WinAnsi setzen lassen.
		foreach (var z in neuerText)
		{
			// A character that does not survive a round trip through WinAnsi fails here, before
			// the file is touched.
			if (z != '\n' && PdfHilfe.WinAnsi.GetString(PdfHilfe.WinAnsi.GetBytes(z.ToString())) != z.ToString())
				throw new PdfFehler($"Das Zeichen «{z}» kann die App hier nicht setzen.");
		}
		using var d = PdfiumDokument.Oeffnen(pdf);
		// Die übrigen Zeilen der Seite, die nach dem Ändern noch da sein müssen.
		var andere = Zeilen(d, seite).Where(z => !block.Zeilen.Any(b => b.Feld.Schneidet(z.Feld) && b.Text == z.Text)).Select(z => z.Text).ToList();
		byte[] nachher;
		using (var dok = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify))
		{
			var seiteObj = Zeichnen.Seite(dok, seite);
			var sl = Seitenlage.Von(seiteObj);
			// Die Glyphen des Textblocks entfernen.
			var flecke = block.Zeilen.SelectMany(z => z.Zeichen.Select(r =>
				Math.Abs(Math.Sin(z.Winkel * Math.PI / 180)) > Math.Abs(Math.Cos(z.Winkel * Math.PI / 180))
					? new Rechteck(z.Feld.X + z.Feld.Breite * 0.2, r.Y + r.Hoehe * 0.2, z.Feld.Breite * 0.6, r.Hoehe * 0.6)
					: new Rechteck(r.X + r.Breite * 0.2, z.Feld.Y + z.Feld.Hoehe * 0.2, r.Breite * 0.6, z.Feld.Hoehe * 0.6)))
				.Select(sl.NachNutzerraum).ToList();
			var mit = new Seitenschwaerzer(seiteObj, flecke, true);
			var falsch = mit.Versuche();
			if (falsch is not null) throw new PdfFehler($"Dieser Text lässt sich nicht ändern ({falsch}).");
			// Eine einzelne Zeile ohne Umbruch bleibt unverändert, sonst wird auf die Breite
			// der bisherigen Zeilen umbrochen.
			List<string> zeilen;
			if (block.Zeilen.Count == 1 && !neuerText.Contains('\n')) zeilen = new List<string> { neuerText };
			else zeilen = Standardschriften.Umbrechen(schrift, neuerText, alt.Groesse,
				block.Zeilen.Count == 1 ? 0 : block.Zeilen.Max(z => Standardschriften.Breite(schrift, z.Text, z.Groesse)) + alt.Groesse);
			var schriftname = Standardschriften.Anmelden(seiteObj, schrift);
			var sb = new System.Text.StringBuilder();
			sb.Append(sl.NachNutzer.AlsPdf()).Append(" cm\n").Append(alt.Farbe.Fuellung).Append('\n');
			double angRad = alt.Winkel * Math.PI / 180.0;
			double sin = Math.Sin(angRad), cos = Math.Cos(angRad);
			// Empty lines are not drawn, but they still take a line step, so blank lines stay as
			// gaps.
			for (int i = 0; i < zeilen.Count; i++)
				if (zeilen[i].Length > 0)
					Stempel.TextZeile(sb, schriftname, alt.Groesse,
						alt.X + sin * block.Zeilenabstand * i,
						alt.Y + cos * block.Zeilenabstand * i, alt.Winkel, zeilen[i]);
			PdfHilfe.InhaltAnhaengen(seiteObj, sb.ToString());
			nachher = PdfHilfe.Speichern(dok);
		}
		// Zurücklesen: Keine andere Zeile darf fehlen, und der Neutext muß auf der Seite stehen.
		using var d2 = PdfiumDokument.Oeffnen(nachher);
		var alleNachher = Zeilen(d2, seite).Select(z => z.Text).ToList();
		var verlorenIst = andere.Where(a => !alleNachher.Contains(a)).ToList();
		var neu = string.Join(" ", alleNachher);
		// Each word only has to occur somewhere on the page, as a substring of all lines joined
		// together. Word order and position are not checked.
		var sicher = neuerText.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
			.All(w => neu.Contains(w));
		// Eine alte Zeile des Blocks darf nur noch dastehen, wenn sie auch anderswo stand
		// oder im Neutext enthalten ist.
		var doppelt = block.Zeilen.All(b => !alleNachher.Contains(b.Text) || andere.Contains(b.Text) || neuerText.Contains(b.Text));
		if (verlorenIst.Count > 0 || !sicher || !doppelt)
			throw new PdfFehler("Der Text liess sich nicht sicher ändern. Das PDF bleibt, wie es war.");
		return nachher;
	}

	/// <summary>
	///   Ersetzt jedes Vorkommen von <paramref name="suchen"/> durch
	///   <paramref name="ersetzen"/>, Zeile für Zeile, auf den angegebenen oder allen Seiten.
	/// </summary>
	/// <returns>Das geänderte PDF und die Zahl der Ersetzungen.</returns>
	public static (byte[] Pdf, int Ersetzt) Ersetzen(byte[] pdf, string suchen, string ersetzen, IReadOnlyCollection<int>? seiten = null)
	{
		// An empty search text is rejected before anything else: CountOf would never advance on
		// it, and there would be nothing to replace.
		if (string.IsNullOrEmpty(suchen)) throw new PdfFehler("Es gibt nichts zu suchen.");
		int gesamt = 0;
		int seitenAnzahl = Seiten.Anzahl(pdf);
		foreach (var seite in seiten ?? Enumerable.Range(0, seitenAnzahl))
		{
			// Page numbers outside the document are skipped without an error.
			if (seite < 0 || seite >= seitenAnzahl) continue;
			// With a replacement that holds the search text, a rewritten line would match again. It
			// starts where the old one stood, so those places are passed over.
			var fertig = new List<(double X, double Y)>();
			bool Offen(Textzeile z) => z.Text.Contains(suchen, StringComparison.Ordinal)
				&& !fertig.Any(f => Math.Abs(f.X - z.X) < 1 && Math.Abs(f.Y - z.Y) < 1);
			// Nach jeder Änderung wird die Seite neu gelesen, höchstens 200 Mal je Seite.
			for (int runde = 0; runde < 200; runde++)
			{
				var block = Bloecke(pdf, seite).FirstOrDefault(b => b.Zeilen.Any(Offen));
				if (block is null) break;
				var zeile = block.Zeilen.First(Offen);
				int anzahl = CountOf(zeile.Text, suchen);
				// Only the matching line is rewritten, not the whole block it was found in.
				pdf = BlockErsetzen(pdf, seite, new Textblock(new[] { zeile }), zeile.Text.Replace(suchen, ersetzen, StringComparison.Ordinal));
				gesamt += anzahl;
				// Enthält der Ersatz den Suchtext selbst, würde er immer wieder gefunden.
				if (ersetzen.Contains(suchen, StringComparison.Ordinal)) fertig.Add((zeile.X, zeile.Y));
			}
		}
		return (pdf, gesamt);
	}

	private static int CountOf(string text, string teil)
	{
		int n = 0;
		// Counts matches without overlap, the same way Replace works: "aaaa" with "aa" gives 2.
		for (int i = text.IndexOf(teil, StringComparison.Ordinal); i >= 0; i = text.IndexOf(teil, i + teil.Length, StringComparison.Ordinal)) n++;
		return n;
	}
}
