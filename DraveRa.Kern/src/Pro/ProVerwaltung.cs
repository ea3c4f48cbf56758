using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraveRa.Kern.Chat;

namespace DraveRa.Kern.Pro;

/// <summary>
/// Verwaltet den Pro-Schlüssel: prüft ihn, speichert ihn als <c>pro.json</c> im
/// Einstellungsordner und hält fest, ob ein Pro-Zugriff aktiv ist.
/// </summary>
public sealed class ProVerwaltung
{
    private readonly string _datei;
    private readonly ProPruefer _pruefer;
    private readonly HttpClient _http;
    private readonly Func<DateOnly> _heute;
    private readonly string _server;

    /// <summary>Der Lizenzserver.</summary>
    public const string Server = "https://lizenz.produkt.example";

    /// <summary>Die Kennung des Kundenportals aus dem Metadatenwert <c>Kundenportal</c> der
    /// gestarteten Assembly, sonst <c>null</c>.</summary>
    public static string? KundenportalLogin()
    {
        var eintrag = Assembly.GetEntryAssembly()?
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), inherit: false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == "Kundenportal");
        // A blank metadata value counts as having no portal.
        return !string.IsNullOrWhiteSpace(eintrag?.Value) ? eintrag.Value.Trim() : null;
    }

    /// <summary>Die Adresse des Kundenportals. Mit <paramref name="email"/> ist die
    /// E-Mail-Adresse der Anmeldung vorausgefüllt.</summary>
    public static string KundenportalAdresse(string login, string email) =>
        "https://billing.stripe.com/p/login/" + login +
            (string.IsNullOrEmpty(email) ? "" : "?prefilled_email=" +
                Uri.EscapeDataString(email));

    /// <summary>Die Daten des geprüften Schlüssels, sonst <c>null</c>.</summary>
    public ProDaten? Daten { get; private set; }

    /// <summary>Der gespeicherte Schlüssel.</summary>
    public string? Schluessel { get; private set; }

    /// <summary>Der zuletzt vom Server gemeldete Stand des Pro-Kontingents, oder <c>null</c>,
    /// wenn keine Antwort vorliegt.</summary>
    public Kontingent? Kontingent { get; private set; }

    /// <param name="ordner">Abweichender Ablageort für Tests; Standard ist der Einstellungsordner.</param>
    /// <param name="pruefer">Abweichende Prüfstelle für Tests.</param>
    /// <param name="http">Abweichender HTTP-Aufrufer für Tests.</param>
    /// <param name="heute">Abweichender Stichtag für Tests.</param>
    /// <param name="server">Abweichender Server für Tests.</param>
    public ProVerwaltung(string? ordner = null, ProPruefer? pruefer = null,
        HttpClient? http = null, Func<DateOnly>? heute = null, string? server = null)
    {
        var basis = ordner ?? Bruecke.Ordner();
        _datei = Path.Combine(basis, "pro.json");
        _pruefer = pruefer ?? new ProPruefer();
        // The 30-second timeout applies only to the client created here, not to one passed in.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The day comes from the local clock, so a key valid until a given date is active through
        // that whole local day.
        _heute = heute ?? (() => DateOnly.FromDateTime(DateTime.Now));
        // The trailing slash is removed because every path appended later starts with '/'.
        _server = (server ?? Server).TrimEnd('/');

        try
        {
            if (File.Exists(_datei))
            {
                var wurzel = JsonDocument.Parse(File.ReadAllText(_datei)).RootElement;
                if (wurzel.TryGetProperty("schluessel", out var wert) && wert.GetString() is { } s)
                {
                    // The key is only read back here, so the file is not rewritten at start-up.
                    Uebernehmen(s, speichern: false);
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Eine beschädigte oder unlesbare Datei gilt als keinen Schlüssel hinterlegt.
        }
    }

    /// <summary>Alle bekannten Stufen mit ihrem Preis, aufsteigend.</summary>
    public static readonly IReadOnlyDictionary<Stufe, string> Preise =
        new Dictionary<Stufe, string>
        {
            [Stufe.Pro] = "CHF 9.90 pro Monat",
            [Stufe.Max] = "CHF 19.90 pro Monat",
            [Stufe.Ultra] = "CHF 39.90 pro Monat",
        };

    /// <summary>Ein Pro-Zugriff, der am Laufzeitende endet, verlangt den Ersatz fünf Tage
    /// zuvor.</summary>
    public bool Faellig => Daten is not null && Daten.GueltigBis <= _heute().AddDays(5);

    /// <summary>Der angezeigte Name einer Stufe.</summary>
    public static string StufenName(Stufe s) => s switch
    {
        Stufe.Max => "Max",
        Stufe.Ultra => "Ultra",
        _ => "Pro",
    };

    /// <summary>Ein Pro-Zugriff ist aktiv, solange sein Laufzeitende noch nicht überschritten ist.</summary>
    public bool Aktiv => Daten is not null && Daten.GueltigBis >= _heute();

    /// <summary>Es gibt einen gültig signierten Schlüssel, dessen Laufzeit abgelaufen ist.</summary>
    public bool Abgelaufen => Daten is not null && !Aktiv;

    /// <summary>Prüft den angegebenen Schlüssel und übernimmt ihn bei Erfolg.</summary>
    /// <returns>Ob der Schlüssel gültig war und übernommen wurde.</returns>
    public bool Uebernehmen(string schluessel, bool speichern = true)
    {
        var daten = _pruefer.Pruefe(schluessel);
        if (daten is null)
        {
            return false;
        }

        // The previous key and data are replaced only after the new key has passed the check.
        Daten = daten;
        Schluessel = schluessel.Trim();

        if (speichern)
        {
            // The settings folder may not exist yet on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_datei)!);
            // Erst in eine Nebendatei, dann mit einem Zug an seinen Platz: ein gleichzeitig
            // laufendes zweites Programm sieht dann nie eine halb geschriebene Datei,
            // sondern entweder den alten oder den neuen Schlüssel.
            var neu = _datei + ".neu";
            File.WriteAllText(neu, JsonSerializer.Serialize(new { schluessel = Schluessel }));
            if (!OperatingSystem.IsWindows())
            {
                // The key file is readable and writable by its owner only.
                File.SetUnixFileMode(neu,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            // Overwriting in one move swaps the old file for the new one, so readers see one key
            // or the other.
            File.Move(neu, _datei, overwrite: true);
        }

        return true;
    }

    /// <summary>Meldet vom Pro-Zugriff ab: die Einstellungsdatei wird gelöscht, der Kostenfrei-Zugriff bleibt.</summary>
    public void Abmelden()
    {
        Daten = null;
        Schluessel = null;
        // Clearing the quota as well keeps an old state from showing after logout.
        Kontingent = null;
        try
        {
            // A file that is already gone does not throw here.
            File.Delete(_datei);
        }
        catch (IOException)
        {
            // Eine nicht löschbare Datei bleibt liegen.
        }
    }

    /// <summary>Die Kaufadresse einer Stufe mit einem frischen Abholen-Bezeichner.</summary>
    /// <returns>Die Adresse im Browser und der Bezeichner, mit dem die Übernahme am Ende
    /// abgeholt wird.</returns>
    public (string Adresse, string Abholen) KaufAdresse(Stufe stufe)
    {
        // 32 random bytes give 44 Base64 characters with one '=' pad. Trimming it and swapping '+'
        // and '/' leaves a 43-character URL-safe identifier.
        var zeichen = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Im Link steht nur der Fingerabdruck des Bezeichners, nie er selbst: die Adresse
        // landet im Browserverlauf und soll allein kein Schlüssel sein.
        var fingerabdruck = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes("EifachDraveRa-Abholen" + zeichen)));
        // The browser gets only the hash, while the caller keeps the raw identifier and later
        // passes it to Abholen, so whoever sees the link cannot collect the key.
        return ($"{_server}/pdf/kaufen?stufe={StufenName(stufe).ToLowerInvariant()}" +
            $"&abholen={fingerabdruck}", zeichen);
    }

    /// <summary>Holt den Schlüssel, den die Zahlungsseite hinterlegt hat, und übernimmt
    /// ihn wie eingetippt. Eine abgelehnte Anfrage oder eine noch offene Zahlung ergeben
    /// <c>false</c>.</summary>
    public async Task<bool> Abholen(string kennung, CancellationToken abbruch = default)
    {
        // The raw identifier is sent here, while the purchase link carried only its hash.
        using var r = await _http.PostAsJsonAsync(_server + "/v1/pdf/abholen", new { kennung }, abbruch);
        if (!r.IsSuccessStatusCode)
        {
            return false;
        }
        var d = await r.Content.ReadAsStringAsync(abbruch);
        using var wurzel = JsonDocument.Parse(d);
        // A missing or false "bereit" means the payment is still open; the caller can ask again
        // with the same identifier.
        if (!wurzel.RootElement.TryGetProperty("bereit", out var bereit) || !bereit.GetBoolean())
        {
            return false;
        }
        var id = wurzel.RootElement.GetProperty("id").GetString() ?? "";
        return await Aktivieren(id, abbruch);
    }

    /// <summary>Holt den Pro-Schlüssel gegen den Bezugsschein, den die Zahlungsseite
    /// anzeigt, und übernimmt ihn.</summary>
    public Task<bool> Aktivieren(string id, CancellationToken abbruch = default) =>
        SchluesselHolen("/v1/pdf/aktivieren", id.Trim().ToUpperInvariant(), abbruch);

    /// <summary>Holt für eine laufende Pro-Zeit einen frischen Schlüssel. Das Laufzeitende
    /// steckt im Schlüssel selbst, deshalb ist der Ersatz ein neuer Schlüssel, den der
    /// Server unter der Kennung des alten ausstellt.</summary>
    public Task<bool> Erneuern(CancellationToken abbruch = default) =>
        Daten is null
            ? Task.FromResult(false)
            : SchluesselHolen("/v1/pdf/erneuern", Daten.Id, abbruch);

    /// <summary>Die schlüsselausstellenden Aufrufe: die Kennung hin, ein signierter Schlüssel
    /// zurück, sonst der Grund als Fehler. Ein neuer Schlüssel ersetzt den alten samt
    /// seinem Kontingent.</summary>
    private async Task<bool> SchluesselHolen(string weg, string id, CancellationToken abbruch)
    {
        using var r = await _http.PostAsJsonAsync(_server + weg,
            new
            {
                id,
                version = Version(),
                plattform = OperatingSystem.IsWindows() ? "windows" : "mac",
            }, abbruch);
        var d = await r.Content.ReadAsStringAsync(abbruch);
        // An empty error body is parsed as "{}", so a rejection still ends in a ProFehler with the
        // fallback message instead of a parse error.
        using var wurzel = JsonDocument.Parse(string.IsNullOrWhiteSpace(d) ? "{}" : d);
        if (!r.IsSuccessStatusCode)
        {
            var meldung = wurzel.RootElement.TryGetProperty("meldung", out var m) ? m.GetString()
                : null;
            throw new ProFehler(meldung ?? "Der Lizenzserver hat die Freischaltung abgelehnt.",
                (int)r.StatusCode,
                wurzel.RootElement.TryGetProperty("fehler", out var k) ? k.GetString() : null);
        }

        var schluessel = wurzel.RootElement.GetProperty("schluessel").GetString() ?? "";
        if (!Uebernehmen(schluessel))
        {
            // Status 200 marks a key the server issued but the local check refused, as distinct
            // from a server rejection.
            throw new ProFehler("Der Schlüssel vom Server ist nicht gültig.", 200, null);
        }

        // Der Antwort liegt der frische Kontingentstand bei; fehlt er, ist der Stand leer.
        Kontingent = KontingentLesen(wurzel.RootElement);
        // A key that checks out but has already run out is still stored, yet the call reports
        // false.
        return Aktiv;
    }

    /// <summary>Fragt den Kontingentstand beim Server ab. Ein Fehlschlag lässt den Stand
    /// stehen, der zuletzt erfolgreich gelesen wurde.</summary>
    public async Task<Kontingent?> KontingentAbfragen(CancellationToken abbruch = default)
    {
        if (Daten is null)
        {
            return null;
        }

        using var r = await _http.PostAsJsonAsync(_server + "/v1/pdf/nutzung",
            new { id = Daten.Id }, abbruch);
        if (!r.IsSuccessStatusCode)
        {
            // A rejected request returns the last quota that was read successfully, which may be
            // null.
            return Kontingent;
        }
        var d = await r.Content.ReadAsStringAsync(abbruch);
        using var wurzel = JsonDocument.Parse(d);
        return Kontingent = KontingentLesen(wurzel.RootElement);
    }

    /// <summary>Der Kontingentstand einer Antwort, oder <c>null</c>, wenn der Server keinen
    /// mitschickt.</summary>
    private static Kontingent? KontingentLesen(JsonElement e)
    {
        if (!e.TryGetProperty("kontingent", out var k) || k.ValueKind != JsonValueKind.Number)
        {
            return null;
        }
        // Without a readable yyyy-MM-dd "neuAm", the reset is assumed one month from today; read
        // on 15 March, that is 15 April.
        var neuAm = e.TryGetProperty("neuAm", out var n) && DateOnly.TryParseExact(
            n.GetString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var tag)
            ? tag : DateOnly.FromDateTime(DateTime.Now).AddMonths(1);
        // The count is held to 0..100, so a server value of 130 is stored as 100 and -5 as 0.
        return new Kontingent(Math.Clamp(k.GetInt32(), 0, 100), neuAm,
            e.TryGetProperty("test", out var t) && t.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// Three version parts are sent, for example "1.4.2"; "0" when the assembly has no version.
    /// </summary>
    private static string Version() =>
        typeof(ProVerwaltung).Assembly.GetName().Version?.ToString(3) ?? "0";
}

/// <summary>Der Grund, aus dem der Lizenzserver einen Freischaltungsversuch abgelehnt hat.
/// <see cref="Status"/> ist der HTTP-Status, <see cref="Code"/> der Fehlerschlüssel aus dem
/// JSON-Rumpf.</summary>
public sealed class ProFehler(string meldung, int status, string? code) : Exception(meldung)
{
    /// <summary>Der HTTP-Status der Antwort.</summary>
    public int Status { get; } = status;

    /// <summary>Der Fehlerschlüssel des Servers, oder <c>null</c> ohne erkennbaren.</summary>
    public string? Code { get; } = code;
}
