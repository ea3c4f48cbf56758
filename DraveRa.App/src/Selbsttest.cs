/*
 * Runs a fixed series of checks in order and writes a report with one line per check. The checks
 * cover Skia drawing and PNG round trip, PDFium rendering and text, page merge, rotate and delete,
 * redaction, the native library files, and OCR. Each synchronous check goes through Pruefe, which
 * turns an exception into a failed entry, so one failure never stops the rest; the OCR check
 * catches its own. The report goes to a file and the console, and the result becomes the exit
 * code.
 */
using System.Runtime.InteropServices;
using DraveRa.Kern;
using DraveRa.Kern.Ocr;
using DraveRa.Kern.Pdfium;
using DraveRa.Kern.Schwaerzen;
using SkiaSharp;

namespace DraveRa.App;

/// <summary>
/// Prüft die Bestandteile, auf die das Programm baut, Schritt für Schritt, und schreibt
/// darüber einen Bericht.
/// </summary>
public static class Selbsttest
{
    private sealed record Punkt(string Name, bool Ok, string Text);

    public static async Task<int> Laufen(string? daten, string? ergebnisDatei)
    {
        var ordner = new Datenordner(daten);
        var punkte = new List<Punkt>
        {
            Pruefe("Skia", SkiaPruefen),
            Pruefe("PDFium", PdfiumPruefen),
            Pruefe("Seiten", SeitenPruefen),
            Pruefe("Schwärzen", SchwaerzenPruefen),
            Pruefe("Native Dateien", NativeDateien),
            await OcrPruefen(),
        };
        var bericht = new System.Text.StringBuilder();
        bericht.AppendLine($"eifach gäbig - PDF Selbsttest {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({RuntimeInformation.OSDescription}, {RuntimeInformation.ProcessArchitecture})");
        foreach (var p in punkte)
            bericht.AppendLine($"{(p.Ok ? "OK    " : "FEHLER")} {p.Name}: {p.Text}");
        var ok = punkte.All(p => p.Ok);
        bericht.AppendLine(ok ? "Ergebnis: bestanden" : "Ergebnis: NICHT bestanden");
        // Without --ergebnis the report is written as Selbsttest.txt in the data folder.
        var ziel = ergebnisDatei ?? ordner.Datei("Selbsttest.txt");
        File.WriteAllText(ziel, bericht.ToString());
        Console.Write(bericht.ToString());
        // 0 only when every check passed, otherwise 1.
        return ok ? 0 : 1;
    }

