/*
 * Fills the control's bounds with a slanted green quadrilateral, recomputed from the current width
 * and height on each render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DraveRa.App.Marke;

/// <summary>Ein schraeger gruener Leuchtstift-Strich.</summary>
public sealed class LeuchtstiftStrich : Control
{
    private static readonly IBrush Farbe = new SolidColorBrush(Color.Parse("#7FDCA0"));

    public override void Render(DrawingContext ctx)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            // With h = 50 the corners sit at y 10, 2, 42 and 50, so the top and bottom edges tilt,
            // and the lower corners shift 3 left.
            g.BeginFigure(new Point(0, h * 0.20), true);
            g.LineTo(new Point(w, h * 0.04));
            g.LineTo(new Point(w - 3, h * 0.84));
            g.LineTo(new Point(-3, h));
            g.EndFigure(true);
        }
        // The null pen means the shape is only filled, with no outline.
        ctx.DrawGeometry(Farbe, null, geo);
    }
}
