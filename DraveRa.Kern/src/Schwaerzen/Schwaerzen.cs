/*
 * Reads a PDF font dictionary into a Schriftinfo that gives each character code's advance width
 * and the font's top and bottom extent, all as fractions of the font size. Lade picks the reader
 * by /Subtype. Fonts that cannot be measured come back as an instance with Unterstuetzt false and
 * a Grund text, rather than as an exception. Codes splits a string's bytes into codes, using one
 * or two bytes per code as ZweiByte decides. Breite then gives each code's width. SchwaerzErgebnis
 * holds the output PDF with the page lists and per-page reasons.
 */
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace DraveRa.Kern.Schwaerzen;

/// <summary>
/// Ergebnis einer Schwärzung: das neue PDF, die genau geschwärzten Seiten,
/// die als Bild geschwärzten Seiten und die Gründe je Seite.
/// </summary>
public sealed record SchwaerzErgebnis(
    byte[] Pdf,
    IReadOnlyList<int> Genau,
    IReadOnlyList<int> AlsBild,
    IReadOnlyDictionary<int, string> Gruende);

internal sealed class Schriftinfo
{
    /// <summary>
    /// Shared result for a missing font dictionary, returned by Lade when it receives null.
    /// </summary>
    public static readonly Schriftinfo Fehlt = new() { Unterstuetzt = false, Grund = "Schrift fehlt" };

    public bool ZweiByte { get; private init; }
    public bool Unterstuetzt { get; private init; } = true;
    public string Grund { get; private init; } = "";
    /// <summary>
    /// Without a width table every code counts as half the font size wide; each reader below
    /// replaces this.
    /// </summary>
    private Func<int, double> _breite = _ => 0.5;
    /// <summary>
    /// Defaults of 0.75 and -0.22 font sizes are used whenever the font gives no usable heights.
    /// </summary>
    public double Oben { get; private init; } = 0.75;
    public double Unten { get; private init; } = -0.22;

    public double Breite(int code) => _breite(code);

    /// <summary>
    /// Liefert die Schriftcodes einer Zeichenkette mit Startstelle und Länge in
    /// Byte. Zusammengesetzte Schriften verwenden zwei Byte je Code, die übrigen
    /// eines.
    /// </summary>
    public IEnumerable<(int code, int start, int breite)> Codes(byte[] s)
    {
        if (ZweiByte)
        {
            // Pairs form big-endian codes, so bytes 01 02 03 give code 0x0102 at start 0 with
            // length 2.
            for (var i = 0; i + 1 < s.Length; i += 2)
                yield return (s[i] << 8 | s[i + 1], i, 2);
            // A trailing odd byte still becomes its own one-byte code, so the codes cover every
            // byte of the string.
            if (s.Length % 2 == 1) yield return (s[^1], s.Length - 1, 1);
        }
        else
        {
            for (var i = 0; i < s.Length; i++)
                yield return (s[i], i, 1);
        }
    }

    public static Schriftinfo Lade(PdfDictionary? f)
    {
        if (f is null) return Fehlt;
        // NameVon returns the name with its leading slash, so the switch compares values like
        // "/Type0".
        var art = PdfHilfe.NameVon(f.Elements["/Subtype"]);
        try
        {
            return art switch
            {
                "/Type0" => Zusammengesetzt(f),
                "/Type3" => Typ3(f),
                "/Type1" or "/MMType1" or "/TrueType" => Einfach(f),
                _ => new Schriftinfo { Unterstuetzt = false, Grund = "Schrifttyp " + art },
            };
        }
        catch (Exception ex) when (ex is InvalidCastException or ArgumentException
            or IndexOutOfRangeException or NullReferenceException)
        {
            // Only these cast, argument, index and null errors from malformed dictionaries are
            // turned into an unsupported font; other exceptions propagate.
            return new Schriftinfo { Unterstuetzt = false, Grund = "Schrift unlesbar" };
        }
    }

    private static (double oben, double unten) Hoehen(PdfDictionary? beschreibung)
    {
        if (beschreibung is null) return (0.75, -0.22);
        // Descriptor metrics are in thousandths, so an /Ascent of 900 becomes 0.9.
        var oben = PdfHilfe.Zahl(beschreibung.Elements["/Ascent"], 750) / 1000;
        var unten = PdfHilfe.Zahl(beschreibung.Elements["/Descent"], -220) / 1000;
        // Implausible values fall back to the defaults, for example an ascent of 0.1 or a positive
        // descent.
        if (oben is <= 0.2 or > 1.5) oben = 0.75;
        if (unten is >= 0 or < -0.8) unten = -0.22;
        return (oben, unten);
    }

    private static Schriftinfo Einfach(PdfDictionary f)
    {
        var beschreibung = PdfHilfe.Woerterbuch(f.Elements["/FontDescriptor"]);
        var (oben, unten) = Hoehen(beschreibung);
        // Only a non-empty /Widths array is used; otherwise the width comes from the font name.
        if (PdfHilfe.Feld(f.Elements["/Widths"]) is { Elements.Count: > 0 } w)
        {
            var erstes = (int)PdfHilfe.Zahl(f.Elements["/FirstChar"]);
            var daten = w.Elements.Select(e => PdfHilfe.Zahl(e)).ToArray();
            var fehlt = PdfHilfe.Zahl(beschreibung?.Elements["/MissingWidth"]);
            // Widths are indexed from /FirstChar: with FirstChar 32, code 65 reads entry 33
            // divided by 1000, and codes outside the table use /MissingWidth.
            return new Schriftinfo
            {
                _breite = c => (c - erstes >= 0 && c - erstes < daten.Length ? daten[c - erstes] : fehlt) / 1000,
                Oben = oben, Unten = unten,
            };
        }
        var name = PdfHilfe.NameVon(f.Elements["/BaseFont"]) ?? "";
        // Courier fonts get a fixed width of 0.6 for every code.
        if (name.Contains("Courier", StringComparison.OrdinalIgnoreCase))
            return new Schriftinfo { _breite = _ => 0.6, Oben = oben, Unten = unten };

        // Any other font without widths is measured with the Helvetica table, using only the low
        // byte of the code.
        return new Schriftinfo { _breite = c => Helvetica.Breite((byte)c) / 1000.0, Oben = oben, Unten = unten };
    }

