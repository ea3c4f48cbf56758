using Avalonia.Media.Imaging;
using SkiaSharp;

namespace DraveRa.App.Modelle;

/// <summary>Eine Antwort der Frage-Karte - Haupt markiert die erste Antwort.</summary>
public sealed record Antwort(string Text, Befehl Befehl, bool Haupt);

/// <summary>Eine Frage mit ihren Antworten fuer die Frage-Karte.</summary>
public sealed class FrageVm
{
    public string Titel { get; }
    public string Text { get; }
    public IReadOnlyList<Antwort> Antworten { get; }

    /// <summary>Die Antworten stehen rueckwaerts, so dass die Haupt-Antwort zuletzt steht. Gibt es mehr als eine, meldet die letzte -1.</summary>
    public FrageVm(string titel, string text, string[] antworten, Action<int> fertig)
    {
        Titel = titel;
        Text = text;
        // Index and Haupt come from the original order, before Reverse: ["Ja", "Nein",
        // "Abbrechen"] shows Abbrechen, Nein, Ja, reporting -1, 1, 0, with Ja as Haupt.
        Antworten = antworten.Select((a, i) => new Antwort(
            a,
            new Befehl(() => fertig(i == antworten.Length - 1 && antworten.Length > 1 ? -1 : i)),
            i == 0)).Reverse().ToList();
    }
}

/// <summary>Eine Seite in der Seiten-Leiste.</summary>
public sealed class SeiteVm : Beobachtbar
{
    /// <summary>Die Breite der Seitenspalte in der Leiste - das Vorschaubild fuellt sie ganz aus, seine Hoehe folgt dem Seiten-Verhaeltnis.</summary>
    public const double Breite = 128;

    /// <summary>
    /// Setting Index notifies nothing; call NummerNeu afterwards so Nummer is refreshed.
    /// </summary>
    public int Index { get; set; }
    public string Nummer => (Index + 1).ToString();

    private Bitmap? _bild;
    public Bitmap? Bild { get => _bild; set => Setze(ref _bild, value); }

    private bool _gewaehlt;
    public bool Gewaehlt { get => _gewaehlt; set => Setze(ref _gewaehlt, value); }

    private bool _aktuell;
    public bool Aktuell { get => _aktuell; set => Setze(ref _aktuell, value); }

    private bool _marke;
    public bool Marke { get => _marke; set => Setze(ref _marke, value); }

    private bool _markeDanach;
    public bool MarkeDanach { get => _markeDanach; set => Setze(ref _markeDanach, value); }

    // Hoehe / Breite der Seite - das Thumbnail folgt ihm und fuellt seine Spalte der Leiste.
    private double _verhaeltnis = 1.414;
    public double Verhaeltnis
    {
        get => _verhaeltnis;
        // BildHoehe derives from the ratio, so it is announced as well.
        set { if (Setze(ref _verhaeltnis, value)) { Geaendert(nameof(BildHoehe)); } }
    }

    /// <summary>
    /// With the default ratio: 128 * 1.414 = 180.99, rounded to 181.
    /// </summary>
    public double BildHoehe => Math.Round(Breite * Verhaeltnis);

    // Meldet die Nummer neu, wenn sich der Index geaendert hat.
    public void NummerNeu() => Geaendert(nameof(Nummer));
}

/// <summary>Ein Balken in der Uebersicht.</summary>
public sealed record BalkenVm(int Seite, Kern.Rechteck Stelle)
{
    public string Text => $"Seite {Seite + 1}";
}

/// <summary>Eine Notiz als Zeile in einer Liste.</summary>
public sealed class NotizVm
{
    public required Kern.Notiz Notiz { get; init; }
    public string Text => Notiz.Text;
    public required Befehl Loeschen { get; init; }
}

/// <summary>Eine waehlbare Farbe.</summary>
public sealed class FarbeVm : Beobachtbar
{
    public required string Name { get; init; }
    public required Kern.Farbe Farbe { get; init; }
    /// <summary>
    /// Channels in 0..1 are scaled and truncated, so 0.5 gives 127.
    /// </summary>
    public Avalonia.Media.IBrush Pinsel => new Avalonia.Media.SolidColorBrush(
        Avalonia.Media.Color.FromRgb((byte)(Farbe.R * 255), (byte)(Farbe.G * 255), (byte)(Farbe.B * 255)));
    private bool _gewaehlt;
    public bool Gewaehlt { get => _gewaehlt; set => Setze(ref _gewaehlt, value); }
    public Befehl? Waehlen { get; set; }
}

