/*
 * Adds, lists and removes text annotations on one page, working on PDF bytes: each call opens the
 * document, reads or changes only the page's /Annots array, and the changing calls return newly
 * saved bytes. Positions come in view coordinates (top-left origin, page rotation applied) and go
 * through Seitenlage to user space for /Rect, and back again when reading. The Index in a Notiz is
 * the entry's position in /Annots, which Loeschen expects, so indices read before a deletion can
 * shift afterwards.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DraveRa.Kern;

/// <summary>Eine Notiz: Seite, Index im Anmerkungsfeld, Lage in der Ansicht und Text.</summary>
public sealed record Notiz(int Seite, int Index, Rechteck Ansicht, string Text);

/// <summary>
/// Pinnwandnotizen als Standard-Anmerkungen vom Untertyp <c>Text</c>. Geändert wird
/// nur das Anmerkungsfeld der Seite, nicht ihr Inhalt. Jede Notiz bringt ihre
/// eigene Erscheinung mit.
/// </summary>
public static class Notizen
{
    /// <summary>
    /// Side length of the note square in view units, also used for the appearance BBox.
    /// </summary>
    public const double Groesse = 22;

    /// <param name="seite">nullbasiert.</param>
    /// <param name="x">linke Kante in der Ansicht.</param>
    /// <param name="y">obere Kante, ebenfalls in der Ansicht.</param>
    public static byte[] Setzen(byte[] pdf, int seite, double x, double y, string text)
    {
        // Text that is empty or only whitespace is rejected before the document is opened.
        if (string.IsNullOrWhiteSpace(text)) throw new PdfFehler("Die Notiz ist leer.");
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var p = Zeichnen.Seite(doc, seite);
        var l = Seitenlage.Von(p);
        // The clamp keeps the whole square inside the view; on a page narrower than Groesse the
        // upper bound is 0, so x becomes 0. A width of 595.28 allows x up to 573.28.
        x = Math.Clamp(x, 0, Math.Max(0, l.Breite - Groesse));
        y = Math.Clamp(y, 0, Math.Max(0, l.Hoehe - Groesse));
        // On a rotated page the result is the axis-aligned box of the rotated square.
        var ansicht = l.NachNutzerraum(new Rechteck(x, y, Groesse, Groesse));

        var a = new PdfDictionary(doc);
        a.Elements["/Type"] = new PdfName("/Annot");
        a.Elements["/Subtype"] = new PdfName("/Text");
        a.Elements["/Rect"] = new PdfArray(doc, new PdfReal(ansicht.X), new PdfReal(ansicht.Y), new PdfReal(ansicht.Rechts), new PdfReal(ansicht.Unten));
        a.Elements["/Contents"] = new PdfString(text.Trim(), PdfStringEncoding.Unicode);
        a.Elements["/Name"] = new PdfName("/Comment");
        a.Elements["/C"] = new PdfArray(doc, new PdfReal(1.0), new PdfReal(0.85), new PdfReal(0.3));
        // Flag value 4 is the PDF Print bit.
        a.Elements["/F"] = new PdfInteger(4);
        // Local time written in the PDF date form starting with "D:".
        a.Elements["/M"] = new PdfString(DateTime.Now.ToString("'D:'yyyyMMddHHmmss"));
        a.Elements["/NM"] = new PdfString("eg-" + Guid.NewGuid().ToString("N"));
        // The appearance is turned to match the page rotation.
        a.Elements["/AP"] = Erscheinung(doc, l.Drehung);
        a.Elements["/P"] = p.Reference!;
        // Registered as an indirect object so that a.Reference exists when it is added to the
        // array below.
        doc.Internals.AddObject(a);

        // A page without an /Annots array gets a new one attached before the note is added.
        var feld = PdfHilfe.Feld(p.Elements["/Annots"]);
        if (feld is null)
        {
            feld = new PdfArray(doc);
            p.Elements["/Annots"] = feld;
        }
        feld.Elements.Add(a.Reference!);
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>
    /// Die Erscheinung: ein Notizblatt mit umgeschlagener Ecke und drei Zeilen,
    /// der Drehung der Seite angepasst.
    /// </summary>
    private static PdfDictionary Erscheinung(PdfDocument doc, int drehung)
    {
        string F = PdfZahl.T(Groesse);
        // Each cm both rotates and shifts by Groesse so the drawing stays inside the 0 to 22 BBox;
        // for 90 the matrix maps (x, y) to (22 − y, x), so (0,0) goes to (22,0) and (22,22) to
        // (0,22).
        string rot = drehung switch
        {
            90  => "0 1 -1 0 " + F + " 0 cm ",
            180 => $"-1 0 0 -1 {F} {F} cm ",
            270 => "0 -1 1 0 0 " + F + " cm ",
            _   => "",
        };
        // The fill colour is the same as /C; the sheet outline has a cut corner, which is then
        // filled as a lighter folded triangle, followed by three stroked lines.
        string inhalt =
            rot +
            "1 0.85 0.3 rg 0.36 0.29 0.06 RG 1 w " +
            "1.5 1.5 m 15.5 1.5 l 20.5 6.5 l 20.5 20.5 l 1.5 20.5 l h B " +
            "1 0.95 0.65 rg 15.5 1.5 m 15.5 6.5 l 20.5 6.5 l h B " +
            "0.8 w 5 16 m 17 16 l S 5 12.5 m 17 12.5 l S 5 9 m 12 9 l S\n";
        // ASCII is enough because the stream contains only operators and numbers.
        var ap = PdfHilfe.NeuerStrom(doc, System.Text.Encoding.ASCII.GetBytes(inhalt), false);
        ap.Elements["/Type"] = new PdfName("/XObject");
        ap.Elements["/Subtype"] = new PdfName("/Form");
        ap.Elements["/BBox"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0), new PdfReal(Groesse), new PdfReal(Groesse));
        // Only the normal appearance /N is supplied.
        return new PdfDictionary(doc) { Elements = { ["/N"] = ap.Reference! } };
    }

    /// <summary>Die Notizen einer Seite, ihre Lage in der Ansicht.</summary>
    public static IReadOnlyList<Notiz> Lesen(byte[] pdf, int seite)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Import);
        // A page outside the range gives an empty list instead of an error.
        if (seite < 0 || seite >= doc.PageCount) return [];
        var p = doc.Pages[seite];
        var l = Seitenlage.Von(p);
        var erg = new List<Notiz>();
        var feld = PdfHilfe.Feld(p.Elements["/Annots"]);
        if (feld is null) return erg;
        for (int i = 0; i < feld.Elements.Count; i++)
        {
            // Skipped entries still advance i, so Index always equals the position in /Annots.
            if (PdfHilfe.Woerterbuch(feld.Elements[i]) is not { } a) continue;
            // Only annotations of subtype /Text are reported; popups and other kinds are passed
            // over.
            if (PdfHilfe.NameVon(a.Elements["/Subtype"]) != "/Text") continue;
            if (PdfHilfe.Feld(a.Elements["/Rect"]) is not { } r || r.Elements is not { Count: 4 } e) continue;
            var ans = Rechteck.AusPunkten(
                PdfHilfe.Zahl(r.Elements[0], 0), PdfHilfe.Zahl(r.Elements[1], 0),
                PdfHilfe.Zahl(r.Elements[2], 0), PdfHilfe.Zahl(r.Elements[3], 0));
            erg.Add(new Notiz(seite, i, l.NachAnsicht(ans), a.Elements.GetString("/Contents")));
        }
        return erg;
    }

    /// <summary>Eine Notiz samt ihrem <c>/Popup</c>-Gefährten aus dem Anmerkungsfeld entfernen.</summary>
    public static byte[] Loeschen(byte[] pdf, int seite, int index)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var p = Zeichnen.Seite(doc, seite);
        var feld = PdfHilfe.Feld(p.Elements["/Annots"]);
        // An index outside the array, as from a stale list, raises a message meant for the user;
        // the subtype at the index is not checked.
        if (feld is null || index < 0 || index >= feld.Elements.Count)
            throw new PdfFehler("Diese Notiz gibt es nicht mehr.");
        // The popup is looked up before the note entry is removed.
        var popup = PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(feld.Elements[index])?.Elements["/Popup"]);
        feld.Elements.RemoveAt(index);
        if (popup is not null)
            for (int i = feld.Elements.Count - 1; i >= 0; i--)
                if (ReferenceEquals(PdfHilfe.Woerterbuch(feld.Elements[i]), popup)) feld.Elements.RemoveAt(i);
        return PdfHilfe.Speichern(doc);
    }
}
