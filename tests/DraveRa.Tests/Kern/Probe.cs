using DraveRa.Kern;
using DraveRa.Kern.Pdfium;
using PdfSharp.Pdf;

namespace DraveRa.Tests.Kern;

/// <summary>Test-PDFs und ihr Text, gelesen mit PDFium.</summary>
internal static class Probe
{
    /// <summary>Eine A4-Seite je Text, in Helvetica 24 pt oben links.</summary>
    public static byte[] Pdf(params string[] texte)
    {
        using var doc = new PdfDocument();
        foreach (var t in texte)
        {
            var seite = doc.AddPage();
            seite.Elements["/MediaBox"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0), new PdfReal(595), new PdfReal(842));
            var schrift = PdfHilfe.HelveticaAnmelden(seite);
            PdfHilfe.InhaltAnhaengen(seite, $"BT {schrift} 24 Tf 72 700 Td ({t}) Tj ET");
        }
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>Der Text jeder Seite, ohne Rand.</summary>
    public static string[] Texte(byte[] pdf)
    {
        using var doc = PdfiumDokument.Oeffnen(pdf);
        return Enumerable.Range(0, doc.Seitenzahl).Select(i => doc.Text(i).Trim()).ToArray();
    }
}