    private static Schriftinfo Zusammengesetzt(PdfDictionary f)
    {
        var kodierung = PdfHilfe.Aufloesen(f.Elements["/Encoding"]);
        // Only Identity-H is accepted; there each two-byte code is used directly as the key into
        // the /W widths.
        if (kodierung is not PdfName { Value: "/Identity-H" })
            return new Schriftinfo
            {
                Unterstuetzt = false,
                Grund = "Kodierung " + (kodierung is PdfName n ? n.Value : "eingebettet"),
            };
        var unter = PdfHilfe.Feld(f.Elements["/DescendantFonts"]);
        var andere = unter is { Elements.Count: > 0 } ? PdfHilfe.Woerterbuch(unter.Elements[0]) : null;
        // Without a descendant font dictionary no widths exist, so the font is reported
        // unsupported.
        if (andere is null) return new Schriftinfo { Unterstuetzt = false, Grund = "CID-Schrift fehlt" };

        // /DW is the width for codes not listed in /W, defaulting to 1000.
        var standard = PdfHilfe.Zahl(andere.Elements["/DW"], 1000);
        var breiten = new Dictionary<int, double>();
        if (PdfHilfe.Feld(andere.Elements["/W"]) is { } w)
        {
            var eintraege = w.Elements.Select(PdfHilfe.Aufloesen).ToList();
            // /W mixes two forms: "start [w1 w2 …]" and "first last w"; for example [1 [500 600]
            // 10 12 300] gives 1→500, 2→600 and 10 to 12→300.
            for (var i = 0; i < eintraege.Count;)
            {
                var von = (int)PdfHilfe.Zahl(eintraege[i]);
                if (i + 1 < eintraege.Count && eintraege[i + 1] is PdfArray liste)
                {
                    for (var j = 0; j < liste.Elements.Count; j++) breiten[von + j] = PdfHilfe.Zahl(liste.Elements[j]);
                    i += 2;
                }
                else if (i + 2 >= eintraege.Count) break;
                else
                {
                    var bis = (int)PdfHilfe.Zahl(eintraege[i + 1]); var b = PdfHilfe.Zahl(eintraege[i + 2]);
                    // A single range fills at most 70,000 codes.
                    for (var c = von; c <= bis && c - von < 70_000; c++) breiten[c] = b;
                    i += 3;
                }
            }
        }

        var (oben, unten) = Hoehen(PdfHilfe.Woerterbuch(andere.Elements["/FontDescriptor"]));
        return new Schriftinfo
        {
            ZweiByte = true,
            _breite = c => (breiten.TryGetValue(c, out var b) ? b : standard) / 1000,
            Oben = oben,
            Unten = unten,
        };
    }

    private static Schriftinfo Typ3(PdfDictionary f)
    {
        var mx = PdfHilfe.Feld(f.Elements["/FontMatrix"]);
        // Entries 0 and 3 of the font matrix scale glyph space to text space horizontally and
        // vertically, with 0.001 when no six-entry matrix is present.
        var a = mx?.Elements is { Count: 6 } ? PdfHilfe.Zahl(mx.Elements[0], 0.001) : 0.001;
        var d = mx?.Elements is { Count: 6 } ? PdfHilfe.Zahl(mx.Elements[3], 0.001) : 0.001;
        // Gedrehte oder schräge Schriftmatrizen werden nicht unterstützt.
        if (mx?.Elements is { Count: 6 } && (Math.Abs(PdfHilfe.Zahl(mx.Elements[1])) > 1e-9 ||
                                             Math.Abs(PdfHilfe.Zahl(mx.Elements[2])) > 1e-9))
            return new Schriftinfo { Unterstuetzt = false, Grund = "schräge Type3-Schrift" };
        var w = PdfHilfe.Feld(f.Elements["/Widths"]);
        var erstes = (int)PdfHilfe.Zahl(f.Elements["/FirstChar"]);
        // Type3 widths are in glyph space, so they are multiplied by a; codes outside the table
        // get width 0.
        var breiten = w?.Elements.Select(e => PdfHilfe.Zahl(e)).ToArray() ?? [];
        var (oben, unten) = (0.75, -0.22);
        if (PdfHilfe.Feld(f.Elements["/FontBBox"]) is { Elements.Count: 4 } box)
        {
            // The box's lower and upper y values are scaled by d into text space.
            var u = PdfHilfe.Zahl(box.Elements[1]) * d;
            var o = PdfHilfe.Zahl(box.Elements[3]) * d;
            // The box replaces the default heights only if its scaled height exceeds 0.01.
            if (o > u && o - u > 0.01) { oben = Math.Max(u, o); unten = Math.Min(u, o); }
        }
        return new Schriftinfo
        {
            _breite = c => (c - erstes >= 0 && c - erstes < breiten.Length ? breiten[c - erstes] : 0) * a,
            Oben = oben,
            Unten = unten,
        };
    }
}
