using DraveRa.Kern.Pdfium;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace DraveRa.Kern.Ocr;

/// <summary>
/// Eine Zeile aus der Texterkennung — Lage und Größe als Anteile der Seite, der Ursprung
/// oben links; „Y" die Oberkante.
/// </summary>
public sealed record OcrZeile(
    string Text,
    double X, double Y, double B, double H);

/// <summary>
/// Der Texterkennungs-Motor für die Bedienteile.
/// </summary>
public static class OcrMotoren
{
    /// <summary>Die Sprachen, in dieser Folge — Deutsch zuerst.</summary>
    public static readonly string[] Sprachen = ["de", "fr", "it", "en"];

    /// <summary>
    /// The same four languages as Sprachen and in the same order, passed as tags with a region.
    /// </summary>
    public static IOcrMotor FuerPlattform() =>
        new MacVisionOcrMotor(sprachen: ["de-DE", "fr-FR", "it-IT", "en-US"]);
}

public static class Texterkennung
{
    /// <summary>Seiten mit weniger Zeichen als diesen gelten als ohne Text.</summary>
    public const int MindestZeichen = 20;

    /// <summary>Zu erkennende Seiten, zaehlt von 0.</summary>
    public static IReadOnlyList<int> SeitenOhneText(byte[] pdf)
    {
        using var doc = PdfiumDokument.Oeffnen(pdf);
        // With MindestZeichen = 20, a page with 19 characters is recognised and one with 20 is
        // not.
        return Enumerable.Range(0, doc.Seitenzahl).Where(i => doc.TextZeichen(i) < MindestZeichen).ToList();
    }

    public sealed record Ergebnis(byte[] Pdf, int Seiten, int Zeilen);

    /// <summary>
    /// Erkennt und legt den Text in die Datei. Ohne Angabe der Seiten werden die Seiten
    /// ohne Text erkannt.
    /// </summary>
    public static async Task<Ergebnis> DurchsuchbarMachenAsync(
        byte[] pdf, IOcrMotor motor,
        IReadOnlyList<int>? seiten = null, IProgress<(int Eins, int Von)>? fortschritt = null,
        CancellationToken ct = default)
    {
        var grund = motor.Bereitschaft();
        if (grund is not null) throw new PdfFehler(grund);

        var liste = seiten ?? SeitenOhneText(pdf);
        var gefunden = new Dictionary<int, IReadOnlyList<OcrZeile>>();
        var fertig = 0;
        fortschritt?.Report((0, liste.Count));
        foreach (var i in liste)
        {
            ct.ThrowIfCancellationRequested();
            // Das Rendern auf einem eigenen Faden, damit der Bedienteil dabei nicht steht.
            var bild = await Task.Run(() => SeiteAlsPng(pdf, i), ct);
            var zeilen = await motor.ErkenneAsync(bild, ct);
            // Pages without recognised lines are left out, so Ergebnis.Seiten counts only pages
            // that received text.
            if (zeilen.Count > 0) gefunden[i] = zeilen;
            fortschritt?.Report((++fertig, liste.Count));
        }

        // Returns the input array itself, unchanged.
        if (gefunden.Count == 0) return new Ergebnis(pdf, 0, 0);

        var ausgabe = await Task.Run(() => TextebeneSetzen(pdf, gefunden), ct);
        return new Ergebnis(ausgabe, gefunden.Count, gefunden.Values.Sum(z => z.Count));
    }

    /// <summary>
    /// PNG einer Seite für die Texterkennung: höchstens 300 dpi, und die längere Seite
    /// des Bildes höchstens 4200 Pixel.
    /// </summary>
    public static byte[] SeiteAlsPng(byte[] pdf, int index)
    {
        using var doc = PdfiumDokument.Oeffnen(pdf);
        var (b, h) = doc.Groesse(index);
        // A4 is 842 pt high, or 11.7 in, which allows 359 dpi, so 300 applies. A3 is 1191 pt high,
        // or 16.5 in, which gives about 254 dpi.
        var dpi = Math.Min(300, 4200 / (Math.Max(b, h) / 72d));
        using var bitmap = doc.Rendern(index, dpi, false);
        using var bild = SKImage.FromBitmap(bitmap);
        using var daten = bild.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new PdfFehler("Die Seite liess sich nicht als Bild speichern.");
        return daten.ToArray();
    }

