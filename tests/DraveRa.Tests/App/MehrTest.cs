/*
 * Exercises the cards of the Mehr menu (page labels, watermark, password, properties, bookmarks,
 * attachments, clean-up, compare and export), turning images into a PDF, notices for features this
 * system lacks, the About window, and the Claude and Pro gating. Everything goes through HauptVm
 * commands rather than the window. Most tests open a three-page sample, queue answers for the fake
 * file dialogs before the command that will take them, and run commands with Umgebung.Tun or poll
 * with Umgebung.Warten. The resulting bytes are then read back with Kern or PdfSharp helpers. The
 * last two tests use a local Lizenzserver to check refused activation and a refused chat.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DraveRa.App.Ansichten;
using DraveRa.App.Chat;
using DraveRa.Kern.Chat;
using DraveRa.Kern.Pdfium;
using DraveRa.Kern.Pro;
using DraveRa.Stubs;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace DraveRa.Tests.App;

/// <summary>Das Mehr-Menü, seine Karten, Claude und Pro, über HauptVm wie das Fenster sie bindet.</summary>
public class MehrTest
{
    /// <summary>
    /// Each page of this shared sample has distinct text, so a check can tell which page a change
    /// landed on. None of the three texts contains a K or an M.
    /// </summary>
    private static readonly byte[] Drei = Kern.Probe.Pdf("Erste Seite", "Zweite Seite", "Dritte Seite");

    /// <summary>
    /// Opens the given PDF, or the three-page sample, as probe.pdf in a fresh Umgebung. The caller
    /// disposes it.
    /// </summary>
    private static async Task<Umgebung> Offen(byte[]? pdf = null)
    {
        var u = new Umgebung();
        await u.Oeffnen(pdf ?? Drei);
        return u;
    }

    [AvaloniaFact]
    public async Task Seitenzahlen_nur_auf_gewaehlten_Seiten_oben_rechts()
    {
        using var u = await Offen();
        u.Vm.MehrZeigen.Execute("Beschriften");
        Assert.True(u.Vm.BeschriftenOffen);
        u.Vm.Beschriftung = "Blatt {n}";
        u.Vm.OrtWahl = "Oben rechts";
        u.Vm.NurGewaehlte = true;
        // Only page index 1 is selected, so with NurGewaehlte set the label goes on the second
        // page alone. The assertions expect "Blatt 1" there and no label on the first page.
        u.Vm.SeiteAnklicken(1, false, false);
        await u.Tun(u.Vm.BeschriftenAnwenden);
        Assert.False(u.Vm.BeschriftenOffen);
        var texte = u.Texte();
        Assert.DoesNotContain("Blatt", texte[0]);
        Assert.Contains("Blatt 1", texte[1]);
        var (_, feld) = Textsuche.Finden(u.Vm.Dok!.Daten, "Blatt 1").Single();
        // In Textsuche's box, top right is read as X beyond 400 and Y under 60.
        Assert.True(feld.X > 400 && feld.Y < 60, feld.ToString());
    }

    [AvaloniaFact]
    public async Task Wasserzeichen_schraeg_oder_waagrecht()
    {
        using var u = await Offen();
        u.Vm.MehrZeigen.Execute("Wasserzeichen");
        u.Vm.WasserzeichenText = "KOPIE";
        await u.Tun(u.Vm.WasserzeichenAnwenden);
        // Applying closes the card, as the first test shows, so it is opened again before the
        // second, horizontal watermark.
        u.Vm.MehrZeigen.Execute("Wasserzeichen");
        u.Vm.WasserzeichenText = "MUSTER";
        u.Vm.Diagonal = false;
        await u.Tun(u.Vm.WasserzeichenAnwenden);

        using var doc = PdfiumDokument.Oeffnen(u.Vm.Dok!.Daten);
        // On the third page the first K can only come from KOPIE and the first M only from MUSTER.
        // The angle is compared to one decimal place: the diagonal mark must be off zero and the
        // horizontal one on it.
        var zeichen = doc.Details(2);
        Assert.NotEqual(0, zeichen.First(z => z.Unicode == 'K').Winkel, 1);
        Assert.Equal(0, zeichen.First(z => z.Unicode == 'M').Winkel, 1);
    }

    [AvaloniaFact]
    public async Task Passwort_setzen_nur_lesen_und_entfernen()
    {
        using var u = await Offen();
        u.Vm.MehrZeigen.Execute("Passwort");
        // Three characters are refused with a hint before any password is set.
        u.Vm.Passwort1 = u.Vm.Passwort2 = "abc";
        u.Vm.PasswortSetzen.Execute(null);
        Assert.Equal("Das Passwort braucht mindestens 4 Zeichen.", u.Vm.Hinweis);
        u.Vm.Passwort1 = u.Vm.Passwort2 = "abcd";
        u.Vm.NurLesen = true;
        u.Vm.PasswortSetzen.Execute(null);
        Assert.True(u.Vm.HatPasswort);

        var ziel = Path.Combine(u.Ordner, "zu.pdf");
        // The fake save dialog dequeues this path, so it must be queued before Speichern runs.
        u.Dateien.Ziele.Enqueue(ziel);
        u.Vm.Speichern.Execute(null);
        await Umgebung.Warten(() => File.Exists(ziel));
        Assert.True(Schutz.IstVerschluesselt(File.ReadAllBytes(ziel)));
        // PdfSharp opens the file with the same password, and read-only shows up as printing not
        // being permitted.
        using (var doc = PdfReader.Open(ziel, "abcd", PdfDocumentOpenMode.Import))
            Assert.False(doc.SecuritySettings.PermitPrint);

        u.Vm.MehrZeigen.Execute("Passwort");
        u.Vm.PasswortEntfernen.Execute(null);
        // No target is queued this time, so this save must write back to zu.pdf without asking.
        // Otherwise Dequeue on the empty queue would throw.
        u.Vm.Speichern.Execute(null);
        await Umgebung.Warten(() => !Schutz.BrauchtPasswort(File.ReadAllBytes(ziel)));
    }

    [AvaloniaFact]
    public async Task Eigenschaften_lesen_und_speichern()
    {
        // The two empty strings leave the remaining properties blank; only title and author are
        // set.
        using var u = await Offen(Dokument.EigenschaftenSetzen(Drei, "Vertrag", "Anna", "", ""));
        u.Vm.MehrZeigen.Execute("Eigenschaften");
        Assert.Equal(("Vertrag", "Anna"), (u.Vm.ETitel, u.Vm.EAutor));
        Assert.Contains("3 Seiten", u.Vm.EInfo);
        u.Vm.EThema = "Miete";
        await u.Tun(u.Vm.EigenschaftenSpeichern);
        var e = Dokument.EigenschaftenLesen(u.Vm.Dok!.Daten);
        Assert.Equal(("Vertrag", "Anna", "Miete"), (e.Titel, e.Autor, e.Thema));
    }

    [AvaloniaFact]
    public async Task Lesezeichen_auflisten_anspringen_setzen_umbenennen_loeschen()
    {
        // Bookmarks point at page indices 0 and 2.
        using var u = await Offen(Dokument.LesezeichenSetzen(Drei, [new Lesezeichen("Anfang", 0), new Lesezeichen("Schluss", 2)]));
        u.Vm.MehrZeigen.Execute("Lesezeichen");
        Assert.Equal(["Anfang", "Schluss"], u.Vm.LesezeichenListe.Select(l => l.Titel));
        u.Vm.LesezeichenListe[1].Gehen.Execute(null);
        Assert.Equal(2, u.Vm.AktuelleSeite);

        u.Vm.SeiteZurueck.Execute(null);
        // After stepping back to page 1, the new bookmark is expected at list index 1. It is
        // renamed to Mitte, and Anfang is deleted, so the saved list is Mitte on page 1 and
        // Schluss on page 2.
        u.Vm.LesezeichenHier.Execute(null);
        u.Vm.LesezeichenListe[1].Titel = "Mitte";
        u.Vm.LesezeichenListe[0].Loeschen.Execute(null);
        await u.Tun(u.Vm.LesezeichenSpeichern);
        Assert.Equal([new Lesezeichen("Mitte", 1), new Lesezeichen("Schluss", 2)], Dokument.LesezeichenLesen(u.Vm.Dok!.Daten));
    }

    [AvaloniaFact]
    public async Task Anhaenge_hinzufuegen_speichern_entfernen()
    {
        using var u = await Offen();
        u.Vm.MehrZeigen.Execute("Anhaenge");
        Assert.True(u.Vm.OhneAnhaenge);
        // The attachment picker takes its answer from the Ziele queue, here the path of a small
        // CSV written into the test folder.
        u.Dateien.Ziele.Enqueue(u.Datei("tabelle.csv", "a;b\n1;2\n"u8.ToArray()));
        await u.Tun(u.Vm.AnhangHinzufuegen);
        var anhang = Assert.Single(u.Vm.AnhangListe);
        Assert.Equal("tabelle.csv", anhang.Name);

        var kopie = Path.Combine(u.Ordner, "kopie.csv");
        u.Dateien.Ziele.Enqueue(kopie);
        // Saving the attachment dequeues the copy path queued just above.
        anhang.Speichern.Execute(null);
        await Umgebung.Warten(() => File.Exists(kopie) && u.Vm.Frei);
        Assert.Equal("a;b\n1;2\n", File.ReadAllText(kopie));

        anhang.Entfernen.Execute(null);
        await Umgebung.Warten(() => u.Vm.OhneAnhaenge && u.Vm.Frei);
        Assert.Empty(Dokument.AnhaengeLesen(u.Vm.Dok!.Daten));
    }

    [AvaloniaFact]
    public async Task Bereinigen_entfernt_jede_Art()
    {
        // Builds a PDF holding every removable kind: document properties, an attachment, a note, a
        // bookmark, and a JavaScript OpenAction put into the catalog with PdfSharp.
        var pdf = Dokument.EigenschaftenSetzen(Drei, "Geheim", "Anna", "", "");
        pdf = Dokument.AnhangHinzufuegen(pdf, "a.txt", [1, 2, 3]);
        pdf = Notizen.Setzen(pdf, 0, 100, 100, "Kommentar");
        pdf = Dokument.LesezeichenSetzen(pdf, [new Lesezeichen("Anfang", 0)]);
        using (var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify))
        {
            var skript = new PdfDictionary(doc);
            skript.Elements["/S"] = new PdfName("/JavaScript");
            skript.Elements["/JS"] = new PdfString("app.alert(1)");
            doc.Internals.Catalog.Elements["/OpenAction"] = skript;
            pdf = PdfHilfe.Speichern(doc);
        }
        using var u = await Offen(pdf);
        u.Vm.MehrZeigen.Execute("Bereinigen");
        // Only comments and bookmarks are switched on here. The expected message also lists
        // document data, scripts and attachments, which are removed without being set.
        u.Vm.BKommentare = u.Vm.BLesezeichen = true;
        await u.Tun(u.Vm.BereinigenAnwenden);
        // The counts in parentheses are the single OpenAction and the single note added above.
        Assert.Equal("Entfernt: Dokumentangaben (Titel, Autor, Programm, Datum), Skripte und automatische Aktionen (1), "
            + "Anhänge, Kommentare (1), Lesezeichen. Jetzt speichern.", u.Vm.Hinweis);
        var daten = u.Vm.Dok!.Daten;
        Assert.Equal("", Dokument.EigenschaftenLesen(daten).Titel);
        Assert.Empty(Dokument.AnhaengeLesen(daten));
        Assert.Empty(Notizen.Lesen(daten, 0));
        Assert.Empty(Dokument.LesezeichenLesen(daten));
    }

    [AvaloniaFact]
    public async Task Vergleichen_listet_Hinzugekommenes_und_Entfallenes()
    {
        using var u = await Offen(Kern.Probe.Pdf("Der Preis ist neu"));
        // The comparison file comes from the Pdfs queue, which the fake PDF picker dequeues.
        u.Dateien.Pdfs.Enqueue([u.Datei("alt.pdf", Kern.Probe.Pdf("Der Preis ist alt"))]);
        u.Vm.Vergleichen.Execute(null);
        await Umgebung.Warten(() => u.Vm.VergleichOffen);
        // The expected list marks the word only in alt.pdf with the first sign and the word only
        // in the open file with the plus.
        Assert.Equal([("−", "alt"), ("+", "neu")], u.Vm.Unterschiede.Select(x => (x.Zeichen, x.Text)));
        Assert.StartsWith("2 Unterschiede gegenüber «alt.pdf»", u.Vm.VergleichTitel);
    }

    [AvaloniaFact]
    public async Task Export_als_Bilder_Text_und_Word()
    {
        using var u = await Offen();
        var ordner = Directory.CreateDirectory(Path.Combine(u.Ordner, "export")).FullName;
        // The folder picker dequeues this directory. Each page image is named after the document
        // and a two-digit page number.
        u.Dateien.Ziele.Enqueue(ordner);
        await u.Tun(u.Vm.ExportBilder);
        using (var png = SKBitmap.Decode(Path.Combine(ordner, "probe Seite 03.png")))
            Assert.Equal(1240, png.Width);

        // The text target has no extension, and the file read back is text.txt.
        u.Dateien.Ziele.Enqueue(Path.Combine(ordner, "text"));
        await u.Tun(u.Vm.ExportText);
        Assert.Contains("Zweite Seite", File.ReadAllText(Path.Combine(ordner, "text.txt")));

        u.Dateien.Ziele.Enqueue(Path.Combine(ordner, "word.docx"));
        await u.Tun(u.Vm.ExportWord);
        // A .docx is a zip archive, and word/document.xml holds its body text.
        using var zip = ZipFile.OpenRead(Path.Combine(ordner, "word.docx"));
        Assert.Contains("Dritte Seite", new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd());
    }

    [AvaloniaFact]
    public async Task Bilder_werden_ein_neues_PDF()
    {
        // No PDF is open here; the command starts a new document from the image.
        using var u = new Umgebung();
        using var bild = new SKBitmap(300, 150);
        bild.Erase(SKColors.Teal);
        u.Dateien.Bilder.Enqueue([u.Datei("foto.png", SKImage.FromBitmap(bild).Encode(SKEncodedImageFormat.Png, 100).ToArray())]);
        u.Vm.BilderZuPdf.Execute(null);
        await Umgebung.Warten(() => u.Vm.HatDokument && u.Vm.Frei);
        Assert.Equal("• foto.pdf", u.Vm.Titel);
        // The 300 by 150 pixel image yields a page of 144 by 72 points, keeping its 2:1 shape.
        Assert.Equal((144, 72), u.Vm.Dok!.Anzeige.Groesse(0));
    }

    [AvaloniaFact]
    public async Task Texterkennung_und_Drucken_melden_was_dieses_System_nicht_kann()
    {
        using var u = await Offen();
        // The expected messages assume a run off macOS on a system without printing.
        u.Vm.Texterkennen.Execute(null);
        Assert.Equal("Die Texterkennung mit Apple Vision läuft nur auf dem Mac.", u.Vm.Hinweis);
        u.Vm.Drucken_.Execute(null);
        Assert.Equal("Drucken geht auf diesem System nicht.", u.Vm.Hinweis);
        Assert.True(u.Vm.HinweisWarnung);
    }

    [AvaloniaFact]
    public void Ueber_zeigt_Fassung_und_Lizenzen()
    {
        // The About window is built without being shown, and its controls are looked up by name.
        var ueber = new UeberFenster();
        Assert.Equal("Version 1.0.0", ueber.FindControl<TextBlock>("Version")!.Text);
        var lizenzen = ueber.FindControl<SelectableTextBlock>("Lizenzen")!.Text!;
        Assert.Contains("PDFsharp 6.2.4", lizenzen);
        Assert.Contains("Apache License", lizenzen);
    }

    [AvaloniaFact]
    public async Task Claude_bleibt_ohne_Pro_gesperrt_und_die_Bruecke_oeffnet_die_Pro_Karte()
    {
        using var u = await Offen();
        u.Vm.WerkzeugWaehlen.Execute("Claude");
        Assert.True(u.Vm.ClaudeGesperrt);
        Assert.False(u.Vm.ClaudeOffen);
        u.Vm.ChatEingabe = "Fasse zusammen";
        // Even with input typed, sending stays disabled while Claude is locked.
        Assert.False(u.Vm.ChatSenden.CanExecute(null));

        // Switching the bridge while locked opens the Pro card instead and leaves the bridge off.
        u.Vm.BrueckeSchalten.Execute(null);
        Assert.True(u.Vm.ProOffen);
        Assert.True(u.Vm.BrueckeAus);
    }

    [AvaloniaFact]
    public async Task In_Claude_Desktop_eintragen_und_den_Claude_Code_Befehl_kopieren()
    {
        using var u = await Offen();
        var vorher = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The Claude Desktop config is written under XDG_CONFIG_HOME, which points into the test
        // folder here. The variable is process-wide, so the finally block puts the old value back.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(u.Ordner, "config")).FullName);
        try
        {
            u.Vm.ClaudeDesktopEintragen.Execute(null);
            Assert.Equal("In Claude Desktop eintragen?", u.Vm.Frage!.Titel);
            // The answer at index 1 confirms the entry.
            u.Vm.Frage.Antworten[1].Befehl.Execute(null);
            await Umgebung.Warten(() => u.Vm.ClaudeDesktopEingetragen);
            var konfig = JsonNode.Parse(File.ReadAllText(Path.Combine(u.Ordner, "config", "Claude", "claude_desktop_config.json")))!;
            Assert.Equal(Environment.ProcessPath, konfig["mcpServers"]!["eifach-dravera"]!["command"]!.GetValue<string>());
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", vorher); }

        // The fake KopierenAsync records the copied text in Kopiert instead of using the
        // clipboard.
        await u.Tun(u.Vm.ClaudeCodeKopieren);
        Assert.Equal($"claude mcp add eifach-dravera -- \"{Environment.ProcessPath}\" --mcp", u.Dateien.Kopiert);
    }

    [AvaloniaFact]
    public async Task Pro_Karte_Preise_abgelehnte_Lizenznummer_und_Abmelden()
    {
        using var server = new Lizenzserver();
        using var u = await Offen();
        // ProFuerTest swaps in a ProVerwaltung and a chat address that both point at the local
        // server.
        u.Vm.ProFuerTest(new ProVerwaltung(Path.Combine(u.Ordner, "pro"), server: server.Adresse), server.Adresse + "/v1/pdf/claude");
        u.Vm.ProZeigen.Execute(null);
        Assert.True(u.Vm.ProOffen);
        Assert.Equal(("CHF 9.90 pro Monat", "CHF 39.90 pro Monat"), (u.Vm.PreisPro, u.Vm.PreisUltra));

        // The server refuses this key, so the card reports the refusal and the status stays
        // Gratis.
        u.Vm.ProEingabe = "1234-5678";
        u.Vm.ProFreischalten.Execute(null);
        await Umgebung.Warten(() => !u.Vm.ProWartet && u.Vm.HatProMeldung);
        Assert.Equal("Der Lizenzserver hat die Freischaltung abgelehnt.", u.Vm.ProMeldung);
        Assert.False(u.Vm.ProAktiv);
        Assert.Equal("Gratis", u.Vm.ProStatus);

        u.Vm.ProAbmelden.Execute(null);
        Assert.Equal("Pro auf diesem Computer abgemeldet.", u.Vm.Hinweis);
    }

    [AvaloniaFact]
    public async Task Lizenz_und_Chat_werden_vom_Server_abgelehnt()
    {
        using var server = new Lizenzserver();
        var pro = new ProVerwaltung(Directory.CreateTempSubdirectory("dravera-pro-").FullName, server: server.Adresse);
        // The refusal surfaces as a ProFehler carrying the HTTP status and the server's code.
        var fehler = await Assert.ThrowsAsync<ProFehler>(() => pro.Aktivieren("abc123"));
        Assert.Equal((403, "lizenz-unbekannt"), (fehler.Status, fehler.Code));
        // Fetching after a failed activation returns false and leaves Daten null.
        Assert.False(await pro.Abholen("kennung"));
        Assert.Null(pro.Daten);

        // Senden takes the message, a tool callback that answers with an empty result, an update
        // callback that ignores its argument, and a token.
        var chat = new ClaudeChat("abc123", server.Adresse + "/v1/pdf/claude");
        var chatFehler = await Assert.ThrowsAsync<ChatFehler>(() => chat.Senden("Hallo",
            (_, _) => Task.FromResult(new WerkzeugErgebnis("")), _ => { }, CancellationToken.None));
        // The server's code is turned into this German message.
        Assert.Equal("Diese Lizenz kennt der Server nicht. Prüf den Schlüssel unter Pro.", chatFehler.Message);

        // A stopped request leaves no unanswered text to go out again with the next one.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => chat.Senden("Hallo",
            (_, _) => Task.FromResult(new WerkzeugErgebnis("")), _ => { }, new CancellationToken(true)));
        // The private history is read by reflection. An empty list shows that neither the refused
        // call nor the cancelled one left its Hallo behind.
        Assert.Empty((System.Collections.IList)typeof(ClaudeChat).GetField("_verlauf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(chat)!);
    }
}
