using System.Text;
using System.IO.Compression;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;

namespace DraveRa.Kern;

/// Hilfen rund um PDFsharp: öffnen, ordentlich speichern, Inhalte lesen und
/// dranhängen.
public static class PdfHilfe
{
    /// Erscheint in Datei-Eigenschaften (Erzeuger) — sonst steht dort PDFsharp.
    public const string Hersteller = "eifach gäbig - PDF";

    /// Seitenwörterbuch-Eintrag: der Inhalt der Seite wurde schon einmal
    /// in q/Q gekapselt.
    private const string Gekapselt = "/EGInhaltGekapselt";

    // -------------------------------------------------------------- öffnen

    /// Öffnet ein PDF zum Bearbeiten. Geschützte Dateien ohne Passwort lassen
    /// sich so nicht öffnen — dafür gibt's einen freundlichen Satz statt einer
    /// technischen Fehlermeldung.
    public static PdfDocument Oeffnen(byte[] daten, PdfDocumentOpenMode modus = PdfDocumentOpenMode.Modify)
    {
        try
        {
            return PdfReader.Open(new MemoryStream(daten, writable: false), modus);
        }
        catch (PdfReaderException e) when (e.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            throw new PdfFehler("Dieses PDF ist geschützt und lässt sich nicht bearbeiten. Speichere es zuerst ohne Schutz.", e);
        }
        catch (Exception e) when (e is not OutOfMemoryException && e is not PdfFehler)
        {
            // Eigene Hülle — sonst redet PDFsharp-Englisch im Satz.
            throw new PdfFehler("Dieses PDF lässt sich nicht bearbeiten (die Datei ist beschädigt oder verwendet etwas, das die App nicht kennt).", e);
        }
    }

    /// Speichert das PDF komprimiert, setzt den Erzeuger und räumt vorher
    /// unerreichbare Objekte weg.
    public static byte[] Speichern(PdfDocument doc)
    {
        // This check runs before any option changes, so a failed call leaves the document as it
        // was.
        if (doc.PageCount == 0)
            throw new PdfFehler("Ein PDF ohne Seiten kann nicht gespeichert werden.");

        doc.Options.CompressContentStreams = true;
        doc.Options.NoCompression = false;
        // An existing Creator is kept. Only an empty one is filled.
        if (string.IsNullOrEmpty(doc.Info.Creator))
            doc.Info.Creator = Hersteller;

        Aufraeumen(doc);

        using var ms = new MemoryStream();
        // closeStream false keeps ms open for ToArray.
        doc.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    /// Entfernt /Metadata aus dem Katalog und alle Objekte, die weder vom Katalog
    /// noch von den Dokument-Infos aus erreichbar sind. Liefert die Anzahl entfernter Objekte.
    internal static int Aufraeumen(PdfDocument doc)
    {
        // /Metadata is dropped before the walk, so its stream, and anything only it points to,
        // counts as unreachable and is removed.
        doc.Internals.Catalog.Elements.Remove("/Metadata");

        // The identity comparer counts two objects with equal content separately. The roots are
        // added themselves so they stay whatever the closure returns.
        var erreichbar = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance) { doc.Internals.Catalog, doc.Info };
        foreach (var wurzel in new PdfObject[] { doc.Internals.Catalog, doc.Info })
            foreach (var o in doc.Internals.GetClosure(wurzel))
                erreichbar.Add(o);

        var entfernt = 0;
        foreach (var o in doc.Internals.GetAllObjects())
            if (!erreichbar.Contains(o))
            {
                doc.Internals.RemoveObject(o);
                entfernt++;
            }
        return entfernt;
    }

    /// Löst einen "R"-Verweis auf, sonst gibt er den Wert selber zurück.
    public static PdfItem? Aufloesen(PdfItem? i) => i is PdfReference r ? r.Value : i;

    /// Wörterbuch, egal ob direkt oder als Verweis.
    public static PdfDictionary? Woerterbuch(PdfItem? i) => Aufloesen(i) as PdfDictionary;

    /// Liste, egal ob direkt oder als Verweis.
    public static PdfArray? Feld(PdfItem? i) => Aufloesen(i) as PdfArray;

    /// Zahl, egal ob Ganzzahl oder Kommazahl — PDF kennt beides.
    public static double Zahl(PdfItem? i, double sonst = 0) => Aufloesen(i) switch
    {
        PdfInteger     a => a.Value,
        PdfReal        b => b.Value,
        PdfLongInteger c => c.Value,
        PdfIntegerObject d => d.Value,
        PdfRealObject  e => e.Value,
        _ => sonst,
    };