    /// <summary>
    /// Die Zeilen als unsichtbaren Text in den Inhaltsstrom, in Helvetica mit
    /// WinAnsi-Kodierung. Jede Zeile wird auf die Breite ihres Kastens gestaucht.
    /// </summary>
    public static byte[] TextebeneSetzen(byte[] pdf, IReadOnlyDictionary<int, IReadOnlyList<OcrZeile>> zeilen)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        foreach (var (index, liste) in zeilen)
        {
            // Indices outside the document are skipped without error.
            if (index < 0 || index >= doc.PageCount) continue;
            var page = doc.Pages[index];
            var lage = Seitenlage.Von(page);
            var schrift = PdfHilfe.HelveticaAnmelden(page);

            // Erst in die Koordinaten der Seite wechseln, dann der unsichtbare Text (3 Tr).
            var inhalt = new System.Text.StringBuilder();
            inhalt.Append(lage.NachNutzer.AlsPdf()).Append(" cm\nBT 3 Tr\n");
            foreach (var z in liste)
            {
                // Each recognised line is set as a single run, so line breaks become spaces. Lines
                // that end up empty are skipped.
                var text = z.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (text.Length == 0) continue;
                var bytes = PdfHilfe.WinAnsi.GetBytes(text);

                // Die Schriftgroesse ist 0,85 der Kastenhoehe, mindestens 3 Punkte; die
                // Grundlinie sitzt ein Fuenftel der Kastenhoehe oberhalb seiner Unterkante.
                var hoehe = z.H * lage.Hoehe;
                // A box 10 pt high gives 8.5 pt type. The 3 pt floor keeps tiny boxes from getting
                // an unusable size.
                var groesse = Math.Max(3, hoehe * 0.85);
                var natuerlich = Helvetica.Breite(bytes, groesse);
                var soll = z.B * lage.Breite;
                // A box 200 pt wide with text naturally 250 pt wide gives 80 %. With a natural
                // width of 0 the scale stays at 100.
                var stauchung = natuerlich > 0 ? Math.Clamp(soll / natuerlich * 100, 1, 1000) : 100;

                // Die Textmatrix 1 0 0 -1 hebt die Spiegelung der Seitenkoordinaten auf,
                // damit der Text aufrecht steht. «Tz» skaliert die horizontale Breite.
                var x = z.X * lage.Breite;
                var y = (z.Y + z.H) * lage.Hoehe - hoehe * 0.2;
                inhalt.Append($"{schrift} {PdfZahl.T(groesse)} Tf {PdfZahl.T(stauchung)} Tz ")
                      .Append($"1 0 0 -1 {PdfZahl.T(x)} {PdfZahl.T(y)} Tm ")
                      .Append($"<{Convert.ToHexString(bytes)}> Tj\n");
            }
            inhalt.Append("ET\n");
            PdfHilfe.InhaltAnhaengen(page, inhalt.ToString());
        }
        return PdfHilfe.Speichern(doc);
    }
}

/// <summary>Ein Motor für die Texterkennung.</summary>
public interface IOcrMotor
{
    /// <summary>Der angezeigte Name.</summary>
    string Name { get; }

    /// <summary>Null, wenn der Motor bereit ist; sonst der Grund, warum nicht.</summary>
    string? Bereitschaft();

    /// <summary>Erkennt die Zeilen auf dem Bild einer Seite.</summary>
    Task<IReadOnlyList<OcrZeile>> ErkenneAsync(byte[] jpegOderPng, CancellationToken ct = default);
}
