namespace DraveRa.Kern;

/// <summary>Ein Lesezeichen im Dokument.</summary>
public sealed record Lesezeichen(string Titel, int Seite, int Ebene = 0);

/// <summary>Ein anklickbarer Bereich auf einer Seite — ein Link nach draußen oder zu einer Stelle im Dokument.</summary>
public sealed record Verweis(Rechteck Feld, string? Url, int? Ziel);

/// <summary>Angaben zum Dokument selbst.</summary>
public sealed record Eigenschaften(
    string? Titel, string? Autor, string? Thema, string? Stichwoerter,
    string? Ersteller, string? Hersteller, DateTime? Erstellt, DateTime? Geaendert);

/// <summary>Eine Datei, die zusätzlich zum Dokument angehängt ist.</summary>
public sealed record Anhang(string Name, byte[] Daten);

/// <summary>Was <see cref="Dokument.Bereinigen"/> entfernt; beliebig kombinierbar.</summary>
[Flags]
public enum Bereinigung
{
    Metadaten = 1,
    Skripte = 2,
    Anhaenge = 4,
    Kommentare = 8,
    Lesezeichen = 16,
}
