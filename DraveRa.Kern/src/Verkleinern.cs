using DraveRa.Kern.Bilder;
using DraveRa.Kern.Inhalt;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace DraveRa.Kern;

// Ergebnis einer Verkleinerung. Faellt die Verkleinerung nicht kleiner aus, bleibt das
// eingegebene Dokument erhalten.
public sealed record Verkleinerung(byte[] Pdf, long Vorher, long Nachher, int Bilder)
{
    public double Anteil => Vorher > 0 ? (double)Nachher / Vorher : 1;
}

public static class Verkleinern
{
    // Die Bilder einer Pdf werden kleiner gerechnet, und die Miniaturen der Seiten fallen weg.
    //
    // Ein Bild wird nach der groessten Flaeche skaliert, in der eine Seite es zeichnet.
    // Bilder, die keine Seite zeichnet, werden an einer ganzen Seitenhoehe gemessen.
    //
    // Masken (/SMask) ruehren wir nicht an.
    public static Verkleinerung Ausfuehren(byte[] pdf, Stufe stufe)
    {
        // Stark targets 100 dpi at JPEG quality 55; every other level targets 150 dpi at quality
        // 70.
        var (max, qualitaet) = stufe == Stufe.Stark ? (100.0, 55) : (150.0, 70);
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var anzeigegroessen = Anzeigegroessen(doc);
        // Masks are collected in a full first pass, because a mask object may come before the
        // image that points to it.
        var masken = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var objekt in doc.Internals.GetAllObjects())
        {
            if (objekt is PdfDictionary bd && PdfHilfe.Woerterbuch(bd.Elements["/SMask"]) is { } m)
                masken.Add(m);
        }

        int bilder = 0;
        foreach (var objekt in doc.Internals.GetAllObjects())
        {
            if (objekt is not PdfDictionary { Stream: { } strom } pd) continue;
            if (PdfHilfe.NameVon(pd.Elements["/Subtype"]) != "/Image") continue;
            if (masken.Contains(pd)) continue;
            long ursprung = strom.Value.Length;
            if (ursprung < 20000) continue;
            int breite = (int)PdfHilfe.Zahl(pd.Elements["/Width"], 0), hoehe = (int)PdfHilfe.Zahl(pd.Elements["/Height"], 0);
            if (breite <= 0 || hoehe <= 0) continue;
            // Bild lesen und skalieren; ersetzt wird nur, wenn das Ergebnis deutlich kleiner ist.
            // Die Zielgroesse: die gezeichnete Flaeche in Zoll mal die dpi der Stufe.
            var (breitePt, hoehePt) = anzeigegroessen.TryGetValue(pd, out var a) ? a : (595.0, 842.0);
            // Example: an image 2000 px wide drawn 300 pt wide at 100 dpi needs 300 / 72 × 100 ≈
            // 417 px, so the factor is about 0.21. It is capped at 1, so nothing is enlarged.
            double faktor = Math.Min(1.0, Math.Min(breitePt / 72.0 * max / breite, hoehePt / 72.0 * max / hoehe));
            // An image no page draws instead fits its longer side to 842 pt, about 1169 px at 100
            // dpi. A 3000 px side gives about 0.39.
            if (!anzeigegroessen.ContainsKey(pd)) faktor = Math.Min(1.0, Math.Min(842.0 / 72.0 * max / Math.Max(breite, hoehe), 1.0));
            using var gelesen = Bildstrom.Lies(pd, deckend: false);
            if (gelesen is null) continue;
            int breite2 = Math.Max(1, (int)Math.Round(breite * faktor)), hoehe2 = Math.Max(1, (int)Math.Round(hoehe * faktor));
            using var klein = faktor < 0.98
                ? gelesen.Bild.Resize(new SKImageInfo(breite2, hoehe2, gelesen.Bild.ColorType, gelesen.Bild.AlphaType), new SKSamplingOptions(SKCubicResampler.Mitchell))
                : gelesen.Bild.Copy();
            if (klein is null) continue;
            var werte = Bildstrom.AlsJpeg(klein, qualitaet);
            if (werte is null) continue;
            // The JPEG must be at most 85 % of the old stream, or the image stays as it was.
            if (werte.Length > ursprung * 0.85) continue;
            pd.Stream.Value = werte;
            // The dictionary must now describe the JPEG: 8 bits per component, gray or RGB, DCT.
            // The old /DecodeParms and /Decode belonged to the old samples.
            Bildstrom.Beschreiben(pd, klein.Width, klein.Height, klein.ColorType == SKColorType.Gray8, "/DCTDecode");
            pd.Elements.Remove("/DecodeParms");
            pd.Elements.Remove("/Decode");
            bilder++;
        }

