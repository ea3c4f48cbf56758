namespace DraveRa.Kern.Chat;

/// <summary>Ergebnis eines Werkzeug-Aufrufs: Text + optionale PNG-Bytes.</summary>
public sealed record WerkzeugErgebnis(
    string Text,
    byte[]? Png = null,
    bool Fehler = false);

/// <summary>Der Stand, auf dem die Werkzeuge arbeiten: das PDF und sein Verlauf.</summary>
public interface IArbeitsstand
{
    /// <summary>Das PDF, wie es gerade ist.</summary>
    byte[] Pdf { get; }

    /// <summary>Der Name der Datei, für die Antworten.</summary>
    string Dateiname { get; }

    /// <summary>Übernimmt eine Änderung als einen Schritt, der sich zurücknehmen lässt.</summary>
    void Aendern(string beschreibung, byte[] neu);

    /// <summary>Nimmt die letzte Änderung zurück; false, wenn es keine gibt.</summary>
    bool Zurueck();
}
