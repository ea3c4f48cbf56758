using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DraveRa.Kern;

/// <summary>
/// Die Seiten eines PDF: zählen, löschen, drehen, ordnen, einfügen, trennen und
/// zusammenfügen. Seiten zählen ab 0.
/// </summary>
public static class Seiten
{
    /// <summary>Wie viele Seiten das PDF hat.</summary>
    public static int Anzahl(byte[] pdf)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }

    /// <summary>Nimmt die Seiten weg; eine doppelt genannte Seite fällt einmal weg.</summary>
    public static byte[] Loeschen(byte[] pdf, IReadOnlyCollection<int> seiten)
    {
        using var doc = PdfHilfe.Oeffnen(pdf);
        // From the back, so the indices still to come stay valid. Pages outside the document
        // are skipped.
        foreach (var i in seiten.Distinct().Where(i => i >= 0 && i < doc.PageCount).OrderByDescending(i => i))
            doc.Pages.RemoveAt(i);
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>Dreht die Seiten um <paramref name="grad"/> (90, -90, 180) im Uhrzeigersinn.</summary>
    public static byte[] Drehen(byte[] pdf, IReadOnlyCollection<int> seiten, int grad)
    {
        using var doc = PdfHilfe.Oeffnen(pdf);
        foreach (var i in seiten.Distinct().Where(i => i >= 0 && i < doc.PageCount))
        {
            var seite = doc.Pages[i].Elements;
            // -90 from 0 gives 270: /Rotate stays within 0..270.
            seite.SetInteger("/Rotate", ((seite.GetInteger("/Rotate") + grad) % 360 + 360) % 360);
        }
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>Ordnet die Seiten neu: die neue Seite i ist die alte Seite <c>reihenfolge[i]</c>.</summary>
    public static byte[] Umsortieren(byte[] pdf, IReadOnlyList<int> reihenfolge)
    {
        using var doc = PdfHilfe.Oeffnen(pdf);
        if (reihenfolge.Count != doc.PageCount || reihenfolge.Distinct().Count() != doc.PageCount
            || reihenfolge.Any(i => i < 0 || i >= doc.PageCount))
            throw new PdfFehler("Die Reihenfolge muss jede Seite genau einmal enthalten.");
        var alt = Enumerable.Range(0, doc.PageCount).Select(i => doc.Pages[i]).ToList();
        // Pages before i are already in place, so the wanted page is found from i on.
        for (var i = 0; i < reihenfolge.Count; i++)
            doc.Pages.MovePage(Enumerable.Range(i, alt.Count - i).First(k => doc.Pages[k] == alt[reihenfolge[i]]), i);
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>Eine leere Seite vor <paramref name="vor"/>, so gross wie die Nachbarseite;
    /// <c>vor</c> gleich der Seitenzahl hängt sie hinten an.</summary>
    public static byte[] LeereSeite(byte[] pdf, int vor)
    {
        using var doc = PdfHilfe.Oeffnen(pdf);
        vor = Math.Clamp(vor, 0, doc.PageCount);
        // The neighbour is the page before, or the first page when inserting at the front.
        var nachbar = Seitenlage.Von(doc.Pages[Math.Max(0, vor - 1)]);
        var seite = doc.Pages.Insert(vor, new PdfPage(doc));
        seite.Elements["/MediaBox"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0),
            new PdfReal(nachbar.Breite), new PdfReal(nachbar.Hoehe));
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>Fügt alle Seiten von <paramref name="dazu"/> vor der Seite <paramref name="vor"/> ein.</summary>
    public static byte[] Einfuegen(byte[] pdf, byte[] dazu, int vor)
    {
        using var doc = PdfHilfe.Oeffnen(pdf);
        using var quelle = PdfHilfe.Oeffnen(dazu, PdfDocumentOpenMode.Import);
        vor = Math.Clamp(vor, 0, doc.PageCount);
        for (var i = 0; i < quelle.PageCount; i++)
            doc.Pages.Insert(vor + i, quelle.Pages[i]);
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>Ein neues PDF aus genau diesen Seiten, in dieser Folge.</summary>
    public static byte[] Auswahl(byte[] pdf, IReadOnlyList<int> seiten)
    {
        using var quelle = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Import);
        return Neu([(quelle, seiten)]);
    }

    /// <summary>Jede Seite als eigenes PDF.</summary>
    public static IReadOnlyList<byte[]> EinzelneSeiten(byte[] pdf)
    {
        using var quelle = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Import);
        return Enumerable.Range(0, quelle.PageCount).Select(i => Neu([(quelle, [i])])).ToList();
    }

    /// <summary>
    /// Trennt nach jeder der genannten Seiten: ein Teil endet mit ihr, der nächste beginnt
    /// danach. Leere Teile gibt es nicht.
    /// </summary>
    public static IReadOnlyList<byte[]> Trennen(byte[] pdf, IEnumerable<int> nach)
    {
        using var quelle = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Import);
        var teile = new List<byte[]>();
        var anfang = 0;
        foreach (var ende in nach.Where(i => i >= 0 && i < quelle.PageCount).Append(quelle.PageCount - 1).Distinct().Order())
        {
            teile.Add(Neu([(quelle, Enumerable.Range(anfang, ende - anfang + 1).ToList())]));
            anfang = ende + 1;
        }
        return teile;
    }

    /// <summary>Alle Seiten der Dokumente hintereinander in einem PDF.</summary>
    public static byte[] Zusammenfuegen(IReadOnlyList<byte[]> pdfs)
    {
        var quellen = new List<PdfDocument>();
        try
        {
            // Opened one by one inside the try, so an unreadable file still closes the ones before it.
            foreach (var p in pdfs) quellen.Add(PdfHilfe.Oeffnen(p, PdfDocumentOpenMode.Import));
            return Neu(quellen.Select(q => (q, (IReadOnlyList<int>)Enumerable.Range(0, q.PageCount).ToList())).ToList());
        }
        finally
        {
            foreach (var q in quellen) q.Dispose();
        }
    }

    /// <summary>Ein neues Dokument aus Seiten anderer Dokumente.</summary>
    private static byte[] Neu(IReadOnlyList<(PdfDocument Quelle, IReadOnlyList<int> Seiten)> teile)
    {
        using var doc = new PdfDocument();
        foreach (var (quelle, seiten) in teile)
            foreach (var i in seiten)
                doc.AddPage(Zeichnen.Seite(quelle, i));
        return PdfHilfe.Speichern(doc);
    }
}
