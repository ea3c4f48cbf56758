/*
 * Each test drives the main view model (u.Vm) inside its own Umgebung, which is disposed by using,
 * and works on probe PDFs whose pages carry single letters. Each step is checked through
 * u.Texte(), page sizes, titles and hints. Dialogs are answered from queues in u.Dateien (Pdfs,
 * Bilder, Ziele), so a queue must be filled before the command that opens the dialog runs.
 * Commands that finish later are awaited, either through u.Tun or through Umgebung.Warten with the
 * condition that marks the end of the work. The last two tests run the self-test and the MCP
 * bridge without a document.
 */
using Avalonia.Headless.XUnit;
using DraveRa.App;
using DraveRa.Kern.Chat;
using SkiaSharp;

namespace DraveRa.Tests.App;

/// <summary>Die Arbeit mit Dateien und Seiten, so wie das Fenster sie an HauptVm gibt.</summary>
public class AppTest
{
    /// <summary>
    /// Three pages with the texts A, B and C, so the order of the letters that u.Texte() returns
    /// shows the order of the pages after each step.
    /// </summary>
    private static readonly byte[] Abc = Kern.Probe.Pdf("A", "B", "C");

    /// <summary>
    /// A plain orange PNG, 40 × 30 pixels unless other sizes are given; it serves as an image file
    /// to open or insert.
    /// </summary>
    private static byte[] Png(int b = 40, int h = 30)
    {
        using var bild = new SKBitmap(b, h);
        bild.Erase(SKColors.Orange);
        return SKImage.FromBitmap(bild).Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    [AvaloniaFact]
    public async Task Start_mit_einem_PDF_zeigt_seine_Seiten()
    {
        using var u = new Umgebung();
        await u.Oeffnen(Abc);
        Assert.Equal(3, u.Vm.Seiten.Count);
        Assert.Equal("probe.pdf", u.Vm.Titel);
        Assert.Equal("Seite 1 von 3", u.Vm.SeitenInfo);
    }

    [AvaloniaFact]
    public async Task Oeffnen_fuegt_mehrere_PDFs_und_Bilder_zu_einem_Dokument()
    {
        using var u = new Umgebung();
        // The queued answer is taken by the file dialog that Oeffnen opens; the expected texts
        // show that the image becomes a page without text between the two PDFs, in the order of
        // the list.
        u.Dateien.Pdfs.Enqueue([u.Datei("a.pdf", Abc), u.Datei("b.png", Png()), u.Datei("c.pdf", Kern.Probe.Pdf("D"))]);
        u.Vm.Oeffnen.Execute(null);
        await Umgebung.Warten(() => u.Vm.HatDokument && u.Vm.Frei);
        Assert.Equal(["A", "B", "C", "", "D"], u.Texte());
        // The leading "• " marks unsaved changes: a document joined from several files has no
        // saved form yet.
        Assert.StartsWith("• ", u.Vm.Titel);
    }

    [AvaloniaFact]
    public async Task Ein_geschuetztes_PDF_fragt_nach_dem_Passwort_und_bleibt_geschuetzt()
    {
        using var u = new Umgebung();
        // Not awaited here: the opening waits for the password, which the test gives through the
        // view model while laeuft is still pending.
        var laeuft = u.Vm.DateienOeffnenAsync([u.Datei("zu.pdf", Schutz.Verschluesseln(Abc, "geheim"))], zuletzt: true);
        await Umgebung.Warten(() => u.Vm.PasswortEingabeOffen);
        Assert.Equal("zu.pdf", u.Vm.OeffnenName);

        u.Vm.OeffnenPasswort = "falsch";
        u.Vm.PasswortBestaetigen.Execute(null);
        // A wrong password keeps the entry open and shows a warning; no document is loaded until
        // the right one comes.
        await Umgebung.Warten(() => u.Vm.PasswortEingabeOffen && u.Vm.HinweisWarnung);
        Assert.Equal("Das Passwort stimmt nicht.", u.Vm.Hinweis);
        Assert.False(u.Vm.HatDokument);

        u.Vm.OeffnenPasswort = "geheim";
        u.Vm.PasswortBestaetigen.Execute(null);
        await laeuft;
        Assert.Equal(["A", "B", "C"], u.Texte());
        Assert.True(u.Vm.HatPasswort);

        var ziel = Path.Combine(u.Ordner, "gespeichert.pdf");
        u.Dateien.Ziele.Enqueue(ziel);
        u.Vm.Speichern.Execute(null);
        await Umgebung.Warten(() => File.Exists(ziel));
        // The saved file still needs the password, so saving keeps the protection of the opened
        // file.
        Assert.True(Schutz.BrauchtPasswort(File.ReadAllBytes(ziel)));
        Assert.Equal(["A", "B", "C"], Kern.Probe.Texte(Schutz.Entsperren(File.ReadAllBytes(ziel), "geheim")));
    }

    [AvaloniaFact]
    public async Task Seiten_waehlen_mit_Ctrl_und_Umschalt()
    {
        using var u = new Umgebung();
        await u.Oeffnen(Abc);
        // Two steps from the first page reach the last one, where SeiteVor can no longer execute.
        u.Vm.SeiteVor.Execute(null);
        u.Vm.SeiteVor.Execute(null);
        Assert.False(u.Vm.SeiteVor.CanExecute(null));
        Assert.Equal("Seite 3 von 3", u.Vm.SeitenInfo);

        // With hinzufuegen the clicked page joins the current page 2, giving [0, 2]; the range
        // click on 1 then gives [0, 1], spanning from the page clicked before and replacing the
        // earlier selection.
        u.Vm.SeiteAnklicken(0, hinzufuegen: true, bereich: false);
        Assert.Equal([0, 2], u.Vm.Auswahl());
        u.Vm.SeiteAnklicken(1, hinzufuegen: false, bereich: true);
        Assert.Equal([0, 1], u.Vm.Auswahl());
        Assert.Equal("2 Seiten gewählt", u.Vm.AuswahlText);
        // A plain click replaces the whole selection with the clicked page.
        u.Vm.SeiteAnklicken(2, hinzufuegen: false, bereich: false);
        Assert.Equal([2], u.Vm.Auswahl());
    }

    [AvaloniaFact]
    public async Task Zoom_vergroessern_verkleinern_einpassen()
    {
        using var u = new Umgebung();
        await u.Oeffnen(Abc);
        // A view 643 wide fits the page at zoom 1.0.
        u.Vm.SichtGroesse(643, 700);
        Assert.Equal(1.0, u.Vm.Zoom);
        u.Vm.ZoomPlus.Execute(null);
        Assert.Equal("125 %", u.Vm.ZoomText);
        u.Vm.ZoomMinus.Execute(null);
        // From 1.25, two steps down end at 0.8.
        u.Vm.ZoomMinus.Execute(null);
        Assert.Equal(0.8, u.Vm.Zoom);
        // Resizing does not refit after a manual zoom; fitting turns it back on.
        u.Vm.SichtGroesse(1200, 700);
        Assert.Equal(0.8, u.Vm.Zoom);
        u.Vm.ZoomEinpassen.Execute(null);
        Assert.Equal(1.6, u.Vm.Zoom);
    }

    [AvaloniaFact]
    public async Task Drehen_Rueckgaengig_und_Wiederholen()
    {
        using var u = new Umgebung();
        await u.Oeffnen(Abc);
        // Rotating an A4 page swaps its width and height in points, 595 × 842 becoming 842 × 595.
        await u.Tun(u.Vm.DrehenRechts);
        Assert.Equal((842, 595), u.Vm.Dok!.Anzeige.Groesse(0));
        await u.Tun(u.Vm.Rueckgaengig);
        Assert.Equal((595, 842), u.Vm.Dok!.Anzeige.Groesse(0));
        await u.Tun(u.Vm.Wiederholen);
        // After redo page 0 stands at 90; two left turns take it to -90, which is again landscape,
        // while page 1 was never touched.
        await u.Tun(u.Vm.DrehenLinks);
        await u.Tun(u.Vm.DrehenLinks);
        Assert.Equal((842, 595), u.Vm.Dok!.Anzeige.Groesse(0));
        Assert.Equal((595, 842), u.Vm.Dok!.Anzeige.Groesse(1));
    }

    [AvaloniaFact]
    public async Task Loeschen_und_alle_Seiten_zu_loeschen_geht_nicht()
    {
        using var u = new Umgebung();
        await u.Oeffnen(Abc);
        u.Vm.SeiteAnklicken(1, false, false);
        await u.Tun(u.Vm.SeitenLoeschen);
        Assert.Equal(["A", "C"], u.Texte());

        // Adding page 0 to the selection would remove every remaining page, so the deletion is
        // refused with a warning and the texts stay A, C.
        u.Vm.SeiteAnklicken(0, true, false);
        await u.Tun(u.Vm.SeitenLoeschen);
        Assert.Equal(["A", "C"], u.Texte());
        Assert.True(u.Vm.HinweisWarnung);
    }

    [AvaloniaFact]
    public async Task PDF_leere_Seite_und_Bilder_einfuegen_nach_der_aktuellen_Seite()
    {
        using var u = new Umgebung();
        await u.Oeffnen(Abc);
        u.Dateien.Pdfs.Enqueue([u.Datei("x.pdf", Kern.Probe.Pdf("X"))]);
        // The PDF goes in after the current first page, so X follows A.
        u.Vm.SeitenEinfuegen.Execute(null);
        await Umgebung.Warten(() => u.Vm.Seiten.Count == 4 && u.Vm.Frei);
        Assert.Equal(["A", "X", "B", "C"], u.Texte());

        // The blank page follows X, which is the current page after the insertion.
        await u.Tun(u.Vm.LeereSeiteEinfuegen);
        Assert.Equal(["A", "X", "", "B", "C"], u.Texte());

        u.Dateien.Bilder.Enqueue([u.Datei("y.png", Png(400, 300)), u.Datei("z.png", Png())]);
        // Each image becomes its own page, giving 7 pages, and the current page moves to the first
        // image page at index 3.
        await u.Tun(u.Vm.BilderEinfuegen);
        Assert.Equal(7, u.Vm.Seiten.Count);
        Assert.Equal(3, u.Vm.AktuelleSeite);
        // A 400 × 300 image at 150 dpi is 192 × 144 points.
        Assert.Equal((192, 144), u.Vm.Dok!.Anzeige.Groesse(3));
    }

    [AvaloniaFact]
    public async Task Trennen_nach_Auswahl_einzeln_und_an_der_aktuellen_Seite()
    {
        using var u = new Umgebung();
        await u.Oeffnen(Abc);
        var ordner = Directory.CreateDirectory(Path.Combine(u.Ordner, "teile")).FullName;

        // A plain click on page 2, then page 0 added, so the part written contains A and C in
        // document order.
        u.Vm.SeiteAnklicken(2, false, false);
        u.Vm.SeiteAnklicken(0, true, false);
        u.Dateien.Ziele.Enqueue(Path.Combine(ordner, "auswahl.pdf"));
        await u.Tun(u.Vm.Trennen, "Auswahl");
        Assert.Equal(["A", "C"], Kern.Probe.Texte(File.ReadAllBytes(Path.Combine(ordner, "auswahl.pdf"))));

        u.Dateien.Ziele.Enqueue(ordner);
        // One file per page into the chosen folder, named after the document with a two-digit page
        // number.
        await u.Tun(u.Vm.Trennen, "Einzeln");
        Assert.Equal(["B"], Kern.Probe.Texte(File.ReadAllBytes(Path.Combine(ordner, "probe Seite 02.pdf"))));

        u.Vm.SeiteAnklicken(1, false, false);
        u.Dateien.Ziele.Enqueue(ordner);
        // Splitting after the current page 1 gives A, B in the first part and C in the second.
        await u.Tun(u.Vm.Trennen, "Teilen");
        Assert.Equal(["A", "B"], Kern.Probe.Texte(File.ReadAllBytes(Path.Combine(ordner, "probe Teil 1.pdf"))));
        Assert.Equal(["C"], Kern.Probe.Texte(File.ReadAllBytes(Path.Combine(ordner, "probe Teil 2.pdf"))));
    }

    [AvaloniaFact]
    public async Task Verkleinern_normal_und_stark()
    {
        using var u = new Umgebung();
        using var foto = new SKBitmap(1600, 1200);
        // A fixed seed makes the noisy photo, and so the sizes compared below, the same on every
        // run.
        var zufall = new Random(3);
        for (var y = 0; y < 1200; y++)
            for (var x = 0; x < 1600; x++) foto.SetPixel(x, y, new SKColor((byte)(x / 7), (byte)(y / 5), (byte)zufall.Next(90, 160)));
        var png = SKImage.FromBitmap(foto).Encode(SKEncodedImageFormat.Png, 100).ToArray();
        await u.Oeffnen(Zeichnen.BildDateiSetzen(Abc, 0, new Rechteck(50, 50, 300, 225), png));
        var vorher = u.Vm.Dok!.Daten.Length;

        await u.Tun(u.Vm.Verkleinern, "Normal");
        var normal = u.Vm.Dok!.Daten.Length;
        // Undo brings back the original before the strong run, so both results are measured
        // against the same input.
        await u.Tun(u.Vm.Rueckgaengig);
        await u.Tun(u.Vm.Verkleinern, "Stark");
        Assert.True(normal < vorher && u.Vm.Dok!.Daten.Length < normal, $"{vorher} > {normal} > {u.Vm.Dok!.Daten.Length}");
        Assert.Equal(3, u.Vm.Seiten.Count);
        Assert.StartsWith("Verkleinert von", u.Vm.Hinweis);
    }

    [AvaloniaFact]
    public async Task Speichern_und_Speichern_unter_und_der_Titel_zeigt_Ungespeichertes()
    {
        using var u = new Umgebung();
        await u.Oeffnen(Abc);
        await u.Tun(u.Vm.DrehenRechts);
        Assert.Equal("• probe.pdf", u.Vm.Titel);

        var ziel = Path.Combine(u.Ordner, "neu.pdf");
        u.Dateien.Ziele.Enqueue(ziel);
        // The first save asks for a target and the title loses its "•".
        u.Vm.Speichern.Execute(null);
        await Umgebung.Warten(() => u.Vm.Titel == "neu.pdf");
        Assert.Equal((842, 595), DraveRa.Kern.Pdfium.PdfiumDokument.Oeffnen(File.ReadAllBytes(ziel)).Groesse(0));

        // The second save goes to the same file without asking.
        await u.Tun(u.Vm.SeitenLoeschen);
        u.Vm.Speichern.Execute(null);
        await Umgebung.Warten(() => u.Vm.Titel == "neu.pdf");
        Assert.Equal(["B", "C"], Kern.Probe.Texte(File.ReadAllBytes(ziel)));

        var anders = Path.Combine(u.Ordner, "anders");
        // A target without an extension is saved with ".pdf" appended.
        u.Dateien.Ziele.Enqueue(anders);
        u.Vm.SpeichernUnter.Execute(null);
        await Umgebung.Warten(() => u.Vm.Titel == "anders.pdf");
        Assert.True(File.Exists(anders + ".pdf"));
    }

    [AvaloniaFact]
    public async Task Schliessen_mit_Ungespeichertem_fragt_zuerst()
    {
        using var u = new Umgebung();
        await u.Oeffnen(Abc);
        await u.Tun(u.Vm.DrehenRechts);
        u.Vm.Schliessen.Execute(null);
        // The three answers in this order; index 1 is "Nicht speichern", used below to close
        // without saving.
        Assert.Equal(["Abbrechen", "Nicht speichern", "Speichern …"], u.Vm.Frage!.Antworten.Select(a => a.Text));

        // Escape takes the cancelling answer.
        u.Vm.DialogSchliessen();
        await Umgebung.Warten(() => u.Vm.Frage is null);
        Assert.True(u.Vm.HatDokument);

        u.Vm.Schliessen.Execute(null);
        u.Vm.Frage!.Antworten[1].Befehl.Execute(null);
        await Umgebung.Warten(() => !u.Vm.HatDokument);
    }

    [AvaloniaFact]
    public async Task Der_Selbsttest_schreibt_seinen_Bericht()
    {
        using var u = new Umgebung();
        var bericht = Path.Combine(u.Ordner, "bericht.txt");
        // The self-test writes its report file, one result per line led by "OK" and padding.
        await Selbsttest.Laufen(Path.Combine(u.Ordner, "daten"), bericht);
        var text = File.ReadAllText(bericht);
        Assert.Contains("OK     Seiten: Zusammenfügen, Drehen, Löschen", text);
        Assert.Contains("OK     Schwärzen", text);
    }

    [AvaloniaFact]
    public async Task Der_MCP_Server_antwortet_auf_initialize_und_tools_list()
    {
        // The notification carries no id and gets no answer, so two requests yield two output
        // lines.
        var ein = new StringReader("""
            {"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}
            {"jsonrpc":"2.0","method":"notifications/initialized"}
            {"jsonrpc":"2.0","id":2,"method":"tools/list"}
            """);
        var aus = new StringWriter { NewLine = "\n" };
        await Bruecke.McpServer(ein, aus, typeof(Program).Assembly.GetName().Version!.ToString(3));
        var zeilen = aus.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, zeilen.Length);
        Assert.Contains("\"serverInfo\":{\"name\":\"eifach-dravera\",\"version\":\"1.0.0\"}", zeilen[0]);
        // Every tool in PdfWerkzeuge.Alle must be named in the tools/list answer.
        Assert.All(PdfWerkzeuge.Alle, w => Assert.Contains($"\"name\":\"{w.Name}\"", zeilen[1]));
    }
}
