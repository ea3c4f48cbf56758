/*
 * Declares the native PDFium entry points as LibraryImport partial methods, with the render and
 * bitmap constants they take and the FsMatrix layout. All calls go through the shared Sperre
 * object, which PdfiumDokument locks around every use; Bereitstellen initialises the library once
 * and relies on being called under that lock.
 */
using System.Runtime.InteropServices;

namespace DraveRa.Kern.Pdfium;

/// <summary>
/// Die Aufrufe in die mitgelieferte PDFium Bibliothek.
/// </summary>
internal static partial class PdfiumNativ
{
    /// <summary>
    /// The one lock for every native call, across all open documents.
    /// </summary>
    public static readonly object Sperre = new();
    private const string Bibliothek = "pdfium";
    private static bool _bereit;

    /// <summary>
    /// Not thread-safe on its own: the check and set of _bereit form one step only because callers
    /// hold Sperre, as Oeffnen does.
    /// </summary>
    public static void Bereitstellen()
    {
        if (_bereit) return;
        FPDF_InitLibrary();
        _bereit = true;
    }

    /// <summary>
    /// Render flags, combined with bitwise OR before being passed as flags.
    /// </summary>
    public const int FPDF_ANNOT = 1;
    public const int FPDF_LCD_TEXT = 2;
    public const int FPDF_PRINTING = 0x0800;
    /// <summary>
    /// Byte order blue, green, red, alpha, matching SkiaSharp's Bgra8888.
    /// </summary>
    public const int FPDFBitmap_BGRA = 4;

    [LibraryImport(Bibliothek)]
    public static partial void FPDF_InitLibrary();

    /// <summary>
    /// A zero passwort pointer means opening without a password.
    /// </summary>
    [LibraryImport(Bibliothek)]
    public static partial IntPtr FPDF_LoadMemDocument64(IntPtr daten, nuint groesse, IntPtr passwort);

    [LibraryImport(Bibliothek)]
    public static partial void FPDF_CloseDocument(IntPtr doc);

    [LibraryImport(Bibliothek)]
    public static partial int FPDF_GetPageCount(IntPtr doc);

    [LibraryImport(Bibliothek)]
    public static partial uint FPDF_GetLastError();

    [LibraryImport(Bibliothek)]
    public static partial IntPtr FPDF_LoadPage(IntPtr doc, int index);

    [LibraryImport(Bibliothek)]
    public static partial void FPDF_ClosePage(IntPtr seite);

    [LibraryImport(Bibliothek)]
    public static partial float FPDF_GetPageWidthF(IntPtr seite);

    [LibraryImport(Bibliothek)]
    public static partial float FPDF_GetPageHeightF(IntPtr seite);

    /// <summary>
    /// erste points to an existing pixel buffer and zeile is its row stride in bytes.
    /// </summary>
    [LibraryImport(Bibliothek)]
    public static partial IntPtr FPDFBitmap_CreateEx(int breite, int hoehe, int format, IntPtr erste, int zeile);

    /// <summary>
    /// The color is one 32-bit value; Rendern passes 0xFFFFFFFF for opaque white.
    /// </summary>
    [LibraryImport(Bibliothek)]
    public static partial int FPDFBitmap_FillRect(IntPtr bitmap, int links, int oben, int breite, int hoehe, uint farbe);

    [LibraryImport(Bibliothek)]
    public static partial void FPDFBitmap_Destroy(IntPtr bitmap);

    [LibraryImport(Bibliothek)]
    public static partial void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr seite, int x, int y, int breite, int hoehe, int drehung, int flags);

    [LibraryImport(Bibliothek)]
    public static partial IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr doc, IntPtr info);

    [LibraryImport(Bibliothek)]
    public static partial void FPDFDOC_ExitFormFillEnvironment(IntPtr form);

    [LibraryImport(Bibliothek)]
    public static partial void FORM_OnAfterLoadPage(IntPtr seite, IntPtr form);

    [LibraryImport(Bibliothek)]
    public static partial void FORM_OnBeforeClosePage(IntPtr seite, IntPtr form);

    [LibraryImport(Bibliothek)]
    public static partial void FPDF_FFLDraw(IntPtr form, IntPtr bitmap, IntPtr seite, int x, int y, int breite, int hoehe, int drehung, int flags);

    [LibraryImport(Bibliothek)]
    public static partial void FPDF_SetFormFieldHighlightAlpha(IntPtr form, byte alpha);

    [LibraryImport(Bibliothek)]
    public static partial IntPtr FPDFText_LoadPage(IntPtr seite);

    [LibraryImport(Bibliothek)]
    public static partial void FPDFText_ClosePage(IntPtr text);

    [LibraryImport(Bibliothek)]
    public static partial int FPDFText_CountChars(IntPtr text);

    [LibraryImport(Bibliothek)]
    public static partial uint FPDFText_GetUnicode(IntPtr text, int index);

    /// <summary>
    /// puffer must hold anzahl plus one UTF-16 units; the result counts the terminator too.
    /// </summary>
    [LibraryImport(Bibliothek)]
    public static unsafe partial int FPDFText_GetText(IntPtr text, int start, int anzahl, ushort* puffer);

    [LibraryImport(Bibliothek)]
    public static partial int FPDFText_IsGenerated(IntPtr text, int index);

    [LibraryImport(Bibliothek)]
    public static partial double FPDFText_GetFontSize(IntPtr text, int index);

    [LibraryImport(Bibliothek)]
    public static partial int FPDFText_GetFontWeight(IntPtr text, int index);

    [LibraryImport(Bibliothek)]
    public static partial float FPDFText_GetCharAngle(IntPtr text, int index);

    /// <summary>Rechnet einen Seitenwert in Gerätewerte des Bildes um.</summary>
    [LibraryImport(Bibliothek)]
    public static partial int FPDF_PageToDevice(IntPtr seite, int x, int y, int breite, int hoehe, int drehung, double seiteX, double seiteY, out int geraetX, out int geraetY);

    /// <summary>
    /// Box edges come in page points.
    /// </summary>
    [LibraryImport(Bibliothek)]
    public static partial int FPDFText_GetCharBox(IntPtr text, int index, out double links, out double rechts, out double unten, out double oben);

    [LibraryImport(Bibliothek)]
    public static partial int FPDFText_GetCharOrigin(IntPtr text, int index, out double x, out double y);

    /// <summary>
    /// Returns nonzero on success; the out values are only used then.
    /// </summary>
    [LibraryImport(Bibliothek)]
    public static partial int FPDFText_GetFillColor(IntPtr text, int index, out uint r, out uint g, out uint b, out uint a);

    /// <summary>
    /// The result is the length of the name in bytes including the null terminator; Details reads
    /// the buffer only when that length fits.
    /// </summary>
    [LibraryImport(Bibliothek)]
    public static unsafe partial nuint FPDFText_GetFontInfo(IntPtr text, int index, byte* puffer, nuint laenge, out int flags);

    [LibraryImport(Bibliothek)]
    public static partial int FPDFText_GetMatrix(IntPtr text, int index, out FsMatrix matrix);
}

/// <summary>PDFiums FS_MATRIX: die sechs Zahlen a b c d e f einer Abbildung.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FsMatrix
{
    /// <summary>
    /// Sequential layout keeps the six floats in the order a to f expected by the native struct.
    /// </summary>
    public float A, B, C, D, E, F;
}
