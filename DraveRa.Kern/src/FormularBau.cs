/*
 * Adds a text field or checkbox to a PDF's AcroForm, and flattens all form widgets into page
 * content. FeldAnlegen maps the displayed rectangle to page coordinates and writes one dictionary
 * that serves as both field and widget. It registers that dictionary in /Fields and in the page's
 * /Annots, and adds Helvetica to /DR. Abflachen first refills filled text, choice and list fields
 * through Formular, so their appearances match their values. It then draws each visible widget's
 * appearance stream into the page, and deletes the widgets and /AcroForm.
 */
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace DraveRa.Kern;

/// <summary>
/// Formulare, die in den PDFs als PDF-Formular stehen (AcroForm).
/// </summary>
public static class FormularBau
{
    /// <summary>Stellt ein neues Eingabefeld auf eine Seite. Gibt die geaenderte PDF zurueck.</summary>
    public static byte[] FeldAnlegen(byte[] pdf, int seite, Rechteck feld, FeldArt art, string name, bool mehrzeilig = false)
    {
        if (art is not (FeldArt.Text or FeldArt.Ankreuzen))
            throw new PdfFehler("Anlegen geht für Textfelder und Kästchen.");
        // Both sides must be at least 6 points; this is checked before mapping, in displayed-sheet
        // units.
        if (feld.Breite < 6 || feld.Hoehe < 6) throw new PdfFehler("Das Feld ist zu klein.");
        // A null name becomes empty; dots are removed because AcroForm uses them to separate parts
        // of qualified field names.
        name = new string((name ?? "").Trim().Where(c => c != '.' && !char.IsControl(c)).ToArray());
        if (name.Length == 0) name = art == FeldArt.Text ? "Text" : "Kaestchen";
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var page = Zeichnen.Seite(doc, seite);
        var laut = Seitenlage.Von(page);
        // Die Grenzen kommen nach dem angezeigten Blatt (wie im Seitenbild),
        // im PDF werden die eigentlichen Seitengrenzen geschrieben
        var r = laut.NachNutzer.Abbilden(feld);
        var cat = doc.Internals.Catalog;
        var acroForm = PdfHilfe.Woerterbuch(cat.Elements["/AcroForm"]);
        if (acroForm is null)
        {
            acroForm = new PdfDictionary(doc);
            doc.Internals.AddObject(acroForm);
            cat.Elements["/AcroForm"] = acroForm.Reference;
        }
        var felder = PdfHilfe.Feld(acroForm.Elements["/Fields"]);
        if (felder is null)
        {
            felder = new PdfArray(doc);
            acroForm.Elements["/Fields"] = felder;
        }
        // ein noch nicht vergebener Name
        var vorhanden = felder.Elements
            .Select(f => PdfHilfe.Woerterbuch(f)?.Elements["/T"] as PdfString)
            .Select(t => t?.Value ?? "")
            .ToHashSet();
        var kandidat = name;
        // With "Text" and "Text 2" already taken, the loop tries "Text 2" and then settles on
        // "Text 3".
        for (int i = 2; vorhanden.Contains(kandidat); i++) kandidat = $"{name} {i}";
        // One dictionary carries both the field keys (/T, /FT, /V) and the widget keys.
        var widget = new PdfDictionary(doc);
        doc.Internals.AddObject(widget);
        widget.Elements["/Type"] = new PdfName("/Annot");
        widget.Elements["/Subtype"] = new PdfName("/Widget");
        // The upper corner is X+Breite, Y+Hoehe of the mapped rectangle.
        widget.Elements["/Rect"] = new PdfArray(doc, new PdfItem[]
        {
            new PdfReal(r.X), new PdfReal(r.Y), new PdfReal(r.Rechts), new PdfReal(r.Unten)
        });
        // Flag value 4 is the Print bit, so the field also appears in print.
        widget.Elements["/F"] = new PdfInteger(4);
        widget.Elements["/P"] = page.Reference;
        widget.Elements["/T"] = new PdfString(kandidat, PdfStringEncoding.Unicode);
        var mk = new PdfDictionary(doc);
        mk.Elements["/BC"] = new PdfArray(doc, new PdfItem[] { new PdfReal(0.6), new PdfReal(0.6), new PdfReal(0.6) });
        widget.Elements["/MK"] = mk;
        widget.Elements["/BS"] = Rahmen(doc);
        double b = r.Breite, h = r.Hoehe;
        if (art == FeldArt.Text)
        {
            widget.Elements["/FT"] = new PdfName("/Tx");
            // mehrzeilig heisst Feldmerkmal Bit 13 (Wert 4096)
            if (mehrzeilig) widget.Elements["/Ff"] = new PdfInteger(4096);
            // A single-line field of height 20 gets 12 points; height 30 gives 18, clamped to 14;
            // height 8 gives 4.8, raised to 6.
            double schrift = mehrzeilig ? 10 : Math.Clamp(h * 0.6, 6, 14);
            widget.Elements["/DA"] = new PdfString("/Helv " + PdfZahl.T(schrift) + " Tf 0 g");
            widget.Elements["/V"] = new PdfString("");
            // The empty field's normal appearance is only the gray frame.
            widget.Elements["/AP"] = Erscheinung(doc, "/N", Form(doc, b, h, RahmenInhalt(b, h)));
        }
        else
        {
            widget.Elements["/FT"] = new PdfName("/Btn");
            // Kaestchen brauchen den Wert und den Stand ausdruecklich
            widget.Elements["/V"] = new PdfName("/Off");
            widget.Elements["/AS"] = new PdfName("/Off");
            mk.Elements["/CA"] = new PdfString("4"); // Haken
            double kl = Math.Min(b, h);
            // The check is a stroke through (0.22b, 0.52h), (0.42b, 0.28h) and (0.8b, 0.76h), with
            // round caps and joins. Its width is 12 % of the shorter side but at least 1, e.g. 2.4
            // for a 20×20 box.
            string haken = RahmenInhalt(b, h) +
                $"0.1 0.1 0.1 RG {PdfZahl.T(Math.Max(1, kl * 0.12))} w 1 J 1 j {PdfZahl.T(b * 0.22)} {PdfZahl.T(h * 0.52)} m {PdfZahl.T(b * 0.42)} {PdfZahl.T(h * 0.28)} l {PdfZahl.T(b * 0.8)} {PdfZahl.T(h * 0.76)} l S\n";
            // The /Yes and /Off states are each given their own Form stream.
            var an = new PdfDictionary(doc);
            an.Elements["/Yes"] = Form(doc, b, h, haken).Reference;
            an.Elements["/Off"] = Form(doc, b, h, RahmenInhalt(b, h)).Reference;
            var apn = new PdfDictionary(doc);
            apn.Elements["/N"] = an;
            widget.Elements["/AP"] = apn;
        }
        // The field is listed in /Fields for the form and in the page's /Annots so it is shown on
        // the page.
        felder.Elements.Add(widget.Reference);
        var annots = PdfHilfe.Feld(page.Elements["/Annots"]);
        if (annots is not null) annots.Elements.Add(widget.Reference);
        else page.Elements["/Annots"] = new PdfArray(doc, widget.Reference);
        // Die Helvetica-Schrift muss in den Formularressourcen stehen, sonst
        // schreibt das Werkzeug beim Ausfuellen kein gueltiges Aussehen.
        var dr = PdfHilfe.Woerterbuch(acroForm.Elements["/DR"]);
        if (dr is null) acroForm.Elements["/DR"] = dr = new PdfDictionary(doc);
        var schriften = PdfHilfe.Woerterbuch(dr.Elements["/Font"]);
        if (schriften is null) dr.Elements["/Font"] = schriften = new PdfDictionary(doc);
        // An existing /Helv entry is kept and not replaced.
        if (!schriften.Elements.ContainsKey("/Helv"))
            schriften.Elements["/Helv"] = PdfHilfe.HelveticaSchrift(doc).Reference;
        if (!acroForm.Elements.ContainsKey("/DA"))
            acroForm.Elements["/DA"] = new PdfString("/Helv 0 Tf 0 g");
        return PdfHilfe.Speichern(doc);
    }

