/*
 * Main-window view model for the PDF editor. It holds the open Arbeitsdokument, the page
 * thumbnails, the chosen tool and colours, the dialog flags, the Pro licence state, the chat and
 * the bridge. Almost every PDF edit goes through Bearbeiten: a byte[]→byte[] step runs on the
 * thread pool, its result goes into _dok.Aendern as one undo step, and NachAenderung then rebuilds
 * pages, notes, form fields and the rendered page. Commands made with Merke or Erfasse are kept in
 * _alle, and AlleNeuPruefen re-evaluates them whenever busy state, Pro state, bars or the document
 * change. Page and thumbnail rendering run in background tasks, each with its own
 * CancellationTokenSource, and post their bitmaps back to the UI thread, where stale results are
 * dropped.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using DraveRa.Kern;
using DraveRa.Kern.Chat;

namespace DraveRa.App.Modelle;

/// <summary>Der gemeinsame Zustand von Fenster und Menüleiste: offenes Dokument, Seiten, Werkzeug, Aufträge.</summary>
public sealed partial class HauptVm : Beobachtbar, DraveRa.Kern.Chat.IArbeitsstand, IDisposable
{
    /// <summary>
    /// File service used for the pick, save and folder dialogs, for opening links in the browser
    /// and for copying text to the clipboard.
    /// </summary>
    private readonly IDateiDienst _dateien;
    /// <summary>
    /// Data folder whose Pfad holds the Pro licence state (NeuePro) and the stored signature
    /// (Unterschrift.Laden/Speichern). It is also handed to Drucken.Ausfuehren.
    /// </summary>
    private readonly Datenordner _daten;
    /// <summary>
    /// Factory for the OCR engine. TexterkennungAsync calls it again on every run, so each run gets
    /// the engine that this function returns at that moment.
    /// </summary>
    private readonly Func<DraveRa.Kern.Ocr.IOcrMotor> _ocr;

    /// <summary>
    /// The open document, or null when none is open. Most methods return early on null. Only
    /// DokumentSetzen replaces it, and it disposes the previous one first.
    /// </summary>
    private Arbeitsdokument? _dok;
    /// <summary>
    /// One token source per kind of background job. Starting a new render or thumbnail run cancels
    /// the previous one, and the Abbrechen command cancels _erkennung.
    /// </summary>
    private CancellationTokenSource? _miniaturen, _seitenBild, _erkennung;
    /// <summary>
    /// Zero-based index of the shown page. The AktuelleSeite setter and NachAenderung keep it
    /// within 0..Seitenzahl-1, and DokumentSetzen resets it to 0.
    /// </summary>
    private int _aktuelleSeite;
    /// <summary>
    /// Backing field of Werkzeug. DokumentSetzen writes it directly to skip the setter's side
    /// effects, then announces it through WerkzeugeMelden.
    /// </summary>
    private Werkzeug _werkzeug;
    /// <summary>
    /// FormWaehlen and MarkierenWaehlen remember the last shape and the last marking tool here, so
    /// that a call without a parameter reselects them (Kasten and Leuchtstift at first).
    /// </summary>
    private Werkzeug _letzteForm = Werkzeug.Kasten;
    private Werkzeug _letzteMarkierung = Werkzeug.Leuchtstift;
    /// <summary>
    /// Holds the unlocked bytes only while the password loop in DateienOeffnenAsync runs. Null
    /// marks "not unlocked yet" and is restored after each file.
    /// </summary>
    private byte[]? _entsperrt;

    /// <summary>
    /// When no OCR factory is passed, OcrMotoren.FuerPlattform is used.
    /// </summary>
    public HauptVm(IDateiDienst dateien, Datenordner daten, Func<DraveRa.Kern.Ocr.IOcrMotor>? ocr = null)
    {
        _dateien = dateien;
        _daten = daten;
        _ocr = ocr ?? DraveRa.Kern.Ocr.OcrMotoren.FuerPlattform;
        // FarbListe preselects the first entry of each list. The orders here therefore match the
        // start values of _textFarbe (Schwarz), _leuchtFarbe (Gruen) and _stiftFarbe (Rot).
        TextFarben = FarbListe(new[] { ("Schwarz", Farbe.Schwarz), ("Blau", Farbe.Blau), ("Rot", Farbe.Rot) }, f => TextFarbe = f);
        MarkerFarben = FarbListe(new[] { ("Grün", Farbe.Gruen), ("Gelb", Farbe.Gelb), ("Rosa", Farbe.Rosa) }, f => LeuchtFarbe = f);
        StiftFarben = FarbListe(new[] { ("Rot", Farbe.Rot), ("Blau", Farbe.Blau), ("Schwarz", Farbe.Schwarz) }, f => StiftFarbe = f);
        // All Befehl properties start as null! and are only assigned here. Befehle also subscribes
        // to Balken.CollectionChanged. UnterschriftLaden then reads the stored signature and
        // re-checks the commands registered so far.
        Befehle();
        AusbauBefehle();
        UnterschriftLaden();
        // Keeps ChatLeer current whenever the visible chat history gains or loses lines.
        ChatVerlauf.CollectionChanged += (_, _) => Geaendert(nameof(ChatLeer));
    }

    // ---- Werkzeuge ----

    private static readonly string[] WerkzeugNamen =
    {
        nameof(IstAuswahl), nameof(IstText), nameof(IstNotiz), nameof(IstUnterschrift), nameof(IstLeuchtstift),
        nameof(IstUnterstreichen), nameof(IstKasten), nameof(IstPfeil), nameof(IstSchwaerzen), nameof(IstFormular), nameof(IstMarkieren),
        nameof(IstStift), nameof(WerkzeugHilfe), nameof(WerkzeugTitel),
        nameof(IstDurchstreichen), nameof(IstFreihand), nameof(IstForm), nameof(IstEllipse), nameof(IstLinie), nameof(IstBild),
        nameof(IstStempel), nameof(IstTextAendern), nameof(IstZuschneiden), nameof(IstFeld), nameof(IstClaude), nameof(IstLinienWerkzeug),
        nameof(TextAendernGesperrt), nameof(ClaudeGesperrt), nameof(ClaudeOffen), nameof(IstMarkierenGruppe), nameof(IstStiftFarbe),
    };

    /// <summary>
    /// Each Ist… flag is computed from _werkzeug and has no change event of its own. Its name must
    /// be listed in WerkzeugNamen so that WerkzeugeMelden refreshes it.
    /// </summary>
    public bool IstDurchstreichen => _werkzeug == Werkzeug.Durchstreichen;
    public bool IstFreihand => _werkzeug == Werkzeug.Freihand;
    /// <summary>
    /// Groups the four shape tools. IstLinienWerkzeug builds on it.
    /// </summary>
    public bool IstForm => _werkzeug is Werkzeug.Kasten or Werkzeug.Pfeil or Werkzeug.Ellipse or Werkzeug.Linie;
    public bool IstEllipse => _werkzeug == Werkzeug.Ellipse;
    public bool IstLinie => _werkzeug == Werkzeug.Linie;
    public bool IstBild => _werkzeug == Werkzeug.Bild;
    public bool IstStempel => _werkzeug == Werkzeug.Stempel;
    public bool IstTextAendern => _werkzeug == Werkzeug.TextAendern;
    public bool IstZuschneiden => _werkzeug == Werkzeug.Zuschneiden;
    public bool IstFeld => _werkzeug == Werkzeug.Feld;
    public bool IstClaude => _werkzeug == Werkzeug.Claude;
    /// <summary>
    /// True for Unterstreichen, Durchstreichen, Freihand and every shape in IstForm, i.e. the tools
    /// that draw lines rather than fills or text.
    /// </summary>
    public bool IstLinienWerkzeug => _werkzeug is Werkzeug.Unterstreichen or Werkzeug.Durchstreichen or Werkzeug.Freihand || IstForm;

    /// <summary>
    /// Announces WerkzeugNamen. It must cover every property derived from _werkzeug, or a new flag
    /// will not refresh.
    /// </summary>
    private void WerkzeugeMelden()
    {
        foreach (var n in WerkzeugNamen) Geaendert(n);
    }

    /// <summary>
    /// Both commands are made with new Befehl rather than Merke. They are therefore not in _alle,
    /// which does no harm because they have no condition to re-check.
    /// </summary>
    public Befehl FormWaehlen { get; private set; } = null!;
    public Befehl MarkierenWaehlen { get; private set; } = null!;

    /// <summary>
    /// True for the three tools picked through MarkierenWaehlen, so that the view can show that
    /// group as active.
    /// </summary>
    public bool IstMarkierenGruppe => _werkzeug is Werkzeug.Leuchtstift or Werkzeug.Unterstreichen or Werkzeug.Durchstreichen;

    /// <summary>
    /// Lists the tools whose drawing calls use _stiftFarbe: the shapes and
    /// Unterstreichen/Durchstreichen through MarkierenAsync, plus Freihand and Stempel. Leuchtstift
    /// uses _leuchtFarbe instead.
    /// </summary>
    public bool IstStiftFarbe => _werkzeug is Werkzeug.Unterstreichen or Werkzeug.Kasten or Werkzeug.Pfeil or Werkzeug.Durchstreichen
        or Werkzeug.Freihand or Werkzeug.Ellipse or Werkzeug.Linie or Werkzeug.Stempel;

    /// <summary>Hoehe/Breite des gewählten Bildes, damit der Rahmen das Bild nicht verzieht.</summary>
    private double _bildSeiten = 0.75;
    /// <summary>
    /// Raw bytes of the picked image. While this is null, BildSetzenAsync only warns and
    /// HatBildDatei is false.
    /// </summary>
    private byte[]? _bildDatei;
    private string _bildName = "";

    /// <summary>Setzt das gewählte Bild auf <paramref name="seite"/> in <paramref name="feld"/>.</summary>
    public Task BildSetzenAsync(int seite, Rechteck feld)
    {
        // Copies the field into a local, so the background step uses the image chosen at the time
        // of the click even if another one is picked meanwhile.
        var d = _bildDatei;
        if (d is null) { Warne("Wähle zuerst rechts ein Bild."); return Task.CompletedTask; }
        return Bearbeiten("Bild einsetzen …",
            x => DraveRa.Kern.Zeichnen.BildDateiSetzen(x, seite, feld, d),
            "Bild eingesetzt.");
    }

    public bool HatBildDatei => _bildDatei is not null;
    public string BildName => _bildName;
    private string _stempelText = "BEZAHLT";
    private bool _stempelDatum = true;

    public Befehl BildDateiWaehlen { get; private set; } = null!;

    /// <summary>Ein Klick statt eines Rahmens: das Bild bekommt eine passende Grösse, zentriert auf die Stelle.</summary>
    public Rechteck BildFeld(Rechteck aufgezogen)
    {
        // A drag smaller than 8 in either direction counts as a click. The image is then 200 wide
        // (or 60 % of a narrower page), centred on the click and clamped onto the page. Example:
        // page 595×842, ratio 0.75, click at (100,100) → size 200×150, X = clamp(0, 0, 395) = 0, Y
        // = clamp(25, 0, 692) = 25. Math.Max(0, …) keeps the clamp's upper bound valid when the
        // image is larger than the page.
        if (aufgezogen.Breite < 8 || aufgezogen.Hoehe < 8)
        {
            var breite = Math.Min(200, _seitenBreite * 0.6);
            var hoehe = breite * _bildSeiten;
            return new Rechteck(System.Math.Clamp(aufgezogen.X - breite / 2, 0, Math.Max(0, _seitenBreite - breite)),
                                System.Math.Clamp(aufgezogen.Y - hoehe / 2, 0, Math.Max(0, _seitenHoehe - hoehe)),
                                breite, hoehe);
        }
        // Aufgezogen: das Seitenverhältnis des Bildes bleibt erhalten, der Rahmen ist höchstens so gross.
        var b = Math.Min(aufgezogen.Breite, aufgezogen.Hoehe / _bildSeiten);
        return new Rechteck(aufgezogen.X, aufgezogen.Y, b, b * _bildSeiten);
    }

    /// <summary>Die Stempel-Vorlagen, vom Kern geliefert.</summary>
    public System.Collections.Generic.IReadOnlyList<string> StempelVorlagen => Stempel.Vorlagen;

    public string StempelText { get => _stempelText; set => Setze(ref _stempelText, value); }

    public bool StempelDatum { get => _stempelDatum; set => Setze(ref _stempelDatum, value); }

    public Befehl StempelVorlage { get; private set; } = null!;

    /// <summary>
    /// Passes the same text, date flag and 16 as StempelGroesse, so the preview size and the drawn
    /// stamp come from the same arguments. The colour is the pen colour.
    /// </summary>
    public Task StempelSetzenAsync(int seite, double x, double y)
        => Bearbeiten("Stempel setzen …", d => Stempel.Setzen(d, seite, x, y, _stempelText, _stiftFarbe, _stempelDatum, 16), "Stempel gesetzt.");

    /// <summary>
    /// Blank or whitespace-only text is measured as "X" instead. The date flag still counts.
    /// </summary>
    public (double, double) StempelGroesse => Stempel.StempelGroesse(_stempelText.Trim().Length == 0 ? "X" : _stempelText, _stempelDatum, 16);

    /// <summary>
    /// Freehand strokes use the pen colour and a fixed width of 2. Like every Bearbeiten step, the
    /// stroke becomes one undo step.
    /// </summary>
    public Task FreihandAsync(int seite, IReadOnlyList<(double, double)> punkte)
        => Bearbeiten("Zeichnen …", d => DraveRa.Kern.Zeichnen.Freihand(d, seite, punkte, _stiftFarbe, 2));

    // ---- Zuschneiden ----

    private Rechteck? _zuschnitt;
    /// <summary>
    /// When the rectangle changes, HatZuschnitt is refreshed, the commands are re-checked (both
    /// crop commands need a rectangle), and the overlay is told to redraw. The Werkzeug setter
    /// clears it on leaving Zuschneiden.
    /// </summary>
    public Rechteck? Zuschnitt { get => _zuschnitt; set { if (Setze(ref _zuschnitt, value)) { Geaendert(nameof(HatZuschnitt)); AlleNeuPruefen(); UeberlagerungGeaendert?.Invoke(); } } }
    public bool HatZuschnitt => _zuschnitt is not null;
    public Befehl ZuschneidenSeite { get; private set; } = null!;
    public Befehl ZuschneidenAlle { get; private set; } = null!;

    /// <summary>
    /// Crops either the current page or every page to the same rectangle. The rectangle is cleared
    /// only when Bearbeiten reports success, so after an error it stays visible for another try.
    /// </summary>
    private async Task ZuschneidenAsync(bool alle)
    {
        if (_dok is null || _zuschnitt is not { } r) return;
        // With alle and 3 pages the list is [0, 1, 2]. Otherwise it holds only the current page.
        var seiten = alle ? Enumerable.Range(0, _dok.Seitenzahl).ToList() : new List<int> { _aktuelleSeite };
        if (await Bearbeiten("Zuschneiden …", d => DraveRa.Kern.Zuschneiden.Seiten(d, seiten, r),
            alle ? "Alle Seiten zugeschnitten." : "Seite zugeschnitten."))
            Zuschnitt = null;
    }

    /// <summary>
    /// Chooses which kind of form field FeldAnlegenAsync creates: true for a checkbox, false for a
    /// text field.
    /// </summary>
    private bool _feldKaestchen;

    /// <summary>
    /// FeldText is the inverse flag for the view, so it is announced together with FeldKaestchen.
    /// </summary>
    public bool FeldKaestchen { get => _feldKaestchen; set { if (Setze(ref _feldKaestchen, value)) Geaendert(nameof(FeldText)); } }
    public bool FeldText => !_feldKaestchen;
    // ---- Formularfelder ----

    public Befehl FeldArtWaehlen { get; private set; } = null!;
    public Befehl FormularAbflachen { get; private set; } = null!;

    /// <summary>
    /// Checkboxes are squared to the shorter side, with at least 12: a 40×20 frame becomes 20×20, a
    /// 5×8 frame 12×12. Text fields are multiline when taller than 36. The name counts on from
    /// Felder, so with two loaded fields a new text field is called "Text 3".
    /// </summary>
    public Task FeldAnlegenAsync(int seite, Rechteck feld)
    {
        if (_feldKaestchen)
        {
            var b = Math.Max(12, Math.Min(feld.Breite, feld.Hoehe));
            feld = new Rechteck(feld.X, feld.Y, b, b);
        }
        var art = _feldKaestchen ? FeldArt.Ankreuzen : FeldArt.Text;
        var mehrzeilig = !_feldKaestchen && feld.Hoehe > 36;
        var n = Felder.Count + 1;
        return Bearbeiten("Feld anlegen …",
            d => FormularBau.FeldAnlegen(d, seite, feld, art, (art == FeldArt.Text ? "Text " : "Kästchen ") + n, mehrzeilig),
            "Feld angelegt. Mit «Formular ausfüllen» lässt es sich gleich ausprobieren.");
    }

    /// <summary>
    /// Only answer 0 ("Abflachen") proceeds. "Abbrechen", or closing the question with Escape or a
    /// click beside it, yields 1, and nothing changes.
    /// </summary>
    private async Task AbflachenAsync()
    {
        if (await FragenAsync("Formular abflachen?",
            "Die eingetragenen Werte kommen fest in die Seiten, die Felder verschwinden. Danach lässt sich nichts mehr ausfüllen.",
            "Abflachen", "Abbrechen") == 0)
            await Bearbeiten("Abflachen …", FormularBau.Abflachen, "Formular abgeflacht: Die Werte stehen jetzt fest im PDF.");
    }

    /// <summary>
    /// Text blocks of the current page, cached until either the page or the document's Fassung
    /// changes. The -1 start values force a read on first use. A PdfFehler yields an empty list
    /// instead of an exception.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DraveRa.Kern.Textblock> Bloecke
    {
        get
        {
            if (_dok is null) return System.Array.Empty<DraveRa.Kern.Textblock>();
            if (_bloeckeFuer != _aktuelleSeite || _bloeckeFassung != _dok.Fassung)
            {
                try { _bloecke = Textbearbeitung.Bloecke(_dok.Daten, _aktuelleSeite); }
                catch (DraveRa.Kern.PdfFehler) { _bloecke = System.Array.Empty<DraveRa.Kern.Textblock>(); }
                _bloeckeFuer = _aktuelleSeite; _bloeckeFassung = _dok.Fassung;
            }
            return _bloecke;
        }
    }
    private System.Collections.Generic.IReadOnlyList<DraveRa.Kern.Textblock> _bloecke = System.Array.Empty<DraveRa.Kern.Textblock>();
    private int _bloeckeFuer = -1, _bloeckeFassung = -1;

    /// Den gefassten Absatz neu schreiben.
    public Task BlockAendernAsync(int seite, Textblock block, string neu)
        => Bearbeiten("Text ändern …", d => Textbearbeitung.BlockErsetzen(d, seite, block, neu), "Text geändert. Rückgängig mit ⌘Z / Ctrl+Z.");

    /// <summary>
    /// True when the Text-ändern tool is chosen without active Pro, so that the view can show the
    /// locked state instead of the editor.
    /// </summary>
    public bool TextAendernGesperrt => IstTextAendern && !ProAktiv;

    // ---- Ersetzen ----

    private string _ersetzenSuchen = ""; public string ErsetzenSuchen { get => _ersetzenSuchen; set => Setze(ref _ersetzenSuchen, value); }
    private string _ersetzenDurch = ""; public string ErsetzenDurch { get => _ersetzenDurch; set => Setze(ref _ersetzenDurch, value); }
    public Befehl ErsetzenAlle { get; private set; } = null!;

    /// <summary>
    /// Search and replacement text are copied into locals first, so the background step ignores
    /// edits made while it runs. When nothing matches, the step returns the input array unchanged.
    /// Bearbeiten then sees the same reference, records no undo step and returns false, and n = 0
    /// selects the "kommt nicht vor" warning. Example: 3 matches → ok true and "«x» 3× ersetzt."
    /// </summary>
    private async Task ErsetzenAsync()
    {
        if (_ersetzenSuchen.Length == 0) { Warne("Gib ein, was ersetzt werden soll."); return; }
        // Stays -1 when the step did not run or failed; Bearbeiten has then said why.
        var n = -1;
        var such = _ersetzenSuchen; var durch = _ersetzenDurch;
        var ok = await Bearbeiten("Ersetzen …", d =>
        {
            // The fourth argument is passed as null. Only the new bytes and the count of
            // replacements are used.
            var (neu, anzahl) = Textbearbeitung.Ersetzen(d, such, durch, null);
            n = anzahl;
            return anzahl == 0 ? d : neu;
        });
        if (n == 0) Warne("«" + such + "» kommt nicht vor (oder steht auf mehrere Zeilen verteilt).");
        else if (ok) Melde($"«{such}» {n}× ersetzt.");
    }

    // ---- Pro: Verwaltung, Anzeige, Kauf ----

    /// Nur für Tests: die Platte und der Server darunter kommen sonst aus dem festen Ziel.
    internal void ProFuerTest(DraveRa.Kern.Pro.ProVerwaltung pro, string chatAdresse) { _pro = pro; _chatAdresse = chatAdresse; _chat = null; ProGeaendert(); }
    /// <summary>
    /// Created on first access through Pro. ProFuerTest can set it beforehand, together with the
    /// chat address.
    /// </summary>
    private DraveRa.Kern.Pro.ProVerwaltung? _pro;
    private string? _chatAdresse;  // nur für Tests

    /// <summary>
    /// Lazy creation means that any read of ProAktiv, ProStatus or the quota properties creates the
    /// licence state from the data folder.
    /// </summary>
    public DraveRa.Kern.Pro.ProVerwaltung Pro => _pro ??= NeuePro();
    private DraveRa.Kern.Pro.ProVerwaltung NeuePro() => new(_daten.Pfad);

    public bool ProAktiv => Pro.Aktiv;
    public bool OhnePro => !Pro.Aktiv;
    /// <summary>
    /// Three cases: no licence data → "Gratis"; active → tier name and valid-until date; expired →
    /// tier name, "abgelaufen" and the old date.
    /// </summary>
    public string ProStatus => Pro.Daten is null ? "Gratis"
        : Pro.Aktiv ? $"{DraveRa.Kern.Pro.ProVerwaltung.StufenName(Pro.Daten.Stufe)} · gilt bis {Pro.Daten.GueltigBis:dd.MM.yyyy}"
        : $"{DraveRa.Kern.Pro.ProVerwaltung.StufenName(Pro.Daten.Stufe)} abgelaufen ({Pro.Daten.GueltigBis:dd.MM.yyyy})";
    /// <summary>
    /// Reads as 100 while no quota is known, so the bar shows full until the server has answered.
    /// </summary>
    public int KontingentProzent => Pro.Kontingent?.Prozent ?? 100;
    /// <summary>
    /// The Prozent: 0 pattern must come before var k, which matches everything else. Example: 40 →
    /// "Noch 40 % vom Chat-Kontingent diesen Monat".
    /// </summary>
    public string KontingentText => Pro.Kontingent switch
    {
        null => "Chat-Kontingent",
        { Prozent: 0 } k => $"Kontingent aufgebraucht, wieder voll am {k.NeuAm:dd.MM.}",
        var k => $"Noch {k.Prozent} % vom Chat-Kontingent diesen Monat",
    };
    /// <summary>
    /// True at 15 % or less. An unknown quota counts as 100 and so is never tight.
    /// </summary>
    public bool KontingentKnapp => (Pro.Kontingent?.Prozent ?? 100) <= 15;

    // ---- Der Freischalt-Dialog ----

    private bool _proOffen;
    private string _proEingabe = "";
    private string _proMeldung = "";
    private bool _proWartet;
    private CancellationTokenSource? _proAbholen;

    /// <summary>
    /// Every dialog flag also announces HatDialog, because that property combines all of them.
    /// </summary>
    public bool ProOffen { get => _proOffen; set { if (Setze(ref _proOffen, value)) Geaendert(nameof(HatDialog)); } }
    public string ProEingabe { get => _proEingabe; set => Setze(ref _proEingabe, value); }
    public string ProMeldung { get => _proMeldung; private set { if (Setze(ref _proMeldung, value)) Geaendert(nameof(HatProMeldung)); } }
    public bool HatProMeldung => _proMeldung.Length > 0;
    public bool ProWartet { get => _proWartet; private set => Setze(ref _proWartet, value); }
    /// <summary>
    /// The prices are looked up per tier in the Preise table of ProVerwaltung.
    /// </summary>
    public string PreisPro => DraveRa.Kern.Pro.ProVerwaltung.Preise[DraveRa.Kern.Pro.Stufe.Pro];
    public string PreisMax => DraveRa.Kern.Pro.ProVerwaltung.Preise[DraveRa.Kern.Pro.Stufe.Max];
    public string PreisUltra => DraveRa.Kern.Pro.ProVerwaltung.Preise[DraveRa.Kern.Pro.Stufe.Ultra];
    public Befehl ProZeigen { get; private set; } = null!;
    public Befehl ProKaufen { get; private set; } = null!;
    public Befehl ProFreischalten { get; private set; } = null!;
    public Befehl ProAbmelden { get; private set; } = null!;
    public Befehl AboVerwalten { get; private set; } = null!;

    /// <summary>
    /// Announces every property that reads Pro, including the tool flags that combine a tool with
    /// ProAktiv. It then re-checks the commands, because ErsetzenAlle and ChatSenden depend on
    /// ProAktiv.
    /// </summary>
    private void ProGeaendert()
    {
        foreach (var n in new[] { nameof(ProAktiv), nameof(OhnePro), nameof(ProStatus), nameof(KontingentProzent),
            nameof(KontingentText), nameof(KontingentKnapp), nameof(TextAendernGesperrt), nameof(ClaudeGesperrt), nameof(ClaudeOffen) })
            Geaendert(n);
        AlleNeuPruefen();
    }

    /// <summary>Beim Start: ein fälliges Abo still verlängern, sonst das Kontingent abfragen.</summary>
    public async Task ProBeimStartAsync()
    {
        // Without stored licence data there is nothing to renew and no quota to ask for.
        if (Pro.Daten is null) return;
        try
        {
            // A due subscription is renewed, otherwise only the quota is fetched. Network, licence
            // and JSON errors are ignored, so the start never fails here, and ProGeaendert still
            // shows whatever state is current.
            if (Pro.Faellig) await Pro.Erneuern();
            else await Pro.KontingentAbfragen();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or DraveRa.Kern.Pro.ProFehler
            or System.Text.Json.JsonException) { }
        ProGeaendert();
    }

    /// <summary>«Pro holen» / «Max holen»: Kauf im Browser, danach holt die App die Lizenz selbst ab.</summary>
    private async Task ProKaufenAsync(object? parameter)
    {
        // "Max" and "Ultra" choose those tiers. Any other parameter, null included, buys Pro.
        var stufe = (parameter as string) switch { "Max" => DraveRa.Kern.Pro.Stufe.Max, "Ultra" => DraveRa.Kern.Pro.Stufe.Ultra, _ => DraveRa.Kern.Pro.Stufe.Pro };
        // The purchase address opens in the browser. The kennung returned with it is later used to
        // ask whether that purchase has been paid.
        var (url, kennung) = Pro.KaufAdresse(stufe);
        _dateien.LinkOeffnen(url);
        ProMeldung = "Der Kauf läuft im Browser. Nach der Zahlung klickst du dort auf «App freischalten», dann geht es hier von selbst weiter.";

        // Stops an earlier poll. The new source cancels itself after 30 minutes, which ends the
        // loop.
        _proAbholen?.Cancel();
        var abbruch = _proAbholen = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        ProWartet = true;
        try
        {
            // Asks every 4 seconds, at most about 450 times in 30 minutes. A cancellation during
            // Task.Delay throws OperationCanceledException, which the outer catch takes as a
            // silent end.
            while (!abbruch.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(4), abbruch.Token);
                try
                {
                    // True means that the licence arrived. The state is refreshed, the dialog
                    // closes and the method returns, and finally still resets ProWartet.
                    if (await Pro.Abholen(kennung, abbruch.Token))
                    {
                        ProGeaendert();
                        ProMeldung = "";
                        ProOffen = false;
                        Melde($"Danke! {DraveRa.Kern.Pro.ProVerwaltung.StufenName(Pro.Daten!.Stufe)} ist freigeschaltet.");
                        return;
                    }
                }
                catch (HttpRequestException) { /* kurzes Aussetzen: es wird einfach erneut gefragt */ }
            }
        }
        catch (OperationCanceledException) { /* Zeit abgelaufen oder abgebrochen */ }
        catch (DraveRa.Kern.Pro.ProFehler e) { ProMeldung = e.Message; }
        finally { ProWartet = false; }
    }

    /// <summary>Freischalten mit einem Lizenzschlüssel (EP1-…) oder einer Lizenznummer.</summary>
    private async Task ProFreischaltenAsync()
    {
        // Input that starts with "EP1-" (any case) is treated as a full licence key; anything else
        // is treated as a licence number and sent with spaces and dashes removed, e.g. "AB12-CD
        // 34" → "AB12CD34". For a key, the result is judged only by Pro.Aktiv after an attempted
        // renewal whose network or licence errors are ignored.
        var text = _proEingabe.Trim();
        if (text.Length == 0) { ProMeldung = "Gib die Lizenznummer aus der Mail ein."; return; }
        ProWartet = true;
        try
        {
            bool ok;
            if (text.StartsWith("EP1-", StringComparison.OrdinalIgnoreCase))
            {
                // An invalid key returns from inside try. The finally block still runs, so
                // ProWartet does not stay set.
                if (!Pro.Uebernehmen(text, true)) { ProMeldung = "Dieser Schlüssel ist nicht gültig. Kopiere ihn ganz aus der Mail."; return; }
                try { await Pro.Erneuern(); } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or DraveRa.Kern.Pro.ProFehler) { }
                ok = Pro.Aktiv;
            }
            else ok = await Pro.Aktivieren(text.Replace(" ", "").Replace("-", ""));
            // Refreshes the displayed state before branching, so a failed activation also shows
            // the current licence status.
            ProGeaendert();
            if (ok)
            {
                ProOffen = false; ProEingabe = ""; ProMeldung = "";
                Melde($"{DraveRa.Kern.Pro.ProVerwaltung.StufenName(Pro.Daten!.Stufe)} ist freigeschaltet.");
            }
            else ProMeldung = "Das Abo ist nicht aktiv. Ist die Zahlung durch?";
        }
        catch (DraveRa.Kern.Pro.ProFehler e) { ProMeldung = e.Message; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { ProMeldung = "Keine Verbindung zum Lizenzserver. Bist du online?"; }
        catch (System.Text.Json.JsonException) { ProMeldung = "Der Lizenzserver hat unerwartet geantwortet. Versuch es später nochmals."; }
        finally { ProWartet = false; }
    }

    // ---- Der Claude-Chat ----

    private DraveRa.App.Chat.ClaudeChat? _chat;
    /// <summary>
    /// Licence Id that _chat was created for. When the stored Id differs, ChatSendenAsync creates a
    /// new ClaudeChat, which starts without the previous conversation context.
    /// </summary>
    private string? _chatFuer;
    /// <summary>
    /// Cancelled by ChatStopp and by Dispose. ChatSendenAsync creates a new one for each question.
    /// </summary>
    private CancellationTokenSource? _chatAbbruch;

    /// <summary>
    /// ChatSenden's condition reads the input, so it is re-checked on every change. The ?. matters
    /// because the property may be set before AusbauBefehle has created the command.
    /// </summary>
    private string _chatEingabe = ""; public string ChatEingabe { get => _chatEingabe; set { if (Setze(ref _chatEingabe, value)) ChatSenden?.NeuPruefen(); } }
    public ObservableCollection<ChatZeile> ChatVerlauf { get; } = new();
    /// <summary>
    /// While a question runs, ChatFrei flips and all commands are re-checked, which disables
    /// ChatSenden and ChatNeu and enables ChatStopp.
    /// </summary>
    private bool _chatLaeuft; public bool ChatLaeuft { get => _chatLaeuft; private set { if (Setze(ref _chatLaeuft, value)) { Geaendert(nameof(ChatFrei)); AlleNeuPruefen(); } } }
    public bool ChatFrei => !_chatLaeuft;
    private string _chatTaetigkeit = ""; public string ChatTaetigkeit { get => _chatTaetigkeit; private set => Setze(ref _chatTaetigkeit, value); }
    public bool ClaudeGesperrt => IstClaude && !ProAktiv;
    public bool ClaudeOffen => IstClaude && ProAktiv;
    public bool ChatLeer => ChatVerlauf.Count == 0;
    public Befehl ChatSenden { get; private set; } = null!;
    public Befehl ChatStopp { get; private set; } = null!;
    public Befehl ChatNeu { get; private set; } = null!;
    public Befehl ChatBeispiel { get; private set; } = null!;

    /// Eine Zeile des Verlaufs.
    public sealed record ChatZeile(string Text, bool VonMir, bool Fehler = false, bool Taetigkeit = false)
    {
        /// <summary>
        /// Error lines count as VonClaude, because they are neither the user's own nor status
        /// lines.
        /// </summary>
        public bool VonClaude => !VonMir && !Taetigkeit;
    }

    /// <summary>Schickt die Eingabe an Claude; die Werkzeuge laufen auf dem Hauptfaden.</summary>
    private async Task ChatSendenAsync()
    {
        // Silently does nothing on blank input, with no document, without active Pro or without
        // licence data. Otherwise it clears the input, shows the question, marks the chat as
        // running and waits for the answer.
        var frage = _chatEingabe.Trim();
        if (frage.Length == 0 || _dok is null || !Pro.Aktiv || Pro.Daten is null) return;
        // Example: after signing in with another licence the Id differs, and the old chat object
        // is replaced by a new one.
        if (_chat is null || _chatFuer != Pro.Daten.Id) { _chat = new DraveRa.App.Chat.ClaudeChat(Pro.Daten.Id, _chatAdresse); _chatFuer = Pro.Daten.Id; }
        ChatEingabe = "";
        ChatVerlauf.Add(new ChatZeile(frage, true));
        Geaendert(nameof(ChatLeer));
        ChatGeaendert?.Invoke();
        ChatLaeuft = true;
        ChatTaetigkeit = "Claude denkt nach …";
        _chatAbbruch = new CancellationTokenSource();
        try
        {
            // Tool calls from the chat go through WerkzeugAufUi. Status texts may arrive from
            // another thread and are posted to the UI thread with " …" appended. An empty answer
            // adds no line.
            var antwort = await _chat.Senden(frage,
                WerkzeugAufUi,
                t => Avalonia.Threading.Dispatcher.UIThread.Post(() => ChatTaetigkeit = t + " …"),
                _chatAbbruch.Token);
            if (antwort.Length > 0) ChatVerlauf.Add(new ChatZeile(antwort, false));
        }
        catch (DraveRa.App.Chat.ChatFehler e) { ChatVerlauf.Add(new ChatZeile(e.Message, false, Fehler: true)); }
        catch (OperationCanceledException) { ChatVerlauf.Add(new ChatZeile("Angehalten.", false, Taetigkeit: true)); }
        finally
        {
            // Runs after answer, error or cancel alike: the running state ends and the quota is
            // fetched again, ignoring network and JSON errors, so the displayed percentage follows
            // each question.
            ChatLaeuft = false; ChatTaetigkeit = ""; Geaendert(nameof(ChatLeer));
            ChatGeaendert?.Invoke();
            try { await Pro.KontingentAbfragen(); } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { }
            ProGeaendert();
        }
    }

    public event Action? ChatGeaendert;

    /// <summary>
    /// Runs each chat tool call on the UI thread, where _dok, Seiten and the other collections are
    /// touched.
    /// </summary>
    private Task<WerkzeugErgebnis> WerkzeugAufUi(string name, System.Text.Json.JsonElement eingabe)
        => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => WerkzeugAusfuehren(name, eingabe));

    /// <summary>Die Brücke ruft die Werkzeuge am offenen PDF über den Hauptfaden auf; ohne Pro nicht.</summary>
    private Task<WerkzeugErgebnis> BrueckeWerkzeug(string n, System.Text.Json.JsonElement e)
        => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!Pro.Aktiv) return Task.FromResult(new WerkzeugErgebnis("Die Brücke braucht Pro. Das Abo ist nicht aktiv.", null, true));
            return WerkzeugAusfuehren(n, e);
        });

    /// <summary>Ein Werkzeug aus DraveRa.Kern.Chat/PdfWerkzeuge.cs. Läuft auf dem Hauptfaden.</summary>
    private async Task<WerkzeugErgebnis> WerkzeugAusfuehren(string name, System.Text.Json.JsonElement eingabe)
    {
        if (_dok is null) return new WerkzeugErgebnis("Es ist kein PDF offen. Bitte die Person, eines zu öffnen.", null, true);
        OffeneEingabe?.Invoke();
        var stand = new HintergrundStand(_dok.Daten, _dok.Name, _dok.KannZurueck);
        var r = await Task.Run(() => DraveRa.Kern.Chat.PdfWerkzeuge.Ausfuehren(name, eingabe, stand));
        if (stand.Zurueckgenommen) { Verlauf(true); return r; }
        if (stand.Neu is not null)
        {
            await Task.Run(() => _dok.Aendern(stand.Neu));
            // The "seite" property counts from 1, so {"seite": 3} shows index 2. Without a numeric
            // "seite", NachAenderung keeps the current page (clamped).
            NachAenderung(eingabe.ValueKind == System.Text.Json.JsonValueKind.Object
                    && eingabe.TryGetProperty("seite", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number
                ? s.GetInt32() - 1 : null);
            Melde("Claude: " + r.Text);
        }
        return r;
    }

    /// <summary>Arbeitsstand für die Pdf-Werkzeuge: liest vom offenen Dokument, «Neu» kommt in die Verlaufskette.</summary>
    byte[] DraveRa.Kern.Chat.IArbeitsstand.Pdf => _dok?.Daten ?? System.Array.Empty<byte>();
    string DraveRa.Kern.Chat.IArbeitsstand.Dateiname => _dok?.Name ?? "";
    void DraveRa.Kern.Chat.IArbeitsstand.Aendern(string beschreibung, byte[] neu) { _dok?.Aendern(neu); NachAenderung(null); }
    /// <summary>
    /// False when no document is open or there is nothing to undo. Otherwise it undoes one step
    /// through Verlauf.
    /// </summary>
    bool DraveRa.Kern.Chat.IArbeitsstand.Zurueck() { if (_dok is not { KannZurueck: true }) return false; Verlauf(true); return true; }

    /// <summary>Der Stand im Hintergrund: bleibt ein Thread ohne Oberfläche, zeigt «Neu» nur, was geändert war.</summary>
    private sealed class HintergrundStand(byte[] pdf, string name, bool kannZurueck) : DraveRa.Kern.Chat.IArbeitsstand
    {
        public byte[] Pdf { get; private set; } = pdf;
        public string Dateiname => name;
        public byte[]? Neu { get; private set; }
        public bool Zurueckgenommen { get; private set; }
        /// <summary>
        /// Repeated calls overwrite Neu, so two changes in one tool call end up as a single undo
        /// step.
        /// </summary>
        public void Aendern(string beschreibung, byte[] neu) { Neu = neu; Pdf = neu; }
        /// <summary>False when the document has nothing to undo.</summary>
        public bool Zurueck() { Zurueckgenommen = kannZurueck; return kannZurueck; }
    }

    // ---- Die Brücke ----

    /// <summary>Arbeitet Claude direkt am offenen PDF? Aus nach jedem Start: sie wird je Sitzung angeschaltet.</summary>
    private CancellationTokenSource? _bruecke;
    /// <summary>
    /// _bruecke non-null means that the bridge loop is running. It is not stored, so every app
    /// start begins with it off.
    /// </summary>
    public bool BrueckeAn => _bruecke is not null;
    public bool BrueckeAus => _bruecke is null;
    public string BrueckeText => _bruecke is null
        ? "Mit der Brücke arbeitet dein eigenes Claude (Desktop-App oder Claude Code) direkt an diesem PDF."
        : "Brücke an: Claude Desktop oder Claude Code kann jetzt das offene PDF lesen und ändern.";

    public Befehl BrueckeSchalten { get; private set; } = null!;
    public Befehl ClaudeDesktopEintragen { get; private set; } = null!;
    public Befehl ClaudeCodeKopieren { get; private set; } = null!;

    /// <summary>
    /// Falls back to a fixed program name when the runtime reports no process path.
    /// </summary>
    private static string ProgrammPfad() => Environment.ProcessPath ?? "EifachDraveRa";

    /// <summary>
    /// Toggles the bridge. Switching off cancels the loop. Without Pro, the licence dialog opens
    /// and the method returns before BrueckeMelden. Switching on starts Bruecke.Bedienen on the
    /// thread pool, and a startup failure other than cancellation is posted back to reset _bruecke
    /// and warn.
    /// </summary>
    private void BrueckeSchaltenAusfuehren()
    {
        if (_bruecke is not null)
        {
            _bruecke.Cancel();
            _bruecke = null;
            Melde("Brücke aus.");
        }
        else if (!Pro.Aktiv)
        {
            ProOffen = true;
            return;
        }
        else
        {
            var abbruch = _bruecke = new CancellationTokenSource();
            // The task is not awaited. All errors except cancellation are handled inside it, and
            // cancellation is the normal way to stop.
            _ = Task.Run(async () =>
            {
                try { await DraveRa.Kern.Chat.Bruecke.Bedienen(BrueckeWerkzeug, abbruch.Token); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        _bruecke = null;
                        BrueckeMelden();
                        Warne("Die Brücke liess sich nicht starten: " + e.Message);
                    });
                }
            });
            Melde("Brücke an. Sag in Claude zum Beispiel: «Lies im offenen PDF die erste Seite.»");
        }
        BrueckeMelden();
    }

    /// <summary>
    /// Announces every property that depends on the bridge state, including whether the entry is
    /// registered.
    /// </summary>
    private void BrueckeMelden()
    {
        foreach (var n in new[] { nameof(BrueckeAn), nameof(BrueckeAus), nameof(BrueckeText), nameof(ClaudeDesktopEingetragen) })
            Geaendert(n);
    }

    /// <summary>
    /// Asks Bruecke on every read. BrueckeMelden makes the view read it again after registering.
    /// </summary>
    public bool ClaudeDesktopEingetragen => DraveRa.Kern.Chat.Bruecke.InClaudeDesktopEingetragen();

    private async Task ClaudeDesktopEintragenAsync()
    {
        var frage = await FragenAsync("In Claude Desktop eintragen?",
            "Die App trägt sich in den Einstellungen von Claude Desktop als Werkzeug «eifach-dravera» ein "
            + "(die alte Datei wird gesichert). Danach Claude Desktop neu starten.",
            "Eintragen", "Abbrechen");
        // Any answer other than 0 ("Eintragen") cancels, including closing the question.
        if (frage != 0) return;
        try
        {
            DraveRa.Kern.Chat.Bruecke.InClaudeDesktopEintragen(ProgrammPfad());
            BrueckeMelden();
            Melde("Eingetragen. Starte Claude Desktop neu und schalte hier die Brücke ein.");
        }
        catch (Exception e) when (e is DraveRa.Kern.PdfFehler or IOException or UnauthorizedAccessException)
        { Warne(e.Message); }
    }

    // ---- Die Mehr-Menü-Gruppe ----

    private string _dialog = "";
    /// <summary>
    /// One string names the open panel of the Mehr menu; "" means none. A change announces all the
    /// …Offen flags and HatDialog, because they all compare against this string.
    /// </summary>
    public string MehrDialog
    {
        get => _dialog;
        set
        {
            if (!Setze(ref _dialog, value)) return;
            foreach (var n in new[] { nameof(BeschriftenOffen), nameof(WasserzeichenOffen), nameof(PasswortOffen), nameof(EigenschaftenOffen),
                nameof(LesezeichenOffen), nameof(AnhaengeOffen), nameof(BereinigenOffen), nameof(VergleichOffen), nameof(PasswortEingabeOffen), nameof(HatDialog) })
                Geaendert(n);
        }
    }
    /// <summary>
    /// These strings must match the parameters given to MehrZeigen and the cases in MehrOeffnen.
    /// Any other value opens no panel but still counts as an open dialog in HatDialog.
    /// </summary>
    public bool BeschriftenOffen => _dialog == "Beschriften";
    public bool WasserzeichenOffen => _dialog == "Wasserzeichen";
    public bool PasswortOffen => _dialog == "Passwort";
    public bool EigenschaftenOffen => _dialog == "Eigenschaften";
    public bool LesezeichenOffen => _dialog == "Lesezeichen";
    public bool AnhaengeOffen => _dialog == "Anhaenge";
    public bool BereinigenOffen => _dialog == "Bereinigen";
    public bool VergleichOffen => _dialog == "Vergleich";
    public bool PasswortEingabeOffen => _dialog == "PasswortEingabe";
    public Befehl MehrZeigen { get; private set; } = null!;

    // ---- Beschriften ----

    private string _beschriftung = "Seite {n} von {gesamt}";
    /// <summary>Die Orte zur Wahl beim Beschriften.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Orte { get; } = new[] { "Unten Mitte", "Unten rechts", "Unten links", "Oben Mitte", "Oben rechts", "Oben links" };
    /// <summary>
    /// Must be one of Orte. BeschriftenAsync maps the text to Ort, and any unknown text becomes
    /// UntenMitte.
    /// </summary>
    private string _ort = "Unten Mitte";
    public string Beschriftung { get => _beschriftung; set => Setze(ref _beschriftung, value); }
    public string OrtWahl { get => _ort; set => Setze(ref _ort, value); }
    private bool _nurGewaehlte;
    /// <summary>
    /// When set, BeschriftenAsync labels only Auswahl(), i.e. the selected pages or, with none
    /// selected, the current page.
    /// </summary>
    public bool NurGewaehlte { get => _nurGewaehlte; set => Setze(ref _nurGewaehlte, value); }
    public Befehl BeschriftenAnwenden { get; private set; } = null!;

    // ---- Wasserzeichen ----

    private string _wasserzeichen = "ENTWURF"; public string WasserzeichenText { get => _wasserzeichen; set => Setze(ref _wasserzeichen, value); }
    private bool _diagonal = true; public bool Diagonal { get => _diagonal; set => Setze(ref _diagonal, value); }
    public Befehl WasserzeichenAnwenden { get; private set; } = null!;

    // ---- Passwort ----

    private string _passwort1 = "";
    private string _passwort2 = "";
    private bool _nurLesen;
    public string Passwort1 { get => _passwort1; set => Setze(ref _passwort1, value); }
    public string Passwort2 { get => _passwort2; set => Setze(ref _passwort2, value); }
    public bool NurLesen { get => _nurLesen; set => Setze(ref _nurLesen, value); }
    /// <summary>
    /// The password is a setting of the open document that is applied when saving, not a state of
    /// the bytes in memory.
    /// </summary>
    public bool HatPasswort => _dok?.Passwort is not null;
    public string PasswortStand => HatPasswort
        ? "Dieses PDF ist mit einem Passwort geschützt. Beim Speichern bleibt der Schutz."
        : "Dieses PDF hat kein Passwort.";
    public Befehl PasswortSetzen { get; private set; } = null!;
    public Befehl PasswortEntfernen { get; private set; } = null!;

    /// <summary>
    /// The pending open-password question. It is completed with the typed text by
    /// PasswortBestaetigenAusfuehren, and with null by DialogSchliessen or by a newer question.
    /// </summary>
    private TaskCompletionSource<string?>? _passwortFrage;
    private string _oeffnenPasswort = "";
    private string _oeffnenName = "";
    public string OeffnenPasswort { get => _oeffnenPasswort; set => Setze(ref _oeffnenPasswort, value); }
    public string OeffnenName { get => _oeffnenName; private set => Setze(ref _oeffnenName, value); }
    public Befehl PasswortBestaetigen { get; private set; } = null!;

    // ---- Eigenschaften ----

    private string _eTitel = "", _eAutor = "", _eThema = "", _eStich = "", _eInfo = "";
    public string ETitel { get => _eTitel; set => Setze(ref _eTitel, value); }
    public string EAutor { get => _eAutor; set => Setze(ref _eAutor, value); }
    public string EThema { get => _eThema; set => Setze(ref _eThema, value); }
    public string EStichwoerter { get => _eStich; set => Setze(ref _eStich, value); }
    /// <summary>
    /// A summary that MehrOeffnen builds from the document properties; only the fields above it are
    /// editable.
    /// </summary>
    public string EInfo { get => _eInfo; private set => Setze(ref _eInfo, value); }
    public Befehl EigenschaftenSpeichern { get; private set; } = null!;

    // ---- Lesezeichen und Anhänge ----

    public sealed class LesezeichenVm : Beobachtbar
    {
        /// <summary>
        /// Copies title, page and level from a Lesezeichen. A negative Seite means no target page:
        /// SeiteText is empty, Gehen does nothing, and saving stores it as page 0.
        /// </summary>
        private string _titel;
        public LesezeichenVm(Lesezeichen l) { _titel = l.Titel; Seite = l.Seite; Ebene = l.Ebene; }
        public string Titel { get => _titel; set => Setze(ref _titel, value); }
        public int Seite { get; set; }
        public int Ebene { get; set; }
        public string SeiteText => Seite < 0 ? "" : $"S. {Seite + 1}";
        /// <summary>Einrückung je Ebene.</summary>
        public Avalonia.Thickness Einzug => new(Ebene * 16, 0, 0, 0);
        /// <summary>
        /// Set afterwards by LesezeichenBefehle, because the commands need the owning list.
        /// </summary>
        public Befehl Loeschen { get; set; } = null!;
        public Befehl Gehen { get; set; } = null!;
    }
    public ObservableCollection<LesezeichenVm> LesezeichenListe { get; } = new();
    public Befehl LesezeichenHier { get; private set; } = null!;
    public Befehl LesezeichenSpeichern { get; private set; } = null!;
    /// <summary>
    /// One row of the attachment panel. Its two commands are built in AnhaengeLaden and refer to
    /// that one attachment.
    /// </summary>
    public sealed record AnhangVm(string Name, string Groesse, Befehl Speichern, Befehl Entfernen);
    public ObservableCollection<AnhangVm> AnhangListe { get; } = new();
    /// <summary>
    /// Not announced by the collection itself; AnhaengeLaden raises it after refilling the list.
    /// </summary>
    public bool OhneAnhaenge => AnhangListe.Count == 0;
    public Befehl AnhangHinzufuegen { get; private set; } = null!;

    // ---- Was raus soll ----

    private bool _bMeta = true, _bSkripte = true, _bAnhaenge = true, _bKommentare, _bLesezeichen;
    /// <summary>
    /// By default metadata, scripts and attachments are removed, while comments and bookmarks stay.
    /// </summary>
    public bool BMetadaten { get => _bMeta; set => Setze(ref _bMeta, value); }
    public bool BSkripte { get => _bSkripte; set => Setze(ref _bSkripte, value); }
    public bool BAnhaenge { get => _bAnhaenge; set => Setze(ref _bAnhaenge, value); }
    public bool BKommentare { get => _bKommentare; set => Setze(ref _bKommentare, value); }
    public bool BLesezeichen { get => _bLesezeichen; set => Setze(ref _bLesezeichen, value); }
    public Befehl BereinigenAnwenden { get; private set; } = null!;

    // ---- Unterschiede ----

    public sealed record UnterschiedVm(string Seite, string Text, bool Neu)
    {
        /// <summary>
        /// Neu is true for text found only in the open PDF, so Weg marks text found only in the
        /// other file.
        /// </summary>
        public bool Weg => !Neu;
        /// <summary>+ für nur im offenen PDF, − für nur im anderen.</summary>
        public string Zeichen => Neu ? "+" : "−";
    }
    /// <summary>
    /// VergleichenAsync fills at most 500 entries, while VergleichTitel still reports the full
    /// count.
    /// </summary>
    public ObservableCollection<UnterschiedVm> Unterschiede { get; } = new();
    private string _vergleichTitel = "";
    public string VergleichTitel { get => _vergleichTitel; private set => Setze(ref _vergleichTitel, value); }

    // ---- Drucken und Export ----

    public Befehl Drucken_ { get; private set; } = null!;
    public Befehl ExportBilder { get; private set; } = null!;
    public Befehl ExportText { get; private set; } = null!;
    public Befehl ExportWord { get; private set; } = null!;

    // ---- Aus Dateien machen ----

    public Befehl BilderZuPdf { get; private set; } = null!;
    public Befehl BilderEinfuegen { get; private set; } = null!;
    public Befehl Vergleichen { get; private set; } = null!;

    /// Alle Befehle, damit AlleNeuPruefen sie gemeinsam neu prüfen kann.
    private System.Collections.Generic.List<Befehl> _alle = new();
    /// <summary>
    /// Creates a command and registers it in _alle, so AlleNeuPruefen re-evaluates its condition.
    /// Commands created with new Befehl directly are never re-checked there.
    /// </summary>
    private Befehl Merke(System.Func<System.Threading.Tasks.Task> a, System.Func<bool>? e = null)
    {
        var b = new Befehl(a, e);
        _alle.Add(b);
        return b;
    }
    private Befehl Merke(System.Action a, System.Func<bool>? e = null)
    {
        var b = new Befehl(a, e);
        _alle.Add(b);
        return b;
    }
    private Befehl Merke(System.Func<object?, System.Threading.Tasks.Task> a, System.Func<bool>? e = null)
    {
        var b = new Befehl(a, e);
        _alle.Add(b);
        return b;
    }

    /// <summary>
    /// Most document commands need an open document and no running job.
    /// </summary>
    private bool Bereit() => _dok is not null && !_beschaeftigt;

    /// <summary>
    /// Builds the commands of the side panels and menus. Each one made through Merke is registered
    /// for re-checking, and the ones whose condition includes Bereit are disabled while
    /// Beschaeftigt is set.
    /// </summary>
    private void AusbauBefehle()
    {
        // Example: "Ellipse" parses, is remembered and is selected; a null parameter reselects the
        // remembered shape. Enum.TryParse compares case-sensitively here.
        FormWaehlen = new Befehl(p => { if (p is string s && Enum.TryParse(s, out Werkzeug w)) { _letzteForm = w; Werkzeug = w; } else Werkzeug = _letzteForm; });
        MarkierenWaehlen = new Befehl(p => { if (p is string s && Enum.TryParse(s, out Werkzeug w)) { _letzteMarkierung = w; Werkzeug = w; } else Werkzeug = _letzteMarkierung; });
        BildDateiWaehlen = Merke(BildDateiWaehlenAsync);
        StempelVorlage = new Befehl(p => { if (p is string s) StempelText = s; });
        ZuschneidenSeite = Merke(() => ZuschneidenAsync(false), () => Bereit() && _zuschnitt is not null);
        ZuschneidenAlle = Merke(() => ZuschneidenAsync(true), () => Bereit() && _zuschnitt is not null);
        // Only the exact string "Kaestchen" chooses a checkbox; anything else, null included,
        // chooses a text field.
        FeldArtWaehlen = new Befehl(p => FeldKaestchen = p as string == "Kaestchen");
        FormularAbflachen = Merke(AbflachenAsync, () => Bereit() && HatFormular);
        ErsetzenAlle = Merke(ErsetzenAsync, () => Bereit() && ProAktiv);
        ProZeigen = Merke(() => { ProMeldung = ""; ProOffen = true; });
        // Disabled while a purchase is being polled, so only one poll loop runs.
        ProKaufen = Merke(ProKaufenAsync, () => !ProWartet);
        ProFreischalten = Merke(ProFreischaltenAsync);
        // Signs this computer out of Pro and refreshes everything that depends on it.
        ProAbmelden = Merke(() => { Pro.Abmelden(); ProGeaendert(); Melde("Pro auf diesem Computer abgemeldet."); });
        // Ohne Zugang zum Kundenportal bleibt nur der Link aus der Bestätigungsmail.
        AboVerwalten = Merke(() =>
        {
            // Without a customer-portal login, only the manage link from the confirmation mail is
            // pointed out.
            var kunde = DraveRa.Kern.Pro.ProVerwaltung.KundenportalLogin();
            if (kunde is null) { ProMeldung = "Das Abo verwaltest du über den Link in der Bestätigungsmail von Stripe."; return; }
            _dateien.LinkOeffnen(DraveRa.Kern.Pro.ProVerwaltung.KundenportalAdresse(kunde, Pro.Daten?.Email));
        });
        // Sending needs a document, no running job, active Pro, no running question and non-blank
        // input.
        ChatSenden = Merke(ChatSendenAsync, () => Bereit() && ProAktiv && !_chatLaeuft && _chatEingabe.Trim().Length > 0);
        ChatStopp = Merke(() => _chatAbbruch?.Cancel(), () => _chatLaeuft);
        // Clears both the chat's own context and the visible lines. It is disabled while a
        // question runs.
        ChatNeu = Merke(() => { _chat?.Leeren(); ChatVerlauf.Clear(); Geaendert(nameof(ChatLeer)); ChatGeaendert?.Invoke(); },
            () => !_chatLaeuft);
        ChatBeispiel = new Befehl(p => { if (p is string s) ChatEingabe = s; });
        BrueckeSchalten = Merke(BrueckeSchaltenAusfuehren);
        ClaudeDesktopEintragen = Merke(ClaudeDesktopEintragenAsync);
        ClaudeCodeKopieren = Merke(async () =>
        {
            await _dateien.KopierenAsync(DraveRa.Kern.Chat.Bruecke.ClaudeCodeBefehl(ProgrammPfad()));
            Melde("Befehl kopiert. Füge ihn im Terminal ein.");
        });
        // The parameter names the panel to open, e.g. "Lesezeichen". Without a string, "" is
        // passed, which closes any open panel.
        MehrZeigen = Merke(p => { MehrOeffnen(p as string ?? ""); return Task.CompletedTask; }, Bereit);
        BeschriftenAnwenden = Merke(BeschriftenAsync, Bereit);
        WasserzeichenAnwenden = Merke(WasserzeichenAsync, Bereit);
        PasswortSetzen = Merke(PasswortSetzenAsync, Bereit);
        // Only clears the setting. The file on disk stays protected until the next save, and
        // MarkiereGeaendert makes Titel show the change mark and makes VerwerfenErlaubtAsync ask
        // first.
        PasswortEntfernen = Merke(() =>
        {
            if (_dok is null) return;
            _dok.Passwort = null; _dok.MarkiereGeaendert();
            MehrDialog = ""; Geaendert(nameof(Titel));
            Melde("Das Passwort fällt beim nächsten Speichern weg.");
        }, () => HatPasswort);
        PasswortBestaetigen = Merke(PasswortBestaetigenAusfuehren);
        EigenschaftenSpeichern = Merke(EigenschaftenSpeichernAsync, Bereit);
        // Adds an unsaved level-0 bookmark for the current page. It goes behind the leading
        // entries whose page is not after the current one. Example: pages [0, 2, 5], current page
        // 3 → TakeWhile counts 2 → the list becomes [0, 2, 3, 5].
        LesezeichenHier = Merke(() =>
        {
            var l = new LesezeichenVm(new Lesezeichen($"Seite {_aktuelleSeite + 1}", _aktuelleSeite, 0));
            LesezeichenBefehle(l);
            var nach = LesezeichenListe.TakeWhile(x => x.Seite <= _aktuelleSeite).Count();
            LesezeichenListe.Insert(nach, l);
        }, Bereit);
        LesezeichenSpeichern = Merke(LesezeichenSpeichernAsync, Bereit);
        AnhangHinzufuegen = Merke(AnhangHinzufuegenAsync, Bereit);
        BereinigenAnwenden = Merke(BereinigenAsync, Bereit);
        Drucken_ = Merke(DruckenAsync, Bereit);
        ExportBilder = Merke(ExportBilderAsync, Bereit);
        ExportText = Merke(() => ExportDateiAsync("txt"), Bereit);
        ExportWord = Merke(() => ExportDateiAsync("docx"), Bereit);
        // The only document-related command here that needs no open document, because it creates
        // one.
        BilderZuPdf = Merke(BilderZuPdfAsync, () => !_beschaeftigt);
        BilderEinfuegen = Merke(BilderEinfuegenAsync, Bereit);
        Vergleichen = Merke(VergleichenAsync, Bereit);
    }

    /// <summary>
    /// Loads the data a panel needs before showing it. A PdfFehler warns and returns, so the panel
    /// does not open with stale fields. Pending input is committed first.
    /// </summary>
    private void MehrOeffnen(string was)
    {
        if (_dok is null) return;
        OffeneEingabe?.Invoke();
        switch (was)
        {
            case "Eigenschaften":
                try
                {
                    var e = DraveRa.Kern.Dokument.EigenschaftenLesen(_dok.Daten);
                    ETitel = e.Titel; EAutor = e.Autor; EThema = e.Thema; EStichwoerter = e.Stichwoerter;
                    // Empty parts are filtered out. Example: no creator and no creation date → "3
                    // Seiten · " followed by the file size.
                    EInfo = string.Join(" · ", new[] { e.Ersteller.Length > 0 ? "Erstellt mit " + e.Ersteller : "",
                        e.Erstellt is { } d ? $"am {d:dd.MM.yyyy}" : "", $"{_dok.Seitenzahl} Seiten", Groessen.Datei(_dok.Daten.Length) }.Where(x => x.Length > 0));
                }
                catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); return; }
                break;
            case "Lesezeichen":
                // The list is rebuilt from the file each time the panel opens, so unsaved edits
                // from an earlier opening are dropped.
                LesezeichenListe.Clear();
                try { foreach (var l in DraveRa.Kern.Dokument.LesezeichenLesen(_dok.Daten)) { var vm = new LesezeichenVm(l); LesezeichenBefehle(vm); LesezeichenListe.Add(vm); } }
                catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); return; }
                break;
            case "Anhaenge": AnhaengeLaden(); break;
            case "Passwort":
                // The password fields are emptied on every opening, and the protection state is
                // announced fresh.
                Passwort1 = Passwort2 = ""; NurLesen = false;
                Geaendert(nameof(HatPasswort)); Geaendert(nameof(PasswortStand));
                break;
        }
        MehrDialog = was;
    }

    /// <summary>
    /// The lambdas capture this row, so Loeschen removes exactly it and Gehen jumps to its current
    /// Seite.
    /// </summary>
    private void LesezeichenBefehle(LesezeichenVm vm)
    {
        vm.Loeschen = new Befehl(() => LesezeichenListe.Remove(vm));
        vm.Gehen = new Befehl(() => { if (vm.Seite >= 0) AktuelleSeite = vm.Seite; });
    }

    /// <summary>
    /// Reads the file on the thread pool and loads it once only to get the height/width ratio, with
    /// Math.Max(1, …) against a zero width. The decoded image is disposed at once; only the bytes
    /// and the file name are kept.
    /// </summary>
    private async Task BildDateiWaehlenAsync()
    {
        var bilder = await _dateien.BilderWaehlenAsync("Bild wählen", false);
        var pfad = bilder.FirstOrDefault();
        if (pfad is null) return;
        try
        {
            var daten = await Task.Run(() => File.ReadAllBytes(pfad));
            using (var bild = DraveRa.Kern.Bilder.BildDatei.Laden(daten)) _bildSeiten = (double)bild.Bild.Height / Math.Max(1, bild.Bild.Width);
            _bildDatei = daten;
            _bildName = Path.GetFileName(pfad);
            Geaendert(nameof(HatBildDatei)); Geaendert(nameof(BildName));
            Melde("Klicke auf die Seite, wo das Bild hin soll, oder ziehe einen Rahmen auf.");
        }
        catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Warne("Das Bild lässt sich nicht lesen: " + e.Message); }
    }

    /// <summary>
    /// Maps the place text to Ort. The pattern and the file name go to Stempel.Beschriften, which
    /// receives null instead of a page list unless only selected pages are wanted. The panel closes
    /// only when Bearbeiten succeeded.
    /// </summary>
    private async Task BeschriftenAsync()
    {
        DraveRa.Kern.Ort ort = _ort switch { "Unten rechts" => DraveRa.Kern.Ort.UntenRechts, "Unten links" => DraveRa.Kern.Ort.UntenLinks,
            "Oben Mitte" => DraveRa.Kern.Ort.ObenMitte, "Oben rechts" => DraveRa.Kern.Ort.ObenRechts, "Oben links" => DraveRa.Kern.Ort.ObenLinks,
            _ => DraveRa.Kern.Ort.UntenMitte };
        IReadOnlyList<int>? seiten = _nurGewaehlte ? Auswahl() : null;
        // Copies the pattern and the name before the background step, so later edits in the panel
        // don't reach it.
        var muster = _beschriftung; var name = _dok?.Name;
        if (await Bearbeiten("Beschriften …", d => Stempel.Beschriften(d, seiten, ort, muster, 1, 10, null, 28, name), "Gesetzt."))
            MehrDialog = "";
    }

    /// <summary>
    /// Text and the diagonal flag are copied first. The panel closes only on success.
    /// </summary>
    private async Task WasserzeichenAsync()
    {
        var text = _wasserzeichen; var dia = _diagonal;
        if (await Bearbeiten("Wasserzeichen …", d => Stempel.Wasserzeichen(d, null, text, null, 0.18, dia), "Wasserzeichen gesetzt."))
            MehrDialog = "";
    }

    /// <summary>
    /// Checks at least 4 characters and matching repetition before storing the password and
    /// read-only flag on the document. Example: "abc" fails the length check, and "abcd" against
    /// "abce" fails the match. The bytes stay unchanged until the next save.
    /// </summary>
    private Task PasswortSetzenAsync()
    {
        if (_dok is null) return Task.CompletedTask;
        if (_passwort1.Length < 4) { Warne("Das Passwort braucht mindestens 4 Zeichen."); return Task.CompletedTask; }
        if (_passwort1 != _passwort2) { Warne("Die beiden Passwörter sind nicht gleich."); return Task.CompletedTask; }
        _dok.Passwort = _passwort1; _dok.NurLesen = _nurLesen; _dok.MarkiereGeaendert();
        Passwort1 = Passwort2 = ""; MehrDialog = "";
        Geaendert(nameof(Titel));
        Melde("Passwort gesetzt. Es gilt ab dem Speichern. Merke es dir gut: Ohne lässt sich das PDF nicht mehr öffnen.");
        return Task.CompletedTask;
    }

    // ---- Passwort beim Öffnen ----

    /// <summary>Fragt im Fenster nach dem Passwort eines geschützten PDFs; null heisst abgebrochen.</summary>
    public Task<string?> PasswortFragenAsync(string name)
    {
        _passwortFrage?.TrySetResult(null);
        var frage = _passwortFrage = new TaskCompletionSource<string?>();
        OeffnenName = name;
        OeffnenPasswort = "";
        MehrDialog = "PasswortEingabe";
        return frage.Task;
    }

    /// <summary>
    /// Takes the pending question and clears the field and the dialog before setting the result, so
    /// neither belongs to any question when the waiting code continues and perhaps asks again.
    /// </summary>
    private void PasswortBestaetigenAusfuehren()
    {
        var frage = _passwortFrage;
        _passwortFrage = null;
        MehrDialog = "";
        frage?.TrySetResult(_oeffnenPasswort);
    }

    /// <summary>
    /// All four values are copied before the background step. The panel closes only on success.
    /// </summary>
    private async Task EigenschaftenSpeichernAsync()
    {
        var t = _eTitel; var a = _eAutor; var th = _eThema; var s = _eStich;
        if (await Bearbeiten("Eigenschaften …", d => Dokument.EigenschaftenSetzen(d, t, a, th, s), "Eigenschaften gesetzt."))
            MehrDialog = "";
    }

    /// <summary>
    /// Blank titles are dropped, titles are trimmed and negative pages become 0. An empty result
    /// replaces the outline with nothing, which the message reports as removal.
    /// </summary>
    private async Task LesezeichenSpeichernAsync()
    {
        var liste = LesezeichenListe.Where(l => l.Titel.Trim().Length > 0)
            .Select(l => new Lesezeichen(l.Titel.Trim(), Math.Max(0, l.Seite), l.Ebene)).ToList();
        if (await Bearbeiten("Lesezeichen …", d => Dokument.LesezeichenSetzen(d, liste),
            liste.Count == 0 ? "Lesezeichen entfernt." : $"{liste.Count} Lesezeichen gespeichert."))
            MehrDialog = "";
    }

    /// <summary>
    /// Rebuilds the list from the file. Each row's commands capture their attachment: Speichern
    /// writes its bytes through Hintergrund, and Entfernen removes it by name and reloads the list
    /// on success.
    /// </summary>
    private void AnhaengeLaden()
    {
        AnhangListe.Clear();
        if (_dok is null) return;
        try
        {
            foreach (var a in DraveRa.Kern.Dokument.AnhaengeLesen(_dok.Daten))
                AnhangListe.Add(new AnhangVm(a.Name, Groessen.Datei(a.Daten.Length),
                    new Befehl(async () =>
                    {
                        // "*" is passed as the file filter, since an attachment can be of any
                        // type.
                        var ziel = await _dateien.SpeichernAlsAsync("Anhang speichern", a.Name, _dok?.Ordner, "*");
                        if (ziel is null) return;
                        await Hintergrund("Speichern …", () => Schreiben(ziel, a.Daten), "Gespeichert: " + Path.GetFileName(ziel));
                    }),
                    new Befehl(async () =>
                    {
                        if (await Bearbeiten("Anhang entfernen …", d => Dokument.AnhangEntfernen(d, a.Name), "Anhang entfernt."))
                            AnhaengeLaden();
                    })));
        }
        catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); }
        Geaendert(nameof(OhneAnhaenge));
    }

    private async Task AnhangHinzufuegenAsync()
    {
        var pfad = await _dateien.DateiWaehlenAsync("Datei anhängen");
        if (pfad is null) return;
        // Files over 200,000,000 bytes are refused before reading. The file itself is read inside
        // the background step, so read errors reach the IOException handler of Bearbeiten.
        if (new FileInfo(pfad).Length > 200_000_000) { Warne("Diese Datei ist zu gross für einen Anhang."); return; }
        if (await Bearbeiten("Anhängen …", d => Dokument.AnhangHinzufuegen(d, Path.GetFileName(pfad), File.ReadAllBytes(pfad)),
            $"«{Path.GetFileName(pfad)}» angehängt."))
            AnhaengeLaden();
    }

    /// <summary>
    /// Builds the flag set from the check boxes and warns when none is set. The step records the
    /// removed items and returns the input unchanged when there were none. Example: nothing to
    /// remove → Bearbeiten false, weg empty → "Es gab nichts zu entfernen".
    /// </summary>
    private async Task BereinigenAsync()
    {
        DraveRa.Kern.Bereinigung was = 0;
        if (_bMeta) was |= DraveRa.Kern.Bereinigung.Metadaten;
        if (_bSkripte) was |= DraveRa.Kern.Bereinigung.Skripte;
        if (_bAnhaenge) was |= DraveRa.Kern.Bereinigung.Anhaenge;
        if (_bKommentare) was |= DraveRa.Kern.Bereinigung.Kommentare;
        if (_bLesezeichen) was |= DraveRa.Kern.Bereinigung.Lesezeichen;
        if (was == 0) { Warne("Wähle aus, was weg soll."); return; }
        List<string>? weg = null;
        var ok = await Bearbeiten("Bereinigen …", d => { var (p, w) = Dokument.Bereinigen(d, was); weg = w; return w.Count == 0 ? d : p; });
        // Without a result, or with removals that did not land, Bearbeiten has said why, or
        // another job runs.
        if (weg is null || !ok && weg.Count > 0) return;
        MehrDialog = "";
        Melde(weg.Count == 0 ? "Es gab nichts zu entfernen. Das PDF ist schon sauber."
            : "Entfernt: " + string.Join(", ", weg) + ". Jetzt speichern.");
    }

    /// <summary>
    /// Typed form values are written into the PDF first, so the printout includes them. A message
    /// appears on macOS only when Ausfuehren returns true, and on Windows whenever the first
    /// condition fails.
    /// </summary>
    private async Task DruckenAsync()
    {
        if (_dok is null) return;
        OffeneEingabe?.Invoke();
        if (Felder.Any(f => f.IstGeaendert)) await FormularEintragenAsync();   // was eingetippt, noch nicht im PDF, druckt sich sonst leer
        try
        {
            if (Drucken.Ausfuehren(_dok.Daten, _dok.Name, _daten) && OperatingSystem.IsMacOS())
                Melde("An den Drucker geschickt.");
            else if (OperatingSystem.IsWindows())
                Melde("Das PDF ging an das Druckprogramm von Windows.");
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or PlatformNotSupportedException or DllNotFoundException or EntryPointNotFoundException)
        { Warne(e.Message); }
    }

    /// <summary>
    /// Exports the selected pages, or all pages when none is selected; the page count is read
    /// inside the background job. Files are named "&lt;Name&gt; Seite 03.png", and existing names
    /// get " (2)", " (3)" and so on.
    /// </summary>
    private async Task ExportBilderAsync()
    {
        if (_dok is null) return;
        var ordner = await _dateien.OrdnerWaehlenAsync("Ordner für die Bilder wählen");
        if (ordner is null) return;
        var daten = _dok.Daten; var basis = Path.GetFileNameWithoutExtension(_dok.Name);
        var seiten = Seiten.Any(s => s.Gewaehlt) ? Auswahl() : null;
        await Hintergrund("Bilder erstellen …", () =>
        {
            var liste = seiten ?? Enumerable.Range(0, DraveRa.Kern.Seiten.Anzahl(daten)).ToList();
            var bilder = Export.AlsBilder(daten, liste);
            for (var i = 0; i < bilder.Count; i++)
            {
                var ziel = Path.Combine(ordner, $"{basis} Seite {liste[i] + 1:D2}.png");
                var z = 2; while (File.Exists(ziel)) ziel = Path.Combine(ordner, $"{basis} Seite {liste[i] + 1:D2} ({z++}).png");
                Schreiben(ziel, bilder[i]);
            }
            return bilder.Count;
        }, n => $"{n} Bild{(n == 1 ? "" : "er")} gespeichert (150 dpi).");
    }

    /// <summary>
    /// The extension is added when the save dialog returns a name without it. Text export is
    /// written as UTF-8, and Word export comes from Export.AlsWord.
    /// </summary>
    private async Task ExportDateiAsync(string art)
    {
        if (_dok is null) return;
        var basis = Path.GetFileNameWithoutExtension(_dok.Name);
        var ziel = await _dateien.SpeichernAlsAsync(art == "txt" ? "Als Text speichern" : "Als Word-Datei speichern",
            $"{basis}.{art}", _dok.Ordner, art);
        if (ziel is null) return;
        if (!ziel.EndsWith("." + art, StringComparison.OrdinalIgnoreCase)) ziel += "." + art;
        var daten = _dok.Daten;
        await Hintergrund("Exportieren …", () =>
        {
            var inhalt = art == "txt" ? System.Text.Encoding.UTF8.GetBytes(DraveRa.Kern.Export.AlsText(daten))
                : DraveRa.Kern.Export.AlsWord(daten);
            Schreiben(ziel, inhalt);
            return inhalt.Length;
        }, _ => art == "txt" ? "Text gespeichert: " + Path.GetFileName(ziel)
            : "Word-Datei gespeichert: " + Path.GetFileName(ziel) + ". Der Text ist drin, das Layout nicht.");
    }

    private async Task BilderZuPdfAsync()
    {
        var pfade = await _dateien.BilderWaehlenAsync("Bilder zu einem PDF machen", true);
        // An empty selection (cancelled dialog) does nothing.
        if (pfade.Count > 0) await BilderOeffnenAsync(pfade);
    }
    /// <summary>
    /// Asks about unsaved changes first, then builds a new document from the images. The name is
    /// "&lt;image&gt;.pdf" for a single image and "Bilder.pdf" otherwise, placed in the first
    /// image's folder. Errors warn, and the busy state ends in every case.
    /// </summary>
    public async Task BilderOeffnenAsync(IReadOnlyList<string> pfade)
    {
        if (!await VerwerfenErlaubtAsync()) return;
        Beschaeftigt = true; BeschaeftigtText = "Bilder zusammenstellen …";
        try
        {
            var pdf = await Task.Run(() => DraveRa.Kern.Zuschneiden.BilderZuPdf(pfade.Select(File.ReadAllBytes)));
            var name = pfade.Count == 1 ? Path.GetFileNameWithoutExtension(pfade[0]) + ".pdf" : "Bilder.pdf";
            var dok = await Task.Run(() => new Arbeitsdokument(pdf, name, Path.GetDirectoryName(pfade[0]), true));
            DokumentSetzen(dok);
            Melde($"{pfade.Count} Bild{(pfade.Count == 1 ? "" : "er")} zu einem PDF gemacht. Speichere es mit «Speichern».");
        }
        catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Warne("Ein Bild lässt sich nicht lesen: " + e.Message); }
        finally { Beschaeftigt = false; }
    }

    /// <summary>
    /// Inserts the images as pages behind the current page. The files are read inside the step on
    /// the thread pool, and pos is passed on so the view jumps to the first inserted page.
    /// </summary>
    private async Task BilderEinfuegenAsync()
    {
        if (_dok is null) return;
        var pfade = await _dateien.BilderWaehlenAsync("Bilder als Seiten einfügen (nach der aktuellen Seite)", true);
        if (pfade.Count == 0) return;
        var pos = _aktuelleSeite + 1;
        await Bearbeiten("Einfügen …",
            d => DraveRa.Kern.Seiten.Einfuegen(d, Zuschneiden.BilderZuPdf(pfade.Select(File.ReadAllBytes)), pos),
            $"{pfade.Count} Seite{(pfade.Count == 1 ? "" : "n")} aus Bildern eingefügt.", pos);
    }

    /// <summary>
    /// Vergleichen receives the other file first and the open one second, so Neu marks text found
    /// only in the open PDF, matching the "+" of UnterschiedVm.
    /// </summary>
    private async Task VergleichenAsync()
    {
        if (_dok is null) return;
        var pfade = await _dateien.PdfsWaehlenAsync("Mit welchem PDF vergleichen?", false);
        if (pfade.FirstOrDefault() is not { } pfad) return;
        var daten = _dok.Daten;
        Beschaeftigt = true; BeschaeftigtText = "Vergleichen …";
        try
        {
            var andere = await Task.Run(() => Lesen(pfad));
            var ergebnis = await Task.Run(() => Vergleich.Vergleichen(andere, daten));
            Unterschiede.Clear();
            // Page numbers are shown counting from 1, and the list is cut off after 500 entries.
            foreach (var u in ergebnis.Take(500)) Unterschiede.Add(new UnterschiedVm($"S. {u.Seite + 1}", u.Text, u.Art == DraveRa.Kern.Aenderung.Neu));
            VergleichTitel = ergebnis.Count == 0
                ? "Kein Unterschied im Text zu «" + Path.GetFileName(pfad) + "»."
                : $"{ergebnis.Count} Unterschied{(ergebnis.Count == 1 ? "" : "e")} gegenüber «{Path.GetFileName(pfad)}»: + steht nur im offenen PDF, − nur im anderen.";
            MehrDialog = "Vergleich";
        }
        catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Warne("Die Datei lässt sich nicht lesen: " + e.Message); }
        finally { Beschaeftigt = false; }
    }

    // ---- Befehle ----

    public Befehl Oeffnen { get; private set; } = null!;
    public Befehl Speichern { get; private set; } = null!;
    public Befehl SpeichernUnter { get; private set; } = null!;
    public Befehl Rueckgaengig { get; private set; } = null!;
    public Befehl Wiederholen { get; private set; } = null!;
    public Befehl Schliessen { get; private set; } = null!;
    public Befehl WerkzeugWaehlen { get; private set; } = null!;
    public Befehl DrehenRechts { get; private set; } = null!;
    public Befehl DrehenLinks { get; private set; } = null!;
    public Befehl SeitenLoeschen { get; private set; } = null!;
    public Befehl SeitenEinfuegen { get; private set; } = null!;
    public Befehl LeereSeiteEinfuegen { get; private set; } = null!;
    public Befehl TrennenZeigen { get; private set; } = null!;
    public Befehl Trennen { get; private set; } = null!;
    public Befehl VerkleinernZeigen { get; private set; } = null!;
    public Befehl Verkleinern { get; private set; } = null!;
    public Befehl Texterkennen { get; private set; } = null!;
    public Befehl Abbrechen { get; private set; } = null!;
    public Befehl SchwaerzenAnwenden { get; private set; } = null!;
    public Befehl BalkenVerwerfen { get; private set; } = null!;
    public Befehl SuchenUndMarkieren { get; private set; } = null!;
    public Befehl FormularEintragen { get; private set; } = null!;
    public Befehl UnterschriftZeigen { get; private set; } = null!;
    public Befehl UnterschriftBildLaden { get; private set; } = null!;
    public Befehl UnterschriftLoeschen { get; private set; } = null!;
    public Befehl ZoomPlus { get; private set; } = null!;
    public Befehl ZoomMinus { get; private set; } = null!;
    public Befehl ZoomEinpassen { get; private set; } = null!;
    public Befehl SeiteVor { get; private set; } = null!;
    public Befehl SeiteZurueck { get; private set; } = null!;
    public Befehl Groesse { get; private set; } = null!;
    public Befehl DialogZu { get; private set; } = null!;

    /// <summary>
    /// Same registration as Merke. Commands made here are re-checked by AlleNeuPruefen as well.
    /// </summary>
    private Befehl Erfasse(System.Func<System.Threading.Tasks.Task> a, System.Func<bool>? e = null)
    {
        var b = new Befehl(a, e);
        _alle.Add(b);
        return b;
    }
    private Befehl Erfasse(System.Action a, System.Func<bool>? e = null)
    {
        var b = new Befehl(a, e);
        _alle.Add(b);
        return b;
    }
    private Befehl Erfasse(System.Func<object?, System.Threading.Tasks.Task> a, System.Func<bool>? e = null)
    {
        var b = new Befehl(a, e);
        _alle.Add(b);
        return b;
    }

    /// <summary>
    /// Same condition as Bereit: an open document and no running job.
    /// </summary>
    private bool DokBereit() => _dok is not null && !_beschaeftigt;

    /// <summary>
    /// Builds the commands of the main window and subscribes to changes of the redaction bars.
    /// </summary>
    private void Befehle()
    {
        Oeffnen = Erfasse(OeffnenAsync, () => !_beschaeftigt);
        Speichern = Erfasse(() => SpeichernAsync(false), DokBereit);
        SpeichernUnter = Erfasse(() => SpeichernAsync(true), DokBereit);
        // Undo and redo additionally need a step in that direction; the ! is safe because
        // DokBereit has just checked _dok.
        Rueckgaengig = Erfasse(() => Verlauf(true), () => DokBereit() && _dok!.KannZurueck);
        Wiederholen = Erfasse(() => Verlauf(false), () => DokBereit() && _dok!.KannVor);
        Schliessen = Erfasse(async () => { if (await VerwerfenErlaubtAsync()) DokumentSetzen(null); }, DokBereit);
        // Accepts a tool name or a Werkzeug value. Choosing Unterschrift without a stored
        // signature also opens the signature dialog.
        WerkzeugWaehlen = new Befehl(p =>
        {
            if (p is string s && Enum.TryParse(s, out Werkzeug w)) Werkzeug = w;
            else if (p is Werkzeug gewaehlt) Werkzeug = gewaehlt;
            if (Werkzeug == Werkzeug.Unterschrift && !HatUnterschrift) UnterschriftOffen = true;
        });
        // Rotates the selected pages, or the current one without a selection, by 90° clockwise or
        // counter-clockwise.
        DrehenRechts = Erfasse(() => Bearbeiten("Drehen …", d => DraveRa.Kern.Seiten.Drehen(d, Auswahl(), 90)), DokBereit);
        DrehenLinks = Erfasse(() => Bearbeiten("Drehen …", d => DraveRa.Kern.Seiten.Drehen(d, Auswahl(), -90)), DokBereit);
        SeitenLoeschen = Erfasse(LoeschenAsync, DokBereit);
        SeitenEinfuegen = Erfasse(EinfuegenAsync, DokBereit);
        // Inserts the blank page behind the current one and shows it by passing the same index as
        // the page to go to.
        LeereSeiteEinfuegen = Erfasse(() => Bearbeiten("Seite einfügen …", d => DraveRa.Kern.Seiten.LeereSeite(d, _aktuelleSeite + 1),
            "Leere Seite eingefügt.", _aktuelleSeite + 1), DokBereit);
        TrennenZeigen = Erfasse(() => { TrennenOffen = true; }, DokBereit);
        Trennen = Erfasse(p => TrennenAsync(p as string ?? ""), DokBereit);
        VerkleinernZeigen = Erfasse(() => { Geaendert(nameof(GroesseText)); VerkleinernOffen = true; }, DokBereit);
        // "Stark" chooses the strong level; anything else the normal one.
        Verkleinern = Erfasse(p => VerkleinernAsync(p as string == "Stark" ? DraveRa.Kern.Stufe.Stark : DraveRa.Kern.Stufe.Normal), DokBereit);
        Texterkennen = Erfasse(TexterkennungAsync, DokBereit);
        // Only cancels the running OCR, which checks the token between pages. Other jobs have no
        // cancel here.
        Abbrechen = Erfasse(() => { _erkennung?.Cancel(); });
        SchwaerzenAnwenden = Erfasse(SchwaerzenAsync, () => DokBereit() && Balken.Count > 0);
        BalkenVerwerfen = Erfasse(() => { Balken.Clear(); BalkenGeaendert(); }, () => Balken.Count > 0);
        SuchenUndMarkieren = Erfasse(SuchenAsync, DokBereit);
        FormularEintragen = Erfasse(FormularEintragenAsync, () => DokBereit() && Felder.Any(f => f.IstGeaendert));
        UnterschriftZeigen = Erfasse(() => { UnterschriftOffen = true; });
        UnterschriftBildLaden = Erfasse(UnterschriftBildAsync);
        UnterschriftLoeschen = Erfasse(() =>
        {
            DraveRa.Kern.Unterschrift.Loeschen(_daten.Pfad);
            UnterschriftLaden();
            Melde("Die gespeicherte Unterschrift ist gelöscht.");
        }, () => HatUnterschrift);
        // Each step multiplies or divides by 1.25 and rounds to two places: 1.0 → 1.25 → 1.56 →
        // 1.95. Zooming by hand leaves fit mode, so resizing the window no longer changes the
        // zoom.
        ZoomPlus = Erfasse(() => { _einpassen = false; Zoom = Math.Round(Zoom * 1.25, 2); }, () => _dok is not null);
        ZoomMinus = Erfasse(() => { _einpassen = false; Zoom = Math.Round(Zoom / 1.25, 2); }, () => _dok is not null);
        ZoomEinpassen = Erfasse(() => { _einpassen = true; Einpassen(); }, () => _dok is not null);
        // Enabled only while a next page exists; the setter would clamp anyway.
        SeiteVor = Erfasse(() => { AktuelleSeite++; }, () => _dok is not null && _aktuelleSeite < _dok.Seitenzahl - 1);
        SeiteZurueck = Erfasse(() => { AktuelleSeite--; }, () => _dok is not null && _aktuelleSeite > 0);
        Groesse = new Befehl(p =>
        {
            // Parsed with the invariant culture, so "12.5" means 12.5 whatever the system locale
            // is. Unparsable input is ignored.
            if (p is string s && double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var g)) TextGroesse = g;
        });
        DialogZu = new Befehl(DialogSchliessen);
        // Any change of the bars updates their text and flag and re-checks the commands, since
        // SchwaerzenAnwenden and BalkenVerwerfen depend on the count.
        Balken.CollectionChanged += (_, _) =>
        {
            Geaendert(nameof(BalkenText));
            Geaendert(nameof(HatBalken));
            AlleNeuPruefen();
        };
    }

    /// <summary>
    /// Calls NeuPruefen on every command registered by Merke or Erfasse, so changes of busy, Pro or
    /// document state reach the enabled state of buttons.
    /// </summary>
    private void AlleNeuPruefen()
    {
        foreach (var b in _alle) b.NeuPruefen();
    }

    /// <summary>Die gewählten Seiten, sonst die aktuelle.</summary>
    public IReadOnlyList<int> Auswahl()
    {
        // Selected indices come in the order of Seiten. Without any selection the current page
        // alone is used.
        var gewaehlt = Seiten.Where(s => s.Gewaehlt).Select(s => s.Index).ToList();
        return gewaehlt.Count > 0 ? gewaehlt : new List<int> { _aktuelleSeite };
    }

    private async Task OeffnenAsync()
    {
        var pfade = await _dateien.PdfsWaehlenAsync("PDF öffnen", true);
        // A cancelled dialog returns an empty list and nothing happens.
        if (pfade.Count > 0) await DateienOeffnenAsync(pfade, true);
    }

    /// <summary>
    /// Öffnet PDFs und Bilder: mehrere Dateien werden ein Dokument, Bilder werden Seiten, ein
    /// geschütztes PDF fragt nach seinem Passwort.
    /// </summary>
    /// <param name="zuletzt">true: die Dateien werden das offene Dokument; false: sie kommen vor
    /// der Seite <paramref name="bei"/> (ohne Angabe ans Ende) in das offene Dokument.</param>
    public async Task DateienOeffnenAsync(IReadOnlyList<string> pfade, bool zuletzt, int? bei = null)
    {
        // Ignores an empty list, a running job, and inserting while no document is open. Only
        // replacing the document asks about unsaved changes.
        if (pfade.Count == 0 || _beschaeftigt || !zuletzt && _dok is null) return;
        if (zuletzt && !await VerwerfenErlaubtAsync()) return;
        var teile = new List<byte[]>();
        string? passwort = null;
        foreach (var pfad in pfade)
        {
            byte[] daten;
            // Each image file becomes a PDF of its own before joining. Lesen refuses huge files
            // with a PdfFehler, which warns and stops the whole open.
            try { daten = await Task.Run(() => IstBilddatei(pfad) ? Zuschneiden.BilderZuPdf([Lesen(pfad)]) : Lesen(pfad)); }
            catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { Warne("Die Datei lässt sich nicht lesen: " + e.Message); return; }
            // A protected file is unlocked before it is added; wrong passwords are warned about
            // and asked for again. When several files are protected, passwort keeps the last one
            // entered.
            if (Schutz.BrauchtPasswort(daten))
            {
                // Asked again after a wrong password, until it fits or the question is cancelled.
                for (_entsperrt = null; _entsperrt is null;)
                {
                    passwort = await PasswortFragenAsync(Path.GetFileName(pfad));
                    if (passwort is null) return;
                    try { _entsperrt = await Task.Run(() => Schutz.Entsperren(daten, passwort)); }
                    catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); }
                }
                // The field is cleared again, so the null test in the loop works for the next
                // protected file.
                daten = _entsperrt;
                _entsperrt = null;
            }
            teile.Add(daten);
        }

        // A single part is used as it is, several are joined in the order of pfade.
        byte[] Zusammen() => teile.Count == 1 ? teile[0] : DraveRa.Kern.Seiten.Zusammenfuegen(teile);
        if (!zuletzt)
        {
            // Without a position the files go to the end; the view then shows the first inserted
            // page.
            var pos = bei ?? _dok!.Seitenzahl;
            await Bearbeiten("Einfügen …", d => DraveRa.Kern.Seiten.Einfuegen(d, Zusammen(), pos),
                $"{pfade.Count} Datei{(pfade.Count == 1 ? "" : "en")} eingefügt.", pos);
            return;
        }
        Beschaeftigt = true;
        BeschaeftigtText = "Öffnen …";
        try
        {
            // A single PDF keeps its name and stays unchanged; images and joined files are new.
            var neu = pfade.Count > 1 || IstBilddatei(pfade[0]);
            // The name comes from the first file with .pdf: "Scan.png" → "Scan.pdf"; for several
            // files the first name stands for the joined result.
            var name = Path.GetFileNameWithoutExtension(pfade[0]) + ".pdf";
            // GetFullPath turns a relative path into one with a usable directory. The last
            // argument marks images and joined files as new, which SpeichernAsync treats as having
            // no save target.
            var dok = await Task.Run(() => new Arbeitsdokument(Zusammen(), name, Path.GetDirectoryName(Path.GetFullPath(pfade[0])), neu));
            // Only a single protected file keeps its password, so saving protects it again.
            if (pfade.Count == 1) dok.Passwort = passwort;
            DokumentSetzen(dok);
            if (pfade.Count > 1) Melde($"{pfade.Count} Dateien zu einem PDF zusammengefügt. Speichere es mit «Speichern».");
        }
        catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); }
        finally { Beschaeftigt = false; }
    }

    /// <summary>
    /// Compares the lowercased extension, so "Foto.JPG" counts as an image too.
    /// </summary>
    public static bool IstBilddatei(string p)
        => Path.GetExtension(p).ToLowerInvariant() is ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".webp" or ".heic";

    /// Liest eine Datei, aber keine übergrosse.
    private static byte[] Lesen(string pfad)
    {
        var info = new FileInfo(pfad);
        if (info.Length > 1_500_000_000)
            throw new DraveRa.Kern.PdfFehler("Diese Datei ist zu gross.");
        return File.ReadAllBytes(pfad);
    }

    /// <summary>
    /// Order matters: pending input is committed, running renders are cancelled and the old
    /// document is disposed before the new one is set. Bars, pages, search text, chat, crop
    /// rectangle and page index are then reset, and with a document the tool returns to Auswahl and
    /// fit mode is switched on.
    /// </summary>
    private void DokumentSetzen(Arbeitsdokument? dok)
    {
        OffeneEingabe?.Invoke();
        _miniaturen?.Cancel();
        _seitenBild?.Cancel();
        _dok?.Dispose();
        _dok = dok;
        Balken.Clear();
        Seiten.Clear();
        Suchtext = "";
        // Each document switch clears the chat, both the visible lines and the chat's own context.
        _chat?.Leeren(); ChatVerlauf.Clear();
        _zuschnitt = null;
        _aktuelleSeite = 0;
        if (dok is not null)
        {
            for (var i = 0; i < dok.Seitenzahl; i++)
            {
                // Verhaeltnis is height/width, e.g. 595×842 → about 1.415, so thumbnail frames get
                // the right shape before their images exist.
                var (b, h) = dok.Anzeige.Groesse(i);
                Seiten.Add(new SeiteVm { Index = i, Aktuell = i == 0, Verhaeltnis = h / b });
            }
            _werkzeug = Werkzeug.Auswahl;
            _einpassen = true;
        }
        // Loads the form fields silently; a broken form only means that no fields are shown.
        FormularLaden(true);
        foreach (var n in new[] { nameof(Dok), nameof(HatDokument), nameof(OhneDokument), nameof(Titel), nameof(Dateiname),
            nameof(SeitenInfo), nameof(AktuelleSeite), nameof(Werkzeug), nameof(HatFormular), nameof(HatZuschnitt), nameof(AuswahlText) })
            Geaendert(n);
        WerkzeugeMelden();
        // Without a document the page image and the hint are cleared; otherwise the first page's
        // size, fit, render, thumbnails and notes are set up.
        if (dok is null) { SeitenBild = null; Hinweis = ""; }
        else
        {
            var (b, h) = dok.Anzeige.Groesse(0);
            SeitenBreite = b;
            SeitenHoehe = h;
            Einpassen();
            SeiteNeuZeichnen();
            MiniaturenZeichnen();
            NotizenLaden();
        }
        AlleNeuPruefen();
        AktuelleSeiteGeaendert?.Invoke();
    }

    /// <summary>Ungespeicherte Änderungen: true, wenn weiter gemacht werden darf.</summary>
    public async Task<bool> VerwerfenErlaubtAsync()
    {
        OffeneEingabe?.Invoke();
        if (_dok is not { Geaendert: true } d) return true;
        var wahl = await FragenAsync("Änderungen speichern?",
            $"«{d.Name}» hat Änderungen, die noch nicht gespeichert sind.",
            "Speichern …", "Nicht speichern", "Abbrechen");
        if (wahl == 0) return await SpeichernAsync(false);
        return wahl == 1;
    }

    /// <summary>
    /// Typed form values are written in first. A dialog appears when fragen is set or the document
    /// has no save target yet. The suggestion is "&lt;Name&gt; bearbeitet.pdf" for a document
    /// without target, else its own name, and ".pdf" is added when missing.
    /// </summary>
    public async Task<bool> SpeichernAsync(bool fragen)
    {
        OffeneEingabe?.Invoke();
        if (_dok is null) return false;
        if (Felder.Any(f => f.IstGeaendert)) await FormularEintragenAsync();   // was eingetippt wurde, landet auch beim plain Speichern im PDF
        var ziel = _dok.Ziel;
        if (fragen || ziel is null)
        {
            var basis = Path.GetFileNameWithoutExtension(_dok.Name);
            var vorschlag = _dok.Ziel is null ? basis + " bearbeitet.pdf" : _dok.Name;
            var gewaehlt = await _dateien.SpeichernUnterAsync("PDF speichern", vorschlag, _dok.Ordner);
            ziel = gewaehlt;
            if (ziel is null) return false;
            if (!ziel.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) ziel += ".pdf";
        }
        // Die Berechnung läuft im Hintergrund; geschrieben wird aber am angestossenen Zielpfad.
        try
        {
            // The document is captured in a local, so the background call works on the document
            // whose save began.
            var dok = _dok;
            var daten = await Task.Run(dok.ZumSpeichern);
            await Task.Run(() => Schreiben(ziel, daten));
            // Records the new target after a successful write, so the next plain save goes to the
            // same file. Titel and Dateiname are then announced.
            _dok.Gespeichert(ziel);
            Geaendert(nameof(Titel));
            Geaendert(nameof(Dateiname));
            Melde($"Gespeichert: {Path.GetFileName(ziel)} ({Groessen.Datei(daten.Length)}){(dok.Passwort is not null ? ", mit Passwort" : "")}.");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DraveRa.Kern.PdfFehler)
        {
            Warne("Speichern hat nicht geklappt: " + e.Message);
            return false;
        }
    }

    /// <summary>Über eine Datei im selben Ordner schreiben, dann umbenennen. So bleibt nie ein halbfertiges PDF.</summary>
    private static void Schreiben(string ziel, byte[] daten)
    {
        var ordner = Path.GetDirectoryName(Path.GetFullPath(ziel))!;
        Directory.CreateDirectory(ordner);
        var tmp = Path.Combine(ordner, "." + Path.GetFileName(ziel) + "." + Guid.NewGuid().ToString("N")[..8] + ".neu");
        try
        {
            using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                f.Write(daten);
                f.Flush(true);
            }
            File.Move(tmp, ziel, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>Ein Arbeitsschritt auf der Rückgängig-Kette: im Hintergrund, dann anzeigen.</summary>
    public async Task<bool> Bearbeiten(string was, Func<byte[], byte[]> schritt, string? erfolg = null, int? nachher = null)
    {
        if (_dok is null || _beschaeftigt) return false;
        OffeneEingabe?.Invoke();
        Beschaeftigt = true;
        BeschaeftigtText = was;
        try
        {
            var daten = _dok.Daten;
            var neu = await Task.Run(() => schritt(daten));
            // The comparison is by reference, not by content. A step signals "no change" by
            // returning the array it received.
            if (neu == daten) return false;
            await Task.Run(() => _dok.Aendern(neu));
            NachAenderung(nachher);
            if (erfolg is not null) Melde(erfolg);
            return true;
        }
        catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); return false; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Warne("Das hat nicht geklappt: " + e.Message);
            return false;
        }
        finally
        {
            Beschaeftigt = false;
        }
    }

    /// <summary>
    /// Moves one step back or forward in the document's history and refreshes everything through
    /// NachAenderung.
    /// </summary>
    private void Verlauf(bool zurueck)
    {
        if (_dok is null) return;
        OffeneEingabe?.Invoke();
        if (zurueck) _dok.Zurueck(); else _dok.Vor();
        NachAenderung(null);
        Melde(zurueck ? "Rückgängig gemacht." : "Wiederholt.");
    }

    /// <summary>Die Seitenzahl kann sich geändert haben (Seiten löschen, einfügen oder gedreht wurden sie nur):
    /// die Miniaturen mitziehen, die Auswahl- und Balkenreste wegräumen.</summary>
    private void NachAenderung(int? seite)
    {
        if (_dok is null) return;
        while (Seiten.Count > _dok.Seitenzahl) Seiten.RemoveAt(Seiten.Count - 1);
        while (Seiten.Count < _dok.Seitenzahl) Seiten.Add(new SeiteVm { Index = Seiten.Count });
        for (var i = 0; i < Seiten.Count; i++)
        {
            var (b, h) = _dok.Anzeige.Groesse(i);
            Seiten[i].Index = i;
            Seiten[i].NummerNeu();
            Seiten[i].Verhaeltnis = h / b;
            Seiten[i].Gewaehlt = false;
        }
        foreach (var b in Balken.Where(b => b.Seite >= _dok.Seitenzahl).ToList()) Balken.Remove(b);
        _aktuelleSeite = Math.Clamp(seite ?? _aktuelleSeite, 0, _dok.Seitenzahl - 1);
        foreach (var s in Seiten) s.Aktuell = s.Index == _aktuelleSeite;
        foreach (var n in new[] { nameof(Titel), nameof(SeitenInfo), nameof(AktuelleSeite), nameof(AuswahlText) })
            Geaendert(n);
        SeiteNeuZeichnen();
        MiniaturenZeichnen();
        NotizenLaden();
        FormularLaden(true);
        AlleNeuPruefen();
        AktuelleSeiteGeaendert?.Invoke();
        UeberlagerungGeaendert?.Invoke();
    }

    // ---- Seiten ----

    private async Task LoeschenAsync()
    {
        // Refuses to delete every page. Afterwards the view shows min(first deleted, last
        // remaining page). Example: 10 pages, delete [2] → page 2, which the next page now
        // occupies; delete [8, 9] → min(8, 7) = 7, the new last page.
        var weg = Auswahl();
        if (_dok is null) return;
        if (weg.Count >= _dok.Seitenzahl)
        {
            Warne("Alle Seiten zu löschen geht nicht. Mindestens eine Seite muss bleiben.");
            return;
        }
        await Bearbeiten("Löschen …", d => DraveRa.Kern.Seiten.Loeschen(d, weg),
            weg.Count == 1 ? $"Seite {weg[0] + 1} gelöscht." : $"{weg.Count} Seiten gelöscht.",
            Math.Min(weg.Min(), _dok.Seitenzahl - weg.Count - 1));
    }

    private async Task EinfuegenAsync()
    {
        var pfade = await _dateien.PdfsWaehlenAsync("PDF einfügen (nach der aktuellen Seite)", true);
        if (pfade.Count == 0) return;
        // Goes through DateienOeffnenAsync in insert mode, so images and protected PDFs are
        // handled the same way as when opening.
        await DateienOeffnenAsync(pfade, false, _aktuelleSeite + 1);
    }

    /// <summary>Zieht mehrere Seiten an eine Stelle. Die Gezogenen bleiben zusammen, keine Seite bleibt aussen vor:
    /// wer eine Seite nach vorn holt, schiebt die zwischen den beiden Stellen eine nach hinten.</summary>
    public async Task VerschiebenAsync(IReadOnlyList<int> seiten, int ziel)
    {
        // The target counts positions among the pages that are not dragged. Example with 5 pages:
        // drag [3] to 1 → [0, 3, 1, 2, 4]; drag [0, 1] to 4 → target 4 − 2 = 2 → [2, 3, 0, 1, 4].
        // An unchanged order does nothing, and the view then shows the first dragged page at its
        // new place.
        if (_dok is null || seiten.Count == 0) return;
        var reihenfolge = Enumerable.Range(0, _dok.Seitenzahl).ToList();
        var gezogen = seiten.OrderBy(i => i).ToList();
        // Die Zielzahl zählt nur die übrigen Seiten; solange wird danach gerechnet, erst zuletzt werden die Lücken gezogen.
        var zielIndex = ziel - gezogen.Count(i => i < ziel);
        reihenfolge.RemoveAll(gezogen.Contains);
        reihenfolge.InsertRange(Math.Clamp(zielIndex, 0, reihenfolge.Count), gezogen);
        if (reihenfolge.SequenceEqual(Enumerable.Range(0, _dok.Seitenzahl))) return;
        var auf = reihenfolge.IndexOf(gezogen[0]);
        await Bearbeiten("Umsortieren …", d => DraveRa.Kern.Seiten.Umsortieren(d, reihenfolge), "Seiten umsortiert.", auf);
    }

    /// <summary>
    /// A range click selects everything from the current page to the clicked one and keeps the
    /// current page. An add-click toggles the clicked page, first selecting the current page when
    /// nothing was selected. A plain click clears the selection. Every click except a range click
    /// also moves to the clicked page.
    /// </summary>
    public void SeiteAnklicken(int index, bool hinzufuegen, bool bereich)
    {
        if (_dok is null) return;
        if (bereich)
        {
            var von = Math.Min(_aktuelleSeite, index);
            var bis = Math.Max(_aktuelleSeite, index);
            foreach (var s in Seiten) s.Gewaehlt = s.Index >= von && s.Index <= bis;
        }
        else if (hinzufuegen)
        {
            if (!Seiten.Any(s => s.Gewaehlt)) Seiten[_aktuelleSeite].Gewaehlt = true;
            Seiten[index].Gewaehlt = !Seiten[index].Gewaehlt;
        }
        else
        {
            foreach (var s in Seiten) s.Gewaehlt = false;
        }
        if (!bereich) AktuelleSeite = index;
        Geaendert(nameof(AuswahlText));
    }

    public string AuswahlText
    {
        get
        {
            var n = Seiten.Count(s => s.Gewaehlt);
            // Shows text only from two selected pages on, since a single selection is the same as
            // the current page.
            return n > 1 ? $"{n} Seiten gewählt" : "";
        }
    }

    // ---- Seiten trennen ----

    private async Task TrennenAsync(string art)
    {
        // "Auswahl" saves the selected pages as one file, e.g. "Bericht Seite 1-3-4.pdf".
        // "Einzeln" writes every page as "Bericht Seite 01.pdf" and so on. Any other value splits
        // at the current page into "Bericht Teil 1.pdf", "Teil 2" and so on. Existing files are
        // never overwritten.
        if (_dok is null) return;
        TrennenOffen = false;
        var basis = Path.GetFileNameWithoutExtension(_dok.Name);
        var daten = _dok.Daten;
        if (art == "Auswahl")
        {
            var auswahl = Auswahl();
            var ziel = await _dateien.SpeichernUnterAsync("Ausgewählte Seiten speichern",
                basis + " Seite " + string.Join("-", auswahl.Select(i => i + 1)) + ".pdf", _dok.Ordner);
            if (ziel is null) return;
            await Hintergrund("Speichern …", () => Schreiben(ziel, DraveRa.Kern.Seiten.Auswahl(daten, auswahl)),
                $"{auswahl.Count} Seite{(auswahl.Count == 1 ? "" : "n")} gespeichert: {Path.GetFileName(ziel)}");
        }
        else
        {
            var ordner = await _dateien.OrdnerWaehlenAsync("Ordner für die Teile wählen");
            if (ordner is null) return;
            // The page index is copied before the background job, so moving to another page
            // meanwhile does not change the split point.
            var aktuelle = _aktuelleSeite;
            await Hintergrund("Trennen …", () =>
            {
                var teile = art == "Einzeln" ? DraveRa.Kern.Seiten.EinzelneSeiten(daten) : DraveRa.Kern.Seiten.Trennen(daten, new[] { aktuelle });
                for (var i = 0; i < teile.Count; i++)
                {
                    var name = art == "Einzeln" ? $"{basis} Seite {i + 1:D2}.pdf" : $"{basis} Teil {i + 1}.pdf";
                    Schreiben(FreierPfad(Path.Combine(ordner, name)), teile[i]);
                }
                return teile.Count;
            }, n => $"{n} Dateien im Ordner «{Path.GetFileName(ordner.TrimEnd('/', '\\'))}» gespeichert.");
        }
    }

    /// <summary>
    /// Tries "Name (2).pdf", "Name (3).pdf" and so on until a name is free; the candidates always
    /// end in .pdf.
    /// </summary>
    private static string FreierPfad(string pfad)
    {
        // Vorhandene Dateien nicht überschreiben, ohne zu fragen.
        if (!File.Exists(pfad)) return pfad;
        var ordner = Path.GetDirectoryName(pfad)!;
        var basis = Path.GetFileNameWithoutExtension(pfad);
        for (var i = 2; ; i++)
        {
            var ziel = Path.Combine(ordner, $"{basis} ({i}).pdf");
            if (!File.Exists(ziel)) return ziel;
        }
    }

    /// <summary>Eine Arbeit, die weder PDF noch Seiten anfasst (Miniaturen, Bilder): der gleiche Beschäftigt-Balken.</summary>
    private async Task Hintergrund(string was, Action arbeit, string erfolg)
        => await Hintergrund(was, () => { arbeit(); return 0; }, _ => erfolg);

    /// <summary>
    /// Runs the work on the thread pool under the busy bar and builds the success message from its
    /// result. Unlike Bearbeiten it neither checks for a running job nor touches the document's
    /// history.
    /// </summary>
    private async Task Hintergrund<T>(string was, Func<T> arbeit, Func<T, string> erfolg)
    {
        Beschaeftigt = true;
        BeschaeftigtText = was;
        try
        {
            Melde(erfolg(await Task.Run(arbeit)));
        }
        catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Warne("Das hat nicht geklappt: " + e.Message);
        }
        finally
        {
            Beschaeftigt = false;
        }
    }

    // ---- Dateigrösse ----

    public string GroesseText => _dok is null ? "" : "Jetzt: " + Groessen.Datei(_dok.Daten.Length);

    /// <summary>
    /// The step stores its result, so null afterwards means that it never ran or failed. The size
    /// message uses Anteil: 0.4 shows "60 % kleiner". No images reduced, or no change, gives the
    /// "kaum etwas zu verkleinern" message instead.
    /// </summary>
    private async Task VerkleinernAsync(DraveRa.Kern.Stufe stufe)
    {
        if (_dok is null) return;
        VerkleinernOffen = false;
        DraveRa.Kern.Verkleinerung? ergebnis = null;
        var geaendert = await Bearbeiten("Verkleinern …", d => (ergebnis = DraveRa.Kern.Verkleinern.Ausfuehren(d, stufe)).Pdf);
        if (ergebnis is null) return;
        if (!geaendert || ergebnis.Bilder == 0)
            Melde($"Da gibt es kaum etwas zu verkleinern ({Groessen.Datei(ergebnis.Vorher)}). Das PDF enthält keine grossen Bilder.");
        else
            Melde($"Verkleinert von {Groessen.Datei(ergebnis.Vorher)} auf {Groessen.Datei(ergebnis.Nachher)} ({(1 - ergebnis.Anteil) * 100:0} % kleiner). Jetzt speichern.");
    }

    // ---- Text erkennen ----

    private async Task TexterkennungAsync()
    {
        // A non-null Bereitschaft text is the reason why the engine can't run, shown as a warning.
        // Pages that already contain text are skipped, and with none left the run ends with a
        // message before anything starts.
        if (_dok is null || _beschaeftigt) return;
        OffeneEingabe?.Invoke();
        var motor = _ocr();
        if (motor.Bereitschaft() is { } hindernis)
        {
            Warne(hindernis);
            return;
        }
        var daten = _dok.Daten;
        var offen = await Task.Run(() => DraveRa.Kern.Ocr.Texterkennung.SeitenOhneText(daten));
        if (offen.Count == 0)
        {
            Melde("Alle Seiten haben schon Text. Das PDF ist bereits durchsuchbar.");
            return;
        }
        _erkennung = new CancellationTokenSource();
        Beschaeftigt = true;
        Abbrechbar = true;
        BeschaeftigtText = "Texterkennung …";
        try
        {
            // Progress is created on the UI thread, so its callback runs there. (2, 5) shows
            // "Seite 3 von 5"; Math.Min keeps (5, 5) at "Seite 5 von 5".
            var fortschritt = new Progress<(int Fertig, int Gesamt)>(p =>
                BeschaeftigtText = $"Texterkennung: Seite {Math.Min(p.Fertig + 1, p.Gesamt)} von {p.Gesamt} …");
            var ergebnis = await DraveRa.Kern.Ocr.Texterkennung.DurchsuchbarMachenAsync(daten, motor, offen, fortschritt, _erkennung.Token);
            if (ergebnis.Seiten == 0)
            {
                Melde("Auf den Seiten ohne Text wurde nichts Lesbares gefunden.");
                return;
            }
            // Applied only when at least one page got text; then it becomes one undo step.
            await Task.Run(() => _dok.Aendern(ergebnis.Pdf));
            NachAenderung(null);
            Melde($"{ergebnis.Seiten} Seite{(ergebnis.Seiten == 1 ? "" : "n")} durchsuchbar gemacht ({motor.Name}). Text lässt sich jetzt suchen und kopieren.");
        }
        catch (OperationCanceledException) { Melde("Texterkennung abgebrochen."); }
        catch (Exception e) when (e is DraveRa.Kern.PdfFehler or InvalidOperationException or TimeoutException) { Warne(e.Message); }
        finally
        {
            Abbrechbar = false;
            Beschaeftigt = false;
        }
    }

    // ---- Text, Notizen, Markierungen ----

    public Task TextSetzenAsync(int seite, Rechteck feld, string text)
        => Bearbeiten("Text setzen …", d => DraveRa.Kern.Zeichnen.Text(d, seite, feld, text, _textGroesse, _textFarbe), "Text gesetzt.");

    /// <summary>
    /// Notes are set at a point, not in a frame. Like all Bearbeiten steps, one note is one undo
    /// step.
    /// </summary>
    public Task NotizSetzenAsync(int seite, double x, double y, string text)
        => Bearbeiten("Notiz setzen …", d => DraveRa.Kern.Notizen.Setzen(d, seite, x, y, text), "Notiz gesetzt.");

    public Task MarkierenAsync(int seite, Stift stift, (double, double) von, (double, double) bis)
    {
        // The highlighter uses the marker colour, every other pen the pen colour. Shapes show
        // "Zeichnen …", marks "Markieren …" in the busy bar.
        var farbe = stift == Stift.Leuchtstift ? _leuchtFarbe : _stiftFarbe;
        var zeichnen = stift is Stift.Kasten or Stift.Pfeil or Stift.Ellipse or Stift.Linie;
        return Bearbeiten(zeichnen ? "Zeichnen …" : "Markieren …",
            d => DraveRa.Kern.Zeichnen.Markierung(d, seite, stift, von, bis, farbe, 2));
    }

    /// <summary>
    /// Holds only the notes of the current page. It is reloaded on every page change and after
    /// every document change.
    /// </summary>
    public ObservableCollection<NotizVm> NotizenDerSeite { get; } = new();
    public bool HatNotizen => NotizenDerSeite.Count > 0;

    /// <summary>
    /// A PdfFehler leaves the list empty without a warning. Each delete command removes its note by
    /// page and index as read at load time.
    /// </summary>
    private void NotizenLaden()
    {
        NotizenDerSeite.Clear();
        if (_dok is null) { Geaendert(nameof(HatNotizen)); return; }
        try
        {
            var seite = _aktuelleSeite;
            foreach (var n in DraveRa.Kern.Notizen.Lesen(_dok.Daten, seite))
                NotizenDerSeite.Add(new NotizVm
                {
                    Notiz = n,
                    Loeschen = new Befehl(() => Bearbeiten("Notiz löschen …", d => DraveRa.Kern.Notizen.Loeschen(d, n.Seite, n.Index), "Notiz gelöscht.")),
                });
        }
        catch (DraveRa.Kern.PdfFehler) { }
        Geaendert(nameof(HatNotizen));
    }

    // ---- Unterschrift ----

    private SkiaSharp.SKBitmap? _unterschrift;
    private Bitmap? _unterschriftBild;
    private double _unterschriftBreite = 150;

    /// <summary>
    /// The raw bitmap is used to place the signature, while UnterschriftBild is its copy for
    /// display.
    /// </summary>
    public SkiaSharp.SKBitmap? UnterschriftPixel => _unterschrift;
    public Bitmap? UnterschriftBild { get => _unterschriftBild; private set => Setze(ref _unterschriftBild, value); }
    public bool HatUnterschrift => _unterschrift is not null;
    public bool OhneUnterschrift => _unterschrift is null;
    /// <summary>
    /// The width is clamped to 60..320, so setting 400 stores 320.
    /// </summary>
    public double UnterschriftBreite { get => _unterschriftBreite; set => Setze(ref _unterschriftBreite, Math.Clamp(value, 60, 320)); }
    /// <summary>
    /// Keeps the signature's aspect ratio: width 150 with a 300×100 bitmap gives 50. Without a
    /// signature the height is 50.
    /// </summary>
    public double UnterschriftHoehe => _unterschrift is not null
        ? _unterschriftBreite * _unterschrift.Height / Math.Max(1, _unterschrift.Width)
        : 50;

    /// <summary>
    /// Loads the stored signature, or none when the file can't be read, and only then disposes the
    /// old bitmap and the old display copy. It announces every dependent property, WerkzeugHilfe
    /// included, and re-checks commands such as UnterschriftLoeschen.
    /// </summary>
    private void UnterschriftLaden()
    {
        var alt = _unterschrift;
        try { _unterschrift = DraveRa.Kern.Unterschrift.Laden(_daten.Pfad); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _unterschrift = null; }
        alt?.Dispose();
        UnterschriftBild?.Dispose();
        UnterschriftBild = _unterschrift is null ? null : Bilder.AlsAvalonia(_unterschrift);
        foreach (var n in new[] { nameof(HatUnterschrift), nameof(OhneUnterschrift), nameof(UnterschriftPixel), nameof(WerkzeugHilfe), nameof(UnterschriftHoehe) })
            Geaendert(n);
        AlleNeuPruefen();
    }

    /// <summary>
    /// Turns the drawn strokes into a bitmap, stores it in the data folder and reloads it from
    /// there. The tool switches to Unterschrift so the next click places it. The stroke bitmap is
    /// disposed once it has been stored.
    /// </summary>
    public void UnterschriftAusStrichen(IReadOnlyList<IReadOnlyList<(double, double)>> striche)
    {
        try
        {
            using (var bild = DraveRa.Kern.Unterschrift.AusStrichen(striche, 3.2))
            {
                DraveRa.Kern.Unterschrift.Speichern(bild, _daten.Pfad);
                UnterschriftLaden();
                UnterschriftOffen = false;
                Werkzeug = Werkzeug.Unterschrift;
                Melde("Unterschrift gespeichert. Klicke auf die Seite, wo sie hin soll.");
            }
        }
        catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); }
    }

    /// <summary>
    /// Converts the picked image into a signature on the thread pool, then stores and reloads it
    /// like a drawn one. A cancelled dialog does nothing.
    /// </summary>
    private async Task UnterschriftBildAsync()
    {
        var pfad = await _dateien.BildWaehlenAsync();
        if (pfad is null) return;
        try
        {
            using var bild = await Task.Run(() => DraveRa.Kern.Unterschrift.AusBild(File.ReadAllBytes(pfad)));
            DraveRa.Kern.Unterschrift.Speichern(bild, _daten.Pfad);
            UnterschriftLaden();
            UnterschriftOffen = false;
            Werkzeug = Werkzeug.Unterschrift;
            Melde("Unterschrift aus dem Bild übernommen (weiss ist jetzt durchsichtig). Klicke auf die Seite, wo sie hin soll.");
        }
        catch (DraveRa.Kern.PdfFehler e) { Warne(e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Warne("Das Bild lässt sich nicht lesen: " + e.Message); }
    }

    /// <summary>
    /// Without a signature the dialog opens instead. Otherwise a copy is made, so the background
    /// step owns a bitmap that later reloads cannot dispose, and the step disposes that copy when
    /// done.
    /// </summary>
    public Task UnterschriftSetzenAsync(int seite, Rechteck feld)
    {
        if (_unterschrift is null)
        {
            UnterschriftOffen = true;
            return Task.CompletedTask;
        }
        var bild = _unterschrift.Copy();
        return Bearbeiten("Unterschreiben …", d =>
        {
            using (bild) return DraveRa.Kern.Zeichnen.Bild(d, seite, feld, bild);
        }, "Unterschrift gesetzt.");
    }

    // ---- Schwärzen ----

    public ObservableCollection<BalkenVm> Balken { get; } = new();
    /// <summary>
    /// HatBalken and BalkenText are announced by the CollectionChanged handler subscribed in
    /// Befehle.
    /// </summary>
    public bool HatBalken => Balken.Count > 0;
    public string BalkenText => Balken.Count switch
    {
        0 => "Noch keine Balken gesetzt.",
        1 => "1 Balken bereit.",
        _ => $"{Balken.Count} Balken bereit, auf {Balken.Select(b => b.Seite).Distinct().Count()} Seite(n).",
    };

    private string _suchtext = "";
    public string Suchtext { get => _suchtext; set => Setze(ref _suchtext, value); }

    /// <summary>
    /// Frames thinner than 2 in either direction are ignored as accidental clicks.
    /// </summary>
    public void BalkenHinzufuegen(int seite, Rechteck r)
    {
        if (r.Breite < 2 || r.Hoehe < 2) return;
        Balken.Add(new BalkenVm(seite, r));
        BalkenGeaendert();
    }

    public void BalkenEntfernen(BalkenVm b)
    {
        Balken.Remove(b);
        BalkenGeaendert();
    }

    private void BalkenGeaendert()
    {
        UeberlagerungGeaendert?.Invoke();
        AlleNeuPruefen();
    }

    /// <summary>
    /// Every match becomes one more bar, added to any bars already set, and the view jumps to the
    /// page of the first match. Nothing is removed until SchwaerzenAsync runs.
    /// </summary>
    private async Task SuchenAsync()
    {
        if (_dok is null || _suchtext.Trim().Length == 0)
        {
            Warne("Gib zuerst ein, wonach gesucht werden soll.");
            return;
        }
        var daten = _dok.Daten;
        var suche = _suchtext;
        var treffer = await Task.Run(() => Textsuche.Finden(daten, suche));
        if (treffer.Count == 0)
        {
            Warne("«" + suche.Trim() + "» kommt im Text nicht vor. Bei gescannten Seiten zuerst die Texterkennung laufen lassen.");
            return;
        }
        foreach (var (seite, stelle) in treffer) Balken.Add(new BalkenVm(seite, stelle));
        BalkenGeaendert();
        AktuelleSeite = treffer[0].Item1;
        Melde($"«{suche.Trim()}» {treffer.Count}× markiert. Prüfe die Balken und klicke dann «Endgültig schwärzen».");
    }

    /// <summary>
    /// After confirmation the bars are grouped by page, e.g. bars on pages 0, 0 and 2 → {0: [r1,
    /// r2], 2: [r3]}. The bars are cleared only when the redaction was applied; otherwise they stay
    /// for another try.
    /// </summary>
    private async Task SchwaerzenAsync()
    {
        if (_dok is null || Balken.Count == 0) return;
        if (await FragenAsync("Endgültig schwärzen?",
            $"Der Inhalt unter {Balken.Count} Balken wird aus dem PDF entfernt (Text, Bilder, Formularfelder). "
            + "Danach lässt er sich auch mit anderen Programmen nicht mehr herauslesen. Bis zum Speichern kannst du es rückgängig machen.",
            "Endgültig schwärzen", "Abbrechen") != 0)
            return;
        var bereiche = Balken.GroupBy(b => b.Seite)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<Rechteck>)g.Select(b => b.Stelle).ToList());
        DraveRa.Kern.Schwaerzen.SchwaerzErgebnis? ergebnis = null;
        if (!await Bearbeiten("Schwärzen und prüfen …", d => (ergebnis = DraveRa.Kern.Schwaerzen.Schwaerzer.Schwaerzen(d, bereiche)).Pdf)
            || ergebnis is null)
            return;
        Balken.Clear();
        BalkenGeaendert();
        var text = "Geschwärzt und geprüft: Unter den Balken steht kein Text mehr.";
        // AlsBild lists pages that were rebuilt as images, shown from 1: [1, 4] → "Seiten 2, 5
        // wurden …".
        if (ergebnis.AlsBild.Count > 0)
            text += $" Seite{(ergebnis.AlsBild.Count == 1 ? "" : "n")} {string.Join(", ", ergebnis.AlsBild.Select(i => i + 1))} wurde{(ergebnis.AlsBild.Count == 1 ? "" : "n")} sicherheitshalber als Bild neu aufgebaut; "
                + "mit «Texterkennung» wird der Text dort wieder durchsuchbar.";
        Melde(text + " Jetzt speichern.");
    }

    // ---- Formular ausfüllen ----

    public ObservableCollection<FeldVm> Felder { get; } = new();
    public bool HatFormular => Felder.Count > 0;

    /// <summary>
    /// Unsubscribes from the old field models before clearing, so they no longer trigger re-checks.
    /// Buttons and signature fields are left out. stillschweigend suppresses the warning after
    /// edits and document switches; choosing the form tool loads with warnings.
    /// </summary>
    private void FormularLaden(bool stillschweigend = false)
    {
        foreach (var f in Felder) f.PropertyChanged -= FeldGeaendert;
        Felder.Clear();
        if (_dok is not null)
        {
            try
            {
                foreach (var feld in DraveRa.Kern.Formular.Lesen(_dok.Daten).Where(f => f.Art is not (FeldArt.Knopf or FeldArt.Unterschrift)))
                {
                    var vm = new FeldVm(feld);
                    vm.PropertyChanged += FeldGeaendert;
                    Felder.Add(vm);
                }
            }
            catch (DraveRa.Kern.PdfFehler e)
            {
                if (!stillschweigend) Warne(e.Message);
            }
        }
        Geaendert(nameof(HatFormular));
        FormularEintragen?.NeuPruefen();
        UeberlagerungGeaendert?.Invoke();
    }

    /// <summary>
    /// Any property change of a field re-checks FormularEintragen, whose condition looks for
    /// changed fields.
    /// </summary>
    private void FeldGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => FormularEintragen.NeuPruefen();

    public async Task FormularEintragenAsync()
    {
        // Only changed, writable fields are written, keyed by field name. With none there is
        // nothing to do and no undo step.
        var werte = Felder.Where(f => f.IstGeaendert && !f.NurLesen).ToDictionary(f => f.Feld.Name, f => f.Wert);
        if (werte.Count == 0) return;
        await Bearbeiten("Eintragen …", d => DraveRa.Kern.Formular.Ausfuellen(d, werte),
            werte.Count == 1 ? "1 Feld eingetragen." : $"{werte.Count} Felder eingetragen.");
    }

    /// <summary>
    /// Switches to the field's page first when needed, then asks the view to show the field.
    /// </summary>
    public void FeldZeigen(FeldVm f)
    {
        if (f.Feld.Seite != _aktuelleSeite) AktuelleSeite = f.Feld.Seite;
        FeldGewaehlt?.Invoke(f);
    }

    public event Action<FeldVm>? FeldGewaehlt;

    // ---- Dokument und Seiten ----

    public ObservableCollection<SeiteVm> Seiten { get; } = new();

    public Arbeitsdokument? Dok => _dok;
    public bool HatDokument => _dok is not null;
    public bool OhneDokument => _dok is null;
    /// <summary>
    /// A leading "• " marks unsaved changes.
    /// </summary>
    public string Titel => _dok is null ? "eifach gäbig - PDF" : (_dok.Geaendert ? "• " : "") + _dok.Name;
    public string Dateiname => _dok?.Name ?? "";
    public string SeitenInfo => _dok is null ? "" : $"Seite {AktuelleSeite + 1} von {_dok.Seitenzahl}";

    /// <summary>
    /// Clamps to the page range, e.g. 10 with 7 pages becomes 6. Without a document, or with an
    /// unchanged value, nothing happens, so redraws and note loads run only on a real change.
    /// </summary>
    public int AktuelleSeite
    {
        get => _aktuelleSeite;
        set
        {
            if (_dok is null) return;
            value = Math.Clamp(value, 0, Math.Max(0, _dok.Seitenzahl - 1));
            if (!Setze(ref _aktuelleSeite, value)) return;
            OffeneEingabe?.Invoke();
            foreach (var s in Seiten) s.Aktuell = s.Index == value;
            Geaendert(nameof(SeitenInfo));
            SeiteNeuZeichnen();
            NotizenLaden();
            AlleNeuPruefen();
            AktuelleSeiteGeaendert?.Invoke();
        }
    }

    /// <summary>
    /// OffeneEingabe is raised before the page, tool or document changes, so listeners can act on
    /// unfinished input first.
    /// </summary>
    public event Action? OffeneEingabe;
    public event Action? AktuelleSeiteGeaendert;
    public event Action? UeberlagerungGeaendert;

    /// <summary>
    /// OffeneEingabe is raised even when the same tool is chosen again. Leaving Zuschneiden drops
    /// the crop rectangle, and choosing Formular reloads the fields with warnings.
    /// </summary>
    public Werkzeug Werkzeug
    {
        get => _werkzeug;
        set
        {
            OffeneEingabe?.Invoke();
            if (!Setze(ref _werkzeug, value)) return;
            WerkzeugeMelden();
            if (value != Werkzeug.Zuschneiden) Zuschnitt = null;
            if (value == Werkzeug.Formular) FormularLaden();
            UeberlagerungGeaendert?.Invoke();
        }
    }

    public bool IstAuswahl => _werkzeug == Werkzeug.Auswahl;
    public bool IstText => _werkzeug == Werkzeug.Text;
    public bool IstNotiz => _werkzeug == Werkzeug.Notiz;
    public bool IstUnterschrift => _werkzeug == Werkzeug.Unterschrift;
    public bool IstLeuchtstift => _werkzeug == Werkzeug.Leuchtstift;
    public bool IstUnterstreichen => _werkzeug == Werkzeug.Unterstreichen;
    public bool IstKasten => _werkzeug == Werkzeug.Kasten;
    public bool IstPfeil => _werkzeug == Werkzeug.Pfeil;
    public bool IstSchwaerzen => _werkzeug == Werkzeug.Schwaerzen;
    public bool IstFormular => _werkzeug == Werkzeug.Formular;
    public bool IstMarkieren => _werkzeug == Werkzeug.Leuchtstift;
    public bool IstStift => _werkzeug is Werkzeug.Unterstreichen or Werkzeug.Kasten or Werkzeug.Pfeil or Werkzeug.Durchstreichen
        or Werkzeug.Freihand or Werkzeug.Ellipse or Werkzeug.Linie or Werkzeug.Stempel;

    /// <summary>
    /// Ellipse and Linie share the title "Formen"; Auswahl and any unlisted tool fall back to
    /// "Seiten".
    /// </summary>
    public string WerkzeugTitel => _werkzeug switch
    {
        Werkzeug.Text => "Text schreiben",
        Werkzeug.Notiz => "Notiz",
        Werkzeug.Unterschrift => "Unterschreiben",
        Werkzeug.Leuchtstift => "Leuchtstift",
        Werkzeug.Unterstreichen => "Unterstreichen",
        Werkzeug.Kasten => "Kästchen",
        Werkzeug.Pfeil => "Pfeil",
        Werkzeug.Schwaerzen => "Schwärzen",
        Werkzeug.Formular => "Formular ausfüllen",
        Werkzeug.Durchstreichen => "Durchstreichen",
        Werkzeug.Freihand => "Zeichnen",
        Werkzeug.Ellipse or Werkzeug.Linie => "Formen",
        Werkzeug.Bild => "Bild einsetzen",
        Werkzeug.Stempel => "Stempel",
        Werkzeug.TextAendern => "Text ändern",
        Werkzeug.Zuschneiden => "Zuschneiden",
        Werkzeug.Feld => "Formularfeld anlegen",
        Werkzeug.Claude => "Claude",
        _ => "Seiten",
    };

    /// <summary>
    /// The Unterschrift text depends on HatUnterschrift, which is why UnterschriftLaden announces
    /// WerkzeugHilfe too.
    /// </summary>
    public string WerkzeugHilfe => _werkzeug switch
    {
        Werkzeug.Text => "Klicke auf die Seite und schreibe. Enter setzt den Text, Umschalt+Enter macht eine neue Zeile, Esc bricht ab.",
        Werkzeug.Notiz => "Klicke auf die Stelle, zu der die Notiz gehört. Im PDF erscheint ein gelbes Zettelsymbol, der Text beim Anklicken.",
        Werkzeug.Unterschrift => HatUnterschrift
            ? "Klicke auf die Seite, wo die Unterschrift hin soll."
            : "Lege zuerst deine Unterschrift fest. Sie bleibt auf diesem Computer gespeichert.",
        Werkzeug.Leuchtstift => "Ziehe über die Stelle, die du hervorheben willst.",
        Werkzeug.Unterstreichen => "Ziehe über den Text. Die Linie kommt unten an den aufgezogenen Bereich.",
        Werkzeug.Kasten => "Ziehe einen Rahmen auf.",
        Werkzeug.Pfeil => "Ziehe vom Anfang zur Spitze des Pfeils.",
        Werkzeug.Ellipse => "Ziehe einen Rahmen auf, die Ellipse passt hinein.",
        Werkzeug.Linie => "Ziehe vom Anfang zum Ende der Linie.",
        Werkzeug.Durchstreichen => "Ziehe über den Text, der durchgestrichen werden soll.",
        Werkzeug.Freihand => "Zeichne mit gedrückter Maustaste, wie mit einem Stift.",
        Werkzeug.Bild => "Wähle ein Bild und klicke dann auf die Seite. Mit einem aufgezogenen Rahmen bestimmst du die Grösse.",
        Werkzeug.Stempel => "Wähle einen Stempel und klicke auf die Stelle, wo er hin soll.",
        Werkzeug.TextAendern => "Klicke auf einen Absatz und ändere den Text. Enter übernimmt, Umschalt+Enter macht eine neue Zeile, Esc bricht ab.",
        Werkzeug.Zuschneiden => "Ziehe einen Rahmen um den Teil, der bleiben soll. Der Rest wird ausgeblendet, nicht gelöscht.",
        Werkzeug.Feld => "Ziehe einen Rahmen auf, wo das Feld hin soll.",
        Werkzeug.Claude => "Sag in eigenen Worten, was am PDF ändern soll. Claude liest das PDF und ändert es; jeder Schritt lässt sich rückgängig machen.",
        Werkzeug.Schwaerzen => "Ziehe Balken über alles, was weg muss. Erst «Endgültig schwärzen» entfernt den Inhalt darunter.",
        Werkzeug.Formular => "Fülle die Felder aus und klicke auf «Eintragen».",
        _ => "Seiten links anklicken, mit ⌘/Ctrl mehrere wählen, zum Umsortieren ziehen.",
    };

    // ---- Anzeige ----

    private double _zoom = 1.0;
    /// <summary>
    /// Page size in points, with these values until a document is opened. SeiteNeuZeichnen updates
    /// it for each shown page.
    /// </summary>
    private double _seitenBreite = 595, _seitenHoehe = 842;
    private bool _einpassen = true;
    /// <summary>
    /// Size of the free view area, set by SichtGroesse; Einpassen uses only the width.
    /// </summary>
    private double _sichtBreite = 800, _sichtHoehe = 600;
    /// <summary>
    /// Display scaling set by the view. Rendering treats values below 1 as 1.
    /// </summary>
    public double Skalierung { get; set; } = 1.0;

    private DraveRa.Kern.Farbe _textFarbe = DraveRa.Kern.Farbe.Schwarz;
    private DraveRa.Kern.Farbe _leuchtFarbe = DraveRa.Kern.Farbe.Gruen;
    private DraveRa.Kern.Farbe _stiftFarbe = DraveRa.Kern.Farbe.Rot;
    /// <summary>
    /// 12 lies in the GroesseMittel range.
    /// </summary>
    private double _textGroesse = 12;
    public ObservableCollection<FarbeVm> TextFarben { get; }
    public ObservableCollection<FarbeVm> MarkerFarben { get; }
    public ObservableCollection<FarbeVm> StiftFarben { get; }
    public DraveRa.Kern.Farbe TextFarbe { get => _textFarbe; set => Setze(ref _textFarbe, value); }
    public DraveRa.Kern.Farbe LeuchtFarbe { get => _leuchtFarbe; set => Setze(ref _leuchtFarbe, value); }
    public DraveRa.Kern.Farbe StiftFarbe { get => _stiftFarbe; set => Setze(ref _stiftFarbe, value); }
    /// <summary>
    /// The size buckets: below 11 small, 11 up to below 14 medium, 14 and more large. 12 → medium,
    /// 14 → large.
    /// </summary>
    public double TextGroesse { get => _textGroesse; set { if (Setze(ref _textGroesse, value)) { Geaendert(nameof(GroesseKlein)); Geaendert(nameof(GroesseMittel)); Geaendert(nameof(GroesseGross)); } } }
    public bool GroesseKlein => _textGroesse < 11;
    public bool GroesseMittel => _textGroesse >= 11 && _textGroesse < 14;
    public bool GroesseGross => _textGroesse >= 14;

    /// <summary>
    /// Choosing a colour marks only that entry as chosen and passes the colour to the setter. The
    /// first entry starts chosen, so the list must not be empty.
    /// </summary>
    private static ObservableCollection<FarbeVm> FarbListe(
        (string Name, DraveRa.Kern.Farbe Farbe)[] farben, Action<DraveRa.Kern.Farbe> setzen)
    {
        var liste = new ObservableCollection<FarbeVm>();
        foreach (var (name, farbe) in farben)
        {
            var vm = new FarbeVm { Name = name, Farbe = farbe };
            vm.Waehlen = new Befehl(() =>
            {
                foreach (var x in liste) x.Gewaehlt = ReferenceEquals(x, vm);
                setzen(farbe);
            });
            liste.Add(vm);
        }
        liste[0].Gewaehlt = true;
        return liste;
    }

    private Bitmap? _seitenBildAnzeige;
    public Bitmap? SeitenBild { get => _seitenBildAnzeige; private set => Setze(ref _seitenBildAnzeige, value); }

    public double SeitenBreite { get => _seitenBreite; private set { if (Setze(ref _seitenBreite, value)) Geaendert(nameof(AnzeigeBreite)); } }
    public double SeitenHoehe { get => _seitenHoehe; private set { if (Setze(ref _seitenHoehe, value)) Geaendert(nameof(AnzeigeHoehe)); } }

    public double Zoom
    {
        get => _zoom;
        set
        {
            // The zoom stays within 25 % to 400 %. An unchanged value after clamping does not
            // render again.
            value = Math.Clamp(value, 0.25, 4.0);
            if (!Setze(ref _zoom, value)) return;
            Geaendert(nameof(AnzeigeBreite));
            Geaendert(nameof(AnzeigeHoehe));
            Geaendert(nameof(ZoomText));
            SeiteNeuZeichnen();
        }
    }

    /// <summary>
    /// Display size in points times zoom; the bitmap itself may have more pixels through
    /// Skalierung.
    /// </summary>
    public double AnzeigeBreite => _seitenBreite * _zoom;
    public double AnzeigeHoehe => _seitenHoehe * _zoom;
    public string ZoomText => $"{_zoom * 100:0} %";

    /// Die Leinwand passt sich der freien Fläche an (Klammer bis 160 %).
    public void SichtGroesse(double breite, double hoehe)
    {
        // Fits again only in fit mode, so a zoom set by hand survives window resizing.
        _sichtBreite = breite;
        _sichtHoehe = hoehe;
        if (_einpassen) Einpassen();
    }

    private void Einpassen()
    {
        // Fits the page width minus a margin of 48, at most 160 %. Example: view 800, page 595 →
        // 752 / 595 ≈ 1.26 (126 %); view 1200 → 1.94, limited to 1.6.
        if (_dok is null || _seitenBreite <= 0) return;
        Zoom = Math.Clamp(Math.Min((_sichtBreite - 48) / _seitenBreite, 1.6), 0.25, 4.0);
    }

    /// <summary>
    /// Cancels the previous render and takes the page index, size and Fassung at call time. The dpi
    /// is 72 × zoom × scaling. When that would make the bitmap wider than 5000 px, dpi becomes
    /// 360000 / width, which is exactly 5000 px. Example: width 595, zoom 4, scaling 2.5 → 720 dpi,
    /// 5950 px → 605 dpi.
    /// </summary>
    private void SeiteNeuZeichnen()
    {
        if (_dok is null) { SeitenBild = null; return; }
        _seitenBild?.Cancel();
        var abbruch = _seitenBild = new CancellationTokenSource();
        var dok = _dok;
        var index = _aktuelleSeite;
        var fassung = dok.Fassung;
        var (b, h) = dok.Anzeige.Groesse(index);
        SeitenBreite = b;
        SeitenHoehe = h;
        var dpi = 72 * _zoom * Math.Max(1, Skalierung);
        if (b / 72 * dpi > 5000) dpi = 360000 / b;      // Bildmatrix gedeckelt

        // Renders on the thread pool. The bitmap is used only if the run wasn't cancelled and
        // neither the document version nor the page changed meanwhile; otherwise it is disposed.
        // The old bitmap is disposed after the new one is shown.
        _ = Task.Run(() =>
        {
            try
            {
                if (abbruch.IsCancellationRequested) return;
                using var pixel = dok.Anzeige.Rendern(index, dpi);
                if (abbruch.IsCancellationRequested) return;
                var bild = Bilder.AlsAvalonia(pixel);
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (abbruch.IsCancellationRequested || dok.Fassung != fassung || _aktuelleSeite != index)
                    { bild.Dispose(); return; }
                    var alt = SeitenBild;
                    SeitenBild = bild;
                    alt?.Dispose();
                });
            }
            catch (Exception e) when (e is ObjectDisposedException or PdfFehler or ArgumentOutOfRangeException) { }
        });
    }

    /// <summary>
    /// Renders thumbnails from a snapshot of the page list, so each bitmap is 128 × scaling px
    /// wide: width / 72 × dpi = 128 × skala. Cancellation is checked before each page and again on
    /// the UI thread. A render error ends the whole run.
    /// </summary>
    private void MiniaturenZeichnen()
    {
        _miniaturen?.Cancel();
        if (_dok is null) return;
        var abbruch = _miniaturen = new CancellationTokenSource();
        var dok = _dok;
        var seiten = Seiten.ToList();
        var skala = Math.Max(1, Skalierung);
        _ = Task.Run(() =>
        {
            foreach (var s in seiten)
            {
                if (abbruch.IsCancellationRequested) return;
                try
                {
                    var (w, h) = dok.Anzeige.Groesse(s.Index);
                    var dpi = 128 * skala / w * 72;
                    using var pixel = dok.Anzeige.Rendern(s.Index, dpi);
                    var bild = Bilder.AlsAvalonia(pixel);
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (abbruch.IsCancellationRequested) { bild.Dispose(); return; }
                        var alt = s.Bild;
                        s.Verhaeltnis = h / w;
                        s.Bild = bild;
                        alt?.Dispose();
                    });
                }
                catch (Exception e) when (e is ObjectDisposedException or PdfFehler or ArgumentOutOfRangeException) { return; }
            }
        });
    }

    // ---- Hinweis und Beschäftigt ----

    private string _hinweis = "";
    /// <summary>
    /// HatHinweis is announced together with Hinweis.
    /// </summary>
    public string Hinweis { get => _hinweis; private set { if (Setze(ref _hinweis, value)) Geaendert(nameof(HatHinweis)); } }
    public bool HatHinweis => _hinweis.Length > 0;

    private bool _hinweisWarnung;
    public bool HinweisWarnung { get => _hinweisWarnung; private set => Setze(ref _hinweisWarnung, value); }

    private bool _beschaeftigt;
    public bool Beschaeftigt
    {
        get => _beschaeftigt;
        private set
        {
            // Most command conditions read _beschaeftigt, so every change re-checks them all.
            if (!Setze(ref _beschaeftigt, value)) return;
            Geaendert(nameof(Frei));
            AlleNeuPruefen();
        }
    }

    public bool Frei => !_beschaeftigt;

    private string _beschaeftigtText = "";
    public string BeschaeftigtText { get => _beschaeftigtText; private set => Setze(ref _beschaeftigtText, value); }

    private bool _abbrechbar;
    public bool Abbrechbar { get => _abbrechbar; private set => Setze(ref _abbrechbar, value); }

    public void Melde(string text)
    {
        // The warning flag is set before the text, so anything reacting to Hinweis already sees
        // the matching flag. Warne does the same with true.
        HinweisWarnung = false;
        Hinweis = text;
    }

    public void Warne(string text)
    {
        HinweisWarnung = true;
        Hinweis = text;
    }

    // ---- Dialoge ohne zweiten Bildschirm ----

    private FrageVm? _frage;
    public FrageVm? Frage { get => _frage; private set { if (Setze(ref _frage, value)) Geaendert(nameof(HatDialog)); } }

    private bool _trennenOffen;
    public bool TrennenOffen { get => _trennenOffen; set { if (Setze(ref _trennenOffen, value)) Geaendert(nameof(HatDialog)); } }
    private bool _verkleinernOffen;
    public bool VerkleinernOffen { get => _verkleinernOffen; set { if (Setze(ref _verkleinernOffen, value)) Geaendert(nameof(HatDialog)); } }
    private bool _unterschriftOffen;
    public bool UnterschriftOffen { get => _unterschriftOffen; set { if (Setze(ref _unterschriftOffen, value)) Geaendert(nameof(HatDialog)); } }

    /// <summary>
    /// True while a question, any of the flag dialogs, the Pro dialog or a Mehr panel is open.
    /// </summary>
    public bool HatDialog => _frage is not null || _trennenOffen || _verkleinernOffen || _unterschriftOffen || _proOffen || _dialog.Length > 0;

    /// <summary>Blendet die Frage ein und liefert den Index der gewählten Antwort.</summary>
    public Task<int> FragenAsync(string titel, string text, params string[] antworten)
    {
        // The answer callback first clears Frage and then completes the task with the index of the
        // answer as it was passed to FragenAsync.
        var tcs = new TaskCompletionSource<int>();
        Frage = new FrageVm(titel, text, antworten, i => { Frage = null; tcs.TrySetResult(i); });
        return tcs.Task;
    }

    /// <summary>Escape und das Klicken daneben schliessen den offenen Dialog.</summary>
    public void DialogSchliessen()
    {
        // Escape or a click beside a question runs the command of its first shown answer. FrageVm
        // shows the answers in reverse, so that is the last answer passed to FragenAsync, the
        // cancelling one.
        if (_frage is not null) { _frage.Antworten[0].Befehl.Execute(null); return; }
        // Closing the password question completes it with null, which makes DateienOeffnenAsync
        // stop opening.
        if (_dialog == "PasswortEingabe")
        {
            var frage = _passwortFrage;
            _passwortFrage = null;
            frage?.TrySetResult(null);
        }
        // Closes every flag dialog and the Mehr panel at once, whichever was open.
        TrennenOffen = VerkleinernOffen = UnterschriftOffen = ProOffen = false;
        MehrDialog = "";
    }

    /// <summary>
    /// Cancels all background work (renders, OCR, bridge, chat, licence poll) and disposes the open
    /// document.
    /// </summary>
    public void Dispose()
    {
        _miniaturen?.Cancel();
        _seitenBild?.Cancel();
        _erkennung?.Cancel();
        _bruecke?.Cancel();
        _chatAbbruch?.Cancel();
        _proAbholen?.Cancel();
        _dok?.Dispose();
    }
}
