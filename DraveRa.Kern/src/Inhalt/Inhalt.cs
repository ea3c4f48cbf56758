/*
 * Models PDF object values as a closed set of records deriving from Wert, and represents each
 * content-stream instruction as an Anweisung: an operator, its operand values, and an optional
 * inline image.
 */
namespace DraveRa.Kern.Inhalt;

// ─────────────────────────────────────────────
//  PDF-Datenobjekte
// ─────────────────────────────────────────────

/// Ein PDF-Objektwert (§7.3).
public abstract record Wert;

public sealed record Zahl(double W, string Text) : Wert
{
    // Der originale Token-Text bleibt neben dem Zahlenwert erhalten.
    public static Zahl Von(double w) => new(w, PdfZahl.T(w));
}

public sealed record Name(string N) : Wert;

public sealed record Zeichenkette(byte[] Bytes) : Wert;

public sealed record Liste(List<Wert> Werte) : Wert;

/// <summary>
/// Entries are kept as a list of pairs, so key order is preserved and a repeated key is stored
/// again rather than replaced.
/// </summary>
public sealed record Woerterbuch(List<(Name, Wert)> Eintraege) : Wert;

public sealed record Wahrheit(bool W) : Wert;

public sealed record Nichts : Wert;

// ─────────────────────────────────────────────
//  Inhalts-Strom
// ─────────────────────────────────────────────

/// <summary>Inline-Bild: das Wörterbuch nach „BI", die Rohdaten nach „ID".</summary>
public sealed record InlineBild(Woerterbuch Eintraege, byte[] Daten);

public sealed class Anweisung
{
    public string Op { get; }
    public List<Wert> Operanden { get; }
    public InlineBild? Bild { get; }

    public Anweisung(string op, List<Wert> operanden, InlineBild? bild = null)
        => (Op, Operanden, Bild) = (op, operanden, bild);

    /// <summary>
    /// Reads operand i as a number and falls back to 0 when the index is past the end or the
    /// operand is not a Zahl; for example, Z(2) on an instruction with two operands returns 0.
    /// </summary>
    public double Z(int i) => i < Operanden.Count && Operanden[i] is Zahl z ? z.W : 0;

    /// <summary>
    /// Only the operator name is shown, without operands.
    /// </summary>
    public override string ToString() => Op;
}
