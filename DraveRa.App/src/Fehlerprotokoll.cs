namespace DraveRa.App;

/// <summary>
/// Hält Programmfehler so fest, dass nach einem Absturz geholfen werden kann. Geschrieben wird
/// nur bei Fehlern, nichts wird geschickt. Die Datei liegt neben den anderen Daten des
/// Programms; ist noch kein Ordner festgelegt, landet der Eintrag im temporären Ordner -
/// das Protokoll selbst darf nie selbst einen Absturz auslösen.
/// </summary>
public static class Fehlerprotokoll
{
    private const string DateiName = "Fehler.log";
    /// <summary>
    /// Past this size the log is moved to ".alt", replacing the previous one, so at most two files
    /// exist.
    /// </summary>
    private const long MaxBytes = 1_000_000;
    private static readonly object Sperre = new();
    private static string? _datei;

    public static string? Datei => _datei;

    public static void Festlegen(string ordner)
    {
        lock (Sperre) _datei = Path.Combine(ordner, DateiName);
    }

    /// <summary>Meldet das Programm bei .NET für nicht behandelte Fehler an.</summary>
    public static void Anmelden()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Schreibe("Unbehandelt", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Schreibe("Hintergrundaufgabe", e.Exception);
            // The exception is marked as observed once it has been logged.
            e.SetObserved();
        };
    }

    public static void Schreibe(string wo, Exception e)
    {
        // The lock keeps the size check, rename and append together when handlers on several
        // threads write at once.
        lock (Sperre)
            try
            {
                // This fallback is used until Festlegen has been called.
                var datei = _datei ?? Path.Combine(Path.GetTempPath(), "EifachDraveRa-" + DateiName);
                if (File.Exists(datei) && new FileInfo(datei).Length > MaxBytes)
                    File.Move(datei, datei + ".alt", true);
                File.AppendAllText(datei,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{wo}] {e}\n\n", new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
