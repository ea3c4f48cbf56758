using DraveRa.Kern.Pdfium;

namespace DraveRa.Kern;

/// <summary>Eine Wortfolge, die in der einen Fassung hinzugekommen, in der anderen entfallen ist.</summary>
public sealed record Unterschied(int Seite, Aenderung Art, string Text);

/// <summary>
/// Vergleich zweier PDFs auf Wortebene, Seite für Seite. Der Text kommt aus dem Renderer; verglichen wird
/// die Wortfolge in der Reihenfolge des Dokuments – gleiches Wort an anderer Stelle gilt als entfallen und
/// hinzugekommen.
/// </summary>
public static class Vergleich
{
	public static List<Unterschied> Vergleichen(byte[] alt, byte[] neu) {
		using var altDok = PdfiumDokument.Oeffnen(alt);
		using var neuDok = PdfiumDokument.Oeffnen(neu);
		var unterschiede = new List<Unterschied>();
		int seiten = Math.Max(altDok.Seitenzahl, neuDok.Seitenzahl);
		for (int s = 0; s < seiten; s++) {
			// A page missing from one document counts as empty, so all its words show as removed
			// or added.
			var altText = s < altDok.Seitenzahl ? Woerter(altDok.Text(s)) : [];
			var neuText = s < neuDok.Seitenzahl ? Woerter(neuDok.Text(s)) : [];
			foreach (var (art, wort) in Diff(altText, neuText))
				unterschiede.Add(new(s, art, wort));
		}
		return unterschiede;
	}

	/// <summary>
	/// Splits on any whitespace, so changes in spacing or line breaks are not reported.
	/// </summary>
	static string[] Woerter(string t) => t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

	/// <summary>
	/// Längste gemeinsame Wortfolge; zwischen zwei gleichen Wörtern wird Entfallenes zu einem Weg-Eintrag,
	/// Hinzugekommenes zu einem Neu-Eintrag zusammengefasst.
	/// </summary>
	internal static List<(Aenderung, string)> Diff(string[] a, string[] b) {
		// Gleich am Anfang
		int n = 0;
		while (n < a.Length && n < b.Length && a[n] == b[n]) n++;
		// Gleich am Ende
		int m = 0;
		while (m < a.Length - n && m < b.Length - n && a[a.Length - 1 - m] == b[b.Length - 1 - m]) m++;
		// Prefix and suffix never overlap, because the suffix scan is limited to what the prefix
		// left.
		var mitte = a[n..(a.Length - m)];
		var mitteN = b[n..(b.Length - m)];
		var ergebnis = new List<(Aenderung, string)>();
		// Sehr große Unterschiede: die Vergleichstabelle kostet zu viel Zeit und Speicher
		if ((long)mitte.Length * mitteN.Length > 9_000_000) {
			if (mitte.Length > 0) ergebnis.Add((Aenderung.Weg, string.Join(' ', mitte)));
			if (mitteN.Length > 0) ergebnis.Add((Aenderung.Neu, string.Join(' ', mitteN)));
			return ergebnis;
		}
		// Längste gemeinsame Folge in der Mitte
		int[,] tabelle = new int[mitte.Length + 1, mitteN.Length + 1];
		// tabelle[i,k] is the length of the common subsequence of the suffixes from i and k; the
		// extra last row and column stay 0.
		for (int i = mitte.Length - 1; i >= 0; i--)
			for (int k = mitteN.Length - 1; k >= 0; k--)
				tabelle[i, k] = mitte[i] == mitteN[k] ? tabelle[i + 1, k + 1] + 1 : Math.Max(tabelle[i + 1, k], tabelle[i, k + 1]);
		var weg = new System.Text.StringBuilder();
		var neu = new System.Text.StringBuilder();
		void Dazu(System.Text.StringBuilder sb, string w) { if (sb.Length > 0) sb.Append(' '); sb.Append(w); }
		void Abschliessen() {
			if (weg.Length > 0) { ergebnis.Add((Aenderung.Weg, weg.ToString())); weg.Clear(); }
			if (neu.Length > 0) { ergebnis.Add((Aenderung.Neu, neu.ToString())); neu.Clear(); }
		}
		int i0 = 0, k0 = 0;
		while (i0 < mitte.Length || k0 < mitteN.Length) {
			if (i0 < mitte.Length && k0 < mitteN.Length && mitte[i0] == mitteN[k0]) { Abschliessen(); i0++; k0++; continue; }
			// On a tie, the new word is taken first. A group is always emitted as removal then
			// addition.
			if (k0 < mitteN.Length && (i0 == mitte.Length || tabelle[i0, k0 + 1] >= tabelle[i0 + 1, k0])) Dazu(neu, mitteN[k0++]);
			else Dazu(weg, mitte[i0++]);
		}
		Abschliessen();
		return ergebnis;
	}
}

/// <summary>Neu: nur im offenen PDF; Weg: nur im anderen.</summary>
public enum Aenderung { Weg, Neu }
