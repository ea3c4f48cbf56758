/*
 * An immutable rectangle in points with its origin at the lower left. Rechts and Unten are
 * X+Breite and Y+Hoehe, and the tests below compare against these edges.
 */
namespace DraveRa.Kern;

/// <summary>Rechteck in Punkten im PDF-Koordinatensystem, links unten beginnend.</summary>
public readonly record struct Rechteck(double X, double Y, double Breite, double Hoehe)
{
    public double Rechts => X + Breite;
    public double Unten => Y + Hoehe;
    public bool Leer => Breite <= 0 || Hoehe <= 0;

    /// <summary>
    /// (10, 50, 4, 20) gives X 4, Y 20, width 6, height 30.
    /// </summary>
    public static Rechteck AusPunkten(double x1, double y1, double x2, double y2)
        => new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));

    /// <summary>
    /// The comparisons are strict, so rectangles that only share an edge do not intersect.
    /// </summary>
    public bool Schneidet(Rechteck r) => X < r.Rechts && r.X < Rechts && Y < r.Unten && r.Y < Unten;

    /// <summary>
    /// Points on the edges count as inside.
    /// </summary>
    public bool Enthaelt(double x, double y) => x >= X && x <= Rechts && y >= Y && y <= Unten;

    public bool EnthaeltGanz(Rechteck r) => r.X >= X && r.Rechts <= Rechts && r.Y >= Y && r.Unten <= Unten;

    public Rechteck Erweitert(double d) => new(X - d, Y - d, Breite + 2 * d, Hoehe + 2 * d);

    public Rechteck Schnitt(Rechteck r)
    {
        double l = Math.Max(X, r.X), b = Math.Max(Y, r.Y), rs = Math.Min(Rechts, r.Rechts), o = Math.Min(Unten, r.Unten);
        // When there is no overlap, this returns default, an all-zero rectangle, which Leer
        // reports as empty.
        return !(rs > l) || !(o > b) ? default : new Rechteck(l, b, rs - l, o - b);
    }

    public double Flaeche => Leer ? 0 : Breite * Hoehe;
}
