/*
 * Rewrites the content stream of one PDF page so that whatever lies under the black bars is
 * removed, then paints the bars on top. Versuche parses the page content into instructions and
 * hands them to Bearbeite. Bearbeite walks them while tracking graphics and text state, and drops
 * or rewrites paths, text, images, inline images and form XObjects. When something is hit only
 * partly and cannot be cut, it throws Unsicher, and that message is what Versuche returns. After a
 * successful walk, Versuche prunes unreferenced XObjects, removes hit annotations unless in
 * text-only mode, and writes the new content followed by the bar fills. The font cache,
 * replacement-image maps and marked-content bookkeeping are shared by Bearbeite and its helpers
 * during a run.
 */
using DraveRa.Kern.Bilder;
using DraveRa.Kern.Inhalt;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using SkiaSharp;

namespace DraveRa.Kern.Schwaerzen;

/// <summary>
/// Schwärzt eine Seite, indem ihr Inhaltsstrom umgeschrieben wird: Alles, was unter einem
/// schwarzen Balken läge, kommt weg — einzelne Zeichen eines Textvorgangs, vom Balken
/// getroffene Bilder, Pfadfüllungen, Anmerkungen. Lässt sich etwas nicht sicher entfernen,
/// liefert <see cref="Versuche"/> den Grund. Die Balken werden zuletzt schwarz über den Inhalt gesetzt.
/// </summary>
internal sealed class Seitenschwaerzer
{
    /// <summary>
    /// With nurText set, paths, images, inline images and annotations are kept and no bars are
    /// painted; only glyphs are removed, and a form XObject hit by a bar refuses the page.
    /// </summary>
    public Seitenschwaerzer(PdfPage seite, List<Rechteck> balken, bool nurText = false)
    {
        _nurText = nurText;
        _seite = seite;
        _doc = seite.Owner;
        _balken = balken;
        // Without page resources an empty dictionary stands in, so every resource lookup below
        // simply yields null.
        _res = PdfHilfe.Woerterbuch(seite.Elements["/Resources"]) ?? new PdfDictionary(_doc);
    }

    private readonly PdfPage _seite;
    private readonly PdfDocument _doc;
    private readonly List<Rechteck> _balken;

    /// <summary>Widget-Anmerkungen, die unter einem Balken lagen und entfernt wurden.</summary>
    public List<PdfObject> EntfernteWidgets { get; } = new();

    private readonly PdfDictionary _res;
    private readonly Dictionary<string, Schriftinfo> _schriften = new();
    /// <summary>
    /// The key is the resource name, "|" and the CTM's string form, so the same image drawn at the
    /// same transform reuses one replacement, while another placement gets its own.
    /// </summary>
    private readonly Dictionary<string, string> _ersatzBilder = new();   // ressourcen-name|ctm -> neuer Name (Seite)
    /// <summary>
    /// Collects the replacement images created by Zeichne; Versuche copies them into the page's
    /// XObject dictionary before pruning.
    /// </summary>
    private PdfDictionary? _eigeneXObjekte;
    private readonly bool _nurText;

    /// <summary>Offener markierter Inhalt: Index der Anweisung, trägt Ersatztext, Ersatztext liegt in einer Ressource.</summary>
    private readonly Stack<(int index, bool ersatz, bool ausRessource)> _markiert = new();
    /// <summary>
    /// Indexes into the new instruction list of BDC instructions whose alternate-text keys must be
    /// stripped after the walk.
    /// </summary>
    private readonly HashSet<int> _ersatztextWeg = new();

