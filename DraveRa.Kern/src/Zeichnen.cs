/*
 * Every public drawing method follows the same steps: it opens the PDF for modification, picks the
 * page through Seite, and starts the operators with the page's NachNutzer matrix as a cm, so all
 * later coordinates are in the user's space. It then builds content-stream operators as text,
 * appends them to the page with PdfHilfe.InhaltAnhaengen, and returns the saved bytes. Farbe
 * supplies the colour operators. Text and images are drawn with a flipped y axis, and text lines
 * advance by adding to y.
 */
using System.Text;
using DraveRa.Kern.Bilder;
using DraveRa.Kern.Inhalt;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace DraveRa.Kern;

// Farben als Werte, die sich vergleichen lassen.
public readonly record struct Farbe(double R, double G, double B)
{
    public static readonly Farbe Schwarz = new(0.086, 0.082, 0.078);
    public static readonly Farbe Blau = new(0.10, 0.27, 0.70);
    public static readonly Farbe Rot = new(0.80, 0.12, 0.12);
    public static readonly Farbe Gruen = new(0.498, 0.863, 0.627);
    public static readonly Farbe Gelb = new(1.00, 0.91, 0.30);
    public static readonly Farbe Rosa = new(1.00, 0.62, 0.78);
    /// <summary>
    /// rg sets the fill colour and RG sets the stroke colour, both taking three DeviceRGB
    /// components that are expected to lie between 0 and 1.
    /// </summary>
    public string Fuellung => $"{PdfZahl.T(R)} {PdfZahl.T(G)} {PdfZahl.T(B)} rg";
    public string Strich => $"{PdfZahl.T(R)} {PdfZahl.T(G)} {PdfZahl.T(B)} RG";
}

// Alles, was der Nutzer in die Pdf malt.
public static class Zeichnen
{
    // Setzt Text in Helvetica in ein Feld, umbrochen auf die Breite des Feldes.
    public static byte[] Text(byte[] pdf, int seite, Rechteck feld, string? text, double groesse, Farbe farbe)
    {
        // Text that is null, empty or only whitespace is rejected before the document is opened.
        if (string.IsNullOrWhiteSpace(text)) throw new PdfFehler("Es gibt keinen Text zum Setzen.");
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var page = Seite(doc, seite);
        var lage = Seitenlage.Von(page);
        var helvetica = PdfHilfe.HelveticaAnmelden(page);
        var io = new StringBuilder();
        io.Append(lage.NachNutzer.AlsPdf()).Append(" cm\n").Append(farbe.Fuellung).Append('\n');
        // The line pitch is 1.25 times the font size, so size 12 advances 15 points per line.
        double schritt = groesse * 1.25;
        // Erste Grundlinie: Versalhoehe der Helvetica (0,718) unter der Oberkante, dazu etwas Luft.
        double yVorher = feld.Y + groesse * Helvetica.Oberlaenge, y = yVorher + (groesse * 0.1);
        // A field width of 4 or less is passed to Umbrechen as 0.
        foreach (var zeile in Helvetica.Umbrechen(text, groesse, feld.Breite > 4 ? feld.Breite : 0))
        {
            // An empty line emits no operators but still advances y, so blank lines keep their
            // height. The 1 0 0 -1 text matrix flips the glyphs back upright, and writing WinAnsi
            // bytes as a hex string means parentheses and backslashes need no escaping.
            if (zeile.Length > 0)
                io.Append($"BT {helvetica} {PdfZahl.T(groesse)} Tf 1 0 0 -1 {PdfZahl.T(feld.X)} {PdfZahl.T(y)} Tm <{Convert.ToHexString(PdfHilfe.WinAnsi.GetBytes(zeile))}> Tj ET\n");
            y += schritt;
        }

        PdfHilfe.InhaltAnhaengen(page, io.ToString());
        return PdfHilfe.Speichern(doc);
    }

