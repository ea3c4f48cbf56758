/*
 * Tests the image layer. Bitmaps are written with Bildstrom.Schreibe or SchreibeMitAlpha and read
 * back with Bildstrom.Lies. Verkleinern must shrink a two-page photo PDF further at Stufe.Stark
 * than at Stufe.Normal. Schwaerzer must blacken only the covered pixels of an image and drop only
 * the covered word of a line. Foto and Png make the same source images on every run, and Gleich
 * compares images on a sparse grid with a per-channel tolerance. Test PDFs come from Probe.Pdf and
 * are edited with PdfSharp before the code under test sees them.
 */
using DraveRa.Kern;
using DraveRa.Kern.Bilder;
using DraveRa.Kern.Schwaerzen;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace DraveRa.Tests.Kern;

public class BilderTest
{
    /// <summary>Ein Verlauf mit Rauschen, wie ein Foto; Gray8 oder Rgba8888.</summary>
    private static SKBitmap Foto(int b, int h, SKColorType art = SKColorType.Rgba8888)
    {
        // Red rises across the width and green down the height, so x = 32 of b = 64 gives red 32 *
        // 255 / 64 = 127; blue is noise from 100 to 139, which makes the image look like a photo
        // to a compressor.
        var bild = new SKBitmap(new SKImageInfo(b, h, art, SKAlphaType.Opaque));
        // The fixed seed gives the same noise on every run, so the tolerances below hold the same
        // way each time.
        var zufall = new Random(7);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < b; x++)
                bild.SetPixel(x, y, new SKColor((byte)(x * 255 / b), (byte)(y * 255 / h), (byte)zufall.Next(100, 140)));
        return bild;
    }

    /// <summary>
    /// PNG is lossless, so the bytes handed to Zeichnen.BildDateiSetzen carry the bitmap's exact
    /// pixels.
    /// </summary>
    private static byte[] Png(SKBitmap bild) => SKImage.FromBitmap(bild).Encode(SKEncodedImageFormat.Png, 100).ToArray();

    /// <summary>
    /// Checks the sizes first, then red, green and blue (never alpha) at every third pixel in both
    /// directions. A 64 × 48 image gives 22 × 16 = 352 samples.
    /// </summary>
    private static void Gleich(SKBitmap erwartet, SKBitmap gelesen, int toleranz)
    {
        Assert.Equal((erwartet.Width, erwartet.Height), (gelesen.Width, gelesen.Height));
        for (var y = 0; y < erwartet.Height; y += 3)
            for (var x = 0; x < erwartet.Width; x += 3)
            {
                SKColor a = erwartet.GetPixel(x, y), b = gelesen.GetPixel(x, y);
                Assert.True(Math.Abs(a.Red - b.Red) <= toleranz && Math.Abs(a.Green - b.Green) <= toleranz
                    && Math.Abs(a.Blue - b.Blue) <= toleranz, $"Pixel {x},{y}: {a} statt {b}");
            }
    }

    [Fact]
    public void Lies_liest_zurueck_was_Schreibe_schrieb()
    {
        using var doc = new PdfDocument();
        using var farbe = Foto(64, 48);
        using var grau = Foto(64, 48, SKColorType.Gray8);

        // Passing true to Schreibe with quality 95 makes a JPEG stream, which is lossy, so a
        // difference of up to 24 per channel is allowed. The false passed to Lies here contrasts
        // with the true used when the /SMask is read.
        using (var jpeg = Bildstrom.Lies(Bildstrom.Schreibe(doc, farbe, true, 95), false)!)
        {
            Assert.True(jpeg.WarJpeg);
            Gleich(farbe, jpeg.Bild, 24);
        }
        // Passing false to Schreibe stores the pixels without JPEG, so the read-back must match
        // exactly (tolerance 0).
        using (var rgb = Bildstrom.Lies(Bildstrom.Schreibe(doc, farbe, false, 95), false)!)
        {
            Assert.False(rgb.WarJpeg);
            Gleich(farbe, rgb.Bild, 0);
        }
        // A Gray8 source must come back as Gray8, not widened to colour, and must match exactly.
        using (var g = Bildstrom.Lies(Bildstrom.Schreibe(doc, grau, false, 95), false)!)
        {
            Assert.Equal(SKColorType.Gray8, g.Bild.ColorType);
            Gleich(grau, g.Bild, 0);
        }
    }

    [Fact]
    public void SchreibeMitAlpha_legt_die_Deckkraft_als_Maske_ab()
    {
        using var doc = new PdfDocument();
        // Unpremul keeps the colour 200, 10, 10 whatever the alpha, even at alpha 0 in column 0;
        // alpha runs 0, 25, …, 225 across the ten columns.
        using var bild = new SKBitmap(new SKImageInfo(10, 4, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        for (var x = 0; x < 10; x++)
            for (var y = 0; y < 4; y++) bild.SetPixel(x, y, new SKColor(200, 10, 10, (byte)(x * 25)));
        var geschrieben = Bildstrom.SchreibeMitAlpha(doc, bild);
        using var maske = Bildstrom.Lies(PdfHilfe.Woerterbuch(geschrieben.Elements["/SMask"])!, true)!;
        // In the read-back mask the opacity sits in the red channel, so column x must read x * 25
        // (row 2 stands for any row).
        for (var x = 0; x < 10; x++) Assert.Equal(x * 25, maske.Bild.GetPixel(x, 2).Red);
        using var farbe = Bildstrom.Lies(geschrieben, false)!;
        // Column 9 has alpha 225, yet the colour stream holds the plain, unblended colour, and it
        // reads back opaque.
        Assert.Equal(new SKColor(200, 10, 10), farbe.Bild.GetPixel(9, 0));
    }

    [Fact]
    public void Verkleinern_macht_ein_Foto_kleiner_und_Stark_kleiner_als_Normal()
    {
        // The 2000 × 1500 photo fills a 500 × 375 pt box, which is 4 pixels per point.
        using var foto = Foto(2000, 1500);
        var pdf = Zeichnen.BildDateiSetzen(Probe.Pdf("A", "B"), 0, new Rechteck(50, 50, 500, 375), Png(foto));
        // Page 2 gets the photo as a JPEG behind ASCII85: /Filter [/ASCII85Decode /DCTDecode].
        pdf = Zeichnen.BildDateiSetzen(pdf, 1, new Rechteck(50, 50, 500, 375), SKImage.FromBitmap(foto).Encode(SKEncodedImageFormat.Jpeg, 95).ToArray());
        // The JPEG on page index 1 is the only XObject there. Its data is wrapped in ASCII85 and
        // the filter array lists /ASCII85Decode first, because the outer encoding has to be undone
        // first. Verkleinern must still handle this image, as the count of 2 shows.
        using (var doc = PdfHilfe.Oeffnen(pdf))
        {
            var jpeg = PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(doc.Pages[1].Elements["/Resources"])!.Elements["/XObject"])!.Elements.Values.Single())!;
            jpeg.Stream.Value = Filtering.Encode(jpeg.Stream.Value, "/ASCII85Decode");
            jpeg.Elements["/Filter"] = new PdfArray(doc, new PdfName("/ASCII85Decode"), new PdfName("/DCTDecode"));
            pdf = PdfHilfe.Speichern(doc);
        }
        var normal = Verkleinern.Ausfuehren(pdf, Stufe.Normal);
        var stark = Verkleinern.Ausfuehren(pdf, Stufe.Stark);
        Assert.True(normal.Nachher < pdf.Length, $"{normal.Nachher} < {pdf.Length}");
        Assert.True(stark.Nachher < normal.Nachher, $"{stark.Nachher} < {normal.Nachher}");
        // Both images count: the PNG one and the ASCII85-wrapped JPEG.
        Assert.Equal(2, normal.Bilder);
        Assert.Equal(2, Seiten.Anzahl(stark.Pdf));
    }

    [Fact]
    public void Ein_Balken_ueber_einem_Bild_schwaerzt_dessen_Pixel()
    {
        // The 200 × 200 pixel image fills a 200 × 200 pt box, one pixel per point. The bar from x
        // = 100 to 200 pt covers pixel columns 0 to 99, so column 50 must turn black and column
        // 150 stay white.
        using var weiss = new SKBitmap(new SKImageInfo(200, 200, SKColorType.Rgba8888, SKAlphaType.Opaque));
        weiss.Erase(SKColors.White);
        var pdf = Zeichnen.BildDateiSetzen(Probe.Pdf("A"), 0, new Rechteck(100, 100, 200, 200), Png(weiss));
        // The bar covers the left half of the image.
        var erg = Schwaerzer.Schwaerzen(pdf, new Dictionary<int, IReadOnlyList<Rechteck>> { [0] = [new Rechteck(100, 100, 100, 200)] });
        // Page 0 must be listed in Genau.
        Assert.Equal([0], erg.Genau);

        using var doc = PdfReader.Open(new MemoryStream(erg.Pdf), PdfDocumentOpenMode.Import);
        var bilder = PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(doc.Pages[0].Elements["/Resources"])!.Elements["/XObject"])!;
        using var bild = Bildstrom.Lies(PdfHilfe.Woerterbuch(bilder.Elements.Values.Single())!, false)!;
        Assert.Equal(SKColors.Black, bild.Bild.GetPixel(50, 100));
        Assert.Equal(SKColors.White, bild.Bild.GetPixel(150, 100));
    }

    [Fact]
    public void Ein_Balken_ueber_einem_Wort_nimmt_nur_dieses_Wort_weg()
    {
        // Textsuche gives the page and box of the single match of "Geheim", and that box is the
        // redaction bar.
        var pdf = Probe.Pdf("Geheim und offen");
        var (seite, feld) = Assert.Single(Textsuche.Finden(pdf, "Geheim"));
        var erg = Schwaerzer.Schwaerzen(pdf, new Dictionary<int, IReadOnlyList<Rechteck>> { [seite] = [feld] });
        Assert.Equal([0], erg.Genau);
        var text = Assert.Single(Probe.Texte(erg.Pdf));
        Assert.DoesNotContain("Geheim", text);
        Assert.Contains("und offen", text);

        // A soft hyphen inside the word (code 1, read as U+00AD) does not cut the box short.
        using var doc = PdfReader.Open(new MemoryStream(Probe.Pdf("Ge\u0001heim und offen")), PdfDocumentOpenMode.Modify);
        // Every font on the page gets a ToUnicode CMap that maps 20–7E to themselves and byte 01
        // to U+00AD, so the code 1 in the text reads as a soft hyphen.
        var schriften = PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(doc.Pages[0].Elements["/Resources"])!.Elements["/Font"])!;
        var cmap = "/CIDInit /ProcSet findresource begin 12 dict begin begincmap 1 begincodespacerange <00> <FF> endcodespacerange "
            + "1 beginbfrange <20> <7E> <0020> endbfrange 1 beginbfchar <01> <00AD> endbfchar endcmap end end";
        foreach (var name in schriften.Elements.Keys)
            PdfHilfe.Woerterbuch(schriften.Elements[name])!.Elements["/ToUnicode"] = PdfHilfe.NeuerStrom(doc, System.Text.Encoding.ASCII.GetBytes(cmap), false).Reference;
        pdf = PdfHilfe.Speichern(doc);
        // The box of "Geheim" must end where the box of "heim" ends, so the soft hyphen does not
        // end the match early.
        Assert.Equal(Textsuche.Finden(pdf, "heim").Single().Feld.Rechts, Textsuche.Finden(pdf, "Geheim").Single().Feld.Rechts);
    }
}
