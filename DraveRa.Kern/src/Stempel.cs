/*
 * Adds page numbering, watermarks and framed stamps to PDF pages by appending raw content-stream
 * operators. Each public method opens the bytes and handles each chosen page the same way. It
 * takes the page layout, registers fonts through Standardschriften.Anmelden and builds a string
 * that begins with the layout's NachNutzer transform applied by cm. It then appends that string to
 * the page and returns the saved document. The placement arithmetic puts top text at small y, so y
 * grows downward, and TextZeile's matrix negates the y axis so glyphs stay upright.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Globalization;
using System.Text;

namespace DraveRa.Kern;

/// <summary>Seitenzahlen, Wasserzeichen und Stempel als Seiteninhalt</summary>
public static class Stempel
{
    /// <summary>Die Textbausteine, die auf Stempeln in der Nutzung sind</summary>
    public static readonly IReadOnlyList<string> Vorlagen = ["BEZAHLT", "ERLEDIGT", "ERHALTEN", "GEPRÜFT", "ENTWURF", "KOPIE", "VERTRAULICH", "ABGELEHNT"];

    /// <summary>Die Platzhalter im Text, die beim Setzen echte Werte bekommen</summary>
    public static string Fuellen(string muster, int nummer, int gesamt, string? datei = null, DateTime? heute = null) => muster
        .Replace("{n}", nummer.ToString(CultureInfo.InvariantCulture))
        .Replace("{gesamt}", gesamt.ToString(CultureInfo.InvariantCulture))
        .Replace("{datum}", (heute ?? DateTime.Now).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture))
        .Replace("{datei}", datei ?? "");

    /// <param name="seiten">0-basiert; null = alle Seiten</param>
    /// <param name="muster">{n} steht für die Seitennummer, {gesamt} für die Gesamtzahl</param>
    public static byte[] Beschriften(byte[] pdf, IReadOnlyCollection<int>? seiten, Ort ort, string muster,
        int start = 1, double groesse = 10, Farbe? farbe = null, double rand = 28, string? datei = null, Standardschrift schrift = Standardschrift.Helvetica)
    {
        if (string.IsNullOrWhiteSpace(muster)) throw new PdfFehler("Es gibt keinen Text zum Setzen.");
        using var doc = PdfHilfe.Oeffnen(pdf);
        // Out-of-range indexes are dropped without error, and sorting makes the numbers follow
        // page order. Duplicates are not removed.
        var gewaehlt = (seiten ?? Enumerable.Range(0, doc.PageCount)).Where(i => i >= 0 && i < doc.PageCount).OrderBy(i => i).ToList();
        if (gewaehlt.Count == 0) throw new PdfFehler("Es ist keine Seite gewählt.");
        // The total is the last number shown: three pages from start 5 are numbered 5 to 7, with
        // total 7.
        var gesamt = (seiten == null ? doc.PageCount : gewaehlt.Count) + start - 1;
        var f = farbe ?? Farbe.Schwarz;
        // Numbers run by position in the selection, not by page index: pages 0, 2 and 5 with start
        // 1 get 1, 2 and 3.
        for (var n = 0; n < gewaehlt.Count; n++)
        {
            var page = doc.Pages[gewaehlt[n]];
            var lage = Seitenlage.Von(page);
            var text = Fuellen(muster, start + n, gesamt, datei);
            var sch = Standardschriften.Anmelden(page, schrift);
            var breite = Standardschriften.Breite(schrift, text, groesse);
            // At the top, the baseline sits one ascent below the margin so capitals start at the
            // margin; with Times at size 10 and rand 28 this gives 28 + 6.83 = 34.83. At the
            // bottom, the baseline sits at the margin itself.
            var y = ort is Ort.ObenLinks or Ort.ObenMitte or Ort.ObenRechts ? rand + groesse * Standardschriften.Oberlaenge(schrift) : lage.Hoehe - rand;
            // Right-aligned text ends rand points from the right edge.
            var x = ort switch
            {
                Ort.ObenLinks or Ort.UntenLinks => rand,
                Ort.ObenMitte or Ort.UntenMitte => (lage.Breite - breite) / 2,
                _ => lage.Breite - rand - breite,
            };
            var sb = new StringBuilder();
            sb.Append(lage.NachNutzer.AlsPdf()).Append(" cm\n").Append(f.Fuellung).Append('\n');
            TextZeile(sb, sch, groesse, x, y, 0, text);
            // The text is appended, so it is drawn over the existing page content.
            PdfHilfe.InhaltAnhaengen(page, sb.ToString());
        }
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>Diagonaler Text mit Deckkraft über die gewählten Seiten</summary>
    public static byte[] Wasserzeichen(byte[] pdf, IReadOnlyCollection<int>? seiten, string text,
        Farbe? farbe = null, double deckkraft = 0.18, bool diagonal = true, double? groesse = null)
    {
        text = text.Trim();
        if (text.Length == 0) throw new PdfFehler("Es gibt keinen Text für das Wasserzeichen.");
        using var doc = PdfHilfe.Oeffnen(pdf);
        var f = farbe ?? new Farbe(0.55, 0.55, 0.55);
        // Unlike Beschriften, invalid indexes are skipped one by one, an empty selection raises no
        // error, and pages are handled in the given order.
        foreach (var i in seiten ?? Enumerable.Range(0, doc.PageCount))
        {
            if (i < 0 || i >= doc.PageCount) continue;
            var page = doc.Pages[i];
            var lage = Seitenlage.Von(page);
            // The angle follows the page diagonal: for a 595 × 842 page it is atan2(842, 595),
            // about 54.75°.
            var winkel = diagonal ? Math.Atan2(lage.Hoehe, lage.Breite) * 180 / Math.PI : 0;
            var diag = diagonal ? Math.Sqrt(lage.Breite * lage.Breite + lage.Hoehe * lage.Hoehe) : lage.Breite;
            // The width at size 1 scales linearly, so this size makes the text span 72% of the
            // diagonal, or of the width when the text is not diagonal. On a 595 × 842 page the
            // diagonal is about 1031; a text width of 5 at size 1 gives about 148.5. The result is
            // kept between 12 and 200, and 1e-6 avoids dividing by zero for a text of zero width.
            var g = groesse ?? Math.Clamp(diag * 0.72 / Math.Max(1e-6, Standardschriften.Breite(Standardschrift.HelveticaFett, text, 1)), 12, 200);
            var sch = Standardschriften.Anmelden(page, Standardschrift.HelveticaFett);
            // Opacity is kept between 0.03 and 1. The returned graphics-state name is then
            // selected with gs.
            var gs = PdfHilfe.GrafikzustandAnmelden(page, Math.Clamp(deckkraft, 0.03, 1), null);
            var sb = new StringBuilder();
            sb.Append(lage.NachNutzer.AlsPdf()).Append(" cm\n").Append(gs).Append(" gs ").Append(f.Fuellung).Append('\n');
            var w = Standardschriften.Breite(Standardschrift.HelveticaFett, text, g);
            var hoechsteLinie = g * Standardschriften.Oberlaenge(Standardschrift.HelveticaFett);
            var (x, y) = Ursprung(lage.Breite / 2, lage.Hoehe / 2, w, hoechsteLinie, winkel);
            TextZeile(sb, sch, g, x, y, winkel, text);
            PdfHilfe.InhaltAnhaengen(page, sb.ToString());
        }
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>Platz des Stempels in Punkten, passend zu dessen Text</summary>
    public static (double Breite, double Hoehe) StempelGroesse(string text, bool mitDatum, double groesse = 16)
    {
        // The text is uppercased here as in Setzen, so the box fits the text that is drawn.
        var w = Standardschriften.Breite(Standardschrift.HelveticaFett, text.Trim().ToUpperInvariant(), groesse);
        // "00.00.0000" has the shape of a dd.MM.yyyy date at 60% of the size.
        if (mitDatum) w = Math.Max(w, Standardschriften.Breite(Standardschrift.Helvetica, "00.00.0000", groesse * 0.6));
        // The height is 0.72·size for the main line, plus, with a date, the date line's
        // 0.72·0.6·size and a 0.35·size gap. The padding adds 1.1·size to the width and 0.9·size
        // to the height; at size 16 without a date the height is 11.52 + 14.4 = 25.92.
        var h = groesse * 0.72 + (mitDatum ? groesse * 0.6 * 0.72 + groesse * 0.35 : 0);
        return (w + groesse * 1.1, h + groesse * 0.9);
    }

    /// <summary>Setzt einen Stempel (Rahmen mit abgerundeten Ecken und fetter Text) mittig an die gegebene Stelle</summary>
    public static byte[] Setzen(byte[] pdf, int seite, double x, double y, string text, Farbe farbe, bool mitDatum, double groesse = 16, DateTime? datum = null)
    {
        text = text.Trim().ToUpperInvariant();
        if (text.Length == 0) throw new PdfFehler("Der Stempel braucht einen Text.");
        using var doc = PdfHilfe.Oeffnen(pdf);
        var page = Zeichnen.Seite(doc, seite);
        var lage = Seitenlage.Von(page);
        var (w, h) = StempelGroesse(text, mitDatum, groesse);
        // x and y are the stamp's center, so the box is shifted by half its size.
        var links = x - w / 2;
        var unten = y - h / 2;
        var sch = Standardschriften.Anmelden(page, Standardschrift.HelveticaFett);
        var schNormal = Standardschriften.Anmelden(page, Standardschrift.Helvetica);
        var sb = new StringBuilder();
        sb.Append(lage.NachNutzer.AlsPdf()).Append(" cm\n").Append(farbe.Strich).Append(' ').Append(farbe.Fuellung).Append('\n');
        // The corner radius is at most 6 and at most a quarter of the height, so the arcs fit on
        // short boxes.
        var rand = Math.Min(6, h / 4);
        // The stroke width grows with size / 9 but never drops below 1.5.
        var strich = Math.Max(1.5, groesse / 9);
        Abgerundet(sb, links, unten, w, h, rand);
        sb.Append($"{PdfZahl.T(strich)} w S\n");
        var breite = Standardschriften.Breite(Standardschrift.HelveticaFett, text, groesse);
        // The main baseline sits half the vertical padding (0.45·size) plus 0.72·size from the
        // box's lower-valued edge. The date line follows further along the y axis.
        var baseline = unten + groesse * 0.45 + groesse * 0.72;
        TextZeile(sb, sch, groesse, x - breite / 2, baseline, 0, text);
        if (mitDatum)
        {
            var d = (datum ?? DateTime.Now).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            var gt = groesse * 0.6;
            var db = Standardschriften.Breite(Standardschrift.Helvetica, d, gt);
            // The date baseline adds the 0.35·size gap and the date's own 0.72 height, matching
            // the terms in StempelGroesse.
            TextZeile(sb, schNormal, gt, x - db / 2, baseline + groesse * 0.35 + gt * 0.72, 0, d);
        }
        PdfHilfe.InhaltAnhaengen(page, sb.ToString());
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>
    /// The matrix [c, −s, −s, −c, x, y] rotates by winkel and flips the y axis. The text is WinAnsi
    /// bytes written as a hex string, so characters such as parentheses or backslashes need no
    /// escaping.
    /// </summary>
    internal static void TextZeile(StringBuilder sb, string schrift, double groesse, double x, double y, double winkel, string text)
    {
        var rad = winkel * Math.PI / 180;
        var c = Math.Cos(rad);
        var s = Math.Sin(rad);
        sb.Append($"BT {schrift} {PdfZahl.T(groesse)} Tf {PdfZahl.T(c)} {PdfZahl.T(-s)} {PdfZahl.T(-s)} {PdfZahl.T(-c)} {PdfZahl.T(x)} {PdfZahl.T(y)} Tm <{Convert.ToHexString(PdfHilfe.WinAnsi.GetBytes(text))}> Tj ET\n");
    }

    /// <summary>Der Anfang der Grundlinie, damit die gedrehte Zeile um die Mitte steht</summary>
    private static (double X, double Y) Ursprung(double mx, double my, double w, double h, double winkel)
    {
        var rad = winkel * Math.PI / 180;
        var c = Math.Cos(rad);
        var s = Math.Sin(rad);
        // Starting from the center, this steps back half the width along the baseline and half the
        // height across it. At winkel 0 it gives (mx − w/2, my + h/2), so the text box is centered
        // on (mx, my).
        return (mx - w / 2 * c + h / 2 * s, my + w / 2 * s + h / 2 * c);
    }

    /// <summary>Ein Rechteckpfad mit abgerundeten Ecken</summary>
    internal static void Abgerundet(StringBuilder sb, double x, double y, double b, double h, double r)
    {
        // The path starts after the corner at (x, y), runs along the edges with lines, and turns
        // each corner with a cubic Bézier. It is closed with h but not painted; the caller strokes
        // it.
        double rechts = x + b, oben = y + h;
        sb.Append($"{PdfZahl.T(x + r)} {PdfZahl.T(y)} m {PdfZahl.T(rechts - r)} {PdfZahl.T(y)} l ");
        // 0.5523 is the usual control-point factor for approximating a quarter circle of radius r
        // with one cubic Bézier curve.
        sb.Append($"{PdfZahl.T(rechts - r + r * 0.5523)} {PdfZahl.T(y)} {PdfZahl.T(rechts)} {PdfZahl.T(y + r - r * 0.5523)} {PdfZahl.T(rechts)} {PdfZahl.T(y + r)} c ");
        sb.Append($"{PdfZahl.T(rechts)} {PdfZahl.T(oben - r)} l ");
        sb.Append($"{PdfZahl.T(rechts)} {PdfZahl.T(oben - r + r * 0.5523)} {PdfZahl.T(rechts - r + r * 0.5523)} {PdfZahl.T(oben)} {PdfZahl.T(rechts - r)} {PdfZahl.T(oben)} c ");
        sb.Append($"{PdfZahl.T(x + r)} {PdfZahl.T(oben)} l ");
        sb.Append($"{PdfZahl.T(x + r - r * 0.5523)} {PdfZahl.T(oben)} {PdfZahl.T(x)} {PdfZahl.T(oben - r + r * 0.5523)} {PdfZahl.T(x)} {PdfZahl.T(oben - r)} c ");
        sb.Append($"{PdfZahl.T(x)} {PdfZahl.T(y + r)} l ");
        sb.Append($"{PdfZahl.T(x)} {PdfZahl.T(y + r - r * 0.5523)} {PdfZahl.T(x + r - r * 0.5523)} {PdfZahl.T(y)} {PdfZahl.T(x + r)} {PdfZahl.T(y)} c h ");
    }
}

/// <summary>Wo auf der Seite beschriftet wird.</summary>
public enum Ort { ObenLinks, ObenMitte, ObenRechts, UntenLinks, UntenMitte, UntenRechts }
