using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Filters;
using SkiaSharp;

namespace DraveRa.Kern.Bilder;

/// <summary>
/// Liest und schreibt die Bildobjekte (Image-XObjects) eines PDF: JPEG (/DCTDecode) und
/// 8-Bit-Abtastwerte in Grau oder RGB, gepackt (/FlateDecode) oder roh.
/// </summary>
public static class Bildstrom
{
    /// <summary>Ein gelesenes Bild: Grau als Gray8, Farbe als Rgba8888, stets deckend.</summary>
    public sealed class Gelesen(SKBitmap bild, bool warJpeg) : IDisposable
    {
        public SKBitmap Bild { get; } = bild;

        /// <summary>Das Bild stand als JPEG im PDF.</summary>
        public bool WarJpeg { get; } = warJpeg;

        public void Dispose() => Bild.Dispose();
    }

    /// <summary>
    /// Liest ein Bildobjekt; null, wenn es etwas verwendet, das hier nicht gelesen wird
    /// (andere Filter, Farbräume, Bittiefen oder eine /Decode-Umkehrung).
    /// </summary>
    /// <param name="deckend">Eine weiche Maske (/SMask): ein Grauwert je Pixel, auch ohne
    /// eigenen Farbraum.</param>
    public static Gelesen? Lies(PdfDictionary bild, bool deckend)
    {
        if (bild.Stream is null) return null;
        int breite = (int)PdfHilfe.Zahl(bild.Elements["/Width"]), hoehe = (int)PdfHilfe.Zahl(bild.Elements["/Height"]);
        if (breite <= 0 || hoehe <= 0 || (long)breite * hoehe > BildDatei.MaxPixel) return null;
        if (PdfHilfe.Zahl(bild.Elements["/BitsPerComponent"], 8) != 8) return null;
        var komponenten = Komponenten(bild.Elements["/ColorSpace"], deckend);
        if (komponenten == 0) return null;
        // Only the default /Decode [0 1 …] keeps the samples as they are.
        if (PdfHilfe.Feld(bild.Elements["/Decode"]) is { } umkehr
            && umkehr.Elements.Select((e, i) => PdfHilfe.Zahl(e) != i % 2).Any(x => x))
            return null;

        var filter = PdfHilfe.Aufloesen(bild.Elements["/Filter"]);
        var kette = filter as PdfArray;
        if (kette is { Elements.Count: > 0 }) filter = PdfHilfe.Aufloesen(kette.Elements[^1]);
        // No filter reads as "": the samples stand as they are.
        var art = filter is null ? "" : (filter as PdfName)?.Value;
        // With an array of filters, the last entry of /DecodeParms belongs to the last filter.
        var parameter = PdfHilfe.Aufloesen(bild.Elements["/DecodeParms"]);
        if (parameter is PdfArray { Elements.Count: > 0 } jeFilter) parameter = jeFilter.Elements[^1];
        var vorhersage = PdfHilfe.Zahl(PdfHilfe.Woerterbuch(parameter)?.Elements["/Predictor"], 1);
        var ziel = new SKImageInfo(breite, hoehe, komponenten == 1 ? SKColorType.Gray8 : SKColorType.Rgba8888, SKAlphaType.Opaque);
        try
        {
            // The filters before the last one of an array are undone here; the last one is read below.
            var daten = bild.Stream.Value;
            for (var i = 0; i < (kette?.Elements.Count ?? 0) - 1; i++)
                daten = Filtering.Decode(daten, PdfHilfe.NameVon(kette!.Elements[i]) ?? "");
            switch (art)
            {
                case "/DCTDecode":
                {
                    using var codec = SKCodec.Create(new MemoryStream(daten));
                    if (codec is null || codec.Info.Width != breite || codec.Info.Height != hoehe) return null;
                    var bmp = new SKBitmap(ziel);
                    if (codec.GetPixels(ziel, bmp.GetPixels()) is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
                    {
                        bmp.Dispose();
                        return null;
                    }
                    return new Gelesen(bmp, true);
                }
                case "/FlateDecode" or "" when vorhersage <= 1:
                {
                    var roh = art == "" ? daten : PdfHilfe.Entflate(daten);
                    if (roh.Length < (long)breite * hoehe * komponenten) return null;
                    var bmp = new SKBitmap(ziel);
                    var px = Pixel(bmp);
                    if (komponenten == 1)
                        for (var y = 0; y < hoehe; y++)
                            roh.AsSpan(y * breite, breite).CopyTo(px.Slice(y * bmp.RowBytes));
                    else
                        for (var y = 0; y < hoehe; y++)
                            for (var x = 0; x < breite; x++)
                            {
                                int q = (y * breite + x) * 3, z = y * bmp.RowBytes + x * 4;
                                px[z] = roh[q];
                                px[z + 1] = roh[q + 1];
                                px[z + 2] = roh[q + 2];
                                px[z + 3] = 255;
                            }
                    bmp.NotifyPixelsChanged();
                    return new Gelesen(bmp, false);
                }
                default:
                    return null;
            }
        }
        catch (Exception fehler) when (fehler is InvalidDataException or ArgumentException or NotImplementedException)
        {
            // Damaged data and filters that PDFsharp cannot undo count as unreadable.
            return null;
        }
    }

    /// <summary>Füllt Pixelrechtecke mit einem Wert, auf das Bild beschnitten; Farbbilder in Grau, deckend.</summary>
    public static void Fuellen(SKBitmap bild, IEnumerable<(int x, int y, int breit, int hoch)> rahmen, byte wert)
    {
        var px = Pixel(bild);
        var je = bild.BytesPerPixel;
        foreach (var (x, y, breit, hoch) in rahmen)
        {
            int x0 = Math.Max(0, x), y0 = Math.Max(0, y), x1 = Math.Min(bild.Width, x + breit), y1 = Math.Min(bild.Height, y + hoch);
            for (var zy = y0; zy < y1; zy++)
                for (var zx = x0; zx < x1; zx++)
                {
                    var i = zy * bild.RowBytes + zx * je;
                    px.Slice(i, je).Fill(wert);
                    if (je == 4) px[i + 3] = 255;
                }
        }
        bild.NotifyPixelsChanged();
    }

    /// <summary>
    /// Schreibt ein Bild als neues Bildobjekt in das Dokument: JPEG in der Qualität
    /// <paramref name="qualitaet"/> oder gepackte Abtastwerte. Aus der <paramref name="vorlage"/>
    /// kommt mit, was nicht die Abtastwerte beschreibt; <paramref name="maske"/> wird die /SMask.
    /// </summary>
    public static PdfDictionary Schreibe(PdfDocument doc, SKBitmap bild, bool jpeg, int qualitaet,
        PdfDictionary? vorlage = null, PdfReference? maske = null)
    {
        var grau = bild.ColorType is SKColorType.Gray8 or SKColorType.Alpha8;
        var daten = jpeg ? AlsJpeg(bild, qualitaet) ?? throw new PdfFehler("Das Bild liess sich nicht speichern.")
                         : Abtastwerte(bild, grau);
        var aus = PdfHilfe.NeuerStrom(doc, daten, !jpeg);
        if (vorlage is not null)
            foreach (var k in vorlage.Elements.Keys.Except(["/Length", "/Filter", "/DecodeParms", "/Decode", "/SMask", "/Width", "/Height", "/BitsPerComponent", "/ColorSpace"]))
                aus.Elements[k] = vorlage.Elements[k];
        Beschreiben(aus, bild.Width, bild.Height, grau, jpeg ? "/DCTDecode" : "/FlateDecode");
        if (maske is not null) aus.Elements["/SMask"] = maske;
        return aus;
    }

    /// <summary>Ein Bild mit Durchsicht: die Farben als RGB, die Deckkraft als graue /SMask.</summary>
    public static PdfDictionary SchreibeMitAlpha(PdfDocument doc, SKBitmap bild)
    {
        using var farbe = Rgba(bild);
        using var alpha = new SKBitmap(new SKImageInfo(bild.Width, bild.Height, SKColorType.Gray8, SKAlphaType.Opaque));
        var px = Pixel(farbe);
        var ap = Pixel(alpha);
        for (var y = 0; y < bild.Height; y++)
            for (var x = 0; x < bild.Width; x++)
                ap[y * alpha.RowBytes + x] = px[y * farbe.RowBytes + x * 4 + 3];
        alpha.NotifyPixelsChanged();
        var maske = Schreibe(doc, alpha, false, 100);
        return Schreibe(doc, farbe, false, 100, null, maske.Reference);
    }

    /// <summary>
    /// Trägt ein, was ein Bildobjekt über seine Abtastwerte sagt: Bildart, Grösse, 8 Bit,
    /// Grau oder RGB und den Filter.
    /// </summary>
    internal static void Beschreiben(PdfDictionary bild, int breite, int hoehe, bool grau, string filter)
    {
        bild.Elements["/Type"] = new PdfName("/XObject");
        bild.Elements["/Subtype"] = new PdfName("/Image");
        bild.Elements["/Width"] = new PdfInteger(breite);
        bild.Elements["/Height"] = new PdfInteger(hoehe);
        bild.Elements["/BitsPerComponent"] = new PdfInteger(8);
        bild.Elements["/ColorSpace"] = new PdfName(grau ? "/DeviceGray" : "/DeviceRGB");
        bild.Elements["/Filter"] = new PdfName(filter);
    }

    /// <summary>Das Bild als JPEG; null, wenn Skia es nicht schreiben kann.</summary>
    internal static byte[]? AlsJpeg(SKBitmap bild, int qualitaet)
    {
        using var image = SKImage.FromBitmap(bild);
        using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, qualitaet);
        return jpeg?.ToArray();
    }

