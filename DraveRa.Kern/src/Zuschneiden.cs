using DraveRa.Kern.Bilder;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;

namespace DraveRa.Kern;

/// <summary>Einzelne Seiten zuschneiden und Bilder zu einem PDF zusammenfügen.</summary>
public static class Zuschneiden
{
    public static byte[] Seiten(byte[] pdf, IEnumerable<int> seiten, Rechteck bereich)
    {
        // Both sides must be at least 10 units, otherwise the call throws.
        if (bereich.Breite < 10 || bereich.Hoehe < 10) throw new PdfFehler("Der Bereich ist zu klein.");
        using var doc = PdfHilfe.Oeffnen(pdf);
        // Each page is cropped once even if listed twice. Numbers outside 0..PageCount-1 are
        // skipped without error.
        foreach (var n in seiten.Distinct())
        {
            if (n < 0 || n >= doc.PageCount) continue;
            var seite = doc.Pages[n];
            var lage = Seitenlage.Von(seite);
            // Nutzer-Koordinaten → PDF-Koordinaten, beides im sichtbaren Bereich.
            var pdfKasten = lage.NachNutzer.Abbilden(bereich).Schnitt(lage.Sichtbar);
            // If the area misses the visible part, the page keeps its existing box.
            if (pdfKasten.Leer) continue;
            seite.Elements["/CropBox"] = new PdfArray(doc,
                new PdfReal(pdfKasten.X), new PdfReal(pdfKasten.Y),
                new PdfReal(pdfKasten.Rechts), new PdfReal(pdfKasten.Unten));
        }
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>
    /// Schreibt Bilder zurück in ein PDF, eine Seite je Bild. Die Bilder sind in
    /// der Bildschirmauflösung (150 DPI); ein Blatt ist aber nur 72 Punkt je Zoll
    /// groß. Ohne die Rechnung wäre jedes Bild auf dem Blatt mehr als doppelt so
    /// groß geworden. Was größer als A4 wird, wird aufs Blatt verkleinert.
    /// </summary>
    public static byte[] BilderZuPdf(IEnumerable<byte[]> bilder)
    {
        using var doc = new PdfDocument();
        foreach (var roh in bilder)
        {
            using var bild = BildDatei.Laden(roh);
            // A 1240 px wide image at 150 DPI gives 1240 × 72 / 150 = 595.2 pt.
            var breite = bild.Bild.Width * 72.0 / 150.0;
            var hoehe = bild.Bild.Height * 72.0 / 150.0;
            // Caps the long side at 842 pt and the short side at 595 pt, so A4 fits in either
            // orientation. The factor never exceeds 1, so small images keep their size. Example:
            // 2480 × 3508 px becomes about 595 × 841.6 pt.
            var faktor = Math.Min(1.0, Math.Min(842.0 / Math.Max(breite, hoehe),
                                                595.0 / Math.Min(breite, hoehe)));
            breite *= faktor;
            hoehe *= faktor;
            var seite = doc.AddPage();
            seite.Elements["/MediaBox"] = new PdfArray(doc,
                new PdfReal(0), new PdfReal(0), new PdfReal(breite), new PdfReal(hoehe));
            var xobjekt = PdfHilfe.XObjectAnmelden(seite, bild.Schreiben(doc), "EGBild");
            PdfHilfe.InhaltAnhaengen(seite,
                $"q {PdfZahl.T(breite)} 0 0 {PdfZahl.T(hoehe)} 0 0 cm {xobjekt} Do Q\n");
        }
        if (doc.PageCount == 0) throw new PdfFehler("Es ist kein Bild gewählt.");
        return PdfHilfe.Speichern(doc);
    }
}
