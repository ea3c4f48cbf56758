/*
 * Redacts PDF pages from bar rectangles given per page index. Each page is first redacted
 * technically in place; if that fails, it is replaced by a rendered image with the bars painted
 * black. Every result is checked by reopening both versions with Pdfium. The check looks for
 * characters under the bars and, on technically redacted pages, for visible changes outside them.
 * Pages that fail are forced to the image route in a second pass over the unchanged input, and a
 * second failure aborts. Form widgets that disappear are collected across pages and pruned from
 * the AcroForm field tree before saving.
 */
using System.Text;
using DraveRa.Kern.Bilder;
using DraveRa.Kern.Pdfium;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace DraveRa.Kern.Schwaerzen;

public static class Schwaerzer
{
    /// <summary>
    /// Each pass starts again from the original bytes, so a retry never builds on a failed attempt.
    /// Example: pages 2 and 5 have bars and page 5 fails the check in pass 0. Pass 1 then
    /// rasterizes page 5 outright, and if anything still fails, a PdfFehler is thrown instead of a
    /// result being returned.
    /// </summary>
    public static SchwaerzErgebnis Schwaerzen(byte[] pdf,
        IReadOnlyDictionary<int, IReadOnlyList<Rechteck>> bereiche)
    {
        var erzwingen = new HashSet<int>();
        for (var durchgang = 0; durchgang < 2; durchgang++)
        {
            var (ergebnis, technisch, alsBild, fehler) = Durchgang(pdf, bereiche, erzwingen);
            var probleme = Kontrolle(pdf, ergebnis, bereiche, technisch);
            if (probleme.Count == 0) return new SchwaerzErgebnis(ergebnis, technisch, alsBild, fehler);
            // A page already forced to the image route cannot be helped by another pass, so the
            // method gives up early when no new page fails.
            if (durchgang == 1 || probleme.Keys.All(erzwingen.Contains))
                throw new PdfFehler(
                    "Das Schwärzen liess sich nicht sicher prüfen. Das PDF wurde nicht verändert.");
            foreach (var i in probleme.Keys) erzwingen.Add(i);
        }

        throw new PdfFehler("Das Schwärzen liess sich nicht sicher prüfen. Das PDF wurde nicht verändert.");
    }

    private static (byte[] pdf, List<int> technisch, List<int> alsBild, Dictionary<int, string> fehler)
        Durchgang(byte[] pdf, IReadOnlyDictionary<int, IReadOnlyList<Rechteck>> bereiche,
            HashSet<int> erzwingen)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        // Images for the image route are rendered from this separate Pdfium view of the untouched
        // input, so they never show edits already made to other pages in this pass.
        using var vorher = PdfiumDokument.Oeffnen(pdf);
        var technisch = new List<int>();
        var alsBild = new List<int>();
        var fehler = new Dictionary<int, string>();
        var entfernteWidgets = new HashSet<PdfObject>();

        foreach (var (index, balken) in bereiche.OrderBy(b => b.Key))
        {
            // Indexes outside the document and empty bar lists are skipped without any entry in
            // the result lists.
            if (index < 0 || index >= doc.PageCount || balken.Count == 0) continue;
            var seite = doc.Pages[index];
            var lage = Seitenlage.Von(seite);
            // Technical redaction works in user space, so empty bars are dropped and the rest
            // converted with the page's position data. The image route below gets the unconverted
            // bars because it paints on the rendered view.
            var nutze = balken.Where(b => !b.Leer).Select(lage.NachNutzerraum).ToList();

            // A null reason means success; any string sends the page to the image route and is
            // reported in fehler.
            var grund = erzwingen.Contains(index) ? "Kontrolle nach dem Schwärzen" : null;
            if (grund is null)
            {
                var technischer = new Seitenschwaerzer(seite, nutze);
                grund = technischer.Versuche();
                if (grund is null)
                {
                    // Die technisch entfernten Felder werden am Ende aus dem Formular genommen.
                    foreach (var feld in technischer.EntfernteWidgets) entfernteWidgets.Add(feld);
                    technisch.Add(index);
                    continue;
                }
            }
            AlsBildNeu(seite, vorher, index, balken, entfernteWidgets);
            alsBild.Add(index);
            fehler[index] = grund;
        }