    /// Der Wert eines PDF-Namens, z. B. "/Helv". Null, wenn es kein Name ist.
    public static string? NameVon(PdfItem? i) => Aufloesen(i) is PdfName n ? n.Value : null;

    // -------------------------------------------------------- Inhalt lesen

    /// Der Inhalt einer Seite als ein einziger Strom, Stück für Stück
    /// aneinandergehängt — so wie PDF ihn auch sieht.
    public static byte[] SeitenInhalt(PdfPage seite)
    {
        using var ms = new MemoryStream();
        foreach (var strom in InhaltsStroeme(seite))
        {
            // UnfilteredValue gives the decoded bytes. A stream without data still adds its
            // newline.
            var daten = strom.Stream?.UnfilteredValue ?? Array.Empty<byte>();
            ms.Write(daten);
            ms.WriteByte((byte)'\n');   // sonst kleben Befehle am selben Wort fest
        }
        return ms.ToArray();
    }

    /// Die Ströme einer Seite kommen einzeln oder als Liste — hier einheitlich.
    public static IEnumerable<PdfDictionary> InhaltsStroeme(PdfPage seite)
    {
        // If /Contents is missing, nothing is yielded. Array entries that aren't dictionaries are
        // skipped.
        var c = Aufloesen(seite.Elements["/Contents"]);
        if (c is PdfDictionary d)
            yield return d;
        else if (c is PdfArray list)
            foreach (var item in list.Elements)
            {
                var sub = Aufloesen(item);
                if (sub is PdfDictionary sd)
                    yield return sd;
            }
    }

    /// Ersetzt den ganzen Inhalt der Seite durch einen einzigen neuen Strom.
    public static void InhaltErsetzen(PdfPage seite, byte[] inhalt)
    {
        // The old content streams stay in the document until Aufraeumen drops them on save, unless
        // something else still refers to them.
        var strom = NeuerStrom(seite.Owner, inhalt, true);
        seite.Elements["/Contents"] = strom.Reference;
    }

    /// Ein Strom-Objekt anlegen und dem Dokument bekanntmachen. Komprimieren
    /// wird hier gleich mit erledigt — solche Ströme brauchen keine passende
    /// Dokument-Einstellung, sie bringen ihren Filter selber mit.
    public static PdfDictionary NeuerStrom(PdfDocument doc, byte[] daten, bool komprimieren)
    {
        var s = new PdfDictionary(doc);
        if (komprimieren)
        {
            // ZLibStream writes the zlib header and checksum that /FlateDecode expects, so the
            // filter entry matches the data.
            s.CreateStream(Flate(daten));
            s.Elements["/Filter"] = new PdfName("/FlateDecode");
        }
        else
            s.CreateStream(daten);
        // Registering the object gives it a reference, which callers use right away.
        doc.Internals.AddObject(s);
        return s;
    }

    // -------------------------------------------------------- Kompression

    /// zlib-Kompression mit höchster Stufe.
    public static byte[] Flate(byte[] daten)
    {
        using var ziel = new MemoryStream();
        // leaveOpen keeps ziel readable. Disposing the compressor writes the final block, so
        // ToArray must come after this using.
        using (var komp = new ZLibStream(ziel, CompressionLevel.Optimal, leaveOpen: true))
            komp.Write(daten);
        return ziel.ToArray();
    }

    /// <summary>
    /// The reverse of Flate. Input that isn't zlib data makes ZLibStream throw
    /// InvalidDataException.
    /// </summary>
    public static byte[] Entflate(byte[] daten)
    {
        using var quelle = new MemoryStream(daten);
        using var z = new ZLibStream(quelle, CompressionMode.Decompress);
        using var aus = new MemoryStream();
        z.CopyTo(aus);
        return aus.ToArray();
    }

    /// Die Ressourcen DIESER Seite — aus einem geteilten Verweis wird ein eigener,
    /// damit Hinzugefügtes nicht auf der Vorlagen-Seite landet.
    public static PdfDictionary EigeneRessourcen(PdfPage seite)
    {
        var r = Woerterbuch(seite.Elements["/Resources"]);
        // Every call builds a fresh dictionary. Entries are copied shallowly, so subtables held by
        // reference stay shared, which is why EigenesUnter exists. A page without /Resources gets
        // an empty dictionary.
        var neu = new PdfDictionary(seite.Owner);
        if (r is not null)
            foreach (var k in r.Elements.Keys)
                neu.Elements[k] = r.Elements[k];
        seite.Elements["/Resources"] = neu;
        return neu;
    }