    // genutzte Hoehe, wie Text zu Zeilen wird.
    public static double TextHoehe(string text, double groesse, double breite)
        => Math.Max(1, Helvetica.Umbrechen(text, groesse, breite > 4 ? breite : 0).Count) * groesse * 1.25 + groesse * 0.2;

    // Eine Markierung mit einem der Stifte.
    public static byte[] Markierung(byte[] pdf, int seite, Stift stift, (double X, double Y) von, (double X, double Y) bis, Farbe farbe, double strich = 2)
    {
        // P formats one point as the pair "x y" for path operators.
        static string P(double a, double y) => PdfZahl.T(a) + " " + PdfZahl.T(y);
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var page = Seite(doc, seite);
        var lage = Seitenlage.Von(page);
        // raum is built from both drag points; Linie and Pfeil use von and bis directly so that
        // their direction is kept.
        var raum = Rechteck.AusPunkten(von.X, von.Y, bis.X, bis.Y);
        var io = new StringBuilder();

        io.Append(lage.NachNutzer.AlsPdf()).Append(" cm\n");
        switch (stift)
        {
            case Stift.Leuchtstift:
                // Multiply blending lets the highlight colour darken what lies beneath it instead
                // of covering it.
                var multiply = PdfHilfe.GrafikzustandAnmelden(page, 1.0, "Multiply");
                // A drag thinner than 4 points becomes a 12-point band: Y 100 with height 2
                // becomes Y 94 with height 12.
                if (raum.Hoehe < 4) raum = new Rechteck(raum.X, raum.Y - 6, raum.Breite, 12);
                io.Append($"{multiply} gs {farbe.Fuellung} {PdfZahl.T(raum.X)} {PdfZahl.T(raum.Y)} {PdfZahl.T(raum.Breite)} {PdfZahl.T(raum.Hoehe)} re f\n");
                break;
            case Stift.Unterstreichen:
            {
                // A nearly flat drag (height under 3) is underlined at bis.Y; otherwise the line
                // runs along the bottom edge of raum. It is drawn at 0.75 of the stroke width with
                // round caps.
                double y = raum.Hoehe < 3 ? bis.Y : raum.Unten;
                io.Append($"{farbe.Strich} {PdfZahl.T(strich * 0.75)} w 1 J {PdfZahl.T(raum.X)} {PdfZahl.T(y)} m {PdfZahl.T(raum.Rechts)} {PdfZahl.T(y)} l S\n");
                break;
            }
            case Stift.Durchstreichen:
            {
                // A flat drag is struck at bis.Y; otherwise the line sits 55 percent of the height
                // below raum.Y.
                double y = raum.Hoehe < 3 ? bis.Y : raum.Y + raum.Hoehe * 0.55;
                io.Append($"{farbe.Strich} {PdfZahl.T(strich * 0.75)} w 1 J {PdfZahl.T(raum.X)} {PdfZahl.T(y)} m {PdfZahl.T(raum.Rechts)} {PdfZahl.T(y)} l S\n");
                break;
            }
            case Stift.Linie:
                io.Append($"{farbe.Strich} {PdfZahl.T(strich)} w 1 J {PdfZahl.T(von.X)} {PdfZahl.T(von.Y)} m {PdfZahl.T(bis.X)} {PdfZahl.T(bis.Y)} l S\n");
                break;
            case Stift.Ellipse:
                // Boxes narrower or lower than 2 points are rejected.
                if (raum.Breite < 2 || raum.Hoehe < 2) throw new PdfFehler("Die Ellipse ist zu klein.");
                // The ellipse is four cubic Bézier curves, and k = 0.5523 is the usual
                // control-point factor for approximating a quarter of an ellipse.
                double cx = raum.X + raum.Breite / 2, cy = raum.Y + raum.Hoehe / 2, rx = raum.Breite / 2, ry = raum.Hoehe / 2, k = 0.5523;
                io.Append($"{farbe.Strich} {PdfZahl.T(strich)} w {P(cx + rx, cy)} m ");
                io.Append($"{P(cx + rx, cy + ry * k)} {P(cx + rx * k, cy + ry)} {P(cx, cy + ry)} c ");
                io.Append($"{P(cx - rx * k, cy + ry)} {P(cx - rx, cy + ry * k)} {P(cx - rx, cy)} c ");
                io.Append($"{P(cx - rx, cy - ry * k)} {P(cx - rx * k, cy - ry)} {P(cx, cy - ry)} c ");
                io.Append($"{P(cx + rx * k, cy - ry)} {P(cx + rx, cy - ry * k)} {P(cx + rx, cy)} c S\n");
                break;
            case Stift.Kasten:
                // A miter join (0 j) keeps the box corners sharp.
                io.Append($"{farbe.Strich} {PdfZahl.T(strich)} w 0 j {PdfZahl.T(raum.X)} {PdfZahl.T(raum.Y)} {PdfZahl.T(raum.Breite)} {PdfZahl.T(raum.Hoehe)} re S\n");
                break;
            case Stift.Pfeil:
            {
                // A length under 1 point is rejected, which also keeps the division for the unit
                // vector from going near zero.
                double dx = bis.X - von.X, dy = bis.Y - von.Y, l = Math.Sqrt(dx * dx + dy * dy);
                if (l < 1) throw new PdfFehler("Der Pfeil ist zu kurz.");
                double ux = dx / l, uy = dy / l;
                // The head length is 14 + 2·strich, capped at 60 percent of the arrow length. With
                // strich 2 and length 100, the head is 18 long and 8.1 wide on each side.
                double kopf = Math.Min(14 + strich * 2, l * 0.6), breit = kopf * 0.45;
                double baseX = bis.X - ux * kopf, baseY = bis.Y - uy * kopf;
                io.Append($"{farbe.Strich} {farbe.Fuellung} {PdfZahl.T(strich)} w 1 J 1 j ");
                // The shaft stops 1 point past the head's base, inside the triangle, so no gap
                // shows between them.
                io.Append($"{PdfZahl.T(von.X)} {PdfZahl.T(von.Y)} m {PdfZahl.T(baseX + ux * 1)} {PdfZahl.T(baseY + uy * 1)} l S ");
                // The head is a triangle from the tip to two base corners, offset along the
                // perpendicular (-uy, ux) by breit. It is closed and filled with the fill colour
                // set just before.
                io.Append($"{PdfZahl.T(bis.X)} {PdfZahl.T(bis.Y)} m {PdfZahl.T(baseX - uy * breit)} {PdfZahl.T(baseY + ux * breit)} l {PdfZahl.T(baseX + uy * breit)} {PdfZahl.T(baseY - ux * breit)} l h f\n");
                break;
            }
        }
        PdfHilfe.InhaltAnhaengen(page, io.ToString());
        return PdfHilfe.Speichern(doc);
    }