        FelderAufraeumen(doc, entfernteWidgets);
        return (PdfHilfe.Speichern(doc), technisch, alsBild, fehler);
    }

    /// <summary>
    /// Die Seite wird zu einem Bild: Der Inhalt wird an der Stelle der Balken mit schwarzen Flächen überdeckt
    /// und als Bild in die geleerte Seite gelegt.
    /// </summary>
    internal static void AlsBildNeu(PdfPage seite, PdfiumDokument vorher, int index,
        IReadOnlyList<Rechteck> balken, HashSet<PdfObject> entfernteWidgets)
    {
        var (breitePt, hoehePt) = vorher.Groesse(index);
        // Annotations are rendered too, so their appearance survives in the image although the
        // annotations themselves are removed below.
        using var bitmap = vorher.Rendern(index, 200, mitAnmerkungen: true);
        // These are pixels per point on each axis; a bitmap 1700 pixels wide for a 612-point page
        // gives about 2.778.
        var skalierung = bitmap.Width / breitePt;
        var skalierungY = bitmap.Height / hoehePt;
        using var zeichner = new SKCanvas(bitmap);
        using var bleistift = new SKPaint { Color = SKColors.Black, IsAntialias = false };
        foreach (var b in balken)
        {
            // Edges are floored or ceiled and then pushed out one more pixel, so partly covered
            // border pixels are painted too. At scale 2.778, a bar from 100 to 150 points covers
            // pixels 276 to 418.
            zeichner.DrawRect(new SKRect(
                (float)Math.Floor(b.X * skalierung) - 1,
                (float)Math.Floor(b.Y * skalierungY) - 1,
                (float)Math.Ceiling(b.Rechts * skalierung) + 1,
                (float)Math.Ceiling(b.Unten * skalierungY) + 1), bleistift);
        }
        using var kopie = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        bitmap.CopyTo(kopie, SKColorType.Rgba8888);

        var docNeu = seite.Owner;
        var bild = Bildstrom.Schreibe(docNeu, kopie, true, 90);

        // Die Formularfelder der Seite fallen mit ihr weg und werden später aus dem Formular genommen.
        foreach (PdfItem eintrag in PdfHilfe.Feld(seite.Elements["/Annots"])?.Elements ?? Enumerable.Empty<PdfItem>())
        {
            var feld = PdfHilfe.Woerterbuch(eintrag);
            if (feld != null && PdfHilfe.NameVon(feld.Elements["/Subtype"]) == "/Widget")
                entfernteWidgets.Add(feld);
        }
        // Every key except /Type and /Parent is removed, including contents, resources,
        // annotations and any box or rotation entries, so nothing of the old page remains. ToList
        // takes a snapshot because the loop modifies the collection.
        foreach (var schluessel in seite.Elements.Keys.ToList())
        {
            if (schluessel != "/Type" && schluessel != "/Parent") seite.Elements.Remove(schluessel);
        }
        // The new media box starts at the origin and has the size Pdfium reported for the original
        // page.
        seite.Elements["/MediaBox"] = new PdfArray(docNeu, new PdfReal(0), new PdfReal(0),
            new PdfReal(breitePt), new PdfReal(hoehePt));
        var mittel = new PdfDictionary(docNeu);
        var bild2 = new PdfDictionary(docNeu);
        bild2.Elements["/EGSeite"] = bild.Reference;
        mittel.Elements["/XObject"] = bild2;
        seite.Elements["/Resources"] = mittel;
        // The matrix stretches the image's unit square over the whole page, and q and Q keep that
        // transformation from leaking.
        PdfHilfe.InhaltErsetzen(seite, Encoding.ASCII.GetBytes(
            $"q {PdfZahl.T(breitePt)} 0 0 {PdfZahl.T(hoehePt)} 0 0 cm /EGSeite Do Q\n"));
    }

    /// <summary>Nimmt die entfernten Felder aus dem Formular, dazu Elternfelder, die dadurch leer werden.</summary>
    internal static void FelderAufraeumen(PdfDocument doc, HashSet<PdfObject> entfernt)
    {
        if (entfernt.Count == 0) return;
        // There is nothing to prune without an AcroForm dictionary holding a /Fields array.
        if (PdfHilfe.Woerterbuch(doc.Internals.Catalog.Elements["/AcroForm"]) is not { } formular) return;
        if (PdfHilfe.Feld(formular.Elements["/Fields"]) is not { } felder) return;
        Bereinige(felder, entfernt);
    }

    private static bool Bereinige(PdfArray liste, HashSet<PdfObject> entfernt)
    {
        // Walking backwards keeps the remaining indexes valid after RemoveAt.
        for (var i = liste.Elements.Count - 1; i >= 0; i--)
        {
            if (PdfHilfe.Woerterbuch(liste.Elements[i]) is not { } eintrag) continue;
            var leer = entfernt.Contains(eintrag);
            if (!leer && PdfHilfe.Feld(eintrag.Elements["/Kids"]) is { } kinder)
            {
                var war = kinder.Elements.Count > 0;
                Bereinige(kinder, entfernt);
                // A parent is removed only when cleanup emptied its kids; a parent whose /Kids was
                // already empty is kept. Example: a field whose two widgets were both on a
                // rasterized page loses both kids and is then removed itself.
                leer = war && kinder.Elements.Count == 0;
            }
            if (leer) liste.Elements.RemoveAt(i);
        }
        return liste.Elements.Count == 0;
    }

    /// <summary>
    /// Prüft, ob nach dem Schwärzen nichts liegen blieb. Text unter dem Balken gilt als Fehler.
    /// Technisch geschwärzte Seiten dürfen sich außerhalb der Balken nicht mehr als unvermeidbar verändern.
    /// </summary>
    private static Dictionary<int, string> Kontrolle(byte[] vorherPdf, byte[] nachherPdf,
        IReadOnlyDictionary<int, IReadOnlyList<Rechteck>> bereiche, IReadOnlyCollection<int> genau)
    {
        var probleme = new Dictionary<int, string>();
        using var vorher = PdfiumDokument.Oeffnen(vorherPdf);
        using var nachher = PdfiumDokument.Oeffnen(nachherPdf);
        // A changed page count is not retried; it throws at once.
        if (vorher.Seitenzahl != nachher.Seitenzahl)
            throw new PdfFehler("Beim Schwärzen ging eine Seite verloren. Das PDF wurde nicht verändert.");

        foreach (var (index, bereich) in bereiche)
        {
            if (index < 0 || index >= nachher.Seitenzahl || bereich.Count == 0) continue;
            // Text under a bar is checked first. The pixel comparison runs only when no text is
            // found and only for technically redacted pages, so image pages are checked for text
            // alone.
            var text = TextUnterBalken(nachher, index, bereich);
            if (text != null) probleme[index] = "Text unter dem Balken: " + text;
            else if (genau.Contains(index) && !GleichAusserhalb(vorher, nachher, index, bereich))
                probleme[index] = "Seite sieht ausserhalb der Balken anders aus";
        }
        return probleme;
    }

    internal static string? TextUnterBalken(PdfiumDokument doc, int index, IReadOnlyList<Rechteck> balken)
    {
        var a = doc.NachAnsicht(index);
        var sb = new StringBuilder();
        foreach (var zeichen in doc.Zeichen(index))
        {
            // Generated characters and code points up to 32, which covers space and control
            // characters, are ignored.
            if (zeichen.Erzeugt || zeichen.Unicode <= 32) continue;
            // The character's centre is mapped into the view coordinates the bars use. Each bar is
            // shrunk by half a unit so that a character merely touching an edge is not reported.
            var (mx, my) = a.Abbilden((zeichen.Links + zeichen.Rechts) / 2, (zeichen.Unten + zeichen.Oben) / 2);
            if (balken.Any(r => r.Erweitert(-0.5).Enthaelt(mx, my)))
                sb.Append(char.ConvertFromUtf32(Math.Clamp(zeichen.Unicode, 0, 0x10FFFF)));
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    private static bool GleichAusserhalb(PdfiumDokument vorher, PdfiumDokument nachher, int index,
        IReadOnlyList<Rechteck> balken)
    {
        using var a = vorher.Rendern(index, 72);
        using var b = nachher.Rendern(index, 72);
        if (a.Width != b.Width || a.Height != b.Height) return false;
        // zoom is pixels per point taken from the page width. Bars are grown by 4 points so that
        // edge effects next to a bar are not compared.
        var groesse = vorher.Groesse(index).B;
        var zoom = a.Width / groesse;
        var frei = balken.Select(r => r.Erweitert(4))
            .Select(r => (r.X * zoom, r.Y * zoom, r.Rechts * zoom, r.Unten * zoom)).ToList();
        var abweichend = 0;
        var geprueft = 0;
        var pa = a.GetPixelSpan();
        var pb = b.GetPixelSpan();
        for (var y = 0; y < a.Height; y++)
        for (var x = 0; x < a.Width; x++)
        {
            double px = x + 0.5, py = y + 0.5;
            var innen = false;
            foreach (var f in frei)
                if (px >= f.Item1 && px <= f.Item3 && py >= f.Item2 && py <= f.Item4) { innen = true; break; }
            if (innen) continue;
            geprueft++;
            // Four bytes per pixel are assumed and only the first three channels are compared; the
            // largest channel difference decides.
            var o = y * a.RowBytes + x * 4;
            var abstand = Math.Max(Math.Abs(pa[o] - pb[o]), Math.Max(Math.Abs(pa[o + 1] - pb[o + 1]),
                Math.Abs(pa[o + 2] - pb[o + 2])));
            // Antialiasing kann bei gleichem Inhalt abweichen; nur klare Unterschiede zählen.
            if (abstand > 60) abweichend++;
        }
        // The tolerance is one differing pixel per 2000 checked, but at least 4; with 480000
        // checked pixels, up to 240 may differ.
        return abweichend <= Math.Max(4, geprueft / 2000);
    }
}
