/*
 * Reads and changes document-level parts of a PDF held as a byte array: outlines, link
 * annotations, info entries, embedded files, and scripts and annotations that `Bereinigen`
 * removes. Each public method opens its own document through `PdfHilfe.Oeffnen`. Readers open in
 * Import mode and return collected records. Writers return the bytes from `PdfHilfe.Speichern`, so
 * no state is shared between calls. Outline and link reading share `ZielSeite`, which turns a
 * destination into a page index through the reference map from `SeitenIndex`. The attachment
 * methods flatten name trees with `NamenBaum` and rewrite the embedded-files tree as one sorted
 * flat `/Names` array.
 */
namespace DraveRa.Kern;

using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

/// <summary>
/// Alles auf Dokument-Ebene: Lesezeichen (die Übersicht links), Links, Eigenschaften,
/// Anhänge und Bereinigung.
/// </summary>
public static class Dokument
{
    // --- Lesezeichen -------------------------------------------------------

    /// <summary>Die Lesezeichen als Baum, in der Reihenfolge, in der sie stehen.</summary>
    public static IReadOnlyList<Lesezeichen> LesezeichenLesen(byte[] pdf)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Import);
        // The page map is built once, so each outline entry's target costs one dictionary lookup
        // instead of a scan over all pages.
        var seiten = SeitenIndex(doc);
        var aus = new List<Lesezeichen>();
        // Reference equality is used on purpose. A `/Next` or `/First` chain that points back to a
        // node already visited ends the walk instead of looping forever. The set is shared by all
        // levels, so a node reachable from two places is listed once.
        var gesehen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // The walk starts at the `/First` child of the `/Outlines` root. The root itself carries
        // no title and is not listed.
        var oben = PdfHilfe.Woerterbuch(
            PdfHilfe.Woerterbuch(doc.Internals.Catalog.Elements["/Outlines"])?.Elements["/First"]);

        // Siblings are followed iteratively via `/Next` and children by recursion via `/First`, so
        // the result is in pre-order: for example A(0), A1(1), A2(1), B(0).
        void Einsammeln(PdfDictionary? knoten, int ebene)
        {
            // The loop stops at the end of a chain, at a node seen before, or once 10000 entries
            // are collected in total.
            for (; knoten != null && gesehen.Add(knoten) && aus.Count < 10000; knoten = PdfHilfe.Woerterbuch(knoten.Elements["/Next"]))
            {
                var titel = TextVon(knoten.Elements["/Title"]).Trim();
                // An entry whose target cannot be resolved is kept with page -1 rather than
                // dropped.
                var seite = ZielSeite(doc, knoten, seiten) ?? -1;
                // An untitled node is not listed, but its children are still visited at the deeper
                // level. A child can therefore follow an entry that is more than one level above
                // it.
                if (titel.Length > 0)
                    aus.Add(new Lesezeichen(titel, seite, ebene));
                // Capping the depth at 30 bounds the recursion on deeply nested or malformed
                // outlines.
                if (ebene < 30) Einsammeln(PdfHilfe.Woerterbuch(knoten.Elements["/First"]), ebene + 1);
            }
        }
        Einsammeln(oben, 0);
        return aus;
    }

    /// <summary>Der Baum gilt danach – vorher wird der alte entfernt (auch eine Liste
    /// ohne Einträge löscht ihn, also: nichts bleibt zurück).</summary>
    public static byte[] LesezeichenSetzen(byte[] pdf, IReadOnlyList<Lesezeichen> liste)
    {
        using var doc = PdfHilfe.Oeffnen(pdf);
        var katalog = doc.Internals.Catalog;
        // The old tree is unhooked first, so an empty list leaves the document with no outline at
        // all.
        katalog.Elements.Remove("/Outlines");
        if (liste.Count > 0)
        {
            var uebersicht = new PdfDictionary(doc);
            uebersicht.Elements["/Type"] = new PdfName("/Outlines");
            doc.Internals.AddObject(uebersicht);

            // `kette` is the stack of open ancestors: `kette[e]` is the parent for an entry at
            // level e, and `kette[0]` is the root.
            var kette = new List<PdfDictionary> { uebersicht };
            // Holds the last child written under each parent, so the next sibling can be linked
            // through `/Next` and `/Prev`.
            var zuletzt = new Dictionary<PdfDictionary, PdfDictionary>(ReferenceEqualityComparer.Instance);
            // Counts the direct children of each parent for the `/Count` entries written after the
            // loop.
            var zahl = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
            foreach (var eintrag in liste)
            {
                // Levels are clamped to at most one deeper than the previous entry, and negatives
                // become 0. Example: levels 0 then 3 make the second entry level 1, a child of the
                // first.
                var ebene = Math.Clamp(eintrag.Ebene, 0, kette.Count - 1);
                var eltern = kette[ebene];
                // Dropping the deeper stack entries makes the next entry at this level start a new
                // subtree under the same parent.
                kette.RemoveRange(ebene + 1, kette.Count - ebene - 1);

                var knoten = new PdfDictionary(doc);
                doc.Internals.AddObject(knoten);
                knoten.Elements["/Title"] = new PdfString(eintrag.Titel, PdfStringEncoding.Unicode);
                knoten.Elements["/Parent"] = eltern.Reference;
                // Out-of-range pages are pulled to the first or last page.
                var seite = Math.Clamp(eintrag.Seite, 0, doc.PageCount - 1);
                // The destination is `[page /Fit]`, which shows the whole target page.
                knoten.Elements["/Dest"] = new PdfArray(doc, doc.Pages[seite].Reference, new PdfName("/Fit"));
                // A parent that already has children gets the new node linked after its previous
                // last child. Otherwise the node becomes its `/First`.
                if (zuletzt.TryGetValue(eltern, out var letzter))
                {
                    letzter.Elements["/Next"] = knoten.Reference;
                    knoten.Elements["/Prev"] = letzter.Reference;
                }
                else
                    eltern.Elements["/First"] = knoten.Reference;
                eltern.Elements["/Last"] = knoten.Reference;
                zuletzt[eltern] = knoten;
                zahl[eltern] = zahl.GetValueOrDefault(eltern) + 1;
                // The new node goes on the stack so that a following entry one level deeper
                // becomes its child.
                kette.Add(knoten);
            }
            // Every entry with children gets a negative `/Count`, which marks it closed in the PDF
            // outline model. The visible items are then exactly the top-level entries, which is
            // why the root gets its positive direct-child count.
            foreach (var (eltern, anzahl) in zahl)
                eltern.Elements["/Count"] = new PdfInteger(ReferenceEquals(eltern, uebersicht) ? anzahl : -anzahl);
            // The catalog points at the new root only after the whole tree is built.
            katalog.Elements["/Outlines"] = uebersicht.Reference;
        }
        return PdfHilfe.Speichern(doc);
    }

    // --- Links -------------------------------------------------------------

    /// <summary>Die Links einer Seite – in Seitenkoordinaten, Ziel als Seite oder Adresse.</summary>
    public static IReadOnlyList<Verweis> Links(byte[] pdf, int seite)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Import);
        // A page index out of range gives an empty list instead of an exception.
        if (seite < 0 || seite >= doc.PageCount) return Array.Empty<Verweis>();
        var seiten = SeitenIndex(doc);
        var blatt = doc.Pages[seite];
        // `NachNutzer` maps view coordinates to user space, and its inverse brings stored
        // rectangles back into the same view coordinates that `LinkSetzen` accepts. When no
        // inverse is returned, the rectangles stay in user space.
        var zeigen = Seitenlage.Von(blatt).NachNutzer.Umkehrung();
        var aus = new List<Verweis>();
        foreach (var e in Glieder(blatt.Elements["/Annots"]))
        {
            var annot = PdfHilfe.Woerterbuch(e);
            // Only link annotations are reported. Widgets, comments and other subtypes are passed
            // over.
            if (annot == null || PdfHilfe.NameVon(annot.Elements["/Subtype"]) != "/Link") continue;
            var flaeche = PdfHilfe.Feld(annot.Elements["/Rect"]);
            if (flaeche == null) continue;
            // A `/Rect` that does not have exactly four entries is skipped.
            if (flaeche.Elements is not { Count: 4 } z) continue;
            var feld = Rechteck.AusPunkten(PdfHilfe.Zahl(z[0], 0), PdfHilfe.Zahl(z[1], 0), PdfHilfe.Zahl(z[2], 0), PdfHilfe.Zahl(z[3], 0));
            if (zeigen.HasValue) feld = zeigen.Value.Abbilden(feld);

            string? url = null;
            var aktion = PdfHilfe.Woerterbuch(annot.Elements["/A"]);
            // A URI action takes precedence. The page target is only looked up when there is no
            // URL, and a link with neither is skipped.
            if (aktion != null && PdfHilfe.NameVon(aktion.Elements["/S"]) == "/URI")
                url = TextVon(aktion.Elements["/URI"]);
            int? ziel = url != null ? null : ZielSeite(doc, annot, seiten);
            if (url == null && ziel == null) continue;
            aus.Add(new Verweis(feld, url, ziel));
        }
        return aus;
    }

    /// <summary>Fügt einen Link mit nutzergerechten Seitenkoordinaten hinzu.</summary>
    public static byte[] LinkSetzen(byte[] pdf, int seite, Rechteck feld, string? url, int? ziel)
    {
        // Both checks run before the document is opened. A URL must parse as an absolute URI after
        // trimming.
        if (url == null && ziel == null) throw new PdfFehler("Der Link braucht ein Ziel.");
        if (url != null && !Uri.TryCreate(url.Trim(), UriKind.Absolute, out _))
            throw new PdfFehler("Die Adresse ist nicht gültig (z. B. https://beispiel.ch).");
        using var doc = PdfHilfe.Oeffnen(pdf);
        var blatt = Zeichnen.Seite(doc, seite);
        // Das Feld kommt in Ansichtskoordinaten – in die der Seite wechseln.
        var nutzerFeld = Seitenlage.Von(blatt).NachNutzer.Abbilden(feld);

        var annot = new PdfDictionary(doc);
        annot.Elements["/Type"] = new PdfName("/Annot");
        annot.Elements["/Subtype"] = new PdfName("/Link");
        annot.Elements["/Rect"] = new PdfArray(doc,
            new PdfReal(nutzerFeld.X), new PdfReal(nutzerFeld.Y),
            new PdfReal(nutzerFeld.Rechts), new PdfReal(nutzerFeld.Unten));
        // A border array of three zeros draws no visible border around the link area.
        annot.Elements["/Border"] = new PdfArray(doc, new PdfInteger(0), new PdfInteger(0), new PdfInteger(0));
        if (url != null)
        {
            var aktion = new PdfDictionary(doc);
            aktion.Elements["/S"] = new PdfName("/URI");
            aktion.Elements["/URI"] = new PdfString(url.Trim());
            annot.Elements["/A"] = aktion;
        }
        else
            annot.Elements["/Dest"] = new PdfArray(doc, doc.Pages[Math.Clamp(ziel!.Value, 0, doc.PageCount - 1)].Reference, new PdfName("/Fit"));
        // The annotation is registered as an indirect object so that its reference can be stored
        // in the page's `/Annots`.
        doc.Internals.AddObject(annot);
        // An existing `/Annots` array is extended, so earlier annotations on the page keep their
        // places. Otherwise a new one-element array is created.
        if (PdfHilfe.Feld(blatt.Elements["/Annots"]) is { } feldAnnots)
            feldAnnots.Elements.Add(annot.Reference);
        else
            blatt.Elements["/Annots"] = new PdfArray(doc, annot.Reference);
        return PdfHilfe.Speichern(doc);
    }

    // --- Eigenschaften -----------------------------------------------------

    /// <summary>Titel, Autor … und wann das Dokument angelegt wurde und zuletzt geändert.</summary>
    public static Eigenschaften EigenschaftenLesen(byte[] pdf)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Import);
        var i = doc.Info;
        DateTime? Datum(string name)
        {
            // A missing key or the `DateTime.MinValue` default yields null. Any exception while
            // parsing the date also yields null rather than failing the whole read.
            try { var d = i.Elements.ContainsKey(name) ? i.Elements.GetDateTime(name, DateTime.MinValue) : DateTime.MinValue; return d == DateTime.MinValue ? null : d; }
            catch { return null; }
        }
        // Missing text entries come back as empty strings, so the record never holds null text.
        return new Eigenschaften(i.Title ?? "", i.Author ?? "", i.Subject ?? "", i.Keywords ?? "",
            i.Creator ?? "", i.Producer ?? "", Datum("/CreationDate"), Datum("/ModDate"));
    }

    /// <summary>Setzt die Dokumentangaben (leerer Text nimmt den alten weg).</summary>
    public static byte[] EigenschaftenSetzen(byte[] pdf, string titel, string autor, string thema, string stichwoerter)
    {
        using var doc = PdfHilfe.Oeffnen(pdf);
        // All four values are trimmed before they are stored.
        doc.Info.Title = titel.Trim();
        doc.Info.Author = autor.Trim();
        doc.Info.Subject = thema.Trim();
        doc.Info.Keywords = stichwoerter.Trim();
        return PdfHilfe.Speichern(doc);
    }

    // --- Anhänge -----------------------------------------------------------

    /// <summary>Die mitgeführten Dateien – in Reihenfolge des Namenbaums.</summary>
    public static IReadOnlyList<Anhang> AnhaengeLesen(byte[] pdf)
    {
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Import);
        var aus = new List<Anhang>();
        var baum = NamenBaum(PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(doc.Internals.Catalog.Elements["/Names"])?.Elements["/EmbeddedFiles"]));
        foreach (var (schluessel, eintrag) in baum)
        {
            var datei = PdfHilfe.Woerterbuch(eintrag);
            var ef = PdfHilfe.Woerterbuch(datei?.Elements["/EF"]);
            // The `/UF` stream is preferred over `/F` when both exist.
            var strom = PdfHilfe.Woerterbuch(ef?.Elements["/UF"]) ?? PdfHilfe.Woerterbuch(ef?.Elements["/F"]);
            if (strom?.Stream == null) continue;
            byte[] daten;
            // A stream that fails to decode skips only this attachment. The rest are still
            // returned.
            try { daten = strom.Stream.UnfilteredValue; } catch { continue; }
            // `datei` cannot be null here, because `strom` was obtained through it. The name falls
            // back from `/UF` to `/F` to the tree key.
            var name = TextVon(datei!.Elements["/UF"]);
            if (name.Length == 0) name = TextVon(datei.Elements["/F"]);
            if (name.Length == 0) name = schluessel;
            // Backslashes become slashes before the directory part is stripped, so "dir\sub\a.txt"
            // yields "a.txt" on any platform.
            aus.Add(new Anhang(Path.GetFileName(name.Replace('\\', '/')), daten));
        }
        return aus;
    }

    /// <summary>Hängt eine Datei an. Den Namen gibt der Aufrufer (ohne Pfad).</summary>
    public static byte[] AnhangHinzufuegen(byte[] pdf, string dateiname, byte[] daten)
    {
        // Any directory part of the given name is stripped, leaving only the file name.
        dateiname = Path.GetFileName(dateiname);
        if (dateiname.Length == 0) throw new PdfFehler("Der Anhang braucht einen Namen.");
        using var doc = PdfHilfe.Oeffnen(pdf);

        var strom = PdfHilfe.NeuerStrom(doc, daten, komprimieren: true);
        strom.Elements["/Type"] = new PdfName("/EmbeddedFile");
        var ef = new PdfDictionary(doc);
        // `/F` and `/UF` both point at the same stream, so readers that prefer either key find the
        // data.
        ef.Elements["/F"] = strom.Reference;
        ef.Elements["/UF"] = strom.Reference;
        var datei = new PdfDictionary(doc);
        datei.Elements["/Type"] = new PdfName("/Filespec");
        datei.Elements["/F"] = new PdfString(dateiname);
        datei.Elements["/UF"] = new PdfString(dateiname, PdfStringEncoding.Unicode);
        datei.Elements["/EF"] = ef;
        doc.Internals.AddObject(datei);

        // `AnhaengeNamen` creates `/Names` and `/EmbeddedFiles` when missing, so `verzeichnis` is
        // never null below.
        var (verzeichnis, namens) = AnhaengeNamen(doc);
        // Nicht überschreiben: Ein zweiter Anhang mit gleichem Namen ist ein zweiter Anhang, kein ersetzter.
        var vergeben = new HashSet<string>(NamenBaum(verzeichnis).Select(e => e.Name));
        var name = dateiname;
        // Taken names get a counter after the full name. If "a.txt" and "a.txt (2)" exist, the new
        // key is "a.txt (3)".
        for (var i = 2; vergeben.Contains(name); i++) name = $"{dateiname} ({i})";
        // Name trees need keys in sorted order, hence the ordinal sort. `ToList` materialises the
        // lazy tree walk before the `Clear` below empties the node it reads from.
        var eintraege = NamenBaum(verzeichnis).Append((name, datei.Reference)).OrderBy(e => e.Name, StringComparer.Ordinal).ToList();
        var flach = new PdfArray(doc);
        foreach (var (schluessel, eintrag) in eintraege)
        {
            flach.Elements.Add(new PdfString(schluessel, PdfStringEncoding.Unicode));
            flach.Elements.Add(eintrag);
        }
        // Clearing also drops any `/Kids` and `/Limits`, so the tree becomes a single leaf holding
        // every entry in `flach`.
        verzeichnis.Elements.Clear();
        verzeichnis.Elements["/Names"] = flach;
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>Nimmt den Anhang mit dem Namen weg. Die Datei selbst bleibt im Dokument
    /// (sie ist dort nicht mehr erreichbar) – das wäre eine Größenfrage, keine Pflicht.</summary>
    public static byte[] AnhangEntfernen(byte[] pdf, string dateiname)
    {
        using var doc = PdfHilfe.Oeffnen(pdf);
        var (verzeichnis, _) = AnhaengeNamen(doc);
        var flach = new PdfArray(doc);
        var entfernt = false;
        // Every entry except the first match is copied into a new array. Only after the loop is
        // the old node replaced, so the lazy walk reads an unchanged tree.
        foreach (var (schluessel, eintrag) in NamenBaum(verzeichnis))
        {
            var datei = PdfHilfe.Woerterbuch(eintrag);
            // The display name comes from `/UF`, falling back to `/F`. A missing file
            // specification gives an empty name, so only its tree key can match.
            var name = datei == null ? "" : (TextVon(datei.Elements["/UF"]) is { Length: > 0 } u ? u : TextVon(datei.Elements["/F"]));
            // A match on either the stripped display name or the tree key removes the entry. Only
            // the first match goes; later duplicates stay.
            if (!entfernt && (Path.GetFileName(name.Replace('\\', '/')) == dateiname || schluessel == dateiname))
            { entfernt = true; continue; }
            flach.Elements.Add(new PdfString(schluessel, PdfStringEncoding.Unicode));
            flach.Elements.Add(eintrag);
        }
        // Throwing here skips saving, so the dictionaries `AnhaengeNamen` may have created never
        // reach the returned bytes.
        if (!entfernt) throw new PdfFehler("Diesen Anhang gibt es nicht.");
        verzeichnis.Elements.Clear();
        verzeichnis.Elements["/Names"] = flach;
        return PdfHilfe.Speichern(doc);
    }

    /// <summary>
    /// Returns the embedded-files name tree node, creating `/Names` and `/EmbeddedFiles` as direct
    /// dictionaries when they are missing.
    /// </summary>
    private static (PdfDictionary Verzeichnis, PdfDictionary Namen) AnhaengeNamen(PdfDocument doc)
    {
        var katalog = doc.Internals.Catalog;
        var namen = PdfHilfe.Woerterbuch(katalog.Elements["/Names"]);
        if (namen == null) { namen = new PdfDictionary(doc); katalog.Elements["/Names"] = namen; }
        var verzeichnis = PdfHilfe.Woerterbuch(namen.Elements["/EmbeddedFiles"]);
        if (verzeichnis == null) { verzeichnis = new PdfDictionary(doc); namen.Elements["/EmbeddedFiles"] = verzeichnis; }
        return (verzeichnis, namen);
    }

    // --- Bereinigung -------------------------------------------------------

    /// <summary>
    /// Entfernt, was bei einem Bericht nicht mitfahren soll.
    /// </summary>
    public static (byte[] Pdf, List<string> Entfernt) Bereinigen(byte[] pdf, Bereinigung was)
    {
        using var doc = PdfHilfe.Oeffnen(pdf);
        var katalog = doc.Internals.Catalog;
        var entfernt = new List<string>();
        // A category is reported with its count only when something was removed.
        void Gezaehlt(int n, string was) { if (n > 0) entfernt.Add($"{was} ({n})"); }

        if (was.HasFlag(Bereinigung.Metadaten))
        {
            // Taking the count before clearing lets the report say whether any info entries
            // existed.
            var vorher = doc.Info.Elements.Count;
            doc.Info.Elements.Clear();   // Autor und Programm, von denen kaum jemand weiß
            if (vorher > 0) entfernt.Add("Dokumentangaben (Titel, Autor, Programm, Datum)");
            // Private Datenstellen, die Programme selbst nutzen.
            foreach (var seite in doc.Pages) seite.Elements.Remove("/PieceInfo");
            katalog.Elements.Remove("/PieceInfo");
        }

        if (was.HasFlag(Bereinigung.Skripte))
        {
            var n = 0;
            var verzeichnis = PdfHilfe.Woerterbuch(katalog.Elements["/Names"]);
            // The whole document-level JavaScript name tree counts as one removal.
            if (verzeichnis != null && verzeichnis.Elements.ContainsKey("/JavaScript"))
            { verzeichnis.Elements.Remove("/JavaScript"); n++; }
            if (katalog.Elements.ContainsKey("/OpenAction"))
            {
                var aktion = PdfHilfe.Woerterbuch(katalog.Elements["/OpenAction"]);
                // Eine normale Seitenangabe ist kein Skript – die lassen wir stehen.
                if (aktion != null && PdfHilfe.NameVon(aktion.Elements["/S"]) != "/GoTo")
                { katalog.Elements.Remove("/OpenAction"); n++; }
            }
            // Additional actions on the catalog, the pages, annotations and form fields are
            // removed wherever found, each counting one.
            if (katalog.Elements.ContainsKey("/AA")) { katalog.Elements.Remove("/AA"); n++; }

            foreach (var seite in doc.Pages)
            {
                if (seite.Elements.ContainsKey("/AA")) { seite.Elements.Remove("/AA"); n++; }
                foreach (var eintrag in Glieder(seite.Elements["/Annots"]))
                {
                    var annot = PdfHilfe.Woerterbuch(eintrag);
                    if (annot == null) continue;
                    if (annot.Elements.ContainsKey("/AA")) { annot.Elements.Remove("/AA"); n++; }
                    var a = PdfHilfe.Woerterbuch(annot.Elements["/A"]);
                    // Only these four action types are stripped from annotations. URI and GoTo
                    // actions on links remain.
                    if (a != null && PdfHilfe.NameVon(a.Elements["/S"]) is "/JavaScript" or "/Launch" or "/SubmitForm" or "/ImportData")
                    { annot.Elements.Remove("/A"); n++; }
                }
            }
            var formular = PdfHilfe.Woerterbuch(katalog.Elements["/AcroForm"]);
            if (formular != null)
                foreach (var feld in Glieder(formular.Elements["/Fields"]))
                    n += AktionenWeg(PdfHilfe.Woerterbuch(feld), 0);
            Gezaehlt(n, "Skripte und automatische Aktionen");
        }

        if (was.HasFlag(Bereinigung.Anhaenge))
        {
            var verzeichnis = PdfHilfe.Woerterbuch(katalog.Elements["/Names"]);
            // Name-tree attachments are removed in one step and reported once, without a count.
            if (verzeichnis != null && verzeichnis.Elements.ContainsKey("/EmbeddedFiles")) { verzeichnis.Elements.Remove("/EmbeddedFiles"); entfernt.Add("Anhänge"); }
            var n = 0;
            // Auch Dateien, die an den Seiten hängen, haben in einem Bericht nichts verloren.
            foreach (var seite in doc.Pages)
            {
                var annots = PdfHilfe.Feld(seite.Elements["/Annots"]);
                if (annots == null) continue;
                // Iterating backwards keeps `RemoveAt` from shifting entries not yet visited.
                for (var j = annots.Elements.Count - 1; j >= 0; j--)
                {
                    var annot = PdfHilfe.Woerterbuch(annots.Elements[j]);
                    if (annot != null && PdfHilfe.NameVon(annot.Elements["/Subtype"]) == "/FileAttachment")
                    { annots.Elements.RemoveAt(j); n++; }
                }
            }
            // The label is added only if the name-tree step did not add it already.
            if (n > 0 && !entfernt.Contains("Anhänge")) entfernt.Add("Anhänge");
        }

        // This step runs after the attachment step. With both flags set, file-attachment
        // annotations are already gone and are not counted as comments.
        if (was.HasFlag(Bereinigung.Kommentare))
        {
            var n = 0;
            foreach (var seite in doc.Pages)
            {
                var annots = PdfHilfe.Feld(seite.Elements["/Annots"]);
                if (annots == null) continue;
                for (var j = annots.Elements.Count - 1; j >= 0; j--)
                {
                    var annot = PdfHilfe.Woerterbuch(annots.Elements[j]);
                    if (annot == null) continue;
                    var art = PdfHilfe.NameVon(annot.Elements["/Subtype"]);
                    // Widgets sind Formularfelder, Links sind Verweise – beides bleibt.
                    if (art is "/Widget" or "/Link" or null) continue;
                    annots.Elements.RemoveAt(j);
                    n++;
                }
            }
            Gezaehlt(n, "Kommentare");
        }

        // Only the catalog entry is removed, leaving the outline objects unreferenced.
        if (was.HasFlag(Bereinigung.Lesezeichen) && katalog.Elements.ContainsKey("/Outlines"))
        { katalog.Elements.Remove("/Outlines"); entfernt.Add("Lesezeichen"); }

        return (PdfHilfe.Speichern(doc), entfernt);
    }

    /// <summary>Aktionen an einem Formularfeld und allen Unterfeldern wegnehmen (z. B. ein
    /// berechnetes Feld, das beim Öffnen sein Skript ausführt).</summary>
    private static int AktionenWeg(PdfDictionary? feld, int tiefe)
    {
        if (feld == null || tiefe > 20) return 0;   // <= 20: bei deutlich tieferer Verschachtelung aufhören
        var n = 0;
        // The return value counts removed `/AA` entries in this field and all its descendants.
        if (feld.Elements.ContainsKey("/AA")) { feld.Elements.Remove("/AA"); n++; }
        foreach (var kind in Glieder(feld.Elements["/Kids"]))
            n += AktionenWeg(PdfHilfe.Woerterbuch(kind), tiefe + 1);
        return n;
    }

    // --- Gemeinsamer Unterbau ----------------------------------------------

    private static Dictionary<PdfObject, int> SeitenIndex(PdfDocument doc)
    {
        var aus = new Dictionary<PdfObject, int>(ReferenceEqualityComparer.Instance);
        // Keys compare by reference, so a destination's page entry matches only when resolving it
        // yields the same object instance that `doc.Pages` holds.
        for (var i = 0; i < doc.PageCount; i++) aus[doc.Pages[i]] = i;   // seitenweise statt doc.GetPageIndex jeder Angabe
        return aus;
    }

    /// <summary>Die Seite, auf die ein Lesezeichen/Link zeigt (0-basiert).</summary>
    private static int? ZielSeite(PdfDocument doc, PdfDictionary knoten, Dictionary<PdfObject, int> seiten)
    {
        // A direct `/Dest` wins. Only without one is a `/GoTo` action's `/D` used.
        var ziel = PdfHilfe.Aufloesen(knoten.Elements["/Dest"]);
        if (ziel == null)
        {
            var aktion = PdfHilfe.Woerterbuch(knoten.Elements["/A"]);
            if (aktion != null && PdfHilfe.NameVon(aktion.Elements["/S"]) == "/GoTo")
                ziel = PdfHilfe.Aufloesen(aktion.Elements["/D"]);
        }
        // Example for a named destination: a string resolves to a dictionary, its `/D` to `[page
        // /Fit]`, and that to the page index, which uses all three rounds. Longer chains give
        // null.
        for (var runde = 0; runde < 3; runde++)   // "/D" aufzulösen ist kein Ziel, sondern noch eins, das begrenzt
        {
            switch (ziel)
            {
                case null: return null;
                case PdfArray feld when feld.Elements.Count > 0:
                    // The first element of an explicit destination is the page object. An object
                    // not found in the map falls through to the integer check.
                    if (PdfHilfe.Aufloesen(feld.Elements[0]) is PdfObject seite && seiten.TryGetValue(seite, out var nr)) return nr;
                    // An integer is returned as it stands, without checking it against the page
                    // count.
                    if (PdfHilfe.Aufloesen(feld.Elements[0]) is PdfInteger zahl) return zahl.Value;   // eine Zahl reicht manchen Erzeugern
                    return null;
                case PdfDictionary d when d.Elements.ContainsKey("/D"):
                    ziel = PdfHilfe.Aufloesen(d.Elements["/D"]);
                    continue;
                case PdfString or PdfName:   // benanntes Ziel: erst im Namenbaum oder in /Dests auflösen
                    // A name loses its leading slash, and a string is used unchanged. The kind
                    // decides whether the old `/Dests` dictionary is consulted.
                    var name = ziel is PdfName pn ? pn.Value.TrimStart('/') : ((PdfString)ziel).Value;
                    ziel = BenanntesZiel(doc, name, ziel is PdfName);
                    continue;
                default: return null;
            }
        }
        return null;
    }

    /// <summary>Ein benanntes Ziel (z. B. \hyperref[...]) auflösen – in /Dests oder im Namenbaum.</summary>
    private static PdfItem? BenanntesZiel(PdfDocument doc, string name, bool alsName)
    {
        var katalog = doc.Internals.Catalog;
        // Only names are looked up in the catalog's `/Dests` dictionary, and they take precedence
        // there. Both kinds then fall back to the `/Names` destination tree.
        if (alsName)
        {
            var dests = PdfHilfe.Woerterbuch(katalog.Elements["/Dests"]);
            if (dests != null && dests.Elements.ContainsKey("/" + name)) return PdfHilfe.Aufloesen(dests.Elements["/" + name]);
        }
        var baum = PdfHilfe.Woerterbuch(PdfHilfe.Woerterbuch(katalog.Elements["/Names"])?.Elements["/Dests"]);
        // The tree is scanned linearly, and the first entry with an equal key wins.
        foreach (var (schluessel, wert) in NamenBaum(baum))
            if (schluessel == name) return PdfHilfe.Aufloesen(wert);
        return null;
    }

    /// <summary>Alle Einträge eines Namenbaums in Reihenfolge ("/Names" paarweise, "/Kids" absteigend).</summary>
    private static IEnumerable<(string Name, PdfItem Wert)> NamenBaum(PdfDictionary? knoten, int tiefe = 0)
    {
        // The walk is lazy and capped at depth 30. A null node yields nothing.
        if (knoten == null || tiefe > 30) yield break;
        // Keys and values alternate in `/Names`. A trailing unpaired element is ignored, and
        // non-text keys become empty strings.
        if (PdfHilfe.Feld(knoten.Elements["/Names"]) is { } namen)
            for (int n = 0; n + 1 < namen.Elements.Count; n += 2)
                yield return (TextVon(namen.Elements[n]), namen.Elements[n + 1]);
        // Within one node, its own pairs come before those of its kids.
        foreach (var kind in Glieder(knoten.Elements["/Kids"]))
            foreach (var eintrag in NamenBaum(PdfHilfe.Woerterbuch(kind), tiefe + 1))
                yield return eintrag;
    }

    /// <summary>
    /// Anything that is not an array yields an empty sequence, so callers can loop without null
    /// checks.
    /// </summary>
    private static IEnumerable<PdfItem> Glieder(PdfItem? i) => PdfHilfe.Feld(i)?.Elements ?? Enumerable.Empty<PdfItem>();

    /// <summary>
    /// A string gives its value, a name its value without the leading slash, and anything else an
    /// empty string.
    /// </summary>
    private static string TextVon(PdfItem? i) => PdfHilfe.Aufloesen(i) switch { PdfString s => s.Value ?? "", PdfName n => n.Value.TrimStart('/'), _ => "" };
}
