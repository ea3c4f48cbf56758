/*
 * Opens a PDF from a byte array with the native PDFium library and reads it page by page: page
 * size, rendering into a caller's buffer or a new SKBitmap, mapping page points to pixels or to a
 * view matrix, and the characters or plain text of a page. Every public call takes the shared
 * PdfiumNativ.Sperre lock, and every helper that loads a page closes it in a finally block, so no
 * page handle outlives the call. The native document, its form environment, the zeroed info block
 * and the copied PDF bytes stay alive together until Dispose releases them in reverse order.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace DraveRa.Kern.Pdfium;

/// <summary>
/// Ein geöffnetes PDF. Alle Aufrufe gehen durch die gemeinsame Sperre <see cref="PdfiumNativ.Sperre"/>.
/// </summary>
public sealed class PdfiumDokument : IDisposable
{
    /// <summary>
    /// Owned by this instance and must stay allocated while _doc is open, because the document is
    /// loaded from this memory and not from the managed array.
    /// </summary>
    private IntPtr _speicher;                                        // die Bytes des PDF
    private IntPtr _doc;                                             // FPDF_DOCUMENT
    private IntPtr _formInfo;                                        // FPDF_FORMFILLINFO
    private IntPtr _form;                                            // FPDF_FORMHANDLE

    /// <summary>Pixelgrenze je Ausgabe, gerechnet wird mit 64 Bit.</summary>
    public const long MaxPixel = 60_000_000;

    /// <summary>
    /// Runs inside the lock held by Oeffnen; if the form environment cannot be created, _form stays
    /// zero and rendering simply skips the form layer.
    /// </summary>
    private unsafe PdfiumDokument(IntPtr speicher, IntPtr doc)
    {
        _speicher = speicher;
        _doc = doc;
        _formInfo = Marshal.AllocHGlobal(512);
        // The info block is zeroed so that only the version field is set and every callback
        // pointer stays null.
        new Span<byte>((void*)_formInfo, 512).Clear();
        Marshal.WriteInt32(_formInfo, 1);                            // FFI_VERSION
        _form = PdfiumNativ.FPDFDOC_InitFormFillEnvironment(doc, _formInfo);
        if (_form != IntPtr.Zero)
            PdfiumNativ.FPDF_SetFormFieldHighlightAlpha(_form, 0);   // Formularfelder nicht einfärben
    }

    /// <summary>Öffnet ein PDF aus dem Arbeitsspeicher.</summary>
    public static PdfiumDokument Oeffnen(byte[] daten)
    {
        if (daten.Length == 0) throw new PdfFehler("Die Datei ist leer.");
        // Initialisation, copying and loading happen under one lock, so the library is initialised
        // once before any document is loaded.
        lock (PdfiumNativ.Sperre)
        {
            PdfiumNativ.Bereitstellen();
            // The bytes are copied into unmanaged memory that the new instance takes over as
            // _speicher; the caller's array can be reused afterwards.
            IntPtr puffer = Marshal.AllocHGlobal(daten.Length);
            Marshal.Copy(daten, 0, puffer, daten.Length);
            IntPtr doc = PdfiumNativ.FPDF_LoadMemDocument64(puffer, (nuint)daten.Length, IntPtr.Zero);
            if (doc == IntPtr.Zero)
            {
                // The error code is read before freeing the buffer so no other native call can
                // overwrite it.
                uint code = PdfiumNativ.FPDF_GetLastError();
                Marshal.FreeHGlobal(puffer);
                string grund = code switch
                {
                    4 => "Dieses PDF ist mit einem Passwort geschützt. Öffne es zuerst mit dem Passwort und speichere es ohne Schutz.",
                    3 => "Diese Datei ist kein PDF oder sie ist beschädigt.",
                    5 => "Dieses PDF verwendet einen Schutz, den die App nicht kennt.",
                    _ => "Das PDF lässt sich nicht öffnen.",
                };
                throw new PdfFehler(grund);
            }
            return new PdfiumDokument(puffer, doc);
        }
    }

    /// <summary>
    /// Throws ObjectDisposedException after Dispose, because Pruefe sees the zeroed handle.
    /// </summary>
    public int Seitenzahl { get { lock (PdfiumNativ.Sperre) { Pruefe(); return PdfiumNativ.FPDF_GetPageCount(_doc); } } }

    /// <summary>Die Seitengröße in Punkt.</summary>
    public (double B, double H) Groesse(int index)
    {
        lock (PdfiumNativ.Sperre)
        {
            // Each call loads the page afresh and closes it again; nothing is cached.
            IntPtr seite = Seite(index);
            try { return (PdfiumNativ.FPDF_GetPageWidthF(seite), PdfiumNativ.FPDF_GetPageHeightF(seite)); }
            finally { PdfiumNativ.FPDF_ClosePage(seite); }
        }
    }

    /// <summary>Rendert eine Seite in einen Puffer von vorgegebener Größe und Zeilenlänge,
    /// bei <paramref name="mitAnmerkungen"/> mit den Anmerkungen und den ausgefüllten
    /// Formularfeldern.</summary>
    public void Rendern(int index, int breite, int hoehe, IntPtr puffer, int zeilenBytes, bool mitAnmerkungen = true)
    {
        // A zero or negative size returns without touching the buffer or taking the lock.
        if (breite <= 0 || hoehe <= 0) return;
        lock (PdfiumNativ.Sperre)
        {
            IntPtr seite = Seite(index);
            // The bitmap wraps the caller's buffer with the given row stride, so the pixels are
            // written straight into that memory; the buffer must hold hoehe rows of zeilenBytes.
            IntPtr bitmap = PdfiumNativ.FPDFBitmap_CreateEx(breite, hoehe, PdfiumNativ.FPDFBitmap_BGRA, puffer, zeilenBytes);
            try
            {
                if (bitmap == IntPtr.Zero) throw new PdfFehler("Für die Seite fehlt Arbeitsspeicher.");
                // Painted white first, so areas the page leaves uncovered end up opaque white and
                // not transparent.
                PdfiumNativ.FPDFBitmap_FillRect(bitmap, 0, 0, breite, hoehe, 0xFFFFFFFF);   // weiß
                int kennzeichen = (mitAnmerkungen ? PdfiumNativ.FPDF_ANNOT : 0) | PdfiumNativ.FPDF_LCD_TEXT;
                PdfiumNativ.FPDF_RenderPageBitmap(bitmap, seite, 0, 0, breite, hoehe, 0, kennzeichen);
                // Form fields are drawn only in a second pass over the same bitmap, after the page
                // content, so filled values sit on top of it.
                if (mitAnmerkungen && _form != IntPtr.Zero)
                {
                    // Die ausgefüllten Formularfelder zeichnet die Formularumgebung eigens.
                    PdfiumNativ.FORM_OnAfterLoadPage(seite, _form);
                    PdfiumNativ.FPDF_FFLDraw(_form, bitmap, seite, 0, 0, breite, hoehe, 0, kennzeichen);
                    PdfiumNativ.FORM_OnBeforeClosePage(seite, _form);
                }
            }
            finally
            {
                // Destroying the bitmap wrapper happens before closing the page.
                if (bitmap != IntPtr.Zero) PdfiumNativ.FPDFBitmap_Destroy(bitmap);
                PdfiumNativ.FPDF_ClosePage(seite);
            }
        }
    }

    /// <summary>Rendert die ganze Seite zu einem Bild in
    /// <paramref name="dpi"/>. Bei <paramref name="mitAnmerkungen"/> zusätzlich mit den
    /// ausgefüllten Formularfeldern.</summary>
    public SKBitmap Rendern(int index, double dpi, bool mitAnmerkungen = true)
    {
        var (b, h) = Groesse(index);
        // Points are 1/72 inch. Example: an A4 page of 595 by 842 points at 300 dpi gives 2479 by
        // 3508 pixels, about 8.7 million, well under MaxPixel.
        int breite = Math.Max(1, (int)Math.Round(b / 72.0 * dpi));
        int hoehe = Math.Max(1, (int)Math.Round(h / 72.0 * dpi));
        if ((long)breite * hoehe > MaxPixel)                                 // MaxPixel gilt auch beim Ganzseitenrender.
        {
            // Both sides shrink by the square root of the excess so the aspect ratio stays.
            // Example: the same page at 1200 dpi is 9917 by 14033 pixels; f is about 0.6566,
            // giving 6511 by 9214, which is 59,992,354 pixels; truncation keeps the product at or
            // below MaxPixel.
            double f = Math.Sqrt((double)MaxPixel / ((long)breite * hoehe));
            breite = Math.Max(1, (int)(breite * f));
            hoehe = Math.Max(1, (int)(hoehe * f));
        }
        // Bgra8888 matches the BGRA format passed to FPDFBitmap_CreateEx, so the bitmap's pixel
        // memory and RowBytes can be handed over directly. The caller owns the returned bitmap.
        var bild = new SKBitmap(new SKImageInfo(breite, hoehe, SKColorType.Bgra8888, SKAlphaType.Premul));
        Rendern(index, breite, hoehe, bild.GetPixels(), bild.RowBytes, mitAnmerkungen);
        return bild;
    }

    /// <summary>Die Abbildung Seite nach Pixel in einem gerenderten Bild der Größe
    /// breite mal hoehe.</summary>
    public (int X, int Y) NachPixel(int index, int breite, int hoehe, double x, double y)
    {
        lock (PdfiumNativ.Sperre)
        {
            IntPtr seite = Seite(index);
            try
            {
                // Rotation 0 and an image origin of 0,0; results are rounded to whole pixels by
                // PDFium.
                PdfiumNativ.FPDF_PageToDevice(seite, 0, 0, breite, hoehe, 0, x, y, out int gx, out int gy);
                return (gx, gy);
            }
            finally { PdfiumNativ.FPDF_ClosePage(seite); }
        }
    }

    /// <summary>Die Abbildung Seite nach Ansicht als Matrix, errechnet über
    /// <see cref="NachPixel"/>.</summary>
    public Matrix NachAnsicht(int index)
    {
        var (sb, sh) = Groesse(index);
        // A virtual image at 64 pixels per point keeps the integer rounding of NachPixel below
        // 1/64 point.
        int breite = Math.Max(1, (int)Math.Round(sb * 64.0));
        int hoehe = Math.Max(1, (int)Math.Round(sh * 64.0));
        // Three sampled points give the origin and the images of a 1000-point step along each
        // axis; dividing the differences by 1000 yields the linear part, and je and jh turn pixels
        // back into points.
        var (xn, yn) = NachPixel(index, breite, hoehe, 0, 0);
        var (xB, yB) = NachPixel(index, breite, hoehe, 1000, 0);     // 1000 Punkt waagerecht
        var (xH, yH) = NachPixel(index, breite, hoehe, 0, 1000);
        double je = sb / breite, jh = sh / hoehe;
        // Example: a 612 by 792 page gives 39168 by 50688 pixels and je = jh = 1/64. If PDFium
        // maps (0,0) to (0, 50688), (1000,0) to (64000, 50688) and (0,1000) to (0, -13312), the
        // result is 1, 0, 0, -1, 0, 792, a y flip about the page height.
        return new Matrix((xB - xn) * je / 1000, (yB - yn) * jh / 1000,
                          (xH - xn) * je / 1000, (yH - yn) * jh / 1000,
                          xn * je, yn * jh);
    }

    /// <summary>Die Zeichen der Seite mit ihren Kästen.</summary>
    public IReadOnlyList<PdfZeichen> Zeichen(int index)
    {
        lock (PdfiumNativ.Sperre)
        {
            IntPtr seite = Seite(index);
            IntPtr text = PdfiumNativ.FPDFText_LoadPage(seite);
            try
            {
                // A page whose text cannot be loaded yields an empty list instead of an error.
                if (text == IntPtr.Zero) return Array.Empty<PdfZeichen>();
                int anzahl = PdfiumNativ.FPDFText_CountChars(text);
                // Math.Max guards the capacity against a negative count; the loop then does not
                // run either.
                var ergebnis = new List<PdfZeichen>(Math.Max(0, anzahl));
                for (int i = 0; i < anzahl; i++)
                {
                    PdfiumNativ.FPDFText_GetCharBox(text, i, out double links, out double rechts, out double unten, out double oben);
                    ergebnis.Add(new PdfZeichen((int)PdfiumNativ.FPDFText_GetUnicode(text, i),
                                                links, unten, rechts, oben, PdfiumNativ.FPDFText_IsGenerated(text, i) != 0));
                }
                return ergebnis;
            }
            finally
            {
                if (text != IntPtr.Zero) PdfiumNativ.FPDFText_ClosePage(text);
                PdfiumNativ.FPDF_ClosePage(seite);
            }
        }
    }

    /// <summary>Die Zeichen der Seite mit allen Angaben der Schrift.</summary>
    public unsafe IReadOnlyList<ZeichenDetail> Details(int index)
    {
        lock (PdfiumNativ.Sperre)
        {
            IntPtr seite = Seite(index);
            IntPtr text = PdfiumNativ.FPDFText_LoadPage(seite);
            try
            {
                if (text == IntPtr.Zero) return Array.Empty<ZeichenDetail>();
                int anzahl = PdfiumNativ.FPDFText_CountChars(text);
                var ergebnis = new List<ZeichenDetail>(Math.Max(0, anzahl));
                // One stack buffer of 256 bytes is reused for every character.
                Span<byte> puffer = stackalloc byte[256];                  // für den Schriftnamen
                for (int i = 0; i < anzahl; i++)
                {
                    PdfiumNativ.FPDFText_GetCharBox(text, i, out double l, out double r, out double u, out double o);
                    PdfiumNativ.FPDFText_GetCharOrigin(text, i, out double x, out double y);
                    string font = "";
                    int flags = 0;
                    fixed (byte* zeiger = puffer)
                    {
                        int laenge = (int)PdfiumNativ.FPDFText_GetFontInfo(text, i, zeiger, (uint)puffer.Length, out flags);
                        // The returned length counts the trailing null byte, so one byte is
                        // dropped; a name longer than the buffer leaves font empty instead of
                        // reading a cut-off name.
                        if (laenge > 1 && laenge <= puffer.Length)
                            font = System.Text.Encoding.UTF8.GetString(puffer.Slice(0, laenge - 1));
                    }
                    double fr = 0, fg = 0, fb = 0;
                    // Color channels come as 0 to 255 and are scaled to 0 to 1; if the call fails
                    // the color stays black.
                    if (PdfiumNativ.FPDFText_GetFillColor(text, i, out uint rot, out uint gruen, out uint blau, out _) != 0)
                    {
                        fr = rot / 255.0; fg = gruen / 255.0; fb = blau / 255.0;
                    }
                    // Bold when the reported weight is at least 600 or the flag bit 0x40000 is
                    // set; italic only from the flag bit 0x40.
                    bool fett = PdfiumNativ.FPDFText_GetFontWeight(text, i) >= 600 || (flags & 0x40000) != 0;
                    bool kursiv = (flags & 0x40) != 0;
                    ergebnis.Add(new ZeichenDetail((int)PdfiumNativ.FPDFText_GetUnicode(text, i), x, y, l, u, r, o,
                        PdfiumNativ.FPDFText_IsGenerated(text, i) != 0,
                        PdfiumNativ.FPDFText_GetFontSize(text, i), font, fett, kursiv,
                        fr, fg, fb, PdfiumNativ.FPDFText_GetCharAngle(text, i)));
                }
                return ergebnis;
            }
            finally
            {
                if (text != IntPtr.Zero) PdfiumNativ.FPDFText_ClosePage(text);
                PdfiumNativ.FPDF_ClosePage(seite);
            }
        }
    }

    /// <summary>Der Text der Seite.</summary>
    public unsafe string Text(int index)
    {
        lock (PdfiumNativ.Sperre)
        {
            IntPtr seite = Seite(index);
            IntPtr text = PdfiumNativ.FPDFText_LoadPage(seite);
            try
            {
                if (text == IntPtr.Zero) return "";
                int anzahl = PdfiumNativ.FPDFText_CountChars(text);
                if (anzahl <= 0) return "";
                // PDFium writes a null terminator after the characters, hence one extra slot.
                var puffer = new ushort[anzahl + 1];       // mit Platz für die abschließende Null
                int erzeugt;
                fixed (ushort* p = puffer) erzeugt = PdfiumNativ.FPDFText_GetText(text, 0, anzahl, p);
                var sb = new System.Text.StringBuilder(anzahl);
                // The returned count includes the terminator, so erzeugt minus one UTF-16 units
                // are copied; surrogate pairs pass through unchanged. A zero return gives an empty
                // string.
                for (int i = 0; i < Math.Max(0, erzeugt - 1); i++) sb.Append((char)puffer[i]);
                return sb.ToString();
            }
            finally
            {
                if (text != IntPtr.Zero) PdfiumNativ.FPDFText_ClosePage(text);
                PdfiumNativ.FPDF_ClosePage(seite);
            }
        }
    }

    /// <summary>Die Anzahl der sichtbaren, nicht erzeugten Zeichen der Seite.</summary>
    public int TextZeichen(int index) => Zeichen(index).Count(z => !z.Erzeugt && z.Unicode > 0x20);

    private IntPtr Seite(int index)
    {
        Pruefe();
        // The cast to uint turns a negative index into a huge value, so one comparison rejects
        // both ends.
        if ((uint)index >= PdfiumNativ.FPDF_GetPageCount(_doc)) throw new ArgumentOutOfRangeException(nameof(index));
        IntPtr seite = PdfiumNativ.FPDF_LoadPage(_doc, index);
        // The caller must close the returned page; the message numbers pages from 1.
        return seite != IntPtr.Zero ? seite : throw new PdfFehler($"Seite {index + 1} lässt sich nicht lesen.");
    }

    private void Pruefe()
    {
        if (_doc == IntPtr.Zero) throw new ObjectDisposedException(nameof(PdfiumDokument));
    }

    /// <summary>
    /// Safe to call twice, because each handle is zeroed after release. The form environment is
    /// left before the document closes, and the memory is freed only after the document that reads
    /// it.
    /// </summary>
    public void Dispose()
    {
        lock (PdfiumNativ.Sperre)
        {
            if (_form != IntPtr.Zero) { PdfiumNativ.FPDFDOC_ExitFormFillEnvironment(_form); _form = IntPtr.Zero; }
            if (_doc != IntPtr.Zero) { PdfiumNativ.FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
            if (_formInfo != IntPtr.Zero) { Marshal.FreeHGlobal(_formInfo); _formInfo = IntPtr.Zero; }
            if (_speicher != IntPtr.Zero) { Marshal.FreeHGlobal(_speicher); _speicher = IntPtr.Zero; }
        }
    }
}
