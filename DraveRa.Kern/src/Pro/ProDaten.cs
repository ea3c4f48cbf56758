namespace DraveRa.Kern.Pro;

/// <summary>Der signierte Inhalt eines Pro-Schlüssels.</summary>
public sealed record ProDaten(string Id, string Kunde, string Email, Stufe Stufe, DateOnly Ausgestellt, DateOnly GueltigBis);

/// <summary>Die Pro-Stufen, aufsteigend nach Preis.</summary>
public enum Stufe { Pro, Max, Ultra }