    public static byte[] Freihand(byte[] pdf, int seite, IReadOnlyList<(double X, double Y)> punkte, Farbe farbe, double strich = 2)
    {
        // Fewer than two points are rejected.
        if (punkte.Count < 2) throw new PdfFehler("Der Strich ist zu kurz.");
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var page = Seite(doc, seite);
        var lage = Seitenlage.Von(page);
        var io = new StringBuilder();
        io.Append(lage.NachNutzer.AlsPdf()).Append(" cm\n")
          .Append($"{farbe.Strich} {PdfZahl.T(strich)} w 1 J 1 j ");
        io.Append($"{PdfZahl.T(punkte[0].X)} {PdfZahl.T(punkte[0].Y)} m ");
        // Eine Kurve durch die Mitten der Strecken, mit den Knotenpunkten als Kontrollpunkten.
        // Das letzte Stueck bleibt gerade.
        var (x0, y0) = punkte[0];
        for (int i = 1; i < punkte.Count - 1; i++)
        {
            var (cx, cy) = punkte[i];
            var (mx, my) = ((cx + punkte[i + 1].X) / 2, (cy + punkte[i + 1].Y) / 2);
            // Each inner point is the control point of a quadratic curve between neighbouring
            // midpoints, raised to a cubic by the 2/3 rule. For (0,0), (10,0), (10,10), this gives
            // c1 (6.67,0), c2 (10,1.67) and an end at (10,5).
            var c1 = (x0 + (2.0 / 3) * (cx - x0), y0 + (2.0 / 3) * (cy - y0));
            var c2 = (mx + (2.0 / 3) * (cx - mx), my + (2.0 / 3) * (cy - my));
            io.Append($"{PdfZahl.T(c1.Item1)} {PdfZahl.T(c1.Item2)} {PdfZahl.T(c2.Item1)} {PdfZahl.T(c2.Item2)} {PdfZahl.T(mx)} {PdfZahl.T(my)} c ");
            (x0, y0) = (mx, my);
        }

        // This straight piece runs from the last midpoint to the final point; with exactly two
        // points the loop is skipped and the whole stroke is one line.
        io.Append($"{PdfZahl.T(punkte[^1].X)} {PdfZahl.T(punkte[^1].Y)} l S\n");
        PdfHilfe.InhaltAnhaengen(page, io.ToString());
        return PdfHilfe.Speichern(doc);
    }

