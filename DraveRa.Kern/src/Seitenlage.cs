using PdfSharp.Pdf;

namespace DraveRa.Kern;

/// <summary>
/// Die Lage einer Seite: ihr sichtbarer Ausschnitt <c>CropBox</c> (sonst
/// <c>MediaBox</c>) und ihre Drehung. Umrechnung zwischen
/// <b>Ansicht</b> (die Seite, wie sie gezeigt wird: links oben Null, gedreht) und
/// <b>Nutzerraum</b> (user space, y aufwärts).
/// </summary>
public sealed class Seitenlage
{
    /// <summary>Der sichtbare Ausschnitt in Nutzerraum-Koordinaten.</summary>
    public Rechteck Sichtbar { get; }

    /// <summary>Drehung im Uhrzeigersinn in Grad, auf 0/90/180/270 gerundet.</summary>
    public int Drehung { get; }

    /// <summary>Ansichtsbreite: Ausschnittbreite, je nach Drehung vertauscht.</summary>
    public double Breite { get; }

    /// <summary>Ansichtshöhe: Ausschnitthöhe, je nach Drehung vertauscht.</summary>
    public double Hoehe { get; }

    /// <summary>Ansicht → Nutzerraum.</summary>
    public Matrix NachNutzer { get; }

    public Seitenlage(Rechteck sichtbar, int drehung)
    {
        Sichtbar = sichtbar;
        // Rounds down to 0, 90, 180 or 270: -90 becomes 270, 100 becomes 90, 450 becomes 90.
        Drehung = ((drehung % 360) + 360) % 360 / 90 * 90;
        bool quer = Drehung % 180 != 0;
        Breite = quer ? sichtbar.Hoehe : sichtbar.Breite;
        Hoehe = quer ? sichtbar.Breite : sichtbar.Hoehe;

        double L = sichtbar.X, o = sichtbar.Y, R = sichtbar.Rechts, u = sichtbar.Unten;
        // Each matrix sends the view origin, the top-left as displayed, to the user-space corner
        // shown there: (L,u) at 0, (L,o) at 90, (R,o) at 180, (R,u) at 270.
        NachNutzer = Drehung switch
        {
            90  => new Matrix(0, 1, 1, 0, L, o),
            180 => new Matrix(-1, 0, 0, 1, R, o),
            270 => new Matrix(0, -1, -1, 0, R, u),
            _   => new Matrix(1, 0, 0, -1, L, u),
        };
    }

    /// <summary>Aus einer PDF-Seite.</summary>
    public static Seitenlage Von(PdfPage seite)
    {
        var mb = seite.MediaBox;
        var medien = Rechteck.AusPunkten(mb.X1, mb.Y1, mb.X2, mb.Y2);
        var ausschnitt = medien;
        // A CropBox counts only where it overlaps the MediaBox; with no overlap the MediaBox is
        // used.
        if (seite.Elements.ContainsKey("/CropBox"))
        {
            var cb = seite.Elements.GetRectangle("/CropBox");
            var c = Rechteck.AusPunkten(cb.X1, cb.Y1, cb.X2, cb.Y2);
            var schnitt = medien.Schnitt(c);
            if (!schnitt.Leer) ausschnitt = schnitt;
        }
        // If even that is empty, a fixed default page size keeps later arithmetic finite.
        if (ausschnitt.Leer) ausschnitt = new Rechteck(0, 0, 595.28, 841.89);
        // A missing /Rotate reads as 0.
        return new Seitenlage(ausschnitt, seite.Elements.GetInteger("/Rotate"));
    }

    /// <summary>Ein Ansichtsrechteck in den Nutzerraum.</summary>
    public Rechteck NachNutzerraum(Rechteck ansicht) => NachNutzer.Abbilden(ansicht);

    /// <summary>Ein Nutzerraum-Rechteck in die Ansicht.</summary>
    public Rechteck NachAnsicht(Rechteck nutzer)
    {
        // All four page matrices have determinant -1, so the inverse exists for every page.
        var inv = NachNutzer.Umkehrung() ?? Matrix.Eins;
        return inv.Abbilden(nutzer);
    }
}
