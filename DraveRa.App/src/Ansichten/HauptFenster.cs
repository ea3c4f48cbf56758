/*
 * Connects the window's input to the HauptVm taken from DataContext. It handles keyboard
 * shortcuts, Escape and page keys, Enter in the chat and password fields, files dropped for
 * opening or inserting, and pointer dragging to reorder page thumbnails. Verbinden re-subscribes
 * to the model's events on each DataContext change and rebuilds the key bindings, so the model can
 * ask the view to focus a field or scroll to a page or to the chat end. The thumbnail drag carries
 * its state across press, move and release in the _zieh fields. Closing with unsaved changes is
 * held until the model allows discarding them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DraveRa.App.Modelle;
using DraveRa.Kern;

namespace DraveRa.App.Ansichten;

public partial class HauptFenster : Window
{
    /// <summary>
    /// Meta (Cmd) on macOS and Control elsewhere; used both in key gestures and for multi-select
    /// clicks on thumbnails.
    /// </summary>
    private static KeyModifiers Befehlstaste =>
        OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>
    /// Set only after the model allows discarding, so the Close call repeated from BeimSchliessen
    /// passes straight through.
    /// </summary>
    private bool _darfSchliessen;
    /// <summary>
    /// Keeps a second close attempt from opening another discard prompt while one is still awaited.
    /// </summary>
    private bool _frageOffen;

    private HauptVm? _vm;
    private Point _ziehStart;
    /// <summary>
    /// Thumbnail index where the press began; -1 means no press in progress, and the move and
    /// release handlers then ignore the pointer.
    /// </summary>
    private int _ziehVon = -1;
    /// <summary>
    /// Last insertion target given to MarkeSetzen, from 0 up to the page count (append after the
    /// last page); -1 means no marker.
    /// </summary>
    private int _ziehZiel = -1;
    /// <summary>
    /// Becomes true once the pointer has moved far enough to count as a drag instead of a click.
    /// </summary>
    private bool _zieht;

    public HauptFenster()
    {
        InitializeComponent();

        // WorkingArea is in physical pixels, and dividing by Scaling gives window units; for
        // example, 2880 pixels at scaling 2 gives 1440.
        var bildschirm = Screens?.Primary;
        if (bildschirm is not null)
            AnArbeitsflaecheAnpassen(bildschirm.WorkingArea.Width / bildschirm.Scaling,
                bildschirm.WorkingArea.Height / bildschirm.Scaling);

        // Direct plus Bubble routing lets drag events raised on child controls reach these window
        // handlers too.
        AddHandler(DragDrop.DragEnterEvent, ZiehenBeginnt, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, ZiehenUeber, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => ZiehenEnde(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, Abgelegt, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Tunnel routing lets the window see each key before the focused child does.
        AddHandler(KeyDownEvent, Taste, RoutingStrategies.Tunnel);
        Closing += BeimSchliessen;
        DataContextChanged += (_, _) => Verbinden();
        SeitenRollen.SizeChanged += (_, e) => _vm?.SichtGroesse(e.NewSize.Width, e.NewSize.Height);

        // Tunnel routing runs these handlers before the items inside the thumbnail list get the
        // pointer events.
        Miniaturen.AddHandler(PointerPressedEvent, MiniaturGedrueckt, RoutingStrategies.Tunnel);
        Miniaturen.AddHandler(PointerMovedEvent, MiniaturBewegt, RoutingStrategies.Tunnel);
        Miniaturen.AddHandler(PointerReleasedEvent, MiniaturLosgelassen, RoutingStrategies.Tunnel);

        // Chatfeld: Enter (ohne Umschalt) sendet die Nachricht.
        ChatFeld.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Shift+Enter is left unhandled, so it reaches the text box.
            if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift) || _vm is null) return;
            e.Handled = true;
            if (_vm.ChatSenden.CanExecute(null)) _vm.ChatSenden.Execute(null);
        }, RoutingStrategies.Tunnel);

        // Passwortfeld: Enter triggert die Entsperrung.
        PasswortFeld.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || _vm is null) return;
            e.Handled = true;
            if (_vm.PasswortBestaetigen.CanExecute(null)) _vm.PasswortBestaetigen.Execute(null);
        }, RoutingStrategies.Tunnel);

        ZeichenfeldLeeren.Click += (_, _) => Zeichenfeld.Leeren();
        UnterschriftUebernehmen.Click += (_, _) =>
        {
            if (_vm is null) return;
            if (Zeichenfeld.Leer)
            {
                _vm.Warne("Das Feld ist noch leer. Unterschreibe auf der Linie.");
                return;
            }
            // The strokes are handed to the model before Leeren clears the field.
            _vm.UnterschriftAusStrichen(Zeichenfeld.Striche);
            Zeichenfeld.Leeren();
        };
    }

    /// <summary>Passt die Fenstergröße an die nutzbare Bildschirmfläche an.</summary>
    public void AnArbeitsflaecheAnpassen(double breite, double hoehe)
    {
        // Minimum sizes can only shrink, and they never drop below 640×480 unless they were
        // already smaller. With MinWidth 800 and a width of 700 the result is 700; with a width of
        // 500 it is 640.
        MinWidth = Math.Min(MinWidth, Math.Max(640, breite));
        MinHeight = Math.Min(MinHeight, Math.Max(480, hoehe - 40));
        Width = Math.Min(Width, breite);
        Height = Math.Min(Height, hoehe - 40);
    }

    /// <summary>
    /// The old model is detached first, so a replaced model stops calling into this window and
    /// handlers are not attached twice.
    /// </summary>
    private void Verbinden()
    {
        // Vom bisherigen Modell abmelden.
        if (_vm is not null)
        {
            _vm.FeldGewaehlt -= FeldFokussieren;
            _vm.AktuelleSeiteGeaendert -= SeiteGewechselt;
            _vm.ChatGeaendert -= ChatAnsEnde;
            _vm.PropertyChanged -= VmGeaendert;
        }

        _vm = DataContext as HauptVm;
        if (_vm is null) return;
        // Set again in OnOpened, when the window is shown.
        _vm.Skalierung = RenderScaling;
        _vm.FeldGewaehlt += FeldFokussieren;
        _vm.AktuelleSeiteGeaendert += SeiteGewechselt;
        _vm.ChatGeaendert += ChatAnsEnde;
        _vm.PropertyChanged += VmGeaendert;
        // The bindings hold the commands of the current model, so they are rebuilt for each new
        // one.
        Tastenkuerzel();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (_vm is not null) _vm.Skalierung = RenderScaling;
    }

    /// <summary>Nach einem Seitenwechsel nach oben blättern und die Miniatur ins Bild holen.</summary>
    private void SeiteGewechselt()
    {
        // Only the vertical offset goes back to the top; the horizontal offset is kept.
        SeitenRollen.Offset = new Vector(SeitenRollen.Offset.X, 0);
        if (_vm is null) return;
        var ziel = _vm.AktuelleSeite;
        // The index is captured before posting. ContainerFromIndex returns null for an item with
        // no realized container, and then nothing scrolls.
        Dispatcher.UIThread.Post(() =>
        {
            if (Miniaturen.ContainerFromIndex(ziel) is { } eintrag)
                eintrag.BringIntoView();
        }, DispatcherPriority.Background);
    }

    /// <summary>Der Claude-Chat springt ans Ende, sobald eine Antwort hinzukommt.</summary>
    private void ChatAnsEnde() =>
        Dispatcher.UIThread.Post(() => ChatRollen.ScrollToEnd(),
            DispatcherPriority.Background);

    private void VmGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm is null) return;
        if (e.PropertyName == nameof(HauptVm.PasswortEingabeOffen) && _vm.PasswortEingabeOffen)
        {
            // Posted at Background priority, so focus is set after the pending UI updates from the
            // property change.
            Dispatcher.UIThread.Post(() => PasswortFeld.Focus(),
                DispatcherPriority.Background);
        }
        else if (e.PropertyName == nameof(HauptVm.ClaudeOffen) && _vm.ClaudeOffen)
        {
            // Beim Öffnen des Chats direkt ins Eingabefeld springen.
            Dispatcher.UIThread.Post(() => ChatFeld.Focus(),
                DispatcherPriority.Background);
        }
    }

    private void FeldFokussieren(FeldVm f)
    {
        // No container for the field means nothing is scrolled or focused.
        if (FelderListe.ContainerFromItem(f) is not { } eintrag) return;
        eintrag.BringIntoView();
        // Erstes bedienbares Steuerelement des Formularfelds fokussieren.
        var steuer = eintrag.GetVisualDescendants().OfType<InputElement>()
            .FirstOrDefault(x => (x is TextBox or CheckBox or ComboBox)
                                 && x.IsEffectivelyVisible);
        steuer?.Focus();
    }

    public bool MussFragen => !_darfSchliessen && _vm?.Dok?.Geaendert == true;

    /// <summary>
    /// The handler is async void, so Cancel must be set before the first await. The later Close()
    /// raises Closing again, and _darfSchliessen then lets it through.
    /// </summary>
    private async void BeimSchliessen(object? sender, WindowClosingEventArgs e)
    {
        if (_darfSchliessen || _vm is null || !MussFragen) return;
        e.Cancel = true; // vorerst halten und vorher fragen
        // A close attempt while the prompt is open is still cancelled, but it does not ask a
        // second time.
        if (_frageOffen) return;
        _frageOffen = true;
        try
        {
            if (!await _vm.VerwerfenErlaubtAsync()) return;
            _darfSchliessen = true;
            Close();
        }
        finally { _frageOffen = false; }
    }

    private void Tastenkuerzel()
    {
        if (_vm is null) return;
        // Cleared first so repeated Verbinden calls do not pile up bindings.
        KeyBindings.Clear();
        void Bind(Key k, System.Windows.Input.ICommand b, KeyModifiers extra = KeyModifiers.None)
            => KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(k, Befehlstaste | extra), Command = b });

        Bind(Key.O, _vm.Oeffnen);
        Bind(Key.S, _vm.Speichern);
        Bind(Key.S, _vm.SpeichernUnter, KeyModifiers.Shift);
        Bind(Key.Z, _vm.Rueckgaengig);
        Bind(Key.Z, _vm.Wiederholen, KeyModifiers.Shift);
        // Redo is reachable both as command+Shift+Z and as command+Y.
        Bind(Key.Y, _vm.Wiederholen);
        Bind(Key.OemPlus, _vm.ZoomPlus);
        Bind(Key.Add, _vm.ZoomPlus);
        Bind(Key.D1, _vm.ZoomPlus, KeyModifiers.Shift);
        Bind(Key.OemMinus, _vm.ZoomMinus);
        Bind(Key.Subtract, _vm.ZoomMinus);
        Bind(Key.D0, _vm.ZoomEinpassen);
        // Cmd+W schließt das Fenster (nur macOS).
        if (OperatingSystem.IsMacOS())
            Bind(Key.W, new Befehl(() => Close(), null));
    }

    /// <summary>Steht der Fokus in einem Eingabefeld, bleiben Pfeil-/Entf-Tasten im Text.</summary>
    private bool InEingabe() => FocusManager?.GetFocusedElement() is TextBox;

    private void Taste(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;

        // Escape schließt einen offenen Dialog, sonst geht es zurück zum
        // Auswahl-Werkzeug.
        if (e.Key == Key.Escape)
        {
            if (_vm.HatDialog)
            {
                _vm.DialogSchliessen();
                e.Handled = true;
            }
            else if (!InEingabe() && _vm.Werkzeug != Werkzeug.Auswahl)
            {
                _vm.Werkzeug = Werkzeug.Auswahl;
                e.Handled = true;
            }
            return;
        }

        // Page keys act only with no modifiers, no open dialog and no text box focused, so arrows
        // and Delete stay in text fields.
        if (_vm.HatDialog || InEingabe() || e.KeyModifiers != KeyModifiers.None) return;

        switch (e.Key)
        {
            // The when guard makes the case fail when the command can't run, and the key stays
            // unhandled.
            case Key.Next or Key.Right or Key.Down when _vm.SeiteVor.CanExecute(null):
                _vm.SeiteVor.Execute(null);
                e.Handled = true;
                break;
            case Key.Prior or Key.Left or Key.Up when _vm.SeiteZurueck.CanExecute(null):
                _vm.SeiteZurueck.Execute(null);
                e.Handled = true;
                break;
            // Entf und Rücktaste löschen im Auswahl-Werkzeug die gewählten Seiten.
            case Key.Delete or Key.Back when _vm.Werkzeug == Werkzeug.Auswahl
                && _vm.SeitenLoeschen.CanExecute(null):
                _vm.SeitenLoeschen.Execute(null);
                e.Handled = true;
                break;
        }
    }

    // Dateien in das Fenster ziehen: leere Ablage → "Öffnen", bestehendes
    // Dokument → Einfügen.
    private static bool HatDateien(DragEventArgs e) =>
        e.DataTransfer.TryGetFiles() is { } d && d.Any();

    private void ZiehenBeginnt(object? sender, DragEventArgs e)
    {
        // Files are refused while the model is not Frei, and the overlay is not shown.
        if (!HatDateien(e) || _vm is null || !_vm.Frei)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        e.DragEffects = DragDropEffects.Copy;
        ZiehText.Text = _vm.HatDokument ? "Loslassen zum Einfügen" : "Loslassen zum Öffnen";
        ZiehRahmen.IsVisible = true;
    }

    private void ZiehenUeber(object? sender, DragEventArgs e)
    {
        // Refused while the model is busy, as in ZiehenBeginnt.
        if (!HatDateien(e) || _vm is null || !_vm.Frei)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        e.DragEffects = DragDropEffects.Copy;
        if (_vm.HatDokument)
        {
            var pos = e.GetPosition(Miniaturen);
            var ziel = MiniaturZiel(pos);
            // Bounds is relative to the parent, so resetting X and Y gives the scroller's own
            // rectangle, in the same coordinates as GetPosition(MiniaturRollen).
            var ueber = MiniaturRollen.Bounds.WithX(0).WithY(0).Contains(
                e.GetPosition(MiniaturRollen));
            MarkeSetzen(ueber ? ziel : -1);
            // A target of 2 gives "vor Seite 3". With 5 pages, a target of 5 would read "vor Seite
            // 6", and Replace turns that into "am Ende".
            ZiehText.Text = ueber
                ? $"Loslassen: einfügen vor Seite {ziel + 1}".Replace(
                    $"vor Seite {_vm.Seiten.Count + 1}", "am Ende")
                : "Loslassen: hinten anhängen";
        }
    }

    private void ZiehenEnde()
    {
        ZiehRahmen.IsVisible = false;
        MarkeSetzen(-1);
    }

    /// <summary>
    /// ZiehenEnde runs first, so the overlay and marker are cleared even when the drop is ignored.
    /// </summary>
    private async void Abgelegt(object? sender, DragEventArgs e)
    {
        ZiehenEnde();
        if (_vm is null || e.DataTransfer.TryGetFiles() is not { } ds) return;
        // Only existing PDFs and images are kept; if none remain, the drop does nothing.
        var pfade = ds.Select(d => d.Path.LocalPath)
                      .Where(p => File.Exists(p) && (p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || HauptVm.IstBilddatei(p)))
                      .ToArray();
        if (pfade.Length == 0) return;
        if (!_vm.HatDokument)
        {
            // Without a document the files are opened; otherwise they are inserted at an index.
            await _vm.DateienOeffnenAsync(pfade, true);
            return;
        }
        var ueber = MiniaturRollen.Bounds.WithX(0).WithY(0).Contains(
            e.GetPosition(MiniaturRollen));
        await _vm.DateienOeffnenAsync(pfade, false,
            ueber ? MiniaturZiel(e.GetPosition(Miniaturen)) : _vm.Seiten.Count);
        e.Handled = true;
    }

    // --- Miniaturen ziehen ---

    private int IndexUnter(object? quelle)
    {
        // Walks up the visual tree to the first StackPanel whose Tag is an int and takes that as
        // the page index; returns -1 when there is none.
        for (Visual? v = quelle as Visual; v is not null; v = v.GetVisualParent())
            if (v is StackPanel { Tag: int i }) return i;
        return -1;
    }

    /// <summary>Einfügemarke über der Mitte der Miniatur, unter der losgelassen wird.</summary>
    private int MiniaturZiel(Point p)
    {
        if (_vm is null) return 0;
        // Returns the first page whose vertical midpoint lies below p. With thumbnails at y 0 and
        // 200, each 180 high, p.Y 150 passes the first midpoint (90) and returns 1 at the second
        // midpoint (290). Pages without a container are skipped.
        for (var i = 0; i < _vm.Seiten.Count; i++)
        {
            var e = Miniaturen.ContainerFromIndex(i);
            if (e is null) continue;
            // A null from TranslatePoint falls back to the origin.
            var oben = e.TranslatePoint(new Point(0, 0), Miniaturen) ?? default;
            if (p.Y < oben.Y + e.Bounds.Height / 2) return i;
        }
        return _vm.Seiten.Count;
    }

    private void MarkeSetzen(int ziel)
    {
        if (_vm is null) return;
        _ziehZiel = ziel;
        for (var i = 0; i < _vm.Seiten.Count; i++)
        {
            _vm.Seiten[i].Marke = ziel == i;
            // There is no page at index Count, so the append target is drawn after the last page;
            // a target of -1 clears every marker.
            _vm.Seiten[i].MarkeDanach = ziel == _vm.Seiten.Count && i == _vm.Seiten.Count - 1;
        }
    }

    private void MiniaturGedrueckt(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a click or drag, and only while the model is Frei.
        if (_vm is null || !_vm.Frei
            || !e.GetCurrentPoint(Miniaturen).Properties.IsLeftButtonPressed) return;
        var index = IndexUnter(e.Source);
        if (index < 0) return;
        _ziehVon = index;
        _ziehStart = e.GetPosition(Miniaturen);
        _zieht = false;

        var mitBefehl = e.KeyModifiers.HasFlag(Befehlstaste);
        var mitUmschalt = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Klick auf eine bereits gewählte Seite: die Auswahl bleibt für das
        // Ziehen stehen, bis die Maus losgelassen wird.
        if (mitBefehl || mitUmschalt || !_vm.Seiten[index].Gewaehlt)
            _vm.SeiteAnklicken(index, mitBefehl, mitUmschalt);
        else
            _vm.AktuelleSeite = index;
        // Capture keeps move and release events coming even after the pointer leaves the list.
        e.Pointer.Capture(Miniaturen);
        e.Handled = true;
    }

    private void MiniaturBewegt(object? sender, PointerEventArgs e)
    {
        if (_vm is null || _ziehVon < 0) return;
        var pos = e.GetPosition(Miniaturen);
        // The threshold uses the sum of the X and Y distances: dx 3 and dy 2 give 5, which is
        // still a click.
        if (!_zieht && Math.Abs(pos.Y - _ziehStart.Y) + Math.Abs(pos.X - _ziehStart.X) < 6)
            return; // noch kein Zug, nur ein Klick
        _zieht = true;
        MarkeSetzen(MiniaturZiel(pos));

        // Automatisches Scrollen am Rand der Leiste.
        var rand = e.GetPosition(MiniaturRollen);
        // Scrolls 14 units per move event within 30 units of either edge; only the top is clamped
        // at 0 here.
        if (rand.Y < 30) MiniaturRollen.Offset = MiniaturRollen.Offset.WithY(
            Math.Max(0, MiniaturRollen.Offset.Y - 14));
        else if (rand.Y > MiniaturRollen.Bounds.Height - 30)
            MiniaturRollen.Offset = MiniaturRollen.Offset.WithY(
                MiniaturRollen.Offset.Y + 14);
    }

    private async void MiniaturLosgelassen(object? sender, PointerReleasedEventArgs e)
    {
        if (_vm is null || _ziehVon < 0) return;
        // The drag state is copied and reset before any await, so a new press starts clean.
        e.Pointer.Capture(null);
        var von = _ziehVon;
        var ziel = _ziehZiel;
        var gezogen = _zieht;
        _ziehVon = -1;
        _zieht = false;
        MarkeSetzen(-1);

        // Nur geklickt: Mehrfachauswahl auf die eine Seite zurücknehmen.
        if (!gezogen)
        {
            if (!e.KeyModifiers.HasFlag(Befehlstaste)
                && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                _vm.SeiteAnklicken(von, false, false);
            return;
        }

        // Gezogen: alle gewählten Seiten verschieben, sonst nur die eine.
        var gewaehlt = _vm.Seiten.Where(s => s.Gewaehlt).Select(s => s.Index).ToList();
        // When the dragged page is not part of the selection, only that page moves.
        if (!gewaehlt.Contains(von)) gewaehlt = [von];
        // The move happens only when a target was recorded.
        if (ziel >= 0) await _vm.VerschiebenAsync(gewaehlt, ziel);
    }

    /// <summary>Zeigt das Über-Fenster.</summary>
    public void UeberZeigen() => new UeberFenster().ShowDialog(this);
}
