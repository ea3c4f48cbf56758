using System.IO.Compression;
using System.Security;
using System.Text;
using DraveRa.Kern.Pdfium;
using SkiaSharp;

namespace DraveRa.Kern;

/// <summary>Das PDF in anderen Formaten: Seiten als Bilder, der Text als Text- oder Word-Datei.</summary>
public static class Export
{
    /// <summary>Die Seiten als PNG in 150 dpi, in der Folge der Liste.</summary>
    public static IReadOnlyList<byte[]> AlsBilder(byte[] pdf, IReadOnlyList<int> seiten)
    {
        using var doc = PdfiumDokument.Oeffnen(pdf);
        var bilder = new List<byte[]>();
        foreach (var i in seiten)
        {
            if (i < 0 || i >= doc.Seitenzahl) throw new PdfFehler("Diese Seite gibt es nicht.");
            using var bitmap = doc.Rendern(i, 150);
            using var bild = SKImage.FromBitmap(bitmap);
            using var png = bild.Encode(SKEncodedImageFormat.Png, 100)
                ?? throw new PdfFehler("Die Seite liess sich nicht als Bild speichern.");
            bilder.Add(png.ToArray());
        }
        return bilder;
    }

    /// <summary>Der Text aller Seiten; eine Leerzeile trennt die Seiten.</summary>
    public static string AlsText(byte[] pdf) => string.Join("\n\n", SeitenText(pdf));

    /// <summary>
    /// Der Text als Word-Datei (.docx): ein Absatz je Zeile, ein Seitenumbruch je Seite,
    /// ohne Layout.
    /// </summary>
    public static byte[] AlsWord(byte[] pdf)
    {
        var koerper = new StringBuilder();
        var seiten = SeitenText(pdf);
        for (var s = 0; s < seiten.Count; s++)
        {
            var zeilen = seiten[s].Split('\n');
            for (var z = 0; z < zeilen.Length; z++)
            {
                koerper.Append("<w:p><w:r><w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(zeilen[z])).Append("</w:t></w:r>");
                // The page break ends the last paragraph of every page but the last.
                if (z == zeilen.Length - 1 && s < seiten.Count - 1) koerper.Append("<w:r><w:br w:type=\"page\"/></w:r>");
                koerper.Append("</w:p>");
            }
        }

        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Teil(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
            }
            Teil("[Content_Types].xml",
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                + "</Types>");
            Teil("_rels/.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                + "</Relationships>");
            Teil("word/document.xml",
                "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                + koerper + "</w:body></w:document>");
        }
        return ms.ToArray();
    }

    /// <summary>Der Text je Seite, Zeilen mit \n getrennt, ohne Zeichen, die XML nicht erlaubt.</summary>
    private static List<string> SeitenText(byte[] pdf)
    {
        using var doc = PdfiumDokument.Oeffnen(pdf);
        return Enumerable.Range(0, doc.Seitenzahl)
            .Select(i => new string(doc.Text(i).Replace("\r\n", "\n").Replace('\r', '\n')
                .Where(c => c is '\n' or '\t' || !char.IsControl(c)).ToArray()))
            .ToList();
    }
}
