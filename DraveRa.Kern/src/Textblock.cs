namespace DraveRa.Kern;

/// <summary>Ein zusammenhängend gesetzter Textblock, mehrere Zeilen untereinander.</summary>
public sealed record Textblock(IReadOnlyList<Textzeile> Zeilen)
{
	/// <summary>Der ganze Textblock, mit Zeilenumbruch zwischen den Zeilen.</summary>
	public string Text => string.Join("\n", Zeilen.Select(z => z.Text));

	/// <summary>Das Feld, das alle Zeilen des Textblocks umschließt.</summary>
	public Rechteck Feld => Zeilen.Select(z => z.Feld).Aggregate((a, b) =>
		Rechteck.AusPunkten(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
			Math.Max(a.Rechts, b.Rechts), Math.Max(a.Unten, b.Unten)));

	/// <summary>Abstand der Zeilen voneinander, 1/72-Zoll-Einheiten. Aus der Höhe der Schrift, wenn nur eine Zeile da ist.</summary>
	public double Zeilenabstand => Zeilen.Count >= 2
		? (Zeilen[^1].Grundlinie - Zeilen[0].Grundlinie) / (Zeilen.Count - 1)
		: Zeilen[0].Groesse * 1.2;
}
