/*
 * Draws one PDF page with its overlays and turns mouse and key input into editing calls on the
 * HauptVm view model. Positions are kept in PDF points, and Z, InPunkte and InAnzeige convert
 * between points and display pixels by the current zoom. All painting goes through the nested
 * Flaeche child, whose Render calls Zeichne, so each view-model event only invalidates that child.
 * A drag starts in OnPointerPressed (_start, _strich), is updated in OnPointerMoved and handed to
 * the view model in OnPointerReleased. Text, note and block editing open a TextBox child, which
 * EingabeAbschliessen removes and commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using DraveRa.App.Modelle;
using DraveRa.Kern;
using Punkt = Avalonia.Point;

namespace DraveRa.App.Ansichten;

/// Die Seite selbst — gezeichnet in echten Punkten (PDF-Koordinaten) und mit zoom skaliert.
/// Alle Koordinaten, die nach außen gehen, sind Punkte; innen rechnet ×/÷ zoom.
public sealed class SeitenAnsicht : Canvas
{
    /// <summary>
    /// Set only in OnDataContextChanged; most handlers return early while it is null.
    /// </summary>
    private HauptVm? _vm;
    /// <summary>
    /// In points, and non-null exactly while a drag runs: set on press for a drag tool, cleared
    /// first thing on release; Zeichne uses it to choose between preview and saved crop.
    /// </summary>
    private Punkt? _start;     // Anfang eines gezogenen Werkzeugs
    private Punkt _jetzt;      // Ende, während noch gezogen wird
    /// <summary>
    /// Updated only while Unterschrift or Stempel is active, unclamped, and cleared when the
    /// pointer leaves.
    /// </summary>
    private Punkt? _schwebe;   // wo der Mauszeiger gerade ist (für die Vorschau)
    /// <summary>
    /// At most one TextBox exists at a time, because a press while one is open closes it instead of
    /// starting anything.
    /// </summary>
    private TextBox? _eingabe;
    /// <summary>
    /// Top-left of the TextBox in points; for a block it is the block's corner moved 2 points up
    /// and left.
    /// </summary>
    private Punkt _eingabeOrt;
    /// <summary>
    /// True for a sticky note: fixed width, font size not scaled by zoom, committed through
    /// NotizSetzenAsync.
    /// </summary>
    private bool _eingabeNotiz;
    /// <summary>
    /// Non-null means block-edit mode; EingabeAnpassen and EingabeAbschliessen test it before the
    /// text and note paths.
    /// </summary>
    private Textblock? _block;
    /// <summary>
    /// Only tracked and highlighted while no block is open.
    /// </summary>
    private Textblock? _blockSchwebe;
    private readonly Flaeche _flaeche;

    // Was beim Ziehen als Strich gemalt wird — und was beim Loslassen als gezogen gilt.
    private static bool Ziehwerkzeug(Werkzeug w) => w is
        Werkzeug.Leuchtstift or Werkzeug.Unterstreichen or Werkzeug.Kasten
        or Werkzeug.Pfeil or Werkzeug.Schwaerzen or Werkzeug.Durchstreichen
        or Werkzeug.Freihand or Werkzeug.Ellipse or Werkzeug.Linie
        or Werkzeug.Bild or Werkzeug.Zuschneiden or Werkzeug.Feld;

    // Beim Freihandwerkzeug: die Punktfolge des laufenden Strichs, in Punkten.
    private readonly List<(double X, double Y)> _strich = new();

    /// <summary>
    /// Adds the drawing child once; TextBox children added later sit on top of it at their Canvas
    /// positions.
    /// </summary>
    public SeitenAnsicht()
    {
        // Lets the shadow, drawn 3 and 4 pixels beyond the page, and a TextBox near the edge show
        // outside the page rectangle.
        ClipToBounds = false;
        Focusable = false;
        // A transparent background, unlike none, makes the whole page area hit-testable, so
        // pointer events arrive on empty spots.
        Background = Brushes.Transparent;
        _flaeche = new Flaeche(this);
        Children.Add(_flaeche);
    }

    /// Zeichnung feinkörnig: die Fläche, die sich ändert, zeichnet sich allein — das
    /// Seitenbild behält seinen Cache.
    protected override Size ArrangeOverride(Size finalSize)
    {
        var s = base.ArrangeOverride(finalSize);
        // Canvas places children by their desired size; the drawing child is then stretched over
        // the full size, so the Bounds its Render receives equal the page in display pixels.
        _flaeche.Arrange(new Rect(finalSize));
        return s;
    }

    /// <summary>
    /// Hides the inherited method inside this class, so every event handler subscribed below
    /// redraws only the drawing child.
    /// </summary>
    private void InvalidateVisual()
    {
        _flaeche.InvalidateVisual();
        // kein base.InvalidateVisual(): die SeitenAnsicht zeichnet nichts selbst;
        // die Fläche genügt, sie malt das ganze Rechteck.
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Handlers are removed from the old model before the new one is hooked, so a replaced
        // DataContext leaves nothing that would redraw or close input for a stale model.
        if (_vm != null)
        {
            _vm.PropertyChanged -= VmGeaendert;
            _vm.UeberlagerungGeaendert -= InvalidateVisual;
            _vm.OffeneEingabe -= EingabeAbschliessen;
            _vm.AktuelleSeiteGeaendert -= InvalidateVisual;
        }
        _vm = DataContext as HauptVm;
        if (_vm != null)
        {
            _vm.PropertyChanged += VmGeaendert;
            _vm.UeberlagerungGeaendert += InvalidateVisual;
            _vm.OffeneEingabe += EingabeAbschliessen;
            _vm.AktuelleSeiteGeaendert += InvalidateVisual;
        }
    }

    private void VmGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A crop change only needs a redraw; the cases below also reset the cursor.
        if (e.PropertyName == nameof(HauptVm.Zuschnitt)) InvalidateVisual();
        if (e.PropertyName is nameof(HauptVm.SeitenBild) or nameof(HauptVm.Werkzeug) or nameof(HauptVm.Zoom)
            or nameof(HauptVm.UnterschriftBreite) or nameof(HauptVm.UnterschriftBild))
        {
            Cursor = new Avalonia.Input.Cursor(_vm?.Werkzeug switch
            {
                Werkzeug.Text => StandardCursorType.Ibeam,
                Werkzeug.Auswahl => StandardCursorType.Arrow,
                Werkzeug.Formular => StandardCursorType.Arrow,
                Werkzeug.Notiz or Werkzeug.Unterschrift or Werkzeug.Stempel or Werkzeug.TextAendern => StandardCursorType.Hand,
                Werkzeug.Claude => StandardCursorType.Arrow,
                _ => StandardCursorType.Cross,
            });
            // The TextBox position and font size are stored in display pixels, so a zoom change
            // must recompute them.
            if (e.PropertyName == nameof(HauptVm.Zoom)) EingabeAnpassen();
            // Switching tool while a block is open discards that edit (verwerfen is true).
            if (e.PropertyName == nameof(HauptVm.Werkzeug) && _block != null) EingabeAbschliessen(true);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Example: at zoom 1.5 the point (100, 200) is shown at (150, 300), and InPunkte maps (150,
    /// 300) back to (100, 200).
    /// </summary>
    private double Z => _vm?.Zoom ?? 1.0;                         // anzeige = punkte × zoom
    private Punkt InPunkte(Punkt p) => new(p.X / Z, p.Y / Z);
    private Rect InAnzeige(Rechteck r) => new(r.X * Z, r.Y * Z, r.Breite * Z, r.Hoehe * Z);

    /// <summary>
    /// Paints in this order, each on top of the last: shadow, sheet, page bitmap, frame, redaction
    /// bars, form fields, crop darkening, hovered block, drag preview, stamp frame, signature
    /// preview. b is the page size in display pixels.
    /// </summary>
    private void Zeichne(DrawingContext ctx, Rect b)
    {
        // die Seite als weißes Blatt auf der grauen Fläche
        ctx.FillRectangle(Schatten, new Rect(3, 4, b.Width, b.Height));
        ctx.FillRectangle(Brushes.White, new Rect(0, 0, b.Width, b.Height));
        // The bitmap is stretched to the full page rectangle, whatever its pixel size.
        if (_vm?.SeitenBild is { } bild)
            ctx.DrawImage(bild, new Rect(0, 0, b.Width, b.Height));
        ctx.DrawRectangle(null, Rahmen, new Rect(0, 0, b.Width, b.Height));

        // Markierungen, Balken
        if (_vm == null) return;
        var seite = _vm.AktuelleSeite;
        // Only bars and fields of the current page are drawn.
        foreach (var o in _vm.Balken.Where(x => x.Seite == seite))
        {
            var r = InAnzeige(o.Stelle);
            ctx.FillRectangle(BalkenFuellung, r);
            ctx.DrawRectangle(null, BalkenRand, r);
        }

        // Formularfelder — im Formular-Werkzeug
        if (_vm.IstFormular) foreach (var f in _vm.Felder.Where(x => x.Feld.Seite == seite))
        {
            var r = InAnzeige(f.Feld.Ansicht);
            ctx.FillRectangle(FeldFuellung, r);
            ctx.DrawRectangle(null, FeldRand, r);
        }

        // Abdunkelung außerhalb des bleibenden Teils beim Zuschneiden
        if (_vm.IstZuschneiden && _start == null && _vm.Zuschnitt is { } z)
            Abdunkeln(ctx, b, InAnzeige(z));

        // Textändern: der Block unter dem Zeiger leuchtet
        if (_vm.IstTextAendern && _block == null && _blockSchwebe is { } bl)
        {
            // BlockBei tests the same Erweitert(2) rectangle, so the highlighted area is exactly
            // the area a click opens.
            var r = InAnzeige(bl.Feld.Erweitert(2));
            ctx.FillRectangle(BlockFuellung, r);
            ctx.DrawRectangle(null, BlockRand, r);
        }

        // Vorschau des gerade gezogenen Werkzeugs …
        if (_start is { } a)
        {
            if (Ziehwerkzeug(_vm.Werkzeug))
                Vorschau(ctx, a, _jetzt, b);
        }

        // … das Stempel-Rähmchen am Mauszeiger — keine Bestätigung, der Klick genügt
        if (_vm.Werkzeug == Werkzeug.Stempel && _schwebe is { } m)
        {
            // Centred on the pointer: for a stamp of 100×40 points at pointer (300, 200) the frame
            // spans x 250–350 and y 180–220 in points before scaling by Z; stroke width and corner
            // radius scale with zoom too. Colour components are 0..1, scaled to bytes, with alpha
            // 160.
            var (w, h) = _vm.StempelGroesse;
            ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Avalonia.Media.Color.FromArgb(160,
                (byte)(_vm.StiftFarbe.R * 255), (byte)(_vm.StiftFarbe.G * 255), (byte)(_vm.StiftFarbe.B * 255))), 2 * Z),
                new Rect((m.X - w / 2) * Z, (m.Y - h / 2) * Z, w * Z, h * Z), 4 * Z, 4 * Z);
        }

        // … die Unterschrift beim Schweben, halbdurchsichtig in der Mitte des Zeigers
        if (_vm.Werkzeug == Werkzeug.Unterschrift && _schwebe is { } s && _vm.UnterschriftBild is { } img)
        {
            // Uses the same UnterschriftFeld as the click in OnPointerPressed, so the preview
            // shows exactly where the signature will land.
            var feld = UnterschriftFeld(s);
            using (ctx.PushOpacity(0.55)) ctx.DrawImage(img, InAnzeige(feld));
            ctx.DrawRectangle(null, FeldRand, InAnzeige(feld));
        }
    }

    // Die Fläche ringsum abdunkeln, den bleibenden Teil ausgespart.
    private static void Abdunkeln(DrawingContext ctx, Rect alles, Rect bleibt)
    {
        // Four bands: above and below across the full width, then left and right only beside the
        // kept rectangle, so no spot is darkened twice.
        ctx.FillRectangle(Abgedunkelt, new Rect(0, 0, alles.Width, bleibt.Top));
        // Math.Max keeps band sizes non-negative if the kept rectangle reaches past the page edge.
        ctx.FillRectangle(Abgedunkelt, new Rect(0, bleibt.Bottom, alles.Width, Math.Max(0, alles.Height - bleibt.Bottom)));
        ctx.FillRectangle(Abgedunkelt, new Rect(0, bleibt.Top, bleibt.Left, bleibt.Height));
        ctx.FillRectangle(Abgedunkelt, new Rect(bleibt.Right, bleibt.Top, Math.Max(0, alles.Width - bleibt.Right), bleibt.Height));
        ctx.DrawRectangle(null, new Pen(Brushes.White, 1.5, new DashStyle(new double[] { 4, 3 }, 0)), bleibt);
    }

    /// <summary>
    /// Shared pens and brushes, created once; their stroke widths are in display pixels and do not
    /// follow the zoom.
    /// </summary>
    private static readonly IPen BlockRand = new Pen(new SolidColorBrush(Avalonia.Media.Color.Parse("#1A8A55")), 1,
        new DashStyle(new double[] { 2, 2 }, 0));
    private static readonly IBrush BlockFuellung = new SolidColorBrush(Avalonia.Media.Color.Parse("#147FDCA0"));
    private static readonly IBrush Abgedunkelt = new SolidColorBrush(Avalonia.Media.Color.Parse("#99161514"));
    private static readonly IBrush Schatten = new SolidColorBrush(Avalonia.Media.Color.Parse("#22000000"));
    private static readonly IBrush BalkenFuellung = new SolidColorBrush(Avalonia.Media.Color.Parse("#B3161514"));
    private static readonly IPen BalkenRand = new Pen(new SolidColorBrush(Avalonia.Media.Color.Parse("#E0301E")), 1.5);
    private static readonly IPen FeldRand = new Pen(new SolidColorBrush(Avalonia.Media.Color.Parse("#1A8A55")), 1.5,
        new DashStyle(new double[] { 3, 2 }, 0));
    private static readonly IBrush FeldFuellung = new SolidColorBrush(Avalonia.Media.Color.Parse("#1A7FDCA0"));
    private static readonly IPen Rahmen = new Pen(new SolidColorBrush(Avalonia.Media.Color.Parse("#33161514")));

    // die Vorschau des gerade gezogenen Werkzeugs
    private void Vorschau(DrawingContext ctx, Punkt a, Punkt e, Rect alles)
    {
        // The drag normalised to a rectangle in display pixels, whatever direction it was dragged
        // in.
        var r = new Rect(new Punkt(Math.Min(a.X, e.X) * Z, Math.Min(a.Y, e.Y) * Z),
                         new Punkt(Math.Max(a.X, e.X) * Z, Math.Max(a.Y, e.Y) * Z));
        // Called only from Zeichne after its null check, so the model is set.
        var vm = _vm!;
        switch (vm.Werkzeug)
        {
            case Werkzeug.Durchstreichen:
                // The strike line sits at 55% of the rectangle's height below its top.
                ctx.DrawLine(new Pen(Brush(vm.StiftFarbe), 1.5 * Z), new Punkt(r.Left, r.Top + r.Height * 0.55), new Punkt(r.Right, r.Top + r.Height * 0.55));
                break;
            case Werkzeug.Linie:
                // Uses the raw start and end instead of the normalised rectangle, so the line
                // keeps its direction.
                ctx.DrawLine(new Pen(Brush(vm.StiftFarbe), 2 * Z, lineCap: PenLineCap.Round), a * Z, e * Z);
                break;
            case Werkzeug.Ellipse:
                ctx.DrawEllipse(null, new Pen(Brush(vm.StiftFarbe), 2 * Z), r);
                break;
            case Werkzeug.Zuschneiden:
                Abdunkeln(ctx, alles, r);
                break;
            case Werkzeug.Feld:
                ctx.FillRectangle(FeldFuellung, r);
                ctx.DrawRectangle(null, FeldRand, r);
                break;
            case Werkzeug.Bild:
                // The frame comes from the view model's BildFeld, the same call made on release,
                // so preview and placed image agree.
                ctx.DrawRectangle(null, FeldRand, InAnzeige(vm.BildFeld(Rechteck.AusPunkten(a.X, a.Y, e.X, e.Y))));
                break;
            // Draws from _strich rather than a and e; with fewer than two points nothing is drawn.
            case Werkzeug.Freihand when _strich.Count > 1:
                var g = new StreamGeometry();
                using (var context = g.Open())
                {
                    context.BeginFigure(new Punkt(_strich[0].X * Z, _strich[0].Y * Z), false);
                    foreach (var (x, y) in _strich.Skip(1)) context.LineTo(new Punkt(x * Z, y * Z));
                    context.EndFigure(false);
                }
                ctx.DrawGeometry(null, new Pen(Brush(vm.StiftFarbe), 2 * Z, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), g);
                break;
            case Werkzeug.Leuchtstift:
                ctx.FillRectangle(Brush(vm.LeuchtFarbe, 120), r);
                break;
            case Werkzeug.Schwaerzen:
                ctx.FillRectangle(BalkenFuellung, r);
                ctx.DrawRectangle(null, BalkenRand, r);
                break;
            case Werkzeug.Kasten:
                ctx.DrawRectangle(null, new Pen(Brush(vm.StiftFarbe), 2 * Z), r);
                break;
            case Werkzeug.Unterstreichen:
                ctx.DrawLine(new Pen(Brush(vm.StiftFarbe), 1.5 * Z), r.BottomLeft, r.BottomRight);
                break;
            case Werkzeug.Pfeil:
                var pen = new Pen(Brush(vm.StiftFarbe), 2 * Z, lineCap: PenLineCap.Round);
                var s = a * Z;
                var t = e * Z;
                ctx.DrawLine(pen, s, t);
                // Arrow head: u is the unit direction from start to tip; the head is at most 18
                // points scaled by zoom and at most 60% of the line, its half-width 45% of its
                // length. Example at zoom 1 for a 100-pixel line to the right: kopf 18, breit 8.1,
                // basis 18 pixels before the tip, corners 8.1 pixels above and below it.
                var d = t - s;
                double l = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                // Lines of 4 pixels or less get no head, which also keeps the division by l away
                // from zero.
                if (l > 4)
                {
                    var u = d / l;
                    double kopf = Math.Min(18 * Z, l * 0.6);
                    double breit = kopf * 0.45;
                    var basis = t - u * kopf;
                    var g2 = new StreamGeometry();
                    using (var context = g2.Open())
                    {
                        context.BeginFigure(t, true);
                        context.LineTo(new Punkt(basis.X - u.Y * breit, basis.Y + u.X * breit));
                        context.LineTo(new Punkt(basis.X + u.Y * breit, basis.Y - u.X * breit));
                        context.EndFigure(true);
                    }
                    ctx.DrawGeometry(Brush(vm.StiftFarbe), null, g2);
                }
                break;
        }
    }

    /// Die Fläche, auf der die Seite samt allem Darüberliegenden gezeichnet wird.
    private sealed class Flaeche : Control
    {
        private readonly SeitenAnsicht _ansicht;
        public Flaeche(SeitenAnsicht a)
        {
            _ansicht = a;
            // The page bitmap is scaled to the zoomed size, so high-quality interpolation is set
            // for this control.
            RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
        }
        /// <summary>
        /// Bounds is the full page area set in ArrangeOverride.
        /// </summary>
        public override void Render(DrawingContext ctx) => _ansicht.Zeichne(ctx, Bounds);
    }

    // eine Kern-Farbe als Pinsel
    internal static Avalonia.Media.IBrush Brush(Farbe f, byte alpha = 255) =>
        new SolidColorBrush(Avalonia.Media.Color.FromArgb(alpha, (byte)(f.R * 255), (byte)(f.G * 255), (byte)(f.B * 255)));

    /// <summary>
    /// Centres the signature on the point and clamps it to the page. Example: page width 595,
    /// signature width 150, pointer x 580 gives clamp(505, 0, 445) = 445, so its right edge meets
    /// the page edge; a signature wider than the page gets upper bound 0 and starts at 0.
    /// </summary>
    private Rechteck UnterschriftFeld(Punkt mitte)
    {
        // in die Mitte des Zeigers — so weiß man, wo sie landet, und Klicken genügt
        double w = _vm!.UnterschriftBreite, h = _vm.UnterschriftHoehe;
        double x = Math.Clamp(mitte.X - w / 2, 0, Math.Max(0, _vm.SeitenBreite - w));
        double y = Math.Clamp(mitte.Y - h / 2, 0, Math.Max(0, _vm.SeitenHoehe - h));
        return new Rechteck(x, y, w, h);
    }

    /// <summary>
    /// Click tools act right here; drag tools only record the start and capture the pointer, and
    /// OnPointerReleased does the work.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // nur bei freiem Dokument und mit der linken Taste
        if (_vm is not { Frei: true } || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Klick in die offene Eingabe: nichts neu beginnen — sie behält den Tastenfokus.
        if (_eingabe != null && e.Source is Avalonia.Visual v
            && (ReferenceEquals(v, _eingabe) || _eingabe.IsVisualAncestorOf(v))) return;
        // Converted to points but not clamped; moves and the release clamp with Begrenzt.
        var p = InPunkte(e.GetPosition(this));

        // die offene Eingabe schließt beim Klick nach außen — und ihn verbraucht sie
        if (_eingabe != null) { EingabeAbschliessen(); e.Handled = true; return; }

        switch (_vm.Werkzeug)
        {
            case Werkzeug.Text or Werkzeug.Notiz:
                // Opens a new box only if more than 400 ms passed since the last one closed,
                // because a click outside closes the box through lost focus and would otherwise
                // reopen one at once.
                if (Environment.TickCount64 - _geschlossenUm > 400)   // der Klick, der sie schloss
                    EingabeOeffnen(p, _vm.Werkzeug == Werkzeug.Notiz);
                e.Handled = true;
                break;
            case Werkzeug.Unterschrift:           // wohin man klickt, ist die Mitte
                // The clicked point becomes the centre, computed exactly as in the hover preview.
                _vm.UnterschriftSetzenAsync(_vm.AktuelleSeite, UnterschriftFeld(p));
                e.Handled = true;
                break;
            case Werkzeug.Stempel:                // der Klick genügt — ohne Bestätigung
                // The stamp gets the raw point; centring is left to the view model, matching the
                // frame drawn around the pointer.
                _vm.StempelSetzenAsync(_vm.AktuelleSeite, p.X, p.Y);
                e.Handled = true;
                break;
            case Werkzeug.TextAendern:
                // Without ProAktiv the ProZeigen command runs instead and no block opens.
                if (!_vm.ProAktiv) { _vm.ProZeigen.Execute(null); e.Handled = true; break; }
                if (BlockBei(p) is { } b && Environment.TickCount64 - _geschlossenUm > 400) BlockOeffnen(b);  // der Klick, der sie schloss
                e.Handled = true;
                break;
            case Werkzeug.Formular:         // anklicken öffnet die Eigenschaften
                // The grown rectangle lets a click just beside a field still hit; the hover cursor
                // in OnPointerMoved tests the ungrown one.
                var feld = _vm.Felder.FirstOrDefault(x => x.Feld.Seite == _vm.AktuelleSeite
                    && x.Feld.Ansicht.Erweitert(2).Enthaelt(p.X, p.Y));
                if (feld != null) _vm.FeldZeigen(feld);
                e.Handled = true;
                break;
            default:
                if (Ziehwerkzeug(_vm.Werkzeug))
                {
                    if (_vm.Werkzeug == Werkzeug.Bild && !_vm.HatBildDatei)
                    {
                        _vm.BildDateiWaehlen.Execute(null);   // erst ein Bild wählen, sonst passiert nichts
                        e.Handled = true;
                        break;
                    }
                    // Start and current point match until the first move, so a release without
                    // moving counts as a click.
                    _start = p;
                    _jetzt = p;
                    _strich.Clear();
                    _strich.Add((p.X, p.Y));
                    // Capturing keeps moves and the release arriving here when the pointer leaves
                    // the page during the drag.
                    e.Pointer.Capture(this);
                    e.Handled = true;
                    InvalidateVisual();
                }
                break;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_vm == null) return;

        // Computed even without a drag, for the hover checks below.
        var p = InPunkte(e.GetPosition(this));
        // beim Ziehen dünnt der Strich die Punktfolge aus
        if (_start != null)
        {
            // Clamped to the page. A freehand point is added only when its Manhattan distance to
            // the last one exceeds 1.2 points: from (10, 10) a move to (10.5, 10.5) adds nothing
            // (1.0), a move to (11, 10.5) adds one (1.5).
            _jetzt = Begrenzt(p);
            if (_vm.Werkzeug == Werkzeug.Freihand
                && (_strich.Count == 0 || Math.Abs(_strich[^1].X - _jetzt.X) + Math.Abs(_strich[^1].Y - _jetzt.Y) > 1.2))
                _strich.Add((_jetzt.X, _jetzt.Y));
            InvalidateVisual();
        }
        if (_vm.Werkzeug is Werkzeug.Unterschrift or Werkzeug.Stempel)
        {
            // Stored unclamped; UnterschriftFeld clamps the signature itself.
            _schwebe = p;
            InvalidateVisual();
        }
        // das Änderbare leuchtet — Klick öffnet nur, was auch leuchtet
        if (_vm.Werkzeug == Werkzeug.TextAendern && _block == null)
        {
            var b = BlockBei(p);
            // Compared by reference, so a redraw happens only when a different block comes under
            // the pointer.
            if (!ReferenceEquals(b, _blockSchwebe)) { _blockSchwebe = b; InvalidateVisual(); }
        }

        // über einem Feld zeigt sich die Hand — so fällt auf, was angeklickt werden kann
        if (_vm.Werkzeug == Werkzeug.Formular)
            Cursor = new Avalonia.Input.Cursor(_vm.Felder.Any(x => x.Feld.Seite == _vm.AktuelleSeite
                && x.Feld.Ansicht.Enthaelt(p.X, p.Y)) ? StandardCursorType.Hand : StandardCursorType.Arrow);
        // beim Schwärzen zeigt die Hand, wo ein Tupfer einen Balken wieder entfernt
        if (_vm.Werkzeug == Werkzeug.Schwaerzen && _start == null)
            Cursor = new Avalonia.Input.Cursor(_vm.Balken.Any(b => b.Seite == _vm.AktuelleSeite
                && b.Stelle.Enthaelt(p.X, p.Y)) ? StandardCursorType.Hand : StandardCursorType.Cross);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Clearing the hover state removes the stamp, signature and block previews once the
        // pointer leaves the page.
        if (_schwebe != null || _blockSchwebe != null) { _schwebe = null; _blockSchwebe = null; InvalidateVisual(); }
    }

    /// <summary>
    /// Keeps a point within the page size in points, so drags past the edge end on the edge.
    /// </summary>
    private Punkt Begrenzt(Punkt p) => new(
        Math.Clamp(p.X, 0, _vm!.SeitenBreite),
        Math.Clamp(p.Y, 0, _vm.SeitenHoehe));

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Only a drag begun in OnPointerPressed is finished here.
        if (_vm is null || _start is not { } a) return;

        // Cleared before the redraw, so the preview disappears and the saved crop darkening
        // returns.
        _start = null;
        e.Pointer.Capture(null);
        var b = Begrenzt(InPunkte(e.GetPosition(this)));
        InvalidateVisual();
        // A move under 3 points on both axes is a click: shape tools then do nothing, Schwaerzen
        // removes a bar and Zuschneiden clears the crop.
        bool klick = Math.Abs(b.X - a.X) < 3 && Math.Abs(b.Y - a.Y) < 3;
        var seite = _vm.AktuelleSeite;

        switch (_vm.Werkzeug)
        {
            case Werkzeug.Schwaerzen:
                if (klick)       // ein Tupfer wischt den Balken ab, der da ist
                {
                    // Bars are drawn in list order, so the last match is the one on top.
                    var balken = _vm.Balken.LastOrDefault(x => x.Seite == seite && x.Stelle.Enthaelt(a.X, a.Y));
                    if (balken != null) _vm.BalkenEntfernen(balken);
                }
                else _vm.BalkenHinzufuegen(seite, Rechteck.AusPunkten(a.X, a.Y, b.X, b.Y));
                break;
            case Werkzeug.Leuchtstift:
                if (!klick) _vm.MarkierenAsync(seite, Stift.Leuchtstift, (a.X, a.Y), (b.X, b.Y));
                break;
            case Werkzeug.Unterstreichen:
                if (!klick) _vm.MarkierenAsync(seite, Stift.Unterstreichen, (a.X, a.Y), (b.X, b.Y));
                break;
            case Werkzeug.Kasten:
                if (!klick) _vm.MarkierenAsync(seite, Stift.Kasten, (a.X, a.Y), (b.X, b.Y));
                break;
            case Werkzeug.Pfeil:
                if (!klick) _vm.MarkierenAsync(seite, Stift.Pfeil, (a.X, a.Y), (b.X, b.Y));
                break;
            case Werkzeug.Durchstreichen:
                if (!klick) _vm.MarkierenAsync(seite, Stift.Durchstreichen, (a.X, a.Y), (b.X, b.Y));
                break;
            case Werkzeug.Ellipse:
                if (!klick) _vm.MarkierenAsync(seite, Stift.Ellipse, (a.X, a.Y), (b.X, b.Y));
                break;
            case Werkzeug.Linie:
                if (!klick) _vm.MarkierenAsync(seite, Stift.Linie, (a.X, a.Y), (b.X, b.Y));
                break;
            case Werkzeug.Freihand:
                if (_strich.Count > 1)
                {
                    // The released point closes the stroke; ToList hands over a copy, since
                    // _strich is cleared right after.
                    _strich.Add((b.X, b.Y));
                    _vm.FreihandAsync(seite, _strich.ToList());
                }
                break;
            case Werkzeug.Zuschneiden:
                _vm.Zuschnitt = klick ? null : Rechteck.AusPunkten(a.X, a.Y, b.X, b.Y);
                break;
            case Werkzeug.Feld:
                if (!klick) _vm.FeldAnlegenAsync(seite, Rechteck.AusPunkten(a.X, a.Y, b.X, b.Y));
                break;
            case Werkzeug.Bild:
                // Placed even on a click; the final rectangle comes from BildFeld.
                _vm.BildSetzenAsync(seite, _vm.BildFeld(Rechteck.AusPunkten(a.X, a.Y, b.X, b.Y)));
                break;
        }
        // Cleared for every tool, so the next drag starts with an empty stroke.
        _strich.Clear();
        e.Handled = true;
    }

    // ── TextAendern: bestehenden Text vor Ort umschreiben ─────────────────────

    private Textblock? BlockBei(Punkt p) => _vm?.Bloecke.FirstOrDefault(b => b.Feld.Erweitert(2).Enthaelt(p.X, p.Y));

    /// <summary>
    /// Opens a TextBox over an existing block, prefilled with its text; Enter, Escape, lost focus,
    /// a tool change or OffeneEingabe end it through EingabeAbschliessen.
    /// </summary>
    private void BlockOeffnen(Textblock block)
    {
        if (_vm == null) return;
        _block = block;
        _blockSchwebe = null;
        // The box takes colour, weight and font from the first line; Standardschriften.Aehnlich at
        // Times or later in the enum's order picks a serif family, anything else a sans family.
        var erste = block.Zeilen[0];            // der Eingabekopf trägt Größe und Schriftart des Blocks
        _eingabeOrt = new Punkt(block.Feld.X - 2, block.Feld.Y - 2);
        _eingabeNotiz = false;

        _eingabe = new TextBox
        {
            Text = block.Text,
            AcceptsReturn = true,                 // Shift+Eingabe macht den Zeilenumbruch
            TextWrapping = TextWrapping.NoWrap,   // Zeilen bleiben, wo sie im PDF sind
            Padding = new Thickness(2, 1), MinHeight = 0,
            BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#1A8A55")),
            CornerRadius = new CornerRadius(0),
            Background = Brushes.White,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(
                (byte)(erste.Farbe.R * 255), (byte)(erste.Farbe.G * 255), (byte)(erste.Farbe.B * 255))),
            FontFamily = new Avalonia.Media.FontFamily(
                Standardschriften.Aehnlich(erste.Schrift, erste.Fett, erste.Kursiv) >= Standardschrift.Times
                    ? "Times New Roman, Times, serif" : "Helvetica, Arial, fonts:Inter#Inter"),
            FontWeight = erste.Fett ? FontWeight.Bold : FontWeight.Normal,
        };
        // The TextBox template takes its background from these resource keys, which would override
        // Background, so they are all set to white.
        foreach (var schluessel in new[] { "TextControlBackground", "TextControlBackgroundFocused",
                                           "TextControlBackgroundPointerOver" })
            _eingabe.Resources[schluessel] = Brushes.White;
        // Tunnel routing lets Enter and Escape reach EingabeTaste before the TextBox handles them
        // itself.
        _eingabe.AddHandler(InputElement.KeyDownEvent, EingabeTaste, RoutingStrategies.Tunnel);
        _eingabe.LostFocus += (_, _) =>
        {
            // Ignored while closing or while the window is inactive, so switching to another
            // window keeps the edit open; the posted check repeats both conditions because focus
            // may have returned to the box meanwhile.
            if (_schliesstGerade || TopLevel.GetTopLevel(this) is not WindowBase { IsActive: true }) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (_eingabe != null && !_eingabe.IsFocused && TopLevel.GetTopLevel(this) is WindowBase { IsActive: true })
                    EingabeAbschliessen();
            }, Avalonia.Threading.DispatcherPriority.Input);
        };
        Children.Add(_eingabe);
        EingabeAnpassen();
        InvalidateVisual();
        var feld = _eingabe;
        // Focus is posted until the box is attached; the reference check skips it if this box was
        // closed or replaced before the post runs.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_eingabe, feld)) { feld.Focus(); feld.SelectAll(); }
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Opens an empty box at the clicked point, as a yellow note or as page text in the model's
    /// colour and size.
    /// </summary>
    private void EingabeOeffnen(Punkt p, bool notiz)
    {
        if (_vm == null) return;
        _eingabeOrt = p;
        _eingabeNotiz = notiz;

        var f = _vm.TextFarbe;
        _eingabe = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(0), MinHeight = 0,
            BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#1A8A55")),
            CornerRadius = new CornerRadius(0),
            PlaceholderText = notiz ? "Notiz schreiben …" : "Text schreiben …",
        };
        if (notiz)
        {
            // eine Notiz ist ein gelber Klebezettel, kein Textfeld in Seitengröße
            var gelb = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFF4B8"));
            _eingabe.Background = gelb;
            // Avalonia überschreibt Background aus dem Vorlagen-Ressourcenschlüssel
            foreach (var schluessel in new[] { "TextControlBackground", "TextControlBackgroundFocused",
                                               "TextControlBackgroundPointerOver" })
                _eingabe.Resources[schluessel] = gelb;
            _eingabe.Padding = new Thickness(6);
            _eingabe.FontSize = 13;
        }
        else
        {
            // Page text has no opaque background, so the page stays visible under the typed text.
            _eingabe.Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#10FFFFFF"));
            _eingabe.Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(
                (byte)(f.R * 255), (byte)(f.G * 255), (byte)(f.B * 255)));
            _eingabe.FontFamily = new Avalonia.Media.FontFamily("Helvetica, Arial, Liberation Sans, fonts:Inter#Inter");
        }
        // Eingabe schließt die Eingabe (Shift+Eingabe für einen Zeilenumbruch);
        // Escape verwirft sie. Tunnel, damit TextBox's eigene Eingabe-Behandlung nicht ausweicht.
        _eingabe.AddHandler(InputElement.KeyDownEvent, EingabeTaste, RoutingStrategies.Tunnel);
        _eingabe.LostFocus += (_, _) =>
        {
            if (_schliesstGerade || TopLevel.GetTopLevel(this) is not WindowBase { IsActive: true }) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (_eingabe != null && !_eingabe.IsFocused && TopLevel.GetTopLevel(this) is WindowBase { IsActive: true })
                    EingabeAbschliessen();
            }, Avalonia.Threading.DispatcherPriority.Input);
        };
        Children.Add(_eingabe);
        EingabeAnpassen();

        // Same posted focus as in BlockOeffnen, without selecting, since the box starts empty.
        var feld = _eingabe;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_eingabe, feld)) feld.Focus();
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    // Breite der Eingabe in Punkten; die Notiz hat eine feste Breite
    private double EingabeBreite => _eingabeNotiz
        ? 220
        : Math.Max(60, Math.Min(280, (_vm?.SeitenBreite ?? 595) - _eingabeOrt.X - 18));

    /// <summary>
    /// Places and sizes the open box from points and the current zoom; called on opening and on
    /// every zoom change.
    /// </summary>
    private void EingabeAnpassen()
    {
        if (_eingabe == null || _vm == null) return;
        // ein Block wächst nach hinten weg; etwas Luft für den verbreiterten Ersatz
        if (_block is { } block)
        {
            var erste = block.Zeilen[0];
            // A block's box keeps the block's font size and line spacing scaled by zoom; Width NaN
            // lets it grow with the text, and MinWidth adds 24 points to the block's width.
            Canvas.SetLeft(_eingabe, _eingabeOrt.X * Z);
            Canvas.SetTop(_eingabe, _eingabeOrt.Y * Z);
            _eingabe.FontSize = erste.Groesse * Z;
            _eingabe.LineHeight = block.Zeilenabstand * Z;
            _eingabe.MinWidth = (block.Feld.Breite + 24) * Z;
            _eingabe.Width = double.NaN;
            return;
        }
        // die Notiz bleibt innerhalb der Fläche und behält ihre Breite; der Text folgt dem Zoom
        double x = _eingabeNotiz ? Math.Max(0, Math.Min(_eingabeOrt.X * Z, Bounds.Width - EingabeBreite - 4))
                                 : _eingabeOrt.X * Z;
        Canvas.SetLeft(_eingabe, x);
        Canvas.SetTop(_eingabe, _eingabeOrt.Y * Z);
        // Example: text at x 400 on a 595-point page is max(60, min(280, 595 − 400 − 18)) = 177
        // points wide, times Z; a note is always 220 pixels.
        _eingabe.Width = EingabeBreite * (_eingabeNotiz ? 1 : Z);
        if (!_eingabeNotiz)             // nur der Text-Eintrag folgt dem Zoom; die Notiz ist ein Fixum
        {
            _eingabe.FontSize = _vm.TextGroesse * Z;
            // Line height is 1.25 times the text size.
            _eingabe.LineHeight = _vm.TextGroesse * 1.25 * Z;
        }
    }

    /// <summary>
    /// Only Escape and plain Enter are handled; Shift+Enter falls through to the TextBox as a line
    /// break.
    /// </summary>
    private void EingabeTaste(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)                    // Escape verwirft die Eingabe
        {
            EingabeAbschliessen(true);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            EingabeAbschliessen();                  // Eingabe bestätigt; Umschalt+Eingabe bricht Zeile um
            e.Handled = true;
        }
    }

    /// <summary>
    /// Parameterless form used as handler for OffeneEingabe and by lost focus and Enter; it
    /// commits.
    /// </summary>
    private void EingabeAbschliessen() => EingabeAbschliessen(false);

    /// <summary>
    /// True only while EingabeAbschliessen removes the box, so a lost-focus event raised during
    /// removal returns early.
    /// </summary>
    private bool _schliesstGerade;
    private long _geschlossenUm;    // die Eingabe schließt schon beim Klick nach außen — der Klick selbst
                                    // öffnet sie sonst wieder, neu und an der falschen Stelle

    private void EingabeAbschliessen(bool verwerfen)
    {
        // Returns if nothing is open or a close is already running.
        if (_eingabe == null || _vm == null || _schliesstGerade) return;
        _schliesstGerade = true;
        var text = _eingabe.Text ?? "";
        var seite = _vm.AktuelleSeite;
        Children.Remove(_eingabe);          // erst einklappen, dann neu zeichnen — nichts Schwebendes bleibt stehen
        _eingabe = null;
        _schliesstGerade = false;
        // Recorded for the 400 ms check in OnPointerPressed.
        _geschlossenUm = Environment.TickCount64;
        if (_block is { } block)            // ein Block wird umgeschrieben …
        {
            _block = null;
            InvalidateVisual();             // … und die Markierung verschwindet
            // CRLF becomes LF and trailing whitespace is dropped before comparing: "abc\r\n"
            // against a block text "abc" counts as unchanged, and no call is made.
            if (!verwerfen && text.Replace("\r\n", "\n").TrimEnd() != block.Text)
                _vm.BlockAendernAsync(seite, block, text);
            return;
        }
        if (verwerfen) return;
        // An empty or whitespace-only box is dropped without a call.
        if (string.IsNullOrWhiteSpace(text)) return;
        if (_eingabeNotiz)                  // die Notiz wird zu einer bleibenden Textanmerkung
        {
            _vm.NotizSetzenAsync(seite, _eingabeOrt.X, _eingabeOrt.Y, text);
            return;
        }
        // The stored rectangle uses the box width in points and a height from Zeichnen.TextHoehe
        // for that width and the model's text size.
        double w = EingabeBreite;
        var stelle = new Rechteck(_eingabeOrt.X, _eingabeOrt.Y, w, Zeichnen.TextHoehe(text, _vm.TextGroesse, w));
        _vm.TextSetzenAsync(seite, stelle, text.TrimEnd());
    }
}
