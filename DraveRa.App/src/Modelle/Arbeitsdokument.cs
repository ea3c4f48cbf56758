using DraveRa.Kern;
using DraveRa.Kern.Pdfium;

namespace DraveRa.App.Modelle;

/// <summary>
/// Ein geöffnetes PDF mit Rückgängig/Wiederholen. Die Dateien sind klein, darum werden
/// ganze Stände gehalten (Schnappschuss vor jeder Änderung).
/// </summary>
public sealed class Arbeitsdokument : IDisposable
{
    private const int MaxSchritte = 40;
    /// <summary>
    /// Upper limit for the summed size of all undo snapshots.
    /// </summary>
    private const long MaxBytes = 700_000_000;

    public byte[] Daten { get; private set; }
    public PdfiumDokument Anzeige { get; private set; }
    public string Name { get; private set; }

    /// <summary>Pfad, unter dem zuletzt gespeichert wurde; null, solange noch nicht gespeichert.</summary>
    public string? Ziel { get; private set; }
    public string? Ordner { get; }
    public bool Geaendert { get; private set; }

    /// <summary>Eingegebenes Nutzerpasswort, sobald die Datei verschlüsselt vorlag; beim Speichern
    /// wird die Datei damit wieder verschlüsselt, ohne erneute Abfrage.</summary>
    public string? Passwort { get; set; }
    /// <summary>Schreibgeschützt; gilt beim erneuten Verschlüsseln mit.</summary>
    public bool NurLesen { get; set; }

    /// <summary>Markiert das Dokument als geändert, ohne einen neuen Stand anzulegen.</summary>
    public void MarkiereGeaendert() => Geaendert = true;

    /// <summary>Stand zum Speichern; mit Passwort wieder verschlüsselt.</summary>
    public byte[] ZumSpeichern()
        => Passwort == null ? Daten : Schutz.Verschluesseln(Daten, Passwort, !NurLesen, !NurLesen);

    /// <summary>Steigt nach jeder Änderung; die Anzeige holt die Seiten neu, sobald sie sich hebt.</summary>
    public int Fassung { get; private set; }
    public int Seitenzahl { get; private set; }

    private readonly List<byte[]> _zurueck = new();
    private readonly List<byte[]> _vor = new();

    public Arbeitsdokument(byte[] daten, string name, string? ordner, bool geaendert)
    {
        // Opened before anything is assigned, so unreadable data throws without leaving a
        // half-built object.
        Anzeige = PdfiumDokument.Oeffnen(daten);
        Daten = daten;
        Name = name;
        Ordner = ordner;
        Geaendert = geaendert;
        Seitenzahl = Anzeige.Seitenzahl;
    }

    public bool KannZurueck => _zurueck.Count > 0;
    public bool KannVor => _vor.Count > 0;

    /// <summary>Merkt den aktuellen Stand für Rückgängig und übernimmt den neuen.</summary>
    public void Aendern(byte[] neu)
    {
        // The old state is pushed before Kuerzen so the limits count it. Any new edit discards the
        // redo states.
        _zurueck.Add(Daten);
        _vor.Clear();
        Kuerzen();
        Setzen(neu);
        Geaendert = true;
    }

    public void Zurueck()
    {
        if (_zurueck.Count == 0) return;
        // Undo and redo each move the current state onto the opposite stack, so they can alternate
        // without loss.
        _vor.Add(Daten);
        var stand = _zurueck[^1];
        _zurueck.RemoveAt(_zurueck.Count - 1);
        Setzen(stand);
        Geaendert = true;
    }

    public void Vor()
    {
        if (_vor.Count == 0) return;
        _zurueck.Add(Daten);
        var stand = _vor[^1];
        _vor.RemoveAt(_vor.Count - 1);
        Setzen(stand);
        Geaendert = true;
    }

    /// <summary>
    /// Saving keeps the undo and redo stacks.
    /// </summary>
    public void Gespeichert(string pfad) { Ziel = pfad; Name = Path.GetFileName(pfad); Geaendert = false; }

    private void Setzen(byte[] daten)
    {
        // The new document is opened before the old one is disposed; if opening throws, the
        // previous display stays intact.
        var neu = PdfiumDokument.Oeffnen(daten);
        var alt = Anzeige;
        Anzeige = neu;
        Daten = daten;
        Seitenzahl = neu.Seitenzahl;
        Fassung++;
        alt.Dispose();
    }

    private void Kuerzen()
    {
        // Oldest states go first. At least one step always stays, even if it alone exceeds
        // MaxBytes; with 41 entries, one is dropped.
        while (_zurueck.Count > MaxSchritte || _zurueck.Count > 1 && _zurueck.Sum(d => (long)d.Length) > MaxBytes)
            _zurueck.RemoveAt(0);
    }

    public void Dispose() => Anzeige.Dispose();
}
