/*
 * Tests text features: page-number labels from Stempel.Beschriften at each Ort and in several
 * fonts, stamps and watermarks, word replacement with Textbearbeitung.Ersetzen, export as text,
 * Word and PNG, and the chat tool layer PdfWerkzeuge working on an IArbeitsstand. Text is read
 * back with Probe.Texte. Textsuche boxes are in points on the 595 × 842 pt A4 pages.
 */
using System.IO.Compression;
using System.Text.Json;
using DraveRa.Kern.Chat;
using DraveRa.Kern.Pdfium;
using SkiaSharp;

namespace DraveRa.Tests.Kern;

public class TextTest
{
    private static readonly byte[] Zwei = Probe.Pdf("Erste", "Zweite");

    [Fact]
    public void Seitenzahlen_stehen_in_der_Ecke_die_Ort_nennt()
    {
        foreach (var ort in Enum.GetValues<Ort>())
        {
            var pdf = Stempel.Beschriften(Zwei, null, ort, "Seite {n} von {gesamt}");
            Assert.Contains("Seite 2 von 2", Probe.Texte(pdf)[1]);
            var (_, feld) = Textsuche.Finden(pdf, "Seite 1 von 2").Single();
            var name = ort.ToString();
            // 421 is half of 842, and a box in the upper half has Y below 421. Centred labels must
            // have their middle within 5 pt of 297.5, half of 595.
            Assert.Equal(name.StartsWith("Oben"), feld.Y < 421);
            if (name.EndsWith("Links")) Assert.True(feld.Rechts < 200, $"{ort}: {feld}");
            else if (name.EndsWith("Rechts")) Assert.True(feld.X > 395, $"{ort}: {feld}");
            else Assert.True(Math.Abs(feld.X + feld.Breite / 2 - 297.5) < 5, $"{ort}: {feld}");
        }
        // Measured with the Times widths, the right edge sits on the 28 pt margin.
        foreach (var schrift in new[] { Standardschrift.Times, Standardschrift.TimesFettKursiv, Standardschrift.HelveticaFett })
        {
            var rechts = Stempel.Beschriften(Zwei, null, Ort.UntenRechts, "Seite {n} von {gesamt}", schrift: schrift);
            // 595 − 28 = 567 pt, allowed to miss by 1.5 pt.
            Assert.Equal(595 - 28, Textsuche.Finden(rechts, "von 2").First().Feld.Rechts, 1.5);
        }
        // Counting from 5, the total is the last number shown.
        Assert.Contains("Seite 6 von 6", Probe.Texte(Stempel.Beschriften(Zwei, null, Ort.UntenMitte, "Seite {n} von {gesamt}", start: 5))[1]);

        // A page whose contents are a reference to an array keeps its text.
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(Zwei), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        // Copies the page's content entries into a new array, registers it as an indirect object
        // and points /Contents at its reference.
        var inhalt = new PdfSharp.Pdf.PdfArray(doc, [.. PdfHilfe.Feld(doc.Pages[0].Elements["/Contents"])!.Elements]);
        doc.Internals.AddObject(inhalt);
        doc.Pages[0].Elements["/Contents"] = inhalt.Reference;
        var beschriftet = Stempel.Beschriften(PdfHilfe.Speichern(doc), null, Ort.UntenMitte, "Seite {n}");
        Assert.Contains("Erste", Probe.Texte(beschriftet)[0]);
    }

    [Fact]
    public void Stempel_und_Wasserzeichen_lassen_sich_lesen()
    {
        // Stamps only page index 1; the date appears as 13.12.2026.
        var gestempelt = Stempel.Setzen(Zwei, 1, 100, 300, "BEZAHLT", Farbe.Rot, mitDatum: true, datum: new DateTime(2026, 12, 13));
        Assert.Contains("BEZAHLT", Probe.Texte(gestempelt)[1]);
        Assert.Contains("13.12.2026", Probe.Texte(gestempelt)[1]);
        Assert.DoesNotContain("BEZAHLT", Probe.Texte(gestempelt)[0]);
        // A null page list puts the watermark on both pages.
        Assert.All(Probe.Texte(Stempel.Wasserzeichen(Zwei, null, "ENTWURF", diagonal: true)), t => Assert.Contains("ENTWURF", t));
    }

