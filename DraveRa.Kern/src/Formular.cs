using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Text;

namespace DraveRa.Kern;

/// <summary>
/// Liest und füllt die AcroForm-Felder eines PDF.
///
/// Ein AcroForm-Feld hat mehrere Gesichter: den Namen, den der PDF-Ersteller ihm
/// gab, die Beschriftung, die tatsächlich darüber steht, und den Wert, der gerade
/// drinsteht. Wie das ausgefüllte Feld aussieht, bestimmt sein Erscheinungsbild /AP.
///
/// Neue Texte werden direkt in dieses Erscheinungsbild geschrieben (siehe TextErscheinung).
///
/// Gelesen wird das Objektmodell, nicht der Inhaltsstrom: ein AcroForm-Feld steht im
/// Dokumentkatalog, nicht auf einer Seite.
/// </summary>
public static class Formular
{
    // --- Feldbits des AcroForm-Wörterbuchs ---
    private const int NurLesenBit = 1 << 0;
    private const int MehrzeiligBit = 1 << 12;
    private const int OptionenBit = 1 << 15;      // Radio-Knopfgruppe
    private const int KnopfBit = 1 << 16;          // Drucktaster
    private const int AuswahlBit = 1 << 17;        // Kombinationsfeld (sonst Liste)
    private const int KammBit = 1 << 24;

    /// <summary>Hat das Dokument überhaupt ausfüllbare Felder?</summary>
    public static bool HatFormular(byte[] pdf)
        => Lesen(pdf).Any(f => f.Ausfuellbar);