    /// <summary>Die Abtastwerte Zeile für Zeile: ein Byte je Pixel in Grau, sonst drei (RGB).</summary>
    private static byte[] Abtastwerte(SKBitmap bild, bool grau)
    {
        using var rgba = grau ? null : Rgba(bild);
        var quelle = rgba ?? bild;
        var px = Pixel(quelle);
        var je = grau ? 1 : 3;
        var aus = new byte[bild.Width * bild.Height * je];
        for (var y = 0; y < bild.Height; y++)
            for (var x = 0; x < bild.Width; x++)
                if (grau) aus[y * bild.Width + x] = px[y * quelle.RowBytes + x];
                else px.Slice(y * quelle.RowBytes + x * 4, 3).CopyTo(aus.AsSpan((y * bild.Width + x) * 3));
        return aus;
    }

    /// <summary>Wie viele Werte ein Pixel hat: 1 (Grau), 3 (RGB) oder 0, wenn der Farbraum nicht gelesen wird.</summary>
    private static int Komponenten(PdfItem? farbraum, bool maske)
    {
        var f = PdfHilfe.Aufloesen(farbraum);
        // An ICC profile with one or three components reads as gray or RGB.
        if (f is PdfArray { Elements.Count: 2 } icc && PdfHilfe.NameVon(icc.Elements[0]) == "/ICCBased")
            return PdfHilfe.Woerterbuch(icc.Elements[1]) is { } profil && PdfHilfe.Zahl(profil.Elements["/N"]) is 1 or 3
                ? (int)PdfHilfe.Zahl(profil.Elements["/N"]) : 0;
        return (f as PdfName)?.Value switch
        {
            "/DeviceGray" => 1,
            "/DeviceRGB" => 3,
            null when f is null && maske => 1,
            _ => 0,
        };
    }

    /// <summary>Eine Kopie als Rgba8888 ohne vormultiplizierte Deckkraft.</summary>
    private static SKBitmap Rgba(SKBitmap bild)
    {
        var aus = new SKBitmap(new SKImageInfo(bild.Width, bild.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using var quelle = bild.PeekPixels();
        using var ziel = aus.PeekPixels();
        quelle.ReadPixels(ziel);
        return aus;
    }

    /// <summary>Die Pixel einer Bitmap zum Lesen und Schreiben.</summary>
    private static unsafe Span<byte> Pixel(SKBitmap bild) => new((void*)bild.GetPixels(), bild.ByteCount);
}