    [Fact]
    public void Ersetzen_tauscht_ein_Wort_das_Zeichnen_schrieb()
    {
        var pdf = Zeichnen.Text(Zwei, 0, new Rechteck(72, 300, 400, 30), "Hallo Welt", 12, Farbe.Schwarz);
        var (neu, anzahl) = Textbearbeitung.Ersetzen(pdf, "Welt", "Erde");
        Assert.Equal(1, anzahl);
        Assert.Contains("Hallo Erde", Probe.Texte(neu)[0]);

        // With no match the count is 0 and the text stays the same.
        var (gleich, keins) = Textbearbeitung.Ersetzen(pdf, "Mond", "Erde");
        Assert.Equal(0, keins);
        Assert.Equal(Probe.Texte(pdf), Probe.Texte(gleich));

        // A replacement that holds the search text still reaches every line.
        var zweiZeilen = Zeichnen.Text(pdf, 0, new Rechteck(72, 400, 400, 30), "Welt", 12, Farbe.Schwarz);
        // "Welten" contains "Welt", yet the count is 2, one for each original occurrence, so
        // replaced text is not searched again.
        var (welten, beide) = Textbearbeitung.Ersetzen(zweiZeilen, "Welt", "Welten");
        Assert.Equal(2, beide);
        Assert.Equal(2, Textsuche.Finden(welten, "Welten").Count);
    }

    [Fact]
    public void Export_als_Text_Word_und_Bilder()
    {
        // Pages are separated by a blank line.
        Assert.Equal(["Erste", "Zweite"], Export.AlsText(Zwei).Split("\n\n").Select(t => t.Trim()));

        using var zip = new ZipArchive(new MemoryStream(Export.AlsWord(Zwei)));
        var xml = new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd();
        // The page break follows the first page's last line.
        Assert.Contains(">Erste</w:t></w:r><w:r><w:br w:type=\"page\"/>", xml);
        Assert.Contains(">Zweite<", xml);

        // [1] selects only the second page, rendered as a single PNG.
        var bild = Assert.Single(Export.AlsBilder(Zwei, [1]));
        using var png = SKBitmap.Decode(bild);
        // A4 at 150 dpi: 595 × 842 pt gives 1240 × 1754 pixels.
        Assert.Equal((1240, 1754), (png.Width, png.Height));
    }

    /// <summary>
    /// Keeps the PDF in memory and records the description of each change. Zurueck always returns
    /// false.
    /// </summary>
    private sealed class Stand(byte[] pdf) : IArbeitsstand
    {
        public byte[] Pdf { get; private set; } = pdf;
        public string Dateiname => "probe.pdf";
        public List<string> Schritte { get; } = [];
        public void Aendern(string beschreibung, byte[] neu) { Schritte.Add(beschreibung); Pdf = neu; }
        public bool Zurueck() => false;
    }

    [Fact]
    public void Ein_Seitenwerkzeug_aendert_den_Stand_in_einem_Schritt()
    {
        Assert.Contains(PdfWerkzeuge.Alle, w => w.Name == "seiten_drehen");
        var stand = new Stand(Zwei);
        // The tool's JSON numbers pages from 1, so "seiten": [2] turns index 1. Turning it by 90
        // swaps 595 × 842 to 842 × 595.
        var erg = PdfWerkzeuge.Ausfuehren("seiten_drehen", JsonDocument.Parse("""{"seiten":[2],"grad":90}""").RootElement, stand);
        Assert.False(erg.Fehler);
        Assert.Single(stand.Schritte);
        using var doc = PdfiumDokument.Oeffnen(stand.Pdf);
        Assert.Equal((842, 595), doc.Groesse(1));

        // Page 3 does not exist in the two-page document, so the result is an error and no second
        // step is recorded.
        var falsch = PdfWerkzeuge.Ausfuehren("seiten_drehen", JsonDocument.Parse("""{"seiten":[3],"grad":90}""").RootElement, stand);
        Assert.True(falsch.Fehler);
        Assert.Single(stand.Schritte);
    }
}
