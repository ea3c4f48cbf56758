namespace DraveRa.Kern;

/// <summary>
/// Affine Matrix für zweidimensionale Koordinatenumwandlung in der PDF-Konvention
/// <c>[scaleX, skewY, skewX, scaleY, tx, ty]</c>.
/// </summary>
public readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
{
    /// <summary>Einheitsmatrix, lässt jeden Punkt unverändert.</summary>
    public static readonly Matrix Eins = new(1, 0, 0, 1, 0, 0);

    /// <summary>Koordinaten transformieren.</summary>
    public (double X, double Y) Abbilden(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

    /// <summary>Nacheinander anwenden: zuerst diese Matrix, dann <paramref name="n"/>.</summary>
    public Matrix Mal(Matrix n) => new(
        A * n.A + B * n.C, A * n.B + B * n.D,
        C * n.A + D * n.C, C * n.B + D * n.D,
        E * n.A + F * n.C + n.E, E * n.B + F * n.D + n.F);

    /// <summary>
    /// Zero means the matrix collapses the plane onto a line and cannot be inverted.
    /// </summary>
    public double Determinante => A * D - B * C;

    /// <summary>Umkehrung oder <c>null</c>, wenn die Matrix ausgeartet ist.</summary>
    public Matrix? Umkehrung()
    {
        double det = Determinante;
        // Near-singular matrices also count as degenerate, so callers get null instead of huge,
        // unstable coefficients.
        if (Math.Abs(det) < 1e-12) return null;
        return new Matrix(
            D / det, -B / det, -C / det, A / det,
            (C * F - D * E) / det, (B * E - A * F) / det);
    }

    /// <summary>Achsenparalleles Bounding Box des durch diese Matrix gezogenen Rechtecks.</summary>
    public Rechteck Abbilden(Rechteck r)
    {
        // All four corners are mapped because a rotation or skew can move any of them to an
        // extreme; after a 90° turn width and height swap.
        var ecken = new[] { Abbilden(r.X, r.Y), Abbilden(r.Rechts, r.Y), Abbilden(r.X, r.Unten), Abbilden(r.Rechts, r.Unten) };
        double L = ecken.Min(q => q.X), R = ecken.Max(q => q.X);
        double o = ecken.Min(q => q.Y), u = ecken.Max(q => q.Y);
        return new Rechteck(L, o, R - L, u - o);
    }

    /// <summary>Als PDF-Operanden <c>A B C D E F</c>.</summary>
    public string AlsPdf() => $"{PdfZahl.T(A)} {PdfZahl.T(B)} {PdfZahl.T(C)} {PdfZahl.T(D)} {PdfZahl.T(E)} {PdfZahl.T(F)}";
}