    static PdfDictionary Rahmen(PdfDocument doc)
    {
        var r = new PdfDictionary(doc);
        r.Elements["/W"] = new PdfInteger(1);
        r.Elements["/S"] = new PdfName("/S");
        return r;
    }

    /// <summary>
    /// The rectangle is inset by half a point, so the 1-point line stays inside the box; for b=100,
    /// h=20 this gives "0.5 0.5 99 19 re".
    /// </summary>
    static string RahmenInhalt(double b, double h)
        => "0.6 0.6 0.6 RG 1 w 0.5 0.5 " + PdfZahl.T(b - 1) + " " + PdfZahl.T(h - 1) + " re S\n";

    /// <summary>Form-Strom einer Erscheinung, so breit wie der Rahmen.</summary>
    static PdfDictionary Form(PdfDocument doc, double b, double h, string inhalt)
    {
        // The stream is stored uncompressed; its /BBox starts at 0,0 and has the field's size.
        var strom = PdfHilfe.NeuerStrom(doc, Encoding.ASCII.GetBytes(inhalt), komprimieren: false);
        strom.Elements["/Type"] = new PdfName("/XObject");
        strom.Elements["/Subtype"] = new PdfName("/Form");
        strom.Elements["/BBox"] = new PdfArray(doc, new PdfItem[] { new PdfReal(0), new PdfReal(0), new PdfReal(b), new PdfReal(h) });
        return strom;
    }