    /// <summary>
    /// Returns null on success, otherwise a reason; the page content is replaced only after
    /// Bearbeite has finished without Unsicher.
    /// </summary>
    public string? Versuche()
    {
        List<Anweisung> alt;
        try
        {
            alt = Inhaltsleser.Lies(PdfHilfe.SeitenInhalt(_seite));
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or IndexOutOfRangeException or NotImplementedException or System.IO.IOException)
        {
            // Only these exception types become a reason; any other exception propagates to the
            // caller.
            return "Inhalt der Seite unlesbar";
        }

        List<Anweisung> neu;
        try
        {
            neu = Bearbeite(alt);
        }
        catch (Unsicher ex)
        {
            return ex.Message;
        }

        // XObjekte, die nichts mehr benutzt, herausnehmen: sonst bliebe das Original eines
        // geschwärzten Bildes in der Datei.
        var benutzt = neu.Where(a => a.Op == "Do" && a.Operanden.Count > 0 && a.Operanden[0] is Inhalt.Name)
                         .Select(a => "/" + ((Inhalt.Name)a.Operanden[0]).N).ToHashSet();

        // Resources are rewritten when replacement images exist or an XObject name is no longer
        // named by any Do in the new content.
        if (_ersatzBilder.Count > 0 || (PdfHilfe.Woerterbuch(_res.Elements["/XObject"]) is { } xo
                                        && xo.Elements.Keys.Any(k => !benutzt.Contains(k))))
        {
            {
                var m = PdfHilfe.EigeneRessourcen(_seite);
                var e = PdfHilfe.EigenesUnter(_doc, m, "/XObject");
                // Replacements are copied in first so the next line keeps them only if a Do names
                // them. Example: /Im1 partly covered becomes Do /EGGeschwaerzt1, so /Im1 is
                // removed and /EGGeschwaerzt1 stays.
                if (_eigeneXObjekte != null) foreach (var k in _eigeneXObjekte.Elements.Keys) e.Elements[k] = _eigeneXObjekte.Elements[k];
                foreach (var k in e.Elements.Keys.ToList()) if (!benutzt.Contains(k)) e.Elements.Remove(k);
            }
        }
        if (!_nurText)
        {
            AnmerkungenEntfernen();
        }

        using var ms = new MemoryStream();
        // The rewritten content is enclosed in q/Q so state it leaves changed, such as CTM or
        // colour, does not affect the bars painted afterwards in default page space with black
        // fill.
        ms.Write("q\n"u8);
        foreach (var an in neu) Inhaltsschreiber.Schreibe(ms, an);
        ms.Write("Q\n"u8);
        var deckBytes = new System.Text.StringBuilder("q 0 g\n");
        // In text-only mode the q 0 g … Q block is written without rectangles.
        foreach (var b in _nurText ? new List<Rechteck>() : _balken)
            deckBytes.Append($"{PdfZahl.T(b.X)} {PdfZahl.T(b.Y)} {PdfZahl.T(b.Breite)} {PdfZahl.T(b.Hoehe)} re f\n");
        deckBytes.Append("Q\n");
        ms.Write(System.Text.Encoding.ASCII.GetBytes(deckBytes.ToString()));
        PdfHilfe.InhaltErsetzen(_seite, ms.ToArray());
        _seite.Elements.Remove("/EGInhaltGekapselt");
        return null;
    }

    /// <summary>
    /// Trifft needs any overlap with any bar; GanzDrin needs containment in a single bar, so a box
    /// straddling two adjacent bars counts as only partly covered.
    /// </summary>
    private bool Trifft(Rechteck r) => _balken.Any(b => b.Schneidet(r));
    private bool GanzDrin(Rechteck r) => _balken.Any(b => b.EnthaeltGanz(r));