    /// <summary>Alle Formularfelder, nach Seite und Lage geordnet.</summary>
    public static IReadOnlyList<FormFeld> Lesen(byte[] pdf)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Import);
        var seiten = WidgetSeiten(doc);

        var felder = new List<FormFeld>();
        foreach (var e in Eintraege(doc))
        {
            var art = Art(e.Feld, out var flags);
            // Page and position come from the first widget that sits on a page. Fields with
            // several widgets still show up only once.
            var widget = e.Widgets.FirstOrDefault(w => seiten.ContainsKey(w));
            var seite = widget != null ? seiten[widget] : -1;

            // Ganz ohne Widget auf einer Seite gibt es keinen Platz zum Malen: übergehen.
            if (seite < 0)
                continue;

            var lage = Seitenlage.Von(doc.Pages[seite]);
            var fp = RechteckVon(widget!);

            // Antwortmöglichkeiten, in der Reihenfolge wie im Dokument.
            var optionen = art switch
            {
                FeldArt.Auswahl or FeldArt.Liste => Auswahlwerte(e.Feld),
                FeldArt.Ankreuzen or FeldArt.Optionen => e.Widgets
                    .SelectMany(EinNamen).Distinct().ToList(),
                _ => []
            };

            // /TU, the label shown to the user, is preferred. Without it the label comes from the
            // field name.
            var anliegend = (Erbe(e.Feld, "/TU") as PdfString)?.Value.Trim() ?? "";
            felder.Add(new FormFeld(
                Name: e.Name,
                Beschriftung: anliegend.Length > 0 ? anliegend : Kurzname(e.Name),
                Art: art,
                Seite: seite,
                Ansicht: lage.NachAnsicht(fp),
                Wert: Wert(e.Feld, art),
                Optionen: optionen,
                Mehrzeilig: (flags & MehrzeiligBit) != 0,
                NurLesen: (flags & NurLesenBit) != 0,
                Breite: (int)PdfHilfe.Zahl(Erbe(e.Feld, "/MaxLen"))));
        }
        // Y is grouped in steps of 4 units, so fields whose rows differ only slightly sort left to
        // right as one row.
        return felder.OrderBy(f => f.Seite).ThenBy(f => Math.Round(f.Ansicht.Y / 4))
                     .ThenBy(f => f.Ansicht.X).ToList();
    }

    /// <summary>Der Name nach dem letzten Punkt, ohne Zählanhängsel.</summary>
    private static string Kurzname(string name)
    {
        var s = name.Split('.').Last();
        // Removes a trailing index such as "[0]". An index in the middle of the name stays.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\[\d+\]$", "");
        return s.Replace('_', ' ').Trim();
    }

    // ------------------------------------------------------------- ausfüllen

    /// <summary>
    /// Schreibt die Werte in die Felder und zeichnet den Text selbst in das Erscheinungsbild.
    /// </summary>
    public static byte[] Ausfuellen(byte[] pdf, IReadOnlyDictionary<string, string> werte)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var form = PdfHilfe.Woerterbuch(doc.Internals.Catalog.Elements["/AcroForm"])
                   ?? throw new PdfFehler("Dieses PDF hat kein Formular.");

        PdfDictionary? helv = null;

        foreach (var e in Eintraege(doc))
        {
            // Keys are full dotted names. Fields without an entry stay untouched.
            if (!werte.TryGetValue(e.Name, out var wert))
                continue;

            var art = Art(e.Feld, out var flags);
            // Read-only fields are skipped without any error.
            if ((flags & NurLesenBit) != 0)
                continue;

            switch (art)
            {
                case FeldArt.Text or FeldArt.Auswahl or FeldArt.Liste:
                    e.Feld.Elements["/V"] = Zeichenkette(wert);
                    // /RV is removed so that no old formatted value is shown instead of the new
                    // /V.
                    e.Feld.Elements.Remove("/RV");          // Formatierter Wert, falls vorhanden
                    if (art is FeldArt.Auswahl or FeldArt.Liste)
                    {
                        // Gewählten Eintrag markieren, wenn er in der Liste steht.
                        var i = Auswahlwerte(e.Feld).IndexOf(wert);
                        // /I holds zero-based indices into /Opt. A value outside the list removes
                        // the selection mark.
                        if (i >= 0)
                            e.Feld.Elements["/I"] = new PdfArray(doc, new PdfInteger(i));
                        else
                            e.Feld.Elements.Remove("/I");
                    }

                    // Created once and shared by every widget and by /DR, so the document gets
                    // only one Helvetica object.
                    helv ??= PdfHilfe.HelveticaSchrift(doc);
                    foreach (var w in e.Widgets)
                        // Bei einem Listenfeld zählt der Wert (so steht es in /V), nicht der Anzeigetext.
                        TextErscheinung(doc, form, e.Feld, w,
                            art == FeldArt.Liste ? wert : AnzeigeText(e.Feld, wert), flags, helv);
                    break;

                case FeldArt.Ankreuzen:
                {
                    // An empty value and "Off" both mean unchecked. Any other text checks the box.
                    bool an = wert.Length > 0 && wert != "Off";
                    string? aktiv = null;
                    foreach (var w in e.Widgets)
                    {
                        var namen = EinNamen(w).FirstOrDefault() ?? "Yes";
                        // A widget is checked if the value equals its export name, or if it is the
                        // only widget, or if the value matches no widget's name. So for widgets
                        // "A" and "B", the value "A" checks only A, and the value "Yes" checks
                        // both.
                        bool hier = an && (wert == namen || e.Widgets.Count == 1 ||
                                           !e.Widgets.SelectMany(EinNamen).Contains(wert));
                        if (hier)
                            aktiv ??= namen;
                        // /AS must be a key of the widget's /AP /N, otherwise a viewer draws
                        // nothing. That is why a widget's own export name is used, not the given
                        // value.
                        w.Elements["/AS"] = new PdfName('/' + (hier ? namen : "Off"));
                    }
                    e.Feld.Elements["/V"] = new PdfName('/' + (aktiv ?? "Off"));
                    break;
                }

                case FeldArt.Optionen:
                    foreach (var w in e.Widgets)
                        w.Elements["/AS"] = new PdfName('/' + (EinNamen(w).Contains(wert) ? wert : "Off"));
                    // An empty value clears the group to /Off.
                    e.Feld.Elements["/V"] = new PdfName(wert.Length > 0 ? '/' + wert : "/Off");
                    break;
            }
        }

        // Die Standardschrift /Helv der Formularfelder gehört in /DR.
        var dr = PdfHilfe.Woerterbuch(form.Elements["/DR"]);
        if (dr == null)
        {
            dr = new PdfDictionary(doc);
            form.Elements["/DR"] = dr;
        }
        var schriften = PdfHilfe.Woerterbuch(dr.Elements["/Font"]);
        if (schriften == null)
        {
            schriften = new PdfDictionary(doc);
            dr.Elements["/Font"] = schriften;
        }
        // An existing /Helv is kept. It is added only when missing.
        if (!schriften.Elements.ContainsKey("/Helv"))
            schriften.Elements["/Helv"] = (helv ?? PdfHilfe.HelveticaSchrift(doc)).Reference;

        return PdfHilfe.Speichern(doc);
    }

    /// <summary>
    /// Zu einem gewählten Wert (der Wert auf der Option) den Text, der dort stehen soll.
    /// Ein Eintrag in /Opt kann ein Paar [Wert Text] sein.
    /// </summary>
    private static string AnzeigeText(PdfDictionary feld, string wert)
    {
        var opt = PdfHilfe.Feld(Erbe(feld, "/Opt"));
        if (opt != null)
            foreach (var eintrag in opt.Elements)
            {
                var paar = PdfHilfe.Feld(eintrag);
                // Only two-element pairs [value text] are mapped. Any other value is returned as
                // given.
                if (paar is { Elements.Count: 2 } && Text(paar.Elements[0]) == wert)
                    return Text(paar.Elements[1]);
            }
        return wert;
    }

    /// <summary>Text als PDF-Zeichenkette: reines ASCII sonst, Unicode erst wenn nötig.</summary>
    private static PdfString Zeichenkette(string s)
        => s.All(c => c < 128)
            ? new PdfString(s)
            : new PdfString(s, PdfStringEncoding.Unicode);

    /// <summary>Text aus einer PDF-Zeichenkette oder einem Namen.</summary>
    private static string Text(PdfItem i)
        => PdfHilfe.Aufloesen(i) switch
        {
            PdfString s => s.Value,
            PdfName n => n.Value.TrimStart('/'),  // /V bei einem Ankreuzen ist ein Name
            _ => ""
        };

    /// <summary>
    /// Die wählbaren Werte eines Auswahl- oder Listenfelds, in dokumentierter Reihenfolge.
    /// </summary>
    private static List<string> Auswahlwerte(PdfDictionary feld)
    {
        var liste = new List<string>();
        var opt = PdfHilfe.Feld(Erbe(feld, "/Opt"));
        if (opt != null)
            foreach (var eintrag in opt.Elements)
            {
                var paar = PdfHilfe.Feld(eintrag);
                // From a pair, the value (first element) is used, not the display text.
                liste.Add(paar is { Elements.Count: 2 } ? Text(paar.Elements[0]) : Text(eintrag));
            }
        return liste;
    }

    /// <summary>Der aktuelle Wert eines Feldes. Bei Ankreuzen und Optionen ist der Wert ein Name.</summary>
    private static string Wert(PdfDictionary feld, FeldArt art)
    {
        var v = PdfHilfe.Aufloesen(Erbe(feld, "/V"));
        if (art is FeldArt.Ankreuzen or FeldArt.Optionen)
            return v is PdfName n ? n.Value.TrimStart('/') : "Off";
        // Textwerte sind Zeichenketten; ein Listenfeld kann auch mehrere Werte [..] tragen.
        if (v is PdfArray a && a.Elements.Count > 0)
            return Text(a.Elements[0]);
        return Text(v);
    }

    private static IEnumerable<string> EinNamen(PdfDictionary w)
    {
        var n = PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(w.Elements["/AP"])?.Elements["/N"]);
        if (n == null) yield break;
        // The export names are the keys of /AP /N except /Off.
        foreach (var k in n.Elements.Keys)
            if (k != "/Off")
                yield return k.TrimStart('/');   // /Off ist nie der Wert einer Option
    }

    private static FeldArt Art(PdfDictionary feld, out int flags)
    {
        flags = (int)PdfHilfe.Zahl(Erbe(feld, "/Ff"));
        // The pushbutton bit is checked before the radio bit.
        return PdfHilfe.NameVon(Erbe(feld, "/FT")) switch
        {
            "/Tx" => FeldArt.Text,
            "/Btn" => (flags & KnopfBit) != 0 ? FeldArt.Knopf
                    : (flags & OptionenBit) != 0 ? FeldArt.Optionen : FeldArt.Ankreuzen,
            "/Ch" => (flags & AuswahlBit) != 0 ? FeldArt.Auswahl : FeldArt.Liste,
            "/Sig" => FeldArt.Unterschrift,
            _ => FeldArt.Knopf
        };
    }

    /// <summary>Geerbte Feldeigenschaft (/FT, /Ff, /V, /DA, ... stehen oft am Vater).</summary>
    private static PdfItem? Erbe(PdfDictionary feld, string schluessel)
    {
        var p = feld;
        // The depth of 30 also stops /Parent loops. The nearest ancestor that has the key wins.
        for (int tiefe = 0; tiefe < 30 && p != null; p = PdfHilfe.Woerterbuch(p.Elements["/Parent"]), tiefe++)
        {
            if (p.Elements.ContainsKey(schluessel))
                return p.Elements[schluessel];
        }
        return null;
    }

    private static Rechteck RechteckVon(PdfDictionary w)
    {
        var a = PdfHilfe.Feld(w.Elements["/Rect"]);
        return a is { Elements.Count: 4 }
            ? Rechteck.AusPunkten(PdfHilfe.Zahl(a.Elements[0]), PdfHilfe.Zahl(a.Elements[1]),
                                  PdfHilfe.Zahl(a.Elements[2]), PdfHilfe.Zahl(a.Elements[3]))
            : default;
    }

    // --------------------------------------------------------- DOM: die Dinge

    /// <summary>Ordnet jedes Widget der Seitennummer zu, auf der es steht.</summary>
    private static Dictionary<PdfDictionary, int> WidgetSeiten(PdfDocument doc)
    {
        // Widgets are matched by object identity, because the same dictionary object is found
        // again through /Kids and through /Annots.
        var m = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < doc.PageCount; i++)
        {
            var annots = PdfHilfe.Feld(doc.Pages[i].Elements["/Annots"]);
            if (annots == null) continue;
            foreach (var el in annots.Elements)
            {
                var w = PdfHilfe.Woerterbuch(el);
                if (w != null && PdfHilfe.NameVon(w.Elements["/Subtype"]) == "/Widget")
                    m.TryAdd(w, i);
            }
        }
        return m;
    }

    /// <summary>
    /// Jedes Feld mit seinem vollen Namen. Der volle Name entsteht aus den /T-Teilen
    /// aller Vorfahren, verbunden mit einem Punkt.
    /// </summary>
    private static List<Eintrag> Eintraege(PdfDocument doc)
    {
        var liste = new List<Eintrag>();
        var acro = PdfHilfe.Woerterbuch(doc.Internals.Catalog.Elements["/AcroForm"]);
        var felder = PdfHilfe.Feld(acro?.Elements["/Fields"]);
        if (felder == null) return liste;

        var gesehen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var el in felder.Elements)
        {
            var f = PdfHilfe.Woerterbuch(el);
            if (f != null) Sammle(f, "", liste, gesehen, 0);
        }
        return liste;
    }

    private static void Sammle(PdfDictionary feld, string vorne, List<Eintrag> liste,
                               HashSet<PdfDictionary> gesehen, int tiefe)
    {
        // 30 Ebenen sind mehr als jedes echte Formular braucht, und der harte Deckel
        // verhindert, dass ein absichtlich verschachteltes PDF den Stack füllt.
        if (tiefe > 30 || !gesehen.Add(feld)) return;

        // A field without /T has no name part of its own and keeps the parent's full name.
        string namensanteil = feld.Elements.ContainsKey("/T")
            ? Text(feld.Elements["/T"]) : null!;
        var name = namensanteil == null ? vorne
                 : vorne.Length == 0 ? namensanteil : vorne + "." + namensanteil;

        var kinder = PdfHilfe.Feld(feld.Elements["/Kids"])?.Elements
            .Select(PdfHilfe.Woerterbuch).Where(k => k != null).Select(k => k!).ToList()
            ?? [];

        // Ein Kind mit eigenem Namen ist ein eigenes Feld (Untername); sonst gehört
        // es zu diesem Feld mit—typisch bei Ankreuz-Optionen und zusammengesetzten
        // Feldern, die in mehreren Widgets zeichnen.
        var eigene = kinder.Where(k => k.Elements.ContainsKey("/T")).ToList();
        // As soon as one kid has its own /T, only the named kids are followed. Kids without /T are
        // then ignored.
        if (eigene.Count > 0)
        {
            foreach (var k in eigene)
                Sammle(k, name, liste, gesehen, tiefe + 1);
            return;
        }

        // Kids without /T are this field's widgets. With no kids, the field counts as its own
        // widget only if it is itself a /Widget annotation. Otherwise the list stays empty and the
        // field is later dropped in Lesen.
        var widgets = kinder.Count > 0
            ? kinder
            : PdfHilfe.NameVon(feld.Elements["/Subtype"]) == "/Widget" ? [feld] : kinder;

        // Fields whose full name would be empty are not listed and so cannot be filled by name.
        if (name.Length > 0)
            liste.Add(new Eintrag(feld, name, widgets));
    }

    private sealed record Eintrag(PdfDictionary Feld, string Name, List<PdfDictionary> Widgets);

    // --------------------------------------------- DOM: einen Text zeichnen

    /// <summary>
    /// Zeichnet den Text in das Erscheinungsbild des Widgets.
    ///
    /// Jedes Widget bekommt hier einen eigenen, winzigen Ausschnitt, genau seine Größe,
    /// am eigenen Ursprung (0,0).
    /// </summary>
    private static void TextErscheinung(PdfDocument doc, PdfDictionary form,
                                        PdfDictionary feld, PdfDictionary w,
                                        string wert, int flags, PdfDictionary helv)
    {
        var fp = RechteckVon(w);
        if (fp.Leer) return;
        var b = fp.Breite;
        var h = fp.Hoehe;

        // DA: Schrift, Größe, Farbe—Widget überschreibt Feld überschreibt Formular.
        var da = Text(Erbe(w, "/DA")!);
        if (da.Length == 0)
            da = Text(Erbe(feld, "/DA")!);
        if (da.Length == 0)
            da = Text(form.Elements["/DA"]);
        var (groesse0, farbe) = Darstellung(da);

        bool mehrzeilig = (flags & MehrzeiligBit) != 0;
        int maxlen = (int)PdfHilfe.Zahl(Erbe(feld, "/MaxLen"));
        bool kamm = (flags & KammBit) != 0 && maxlen > 0;
        int ausrichtung = (int)PdfHilfe.Zahl(Erbe(feld, "/Q"));

        // A /DA size of 0 means auto size: multi-line text gets 10, single-line text gets (h - 4)
        // * 0.75, clamped to 4..12. For example, h = 20 gives 12 and h = 10 gives 4.5.
        var groesse = groesse0 > 0 ? groesse0 : (mehrzeilig ? 10 : Math.Clamp((h - 4) * 0.75, 4, 12));

        // /Tx BMC … EMC marks the variable text, and q … Q keeps the clip and the colour inside
        // this stream.
        var sb = new StringBuilder("/Tx BMC\nq\n");
        void Zeile(string z, double x, double yy)
            => sb.Append($"BT /EGHelv {PdfZahl.T(groesse)} Tf {PdfZahl.T(x)} {PdfZahl.T(yy)} Td " +
                         $"<{Convert.ToHexString(PdfHilfe.WinAnsi.GetBytes(z))}> Tj ET\n");

        // Alles bleibt im Feld: Beschneidung auf das Feld mit einem Punkt Rand.
        sb.Append($"1 1 {PdfZahl.T(Math.Max(0, b - 2))} {PdfZahl.T(Math.Max(0, h - 2))} re W n\n");
        // The colour from /DA, by default "0 g".
        sb.Append(farbe).Append('\n');

        if (kamm)
        {
            // Ein Zeichen pro Kasten (Steuernummer, IBAN).
            double breiteKasten = b / maxlen;
            double y = (h - groesse * 0.7) / 2;
            // Characters beyond /MaxLen are not drawn.
            int n = Math.Min(wert.Length, maxlen);
            for (int i = 0; i < n; i++)
            {
                var z = wert[i].ToString();
                // Each character is centred in its box. For b = 110 and /MaxLen 11 a box is 10
                // wide, so character i starts at i * 10 + (10 - width) / 2.
                Zeile(z, i * breiteKasten + (breiteKasten - Helvetica.Breite(z, groesse)) / 2, y);
            }
        }
        else if (mehrzeilig)
        {
            // Von oben nach unten; was unten nicht mehr ins Feld passt, entfällt.
            var y = h - 2 - groesse * Helvetica.Oberlaenge;
            foreach (var z in Helvetica.Umbrechen(wert, groesse, b - 4))
            {
                // Lines are drawn until the baseline falls below -groesse. Lines that are only
                // partly visible are cut off by the clip.
                if (y < -groesse) break;
                Zeile(z, Ausrichten(z, groesse, b, ausrichtung, 2), y);
                // Line spacing is 1.15 times the font size.
                y -= groesse * 1.15;
            }
        }
        else
        {
            var zeile = wert.Replace('\n', ' ').Replace('\r', ' ');
            // Centres the baseline vertically. For example, h = 20 and size 12 give (20 - 6.132) /
            // 2 ≈ 6.93.
            var y = (h - groesse * 0.511) / 2;
            // The baseline never drops below 1, even in fields lower than the text.
            Zeile(zeile, Ausrichten(zeile, groesse, b, ausrichtung, 2), Math.Max(1, y));
        }
        sb.Append("Q\nEMC\n");

        // Latin1 is enough, because the stream holds only ASCII operators and hex text.
        var form0 = PdfHilfe.NeuerStrom(doc, Encoding.Latin1.GetBytes(sb.ToString()), true);
        form0.Elements["/Type"] = new PdfName("/XObject");
        form0.Elements["/Subtype"] = new PdfName("/Form");
        // The BBox is the widget's size at origin 0,0, matching the coordinates used above.
        form0.Elements["/BBox"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0),
                                               new PdfReal(b), new PdfReal(h));

        // In das Formular-Wörterbuch der Zelle gehört /EGHelv—nicht ins DR
        // des Dokuments, denn ein Ausschnitt soll nicht von seiner Umgebung abhängen.
        var res = new PdfDictionary(doc);
        var schrift = new PdfDictionary(doc);
        schrift.Elements["/EGHelv"] = helv.Reference;
        res.Elements["/Font"] = schrift;
        form0.Elements["/Resources"] = res;

        // The whole /AP is replaced, so only the normal appearance /N remains.
        var ap = new PdfDictionary(doc);
        ap.Elements["/N"] = form0.Reference;
        w.Elements["/AP"] = ap;
    }

    /// <summary>X-Position nach /Q: 0 links, 1 mittig, 2 rechts, mit innerem Rand.</summary>
    private static double Ausrichten(string z, double groesse, double b, int q, double rand)
        => q switch
        {
            1 => (b - Helvetica.Breite(z, groesse)) / 2,
            2 => b - rand - Helvetica.Breite(z, groesse),
            _ => rand
        };

    /// <summary>
    /// /DA zerlegen: Schriftgröße vor Tf, Farbe und ihr Operator (g/rg/k).
    /// Rein nach Position interpretiert.
    /// </summary>
    private static (double Groesse, string Farbe) Darstellung(string da)
    {
        double groesse = 0;
        string farbe = "0 g";
        var toks = da.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < toks.Length; i++)
        {
            // The last Tf wins. An unreadable size sets groesse to 0 and so falls back to auto
            // size.
            if (toks[i] == "Tf" && i >= 1) double.TryParse(toks[i - 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out groesse);
            if (toks[i] == "g" && i >= 1) farbe = toks[i - 1] + " g";
            // Colour operators are read by position. A later g, rg or k overrides an earlier one.
            if (toks[i] == "rg" && i >= 3) farbe = $"{toks[i - 3]} {toks[i - 2]} {toks[i - 1]} rg";
            if (toks[i] == "k" && i >= 4) farbe = $"{toks[i - 4]} {toks[i - 3]} {toks[i - 2]} {toks[i - 1]} k";
        }
        return (groesse, farbe);
    }
}

/// <summary>Die Arten von Formularfeldern.</summary>
public enum FeldArt { Text, Ankreuzen, Optionen, Auswahl, Liste, Knopf, Unterschrift }

/// <summary>Ein Formularfeld, wie es gelesen wurde; Ansicht in Ansichtskoordinaten.</summary>
public sealed record FormFeld(
    string Name, string Beschriftung, FeldArt Art, int Seite, Rechteck Ansicht, string Wert,
    IReadOnlyList<string> Optionen, bool Mehrzeilig, bool NurLesen, int Breite)
{
    /// <summary>Lässt sich das Feld ausfüllen?</summary>
    public bool Ausfuellbar => !NurLesen && Art is FeldArt.Text or FeldArt.Ankreuzen
        or FeldArt.Optionen or FeldArt.Auswahl or FeldArt.Liste;
}