/// <summary>Eine Zeile in der Formular-Leiste - das Feld selbst steht in FormFeld.</summary>
public sealed class FeldVm : Beobachtbar
{
    public Kern.FormFeld Feld { get; }
    private string _wert;

    public FeldVm(Kern.FormFeld feld)
    {
        Feld = feld;
        _wert = feld.Wert;
    }

    public string Beschriftung => Feld.Beschriftung;
    public string SeiteText => $"Seite {Feld.Seite + 1}";

    public bool IstText => Feld.Art == Kern.FeldArt.Text;
    public bool IstMehrzeilig => Feld.Art == Kern.FeldArt.Text && Feld.Mehrzeilig;
    public bool IstEinzeilig => Feld.Art == Kern.FeldArt.Text && !Feld.Mehrzeilig;
    public bool IstAnkreuzen => Feld.Art == Kern.FeldArt.Ankreuzen;
    public bool IstAuswahl => Feld.Art is Kern.FeldArt.Auswahl or Kern.FeldArt.Liste or Kern.FeldArt.Optionen;
    public bool NurLesen => !Feld.Ausfuellbar;
    public IReadOnlyList<string> Optionen => Feld.Optionen;

    public string Wert
    {
        get => _wert;
        set
        {
            if (Setze(ref _wert, value))
            {
                Geaendert(nameof(Angekreuzt)); Geaendert(nameof(Gewaehlt)); Geaendert(nameof(IstGeaendert));
            }
        }
    }

    public bool Angekreuzt
    {
        // Empty and "Off" both count as unchecked; checking stores the first option, or "Yes" when
        // there are no options.
        get => _wert.Length > 0 && _wert != "Off";
        set => Wert = value ? Feld.Optionen.FirstOrDefault() ?? "Yes" : "Off";
    }

    public string? Gewaehlt
    {
        // A value outside Optionen shows as no selection; choosing null stores an empty value.
        get => Feld.Optionen.Contains(_wert) ? _wert : null;
        set => Wert = value ?? "";
    }

    /// <summary>
    /// Compared with the field's value at construction, so undoing an edit clears the flag.
    /// </summary>
    public bool IstGeaendert => _wert != Feld.Wert;
}

/// <summary>Dateigroessen in lesbarer Form.</summary>
public static class Groessen
{
    /// <summary>
    /// 1023 gives "1023 Bytes", 1500 gives "1 KB", 5242880 gives "5.0 MB"; the decimal separator
    /// follows the current culture.
    /// </summary>
    public static string Datei(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} Bytes",
        < 1024 * 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes / 1024.0 / 1024.0:0.0} MB",
    };
}

internal static class Bilder
{
    /// <summary>Ein Skia-Bild als Avalonia-Bild.</summary>
    public static Avalonia.Media.Imaging.Bitmap AlsAvalonia(SKBitmap b)
    {
        // Every alpha type other than Unpremul, opaque included, is passed as premultiplied.
        if (b.ColorType == SKColorType.Bgra8888)
        {
            return new Avalonia.Media.Imaging.Bitmap(
                Avalonia.Platform.PixelFormat.Bgra8888,
                b.AlphaType == SKAlphaType.Unpremul ? Avalonia.Platform.AlphaFormat.Unpremul : Avalonia.Platform.AlphaFormat.Premul,
                b.GetPixels(), new Avalonia.PixelSize(b.Width, b.Height), new Avalonia.Vector(96, 96), b.RowBytes);
        }
        if (b.ColorType == SKColorType.Rgba8888)
        {
            return new Avalonia.Media.Imaging.Bitmap(
                Avalonia.Platform.PixelFormat.Rgba8888,
                b.AlphaType == SKAlphaType.Unpremul ? Avalonia.Platform.AlphaFormat.Unpremul : Avalonia.Platform.AlphaFormat.Premul,
                b.GetPixels(), new Avalonia.PixelSize(b.Width, b.Height), new Avalonia.Vector(96, 96), b.RowBytes);
        }
        // Other colour types are converted first, so the recursive call takes the Bgra8888 branch.
        using var kopie = b.Copy(SKColorType.Bgra8888);
        return AlsAvalonia(kopie);
    }
}