    /// <summary>Grafikzustand und Textzustand werden mitgeführt; am Ende steht der neue Inhalt.</summary>
    private List<Anweisung> Bearbeite(List<Anweisung> alt)
    {
        var neu = new List<Anweisung>(alt.Count);
        // q pushes a copy and Q restores it; an unmatched Q keeps the current state. The text
        // matrices tlm and tm live outside Zustand and are reset at BT.
        var zustaende = new Stack<Zustand>();
        var z = new Zustand();
        Matrix tlm = Matrix.Eins, tm = Matrix.Eins;
        // Der im Bau befindliche Pfad und seine Punkte in Seitenkoordinaten.
        var pfad = new List<Anweisung>();
        // Points are mapped through the CTM in force at each operator; anz counts segments, with
        // re counting as four.
        var punkte = new List<(double x, double y)>();
        void Punkt(double x, double y) => punkte.Add(z.Ctm.Abbilden(x, y));
        int anz = 0;
        // Set by W or W*; a clipping path is never dropped, since its clip shapes everything drawn
        // after it.
        bool klippt = false;

        // Was unter dem Balken liegt, fällt weg; der Rest bleibt, so wie er ist.
        foreach (var a in alt)
        {
            switch (a.Op)
            {
                case "q": zustaende.Push(z.Kopie()); neu.Add(a); break;
                case "Q": if (zustaende.Count > 0) z = zustaende.Pop(); neu.Add(a); break;
                // The operand matrix is multiplied before the current CTM.
                case "cm": z.Ctm = new Matrix(a.Z(0), a.Z(1), a.Z(2), a.Z(3), a.Z(4), a.Z(5)).Mal(z.Ctm); neu.Add(a); break;
                case "l": case "m": Punkt(a.Z(0), a.Z(1)); anz++; pfad.Add(a); break;
                // Control points are included, so the bounding box also covers the curve between
                // them.
                case "c": Punkt(a.Z(0), a.Z(1)); Punkt(a.Z(2), a.Z(3)); Punkt(a.Z(4), a.Z(5)); anz++; pfad.Add(a); break;
                case "v": case "y":
                    Punkt(a.Z(0), a.Z(1));
                    Punkt(a.Z(2), a.Z(3)); anz++; pfad.Add(a); break;
                case "re":
                    double x = a.Z(0), y = a.Z(1), bb = a.Z(2), hh = a.Z(3);
                    Punkt(x, y); Punkt(x + bb, y); Punkt(x, y + hh); Punkt(x + bb, y + hh);
                    anz += 4; pfad.Add(a); break;
                case "h": pfad.Add(a); break;
                case "W": case "W*": klippt = true; pfad.Add(a); break;
                // A painting operator ends the path: the buffered operators are emitted or dropped
                // together.
                case "f": case "f*": case "F": case "B": case "B*": case "b": case "b*":
                case "S": case "s": case "n":
                    pfad.Add(a);
                    {
                        var zeichnet = true;
                        // Paths ended by n, and every path in text-only mode, are always kept.
                        if (!_nurText && a.Op != "n" && punkte.Count > 0)
                        {
                            var hülle = Huelle(punkte).Erweitert(0.5);
                            if (Trifft(hülle))
                            {
                                // Fully inside one bar and not clipping: dropped. Partly hit with
                                // more than 24 segments: the page is refused. Otherwise kept under
                                // the bar. Example: a three-segment underline crossing a bar's
                                // edge stays.
                                if (GanzDrin(hülle) && !klippt) zeichnet = false;
                                // Umfangreiche Vektorgrafik, die der Balken nur teilweise trifft, lässt sich nicht sicher kürzen.
                                else if (anz > 24) throw new Unsicher("Vektorgrafik unter dem Balken");
                                // Kleine Pfade, die der Balken nur streift, bleiben stehen; der Balken deckt sie zu.
                            }
                        }
                        if (zeichnet) neu.AddRange(pfad);
                        // Reset for the next path whatever was decided.
                        pfad.Clear(); punkte.Clear(); anz = 0; klippt = false;
                    }
                    break;

                // Texte
                case "BT": tlm = tm = Matrix.Eins; neu.Add(a); break;
                case "ET": neu.Add(a); break;
                case "Tc": z.Tc = a.Z(0); neu.Add(a); break;
                case "Tw": z.Tw = a.Z(0); neu.Add(a); break;
                // Tz is given in percent; 100 becomes a factor of 1.0.
                case "Tz": z.Th = a.Z(0) / 100.0; neu.Add(a); break;
                case "TL": z.Tl = a.Z(0); neu.Add(a); break;
                case "Ts": z.Ts = a.Z(0); neu.Add(a); break;
                case "Tr": neu.Add(a); break;
                case "Tf":
                    // The font name is kept without its slash, the size comes from the second
                    // operand, and Tf clears the unknown-font flag set by gs.
                    z.Schrift = a.Operanden.FirstOrDefault() is Inhalt.Name fn ? fn.N : null;
                    z.Tfs = a.Z(1);
                    z.SchriftUnbekannt = false;
                    neu.Add(a);
                    break;
                case "Td": tlm = new Matrix(1, 0, 0, 1, a.Z(0), a.Z(1)).Mal(tlm); tm = tlm; neu.Add(a); break;
                // TD also sets the leading to the negative of its vertical offset.
                case "TD": z.Tl = -a.Z(1); tlm = new Matrix(1, 0, 0, 1, a.Z(0), a.Z(1)).Mal(tlm); tm = tlm; neu.Add(a); break;
                case "Tm": tm = tlm = new Matrix(a.Z(0), a.Z(1), a.Z(2), a.Z(3), a.Z(4), a.Z(5)); neu.Add(a); break;
                case "T*": tlm = new Matrix(1, 0, 0, 1, 0, -z.Tl).Mal(tlm); tm = tlm; neu.Add(a); break;
                // Zeige advances tm through ref and returns either the original instruction or a
                // TJ rewrite.
                case "Tj": neu.Add(Zeige(a.Operanden.LastOrDefault(), z, ref tm, a)); break;
                case "TJ": neu.Add(Zeige(a.Operanden.LastOrDefault(), z, ref tm, a)); break;
                case "'":
                    tlm = new Matrix(1, 0, 0, 1, 0, -z.Tl).Mal(tlm); tm = tlm;   // Zeilenvorschub vor dem Zeigen
                    // With no original, Zeige returns an empty instruction with op "'" when
                    // nothing was removed; the original is then kept. Otherwise T* and a TJ
                    // replace it, because TJ cannot advance the line.
                    var ad = Zeige(a.Operanden.LastOrDefault(), z, ref tm, null);
                    if (ad.Op == "'") neu.Add(a);
                    else { neu.Add(new Anweisung("T*", new(), null)); neu.Add(ad); }
                    break;
                case "\"":
                    // The " operator sets word and character spacing and then acts like '; a
                    // rewrite splits it into Tw, Tc, T* and TJ.
                    z.Tw = a.Z(0); z.Tc = a.Z(1);
                    tlm = new Matrix(1, 0, 0, 1, 0, -z.Tl).Mal(tlm); tm = tlm;   // Zeilenvorschub vor dem Zeigen
                    var ad2 = Zeige(a.Operanden.Count > 2 ? a.Operanden[2] : null, z, ref tm, null);
                    if (ad2.Op == "'") neu.Add(a);
                    else
                    {
                        neu.Add(new Anweisung("Tw", new() { a.Operanden[0] }, null));
                        neu.Add(new Anweisung("Tc", new() { a.Operanden[1] }, null));
                        neu.Add(new Anweisung("T*", new(), null));
                        neu.Add(ad2);
                    }
                    break;

                case "gs":
                    // A graphics state set with a /Font entry leaves the font unknown, so Schrift
                    // returns Schriftinfo.Fehlt until the next Tf.
                    if (a.Operanden.Count > 0 && a.Operanden[0] is Inhalt.Name gn
                        && PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(_res.Elements["/ExtGState"])?.Elements["/" + gn.N]) is { } st
                        && st.Elements.ContainsKey("/Font"))
                        z.SchriftUnbekannt = true;      // Schrift aus dem Grafikzustandssatz: nicht ausgewertet
                    neu.Add(a);
                    break;

                case "Do":
                    {
                        // A null result means the Do is left out.
                        var ersetzt = Zeichne(a, z);
                        if (ersetzt != null) neu.Add(ersetzt);
                        break;
                    }

                case "BI":
                    {
                        // An inline image covers the unit square mapped by the CTM: under one bar
                        // it is dropped by break, partly hit it refuses the page.
                        var kast = z.Ctm.Abbilden(new Rechteck(0, 0, 1, 1));
                        if (!_nurText && Trifft(kast))
                        {
                            if (GanzDrin(kast)) break;     // liegt ganz unter dem Balken
                            throw new Unsicher("Inline-Bild unter dem Balken");
                        }
                        neu.Add(a);
                        break;
                    }

                case "BDC":
                    {
                        // Trägt der markierte Inhalt einen Ersatztext, wird das vermerkt: Wird darin
                        // etwas geschwärzt, muss der Ersatztext weg.
                        bool ersatz = false; bool ausRessource = false;
                        // The properties operand is either an inline dictionary or the name of a
                        // /Properties resource.
                        var eigenschaften = a.Operanden.Count > 1 ? a.Operanden[1] : null;
                        if (eigenschaften is Inhalt.Woerterbuch mwb)
                            ersatz = mwb.Eintraege.Any(e => Ersatztexte.Contains(e.Item1.N));
                        else if (eigenschaften is Inhalt.Name mnm
                                 && PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(_res.Elements["/Properties"])?.Elements["/" + mnm.N]) is { } prop)
                            ersatz = ausRessource = Ersatztexte.Any(k => prop.Elements.ContainsKey("/" + k));
                        // The recorded index is the BDC's position in neu. Alternate text from a
                        // resource is flagged because that dictionary is not edited here, so Zeige
                        // refuses instead.
                        _markiert.Push((neu.Count, ersatz, ausRessource));
                        neu.Add(a);
                        break;
                    }
                case "BMC":
                    // BMC carries no properties but still pushes an entry so EMC stays balanced.
                    _markiert.Push((neu.Count, false, false));
                    neu.Add(a);
                    break;
                case "EMC":
                    if (_markiert.Count > 0) _markiert.Pop();
                    neu.Add(a);
                    break;
                default:
                    neu.Add(a);
                    break;
            }
        }
        // Ersatztexte aus markiertem Inhalt entfernen, in dem geschwärzt wurde.
        foreach (var i in _ersatztextWeg)
        {
            // Only inline-dictionary BDCs get here, since resource ones throw in Zeige, so the
            // cast holds; entries other than the alternate-text keys are kept.
            var d = (Inhalt.Woerterbuch)neu[i].Operanden[1];

            var o = new List<Wert>(neu[i].Operanden);
            o[1] = new Inhalt.Woerterbuch(
                d.Eintraege.Where(e => !Ersatztexte.Contains(e.Item1.N)).ToList());
            neu[i] = new Anweisung("BDC", o, null);
        }

        return neu;
    }

    /// <summary>Kleinste Hülle um die verwendeten Punkte.</summary>
    private static Rechteck Huelle(List<(double x, double y)> p)
        => new(p.Min(q => q.x), p.Min(q => q.y), p.Max(q => q.x) - p.Min(q => q.x), p.Max(q => q.y) - p.Min(q => q.y));

    private Schriftinfo Schrift(Zustand z)
    {
        // The result is cached per font resource name; an unknown or unset font yields Fehlt.
        if (z.SchriftUnbekannt || z.Schrift == null) return Schriftinfo.Fehlt;
        if (_schriften.TryGetValue(z.Schrift, out var s)) return s;
        var font = PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(_res.Elements["/Font"])?.Elements["/" + z.Schrift]);
        s = Schriftinfo.Lade(font);
        _schriften[z.Schrift] = s;
        return s;
    }

    /// <summary>Ein Textvorgang: Zeichen unter einem Balken werden entfernt und durch eine
    /// Verschiebung ersetzt, damit der übrige Text an seinem Platz bleibt.</summary>
    private Anweisung Zeige(Wert? operand, Zustand z, ref Matrix tm, Anweisung? original)
    {
        var werte = operand is Inhalt.Zeichenkette zs ? new List<Wert> { zs }
                   : operand is Liste l ? l.Werte
                   : new List<Wert>();
        // A string operand becomes one value, an array its values; anything else leaves nothing to
        // show and the instruction unchanged.
        if (werte.Count == 0) return original ?? new Anweisung("'", new List<Wert>(), null);

        var s = Schrift(z);
        // An unsupported font refuses the page even if none of its glyphs would be hit.
        if (!s.Unterstuetzt) throw new Unsicher("Schrift: " + s.Grund);

        // TJ numbers are thousandths of text space, so a number n moves by -n/1000·h. Example: Tfs
        // 12, Th 1 and n = -250 move 3 units to the right.
        double h = z.Tfs * z.Th;                       // horizontale Größe je Einheit des Zeichenraums
        var neu = new List<Wert>();
        var puffer = new List<byte>();
        // Numbers already in the array and the advances of removed glyphs accumulate here and are
        // written as one number.
        double offen = 0;                              // noch nicht ausgegebene Verschiebung in Tausendstel

        void Abschliessen() { if (puffer.Count > 0) { neu.Add(new Inhalt.Zeichenkette(puffer.ToArray())); puffer.Clear(); } }
        void Verschiebung() { if (Math.Abs(offen) > 1e-6) { Abschliessen(); neu.Add(Inhalt.Zahl.Von(offen)); } offen = 0; }

        bool Eingriff = false;
        foreach (var w in werte) switch (w)
        {
            // Pending bytes are flushed before the number so it can merge with later removal
            // shifts.
            case Inhalt.Zahl zah: Abschliessen(); offen += zah.W; tm = new Matrix(1, 0, 0, 1, -zah.W / 1000.0 * h, 0).Mal(tm); break;
            case Inhalt.Zeichenkette cs:
                foreach (var (cid, pos, len) in s.Codes(cs.Bytes))
                {
                    double breite = s.Breite(cid);
                    // Advance = (width·Tfs + Tc + Tw for a single-byte code 32 only) · Th.
                    // Example: width 0.5, Tfs 12, Tc 0, Th 1 gives 6.
                    double pl = (breite * z.Tfs + z.Tc + (len == 1 && cid == 32 && !s.ZweiByte ? z.Tw : 0)) * z.Th;
                    // Zeichenraum in Seitenkoordinaten
                    var glyph = new Matrix(h, 0, 0, z.Tfs, 0, z.Ts).Mal(tm).Mal(z.Ctm);
                    // The box reaches at most 0.75 above and 0.25 below the baseline. Example: a
                    // font with 0.9 and -0.3 gets a box from -0.25 to 0.75.
                    double oben = Math.Min(s.Oben, 0.75);
                    double unten = Math.Max(s.Unten, -0.25);  // wenig Unterlänge, viel Überlänge
                    var rahmen = glyph.Abbilden(new Rechteck(0, unten, Math.Max(breite, 0), oben - unten));
                    if (UnterBalken(rahmen))
                    {
                        // h is the divisor on the shift computation below.
                        if (Math.Abs(h) < 1e-9) throw new Unsicher("Textgrösse 0");
                        // Ersatztexte des umgebenden markierten Inhalts müssen mit weg.
                        foreach (var (index, ersatz, ausRessource) in _markiert)
                            if (ersatz) { if (ausRessource) throw new Unsicher("Ersatztext in markiertem Inhalt"); _ersatztextWeg.Add(index); }
                        Eingriff = true;
                        // The removed glyph becomes a negative shift of its advance: advance 6
                        // with h 12 subtracts 500, moving the following text 6 units right.
                        offen -= pl / h * 1000;
                    }
                    else
                    {
                        if (Math.Abs(offen) > 1e-6) Verschiebung();
                        for (int k = 0; k < len; k++) puffer.Add(cs.Bytes[pos + k]);
                    }
                    // tm advances for every glyph, kept or removed, so later glyphs are tested at
                    // their real positions.
                    tm = new Matrix(1, 0, 0, 1, pl, 0).Mal(tm);
                }
                break;
        }
        // Nothing removed: the original instruction is kept with its exact operator.
        if (!Eingriff) return original ?? new Anweisung("'", new List<Wert>(), null);
        Verschiebung();
        Abschliessen();
        // A rewrite is always a TJ, even for Tj input.
        return new Anweisung("TJ", new List<Wert> { new Inhalt.Liste(neu) }, null);
    }

    /// <summary>Liegt der im Seitenraum abgebildete Zeichenrahmen unter einem Balken?</summary>
    private bool UnterBalken(Rechteck g)
    {
        // Sehr schmale Rahmen etwas erweitern.
        if (g.Breite < 0.01) g = g.Erweitert(0.1);
        double cx = g.X + g.Breite / 2, cy = g.Y + g.Hoehe / 2;
        foreach (var b in _balken)
        {
            if (b.Enthaelt(cx, cy)) return true;
            var sch = b.Schnitt(g);
            // deckt der Balken mindestens 15 % des Rahmens, gilt das Zeichen als geschwärzt
            if (!sch.Leer && sch.Flaeche >= 0.15 * Math.Max(g.Flaeche, 1e-6)) return true;
        }
        return false;
    }

    /// <summary>Ein XObject: Bilder unter einem Balken fallen weg oder werden durch ein geschwärztes
    /// Ersatzbild ersetzt; Formular-XObjects werden nur über ihren Rahmen geprüft.</summary>
    private Anweisung? Zeichne(Anweisung a, Zustand z)
    {
        // Returns the instruction unchanged, null to drop it, or a Do naming a replacement image.
        if (a.Operanden.Count == 0 || a.Operanden[0] is not Inhalt.Name n) return a;
        if (PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(_res.Elements["/XObject"])?.Elements["/" + n.N]) is not { } xo) return a;
        var subt = PdfHilfe.NameVon(xo.Elements["/Subtype"]);
        if (subt == "/Image")
        {
            if (_nurText) return a;
            // Image space is the unit square, mapped to the page by the CTM.
            var kast = z.Ctm.Abbilden(new Rechteck(0, 0, 1, 1));
            if (!Trifft(kast)) return a;
            if (GanzDrin(kast)) return null;          // Do fällt weg (wie bei Text)
            if (_ersatzBilder.TryGetValue(n.N + "|" + z.Ctm, out var fertig)) return new Anweisung("Do", new() { new Inhalt.Name(fertig) }, null);
            var ers = BildSchwaerzen(xo, z.Ctm) ?? throw new Unsicher("Bildformat unter dem Balken");
            // Eigene XObject-Sammlung der Seite für die Ersatzbilder.
            _eigeneXObjekte ??= new PdfDictionary(_doc);
            var xosElements = PdfHilfe.Woerterbuch(_res.Elements["/XObject"]);
            string name;
            // Picks the first EGGeschwaerztN name used neither by replacements nor by the page
            // resources; with EGGeschwaerzt1 taken, EGGeschwaerzt2 is chosen.
            for (int i = 1; _eigeneXObjekte.Elements.ContainsKey("/" + (name = $"EGGeschwaerzt{i}")) || xosElements?.Elements.ContainsKey("/" + name) == true; i++) ;
            _eigeneXObjekte.Elements["/" + name] = ers.Reference;
            _ersatzBilder[n.N + "|" + z.Ctm] = name;
            return new Anweisung("Do", new() { new Inhalt.Name(name) }, null);
        }
        if (subt == "/Form")
        {
            // Without a four-number BBox a huge rectangle is used, so any bar counts as hitting
            // the form.
            var bb = PdfHilfe.Feld(xo.Elements["/BBox"]);
            var r = bb?.Elements is { Count: 4 }
                ? Rechteck.AusPunkten(PdfHilfe.Zahl(bb.Elements[0]), PdfHilfe.Zahl(bb.Elements[1]), PdfHilfe.Zahl(bb.Elements[2]), PdfHilfe.Zahl(bb.Elements[3]))
                : new Rechteck(-1e6, -1e6, 2e6, 2e6);
            var m = PdfHilfe.Feld(xo.Elements["/Matrix"]);
            // The form's /Matrix applies before the CTM.
            var form = m?.Elements is { Count: 6 }
                ? new Matrix(PdfHilfe.Zahl(m.Elements[0]), PdfHilfe.Zahl(m.Elements[1]), PdfHilfe.Zahl(m.Elements[2]),
                             PdfHilfe.Zahl(m.Elements[3]), PdfHilfe.Zahl(m.Elements[4]), PdfHilfe.Zahl(m.Elements[5]))
                : Matrix.Eins;
            var ort = form.Mal(z.Ctm).Abbilden(r);        // Rahmen des Formulars auf der Seite
            if (!Trifft(ort)) return a;
            // Form content is not rewritten, so in text-only mode any hit refuses the page.
            if (_nurText)
                throw new Unsicher("Der Text liegt in einer eingebetteten Gruppe");
            // A form fully under one bar is dropped with its Do; a partly hit one refuses the
            // page.
            if (GanzDrin(ort)) return null; throw new Unsicher("eingebettete Grafik (Formular-XObject) unter dem Balken");
        }
        return a;
    }

    /// <summary>Ersatzbild: die Stellen, die ein Balken trifft, werden schwarz gefüllt, in einer
    /// weichen Maske deckend; Maske mit Qualität 88, Bild mit 92.</summary>
    private PdfDictionary? BildSchwaerzen(PdfDictionary xo, Matrix ctm)
    {
        using var g = Bilder.Bildstrom.Lies(xo, false);
        if (g == null) return null;
        var bild = g.Bild;
        var inv = ctm.Umkehrung();
        if (inv == null) return null;
        var rahmen = new List<(int x, int y, int breit, int hoch)>();
        foreach (var b in _balken)
        {
            // Each bar is mapped back into image space and clipped to the unit square.
            var r = inv.Value.Abbilden(b).Schnitt(new Rechteck(0, 0, 1, 1));
            if (r.Leer) continue;
            // Vertical values are flipped with 1 - v because pixel rows count downward; one pixel
            // is added on every side. Example: width 100, 0.2 to 0.5 gives x0 19 and x1 51.
            int x0 = (int)Math.Floor(r.X * bild.Width) - 1,
                x1 = (int)Math.Ceiling(r.Rechts * bild.Width) + 1,
                y0 = (int)Math.Floor((1 - r.Unten) * bild.Height) - 1,
                y1 = (int)Math.Ceiling((1 - r.Y) * bild.Height) + 1;
            rahmen.Add((x0, y0, x1 - x0, y1 - y0));
        }
        Bilder.Bildstrom.Fuellen(bild, rahmen, 0);
        PdfReference? weich = null;
        var msk = PdfHilfe.Woerterbuch(xo.Elements["/SMask"]);
        if (msk != null)
        {
            using var gm = Bilder.Bildstrom.Lies(msk, true);
            if (gm == null) return null;
            var mb = gm.Bild;
            // The soft mask may have another resolution, so rectangles are rescaled with integer
            // arithmetic and padded a little more than the image rectangles.
            var rahmenM = rahmen.Select(r => (
                    x: r.x * mb.Width / bild.Width - 1, y: r.y * mb.Height / bild.Height - 1,
                    breit: r.breit * mb.Width / bild.Width + 3, hoch: r.hoch * mb.Height / bild.Height + 3))
                .ToList();
            // 255 makes those mask pixels opaque, so the black fill is visible.
            Bilder.Bildstrom.Fuellen(mb, rahmenM, 255);
            weich = Bilder.Bildstrom.Schreibe(_doc, mb, false, 88).Reference;
        }
        else if (xo.Elements.ContainsKey("/Mask")) weich = null;
        // The original image dictionary and the new soft mask reference are passed along with the
        // filled image.
        return Bilder.Bildstrom.Schreibe(_doc, bild, g.WarJpeg, 92, xo, weich);
    }

    /// <summary>Schlüssel für Ersatztexte im markierten Inhalt.</summary>
    private static readonly string[] Ersatztexte = { "ActualText", "Alt", "E" };

    /// <summary>
    /// The state parts saved by q and restored by Q; Matrix is a struct, so the memberwise copy is
    /// independent. Th starts at 1, that is 100 %.
    /// </summary>
    private sealed class Zustand
    {
        public Matrix Ctm = Matrix.Eins;
        public double Tc, Tw, Th = 1, Tl, Ts, Tfs;
        public string? Schrift;
        public bool SchriftUnbekannt;
        public Zustand Kopie() => (Zustand)MemberwiseClone();
    }

    /// <summary>Grund, warum die Seite nicht sicher umgeschrieben werden kann.</summary>
    private sealed class Unsicher : Exception { public Unsicher(string grund) : base(grund) { } }

    /// <summary>Entfernt Anmerkungen, deren Rechteck ein Balken trifft, samt ihren Popups;
    /// entfernte Widgets werden in <see cref="EntfernteWidgets"/> gesammelt.</summary>
    private void AnmerkungenEntfernen()
    {
        var annots = PdfHilfe.Feld(_seite.Elements["/Annots"]);
        if (annots == null) return;
        var weg = new HashSet<PdfObject>();
        foreach (var el in annots.Elements)
        {
            if (PdfHilfe.Woerterbuch(el) is not { } a) continue;
            // Annotations without a four-number /Rect are left in place.
            if (PdfHilfe.Feld(a.Elements["/Rect"]) is not { Elements.Count: 4 } r0) continue;
            var rc = Rechteck.AusPunkten(PdfHilfe.Zahl(r0.Elements[0]), PdfHilfe.Zahl(r0.Elements[1]),
                                        PdfHilfe.Zahl(r0.Elements[2]), PdfHilfe.Zahl(r0.Elements[3]));
            // The rectangle is widened by 0.5 before testing.
            if (!Trifft(rc.Erweitert(0.5))) continue;
            weg.Add(a);
            if (PdfHilfe.Woerterbuch(a.Elements["/Popup"]) is { } pp) weg.Add(pp);
            if (PdfHilfe.NameVon(a.Elements["/Subtype"]) == "/Widget") EntfernteWidgets.Add(a);
        }
        // Popups, deren Elternanmerkung weg ist, gehen mit.
        foreach (var el in annots.Elements)
        {
            if (PdfHilfe.Woerterbuch(el) is not { } a || PdfHilfe.NameVon(a.Elements["/Subtype"]) != "/Popup") continue;
            if (PdfHilfe.Woerterbuch(a.Elements["/Parent"]) is { } parent && weg.Contains(parent)) weg.Add(a);
        }
        if (weg.Count == 0) return;
        // A new array is built; entries that are not dictionaries are kept.
        var neu = new PdfArray(_doc);
        foreach (var el in annots.Elements)
            if (PdfHilfe.Woerterbuch(el) is not { } a || !weg.Contains(a)) neu.Elements.Add(el);
        _seite.Elements["/Annots"] = neu;
    }
}