    private static Punkt Pruefe(string name, Func<string> pruefung)
    {
        try { return new Punkt(name, true, pruefung()); }
        catch (Exception ex) { return new Punkt(name, false, ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>Eine kleine Probe-Datei mit lesbarem und geheimem Text.</summary>
    private static byte[] Probe()
    {
        using var doc = new PdfSharp.Pdf.PdfDocument();
        doc.AddPage();
        // The inner call draws the first text into a blank one-page document, and the outer call
        // draws the second text on that result, both on page 0. The text and redaction checks rely
        // on these two rectangles.
        var data = Zeichnen.Text(Zeichnen.Text(PdfHilfe.Speichern(doc), 0, new Rechteck(60, 60, 400, 80),
            "Rechnung Muster AG 2026", 28, Farbe.Schwarz), 0,
            new Rechteck(60, 140, 400, 80), "Geheim 4711", 28, Farbe.Schwarz);
        return data;
    }

    private static string SkiaPruefen()
    {
        using var bmp = new SKBitmap(200, 100, isOpaque: false);
        using (var c = new SKCanvas(bmp)) c.Clear(SKColors.White);
        using var img = SKImage.FromBitmap(bmp);
        using var png = img.Encode(SKEncodedImageFormat.Png, 100);
        using var zurueck = SKBitmap.Decode(png.ToArray());
        // Only the width is compared after the PNG round trip; a failed decode also ends as a
        // failed entry through Pruefe.
        if (zurueck.Width != 200) throw new InvalidDataException("Bildgrösse stimmt nicht.");
        return $"libSkiaSharp {SkiaSharp.SkiaSharpVersion.Native}";
    }

    private static string PdfiumPruefen()
    {
        var data = Probe();
        using var dok = PdfiumDokument.Oeffnen(data);
        using var bild = dok.Rendern(0, 50);
        var text = dok.Text(0);
        // Text extraction counts as working when the first probe line is found on page 0.
        if (!text.Contains("Muster AG")) throw new InvalidDataException("Text nicht lesbar.");
        return $"Seite gerendert ({bild.Width}×{bild.Height}), Text gelesen";
    }

    private static string SeitenPruefen()
    {
        var probe = Probe();
        // Three copies give three pages. Rotating page 0 keeps that count, and deleting index 1
        // must leave exactly 2.
        var zusammen = Seiten.Zusammenfuegen([probe, probe, probe]);
        var gedreht = Seiten.Drehen(zusammen, [0], 90);
        var klein = Seiten.Loeschen(gedreht, [1]);
        if (Seiten.Anzahl(klein) != 2) throw new InvalidDataException("Seitenzahl stimmt nicht.");
        return "Zusammenfügen, Drehen, Löschen";
    }

    private static string SchwaerzenPruefen()
    {
        var data = Probe();
        // The bar starts just above and left of the second text's rectangle (55,138 against
        // 60,140). That text must vanish from page 0 while the first stays readable.
        var akt = Schwaerzer.Schwaerzen(data,
            new Dictionary<int, IReadOnlyList<Rechteck>> { [0] = [new Rechteck(55, 138, 300, 40)] });
        using var dok = PdfiumDokument.Oeffnen(akt.Pdf);
        var text = dok.Text(0);
        if (text.Contains("Geheim") || !text.Contains("Muster AG"))
            throw new InvalidDataException("Schwärzen hat nicht gewirkt.");
        return "Text unter dem Balken entfernt, Rest lesbar";
    }

    private static string NativeDateien()
    {
        var dateien = OperatingSystem.IsWindows()
            ? new[] { "libSkiaSharp.dll", "pdfium.dll", "libHarfBuzzSharp.dll" }
            : new[] { "libSkiaSharp.dylib", "libpdfium.dylib", "libHarfBuzzSharp.dylib", "libAvaloniaNative.dylib", "eg-ocr-mac" };
        // Looks beside the running program and lists every missing name in one exception. Windows
        // needs three files; any other system needs five.
        var fehlend = dateien.Where(n => !File.Exists(Path.Combine(AppContext.BaseDirectory, n))).ToList();
        if (fehlend.Count > 0) throw new FileNotFoundException("Fehlt: " + string.Join(", ", fehlend));
        return string.Join(", ", dateien);
    }

    /// <summary>
    /// Prüft die Texterkennung mit dem Motor dieses Betriebssystems: er muss bereit sein
    /// und auf einer Probeseite ihren Text lesen.
    /// </summary>
    private static async Task<Punkt> OcrPruefen()
    {
        try
        {
            var motor = OcrMotoren.FuerPlattform();
            var fehler = motor.Bereitschaft();
            // A non-null message from Bereitschaft means the engine is not ready, and it becomes
            // the failure text without trying recognition.
            if (fehler != null) return new Punkt("Texterkennung", false, fehler);
            var probe = Texterkennung.SeiteAlsPng(Probe(), 0);
            var zeilen = await motor.ErkenneAsync(probe);
            var text = string.Join(" ", zeilen.Select(z => z.Text));
            // The recognised lines of the rendered probe page are joined with spaces. The check
            // passes if «Rechnung» appears in any case, and the text read goes into the report
            // either way.
            return text.Contains("Rechnung", StringComparison.OrdinalIgnoreCase)
                ? new Punkt("Texterkennung", true, motor.Name + ", gelesen: «" + text + "»")
                : new Punkt("Texterkennung", false, "Probeseite nicht gelesen: «" + text + "»");
        }
        catch (Exception ex) { return new Punkt("Texterkennung", false, ex.GetType().Name + ": " + ex.Message); }
    }
}
