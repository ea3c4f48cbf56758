namespace DraveRa.Kern.Chat;

/// <summary>Ergebnis eines Werkzeug-Aufrufs: Text + optionale PNG-Bytes.</summary>
public sealed record WerkzeugErgebnis(
    string Text,
    byte[]? Png = null,
    bool Fehler = false);