        // Die Miniaturen, die ein Reader selbst erzeugt, werden nicht gebraucht und manche
        // Werkzeuge legen unnötig viele davon an.
        for (int i = 0; i < doc.PageCount; i++) doc.Pages[i].Elements.Remove("/Thumb");
        var ergebnis = PdfHilfe.Speichern(doc);
        // If the saved file is not smaller, the input bytes come back unchanged with zero images
        // counted.
        return ergebnis.Length < pdf.Length
            ? new Verkleinerung(ergebnis, pdf.Length, ergebnis.Length, bilder)
            : new Verkleinerung(pdf, pdf.Length, pdf.Length, 0);
    }

    // Die groesste Flaeche in Punkten, in der die Seiten ein Bild zeichnen, je Bild.
    private static Dictionary<PdfDictionary, (double breitePt, double hoehePt)> Anzeigegroessen(PdfDocument doc)
    {
        var werte = new Dictionary<PdfDictionary, (double breitePt, double hoehePt)>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < doc.PageCount; i++)
        {
            var seite = doc.Pages[i];
            List<Anweisung> anweisungen;
            try { anweisungen = Inhaltsleser.Lies(PdfHilfe.SeitenInhalt(seite)); }
            catch (Exception fehler) when (fehler is FormatException or InvalidOperationException or IndexOutOfRangeException or IOException) { continue; }
            var ressourcen = PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(seite.Elements["/Resources"])?.Elements["/XObject"]);
            if (ressourcen is null) continue;
            var stapel = new Stack<Matrix>();
            var ctm = Matrix.Eins;
            foreach (var a in anweisungen)
            {
                switch (a.Op)
                {
                    case "q": stapel.Push(ctm); break;
                    case "Q": if (stapel.Count > 0) ctm = stapel.Pop(); break;
                    // The cm matrix goes in front of the current matrix, as the PDF operator
                    // requires.
                    case "cm": ctm = new Matrix(a.Z(0), a.Z(1), a.Z(2), a.Z(3), a.Z(4), a.Z(5)).Mal(ctm); break;
                    case "Do":
                    {
                        if (a.Operanden.Count == 0 || a.Operanden[0] is not Name name) continue;
                        // Only images named directly in the page's XObject resources are measured.
                        // Forms are not entered.
                        if (PdfHilfe.Woerterbuch(ressourcen.Elements["/" + name.N]) is not { } bild || PdfHilfe.NameVon(bild.Elements["/Subtype"]) != "/Image") break;
                        // An image fills the unit square, so its drawn size is the length of the
                        // transformed unit vectors. This also holds when the image is rotated.
                        var breite = Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B);
                        var hoehe = Math.Sqrt(ctm.C * ctm.C + ctm.D * ctm.D);
                        werte[bild] = werte.TryGetValue(bild, out var a0) ? (Math.Max(a0.breitePt, breite), Math.Max(a0.hoehePt, hoehe)) : (breite, hoehe);
                        break;
                    }
                }
            }
        }
        return werte;
    }
}

/// <summary>Wie stark verkleinert wird.</summary>
public enum Stufe { Normal, Stark }
