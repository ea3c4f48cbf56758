/*
 * Exercises each page tool through the real main window, the way a user works: pick a tool, then
 * click or drag on the page. The nested Fenster helper opens a two-page sample, zooms out until
 * the page fits, and maps page points to window points so input lands at known page positions.
 * After each edit a test waits until Dok.Fassung passes a given count. It then checks the result
 * by rendering pixels at 72 dpi, reading characters with PdfiumDokument, or reading structures
 * with PdfSharp and Formular. Tools that need Pro are checked to stay locked and to open the Pro
 * card instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using DraveRa.App.Ansichten;
using DraveRa.Kern.Pdfium;
using SkiaSharp;

namespace DraveRa.Tests.App;

/// <summary>Die Werkzeuge, bedient wie im Fenster: Werkzeug wählen, auf die Seite klicken oder ziehen.</summary>
public class WerkzeugTest
{
    /// <summary>Das Hauptfenster mit HauptVm und einem offenen PDF; Seitenpunkte werden zu Fensterpunkten.</summary>
    private sealed class Fenster : IDisposable
    {
        /// <summary>
        /// U owns the temporary folder and the view model, and the window binds to that same view
        /// model.
        /// </summary>
        public Umgebung U { get; } = new();
        public HauptFenster F { get; }
        public DraveRa.App.Modelle.HauptVm Vm => U.Vm;

        /// <summary>
        /// The constructor is private and Mit is the only caller, so every Fenster has a PDF open.
        /// </summary>
        private Fenster()
        {
            F = new HauptFenster { DataContext = U.Vm };
            F.Show();
        }

        public static async Task<Fenster> Mit(byte[] pdf)
        {
            var f = new Fenster();
            await f.U.Oeffnen(pdf);
            // Small enough that the whole page is on screen.
            while (f.Vm.Zoom > 0.6) f.Vm.ZoomMinus.Execute(null);
            await Umgebung.Warten(() => f.Vm.SeitenBild is not null);
            return f;
        }

        /// <summary>
        /// Runs pending UI jobs and layout first, so the page view's position reflects the current
        /// zoom. Page points are scaled by Zoom because the view draws the page scaled; at Zoom
        /// 0.5, page point (100, 300) is 50 by 150 pixels inside the view. Single requires exactly
        /// one SeitenAnsicht in the window.
        /// </summary>
        private Point Punkt(double x, double y)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            F.UpdateLayout();
            var seite = F.GetVisualDescendants().OfType<SeitenAnsicht>().Single();
            return seite.TranslatePoint(new Point(x * Vm.Zoom, y * Vm.Zoom), F)!.Value;
        }

        public void Klick(double x, double y)
        {
            F.MouseDown(Punkt(x, y), MouseButton.Left);
            // The release goes to the same point as the press, so the tool sees a click rather
            // than a drag.
            F.MouseUp(Punkt(x, y), MouseButton.Left);
        }

        public void Ziehen(double x1, double y1, double x2, double y2)
        {
            F.MouseDown(Punkt(x1, y1), MouseButton.Left);
            // Five moves at fifths of the distance: dragging x from 100 to 300 passes 140, 180,
            // 220, 260 and 300, so the last move already reaches the end point.
            for (var i = 1; i <= 5; i++) F.MouseMove(Punkt(x1 + (x2 - x1) * i / 5, y1 + (y2 - y1) * i / 5));
            F.MouseUp(Punkt(x2, y2), MouseButton.Left);
        }

        public async Task Tippen(string text)
        {
            // Typing only reaches the page once the tool has put focus into a text box. Enter then
            // commits the text.
            await Umgebung.Warten(() => F.FocusManager?.GetFocusedElement() is Avalonia.Controls.TextBox);
            F.KeyTextInput(text);
            F.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        }

        /// <summary>Wartet, bis ein Schritt das Dokument geändert hat.</summary>
        public async Task Geaendert(int vorher) => await Umgebung.Warten(() => Vm.Dok!.Fassung > vorher && Vm.Frei);

        /// <summary>Die Farbe der Seite an einem Punkt, in 72 dpi gerendert.</summary>
        public SKColor Farbe(double x, double y, int seite = 0)
        {
            // At 72 dpi one pixel is one page point, so page coordinates index the bitmap
            // directly. The cast truncates fractions.
            using var bild = Vm.Dok!.Anzeige.Rendern(seite, 72);
            return bild.GetPixel((int)x, (int)y);
        }

        public void Dispose()
        {
            // The window is closed before the Umgebung disposes the view model it is bound to.
            F.Close();
            U.Dispose();
        }
    }

    /// <summary>
    /// The word geheim on the first page is what the redaction test searches for.
    /// </summary>
    private static readonly byte[] Zwei = Kern.Probe.Pdf("Erste Seite geheim", "Zweite");

    /// <summary>
    /// Broad channel thresholds accept any shade that is clearly blue or clearly red.
    /// </summary>
    private static bool Blau(SKColor c) => c.Blue > 120 && c.Red < 100;
    private static bool Rot(SKColor c) => c.Red > 150 && c.Green < 100 && c.Blue < 100;

    [AvaloniaFact]
    public async Task Text_in_Farbe_und_Groesse()
    {
        using var f = await Fenster.Mit(Zwei);
        f.Vm.WerkzeugWaehlen.Execute("Text");
        // Colour index 1 is expected to be blue, as the assertion on the H shows.
        f.Vm.TextFarben[1].Waehlen!.Execute(null);
        f.Vm.Groesse.Execute("16");
        f.Klick(100, 300);
        await f.Tippen("Hallo");
        await f.Geaendert(0);

        using var doc = PdfiumDokument.Oeffnen(f.Vm.Dok!.Daten);
        // The sample contains no capital H, so the first one on page 0 is from Hallo.
        var h = doc.Details(0).First(z => z.Unicode == 'H');
        Assert.Equal(16, h.Groesse, 0.5);
        Assert.True(h.B > 0.5 && h.R < 0.3, $"{h.R} {h.G} {h.B}");
        Assert.Contains("Hallo", f.U.Texte()[0]);
    }

    [AvaloniaFact]
    public async Task Notizen_setzen_auflisten_loeschen()
    {
        using var f = await Fenster.Mit(Zwei);
        f.Vm.WerkzeugWaehlen.Execute("Notiz");
        f.Klick(100, 200);
        await f.Tippen("Bitte prüfen");
        await f.Geaendert(0);
        Assert.Equal("Bitte prüfen", Assert.Single(f.Vm.NotizenDerSeite).Text);

        f.Vm.NotizenDerSeite[0].Loeschen.Execute(null);
        // Deleting the note is the second edit, so the wait is for Fassung to exceed 1.
        await f.Geaendert(1);
        Assert.Empty(f.Vm.NotizenDerSeite);

        // Another PDF opens with the selection tool; the Notiz tool is no longer highlighted.
        var offen = f.U.Oeffnen(Zwei);
        await Umgebung.Warten(() => f.Vm.Frage is not null);
        f.Vm.Frage!.Antworten[1].Befehl.Execute(null);
        await offen;
        // A tool button shows as highlighted through the gewaehlt class.
        Assert.DoesNotContain(f.F.GetVisualDescendants().OfType<Button>(), b => b.Content as string == "Notiz" && b.Classes.Contains("gewaehlt"));
    }

    [AvaloniaFact]
    public async Task Markieren_mit_Leuchtstift_Unterstreichen_Durchstreichen()
    {
        using var f = await Fenster.Mit(Zwei);
        f.Vm.MarkierenWaehlen.Execute("Leuchtstift");
        f.Vm.MarkerFarben[1].Waehlen!.Execute(null);
        // Marker colour index 1 is expected to be yellow. The check samples the middle of the 400
        // to 430 band.
        f.Ziehen(100, 400, 300, 430);
        await f.Geaendert(0);
        var gelb = f.Farbe(200, 415);
        Assert.True(gelb.Red > 200 && gelb.Green > 180 && gelb.Blue < 140, gelb.ToString());

        f.Vm.MarkierenWaehlen.Execute("Unterstreichen");
        f.Vm.StiftFarben[1].Waehlen!.Execute(null);
        // Pen colour index 1 is expected to be blue. The underline is sampled on the lower edge at
        // 520, and the strike-through later near the middle of its 600 to 620 band.
        f.Ziehen(100, 500, 300, 520);
        await f.Geaendert(1);
        Assert.True(Blau(f.Farbe(200, 520)), f.Farbe(200, 520).ToString());

        f.Vm.MarkierenWaehlen.Execute("Durchstreichen");
        f.Ziehen(100, 600, 300, 620);
        await f.Geaendert(2);
        Assert.True(Blau(f.Farbe(200, 611)), f.Farbe(200, 611).ToString());
    }

    [AvaloniaFact]
    public async Task Kasten_Pfeil_Ellipse_und_Linie()
    {
        using var f = await Fenster.Mit(Zwei);
        var fassung = 0;
        // Each shape is dragged over a band 100 units tall, and fassung counts the edits from 0 to
        // 3.
        foreach (var (form, y) in new[] { ("Kasten", 100), ("Pfeil", 250), ("Ellipse", 400), ("Linie", 550) })
        {
            f.Vm.FormWaehlen.Execute(form);
            f.Ziehen(100, y, 300, y + 100);
            await f.Geaendert(fassung++);
        }
        // The default pen is red: the box's left edge, the ellipse's left point, the line's middle.
        Assert.True(Rot(f.Farbe(100, 150)), f.Farbe(100, 150).ToString());
        Assert.True(Rot(f.Farbe(100, 450)), f.Farbe(100, 450).ToString());
        Assert.True(Rot(f.Farbe(200, 600)), f.Farbe(200, 600).ToString());
        // (200, 300) is the midpoint of the arrow dragged from (100, 250) to (300, 350).
        Assert.True(Rot(f.Farbe(200, 300)), f.Farbe(200, 300).ToString());
    }

    [AvaloniaFact]
    public async Task Freihand_zeichnet_den_Strich()
    {
        using var f = await Fenster.Mit(Zwei);
        f.Vm.WerkzeugWaehlen.Execute("Freihand");
        // A horizontal stroke at y 700, sampled halfway along at x 250.
        f.Ziehen(100, 700, 400, 700);
        await f.Geaendert(0);
        Assert.True(Rot(f.Farbe(250, 700)), f.Farbe(250, 700).ToString());
    }

    [AvaloniaFact]
    public async Task Bild_erst_waehlen_dann_klicken()
    {
        using var f = await Fenster.Mit(Zwei);
        using var orange = new SKBitmap(200, 100);
        orange.Erase(new SKColor(255, 128, 0));
        f.U.Dateien.Bilder.Enqueue([f.U.Datei("orange.png", SKImage.FromBitmap(orange).Encode(SKEncodedImageFormat.Png, 100).ToArray())]);
        f.Vm.WerkzeugWaehlen.Execute("Bild");
        // With no image chosen yet, the first click opens the picker, which dequeues orange.png.
        f.Klick(300, 400);
        await Umgebung.Warten(() => f.Vm.HatBildDatei);
        Assert.Equal("orange.png", f.Vm.BildName);

        f.Klick(300, 400);
        await f.Geaendert(0);
        // A click places the image 200 points wide, centred on the click.
        Assert.Equal(new SKColor(255, 128, 0), f.Farbe(300, 400));
        // The 200-wide image keeps its 2:1 shape, so centred on (300, 400) it spans x 200 to 400
        // and y 350 to 450. (205, 355) lies just inside its top left corner, and (300, 460) lies
        // below it on white paper.
        Assert.Equal(new SKColor(255, 128, 0), f.Farbe(205, 355));
        Assert.Equal(SKColors.White, f.Farbe(300, 460));
    }

    [AvaloniaFact]
    public async Task Stempel_aus_Vorlage_und_eigener_Text_mit_Datum()
    {
        using var f = await Fenster.Mit(Zwei);
        f.Vm.WerkzeugWaehlen.Execute("Stempel");
        // The first stamp uses a template with the date left on, so today's date appears in the
        // page text. The second uses custom text without a date, and the text ends up in capitals.
        f.Vm.StempelVorlage.Execute("ERLEDIGT");
        f.Klick(150, 300);
        await f.Geaendert(0);
        f.Vm.StempelText = "Geprüft von Anna";
        f.Vm.StempelDatum = false;
        f.Klick(150, 500);
        await f.Geaendert(1);
        var text = f.U.Texte()[0];
        Assert.Contains("ERLEDIGT", text);
        Assert.Contains(DateTime.Now.ToString("dd.MM.yyyy"), text);
        Assert.Contains("GEPRÜFT VON ANNA", text);
    }

    [AvaloniaFact]
    public async Task Unterschrift_zeichnen_setzen_loeschen_und_aus_Bild_laden()
    {
        using var f = await Fenster.Mit(Zwei);
        f.Vm.WerkzeugWaehlen.Execute("Unterschrift");
        Assert.True(f.Vm.UnterschriftOffen);

        f.F.UpdateLayout();
        var feld = f.F.FindControl<Zeichenfeld>("Zeichenfeld")!;
        Point Im(double x, double y) => feld.TranslatePoint(new Point(x, y), f.F)!.Value;
        f.F.MouseDown(Im(40, 100), MouseButton.Left);
        // Integer arithmetic gives x % 80 as 0, 40, 0, 40, 0, so the stroke zigzags between y 100
        // and y 80.
        foreach (var x in new[] { 80, 120, 160, 200, 240 }) f.F.MouseMove(Im(x, 100 - x % 80 / 2));
        f.F.MouseUp(Im(260, 90), MouseButton.Left);
        // The click is raised as a routed event directly instead of through pointer input.
        f.F.FindControl<Avalonia.Controls.Button>("UnterschriftUebernehmen")!
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Assert.True(f.Vm.HatUnterschrift);
        Assert.False(f.Vm.UnterschriftOffen);

        f.Klick(300, 600);
        await f.Geaendert(0);
        using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(f.Vm.Dok!.Daten), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
        {
            // The signature must land among the first page's XObjects with an /SMask, the PDF soft
            // mask that carries its transparency.
            var bilder = PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(doc.Pages[0].Elements["/Resources"])!.Elements["/XObject"])!;
            Assert.Contains(bilder.Elements.Values, b => PdfHilfe.Woerterbuch(b)!.Elements.ContainsKey("/SMask"));
        }

        f.Vm.UnterschriftLoeschen.Execute(null);
        Assert.False(f.Vm.HatUnterschrift);

        using var foto = new SKBitmap(300, 100);
        foto.Erase(SKColors.White);
        // A white image with a thick black line, loaded through the picker, which dequeues it from
        // Bilder.
        using (var c = new SKCanvas(foto)) c.DrawLine(20, 50, 280, 60, new SKPaint { Color = SKColors.Black, StrokeWidth = 6 });
        f.U.Dateien.Bilder.Enqueue([f.U.Datei("unterschrift.png", SKImage.FromBitmap(foto).Encode(SKEncodedImageFormat.Png, 100).ToArray())]);
        f.Vm.UnterschriftBildLaden.Execute(null);
        await Umgebung.Warten(() => f.Vm.HatUnterschrift);
    }

    [AvaloniaFact]
    public async Task Zuschneiden_diese_Seite_und_alle_Seiten()
    {
        using var f = await Fenster.Mit(Zwei);
        f.Vm.WerkzeugWaehlen.Execute("Zuschneiden");
        // The drag spans 300 by 400 points. ZuschneidenSeite crops only page 0, and page 1 keeps
        // 595 by 842.
        f.Ziehen(50, 50, 350, 450);
        Assert.True(f.Vm.HatZuschnitt);
        await f.U.Tun(f.Vm.ZuschneidenSeite);
        Assert.Equal((300, 400), f.Vm.Dok!.Anzeige.Groesse(0));
        Assert.Equal((595, 842), f.Vm.Dok!.Anzeige.Groesse(1));

        f.Vm.SeiteVor.Execute(null);
        // On page 1 a 200 by 100 drag is applied to all pages, and page 1 is checked afterwards.
        f.Ziehen(0, 0, 200, 100);
        await f.U.Tun(f.Vm.ZuschneidenAlle);
        Assert.Equal((200, 100), f.Vm.Dok!.Anzeige.Groesse(1));
    }

    [AvaloniaFact]
    public async Task Felder_anlegen_ausfuellen_und_abflachen()
    {
        using var f = await Fenster.Mit(Zwei);
        f.Vm.WerkzeugWaehlen.Execute("Feld");
        f.Vm.FeldArtWaehlen.Execute("Text");
        f.Ziehen(100, 600, 300, 625);
        await f.Geaendert(0);
        f.Vm.FeldArtWaehlen.Execute("Kaestchen");
        // A 20 by 20 box drawn with Kaestchen reads back as FeldArt.Ankreuzen.
        f.Ziehen(100, 650, 120, 670);
        await f.Geaendert(1);
        Assert.Equal([FeldArt.Text, FeldArt.Ankreuzen], Formular.Lesen(f.Vm.Dok!.Daten).Select(x => x.Art));

        // A click on a field shows it in the list and focuses its input.
        f.Vm.WerkzeugWaehlen.Execute("Formular");
        Assert.Equal(2, f.Vm.Felder.Count);
        // The click at y 612 falls inside the text field drawn from 600 to 625.
        f.Klick(200, 612);
        await Umgebung.Warten(() => f.F.FocusManager?.GetFocusedElement() is Avalonia.Controls.TextBox);
        f.Vm.Felder[0].Wert = "Anna Muster";
        await f.U.Tun(f.Vm.FormularEintragen);
        Assert.Equal("Anna Muster", Formular.Lesen(f.Vm.Dok!.Daten)[0].Wert);

        // A value still pending goes in before saving.
        f.Vm.Felder[1].Angekreuzt = true;
        var ziel = Path.Combine(f.U.Ordner, "formular.pdf");
        f.U.Dateien.Ziele.Enqueue(ziel);
        f.Vm.Speichern.Execute(null);
        await Umgebung.Warten(() => File.Exists(ziel));
        // The tick was never entered by hand, yet the saved file holds Yes, so saving first puts
        // pending values into the document.
        Assert.Equal(["Anna Muster", "Yes"], Formular.Lesen(File.ReadAllBytes(ziel)).Select(x => x.Wert));

        f.Vm.FormularAbflachen.Execute(null);
        Assert.Equal("Formular abflachen?", f.Vm.Frage!.Titel);
        // The answer at index 1 confirms. After flattening no fields remain, and the typed value
        // is now plain page text.
        f.Vm.Frage.Antworten[1].Befehl.Execute(null);
        await Umgebung.Warten(() => f.Vm.Frei && !f.Vm.HatFormular);
        Assert.Empty(Formular.Lesen(f.Vm.Dok!.Daten));
        Assert.Contains("Anna Muster", f.U.Texte()[0]);
    }

    [AvaloniaFact]
    public async Task Schwaerzen_Balken_ziehen_entfernen_suchen_anwenden()
    {
        using var f = await Fenster.Mit(Zwei);
        f.Vm.WerkzeugWaehlen.Execute("Schwaerzen");
        f.Ziehen(100, 400, 300, 450);
        Assert.Single(f.Vm.Balken);
        // A click inside an existing bar removes it.
        f.Klick(200, 420);
        Assert.Empty(f.Vm.Balken);

        f.Vm.Suchtext = "geheim";
        f.Vm.SuchenUndMarkieren.Execute(null);
        await Umgebung.Warten(() => f.Vm.Balken.Count == 1);
        f.Vm.BalkenVerwerfen.Execute(null);
        Assert.Empty(f.Vm.Balken);

        f.Vm.SuchenUndMarkieren.Execute(null);
        await Umgebung.Warten(() => f.Vm.Balken.Count == 1);
        f.Vm.SchwaerzenAnwenden.Execute(null);
        Assert.Equal("Endgültig schwärzen?", f.Vm.Frage!.Titel);
        f.Vm.Frage.Antworten[1].Befehl.Execute(null);
        // Drawing, discarding and searching bars never changed the document, so the redaction is
        // the first edit. Afterwards the word is gone from the page text.
        await f.Geaendert(0);
        Assert.Equal("Erste Seite", f.U.Texte()[0]);
        Assert.Empty(f.Vm.Balken);
    }

    [AvaloniaFact]
    public async Task Text_aendern_und_Ersetzen_bleiben_ohne_Pro_gesperrt()
    {
        using var f = await Fenster.Mit(Zwei);
        f.Vm.WerkzeugWaehlen.Execute("TextAendern");
        Assert.True(f.Vm.TextAendernGesperrt);
        f.Vm.ErsetzenSuchen = "Erste";
        f.Vm.ErsetzenDurch = "Letzte";
        Assert.False(f.Vm.ErsetzenAlle.CanExecute(null));

        // Clicking on the page with the locked tool opens the Pro card and leaves Fassung at 0.
        f.Klick(100, 142);
        Assert.True(f.Vm.ProOffen);
        Assert.Equal(0, f.Vm.Dok!.Fassung);
    }
}