    public static byte[] BildDateiSetzen(byte[] pdf, int seite, Rechteck feld, byte[] datei)
    {
        using var bild = BildDatei.Laden(datei);
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var page = Seite(doc, seite);
        var lage = Seitenlage.Von(page);
        var name = PdfHilfe.XObjectAnmelden(page, bild.Schreiben(doc), "EGBild");
        // The matrix maps the image's unit square onto feld, flipped so that the image's top row
        // lands at feld.Y and its bottom at feld.Y + Hoehe.
        PdfHilfe.InhaltAnhaengen(page, $"{lage.NachNutzer.AlsPdf()} cm\n{PdfZahl.T(feld.Breite)} 0 0 {PdfZahl.T(-feld.Hoehe)} {PdfZahl.T(feld.X)} {PdfZahl.T(feld.Y + feld.Hoehe)} cm {name} Do\n");
        return PdfHilfe.Speichern(doc);
    }

    public static byte[] Bild(byte[] pdf, int seite, Rechteck feld, SKBitmap bild)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var page = Seite(doc, seite);
        var lage = Seitenlage.Von(page);
        // The image is written into this document, and the returned object is registered as an
        // XObject on the page under a name with the EGBild prefix.
        var xobjekt = Bildstrom.SchreibeMitAlpha(doc, bild);
        var name = PdfHilfe.XObjectAnmelden(page, xobjekt, "EGBild");
        var io = $"{lage.NachNutzer.AlsPdf()} cm\n{PdfZahl.T(feld.Breite)} 0 0 {PdfZahl.T(-feld.Hoehe)} {PdfZahl.T(feld.X)} {PdfZahl.T(feld.Y + feld.Hoehe)} cm {name} Do\n";
        PdfHilfe.InhaltAnhaengen(page, io);
        return PdfHilfe.Speichern(doc);
    }

    internal static PdfSharp.Pdf.PdfPage Seite(PdfDocument doc, int seite)
    {
        // Pages are counted from zero, so valid values run from 0 to PageCount − 1.
        if (seite < 0 || seite >= doc.PageCount) throw new PdfFehler("Diese Seite gibt es nicht.");
        return doc.Pages[seite];
    }
}

/// <summary>Die Stifte für Markierungen und Formen.</summary>
public enum Stift { Leuchtstift, Unterstreichen, Durchstreichen, Linie, Ellipse, Kasten, Pfeil }
