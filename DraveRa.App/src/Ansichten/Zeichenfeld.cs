/*
 * Collects freehand pointer strokes as lists of points and draws them over a dashed baseline on a
 * white field. A press inside the field starts a new stroke and captures the pointer, moves append
 * the intermediate points that lie inside, and a release ends the stroke and raises Geaendert.
 * Render draws one-point strokes as dots and longer ones as open polylines. Striche hands out
 * fresh lists of the non-empty strokes as coordinate tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace DraveRa.App.Ansichten;

/// <summary>
/// Freihandfeld für die digitale Unterschrift. Die Striche werden über einer
/// gestrichelten Grundlinie gezeichnet.
/// </summary>
public sealed class Zeichenfeld : Control
{
    private static readonly IPen Tinte = new Pen(
        new SolidColorBrush(Color.Parse("#101F4E")), 2.6,
        lineJoin: PenLineJoin.Round, lineCap: PenLineCap.Round);
    // Baseline: gestrichelt, damit der Nutzer die Zeilenlinie erkennt.
    private static readonly IPen Grundlinie = new Pen(
        new SolidColorBrush(Color.Parse("#55161514")), 1,
        new DashStyle(new[] { 4.0, 3.0 }, 0));

    /// <summary>
    /// Each inner list is one stroke, and _aktuell points at the most recently added one while the
    /// pointer is down and is null otherwise.
    /// </summary>
    private readonly List<List<Point>> _striche = new();
    private List<Point>? _aktuell;

    public Zeichenfeld()
    {
        Cursor = new Cursor(StandardCursorType.Cross);
        // Striche am Feldrand abschneiden.
        ClipToBounds = true;
    }

    /// <summary>
    /// A lone tap yields a one-point stroke, which is drawn as a dot but still leaves Leer true.
    /// </summary>
    public bool Leer => _striche.All(s => s.Count < 2);

    public event Action? Geaendert;

    public IReadOnlyList<IReadOnlyList<(double X, double Y)>> Striche =>
        _striche.Where(s => s.Count > 0)
                .Select(s => (IReadOnlyList<(double X, double Y)>)s.Select(
                    p => (p.X, p.Y)).ToList())
                .ToList();

    public void Leeren()
    {
        _striche.Clear();
        _aktuell = null;
        InvalidateVisual();
        Geaendert?.Invoke();
    }

    // Punkte auf dem äußersten Rand des Feldes werden verworfen.
    private const double Rand = 1.0;

    /// <summary>
    /// Strict comparisons drop points within one unit of each edge, so on a 200-wide field X must
    /// lie strictly between 1 and 199.
    /// </summary>
    private bool ImFeld(Point p) =>
        p.X > Rand && p.Y > Rand && p.X < Bounds.Width - Rand &&
        p.Y < Bounds.Height - Rand;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var punkt = e.GetPosition(this);
        if (!ImFeld(punkt)) return;
        _aktuell = new List<Point> { punkt };
        _striche.Add(_aktuell);
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Moves without a preceding in-field press are ignored.
        if (_aktuell is null) return;
        foreach (var punkt in e.GetIntermediatePoints(this))
        {
            if (ImFeld(punkt.Position)) _aktuell.Add(punkt.Position);
        }
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Geaendert fires on every release, even when the press was outside the field and no
        // stroke was started.
        _aktuell = null;
        e.Pointer.Capture(null);
        Geaendert?.Invoke();
    }

    public override void Render(DrawingContext ctx)
    {
        var breite = Bounds.Width;
        var hoehe = Bounds.Height;
        ctx.FillRectangle(Brushes.White, new Rect(0, 0, breite, hoehe));
        // Zeilenlinie bei 72 % der Höhe - der Strich sitzt darüber auf der Baseline.
        ctx.DrawLine(Grundlinie, new Point(24, hoehe * 0.72),
            new Point(breite - 24, hoehe * 0.72));

        foreach (var strich in _striche)
        {
            if (strich.Count == 1)
            {
                ctx.DrawEllipse(Tinte.Brush, null, strich[0], 1.3, 1.3);
                continue;
            }
            var geom = new StreamGeometry();
            using (var ctx2 = geom.Open())
            {
                // The figure is left open and unfilled, so the stroke stays a line.
                ctx2.BeginFigure(strich[0], false);
                for (var i = 1; i < strich.Count; i++) ctx2.LineTo(strich[i]);
                ctx2.EndFigure(false);
            }
            ctx.DrawGeometry(null, Tinte, geom);
        }
    }
}
