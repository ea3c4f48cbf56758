/*
 * Supplies metrics for the twelve built-in PDF fonts, measures and wraps text with them, adds them
 * to a page's font resources and maps any font name to the closest of them. Everything rests on
 * the order of Standardschrift: blocks of four per family (Helvetica 0, Times 4, Courier 8), with
 * bold adding 1 and italic adding 2. The >= comparisons and the arithmetic in Aehnlich depend on
 * that order. Text is measured after WinAnsi encoding, the same encoding Anmelden declares, so
 * each width is looked up by the byte that is written.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DraveRa.Kern;

/// <summary>Maße der eingebauten Schriften ohne Einbettung (1000/em)</summary>
public static class Standardschriften
{
    /// <summary>Oberkante des Großbuchstabens als Anteil der Schriftgröße, über der Grundlinie</summary>
    public static double Oberlaenge(Standardschrift s) =>
        s >= Standardschrift.Courier ? 0.629 : s >= Standardschrift.Times ? 0.683 : Helvetica.Oberlaenge;

    /// <summary>Wie tief die Unterlänge reicht, als Anteil der Schriftgröße unter der Grundlinie</summary>
    public static double Unterlaenge(Standardschrift s) =>
        s >= Standardschrift.Courier ? -0.157 : s >= Standardschrift.Times ? -0.217 : Helvetica.Unterlaenge;

    /// <summary>Breite eines Zeichens in Tausendstel der Schriftgröße</summary>
    public static int Breite(Standardschrift s, byte code)
    {
        // Codes below 32 are control characters and add no width.
        if (code < 32) return 0;
        // All four Courier variants are 600 wide. Plain and oblique Helvetica share
        // Helvetica.Breite, and bold and bold-oblique Helvetica share one table.
        return s switch
        {
            Standardschrift.Times => StandardBreiten.TimesRoman[code],
            Standardschrift.TimesKursiv => StandardBreiten.TimesItalic[code],
            Standardschrift.TimesFett => StandardBreiten.TimesBold[code],
            Standardschrift.TimesFettKursiv => StandardBreiten.TimesBoldItalic[code],
            Standardschrift.HelveticaFett or Standardschrift.HelveticaFettKursiv => StandardBreiten.HelveticaBold[code],
            >= Standardschrift.Courier => 600,
            _ => Helvetica.Breite(code),
        };
    }

    /// <summary>Breite eines Textes in PDF-Punkten</summary>
    public static double Breite(Standardschrift s, string text, double groesse)
    {
        var summe = 0.0;
        // Widths are in thousandths of the font size: a sum of 2500 at size 10 gives 25 points.
        foreach (var b in PdfHilfe.WinAnsi.GetBytes(text)) summe += Breite(s, b);
        return summe * groesse / 1000.0;
    }

    /// <summary>Bricht einen Text in Zeilen um, die höchstens die gegebene Breite haben</summary>
    public static List<string> Umbrechen(Standardschrift s, string text, double groesse, double breite)
    {
        var zeilen = new List<string>();
        // CRLF is replaced before lone CR, so a CRLF counts as one break. Each paragraph is
        // wrapped on its own, and an empty text still gives one empty line.
        foreach (var abschnitt in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // A width of zero or less turns wrapping off, so each paragraph stays one line.
            if (breite <= 0) { zeilen.Add(abschnitt); continue; }
            var zeile = "";
            foreach (var wort in abschnitt.Split(' '))
            {
                var probe = zeile.Length == 0 ? wort : zeile + " " + wort;
                // A word on an empty line is always accepted, so a word wider than the limit gets
                // a line of its own and is never split. Consecutive spaces give empty words, which
                // are kept.
                if (Breite(s, probe, groesse) <= breite || zeile.Length == 0) zeile = probe;
                else { zeilen.Add(zeile); zeile = wort; }
            }
            // The last line of each paragraph is added even when empty, which keeps blank lines.
            zeilen.Add(zeile);
        }
        return zeilen;
    }

    /// <summary>Der PostScript-Name der Standardschrift</summary>
    public static string Basisname(Standardschrift s) => s switch
    {
        Standardschrift.Helvetica => "Helvetica",
        Standardschrift.HelveticaFett => "Helvetica-Bold",
        Standardschrift.HelveticaKursiv => "Helvetica-Oblique",
        Standardschrift.HelveticaFettKursiv => "Helvetica-BoldOblique",
        Standardschrift.Times => "Times-Roman",
        Standardschrift.TimesFett => "Times-Bold",
        Standardschrift.TimesKursiv => "Times-Italic",
        Standardschrift.TimesFettKursiv => "Times-BoldItalic",
        Standardschrift.Courier => "Courier",
        Standardschrift.CourierFett => "Courier-Bold",
        Standardschrift.CourierKursiv => "Courier-Oblique",
        _ => "Courier-BoldOblique",
    };

    public static bool IstFett(Standardschrift s) => s is
        Standardschrift.HelveticaFett or Standardschrift.HelveticaFettKursiv or
        Standardschrift.TimesFett or Standardschrift.TimesFettKursiv or
        Standardschrift.CourierFett or Standardschrift.CourierFettKursiv;

    public static bool IstKursiv(Standardschrift s) => s is
        Standardschrift.HelveticaKursiv or Standardschrift.HelveticaFettKursiv or
        Standardschrift.TimesKursiv or Standardschrift.TimesFettKursiv or
        Standardschrift.CourierKursiv or Standardschrift.CourierFettKursiv;

    /// <summary>Schreibt die Schriftart in die Seite und gibt ihren Namen zurück</summary>
    public static string Anmelden(PdfPage seite, Standardschrift s)
    {
        // Plain Helvetica goes through PdfHilfe.HelveticaAnmelden instead of the generic path
        // below.
        if (s == Standardschrift.Helvetica) return PdfHilfe.HelveticaAnmelden(seite);
        var name = "/" + Basisname(s);
        var resources = PdfHilfe.EigeneRessourcen(seite);
        var fonts = resources.Elements.ContainsKey("/Font") ? PdfHilfe.EigenesUnter(seite.Owner, resources, "/Font") : null;
        if (fonts == null)
        {
            fonts = new PdfDictionary(seite.Owner);
            resources.Elements["/Font"] = fonts;
        }
        // Denselben Schnitt nicht doppelt aufnehmen
        foreach (var key in fonts.Elements.Keys)
        {
            // Only entries named with the /EGStd prefix are reused. Repeated calls for the same
            // face on one page therefore return the same key instead of adding a duplicate font.
            if (!key.StartsWith("/EGStd")) continue;
            var vorhanden = PdfHilfe.Woerterbuch(fonts.Elements[key]);
            if (vorhanden != null && PdfHilfe.NameVon(vorhanden.Elements["/BaseFont"]) == name) return key;
        }
        var res = PdfHilfe.FreierName(fonts, "EGStd");
        var schrift = new PdfDictionary(seite.Owner);
        schrift.Elements["/Type"] = new PdfName("/Font");
        schrift.Elements["/Subtype"] = new PdfName("/Type1");
        schrift.Elements["/BaseFont"] = new PdfName(name);
        schrift.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        // The font dictionary becomes an indirect object, and the page's /Font entry holds a
        // reference to it under a fresh name.
        seite.Owner.Internals.AddObject(schrift);
        fonts.Elements[res] = schrift.Reference;
        return res;
    }

    /// <summary>Sucht zum Namen einer Schrift die ähnlichste Standardschrift</summary>
    public static Standardschrift Aehnlich(string name, bool fett = false, bool kursiv = false)
    {
        // A null name becomes empty and ends as plain Helvetica unless the flags say otherwise.
        var n = (name ?? "").ToLowerInvariant();
        var plus = n.IndexOf('+');
        // A subset tag of one to seven characters before '+' is dropped, so "abcdef+arial" is
        // matched as "arial".
        if (plus is > 0 and < 8) n = n[(plus + 1)..];
        fett |= n.Contains("bold") || n.Contains("black") || n.Contains("heavy") || n.Contains("semibold") || n.Contains("demi") || n.Contains("fett");
        kursiv |= n.Contains("italic") || n.Contains("oblique") || n.Contains("kursiv");
        var mono = n.Contains("courier") || n.Contains("mono") || n.Contains("consolas") || n.Contains("menlo") || n.Contains("typewriter");
        // "sans" excludes the "serif" test, so "sans-serif" names stay Helvetica.
        var serif = n.Contains("times") || (n.Contains("serif") && !n.Contains("sans")) || n.Contains("georgia") ||
                    n.Contains("garamond") || n.Contains("cambria") || n.Contains("minion") || n.Contains("palatino") ||
                    n.Contains("book") || n.Contains("roman") || n.Contains("baskerville");
        // Monospace wins over serif. For example, "ABCDEF+Times-BoldItalic" gives fett, kursiv and
        // serif, so 4 + 1 + 2 = 7, which is TimesFettKursiv.
        var basis = mono ? 8 : serif ? 4 : 0;
        return (Standardschrift)(basis + (fett ? 1 : 0) + (kursiv ? 2 : 0));
    }
}

/// <summary>Die zwölf Standardschriften: je Familie normal, fett, kursiv, fett kursiv.</summary>
public enum Standardschrift
{
    /// <summary>
    /// The order of members is relied on elsewhere: within each family, normal, fett, kursiv and
    /// fett kursiv must stay at offsets 0 to 3.
    /// </summary>
    Helvetica, HelveticaFett, HelveticaKursiv, HelveticaFettKursiv,
    Times, TimesFett, TimesKursiv, TimesFettKursiv,
    Courier, CourierFett, CourierKursiv, CourierFettKursiv,
}