    /// Eigene Untertabelle (/Font, /XObject, /ExtGState) — gleiche Gründe wie oben.
    public static PdfDictionary EigenesUnter(PdfDocument doc, PdfDictionary ressourcen, string schluessel)
    {
        var u = Woerterbuch(ressourcen.Elements[schluessel]);
        var neu = new PdfDictionary(doc);
        if (u is not null)
            foreach (var k in u.Elements.Keys)
                neu.Elements[k] = u.Elements[k];
        ressourcen.Elements[schluessel] = neu;
        return neu;
    }

    /// Ein Name, der im Wörterbuch noch nicht belegt ist ("/EGHelv1", "/EGHelv2", …).
    public static string FreierName(PdfDictionary? unter, string vorsilbe)
    {
        // This returns the first gap. If /EGHelv1 and /EGHelv3 are taken, the result is /EGHelv2.
        // With no dictionary the result is always the number 1.
        for (var n = 1; ; n++)
        {
            var name = $"/{vorsilbe}{n}";
            if (unter is null || !unter.Elements.ContainsKey(name)) return name;
        }
    }

    // ----------------------------------------------- fremden Inhalt anhängen

    /// Hängt Inhalt NACH dem bestehenden Seiteninhalt an. Beim ersten Anhängen
    /// wird der Bestand in q/Q gekapselt und die Seite mit /EGInhaltGekapselt
    /// markiert; danach kommt nur noch der eigene Block in q/Q dazu.
    public static void InhaltAnhaengen(PdfPage seite, string inhalt)
    {
        var doc = seite.Owner;
        var strome = new PdfArray(doc);
        var bestand = seite.Elements["/Contents"];
        // The marker is a page entry, so it is saved with the file and still holds when the
        // document is reopened.
        var gekapselt = seite.Elements.ContainsKey(Gekapselt);

        // The opening "q" is written only on the first append. The marker set at the end then
        // stops another "q", so the "Q" at the start of the first own block closes it, and q/Q
        // stay balanced however often this runs.
        if (!gekapselt)
            strome.Elements.Add(NeuerStrom(doc, Encoding.ASCII.GetBytes("q\n"), komprimieren: false).Reference);

        // A single reference to a stream is kept as it is, so the existing stream object is reused
        // and not duplicated. An array's entries, direct or behind a reference, are moved into the
        // new array one by one.
        if (bestand is PdfReference { Value: not PdfArray } r)
            strome.Elements.Add(r);
        else if (Aufloesen(bestand) is PdfArray al)
            foreach (var x in al.Elements) strome.Elements.Add(x);
        else if (bestand is PdfDictionary sd)
        {
            // A direct stream dictionary is registered first, because entries of a /Contents array
            // are references to streams.
            doc.Internals.AddObject(sd);
            strome.Elements.Add(sd.Reference);
        }

        // Bestand schliessen (nur beim ersten Mal) und den eigenen Block in q/Q setzen,
        // damit er den Grafikzustand der Seite nicht verändert.
        var rand = (gekapselt ? "" : "Q\n") + "q\n" + inhalt + "\nQ\n";
        // For inhalt "0 0 m", the first append writes "Q\nq\n0 0 m\nQ\n" and later appends write
        // "q\n0 0 m\nQ\n". Latin-1 gives one byte per character up to U+00FF, so text should
        // already be in the byte form it needs.
        strome.Elements.Add(NeuerStrom(doc, Encoding.Latin1.GetBytes(rand), true).Reference);

        seite.Elements["/Contents"] = strome;
        seite.Elements[Gekapselt] = new PdfBoolean(true);
    }

    /// Encoding, das wirklich WinAnsi ist: 0–127 und 160–255 sind bytegleich mit
    /// Latin-1, aber Zeichen wie € (0x80) und „ (0x84) brauchen die 1252-Codepage.
    public static readonly Encoding WinAnsi = CodePagesEncodingProvider.Instance.GetEncoding(1252,
        encoderFallback: new EncoderReplacementFallback("?"),
        decoderFallback: new DecoderReplacementFallback("?"))!;