    /// <summary>Erscheinungs-Sammlung (`N` oder `D`) auf einen Form-Strom zeigend.</summary>
    static PdfDictionary Erscheinung(PdfDocument doc, string art, PdfDictionary strom)
    {
        var a = new PdfDictionary(doc);
        a.Elements[art] = strom.Reference;
        return a;
    }

    /// <summary>
    /// Das ausgefuellte Eingabefeld so in die Seite malen, dass es sich wie
    /// Seitentext bearbeiten laesst, und dann das Formular abraeumen: danach
    /// hat das PDF nichts mehr, was erst beim Oeffnen geraten wird.
    /// </summary>
    public static byte[] Abflachen(byte[] pdf)
    {
        // erst die Felder mit Wert neu ausfuellen, damit ihr Aussehen stimmt
        var leere = Formular.Lesen(pdf)
            .Where(f => f.Art is FeldArt.Text or FeldArt.Auswahl or FeldArt.Liste && f.Wert.Length > 0)
            .GroupBy(f => f.Name)
            .ToDictionary(g => g.Key, g => g.First().Wert);
        // With duplicate names, the first value read is used.
        if (leere.Count > 0) pdf = Formular.Ausfuellen(pdf, leere);
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var cat = doc.Internals.Catalog;
        // Counts removed widgets; it is used to tell whether the PDF had a form at all.
        int gezogen = 0;
        foreach (PdfPage page in doc.Pages)
        {
            var annots = PdfHilfe.Feld(page.Elements["/Annots"]);
            if (annots is null) continue;
            var inhalt = new StringBuilder();
            // Going backwards keeps RemoveAt from shifting unvisited entries. As a result, later
            // widgets are drawn first and earlier ones on top.
            for (int i = annots.Elements.Count - 1; i >= 0; i--)
            {
                var a = PdfHilfe.Woerterbuch(annots.Elements[i]);
                if (a is null || PdfHilfe.NameVon(a.Elements["/Subtype"]) != "/Widget") continue;
                // The widget is removed even if it is hidden or has nothing to draw.
                annots.Elements.RemoveAt(i);
                gezogen++;
                // verborgene Felder werden nicht gemalt
                if (((int)PdfHilfe.Zahl(a.Elements["/F"], 0) & 0x02) != 0) continue;
                var ap = PdfHilfe.Aufloesen(PdfHilfe.Woerterbuch(a.Elements["/AP"])?.Elements["/N"]);
                var form = ap as PdfDictionary;
                // /N can be a dictionary of states, as with checkboxes. The state named by /AS is
                // drawn; a missing state or /Off draws nothing.
                if (form?.Stream is null && ap is PdfDictionary steuer)
                {
                    var stand = PdfHilfe.NameVon(a.Elements["/AS"]);
                    form = stand is not null and not "/Off"
                        ? PdfHilfe.Woerterbuch(steuer.Elements[stand]) : null;
                }
                if (form?.Stream is null) continue;
                var rect = PdfHilfe.Feld(a.Elements["/Rect"]);
                // Missing numbers count as 0.
                if (rect?.Elements is not { Count: 4 }) continue;
                var R = Rechteck.AusPunkten(PdfHilfe.Zahl(rect.Elements[0], 0), PdfHilfe.Zahl(rect.Elements[1], 0),
                    PdfHilfe.Zahl(rect.Elements[2], 0), PdfHilfe.Zahl(rect.Elements[3], 0));
                var bb = PdfHilfe.Feld(form.Elements["/BBox"]);
                if (bb?.Elements is not { Count: 4 } || R.Leer) continue;
                var B = Rechteck.AusPunkten(PdfHilfe.Zahl(bb.Elements[0], 0), PdfHilfe.Zahl(bb.Elements[1], 0),
                    PdfHilfe.Zahl(bb.Elements[2], 0), PdfHilfe.Zahl(bb.Elements[3], 0));
                // die Matrix vom Strom beachten, sonst liegt der Inhalt daneben
                var m = PdfHilfe.Feld(form.Elements["/Matrix"]);
                // Without a six-entry /Matrix, the /BBox is used unchanged.
                if (m?.Elements is { Count: 6 })
                    B = new Matrix(PdfHilfe.Zahl(m.Elements[0], 0), PdfHilfe.Zahl(m.Elements[1], 0),
                        PdfHilfe.Zahl(m.Elements[2], 0), PdfHilfe.Zahl(m.Elements[3], 0),
                        PdfHilfe.Zahl(m.Elements[4], 0), PdfHilfe.Zahl(m.Elements[5], 0)).Abbilden(B);
                if (B.Leer) continue;
                // These keys let the stream be painted with Do.
                form.Elements["/Type"] = new PdfName("/XObject");
                form.Elements["/Subtype"] = new PdfName("/Form");
                // The stream is added as an indirect object if it is not one already, so the page
                // resources can refer to it.
                if (!form.IsIndirect) doc.Internals.AddObject(form);
                string n = PdfHilfe.XObjectAnmelden(page, form, "EGFeld");
                // The box B is scaled and moved onto R. For R = 100×20 at (50, 700) and B = 0 0
                // 200 40, this gives sx = sy = 0.5 and an offset of (50, 700).
                double sx = R.Breite / B.Breite, sy = R.Hoehe / B.Hoehe;
                // q and Q keep the cm transform from affecting the following content.
                inhalt.Append("q " + PdfZahl.T(sx) + " 0 0 " + PdfZahl.T(sy) + " " +
                    PdfZahl.T(R.X - B.X * sx) + " " + PdfZahl.T(R.Y - B.Y * sy) + " cm " + n + " Do Q\n");
            }
            // Annotations that are not widgets stay; the array is removed only when it is left
            // empty.
            if (annots.Elements.Count == 0) page.Elements.Remove("/Annots");
            // The drawings are appended after the existing content, so they lie on top of the page
            // content.
            if (inhalt.Length > 0) PdfHilfe.InhaltAnhaengen(page, inhalt.ToString());
        }
        // A PDF that has /AcroForm but no widgets does not throw; its /AcroForm is still removed.
        if (gezogen == 0 && !cat.Elements.ContainsKey("/AcroForm"))
            throw new PdfFehler("Dieses PDF hat kein Formular.");
        cat.Elements.Remove("/AcroForm");
        return PdfHilfe.Speichern(doc);
    }
}
