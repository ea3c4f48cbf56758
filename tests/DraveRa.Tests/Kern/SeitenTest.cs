/*
 * Tests the page operations in Seiten on a three-page document with the pages A, B and C. Results
 * are checked through each page's text read with PDFium, through the /Rotate values read with
 * PdfSharp, or through page counts and sizes. Page indices are counted from 0.
 */
using DraveRa.Kern;
using PdfSharp.Pdf.IO;

namespace DraveRa.Tests.Kern;

public class SeitenTest
{
    /// <summary>
    /// Built once and shared by every test below.
    /// </summary>
    private static readonly byte[] Abc = Probe.Pdf("A", "B", "C");

    [Fact]
    public void Drehen_nach_links_von_null_gibt_270()
    {
        // Turning page 1 by −90 from 0 wraps to 270, and adding 90 to 270 wraps back to 0, so
        // turns are taken modulo 360.
        var gedreht = Seiten.Drehen(Abc, [1], -90);
        Assert.Equal([0, 270, 0], Drehungen(gedreht));
        Assert.Equal([0, 0, 0], Drehungen(Seiten.Drehen(gedreht, [1], 90)));
    }

    private static int[] Drehungen(byte[] pdf)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        // GetInteger yields 0 for a page without /Rotate.
        return Enumerable.Range(0, doc.PageCount).Select(i => doc.Pages[i].Elements.GetInteger("/Rotate")).ToArray();
    }

    /// <summary>
    /// Index 1 given twice removes B once and leaves A and C.
    /// </summary>
    [Fact]
    public void Loeschen_nimmt_eine_doppelt_genannte_Seite_einmal_weg()
        => Assert.Equal(["A", "C"], Probe.Texte(Seiten.Loeschen(Abc, [1, 1])));

    [Fact]
    public void Umsortieren_setzt_die_alte_Seite_r_i_an_die_Stelle_i()
    {
        // Old page r[i] goes to position i, so [2, 0, 1] gives C, A, B. [0, 0, 1] is not a
        // permutation and must raise PdfFehler.
        Assert.Equal(["C", "A", "B"], Probe.Texte(Seiten.Umsortieren(Abc, [2, 0, 1])));
        Assert.Throws<PdfFehler>(() => Seiten.Umsortieren(Abc, [0, 0, 1]));
    }

    [Fact]
    public void Einfuegen_in_der_Mitte_und_am_Ende()
    {
        var dazu = Probe.Pdf("X", "Y");
        // Position 1 inserts before the old page 1; position 3, the page count, appends at the
        // end.
        Assert.Equal(["A", "X", "Y", "B", "C"], Probe.Texte(Seiten.Einfuegen(Abc, dazu, 1)));
        Assert.Equal(["A", "B", "C", "X", "Y"], Probe.Texte(Seiten.Einfuegen(Abc, dazu, 3)));
    }

    [Fact]
    public void LeereSeite_am_Ende_hat_die_Groesse_der_Nachbarseite()
    {
        // Page 2 is turned to landscape, and the blank page appended after it must report the same
        // size in PDFium.
        var quer = Seiten.Drehen(Abc, [2], 90);
        var mehr = Seiten.LeereSeite(quer, 3);
        Assert.Equal(["A", "B", "C", ""], Probe.Texte(mehr));
        using var doc = DraveRa.Kern.Pdfium.PdfiumDokument.Oeffnen(mehr);
        Assert.Equal(doc.Groesse(2), doc.Groesse(3));
    }

    [Fact]
    public void Auswahl_und_EinzelneSeiten_nehmen_nur_ihre_Seiten()
    {
        Assert.Equal(["C", "A"], Probe.Texte(Seiten.Auswahl(Abc, [2, 0])));
        Assert.Equal(["A", "B", "C"], Seiten.EinzelneSeiten(Abc).Select(t => Assert.Single(Probe.Texte(t))));
    }

    [Fact]
    public void Trennen_gibt_nur_Teile_mit_Seiten()
    {
        // Each index ends a part after that page. [0] gives A | B, C, while [2] falls after the
        // last page and yields no empty second part.
        Assert.Equal([["A"], ["B", "C"]], Seiten.Trennen(Abc, [0]).Select(Probe.Texte));
        Assert.Equal([["A", "B", "C"]], Seiten.Trennen(Abc, [2]).Select(Probe.Texte));
    }

    [Fact]
    public void Zusammenfuegen_haengt_die_Dokumente_hintereinander()
    {
        var zusammen = Seiten.Zusammenfuegen([Abc, Probe.Pdf("D")]);
        Assert.Equal(["A", "B", "C", "D"], Probe.Texte(zusammen));
        Assert.Equal(4, Seiten.Anzahl(zusammen));
    }

    [Fact]
    public void Eine_unlesbare_Datei_gibt_PdfFehler()
    {
        // Bytes that are not a PDF must raise PdfFehler, both alone and inside a merge.
        var kaputt = "kein PDF"u8.ToArray();
        Assert.Throws<PdfFehler>(() => Seiten.Anzahl(kaputt));
        Assert.Throws<PdfFehler>(() => Seiten.Zusammenfuegen([Abc, kaputt]));
    }
}