    // ----------------------------------------------- Schrift & Grafikzustand

    /// Meldet die Standardschrift Helvetica unter /Font der Seite an und liefert
    /// ihren Ressourcennamen. Eine schon angemeldete eigene Helvetica wird wiederverwendet.
    public static string HelveticaAnmelden(PdfPage seite)
    {
        var ressourcen = RessourcenZumAnhaengen(seite);
        var fonts = Woerterbuch(ressourcen.Elements["/Font"]);
        if (fonts is null)
        {
            fonts = new PdfDictionary(seite.Owner);
            ressourcen.Elements["/Font"] = fonts;
        }
        foreach (var name in fonts.Elements.Keys)
        {
            // Only names with the own prefix are checked, so a Helvetica the file already had
            // under another name is never reused.
            if (!name.StartsWith("/EGHelv")) continue;
            var schrift = Woerterbuch(fonts.Elements[name]);
            if (schrift is not null && NameVon(schrift.Elements["/BaseFont"]) == "/Helvetica")
                return name;
        }
        var freiName = FreierName(fonts, "EGHelv");
        fonts.Elements[freiName] = HelveticaSchrift(seite.Owner).Reference;
        return freiName;
    }

    /// Standardschrift Helvetica, WinAnsi-kodiert — dieselbe wie ein normales PDF sie bringt.
    public static PdfDictionary HelveticaSchrift(PdfDocument doc)
    {
        var s = new PdfDictionary(doc);
        s.Elements["/Type"] = new PdfName("/Font");
        s.Elements["/Subtype"] = new PdfName("/Type1");
        s.Elements["/BaseFont"] = new PdfName("/Helvetica");
        s.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        doc.Internals.AddObject(s);
        return s;
    }

    /// Grafikzustand-Ressource anlegen: Deckkraft (/ca, /CA) und Mischmodus (/BM).
    public static string GrafikzustandAnmelden(PdfPage seite, double deckkraft, string? mischmodus)
    {
        var ressourcen = RessourcenZumAnhaengen(seite);
        var gs = Woerterbuch(ressourcen.Elements["/ExtGState"]);
        if (gs is null)
        {
            gs = new PdfDictionary(seite.Owner);
            ressourcen.Elements["/ExtGState"] = gs;
        }
        // No reuse here: each call adds a new name and a new ExtGState, even for the same values.
        var name = FreierName(gs, "EGgs");
        var d = new PdfDictionary(seite.Owner);
        d.Elements["/Type"] = new PdfName("/ExtGState");
        // The value is written as given. PDF reads /ca and /CA as 0.0 to 1.0.
        d.Elements["/ca"] = new PdfReal(deckkraft);
        d.Elements["/CA"] = new PdfReal(deckkraft);
        // Pass the mode without a slash. "Multiply" becomes /Multiply.
        if (mischmodus is not null) d.Elements["/BM"] = new PdfName("/" + mischmodus);
        seite.Owner.Internals.AddObject(d);
        gs.Elements[name] = d.Reference;
        return name;
    }

    /// Eine XObject-Ressource (/XObject) anlegen — richtet sich im Ressourcen-Wörterbuch
    /// der Seite ein und liefert den vergebenen Namen.
    public static string XObjectAnmelden(PdfPage seite, PdfDictionary xobjekt, string vorsilbe)
    {
        var ressourcen = RessourcenZumAnhaengen(seite);
        var xo = Woerterbuch(ressourcen.Elements["/XObject"]);
        if (xo is null)
        {
            xo = new PdfDictionary(seite.Owner);
            ressourcen.Elements["/XObject"] = xo;
        }
        var name = FreierName(xo, vorsilbe);
        // xobjekt must already be registered in the document, or it has no reference to point to.
        xo.Elements[name] = xobjekt.Reference;
        return name;
    }

    /// Die eigenen Ressourcen DER SEITE, und dazu eigene Kopien der
    /// vorhandenen Untertabellen.
    private static PdfDictionary RessourcenZumAnhaengen(PdfPage seite)
    {
        var r = EigeneRessourcen(seite);
        // Only subtables that exist are copied. The callers create missing ones themselves.
        foreach (var unter in new[] { "/Font", "/ExtGState", "/XObject" })
            if (r.Elements.ContainsKey(unter)) EigenesUnter(seite.Owner, r, unter);
        return r;
    }
}
